/*
 * Decides which URLs the player may open and tracks one pending external sign-in. NavigationPolicy
 * checks that a URL is HTTPS on port 443 without user info, then compares its IDN host with fixed
 * host lists. OAuthReturn.Begin records a flow id from an exact launch URL opened on the play
 * host. Consume accepts a matching callback from the same document within ten minutes and rewrites
 * it as a play-host return URL. IsCallback also screens command-line arguments and pipe messages.
 */
using System;
using System.Text.RegularExpressions;

namespace Elvaria.Windows {
  internal static class NavigationPolicy {
    internal const string StartUrl = "https://play.elvaria.com/";
    internal const string OAuthCapability = "ElvariaOAuth/2";
    /// <summary>
    /// Anchored at both ends, so the request must be exactly 64 lowercase hex digits with no extra
    /// query or fragment.
    /// </summary>
    private static readonly Regex ExternalAuthLaunch = new Regex(@"\Ahttps://play\.elvaria\.com/auth/oauth/external\?request=[0-9a-f]{64}\z", RegexOptions.CultureInvariant);

    // Only the exact, user-initiated launch action from the player's main frame
    // may leave the player origin.
    internal static bool CanLaunchExternalAuth(string value, string document, bool mainFrame, bool userInitiated) {
      return mainFrame && userInitiated && document != null && IsPlay(document) && value != null && ExternalAuthLaunch.IsMatch(value);
    }

    internal static bool IsExternalAuthNavigation(string value) {
      if (string.IsNullOrEmpty(value)) return false;
      Uri uri;
      // Text that is not an absolute URI falls back to a case-insensitive substring test. For
      // example, "/auth/oauth/external?x" counts.
      if (!Uri.TryCreate(value, UriKind.Absolute, out uri)) return value.IndexOf("/auth/oauth/external", StringComparison.OrdinalIgnoreCase) >= 0;
      // Unescaping makes "/auth%2Foauth/external" compare as "/auth/oauth/external".
      var path = Uri.UnescapeDataString(uri.AbsolutePath);
      return string.Equals(uri.IdnHost, "accounts.google.com", StringComparison.OrdinalIgnoreCase)
        || string.Equals(uri.IdnHost, "appleid.apple.com", StringComparison.OrdinalIgnoreCase)
        || path == "/auth/oauth/external" || path.StartsWith("/auth/oauth/external/", StringComparison.Ordinal);
    }

    internal static bool IsSecureWebUri(string value, out Uri uri) {
      return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps &&
        uri.Port == 443 && uri.UserInfo.Length == 0 && uri.Host.Length > 0;
    }

    internal static bool IsInternal(string value) {
      Uri uri;
      if (!IsSecureWebUri(value, out uri)) return false;
      // IdnHost is the ASCII (punycode) form, so Unicode lookalike hosts do not compare equal.
      return string.Equals(uri.IdnHost, "play.elvaria.com", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(uri.IdnHost, "elvaria.com", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(uri.IdnHost, "www.elvaria.com", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsPlay(string value) {
      Uri uri;
      return IsSecureWebUri(value, out uri) &&
             string.Equals(uri.IdnHost, "play.elvaria.com", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any secure web URL, but only after a user gesture.
    /// </summary>
    internal static bool CanOpenExternal(string value, bool userInitiated) {
      Uri uri;
      return userInitiated && IsSecureWebUri(value, out uri);
    }
  }

  // A receipt flow must begin on the player origin, match its own flow id,
  // and come back before the short-lived pending state expires.
  internal sealed class OAuthReturn {
    /// <summary>
    /// 10 × 60 × 1000 = 600000 ms.
    /// </summary>
    internal const long TtlMs = 10L * 60L * 1000L;
    private static readonly Regex Launch = new Regex(
      @"\Ahttps://play\.elvaria\.com/auth/oauth/external\?request=([0-9a-f]{64})\z",
      RegexOptions.CultureInvariant);
    private static readonly Regex Callback = new Regex(
      @"\Aelvaria-windows://oauth/return#flowId=([0-9a-f]{64})&callbackReceipt=([0-9a-f]{64})\z",
      RegexOptions.CultureInvariant);
    private string flow, document;
    private long startedAt;

    internal static bool IsCallback(string value) {
      return value != null && value.Length < 256 && Callback.IsMatch(value);
    }

    /// <summary>
    /// Replaces any earlier pending flow, so only one can exist. The caller supplies now, in
    /// milliseconds.
    /// </summary>
    internal bool Begin(string value, string source, long now) {
      var match = Launch.Match(value ?? "");
      if (!match.Success || !NavigationPolicy.IsPlay(source)) return false;
      flow = match.Groups[1].Value; document = source; startedAt = now;
      return true;
    }

    internal void Clear() { flow = document = null; startedAt = 0; }

    internal string Consume(string value, string source, long now) {
      if (!IsCallback(value) || flow == null) return null;
      // Clears the flow when the clock ran backwards or the flow has aged out. With startedAt 1000
      // and now 601000, the age is 600000, which is at least TtlMs, so the flow expires.
      if (now < startedAt || now - startedAt >= TtlMs) { Clear(); return null; }
      var match = Callback.Match(value);
      // A mismatch does not clear the flow, so the right callback can still arrive. source must
      // equal the recorded document exactly.
      if (match.Groups[1].Value != flow || source != document || !NavigationPolicy.IsPlay(source)) return null;
      Clear();
      // The fragment is kept as it is, so flowId=F&callbackReceipt=R becomes the play host's
      // /auth/oauth/return#flowId=F&callbackReceipt=R.
      return "https://play.elvaria.com/auth/oauth/return#flowId=" + match.Groups[1].Value +
        "&callbackReceipt=" + match.Groups[2].Value;
    }
  }
}
