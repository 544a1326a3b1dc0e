/*
 * Polls the desktop app's sessions and decides whether to report them, wait for other instances to
 * exit, recover startup, ask an unmanaged instance to quit, or start controlling it.
 * RefreshDesktopSessionStateAsync only updates the connection flag and status text.
 * QueryAndAttachDesktopAsync also acts on a DesktopAutoStart decision and stops
 * desktopStartupTimer once control is disabled or connected. Both share desktopConnected and
 * desktopConnectionText, limit each query to 15 seconds linked to desktopStartupLifetime, and use
 * guard flags so they never overlap. WithDesktopAuthorityAsync runs a caller's action only while
 * holding a desktop authority lease owned by this process.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Diagnostics;
using Microsoft.Win32;

namespace CodexAccountSwitcher
{
    public sealed partial class MainView
    {
        /// <summary>
        /// Read-only status refresh; while it runs, desktopStateQuery blocks reentry and makes
        /// QueryAndAttachDesktopAsync skip its tick.
        /// </summary>
        async Task RefreshDesktopSessionStateAsync()
        {
            if (desktopStateQuery || demo || runtimes == null) return;
            desktopStateQuery = true;
            try
            {
                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(desktopStartupLifetime.Token))
                {
                    // The linked source cancels on startup-lifetime cancellation or after 15
                    // seconds, whichever comes first.
                    deadline.CancelAfter(TimeSpan.FromSeconds(15));
                    if (!runtimes.Desktop.ControlRequested)
                    {
                        desktopConnected = false;
                        desktopConnectionText = "自動控制已停用";
                        return;
                    }
                    List<DesktopSessionState> sessions = await runtimes.Desktop.InspectAsync(deadline.Token);
                    List<DesktopSessionState> sockets = sessions.Where(IsConnectedDesktopSession).ToList();
                    desktopConnected = sockets.Count > 0;
                    // Idle or busy is shown only when every connected session is Known; for
                    // example, two sockets with one unknown give the pending-confirmation text
                    // even if both are Idle.
                    if (desktopConnected) desktopConnectionText = sockets.All(s => s.Known) ? (sockets.All(s => s.Idle) ? "已連線，閒置" : "已連線，忙碌") : "已連線，工作狀態尚待確認";
                    else if (sessions.Any(s => s.Reason == "previousInstallationStillRunning")) desktopConnectionText = "等待舊版工作完成後接手";
                    else if (sessions.Any(s => s.State == "quiesced" && s.ControlEnabled)) desktopConnectionText = "已暫停，等待恢復";
                    else if (!desktopStartupTimer.IsEnabled) desktopConnectionText = "尚未連線";
                }
            }
            catch
            {
                // Any failure, the timeout included, is reported as an unconfirmed connection
                // instead of being rethrown.
                desktopConnected = false;
                desktopConnectionText = "無法確認連線，請檢查工作狀態";
            }
            finally
            {
                // The indicator and continuation button are refreshed on every exit path,
                // including the early return when control is disabled.
                desktopStateQuery = false;
                UpdateDesktopControlIndicator();
                UpdateContinuationButton();
            }
        }

        async Task QueryAndAttachDesktopAsync()
        {
            // Skips when a query is already running, the app is closing, operations or automation
            // are busy, or an owned window whose type name contains Confirm is open, so auto-start
            // never acts behind a pending confirmation.
            if (demo || runtimes == null || desktopAutoStartChecking || desktopStateQuery
                || closing || desktopStartupLifetime.IsCancellationRequested || OperationsBusy
                || (automatic != null && automatic.IsRunning)
                || Window.OwnedWindows.Cast<Window>().Any(w => w.GetType().Name.IndexOf("Confirm", StringComparison.Ordinal) >= 0)) return;
            desktopAutoStartChecking = true;
            try
            {
                if (!runtimes.Desktop.ControlRequested)
                {
                    desktopConnected = false;
                    desktopStartupTimer.Stop();
                    return;
                }
                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(desktopStartupLifetime.Token))
                {
                    deadline.CancelAfter(TimeSpan.FromSeconds(15));
                    List<DesktopSessionState> sessions = await runtimes.Desktop.InspectAsync(deadline.Token);
                    // The token only keeps the scan from starting; it does not interrupt Find once
                    // it runs.
                    List<ProcessBlocker> blockers = await Task.Run(() => ProcessInspector.Inspect(), deadline.Token);
                    DesktopAutoStartDecision decision = DesktopAutoStart.Decide(runtimes.Desktop.ControlRequested, sessions, blockers, DesktopNative.Same);
                    // The connection flag comes from the sessions themselves, whatever the
                    // decision is.
                    desktopConnected = HasDesktopConnection(sessions);
                    if (decision == DesktopAutoStartDecision.Disabled || decision == DesktopAutoStartDecision.Connected)
                    {
                        desktopStartupTimer.Stop();
                        // Known and Idle are checked here across all inspected sessions, not only
                        // connected ones.
                        if (decision == DesktopAutoStartDecision.Connected) desktopConnectionText = sessions.All(s => s.Known) ? (sessions.All(s => s.Idle) ? "已連線，閒置" : "已連線，忙碌") : "已連線，工作狀態尚待確認";
                        return;
                    }
                    // These conditions are checked again because a confirmation window, closing or
                    // busy state may have appeared during the awaits.
                    if (OperationsBusy || closing || deadline.IsCancellationRequested || !runtimes.Desktop.ControlRequested || Window.OwnedWindows.Cast<Window>().Any(w => w.GetType().Name.IndexOf("Confirm", StringComparison.Ordinal) >= 0)) return;
                    if (decision == DesktopAutoStartDecision.WaitingForExit)
                    {
                        bool previousInstallation = sessions.Any(s => s.Reason == "previousInstallationStillRunning");
                        desktopConnectionText = desktopConnected ? "已連線，其他 Codex 仍在運作" : (startupQuitRequested ? "等待 Codex 收尾或從選單結束" : (previousInstallation ? "等待舊版工作完成後接手" : "等待現有 Codex 正常退出"));
                        if (!desktopConnected && blockers.Count > 0 && blockers.Count <= 2)
                        {
                            bool recovered = false;
                            // Recovery is tried only with one or two blockers; when it succeeds,
                            // control starts inside the same RunManual call and no quit is
                            // requested.
                            await RunManual(async () => { recovered = (await TryRecoverStartupBackend(deadline.Token)); if (recovered) await StartDesktopControlCore(true); }, true);
                            if (recovered) return;
                        }
                        // Quitting is asked at most once while startupQuitRequested stays set, and
                        // only for a previous installation or when every blocker is a desktop process.
                        if (!desktopConnected && !startupQuitRequested && blockers.Count > 0 && (previousInstallation || blockers.All(b => b.Kind == "Desktop")))
                            await RunManual(() => TryQuitUnmanagedDesktop(deadline.Token, previousInstallation), true);
                    }
                    else await RunManual(() => StartDesktopControlCore(true), true);
                }
            }
            catch (OperationCanceledException)
            {
                // A timeout leaves the timer running so the next tick retries; the text is left
                // alone when the whole startup lifetime was cancelled.
                desktopConnected = false;
                if (!desktopStartupLifetime.IsCancellationRequested) desktopConnectionText = "待連線；工作狀態查詢逾時";
            }
            catch
            {
                desktopConnected = false;
                // Other errors stop the timer, ending automatic retries.
                desktopStartupTimer.Stop();
                desktopConnectionText = "自動啟動尚未完成，請從桌面控制檢查";
            }
            finally
            {
                desktopAutoStartChecking = false;
                UpdateDesktopControlIndicator();
            }
        }

        /// <summary>
        /// A null result leaves startupQuitRequested unchanged so a later tick may ask again; a
        /// failed quit asks the user to exit from the app menu, and a successful one starts control
        /// right away.
        /// </summary>
        async Task TryQuitUnmanagedDesktop(CancellationToken token, bool previousInstallation = false)
        {
            DesktopShutdownResult result;
            if (!previousInstallation)
                result = await RequestUnmanagedDesktopQuit(token, true);
            else
            {
                // The previous-installation quit runs on the thread pool against the installed
                // desktop executable.
                result = await Task.Run(() => runtimes.Desktop.TryQuitPreviousInstallationAsync(Installation.DesktopExe(), token), token);
            }
            if (result != null)
            {
                startupQuitRequested = true;
                if (!result.Success) Status("Codex 尚未正常退出。請從 Codex 選單選「結束」，Roster 會接著連線。");
                else await StartDesktopControlCore(true);
            }
        }

        /// <summary>
        /// Blockers, the start target and this process's identity are captured before the lease;
        /// authorized accepts only a blocker process whose executable path matches the target CLI
        /// executable.
        /// </summary>
        Task<T> WithDesktopAuthorityAsync<T>(Func<DesktopProcessIdentity, T> action, CancellationToken token, bool rememberStartupOwner = false) =>
            Task.Run(() =>
            {
                List<ProcessBlocker> blockers = ProcessInspector.Inspect();
                DesktopPackageTarget target = runtimes.Desktop.ResolveStartTarget();
                DesktopProcessIdentity self = DesktopNative.Identity(System.Diagnostics.Process.GetCurrentProcess().Id);
                Func<DesktopProcessIdentity, bool> authorized = actor => string.Equals(actor.ExecutablePath, target.CliExecutable, StringComparison.OrdinalIgnoreCase)
                    && blockers.Any(b => b.Pid == actor.Pid);
                return Desktop.DesktopAuthority.Use(Installation.DesktopExe(), Desktop.DesktopAuthority.DefaultPath, TimeSpan.FromSeconds(15), delegate(Desktop.DesktopMutationLease lease)
                {
                    lease.EnsureAlive();
                    // The lease holder must be this very process, matched by pid and identity, or
                    // the action is refused.
                    if (self == null || lease.Holder.Pid != self.Pid || !DesktopNative.Equal(self, lease.Holder)) throw new InvalidOperationException(CN.switchSaveAndLoginBelongToDifferentCodexRosterInstances);
                    token.ThrowIfCancellationRequested();
                    // The target is resolved again under the lease, and the action is cancelled
                    // only when both the CLI path and the package version (its full name) differ
                    // from the earlier resolution.
                    DesktopPackageTarget current = runtimes.Desktop.ResolveStartTarget();
                    if (!string.Equals(target.CliExecutable, current.CliExecutable, StringComparison.OrdinalIgnoreCase) && !string.Equals(target.PackageFullName, current.PackageFullName, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(CN.codexDesktopChangedDuringTransitionForceSwitchCanceled);
                    // The action's result is returned through the lease and the outer task.
                    return action(lease.Holder);
                }, Installation.DesktopExe(), authorized, id => DesktopNative.Equal(id, self), "ROSTER", self.ExecutablePath, self.StartedUtc, null, null, true, rememberStartupOwner ? (owner => Desktop.RememberStartupOwnerLaunch(owner)) : (Action<CodexShutdownOwnership>)null);
            }, token);
    }
}
