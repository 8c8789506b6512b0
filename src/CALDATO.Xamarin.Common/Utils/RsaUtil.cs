using System;
using System.Security.Cryptography;
using System.Text;

namespace CALDATO.Xamarin.Common.Utils
{
    public static class RsaUtil
    {
        /// <summary>An RSA key from its XML form (RSAKeyValue), public or private.</summary>
        public static RSA CreateFromXmlKey(string xmlKey)
        {
            var rsa = RSA.Create();
            rsa.FromXmlString(xmlKey);
            return rsa;
        }

        /// <summary>The text encrypted with OAEP-SHA1, as base64.</summary>
        public static string Encrypt(RSA rsa, string text) =>
            Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(text), RSAEncryptionPadding.OaepSHA1));

        /// <summary>The SHA-256 PKCS#1 signature of the text, as base64.</summary>
        public static string Sign(RSA rsa, string text) =>
            Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        public static byte[] HashSha256(string text) => SHA256.HashData(Encoding.UTF8.GetBytes(text));

        /// <summary>Lowercase hex.</summary>
        public static string ToHexString(this byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
