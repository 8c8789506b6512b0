using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CALDATO.Xamarin.Common.Services;
using Xamarin.Essentials;

namespace Example
{
    // The host's plain platform services: the console app is the device.

    class ConsoleLogging : ILogging
    {
        /// <summary>
        /// Only the level and message are printed; the properties are dropped.
        /// </summary>
        public void LogEvent(AppLogLevel level, string message, Dictionary<string, string> properties = null) =>
            Console.WriteLine($"[{level}] {message}");

        /// <summary>
        /// Only the message is printed, not the exception or the handled flag.
        /// </summary>
        public void LogException(Exception exception, bool handled, string message, Dictionary<string, string> properties = null) =>
            Console.WriteLine($"[Exception] {message}");
    }

    /// <summary>
    /// MD5 yields exactly the 16 bytes the Guid constructor needs, so the same machine and profile
    /// give the same id on every run.
    /// </summary>
    class DeviceIdentifier : IIdentifierForDevice
    {
        // one vendor id per machine and user profile, so a second profile is a second device
        public string IdentifierForVendor => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)))).ToString();
        public string UserDeviceName => Environment.UserName + "'s console";
    }

    class GeoLocation : IGeoLocationService
    {
        readonly double _latitude, _longitude;

        public GeoLocation(double latitude, double longitude)
        {
            _latitude = latitude;
            _longitude = longitude;
        }

        public bool PermissionGranted { get; private set; }
        /// <summary>
        /// The coordinates are fixed, but each read builds a new Location stamped with the current
        /// UTC time.
        /// </summary>
        public Location CurrentLocation => new Location(_latitude, _longitude) { Timestamp = DateTimeOffset.UtcNow };

        public Task VerifyPermissionAsync()
        {
            // Permission is granted without asking anyone.
            PermissionGranted = true;
            return Task.CompletedTask;
        }
    }

    class ClockAccuracy : IClockAccuracyService
    {
        public DateTime LastSampleTime { get; private set; }
        /// <summary>
        /// Zero: the device clock is its own reference.
        /// </summary>
        public long DeviceTimeDeltaMs => 0;
        /// <summary>
        /// Zero until CheckExternalTimeAsync first runs; after that, whole seconds since the
        /// sample, so a sample 90.7 s ago gives 90.
        /// </summary>
        public long SecsSinceSample => LastSampleTime == default ? 0 : (long)(DateTime.UtcNow - LastSampleTime).TotalSeconds;
        public long BackgroundCount => 0;
        public string ExternalTimeSource => "device clock";

        public Task CheckExternalTimeAsync()
        {
            // Sampling only records the current time.
            LastSampleTime = DateTime.UtcNow;
            return Task.CompletedTask;
        }
    }

    class FileService : IFileService
    {
        // nothing of this machine is backed up
        public void SetSkipBackup(string path, bool skipBackup) { }
    }

    class HapticFeedback : IHapticFeedbackService
    {
        public Task ScanSuccessFeedbackAsync()
        {
            Console.WriteLine("*bzz*");
            return Task.CompletedTask;
        }
    }
}
