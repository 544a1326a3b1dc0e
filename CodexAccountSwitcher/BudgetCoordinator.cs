/*
 * Carries out the budget panel's "allow the secondary account today" choice. The panel marks the
 * entry with Override; Apply has each marked, paused entry of today opened through the bridge's
 * "budget-allow" command and reports one status for the whole plan, which the window shows.
 * LifecycleCommand names the request the window sends to the desktop side once a plan applies.
 */
using System;
using System.Linq;
using System.Threading;

namespace CodexAccountSwitcher
{
    internal enum BudgetStatus { Applied, Conflict, Unsafe }

    internal sealed class BudgetResult
    {
        public BudgetStatus Status { get; set; }
    }

    internal enum LifecycleCommand { DesktopFenceCheck }

    internal static class BudgetCoordinator
    {
        /// <summary>
        /// Stores today's allowance for one account with "budget-allow" and the body {Account, Day}.
        /// Null means the bridge gave no answer. It waits for the bridge, which the allow button's
        /// handler does anyway before it can show the result.
        /// </summary>
        internal static BudgetActionResponse TryOpen(BudgetAccount account)
        {
            string raw = BridgeQuotaReader.RoutingAsync("budget-allow", Json.Encode(new { account.Account, account.Day }),
                CancellationToken.None).GetAwaiter().GetResult();
            return string.IsNullOrEmpty(raw) ? null : Json.Decode<BudgetActionResponse>(raw);
        }

        /// <summary>
        /// Opens every paused entry that the plan marks with Override. An entry of another day
        /// than now, or one the bridge refuses, means the accounts changed since the panel was
        /// drawn (Conflict); no answer means the allowance could not be stored safely (Unsafe).
        /// The first failure ends the plan and takes back that entry's Override, so the panel
        /// does not claim it. The bridge keeps the plan, so home is not read here.
        /// </summary>
        internal static BudgetResult Apply(string home, BudgetAccount[] accounts, DateTime now, Func<BudgetAccount, BudgetActionResponse> tryOpen)
        {
            string day = now.ToString("yyyy-MM-dd");
            foreach (BudgetAccount account in accounts.Where(a => a.Override && a.Paused).ToArray())
            {
                BudgetActionResponse reply = account.Day == day ? tryOpen(account) : null;
                if (reply != null && reply.Ok) continue;
                account.Override = false;
                return new BudgetResult { Status = account.Day != day || reply != null ? BudgetStatus.Conflict : BudgetStatus.Unsafe };
            }
            return new BudgetResult { Status = BudgetStatus.Applied };
        }
    }
}
