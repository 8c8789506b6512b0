/*
 * Holds app-wide static configuration: named config instances, the current instance, the
 * authentication tracker and the chosen QR scanner. Init must run before anything else, because
 * nearly every status property reads Current without a null check. Init picks the current instance
 * and resolves the scanner from ConfigSettings. Assigning Current afterwards raises OnChange with
 * ConfigChangeType.Instance, and AuthTracker raises the same callback for authentication and
 * activity changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CALDATO.Xamarin.Protocols.Services
{
  public static class Config
  {
    public const string AppleSigninTeamId = "YOUR_APPLE_TEAM_ID";

    public static ConfigFlow Flow { get; private set; } = null;
    public static Dictionary<string, ConfigInstance> ConfigInstances { get; private set; } = new Dictionary<string, ConfigInstance>();
    public static string DefaultConfigName { get; private set; } = string.Empty;
    public static string DefaultScannerName { get; private set; } = "Device Default";
    public static AuthTracker AuthTracker { get; set; } = null;

    private static ConfigInstance _current = null;
    public static Action<ConfigChangeType> OnChange { get; set; } = null;

    public static void Init(ConfigFlow configFlow, Dictionary<string, ConfigInstance> configInstances, string defaultConfigName, AuthTracker authTracker = null, string defaultScannerName = null)
    {
      Flow = configFlow;

      if (configInstances.Count == 0)
        throw new InvalidOperationException("At least one config instance must be provided");

      // Once instances are loaded, later calls keep the first dictionary, default name, tracker
      // and scanner; only Flow is replaced, because it is assigned above this check.
      if (ConfigInstances.Count > 0)
        return;

      ConfigInstances = configInstances;
      DefaultConfigName = defaultConfigName;

      if (authTracker == null)
        authTracker = new AuthTracker();


      if(defaultScannerName != null)
        DefaultScannerName = defaultScannerName;

      AuthTracker = authTracker;

      // This assigns the field directly, so choosing the startup instance raises no OnChange. If
      // the saved instance name is not a key, it falls back to the first entry the dictionary
      // enumerates.
      _current = ConfigInstances.ContainsKey(ConfigSettings.InstanceName) ? ConfigInstances[ConfigSettings.InstanceName] : ConfigInstances.First().Value;
      SetQRCodeScanner(ConfigSettings.ScannerImplementation ?? DefaultScannerName);
    }

    public static ConfigInstance Current
    {
      get  { return _current; }
      // Every assignment notifies listeners, even when the same instance is assigned again.
      set
      {
        _current = value;
        OnChange?.Invoke(ConfigChangeType.Instance);
      }
    }

    public static async Task InitCurrent()
    {
      await Current.QueryMembersAsync(null);
    }

    public static PartitionInfo Partition 
    {
      get
      {
        return Current.Partition;
      }
    }

    /// <summary>
    /// Compares ConfigUrl case-insensitively and returns null when no instance matches.
    /// </summary>
    public static ConfigInstance GetConfigInstanceFromUrl(string url) =>
      ConfigInstances.Where(ci => ci.Value.ConfigUrl.Equals(url, StringComparison.OrdinalIgnoreCase)).Select(ci => ci.Value).FirstOrDefault();

    public static bool IsInitialized => Current.Partition?.LegalEntity != null && IsAcceptableVersion;
    public static bool HasUrls => Current.HasUrls;
    public static bool HasPartitions => Current.Partitions != null && Current.Partitions.Count > 0 && IsAcceptableVersion;
    public static bool IsAcceptableVersion => Current.IsAcceptableVersion;
    public static bool IsRegistered => Current.IsRegistered;
    public static bool IsEnabled => Current.IsEnabled;
    public static bool IsAuthenticated => AuthTracker.IsAuthenticated;
    /// <summary>
    /// This is the only status property that tolerates a null Current; it reports false instead of
    /// throwing.
    /// </summary>
    public static bool IsAppEnabled => Current?.IsAppEnabled ?? false;
    public static bool TermsOfUseAccepted => Current.TermsOfUseAccepted;

    public static string QRCodeScanner { get; private set; }
    public static Common.Services.ScannerImpl Scanner { get; private set; }

    /// <summary>
    /// Any name outside the four known values is stored as "Device Default". For example, "Foo" on
    /// Android leaves QRCodeScanner as "Device Default" and sets Scanner to ZebraCrossing.
    /// </summary>
    public static void SetQRCodeScanner(string scannerImplementation)
    {
      switch (scannerImplementation)
      {
        case "Device Default":
        case "iOS Fenmetro Native":
        case "Mobile Barcode Scanner":
        case "Zebra Crossing":
          QRCodeScanner = scannerImplementation;
          break;
        default:
          QRCodeScanner = "Device Default";
          break;
      }

      // A local copy is resolved so that QRCodeScanner keeps the selection as chosen, including
      // "Device Default", while Scanner gets a concrete implementation.
      var name = QRCodeScanner;

      // "Device Default" maps by platform: iOS gets the Fenmetro native scanner and every other
      // platform gets Zebra Crossing.
      if (name.Equals("Device Default", StringComparison.OrdinalIgnoreCase))
        name = Device.RuntimePlatform.Equals("iOS", StringComparison.OrdinalIgnoreCase) ? "iOS Fenmetro Native" : "Zebra Crossing";

      switch (name)
      {
        case "iOS Fenmetro Native":
          Scanner = Common.Services.ScannerImpl.iOSFenmetroNative;
          break;
        case "Mobile Barcode Scanner":
          Scanner = Common.Services.ScannerImpl.MobileBarcodeScanner;
          break;
        case "Zebra Crossing":
          Scanner = Common.Services.ScannerImpl.ZebraCrossing;
          break;
        default:
          throw new InvalidOperationException($"Scanner case {name} not handled");
      }
    }
  }
}
