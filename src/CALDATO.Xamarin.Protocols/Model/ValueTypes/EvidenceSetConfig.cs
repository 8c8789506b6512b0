/*
 * Pairs a label and display guide with one evidence set, using the JSON names selected under
 * evidenceSets in the evidence set query.
 */
using Newtonsoft.Json;

namespace CALDATO.Xamarin.Protocols.Model.ValueTypes
{
    public class EvidenceSetConfig
    {
        [JsonProperty("label")] public string Label { get; set; }
        [JsonProperty("displayGuide")] public string DisplayGuide { get; set; }
        [JsonProperty("evidenceSet")] public EvidenceSet EvidenceSet { get; set; }
    }
}
