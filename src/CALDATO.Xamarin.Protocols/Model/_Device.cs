/*
 * Device record filled by JSON deserialization of a device-manager GraphQL response, with display
 * helpers for a device list. GetAsync sends the query for the current device id and returns the
 * parsed model. Icon, NameTextColor and AdjustedModelName derive UI text from Idiom, Status and
 * the base64 form of Id.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CALDATO.Xamarin.Common.Utils;
using CALDATO.Xamarin.Protocols.Services;
using CALDATO.Xamarin.Protocols.ViewModels;
using CALDATO.Xamarin.Common.Xamarin;
using Xamarin.Forms;


namespace CALDATO.Xamarin.Protocols.Model
{
    public class _Device
    {
        public string Id { get; set; }
        public string VendorId { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Name { get; set; }
        public string Platform { get; set; }
        public string PlatformVersion { get; set; }
        public string Idiom { get; set; }
        public string DeviceType { get; set; }
        public string ModelName { get; set; }
        public _DeviceDomain DeviceDomain { get; set; }
        public string Status { get; set; }
        public string StatusReason { get; set; }
        public string PhoneNumber { get; set; }

        public string Icon
        {
            get
            {
                // Matching is exact and case-sensitive, so "phone" or a null Idiom falls to the
                // default ❓.
                switch (Idiom)
                {
                    case "Phone":
                    case "Tablet":
                        return "📱";
                    case "Desktop":
                    case "Laptop":
                        return "🖥";
                    case "TV":
                        return "📺";
                    case "Watch":
                        return "⌚";
                    default:
                        return "❓";
                }
            }
        }
        /// <summary>
        /// "Enabled" in any case gives Black; anything else, null included, gives Red.
        /// </summary>
        public string NameTextColor => "Enabled".Equals(Status, StringComparison.OrdinalIgnoreCase) ? "Black" : "Red";
        public string IdB64 => IdUtils.ToBase64Id(Id);
        /// <summary>
        /// The ?? keeps Equals from running on null. When the cached id equals IdB64, a ModelName
        /// of "Pixel 7" becomes "This Pixel 7".
        /// </summary>
        public string AdjustedModelName => (Config.Current.CachedDeviceId ?? string.Empty).Equals(IdB64) ? "This " + ModelName : ModelName;

         public static async Task<_Device> GetAsync()
        {
            var config = Config.Current;
            // The variable is the stored device id of this install, awaited before the query is
            // built.
            JObject variables = new JObject() { ["id"] = await config.DeviceId.GetValueAsync() };

            var graphQlDeviceResponse = await Config.Current.SendQueryAsync<ResponseModel<_Device>>(config.DeviceManagerUrl, Services.Jwt.Device,
                @"query Device($id: String!){model:device(id:$id){id(scope:LOCAL) manufacturer model name platform platformVersion idiom deviceType modelName deviceDomain{id(scope:LOCAL) status statusReason} status statusReason phoneNumber}}",
                variables);
            // Any GraphQL error yields null rather than partial data.
            return (!graphQlDeviceResponse.HasErrors()) ? graphQlDeviceResponse.Data.Model : null;
        }
    }
}
