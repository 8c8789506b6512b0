/*
 * Opens a GraphQL WebSocket subscription that streams web-purchase session events for one login
 * nonce and hands each response to a callback. StartSubscriptionAsync builds the client, obtains a
 * client token, then subscribes. The client, stream and subscription handle are kept in fields so
 * that a second start is skipped and Dispose can release them. After Dispose clears the fields, a
 * new start can run.
 */
using GraphQL;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.Newtonsoft;
using GraphQL.Client.Abstractions.Websocket;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using CALDATO.Protocols.GraphQL.Client.Types.WebPurchase;
using CALDATO.Xamarin.Common.Services;
using CALDATO.Xamarin.Common.Utils;

using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CALDATO.Xamarin.Protocols.Services
{
    public class WebPurchaseSubscriber : IWebPurchaseSubscriber, IDisposable
    {
        readonly ILogging _logging = DependencyService.Get<ILogging>();

        GraphQLHttpClient _subscriptionClient;
        IObservable<GraphQLResponse<SessionEventResult>> _subscriptionStream;
        IDisposable _subscriptionDisposable;

        /// <summary>
        /// Virtual so subclasses can react to the socket opening. The base version only logs the
        /// endpoint.
        /// </summary>
        protected virtual Task OnWebSocketConnectAsync(GraphQLHttpClient client)
        {
            _logging.LogEvent(AppLogLevel.Info, $"WebSocket is open to {client.Options.WebSocketEndPoint}");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Uses the default handler, which only logs each event's nonce or the first error.
        /// </summary>
        public async Task StartSubscriptionAsync(string loginNonce)
        {
            await StartSubscriptionAsync(loginNonce, OnSubscriptionMessage);
        }

        public async Task StartSubscriptionAsync(string loginNonce, Action<GraphQLResponse<SessionEventResult>> onSubscriptionMessage)
        {
            // While a client exists, a further call returns at once, even with a different nonce
            // or handler.
            if (_subscriptionClient != null)
                return;

            // Camel-case names and ignored unknown members let server JSON bind to the C# result
            // types. The extra converter handles enums sent in constant case.
            var serializerSettings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver { IgnoreIsSpecifiedMembers = true },
                MissingMemberHandling = MissingMemberHandling.Ignore
            };
            serializerSettings.Converters.Add(new ConstantCaseEnumWorkaroundConverter());

            var jsonSerializer = new NewtonsoftJsonSerializer(serializerSettings);

            _subscriptionClient = new GraphQLHttpClient(o =>
            {
                o.WebSocketEndPoint = new Uri(Config.Current.WebPurchaseWsUrl);
                // Only subscriptions travel over the WebSocket; queries and mutations would use
                // HTTP.
                o.UseWebSocketForQueriesAndMutations = false;
                o.OnWebsocketConnected = OnWebSocketConnectAsync;
            }, jsonSerializer);
            // Two-minute timeout for the HTTP side of the client.
            _subscriptionClient.HttpClient.Timeout = new TimeSpan(0, 2, 0);

            string jwt;
            try
            {
                jwt = await Config.Current.GetWebPurchaseClientTokenAsync();
            }
            catch
            {
                Dispose();
                throw;
            }
            var vars = new { jwt, loginNonce };

            var sub =
        "subscription Sub($jwt:String! $loginNonce:String!) \n{sessionEvent: sessionEventsByIdAndStates(jwt:$jwt nonce:$loginNonce) {nonce sessionId merchantAccountingEntityId buyerAccountingEntity{id(scope:LOCAL) key name} \nactiveOrder{id(scope:LOCAL) state orderNumber amount currency buyerNetworkFee merchant{id(scope:LOCAL) key name} buyer {id(scope:LOCAL) key name legalEntity{address{city}}} items{sku desc amt cur qty}}\nexpirationTimeUtc sentAtUtc}}";

            var subscriptionRequest = new GraphQLRequest
            {
                Query = sub,
                Variables = vars
            };

            // Stream errors are routed to OnSubscriptionException instead of the message callback.
            _subscriptionStream = _subscriptionClient.CreateSubscriptionStream<SessionEventResult>(subscriptionRequest, OnSubscriptionException);
            // The handle is kept so Dispose can end the subscription.
            _subscriptionDisposable = _subscriptionStream.Subscribe(response =>
            {
                onSubscriptionMessage(response);
            });
            _logging.LogEvent(AppLogLevel.Info, "After subscription stream opened");
        }

        void OnSubscriptionException(Exception ex)
        {
            // Only writes the message to the console.
            Console.WriteLine(ex.Message);
        }

        void OnSubscriptionMessage(GraphQLResponse<SessionEventResult> response)
        {
            // Data can be null on an error response, so the log falls back to the first error
            // message.
            var sessionEvent = response.Data?.SessionEvent;
            _logging.LogEvent(AppLogLevel.Info, sessionEvent?.Nonce ?? response.FirstErrorMessage());
        }

        /// <summary>
        /// Ends the subscription before disposing the client it runs on. Nulling each field makes
        /// repeat calls harmless and reopens StartSubscriptionAsync.
        /// </summary>
        public virtual void Dispose()
        {
            if (_subscriptionDisposable != null)
            {
                _subscriptionDisposable.Dispose();
                _subscriptionDisposable = null;
            }

            if (_subscriptionClient != null)
            {
                _subscriptionClient.Dispose();
                _subscriptionClient = null;
            }
        }
    }
}
