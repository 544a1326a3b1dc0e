/*
 * Waits for blocking processes to clear before the first enable, polls until a recovered desktop
 * session reports ready, and shuts a session down as a transaction. The shutdown has phases:
 * freeze admission, prepare every active member, commit each one, ask the app to close, then
 * confirm the whole process family has exited. Each phase is persisted through a stage string. All
 * transaction state is read and changed under the Admission lock. A failure before any commit is
 * rolled back; a failure after a commit leaves the session marked for recovery.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher
{
    /// <summary>
    /// The caller owns cancellation; this class only turns a timeout or an unreadable process list
    /// into a UserError.
    /// </summary>
    internal static class DesktopFirstEnableWaiter
    {
        /// <summary>
        /// Returns only after two reads, separated by quietPeriod, both find no blockers. A null
        /// list from read aborts the wait, and the total wait is capped by maxWait.
        /// </summary>
        internal static async Task WaitAsync(Func<Task<System.Collections.Generic.List<ProcessBlocker>>> read, Action<string> status, CancellationToken cancellation, TimeSpan pollDelay, TimeSpan quietPeriod, TimeSpan maxWait)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // The check runs after every await, so a slow read or delay cannot quietly run past
            // maxWait.
            Action ensureWithinLimit = delegate
            {
                if (clock.Elapsed >= maxWait) { throw new UserError("等待 Codex 退出已超過 5 分鐘。請檢查畫面列出的程序後，再按「開啟 Codex」。"); }
            };
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                ensureWithinLimit();
                var blockers = await read().ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                ensureWithinLimit();
                if (blockers == null) { throw new UserError("無法確認背景程序，已停止首次啟用。"); }
                if (blockers.Count == 0)
                {
                    if (status != null) { status("首次啟用：正在確認相關程序已穩定退出… 可按「取消」。"); }
                    // The quiet period guards against processes that exit and then respawn. If
                    // Task.Delay is cancelled, it throws an OperationCanceledException to the
                    // caller.
                    await Task.Delay(quietPeriod, cancellation).ConfigureAwait(false);
                    ensureWithinLimit();
                    blockers = await read().ConfigureAwait(false);
                    cancellation.ThrowIfCancellationRequested();
                    ensureWithinLimit();
                    if (blockers == null) { throw new UserError("無法確認背景程序，已停止首次啟用。"); }
                    // If the second read finds blockers again, control falls through to the status
                    // message with that newer list and waits another pollDelay.
                    if (blockers.Count == 0)
                    {
                        if (status != null) { status("相關程序已退出，正在自動啟用並開啟受管桌面…"); }
                        cancellation.ThrowIfCancellationRequested(); ensureWithinLimit();
                        break;
                    }
                }
                // A non-empty list is reported on every poll, so the user keeps seeing which
                // processes still block.
                if (status != null) { status(Message(blockers)); }
                ensureWithinLimit();
                await Task.Delay(pollDelay, cancellation).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The guidance shown while blockers remain: the quit request followed by one line for
        /// each kind of process actually listed.
        /// </summary>
        internal static string Message(System.Collections.Generic.List<ProcessBlocker> blockers)
        {
            return "首次啟用已排隊等待。請現在從 Codex 選單選「結束 ChatGPT / Quit」。\n請保持切換器開啟；程序退出後會自動開啟受管桌面，不必先手動重開 App。可按「取消」。\n" + ProcessInspector.Describe(blockers);
        }
    }

    internal static class DesktopRecoveryReadiness
    {
        /// <summary>
        /// Every condition must hold. Example: the right session and Generation 5 against a minimum
        /// of 4, but with RecoveryAccepted false, is still not ready.
        /// </summary>
        internal static bool Ready(DesktopSessionState state, string sessionId, int minimumGeneration)
        {
            return state != null && state.SessionId == sessionId && state.Generation >= minimumGeneration && state.Known && state.ControlEnabled && state.State == "running" && state.RecoveryAccepted;
        }

        /// <summary>
        /// Returns true once ready and false once control is revoked, either by enabled() or by a
        /// fresh status of this session reporting control disabled; both remove sessionId from
        /// touched. Passing the limit throws a UserError and keeps the marker, and cancellation
        /// from the caller's token is rethrown.
        /// </summary>
        internal static async Task<bool> WaitAsync(System.Collections.Generic.HashSet<string> touched, string sessionId, int minimumGeneration, Func<bool> enabled, Func<CancellationToken, Task<DesktopSessionState>> readFreshStatus, TimeSpan limit, TimeSpan pollDelay, CancellationToken cancellation)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // The linked token also fires after limit, so a hung status read is cut off at the
            // deadline.
            using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                deadline.CancelAfter(limit);
                while (clock.Elapsed < limit)
                {
                    cancellation.ThrowIfCancellationRequested();
                    DesktopSessionState state = null;
                    // Read errors, including a cancel caused only by the deadline, leave state
                    // null so the loop keeps polling. Only the caller's own cancellation escapes.
                    try { state = await readFreshStatus(deadline.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { cancellation.ThrowIfCancellationRequested(); }
                    catch (Exception) { }
                    cancellation.ThrowIfCancellationRequested();
                    // A fresh status of this session that reports control disabled also stops the
                    // wait, even when the local enabled flag is still true.
                    if (!enabled() || (state != null && state.SessionId == sessionId && !state.ControlEnabled))
                    {
                        touched.Remove(sessionId);
                        return false;
                    }
                    if (clock.Elapsed >= limit || deadline.IsCancellationRequested) { break; }
                    if (Ready(state, sessionId, minimumGeneration))
                    {
                        touched.Remove(sessionId);
                        return true;
                    }
                    if (clock.Elapsed >= limit || deadline.IsCancellationRequested) { break; }
                    // The delay uses the deadline token, so a limit reached during the sleep ends
                    // the loop at once instead of after a full pollDelay.
                    try { await Task.Delay(pollDelay, deadline.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        break;
                    }
                }
            }
            throw new UserError("桌面恢復已接受，但尚未確認準備完成；工作階段已保留，可稍後重新檢查。");
        }
    }

    internal sealed class DesktopSessionTransaction
    {
        /// <summary>
        /// Total time, in milliseconds, for the prepare and commit phases. Each step needs at least
        /// 100 ms of it left before it starts.
        /// </summary>
        internal const int GracefulShutdownBudgetMs = 90000;
        internal int Generation = 0;
        /// <summary>
        /// Volatile so readers outside the lock see a freeze; writes still happen under Admission.
        /// </summary>
        internal volatile bool Frozen = false;
        /// <summary>
        /// Set just before the first member commit. From then on, failures can no longer be rolled
        /// back.
        /// </summary>
        internal bool EofCommitted = false;
        internal string Reason = null;
        internal Func<bool> Enabled;
        internal Func<bool> AppGone;
        internal Func<DesktopShutdownResult> Shutdown;
        internal Action Freeze;
        internal Action Unfreeze;
        internal Action Persist;
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. Example: a Frequency of 10,000,000 and a
        /// timestamp of 25,000,000 give 2500.
        /// </summary>
        internal Func<long> MonotonicMilliseconds = delegate { return (long)(System.Diagnostics.Stopwatch.GetTimestamp() * (1000.0 / System.Diagnostics.Stopwatch.Frequency)); };
        /// <summary>
        /// Monitor locks are re-entrant, so Admit and the generation-checked Quiesce can call other
        /// locked members on the same thread.
        /// </summary>
        internal readonly object Admission = new object();
        /// <summary>
        /// Retired members stay in the list, so the cap of 128 counts every member ever admitted,
        /// while the cap of 16 counts only active ones.
        /// </summary>
        internal readonly System.Collections.Generic.List<IDesktopSessionMember> Members = new System.Collections.Generic.List<IDesktopSessionMember>();
        internal string Stage = "starting";

        internal bool CanAdmitMember()
        {
            lock (Admission)
            {
                return !Frozen && !EofCommitted && Members.Count < 128 && Members.Count(m => !m.Retired) < 16 && !Members.Any(m => !m.Retired && m.Disconnected);
            }
        }

        internal void NoteDisconnectedMember(IDesktopSessionMember member)
        {
            lock (Admission)
            {
                // Only the running and starting stages move to orphaned. A disconnect during
                // preparing or committing is left to the shutdown path.
                if (member != null && member.Disconnected && !member.Retired && Members.Contains(member) && (Stage == "running" || Stage == "starting"))
                {
                    Stage = "orphaned";
                }
            }
        }

        internal bool FinishOrphanRecovery()
        {
            lock (Admission)
            {
                // Recovery is refused while any active member is still disconnected, or once
                // shutdown has frozen the session or committed.
                if (Stage != "orphaned" || Frozen || EofCommitted || Members.Any(m => !m.Retired && m.Disconnected)) { return false; }
                // With no active members left, the stage goes back to starting instead of running.
                Stage = Members.Any(m => !m.Retired) ? "running" : "starting";
                return true;
            }
        }

        internal bool Admit(IDesktopSessionMember member)
        {
            lock (Admission) {
                if (!CanAdmitMember()) { return false; }
                // Each admission bumps Generation, which Quiesce uses to detect membership that
                // changed under it.
                Members.Add(member); Generation++; EofCommitted = false; Stage = "running";
                if (Persist != null) Persist();
                return true;
            }
        }

        /// <summary>
        /// Enabled, AppGone, Shutdown, Freeze, Unfreeze and Persist are called here without null
        /// checks, so they must be set first. The Admission lock is held for the whole run,
        /// including the up-to-7-second exit wait, so admissions block until it ends.
        /// </summary>
        internal bool Quiesce(Func<bool> alive)
        {
            lock (Admission) {
                Func<bool> mayContinue = null;
                long began = MonotonicMilliseconds();
                // Example: 30,000 ms elapsed leaves 60,000. An elapsed time that is negative or at
                // least 90,000 gives 0, which fails the next 100 ms check.
                Func<int> remaining = delegate
                {
                    long elapsed = MonotonicMilliseconds() - began;
                    return (elapsed >= 0 && elapsed < GracefulShutdownBudgetMs) ?
                           GracefulShutdownBudgetMs - (int)elapsed : 0;
                };
                if (!Enabled() || !alive()) return false;
                // Calling again after success is idempotent. It returns true only while all
                // members are still retired and the app is still gone.
                if (Stage == "quiesced") return Members.All(m => m.Retired) && AppGone();
                if (Stage != "running" && Stage != "orphaned" && Stage != "prepared") return false;
                // Busy or unknown work stops Close before anything is frozen or prepared.
                if (Members.Any(m => !m.Retired && !DesktopSessionFiles.Quiet(m.Status()))) return false;
                bool previous = Frozen; string previousStage = Stage;
                Frozen = true; Freeze();
                int generation = Generation;
                // The snapshot fixes which members are prepared. A later difference in count or
                // Generation cancels before any commit.
                var snapshot = Members.ToArray();
                Stage = "preparing"; Persist();
                var prepared = new System.Collections.Generic.List<IDesktopSessionMember>();
                try
                {
                    foreach (var m in snapshot.Where(x => !x.Retired))
                    {
                        if (!Enabled() || !alive() || remaining() < 100) { throw new OperationCanceledException(); }
                        var p = m.Prepare(); prepared.Add(m);
                        // The member is added to prepared before its result is checked, so a
                        // member that reports busy still gets Unprepare on rollback.
                        if (!DesktopSessionFiles.Quiet(p) || !DesktopSessionFiles.Flag(p, "prepared")) throw new IOException("Desktop member is busy or unknown.");
                    }
                    if (!Enabled() || !alive() || remaining() < 100 || generation != Generation || snapshot.Length != Members.Count) throw new OperationCanceledException();
                    Stage = "prepared"; Persist();
                    // The commits share one normal runtime shutdown budget, within what is left of
                    // the whole one.
                    long committing = MonotonicMilliseconds(); int shutdown = (int)DesktopRuntimeHost.NormalRuntimeShutdownBudget.TotalMilliseconds;
                    Func<int> left = delegate { long spent = MonotonicMilliseconds() - committing; return Math.Min(remaining(), spent >= 0 && spent < shutdown ? shutdown - (int)spent : 0); };
                    foreach (var m in prepared)
                    {
                        if (!Enabled() || !alive() || left() < 100) { throw new OperationCanceledException(); }
                        Stage = "committing"; Persist(); EofCommitted = true;
                        var bounded = m as IDesktopSessionBoundedCommit;
                        // The guard delegate is built once and reused for every bounded commit. It
                        // also receives the budget left at that moment.
                        var c = bounded != null ? bounded.CommitForShutdown(mayContinue ?? (mayContinue = () => Enabled() && alive() && left() >= 100), left()) : m.Commit();
                        // A commit counts only when its result is quiet, reports state quiesced,
                        // and the member now reads as retired.
                        if (!DesktopSessionFiles.Quiet(c) || DesktopSessionFiles.Text(c, "state") != "quiesced" || !m.Retired) throw new IOException("Owned backend EOF/exit0 was not confirmed.");
                    }
                    if (!snapshot.All(m => m.Retired) || generation != Generation || !Enabled() || !alive()) throw new IOException("Desktop membership or authorization changed.");
                    Stage = "closingApp"; Persist();
                    var cooperative = Shutdown();
                    if (!cooperative.Success || cooperative.ExitCode != 0) throw new IOException("Desktop App refused cooperative shutdown or exit0 was not confirmed.");
                    var familyDeadline = System.Diagnostics.Stopwatch.StartNew();
                    while (Enabled() && !AppGone() && familyDeadline.ElapsedMilliseconds < 7000) Thread.Sleep(50);
                    if (!Enabled() || !AppGone()) throw new IOException("Desktop process family exit was not confirmed.");
                    Stage = "quiesced"; Reason = null; Persist(); return true;
                }
                catch (Exception ex)
                {
                    // Rollback is allowed only when nothing has committed and no prepared member
                    // retired. Otherwise member state cannot be restored.
                    if (!EofCommitted && !prepared.Any(m => m.Retired))
                    {
                        foreach (var m in prepared) { try { m.Unprepare(); } catch { } }
                        // Unfreeze runs only when this call did the freezing, so a freeze that was
                        // already in place stays.
                        Frozen = previous; if (!previous) Unfreeze();
                        Stage = previousStage;
                    }
                    else
                    {
                        Stage = "recoveryRequired";
                    }
                    // The reason depends only on the exception type, so a cancel also records
                    // cancelledBeforeEof when it comes after a commit.
                    Reason = ex is OperationCanceledException ? "cancelledBeforeEof" : "normalCloseUnconfirmed"; Persist(); return false;
                }
            }
        }

        /// <summary>
        /// Checks Generation under the lock before delegating, so a caller's view of membership
        /// cannot go stale between the check and the start of shutdown.
        /// </summary>
        internal bool Quiesce(Func<bool> alive, int expectedGeneration)
        {
            lock (Admission)
            {
                if (Generation != expectedGeneration) { return false; }
                return Quiesce(alive);
            }
        }

        internal void CancelBeforeEof()
        {
            lock(Admission){
                // Once a commit has started, cancelling is a no-op; the transaction can only go on
                // to quiesced or to recoveryRequired.
                if(EofCommitted)return;
                // Unprepare runs on every member, not only prepared ones, and any exception it
                // throws is not caught here.
                foreach(var m in Members)m.Unprepare();
                Frozen=false;Unfreeze();Stage="running";Reason=null;Persist();
            }
        }
    }
}
