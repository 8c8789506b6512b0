/*
 * Captures a snapshot of the current device. The vendor id comes from configuration, and
 * manufacturer, model, name, platform, version, idiom and type are read from Xamarin.Essentials.
 * Most fields have private setters, so GetDeviceInfoAsync builds the whole object in one
 * initializer.
 */
using System;
using System.Threading.Tasks;
using CALDATO.Xamarin.Common.Services;
using CALDATO.Xamarin.Protocols.Services;

namespace CALDATO.Xamarin.Protocols.Model.ValueTypes
{
    public class DeviceInfo
    {
        public string VendorId { get; set; } = "";
        public string Manufacturer { get; set; }
        public string Model { get; private set; }
        public string PhoneNumber { get; set; }
        public string Name { get; private set; } = "";
        public string Platform { get; private set; } = "";
        public string PlatformVersion { get; private set; } = "";
        public string Idiom { get; private set; } = "";
        public string DeviceType { get; private set; } = "";

        /// <summary>
        /// Name prefers the user-set device name from the registered IIdentifierForDevice
        /// dependency and falls back to the Essentials device name when that is null. Enum values
        /// are stored as their ToString text.
        /// </summary>
        public static async Task<DeviceInfo> GetDeviceInfoAsync() =>
            new DeviceInfo
            {
                VendorId = await Config.Current.GetVendorIdAsync(),
                Manufacturer = global::Xamarin.Essentials.DeviceInfo.Manufacturer,
                Model = global::Xamarin.Essentials.DeviceInfo.Model,
                Name = global::Xamarin.Forms.DependencyService.Get<IIdentifierForDevice>().UserDeviceName ?? global::Xamarin.Essentials.DeviceInfo.Name,
                Platform = global::Xamarin.Essentials.DeviceInfo.Platform.ToString(),
                PlatformVersion = global::Xamarin.Essentials.DeviceInfo.VersionString,
                Idiom = global::Xamarin.Essentials.DeviceInfo.Idiom.ToString(),
                DeviceType = global::Xamarin.Essentials.DeviceInfo.DeviceType.ToString()
            };
    }



}
