using System.Threading.Tasks;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using CALDATO.Xamarin.Common.Xamarin;
using Xamarin.Forms;

namespace CALDATO.Xamarin.Common.Services
{
    /// <summary>
    /// The device owner's authentication through the biometric sensor (or the device's pin when
    /// alternatives are allowed).
    /// </summary>
    public static class BiometricAuthenticator
    {
        /// <summary>True when biometric authentication can be used; otherwise says why on the page.</summary>
        public static async Task<bool> VerifyBiometricSecurity(Page page, bool allowAlternativeAuthentication)
        {
            var availability = await CrossFingerprint.Current.GetAvailabilityAsync(allowAlternativeAuthentication);
            if (availability == FingerprintAvailability.Available)
                return true;
            await page.DisplayAlertOnMainThreadAsync("Biometric Security",
                $"Biometric authentication is not available on this device ({availability}).  Set it up in the device settings to continue.", "Ok");
            return false;
        }

        /// <summary>True when the device has any owner authentication; otherwise says so on the page.</summary>
        public static async Task<bool> VerifyBasicSecurity(Page page, bool allowAlternativeAuthentication)
        {
            if (await CrossFingerprint.Current.IsAvailableAsync(allowAlternativeAuthentication))
                return true;
            await page.DisplayAlertOnMainThreadAsync("Device Security",
                "This device has no screen lock or biometric authentication.  Set one up in the device settings to continue.", "Ok");
            return false;
        }

        public static Task<FingerprintAuthenticationResult> AuthenticateAsync(string title, string reason, string cancelTitle,
            string fallbackTitle, bool allowAlternativeAuthentication) =>
            CrossFingerprint.Current.AuthenticateAsync(new AuthenticationRequestConfiguration(title, reason)
            {
                CancelTitle = cancelTitle,
                FallbackTitle = fallbackTitle,
                AllowAlternativeAuthentication = allowAlternativeAuthentication
            });
    }
}
