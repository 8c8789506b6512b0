/*
 * Audit context attached to a record, wrapping a JObject. It covers effective times, the event,
 * hash chain fields, the JSON body, ordinal, role, transaction id and timestamp.
 */
using Newtonsoft.Json.Linq;
using CALDATO.Xamarin.Common.Utils;
using System;

namespace CALDATO.Xamarin.Protocols.Model
{
    public class _Context : IJObj
    {
        /// <summary>
        /// This selection also asks for rawContent, hashSource and previousHash, which the _context
        /// selection in _AccountingEntity.GraphQLFields leaves out.
        /// </summary>
        public const string GraphQLFields = "{effective event rawContent explicitEffective hashSource hash previousHash jsonBody note ordinal role transId ts type}";

        public _Context(JToken jObj) => JObj = (JObject)jObj;
        /// <summary>
        /// JObj has no initializer here, so after this constructor every property read throws until
        /// JObj is set.
        /// </summary>
        public _Context() { }
        public JObject JObj { get; set; }

        public DateTime? Effective => JObj["effective"]?.Value<DateTime?>();
        public string Event => JObj["event"]?.Value<string>();
        public string RawContent => JObj["rawContent"]?.Value<string>();
        public DateTime? ExplicitEffective => JObj["explicitEffective"]?.Value<DateTime?>();
        public string HashSource => JObj["hashSource"]?.Value<string>();
        public string Hash => JObj["hash"]?.Value<string>();
        public string PreviousHash => JObj["previousHash"]?.Value<string>();
        public string JsonBody => JObj["jsonBody"]?.Value<string>();
        public string Note => JObj["note"]?.Value<string>();
        /// <summary>
        /// Ordinal, Ts and Type have no `?.`, so a missing key throws instead of returning null.
        /// </summary>
        public int Ordinal => JObj["ordinal"].Value<int>();
        public string Role => JObj["role"]?.Value<string>();
        public string TransId => JObj["transId"]?.Value<string>();
        public DateTime Ts => JObj["ts"].Value<DateTime>();
        public string Type => JObj["type"].Value<string>();
    }
}
