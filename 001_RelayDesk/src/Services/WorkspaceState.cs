/*
 * Defines a record of accounts, profile IDs to remove and defaulted options, plus a parameterless
 * IOException subtype.
 */
using System.IO;
using RelayDesk.Models;

namespace RelayDesk.Services;

internal sealed record WorkspaceState(AccountRecord[] Accounts, Guid[] ProfilesToRemove, bool StartWithWindows = true,
    bool TranslateAutomatically = true, string TranslationLanguage = "en", Guid[]? ExistingAccountAccess = null);
internal sealed class WorkspaceInUseException : IOException
{
    public WorkspaceInUseException() { }
}
