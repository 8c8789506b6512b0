/*
 * Interfaces for the device facilities the library needs: device identity, location, clock
 * accuracy, backup exclusion and scan feedback. Each app supplies its own implementations through
 * the DependencyService, as the example app does for a console host.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace CALDATO.Xamarin.Common.Services
{
    // The platform services: each app hands its own in through the DependencyService.

    public interface IIdentifierForDevice
    {
        string IdentifierForVendor { get; }
        string UserDeviceName { get; }
    }

    public interface IGeoLocationService
    {
        bool PermissionGranted { get; }
        Location CurrentLocation { get; }
        Task VerifyPermissionAsync();
    }

    public interface IClockAccuracyService
    {
        DateTime LastSampleTime { get; }
        long DeviceTimeDeltaMs { get; }
        long SecsSinceSample { get; }
        long BackgroundCount { get; }
        string ExternalTimeSource { get; }
        Task CheckExternalTimeAsync();
    }

    public interface IFileService
    {
        void SetSkipBackup(string path, bool skipBackup);
    }

    public interface IHapticFeedbackService
    {
        Task ScanSuccessFeedbackAsync();
    }
}
