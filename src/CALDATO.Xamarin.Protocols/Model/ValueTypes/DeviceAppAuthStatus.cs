/*
 * Enumerates four authorization states a device app may be in.
 */
using System.Collections.Generic;

namespace CALDATO.Xamarin.Protocols.Model.ValueTypes
{
    public enum DeviceAppAuthStatus
    {
        Enabled,
        Disabled,
        ForceUpgrade,
        KeyMismatch
    }
}
