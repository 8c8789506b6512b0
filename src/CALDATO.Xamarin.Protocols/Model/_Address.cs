/*
 * Postal address wrapped around a JObject, with each line, city, region, postal code and country
 * read from its camelCase key and null when the key is absent.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CALDATO.Xamarin.Protocols.Model
{
    public class _Address : CALDATO.Xamarin.Common.Utils.IJObj
    {
        [JsonIgnore] public JObject JObj { get; set; } = new JObject();
        /// <summary>
        /// Throws InvalidCastException if the token is not a JObject.
        /// </summary>
        public _Address(JToken jObj) => JObj = (JObject)jObj;
        public _Address() { }
        public string Name => JObj["name"]?.Value<string>();
        public string Street1 => JObj["street1"]?.Value<string>();
        public string Street2 => JObj["street2"]?.Value<string>();
        public string Street3 => JObj["street3"]?.Value<string>();
        public string Street4 => JObj["street4"]?.Value<string>();
        public string City => JObj["city"]?.Value<string>();
        public string StateProv => JObj["stateProv"]?.Value<string>();
        public string PostalCode => JObj["postalCode"]?.Value<string>();
        public string Country => JObj["country"]?.Value<string>();
    }
}
