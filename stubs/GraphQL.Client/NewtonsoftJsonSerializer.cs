// Stands in for GraphQL.Client.Serializer.Newtonsoft: (de)serializes requests, responses and
// WebSocket messages with Newtonsoft.Json.
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GraphQL.Client.Abstractions.Websocket;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace GraphQL.Client.Serializer.Newtonsoft
{
    public class NewtonsoftJsonSerializer : IGraphQLWebsocketJsonSerializer
    {
        public JsonSerializerSettings JsonSerializerSettings { get; }

        /// <summary>
        /// Enums are written by their declared names through StringEnumConverter, whereas the
        /// library's default settings use its ConstantCaseEnumConverter, which writes them in
        /// CONSTANT_CASE.
        /// </summary>
        public NewtonsoftJsonSerializer() : this(new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver { IgnoreIsSpecifiedMembers = true },
            MissingMemberHandling = MissingMemberHandling.Ignore,
            Converters = { new StringEnumConverter() }
        })
        {
        }

        public NewtonsoftJsonSerializer(JsonSerializerSettings jsonSerializerSettings)
        {
            JsonSerializerSettings = jsonSerializerSettings;
        }

        public string SerializeToString(GraphQLRequest request) => JsonConvert.SerializeObject(request, JsonSerializerSettings);

        public async Task<T> DeserializeFromUtf8StreamAsync<T>(Stream stream, CancellationToken cancellationToken)
        {
            using var reader = new StreamReader(stream, Encoding.UTF8);
            string text = await reader.ReadToEndAsync(cancellationToken);
            return JsonConvert.DeserializeObject<T>(text, JsonSerializerSettings);
        }

        public byte[] SerializeToBytes(GraphQLWebSocketMessage<object> message) =>
            Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message, JsonSerializerSettings));

        public GraphQLWebSocketMessage<T> DeserializeToWebsocketResponse<T>(byte[] bytes) =>
            JsonConvert.DeserializeObject<GraphQLWebSocketMessage<T>>(Encoding.UTF8.GetString(bytes), JsonSerializerSettings);
    }
}
