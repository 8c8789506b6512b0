// Stands in for Xamarin.Essentials DeviceInfo, DevicePlatform, DeviceType and DeviceIdiom: the "device"
// is the machine this runs on (its OS, a physical desktop).
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Xamarin.Essentials
{
    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        readonly string _name;

        DevicePlatform(string name) => _name = name;

        /// <summary>
        /// Only Android, iOS and Unknown exist here; Xamarin.Essentials also has macOS, UWP and
        /// others.
        /// </summary>
        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");
        public static DevicePlatform Unknown { get; } = new DevicePlatform("Unknown");

        public static DevicePlatform Create(string name) => new DevicePlatform(name);

        public bool Equals(DevicePlatform other) => string.Equals(_name, other._name);
        public override bool Equals(object obj) => obj is DevicePlatform other && Equals(other);
        public override int GetHashCode() => _name?.GetHashCode() ?? 0;
        public override string ToString() => _name ?? string.Empty;

        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);
        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);
    }

    public readonly struct DeviceIdiom
    {
        readonly string _name;

        DeviceIdiom(string name) => _name = name;

        public static DeviceIdiom Desktop { get; } = new DeviceIdiom("Desktop");

        public override string ToString() => _name ?? string.Empty;
    }

    public enum DeviceType
    {
        Unknown,
        Physical,
        Virtual
    }

    public static class DeviceInfo
    {
        public static DevicePlatform Platform => DevicePlatform.Create(
            OperatingSystem.IsLinux() ? "Linux" :
            OperatingSystem.IsWindows() ? "Windows" :
            OperatingSystem.IsMacOS() ? "macOS" :
            RuntimeInformation.OSDescription);

        /// <summary>
        /// Fixed to Physical; Xamarin.Essentials gives Virtual on an emulator or simulator.
        /// </summary>
        public static DeviceType DeviceType => DeviceType.Physical;
        /// <summary>
        /// Fixed to Desktop, where Xamarin.Essentials gives the device's idiom, such as Phone or
        /// Tablet.
        /// </summary>
        public static DeviceIdiom Idiom => DeviceIdiom.Desktop;
        public static string Manufacturer => ReadDmi("sys_vendor");
        public static string Model => ReadDmi("product_name");
        public static string Name => Environment.MachineName;
        public static string VersionString => Version.ToString();
        public static Version Version => Environment.OSVersion.Version;

        /// <summary>The hardware maker's data where Linux shows it; "Unknown" elsewhere.</summary>
        static string ReadDmi(string name)
        {
            try
            {
                string text = File.ReadAllText("/sys/class/dmi/id/" + name).Trim();
                return text.Length > 0 ? text : "Unknown";
            }
            catch (Exception)
            {
                return "Unknown";
            }
        }
    }
}
