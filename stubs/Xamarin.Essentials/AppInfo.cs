// Stands in for Xamarin.Essentials AppInfo and VersionTracking: the app is the entry assembly.
using System.Reflection;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        static Assembly App => Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly;

        public static string Name => App.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? PackageName;
        /// <summary>
        /// Gives the entry assembly's name, not the platform package or bundle identifier.
        /// </summary>
        public static string PackageName => App.GetName().Name;
        public static string VersionString => App.GetName().Version.ToString(3);
        public static string BuildString => App.GetName().Version.Revision.ToString();
    }

    public static class VersionTracking
    {
        public static string CurrentVersion => AppInfo.VersionString;
    }
}
