/*
 * Supplies the bearer tokens that ConfigInstance attaches to its GraphQL calls, and sends queries
 * and mutations with them. Standard and web-purchase tokens come from signing a short-lived client
 * JWT with a shared secret and trading it for a backend token through a mutation at ConfigUrl or
 * WebPurchaseUrl. The device token is signed locally with the wallet's cached RSA signing key, so
 * the wallet items must already be loaded. Each token is cached in a private field with its own
 * expiration time and is only renewed once UtcNow passes that time. GetTokenAsync chooses the
 * getter by Jwt kind, and every send wrapper calls it before passing the token on to GraphQLUtil.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GraphQL;
using Newtonsoft.Json.Linq;
using CALDATO.Xamarin.Common.Services;
using CALDATO.Xamarin.Common.Utils;
using Xamarin.Forms;
using CALDATO.Xamarin.Common;

namespace CALDATO.Xamarin.Protocols.Services
{
    public partial class ConfigInstance
    {
        private async Task<string> GetStandardTokenAsync()
        {
            // With no signing secret from the constructor, no exchange is attempted and the cached
            // field, null unless it was set earlier, is returned.
            if (ClientJwtCreateSigningSecret != null)
            {
                var utcNow = System.DateTime.UtcNow;

                // ExpirationTimeStandardToken starts at DateTime.MinValue, so the first call
                // always fetches; later calls reuse _currentStandardToken until the buffered
                // expiry passes.
                if (utcNow > ExpirationTimeStandardToken)
                {
                    int retryCnt = 0;
                    // Only a TaskCanceledException, such as a timeout, loops back here; retryCnt
                    // runs 0 through 4 on the retries, so the sixth cancelled attempt is rethrown,
                    // and any other exception leaves at once.
                    while (true)
                    {
                        // This locally signed JWT lives StandardTokenTimeToLiveSeconds (900 s) and
                        // only authorizes the createApiToken mutation below.
                        var token =
                            TokenManager.GenerateToken("MobileDeviceApp", ClientJwtCreateSigningSecret,
                                "sct", ClientJwtCreate, StandardTokenTimeToLiveSeconds);

                        const string command = "mutation{createApiToken(claims:null)}";
                        GraphQLResponse<object> response;
                        try
                        {
                            response = await GraphQLUtil.SendMutationAsync<object>(ConfigUrl,
                                command, null, token, Timeouts.GetStandardTokenTimeout);
                        }
                        catch (System.Threading.Tasks.TaskCanceledException tce)
                        {
                            _logging.LogException(tce, "Task Canceled getting a standard JWT",
                                tce.ExDict(ConfigUrl, command).Include("connectionTimeout", Timeouts.GetStandardTokenTimeout.ToString(), "AuthInProcess", Config.AuthTracker.InProgress.ToString()));

                            if (retryCnt >= 5)
                                throw;

                            retryCnt++;
                            continue;
                        }
                        // The response is read without checking for GraphQL errors; the backend
                        // token is the string under createApiToken.
                        var standardToken = (string)((dynamic)response.Data)["createApiToken"];

                        var tokenHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                        // Expiry is read from the locally made client JWT, not from the returned
                        // token, minus the 60-second buffer: a token made at time t is valid to
                        // t+900 s and is renewed after t+840 s.
                        var jwtToken = tokenHandler.ReadToken(token) as System.IdentityModel.Tokens.Jwt.JwtSecurityToken;

                        ExpirationTimeStandardToken =
                            jwtToken.ValidTo.AddSeconds(-ExpirationTimeBufferSeconds); // let the backend generate new tokens

                        _currentStandardToken = standardToken;

                        break;
                    }
                }
            }
            return _currentStandardToken;
        }

        internal async Task<string> GetWebPurchaseClientTokenAsync()
        {
            if (ClientJwtWebPurchaseCreateSigningSecret != null)
            {
                var utcNow = System.DateTime.UtcNow;

                if (utcNow > ExpirationTimeWebPurchaseClientToken)
                {
                    int retryCnt = 0;
                    while (true)
                    {
                        var token =
                            TokenManager.GenerateToken("MobileDeviceApp", ClientJwtWebPurchaseCreateSigningSecret,
                                "sct", ClientWebPurchaseCreateSigning, StandardTokenTimeToLiveSeconds);

                        // The backend is asked for a 3600-second token, yet the cached copy is
                        // still renewed on the 900-second client JWT's schedule, so about every
                        // 840 seconds.
                        var vars = new
                        {
                            requestedExpirationSeconds = 3600
                        };

                        const string command = @"mutation webPurchaseJwt($requestedExpirationSeconds: Int){createClientApiToken(requestedExpirationSeconds: $requestedExpirationSeconds)}";

                        GraphQLResponse<object> response;
                        try
                        {
                            response = await GraphQLUtil.SendMutationAsync<object>(WebPurchaseUrl, command,
                                vars, token, Timeouts.GetStandardTokenTimeout);
                        }
                        catch (System.Threading.Tasks.TaskCanceledException tce)
                        {
                            _logging.LogException(tce, "Task Canceled getting a standard JWT",
                                tce.ExDict(ConfigUrl, command).Include("connectionTimeout", Timeouts.GetStandardTokenTimeout.ToString(), "AuthInProcess", Config.AuthTracker.InProgress.ToString()));

                            if (retryCnt >= 5)
                                throw;

                            retryCnt++;
                            continue;
                        }
                        var webPurchaseClientToken = (string)((dynamic)response.Data)["createClientApiToken"];

                        var tokenHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                        var jwtToken = tokenHandler.ReadToken(token) as System.IdentityModel.Tokens.Jwt.JwtSecurityToken;

                        ExpirationTimeWebPurchaseClientToken =
                            jwtToken.ValidTo.AddSeconds(-ExpirationTimeBufferSeconds); // let the backend generate new tokens

                        _currentWebPurchaseClientToken = webPurchaseClientToken;

                        break;
                    }
                }
            }
            return _currentWebPurchaseClientToken;
        }
        private string GetDeviceToken()
        {
            var utcNow = System.DateTime.UtcNow;

            if (utcNow > ExpirationTimeDeviceToken)
            {
                // No network call is needed; the claims carry sct=device and the cached device id.
                // With a 1800-second lifetime, renewal comes after 1740 seconds, and the wallet
                // setters reset ExpirationTimeDeviceToken to MinValue so a new device id forces a
                // new token.
                var token = TokenManager.GenerateRsaToken("MobileDeviceApp", CachedSigningKey,
                    new[]
                    {
                        new KeyValuePair<string, object>("sct", "device"),
                        new KeyValuePair<string, object>("deviceId", Config.Current.CachedDeviceId)
                    },
                    DeviceTokenTimeToLiveSeconds);

                var tokenHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                var jwtToken = tokenHandler.ReadToken(token) as System.IdentityModel.Tokens.Jwt.JwtSecurityToken;

                ExpirationTimeDeviceToken =
                    jwtToken.ValidTo.AddSeconds(-ExpirationTimeBufferSeconds); // let the backend generate new tokens

                _currentDeviceToken = token;
            }

            return _currentDeviceToken;
        }

        /// <summary>
        /// Session and unknown kinds throw inside this call, so the exception surfaces from the
        /// awaiting Send wrapper before any request goes out.
        /// </summary>
        private Task<string> GetTokenAsync(Jwt tokenType)
        {
            return tokenType switch
            {
                Jwt.Standard => GetStandardTokenAsync(),
                Jwt.WebPurchaseClient => GetWebPurchaseClientTokenAsync(),
                Jwt.Device => Task.FromResult(GetDeviceToken()),
                Jwt.Session => throw new System.NotImplementedException("Session token yet to be implemented"),
                _ => throw new System.InvalidOperationException($"Unknown Jwt type = {tokenType}"),
            };
        }

        /// <summary>
        /// Each wrapper gets its token first and only then sends; the default connection timeout is
        /// 100000 ms, and the cancellation token only reaches the GraphQL request, not the token
        /// fetch.
        /// </summary>
        public async Task<GraphQLResponse<T>> SendMutationAsync<T>(string url, Jwt tokenType, string command, object variables = null, int connectionTimeoutMilliseconds = 100000, CancellationToken cancellationToken = default(CancellationToken))
        {
            var token = await GetTokenAsync(tokenType);
            return await GraphQLUtil.SendMutationAsync<T>(url, command, variables, token, connectionTimeoutMilliseconds, cancellationToken);
        }


        public async Task<GraphQLResponse<object>> SendMutationAsync(string url, Jwt tokenType, string command, object variables = null, int connectionTimeoutMilliseconds = 100000, CancellationToken cancellationToken = default(CancellationToken))
        {
            var token = await GetTokenAsync(tokenType);
            return await GraphQLUtil.SendMutationAsync<object>(url, command, variables, token, connectionTimeoutMilliseconds, cancellationToken);
        }

        public async Task<GraphQLResponse<T>> SendQueryAsync<T>(string url, Jwt tokenType, string query, object variables = null, int connectionTimeoutMilliseconds = 100000, CancellationToken cancellationToken = default(CancellationToken))
        {
            var token = await GetTokenAsync(tokenType);
            return await GraphQLUtil.SendQueryAsync<T>(url, query, variables, token, connectionTimeoutMilliseconds, cancellationToken);
        }

        public async Task<GraphQLResponse<object>> SendQueryAsync(string url, Jwt tokenType, string query, object variables = null, int connectionTimeoutMilliseconds = 100000, CancellationToken cancellationToken = default(CancellationToken))
        {
            var token = await GetTokenAsync(tokenType);
            return await GraphQLUtil.SendQueryAsync<object>(url, query, variables, token, connectionTimeoutMilliseconds, cancellationToken);
        }
    }
}
