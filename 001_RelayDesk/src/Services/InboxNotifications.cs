/*
 * Keeps up to 64 recent message alerts, one per chat, and overlays the unconfirmed ones onto the
 * inbox chat list until a loaded snapshot shows the inbox has caught up. Record admits or rejects
 * each alert and tries to confirm it at once against the chat it carries. Reconcile confirms
 * pending entries against a fresh snapshot, and Merge then puts the still-pending ones into the
 * list it is given. Confirmation rests on HasCaughtUp, which compares the chat's timestamp with
 * the minute the alert arrived and the inbox preview with the alert text.
 */
using RelayDesk.Models;

namespace RelayDesk.Services;

sealed class InboxNotifications
{
    const int HistoryLimit = 64;
    /// <summary>
    /// Keys are id:&lt;chat id&gt;, the chat's key, or notification:&lt;title&gt;. They compare
    /// case-insensitively, so ids that differ only by case share one entry.
    /// </summary>
    readonly Dictionary<string, Entry> _latest = new(StringComparer.OrdinalIgnoreCase);

    public bool Record(MessageNotification message, DateTimeOffset received, long sequence)
    {
        string title = Clean(message.Title);
        string preview = Clean(message.Preview);
        string? messageChat = ChatIdentity.Normalize(message.Route?.ChatId);
        string? chatId = messageChat ?? ChatIdentity.Normalize(message.Chat?.StableId);
        // An alert needs a title plus a chat id, a chat, or preview text; otherwise it is dropped.
        if (title.Length == 0 || chatId == null && message.Chat == null && preview.Length == 0) return false;
        string identity = chatId is null ? message.Chat?.Key ?? $"notification:{title}" : $"id:{chatId}";
        // An alert whose sequence number is older or equal, or that repeats the stored route
        // message id, is ignored so a replayed alert cannot roll the entry back.
        if (_latest.TryGetValue(identity, out var existing)
            && (existing.Sequence >= sequence || message.Route?.MessageId is { } routeId
                && existing.Message.Route?.MessageId == routeId))
            return false;
        var entry = new Entry(message, title, preview, chatId, received, sequence);
        _latest[identity] = entry with { Confirmed = message.Chat is { } chat && HasCaughtUp(entry, chat) };
        // Past 64 entries, the entry with the lowest sequence is evicted.
        if (_latest.Count > HistoryLimit)
            _latest.Remove(_latest.MinBy(item => item.Value.Sequence).Key);
        return true;
    }

    public void Reconcile(IReadOnlyCollection<WebChat> snapshot)
    {
        // ToArray copies the pending entries first because the loop rewrites dictionary values.
        foreach (var item in _latest.Where(item => !item.Value.Confirmed).ToArray())
        {
            var entry = item.Value;
            var chat = FindChat(snapshot, entry.Title, entry.Message.Icon, entry.ChatId);
            if (chat is not null && HasCaughtUp(entry, chat))
                _latest[item.Key] = entry with { Confirmed = true };
        }
    }

    public IReadOnlyCollection<WebChat> Merge(IReadOnlyCollection<WebChat> chats)
    {
        if (_latest.Values.All(entry => entry.Confirmed)) return chats;
        Dictionary<string, WebChat> updated = new(StringComparer.Ordinal);
        // Entries go newest first, so TryAdd keeps the latest alert when several map to the same
        // chat key.
        foreach (var item in _latest.Where(item => !item.Value.Confirmed).OrderByDescending(item => item.Value.Sequence))
        {
            var entry = item.Value;
            WebChat chat = FindChat(chats, entry.Title, entry.Message.Icon, entry.ChatId) ?? entry.Message.Chat ?? new(
                item.Key, entry.ChatId is null ? "" : entry.Message.Route?.ChatId ?? "", 0, entry.Title,
                entry.Preview, entry.Message.Icon, "", 0, 0, 0, false)
            { NotificationOnly = true };
            updated.TryAdd(chat.Key, chat.WithNotification(entry.Preview, entry.Received));
        }
        List<WebChat> merged = [];
        // Updated chats replace their originals and go after the untouched ones.
        merged.AddRange(chats.Where(chat => !updated.ContainsKey(chat.Key)));
        merged.AddRange(updated.Values);
        return [.. merged];
    }

    public void Clear() => _latest.Clear();

    public static WebChat? FindChat(IEnumerable<WebChat> chats, string title, string icon, string? chatId)
    {
        string? id = ChatIdentity.Normalize(chatId);
        // A stable id match wins. When an id was given, only chats without a stable id may then
        // match by title, and a unique avatar breaks ties between title matches.
        if (id is not null && chats.FirstOrDefault(chat => ChatIdentity.Normalize(chat.StableId) == id) is { } exact) return exact;
        string name = Clean(title);
        WebChat[] named = chats.Where(chat => chat.Title.Equals(name, StringComparison.OrdinalIgnoreCase)
            && (id is null || ChatIdentity.Normalize(chat.StableId) is null)).ToArray();
        if (named.Length == 1) return named[0];
        if (string.IsNullOrEmpty(icon)) return null;
        WebChat[] avatar = named.Where(chat => chat.AvatarSource == icon).ToArray();
        return avatar.Length == 1 ? avatar[0] : null;
    }

    static bool HasCaughtUp(Entry entry, WebChat chat)
    {
        if (chat.IsServiceNotice) return false;
        long received = entry.Received.ToUnixTimeMilliseconds();
        if (chat.Timestamp > received) return true;
        // Example: an alert received at 125,500 ms floors to 120,000. A chat stamped 119,999 is
        // behind, while a stamp from 120,000 to 125,500 falls through to the preview checks.
        if (chat.Timestamp < received - received % 60000) return false;
        if (entry.Preview.Length == 0) return chat.Unread > 0;
        string observed = Clean(chat.InboxPreview);
        if (MatchesPreview(entry.Preview, observed)) return true;
        int separator = entry.Preview.IndexOf(": ", StringComparison.Ordinal);
        // Retries without a leading "sender: " prefix when the separator sits at index 1 to 95.
        return separator is > 0 and < 96 && MatchesPreview(entry.Preview[(separator + 2)..], observed);
    }

    static bool MatchesPreview(string body, string preview)
    {
        if (body.Equals(preview, StringComparison.Ordinal)) return true;
        string stem = preview.EndsWith("...", StringComparison.Ordinal)
            ? preview[..^3]
            : preview.TrimEnd('…');
        // The inbox preview is cut to a stem with a trailing ... or … removed. It matches when the
        // stem has at least 16 characters and begins the body. A preview with nothing removed
        // qualifies only if it is 220 characters or longer.
        return stem.Length >= 16 && (stem.Length < preview.Length || preview.Length >= 220)
            && body.StartsWith(stem, StringComparison.Ordinal);
    }

    /// <summary>
    /// Strips bidirectional formatting marks, then collapses whitespace runs to single spaces and
    /// trims the ends.
    /// </summary>
    static string Clean(string value) => string.Join(' ', new string(value.Where(
        character => character is not (>= '\u202A' and <= '\u202E' or '\u200E' or '\u200F' or >= '\u2066' and <= '\u2069')).ToArray())
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    sealed record Entry(MessageNotification Message, string Title, string Preview, string? ChatId,
        DateTimeOffset Received, long Sequence, bool Confirmed = false);
}
