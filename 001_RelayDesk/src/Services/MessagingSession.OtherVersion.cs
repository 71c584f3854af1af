using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using RelayDesk.Models;

namespace RelayDesk.Services;

/// <summary>Owns one account's isolated messaging Web browser.</summary>
internal sealed class MessagingSession : IDisposable
{
	/// <summary>
	/// Web defaults serialize camelCase names and match properties case-insensitively.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

	private readonly Grid _host;
	private readonly BrowserWorkspace _browser;
	private readonly LocalTranslation _translation;
	private readonly Func<TranslationLanguage> _replyLanguage;
	private readonly WorkspaceStore _workspace;
	private readonly AccountAutoReply _autoReply;
	private readonly SemaphoreSlim _commands = new(1);
	private readonly Dictionary<string, WebChat> _chats = new(StringComparer.Ordinal);
	private readonly WhatsAppAvatars _avatars = new();
	private readonly NotificationImages _notificationImages = new();
	private readonly Dictionary<string, DateTimeOffset> _unavailableAvatars = new(StringComparer.Ordinal);
	private AutoReplyTextWork? _autoReplyText;
	private bool _readingAvatars;
	private string? _accountAvatarSource;
	private WebView2 _view;
	private InlineReplyBridge? _reply;
	private Task? _startup;
	private bool _disposed;
	private bool _planAccess = true;
	private bool _active;
	private bool _pageReady;
	private bool _controllerFailed;
	private long _navigationId;
	private long _activationId;
	private ulong _webNavigationId;
	private DateTimeOffset _navigationStarted;
	private DateTimeOffset? _retryAt;
	private int _retrySeconds = 10;
	private int _earlierOffset;
	private int _scrollLimit;

	private static readonly Lazy<string> WhatsAppAdapter = new(() =>
		ReadAdapter("WhatsAppInbox.js"));
	private static readonly Lazy<string> TelegramAdapter = new(() =>
		ReadAdapter("TelegramInbox.js"));

	/// <summary>
	/// Each platform script is joined with the shared reply and notification-route scripts. The
	/// Lazy fields read each adapter once per process.
	/// </summary>
	private static string ReadAdapter(string file) =>
		string.Join('\n', ReadScript(file), ReadScript("InlineReply.js"), ReadScript("NotificationRoutes.js"));

	private static string ReadScript(string file)
	{
		using Stream stream = typeof(MessagingSession).Assembly.GetManifestResourceStream(
			$"RelayDesk.Services.{file}")!;
		using StreamReader reader = new(stream);
		return reader.ReadToEnd();
	}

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
		_autoReply = new AccountAutoReply(workspace, account.Id);
		_view = CreateView();
	}

	public event Action? Changed;
	/// <summary>Requests a fresh page snapshot before a native notification is displayed.</summary>
	public event Action<MessagingSession, CoreWebView2NotificationReceivedEventArgs>? NotificationReceived;
	public Account Account { get; }
	public IReadOnlyCollection<WebChat> Chats => _chats.Values;
	/// <summary>
	/// More history is offered only while connected and while the offset is below the last
	/// snapshot's Bottom.
	/// </summary>
	public bool HasEarlier => Account.State == AccountState.Connected && _earlierOffset < _scrollLimit;
	public bool IsPageReady => _pageReady;
	public bool IsDisposed => _disposed;
	public bool IsPlayingAudio => !_disposed && (_view.CoreWebView2?.IsDocumentPlayingAudio ?? false);
	public string? Error { get; private set; }
	public BitmapSource? GetAvatar(WebChat chat) => _avatars.Find(chat.AvatarSource);
	private WebChat? FindNotificationChat(string title, string? icon, string? chatId)
	{
		string? stableId = ChatIdentity.Normalize(chatId);
		if (stableId != null)
		{
			WebChat? exact = _chats.Values.FirstOrDefault(chat =>
				ChatIdentity.Normalize(chat.StableId) == stableId);
			if (exact != null) return exact;
		}

		// Bidirectional mark and isolate characters are stripped before comparing with the cached
		// chat titles.
		string name = new([.. title.Where(character => !IsTextDirection(character))]);
		name = name.Trim();
		// When the notification carried a stable id that matched no chat, only chats without a
		// normalized id may match by title, so a chat known under a different id is never chosen.
		WebChat[] matches = [.. _chats.Values.Where(chat =>
			string.Equals(chat.Title, name, StringComparison.OrdinalIgnoreCase) &&
			(stableId == null || ChatIdentity.Normalize(chat.StableId) == null))];
		// A single title match wins. Several matches are narrowed by avatar source, and anything
		// but exactly one remaining candidate yields null.
		if (matches.Length == 1) return matches[0];
		WebChat[] iconMatches = [.. matches.Where(chat =>
			!string.IsNullOrEmpty(icon) && chat.AvatarSource == icon)];
		return iconMatches.Length == 1 ? iconMatches[0] : null;
	}

	private static bool IsTextDirection(char character) =>
		character is '\u200E' or '\u200F' or '\u2066' or '\u2067' or '\u2068' or '\u2069';

	/// <summary>Reads the notification semantics selected by the WebView2 Web Worker.</summary>
	public async Task<MessageNotification> CaptureNotificationAsync(
		string title, string body, string? icon, string tag)
	{
		// The title is capped at 300 characters and the body at 800. A tag over 512 characters is
		// dropped entirely rather than cut, so only a complete tag reaches the page. An empty tag
		// also skips the worker lookup below.
		title = title[..Math.Min(300, title.Length)];
		body = body[..Math.Min(800, body.Length)];
		tag = tag.Length <= 512 ? tag : "";
		string request = JsonSerializer.Serialize(new { title, body, tag });
		var route = await ExecuteAsync<MessageNotificationRoute?>(
			$"takeNotificationRoute({request})");
		// The worker lookup runs only when the page route had no message id and a tag is
		// available.
		if (route is not { MessageId: not null } && tag.Length > 0)
		{
			// Some WebView2/Web Push versions omit notification constructor subclass fields
			// from the CoreWebView2Notification projection. The worker metadata is still
			// exact and survives that API gap, so capture it before WhatsApp can consume it.
			var workerRoute = await ExecuteAsync<MessageNotificationRoute?>(
				$"readWorkerNotificationRoute({request})", true);
			if (workerRoute is { MessageId: not null }) route = workerRoute;
		}
		return new(title, body, icon, route, FindNotificationChat(title, icon, route?.ChatId));
	}

	/// <summary>
	/// Opens the same Web client chat targeted by the notification and reveals its exact message.
	/// Returns how the reveal was accomplished, or null when it cannot be reached safely.
	/// </summary>
	public async Task<string?> OpenNotificationMessageAsync(
		MessageNotification notification, Action reportClicked)
	{
		// The ids are captured before any await. SetActive and each navigation bump them, so
		// Current() turns false as soon as the user switches accounts or the page reloads, and
		// every later step returns null.
		long activation = _activationId, navigation = _navigationId;
		bool Current() => !_disposed && _active && _pageReady &&
			_activationId == activation && _navigationId == navigation;
		if (!Current()) return null;
		WebChat? chat = notification.Chat ??
			FindNotificationChat(notification.Title, notification.Icon, notification.Route?.ChatId);
		string request = JsonSerializer.Serialize(new
		{
			title = notification.Title,
			body = notification.Preview,
			route = notification.Route,
			chat = chat is null ? null : new
			{
				key = chat.StableId,
				title = chat.Title,
				duplicate = _chats.Values.Count(other => other.Title == chat.Title) > 1
			}
		}, JsonOptions);
		string reveal = $"revealNotificationMessage({request})";
		// Always give the page its own native route first. In any successful case this adds
		// only a fast content probe; it also covers rendered chats whose identity cannot be
		// captured yet but whose message context WhatsApp can still load safely.
		bool routed = notification.Route?.MessageId != null &&
			await ExecuteAsync<bool>(
				$"openNotificationRoute({JsonSerializer.Serialize(notification.Route, JsonOptions)})");
		if (!Current()) return null;
		// Reaching the client is the notification's job. Exact-message failures below must
		// never be reported back to Windows as a dead click.
		if (!routed) reportClicked();
		string? result = await WaitForNotificationMessageAsync(reveal, Current);
		if (result != null || !Current()) return result;
		// Fall back to the captured chat identity for notifications from rendered chats
		// and for future WhatsApp route-payload changes.
		routed = chat is not null && await OpenChatAsync(chat);
		if (!Current()) return null;
		// The route's chat id is preferred over the cached identity.
		string? chatId = notification.Route?.ChatId ?? chat?.StableId;
		if (!routed && !string.IsNullOrEmpty(chatId))
			routed = await ExecuteAsync<bool>(
				$"openNotificationChat({JsonSerializer.Serialize(chatId)})");
		// When the reveal yields nothing after the chat opened, "chat" reports that only the chat
		// was reached.
		return routed ? await WaitForNotificationMessageAsync(reveal, Current) ?? "chat" : null;
	}

	private async Task<string?> WaitForNotificationMessageAsync(string command, Func<bool> isCurrent)
	{
		string? result = null;
		// At most 16 probes run, 150 ms apart, which is about 2.25 s of waiting plus script time.
		// Only "message" ends early. Any other answer is kept and returned as the final result if
		// the session is still current.
		for (int attempt = 0; attempt < 16 && isCurrent(); attempt++)
		{
			result = await ExecuteAsync<string?>(command);
			if (result == "message") return result;
			if (attempt < 15) await Task.Delay(150);
		}
		return isCurrent() ? result : null;
	}

	public async Task<BitmapSource?> ResolveNotificationImageAsync(string source)
	{
		// Images are read only while the core shows the account's own web client.
		if (_disposed || string.IsNullOrEmpty(source) ||
			_view.CoreWebView2 is not { } core ||
			!MessagingPlatforms.IsWebClient(Account.Platform, core.Source)) return null;
		// Telegram A/B tests can expose profile-shaped notification thumbnails. The local base64
		// photo used for chats and the account header is the authoritative small desktop avatar.
		return _avatars.Find(source) ??
			await _notificationImages.ReadAsync(core, source, Account.Platform);
	}

	public Task StartAsync()
	{
		if (!_planAccess || _disposed) return Task.CompletedTask;
		// Initialization starts once per view. Repeated calls share the same task until
		// SetPlanAccess or ReloadAsync replaces it.
		return _startup ??= InitializeAsync(_view);
	}

	/// <summary>
	/// Paid plan changes enable or remove this account without interrupting already active Web
	/// clients. Inaccessible clients own no executable WebView2 and always reveal their exact task.
	/// </summary>
	internal void SetPlanAccess(bool allowed)
	{
		if (_disposed || allowed == _planAccess) return;
		_planAccess = allowed;
		if (allowed)
		{
			_ = StartAsync();
			return;
		}
		// Bumping the navigation id makes in-flight reads and auto-reply steps discard their
		// results. The old view is released and a fresh hidden view is created, and clearing
		// _startup lets a later StartAsync initialize it.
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

	/// <summary>Attaches the isolated browser only while this account owns the main stage.</summary>
	public void SetActive(bool active)
	{
		if (_active == active) return;
		_active = active;
		// Any activation change bumps the id. This invalidates in-flight notification reveals,
		// chat opens and auto-reply steps captured under the old id.
		_activationId++;
		if (!active) _reply?.Reset();
		UpdateVisibility();
	}

	/// <summary>Closes a pending reply prompt while leaving the account and its unsent draft intact.</summary>
	public void DismissReply() => _reply?.Reset();

	/// <summary>Forgets active unread observations when automatic replies are disabled.</summary>
	public void ResetAutoReply()
	{
		_autoReply.Reset();
		CancelAutoReplyText();
	}

	/// <summary>Reads the chat now open in WhatsApp without replacing saved rules.</summary>
	public async Task<AutoReplyContact?> ReadAutoReplyContactAsync()
	{
		long activation = _activationId;
		// _commands serializes page commands so reads and chat switches do not interleave. The id
		// check after the wait rejects a request whose activation changed while it was queued.
		await _commands.WaitAsync();
		try
		{
			if (!_active || _activationId != activation ||
				Account.State != AccountState.Connected) return null;
			AutoReplyContact? contact = await ExecuteAsync<AutoReplyContact?>("autoReplyContact()");
			// The contact is returned only if the activation still matches, the title is non-empty
			// and ChatId is a direct contact.
			return _active && _activationId == activation && contact is
			{
				Title.Length: > 0
			} && ChatIdentity.DirectContact(contact.ChatId) != null ? contact : null;
		}
		finally { _commands.Release(); }
	}

	/// <summary>Snapshots the open chat and saves rules while preventing a chat switch between the reads.</summary>
	public async Task<bool> SaveContactAutoReplyAsync(AutoReplyContact contact, AutoReplyOptions options)
	{
		await _commands.WaitAsync();
		try
		{
			if (_disposed) return false;
			AutoReplyConversation? current = await ExecuteAsync<AutoReplyConversation?>("autoReplyConversation()");
			// _disposed is checked again because the page read awaited.
			if (_disposed || !_workspace.SetContactAutoReply(Account.Id, contact.ChatId, options)) return false;
			_autoReply.ContactOptionsChanged(contact.ChatId, current);
			// A pending translated reply for the same direct contact is cancelled so it is rebuilt
			// under the new options.
			if (ChatIdentity.DirectContact(_autoReplyText?.Plan.Message.ChatId) ==
				ChatIdentity.DirectContact(contact.ChatId)) CancelAutoReplyText();
			return true;
		}
		finally { _commands.Release(); }
	}

	public async Task ReloadAsync()
	{
		await _commands.WaitAsync();
		try
		{
			if (_disposed || !_planAccess) return;
			// Waiting for startup keeps a reload from racing an initialization still in progress.
			// The checks repeat because the wait may span a plan change or disposal.
			if (_startup is not null) await _startup;
			if (_disposed || !_planAccess) return;

			// A failed browser process, or a view that never got a core, cannot navigate. In that
			// case a new view is created and initialized instead.
			if (_controllerFailed || _view.CoreWebView2 is null)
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
		catch (Exception ex) when (IsBrowserError(ex))
		{
			_controllerFailed = true;
			Fail($"{Account.Platform} Web couldn't reload. Try opening this account again.");
		}
		finally { _commands.Release(); }
	}

	public async Task RefreshAsync()
	{
		if (_disposed || !_planAccess) return;
		if (!_pageReady)
		{
			// While the page is not ready, a refresh only performs a scheduled retry whose time
			// has passed. The retry is cleared first so it runs once.
			if (_retryAt is DateTimeOffset retryAt && retryAt <= DateTimeOffset.UtcNow)
			{
				_retryAt = null;
				await ReloadAsync();
			}
			return;
		}
		// A zero timeout skips this refresh when another command holds the lock, instead of
		// queueing behind it.
		if (!await _commands.WaitAsync(0)) return;
		try
		{
			WebInbox? inbox = await ReadInboxAsync();
			Apply(inbox);
			if (inbox is { State: "connected" } && _autoReply.HasRules)
				await RefreshAutoReplyAsync(inbox);
		}
		finally { _commands.Release(); }
	}

	/// <summary>
	/// Background chat switching is allowed only when the user cannot be looking at this account:
	/// it is inactive, its host is hidden or its window is minimized.
	/// </summary>
	private bool CanOpenAutoReplyChat =>
		!_active || !_host.IsVisible || Window.GetWindow(_host) is { WindowState: WindowState.Minimized };

	private async Task RefreshAutoReplyAsync(WebInbox inbox)
	{
		long activation = _activationId, navigation = _navigationId;
		// HasRules is part of currency, so disabling every rule stops a reply part-way.
		bool Current() => !_disposed && _pageReady && _activationId == activation && _navigationId == navigation &&
			_autoReply.HasRules;
		AutoReplyConversation? conversation = await ExecuteAsync<AutoReplyConversation?>("autoReplyConversation()");
		if (!Current()) return;
		_autoReply.Observe(inbox, conversation);
		bool openedInBackground = false;
		AccountAutoReply.Incoming? message = _autoReply.NextMessage(conversation);
		// Chats are opened in the background only when the open conversation has no message to
		// answer. Unread chats come before closed chats with pending messages.
		if (message is null && CanOpenAutoReplyChat && _autoReply.NextUnread(inbox.Chats) is { } unread)
		{
			conversation = await OpenForAutoReplyAsync(
				unread.Chat, () => Current() && CanOpenAutoReplyChat, unread: true);
			if (!Current() || !CanOpenAutoReplyChat) return;
			_autoReply.OpenedUnread(unread, conversation);
			if (conversation is null) return;
			_autoReply.ObserveOpen(conversation);
			message = _autoReply.NextMessage(conversation);
			openedInBackground = true;
		}
		else if (message is null && CanOpenAutoReplyChat && _autoReply.NextClosedChat(
			inbox.Chats, conversation?.ChatId) is var pending && pending.HasValue)
		{
			conversation = await OpenForAutoReplyAsync(
				pending.Value.Chat, () => Current() && CanOpenAutoReplyChat, unread: false);
			// A switch that ended in another chat abandons this pass rather than answering there.
			if (!Current() || !CanOpenAutoReplyChat ||
				conversation?.ChatId != pending.Value.Incoming.ChatId) return;
			_autoReply.ObserveOpen(conversation);
			message = _autoReply.NextMessage(conversation);
			openedInBackground = true;
		}
		if (message is null) return;
		AutoReplyOptions? options = _autoReply.OptionsFor(message.ChatId);
		// Messages without options, or already answered, are marked handled so they are not picked
		// again.
		if (options is null || _autoReply.AlreadyReplied(message, options))
		{
			_autoReply.Handled(message);
			if (_autoReplyText?.Plan.Message == message) CancelAutoReplyText();
			return;
		}

		AutoReplyTextPlan plan = new(
			message, options, _replyLanguage(), _workspace.GetReplyLanguage(Account.Id, message.ChatId));
		// The send is abandoned if the options, the reply language or the chat's saved language
		// change, or if a background-opened chat becomes visible to the user.
		bool AutoReplyIsCurrent() => Current() && (!openedInBackground || CanOpenAutoReplyChat) &&
			_autoReply.OptionsFor(message.ChatId) == options && _replyLanguage() == plan.Source &&
			_workspace.GetReplyLanguage(Account.Id, message.ChatId) == plan.SavedLanguage;
		if (!AutoReplyIsCurrent()) return;
		// Translation runs asynchronously. Null means it is still pending or has failed, and a
		// later refresh with an equal plan picks up the result.
		string? translated = PrepareAutoReplyText(plan);
		if (translated is null || !AutoReplyIsCurrent()) return;
		string chatJson = JsonSerializer.Serialize(message.ChatId);
		string messageJson = JsonSerializer.Serialize(message.Id);
		string textJson = JsonSerializer.Serialize(translated);
		// Background replies may appear only in the compact panel while the user is working elsewhere.
		// If CanOpenAutoReplyChat changes before the UI write, the page deliberately aborts this send.
		string backgroundJson = CanOpenAutoReplyChat ? "true" : "false";
		string token = JsonSerializer.Serialize(Guid.NewGuid());
		AccountAutoReply.Reservation? reservation = null;
		bool attempted = false;
		try
		{
			if (await ExecuteAsync<bool>(
				$"autoReplyDraft({chatJson}, {messageJson}, {textJson}, {backgroundJson}, {token})") &&
				AutoReplyIsCurrent())
			{
				// Reserve only after WhatsApp's own chat, composer and draft snapshot agree.
				// The known tail grace below deliberately avoids a late reply to older history.
				reservation = _autoReply.Reserve(message, options);
				if (reservation is null) return;
				// Up to 8 polls run 115 ms apart while the page answers "waiting". Any other state
				// ends the loop without a send.
				for (int attempt = 0; attempt < 8 && AutoReplyIsCurrent(); attempt++)
				{
					string? state = await ExecuteAsync<string?>($"autoReplySend({token})");
					// Null, which ExecuteAsync also returns after a navigation or page failure,
					// counts as attempted. The message is marked handled and is not sent again by
					// this pass.
					if (state is "attempted" or null)
					{
						attempted = true;
						_autoReply.Handled(message);
						CancelAutoReplyText();
						// WhatsApp clears after its own send attempt. A deliberately short tail grace
						// covers progress-indicator displacement without waiting for a later history load.
						await Task.Delay(550);
						return;
					}
					if (state != "waiting") break;
					await Task.Delay(115);
				}
			}
		}
		finally
		{
			// A reservation controls retries, but not whether this account owns the one shared
			// WebView. Primary and native-panel Web clients must not both type in it concurrently.
			if (!attempted && reservation is not null) _autoReply.Release(reservation);
			// The draft is cleared with the same token, but only while the navigation that wrote
			// it is still current.
			if (!_disposed && _navigationId == navigation)
				await ExecuteAsync<bool>($"clearAutoReplyDraft({token})");
		}
	}

	private string? PrepareAutoReplyText(AutoReplyTextPlan plan)
	{
		// An equal plan reuses its work. Running work returns null, and a successful non-null
		// result is the reply. A failed, cancelled or null result waits 15 s from when it is first
		// seen before a new attempt.
		if (_autoReplyText is { } pending && pending.Plan == plan)
		{
			if (!pending.Result.IsCompleted) return null;
			if (pending.Result.IsCompletedSuccessfully && pending.Result.Result is { } reply) return reply;
			// Retry an unavailable Argos language pair later without hammering LibreTranslate.
			pending.RetryAfter ??= DateTimeOffset.UtcNow.AddSeconds(15);
			if (DateTimeOffset.UtcNow < pending.RetryAfter) return null;
		}
		// Any other pending work is cancelled before new work starts, so one translation at most
		// is in flight.
		CancelAutoReplyText();
		var stop = new CancellationTokenSource();
		Task<string?> result = ComposeAutoReplyTextAsync(plan, stop.Token);
		_autoReplyText = new(plan, stop, result);
		// A result completed synchronously is returned at once. Otherwise the reply waits for a
		// later refresh.
		return result.IsCompletedSuccessfully ? result.Result : null;
	}

	private async Task<string?> ComposeAutoReplyTextAsync(
		AutoReplyTextPlan plan, CancellationToken cancellation)
	{
		try
		{
			return await _translation.ComposeAutoReplyAsync(
				plan.Source, plan.SavedLanguage, plan.Message.Text, plan.Options.Message, cancellation);
		}
		catch (OperationCanceledException) { return null; }
	}

	private void CancelAutoReplyText()
	{
		// The field is cleared before cancelling, so it never holds a disposed token source.
		AutoReplyTextWork? pending = _autoReplyText;
		_autoReplyText = null;
		if (pending is null) return;
		pending.Stop.Cancel();
		pending.Stop.Dispose();
	}

	private sealed record AutoReplyTextPlan(
		AccountAutoReply.Incoming Message, AutoReplyOptions Options,
		TranslationLanguage Source, string? SavedLanguage);

	private sealed record AutoReplyTextWork(
		AutoReplyTextPlan Plan, CancellationTokenSource Stop, Task<string?> Result)
	{
		public DateTimeOffset? RetryAfter { get; set; }
	}

	private async Task<AutoReplyConversation?> OpenForAutoReplyAsync(
		WebChat chat, Func<bool> canOpen, bool unread)
	{
		try
		{
			if (!canOpen()) return null;
			string reference = ChatReference(chat);
			string locator = unread ? "locateUnreadChat" : "locateChat";
			ChatPoint? point = await ExecuteAsync<ChatPoint?>($"{locator}({reference})");
			if (point is null || !canOpen() || _view.CoreWebView2 is not { } core) return null;
			await DispatchClickAsync(core, point);
			// Up to 14 checks run 130 ms apart, about 1.8 s.
			for (int attempt = 0; attempt < 14 && canOpen(); attempt++)
			{
				bool open = await ExecuteAsync<bool>($"isChatOpen({reference})");
				AutoReplyConversation? conversation = open
					? await ExecuteAsync<AutoReplyConversation?>("autoReplyConversation()")
					: null;
				// Confirm the incoming row, not only WhatsApp's general opening state. During an
				// active switch this prevents a previous chat's response from arming the wrong target.
				if (open && conversation?.Title == chat.Title) return conversation;
				await Task.Delay(130);
			}
		}
		catch (Exception ex) when (IsBrowserError(ex) || ex is TimeoutException) { }
		return null;
	}

	public async Task LoadEarlierAsync()
	{
		await _commands.WaitAsync();
		try
		{
			if (_disposed || _active || !HasEarlier) return;
			WebInbox? original = await ReadInboxAsync();
			if (original is not { State: "connected", Viewport: > 0 } || _active) return;
			// Each step scrolls four fifths of a viewport, never less than 1. Example: Viewport
			// 600, offset 0 and Bottom 2000 give step 480 and target 480.
			int step = Math.Max(1, original.Viewport * 4 / 5);
			int before = _earlierOffset;
			int target = Math.Min(original.Bottom, _earlierOffset + step);
			if (!await ExecuteAsync<bool>($"scroll({target})")) return;
			try
			{
				await Task.Delay(220);
				WebInbox? observed = await ReadInboxAsync();
				if (observed is { State: "connected" })
				{
					// The offset only grows here. A Top below the current offset leaves it
					// unchanged.
					_earlierOffset = Math.Max(_earlierOffset, observed.Top);
					Apply(observed);
				}
			}
			finally
			{
				// Return toward the ordinary live tail even if a DOM/read error interrupts
				// the brief observation. The live stage remains hidden until they arrive.
				if (!_active)
					await ExecuteAsync<bool>($"scroll({original.Top})");
			}
		}
		finally { _commands.Release(); }
	}

	public async Task<bool> OpenChatAsync(WebChat chat)
	{
		long activation = _activationId, navigation = _navigationId;
		bool Current() => !_disposed && _active && _pageReady &&
			_activationId == activation && _navigationId == navigation;
		await _commands.WaitAsync();
		try
		{
			if (!Current() || Account.State != AccountState.Connected) return false;
			string reference = ChatReference(chat);
			string isOpen = $"isChatOpen({reference})";
			if (await ExecuteAsync<bool>(isOpen)) return Current();
			if (!Current()) return false;
			string locate = $"locateChat({reference})";
			ChatPoint? point = await ExecuteAsync<ChatPoint?>(locate);
			if (point is null && Current())
			{
				// Duplicate label the current virtual viewport. Scroll to this row's exact snapshot
				// offset, then locate only that identity, so a lookalike chat can never be activated.
				await ExecuteAsync<bool>($"scroll({Math.Max(0, chat.Offset - 44)})");
				for (int attempt = 0; attempt < 4 && point is null && Current(); attempt++)
				{
					await Task.Delay(130);
					point = Current() ? await ExecuteAsync<ChatPoint?>(locate) : null;
				}
			}
			if (!Current() || _view.CoreWebView2 is not { } core) return false;
			if (point is not null) await DispatchClickAsync(core, point);
			else if (Account.Platform == MessagingPlatform.Telegram &&
				await ExecuteAsync<bool>($"openById({reference})"))
			{
				// Telegram virtualizes its list. Preserve the captured identity rather than
				// fabricating coordinates or activating a merely similar label.
			}
			else return false;
			// Up to 16 checks run 150 ms apart, waiting for the chat to report open.
			for (int attempt = 0; attempt < 16 && Current(); attempt++)
			{
				if (await ExecuteAsync<bool>(isOpen)) return Current();
				await Task.Delay(150);
			}
			return false;
		}
		catch (Exception ex) when (IsBrowserError(ex) || ex is TimeoutException)
		{
			return false;
		}
		finally { _commands.Release(); }
	}

	private string ChatReference(WebChat chat)
	{
		return JsonSerializer.Serialize(new
		{
			key = chat.StableId,
			token = chat.RowToken,
			title = chat.Title,
			preview = chat.Preview,
			avatar = chat.AvatarSource,
			time = chat.TimeLabel,
			offset = chat.Offset,
			duplicate = _chats.Values.Count(item => item.Title == chat.Title) > 1
		}, JsonOptions);
	}

	private static async Task DispatchClickAsync(CoreWebView2 core, ChatPoint point)
	{
		// A real mouse event crosses WhatsApp's pointer handlers and the browser's
		// trusted-event model; a JavaScript el.click() does not reliably open rows.
		foreach (string type in new[] { "mousePressed", "mouseReleased" })
		{
			// buttons is 1 while the left button is down and 0 after release, forming one plain
			// click.
			string command = JsonSerializer.Serialize(new
			{
				type,
				x = point.X,
				y = point.Y,
				button = "left",
				buttons = type == "mousePressed" ? 1 : 0,
				clickCount = 1
			});
			// Each event waits at most three seconds. The resulting TimeoutException is caught by
			// callers and treated as a failed open.
			await core.CallDevToolsProtocolMethodAsync(
				"Input.dispatchMouseEvent", command).WaitAsync(TimeSpan.FromSeconds(3));
		}
	}

	private async Task InitializeAsync(WebView2 view)
	{
		SetState(AccountState.Opening);
		try
		{
			await _browser.InitializeAsync(view, Account.Id);
			// After every await the view is compared again. A view replaced by a reload or plan
			// change abandons its initialization without touching the new one.
			if (_disposed || view != _view) return;

			CoreWebView2 core = view.CoreWebView2;
			// Host objects are disabled so page script cannot reach .NET objects.
			core.Settings.AreHostObjectsAllowed = false;
			core.Settings.IsWebMessageEnabled = true;
			core.Settings.IsStatusBarEnabled = false;
			// Telephone numbers scanned for QR linking must never be stored by Windows autofill or
			// offered in unrelated web forms. They remain available only through WhatsApp's page.
			core.Settings.IsPasswordAutosaveEnabled = false;
			core.Settings.IsGeneralAutofillEnabled = false;
			core.NavigationStarting += OnNavigationStarting;
			core.NavigationCompleted += OnNavigationCompleted;
			core.NewWindowRequested += OnNewWindowRequested;
			core.ProcessFailed += OnProcessFailed;
			core.PermissionRequested += OnPermissionRequested;
			core.WebResourceResponseReceived += OnResourceResponse;
			core.NotificationReceived += OnNotificationReceived;
			_reply = new InlineReplyBridge(core, _translation, _replyLanguage,
				() => _active && _pageReady && !_disposed, _workspace, Account.Id, Account.Platform);
			// WhatsApp's browser prompts are less important than reliable messaging. Notifications
			// are pre-granted only for the target origin; camera and microphone stay denied.
			await core.Profile.SetPermissionStateAsync(
				CoreWebView2PermissionKind.Notifications,
				MessagingPlatforms.WebOrigin(Account.Platform),
				CoreWebView2PermissionState.Allow);
			if (_disposed || view != _view) return;

			Lazy<string> adapter = Account.Platform == MessagingPlatform.Telegram
				? TelegramAdapter : WhatsAppAdapter;
			// The adapter is registered before the first navigation so it runs in every document,
			// including after reloads.
			await core.AddScriptToExecuteOnDocumentCreatedAsync(adapter.Value);
			if (!_disposed && view == _view)
				core.Navigate(MessagingPlatforms.WebAddress(Account.Platform));
		}
		catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
		{
			if (view == _view)
				Fail($"Install the Microsoft Edge WebView2 Runtime to open {Account.Platform} Web.");
		}
		catch (Exception ex) when (IsBrowserError(ex))
		{
			if (_disposed || view != _view) return;
			_controllerFailed = true;
			Fail($"{Account.Platform} Web couldn't start. Try reloading this account.");
		}
	}

	private WebView2 CreateView()
	{
		// Views start hidden. UpdateVisibility shows one only when it is active, ready and without
		// error.
		var view = new WebView2 { Visibility = Visibility.Hidden };
		AutomationProperties.SetName(view, $"{Account.Platform} Web");
		_host.Children.Add(view);
		return view;
	}

	private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
	{
		// Web-client authentication flows are required both to embed the Web client and
		// to replay the recovery request selected from a Windows notification. Opening
		// them as a new window would leave the selected account blank and orphan context.
		if (!MessagingPlatforms.IsWebClient(Account.Platform, e.Uri))
		{
			// Other addresses never load in the embedded view. Only user-initiated ones go to the
			// system browser.
			e.Cancel = true;
			if (e.IsUserInitiated) OpenExternalLink(e.Uri);
			return;
		}
		// A new navigation invalidates everything tied to the previous page: id-checked reads,
		// auto-reply state, reply drafts and the cached inbox.
		_navigationId++;
		ResetAutoReply();
		_reply?.Reset(retainDraft: false);
		_webNavigationId = e.NavigationId;
		_navigationStarted = DateTimeOffset.UtcNow;
		_retryAt = null;
		_pageReady = false;
		ClearInbox();
		SetState(AccountState.Opening);
	}

	private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
	{
		// Completions of superseded navigations are ignored by comparing WebView2's navigation id.
		if (_disposed || _webNavigationId != e.NavigationId) return;
		if (!e.IsSuccess)
		{
			// Never leave the shared browser or task selector spinning on a failed page. Surface
			// the real page error and retry only transient offline/refused-network conditions.
			if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
			{
				Fail($"{Account.Platform} Web couldn't load. Check your internet connection and reload.");
				bool transient = e.WebErrorStatus is CoreWebView2WebErrorStatus.Timeout or
					CoreWebView2WebErrorStatus.ConnectionAborted or
					CoreWebView2WebErrorStatus.ConnectionReset or
					CoreWebView2WebErrorStatus.Disconnected or
					CoreWebView2WebErrorStatus.CannotConnect or
					CoreWebView2WebErrorStatus.HostNameNotResolved;
				if (transient)
				{
					// Transient failures back off 10, 20, 40, then at most 60 seconds.
					// RefreshAsync performs the retry once _retryAt passes, and a successful load
					// resets the delay to 10.
					_retryAt = DateTimeOffset.UtcNow.AddSeconds(_retrySeconds);
					_retrySeconds = Math.Min(60, _retrySeconds * 2);
				}
			}
			return;
		}
		// Ready is set before refreshing, because ExecuteAsync returns nothing while the page is
		// not ready.
		_pageReady = true;
		_retrySeconds = 10;
		UpdateVisibility();
		Changed?.Invoke();
		await RefreshAsync();
	}

	private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
	{
		e.Handled = true;
		// Native notifications supply a route on web.whatsapp.com. A blocked
		// same-origin popup here strands account recovery and then reports the page as dead.
		if (MessagingPlatforms.IsWebClient(Account.Platform, e.Uri) &&
			sender is CoreWebView2 core) core.Navigate(e.Uri);
		else if (e.IsUserInitiated) OpenExternalLink(e.Uri);
	}

	private void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
	{
		if (e.PermissionKind == CoreWebView2PermissionKind.Notifications &&
			MessagingPlatforms.MatchesOrigin(Account.Platform, e.Uri))
			e.State = CoreWebView2PermissionState.Allow;
	}

	private async void OnResourceResponse(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
	{
		// A response captured as a notification image is not offered to the avatar cache.
		if (_disposed || await _notificationImages.CaptureAsync(e) || _disposed) return;
		if (await _avatars.CaptureAsync(e) && !_disposed)
		{
			// Avatar data urls can arrive after the inbox text. Forward the own-profile
			// source once it is available so the account header mirrors WhatsApp Desktop.
			var ownAvatar = _avatars.Find(_accountAvatarSource);
			if (ownAvatar is not null)
			{
				Account.ProfilePhoto = ownAvatar;
			}
			Changed?.Invoke();
		}
	}

	private void OnNotificationReceived(
		object? sender, CoreWebView2NotificationReceivedEventArgs e)
	{
		if (_disposed || !MessagingPlatforms.MatchesOrigin(Account.Platform, e.SenderOrigin)) return;
		if (_autoReply.HasRules) _autoReply.Notify(e.Notification.Title);
		NotificationReceived?.Invoke(this, e);
	}

	private void OnProcessFailed(
		object? sender, CoreWebView2ProcessFailedEventArgs e)
	{
		if (_disposed) return;
		// A browser-process exit marks the controller unusable so ReloadAsync rebuilds the view. A
		// render-process exit only fails the page, and other failure kinds are ignored.
		if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
			_controllerFailed = true;
		else if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessExited)
			return;
		Fail($"The {Account.Platform} Web view closed unexpectedly. Reload to reconnect.");
	}

	private Task<WebInbox?> ReadInboxAsync() =>
		ExecuteAsync<WebInbox?>("snapshot()");

	/// <summary>Reads only the open conversation's cached, text-readable messages.</summary>
	public async Task<WebMessage[]> ReadMessagesAsync()
	{
		return await ExecuteAsync<WebMessage[]?>("readMessages()") ?? [];
	}

	public Task<bool> ShowTranslationsAsync(
		string language, IReadOnlyList<WebTranslation> translations) =>
		ExecuteAsync<bool>($"showTranslations({JsonSerializer.Serialize(language)}, " +
			$"{JsonSerializer.Serialize(translations, JsonOptions)})");

	public Task<bool> ClearTranslationsAsync() => ExecuteAsync<bool>("clearTranslations()");

	private void Apply(WebInbox? inbox)
	{
		if (_disposed || !_pageReady) return;
		switch (inbox?.State)
		{
		case "connected":
			_scrollLimit = inbox.Bottom;
			// Preserve explicit earlier review when WhatsApp forces a fresh live observation.
			// HasEarlier still offers another scroll while more history remains above.
			_earlierOffset = Math.Min(_earlierOffset, _scrollLimit);
			// For WhatsApp an empty snapshot avatar keeps the previous one, so the header is not
			// cleared between reads.
			if (Account.Platform != MessagingPlatform.WhatsApp ||
				!string.IsNullOrEmpty(inbox.AccountAvatarSource))
				SetAccountAvatar(inbox.AccountAvatarSource);
			UpdateChats(inbox.Chats);
			SetState(AccountState.Connected);
			if (Account.Platform == MessagingPlatform.Telegram)
				_ = ReadTelegramAvatarsAsync(inbox.Chats);
			break;
		case "link":
			ClearInbox();
			SetAccountAvatar(null);
			_avatars.Clear();
			SetState(AccountState.LinkRequired);
			break;
		default:
			// WhatsApp can take several seconds after a manual reload. Give a page that
			// has not connected yet that long before reporting the service.
			if (Account.State != AccountState.Connected &&
				DateTimeOffset.UtcNow - _navigationStarted <= TimeSpan.FromSeconds(18)) break;
			ClearInbox();
			SetState(AccountState.CheckService);
			break;
		}
	}

	private void SetAccountAvatar(string? source)
	{
		if (_accountAvatarSource == source) return;
		_accountAvatarSource = source;
		var avatar = _avatars.Find(source);
		Account.ProfilePhoto = avatar;
	}

	private async Task ReadTelegramAvatarsAsync(WebChat[] chats)
	{
		// Only one avatar pass runs at a time. Overlapping refreshes skip instead of queueing.
		if (_readingAvatars) return;
		long navigation = _navigationId;
		DateTimeOffset now = DateTimeOffset.UtcNow;
		// The account avatar is prepended so it is read first. Nulls, empties, cached images and
		// sources still in their cooldown are skipped. An unknown source reads as
		// DateTimeOffset.MinValue and is eligible. At most five distinct sources are read per
		// pass.
		string[] sources = [.. chats.Select(chat => chat.AvatarSource)
			.Prepend(_accountAvatarSource).OfType<string>()
			.Where(source => source.Length > 0 && _avatars.Find(source) is null &&
				_unavailableAvatars.GetValueOrDefault(source) <= now)
			.Distinct(StringComparer.Ordinal).Take(5)];
		if (sources.Length == 0) return;
		_readingAvatars = true;
		try
		{
			foreach (string source in sources)
			{
				var avatar = await ResolveNotificationImageAsync(source);
				// A navigation during the read abandons the remaining sources, since they belong
				// to the previous page.
				if (_disposed || _navigationId != navigation) return;
				if (avatar is null)
				{
					// The cooldown map holds at most 256 entries. When it is full, one entry is
					// removed before adding.
					if (_unavailableAvatars.Count >= 256)
						_unavailableAvatars.Remove(_unavailableAvatars.Keys.First());
					// A source that yields no image is skipped for one minute.
					_unavailableAvatars[source] = DateTimeOffset.UtcNow.AddMinutes(1);
					continue;
				}
				_avatars.Remember(source, avatar);
				if (_accountAvatarSource == source)
				{
					Account.ProfilePhoto = avatar;
				}
			}
			Changed?.Invoke();
		}
		finally { _readingAvatars = false; }
	}

	private void UpdateChats(WebChat[] chats)
	{
		if (chats is not { Length: > 0 }) return;
		// A scrollable client snapshot is a visible range, not the account roster. Replace only
		// the rows whose exact snapshot offsets are present, leaving scrolled-out chats cached.
		WebChat[] valid = [.. chats.Where(chat => chat != null && chat.Title?.Length > 0 && chat.Key?.Length > 0)];
		if (valid.Length == 0) return;
		// The snapshot covers offsets first..last. Cached chats inside that range whose key is
		// absent are removed, and chats outside it are kept. Example: rows at 0..900 replace
		// cached rows in 0..900 and leave a row cached at 1500.
		int first = valid.Min(chat => chat.Offset), last = valid.Max(chat => chat.Offset);
		HashSet<string> visibleKeys = new(valid.Select(chat => chat.Key), StringComparer.Ordinal);
		string[] stale = [.. _chats.Where(entry => entry.Value.Offset >= first && entry.Value.Offset <= last &&
			!visibleKeys.Contains(entry.Key)).Select(entry => entry.Key)];
		foreach (string key in stale) _chats.Remove(key);
		foreach (WebChat chat in valid)
			_chats[chat.Key] = chat.PreservePreview(_chats.GetValueOrDefault(chat.Key));
	}

	private void ClearInbox()
	{
		_chats.Clear();
		_earlierOffset = 0;
		_scrollLimit = 0;
	}

	private void Fail(string message)
	{
		if (_disposed) return;
		_pageReady = false;
		ResetAutoReply();
		_reply?.Reset(retainDraft: false);
		ClearInbox();
		SetState(AccountState.Unavailable, message);
	}

	private void SetState(AccountState state, string? error = null)
	{
		if (_disposed) return;
		Error = error;
		Account.State = state;
		UpdateVisibility();
		Changed?.Invoke();
	}

	private void UpdateVisibility()
	{
		_view.Visibility = _active && _pageReady && Error is null
			? Visibility.Visible : Visibility.Hidden;
	}

	internal static void OpenExternalLink(string? url)
	{
		// Only absolute http, https and mailto links are handed to the shell. Launch failures are
		// ignored.
		if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ||
			uri.Scheme is not ("https" or "http" or "mailto")) return;
		try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
		catch (System.ComponentModel.Win32Exception) { }
	}

	/// <summary>
	/// These exception types are the ones the catch filters treat as browser failures.
	/// </summary>
	private static bool IsBrowserError(Exception exception) =>
		exception is COMException or InvalidOperationException or ArgumentException;

	private void ReleaseView()
	{
		CancelAutoReplyText();
		_reply?.Dispose();
		_reply = null;
		SetAccountAvatar(null);
		_avatars.Clear();
		_host.Children.Remove(_view);
		// Dispose only this account's controller. Do not remove or dispose shared browser data.
		_view.Dispose();
	}

	public void Dispose()
	{
		// This is set first so pending continuations and event handlers exit before the view is
		// released.
		_disposed = true;
		ReleaseView();
	}
}
