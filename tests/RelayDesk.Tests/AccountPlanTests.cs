/*
 * Free plan rules: CanAdd allows another account only while fewer than two exist, unless pro is
 * set. AvailableAccounts returns the first two accounts plus any listed in ExistingAccountAccess,
 * which here are accounts 1, 2 and 4 of four.
 */
using RelayDesk.Models;
using RelayDesk.Services;

namespace RelayDesk.Tests;

public class AccountPlanTests
{
    [Fact]
    public void FreePlanKeepsTwoAccountsAndThoseItAlreadyHad()
    {
        var accounts = Enumerable.Range(1, 4).Select(number => new AccountRecord(Guid.NewGuid(), $"Account {number}")).ToArray();
        var state = new WorkspaceState(accounts, [], ExistingAccountAccess: [accounts[3].Id]);

        Assert.True(AccountPlan.CanAdd(1, pro: false));
        Assert.False(AccountPlan.CanAdd(2, pro: false));
        Assert.True(AccountPlan.CanAdd(2, pro: true));
        Assert.Equal(new[] { accounts[0].Id, accounts[1].Id, accounts[3].Id }.ToHashSet(), AccountPlan.AvailableAccounts(state, pro: false));
        Assert.Equal(4, AccountPlan.AvailableAccounts(state, pro: true).Count);
    }
}
