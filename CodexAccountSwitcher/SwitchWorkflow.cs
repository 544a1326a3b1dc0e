/*
 * Waits until the blocked check reports false twice, quietPeriod apart, then calls apply and
 * launch in that order. It polls every pollDelay and gives up with an error once maxWait has
 * passed, before anything is applied.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher {
    public static class SwitchWorkflow {
        public static async Task RunAsync(
            Func<Task<bool>> blocked,
            Action apply,
            Action launch,
            CancellationToken cancellation,
            TimeSpan pollDelay,
            TimeSpan quietPeriod,
            TimeSpan maxWait) {
            var clock = Stopwatch.StartNew();
            for (;;) {
                cancellation.ThrowIfCancellationRequested();
                bool isBlocked = await blocked();
                cancellation.ThrowIfCancellationRequested();
                if (!isBlocked) {
                    await Task.Delay(quietPeriod, cancellation);
                    isBlocked = await blocked();
                    cancellation.ThrowIfCancellationRequested();
                    if (!isBlocked) {
                        break;
                    }
                }
                // Elapsed time counts from the first check, so slow blocked calls and quiet
                // periods also use up maxWait.
                if (clock.Elapsed >= maxWait) {
                    throw new UserError("等待已超過 5 分鐘，已取消這次切換，帳號尚未變更。請關閉畫面列出的來源後，再按一次切換。");
                }
                await Task.Delay(pollDelay, cancellation);
            }
            cancellation.ThrowIfCancellationRequested();
            apply();
            launch();
        }
    }
}
