/*
 * Holds one piece of identity evidence, with fields matching the evidences selection used when a
 * user identity is fetched.
 */
using System;
using Newtonsoft.Json.Linq;
using CALDATO.Xamarin.Common.Utils;

namespace CALDATO.Xamarin.Protocols.Model
{
    public class _UserIdentityEvidence
    {
        public string Type { get; set; }
        public string SubType { get; set; }
        public string DeviceEvidenceId { get; set; }
        public string CachedValue { get; set; }
        public DateTime CaptureTime { get; set; }
    }
}
