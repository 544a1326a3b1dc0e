/*
 * What the window's desktop-control code reads from the session client besides session states:
 * the state the desktop-control dialog paints (DesktopLifecycle), who a backend found at startup
 * belongs to (DesktopStartupOwnership), and a held handle on a managed backend that startup
 * recovery may have to end by force (ManagedDesktopHandle).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace CodexAccountSwitcher {
    /// <summary>
    /// The managed desktop as the desktop-control dialog shows it. RefreshPresentation reads the
    /// recorded sessions again, without a pipe request, and CurrentEvent is then the one whose
    /// host still runs, or null when no such session is recorded.
    /// </summary>
    public sealed class DesktopLifecycle {
        readonly Func<List<DesktopSessionState>> records;
        internal DesktopLifecycle(Func<List<DesktopSessionState>> records) { this.records = records; }
        public DesktopSessionState CurrentEvent { get; private set; }
        public void RefreshPresentation() { CurrentEvent = records().FirstOrDefault(state => DesktopNative.Same(state.Host)); }
    }

    /// <summary>
    /// UnmanagedApp: the app found running outside management when the window started still runs,
    /// so startup waits for it to quit normally. ManagedBackendUnknown: a session of this
    /// installation lost its app window while its backend still runs, so nobody knows what that
    /// backend is doing.
    /// </summary>
    public enum DesktopStartupOwnership { None, UnmanagedApp, ManagedBackendUnknown }

    /// <summary>
    /// A managed backend held open by identity and by process handle, so neither can pass to
    /// another process while it is held. Dispose releases both.
    /// </summary>
    public sealed class ManagedDesktopHandle : IDisposable {
        internal ManagedDesktopHandle(DesktopProcessIdentity identity, Process process) { Identity = identity; Process = process; }
        public DesktopProcessIdentity Identity { get; private set; }
        public Process Process { get; private set; }

        /// <summary>
        /// Gives the backend up to timeout to end by itself before it is ended by force, and
        /// throws a UserError as soon as the identity no longer names the running process.
        /// </summary>
        public void PrepareForceShutdown(TimeSpan timeout, CancellationToken cancellation) {
            Stopwatch waited = Stopwatch.StartNew();
            while (!Process.HasExited && waited.Elapsed < timeout) {
                cancellation.ThrowIfCancellationRequested();
                if (!DesktopNative.Same(Identity)) throw new UserError("舊 Codex 後端已改變，未強制結束。");
                Process.WaitForExit(250);
            }
        }

        public void Dispose() { Process.Dispose(); ProcessInspector.DisposeIdentity(Identity); }
    }
}
