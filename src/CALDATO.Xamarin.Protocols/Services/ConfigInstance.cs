using CALDATO.Xamarin.Common.Utils;
using CALDATO.Xamarin.Common.Xamarin;
using CALDATO.Xamarin.Protocols.Model;
using CALDATO.Xamarin.Protocols.Model.ValueTypes;
using Xamarin.Forms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Xamarin.Essentials;
using CALDATO.Xamarin.Common.Services;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using GraphQL.Client.Abstractions.Websocket;
using ZXing.Mobile;
using CALDATO.Xamarin.Common;
using CALDATO.Xamarin.Common.GraphQLClientTypes;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using CALDATO.Protocols.GraphQL.Client.Types;
using AppInfo = CALDATO.Xamarin.Protocols.Model.ValueTypes.AppInfo;
using DeviceInfo = CALDATO.Xamarin.Protocols.Model.ValueTypes.DeviceInfo;

namespace CALDATO.Xamarin.Protocols.Services
{
    // These items are accessed via the Config singleton
    // which holds everything needed to connect to a graph ql
    // data source. It provides useful functions which abstracts
    // this view of the backend from the UI layers. The ConfigInstance
    // is an object which keeps track of all the state needed to
    // interact with backend services.

    /// <summary>
    /// Configuration object specialized for instance knowledge.
    /// 
    /// This is the main object.
    /// </summary>
    public partial class ConfigInstance
    {
        readonly ILogging _logging;

        // Constants used for creating tokens
        const string ClientJwtCreate = "ClientJwtCreate";
        /// <summary>
        /// Passed to TokenManager.GenerateToken in place of ClientJwtCreate when the bootstrap
        /// token for the web purchase endpoint is built.
        /// </summary>
        const string ClientWebPurchaseCreateSigning = "ClientSecret";
        const string ClientWebPurchaseCreateMerchant = "ClientSecret";
        

        // Provide the ability to support a minimum required version
        // that the backend sets.  This should be more flexible than
        // referencing the application header version value.  As in header is
        // expensive to change.

        public const string MinRequiredVersionDefault = "0.1";
        public const string VersionUpgradeNeededDefault = "The Xamarin 4All app needs to be upgraded in order to continue.  Please choose a different instance or install the latest version.";
        /// <summary>
        /// Null until GetPartitionsAsync succeeds, and IsInitialized stays false while it is null.
        /// QueryPartitionsAsync reuses a non-null list instead of fetching it again.
        /// </summary>
        public List<PartitionInfo> Partitions = null;
        public const string PartitionTagFilter = "EvbeNex";




        /// <summary>
        ///  amount in seconds before the expiration time that we
        ///  fetch a new token
        /// </summary>
        public const int ExpirationTimeBufferSeconds = 60;


        // jwt token stuff for web purchase and standard
        public const int StandardTokenTimeToLiveSeconds = 900;
        /// <summary>
        /// Returned unchanged while ExpirationTimeStandardToken lies in the future. It stays null
        /// when no signing secret was given.
        /// </summary>
        private string _currentStandardToken = null;
        private string _currentWebPurchaseClientToken = null;

        // jwt token stuff for the device in order to talk to the tunnel
        public const int DeviceTokenTimeToLiveSeconds = 1800;
        /// <summary>
        /// Reused until ExpirationTimeDeviceToken passes. That is about 1740 seconds after it is
        /// minted: 1800 minus the 60-second buffer.
        /// </summary>
        private string _currentDeviceToken = null;

        /// <summary>
        /// 
        /// The current instance name.
        /// 
        /// </summary>
        public string InstanceName
        {
            get;
            private set;
        }


        

        /// <summary>
        /// The RSA App Public Key
        /// </summary>
        public string AppPublicKey
        {
            get;
            private set;
        }

        /// <summary>
        /// Recomputed by parsing the XML key on every read. It is sent to ensureDeviceApp as the
        /// encryption modulus hash.
        /// </summary>
        private string AppPublicKeyModulusHash => GetModulusHash(AppPublicKey);

        /// <summary>
        /// The RSA App Private Key
        /// </summary>
        public string AppPrivateKey
        {
            get;
            private set;
        }

        /// <summary>
        /// Sent to ensureDeviceApp as the signing modulus hash.
        /// </summary>
        private string AppPrivateKeyModulusHash => GetModulusHash(AppPrivateKey);

        /// <summary>
        /// Serves as the wallet account for the device items and as the evidence folder name under
        /// MyDocuments.
        /// </summary>
        internal string WalletId { get; }

        /// <summary>
        /// Wallet id and "Evidence" are joined with no separator, e.g. "w1Evidence".
        /// EvidenceRelativePath gives "w1/Evidence" instead.
        /// </summary>
        public string AndroidPictureCleanupDirectoryPrefix { get; }

        /// <summary>
        /// The minimum app version required by the backend.
        /// </summary>
        public string MinRequiredVersion
        {
            // IsAcceptableVersion parses this with System.Version, so it needs two to four numeric
            // parts such as "0.1"; a single number like "1" throws. The app passes when its own
            // version is equal or higher.
            get;
            private set;
        }

        /// <summary>
        /// Version error message.
        /// </summary>
        public string VersionErrorMsg
        {
            get;
            private set;
        }

        /// <summary>
        /// retruns if this is an acceptable version
        /// </summary>
        public bool IsAcceptableVersion => (new Version(MinRequiredVersion).CompareTo(new Version(VersionTracking.CurrentVersion)) <= 0);

        /// <summary>
        /// Completes only when the user dismisses the single Ok button.
        /// </summary>
        public Task AlertBadVersion(Page page) => page.DisplayAlert("App Version Error", VersionErrorMsg, "Ok");

        /// <summary>
        /// Device App Id.  This is returned by the ensureDeviceApp graphql query when
        /// the device app is ensured.
        /// 
        /// </summary>
        public string DeviceAppId
        {
            // Assigned from the ensureDeviceApp reply before the evidence set config is loaded, so
            // it keeps the new value even when that load fails.
            get;
            private set;
        }

        /// <summary>
        /// User Device App Evidence Set Config.
        /// 
        /// This is loaded when the device app is ensured, from the configuration
        /// partition id returned by the backend.
        /// </summary>
        public DeviceAppEvidenceSetConfig UserDeviceAppEvidenceSetConfig
        {
            // Null after a failed load. In that case EnsureAppStatusAsync reports Disabled and
            // UserDeviceAppEvidenceSet keeps its previous value.
            get;
            private set;
        }

        /// <summary>
        /// User Device App Evidence Set
        /// 
        /// The evidence set of the loaded User Device App Evidence Set Config.
        /// </summary>
        public DeviceAppEvidenceSet UserDeviceAppEvidenceSet
        {
            get;
            private set;
        }

        /// <summary>
        /// Set to true for any non-empty accepted hash, and to false after an empty one.
        /// </summary>
        public bool TermsOfUseAccepted
        {
            get;
            private set;
        }

        /// <summary>
        /// Only SetPartition and ClearPartition change this. It is null whenever the stored key is
        /// not found in Partitions.
        /// </summary>
        public PartitionInfo Partition
        {
            get;
            private set;
        }

        /// <summary>
        /// Tells us if we have everything needed to do full transactions with the
        /// remote server set.
        /// </summary>
        public bool IsInitialized => HasUrls && AppStatus == DeviceAppAuthStatus.Enabled && Partitions != null;

        /// <summary>
        /// The device app status
        /// </summary>
        public DeviceAppAuthStatus AppStatus
        {
            get;
            private set;
        }

        /// <summary>
        /// if the app is enabled - handles the isInitialized property
        /// </summary>
        public bool IsAppEnabled => AppStatus == DeviceAppAuthStatus.Enabled;

        

        /// <summary>
        /// Returns the path where evidence will be stored.
        /// </summary>
        public string EvidencePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            WalletId, "Evidence");

        /// <summary>
        /// Returns the relative path where evidence will be stored.  This is used for Android PhotoPicker
        /// which stores its own copy to the file system because it doesn't have a folder picker.
        /// </summary>
        public string EvidenceRelativePath => Path.Combine(WalletId, "Evidence");

        /// <summary>
        /// The time stamp becomes a subfolder, as in
        /// EvidencePath/&lt;timeStamp&gt;/&lt;fileName&gt;. Only EvidencePath itself is created by
        /// the constructor.
        /// </summary>
        public String GetEvidenceFilePath(string timeStamp, string fileName) => Path.Combine(EvidencePath, timeStamp, fileName);


        /// <summary>
        /// When null, GetStandardTokenAsync never mints a token and returns whatever is cached,
        /// possibly null.
        /// </summary>
        string ClientJwtCreateSigningSecret { get; set; } = null;
        /// <summary>
        /// When null, GetWebPurchaseClientTokenAsync skips the request and returns the cached
        /// token.
        /// </summary>
        string ClientJwtWebPurchaseCreateSigningSecret { get; set; } = null;
        string ClientJwtWebPurchaseCreateMerchantSecret { get; set; } = null;



        /// <summary>
        /// MinValue forces a fresh token on the first call, and setting a field back to MinValue
        /// forces the next call to renew. Each field holds the token's ValidTo minus
        /// ExpirationTimeBufferSeconds, in UTC like the DateTime.UtcNow it is compared with.
        /// </summary>
        public DateTime ExpirationTimeStandardToken { get; private set; } = DateTime.MinValue;
        public DateTime ExpirationTimeWebPurchaseClientToken { get; private set; } = DateTime.MinValue;
        public DateTime ExpirationTimeDeviceToken { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// ClearUrls puts this back to 1.
        /// </summary>
        public decimal GraphQLApiVersion { get; private set; } = 1;

        /// <summary>
        /// Gets the original vendor id.  It is stored in the wallet.
        /// </summary>
        public WalletItem OriginalVendorId { get; } = null;


        /// <summary>
        /// Gets the device identifier.
        /// 
        /// It is stored in the wallet.
        /// </summary>
        public WalletItem DeviceId { get; } = null;

        /// <summary>
        /// Gets the signing key for the device.
        /// 
        ///  The value is read from the wallet.
        /// </summary>
        public WalletItem SigningKey { get; } = null;


        

        /// <summary>
        /// the tunnel url; from the device
        /// </summary>
        public WalletItem TunnelURL { get; } = null;

        /// <summary>
        /// The registered device
        /// </summary>
        public _Device RegisteredDevice { get; private set; } = null;

        /// <summary>
        /// The UserIdentity
        /// </summary>
        public _UserIdentity UserIdentity { get; private set; } = null;




        /// <summary>
        /// CTOR
        /// </summary>
        public ConfigInstance(string instanceName,
            string walletId,
            string configUrl,
            string clientJwtCreateSigningSecret,
            string clientJwtWebPurchaseCreateSigningSecret,
            string clientJwtWebPurchaseCreateMerchantSecret,
            string appPublicKey,
            string appPrivateKey)
        {
            _logging = DependencyService.Get<ILogging>();

            InstanceName = instanceName;
            // On an Android emulator a localhost url with a port is rewritten to the host address;
            // see MakeUrlString.
            ConfigUrl = MakeUrlString(configUrl);

            ClientJwtCreateSigningSecret = clientJwtCreateSigningSecret;
            ClientJwtWebPurchaseCreateSigningSecret = clientJwtWebPurchaseCreateSigningSecret;
            ClientJwtWebPurchaseCreateMerchantSecret = clientJwtWebPurchaseCreateMerchantSecret;

            AppPublicKey = appPublicKey;
            AppPrivateKey = appPrivateKey;

            WalletId = walletId;

            AndroidPictureCleanupDirectoryPrefix = WalletId + "Evidence";

            // this class is only used for getting wallet information and not the settings.

            const string infoservice = "APPLE_TEAM_ID.com.fenmetro.DeviceInfo";

            // All four items share the service and the wallet id as account, and differ only by
            // item name. TunnelURL is stored under "TunnelKey".
            OriginalVendorId = new WalletItem(infoservice, walletId, "OriginalVendorId");
            DeviceId = new WalletItem(infoservice, walletId, "DeviceId");
            SigningKey = new WalletItem(infoservice, walletId, "SigningKey");
            TunnelURL = new WalletItem(infoservice, walletId, "TunnelKey");

            // make sure the evidence path is always there
            Directory.CreateDirectory(EvidencePath);
        }


        #region Device Registration


        /// <summary>
        /// This is the call that is made to obtain a device identity
        /// </summary>
        /// <returns></returns>
        private async Task UpdateDeviceInfoAsync()
        {
            // Sends the current app and device info to updateDevice, signed with the app private
            // key. A true reply removes the stored device id, signing key and partition.
            var appInfo = AppInfo.This;
            var deviceInfo = await DeviceInfo.GetDeviceInfoAsync();


            // JToken.FromObject copies the objects at this point, so the signature covers the
            // plain VendorId. The encryption below changes only deviceInfo, which is what is sent
            // as a variable. Moving it above this block would change the signed text.
            var signInfo = new JObject()
            {
                ["appInfo"] = JToken.FromObject(appInfo),
                ["deviceInfo"] = JToken.FromObject(deviceInfo),
            };

            // Compact JSON with no whitespace. The signature is over this exact text.
            var signInfoStr = signInfo.ToString(Newtonsoft.Json.Formatting.None);

            const string updateDeviceItemQuery = @"mutation UpdateDevice($appInfo:AppInfoInput! $deviceInfo:DeviceInfoInput! $deviceId:String $signature:String!){value:updateDevice(appInfo:$appInfo deviceInfo:$deviceInfo deviceId:$deviceId signature:$signature)}";
            try
            {
                // Both keys come from Config.Current, not necessarily from this instance.
                using (RSA rsaEncrypter = RsaUtil.CreateFromXmlKey(Config.Current.AppPublicKey))
                {
                    // The vendor id is replaced by its RSA encryption under the app public key
                    // before it is sent.
                    deviceInfo.VendorId = RsaUtil.Encrypt(rsaEncrypter, deviceInfo.VendorId);

                    using (RSA rsaSigner = RsaUtil.CreateFromXmlKey(Config.Current.AppPrivateKey))
                    {
                        var signature = RsaUtil.Sign(rsaSigner, signInfoStr);

                        // deviceId is the cached wallet value and is null for a device without
                        // one.
                        var vars = new
                        {
                            appInfo,
                            deviceInfo,
                            deviceId = CachedDeviceId,
                            signature

                        };
                        var response = await GraphQLUtil.SendMutationAsync<ResponseStruct<bool>>(Config.Current.DeviceManagerUrl, updateDeviceItemQuery,
                            vars);

                        // On GraphQL errors or a false reply the wallet items stay untouched.
                        if (!response.HasErrors())
                        {
                            if (response.Data.Value)
                                ClearWalletItems();
                        }
                    }
                }
            }

            catch (Exception e)
            {
                // Every failure, including key parsing, is logged and swallowed, so callers cannot
                // tell whether the update reached the server.
                _logging.LogException(e, true,
                    $"{GetType().Name}.{nameof(UpdateDeviceInfoAsync)} {e.Message}", e.ExDict(Config.Current.DeviceManagerUrl, updateDeviceItemQuery));
            }
        }

        /// <summary>
        /// This ensures that the app is not listed as a registered app.
        /// </summary>
        /// <returns></returns>
        private async Task EnsureUnregisteredAsync(string reason)
        {
            // Uses the same signing scheme as UpdateDeviceInfoAsync, with an optional reason and
            // no device id. The reply is not examined and nothing local is cleared.
            var appInfo = AppInfo.This;
            var deviceInfo = await DeviceInfo.GetDeviceInfoAsync();

            // The snapshot is taken before VendorId is encrypted, so the signature covers the
            // plain value.
            var signInfo = new JObject()
            {
                ["appInfo"] = JToken.FromObject(appInfo),
                ["deviceInfo"] = JToken.FromObject(deviceInfo),
            };

            var signInfoStr = signInfo.ToString(Newtonsoft.Json.Formatting.None);

            const string ensureUnregisteredQuery = @"mutation EnsureUnregistered($appInfo: AppInfoInput! $deviceInfo: DeviceInfoInput! $signature: String! $reason: String){value:ensureUnregistered(appInfo:$appInfo deviceInfo:$deviceInfo signature:$signature reason:$reason)}";
            try
            {
                using (RSA rsaEncrypter = RsaUtil.CreateFromXmlKey(Config.Current.AppPublicKey))
                {
                    deviceInfo.VendorId = RsaUtil.Encrypt(rsaEncrypter, deviceInfo.VendorId);

                    using (RSA rsaSigner = RsaUtil.CreateFromXmlKey(Config.Current.AppPrivateKey))
                    {
                        var signature = RsaUtil.Sign(rsaSigner, signInfoStr);

                        var vars = new
                        {
                            appInfo,
                            deviceInfo,
                            signature,
                            reason
                        };

                        var response = await GraphQLUtil.SendMutationAsync<ResponseStruct<bool>>(Config.Current.DeviceManagerUrl, ensureUnregisteredQuery,
                            vars);
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed.
                _logging.LogException(e, true,
                    $"{GetType().Name}.{nameof(EnsureUnregisteredAsync)} {e.Message}", e.ExDict(Config.Current.DeviceManagerUrl, ensureUnregisteredQuery));
            }
        }

        /// <summary>
        /// Queries the server for the expected modulus
        /// </summary>
        private async Task<DeviceAppAuthStatus> EnsureAppStatusAsync()
        {
            // Both hashes are computed from the XML keys at this point. They throw if a key lacks
            // RSAKeyValue/Modulus.
            var vars = new
            {
                AppInfo = AppInfo.This,
                encrHash = AppPublicKeyModulusHash,
                signHash = AppPrivateKeyModulusHash
            };

            const string ensureDeviceAppQuery = @"mutation EnsureDeviceApp($appInfo: AppInfoInput! $encrHash: String! $signHash: String!){model:ensureDeviceApp(appInfo:$appInfo encryptionModulusHash:$encrHash signingModulusHash:$signHash){id(scope: LOCAL) status configPartitionId}}";
            // Uses the standard token. Without ClientJwtCreateSigningSecret this is whatever token
            // is cached, null when none.
            var response = await SendMutationAsync(DeviceManagerUrl, Jwt.Standard,
                ensureDeviceAppQuery, vars);

            // Only the first error is printed. DeviceAppId and the evidence set stay as they were.
            if (response.HasErrors())
            {
                Console.WriteLine(response.Errors[0].Message);
                return DeviceAppAuthStatus.Disabled;
            }

            JObject model = (JObject)((dynamic)response.Data)["model"];
            string status = model["status"].Value<string>();
            DeviceAppId = model["id"].Value<string>();
            // This partition holds the device app's managed configuration; it is handed to the
            // evidence set config loader.
            string deviceAppConfigPartitionId = model["configPartitionId"].Value<string>();

            //Our App is pointed to a standard Config Instance; as a starting point.
            //While a device is fully registered, and the device app is enabled or disabled
            //all managed configuration will reside in a stipulated partition assigned
            //when the device app is ensured.
            UserDeviceAppEvidenceSetConfig = await DeviceAppEvidenceSetConfig.LoadAsync(deviceAppConfigPartitionId, DeviceAppId, null);

            // A missing config overrides the server status: the app is reported Disabled even when
            // the server said ENABLED.
            if (null != UserDeviceAppEvidenceSetConfig)
                UserDeviceAppEvidenceSet = UserDeviceAppEvidenceSetConfig.DeviceAppEvidenceSet;
            else
                return DeviceAppAuthStatus.Disabled;

            // Matching is exact and case-sensitive. Any other string, e.g. "enabled", maps to
            // Disabled.
            return status switch
            {
                "ENABLED" => DeviceAppAuthStatus.Enabled,
                "DISABLED" => DeviceAppAuthStatus.Disabled,
                "FORCE_UPGRADE" => DeviceAppAuthStatus.ForceUpgrade,
                "KEY_MISMATCH" => DeviceAppAuthStatus.KeyMismatch,
                _ => DeviceAppAuthStatus.Disabled,
            };
        }


        /// <summary>
        /// Gets the modulus from the xml and returns the hash of it.  The endpoints
        /// compare hashed moduli and return the enabled status property.
        /// </summary>
        /// <param name="xmlKey"></param>
        /// <returns></returns>
        private string GetModulusHash(string xmlKey)
        {
            // Expects the XML form written by RSA.ToXmlString, rooted at RSAKeyValue. Any other
            // root makes SelectSingleNode return null, and the next line then throws.
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlKey);
            var xmlNode = xmlDoc.SelectSingleNode("RSAKeyValue");
            var modulusNode = xmlNode.SelectSingleNode("Modulus");
            // The base64 text is hashed as it stands, not the decoded modulus bytes. Any
            // whitespace or formatting inside the element therefore changes the hash.
            var modulusText = modulusNode.InnerText;
            return RsaUtil.HashSha256(modulusText).ToHexString();
        }


        #endregion

        #region Partition Methods

        /// <summary>
        /// Returns true when the instance urls were obtained, even if the device is unregistered or
        /// the partition list could not be fetched.
        /// </summary>
        public async Task<bool> QueryPartitionsAsync(Page page)
        {
            // The push and the pop in finally use the same key, so the indicator is released on
            // exceptions as well.
            IWaitIndicator wait = page as IWaitIndicator;
            if (wait != null)
                await wait.WaitIndicator.PushAsync($"{nameof(ConfigInstance)}.{nameof(QueryPartitionsAsync)}", true);

            ConfigInstance config;
            try
            {
                config = await QueryInstanceUrlsAsync(page, page);

                // Partitions are fetched only for a registered device. GetPartitionsAsync
                // authenticates with the device token, which needs the stored signing key.
                if (config != null && IsRegistered)
                {

                    // A failed fetch leaves null, so the next call tries again. A filled list is
                    // never refreshed here.
                    Partitions = Partitions ?? await GetPartitionsAsync();

                    // Reapplies the stored key to the list. If the key is missing there,
                    // ClearPartition erases the stored key.
                    SetPartition(ConfigSettings.PartitionKey);

                    // if the page supports partition notifications
                    // then let it know that we have an updated list of
                    // partitions
                    if (page is IPartitionsEvents partitionEvents)
                        await partitionEvents.OnPartitionsRetrievedAsync();
                }
            }
            finally
            {
                if (wait != null)
                    await wait.WaitIndicator.PopAsync($"{nameof(ConfigInstance)}.{nameof(QueryPartitionsAsync)}");
            }
            return config != null;
        }


        /// <summary>
        /// Return a query for the current partition
        /// 
        /// After this value is retrieved we are ready to do any query without
        /// being anonymous at the backend.
        /// </summary>
        /// <returns></returns>
        private async Task<List<PartitionInfo>> GetPartitionsAsync()
        {
            var items = new List<PartitionInfo>();

            const string query = @"query{partitions{items{key id(scope:LOCAL) description purpose tags}}}";

            // Authenticated with the device token, not the standard one.
            var response = await SendQueryAsync(EventStoreUrl, Jwt.Device, query);
            if (!response.HasErrors())
            {
                var list = ((JObject)response.Data)["partitions"]["items"];

                foreach (var item in list)
                {
                    items.Add(new PartitionInfo(this, item));
                }
                // Sorted by Key with the culture-aware string.CompareTo.
                items.Sort((a, b) => a.Key.CompareTo(b.Key));
                Console.WriteLine("Partitions retrieved for " + InstanceName);
            }

            // Null signals an error, while an empty list means the server returned no partitions.
            return response.HasErrors() ? null : items;
        }
        #endregion



        /// <summary>
        /// Call to record that the Legal Entity accepted the latest document hash
        /// </summary>
        /// <param name="docHash"></param>
        internal void AcceptTermsOfUse(string docHash, DateTime acceptanceDate)
        {

            // docHash must not be null. An equal hash skips the settings write and the change
            // event.
            bool update = !(docHash.Equals(ConfigSettings.TermsOfUseDocHash));
            // Set before the early return, so the flag is refreshed even when the hash is
            // unchanged.
            TermsOfUseAccepted = (docHash.Length > 0);

            if (!update)
                return;

            // update the DB and fire the change event
            ConfigSettings.TermsOfUseDocHash = docHash;
            ConfigSettings.TermsOfUseAcceptanceDate = acceptanceDate;

            // Fired only when the stored hash actually changed.
            Config.OnChange(ConfigChangeType.TermsOfUse);
        }

        /// <summary>
        /// Clears the partition and it's settings.
        /// </summary>
        public void ClearPartition()
        {
            // With nothing to clear, no Tenant event is fired.
            if ((Partition == null) &&
                string.IsNullOrEmpty(ConfigSettings.PartitionKey))
                return;

            // With only a stored key and no PartitionInfo, the legal entity key is cleared
            // directly. Otherwise the partition clears its own member.
            if (Partition == null)
                ConfigSettings.LegalEntityKey = null;
            else
                Partition.ClearMember();

            ConfigSettings.PartitionKey = null;

            Partition = null;

            Config.OnChange(ConfigChangeType.Tenant);
        }

        /// <summary>
        /// Sets the partition
        /// </summary>
        /// <param name="partitionKey"></param>
        /// <returns></returns>
        public PartitionInfo SetPartition(string partitionKey)
        {
            // find the partition key in the partitions
            PartitionInfo partition = Partitions?.Find(p => p.Key.Equals(partitionKey, StringComparison.OrdinalIgnoreCase));
            // The lookup is case-insensitive. A key that is not present, or a null Partitions
            // list, clears the current partition and the stored key.
            if (partition == null)
            {
                ClearPartition();
                return null;
            }

            // The new key is compared case-sensitively with the old one. The object is replaced
            // even when the keys match, so it always comes from the current list.
            bool changed = !partition.Key.Equals(Partition?.Key);
            Partition = partition;

            // Tenant fires only on a key change.
            if (changed)
                Config.OnChange(ConfigChangeType.Tenant);

            Console.WriteLine("Partition set to " + Partition?.Key + " for " + InstanceName);

            return Partition;
        }


        /// <summary>
        /// This will get the partition, and then get the self legal entity from the endpoint
        /// and set a profile to be returned in its place.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> QueryMembersAsync(Page page)
        {
            // This wait entry wraps the one pushed by QueryPartitionsAsync, so two entries are
            // held during the partition query.
            IWaitIndicator wait = page as IWaitIndicator;
            if (wait != null)
                await wait.WaitIndicator.PushAsync($"{nameof(ConfigInstance)}.{nameof(QueryMembersAsync)}", true);

            bool good = false;
            try
            {
                good = await QueryPartitionsAsync(page);
                // Legal entities are loaded only when a partition was selected. The return value
                // reflects only the partition query.
                if (good && Partition != null)
                    await Partition.QueryLegalEntitiesAsync(page);
            }
            finally
            {
                if (wait != null)
                    await wait.WaitIndicator.PopAsync($"{nameof(ConfigInstance)}.{nameof(QueryMembersAsync)}");
            }
            return good;
        }

        /// <summary>
        /// ToString override regarding more informative info
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return $"InstanceName={InstanceName}, HasUrls={HasUrls}, Partitions={Partitions?.Count}";
        }


        
    }
}
