/*
 * Connects a chat page hosted in WebView2 to local reply translation through JSON web messages
 * tagged with one feature name. A message from an allowed page either saves a per-chat reply
 * language or asks for suggested translations of the current draft. Each translation request
 * replaces and cancels the previous one. A result is posted back only while its request is still
 * the latest and translation is still available. Reset and Dispose cancel pending work.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using RelayDesk.Models;

namespace RelayDesk.Services;

/// <summary>Serves one opt-in composer preference and cancellable translation suggestions.</summary>
internal sealed class InlineReplyBridge : IDisposable
{
    /// <summary>
    /// Every message in both directions carries this feature name; other messages on the same
    /// channel are ignored.
    /// </summary>
    const string Feature = "ember-reply";
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    readonly CoreWebView2 _core;
    readonly LocalTranslation _translation;
    readonly Func<TranslationLanguage?> _source;
    readonly Func<bool> _available;
    readonly WorkspaceStore _workspace;
    readonly Guid _accountId;
    readonly MessagingPlatform _platform;
    /// <summary>
    /// The latest translation request; it is swapped atomically so a newer draft cancels the older
    /// one and stale results are recognized.
    /// </summary>
    Request? _current;
    bool _disposed;

    public InlineReplyBridge(CoreWebView2 core, LocalTranslation translation, Func<TranslationLanguage?> source,
        Func<bool> available, WorkspaceStore workspace, Guid accountId, MessagingPlatform platform)
    {
        _core = core; _translation = translation; _source = source; _available = available;
        _workspace = workspace; _accountId = accountId; _platform = platform;
        _core.WebMessageReceived += OnMessage;
    }

    /// <summary>
    /// An async void handler, so every expected exception must be caught here because no caller can
    /// observe it.
    /// </summary>
    async void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            Message? message;
            try { message = JsonSerializer.Deserialize<Message>(e.WebMessageAsJson, JsonOptions); }
            catch (JsonException) { return; }
            if (message is null || message.Feature != Feature) return;
            // Messages are handled only when the platform allows the native bridge for the page's
            // current source address.
            if (!MessagingPlatforms.AllowsNativeBridge(_platform, _core.Source)) return;

            var active = _source();
            // Preferences are saved before the language and availability checks, so they work even
            // when translation is unavailable.
            if (message.Action == "preference") { Remember(message); return; }
            // Any other action is a translation request and is dropped unless its target equals
            // the active language code and translation is available.
            if (active is null || message.Target != active.Code || !_available()) return;

            var request = new Request(message.Id, new CancellationTokenSource());
            var previous = Interlocked.Exchange(ref _current, request);
            previous?.Cancellation.Cancel();
            // Drafts over 1500 characters get an immediate empty suggestion list instead of a
            // translation.
            if (message.Draft.Length <= 1500)
            {
                var translation = await _translation.TranslateAsync(active, message.Draft, message.Recent,
                    request.Cancellation.Token, message.ChatId);
                // A request cancelled or replaced during the await posts nothing, so the page only
                // hears about its latest draft.
                if (!IsCurrent(request)) return;
                Post(new { feature = Feature, id = message.Id, suggestions = translation?.SuggestedReplies(message.Draft) ?? [] });
            }
            else Post(new { feature = Feature, id = message.Id, suggestions = Array.Empty<string>() });
        }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException) { }
        catch (Exception exception) when (exception is InvalidOperationException or COMException)
        { /* A replaced or restarted chat host simply ignores stale work. */ }
    }

    void Remember(Message message)
    {
        // An empty target clears the preference by passing null. A non-empty code must resolve
        // through FindLanguage, and an unknown one is dropped without any reply.
        var language = string.IsNullOrEmpty(message.Target) ? null : LocalTranslation.FindLanguage(message.Target)?.Code;
        if (language is null && !string.IsNullOrEmpty(message.Target)) return;
        bool saved;
        // File errors while saving are reported to the page as saved = false rather than thrown.
        try { saved = _workspace.SetReplyLanguage(_accountId, message.ChatId, language); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { saved = false; }
        Post(new { feature = Feature, id = message.Id, action = "preference", saved });
    }

    bool IsCurrent(Request request) => !_disposed && _available() && ReferenceEquals(_current, request);

    void Post(object payload)
    {
        // Posts only when the page is a web client of this platform and the bridge is not
        // disposed.
        try { if (!_disposed && MessagingPlatforms.IsWebClient(_platform, _core.Source)) _core.PostWebMessageAsJson(JsonSerializer.Serialize(payload, JsonOptions)); }
        catch (Exception exception) when (exception is InvalidOperationException or COMException)
        { /* A disposed/replaced browser surface has nowhere to receive the suggestion. */ }
    }

    /// <summary>
    /// Forgets and cancels pending work so no late result is posted; dismissPanel also sends a
    /// reset message to the page.
    /// </summary>
    public void Reset(bool dismissPanel = true)
    {
        var current = _current;
        _current = null;
        current?.Cancellation.Cancel();
        if (dismissPanel) Post(new { feature = Feature, action = "reset" });
    }

    public void Dispose()
    {
        // _disposed is set first so a translation finishing during teardown fails IsCurrent and
        // posts nothing.
        _disposed = true;
        Reset(false);
        _core.WebMessageReceived -= OnMessage;
    }

    sealed record Request(Guid Id, CancellationTokenSource Cancellation);
    /// <summary>
    /// Deserialized with web defaults, so property names match the page's camelCase JSON
    /// case-insensitively.
    /// </summary>
    sealed record Message(string Feature, Guid Id, string Action, string Target, string Draft, string[] Recent, string ChatId);
}
