/*
 * Coordinates an account switch with the desktop sessions and the editor-managed backends: it
 * waits until they are quiet, shuts them down, and later restores them. Each pass reads desktop
 * state through ReadDesktop, which stores it in desktopSnapshots, and then inspects the editor
 * client, whose process filter reads that stored copy. WaitForExitAsync polls until
 * MayBeginShutdown allows shutdown, then runs the desktop shutdown, the editor shutdown and
 * ConfirmQuietAsync in that order. Every phase adds a bounded, sanitized record to a private
 * history file. RestoreAsync and LaunchDesktopAsync undo the pauses and reopen the desktop app
 * only when a GUI was closed or a reopen is asked for.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher
{
    /// <summary>
    /// Holds per-switch state, so one instance is expected to run one wait-and-restore cycle at a
    /// time.
    /// </summary>
    public sealed class RuntimeCoordinator
    {
        private readonly ManagedRuntimeClient vscode;
        private readonly string diagnosticPath;
        /// <summary>
        /// Encoded payload of the last record that was written, used to skip identical consecutive
        /// records.
        /// </summary>
        private string lastDiagnosticKey;
        public DesktopSessionClient Desktop { get; private set; }
        public bool DesktopWasRunning { get; private set; }
        /// <summary>
        /// Set only when an older installation accepted a normal quit request. It is cleared at the
        /// start of each wait and after a relaunch, and it decides whether
        /// RestoreAfterAbortedSwitchAsync relaunches.
        /// </summary>
        private bool previousDesktopClosed;
        public bool HadManagedDesktop { get { return Desktop.HadManagedDesktop; } }
        private readonly object snapshotGate = new object();
        /// <summary>
        /// Always replaced as a whole reference under snapshotGate and never changed in place, so
        /// readers only need to copy the reference inside the lock.
        /// </summary>
        private List<DesktopSessionState> desktopSnapshots = new List<DesktopSessionState>();
        private readonly object diagnosticGate = new object();
        /// <summary>
        /// Rolling history, capped at 32 entries and 60000 encoded bytes, and guarded by
        /// diagnosticGate.
        /// </summary>
        private readonly List<object> diagnosticEvents = new List<object>();

        public RuntimeCoordinator(string storage, string home) {
            diagnosticPath = System.IO.Path.Combine(System.IO.Path.GetFullPath(storage), "integrations", "diagnostics", "switch-history.json");
            Desktop = new DesktopSessionClient(storage, home);
            // The editor client calls this filter on each inspection to drop processes owned by
            // known desktop sessions. It only sees the latest ReadDesktop result, which is why
            // every caller reads the desktop before asking the editor client.
            vscode = new ManagedRuntimeClient(storage, home, () => {
                List<DesktopSessionState> snapshots;
                lock (snapshotGate) snapshots = desktopSnapshots.ToList();
                return Desktop.FilterOwnedProcesses(ProcessInspector.Inspect(), snapshots);
            });
        }
        private async Task<List<DesktopSessionState>> ReadDesktop(CancellationToken cancellation) {
            List<DesktopSessionState> snapshot = await Desktop.InspectAsync(cancellation).ConfigureAwait(false);
            lock (snapshotGate) desktopSnapshots = snapshot;
            return snapshot;
        }
        public async Task<RuntimeInspection> InspectAsync(CancellationToken cancellation) {
            List<DesktopSessionState> desktops = await ReadDesktop(cancellation).ConfigureAwait(false);
            RuntimeInspection inspection = await vscode.InspectAsync(cancellation).ConfigureAwait(false);
            // Desktop descriptions join the editor status lines, so one Describe text covers both
            // sources.
            inspection.AdditionalStatus.AddRange(desktops.Select(s => s.Describe()));
            return inspection;
        }
        /// <summary>
        /// Shutdown is allowed only with no unmanaged processes and every desktop fully idle with
        /// all counters at zero. Managed editor sessions may be busy only when allowInterrupt is
        /// set and they have active turns. Example: idle desktops plus one editor session with Idle
        /// false and ActiveTurns 1 returns true only if allowInterrupt is set. Empty desktop and
        /// managed lists pass the Any and All checks and return true.
        /// </summary>
        internal static bool MayBeginShutdown(RuntimeInspection inspection, IList<DesktopSessionState> desktops, bool allowInterrupt) {
            if (inspection == null || desktops == null || inspection.Unmanaged.Count != 0) {
                return false;
            }
            if (desktops.Any(s => s == null || !s.Known || !s.ControlEnabled || !s.Idle || s.ActiveTurns != 0 || s.PendingRequests != 0 || s.BackgroundTerminals != 0)) {
                return false;
            }
            return inspection.Managed.All(s => s != null && s.Known && s.ControlEnabled && (s.Idle || (allowInterrupt && s.ActiveTurns > 0)));
        }

        /// <summary>
        /// Allows stopping one desktop response for later continuation. Every desktop must be
        /// known, control-enabled, transport-ready and in the running state, and every session
        /// other than the checkpoint's must be idle. Managed editor sessions may not have pending
        /// requests or background terminals.
        /// </summary>
        internal static bool MayInterruptDesktopForContinuation(
            RuntimeInspection inspection,
            IList<DesktopSessionState> desktops,
            DesktopContinuationCheckpoint checkpoint,
            bool allowVSCodeInterrupt) {
            if (checkpoint == null || inspection == null || desktops == null || inspection.Unmanaged.Count != 0) {
                return false;
            }
            var bound = desktops
                .Where(s => s != null && s.SessionId == checkpoint.SessionId && s.Generation == checkpoint.Generation)
                .ToArray();
            // The checkpoint must match exactly one session. Zero matches, or two entries with the
            // same session and generation, return false.
            if (bound.Length != 1) {
                return false;
            }
            if (desktops.Any(s =>
                s == null ||
                !s.Known ||
                !s.ControlEnabled ||
                !s.TransportReady ||
                s.State != "running" ||
                (s.SessionId != checkpoint.SessionId && (!s.Idle || s.ActiveTurns != 0 || s.PendingRequests != 0 || s.BackgroundTerminals != 0)))) {
                return false;
            }
            // Deliberately do not interrupt pending approval/tool/user input. Only the
            // requested model response may be stopped; unrelated background work stays intact.
            if (bound[0].PendingRequests != 0) {
                return false;
            }
            return inspection.Managed.All(s =>
                s != null &&
                s.Known &&
                s.ControlEnabled &&
                s.PendingRequests == 0 &&
                s.BackgroundTerminals == 0 &&
                (s.Idle || (allowVSCodeInterrupt && s.ActiveTurns > 0)));
        }

        /// <summary>
        /// Passes false for allowInterrupt, so editor turns must finish on their own.
        /// </summary>
        public Task WaitForManualExitAsync(
            Action<string> status,
            CancellationToken cancellation,
            Func<CancellationToken, Task<bool>> recoverClosedBackend = null) {
            return WaitForExitAsync(false, status, cancellation, recoverClosedBackend);
        }
        public async Task WaitForExitAsync(
            bool allowInterrupt,
            Action<string> status,
            CancellationToken cancellation,
            Func<CancellationToken, Task<bool>> recoverClosedBackend = null) {
            // Records whether the wait ended by cancellation or by any other failure, including
            // the timeout UserErrors, then rethrows the same exception.
            try {
                await WaitForExitCoreAsync(allowInterrupt, status, cancellation, recoverClosedBackend).ConfigureAwait(false);
            } catch (Exception exception) {
                RecordSwitchDiagnostic(exception is OperationCanceledException ? "cancelled" : "failed", null, null);
                throw;
            }
        }
        private async Task WaitForExitCoreAsync(
            bool allowInterrupt,
            Action<string> status,
            CancellationToken cancellation,
            Func<CancellationToken, Task<bool>> recoverClosedBackend) {
            DesktopWasRunning = false;
            previousDesktopClosed = false;
            Stopwatch overall = Stopwatch.StartNew();
            // Measures how long one unchanged recoverable desktop has stayed. It starts stopped
            // and only runs while such a desktop is seen.
            Stopwatch unconfirmedElapsed = new Stopwatch();
            DesktopSessionState previousUnconfirmed = null;
            bool desktopBackendCloseAttempted = false;
            bool oldDesktopQuitRequested = false;
            for (;;) {
                cancellation.ThrowIfCancellationRequested();
                List<DesktopSessionState> desktops = await ReadDesktop(cancellation).ConfigureAwait(false);
                RuntimeInspection inspection = await vscode.InspectAsync(cancellation).ConfigureAwait(false);
                inspection.AdditionalStatus.AddRange(desktops.Select(s => s.Describe()));
                // Runs on every 700 ms pass, but the deduplication in RecordSwitchDiagnostic
                // writes only when the sanitized state changes.
                RecordSwitchDiagnostic("waiting", inspection, desktops);
                if (inspection.Unmanaged.Any(p => p.Kind == "Desktop") || desktops.Any(s => s.OwnerExitCleanup || DesktopNative.Same(s.App))) DesktopWasRunning = true;
                // The prefix stays on while an older install was asked to quit and has not yet
                // closed.
                if (status != null) status((oldDesktopQuitRequested && !previousDesktopClosed ? "舊版 Codex 尚未接受正常退出，會繼續等待。\n" : "") + inspection.Describe());
                if (MayBeginShutdown(inspection, desktops, allowInterrupt)) break;
                // The quit request is sent once per wait. A null result means no request was made,
                // so it is tried again on the next pass. Success skips the delay and re-inspects
                // at once. Failure keeps waiting with the prefixed status.
                if (!oldDesktopQuitRequested && desktops.Any(s => s.Reason == "previousInstallationStillRunning")) {
                    // A previous-bundle desktop active turn is not interruptible/resumable across
                    // a version boundary. First reach a proven quiescent state by an authenticated
                    // normal GUI exit; never kill, uninstall, interrupt, or relaunch that request.
                    DesktopShutdownResult shutdown = await Desktop.TryQuitPreviousInstallationAsync(Installation.DesktopExe(), cancellation).ConfigureAwait(false);
                    if (shutdown != null) {
                        oldDesktopQuitRequested = true;
                        previousDesktopClosed = shutdown.Success;
                        if (shutdown.Success) continue;
                    }
                }
                // Backend recovery is tried once, only when one or two unmanaged processes remain
                // and at least one of them is of kind Desktop. If it reports success, the loop
                // re-inspects at once.
                if (!desktopBackendCloseAttempted && recoverClosedBackend != null &&
                    inspection.Unmanaged.Count > 0 && inspection.Unmanaged.Count <= 2 &&
                    inspection.Unmanaged.Any(p => p.Kind == "Desktop")) {
                    if (await recoverClosedBackend(cancellation).ConfigureAwait(false)) {
                        desktopBackendCloseAttempted = true;
                        DesktopWasRunning = true;
                        continue;
                    }
                }
                // A desktop counts as unconfirmed only when it is the single session and
                // CanRecoverOwnerExit is true. If the same session, generation and host stay that
                // way for 45 seconds (about 64 passes of 700 ms), the wait fails with a UserError.
                DesktopSessionState unconfirmed = desktops.Count == 1 && desktops[0].CanRecoverOwnerExit ? desktops[0] : null;
                if (unconfirmed == null) unconfirmedElapsed.Reset();
                else if (previousUnconfirmed == null || unconfirmed.SessionId != previousUnconfirmed.SessionId ||
                         unconfirmed.Generation != previousUnconfirmed.Generation || !DesktopSessionFiles.IdentityEquals(unconfirmed.Host, previousUnconfirmed.Host)) {
                    // A different session, generation or host identity starts the 45-second count
                    // again.
                    unconfirmedElapsed.Restart();
                }
                previousUnconfirmed = unconfirmed;
                if (unconfirmedElapsed.Elapsed >= TimeSpan.FromSeconds(45)) {
                    throw new UserError("Codex 視窗已退出，但舊後端仍未結束，帳號尚未套用。可在「進階選項」選「結束舊 Codex 後端」後重試。");
                }
                // This overall cap applies no matter which blocker is shown.
                if (overall.Elapsed >= TimeSpan.FromMinutes(5)) {
                    throw new UserError("等待相關對話或背景工作超過 5 分鐘，帳號尚未套用。請確認畫面列出的來源。");
                }
                await Task.Delay(700, cancellation).ConfigureAwait(false);
            }
            // Strict order after approval: shut down the desktop, refresh the snapshot so the
            // editor filter sees the post-exit desktop state, shut down the editor, then prove
            // quiet.
            RecordSwitchDiagnostic("shutdown", null, null);
            await Desktop.WaitForExitAsync(status, cancellation).ConfigureAwait(false);
            await ReadDesktop(cancellation).ConfigureAwait(false);
            await vscode.WaitForExitAsync(allowInterrupt, status, cancellation).ConfigureAwait(false);
            await ConfirmQuietAsync(cancellation).ConfigureAwait(false);
            RecordSwitchDiagnostic("quiesced", null, null);
        }
        /// <summary>
        /// Swallows every exception, so a history write can never break or cancel a switch.
        /// </summary>
        private void RecordSwitchDiagnostic(string phase, RuntimeInspection inspection, IList<DesktopSessionState> desktops) {
            try {
                object payload = CreateSwitchDiagnostic(phase, inspection, desktops);
                string encoded = Json.Encode(payload);
                lock (diagnosticGate) {
                    // lastDiagnosticKey is updated only after a successful write, so a failed
                    // write is tried again with the next identical payload.
                    if (encoded == lastDiagnosticKey) return;
                    diagnosticEvents.Add(new { utc = DateTimeOffset.UtcNow.ToString("o"), status = payload });
                    while (diagnosticEvents.Count > 32) diagnosticEvents.RemoveAt(0);
                    // Drops the oldest events until the whole file encodes under 60000 UTF-8
                    // bytes, but always keeps the newest event even if it alone is larger.
                    while (diagnosticEvents.Count > 1 && Encoding.UTF8.GetByteCount(Json.Encode(new { version = 1, events = diagnosticEvents.ToArray() })) > 60000)
                        diagnosticEvents.RemoveAt(0);
                    DesktopSessionFiles.CreatePrivate(System.IO.Path.GetDirectoryName(diagnosticPath));
                    DesktopSessionFiles.Write(diagnosticPath, new {
                        version = 1,
                        events = diagnosticEvents.ToArray()
                    });
                    lastDiagnosticKey = encoded;
                }
            } catch { }
        }
        /// <summary>
        /// Only allowlisted phase, state, reason and kind strings pass through; anything else
        /// becomes "other", or "Unknown" for kinds. Records hold flags and counts but no session
        /// ids, and each list is capped at 64 entries.
        /// </summary>
        internal static object CreateSwitchDiagnostic(string phase, RuntimeInspection inspection, IList<DesktopSessionState> desktops) {
            string[] phases = { "waiting", "shutdown", "quiesced", "restoring", "restored", "failed", "cancelled" };
            string[] reasons = { "initializing", "runtimeQueryUnavailable", "runtimeChangedDuringQuery", "desktopConversationLoading", "desktopResponseUnavailable", "desktopTransportDisconnected", "previousInstallationStillRunning", "desktopMetadataUnavailable", "localWorkPolicyChanged", "desktopStatusTimeout", "desktopStatusRejected", "desktopStatusUnavailable", "desktopQuiescenceProofLost", "backendExitedUnexpectedly", "ownerExitedWithUnconfirmedNormalBackendExit" };
            string[] states = { "running", "starting", "unknown", "orphaned", "prepared", "preparing", "quiesced", "committing", "closingApp", "recoveryRequired", "ownerExitCleanup", "exited" };
            string[] kinds = { "Desktop", "VSCode", "OtherIde", "CLI", "Unknown", "Integration" };
            return new {
                phase = phases.Contains(phase) ? phase : "other",
                unmanaged = inspection == null ? null : inspection.Unmanaged.GroupBy(p => kinds.Contains(p.Kind) ? p.Kind : "Unknown").Select(g => new { kind = g.Key, count = g.Count() }).ToArray(),
                desktops = desktops == null ? null : desktops.Take(64).Select(s => new { state = states.Contains(s.State) ? s.State : "other", s.Generation, s.Known, s.Idle, s.ControlEnabled, s.TransportReady, s.ActiveTurns, s.PendingRequests, s.BackgroundTerminals, reason = s.Reason == null ? null : (reasons.Contains(s.Reason) ? s.Reason : "other") }).ToArray(),
                vscode = inspection == null ? null : inspection.Managed.Take(64).Select(s => new { s.Known, s.Idle, s.ControlEnabled, s.ActiveTurns, s.PendingRequests, s.BackgroundTerminals }).ToArray()
            };
        }

        public async Task ConfirmQuietAsync(CancellationToken cancellation) {
            // Quiescence is a multi-step proof, not a single boolean refresh. A backend can
            // appear between two reads, and a client can acquire a concurrent response only
            // after that client observed an idle state. Accept only a repeated idle envelope.
            await Desktop.ConfirmQuietAsync(cancellation).ConfigureAwait(false);
            // Refreshes the snapshot so the editor check filters against the desktop state just
            // confirmed. The final desktop check catches a desktop backend that appears while the
            // editor is being checked.
            await ReadDesktop(cancellation).ConfigureAwait(false);
            await vscode.ConfirmQuietAsync(cancellation).ConfigureAwait(false);
            await Desktop.ConfirmQuietAsync(cancellation).ConfigureAwait(false);
        }
        public bool CredentialProcessesRunning() {
            // UI callers call this before starting a protected attempt.  Synchronous wrappers may
            // never block on Task.Result while the UI thread owns it; their asynchronous work would
            // then lose its only way back to the dispatcher and surface an unrelated thread error.
            try {
                // Blocks the caller until the desktop check and inspection finish, then stores the
                // snapshot the same way ReadDesktop does.
                Task.Run(() => Desktop.ConfirmQuietAsync(CancellationToken.None)).GetAwaiter().GetResult();
                List<DesktopSessionState> snapshot = Task.Run(() => Desktop.InspectAsync(CancellationToken.None)).GetAwaiter().GetResult();
                lock (snapshotGate) desktopSnapshots = snapshot;
                return Desktop.CredentialProcessesRunning() || vscode.CredentialProcessesRunning();
            } catch { return true; }
        }
        public async Task RestoreAsync() {
            RecordSwitchDiagnostic("restoring", null, null);
            Exception first = null;
            // The editor restore still runs when the desktop restore throws. Only the first
            // exception is kept, and it is reported as one generic UserError.
            try { await Desktop.RestoreAsync().ConfigureAwait(false); } catch (Exception exception) { first = exception; }
            try { await vscode.RestoreAsync().ConfigureAwait(false); } catch (Exception exception) { if (first == null) first = exception; }
            if (first != null) throw new UserError("程式恢復未完成。請檢查桌面整合或重新載入 VS Code；沒有重送聊天訊息。");
            // The snapshot refresh and the "restored" record happen only when both restores
            // succeed.
            await ReadDesktop(CancellationToken.None).ConfigureAwait(false);
            RecordSwitchDiagnostic("restored", null, null);
        }
        public async Task RestoreDetectedAsync(CancellationToken cancellation) {
            Exception first = null;
            // Same collect-then-throw pattern as RestoreAsync, but with cancellation and no
            // history records.
            try { await Desktop.RestoreDetectedAsync(cancellation).ConfigureAwait(false); } catch (Exception exception) { first = exception; }
            try { await vscode.RestoreDetectedAsync(cancellation).ConfigureAwait(false); } catch (Exception exception) { if (first == null) first = exception; }
            if (first != null) throw new UserError("部分暫停中的程式尚未恢復，請依來源正常 Quit／重新載入後再試。");
            await ReadDesktop(cancellation).ConfigureAwait(false);
        }
        public async Task LaunchDesktopAsync(string executable) {
            // Launches only when no managed desktop existed. It uses the desktop integration when
            // control was requested and enables it first if needed; otherwise it starts the
            // executable directly.
            if (!HadManagedDesktop) {
                // A restored unmanaged instance (including the even older legacy installation)
                // is a logged-out inactive session and remains closed. Open the selected
                // installation with the requested account instead of re-entering that session.
                if (Desktop.ControlRequested) {
                    if (Desktop.Enabled) await Desktop.LaunchIfEnabledAsync(executable, CancellationToken.None).ConfigureAwait(false);
                    else await Desktop.EnableAndLaunchAsync(executable, CancellationToken.None).ConfigureAwait(false);
                }
                else Installation.Launch(executable);
                // A successful relaunch reopens any session intentionally closed during the restart.
                previousDesktopClosed = false;
            }
        }
        public async Task RestoreAfterAbortedSwitchAsync(string executable, bool reopenUnmanagedDesktop = false) {
            // If RestoreAsync throws, nothing is launched.
            await RestoreAsync().ConfigureAwait(false);
            // A GUI exit is not speculative backend closure. If no IPC close was attempted,
            // the same running GUI must remain untouched and no second desktop is launched.
            if (previousDesktopClosed || reopenUnmanagedDesktop) await LaunchDesktopAsync(executable).ConfigureAwait(false);
        }
        /// <summary>
        /// The process that owns these runtimes and their pauses: this Roster.
        /// </summary>
        internal readonly int leaseOwner = Process.GetCurrentProcess().Id;
        /// <summary>
        /// With capture, reads the desktop sessions into the snapshot the editor client filters
        /// with; without, brings back every session and editor runtime found paused.
        /// </summary>
        public Task Sync(bool capture) {
            return capture ? ReadDesktop(CancellationToken.None) : RestoreDetectedAsync(CancellationToken.None);
        }
    }
}
