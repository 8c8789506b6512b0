// Helper of the Plugin.Settings and Xamarin.Essentials (SecureStorage) stand-ins: a string dictionary
// kept as JSON in a file of the user's profile folder (looked up on each call, so HOME can be changed).
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Stubs
{
    internal static class ProfileFile
    {
        static readonly object Gate = new object();

        static string PathOf(string fileName) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), fileName);

        public static string Get(string fileName, string key)
        {
            lock (Gate)
            {
                return Read(PathOf(fileName)).TryGetValue(key, out string value) ? value : null;
            }
        }

        /// <summary>Sets the key's value (null removes the key); true when the stored value changed.</summary>
        public static bool Set(string fileName, string key, string value)
        {
            lock (Gate)
            {
                string path = PathOf(fileName);
                var values = Read(path);
                values.TryGetValue(key, out string old);
                if (old == value)
                    return false;
                if (value == null)
                    values.Remove(key);
                else
                    values[key] = value;
                Write(path, values);
                return true;
            }
        }

        public static void Clear(string fileName)
        {
            lock (Gate)
            {
                Write(PathOf(fileName), new Dictionary<string, string>());
            }
        }

        static void Write(string path, Dictionary<string, string> values)
        {
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(values, Formatting.Indented));
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(temp, path, true);
        }

        static Dictionary<string, string> Read(string path) =>
            File.Exists(path)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();
    }
}
