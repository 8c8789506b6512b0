using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CALDATO.Xamarin.Common.Utils
{
    /// <summary>
    /// A model object that wraps the JSON object it was read from; its properties read the JSON.
    /// The classes have a constructor taking that JToken.
    /// </summary>
    public interface IJObj
    {
        JObject JObj { get; }
    }

    public static class Util
    {
        /// <summary>The named member as a T built from its JSON; null when the member is missing or null.</summary>
        public static T Obj<T>(this IJObj obj, string name) where T : class
        {
            // A null JObj also counts as missing, through the null-conditional.
            JToken token = obj.JObj?[name];
            return IsMissing(token) ? null : Create<T>(token);
        }

        /// <summary>The items of a JSON array, each built as a T; empty when the array is missing.</summary>
        public static List<T> PropertyAsList<T>(JToken token)
        {
            return IsMissing(token) ? new List<T>() : token.Children().Select(Create<T>).ToList();
        }

        /// <summary>
        /// The token is captured now, but the list is built on first Value access and then cached.
        /// </summary>
        public static Lazy<List<T>> LazyPropertyList<T>(this JToken token)
        {
            return new Lazy<List<T>>(() => PropertyAsList<T>(token));
        }

        /// <summary>The strings of a JSON array.</summary>
        public static Lazy<List<string>> LazyPropertyStringList(this JToken token)
        {
            return new Lazy<List<string>>(() =>
                IsMissing(token) ? new List<string>() : token.Children().Select(item => item.Value<string>()).ToList());
        }

        /// <summary>
        /// Both an absent member and an explicit JSON null count as missing.
        /// </summary>
        static bool IsMissing(JToken token) => token == null || token.Type == JTokenType.Null;

        /// <summary>
        /// T needs a public constructor taking a JToken, or Activator throws
        /// MissingMethodException.
        /// </summary>
        static T Create<T>(JToken token) => (T)Activator.CreateInstance(typeof(T), token);
    }
}
