using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;
using CALDATO.Xamarin.Common.Utils;
using Microsoft.IdentityModel.Tokens;

namespace CALDATO.Xamarin.Common
{
    /// <summary>The JWTs the app makes itself to call the backend.</summary>
    public static class TokenManager
    {
        /// <summary>An HS256 token signed with the shared secret, holding one claim.</summary>
        public static string GenerateToken(string issuer, string secret, string claimName, string claimValue, int ttlSeconds)
        {
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(secret));
            return Write(issuer, new[] { new Claim(claimName, claimValue) }, ttlSeconds,
                new SigningCredentials(key, SecurityAlgorithms.HmacSha256));
        }

        /// <summary>An RS256 token signed with the device's private key (XML form), holding the claims.</summary>
        public static string GenerateRsaToken(string issuer, string privateKeyXml, IEnumerable<KeyValuePair<string, object>> claims, int ttlSeconds)
        {
            using var rsa = RsaUtil.CreateFromXmlKey(privateKeyXml);
            var key = new RsaSecurityKey(rsa);
            return Write(issuer, claims.Select(c => new Claim(c.Key, Convert.ToString(c.Value))), ttlSeconds,
                new SigningCredentials(key, SecurityAlgorithms.RsaSha256) { CryptoProviderFactory = new CryptoProviderFactory { CacheSignatureProviders = false } }); // the key is disposed after
        }

        static string Write(string issuer, IEnumerable<Claim> claims, int ttlSeconds, SigningCredentials credentials)
        {
            var now = DateTime.UtcNow;
            var token = new JwtSecurityToken(issuer, null, claims, now, now.AddSeconds(ttlSeconds), credentials);
            return new JwtSecurityTokenHandler().WriteToken(token);
        }
    }
}
