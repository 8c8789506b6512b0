using CALDATO.Xamarin.Common.GraphQLClientTypes;
using CALDATO.Xamarin.Common.Utils;
using CALDATO.Xamarin.Common.Xamarin;
using CALDATO.Xamarin.Protocols.Model;
using CALDATO.Xamarin.Protocols.Model.ValueTypes;
using Xamarin.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CALDATO.Protocols.GraphQL.Client.Types;
using Xamarin.Essentials;
using CALDATO.Xamarin.Common.Services;
using System.IO;

namespace CALDATO.Xamarin.Protocols.Services
{
    // These items are accessed via the Config singleton
    // which holds everything needed to connect to a graph ql
    // data source. It provides useful functions which abstracts
    // this view of the backend from the UI layers. The ConfigInstance
    // is an object which keeps track of all the state needed to
    // interact with backend services.

    /// <summary>
    /// Configuration object specialized for Instance knowledge.
    /// 
    /// This is the main ConfigInstance object.
    /// </summary>
    public partial class ConfigInstance
    {
        /// <summary>
        /// ConfigUrl is kept. With WebPurchaseUrl null, HasUrls and therefore IsInitialized become
        /// false.
        /// </summary>
        public void ClearUrls()
        {
            EventStoreUrl = null;
            UserProfileUrl = null;
            DeviceManagerUrl = null;
            OrganizationUrl = null;
            EvidenceUrl = null;
            DocumentStoreUrl = null;
            SessionManagementUrl = null;
            WebPurchaseUrl = null;
            GraphQLApiVersion = 1;
        }

        /// <summary>
        /// The config url.
        /// </summary>
        public string ConfigUrl { get; set; }

        /// <summary>
        /// The event store url
        /// </summary>
        public string EventStoreUrl { get; private set; }


        /// <summary>
        /// The user profile url
        /// </summary>
        public string UserProfileUrl { get; private set; }


        /// <summary>
        /// The device manager url
        /// </summary>
        public string DeviceManagerUrl { get; private set; }

        /// <summary>
        /// The organization url
        /// </summary>
        public string OrganizationUrl { get; private set; }

        /// <summary>
        /// The evidence url
        /// </summary>
        public string EvidenceUrl { get; private set; }

        /// <summary>
        /// The document store url.
        /// </summary>
        public string DocumentStoreUrl { get; private set; }

        /// <summary>
        /// The session management Url
        /// </summary>
        public string SessionManagementUrl { get; private set; }

        /// <summary>
        /// session management ws Url
        /// </summary>
        public string SessionManagementWsUrl => SessionManagementUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ?
            "wss://" + SessionManagementUrl.Substring(8) : "ws://" + SessionManagementUrl.Substring(7);

        /// <summary>
        /// The web purchase Url
        /// </summary>
        public string WebPurchaseUrl { get; private set; }

        /// <summary>
        /// web purchase ws Url
        /// </summary>
        public string WebPurchaseWsUrl => WebPurchaseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ?
            "wss://" + WebPurchaseUrl.Substring(8) : "ws://" + WebPurchaseUrl.Substring(7);



        /// <summary>
        /// returns if all urls are set
        /// </summary>
        public bool HasUrls => (WebPurchaseUrl != null);

        static string MakeUrlString(string url)
        {
            if (url == null)
                return null;

            if (global::Xamarin.Essentials.DeviceInfo.Platform == global::Xamarin.Essentials.DevicePlatform.Android &&
                global::Xamarin.Essentials.DeviceInfo.DeviceType == global::Xamarin.Essentials.DeviceType.Virtual)
                return url.Replace("://localhost:", "://10.0.2.2:");
            return url;
        }

        public string CachedOriginalVendorId => OriginalVendorId.CachedValue;

        /// <summary>
        /// A stored vendor id takes precedence over the platform's current identifier. The platform
        /// value is read and stored only when the wallet has none, and ClearWalletItems leaves it
        /// in place.
        /// </summary>
        public async Task<string> GetVendorIdAsync()
        {
            if (OriginalVendorId.HasCachedValue)
                return CachedOriginalVendorId;

            await OriginalVendorId.SetValueAsync(DependencyService.Get<IIdentifierForDevice>().IdentifierForVendor);
            return CachedOriginalVendorId;
        }


        /// <summary>
        /// The cached device id from the wallet.
        /// </summary>
        public string CachedDeviceId => DeviceId.CachedValue;

        /// <summary>
        /// Returns only the cached value. LoadWalletItemsAsync or a set must run first for
        /// GetDeviceToken to see the key.
        /// </summary>
        internal string CachedSigningKey => SigningKey.CachedValue;

        /// <summary>
        /// Holds the private key XML between CreateSigningKeys and SetWalletItemsFromPendingAsync.
        /// An empty string means no pair is pending.
        /// </summary>
        string pendingPrivateSigningKey = string.Empty;

        internal string PendingPublicSigningKey { get; private set; } = string.Empty;


        /// <summary>
        /// Get if the device has a device id and an rsa private signing key.
        /// </summary>
        public bool IsRegistered => DeviceId.HasCachedValue && SigningKey.HasCachedValue;

        /// <summary>
        /// Returns if the Registered Device => Device status is equal to "enabled"
        /// and if the Registered Device => Domain.Status == Enabled
        /// 
        /// It differs from the IsRegistered flag because the server has the ability to toggle
        /// off and disable both devices and device domains adhoc.
        /// </summary>
        public bool IsEnabled => IsRegistered &&
                "enabled".Equals(RegisteredDevice?.Status?.ToLower()) &&
                "enabled".Equals(RegisteredDevice?.DeviceDomain?.Status?.ToLower());


        /// <summary>
        /// This generates the 2048 length keys.
        /// 
        /// The return is a string containing the xml serialized rsa public key.
        /// </summary>
        public string CreateSigningKeys()
        {

            using (var keys = System.Security.Cryptography.RSA.Create(2048))
            {
                // For a smaller key the pending pair is cleared and null is returned, so this
                // method never hands out a public key below 2048 bits.
                if (keys.KeySize >= 2048)
                {
                    // Includes the private parameters. The value stays only in memory until it is
                    // stored or cleared.
                    pendingPrivateSigningKey = keys.ToXmlString(true); // includes private key
                    PendingPublicSigningKey = keys.ToXmlString(false); // public key only

                    return PendingPublicSigningKey;
                }
                else
                {
                    ClearPendingSigningKeys();
                    return null;
                }
            }
        }

        private void ClearPendingSigningKeys()
        {
            pendingPrivateSigningKey = string.Empty;
            PendingPublicSigningKey = string.Empty;
        }

        /// <summary>
        /// This reads the values of the keys from the keychain wallet to ensure that
        /// their values remain cached.  The code that needs the value within this
        /// assembly assumes that the value is cached, so it calls the cached value without
        /// consequence.
        /// </summary>
        /// <returns></returns>
        private async Task LoadWalletItemsAsync()
        {
            // The three reads run concurrently. TunnelURL is not loaded here.
            var originalVendorIdTask = OriginalVendorId.GetValueAsync();
            var deviceIdTask = DeviceId.GetValueAsync();
            var signingTask = SigningKey.GetValueAsync();

            await Task.WhenAll(originalVendorIdTask, deviceIdTask, signingTask);
        }


        /// <summary>
        /// Sets the wallet items to the two parameters of the device id computed by the
        /// backend, and the private signing key
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="privateSigningKey"></param>
        public async Task SetWalletItemsFromServiceAsync(string deviceId, string privateSigningKey)
        {
            // A key supplied by the service replaces any locally generated pair.
            ClearPendingSigningKeys();

            // The cached device and identity are dropped along with the id change, so they are
            // fetched again for the new device.
            await DeviceId.SetValueAsync(deviceId);
            RegisteredDevice = null;
            UserIdentity = null;
            ExpirationTimeDeviceToken = DateTime.MinValue; // the device token names the device id
            await SigningKey.SetValueAsync(privateSigningKey);

            Config.OnChange?.Invoke(ConfigChangeType.DeviceRegistration);
        }


        public async Task SetWalletItemsFromPendingAsync(string deviceId, string publicSigningKey)
        {
            // The public key must be the one last returned by CreateSigningKeys. Otherwise nothing
            // is stored and the method throws.
            if (PendingPublicSigningKey.Equals(publicSigningKey))
            {
                await DeviceId.SetValueAsync(deviceId);
                RegisteredDevice = null;
                UserIdentity = null;
                ExpirationTimeDeviceToken = DateTime.MinValue;
                await SigningKey.SetValueAsync(pendingPrivateSigningKey);
                // Cleared only after the private key has been written.
                ClearPendingSigningKeys();

                Config.OnChange?.Invoke(ConfigChangeType.DeviceRegistration);
                return;
            }

            throw new InvalidOperationException("Signing Key Changed.  Not saved.");
        }

        /// <summary>
        /// Clears the device id and the signing key.  Note that this leaves the device id vendor
        /// untouched.
        /// </summary>
        public void ClearWalletItems()
        {
            // The partition and its stored key are cleared first. OriginalVendorId and TunnelURL
            // are kept.
            ClearPartition();
            DeviceId.Remove();
            RegisteredDevice = null;
            UserIdentity = null;
            SigningKey.Remove();

            Config.OnChange?.Invoke(ConfigChangeType.DeviceRegistration);
        }

        /// <summary>
        /// Gets the registered device for the registered device id, or null when
        /// there is no device id.
        /// </summary>
        /// <returns></returns>
        internal async Task<_Device> GetDeviceAsync()
        {
            // Reset first so that a missing device id leaves null instead of the previous device.
            RegisteredDevice = null;

            if (DeviceId.HasCachedValue)
                RegisteredDevice = await _Device.GetAsync();

            return RegisteredDevice;
        }

        internal async Task<_UserIdentity> GetUserIdentityAsync()
        {
            UserIdentity = null;
            // Depends on RegisteredDevice, so GetDeviceAsync must run first. Without a device
            // domain id this returns null.
            if (RegisteredDevice?.DeviceDomain?.Id != null)
                UserIdentity = await _UserIdentity.GetByDeviceDomainAsync(RegisteredDevice.DeviceDomain.Id);

            return UserIdentity;
        }

    }
}
