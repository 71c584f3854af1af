/*
 * Defines the persisted form of one account: its id, name and platform, plus optional per-chat
 * reply languages and auto-reply settings. The JSON attributes leave null or default members out
 * of the saved workspace file.
 */
using System.Text.Json.Serialization;

namespace RelayDesk.Models;

internal sealed record AccountRecord(Guid Id, string Name)
{
    /// <summary>
    /// A platform equal to the enum's default value is not written, and reading such a file back
    /// gives that default again.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public MessagingPlatform Platform { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string>? ReplyLanguages { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AutoReplyOptions? AutoReply { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, AutoReplyOptions>? ContactAutoReplies { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AutoReplyHistory? AutoReplyHistory { get; init; }
}
