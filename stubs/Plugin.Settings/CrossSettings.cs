// Stands in for Xam.Plugins.Settings (Plugin.Settings): the app's settings, kept in a JSON file
// of the user's profile folder.
using Stubs;

namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        string GetValueOrDefault(string key, string defaultValue);

        /// <summary>Stores the value (null removes the key); true when the stored value changed.</summary>
        bool AddOrUpdateValue(string key, string value);

        void Clear();
    }
}

namespace Plugin.Settings
{
    using Plugin.Settings.Abstractions;

    public static class CrossSettings
    {
        public static ISettings Current { get; } = new ProfileSettings();

        class ProfileSettings : ISettings
        {
            const string FileName = ".xamarin-settings.json";

            public string GetValueOrDefault(string key, string defaultValue) => ProfileFile.Get(FileName, key) ?? defaultValue;

            public bool AddOrUpdateValue(string key, string value) => ProfileFile.Set(FileName, key, value);

            public void Clear() => ProfileFile.Clear(FileName);
        }
    }
}
