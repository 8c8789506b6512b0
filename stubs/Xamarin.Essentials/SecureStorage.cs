// Stands in for Xamarin.Essentials SecureStorage (the phone's keychain): values kept in a file of the
// user's profile folder that only the user may read.
using System;
using System.Threading.Tasks;
using Stubs;

namespace Xamarin.Essentials
{
    public static class SecureStorage
    {
        const string FileName = ".xamarin-securestorage.json";

        /// <summary>
        /// Blank keys pass here; Xamarin.Essentials throws ArgumentNullException.
        /// </summary>
        public static Task<string> GetAsync(string key) => Task.FromResult(ProfileFile.Get(FileName, key));

        public static Task SetAsync(string key, string value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            ProfileFile.Set(FileName, key, value);
            return Task.CompletedTask;
        }

        public static bool Remove(string key) => ProfileFile.Set(FileName, key, null);
    }
}
