/*
 * Carries one capture of device evidence and uploads it. The capture holds configuration and
 * capture times, optional external-time and GPS details, and item strings.
 * UploadDeviceEvidenceAsync serializes the content to JSON and signs that exact string with the
 * RSA key from configuration. It then sends the device id, the content, the signature and the
 * current UTC time through a GraphQL mutation to the evidence endpoint. It returns the model
 * string from the response.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using CALDATO.Xamarin.Common.Services;
using CALDATO.Xamarin.Common.Utils;
using CALDATO.Xamarin.Common.Xamarin;
using CALDATO.Xamarin.Protocols.Services;

namespace CALDATO.Xamarin.Protocols.Model.ValueTypes
{
    public class _DeviceEvidenceContent
    {
        public string DeviceAppEvidenceSetId { get; set; }
        public string EvidenceSetId { get; set; }
        public DateTime ConfigTime { get; set; }
        public DateTime CaptureTime { get; set; }
        public DateTime? UploadTime { get; set; }
        public _ExternalTime ExternalTimeInfo { get; set; }
        public _GpsInfo Location { get; set; }
        public List<string> Items { get; set; }

        public static async Task<string> UploadDeviceEvidenceAsync(_DeviceEvidenceContent deviceEvidenceContent)
        {
            string jsonContent = JsonConvert.SerializeObject(deviceEvidenceContent, JsonUtil.DefaultSerializerSettings);
            using var rsaSigner = RsaUtil.CreateFromXmlKey(Config.Current.SigningKey.CachedValue);

            // The signature covers the serialized string itself, and the mutation sends that same
            // string as content, so signature and payload stay matched character for character.
            string signature = RsaUtil.Sign(rsaSigner, jsonContent);
            
            // The upload time is stamped here, after signing, so it sits outside the signed
            // content and does not change the signature.
            var vars = new {deviceId = IdUtils.ToBase64Id(Config.Current.DeviceId.CachedValue), content = jsonContent, signature, uploadTime = DateTime.UtcNow};

            var response = await Config.Current.SendMutationAsync<ResponseModel<string>>(Config.Current.EvidenceUrl, Jwt.Device, 
                "mutation ($deviceId:String! $content:String! $signature:String! $uploadTime:DateTime!){model:uploadDeviceEvidence(deviceId:$deviceId content:$content signature:$signature uploadTime:$uploadTime)}",
                vars
            );

            return response.Data.Model;
        }
    }


    public class _ExternalTime
    {
        public long DeviceTimeDeltaMs { get; set; }
        public long SecsSinceVerified { get; set; }
        public long BackgroundCnt { get; set; }
        public string ExternalTimeSource { get; set; }
    }

    public class _GpsInfo
    {
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public double? Accuracy { get; set; }
        public long? SecsSinceCapture { get; set; }
        public string CaptureInfo { get; set; }
    }
}
