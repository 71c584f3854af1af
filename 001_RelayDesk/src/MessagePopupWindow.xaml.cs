using System.IO;
using System.Windows;

namespace RelayDesk;

public partial class MessagePopupWindow : Window
{
    internal MessagePopupWindow()
    {
        InitializeComponent();
        var area = SystemParameters.WorkArea;
        // Leaves a 24 px margin on narrow screens; a 300 px work area gives 276. The guard stops
        // the width from becoming zero or negative.
        if (area.Width > 24) Width = Math.Min(Width, area.Width - 24);
        Place();
        // The window sizes its height to content, so ActualHeight changes after SetMessage.
        // Placing it again keeps the bottom edge anchored in the corner.
        SizeChanged += (_, _) => Place();
    }

    internal void SetMessage(string title, string preview, string account, string? imagePath)
    {
        SenderText.Text = title;
        PreviewText.Text = preview;
        AccountText.Text = account;
        PreviewScroll.ScrollToTop();
        // The popup is reused, so the previous image is cleared first. A missing or unreadable
        // file then leaves no stale picture.
        MessageImage.Source = null;
        MessageImage.Visibility = Visibility.Collapsed;
        if (imagePath is not null)
        {
            try
            {
                using var stream = File.OpenRead(imagePath);
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole image inside EndInit, because the stream is disposed at
                // the end of this block. It also leaves the file unlocked afterwards.
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread.
                image.Freeze();

                MessageImage.Source = image;
                MessageImage.Visibility = Visibility.Visible;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
            {
            }
        }
    }

    void Place()
    {
        var area = SystemParameters.WorkArea;
        // Keeps an 11 px gap from the right and bottom edges. Math.Max pins the window to the top
        // or left edge when it is larger than the work area.
        Left = Math.Max(area.Left, area.Right - Width - 11);
        // ActualHeight is 0 before the first layout, so this first placement is corrected by the
        // SizeChanged handler. With a work area bottom of 1040 and a height of 200, Top is 829.
        Top = Math.Max(area.Top, area.Bottom - ActualHeight - 11);
    }

    void OpenClick(object sender, RoutedEventArgs e) => OpenMessage?.Invoke(this, EventArgs.Empty);
    void CloseClick(object sender, RoutedEventArgs e) => Close();
    internal event EventHandler? OpenMessage;
}
