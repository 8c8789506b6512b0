/*
 * Reads and writes app settings through the Plugin.Settings store, with each property name as the
 * storage key. InstanceName, ConfigUrl and ScannerImplementation use that plain key. The
 * terms-of-use, partition and legal-entity values are prefixed with Config.Current.WalletId, so
 * each wallet keeps its own copy. When Config.Current is null, those scoped getters return empty
 * or null and their setters store nothing.
 */
using System;
using Plugin.Settings.Abstractions;

namespace CALDATO.Xamarin.Protocols.Services
{
    public static class ConfigSettings
    {
        private static ISettings AppSettings => Plugin.Settings.CrossSettings.Current;

        public static string InstanceName {
            get => AppSettings.GetValueOrDefault(nameof(InstanceName), defaultValue: Config.DefaultConfigName);
            set => AppSettings.AddOrUpdateValue(nameof(InstanceName), value);

        }

        public static string ConfigUrl {
            // When nothing is stored, falls back to the URL registered for the default instance
            // name.
            get => AppSettings.GetValueOrDefault(nameof(ConfigUrl), defaultValue: Config.ConfigInstances[Config.DefaultConfigName].ConfigUrl);
            set => AppSettings.AddOrUpdateValue(nameof(ConfigUrl), value);

        }
        public static string TermsOfUseDocHash {
            get { return Config.Current == null ? string.Empty : AppSettings.GetValueOrDefault(Config.Current.WalletId + "-" + nameof(TermsOfUseDocHash), String.Empty); }
            set { if (Config.Current != null) AppSettings.AddOrUpdateValue(Config.Current.WalletId + "-" + nameof(TermsOfUseDocHash), value); }
        }

        public static DateTime? TermsOfUseAcceptanceDate {
            // The date is kept as an ISO 8601 round-trip string. A missing or empty stored value
            // yields null; any other value is parsed back into a DateTime.
            get { return Config.Current == null ? default(DateTime?) : string.IsNullOrEmpty(AppSettings.GetValueOrDefault(Config.Current.WalletId + "-" + nameof(TermsOfUseAcceptanceDate), default(String))) ? default : DateTime.Parse(AppSettings.GetValueOrDefault(Config.Current.WalletId + "-" + nameof(TermsOfUseAcceptanceDate), default(String))); }
            // Assigning null writes an empty string rather than removing the key, and the getter
            // reads that back as null.
            set { if (Config.Current != null) AppSettings.AddOrUpdateValue(Config.Current.WalletId + "-" + nameof(TermsOfUseAcceptanceDate), value.HasValue ? value.Value.ToString("o") : String.Empty); }
        }

        public static string PartitionKey
        {
            get => Config.Current == null ? String.Empty : AppSettings.GetValueOrDefault(Config.Current.WalletId + "-" + nameof(PartitionKey), defaultValue: String.Empty);
            set { if (Config.Current != null) AppSettings.AddOrUpdateValue(Config.Current.WalletId + "-" + nameof(PartitionKey), value); }

        }

        public static string LegalEntityKey
        {
            // The key also contains the partition id: wallet "w1" and partition "p2" give
            // "w1-p2-LegalEntityKey". With no partition the middle part is empty:
            // "w1--LegalEntityKey".
            get => Config.Current == null ? String.Empty : AppSettings.GetValueOrDefault(Config.Current.WalletId + "-" + Config.Current.Partition?.Id + "-" + nameof(LegalEntityKey), defaultValue: String.Empty);
            set { if (Config.Current != null) AppSettings.AddOrUpdateValue(Config.Current.WalletId + "-" + Config.Current.Partition?.Id + "-" + nameof(LegalEntityKey), value); }

        }

        public static string ScannerImplementation {
            get => AppSettings.GetValueOrDefault(nameof(ScannerImplementation), defaultValue: Config.DefaultScannerName);
            set => AppSettings.AddOrUpdateValue(nameof(ScannerImplementation), value);

        }

        public static void SetInstance(ConfigInstance instance)
        {
            // The two global values are written first. The two partition keys go under whatever
            // wallet Config.Current holds at this point, and are dropped if it is null. A missing
            // partition or legal entity stores null.
            InstanceName = instance.InstanceName;
            ConfigUrl = instance.ConfigUrl;
            PartitionKey = instance.Partition?.Key;
            LegalEntityKey = instance.Partition?.LegalEntity?.Key;
        }

        public static void ClearAllData()
        {
            AppSettings.Clear();
        }

    }
}
