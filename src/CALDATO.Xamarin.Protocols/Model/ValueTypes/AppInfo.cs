/*
 * Captures the running app's name, package, version and build from Xamarin.Essentials into an
 * immutable snapshot.
 */
using System;
using Newtonsoft.Json;
using CALDATO.Xamarin.Common.Utils;
using Xamarin.Essentials;

namespace CALDATO.Xamarin.Protocols.Model.ValueTypes
{
    public class AppInfo
    {
        public string Name { get; private set; }
        public string Package { get; private set; }
        public string Version { get; private set; }
        public string Build { get; private set; }

        /// <summary>
        /// global:: is needed because this class's own name AppInfo hides the Essentials type. Each
        /// read of This builds a new instance.
        /// </summary>
        public static AppInfo This => new AppInfo() { Name = global::Xamarin.Essentials.AppInfo.Name, Package = global::Xamarin.Essentials.AppInfo.PackageName, Version = global::Xamarin.Essentials.AppInfo.VersionString, Build = global::Xamarin.Essentials.AppInfo.BuildString };
    }
}
