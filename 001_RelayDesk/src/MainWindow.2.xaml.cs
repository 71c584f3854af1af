using System.IO;
using System.Windows;
using RelayDesk.Services;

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

public partial class UpdateWindow : Window
{
    internal UpdateWindow(UpdateRelease release)
    {
        InitializeComponent();
        Versions.Text = $"Installed {WindowsUpdates.CurrentVersion} · Available {release.Version}";
        Changes.ItemsSource = release.Changes;
    }

    internal event EventHandler? InstallRequested;

    internal void SetInstalling(bool installing, string message)
    {
        Status.Text = message;
        InstallButton.IsEnabled = !installing;
        LaterButton.Content = installing ? "Cancel download" : "Later";
        DownloadProgress.Visibility = installing ? Visibility.Visible : Visibility.Collapsed;
        if (installing) DownloadProgress.Value = 0;
    }

    internal void SetProgress(double fraction)
    {
        DownloadProgress.Value = fraction;
        // The fraction runs from 0 to 1, matching the bar's Maximum. 0.42 shows as 42 percent, and
        // a value of 1 switches to the verifying text.
        Status.Text = fraction < 1 ? $"Downloading update… {fraction:P0}" : "Verifying the update…";
    }

    void InstallClick(object sender, RoutedEventArgs e) => InstallRequested?.Invoke(this, EventArgs.Empty);
    void LaterClick(object sender, RoutedEventArgs e) => Close();
}

public partial class PlanWindow : Window
{
    private readonly SubscriptionLicense _license;
    private readonly int _accounts;

    internal PlanWindow(SubscriptionLicense license, int accounts)
    {
        _license = license;
        _accounts = accounts;
        InitializeComponent();
        _license.Changed += Refresh;
        // Unsubscribes so the license object no longer calls Refresh on a closed window.
        Closed += (_, _) => _license.Changed -= Refresh;
        Refresh();
    }

    void Refresh()
    {
        var plan = _license.IsPro ? "Pro" : "Free";
        PlanSummary.Text = $"{plan} plan · {_accounts} {(_accounts == 1 ? "account" : "accounts")} saved";
        SubscribeButton.IsEnabled = _license.BillingAvailable && !_license.IsPro && !_license.IsBusy;
        RefreshButton.IsEnabled = _license.CanRefresh && !_license.IsBusy;
        ManageButton.IsEnabled = _license.CanManage && !_license.IsBusy;
        // An error message outranks every other state, then busy, then the remaining states in
        // order.
        Status.Text = _license.Error ?? (_license.IsBusy ? "Contacting the licence service…" :
            !_license.BillingAvailable ? "Subscriptions are unavailable in this build." :
            _license.Pending ? "Finish Stripe Checkout. The Pro plan activates after Stripe confirms payment." :
            _license.IsPro ? "Your subscription is active. Manage billing or cancel through Stripe." :
            _accounts >= 2 ? "Your saved accounts are kept. To add another account, choose Pro." :
            "Stripe Checkout opens in your web browser.");
    }

    async void SubscribeClick(object sender, RoutedEventArgs e) => await _license.BeginCheckoutAsync();
    async void RefreshClick(object sender, RoutedEventArgs e) => await _license.RefreshAsync();
    async void ManageClick(object sender, RoutedEventArgs e) => await _license.OpenPortalAsync();
}

public partial class SettingsWindow : Window
{
    private readonly LocalTranslation _translation;
    private readonly UpdateAlerts _updates;
    private readonly Action<Window> _openPlan;

    internal SettingsWindow(
        WorkspaceState state,
        LocalTranslation translation,
        UpdateAlerts updates,
        Action<Window> openPlan)
    {
        _translation = translation;
        _updates = updates;
        _openPlan = openPlan;
        InitializeComponent();
        LanguagePicker.ItemsSource = LocalTranslation.Languages;
        // Selection goes through the Code of the resolved language, matching SelectedValuePath.
        LanguagePicker.SelectedValue = LocalTranslation.Language(state.TranslationLanguage).Code;
        AutomaticTranslation.IsChecked = state.TranslateAutomatically;
        var appVersion = typeof(SettingsWindow).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion.Split('+')[0];
        VersionLabel.Text = $"ZALDEREN Multi Accounts {appVersion} · Developed by CymeDex";

        _translation.Changed += RefreshStatus;
        Closed += (_, _) => _translation.Changed -= RefreshStatus;
        RefreshStatus();
    }

    internal bool TranslateAutomatically => AutomaticTranslation.IsChecked == true;
    internal string TargetLanguage => (LanguagePicker.SelectedItem as TranslationLanguage)?.Code ?? "en";

    void RefreshStatus()
    {
        ModelStatus.Text = _translation.Error ?? (_translation.IsInstalling
            ? $"Downloading translation model… {_translation.Progress:P0}"
            : _translation.IsInstalled
                ? "Ready for offline translation. No API key or token charges."
                : _translation.CanInstall
                    ? "Download 5.8 GB of language models once to translate on this device."
                    : "This build needs the bundled translation runtime.");
        InstallButton.Visibility = !_translation.IsInstalled && !_translation.IsInstalling && _translation.CanInstall
            ? Visibility.Visible
            : Visibility.Collapsed;
        ModelProgress.Visibility = _translation.IsInstalling ? Visibility.Visible : Visibility.Collapsed;
        ModelProgress.Value = _translation.Progress;
    }

    async void InstallClick(object sender, RoutedEventArgs e) => await _translation.InstallAsync();
    void PlanClick(object sender, RoutedEventArgs e) => _openPlan(this);

    async void CheckUpdatesClick(object sender, RoutedEventArgs e)
    {
        CheckUpdatesButton.IsEnabled = false;
        UpdatesStatus.Text = "Checking for updates…";
        try { UpdatesStatus.Text = await _updates.CheckAsync(userInitiated: true) ?? "Review the update popup."; }
        finally { CheckUpdatesButton.IsEnabled = true; }
    }

    /// <summary>
    /// Setting DialogResult closes the dialog and makes ShowDialog return true. This works only
    /// when the window was opened with ShowDialog.
    /// </summary>
    void SaveClick(object sender, RoutedEventArgs e) { DialogResult = true; }
    void OpenLink(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        MessagingSession.OpenExternalLink(e.Uri.AbsoluteUri);
        // Marks the event handled so the default navigation does not also run.
        e.Handled = true;
    }
}
