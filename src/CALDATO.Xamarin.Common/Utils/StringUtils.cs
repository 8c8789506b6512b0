using System;
using Newtonsoft.Json;

namespace CALDATO.Xamarin.Common.Utils
{
    public static class StringUtils
    {
        /// <summary>The text before the first separator; all of it when there is none.</summary>
        public static string Head(this string s, string separator)
        {
            int index = s?.IndexOf(separator, StringComparison.Ordinal) ?? -1;
            return index < 0 ? s : s.Substring(0, index);
        }

        /// <summary>The text after the first separator; empty when there is none.</summary>
        public static string Tail(this string s, string separator)
        {
            if (s == null)
                return null;
            int index = s.IndexOf(separator, StringComparison.Ordinal);
            return index < 0 ? string.Empty : s.Substring(index + separator.Length);
        }

        /// <summary>The string as a quoted JSON/GraphQL string literal, or the literal null.</summary>
        public static string QuotedOrNull(this string s) => s == null ? "null" : JsonConvert.ToString(s);
    }
}
