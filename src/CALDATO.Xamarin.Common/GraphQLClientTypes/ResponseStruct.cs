using Newtonsoft.Json;

namespace CALDATO.Xamarin.Common.GraphQLClientTypes
{
    /// <summary>The data of a GraphQL response whose one scalar field is aliased "value".</summary>
    public class ResponseStruct<T>
    {
        [JsonProperty("value")]
        public T Value { get; set; }
    }
}
