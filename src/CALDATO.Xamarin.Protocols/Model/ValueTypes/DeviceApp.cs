/*
 * Describes a device app by id, name, package, version, build and auth status. It has get-only
 * properties and declares no constructor that assigns them.
 */
using System;
using Newtonsoft.Json.Linq;
using CALDATO.Xamarin.Common.Utils;

namespace CALDATO.Xamarin.Protocols.Model.ValueTypes
{
    public class DeviceApp
    {
        public string Id { get; }
        public string Name { get; }
        public string Package { get; }
        public string Version { get; }
        public string Build { get; }
        public DeviceAppAuthStatus Status { get; }
    }
}
