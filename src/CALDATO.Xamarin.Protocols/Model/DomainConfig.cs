/*
 * Wraps one partition configuration entry as a live view over a JSON object, reading domain,
 * serialization type, structure version and value on each property access. Nothing is copied out,
 * so changing or replacing JObj changes what the properties return.
 */
using System.Runtime.CompilerServices;
using GraphQL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CALDATO.Xamarin.Common.Services;
using CALDATO.Xamarin.Common.Utils;
using Xamarin.Forms;

namespace CALDATO.Xamarin.Protocols.Model
{
    public class _DomainConfig : IJObj
    {
		// IJObj
        [JsonIgnore]
        public JObject JObj { get; set; } = new JObject();

        // Constructors
        public _DomainConfig(JToken jObj) { JObj = (JObject)jObj; }
        public _DomainConfig() { }

        // Properties
        public string Domain { get => JObj["domain"]?.Value<string>(); }
        /// <summary>
        /// ContainsKey returns null when the key is missing, and Value&lt;string&gt; also yields
        /// null when the key holds JSON null.
        /// </summary>
        public string SerializationType { get => JObj.ContainsKey("serializationType") ? JObj["serializationType"].Value<string>() : null; }
        /// <summary>
        /// Value&lt;long?&gt; maps a JSON null to null, so both a missing key and an explicit null
        /// give no version.
        /// </summary>
        public long? ConfigStructureVersion { get => JObj.ContainsKey("configStructureVersion") ? JObj["configStructureVersion"].Value<long?>() : default(long?); }
        public string Value { get => JObj["value"]?.Value<string>(); }
    }
}
