// Stands in for GraphQL.Client (GraphQL.Client.Http): queries and mutations are POSTed over HTTP,
// subscriptions run over a WebSocket with the graphql-transport-ws protocol.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GraphQL.Client.Abstractions;
using GraphQL.Client.Abstractions.Websocket;

namespace GraphQL.Client.Http
{
    public class GraphQLHttpClientOptions
    {
        /// <summary>The HTTP endpoint for queries and mutations.</summary>
        public Uri EndPoint { get; set; }

        /// <summary>The WebSocket endpoint; when not set, EndPoint with the ws/wss scheme.</summary>
        public Uri WebSocketEndPoint { get; set; }

        public bool UseWebSocketForQueriesAndMutations { get; set; }

        /// <summary>Called when a WebSocket connection is acknowledged by the server.</summary>
        public Func<GraphQLHttpClient, Task> OnWebsocketConnected { get; set; } = client => Task.CompletedTask;
    }

    public class GraphQLHttpRequestException : Exception
    {
        public HttpStatusCode StatusCode { get; }
        public HttpResponseHeaders ResponseHeaders { get; }
        public string Content { get; }

        public GraphQLHttpRequestException(HttpStatusCode statusCode, HttpResponseHeaders headers, string content)
            : base("The HTTP request failed with status code " + statusCode)
        {
            StatusCode = statusCode;
            ResponseHeaders = headers;
            Content = content;
        }
    }

    /// <summary>An "error" message of a subscription.</summary>
    public class GraphQLSubscriptionException : Exception
    {
        public GraphQLError[] Errors { get; }

        public GraphQLSubscriptionException(GraphQLError[] errors)
            : base(errors != null && errors.Length > 0 ? errors[0].Message : "Subscription error")
        {
            Errors = errors;
        }
    }

    public class GraphQLHttpClient : IGraphQLClient
    {
        /// <summary>
        /// This stub speaks only graphql-transport-ws; GraphQL.Client also supports the older
        /// graphql-ws protocol.
        /// </summary>
        const string SubProtocol = "graphql-transport-ws";

        readonly CancellationTokenSource _disposed = new CancellationTokenSource();

        public GraphQLHttpClientOptions Options { get; }
        public IGraphQLWebsocketJsonSerializer JsonSerializer { get; }
        public HttpClient HttpClient { get; } = new HttpClient();

        public GraphQLHttpClient(Uri endPoint, IGraphQLWebsocketJsonSerializer serializer)
            : this(o => o.EndPoint = endPoint, serializer)
        {
        }

        public GraphQLHttpClient(Action<GraphQLHttpClientOptions> configure, IGraphQLWebsocketJsonSerializer serializer)
        {
            Options = new GraphQLHttpClientOptions();
            configure(Options);
            JsonSerializer = serializer;
        }

        public Task<GraphQLResponse<T>> SendQueryAsync<T>(GraphQLRequest request, CancellationToken cancellationToken = default)
        {
            // In this stub each query or mutation sent over WebSocket opens a socket of its own
            // and closes it after the first result. GraphQL.Client instead sends them over its one
            // shared WebSocket connection.
            if (Options.UseWebSocketForQueriesAndMutations)
                return CreateSubscriptionStream<T>(request, null).FirstAsync().ToTask(cancellationToken);
            return SendHttpRequestAsync<T>(request, cancellationToken);
        }

        public Task<GraphQLResponse<T>> SendMutationAsync<T>(GraphQLRequest request, CancellationToken cancellationToken = default) =>
            SendQueryAsync<T>(request, cancellationToken);

        async Task<GraphQLResponse<T>> SendHttpRequestAsync<T>(GraphQLRequest request, CancellationToken cancellationToken)
        {
            using var content = new StringContent(JsonSerializer.SerializeToString(request), Encoding.UTF8, "application/json");
            using var response = await HttpClient.PostAsync(Options.EndPoint, content, cancellationToken);
            // This stub throws for every non-success status. GraphQL.Client by default also
            // deserializes a 400 Bad Request body as a GraphQL response carrying its errors.
            if (!response.IsSuccessStatusCode)
            {
                string text = await response.Content.ReadAsStringAsync(cancellationToken);
                throw new GraphQLHttpRequestException(response.StatusCode, response.Headers, text);
            }
            using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            return await JsonSerializer.DeserializeFromUtf8StreamAsync<GraphQLResponse<T>>(stream, cancellationToken);
        }

        /// <summary>
        /// A cold stream: each Subscribe opens its own WebSocket, sends the subscription and pushes every
        /// "next" payload; disposing the subscription sends "complete" and closes the socket. Errors go to
        /// exceptionHandler (then the stream completes) or, without one, to the observer's OnError.
        /// </summary>
        public IObservable<GraphQLResponse<T>> CreateSubscriptionStream<T>(GraphQLRequest request, Action<Exception> exceptionHandler)
        {
            // Each subscriber here gets its own WebSocket, where GraphQL.Client multiplexes all
            // subscriptions over one shared connection.
            return Observable.Create<GraphQLResponse<T>>(async (observer, unsubscribed) =>
            {
                using var stop = CancellationTokenSource.CreateLinkedTokenSource(unsubscribed, _disposed.Token);
                try
                {
                    await RunSubscriptionAsync(request, observer, stop.Token);
                    observer.OnCompleted();
                }
                catch (Exception) when (stop.IsCancellationRequested)
                {
                    // unsubscribed or disposed: the socket was closed on purpose
                }
                catch (Exception e)
                {
                    if (exceptionHandler == null)
                    {
                        observer.OnError(e);
                        return;
                    }
                    exceptionHandler(e);
                    observer.OnCompleted();
                }
            });
        }

        async Task RunSubscriptionAsync<T>(GraphQLRequest request, IObserver<GraphQLResponse<T>> observer, CancellationToken stop)
        {
            using var socket = new ClientWebSocket();
            socket.Options.AddSubProtocol(SubProtocol);
            foreach (KeyValuePair<string, IEnumerable<string>> header in HttpClient.DefaultRequestHeaders)
                socket.Options.SetRequestHeader(header.Key, string.Join(", ", header.Value));
            using var sending = new SemaphoreSlim(1);
            string id = Guid.NewGuid().ToString("N");

            async Task SendAsync(string type, object payload, string messageId = null)
            {
                var bytes = JsonSerializer.SerializeToBytes(new GraphQLWebSocketMessage<object> { Id = messageId, Type = type, Payload = payload });
                await sending.WaitAsync();
                try
                {
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                finally
                {
                    sending.Release();
                }
            }

            await socket.ConnectAsync(WebSocketUri(), stop);
            await SendAsync(GraphQLWebSocketMessageType.ConnectionInit, null);
            while (true)
            {
                byte[] bytes = await ReceiveAsync(socket, stop)
                    ?? throw new WebSocketException($"The server closed the WebSocket: {socket.CloseStatus} {socket.CloseStatusDescription}");
                var message = JsonSerializer.DeserializeToWebsocketResponse<object>(bytes);
                if (message.Type == GraphQLWebSocketMessageType.ConnectionAck)
                    break;
                if (message.Type == GraphQLWebSocketMessageType.Ping)
                    await SendAsync(GraphQLWebSocketMessageType.Pong, null);
                else
                    throw new WebSocketException($"Expected {GraphQLWebSocketMessageType.ConnectionAck}, got {message.Type}");
            }
            if (Options.OnWebsocketConnected != null)
                await Options.OnWebsocketConnected(this);
            await SendAsync(GraphQLWebSocketMessageType.Subscribe, request, id);

            // From here on stopping must not cancel a pending receive (that would abort the socket):
            // it sends "complete", closes the output, and the loop ends on the server's close.
            using var registration = stop.Register(() => _ = CloseAsync());
            async Task CloseAsync()
            {
                try
                {
                    await SendAsync(GraphQLWebSocketMessageType.Complete, null, id);
                    await sending.WaitAsync();
                    try
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "unsubscribed", CancellationToken.None);
                    }
                    finally
                    {
                        sending.Release();
                    }
                    await Task.Delay(TimeSpan.FromSeconds(5));
                }
                catch (Exception)
                {
                }
                socket.Abort();
            }

            while (true)
            {
                byte[] bytes = await ReceiveAsync(socket, CancellationToken.None);
                if (bytes == null)
                {
                    if (stop.IsCancellationRequested)
                        return;
                    throw new WebSocketException($"The server closed the WebSocket: {socket.CloseStatus} {socket.CloseStatusDescription}");
                }
                var message = JsonSerializer.DeserializeToWebsocketResponse<object>(bytes);
                if (message.Type == GraphQLWebSocketMessageType.Ping)
                    await SendAsync(GraphQLWebSocketMessageType.Pong, null);
                else if (message.Id != id)
                    continue;
                else if (message.Type == GraphQLWebSocketMessageType.Next)
                    observer.OnNext(JsonSerializer.DeserializeToWebsocketResponse<GraphQLResponse<T>>(bytes).Payload);
                else if (message.Type == GraphQLWebSocketMessageType.Error)
                    throw new GraphQLSubscriptionException(JsonSerializer.DeserializeToWebsocketResponse<GraphQLError[]>(bytes).Payload);
                else if (message.Type == GraphQLWebSocketMessageType.Complete)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "complete", CancellationToken.None);
                    return;
                }
            }
        }

        /// <summary>One whole message; null when the server closes the socket.</summary>
        static async Task<byte[]> ReceiveAsync(ClientWebSocket socket, CancellationToken cancellationToken)
        {
            var buffer = new byte[8192];
            using var message = new System.IO.MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close)
                    return null;
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                    return message.ToArray();
            }
        }

        Uri WebSocketUri()
        {
            if (Options.WebSocketEndPoint != null)
                return Options.WebSocketEndPoint;
            var uri = new UriBuilder(Options.EndPoint);
            uri.Scheme = uri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
            return uri.Uri;
        }

        public void Dispose()
        {
            _disposed.Cancel();
            HttpClient.Dispose();
        }
    }
}
