using System.Text.Json.Serialization;

namespace RelayDesk.Models;

/// <summary>Lets an account answer incoming 1:1 chats with a fixed message.</summary>
internal sealed record AutoReplyOptions(bool Enabled, AutoReplyMode Mode, string Message)
{
    public const int MaxMessageLength = 12000;

    /// <summary>
    /// The value a missing per-contact entry is compared against.
    /// </summary>
    public static AutoReplyOptions Off { get; } = new(false, AutoReplyMode.EveryMessage, "");

    /// <summary>
    /// Derived and not stored. For example, an enabled reply whose message is 12001 characters or
    /// only spaces counts as unconfigured.
    /// </summary>
    [JsonIgnore]
    public bool IsConfigured =>
        Enabled && !string.IsNullOrWhiteSpace(Message) && Message.Length <= MaxMessageLength;
}

/// <summary>Who already received the automatic answer.</summary>
internal sealed record AutoReplyHistory(HashSet<string> Contacts, string[] Messages);

internal sealed record AutoReplyMessage(string Id, bool Incoming, string? Text = null);
