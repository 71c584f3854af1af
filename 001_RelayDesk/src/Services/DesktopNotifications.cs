/*
 * Receive marks each page notification handled, waits for the captured message and its image, and
 * then replaces any shown popup with a new one on the dispatcher thread. A sequence number names
 * each saved image file and lets only the newest notification reach Show. _popup, _shownSession
 * and _shownImage describe the popup on screen, and only that popup's Closed handler clears them
 * and deletes its image. Dispose sets _disposed so pending receives create no popup afterwards.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using RelayDesk.Models;

namespace RelayDesk.Services;

/// <summary>
/// Takes over page notifications and shows the newest one in MessagePopupWindow, with its picture
/// saved under the data folder. Open hands the message to the window's open action.
/// </summary>
internal sealed class DesktopNotifications : IDisposable
{
    private readonly string _imageFolder;
    private readonly Dispatcher _dispatcher;
    private readonly Func<MessagingSession, MessageNotification, Action, Task> _open;
    private MessagePopupWindow? _popup;
    private MessagingSession? _shownSession;
    private string? _shownImage;
    private long _sequence;
    private bool _disposed;

    public DesktopNotifications(string dataFolder, Dispatcher dispatcher, Func<MessagingSession, MessageNotification, Action, Task> open)
    {
        _imageFolder = Path.Combine(dataFolder, "NotificationImages");
        _dispatcher = dispatcher;
        _open = open;
    }

    public async void Receive(MessagingSession session, CoreWebView2NotificationReceivedEventArgs e, Task<MessageNotification> capture)
    {
        // Handled keeps WebView2 from showing its own toast; the popup replaces it.
        e.Handled = true;
        var page = e.Notification;
        // The number is taken before the first await, so a later arrival always has a larger one.
        // If notification 3 arrives while 2 is still awaiting its capture, 2 is dropped at the
        // check below.
        var sequence = ++_sequence;
        try
        {
            var message = await capture;
            var image = await session.ResolveNotificationImageAsync(message.Icon);
            // A newer notification, a removed account or a closed window drops this one.
            if (_disposed || sequence != _sequence || session.IsDisposed)
                return;
            // The sequence in the file name keeps images of different notifications from
            // overwriting each other.
            var imagePath = image is null ? null : SaveImage(image, sequence);
            await _dispatcher.InvokeAsync(() => Show(session, message, page, imagePath));
        }
        catch (Exception exception) when (exception is TimeoutException or InvalidOperationException or COMException
            or JsonException or IOException or UnauthorizedAccessException)
        {
        }
    }

    private void Show(MessagingSession session, MessageNotification message, CoreWebView2Notification page, string? imagePath)
    {
        if (_disposed)
            return;
        // Closing the old popup raises its Closed handler while _popup still points to it, so its
        // state and image are cleared before the new fields are set.
        Close();
        var popup = new MessagePopupWindow();
        popup.SetMessage(message.Title, message.Preview, session.Account.Name, imagePath);
        popup.OpenMessage += async (_, _) =>
        {
            // Closing first deletes the popup's image, and then the page's click report is handed
            // to the open action.
            popup.Close();
            await _open(session, message, page.ReportClicked);
        };
        popup.Closed += (_, _) =>
        {
            // A Closed event from a popup that is no longer current must not clear the state or
            // delete the image of the popup on screen.
            if (_popup != popup)
                return;
            _popup = null;
            _shownSession = null;
            DeleteImage();
        };
        _popup = popup;
        _shownSession = session;
        _shownImage = imagePath;
        popup.Show();
        page.ReportShown();
    }

    private string SaveImage(BitmapSource image, long sequence)
    {
        Directory.CreateDirectory(_imageFolder);
        var path = Path.Combine(_imageFolder, $"notification-{sequence}.png");
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var file = File.Create(path);
        encoder.Save(file);
        return path;
    }

    private void DeleteImage()
    {
        // A failed delete is ignored, and the field is still cleared, so that file is not tried
        // again.
        try { if (_shownImage is not null) File.Delete(_shownImage); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        _shownImage = null;
    }

    private void Close() => _popup?.Close();

    /// <summary>Closes the popup when it shows a message of this session.</summary>
    public void RemoveFor(MessagingSession session)
    {
        // Only the exact session instance that produced the shown popup closes it.
        if (ReferenceEquals(_shownSession, session))
            Close();
    }

    public void Dispose()
    {
        // Set before closing, so Show and Receive, which both check it, open no popup after
        // disposal.
        _disposed = true;
        Close();
    }
}
