/*
 * Routes the window's button clicks, check-box toggles, timer ticks and load and close events to
 * the view's async operations. Manual actions all go through RunManual, each with its own flag.
 * Closing is refused while work is running, and a running automatic monitor is stopped before the
 * window is closed again.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
namespace CodexAccountSwitcher {
    public sealed partial class MainView {
        async void AddAccountClick(object sender, RoutedEventArgs e) {
            await RunManual(AddFlow, false);
        }

        async void OpenCodexAppClick(object sender, RoutedEventArgs e) {
            await RunManual(OpenCodexApp, true);
        }

        /// <summary>
        /// A pending operation is cancelled through the shared token source instead, and monitoring
        /// is left as it is; monitoring is turned off only when nothing is pending.
        /// </summary>
        async void StopMonitoringClick(object sender, RoutedEventArgs e) {
            if (cancellation != null) {
                cancellation.Cancel();
                return;
            }
            await SetMonitoring(false);
        }

        async void RuntimeTimerTick(object sender, EventArgs e) {
            await CheckRuntimesAsync();
        }

        async void TerminateRetiringBackendClick(object sender, RoutedEventArgs e) {
            await RunManual(TerminateRetiringBackend, true);
        }

        async void MonitorChecked(object sender, RoutedEventArgs e) {
            // Set while the check box is changed from code, so that those changes do not start or
            // stop monitoring.
            if (suppressMonitorChange) return;
            await SetMonitoring(true);
        }

        async void MonitorUnchecked(object sender, RoutedEventArgs e) {
            if (suppressMonitorChange) return;
            await SetMonitoring(false);
        }

        async void ToggleContinuationClick(object sender, RoutedEventArgs e) {
            await ToggleContinuation();
        }

        async void WindowClosing(object sender, CancelEventArgs args) {
            if (closing) return;
            if (busy || manualOperation) {
                args.Cancel = true;
                if (finishingSwitch) Status("正在完成帳號切換，完成後即可關閉。");
                else {
                    if (cancellation != null) cancellation.Cancel();
                    Status("正在取消操作，完成後即可關閉。");
                }
                return;
            }
            // Setting closing before calling Close lets that second close pass the first check,
            // after the timer and the automatic run have stopped.
            if (automatic == null || !automatic.IsRunning) return;
            args.Cancel = true;
            closing = true;
            monitorTimer.Stop();
            await automatic.StopAsync(true);
            Window.Close();
        }

        async void RowRefreshTimerTick(object sender, EventArgs e) {
            foreach (AccountRow row in List.Items) row.Notify();
            UpdateRecommendation();
            // Only every tenth tick refreshes the desktop state: ticks one to nine just renotify
            // rows, and the tenth resets the counter.
            if (++desktopConnectionRefreshTicks >= 10) {
                desktopConnectionRefreshTicks = 0;
                if (!OperationsBusy && !desktopAutoStartChecking && !(automatic?.IsRunning ?? false)) await RefreshDesktopControlState();
            }
        }

        async void MonitorTimerTick(object sender, EventArgs e) {
            await MonitorTick();
        }

        async void WindowLoaded(object sender, RoutedEventArgs e) {
            await TryStartDesktopAutomatically();
        }

        async Task WaitForRuntimesToExit(CancellationToken token) {
            // The continuation is marked quiesced only after this wait completes without throwing.
            await runtimes.WaitForExitAsync(vault.Data.AllowInterrupt, ReportRuntimeStatus, token, TryRecoverStartupBackend);
            continuation.MarkQuiesced();
        }
    }
}
