// Stands in for the GraphQL.Primitives package (part of GraphQL.Client): the request, response and error types.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GraphQL
{
    public class GraphQLRequest
    {
        [JsonProperty("query")]
        public string Query { get; set; }

        [JsonProperty("variables")]
        public object Variables { get; set; }

        [JsonProperty("operationName")]
        public string OperationName { get; set; }
    }

    public class GraphQLResponse<T>
    {
        [JsonProperty("data")]
        public T Data { get; set; }

        [JsonProperty("errors")]
        public GraphQLError[] Errors { get; set; }

        [JsonProperty("extensions")]
        public Dictionary<string, object> Extensions { get; set; }
    }

    /// <summary>
    /// Unlike the library's GraphQLError, this stub has no Locations property, so error locations
    /// in a response are not kept.
    /// </summary>
    public class GraphQLError
    {
        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("path")]
        public object[] Path { get; set; }

        [JsonProperty("extensions")]
        public Dictionary<string, object> Extensions { get; set; }
    }
}
