using System;

namespace RelayDesk.Models;

internal sealed record AutoReplyConversation(string ChatId, string Title, AutoReplyMessage[] Messages);
internal sealed record AutoReplyContact(string ChatId, string Title);

internal sealed record WebChat(
    string Key,
    string StableId,
    int RowToken,
    string Title,
    string Preview,
    string AvatarSource,
    string TimeLabel,
    double Timestamp,
    int Unread,
    int Offset,
    bool IsServiceNotice = false)
{
    private string PreviousPreview { get; init; }
    public string InboxPreview => PreviousPreview ?? Preview;
    /// <summary>True for a chat known only from a message alert, not yet read from the page.</summary>
    public bool NotificationOnly { get; init; }
    /// <summary>When the alert shown in this row arrived; null for rows read from the page.</summary>
    public DateTimeOffset? NotificationTime { get; private init; }

    /// <summary>Shows the alert text as the preview until the page catches up.</summary>
    public WebChat WithNotification(string preview, DateTimeOffset received) =>
        this with { Preview = preview, PreviousPreview = null, NotificationTime = received };

    public WebChat PreservePreview(WebChat previous)
    {
        // A service notice keeps the preview of the earlier row with the same non-empty StableId;
        // chaining through InboxPreview keeps the first preview across repeated notices.
        return IsServiceNotice && previous is not null && StableId.Length > 0 && StableId == previous.StableId
            ? this with { PreviousPreview = previous.InboxPreview } : this;
    }
}

internal sealed record WebInbox(string State, WebChat[] Chats, int Top, int Viewport, int Bottom, string AccountAvatarSource);
internal sealed record ChatPoint(double X, double Y);
