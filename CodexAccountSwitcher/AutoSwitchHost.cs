/*
 * Bundles the operations an automatic account switch needs as settable delegates, so the class
 * holds no logic and no state beyond these references. Every property is null until assigned, and
 * nothing here checks that one was set before it is invoked.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher {
    /// <summary>
    /// Sealed, so callers configure it by assigning properties rather than by overriding members.
    /// </summary>
    public sealed class AutoSwitchHost {
        public Func<Account> ReadCurrent { get; set; }
        public Func<string, bool> BudgetPaused { get; set; }
        public Func<IList<Account>> ReadAccounts { get; set; }
        public Func<Account, CancellationToken, Task<AccountUsage>> QueryUsage { get; set; }
        public Func<CancellationToken, Task> WaitForRuntimeExit { get; set; }
        public Func<CancellationToken, Task> ConfirmRuntimeQuiet { get; set; }
        /// <summary>
        /// Resolves to an Action instead of making the change itself, which keeps preparation apart
        /// from the later application step.
        /// </summary>
        public Func<Account, string, CancellationToken, Task<Action>> PrepareApply { get; set; }
        public Func<Task> Launch { get; set; }
        public Func<Task> RestoreRuntimes { get; set; }
        /// <summary>
        /// Takes two accounts plus a cancellable callback that it can hold or invoke.
        /// </summary>
        public Func<Account, Account, Func<CancellationToken, Task>, CancellationToken, Task> PrepareContinuation { get; set; }
        public Func<Account, CancellationToken, Task<bool>> ContinueAfterSwitch { get; set; }
        public Func<Task> CancelContinuation { get; set; }
        public Func<string> ReadQuotaWaitSource { get; set; }
        public Func<Account, CancellationToken, Task<bool>> ObserveQuotaWait { get; set; }
        public Func<Account, Account, Func<CancellationToken, Task>, CancellationToken, Task> PrepareQuotaContinuation { get; set; }
        public Action<Account> RetainCurrentAccount { get; set; }
        public Func<Task> CancelQuotaWait { get; set; }
        /// <summary>
        /// Time is read through a delegate, so a fixed clock can be supplied in its place.
        /// </summary>
        public Func<DateTimeOffset> UtcNow { get; set; }
    }
}
