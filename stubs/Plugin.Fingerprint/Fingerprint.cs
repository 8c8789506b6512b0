// Stands in for Plugin.Fingerprint (the biometric sensor): the sensor is always there, and the
// console asks whether the owner authenticates.
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Fingerprint.Abstractions;
using Xamarin.Forms;

namespace Plugin.Fingerprint.Abstractions
{
    public enum FingerprintAvailability
    {
        Available,
        NoImplementation,
        NoApi,
        NoPermission,
        NoSensor,
        NoFingerprint,
        NoFallback,
        Unknown,
        Denied
    }

    public enum FingerprintAuthenticationResultStatus
    {
        Unknown,
        Succeeded,
        FallbackRequested,
        Failed,
        Canceled,
        TooManyAttempts,
        UnknownError,
        NotAvailable,
        Denied
    }

    public class FingerprintAuthenticationResult
    {
        public bool Authenticated => Status == FingerprintAuthenticationResultStatus.Succeeded;
        public FingerprintAuthenticationResultStatus Status { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class AuthenticationRequestConfiguration
    {
        public AuthenticationRequestConfiguration(string title, string reason)
        {
            Title = title;
            Reason = reason;
        }

        public string Title { get; }
        public string Reason { get; }
        public string CancelTitle { get; set; }
        public string FallbackTitle { get; set; }
        public bool AllowAlternativeAuthentication { get; set; }
    }

    public interface IFingerprint
    {
        Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false);
        Task<FingerprintAvailability> GetAvailabilityAsync(bool allowAlternativeAuthentication = false);
        Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration authRequestConfig, CancellationToken cancellationToken = default);
    }
}

namespace Plugin.Fingerprint
{
    public static class CrossFingerprint
    {
        public static IFingerprint Current { get; } = new ConsoleFingerprint();

        sealed class ConsoleFingerprint : IFingerprint
        {
            /// <summary>
            /// Always reports a sensor and ignores allowAlternativeAuthentication, whereas the
            /// library checks the device's hardware, enrolment and permissions.
            /// </summary>
            public Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false) => Task.FromResult(true);

            public Task<FingerprintAvailability> GetAvailabilityAsync(bool allowAlternativeAuthentication = false) =>
                Task.FromResult(FingerprintAvailability.Available);

            /// <summary>
            /// Asks on the console instead of showing the platform's biometric prompt, and re-asks
            /// until the answer is yes, no or empty. Only Succeeded or Canceled come back, so
            /// Failed, FallbackRequested and TooManyAttempts never occur here.
            /// </summary>
            public async Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration authRequestConfig,
                CancellationToken cancellationToken = default)
            {
                var text = $"[{authRequestConfig.Title}] {authRequestConfig.Reason}{Environment.NewLine}" +
                    "  [fingerprint] does the owner authenticate? (yes/no)";
                while (true)
                {
                    string answer;
                    try
                    {
                        answer = (await ConsoleScreen.AskAsync(text, cancellationToken))?.Trim();
                    }
                    catch (OperationCanceledException)
                    {
                        answer = null;
                    }
                    if ("yes".Equals(answer, StringComparison.OrdinalIgnoreCase) || "y".Equals(answer, StringComparison.OrdinalIgnoreCase))
                        return new FingerprintAuthenticationResult { Status = FingerprintAuthenticationResultStatus.Succeeded };
                    if (string.IsNullOrEmpty(answer) || "no".Equals(answer, StringComparison.OrdinalIgnoreCase) || "n".Equals(answer, StringComparison.OrdinalIgnoreCase))
                        return new FingerprintAuthenticationResult
                        {
                            Status = FingerprintAuthenticationResultStatus.Canceled,
                            ErrorMessage = $"{authRequestConfig.CancelTitle ?? "Cancel"} was chosen."
                        };
                }
            }
        }
    }
}
