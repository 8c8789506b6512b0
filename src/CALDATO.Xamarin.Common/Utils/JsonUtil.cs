using Newtonsoft.Json;

namespace CALDATO.Xamarin.Common.Utils
{
    /// <summary>
    /// One shared settings instance, so changing it affects every caller that uses it.
    /// </summary>
    public static class JsonUtil
    {
        /// <summary>The settings of the JSON the app stores and signs: ISO dates in UTC.</summary>
        public static JsonSerializerSettings DefaultSerializerSettings { get; } = new JsonSerializerSettings
        {
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        };
    }
}
