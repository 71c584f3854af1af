/*
 * Runs a desktop window that shows several messaging accounts, each driven by its own session in
 * one shared embedded browser host, plus a combined inbox built from their chats. The constructor
 * builds services from the store's folders, creates one session per stored account and sets each
 * one's plan access. The Loaded handler then prepares the browser, clears pending profile
 * deletions, starts a three-second poll timer and starts every session. Account edits are saved
 * through TrySave as a new state record before sessions and lists change, so a failed save leaves
 * the window as it was. Boolean guards keep polls, translation passes and earlier-loading from
 * overlapping, and _closed stops late async continuations once the window has closed.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using RelayDesk.Models;
using RelayDesk.Services;
using Microsoft.Web.WebView2.Core;

namespace RelayDesk;

public partial class MainWindow : Window
{
    /// <summary>
    /// Source of the saved workspace state. Handlers read _store.State again after each dialog or
    /// await, so the `with` copy they save builds on the state as it stands then.
    /// </summary>
    private readonly WorkspaceStore _store;
    /// <summary>
    /// One session per account Id, kept in step with _accounts by CreateSession and
    /// RemoveAccountClick; lookups such as _sessions[account.Id] rely on every listed account
    /// having an entry.
    /// </summary>
    private readonly Dictionary<Guid, MessagingSession> _sessions = [];
    /// <summary>
    /// Backs the sidebar list, in the order the stored records were loaded or added.
    /// </summary>
    private readonly ObservableCollection<Account> _accounts = [];
    private readonly BrowserWorkspace _browser;
    private readonly DesktopNotifications _notifications;
    private readonly RelayDeskTray _tray;
    private readonly LocalTranslation _translation;
    private readonly SubscriptionLicense _license;
    private readonly UpdateAlerts _updates;
    /// <summary>
    /// Fires at background priority; it is started in StartWorkspace and stopped in CloseWorkspace.
    /// </summary>
    private readonly DispatcherTimer _pollTimer;
    /// <summary>
    /// The list UpdateInbox last produced; RefreshTranslationsAsync translates its first 20
    /// previews ahead of the rest.
    /// </summary>
    private ObservableCollection<InboxItem> _shownChats = [];
    /// <summary>
    /// The session shown in the browser host, or null while the combined inbox is shown. Async
    /// handlers compare it with the session they started with, so a result that comes back after
    /// the user has switched away is dropped.
    /// </summary>
    private MessagingSession? _active;
    /// <summary>
    /// True only while the constructor runs, so selection changes caused by filling the sidebar
    /// don't open a session.
    /// </summary>
    private bool _initializing = true;
    /// <summary>
    /// Set while the current contact is being read for contact auto-reply; it blocks a second click
    /// and keeps UpdateHeader from re-enabling the button too early.
    /// </summary>
    private bool _openingContactAutoReply;
    /// <summary>
    /// _switching mutes AccountSelectionChanged while ShowWorkspace sets the selection itself;
    /// _updating merges queued header and inbox updates; _polling, _translating and _loadingEarlier
    /// each stop a second run while one is awaiting; _closed is set once the window has closed;
    /// _allowExit lets OnClosing really close; _proAccess is the last plan level acted on.
    /// </summary>
    private bool _switching, _updating, _polling, _translating, _loadingEarlier, _closed, _allowExit, _proAccess;
    /// <summary>
    /// Raised when translation settings change. A translation pass that started under an older
    /// value discards its result instead of drawing text in the old language.
    /// </summary>
    private int _translationRevision;

    /// <summary>
    /// Order matters: every session exists before ApplyAccountAccess runs, so each one's plan
    /// access is set before StartWorkspace starts it. _initializing is cleared before the picker
    /// and the inbox are first drawn.
    /// </summary>
    internal MainWindow(WorkspaceStore store)
    {
        _store = store;
        _browser = new(store.BrowserDataFolder);
        _translation = new(store.DataFolder);
        _license = new(store.DataFolder);
        _updates = new(store.DataFolder, ExitApplication);
        // Taken before subscribing to the license Changed event, so PlanChanged reacts only to a
        // real change of plan level.
        _proAccess = _license.IsPro;
        InitializeComponent();
        // Subscribed after InitializeComponent because the handler writes to TranslationSummary,
        // which exists only once the XAML is loaded.
        _translation.Changed += UpdateTranslationSummary;
        _notifications = new(store.DataFolder, Dispatcher, OpenNotificationAsync);
        _tray = new(RestoreWindow, ExitApplication, store.State.StartWithWindows, ChangeStartup);
        AccountList.ItemsSource = _accounts;
        // Sessions are only created here; StartWorkspace starts them after the browser host is
        // prepared.
        foreach (var record in _store.State.Accounts)
            CreateSession(record);
        ApplyAccountAccess();
        _license.Changed += PlanChanged;

        _pollTimer = new(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromSeconds(3) };
        _pollTimer.Tick += PollSessions;
        Loaded += StartWorkspace;
        Closed += CloseWorkspace;
        _initializing = false;
        UpdateAccountPicker();
        // Opens on the combined inbox and draws the header and the inbox for the first time.
        ShowWorkspace(null);
        UpdateTranslationSummary();
    }

    /// <summary>
    /// For a launch at Windows sign-in, the window is shown once so that it gets created, then
    /// hidden at once. Turning off ShowActivated and ShowInTaskbar keeps that moment from taking
    /// focus or showing a taskbar button; RestoreWindow turns the taskbar entry back on.
    /// </summary>
    internal void Start(bool fromWindows)
    {
        if (fromWindows)
        {
            ShowActivated = false;
            ShowInTaskbar = false;
        }

        Show();
        if (fromWindows)
            Hide();
    }

    internal void AllowExit() => _allowExit = true;

    /// <summary>
    /// Closing the window hides it instead, unless ExitApplication has called AllowExit. A cancel
    /// already set by the base class or another handler is left alone.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_allowExit || e.Cancel)
            return;
        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// Called from the tray and when a notification is opened. The taskbar entry is re-enabled
    /// because Start may have turned it off.
    /// </summary>
    private void RestoreWindow()
    {
        if (_closed)
            return;
        ShowInTaskbar = true;
        if (!IsVisible)
            Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    private void ExitApplication()
    {
        // Must come before Close, or OnClosing would cancel the close and only hide the window.
        AllowExit();
        Close();
    }

    /// <summary>
    /// Changes the Windows sign-in setting first and saves the state second. If the save fails, the
    /// sign-in setting goes back to the last saved value, so both agree, and false tells the caller
    /// the change did not stick.
    /// </summary>
    private bool ChangeStartup(bool enabled)
    {
        // Taken before the change, so the rollback uses the value from before.
        var oldState = _store.State;
        if (!WindowsStartup.Apply(enabled))
        {
            MessageBox.Show("Windows couldn't update RelayDesk's sign-in setting.", "RelayDesk",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        if (TrySave(oldState with { StartWithWindows = enabled }))
            return true;
        WindowsStartup.Apply(oldState.StartWithWindows);
        return false;
    }

    /// <summary>
    /// Runs on Loaded. A failure to prepare the browser or to delete a profile is reported, but
    /// polling and session start still go ahead. Profiles of accounts removed in earlier runs are
    /// retried here.
    /// </summary>
    private async void StartWorkspace(object sender, RoutedEventArgs e)
    {
        try
        {
            await _browser.PrepareAsync(WebViewHost);
            // The window can close while the browser is being prepared; the rest is skipped then.
            if (_closed)
                return;
            foreach (var id in _store.State.ProfilesToRemove)
                await RemoveLocalProfileAsync(id);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException
            or System.Runtime.InteropServices.COMException or WebView2RuntimeNotFoundException)
        {
            ShowSaveError(ex);
        }

        // The poll timer starts before the sessions have finished starting; all sessions start in
        // parallel.
        _pollTimer.Start();
        await Task.WhenAll(_sessions.Values.Select(session => session.StartAsync()));
        // Update checks begin only if the window is still open once every session has started.
        if (!_closed)
            _updates.Start();
    }

    private void CloseWorkspace(object? sender, EventArgs e)
    {
        // Set first, so pending async continuations and queued updates see it and return early.
        _closed = true;
        _pollTimer.Stop();
        _updates.Dispose();
        // Unsubscribed before the license is disposed, so PlanChanged can't run against a disposed
        // license.
        _license.Changed -= PlanChanged;
        _license.Dispose();
        _translation.Dispose();
        _notifications.Dispose();
        _tray.Dispose();
        foreach (var session in _sessions.Values)
            session.Dispose();
    }

    /// <summary>
    /// Hooks the session's change and notification events, then adds it to both the dictionary and
    /// the sidebar list. The language delegate reads the saved state on each call, so a later
    /// settings change reaches the session without building it again. A duplicate account Id makes
    /// Dictionary.Add throw.
    /// </summary>
    private MessagingSession CreateSession(AccountRecord record)
    {
        var account = new Account(record);
        var session = new MessagingSession(account, WebViewHost, _browser, _translation,
            () => LocalTranslation.Language(_store.State.TranslationLanguage), _store);
        session.Changed += ScheduleUpdate;
        session.NotificationReceived += _notifications.Receive;
        _sessions.Add(account.Id, session);
        _accounts.Add(account);
        return session;
    }

    private void PlanChanged()
    {
        // Repeated events with the same plan level, and events after closing, are ignored.
        if (_closed || _proAccess == _license.IsPro)
            return;
        _proAccess = _license.IsPro;
        ApplyAccountAccess();
    }

    /// <summary>
    /// AccountPlan decides which account Ids the current plan allows. Each session outside that set
    /// loses its pending notifications and is told it has no access; then one header and inbox
    /// refresh is queued.
    /// </summary>
    private void ApplyAccountAccess()
    {
        var available = AccountPlan.AvailableAccounts(_store.State, _license.IsPro);
        foreach (var session in _sessions.Values)
        {
            var allowed = available.Contains(session.Account.Id);
            if (!allowed)
                _notifications.RemoveFor(session);

            session.SetPlanAccess(allowed);
        }

        ScheduleUpdate();
    }

    /// <summary>
    /// Opens the plan dialog modally. The optional owner lets SettingsWindow open it on top of
    /// itself.
    /// </summary>
    private void OpenPlan(Window? owner = null) => new PlanWindow(_license, _store.State.Accounts.Length) { Owner = owner ?? this }.ShowDialog();

    /// <summary>
    /// Timer tick. A refresh can take longer than the three-second interval, so a tick that arrives
    /// while the last poll is still awaiting is skipped.
    /// </summary>
    private async void PollSessions(object? sender, EventArgs e)
    {
        if (_polling || _closed)
            return;
        _polling = true;
        try
        {
            await Task.WhenAll(_sessions.Values.Select(session => session.RefreshAsync()));
        }
        finally
        {
            _polling = false;
        }
        // Not awaited; the translation pass has its own guard, so it can't run twice at once.
        RefreshTranslationsAsync();
    }

    private string TranslationTarget => LocalTranslation.Language(_store.State.TranslationLanguage).Code;

    /// <summary>
    /// Empty while automatic translation is off; otherwise the text depends on whether the local
    /// model is installed, still downloading or not set up.
    /// </summary>
    private void UpdateTranslationSummary() => TranslationSummary.Text = !_store.State.TranslateAutomatically ? ""
        : _translation.IsInstalled ? $"Local translation · {LocalTranslation.Language(TranslationTarget).Name}"
        : _translation.IsInstalling ? "Downloading translation model…" : "Translation setup in Settings";

    /// <summary>
    /// Runs only while the window is visible and not minimized, the model is installed, automatic
    /// translation is on and not paused. On the inbox it translates chat previews and redraws. On
    /// an account it reads the shown messages, applies translations that are already available,
    /// translates the rest, then applies again, so known translations appear without waiting.
    /// </summary>
    private async Task RefreshTranslationsAsync()
    {
        if (_closed || _translating || !IsVisible || WindowState == WindowState.Minimized || !_translation.IsInstalled
            || !_store.State.TranslateAutomatically || _translation.PauseAutomaticTranslation)
            return;
        _translating = true;
        try
        {
            var target = TranslationTarget;
            // Captured before any await. For example, if settings raise the revision from 3 to 4
            // while TranslateAsync runs, the stored 3 no longer matches and the redraw is skipped.
            var revision = _translationRevision;
            var session = _active;
            if (session is null)
            {
                // The first 20 shown previews are placed ahead of every chat of the filtered
                // sessions, so the visible rows are translated first.
                var allChats = _shownChats.Take(20).Select(item => item.Chat.InboxPreview)
                    .Concat(FilteredSessions().SelectMany(value => value.Chats.Select(chat => chat.InboxPreview)));
                await _translation.TranslateAsync(target, allChats);
                if (!_closed && _active is null && revision == _translationRevision)
                    UpdateInbox();
                return;
            }

            var messages = await session.ReadMessagesAsync();
            // Checked after each await: the window is still open, the same session is shown and
            // settings haven't changed.
            bool StillOpen() => !_closed && _active == session && revision == _translationRevision;
            if (!StillOpen() || messages.Length == 0)
                return;

            async Task ApplyAsync()
            {
                // GetTranslation is used only as a lookup here; messages with no translation yet
                // are left out, and nothing is sent to the page if none remain.
                var translations = messages.Select(message => new
                {
                    Message = message,
                    Translation = _translation.GetTranslation(target, message.Text)
                }).Where(item => item.Translation is not null)
                    .Select(item => new WebTranslation(item.Message.Token, item.Message.Text, item.Translation!))
                    .ToArray();
                if (translations.Length > 0 && StillOpen())
                    await session.ShowTranslationsAsync(target, translations);
            }

            await ApplyAsync();
            if (!StillOpen())
                return;
            // Translates the messages still lacking text; the second ApplyAsync then shows what
            // this produced.
            await _translation.TranslateAsync(target, messages.Select(message => message.Text));
            await ApplyAsync();
        }
        finally
        {
            _translating = false;
        }
    }

    /// <summary>
    /// The state is saved only when the dialog is accepted and either translation option really
    /// changed. After saving, raising the revision cancels passes still running, open replies are
    /// dismissed, every session clears its shown translations, and a new pass starts for the new
    /// language.
    /// </summary>
    private async void OpenSettingsClick(object sender, RoutedEventArgs e)
    {
        var dialog = new SettingsWindow(_store.State, _translation, _updates, OpenPlan) { Owner = this };
        if (dialog.ShowDialog() != true)
            return;
        var state = _store.State;
        var updated = state with
        {
            TranslateAutomatically = dialog.TranslateAutomatically,
            TranslationLanguage = dialog.TargetLanguage
        };
        // Record equality: when nothing changed, no save, clearing or new pass happens.
        if (updated == state || !TrySave(updated))
            return;
        _translationRevision++;
        foreach (var session in _sessions.Values)
            session.DismissReply();
        UpdateTranslationSummary();
        UpdateInbox();
        await Task.WhenAll(_sessions.Values.Select(session => session.ClearTranslationsAsync()));
        RefreshTranslationsAsync();
    }

    /// <summary>
    /// Many session Changed events in a row merge into one background-priority update. The flag is
    /// cleared when the update starts, so a change raised during the update queues a new one.
    /// </summary>
    private void ScheduleUpdate()
    {
        if (_updating || _closed)
            return;
        _updating = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            _updating = false;
            if (_closed)
                return;
            UpdateHeader();
            if (_active is null)
                UpdateInbox();
        });
    }

    /// <summary>
    /// A null session shows the combined inbox. _switching keeps the selection set here from
    /// calling this method again through AccountSelectionChanged.
    /// </summary>
    private void ShowWorkspace(MessagingSession? session)
    {
        _switching = true;
        try
        {
            // The notice is cleared only when moving to a different session or to the inbox, so
            // reopening the same one keeps it.
            if (!ReferenceEquals(_active, session))
                SetNotice(null);
            // The previous session is deactivated before the new one is activated.
            _active?.SetActive(false);
            _active = session;
            InboxButton.Tag = session is null ? "Selected" : null;
            WorkspaceAvatar.Content = session?.Account;
            WorkspaceAvatar.Visibility = session is null ? Visibility.Collapsed : Visibility.Visible;
            AccountList.SelectedItem = session?.Account;
            InboxPane.Visibility = session is null ? Visibility.Visible : Visibility.Collapsed;
            AccountActions.Visibility = session is null ? Visibility.Collapsed : Visibility.Visible;
            if (session is not null)
            {
                session.SetActive(true);
                AccountList.ScrollIntoView(session.Account);
                // Not awaited; the session's own Changed events update the header as it starts.
                _ = session.StartAsync();
            }

            UpdateHeader();
            if (session is null)
                UpdateInbox();
        }
        finally
        {
            _switching = false;
        }
    }

    private void UpdateHeader()
    {
        // Counts connected accounts: with 1 the summary reads "1 account linked"; with 0 it reads
        // "0 accounts linked" and auto-reply navigation is disabled.
        var ready = _accounts.Count(account => account.State == AccountState.Connected);
        AccountSummary.Text = ready == 1 ? "1 account linked" : $"{ready} accounts linked";
        AutoReplyNavButton.IsEnabled = ready > 0;
        AutoReplyNavButton.ToolTip = ready > 0 ? "Set up an automatic reply for an account." : "Link an account to set up auto-reply.";
        if (_active is null)
        {
            WorkspaceTitle.Text = "Combined inbox";
            WorkspaceSubtitle.Text = "Conversations across WhatsApp and Telegram";
            BrowserPlaceholder.Visibility = Visibility.Collapsed;
            return;
        }

        WorkspaceTitle.Text = _active.Account.Name;
        // For an account that needs a plan, the placeholder shows a plan prompt instead of a
        // spinner, and the retry button reads "View plans".
        var requiresPlan = _active.Account.State == AccountState.PlanRequired;
        ReloadAccountButton.Visibility = requiresPlan ? Visibility.Collapsed : Visibility.Visible;
        ContactAutoReplyButton.IsEnabled = !_openingContactAutoReply && _active.Account.State == AccountState.Connected;
        AutoReplyButton.IsEnabled = _active.Account.State == AccountState.Connected;
        AutoReplyButton.Content = _store.FindAccount(_active.Account.Id)?.AutoReply?.IsConfigured == true
            ? "Account auto-reply on" : "Account auto-reply";
        WorkspaceSubtitle.Text = _active.Account.State switch
        {
            AccountState.LinkRequired => "Scan from " + MessagingPlatforms.DeviceSettings(_active.Account.Platform) + " on your phone.",
            AccountState.Connected => $"{_active.Account.Platform} · Linked",
            _ => _active.Account.Status
        };
        BrowserPlaceholder.Visibility = _active.IsPageReady ? Visibility.Collapsed : Visibility.Visible;
        RetryButton.Content = requiresPlan ? "View plans" : "Reload account";
        if (requiresPlan)
        {
            BrowserMessage.Text = "This account needs Pro";
            BrowserHint.Text = "Your account is saved. Resume your subscription to reconnect it.";
            BrowserProgress.Visibility = Visibility.Collapsed;
            RetryButton.Visibility = Visibility.Visible;
            return;
        }

        // With no error the placeholder shows progress; with an error it shows the error text and
        // the retry button.
        BrowserMessage.Text = _active.Error is null ? $"Opening {_active.Account.Platform} Web" : "Connection unavailable";
        BrowserHint.Text = _active.Error ?? "Getting this account ready.";
        BrowserProgress.Visibility = _active.Error is null ? Visibility.Visible : Visibility.Collapsed;
        RetryButton.Visibility = _active.Error is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Rebuilds the account filter list and keeps the previous choice by Id. If that account is
    /// gone, no entry matches, and "All accounts" at index 0 is selected.
    /// </summary>
    private void UpdateAccountPicker()
    {
        var oldFilter = (AccountPicker.SelectedItem as AccountFilter)?.Id;
        var filters = new List<AccountFilter> { new(null, "All accounts") };
        filters.AddRange(_accounts.Select(account =>
            new AccountFilter(account.Id, $"{account.Name} · {account.Platform}")));
        var filterArray = filters.ToArray();
        AccountPicker.ItemsSource = filterArray;
        AccountPicker.SelectedItem = filterArray.FirstOrDefault(filter => filter.Id == oldFilter) ?? filterArray[0];
    }

    /// <summary>
    /// A null filter Id, from "All accounts" or from no selection, keeps every session.
    /// </summary>
    private IEnumerable<MessagingSession> FilteredSessions()
    {
        var filter = AccountPicker.SelectedItem as AccountFilter;
        return _sessions.Values.Where(session => filter?.Id is null || session.Account.Id == filter.Id);
    }

    /// <summary>
    /// Lists the chats of the filtered, connected accounts, newest first, by the search text and
    /// the unread filter. A notification-only chat counts as unread.
    /// </summary>
    private void UpdateInbox()
    {
        var search = SearchBox.Text.Trim();
        var unreadOnly = UnreadOnly.IsChecked == true;
        var translate = _store.State.TranslateAutomatically;
        var target = TranslationTarget;
        // A session without plan access is never Connected, so this also drops those accounts.
        var sessions = FilteredSessions().Where(session => session.Account.State == AccountState.Connected).ToArray();
        // The preview shown is the translated text when one exists for the target language,
        // otherwise the original.
        var items = sessions.SelectMany(session => session.Chats.Select(chat => new InboxItem(chat, session.Account,
                translate ? _translation.GetTranslation(target, chat.InboxPreview ?? "") ?? chat.InboxPreview : chat.InboxPreview)))
            .Where(item => (!unreadOnly || item.Chat.Unread > 0 || item.Chat.NotificationOnly)
                && (search.Length == 0 || item.Chat.Title.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                    || item.Chat.InboxPreview?.Contains(search, StringComparison.CurrentCultureIgnoreCase) == true))
            .OrderByDescending(item => Math.Max(item.Chat.Timestamp, item.Chat.NotificationTime?.ToUnixTimeMilliseconds() ?? 0))
            .ToArray();
        // A new collection each time; RefreshTranslationsAsync reads this one.
        _shownChats = new(items);
        ChatList.ItemsSource = _shownChats;
        InboxCount.Text = items.Length == 1 ? "1 conversation" : $"{items.Length} conversations";
        EarlierButton.IsEnabled = !_loadingEarlier && sessions.Any(session => session.HasEarlier);
        EarlierLabel.Text = _loadingEarlier ? "Loading…" : "Load earlier";
        EmptyInbox.Visibility = items.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The three cases follow EmptyActionClick: add an account, clear the filters, or open one.
        (EmptyTitle.Text, EmptyHint.Text, EmptyActionLabel.Text) = _accounts.Count == 0
            ? ("No accounts yet", "Add a WhatsApp or Telegram account to see its conversations here.", "Add account")
            : search.Length > 0 || unreadOnly || AccountPicker.SelectedIndex > 0
                ? ("No matching conversations", "No conversation matches the search and filters.", "Clear filters")
                : ("No conversations to show", "Open an account to link it or to load its chats.", "Open account");
    }

    /// <summary>
    /// Ctrl+N-style command to add an account. The plan limit is checked before the dialog and
    /// again afterwards, against the state read after the dialog closes. The account is saved
    /// before its session is created, so a failed save creates nothing.
    /// </summary>
    private async void AddAccountCommand(object sender, ExecutedRoutedEventArgs e)
    {
        if (!AccountPlan.CanAdd(_store.State.Accounts.Length, _license.IsPro))
        {
            OpenPlan();
            return;
        }

        // Default name is the first free "Account N", matched without regard to case: with
        // "Account 1" and "account 2" taken, it offers "Account 3".
        var number = 1;
        while (NameInUse($"Account {number}"))
            number++;
        var dialog = new AccountDialog("Add account", "Name this account so you can identify it in the inbox.",
            "Add account", $"Account {number}", NameInUse, choosePlatform: true) { Owner = this };
        if (dialog.ShowDialog() != true)
            return;
        var record = new AccountRecord(Guid.NewGuid(), dialog.AccountName) { Platform = dialog.Platform };
        var state = _store.State;
        if (!AccountPlan.CanAdd(state.Accounts.Length, _license.IsPro))
        {
            OpenPlan();
            return;
        }
        var newState = state with
        {
            Accounts = [.. state.Accounts, record]
        };
        if (!TrySave(newState))
            return;
        var session = CreateSession(record);
        UpdateAccountPicker();
        ShowWorkspace(session);
        // ShowWorkspace has already begun starting the session; this awaits the start.
        await session.StartAsync();
    }

    /// <summary>
    /// The new name may match the account's own current name but no other account's. The saved
    /// state is updated first, and the in-memory name only after the save succeeds.
    /// </summary>
    private void RenameAccountClick(object sender, RoutedEventArgs e)
    {
        if (_active is null)
            return;
        var account = _active.Account;
        var dialog = new AccountDialog("Rename account", "This label appears in your sidebar and combined inbox.",
            "Save name", account.Name, name => NameInUse(name, account.Id)) { Owner = this };
        if (dialog.ShowDialog() != true)
            return;
        var state = _store.State;
        var accounts = state.Accounts.Select(record => record.Id == account.Id
            ? record with { Name = dialog.AccountName } : record).ToArray();
        if (!TrySave(state with { Accounts = accounts }))
            return;
        account.Name = dialog.AccountName;
        UpdateAccountPicker();
        UpdateHeader();
    }

    /// <summary>
    /// One connected account opens its dialog directly; several show a menu beside the navigation
    /// button to choose one.
    /// </summary>
    private void OpenAutoReplyClick(object sender, RoutedEventArgs e)
    {
        var accounts = _accounts.Where(account => account.State == AccountState.Connected).ToArray();
        if (accounts.Length == 0)
            return;
        if (accounts.Length == 1)
        {
            ConfigureAutoReply(accounts[0].Id);
            return;
        }
        var menu = new ContextMenu { Placement = PlacementMode.Right, PlacementTarget = AutoReplyNavButton };
        AutomationProperties.SetName(menu, "Choose an account for auto-reply");
        foreach (var account in accounts)
        {
            var item = new MenuItem { Header = new TextBlock { Text = account.Name } };
            AutomationProperties.SetName(item, account.Name);
            item.Click += (_, _) => ConfigureAutoReply(account.Id);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void AutoReplyClick(object sender, RoutedEventArgs e)
    {
        if (_active is not null)
            ConfigureAutoReply(_active.Account.Id);
    }

    /// <summary>
    /// Works only for a connected account that has a stored record. An unchanged result skips the
    /// save. After saving, the session resets its auto-reply and refreshes so the new options take
    /// effect.
    /// </summary>
    private void ConfigureAutoReply(Guid accountId)
    {
        if (!_sessions.TryGetValue(accountId, out var session) || session.Account.State != AccountState.Connected
            || _store.FindAccount(accountId) is not { } record)
            return;
        var current = record.AutoReply ?? AutoReplyOptions.Off;
        var dialog = new AutoReplyWindow(session.Account.Name, current) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Options == current)
            return;
        var state = _store.State;
        var accounts = state.Accounts.Select(account => account.Id == record.Id
            ? account with { AutoReply = dialog.Options } : account).ToArray();
        if (!TrySave(state with { Accounts = accounts }))
            return;
        session.ResetAutoReply();
        UpdateHeader();
        _ = session.RefreshAsync();
    }

    /// <summary>
    /// Reads the one-to-one chat open in the page. No contact gives a hint instead of a dialog.
    /// After the await, the result is dropped if the user has switched sessions or the window has
    /// closed. The session saves the contact setting itself; save errors are shown.
    /// </summary>
    private async void ContactAutoReplyClick(object sender, RoutedEventArgs e)
    {
        if (_openingContactAutoReply || _active is not { } session)
            return;
        _openingContactAutoReply = true;
        ContactAutoReplyButton.IsEnabled = false;
        SetNotice(null);
        try
        {
            var contact = await session.ReadAutoReplyContactAsync();
            if (_closed || !ReferenceEquals(_active, session))
                return;
            if (contact is null)
            {
                SetNotice("Open a one-to-one conversation to set up contact auto-reply.");
                return;
            }
            var current = WorkspaceStore.GetContactAutoReply(_store.FindAccount(session.Account.Id), contact.ChatId) ?? AutoReplyOptions.Off;
            var dialog = new AutoReplyWindow(session.Account.Name, current, contact.Title) { Owner = this };
            if (dialog.ShowDialog() == true && dialog.Options != current
                && await session.SaveContactAutoReplyAsync(contact, dialog.Options))
                _ = session.RefreshAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowSaveError(ex);
        }
        finally
        {
            // The finally block clears the flag, and UpdateHeader then re-enables the button when
            // the account is still connected.
            _openingContactAutoReply = false;
            if (!_closed)
                UpdateHeader();
        }
    }

    /// <summary>
    /// Asks first, with No as the default. The saved state drops the account and its access entry
    /// and lists its profile for deletion, so a deletion that fails now is retried by
    /// StartWorkspace at the next launch.
    /// </summary>
    private async void RemoveAccountClick(object sender, RoutedEventArgs e)
    {
        if (_active is not { } session)
            return;
        var account = session.Account;
        if (MessageBox.Show(this, $"Remove “{account.Name}” and clear its sign-in from RelayDesk?\n\n" +
            $"You can also unlink this device on your phone in {MessagingPlatforms.DeviceSettings(account.Platform)}.",
            "Remove account", MessageBoxButton.YesNo, MessageBoxImage.Question,
            MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        var state = _store.State;
        var updated = state with
        {
            Accounts = state.Accounts.Where(record => record.Id != account.Id).ToArray(),
            ExistingAccountAccess = state.ExistingAccountAccess?.Where(id => id != account.Id).ToArray(),
            ProfilesToRemove = [.. state.ProfilesToRemove, account.Id]
        };
        if (!TrySave(updated))
            return;
        // Switches to the inbox before disposal, so the session is deactivated and no longer the
        // active one.
        ShowWorkspace(null);

        session.Changed -= ScheduleUpdate;
        _notifications.RemoveFor(session);
        session.Dispose();
        _sessions.Remove(account.Id);
        _accounts.Remove(account);
        UpdateAccountPicker();
        // Plan access is recomputed for the accounts that remain.
        ApplyAccountAccess();

        if (!await RemoveLocalProfileAsync(account.Id) && !_closed)
            SetNotice("The account was removed. RelayDesk will retry clearing its local sign-in at the next launch.");
    }

    /// <summary>
    /// Deletes the account's browser profile, then saves a state without its Id in the pending
    /// list, read fresh so concurrent edits survive. It returns false, leaving the Id pending, if
    /// the window closed during deletion or any listed error occurs, including a failed save.
    /// </summary>
    private async Task<bool> RemoveLocalProfileAsync(Guid id)
    {
        try
        {
            await _browser.DeleteProfileAsync(WebViewHost, id);
            if (_closed)
                return false;
            var state = _store.State;
            _store.Save(state with
            {
                ProfilesToRemove = [.. state.ProfilesToRemove.Where(value => value != id)]
            });
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
            or System.Runtime.InteropServices.COMException or ArgumentException or WebView2RuntimeNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Switches to the inbox first so the search box can become visible; focus is moved only if it
    /// is visible.
    /// </summary>
    private void SearchCommand(object sender, ExecutedRoutedEventArgs e)
    {
        ShowWorkspace(null);
        if (!SearchBox.IsVisible)
            return;
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    private void ShowInboxClick(object sender, RoutedEventArgs e) => ShowWorkspace(null);

    private void AccountSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes caused by the constructor or by ShowWorkspace itself.
        if (_initializing || _switching)
            return;
        if (AccountList.SelectedItem is Account account)
            ShowWorkspace(_sessions[account.Id]);
    }

    private void SearchChanged(object sender, TextChangedEventArgs e) => UpdateInbox();

    private void FilterChanged(object sender, SelectionChangedEventArgs e) => UpdateInbox();

    private void UnreadChanged(object sender, RoutedEventArgs e) => UpdateInbox();

    /// <summary>
    /// Follows the three empty-inbox cases drawn by UpdateInbox. With no accounts it runs the
    /// add-account command; with active filters it clears them; otherwise it opens the first
    /// connected account, or the first account if none is connected.
    /// </summary>
    private void EmptyActionClick(object sender, RoutedEventArgs e)
    {
        if (_accounts.Count == 0)
        {
            ApplicationCommands.New.Execute(null, this);
            return;
        }
        if (SearchBox.Text.Length > 0 || UnreadOnly.IsChecked == true || AccountPicker.SelectedIndex > 0)
        {
            SearchBox.Clear();
            UnreadOnly.IsChecked = false;
            AccountPicker.SelectedIndex = 0;
            SearchBox.Focus();
            return;
        }

        var account = _accounts.FirstOrDefault(value => value.State == AccountState.Connected) ?? _accounts[0];
        ShowWorkspace(_sessions[account.Id]);
    }

    /// <summary>
    /// The clicked button's DataContext is the inbox row. After switching, the chat is opened. If
    /// that fails and the same session is still shown, a hint is displayed.
    /// </summary>
    private async void OpenChatClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: InboxItem item } || !_sessions.TryGetValue(item.Account.Id, out var session))
            return;
        ShowWorkspace(session);
        if (!await session.OpenChatAsync(item.Chat)
            && ReferenceEquals(_active, session) && !_closed)
            SetNotice($"Search for “{item.Chat.Title}” in this account to reopen the conversation.");
    }

    /// <summary>
    /// Handler passed to the notification service. The session reports "message" when it found the
    /// message, "chat" when only the conversation opened, and anything else counts as failure; the
    /// notice is skipped if the user has moved on.
    /// </summary>
    private async Task OpenNotificationAsync(MessagingSession session, MessageNotification notification, Action reportClicked)
    {
        if (_closed || session.IsDisposed)
            return;
        ShowWorkspace(session);
        RestoreWindow();
        var result = await session.OpenNotificationMessageAsync(notification, reportClicked);
        if (!ReferenceEquals(_active, session) || _closed)
            return;
        if (result == "message")
            return;
        SetNotice(result == "chat"
            ? "The conversation is open. The original message could not be located."
            : "The conversation for this notification could not be opened.");
    }

    /// <summary>
    /// Redraws first so the button is disabled and reads "Loading…", loads all filtered sessions in
    /// parallel, then redraws in finally, even if a load throws.
    /// </summary>
    private async void LoadEarlierClick(object sender, RoutedEventArgs e)
    {
        if (_loadingEarlier)
            return;
        _loadingEarlier = true;
        UpdateInbox();
        try
        {
            await Task.WhenAll(FilteredSessions().Select(session => session.LoadEarlierAsync()));
        }
        finally
        {
            _loadingEarlier = false;
            if (!_closed)
                UpdateInbox();
        }
    }

    /// <summary>
    /// A disabled reload button doubles as the guard against a second reload. An account that needs
    /// a plan opens the plan dialog instead; otherwise both reload buttons stay disabled until the
    /// reload ends.
    /// </summary>
    private async void ReloadAccountClick(object sender, RoutedEventArgs e)
    {
        if (_active is null || !ReloadAccountButton.IsEnabled)
            return;
        if (_active.Account.State == AccountState.PlanRequired)
        {
            OpenPlan();
            return;
        }
        ReloadAccountButton.IsEnabled = false;
        RetryButton.IsEnabled = false;
        SetNotice(null);
        try { await _active.ReloadAsync(); }
        finally
        {
            ReloadAccountButton.IsEnabled = true;
            RetryButton.IsEnabled = true;
        }
    }

    private void AccountMenuClick(object sender, RoutedEventArgs e)
    {
        // Anchors the button's own context menu to it before opening, so the menu appears beside
        // the button.
        AccountMenuButton.ContextMenu.PlacementTarget = AccountMenuButton;
        AccountMenuButton.ContextMenu.IsOpen = true;
    }

    private bool NameInUse(string name) => NameInUse(name, null);

    /// <summary>
    /// Compares names with the current culture, ignoring case; exceptId leaves out the account
    /// being renamed.
    /// </summary>
    private bool NameInUse(string name, Guid? exceptId)
        => _accounts.Any(account => account.Id != exceptId
            && string.Equals(account.Name, name, StringComparison.CurrentCultureIgnoreCase));

    /// <summary>
    /// Only I/O and access errors are caught and shown; any other exception reaches the caller.
    /// </summary>
    private bool TrySave(WorkspaceState state)
    {
        try
        {
            _store.Save(state);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowSaveError(ex);
            return false;
        }
    }

    private void ShowSaveError(Exception ex)
    {
        MessageBox.Show(this, $"RelayDesk couldn't save the workspace.\n\n{ex.Message}",
            "RelayDesk", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// A null message hides the notice bar.
    /// </summary>
    private void SetNotice(string? message)
    {
        WorkspaceNoticeText.Text = message;
        WorkspaceNotice.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
    }
}

/// <summary>
/// A null Id is the "All accounts" entry.
/// </summary>
internal sealed record AccountFilter(Guid? Id, string Label);
/// <summary>
/// DisplayPreview holds the translated preview when one exists, otherwise the original text.
/// </summary>
internal sealed record InboxItem(WebChat Chat, Account Account, string DisplayPreview);
