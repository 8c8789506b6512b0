// Part of the backend replacement (stand-in for the CALDATO backend): the ASP.NET Core host. One GraphQL
// endpoint (HTTP and WebSocket) per service at /<service>/graphql, schema first from Schema.graphql; a
// bearer check that answers 401 before GraphQL runs; the GETs that stand in for the web pages' QR codes
// and a few for tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using GraphQL;
using GraphQL.Resolvers;
using GraphQL.Server.Transports.AspNetCore;
using GraphQL.Types;
using GraphQL.Utilities;
using GraphQLParser.AST;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Obj = System.Collections.Generic.Dictionary<string, object>;

namespace Server
{
    public class Program
    {
        static readonly string Dir = Path.GetDirectoryName(typeof(Program).Assembly.Location);

        public static void Main(string[] args) => Build(args).Run();

        /// <summary>Starts a server on 127.0.0.1:port (0 = a free port); answers it and its base URL.</summary>
        public static async Task<(WebApplication App, string BaseUrl)> StartAsync(int port = 0)
        {
            var app = Build(new[] { "--Port=" + port });
            await app.StartAsync();
            return (app, app.Services.GetRequiredService<Store>().BaseUrl);
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = Dir });
            builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration["Port"] ?? "5180"}");
            var store = new Store(Path.Combine(Dir, "data.json"));
            builder.Services.AddSingleton(store);
            builder.Services.AddGraphQL(b => b.AddSystemTextJson());
            var app = builder.Build();

            // Schema.graphql: shared types, then "# service: <name>" sections with each service's root types
            var parts = File.ReadAllText(Path.Combine(Dir, "Schema.graphql")).Split("# service: ");
            var services = parts.Skip(1).ToDictionary(p => p[..p.IndexOf('\n')].Trim(), p => p[p.IndexOf('\n')..]);
            var resolvers = store.Resolvers();

            app.UseWebSockets();
            app.Use(async (ctx, next) => // the bearer each root field needs, checked before GraphQL runs
            {
                var service = ctx.Request.Path.Value?.Split('/') is [_, var s, "graphql"] && services.ContainsKey(s) ? s : null;
                if (service != null && HttpMethods.IsPost(ctx.Request.Method))
                {
                    ctx.Request.EnableBuffering();
                    string query = null, operationName = null;
                    try
                    {
                        using var body = await JsonDocument.ParseAsync(ctx.Request.Body);
                        query = body.RootElement.GetProperty("query").GetString();
                        if (body.RootElement.TryGetProperty("operationName", out var op) && op.ValueKind == JsonValueKind.String) operationName = op.GetString();
                    }
                    catch (Exception) { } // GraphQL answers what is wrong with the request
                    ctx.Request.Body.Position = 0;
                    var auth = ctx.Request.Headers.Authorization.ToString();
                    var bearer = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : null;
                    foreach (var field in RootFields(query, operationName))
                    {
                        if (!Store.Rules.TryGetValue(service + "." + field, out var rule)) continue;
                        var user = store.Authenticate(rule, bearer);
                        if (user == null) { ctx.Response.StatusCode = StatusCodes.Status401Unauthorized; return; }
                        ctx.User = user;
                    }
                }
                await next();
            });
            foreach (var (service, roots) in services)
            {
                var sdl = parts[0] + roots + (roots.Contains("type Query") ? "" : "\ntype Query { service: String }\n");
                var executer = new Executer(BuildSchema(service, sdl, store, resolvers), service);
                app.UseGraphQL<GraphQLHttpMiddleware>("/" + service + "/graphql", executer, new GraphQLHttpMiddlewareOptions { HandleGet = false });
            }

            app.MapGet("/weblogin/qr", () => Results.Text(store.WebLoginQr(), "application/json"));
            app.MapGet("/webpurchase/qr", (string partition, string merchant) =>
                store.Partitions.Any(p => ((string)p["key"]).Equals(partition, StringComparison.OrdinalIgnoreCase))
                    ? Results.Text(store.WebPurchaseQr(partition, merchant ?? ""), "application/json") : Results.NotFound($"Unknown partition {partition}"));
            app.MapGet("/test/email-code", (string email) => Store.LastEmailCode(email) is string code ? Results.Text(code) : Results.NotFound());
            app.MapGet("/test/evidence", () => Results.Json(store.StoredEvidence()));

            app.Lifetime.ApplicationStarted.Register(() =>
            {
                store.BaseUrl = app.Urls.First().TrimEnd('/');
                Console.WriteLine($"CALDATO backend stand-in at {store.BaseUrl}");
                Console.WriteLine($"Config URL: {store.ConfigUrl}");
            });
            return app;
        }

        static ISchema BuildSchema(string service, string sdl, Store store, Dictionary<string, Func<IResolveFieldContext, object>> resolvers)
        {
            Schema schema = null;
            schema = Schema.For(sdl, b =>
            {
                b.Types.For("EvidenceProperty").ResolveType = o => (IObjectGraphType)schema.AllTypes[(string)((Obj)o)["__typename"]];
                if (sdl.Contains("type Subscription"))
                {
                    var field = b.Types.For("Subscription").FieldFor("sessionEventsByIdAndStates");
                    field.StreamResolver = new SourceStreamResolver<object>(c => store.SessionEvents(c.GetArgument<string>("jwt"), c.GetArgument<string>("nonce")));
                    field.Resolver = new FuncFieldResolver<object>(c => c.Source);
                }
            });
            schema.RegisterType(new IsoDateGraphType());
            schema.RegisterVisitor(new Wiring(service, resolvers));
            return schema;
        }

        /// <summary>The root fields that a request's operation selects.</summary>
        static IEnumerable<string> RootFields(string query, string operationName)
        {
            GraphQLDocument document;
            try { document = GraphQLParser.Parser.Parse(query ?? ""); }
            catch (Exception) { yield break; }
            foreach (var op in document.Definitions.OfType<GraphQLOperationDefinition>())
                if (operationName == null || op.Name?.StringValue == operationName)
                    foreach (var field in op.SelectionSet.Selections.OfType<GraphQLField>())
                        yield return field.Name.StringValue;
        }

        /// <summary>Root fields get the store's resolvers; every other field reads its name off the dictionary.</summary>
        sealed class Wiring(string service, Dictionary<string, Func<IResolveFieldContext, object>> resolvers) : BaseSchemaNodeVisitor
        {
            public override void VisitObjectFieldDefinition(FieldType field, IObjectGraphType type, ISchema schema)
            {
                if (type.Name is "Query" or "Mutation")
                    field.Resolver = field.Name == "service" ? new FuncFieldResolver<object>(c => service)
                        : new FuncFieldResolver<object>(resolvers.TryGetValue(service + "." + field.Name, out var r) ? r
                            : throw new InvalidOperationException($"No resolver for {service}.{field.Name}"));
                else if (type.Name != "Subscription")
                {
                    var name = field.Name;
                    field.Resolver = new FuncFieldResolver<object>(c => c.Source is Obj d ? d.GetValueOrDefault(name) : null);
                }
            }
        }

        /// <summary>Runs a service's schema; over a WebSocket (no bearer) it refuses what needs a token.</summary>
        sealed class Executer(ISchema schema, string service) : IDocumentExecuter
        {
            readonly DocumentExecuter inner = new();

            public Task<ExecutionResult> ExecuteAsync(ExecutionOptions options)
            {
                options.Schema = schema;
                if (options.User?.Identity?.IsAuthenticated != true &&
                    RootFields(options.Query, options.OperationName).Any(f => Store.Rules.ContainsKey(service + "." + f)))
                    return Task.FromResult(new ExecutionResult { Errors = new ExecutionErrors { new ExecutionError("Unauthorized") } });
                return inner.ExecuteAsync(options);
            }
        }

        /// <summary>The client's "Date": accepts a full ISO date-time.</summary>
        sealed class IsoDateGraphType : DateTimeGraphType
        {
            public IsoDateGraphType() => Name = "Date";
        }
    }
}
