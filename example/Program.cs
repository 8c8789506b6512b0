// The example app: does the host's part and no more. It registers the platform services, creates the
// ConfigInstances from appsettings.json, calls Config.Init with a ConfigFlow over its home page and shows
// the home page, whose buttons start each job of the library.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CALDATO.Xamarin.Protocols.Model.ValueTypes;
using CALDATO.Xamarin.Protocols.Services;
using CALDATO.Xamarin.Common.Services;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace Example
{
    /// <summary>
    /// One entry of "Instances" in appsettings.json; Start turns each into a ConfigInstance keyed
    /// by Name.
    /// </summary>
    public class InstanceSettings
    {
        public string Name { get; set; }
        public string WalletId { get; set; }
        public string ConfigUrl { get; set; }
        public string ClientJwtCreateSigningSecret { get; set; }
        public string ClientJwtWebPurchaseCreateSigningSecret { get; set; }
        public string ClientJwtWebPurchaseCreateMerchantSecret { get; set; }
        public string AppPublicKey { get; set; }
        public string AppPrivateKey { get; set; }
    }

    public class Settings
    {
        /// <summary>
        /// Passed to Config.Init as the name of the default instance.
        /// </summary>
        public string DefaultConfigName { get; set; }
        /// <summary>
        /// Converted to a TimeSpan for the AuthTracker, so 300 gives five minutes.
        /// </summary>
        public int InactivityTimeoutSeconds { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        /// <summary>
        /// Handed to the evidence uploader before each upload.
        /// </summary>
        public string AndroidPictureCleanupFolder { get; set; }
        public List<InstanceSettings> Instances { get; set; }

        /// <summary>
        /// Deserializes with Newtonsoft, so JSON keys match these property names; a missing file
        /// throws from ReadAllText.
        /// </summary>
        public static Settings Load(string path) => JsonConvert.DeserializeObject<Settings>(File.ReadAllText(path));
    }

    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // The file is read from the app's base directory, not the working directory.
            var home = Start(Settings.Load(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
            // The stored config is restored before the app runs. ShowStatus is called again
            // because the constructor showed the status before the restore.
            await home.RestoreAsync();
            home.ShowStatus();
            await Application.RunAsync(home);
        }

        /// <summary>The host's part: platform services, config instances, Config.Init; answers the home page.</summary>
        public static HomePage Start(Settings settings)
        {
            // Each interface gets its implementation type. The geolocation service has no
            // parameterless constructor, so it is registered below as a ready-made singleton.
            DependencyService.Register<ILogging, ConsoleLogging>();
            DependencyService.Register<IIdentifierForDevice, DeviceIdentifier>();
            DependencyService.Register<IClockAccuracyService, ClockAccuracy>();
            DependencyService.Register<IFileService, FileService>();
            DependencyService.Register<IHapticFeedbackService, HapticFeedback>();
            DependencyService.RegisterSingleton<IGeoLocationService>(new GeoLocation(settings.Latitude, settings.Longitude));

            // the device's documents folder, where the library keeps the evidence
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents"));
            // ToDictionary throws on two instances with the same Name, and on a missing Instances
            // list.
            var instances = settings.Instances.ToDictionary(i => i.Name, i => new ConfigInstance(i.Name, i.WalletId, i.ConfigUrl,
                i.ClientJwtCreateSigningSecret, i.ClientJwtWebPurchaseCreateSigningSecret, i.ClientJwtWebPurchaseCreateMerchantSecret,
                i.AppPublicKey, i.AppPrivateKey));

            // The page is created first because the ConfigFlow is built over it.
            var home = new HomePage(settings);
            // A null email becomes an empty string in the new user form, while the phone number is
            // passed as given.
            var flow = new ConfigFlow(home, null,
                (email, phone) => Task.FromResult(new ProcessModalNewUserRegistrationInfoPage { Title = "New User", Data = new UserRegistrationInfo { Email = email ?? "", SmsPhoneNumber = phone } }),
                () => Task.FromResult(new ProcessModalExistingUserRegistrationInfoPage { Title = "Existing User" }),
                null, null);
            // Assigned before Init, so any change raised from Init on also refreshes the status
            // line.
            Config.OnChange = change => home.ShowStatus();
            // The AuthTracker passed here becomes the Config.AuthTracker that HomePage validates
            // and logs out with.
            Config.Init(flow, instances, settings.DefaultConfigName, new AuthTracker { InactivityTimeout = TimeSpan.FromSeconds(settings.InactivityTimeoutSeconds) });
            return home;
        }
    }
}
