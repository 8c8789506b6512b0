using System.Collections.Generic;

namespace CALDATO.Xamarin.Protocols.Model.ValueTypes
{
    public class DeviceAppEvidenceSetConfig
    {
        public string DeviceAppEvidenceSetId { get; set; }
        public string EvidenceSetId { get; set; }
        public string PositionId { get; set; }
        public List<string> DocumentationIds { get; set; }
    }

    public enum DeviceAppAuthStatus
    {
        Enabled,
        Disabled,
        ForceUpgrade,
        KeyMismatch
    }
}
