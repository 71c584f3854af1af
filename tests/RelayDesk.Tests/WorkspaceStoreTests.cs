/*
 * Tests WorkspaceStore persistence in a temporary folder. Saved accounts reload, an open store
 * locks the folder, invalid workspace.json content is refused without keeping the lock, and
 * per-contact settings match a number across its address forms.
 */
using System.Text.Json;
using RelayDesk.Models;
using RelayDesk.Services;

namespace RelayDesk.Tests;

public class WorkspaceStoreTests
{
    [Fact]
    public void SavedAccountsSurviveReopening()
    {
        using var folder = new TestFolder();
        var id = Guid.NewGuid();
        using (var store = new WorkspaceStore(folder.Path))
        {
            Assert.Empty(store.State.Accounts);
            store.Save(store.State with { Accounts = [new AccountRecord(id, "Sales") { Platform = MessagingPlatform.Telegram }] });
        }
        using var reopened = new WorkspaceStore(folder.Path);
        var account = Assert.Single(reopened.State.Accounts);
        Assert.Equal(("Sales", MessagingPlatform.Telegram), (account.Name, account.Platform));
    }

    [Fact]
    public void OpenWorkspaceIsLockedAgainstASecondStore()
    {
        using var folder = new TestFolder();
        using var store = new WorkspaceStore(folder.Path);
        // The lock shows up as an IOException from a second constructor while the first store is
        // still open.
        Assert.ThrowsAny<IOException>(() => new WorkspaceStore(folder.Path));
    }

    /// <summary>
    /// Refused inputs: a null document, an all-zero id, a duplicated id, and a platform value of 7.
    /// </summary>
    [Theory]
    [InlineData("null")]
    [InlineData("""{"accounts":[{"id":"00000000-0000-0000-0000-000000000000","name":"A"}],"profilesToRemove":[]}""")]
    [InlineData("""{"accounts":[{"id":"6b1c2d4e-0000-0000-0000-000000000001","name":"A"},{"id":"6b1c2d4e-0000-0000-0000-000000000001","name":"B"}],"profilesToRemove":[]}""")]
    [InlineData("""{"accounts":[{"id":"6b1c2d4e-0000-0000-0000-000000000001","name":"A","platform":7}],"profilesToRemove":[]}""")]
    public void InvalidFileIsRefusedAndReleasesTheLock(string json)
    {
        using var folder = new TestFolder();
        File.WriteAllText(Path.Combine(folder.Path, "workspace.json"), json);
        Assert.Throws<JsonException>(() => new WorkspaceStore(folder.Path));
        // A valid file then opens, so the failed constructor released its lock.
        // ExistingAccountAccess is filled in even though the file omits it.
        File.WriteAllText(Path.Combine(folder.Path, "workspace.json"), """{"accounts":[],"profilesToRemove":[]}""");
        using var store = new WorkspaceStore(folder.Path);
        Assert.NotNull(store.State.ExistingAccountAccess);
    }

    [Fact]
    public void ContactAutoReplyAndReplyLanguageMatchEveryAddressOfAContact()
    {
        using var folder = new TestFolder();
        using var store = new WorkspaceStore(folder.Path);
        var id = Guid.NewGuid();
        store.Save(store.State with { Accounts = [new AccountRecord(id, "Sales")] });
        var options = new AutoReplyOptions(true, AutoReplyMode.EveryMessage, "Back soon");

        Assert.False(store.SetContactAutoReply(id, "15551234@c.us", options with { Mode = AutoReplyMode.OncePerContact }));
        Assert.False(store.SetContactAutoReply(id, "group-1@g.us", options));
        Assert.True(store.SetContactAutoReply(id, "15551234@s.whatsapp.net", options));
        Assert.Equal(options, WorkspaceStore.GetContactAutoReply(store.FindAccount(id), "15551234:7@c.us"));

        Assert.True(store.SetReplyLanguage(id, "15551234@c.us", "de"));
        Assert.Equal("de", store.GetReplyLanguage(id, "15551234@S.WHATSAPP.NET"));
        // Setting Off removes the only contact rule, which leaves ContactAutoReplies null rather
        // than empty.
        Assert.True(store.SetContactAutoReply(id, "15551234@c.us", AutoReplyOptions.Off));
        Assert.Null(store.FindAccount(id)!.ContactAutoReplies);
    }
}
