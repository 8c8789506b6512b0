using Newtonsoft.Json;

namespace CALDATO.Xamarin.Common.Utils
{
    /// <summary>The data of a GraphQL response whose one field is aliased "model".</summary>
    public class ResponseModel<T>
    {
        [JsonProperty("model")]
        public T Model { get; set; }
    }
}
