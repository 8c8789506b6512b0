/*
 * Holds a JSON-mapped record with an id, a description and a list of evidence set configs, and
 * adds a base64 form of the id.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CALDATO.Xamarin.Common.Utils;

namespace CALDATO.Xamarin.Protocols.Model.ValueTypes
{
    public class DeviceAppEvidenceSet
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonIgnore] public string IdB64 => IdUtils.ToBase64Id(Id);
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("evidenceSets")] public List<EvidenceSetConfig> EvidenceSets { get; set; }
        /// <summary>
        /// False for both a null list and an empty one.
        /// </summary>
        public bool HasEvidenceSets => EvidenceSets != null && EvidenceSets.Count > 0;
    }
}
