/*
 * The wait an automatic switch runs just before it prepares the new login: the login file may only
 * change once no process that reads or rewrites it is left.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher {
    internal static class AuthMutation {
        /// <summary>
        /// Checks every 200 ms until RuntimeCoordinator.CredentialProcessesRunning is false, and
        /// throws a UserError once timeout has passed with such a process still running. Each
        /// check blocks on the runtime inspection, so this runs off the window thread.
        /// </summary>
        internal static async Task PrepareAuthMutationAsync(this RuntimeCoordinator runtimes, TimeSpan timeout, CancellationToken cancellation) {
            Stopwatch waited = Stopwatch.StartNew();
            while (runtimes.CredentialProcessesRunning()) {
                if (waited.Elapsed >= timeout) throw new UserError("仍有使用登入資料的 Codex 程式在執行，未變更登入。");
                await Task.Delay(200, cancellation).ConfigureAwait(false);
            }
        }
    }
}
