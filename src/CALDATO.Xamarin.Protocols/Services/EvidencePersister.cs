/*
 * Stores one evidence capture on disk. The constructor creates a fresh folder under the configured
 * evidence path. PersistCapturedEvidenceContentAsync writes the captured items, together with
 * time, clock-accuracy and GPS metadata, as JSON to Properties.json in that folder. Dispose
 * deletes the folder if that file was never written. Wrapping a capture in a using block therefore
 * removes the folder of a capture that failed or was abandoned. Both writing and cleanup raise
 * EvidenceCaptured.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CALDATO.Xamarin.Common.Services;
using CALDATO.Xamarin.Common.Utils;
using CALDATO.Xamarin.Protocols.Model.ValueTypes;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace CALDATO.Xamarin.Protocols.Services {
    public class EvidencePersister : IDisposable {
        public DeviceAppEvidenceSetConfig DeviceAppEvidenceSetConfig { get; }
        public EvidenceSetConfig EvidenceSetConfig { get; }
        public string CaptureFolderName { get; }
        public string CaptureFolderPath { get; }
        public string CaptureFolderRelativePath { get; }
        public string PropertiesFilePath { get; }

        public EvidencePersister(DeviceAppEvidenceSetConfig deviceAppEvidenceSetConfig, EvidenceSetConfig evidenceSetConfig) {
            DeviceAppEvidenceSetConfig = deviceAppEvidenceSetConfig;
            EvidenceSetConfig = evidenceSetConfig;

            // The evidence set must be one of the device app set's own entries, compared with ==;
            // otherwise the constructor throws before any folder is created.
            if (deviceAppEvidenceSetConfig.DeviceAppEvidenceSet.EvidenceSets.ToList().Find(e => e == evidenceSetConfig) == null)
                throw new ArgumentException("EvidenceSetConfig is not part of the provided DeviceAppEvidenceSet");

            // The folder name is the UTC time in round-trip "o" format. The relative path pairs
            // the same name with EvidenceRelativePath.
            CaptureFolderName = DateTime.UtcNow.ToString("o");
            CaptureFolderPath = Path.Combine(Config.Current.EvidencePath, CaptureFolderName);
            Directory.CreateDirectory(CaptureFolderPath);
            CaptureFolderRelativePath = Path.Combine(Config.Current.EvidenceRelativePath, CaptureFolderName);
            PropertiesFilePath = Config.Current.GetEvidenceFilePath(CaptureFolderName, "Properties.json");
        }

        public async Task<(string serialized, DateTime captureTime)> PersistCapturedEvidenceContentAsync(string[] evidenceContent) {
            var serialized = SerializeCapturedEvidenceContent(evidenceContent);
            await using (var fileStream = File.CreateText(PropertiesFilePath)) {
                await fileStream.WriteAsync(serialized.serialized);
                fileStream.Close();
            }
            // The properties file is excluded from device backup through the platform file
            // service.
            DependencyService.Get<IFileService>().SetSkipBackup(PropertiesFilePath, true);
            Config.OnChange(ConfigChangeType.EvidenceCaptured);

            return serialized;
        }

        private (string serialized, DateTime captureTime) SerializeCapturedEvidenceContent(string[] evidenceContent) {
            // The same captureTime is embedded in the JSON and returned to the caller. Location
            // age is captureTime minus the fix timestamp, converted to whole seconds: a fix 30.4 s
            // old gives 30. With no location, the coordinates are null and the age is 0.
            var captureTime = DateTime.UtcNow;
            var clockAccuracyService = DependencyService.Get<IClockAccuracyService>();
            var location = DependencyService.Get<IGeoLocationService>().CurrentLocation;
            var deviceEvidenceContent =
                new _DeviceEvidenceContent {
                    DeviceAppEvidenceSetId = DeviceAppEvidenceSetConfig.DeviceAppEvidenceSet.Id.ToBase64Id(),
                    EvidenceSetId = EvidenceSetConfig.EvidenceSet.Id.ToBase64Id(),
                    ConfigTime = DeviceAppEvidenceSetConfig.QueryTime.ToUniversalTime(),
                    CaptureTime = captureTime,
                    ExternalTimeInfo = new _ExternalTime() {
                        DeviceTimeDeltaMs = clockAccuracyService.DeviceTimeDeltaMs,
                        SecsSinceVerified = clockAccuracyService.SecsSinceSample,
                        BackgroundCnt = clockAccuracyService.BackgroundCount,
                        ExternalTimeSource = clockAccuracyService.ExternalTimeSource
                    },
                    Location = new _GpsInfo() {
                        Latitude = location?.Latitude,
                        Longitude = location?.Longitude,
                        Accuracy = location?.Accuracy,
                        SecsSinceCapture = location == null ? 0 : Convert.ToInt64(captureTime.Subtract(location.Timestamp.DateTime).TotalSeconds)
                    },
                    Items = evidenceContent.ToList()
                };

            return (JsonConvert.SerializeObject(deviceEvidenceContent, JsonUtil.DefaultSerializerSettings), captureTime);
        }

        /// <summary>
        /// The presence of Properties.json marks a successful persist. Without it, the whole
        /// capture folder is removed recursively.
        /// </summary>
        public void Dispose() {
            // Delete the capture folder if evidence was not successfully persisted.
            if (!File.Exists(PropertiesFilePath)) {
                if (Directory.Exists(CaptureFolderPath)) Directory.Delete(CaptureFolderPath, recursive: true);
                Config.OnChange(ConfigChangeType.EvidenceCaptured);
            }
        }
    }
}
