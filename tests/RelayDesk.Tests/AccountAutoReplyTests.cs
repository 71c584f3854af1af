/*
 * Tests AccountAutoReply against a real WorkspaceStore in a temporary folder. The constructor
 * stores one account, and each test gives it a rule and feeds chat snapshots from Chat, where
 * every message is incoming with id mN and text "Hello mN". The first Observe of a chat serves as
 * a baseline, so only messages that show up in later snapshots get a reply.
 */
using RelayDesk.Models;
using RelayDesk.Services;

namespace RelayDesk.Tests;

public sealed class AccountAutoReplyTests : IDisposable
{
    const string Contact = "15551234@c.us";
    readonly TestFolder _folder = new();
    readonly Guid _id = Guid.NewGuid();
    WorkspaceStore _store;

    public AccountAutoReplyTests()
    {
        _store = new WorkspaceStore(_folder.Path);
        _store.Save(_store.State with { Accounts = [new AccountRecord(_id, "Sales")] });
    }

    public void Dispose()
    {
        _store.Dispose();
        _folder.Dispose();
    }

    void SetAccount(AutoReplyMode mode, bool enabled = true) =>
        _store.UpdateAccount(_id, record => record with { AutoReply = new(enabled, mode, "We are closed today.") });

    static AutoReplyConversation Chat(params string[] incoming) =>
        new(Contact, "Ana", [.. incoming.Select(id => new AutoReplyMessage(id, true, "Hello " + id))]);

    [Fact]
    public void AnswersOnlyMessagesThatArriveAfterTheRulesCameOn()
    {
        SetAccount(AutoReplyMode.EveryMessage);
        var rules = new AccountAutoReply(_store, _id);

        // The first snapshot only records what the chat already shows, so m1 is never answered.
        Assert.Null(rules.Observe(Chat("m1")));
        var message = rules.Observe(Chat("m1", "m2"));
        Assert.Equal(new AccountAutoReply.Incoming(Contact, "m2", "Hello m2"), message);
        // Once m2 is marked handled it is not returned again, and m3 becomes the only new message.
        rules.Handled(message!, replied: true);
        Assert.Null(rules.Observe(Chat("m1", "m2")));
        Assert.Equal("m3", rules.Observe(Chat("m1", "m2", "m3"))!.Id);
    }

    [Fact]
    public void OncePerContactHistoryOutlivesTheWorkspace()
    {
        SetAccount(AutoReplyMode.OncePerContact);
        var rules = new AccountAutoReply(_store, _id);
        rules.Observe(Chat());
        rules.Handled(rules.Observe(Chat("m1"))!, replied: true);
        // Reopening a store on the same folder shows that the once-per-contact history comes back
        // from disk, so m2 from that contact gets no reply.
        _store.Dispose();
        _store = new WorkspaceStore(_folder.Path);

        var reopened = new AccountAutoReply(_store, _id);
        reopened.Observe(Chat("m1"));
        Assert.Null(reopened.Observe(Chat("m1", "m2")));
    }

    [Fact]
    public void ContactOptionsWinUntilTheyAreSwitchedOff()
    {
        SetAccount(AutoReplyMode.OncePerContact);
        var rules = new AccountAutoReply(_store, _id);
        var contact = new AutoReplyOptions(true, AutoReplyMode.EveryMessage, "Call me tomorrow.");
        _store.SetContactAutoReply(_id, Contact, contact);
        // An enabled contact rule is returned unchanged. Once it is disabled, the account's
        // once-per-contact rule applies instead, and a group address gets no options.
        Assert.Equal(contact, rules.OptionsFor(Contact));

        _store.SetContactAutoReply(_id, Contact, contact with { Enabled = false });
        Assert.Equal(AutoReplyMode.OncePerContact, rules.OptionsFor(Contact)!.Mode);
        Assert.Null(rules.OptionsFor("group-1@g.us"));
    }

    [Fact]
    public void DisabledOptionsAnswerNothing()
    {
        SetAccount(AutoReplyMode.EveryMessage, enabled: false);
        var rules = new AccountAutoReply(_store, _id);
        Assert.False(rules.HasRules);
        rules.Observe(Chat());
        Assert.Null(rules.Observe(Chat("m1")));
    }

    [Fact]
    public void AnnouncedMessageIsAnsweredOnFirstSightAndResetForgetsIt()
    {
        SetAccount(AutoReplyMode.EveryMessage);
        var rules = new AccountAutoReply(_store, _id);
        // The notification naming Ana lets NextChat pick her unread row and lets Observe answer m1
        // in the very first snapshot. Reset forgets both.
        var unread = new WebChat("row", Contact, 1, "Ana", "Hello m1", "", "", 0, 1, 0);
        rules.Notify("Ana");
        Assert.Same(unread, rules.NextChat([unread], openChatId: null));
        Assert.Equal("m1", rules.Observe(Chat("m0", "m1"))!.Id);

        rules.Reset();
        Assert.Null(rules.NextChat([unread], openChatId: null));
        Assert.Null(rules.Observe(Chat("m0", "m1")));
    }

    [Fact]
    public void ChangedContactOptionsDoNotAnswerWhatTheChatAlreadyShows()
    {
        SetAccount(AutoReplyMode.EveryMessage);
        var rules = new AccountAutoReply(_store, _id);
        rules.Observe(Chat());
        // ContactOptionsChanged takes the given snapshot as the new baseline, so m1, which is
        // already shown, is not answered.
        rules.ContactOptionsChanged(Contact, Chat("m1"));
        Assert.Null(rules.Observe(Chat("m1")));
    }
}
