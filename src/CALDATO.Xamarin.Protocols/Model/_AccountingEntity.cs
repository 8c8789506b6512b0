/*
 * Read-only view of an accounting entity held as a Newtonsoft JObject, where each property reads
 * its field from the JSON at access time rather than copying it into fields. GraphQLFields is the
 * selection set naming the fields these properties expect, including nested partition, legal
 * entity, chart, parent and consolidated references plus the _context audit block. Nested objects
 * and lists are built from sub-tokens through the IJObj helpers.
 */
using CALDATO.Xamarin.Common.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;

namespace CALDATO.Xamarin.Protocols.Model
{
    public class _AccountingEntity : IJObj
    {
        public const string GraphQLFields = "{id partitionId partition{id key} key name legalEntityId legalEntity{id key} currency reportingCurrency chartId chart{id key} parentId parent{id key} consolidatedIds consolidated{id key} createDate _context{effective event explicitEffective hash jsonBody note ordinal role transId ts type}}";

        [JsonIgnore]
        public JObject JObj { get; set; } = new JObject();
        /// <summary>
        /// The explicit cast throws InvalidCastException if the token is not a JObject, such as an
        /// array or a plain value.
        /// </summary>
        public _AccountingEntity(JToken jObj) => JObj = (JObject)jObj;
        public _AccountingEntity() { }

        /// <summary>
        /// A missing key makes the indexer yield null, so `?.` returns null instead of throwing.
        /// </summary>
        public string Id => JObj["id"]?.Value<string>();
        public string PartitionId => JObj["partitionId"]?.Value<string>();
        public _Partition Partition => this.Obj<_Partition>("partition");
        public string Key => JObj["key"]?.Value<string>();
        public string Name => JObj["name"]?.Value<string>();
        public string LegalEntityId => JObj["legalEntityId"]?.Value<string>();
        public _LegalEntity LegalEntity => this.Obj<_LegalEntity>("legalEntity");
        public string Currency => JObj["currency"]?.Value<string>();
        public string ReportingCurrency => JObj["reportingCurrency"]?.Value<string>();
        public string ChartId => JObj["chartId"]?.Value<string>();
        public string ParentId => JObj["parentId"]?.Value<string>();
        public _AccountingEntity Parent => this.Obj<_AccountingEntity>("parent");
        /// <summary>
        /// This is expression-bodied, so each read of ConsolidatedIdsIds builds a new Lazy and the
        /// list is not cached between reads.
        /// </summary>
        Lazy<List<string>> consolidatedIds => JObj["consolidatedIds"].LazyPropertyStringList();
        public List<string> ConsolidatedIdsIds => consolidatedIds.Value;
        Lazy<List<_AccountingEntity>> consolidated => JObj["consolidated"].LazyPropertyList<_AccountingEntity>();
        public List<_AccountingEntity> Consolidated => consolidated.Value;
        /// <summary>
        /// An absent createDate gives default(DateTime), 0001-01-01, rather than null.
        /// </summary>
        public DateTime CreateDate => (JObj.ContainsKey("createDate")) ? JObj["createDate"].Value<DateTime>() : default(DateTime);
        public _Context _Context => this.Obj<_Context>("_context");
    }
}
