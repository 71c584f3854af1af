/*
 * Settings dialog for translation options, the offline model's status, update checks and the plan
 * window. The constructor fills the language picker and checkbox from the saved workspace state.
 * It then follows the translation service's Changed event, so the status text and install button
 * track a download while the window is open. The caller reads TranslateAutomatically and
 * TargetLanguage once Save has set DialogResult to true.
 */
using System.Windows;
using RelayDesk.Services;

namespace RelayDesk;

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
        // The stored language passes through LocalTranslation.Language first, so the picker
        // selects the Code that method returns, not the raw saved string.
        LanguagePicker.SelectedValue = LocalTranslation.Language(state.TranslationLanguage).Code;
        AutomaticTranslation.IsChecked = state.TranslateAutomatically;
        // Keeps only the text before the first '+', so 1.2.3+abc shows as 1.2.3. A missing
        // attribute leaves the version empty in the label.
        var appVersion = typeof(SettingsWindow).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion.Split('+')[0];
        VersionLabel.Text = $"ZALDEREN Multi Accounts {appVersion} · Developed by CymeDex";

        _translation.Changed += RefreshStatus;
        // Unsubscribing on Closed stops the longer-lived translation service from updating this
        // window's controls after it closes.
        Closed += (_, _) => _translation.Changed -= RefreshStatus;
        RefreshStatus();
    }

    internal bool TranslateAutomatically => AutomaticTranslation.IsChecked == true;
    internal string TargetLanguage => (LanguagePicker.SelectedItem as TranslationLanguage)?.Code ?? "en";

    void RefreshStatus()
    {
        // An error message wins over every other state; otherwise installing, installed,
        // installable and unavailable are tested in that order.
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
        // A null result is shown as a pointer to the update popup. The finally block re-enables
        // the button even when the check throws.
        try { UpdatesStatus.Text = await _updates.CheckAsync(userInitiated: true) ?? "Review the update popup."; }
        finally { CheckUpdatesButton.IsEnabled = true; }
    }

    void SaveClick(object sender, RoutedEventArgs e) { DialogResult = true; }
    void OpenLink(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        MessagingSession.OpenExternalLink(e.Uri.AbsoluteUri);
        e.Handled = true;
    }
}
