/*
 * Decides how many saved accounts a user may add and which ones stay usable, depending on the pro
 * flag.
 */
namespace RelayDesk.Services;

internal static class AccountPlan
{
    internal const int FreeLimit = 2;

    internal static bool CanAdd(int savedAccounts, bool pro) => pro || savedAccounts < FreeLimit;

    internal static HashSet<Guid> AvailableAccounts(WorkspaceState workspace, bool pro)
    {
        if (pro)
        {
            return workspace.Accounts.Select(account => account.Id).ToHashSet();
        }
        // Without pro, the first two accounts in list order stay usable, plus any IDs in
        // ExistingAccountAccess; the set removes duplicates.
        return workspace.Accounts.Take(FreeLimit).Select(account => account.Id)
            .Concat(workspace.ExistingAccountAccess ?? []).ToHashSet();
    }
}
