// Stands in for GraphQL.Client.Abstractions and GraphQL.Client.Abstractions.Websocket: the client and
// serializer interfaces, and the graphql-transport-ws message envelope.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace GraphQL.Client.Abstractions
{
    public interface IGraphQLClient : IDisposable
    {
        Task<GraphQLResponse<T>> SendQueryAsync<T>(GraphQLRequest request, CancellationToken cancellationToken = default);

        Task<GraphQLResponse<T>> SendMutationAsync<T>(GraphQLRequest request, CancellationToken cancellationToken = default);

        /// <summary>
        /// Only the overload that takes an exception handler is declared here; the library's
        /// IGraphQLClient also has CreateSubscriptionStream&lt;T&gt;(request) without one.
        /// </summary>
        IObservable<GraphQLResponse<T>> CreateSubscriptionStream<T>(GraphQLRequest request, Action<Exception> exceptionHandler);
    }

    public interface IGraphQLJsonSerializer
    {
        string SerializeToString(GraphQLRequest request);

        Task<T> DeserializeFromUtf8StreamAsync<T>(Stream stream, CancellationToken cancellationToken);
    }
}

namespace GraphQL.Client.Abstractions.Websocket
{
    /// <summary>The serializer of a client that also talks over a WebSocket.</summary>
    public interface IGraphQLWebsocketJsonSerializer : IGraphQLJsonSerializer
    {
        byte[] SerializeToBytes(GraphQLWebSocketMessage<object> message);

        GraphQLWebSocketMessage<T> DeserializeToWebsocketResponse<T>(byte[] bytes);
    }

    /// <summary>One message of the graphql-transport-ws protocol.</summary>
    public class GraphQLWebSocketMessage<T>
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("payload", NullValueHandling = NullValueHandling.Ignore)]
        public T Payload { get; set; }
    }

    public static class GraphQLWebSocketMessageType
    {
        public const string ConnectionInit = "connection_init";
        public const string ConnectionAck = "connection_ack";
        public const string Ping = "ping";
        public const string Pong = "pong";
        public const string Subscribe = "subscribe";
        public const string Next = "next";
        public const string Error = "error";
        public const string Complete = "complete";
    }
}
