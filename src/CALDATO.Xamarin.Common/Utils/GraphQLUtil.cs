/*
 * Each send method makes one GraphQL call over HTTP with a new GraphQLHttpClient, which gets its
 * timeout and an optional bearer header and is disposed when the call ends. The extension methods
 * turn a response's errors, or an exception, into string dictionaries of log properties. Include
 * extends those dictionaries with more key and value pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using GraphQL;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.Newtonsoft;
using Newtonsoft.Json;

namespace CALDATO.Xamarin.Common.Utils
{
    /// <summary>
    /// One GraphQL call over HTTP: the variables go out camelCase (enums as strings), the token as a
    /// bearer token. A non-2xx answer throws GraphQLHttpRequestException, a timeout TaskCanceledException.
    /// </summary>
    public static class GraphQLUtil
    {
        /// <summary>
        /// The default timeout is 100000 ms, which is 100 s. A null token sends no Authorization
        /// header.
        /// </summary>
        public static async Task<GraphQLResponse<T>> SendQueryAsync<T>(string url, string query, object variables = null, string token = null,
            int connectionTimeoutMilliseconds = 100000, CancellationToken cancellationToken = default)
        {
            // The client lives for this one call and is disposed once the awaited response is
            // back, so no client is shared between calls.
            using var client = CreateClient(url, token, connectionTimeoutMilliseconds);
            return await client.SendQueryAsync<T>(new GraphQLRequest { Query = query, Variables = variables }, cancellationToken);
        }

        public static async Task<GraphQLResponse<T>> SendMutationAsync<T>(string url, string query, object variables = null, string token = null,
            int connectionTimeoutMilliseconds = 100000, CancellationToken cancellationToken = default)
        {
            using var client = CreateClient(url, token, connectionTimeoutMilliseconds);
            // The same as SendQueryAsync, but sent as a mutation.
            return await client.SendMutationAsync<T>(new GraphQLRequest { Query = query, Variables = variables }, cancellationToken);
        }

        static GraphQLHttpClient CreateClient(string url, string token, int connectionTimeoutMilliseconds)
        {
            var client = new GraphQLHttpClient(new Uri(url), new NewtonsoftJsonSerializer());
            // HttpClient.Timeout bounds the whole request, not only the connect.
            client.HttpClient.Timeout = TimeSpan.FromMilliseconds(connectionTimeoutMilliseconds);
            if (token != null)
                client.HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return client;
        }

        /// <summary>
        /// A null error list and an empty one both count as no errors.
        /// </summary>
        public static bool HasErrors<T>(this GraphQLResponse<T> response) => response.Errors != null && response.Errors.Length > 0;

        /// <summary>
        /// Null when there are no errors.
        /// </summary>
        public static string FirstErrorMessage<T>(this GraphQLResponse<T> response) => response.Errors?.FirstOrDefault()?.Message;

        /// <summary>Log properties of a response with errors.</summary>
        public static Dictionary<string, string> ErrorDict<T>(this GraphQLResponse<T> response, string url, string query)
        {
            // The errors are serialized to JSON text; a null error list becomes "null".
            return new Dictionary<string, string>
            {
                ["url"] = url,
                ["query"] = query,
                ["errors"] = JsonConvert.SerializeObject(response.Errors)
            };
        }

        /// <summary>Log properties of an exception (and of the call it happened in, when given).</summary>
        public static Dictionary<string, string> ExDict(this Exception exception, string url = null, string query = null)
        {
            var dict = new Dictionary<string, string>
            {
                ["exception"] = exception.GetType().FullName,
                ["message"] = exception.Message
            };
            // The url and query keys are added only when given, so callers can log an exception
            // without call details.
            if (url != null)
                dict["url"] = url;
            if (query != null)
                dict["query"] = query;
            return dict;
        }

        /// <summary>Adds key, value, key, value, ... to the dictionary and gives it back.</summary>
        public static Dictionary<string, string> Include(this Dictionary<string, string> dict, params string[] keyValues)
        {
            // An odd count throws before anything is added, so the dictionary stays unchanged;
            // ("a", "1", "b") throws.
            if (keyValues.Length % 2 != 0)
                throw new ArgumentException("Keys and values must come in pairs.", nameof(keyValues));
            for (int i = 0; i < keyValues.Length; i += 2)
                dict[keyValues[i]] = keyValues[i + 1];
            return dict;
        }
    }
}
