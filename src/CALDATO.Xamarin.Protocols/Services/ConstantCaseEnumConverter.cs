/*
 * Lets constant-case enum text such as "SOME_VALUE" bind to a member like SomeValue. Underscores
 * are stripped and the name is matched ignoring case. Non-string tokens and names that still fail
 * to match go to the standard StringEnumConverter.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CALDATO.Xamarin.Protocols.Services
{
    public class ConstantCaseEnumWorkaroundConverter : StringEnumConverter
    {
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.String)
            {
                var value = reader.Value?.ToString();
                //remove all underscores from the string
                value = value?.Replace("_", "");

                if (value != null && Enum.TryParse(objectType, value, true, out var result))
                {
                    return result;
                }
            }

            return base.ReadJson(reader, objectType, existingValue, serializer);
        }
    }

}
