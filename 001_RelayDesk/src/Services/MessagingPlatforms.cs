using System;
using RelayDesk.Models;

namespace RelayDesk.Services;

/// <summary>
/// Maps messaging platforms to their web client origins and addresses, with no UI or WebView2 dependency.
/// </summary>
internal static class MessagingPlatforms
{
    /// <summary>
    /// The HTTPS origin for the signed-in messaging client of <paramref name="platform"/>.
    /// </summary>
    public static string WebOrigin(this MessagingPlatform platform) => platform == MessagingPlatform.Telegram
        ? "https://web.telegram.org"
        : "https://web.whatsapp.com";

    /// <summary>
    /// The first page to open the signed-in messaging client of <paramref name="platform"/>;
    /// for Telegram this is the K client under its origin.
    /// </summary>
    public static string WebAddress(this MessagingPlatform platform) =>
        platform == MessagingPlatform.Telegram ? $"{WebOrigin(platform)}/k/" : WebOrigin(platform);

    /// <summary>
    /// Whether <paramref name="url"/> is exactly the HTTPS origin of the signed-in messaging client of
    /// <paramref name="platform"/>, using the URI authority. Host prefixes or suffixes,
    /// embedded userinfo identities, and explicit non-443 ports inside it are different origins.
    /// </summary>
    public static bool MatchesOrigin(this MessagingPlatform platform, string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && uri.IsDefaultPort
            && string.IsNullOrEmpty(uri.UserInfo)
            && uri.GetLeftPart(UriPartial.Authority) == platform.WebOrigin();
    }

    /// <summary>
    /// Whether <paramref name="url"/> identifies the signed-in messaging client rather than another
    /// page elsewhere in that client's own web application. For Telegram, only the /k path qualifies.
    /// </summary>
    public static bool IsWebClient(this MessagingPlatform platform, string url) =>
        platform.MatchesOrigin(url)
        && (platform != MessagingPlatform.Telegram || new Uri(url).AbsolutePath is ("/k" or "/k/"));

    /// <summary>Whether the page at <paramref name="url"/> may talk to the app's inline reply bridge: only the web client itself.</summary>
    public static bool AllowsNativeBridge(this MessagingPlatform platform, string url) => platform.IsWebClient(url);

    /// <summary>Where to revoke device access, named for the connected client rather than the phone.</summary>
    public static string DeviceSettings(this MessagingPlatform platform) => platform == MessagingPlatform.Telegram
        ? "Telegram → Settings → Devices"
        : "WhatsApp → Linked devices";
}
