/*
 * Tests InboxNotifications, which records message alerts and merges them into chat rows until a
 * chat snapshot confirms them.
 */
using RelayDesk.Models;
using RelayDesk.Services;

namespace RelayDesk.Tests;

public class InboxNotificationsTests
{
    static readonly DateTimeOffset Received = DateTimeOffset.FromUnixTimeMilliseconds(1_800_000_125_500);

    static WebChat Chat(string key, string id, string title, string preview, double timestamp) =>
        new(key, id, 1, title, preview, "", "", timestamp, 0, 0);

    [Fact]
    public void AlertShowsInTheInboxUntilTheListCatchesUp()
    {
        var inbox = new InboxNotifications();
        var old = Chat("row-1", "15551234@c.us", "Ana", "See you", 1_700_000_000_000);
        var alert = new MessageNotification("Ana", "Is the order ready for pickup today?", "", new("15551234@c.us", "m-9"), null);

        // Recording the same alert a second time returns false. Merge puts the alert's text and
        // receive time on the matching chat row.
        Assert.True(inbox.Record(alert, Received, 1));
        Assert.False(inbox.Record(alert, Received, 1));
        var merged = Assert.Single(inbox.Merge([old]));
        Assert.Equal(("Is the order ready for pickup today?", Received), (merged.InboxPreview, merged.NotificationTime));

        // A snapshot stamped in the alert's minute with the same preview confirms it.
        inbox.Reconcile([old with { Timestamp = 1_800_000_121_000, Preview = "Is the order ready for pickup today?" }]);
        // After Reconcile the alert is dropped, so Merge returns the original row object. The
        // snapshot is stamped 4.5 seconds before Received.
        Assert.Same(old, Assert.Single(inbox.Merge([old])));
    }

    [Fact]
    public void AlertWithoutAMatchingChatBecomesANotificationOnlyRow()
    {
        var inbox = new InboxNotifications();
        inbox.Record(new MessageNotification("Ben", "Hi", "", null, null), Received, 1);
        var row = Assert.Single(inbox.Merge([]));
        Assert.True(row.NotificationOnly);
        Assert.Equal("Ben", row.Title);
        // An alert with an empty title is not recorded.
        Assert.False(inbox.Record(new MessageNotification("", "Hi", "", null, null), Received, 2));
    }
}
