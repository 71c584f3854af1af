using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;

namespace RelayDesk.Services;

/// <summary>
/// Keeps the profile pictures a page loads, keyed by the address the page's img elements use, so
/// chats and the account can show them without a second download.
/// </summary>
internal sealed class WhatsAppAvatars
{
    private const int Capacity = 512;
    private readonly Dictionary<string, BitmapSource> _images = new(StringComparer.Ordinal);

    public BitmapSource? Find(string? source) =>
        source is not null && _images.TryGetValue(source, out var image) ? image : null;

    public void Remember(string source, BitmapSource image)
    {
        // When full, the oldest entry the dictionary enumerates makes room.
        if (!_images.ContainsKey(source) && _images.Count >= Capacity)
            _images.Remove(_images.Keys.First());
        _images[source] = image;
    }

    public void Clear() => _images.Clear();

    /// <summary>True when the response was a profile picture and is now cached.</summary>
    public async Task<bool> CaptureAsync(CoreWebView2WebResourceResponseReceivedEventArgs e)
    {
        var source = e.Request.Uri;
        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps
            || !uri.Host.Equals("pps.whatsapp.net", StringComparison.OrdinalIgnoreCase)
            || await NotificationImages.DecodeAsync(e.Response) is not { } image)
            return false;
        Remember(source, image);
        return true;
    }
}
