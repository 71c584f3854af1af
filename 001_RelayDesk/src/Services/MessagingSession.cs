/*
 * Runs one messaging account's web client in a WebView2 placed in a WPF grid, and drives it by
 * calling functions from the injected adapter scripts. StartAsync leads to InitializeAsync, which
 * sets up the browser and navigates. A completed load calls RefreshAsync, which reads a page
 * snapshot and passes it to Apply and UpdateChats to fill the chat list. Page notifications go
 * through OnNotificationReceived and CaptureNotificationAsync, and OpenNotificationMessageAsync
 * later reveals the matching message. The _navigationId and _activationId counters are captured
 * before each await, so results from a reloaded page or a deactivated session are dropped. The
 * _commands gate serializes commands against the page.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using RelayDesk.Models;

namespace RelayDesk.Services;

internal sealed partial class MessagingSession : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. They apply to
    /// payloads passed to page functions, such as chat references, notification routes and
    /// translations.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Each adapter is built once, on first use of Value, and shared by every session of that
    /// platform. It joins the composer script, the platform script and the inline-reply and
    /// notification-route scripts, in that order, separated by newlines.
    /// </summary>
    private static readonly Lazy<string> WhatsAppAdapter = new(() => ReadAdapter("WhatsAppInbox.js"));
    private static readonly Lazy<string> TelegramAdapter = new(() => ReadAdapter("TelegramInbox.js"));
    private readonly Grid _host;
    private readonly BrowserWorkspace _browser;
    private readonly LocalTranslation _translation;
    private readonly Func<TranslationLanguage> _replyLanguage;
    private readonly WorkspaceStore _workspace;
    private readonly AccountAutoReply _autoReply;
    /// <summary>
    /// Single-slot gate for page commands. Reads, chat opening, scrolling and reloads queue on it
    /// with WaitAsync, while RefreshAsync tries it with a zero timeout and skips its round when the
    /// gate is busy.
    /// </summary>
    private readonly SemaphoreSlim _commands = new(1);
    /// <summary>
    /// The current auto-reply text composition, if any. PrepareAutoReplyText reuses or replaces it,
    /// and CancelAutoReplyText cancels it and clears it.
    /// </summary>
    private AutoReplyTextWork _autoReplyText;
    /// <summary>
    /// Chats read from the page, keyed by each chat's Key with ordinal comparison. UpdateChats
    /// replaces only the entries inside the offset range that a snapshot covers.
    /// </summary>
    private readonly Dictionary<string, WebChat> _chats = new(StringComparer.Ordinal);
    private readonly InboxNotifications _inboxNotifications = new();
    private readonly WhatsAppAvatars _avatars = new();
    private readonly NotificationImages _notificationImages = new();
    /// <summary>
    /// Avatar sources that failed to load, mapped to the time after which ReadTelegramAvatarsAsync
    /// may try them again. The map is capped at 256 entries.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _unavailableAvatars = new(StringComparer.Ordinal);
    private bool _readingAvatars;
    private string _accountAvatarSource;
    private WebView2 _view;
    private InlineReplyBridge _reply;
    private Task _startup;
    private bool _disposed;
    private bool _active;
    private bool _pageReady;
    /// <summary>
    /// Starts true so a new session can start. SetPlanAccess(false) tears the view down until
    /// access is granted again.
    /// </summary>
    private bool _planAccess = true;
    /// <summary>
    /// Set when the browser process exits or when startup or reload throws. The next ReloadAsync
    /// then builds a new WebView2 instead of navigating the old one.
    /// </summary>
    private bool _controllerFailed;
    /// <summary>
    /// Incremented on every accepted navigation and when plan access is lost. Async work captures
    /// it and discards its results once it has changed.
    /// </summary>
    private long _navigationId;
    /// <summary>
    /// Incremented on every change made by SetActive, so work started while the session was shown
    /// stops if it is hidden or shown again.
    /// </summary>
    private long _activationId;
    private long _notificationSequence;
    /// <summary>
    /// WebView2's own id from NavigationStarting. OnNavigationCompleted compares against it to
    /// ignore completions of superseded navigations.
    /// </summary>
    private ulong _webNavigationId;
    private DateTimeOffset _navigationStarted;
    /// <summary>
    /// When set, RefreshAsync reloads the page once this time has passed. It is set only after
    /// connection-type load failures.
    /// </summary>
    private DateTimeOffset? _retryAt;
    /// <summary>
    /// Backoff for automatic reloads. It starts at 10 seconds and doubles after each retryable
    /// failure, giving 10, 20, 40, 60, 60. It returns to 10 after a successful load.
    /// </summary>
    private int _retrySeconds = 10;
    /// <summary>
    /// Furthest list top reached by LoadEarlierAsync. _scrollLimit holds the list bottom from the
    /// last connected snapshot, and HasEarlier stays true while the offset is below that limit.
    /// </summary>
    private int _earlierOffset;
    private int _scrollLimit;

    public MessagingSession(
        Account account,
        Grid host,
        BrowserWorkspace browser,
        LocalTranslation translation,
        Func<TranslationLanguage> replyLanguage,
        WorkspaceStore workspace)
    {
        Account = account;
        _host = host;
        _browser = browser;
        _translation = translation;
        _replyLanguage = replyLanguage;
        _workspace = workspace;
        _autoReply = new(workspace, account.Id);
        // The view is created hidden and added to the host grid at once, but the browser starts
        // only with StartAsync.
        _view = CreateView();
    }

    public Account Account { get; }
    /// <summary>
    /// Built on each read by InboxNotifications.Merge over the page chats, so chats known only from
    /// notifications can appear beside them.
    /// </summary>
    public IReadOnlyCollection<WebChat> Chats => _inboxNotifications.Merge(_chats.Values);
    public bool HasEarlier => Account.State == AccountState.Connected && _earlierOffset < _scrollLimit;
    public bool IsPageReady => _pageReady;
    public bool IsDisposed => _disposed;
    /// <summary>
    /// False before the core exists, because the null-conditional then yields null and null never
    /// equals true.
    /// </summary>
    public bool IsPlayingAudio => !_disposed && _view.CoreWebView2?.IsDocumentPlayingAudio == true;
    public string Error { get; private set; }
    public event Action Changed;
    public event Action<MessagingSession, CoreWebView2NotificationReceivedEventArgs, Task<MessageNotification>>
        NotificationReceived;

    private static string ReadAdapter(string file)
    {
        return string.Join(
            '\n',
            ReadScript("AutoReplyComposer.js"),
            ReadScript(file),
            ReadScript("InlineReply.js"),
            ReadScript("NotificationRoutes.js"));
    }

    private static string ReadScript(string file)
    {
        // Scripts are embedded resources named with the namespace prefix plus the file name. A
        // name that matches no resource gives a null stream, which the StreamReader constructor
        // rejects with an exception.
        using var stream = typeof(MessagingSession).Assembly.GetManifestResourceStream("RelayDesk.Services." + file);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public BitmapSource GetAvatar(WebChat chat)
    {
        return _avatars.Find(chat.AvatarSource);
    }

    /// <summary>
    /// Matches against the chats currently read from the page by title, icon and, when present, the
    /// chat id.
    /// </summary>
    private WebChat FindNotificationChat(string title, string? icon, string? chatId)
    {
        return InboxNotifications.FindChat(_chats.Values, title, icon, chatId);
    }

    private async Task<MessageNotification> CaptureNotificationAsync(
        string title,
        string body,
        string? icon,
        string tag)
    {
        // The navigation is captured before any await, so the notification is recorded only if the
        // page is still the same when routing finishes. The sequence number orders notifications
        // that share a receive time.
        var navigation = _navigationId;
        var sequence = ++_notificationSequence;
        var received = DateTimeOffset.UtcNow;
        // Title and body are cut to 300 and 800 characters before reaching script, so a
        // 1000-character body sends its first 800. A tag over 512 characters becomes empty, which
        // also skips the worker lookup below.
        title = title[..Math.Min(300, title.Length)];
        body = body[..Math.Min(800, body.Length)];
        tag = tag.Length <= 512 ? tag : "";
        var request = JsonSerializer.Serialize(new { title, body, tag });
        var route = await ExecuteAsync<MessageNotificationRoute>(
            $"takeNotificationRoute({request})");
        // The WebView can build its notification after .NET sees the DOM
        // mutation. Read the worker's short-lived route if it arrives.
        if (route?.MessageId == null && tag.Length > 0)
        {
            var workerRoute = await ExecuteAsync<MessageNotificationRoute>(
                $"readWorkerNotificationRoute({request})",
                awaitPromise: true);
            // The worker route replaces the first one when it has a message id, or when it
            // supplies a chat id the first route lacked. Otherwise the first route is kept.
            if (workerRoute?.MessageId != null || route?.ChatId == null && workerRoute?.ChatId != null)
                route = workerRoute;
        }
        var notification = new MessageNotification(
            title,
            body,
            icon,
            route,
            FindNotificationChat(title, icon, route?.ChatId));
        // Whatever the outcome, the notification is returned to the caller. It is added to the
        // inbox only while the session is live, allowed, loaded, on the same navigation and not
        // waiting for linking.
        if (!_disposed
            && _planAccess
            && _pageReady
            && _navigationId == navigation
            && Account.State != AccountState.LinkRequired)
        {
            // Changed fires only when Record reports a change. A page refresh is started without
            // awaiting it in both cases.
            if (_inboxNotifications.Record(notification, received, sequence))
                Changed?.Invoke();
            _ = RefreshAsync();
        }
        return notification;
    }

    public async Task<string> OpenNotificationMessageAsync(
        MessageNotification notification,
        Action reportClicked)
    {
        // Current() ties each step to the activation and navigation at call time. After an account
        // switch or a reload, the method returns null instead of acting on a different page.
        var activation = _activationId;
        var navigation = _navigationId;
        bool Current() => !_disposed && _active && _pageReady
            && _activationId == activation && _navigationId == navigation;
        if (!Current())
            return null;

        var chat = notification.Chat ?? FindNotificationChat(
            notification.Title,
            notification.Icon,
            notification.Route?.ChatId);
        // The chat descriptor carries Ambiguous when another page chat has the same title, so the
        // script knows the title alone does not identify it.
        var request = JsonSerializer.Serialize(new
        {
            notification.Title,
            notification.Preview,
            notification.Route,
            Chat = chat == null
                ? null
                : new
                {
                    chat.StableId,
                    chat.Title,
                    Ambiguous = _chats.Values.Count(other => other.Title == chat.Title) > 1
                }
        }, JsonOptions);
        var reveal = $"revealNotificationMessage({request})";
        // Opening by route is tried only when the route has a message id. reportClicked runs once,
        // and only when that attempt did not open the message.
        var openedById = notification.Route?.MessageId != null
            && await ExecuteAsync<bool>(
                $"openNotificationRoute({JsonSerializer.Serialize(notification.Route, JsonOptions)})");
        if (!Current())
            return null;
        if (!openedById)
            reportClicked();

        // First tries to reveal the message in the chat the page now shows. Only when that gives
        // nothing does it open the chat itself.
        var selected = await WaitForNotificationMessageAsync(reveal, Current);
        if (selected != null || !Current())
            return selected;

        // Fallback order: click the matched chat through OpenChatAsync, then ask the page to open
        // the route's chat id or the matched chat's stable id.
        var openedChat = chat != null && await OpenChatAsync(chat);
        if (!Current())
            return null;
        var routedChat = notification.Route?.ChatId ?? chat?.StableId;
        if (!openedChat && !string.IsNullOrEmpty(routedChat))
        {
            openedChat = await ExecuteAsync<bool>(
                $"openNotificationChat({JsonSerializer.Serialize(routedChat)})");
        }
        // When a chat was opened but the reveal gave null, the result is "chat". If no chat could
        // be opened, the result is null.
        return openedChat ? await WaitForNotificationMessageAsync(reveal, Current) ?? "chat" : null;
    }

    private async Task<string> WaitForNotificationMessageAsync(
        string command,
        Func<bool> isCurrent)
    {
        string result = null;
        // Up to 16 tries with 150 ms between them, about 2.25 seconds in all. It stops early on
        // "message" or when the caller is no longer current.
        for (var attempt = 0; attempt < 16 && isCurrent(); attempt++)
        {
            result = await ExecuteAsync<string>(command);
            if (result == "message")
                return result;
            if (attempt < 15)
                await Task.Delay(150);
        }
        // After the last try, the last answer is returned only if the caller is still current;
        // otherwise null.
        return isCurrent() ? result : null;
    }

    public async Task<BitmapSource> ResolveNotificationImageAsync(string source)
    {
        if (_disposed || string.IsNullOrEmpty(source))
            return null;
        var core = _view.CoreWebView2;
        // Images are fetched only while the view shows the platform's web client. A cached avatar
        // is preferred over a new read through NotificationImages.
        if (core == null || !MessagingPlatforms.IsWebClient(Account.Platform, core.Source))
            return null;
        return _avatars.Find(source)
            ?? await _notificationImages.ReadAsync(core, source, Account.Platform);
    }

    public Task StartAsync()
    {
        if (!_planAccess || _disposed)
            return Task.CompletedTask;
        // The startup task is cached, so repeated calls share one initialization. SetPlanAccess
        // clears it and ReloadAsync replaces it.
        return _startup ??= InitializeAsync(_view);
    }

    internal void SetPlanAccess(bool allowed)
    {
        if (_disposed || allowed == _planAccess)
            return;
        _planAccess = allowed;
        if (allowed)
        {
            _ = StartAsync();
            return;
        }

        // Bumping the navigation discards in-flight results. The view is replaced by a fresh,
        // unstarted one, so restoring access starts cleanly through StartAsync.
        _navigationId++;
        _webNavigationId = 0;
        _retryAt = null;
        _pageReady = false;
        _startup = null;
        _controllerFailed = false;
        ResetAutoReply();
        ClearInbox();
        ReleaseView();
        _view = CreateView();
        SetState(AccountState.PlanRequired);
    }

    public void SetActive(bool active)
    {
        if (_active == active)
            return;
        _active = active;
        _activationId++;
        // Deactivation resets the inline reply, so a half-finished reply does not carry over when
        // the session is shown again.
        if (!active)
            _reply?.Reset();
        UpdateVisibility();
    }

    public void DismissReply()
    {
        _reply?.Reset();
    }

    public void ResetAutoReply()
    {
        _autoReply.Reset();
        CancelAutoReplyText();
    }

    public async Task<AutoReplyContact> ReadAutoReplyContactAsync()
    {
        // Activation is captured before waiting on the gate. A queued call that runs after the
        // user switched away therefore returns null.
        var activation = _activationId;
        await _commands.WaitAsync();
        try
        {
            if (!_active || _activationId != activation || Account.State != AccountState.Connected)
                return null;
            var contact = await ExecuteAsync<AutoReplyContact>("autoReplyContact()");
            // A contact is accepted only with a non-empty title and a chat id that
            // ChatIdentity.DirectContact resolves.
            return _active && _activationId == activation && contact?.Title is { Length: > 0 }
                && ChatIdentity.DirectContact(contact.ChatId) != null
                ? contact
                : null;
        }
        catch (Exception exception) when (IsBrowserError(exception) || exception is TimeoutException)
        {
            return null;
        }
        finally
        {
            _commands.Release();
        }
    }

    public async Task<bool> SaveContactAutoReplyAsync(AutoReplyContact contact, AutoReplyOptions options)
    {
        await _commands.WaitAsync();
        try
        {
            if (_disposed)
                return false;
            // The open conversation is read before saving. The options are applied only if the
            // session is still live and the store accepts them; otherwise the method returns
            // false.
            var conversation = await ExecuteAsync<AutoReplyConversation>("autoReplyConversation()");
            if (_disposed || !_workspace.SetContactAutoReply(Account.Id, contact.ChatId, options))
                return false;
            _autoReply.ContactOptionsChanged(contact.ChatId, conversation);
            // Pending auto-reply text for the same direct contact is cancelled, so text composed
            // under the old options is not used.
            if (ChatIdentity.DirectContact(_autoReplyText?.Plan.Message.ChatId)
                == ChatIdentity.DirectContact(contact.ChatId))
            {
                CancelAutoReplyText();
            }
            return true;
        }
        catch (Exception exception) when (IsBrowserError(exception) || exception is TimeoutException)
        {
            return false;
        }
        finally
        {
            _commands.Release();
        }
    }

    public async Task ReloadAsync()
    {
        await _commands.WaitAsync();
        try
        {
            if (_disposed || !_planAccess)
                return;
            // Waits for any startup in progress, so a reload does not run alongside initialization
            // of the same view.
            if (_startup != null)
                await _startup;
            if (_disposed || !_planAccess)
                return;
            // A failed controller or a missing core means the view is unusable, so it is replaced
            // and initialized from scratch. Otherwise a plain navigation reloads the page, which
            // passes through OnNavigationStarting.
            if (_controllerFailed || _view.CoreWebView2 == null)
            {
                ReleaseView();
                _controllerFailed = false;
                _view = CreateView();
                _startup = InitializeAsync(_view);
                await _startup;
                return;
            }
            _view.CoreWebView2.Navigate(MessagingPlatforms.WebAddress(Account.Platform));
        }
        catch (Exception exception) when (IsBrowserError(exception))
        {
            // Marking the controller as failed makes the next reload rebuild the view rather than
            // try the same navigation again.
            _controllerFailed = true;
            Fail($"{Account.Platform} Web couldn't reload. Try opening this account again.");
        }
        finally
        {
            _commands.Release();
        }
    }

    public async Task RefreshAsync()
    {
        if (_disposed || !_planAccess)
            return;
        if (!_pageReady)
        {
            // The lifted comparison is false while _retryAt is null. A failed page with no
            // scheduled retry therefore waits for a manual reload.
            if (_retryAt <= DateTimeOffset.UtcNow)
            {
                _retryAt = null;
                await ReloadAsync();
            }
            return;
        }
        // A zero timeout skips this refresh when another command holds the gate, rather than
        // queueing behind it.
        if (!await _commands.WaitAsync(0))
            return;
        try
        {
            var navigation = _navigationId;
            var inbox = await ReadInboxAsync();
            // A snapshot taken before a navigation change is dropped, so chats from the old page
            // are not applied.
            if (_disposed || _navigationId != navigation)
                return;
            Apply(inbox);
            // Auto-reply processing runs only on connected snapshots and only when the account has
            // rules.
            if (inbox?.State == "connected" && _autoReply.HasRules)
                await RefreshAutoReplyAsync(inbox);
        }
        catch (Exception exception) when (IsBrowserError(exception) || exception is TimeoutException)
        {
            // A page that fails or answers late is read again at the next poll.
        }
        finally
        {
            _commands.Release();
        }
    }

    /// <summary>
    /// True only for the active session whose host is visible in a window that is not minimized. A
    /// host with no window gives false.
    /// </summary>
    private bool CanOpenAutoReplyChat => _active && _host.IsVisible
        && Window.GetWindow(_host) is { WindowState: not WindowState.Minimized };

    /// <summary>
    /// Answers at most one message per pass: the open conversation's first, else a chat the rules
    /// still owe a reply, opened when CanOpenAutoReplyChat allows. The reply is written as a draft,
    /// sent by a click on the send button, and recorded once the page reports the outcome.
    /// </summary>
    private async Task RefreshAutoReplyAsync(WebInbox inbox)
    {
        var activation = _activationId;
        var navigation = _navigationId;
        // Turning every rule off stops a reply part-way.
        bool Current() => !_disposed && _pageReady && _activationId == activation
            && _navigationId == navigation && _autoReply.HasRules;
        try
        {
            var conversation = await ExecuteAsync<AutoReplyConversation>("autoReplyConversation()");
            if (!Current())
                return;
            var message = _autoReply.Observe(conversation);
            if (message == null && CanOpenAutoReplyChat
                && _autoReply.NextChat(inbox.Chats ?? [], conversation?.ChatId) is { } chat)
            {
                conversation = await OpenForAutoReplyAsync(chat, () => Current() && CanOpenAutoReplyChat, chat.Unread > 0);
                if (!Current())
                    return;
                message = _autoReply.Observe(conversation);
            }
            if (message == null || _autoReply.OptionsFor(message.ChatId) is not { } options)
                return;
            // Null means the text is still being composed; a later pass with an equal plan picks it up.
            var text = PrepareAutoReplyText(new AutoReplyTextPlan(
                message, options, _replyLanguage(), _workspace.GetReplyLanguage(Account.Id, message.ChatId)));
            if (text == null || !Current() || _view.CoreWebView2 is not { } core)
                return;
            var token = JsonSerializer.Serialize(Guid.NewGuid().ToString("N"));
            if (!await ExecuteAsync<bool>(
                    $"autoReplyDraft({JsonSerializer.Serialize(message.ChatId)}, {JsonSerializer.Serialize(text)}, {token})")
                || !Current())
                return;
            var point = await FindAutoReplySendPointAsync(token, Current);
            if (point == null || !Current())
                return;
            await DispatchClickAsync(core, point);
            // Only "failed" means the draft was not sent; an unknown outcome counts as sent, so
            // the same message is never answered twice.
            var status = await WaitForAutoReplySubmissionAsync(token, navigation);
            _autoReply.Handled(message, replied: status != "failed");
            CancelAutoReplyText();
        }
        catch (Exception exception) when (IsBrowserError(exception) || exception is TimeoutException)
        {
        }
    }

    private async Task<ChatPoint> FindAutoReplySendPointAsync(string token, Func<bool> canSend)
    {
        // Polls up to 18 times, 140 ms apart. A point is returned only for "ready" with finite
        // coordinates, and any state other than "waiting", including a null answer, stops at once.
        for (var attempt = 0; attempt < 18 && canSend(); attempt++)
        {
            var target = await ExecuteAsync<AutoReplySendTarget>($"autoReplySendPoint({token})");
            if (target?.State == "ready"
                && target.Point is { } point
                && double.IsFinite(point.X)
                && double.IsFinite(point.Y))
            {
                return point;
            }
            if (target?.State != "waiting")
                return null;
            await Task.Delay(140);
        }
        return null;
    }

    private async Task<string> WaitForAutoReplySubmissionAsync(string token, long navigation)
    {
        // Polls up to 18 times, 145 ms apart, about 2.6 seconds. It returns the first answer other
        // than "pending", or null on timeout, disposal or navigation.
        for (var attempt = 0; attempt < 18 && !_disposed && _navigationId == navigation; attempt++)
        {
            var result = await ExecuteAsync<string>($"autoReplyStatus({token})");
            if (result != "pending")
                return result;
            await Task.Delay(145);
        }
        return null;
    }

    private string PrepareAutoReplyText(AutoReplyTextPlan plan)
    {
        var current = _autoReplyText;
        // Plans are records, so an equal plan reuses the current work. While that work runs, null
        // is returned; when it has produced text, the text is returned.
        if (current?.Plan == plan)
        {
            if (!current.Result.IsCompleted)
                return null;
            if (current.Result.IsCompletedSuccessfully && current.Result.Result is { } body)
                return body;
            // A failed, cancelled or empty result starts a 15-second wait, measured from the first
            // time it is seen. For example, a failure first seen at time t allows a new
            // composition at t+15 seconds.
            var retryAfter = current.RetryAfter ??= DateTimeOffset.UtcNow.AddSeconds(15);
            if (DateTimeOffset.UtcNow < retryAfter)
                return null;
        }
        // A different plan, or an expired retry wait, cancels the old work and starts new work.
        // Text is returned immediately only when the composition completed synchronously.
        CancelAutoReplyText();
        var cancellation = new CancellationTokenSource();
        var result = ComposeAutoReplyTextAsync(plan, cancellation.Token);
        _autoReplyText = new AutoReplyTextWork(plan, cancellation, result);
        return result.IsCompletedSuccessfully ? result.Result : null;
    }

    private async Task<string> ComposeAutoReplyTextAsync(
        AutoReplyTextPlan plan,
        CancellationToken cancellation)
    {
        try
        {
            return await _translation.ComposeAutoReplyAsync(
                plan.Source,
                plan.SavedLanguage,
                plan.Message.Text,
                plan.Options.Message,
                cancellation);
        }
        catch (OperationCanceledException)
        {
            // Cancellation becomes a null result, so cancelled work counts as finished without
            // text. Other exceptions fault the task.
            return null;
        }
    }

    private void CancelAutoReplyText()
    {
        var current = _autoReplyText;
        // The field is cleared before cancelling, and the token source is disposed straight after
        // Cancel.
        _autoReplyText = null;
        if (current == null)
            return;
        current.Stop.Cancel();
        current.Stop.Dispose();
    }

    private async Task<AutoReplyConversation> OpenForAutoReplyAsync(
        WebChat chat,
        Func<bool> canOpen,
        bool unread)
    {
        AutoReplyConversation conversation = null;
        // Focus emulation lets the hidden or unfocused page accept the simulated click. It is
        // turned off again in finally on every path.
        if (!canOpen() || _view.CoreWebView2 is not { } core)
            return null;
        try
        {
            await SetFocusEmulationAsync(core, enabled: true);
            if (!canOpen())
                return null;
            var reference = ChatReference(chat);
            // Unread mode looks only for an unread row of the chat; otherwise any matching row is
            // used.
            var locate = unread ? "locateUnreadChat" : "locateChat";
            var point = await ExecuteAsync<ChatPoint>($"{locate}({reference})");
            if (point == null || !canOpen())
                return null;
            await DispatchClickAsync(core, point);
            // Polls up to 14 times, 130 ms apart, until the chat is open and the conversation
            // title equals the chat's title. A mismatch or a timeout returns null.
            for (var attempt = 0; attempt < 14 && canOpen(); attempt++)
            {
                var chatOpen = await ExecuteAsync<bool>($"isChatOpen({reference})");
                if (chatOpen)
                    conversation = await ExecuteAsync<AutoReplyConversation>("autoReplyConversation()");
                if (chatOpen && conversation?.Title == chat.Title)
                    return conversation;
                await Task.Delay(130);
                conversation = null;
            }
        }
        catch (Exception exception) when (IsBrowserError(exception) || exception is TimeoutException)
        {
            return null;
        }
        finally
        {
            await ReleaseFocusEmulationAsync(core);
        }
        return null;
    }

    private static Task SetFocusEmulationAsync(CoreWebView2 core, bool enabled)
    {
        // WaitAsync limits the wait to 2 seconds and throws TimeoutException after that; the
        // DevTools call itself is not cancelled.
        return core.CallDevToolsProtocolMethodAsync(
                "Emulation.setFocusEmulationEnabled",
                enabled ? "{\"enabled\":true}" : "{\"enabled\":false}")
            .WaitAsync(TimeSpan.FromSeconds(2));
    }

    private async Task ReleaseFocusEmulationAsync(CoreWebView2 core)
    {
        // Skipped when the session is disposed or the view was replaced, because the old core no
        // longer belongs to this session. Errors are swallowed so they do not replace the caller's
        // result.
        if (_disposed || _view.CoreWebView2 != core)
            return;
        try
        {
            await SetFocusEmulationAsync(core, enabled: false);
        }
        catch (Exception exception) when (IsBrowserError(exception) || exception is TimeoutException)
        {
        }
    }

    public async Task LoadEarlierAsync()
    {
        await _commands.WaitAsync();
        try
        {
            // Earlier chats are loaded only while the session is hidden, so scrolling the list
            // does not disturb a visible page.
            if (_disposed || _active || !HasEarlier)
                return;
            var original = await ReadInboxAsync();
            if (original?.State != "connected" || original.Viewport <= 0 || _active)
                return;
            // Advances four fifths of a viewport past the furthest offset reached, capped at the
            // list bottom. With viewport 600, offset 0 and bottom 3000, the target is 480; a
            // viewport of 1 still advances by 1.
            var target = Math.Min(original.Bottom, _earlierOffset + Math.Max(1, original.Viewport * 4 / 5));
            if (!await ExecuteAsync<bool>($"scroll({target})"))
                return;
            try
            {
                await Task.Delay(220);
                var inbox = await ReadInboxAsync();
                if (inbox?.State == "connected")
                {
                    // The offset only grows, so a snapshot with a lower top cannot move progress
                    // back.
                    _earlierOffset = Math.Max(_earlierOffset, inbox.Top);
                    Apply(inbox);
                }
            }
            finally
            {
                // The list is scrolled back to where it was unless the session became active
                // meanwhile.
                if (!_active)
                    await ExecuteAsync<bool>($"scroll({original.Top})");
            }
        }
        catch (Exception exception) when (IsBrowserError(exception) || exception is TimeoutException)
        {
        }
        finally
        {
            _commands.Release();
        }
    }

    public async Task<bool> OpenChatAsync(WebChat chat)
    {
        var activation = _activationId;
        var navigation = _navigationId;
        bool Current() => !_disposed && _active && _pageReady
            && _activationId == activation && _navigationId == navigation;
        await _commands.WaitAsync();
        try
        {
            if (!Current() || Account.State != AccountState.Connected)
                return false;
            // A chat known only from a notification and lacking a stable id is matched to a page
            // chat after a fresh read. If no page chat matches, the method returns false.
            if (chat.NotificationOnly && chat.StableId.Length == 0)
            {
                var inbox = await ReadInboxAsync();
                if (!Current())
                    return false;
                if (inbox?.State == "connected")
                    Apply(inbox);
                if (FindNotificationChat(chat.Title, chat.AvatarSource, null) is { } matched)
                    chat = matched;
                else
                    return false;
            }
            var reference = ChatReference(chat);
            var isOpen = $"isChatOpen({reference})";
            // An already open chat needs no click, and the result reflects whether the caller is
            // still current.
            if (await ExecuteAsync<bool>(isOpen))
                return Current();
            if (!Current())
                return false;
            var locate = $"locateChat({reference})";
            var position = await ExecuteAsync<ChatPoint>(locate);
            // When the row is not found, a notification chat with a stable id is first opened by
            // id.
            var openedById = position == null && Current() && chat.NotificationTime != null
                && chat.StableId.Length > 0
                && await ExecuteAsync<bool>(
                    $"openNotificationChat({JsonSerializer.Serialize(chat.StableId)})");
            if (position == null && !openedById && Current())
            {
                // Scrolls to the chat's saved offset less 44, floored at 0, so offset 30 gives 0.
                // Locating is then retried up to 4 times, 130 ms apart.
                await ExecuteAsync<bool>($"scroll({Math.Max(0, chat.Offset - 44)})");
                for (var attempt = 0; attempt < 4 && position == null && Current(); attempt++)
                {
                    await Task.Delay(130);
                    if (Current())
                        position = await ExecuteAsync<ChatPoint>(locate);
                }
            }
            if (!Current() || _view.CoreWebView2 is not { } core)
                return false;
            // A located row is clicked. Without a row, Telegram chats can still be opened by id;
            // any other case returns false.
            if (position != null)
                await DispatchClickAsync(core, position);
            else if (!openedById && (Account.Platform != MessagingPlatform.Telegram
                || !await ExecuteAsync<bool>($"openById({reference})")))
                return false;
            // Confirms the chat opened with up to 16 checks, 150 ms apart.
            for (var attempt = 0; attempt < 16 && Current(); attempt++)
            {
                if (await ExecuteAsync<bool>(isOpen))
                    return Current();
                await Task.Delay(150);
            }
            return false;
        }
        catch (Exception exception) when (IsBrowserError(exception) || exception is TimeoutException)
        {
            return false;
        }
        finally
        {
            _commands.Release();
        }
    }

    private string ChatReference(WebChat chat)
    {
        // Carries every identifying field plus Ambiguous, so the script can tell apart chats that
        // share a title.
        return JsonSerializer.Serialize(new
        {
            chat.StableId,
            chat.RowToken,
            chat.Title,
            chat.Preview,
            chat.AvatarSource,
            chat.TimeLabel,
            chat.Offset,
            chat.NotificationOnly,
            Ambiguous = _chats.Values.Count(item => item.Title == chat.Title) > 1
        }, JsonOptions);
    }

    private static async Task DispatchClickAsync(CoreWebView2 core, ChatPoint point)
    {
        // Sends a left-button press and then a release. buttons is 1 during the press and 0 on
        // release, and each event is limited to 3 seconds.
        foreach (var type in new[] { "mousePressed", "mouseReleased" })
        {
            var arguments = JsonSerializer.Serialize(new
            {
                type,
                x = point.X,
                y = point.Y,
                button = "left",
                buttons = type == "mousePressed" ? 1 : 0,
                clickCount = 1
            });
            await core.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", arguments)
                .WaitAsync(TimeSpan.FromSeconds(3));
        }
    }

    private async Task InitializeAsync(WebView2 view)
    {
        SetState(AccountState.Opening);
        try
        {
            await _browser.InitializeAsync(view, Account.Id);
            // The view can be replaced by SetPlanAccess or ReloadAsync during any await. A stale
            // view stops here without touching session state, and the same check recurs below.
            if (_disposed || view != _view)
                return;
            var core = view.CoreWebView2;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = true;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.NavigationStarting += OnNavigationStarting;
            core.NavigationCompleted += OnNavigationCompleted;
            core.NewWindowRequested += OnNewWindowRequested;
            core.ProcessFailed += OnProcessFailed;
            core.PermissionRequested += OnPermissionRequested;
            core.WebResourceResponseReceived += OnResourceResponse;
            core.NotificationReceived += OnNotificationReceived;
            _reply = new InlineReplyBridge(
                core,
                _translation,
                _replyLanguage,
                () => _active && _pageReady && !_disposed,
                _workspace,
                Account.Id,
                Account.Platform);
            // Notifications are granted for the platform origin up front, so the page does not
            // need to ask.
            await core.Profile.SetPermissionStateAsync(
                CoreWebView2PermissionKind.Notifications,
                MessagingPlatforms.WebOrigin(Account.Platform),
                CoreWebView2PermissionState.Allow);
            if (_disposed || view != _view)
                return;
            var script = Account.Platform == MessagingPlatform.Telegram
                ? TelegramAdapter
                : WhatsAppAdapter;
            // The adapter is registered before the first navigation, so it runs in every document
            // the view loads.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(script.Value);
            if (!_disposed && view == _view)
                core.Navigate(MessagingPlatforms.WebAddress(Account.Platform));
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // A missing runtime gives a message that asks for installation but leaves
            // _controllerFailed unset.
            if (view == _view)
                Fail($"Install the Microsoft Edge WebView2 Runtime to open {Account.Platform} Web.");
        }
        catch (Exception exception) when (IsBrowserError(exception))
        {
            if (_disposed || view != _view)
                return;
            _controllerFailed = true;
            Fail($"{Account.Platform} Web couldn't start. Try reloading this account.");
        }
    }

    private WebView2 CreateView()
    {
        // Stays hidden until UpdateVisibility finds the session active, loaded and free of errors.
        var view = new WebView2 { Visibility = Visibility.Hidden };
        AutomationProperties.SetName(view, $"{Account.Platform} Web");
        _host.Children.Add(view);
        return view;
    }

    private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Navigation away from the web client is cancelled. Only user-initiated links then open in
        // the system browser.
        if (!MessagingPlatforms.IsWebClient(Account.Platform, e.Uri))
        {
            e.Cancel = true;
            if (e.IsUserInitiated)
                OpenExternalLink(e.Uri);
            return;
        }
        // Every accepted navigation invalidates pending work and clears the chats and replies of
        // the previous page before showing Opening.
        _navigationId++;
        ResetAutoReply();
        _reply?.Reset(dismissPanel: false);
        _webNavigationId = e.NavigationId;
        _navigationStarted = DateTimeOffset.UtcNow;
        _retryAt = null;
        _pageReady = false;
        ClearInbox();
        SetState(AccountState.Opening);
    }

    private async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Completions of superseded navigations are ignored.
        if (_disposed || _webNavigationId != e.NavigationId)
            return;
        if (!e.IsSuccess)
        {
            // A cancelled navigation, for example one replaced by a newer one, fails nothing.
            if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                Fail($"{Account.Platform} Web couldn't load. Check your internet connection and reload.");
                // Retries are scheduled only for timeouts and for the connection errors whose enum
                // values lie from ConnectionAborted to HostNameNotResolved. Other errors fail
                // without an automatic reload.
                if (e.WebErrorStatus is CoreWebView2WebErrorStatus.Timeout
                    or >= CoreWebView2WebErrorStatus.ConnectionAborted
                    and <= CoreWebView2WebErrorStatus.HostNameNotResolved)
                {
                    _retryAt = DateTimeOffset.UtcNow.AddSeconds(_retrySeconds);
                    _retrySeconds = Math.Min(60, _retrySeconds * 2);
                }
            }
            return;
        }
        // A successful load marks the page ready, resets the backoff, shows the view if active and
        // reads the inbox.
        _pageReady = true;
        _retrySeconds = 10;
        UpdateVisibility();
        Changed?.Invoke();
        await RefreshAsync();
    }

    private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Always handled, so no separate window opens. Web-client addresses load in this same view
        // instead.
        e.Handled = true;
        if (MessagingPlatforms.IsWebClient(Account.Platform, e.Uri) && sender is CoreWebView2 core)
        {
            core.Navigate(e.Uri);
            return;
        }
        if (e.IsUserInitiated)
            OpenExternalLink(e.Uri);
    }

    private void OnPermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        if (e.PermissionKind == CoreWebView2PermissionKind.Notifications
            && MessagingPlatforms.MatchesOrigin(Account.Platform, e.Uri))
        {
            // Requests of any other kind, or from other origins, keep their default state.
            e.State = CoreWebView2PermissionState.Allow;
        }
    }

    private async void OnResourceResponse(
        object sender,
        CoreWebView2WebResourceResponseReceivedEventArgs e)
    {
        // Each response goes first to NotificationImages. Only a response not taken there is
        // offered to the avatar cache, and a captured avatar refreshes the account photo. Disposal
        // is checked after each await.
        if (!_disposed && !await _notificationImages.CaptureAsync(e) && !_disposed
            && await _avatars.CaptureAsync(e) && !_disposed)
        {
            if (_avatars.Find(_accountAvatarSource) is { } accountImage)
                Account.ProfilePhoto = accountImage;
            Changed?.Invoke();
        }
    }

    private void OnNotificationReceived(
        object sender,
        CoreWebView2NotificationReceivedEventArgs e)
    {
        // Skips notifications already handled by another handler, and those from other origins.
        if (_disposed || !_planAccess || e.Handled
            || !MessagingPlatforms.MatchesOrigin(Account.Platform, e.SenderOrigin))
        {
            return;
        }
        var notification = e.Notification;
        if (_autoReply.HasRules)
            _autoReply.Notify(notification.Title);
        // The capture task is handed to subscribers before it completes, together with the event
        // args.
        var capture = CaptureNotificationAsync(
            notification.Title,
            notification.Body,
            notification.IconUri,
            notification.Tag);
        NotificationReceived?.Invoke(this, e, capture);
    }

    private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
    {
        if (_disposed)
            return;
        // A browser exit leaves the controller unusable, so the next reload builds a new view. A
        // render process exit only fails the page, and other kinds are ignored.
        if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            _controllerFailed = true;
        else if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessExited)
            return;
        Fail($"The {Account.Platform} Web view closed unexpectedly. Reload to reconnect.");
    }

    private Task<WebInbox> ReadInboxAsync()
    {
        return ExecuteAsync<WebInbox>("snapshot()");
    }

    public async Task<WebMessage[]> ReadMessagesAsync()
    {
        // A null script result becomes an empty array.
        return await ExecuteAsync<WebMessage[]>("readMessages()") ?? [];
    }

    public Task<bool> ShowTranslationsAsync(string language, IReadOnlyList<WebTranslation> translations)
    {
        return ExecuteAsync<bool>(
            $"showTranslations({JsonSerializer.Serialize(language)}, {JsonSerializer.Serialize(translations, JsonOptions)})");
    }

    public async Task<bool> ClearTranslationsAsync()
    {
        // A page that fails or answers late keeps its old translations.
        try { return await ExecuteAsync<bool>("clearTranslations()"); }
        catch (Exception exception) when (IsBrowserError(exception) || exception is TimeoutException) { return false; }
    }

    /// <summary>
    /// Every page call goes through here. It returns default without touching the page when
    /// disposed, not ready or without a core, and each script call is limited to three seconds,
    /// after which WaitAsync throws TimeoutException to the caller.
    /// </summary>
    private async Task<T?> ExecuteAsync<T>(string command, bool awaitPromise = false)
    {
        if (_disposed || !_pageReady || _view.CoreWebView2 is not { } core) return default;
        long navigation = _navigationId;
        // ExecuteScriptAsync serialises a returned promise as an empty object, so with awaitPromise
        // the command goes to DevTools Runtime.evaluate, which waits for the promise and returns
        // its settled value as result.value. A thrown error or an undefined value reads as null.
        string result;
        if (awaitPromise)
        {
            var arguments = JsonSerializer.Serialize(new { expression = command, awaitPromise = true, returnByValue = true });
            using JsonDocument answer = JsonDocument.Parse(await core
                .CallDevToolsProtocolMethodAsync("Runtime.evaluate", arguments).WaitAsync(TimeSpan.FromSeconds(3)));
            result = !answer.RootElement.TryGetProperty("exceptionDetails", out _)
                && answer.RootElement.TryGetProperty("result", out var evaluated)
                && evaluated.TryGetProperty("value", out var value) ? value.GetRawText() : "null";
        }
        else
            result = await core.ExecuteScriptAsync(command).WaitAsync(TimeSpan.FromSeconds(3));
        // A newer page navigation owns the WebView by the time a long read returns.
        if (_disposed || !_pageReady || navigation != _navigationId)
            return default;
        // A whitespace or "null" result maps to default, so reference and nullable results come
        // back as null and bool results as false.
        if (string.IsNullOrWhiteSpace(result) || result == "null") return default;
        using JsonDocument document = JsonDocument.Parse(result);
        // A JSON string root is unwrapped with GetString for string results. Every other shape is
        // deserialized with the web defaults.
        return typeof(T) == typeof(string) && document.RootElement.ValueKind == JsonValueKind.String
            ? (T?)(object?)document.RootElement.GetString()
            : document.RootElement.Deserialize<T>(JsonOptions);
    }

    private void Apply(WebInbox inbox)
    {
        if (_disposed || !_pageReady)
            return;
        switch (inbox?.State)
        {
            case "connected":
                // The list bottom becomes the new scroll limit, and the earlier offset is clamped
                // to it.
                _scrollLimit = inbox.Bottom;
                _earlierOffset = Math.Min(_earlierOffset, _scrollLimit);
                // WhatsApp always sets the account avatar, even to null. Telegram updates it only
                // when the snapshot supplies one.
                if (Account.Platform == MessagingPlatform.WhatsApp
                    || !string.IsNullOrEmpty(inbox.AccountAvatarSource))
                {
                    SetAccountAvatar(inbox.AccountAvatarSource);
                }
                UpdateChats(inbox.Chats);
                _inboxNotifications.Reconcile(_chats.Values);
                SetState(AccountState.Connected);
                if (Account.Platform == MessagingPlatform.Telegram)
                    _ = ReadTelegramAvatarsAsync(inbox.Chats);
                break;
            // Linking clears chats, notifications, avatars and the account photo.
            case "link":
                ClearInbox();
                SetAccountAvatar(null);
                _avatars.Clear();
                SetState(AccountState.LinkRequired);
                break;
            default:
                // Unknown or null states become CheckService only if the account is not connected
                // and more than 18 seconds have passed since navigation began.
                if (Account.State != AccountState.Connected
                    && DateTimeOffset.UtcNow - _navigationStarted > TimeSpan.FromSeconds(18))
                    SetState(AccountState.CheckService);
                break;
        }
    }

    private void SetAccountAvatar(string source)
    {
        // An unchanged source does nothing. A new one takes its photo from the cache, which may be
        // null until the image arrives.
        if (_accountAvatarSource == source)
            return;
        _accountAvatarSource = source;
        Account.ProfilePhoto = _avatars.Find(source);
    }

    private async Task ReadTelegramAvatarsAsync(WebChat[] chats)
    {
        // The flag lets only one pass run at a time. Later calls return at once.
        if (_readingAvatars)
            return;
        var navigation = _navigationId;
        var now = DateTimeOffset.UtcNow;
        // Up to 5 distinct sources, the account avatar first. Cached ones and those in their
        // one-minute wait are skipped; unknown sources default to the minimum time and pass.
        var sources = chats.Select(chat => chat.AvatarSource)
            .Prepend(_accountAvatarSource)
            .OfType<string>()
            .Where(source => source.Length > 0 && _avatars.Find(source) == null
                && _unavailableAvatars.GetValueOrDefault(source) <= now)
            .Distinct(StringComparer.Ordinal)
            .Take(5)
            .ToArray();
        if (sources.Length == 0)
            return;
        _readingAvatars = true;
        try
        {
            foreach (var source in sources)
            {
                var image = await ResolveNotificationImageAsync(source);
                // A navigation change ends the pass without raising Changed. The finally block
                // still clears the flag.
                if (_disposed || _navigationId != navigation)
                    return;
                if (image == null)
                {
                    const int maximum = 256;
                    // When 256 entries are held, the first key the dictionary enumerates is
                    // removed before the new one is added.
                    if (_unavailableAvatars.Count >= maximum)
                        _unavailableAvatars.Remove(_unavailableAvatars.Keys.First());
                    _unavailableAvatars[source] = DateTimeOffset.UtcNow.AddMinutes(1);
                    continue;
                }
                _avatars.Remember(source, image);
                if (_accountAvatarSource == source)
                    Account.ProfilePhoto = image;
            }
            Changed?.Invoke();
        }
        finally
        {
            _readingAvatars = false;
        }
    }

    private void UpdateChats(WebChat[] chats)
    {
        if (chats is not { Length: > 0 })
            return;
        // Rows without a title or a key are dropped.
        var current = chats.Where(chat => chat != null && chat.Title is { Length: > 0 }
            && chat.Key is { Length: > 0 }).ToArray();
        if (current.Length == 0)
            return;
        var first = current.Min(chat => chat.Offset);
        var last = current.Max(chat => chat.Offset);
        var visibleKeys = current.Select(chat => chat.Key).ToHashSet(StringComparer.Ordinal);
        // Cached chats inside the snapshot's offset range but missing from it are removed; those
        // outside the range survive. With snapshot offsets 0 to 900, a cached chat at 400 that is
        // missing is removed, while one at 1500 is kept.
        foreach (var entry in _chats.Where(entry => entry.Value.Offset >= first
            && entry.Value.Offset <= last && !visibleKeys.Contains(entry.Key)).ToArray())
        {
            _chats.Remove(entry.Key);
        }
        foreach (var chat in current)
            _chats[chat.Key] = chat.PreservePreview(_chats.GetValueOrDefault(chat.Key));
    }

    private void ClearInbox()
    {
        _chats.Clear();
        _inboxNotifications.Clear();
        _earlierOffset = 0;
        _scrollLimit = 0;
    }

    private void Fail(string message)
    {
        if (_disposed)
            return;
        // Failing hides the view through SetState, because Error is then set.
        _pageReady = false;
        ResetAutoReply();
        _reply?.Reset(dismissPanel: false);
        ClearInbox();
        SetState(AccountState.Unavailable, message);
    }

    private void SetState(AccountState state, string error = null)
    {
        if (_disposed)
            return;
        // Setting any state without a message also clears an earlier error.
        Error = error;
        Account.State = state;
        UpdateVisibility();
        Changed?.Invoke();
    }

    private void UpdateVisibility()
    {
        _view.Visibility = _active && _pageReady && Error == null ? Visibility.Visible : Visibility.Hidden;
    }

    internal static void OpenExternalLink(string url)
    {
        // Accepts only absolute http, https and mailto addresses. && binds tighter than ||, so an
        // invalid address or any other scheme returns.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp
            && uri.Scheme != Uri.UriSchemeMailto)
        {
            return;
        }
        try
        {
            // Opens through the shell; a Win32Exception, such as when no handler exists, is
            // ignored.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }
    }

    private static bool IsBrowserError(Exception exception)
    {
        // These exception types are treated as browser failures by every catch in this class.
        return exception is COMException or InvalidOperationException or ArgumentException;
    }

    private void ReleaseView()
    {
        // Stops pending text work and the reply bridge, drops avatars, then removes the view from
        // the grid and disposes it. Callers other than Dispose then assign a new view.
        CancelAutoReplyText();
        _reply?.Dispose();
        _reply = null;
        SetAccountAvatar(null);
        _avatars.Clear();
        _host.Children.Remove(_view);
        _view.Dispose();
    }

    public void Dispose()
    {
        // The flag is set first, so SetState, Fail and event handlers that run afterwards do
        // nothing.
        _disposed = true;
        ReleaseView();
    }

    /// <summary>
    /// Compared by value in PrepareAutoReplyText to decide whether pending work still fits the
    /// current message.
    /// </summary>
    private sealed record AutoReplyTextPlan(
        AccountAutoReply.Incoming Message,
        AutoReplyOptions Options,
        TranslationLanguage Source,
        string SavedLanguage);

    private sealed record AutoReplyTextWork(
        AutoReplyTextPlan Plan,
        CancellationTokenSource Stop,
        Task<string> Result)
    {
        /// <summary>
        /// Set the first time a failed or empty result is seen, and read as the earliest time for a
        /// new attempt.
        /// </summary>
        public DateTimeOffset? RetryAfter { get; set; }
    }

    /// <summary>
    /// FindAutoReplySendPointAsync reads State as "ready", "waiting" or anything else, which stops
    /// the search.
    /// </summary>
    private sealed record AutoReplySendTarget(string State, ChatPoint Point);
}
