/*
 * Models a partition as a view over its GraphQL JObject, with GraphQLFields as the matching
 * selection set. Most properties read JObj on each access. The exception is Configurations, which
 * turns the configurations array into _DomainConfig wrappers once and keeps that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CALDATO.Xamarin.Common.Utils;
using Xamarin.Forms;

namespace CALDATO.Xamarin.Protocols.Model
{
    public class _Partition : IJObj
    {
        /// <summary>
        /// The configurations selection matches the four fields that _DomainConfig reads.
        /// </summary>
        public const string GraphQLFields = "{id key purpose configurations{domain serializationType configStructureVersion value} ownedBy tags description createDate _context{effective event explicitEffective hash jsonBody note ordinal role transId ts type}}";
        
        // IJObj
        [JsonIgnore]
        public JObject JObj { get; set; } = new JObject();

        // Constructors
        public _Partition(JToken jObj) { JObj = (JObject)jObj; }
        public _Partition() { }

        // Properties
        public string Id { get => JObj["id"]?.Value<string>(); }
        public string Key { get => JObj["key"]?.Value<string>(); }
        public string Purpose { get => JObj["purpose"]?.Value<string>(); }
        
        /// <summary>
        /// This field caches the list built by Configurations. It is filled on first access and
        /// then reused, even if JObj is replaced later.
        /// </summary>
        List<_DomainConfig> _configurations = null;
        public List<_DomainConfig> Configurations { get => _configurations ?? (_configurations = Util.PropertyAsList<_DomainConfig>(JObj["configurations"])); }
        public string OwnedBy { get => JObj["ownedBy"]?.Value<string>(); }
        /// <summary>
        /// This returns a new list on every call. When tags is missing or empty it returns an empty
        /// list rather than null, so callers can change the list without affecting JObj.
        /// </summary>
        public List<string> Tags { get => JObj.ContainsKey("tags") && JObj["tags"].HasValues ? JObj["tags"].Values<string>().ToList() : new List<string>(); }
        public string Description { get => JObj["description"]?.Value<string>(); }
        public DateTime CreateDate { get => JObj.ContainsKey("createDate") ? JObj["createDate"].Value<DateTime>() : default(DateTime); }
        public _Context _Context { get => this.Obj<_Context>("_context"); }
    }
}
