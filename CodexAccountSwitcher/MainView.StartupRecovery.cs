/*
 * Finds a running Codex app outside management and, during startup recovery, retires one leftover
 * backend process. App lookup combines session inspection, the blocker list and a native process
 * snapshot. When asked, it records the app and its sibling package processes in startupPreviousApp
 * and startupPreviousBackends. Backend recovery later reads those remembered values to choose
 * which backend to stop. Snapshots are always disposed in finally blocks. Before anything is
 * terminated, the code checks again that control is still requested.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher {
    public sealed partial class MainView
    {
            /// <summary>
            /// Returns default(T) both when no executable is installed and when no app is found, so
            /// callers cannot tell these apart; action runs before the snapshot is disposed.
            /// </summary>
            private async Task<T> FindUnmanagedAppAsync<T>(CancellationToken token, Func<DesktopProcessIdentity, T> action, bool rememberStartupOwner) {
                token.ThrowIfCancellationRequested();
                string exe = Installation.DesktopExe();
                if (string.IsNullOrEmpty(exe)) return default(T);
                var sessions = await runtimes.Desktop.InspectAsync(token).ConfigureAwait(false);
                var blockers = ProcessInspector.Inspect();
                var owned = DesktopNative.Snapshot();
                bool remembered = false;
                try {
                    using (var current = System.Diagnostics.Process.GetCurrentProcess()) {
                        var app = DesktopAutoStart.FindUnmanagedApp(sessions, blockers, owned, exe, current.SessionId,
                        DesktopNative.Same, DesktopNative.HasAppWindow);
                        if (app != null && rememberStartupOwner) {
                            var target = DesktopPackageTarget.Resolve(exe);
                            startupPreviousApp = app;
                            // Remembered backends are the package's processes other than the found
                            // app itself.
                            startupPreviousBackends = owned.Where(actor =>
                                DesktopPackageTarget.IsOwnedPackageProcess(actor, target)
                                && !DesktopNative.Equal(actor, app)).ToArray();
                            remembered = true;
                        }
                        return app != null ? action(app) : default(T);
                    }
                }
                finally {
                    if (remembered) DisposeDesktopActors(owned.Where(actor => !ReferenceEquals(actor, startupPreviousApp) && !startupPreviousBackends.Contains(actor)).ToArray());
                    else DisposeDesktopActors(owned);
                }
            }

            /// <summary>
            /// Returns true only after a chosen backend has been handed to
            /// TerminateRetiringBackendsAsync or verified as terminated; every bail-out returns
            /// false.
            /// </summary>
            private async Task<bool> TryRetireStartupBackendAsync(CancellationToken token) {
                if (!runtimes.Desktop.ControlRequested) return false;
                var blockers = ProcessInspector.Inspect();
                // Zero blockers means there is nothing to recover, and more than two are left
                // alone.
                if (blockers.Count == 0 || blockers.Count > 2) return false;
                var sessions = await runtimes.Desktop.InspectAsync(token).ConfigureAwait(false);
                // More than one session makes the owner ambiguous, so recovery is skipped.
                if (sessions.Count > 1) return false;
                var preferred = sessions.SingleOrDefault();
                // Termination goes through the session only when it can recover from owner exit
                // and its host passes DesktopNative.Same.
                var exactSession = preferred != null && preferred.CanRecoverOwnerExit && DesktopNative.Same(preferred.Host) ? preferred : null;
                string executable = Installation.DesktopExe();
                if (string.IsNullOrEmpty(executable)) return false;
                var target = DesktopPackageTarget.Resolve(executable);
                var primary = DesktopNative.Snapshot();
                try {
                    var actor = DesktopAutoStart.FindStartupRecoveryBackend(blockers, primary, target, preferred,
                        startupPreviousApp, startupPreviousBackends,
                        DesktopNative.Same, DesktopNative.ConfirmedExited);
                    if (actor == null) return false;
                    // Launch prerequisites are validated before any process is touched.
                    runtimes.Desktop.ValidateLaunchPrerequisites(executable);
                    token.ThrowIfCancellationRequested();
                    // Stop before changing a backend after a newer request.
                    if (!runtimes.Desktop.ControlRequested) return false;
                    if (exactSession != null) {
                        await runtimes.Desktop.TerminateRetiringBackendsAsync(exactSession, token, actor).ConfigureAwait(false);
                    } else {
                        // Without an exact session, a fresh inspection and snapshot must pick the
                        // same actor; if the candidate changed in between, nothing is terminated.
                        var recheckedSessions = await runtimes.Desktop.InspectAsync(token).ConfigureAwait(false);
                        if (recheckedSessions.Count > 1) return false;
                        var recheckedOwned = DesktopNative.Snapshot();
                        try {
                            var recheckedActor = DesktopAutoStart.FindStartupRecoveryBackend(
                                ProcessInspector.Inspect(), recheckedOwned, target, recheckedSessions.SingleOrDefault(),
                                startupPreviousApp, startupPreviousBackends,
                                DesktopNative.Same, DesktopNative.ConfirmedExited);
                            if (!DesktopNative.Equal(actor, recheckedActor)) return false;
                            token.ThrowIfCancellationRequested();
                            // A termination that cannot be verified yields false, the same as a
                            // withdrawn request.
                            if (!runtimes.Desktop.ControlRequested || !DesktopNative.TerminateVerified(actor)) return false;
                        } finally { DisposeDesktopActors(recheckedOwned); }
                    }
                    return true;
                } finally { DisposeDesktopActors(primary); }
            }
    }
}
