/*
 * Drives the main view's runtime and monitoring actions. It polls runtime inspections until a
 * desktop session may be interrupted, reports process state, switches automatic usage monitoring
 * on and off, runs its ticks, and refreshes one account's quota. Manual operations are wrapped so
 * monitoring pauses, then resumes or is disabled. The shared flags demo, busy, manualOperation,
 * monitorRequested and closing are checked at each entry point. The monitoring choice is persisted
 * in vault.Data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

namespace CodexAccountSwitcher
{
    public sealed partial class MainView
    {
        /// <summary>
        /// Re-inspects every 700 ms until the coordinator allows interruption for this checkpoint,
        /// showing the current description after each refusal. After five minutes of elapsed time,
        /// the next refusal throws a UserError. The token cancels both the loop and the delay.
        /// </summary>
        async Task WaitForContinuationInterruptAsync(DesktopContinuationCheckpoint checkpoint,
            CancellationToken token)
        {
            var timer = Stopwatch.StartNew();
            for (; ; )
            {
                token.ThrowIfCancellationRequested();
                RuntimeInspection inspection = await runtimes.InspectAsync(token);
                List<DesktopSessionState> sessions = await runtimes.Desktop.InspectAsync(token);
                if (RuntimeCoordinator.MayInterruptDesktopForContinuation(inspection, sessions,
                    checkpoint, vault.Data.AllowInterrupt)) return;
                // Status goes through the window dispatcher so it runs on the UI thread wherever
                // this loop resumes.
                Window.Dispatcher.Invoke(new Action(() => Status(inspection.Describe())));
                if (timer.Elapsed >= TimeSpan.FromMinutes(5))
                    throw new UserError("仍有其他忙碌、未知或未受管的工作，尚未中止或切換帳號。");
                await Task.Delay(700, token);
            }
        }

        /// <summary>
        /// Does nothing while any operation or automatic run is active. Inspection errors are
        /// shown, not thrown. UpdateButtons runs either way and restores the button state.
        /// </summary>
        async Task CheckRuntimesAsync()
        {
            if (demo || runtimes == null || manualOperation || busy ||
                (automatic != null && automatic.IsRunning)) return;
            Element<Button>("RuntimeButton").IsEnabled = false;
            try
            {
                var result = await runtimes.InspectAsync(CancellationToken.None);
                // The unmanaged desktop is probed only when unmanaged processes exist. A pid of 0
                // means none could be matched, which picks the second message.
                int pid = result.Unmanaged.Count == 0 ? 0 :
                    await WithUnmanagedDesktop(CancellationToken.None,
                        app => app.Pid, false);
                Status(result.Describe() + (pid > 0 ? "\n可核對的一般 Codex App：PID " + pid + "。"
                    : (result.Unmanaged.Count > 0 ? "\n目前程序無法核對為單一可自動關閉的 Codex 桌面。" : "")));
                await RefreshDesktopControlState();
                await RefreshContinuationCompatibility();
            }
            catch (Exception ex) { ShowError(ex, "InspectRuntimes"); }
            UpdateButtons();
        }

        /// <summary>
        /// When refused, the checkbox is reset to the previously requested state, undoing the
        /// user's click.
        /// </summary>
        async Task SetMonitoring(bool enabled)
        {
            if (demo || automatic == null || OperationsBusy)
            {
                SetMonitorCheck(monitorRequested);
                return;
            }
            try
            {
                monitorRequested = enabled;
                SetMonitorCheck(enabled);
                vault.Data.AutoMonitorEnabled = enabled;
                // The choice is saved before the timer starts, so a save failure leaves monitoring
                // off.
                vault.Save();
                if (enabled)
                {
                    automatic.Enable();
                    monitorTimer.Start();
                    // Runs one tick immediately rather than waiting for the first timer interval.
                    await MonitorTick();
                }
                else
                {
                    monitorTimer.Stop();
                    await automatic.StopAsync(false);
                }
            }
            catch (Exception ex)
            {
                // Any failure rolls everything back to off: flag, timer, checkbox, persisted
                // setting and the automatic run.
                monitorRequested = false;
                monitorTimer.Stop();
                SetMonitorCheck(false);
                vault.Data.AutoMonitorEnabled = false;
                // A failing save is ignored so the original exception is the one reported.
                try { vault.Save(); } catch { }
                if (automatic != null)
                    await automatic.StopAsync(false);
                ShowError(ex, "SetMonitoring");
            }
            UpdateButtons();
        }

        async Task MonitorTick()
        {
            // Skips the tick while monitoring is off, other work is busy, or an earlier automatic
            // run is still going.
            if (!monitorRequested || OperationsBusy || automatic == null ||
                automatic.IsRunning) return;
            await automatic.TickAsync();
            // The list is refreshed only if the view is not closing and no manual operation began
            // during the tick.
            if (!closing && !manualOperation) Guard(Refresh);
        }

        /// <summary>
        /// Success requires that the action neither throws nor sets manualFailed, which is cleared
        /// first. With preserveMonitoring, automatic monitoring is neither stopped nor touched
        /// afterwards.
        /// </summary>
        async Task RunManualCore(Func<Task> action, bool preserveMonitoring = false)
        {
            manualOperation = true;
            manualFailed = false;
            UpdateButtons();
            bool succeeded = false;
            try
            {
                if (!preserveMonitoring && automatic != null)
                    await automatic.StopAsync(false);
                if (!preserveMonitoring)
                    Element<TextBlock>("AutoStatus").Text = monitorRequested
                    ? "手動操作中，自動切換暫停。" : string.Empty;
                await action();
                succeeded = !manualFailed;
            }
            catch (Exception ex) { ShowError(ex, "RunManualCore"); }
            finally
            {
                manualOperation = false;
            }
            if (!preserveMonitoring && monitorRequested && automatic != null)
            {
                // Monitoring resumes only after success with the automatic state not Faulted;
                // otherwise it is turned off in memory. The persisted setting is not changed here.
                if (succeeded && automatic.State != AutoSwitchState.Faulted)
                    automatic.Enable();
                else
                {
                    monitorRequested = false;
                    monitorTimer.Stop();
                    SetMonitorCheck(false);
                    Guard(() => Status(manualFailed
                        ? "手動操作失敗，自動切換已停用；參考原因修正後可重新開啟監看。"
                        : "手動工作未能安全停止，自動切換已停用。"));
                }
            }
            UpdateButtons();
        }

        async Task<AccountUsage> UpdateAccountUsageAsync(Account account,
            CancellationToken cancellation)
        {
            Refresh();
            // A row matches only on both Id and Auth, so a row holding different credentials is
            // not updated.
            AccountRow row = List.Items.Cast<AccountRow>().FirstOrDefault(
                item => item.Account.Id == account.Id &&
                    item.Account.Auth == account.Auth);
            if (row != null) row.BeginUsage();
            try {
                string cli = Installation.CliExe();
                // The read runs on the thread pool, and the session is disposed there once it
                // finishes.
                AccountUsage result = await Task.Run(async () => {
                    using (UsageSession session = new UsageSession()) {
                        return await session.ReadAsync(cli, storage,
                            account, cancellation).ConfigureAwait(false);
                    }
                }, cancellation);
                // Checked after the read so a cancelled watch never writes a result.
                cancellation.ThrowIfCancellationRequested();
                // The result is applied only if the row is still listed and its Auth is unchanged.
                // For example, a row re-authenticated during the read keeps its state.
                if (row != null && List.Items.Contains(row) && row.Account.Auth == account.Auth)
                    row.SetUsage(result);
                return result;
            } catch {
                // The row is marked as cancelled or failed, then the exception is rethrown to the
                // caller.
                if (row != null && List.Items.Contains(row))
                    row.UsageFailed(cancellation.IsCancellationRequested ?
                        "監看查詢已取消。" : "監看查詢失敗，額度狀態未知。");
                throw;
            }
        }
    }
}
