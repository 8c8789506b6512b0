using System;

namespace CALDATO.Xamarin.Common.Utils
{
    public static class IdUtils
    {
        /// <summary>
        /// The short form of an id: a GUID becomes the URL-safe base64 of its bytes without padding;
        /// anything else (such as an id already in that form) is returned as it is.
        /// </summary>
        public static string ToBase64Id(this string id)
        {
            if (id == null || !Guid.TryParse(id, out Guid guid))
                return id;
            return Convert.ToBase64String(guid.ToByteArray()).TrimEnd('=').Replace('/', '_').Replace('+', '-');
        }
    }
}
