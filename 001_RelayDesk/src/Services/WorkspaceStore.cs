/*
 * Keeps the workspace settings in workspace.json inside a per-user data folder, and holds an
 * exclusive lock file open for as long as the store lives. The constructor either loads and checks
 * the file or starts an empty workspace, releasing the lock if any step fails. The per-chat
 * setters key their entries by ChatIdentity.Fingerprint of a normalized chat id. They go through
 * UpdateAccount, which builds a new State and saves it through Save. State is replaced only after
 * a successful write, so it always matches the file on disk.
 */
using System.IO;
using System.Text.Json;
using RelayDesk.Models;

namespace RelayDesk.Services;

internal sealed class WorkspaceStore : IDisposable
{
    public WorkspaceState State { get; private set; }

    public string DataFolder { get; }

    public string BrowserDataFolder { get; }

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. Indentation keeps
    /// the file readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _settingsFile;
    private readonly FileStream _workspaceLock;

    public WorkspaceStore() : this(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RelayDesk"))
    {
    }

    /// <summary>Opens the workspace at <paramref name="dataFolder" /> under an exclusive lock.</summary>
    internal WorkspaceStore(string dataFolder)
    {
        DataFolder = dataFolder;
        Directory.CreateDirectory(DataFolder);
        _settingsFile = Path.Combine(DataFolder, "workspace.json");
        BrowserDataFolder = Path.Combine(DataFolder, "WebView2");
        try
        {
            // FileShare.None makes a second open of the same folder fail while this handle is
            // alive.
            _workspaceLock = File.Open(Path.Combine(DataFolder, "workspace.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException e) when ((e.HResult & 0xFFFF) is 32 or 33)
        {
            // Low HResult words 32 and 33 are the Windows sharing and lock violations, meaning
            // another process holds the workspace.
            throw new WorkspaceInUseException();
        }
        try
        {
            State = File.Exists(_settingsFile)
                ? JsonSerializer.Deserialize<WorkspaceState>(File.ReadAllText(_settingsFile), JsonOptions)
                  ?? throw new JsonException("The workspace file is empty.")
                : new WorkspaceState(Array.Empty<AccountRecord>(), Array.Empty<Guid>(), true, true, "en",
                    Array.Empty<Guid>());
            // Deserialization can hand back nulls or duplicate ids that break every lookup;
            // refuse such a file instead of half-running.
            if (State.Accounts is null || State.ProfilesToRemove is null
                || State.Accounts.Any(account => account is null || account.Id == Guid.Empty
                                                 || string.IsNullOrWhiteSpace(account.Name)
                                                 || !Enum.IsDefined(account.Platform))
                || State.Accounts.Select(account => account.Id).Distinct().Count() != State.Accounts.Length
                || State.Accounts.Any(account => State.ProfilesToRemove.Contains(account.Id)))
            {
                // Rejects null lists, accounts with an empty id, a blank name or an undefined
                // platform, duplicate ids, and accounts that are also listed in ProfilesToRemove.
                throw new JsonException("The workspace file contains invalid accounts.\n" + _settingsFile);
            }
            // Older files without ExistingAccountAccess get every current account id written back
            // to disk right away.
            if (State.ExistingAccountAccess is null)
                Save(State with { ExistingAccountAccess = State.Accounts.Select(account => account.Id).ToArray() });
        }
        catch
        {
            // A throwing constructor means Dispose is never called, so the lock must be released
            // here.
            _workspaceLock.Dispose();
            throw;
        }
    }

    public void Dispose() => _workspaceLock.Dispose();

    /// <summary>
    /// Linear search. Ids are unique because the constructor validates them.
    /// </summary>
    public AccountRecord? FindAccount(Guid id) =>
        State.Accounts.FirstOrDefault(account => account.Id == id);

    /// <summary>Returns false when the account no longer exists.</summary>
    public bool UpdateAccount(Guid id, Func<AccountRecord, AccountRecord> update)
    {
        var account = FindAccount(id);
        if (account is null)
            return false;
        var updated = update(account);
        // Returning the same instance tells this method nothing changed, so the save is skipped.
        // Any `with` copy counts as a change.
        if (!ReferenceEquals(account, updated))
            Save(State with
            {
                Accounts = State.Accounts.Select(record => record.Id == id ? updated : record).ToArray()
            });
        return true;
    }

    /// <summary>Language chosen for a chat, matched against every address that shows the chat.</summary>
    public string? GetReplyLanguage(Guid accountId, string chatId)
    {
        // Chat ids that cannot be normalized have no stored language.
        if (ChatIdentity.Normalize(chatId) is not { } normalized)
            return null;
        return FindAccount(accountId)?.ReplyLanguages is { } languages
               && languages.TryGetValue(ChatIdentity.Fingerprint(normalized), out var language)
            ? language
            : null;
    }

    public bool SetReplyLanguage(Guid accountId, string chatId, string? language)
    {
        if (ChatIdentity.Normalize(chatId) is not { } normalized)
            return false;
        string key = ChatIdentity.Fingerprint(normalized);
        return UpdateAccount(accountId, account =>
        {
            var languages = account.ReplyLanguages;
            // Nothing changes when a missing key is cleared or a key is set to the value it
            // already holds.
            if ((language is null && languages?.ContainsKey(key) != true)
                || (language is not null && languages?.TryGetValue(key, out var current) == true
                    && current == language))
                return account;
            // Copies the dictionary instead of changing it, so the current State is left untouched
            // if Save throws.
            var updated = languages is null ? new Dictionary<string, string>() : new Dictionary<string, string>(languages);
            if (language is null)
                updated.Remove(key);
            else
                updated[key] = language;
            // An empty map is stored as null, so the attribute on the record drops it from the
            // JSON.
            return account with { ReplyLanguages = updated.Count == 0 ? null : updated };
        });
    }

    /// <summary>Auto-reply chosen for a person or group, matched against every address shown by the chat.</summary>
    public static AutoReplyOptions? GetContactAutoReply(AccountRecord? account, string chatId)
    {
        // Returns null if there are no entries or DirectContact returns null for the chat id.
        return account?.ContactAutoReplies is { Count: > 0 } autoReplies
               && ChatIdentity.DirectContact(chatId) is { } normalized
               && autoReplies.TryGetValue(ChatIdentity.Fingerprint(normalized), out var options)
            ? options
            : null;
    }

    public bool SetContactAutoReply(Guid accountId, string chatId, AutoReplyOptions options)
    {
        // Only EveryMessage mode is accepted. Enabled options must also pass IsConfigured, meaning
        // a non-blank message of at most 12000 characters.
        if (ChatIdentity.DirectContact(chatId) is not { } normalized
            || options.Mode != AutoReplyMode.EveryMessage
            || (options.Enabled && !options.IsConfigured))
            return false;
        string key = ChatIdentity.Fingerprint(normalized);
        return UpdateAccount(accountId, account =>
        {
            // Record equality compares all three values. For example, (false, EveryMessage, "")
            // equals Off, while a disabled option with text does not and is stored.
            if ((account.ContactAutoReplies?.GetValueOrDefault(key) ?? AutoReplyOptions.Off) == options)
                return account;
            var autoReplies = account.ContactAutoReplies is { } loaded
                ? new Dictionary<string, AutoReplyOptions>(loaded)
                : new Dictionary<string, AutoReplyOptions>();
            if (options == AutoReplyOptions.Off) autoReplies.Remove(key);
            else autoReplies[key] = options;
            return account with { ContactAutoReplies = autoReplies.Count == 0 ? null : autoReplies };
        });
    }

    public void Save(WorkspaceState state)
    {
        string tempFile = _settingsFile + ".tmp";
        // Writes to a temp file and flushes it to disk, so a crash cannot leave a partly written
        // workspace.json.
        using (var stream = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, state, JsonOptions);
            stream.Flush(true);
        }

        // Overwrites the old file only once the new content is complete, and only then updates
        // State.
        File.Move(tempFile, _settingsFile, true);
        State = state;
    }
}
