/*
 * Models a legal entity as a view over the JObject returned by GraphQL, with GraphQLFields listing
 * the selection that fills it. Scalar properties read JObj on every access, and nested objects are
 * wrapped on demand, so each access makes a fresh wrapper. LoadDeviceAppEvidenceSetAsync is the
 * only stateful part. It uses the current config's partition and device app ids plus this entity's
 * Id to fetch an evidence set configuration, stores it, and raises a config change so listeners
 * can re-read it. A wait indicator is pushed and popped around the call.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CALDATO.Xamarin.Common.Utils;
using CALDATO.Xamarin.Common.Xamarin;
using CALDATO.Xamarin.Protocols.Model.ValueTypes;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace CALDATO.Xamarin.Protocols.Model
{
    public class _LegalEntity : IJObj
    {
        /// <summary>
        /// The nested partition, taxJurisdiction, networkOperator, jurisdiction and parent objects
        /// select only id and key, so wrappers such as Parent expose only those fields.
        /// </summary>
        public const string GraphQLFields = "{id partitionId partition{id key} key type name address{name street1 street2 street3 street4 city stateProv postalCode country} serviceAddress{name street1 street2 street3 street4 city stateProv postalCode country} taxId taxJurisdictionId taxJurisdiction{id key} networkOperatorId networkOperator{id key} jurisdictionId jurisdiction{id key} parentId parent{id key} documentsId documents{id } controls createDate _context{effective event explicitEffective hash jsonBody note ordinal role transId ts type}}";
        
        // IJObj
        [JsonIgnore]
        public JObject JObj { get; set; } = new JObject();

        // Device app evidence set config
        public DeviceAppEvidenceSetConfig DeviceAppEvidenceSetConfig { get; private set; } = null;
        /// <summary>
        /// Both evidence properties stay null until LoadDeviceAppEvidenceSetAsync runs, and they
        /// are null again if that load returns null.
        /// </summary>
        public DeviceAppEvidenceSet DeviceAppEvidenceSet { get; private set; } = null;
        
        // Constructors
        public _LegalEntity(JToken jObj) { JObj = (JObject)jObj; }
        public _LegalEntity() { }

        // Properties
        public string Id { get => JObj["id"]?.Value<string>(); }
        public string PartitionId { get => JObj["partitionId"]?.Value<string>(); }
        public _Partition Partition { get => this.Obj<_Partition>("partition"); }
        public string Key { get => JObj["key"]?.Value<string>(); }
        public string Type { get => JObj.ContainsKey("type") ? JObj["type"].Value<string>() : null; }
        public string Name { get => JObj["name"]?.Value<string>(); }
        /// <summary>
        /// HasValues is false for an empty object, so both "address": {} and a missing key give
        /// null rather than an empty _Address.
        /// </summary>
        public _Address Address { get => JObj.ContainsKey("address") && JObj["address"].HasValues ? new _Address(JObj["address"]) : null; }
        public _Address ServiceAddress { get => JObj.ContainsKey("serviceAddress") && JObj["serviceAddress"].HasValues ? new _Address(JObj["serviceAddress"]) : null; }
        public string TaxId { get => JObj["taxId"]?.Value<string>(); }
        public string TaxJurisdictionId { get => JObj["taxJurisdictionId"]?.Value<string>(); }
        public string NetworkOperatorId { get => JObj["networkOperatorId"]?.Value<string>(); }
        public string JurisdictionId { get => JObj["jurisdictionId"]?.Value<string>(); }
        public string ParentId { get => JObj["parentId"]?.Value<string>(); }
        public _LegalEntity Parent { get => this.Obj<_LegalEntity>("parent"); }
        public string DocumentsId { get => JObj["documentsId"]?.Value<string>(); }
        public string Controls { get => JObj["controls"]?.Value<string>(); }
        public DateTime CreateDate { get => JObj.ContainsKey("createDate") ? JObj["createDate"].Value<DateTime>() : default(DateTime); }
        public _Context _Context { get => this.Obj<_Context>("_context"); }

        // Methods

        // Loading device app evidence set
        public async Task LoadDeviceAppEvidenceSetAsync(IWaitIndicator waitIndicator)
        {
            // Push and pop use the same key string, and the pop sits in finally, so the indicator
            // is removed even when the load throws.
            if (waitIndicator != null) await waitIndicator.WaitIndicator.PushAsync("LegalEntity.LoadDeviceAppEvidenceSetAsync", true);
            try 
            {
                // If there is no current config or partition, these ids are null and are still
                // passed on to LoadAsync rather than stopping the load.
                var partitionId = Services.Config.Current?.Partition?.Id;
                var deviceAppId = Services.Config.Current?.DeviceAppId;
                var legalEntityId = Id;
                // On the left of the assignment is this instance's property. In the call, the same
                // name binds to the type, so LoadAsync here is the static method.
                DeviceAppEvidenceSetConfig = await DeviceAppEvidenceSetConfig.LoadAsync(partitionId, deviceAppId, legalEntityId);
                // A null result from LoadAsync, caused by a request failure, GraphQL errors or an
                // empty model, clears the set as well.
                DeviceAppEvidenceSet = DeviceAppEvidenceSetConfig?.DeviceAppEvidenceSet;
                // The change is raised after both properties are assigned, so handlers see the new
                // values, including null.
                Services.Config.OnChange(Services.ConfigChangeType.DeviceAppEvidenceSet);
            }
            finally
            {
                if (waitIndicator != null) await waitIndicator.WaitIndicator.PopAsync("LegalEntity.LoadDeviceAppEvidenceSetAsync");
            }
        }
    }
}
