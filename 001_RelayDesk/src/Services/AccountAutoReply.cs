using System.IO;
using RelayDesk.Models;

namespace RelayDesk.Services;

/// <summary>
/// Decides which incoming 1:1 message of one account gets an automatic reply. Contact options
/// that are switched on win over the account's; EveryMessage answers each new message once and
/// OncePerContact answers a contact once. Messages already on screen when the rules came on, or
/// after Reset, are never answered: a chat's first observation only records what it shows,
/// unless an alert announced a new message for it after that point.
/// </summary>
internal sealed class AccountAutoReply
{
    private const int MessageHistory = 500;
    private readonly WorkspaceStore _workspace;
    private readonly Guid _accountId;
    /// <summary>Message ids seen per direct contact since the last Reset.</summary>
    private readonly Dictionary<string, HashSet<string>> _seen = new(StringComparer.Ordinal);
    /// <summary>The newest unanswered incoming message per direct contact.</summary>
    private readonly Dictionary<string, Incoming> _pending = new(StringComparer.Ordinal);
    /// <summary>Chat titles that raised an alert since the last Reset.</summary>
    private readonly HashSet<string> _notified = new(StringComparer.Ordinal);

    internal sealed record Incoming(string ChatId, string Id, string Text);

    public AccountAutoReply(WorkspaceStore workspace, Guid accountId)
    {
        _workspace = workspace;
        _accountId = accountId;
    }

    private AccountRecord? Record => _workspace.FindAccount(_accountId);

    public bool HasRules => Record is { } record && (record.AutoReply?.IsConfigured == true
        || record.ContactAutoReplies?.Values.Any(options => options.IsConfigured) == true);

    public void Reset()
    {
        _seen.Clear();
        _pending.Clear();
        _notified.Clear();
    }

    public void Notify(string title)
    {
        if (!string.IsNullOrEmpty(title))
            _notified.Add(title);
    }

    /// <summary>What the open conversation shows when a contact's options change predates them.</summary>
    public void ContactOptionsChanged(string chatId, AutoReplyConversation? conversation)
    {
        if (ChatIdentity.DirectContact(chatId) is not { } contact)
            return;
        _pending.Remove(contact);
        if (conversation is not null && ChatIdentity.DirectContact(conversation.ChatId) == contact)
            _seen[contact] = Ids(conversation);
        else
            _seen.Remove(contact);
    }

    /// <summary>The options that apply to a chat; null when none is switched on or it is no direct contact.</summary>
    public AutoReplyOptions? OptionsFor(string chatId)
    {
        if (ChatIdentity.DirectContact(chatId) is null || Record is not { } record)
            return null;
        // A disabled contact entry leaves the account's setting in force.
        return WorkspaceStore.GetContactAutoReply(record, chatId) is { IsConfigured: true } contact ? contact
            : record.AutoReply is { IsConfigured: true } account ? account : null;
    }

    /// <summary>Records what the conversation shows and returns the message it still has to answer.</summary>
    public Incoming? Observe(AutoReplyConversation? conversation)
    {
        if (conversation?.Messages is null || ChatIdentity.DirectContact(conversation.ChatId) is not { } contact)
            return null;
        var messages = Messages(conversation);
        var announced = conversation.Title is not null && _notified.Remove(conversation.Title);
        if (!_seen.TryGetValue(contact, out var seen))
        {
            _seen[contact] = Ids(conversation);
            // On first sight only an announced message at the end of the chat is new.
            if (announced && messages.LastOrDefault() is { Incoming: true } last)
                _pending[contact] = new(conversation.ChatId, last.Id, last.Text ?? "");
        }
        else
        {
            var fresh = messages.Where(message => seen.Add(message.Id)).ToArray();
            // A new burst is answered once, for its newest message; an answer typed by hand ends the wait.
            if (fresh.Length > 0 && fresh[^1].Incoming)
                _pending[contact] = new(conversation.ChatId, fresh[^1].Id, fresh[^1].Text ?? "");
            else if (fresh.Length > 0)
                _pending.Remove(contact);
        }
        if (!_pending.TryGetValue(contact, out var pending))
            return null;
        if (OptionsFor(pending.ChatId) is { } options && !AlreadyReplied(pending, options))
            return pending;
        _pending.Remove(contact);
        return null;
    }

    /// <summary>A chat to open for a reply: one with an unanswered message, or an unread one that raised an alert.</summary>
    public WebChat? NextChat(IEnumerable<WebChat> chats, string? openChatId)
    {
        var open = ChatIdentity.DirectContact(openChatId);
        return chats.FirstOrDefault(chat => ChatIdentity.DirectContact(chat.StableId) is { } contact && contact != open
            && OptionsFor(chat.StableId) is not null
            && (_pending.ContainsKey(contact) || chat.Unread > 0 && _notified.Contains(chat.Title)));
    }

    public bool AlreadyReplied(Incoming message, AutoReplyOptions options)
    {
        var history = Record?.AutoReplyHistory;
        var contact = ChatIdentity.Fingerprint(ChatIdentity.DirectContact(message.ChatId)!);
        return history is not null && (history.Messages.Contains(MessageKey(message))
            || options.Mode == AutoReplyMode.OncePerContact && history.Contacts.Contains(contact));
    }

    /// <summary>
    /// Ends the wait for this message. A sent reply is added to the saved history, which keeps the
    /// contact and the last 500 answered messages.
    /// </summary>
    public void Handled(Incoming message, bool replied)
    {
        if (ChatIdentity.DirectContact(message.ChatId) is not { } contact)
            return;
        if (_pending.TryGetValue(contact, out var pending) && pending == message)
            _pending.Remove(contact);
        if (!replied)
            return;
        try
        {
            _workspace.UpdateAccount(_accountId, record =>
            {
                var history = record.AutoReplyHistory;
                return record with
                {
                    AutoReplyHistory = new(
                        new HashSet<string>(history?.Contacts ?? []) { ChatIdentity.Fingerprint(contact) },
                        [.. (history?.Messages ?? []).Append(MessageKey(message)).TakeLast(MessageHistory)])
                };
            });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static string MessageKey(Incoming message) =>
        ChatIdentity.Fingerprint(ChatIdentity.DirectContact(message.ChatId) + "\n" + message.Id);

    /// <summary>The messages that carry an id; others can't be told apart and are skipped.</summary>
    private static AutoReplyMessage[] Messages(AutoReplyConversation conversation) =>
        (conversation.Messages ?? []).Where(message => !string.IsNullOrEmpty(message?.Id)).ToArray();

    private static HashSet<string> Ids(AutoReplyConversation conversation) =>
        Messages(conversation).Select(message => message.Id).ToHashSet(StringComparer.Ordinal);
}
