/*
 * Tracks whether the device user has passed biometric or fallback authentication and when they
 * must authenticate again. AuthenticateAsync shows the prompt through BiometricAuthenticator and
 * stamps the authentication and activity times. ValidateAuthenticationAsync prompts again when the
 * user is unauthenticated or past NextTimeToAuthenticate; otherwise it refreshes the activity
 * time. Changes to IsAuthenticated and LastActivity are reported through Config.OnChange.
 */
using Plugin.Fingerprint.Abstractions;
using CALDATO.Xamarin.Common.Services;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CALDATO.Xamarin.Protocols.Services
{
  public class AuthTracker
  {
    public TimeSpan InactivityTimeout { get; set; } = TimeSpan.FromMinutes(10);
    public TimeSpan ForceAuthenticationTimeout { get; set; } = TimeSpan.FromMinutes(60);

    public string Title { get; set; } = "Owner Verification";
    public string InitialReason { get; set; } = "By authenticating, you demonstrate that you are the authorized user of the device.";
    public string RefreshReason { get; set; } = "To continue, authenticate to demonstrate that you are the authorized user of the device.";

    /// <summary>
    /// Selects InitialReason until the first successful authentication; LogoutUser turns it back
    /// on.
    /// </summary>
    bool _isInitial = true;

    public string CancelTitle { get; set; } = "Cancel";
    public string FallbackTitle { get; set; } = "Use Pin";
    public bool EnsureBiometricAuthIsConfigured { get; set; } = true;
    public bool AllowAlternativeAuthentication { get; set; } = true;

    bool isAuthenticated = false;
    public bool IsAuthenticated
    {
      get { return isAuthenticated; }
      set
      {
        isAuthenticated = value;
        Config.OnChange?.Invoke(ConfigChangeType.Authentication);
      }
    }

    public DateTime? LastAuthenticated { get; private set; }

    DateTime? lastActivity = null;
    public DateTime? LastActivity 
    {
      get
      {
        return lastActivity;
      }
      set
      {
        lastActivity = value;
        Config.OnChange?.Invoke(ConfigChangeType.LastActivity);
      }
    }

    /// <summary>
    /// Null whenever LastActivity is null, because nullable DateTime arithmetic propagates null.
    /// </summary>
    public DateTime? ActivityExpiration => LastActivity + InactivityTimeout;
    public DateTime? ForceAuthenticationTime => LastAuthenticated + ForceAuthenticationTimeout;
    /// <summary>
    /// When authenticated, this is the earlier of the two deadlines. For example, authenticated at
    /// t with last activity at t+55min gives an activity expiry of t+65min and a forced time of
    /// t+60min, so the result is t+60min. When not authenticated, it is now, so the prompt is due
    /// immediately.
    /// </summary>
    public DateTime NextTimeToAuthenticate =>
      IsAuthenticated
        ? ActivityExpiration.Value < ForceAuthenticationTime.Value
          ? ActivityExpiration.Value
          : ForceAuthenticationTime.Value
        : DateTime.Now;

    public FingerprintAuthenticationResult LastResult { get; private set; } = null;
    public bool InProgress { get; private set; } = false;

    public async Task<bool> AuthenticateAsync(Page page, string reason = null)
    {
      reason = reason ?? (_isInitial ? InitialReason : RefreshReason);

      // If biometrics are not set up, this returns false without prompting and leaves all tracking
      // state unchanged.
      if (EnsureBiometricAuthIsConfigured)
      {
        var biometricIsConfigured = await BiometricAuthenticator.VerifyBiometricSecurity(page, false);
        if (!biometricIsConfigured)
          return false;
      }

      InProgress = true;

      LastResult = await BiometricAuthenticator.AuthenticateAsync(Title, reason, CancelTitle, FallbackTitle, AllowAlternativeAuthentication);

      InProgress = false;
      IsAuthenticated = LastResult.Authenticated;

      // On success, both timestamps get the same instant, so both deadlines start from it. On
      // failure, both are cleared.
      if (IsAuthenticated)
      {
        LastAuthenticated = IsAuthenticated ? DateTime.Now : (DateTime?)default;
        LastActivity = LastAuthenticated;
        _isInitial = false;
      }
      else
      {
        LastAuthenticated = default;
        LastActivity = default;
      }

      return IsAuthenticated;
    }

    public async Task<bool> ValidateAuthenticationAsync(Page page, bool resetLastActivity = true)
    {
      // Short-circuiting means NextTimeToAuthenticate is only evaluated while authenticated. The
      // result is whatever state AuthenticateAsync left behind.
      if (!IsAuthenticated || DateTime.Now > NextTimeToAuthenticate)
        await AuthenticateAsync(page);
      else if (resetLastActivity)
        LastActivity = DateTime.Now;

      return IsAuthenticated;
    }

    /// <summary>
    /// Makes sure this tracker is the one the Config holds, and lets the app know.
    /// </summary>
    public void AssureSaved(string savedBy)
    {
      Config.AuthTracker = this;
      Console.WriteLine("AuthTracker saved by " + savedBy);
      Config.OnChange?.Invoke(ConfigChangeType.Authentication);
    }

    public void LogoutUser()
    {
      // Timestamps are cleared before IsAuthenticated is set to false, so the authentication
      // change notification sees the cleared times.
      LastAuthenticated = default;
      LastActivity = default;
      _isInitial = true;
      IsAuthenticated = false;
    }
  }
}
