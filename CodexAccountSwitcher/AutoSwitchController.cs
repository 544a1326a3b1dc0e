/*
 * Runs one quota-driven account switch at a time over delegates supplied by an AutoSwitchHost.
 * TickAsync starts a RunAsync flight, and RunAttemptAsync then moves through several steps: it
 * checks the current account's usage, picks the first available saved account in priority order,
 * lets the host prepare a continuation, waits for the runtimes to exit, prepares and commits the
 * new login, relaunches, and optionally continues the conversation. Between every awaited step it
 * re-reads the login and the account list and gives up if either has changed. The flags in Attempt
 * record how far the run got, so RunAsync's cleanup knows whether to restore runtimes or cancel a
 * continuation. StopAsync and the commit step share the gate lock, so a stop either lands before
 * the commit or after it, never in the middle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Web.Script.Serialization;

namespace CodexAccountSwitcher {
    /// <summary>
    /// Delegates that are null on the host are optional and skipped where used. The constructor
    /// demands only the ones the switch path cannot do without.
    /// </summary>
    public sealed class AutoSwitchController {
        /// <summary>
        /// Passed with the current time to AccountUsage.GetAvailability, so every availability
        /// check is made against this age limit.
        /// </summary>
        private static readonly TimeSpan MaxUsageAge = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Progress flags for one run. RunAsync's finally reads them to decide on cleanup:
        /// WaitStarted without both Committed and LaunchCompleted restores runtimes, and
        /// ContinuationStarted without ContinuationCompleted cancels the continuation.
        /// </summary>
        private sealed class Attempt {
            public bool WaitStarted;
            public bool Committed;
            public bool LaunchCompleted;
            public bool ContinuationStarted;
            public bool ContinuationCompleted;
            public bool QuotaRecovery;
            public string SourceId;
            public string CandidateId;
        }

        /// <summary>
        /// Guards enabled, running, stopRequests, flight and cancellation. The public State
        /// properties are written without it by SetState.
        /// </summary>
        private readonly object gate = new object();
        private readonly AutoSwitchHost host;
        private bool enabled;
        private bool running;
        /// <summary>
        /// A counter rather than a flag, so overlapping StopAsync calls each keep Enable blocked
        /// until the last one finishes.
        /// </summary>
        private int stopRequests;
        /// <summary>
        /// The single in-progress run; TickAsync hands this same task back while it is unfinished.
        /// </summary>
        private Task flight;
        private CancellationTokenSource cancellation;

        public bool Enabled { get { lock (gate) return enabled; } }
        public bool IsRunning { get { lock (gate) return running; } }
        public AutoSwitchState State { get; private set; }
        public string CurrentAccountId { get; private set; }
        public string CandidateAccountId { get; private set; }
        public string StatusMessage { get; private set; }
        /// <summary>
        /// Raised from SetState, which after ConfigureAwait(false) may run on a thread-pool thread
        /// rather than the UI thread.
        /// </summary>
        public event Action Changed;

        public AutoSwitchController(AutoSwitchHost host) {
            if (host == null || host.ReadCurrent == null || host.ReadAccounts == null
                || host.QueryUsage == null || host.WaitForRuntimeExit == null
                || host.ConfirmRuntimeQuiet == null || host.PrepareApply == null
                || host.Launch == null) {
                throw new ArgumentException("The automatic switch host is incomplete.", "host");
            }
            this.host = host;
            State = AutoSwitchState.Disabled;
            StatusMessage = "自動切換已停用。";
        }

        /// <summary>
        /// Throws UserError while any StopAsync is still pending or a flight is unfinished, so a
        /// new run cannot overlap its own cleanup.
        /// </summary>
        public void Enable() {
            lock (gate) {
                if (stopRequests > 0 || (flight != null && !flight.IsCompleted)) {
                    throw new UserError("請等待目前操作停止後，再啟用自動切換。");
                }
                enabled = true;
            }
            SetState(AutoSwitchState.Monitoring, "自動切換已啟用，等待檢查目前帳號。", null, null);
        }

        /// <summary>
        /// Calling this when a run is already active, or when disabled, starts nothing; it returns
        /// the active flight or a completed task.
        /// </summary>
        public Task TickAsync() {
            lock (gate) {
                if (!enabled) return Task.FromResult<object>(null);
                if (flight != null && !flight.IsCompleted) return flight;
                cancellation = new CancellationTokenSource();
                running = true;
                flight = RunAsync(cancellation);
                return flight;
            }
        }

        /// <summary>
        /// Pass true for preserveUnclaimedQuotaWait to leave a host-side quota wait running after
        /// monitoring stops.
        /// </summary>
        public async Task StopAsync(bool preserveUnclaimedQuotaWait = false) {
            Task active;
            CancellationTokenSource source;
            lock (gate) {
                enabled = false;
                ++stopRequests;
                active = flight;
                source = cancellation;
            }
            try {
                // The Stopping state is only shown when there is an unfinished run to wait for.
                if (active != null && !active.IsCompleted) SetState(AutoSwitchState.Stopping, "正在停止自動切換並完成清理…", CurrentAccountId, CandidateAccountId);
                bool cancelFailed = false;
                if (source != null) {
                    // An ObjectDisposedException here only means the flight already finished and
                    // disposed the source, so it is not counted as a failure.
                    try { source.Cancel(); }
                    catch (ObjectDisposedException) { }
                    catch (Exception) { cancelFailed = true; }
                }
                // Waits for RunAsync's own cleanup (runtime restore, continuation cancel) before
                // the final state is set.
                if (active != null) await active.ConfigureAwait(false);
                if (!preserveUnclaimedQuotaWait && host.CancelQuotaWait != null) {
                    try { await host.CancelQuotaWait().ConfigureAwait(false); }
                    catch { cancelFailed = true; }
                }
                // A Faulted state left by the run is kept, not overwritten with Disabled.
                if (cancelFailed) SetState(AutoSwitchState.Faulted, "取消處理發生錯誤，自動切換已停用。請確認相關程式狀態。", null, null);
                else if (State != AutoSwitchState.Faulted) SetState(AutoSwitchState.Disabled, "自動切換已停用。", null, null);
            } finally {
                // Done in finally so Enable is unblocked even if awaiting the flight throws.
                lock (gate) --stopRequests;
            }
        }

        private async Task RunAsync(CancellationTokenSource source) {
            // Yields so that the attempt body runs after TickAsync has released the gate and
            // stored flight, not synchronously inside the lock.
            await Task.Yield();
            var attempt = new Attempt();
            string message = "等待下次檢查目前帳號。";
            bool fault = false;
            try {
                message = await RunAttemptAsync(attempt, source.Token).ConfigureAwait(false);
            } catch (OperationCanceledException) {
                lock (gate) enabled = false;
                message = "自動切換已取消。";
            } catch (Exception ex) {
                // A ContinuationCaptureDeferred thrown before the runtime wait began is not a
                // fault. ContinuationStarted is cleared so the host continuation is not cancelled,
                // and enabled stays on so the next tick retries.
                if (ex is ContinuationCaptureDeferred && !attempt.WaitStarted) {
                    attempt.ContinuationStarted = false;
                    message = ex.Message;
                } else {
                    lock (gate) enabled = false;
                    fault = true;
                    message = attempt.Committed && attempt.LaunchCompleted ? "Codex 已重開，但自動續聊尚未確認；已停止自動送出，請檢查原對話。" : "自動切換未完成，已停用。請確認登入與相關程式後手動重新啟用。";
                }
            } finally {
                try {
                    // Once runtimes were asked to exit, anything short of a committed login plus a
                    // completed relaunch brings them back.
                    if (attempt.WaitStarted && (!attempt.Committed || !attempt.LaunchCompleted) && host.RestoreRuntimes != null) {
                        try { await host.RestoreRuntimes().ConfigureAwait(false); }
                        catch (Exception) { lock (gate) enabled = false; fault = true; message = "相關程式未能恢復，自動切換已停用。請手動開啟程式並確認帳號。"; }
                    }
                    if (attempt.ContinuationStarted && !attempt.ContinuationCompleted && host.CancelContinuation != null) {
                        try { await host.CancelContinuation().ConfigureAwait(false); }
                        catch { lock (gate) enabled = false; fault = true; message = "自動續聊狀態尚未確認，已停止自動送出；請檢查原對話。"; }
                    }
                } finally {
                    // Clears the shared source only if it is still this run's own, then disposes
                    // it. The dispose is why StopAsync tolerates ObjectDisposedException.
                    lock (gate) {
                        if (ReferenceEquals(cancellation, source)) cancellation = null;
                        running = false;
                        source.Dispose();
                    }
                }
                // Faulted wins; otherwise an enabled controller shows WaitingForQuota while the host
                // reports a wait source, else Monitoring. The account shown is the candidate after
                // a commit, otherwise the source.
                SetState(fault ? AutoSwitchState.Faulted : Enabled ? QuotaWaitSource() == null ? AutoSwitchState.Monitoring : AutoSwitchState.WaitingForQuota : AutoSwitchState.Disabled,
                    message, attempt.Committed ? attempt.CandidateId : attempt.SourceId, null);
            }
        }

        /// <summary>
        /// Returns a status message for every non-switch outcome. It throws on cancellation and on
        /// failures, which RunAsync turns into cleanup and state.
        /// </summary>
        private async Task<string> RunAttemptAsync(Attempt attempt, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            Account current = ReadCurrent();
            List<Account> ordered = ReadAccounts();
            string quotaWait = QuotaWaitSource();
            // A pending quota wait is only valid while the same saved account is still logged in;
            // otherwise it is cancelled.
            if (quotaWait != null && (!ValidAccount(current) || current.Id != quotaWait || Find(ordered, quotaWait) == null)) {
                if (host.CancelQuotaWait != null) await host.CancelQuotaWait().ConfigureAwait(false);
                return "目前登入或已儲存帳號已變更，已取消等待額度續跑。";
            }
            if (!ValidAccount(current) || Find(ordered, current.Id) == null) return "目前登入不是已儲存帳號，等待下次檢查。";
            attempt.QuotaRecovery = quotaWait != null;
            attempt.SourceId = current.Id;
            SetState(AutoSwitchState.CheckingCurrent, "正在檢查目前帳號額度…", current.Id, null);
            AccountUsage currentUsage = await QueryAsync(current, token).ConfigureAwait(false);
            if (!StillCurrent(current.Id)) return "目前登入已變更，等待下次重新檢查。";
            // In quota recovery, an unconfirmed (Unknown) current reading means keep waiting. Any
            // other reading continues to the candidate scan.
            if (attempt.QuotaRecovery && Availability(currentUsage) == UsageAvailability.Unknown) return "等待額度重置：目前帳號額度尚未確認，稍後重新查詢。";
            // Normal mode switches only when the current account is paused or confirmed Exhausted.
            // An Unknown reading (for example a failed query) keeps the current login.
            if (!attempt.QuotaRecovery && !Paused(current.Id) && Availability(currentUsage) != UsageAvailability.Exhausted) {
                return Availability(currentUsage) == UsageAvailability.Available ? "目前帳號仍有額度，繼續使用。" : "目前帳號額度未知，等待下次檢查。";
            }

            Account selected = null;
            AccountUsage selectedUsage = null;
            // Scans in saved priority order. In normal mode the current account is skipped and
            // lower entries are still tried. In recovery the scan stops at the current account, so
            // only higher-priority accounts or the current one itself can be chosen. For the order
            // A, B, C with B current, normal mode tries A then C, while recovery tries A and then
            // takes B only if B is available.
            foreach (Account candidate in ordered) {
                token.ThrowIfCancellationRequested();
                if (!ValidAccount(candidate) || Paused(candidate.Id)) continue;
                if (candidate.Id == current.Id) {
                    if (!attempt.QuotaRecovery) continue;
                    if (Availability(currentUsage) == UsageAvailability.Available) { selected = current; selectedUsage = currentUsage; }
                    break;
                }
                // Re-reads before each network query so a login or list change made meanwhile ends
                // the scan.
                if (!StillCurrent(current.Id) || !SameCandidates(ordered, ReadAccounts(), current.Id)) return "登入或帳號順序已變更，等待下次重新檢查。";
                SetState(AutoSwitchState.CheckingCandidate, "正在依優先順序檢查候選帳號…", current.Id, candidate.Id);
                AccountUsage usage = await QueryAsync(candidate, token).ConfigureAwait(false);
                if (Availability(usage) == UsageAvailability.Available) { selected = candidate; selectedUsage = usage; break; }
            }
            if (selected == null) {
                if (!StillCurrent(current.Id) || !SameCandidates(ordered, ReadAccounts(), current.Id)) return "登入或帳號順序已變更，等待下次重新檢查。";
                // With no candidate, the host may start a quota wait. That happens only in
                // recovery or when the current account is confirmed Exhausted, and only if the
                // host returns true.
                if (host.ObserveQuotaWait != null && (attempt.QuotaRecovery || Availability(currentUsage) == UsageAvailability.Exhausted) && await host.ObserveQuotaWait(current, token).ConfigureAwait(false)) {
                    token.ThrowIfCancellationRequested();
                    return "等待額度重置：原對話因額度用完而中止；每 60 秒檢查較高順位及目前帳號，恢復後續跑。";
                }
                return "目前沒有已確認可用的其他帳號，等待下次檢查。";
            }
            if (!StillCurrent(current.Id) || !SameCandidates(ordered, ReadAccounts(), current.Id)) return "登入或帳號順序已變更，等待下次重新檢查。";
            // The source must still justify a switch (see UsableSource), and the chosen usage must
            // still be Available within MaxUsageAge.
            if (!UsableSource(current.Id, currentUsage, attempt.QuotaRecovery) || Paused(selected.Id) || Availability(selectedUsage) != UsageAvailability.Available) return "額度資料已過期，等待下次重新檢查。";
            attempt.CandidateId = selected.Id;
            // In recovery, all three continuation delegates are needed, because the commit may
            // call RetainCurrentAccount and the relaunch relies on ContinueAfterSwitch.
            if (attempt.QuotaRecovery) {
                if (host.PrepareQuotaContinuation == null || host.RetainCurrentAccount == null || host.ContinueAfterSwitch == null) {
                    throw new UserError("等待額度續跑尚未完整連線，已停止自動送出。");
                }
                attempt.ContinuationStarted = true;
                SetState(AutoSwitchState.WaitingForExit, "額度已恢復，正在確認等待中的原對話…", current.Id, selected.Id);
                // The callback lets the host run RevalidateBeforeInterruptAsync; any change it
                // finds throws out of this await.
                await host.PrepareQuotaContinuation(current, selected, t => RevalidateBeforeInterruptAsync(attempt.SourceId, attempt.CandidateId, ordered, t, true), token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
            } else if (host.PrepareContinuation != null) {
                attempt.ContinuationStarted = true;
                SetState(AutoSwitchState.WaitingForExit, "已找到可用帳號，正在準備原對話的正常中止與續聊…", current.Id, selected.Id);
                await host.PrepareContinuation(current, selected, t => RevalidateBeforeInterruptAsync(attempt.SourceId, attempt.CandidateId, ordered, t, false), token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
            }
            SetState(AutoSwitchState.WaitingForExit, "已找到可用帳號，等待相關程式正常結束…", current.Id, selected.Id);
            token.ThrowIfCancellationRequested();
            // Set before the wait, so a failure or cancel from here on makes RunAsync restore the
            // runtimes.
            attempt.WaitStarted = true;
            await host.WaitForRuntimeExit(token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();

            Action commit = null;
            // When the candidate is the source itself (recovery), there is no credential to
            // prepare and commit stays null.
            if (selected.Id != attempt.SourceId) {
                if (!StillCurrent(attempt.SourceId) || !SameCandidates(ordered, ReadAccounts(), attempt.SourceId)) return "登入或候選帳號已變更，未套用候選帳號。";
                SetState(AutoSwitchState.BackingUp, "正在備份本機對話與記憶…", attempt.SourceId, selected.Id);
                // Only prepares here. The returned Action is invoked later under the gate as the
                // commit step.
                commit = await host.PrepareApply(selected, attempt.SourceId, token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
            }
            current = ReadCurrent();
            if (!ValidAccount(current) || current.Id != attempt.SourceId || Find(ReadAccounts(), current.Id) == null) return "目前登入已變更，未套用候選帳號。";
            if (!SameCandidates(ordered, ReadAccounts(), current.Id)) return "候選帳號或順序已變更，等待下次重新檢查。";
            SetState(AutoSwitchState.Rechecking, "正在再次確認目前與候選帳號額度…", current.Id, selected.Id);
            // Usage is queried again after the runtimes exited, because the earlier readings may
            // have aged past MaxUsageAge during the wait.
            currentUsage = await QueryAsync(current, token).ConfigureAwait(false);
            if (!StillCurrent(current.Id) || !UsableSource(current.Id, currentUsage, attempt.QuotaRecovery)) return "目前帳號已恢復額度或狀態改變，未套用候選帳號。";
            List<Account> latest = ReadAccounts();
            if (!SameCandidates(ordered, latest, current.Id)) return "候選帳號或順序已變更，等待下次重新檢查。";
            selected = Find(latest, selected.Id);
            // When the source itself was selected, its fresh reading is reused instead of a second
            // query.
            selectedUsage = selected.Id == current.Id ? currentUsage : await QueryAsync(selected, token).ConfigureAwait(false);
            if (Paused(selected.Id) || Availability(selectedUsage) != UsageAvailability.Available) return "候選帳號已無可確認的額度，未變更登入，等待下次檢查。";
            // The last host check before the commit; every validity check is repeated after it.
            await host.ConfirmRuntimeQuiet(token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            if (!StillCurrent(current.Id) || !SameCandidates(ordered, ReadAccounts(), current.Id)) return "登入或候選帳號已變更，未套用候選帳號。";
            if (!UsableSource(current.Id, currentUsage, attempt.QuotaRecovery) || Paused(selected.Id) || Availability(selectedUsage) != UsageAvailability.Available) return "額度資料已過期或已到重設時間，未變更登入。";
            SetState(AutoSwitchState.Switching, selected.Id == current.Id ? "目前帳號已恢復額度，正在重開原對話…" : "正在套用候選帳號並恢復相關程式…", current.Id, selected.Id);
            // Holding gate here makes the final checks and the commit atomic with respect to
            // StopAsync clearing enabled.
            lock (gate) {
                // Recheck both ownership and the enabled flag here before the
                // credential/runtime commit.
                token.ThrowIfCancellationRequested();
                if (!enabled) throw new OperationCanceledException(token);
                if (!StillCurrent(current.Id) || !SameCandidates(ordered, ReadAccounts(), current.Id)) return "登入或候選帳號已變更，未套用候選帳號。";
                if (!UsableSource(current.Id, currentUsage, attempt.QuotaRecovery) || Paused(selected.Id) || Availability(selectedUsage) != UsageAvailability.Available) return "額度資料已過期或已到重設時間，未變更登入。";
                if (selected.Id == attempt.SourceId) host.RetainCurrentAccount(selected);
                else commit();
                attempt.Committed = true;
            }
            // After the commit, any failure in Launch or the continuation is reported as a fault
            // rather than a rollback.
            await host.Launch().ConfigureAwait(false);
            attempt.LaunchCompleted = true;
            if (host.ContinueAfterSwitch != null) {
                // Cancellation or Stop at this point skips the continuation. RunAsync then cancels
                // it, because ContinuationStarted is set while ContinuationCompleted is not.
                if (token.IsCancellationRequested || !Enabled) throw new OperationCanceledException(token);
                bool continued = await host.ContinueAfterSwitch(selected, token).ConfigureAwait(false);
                attempt.ContinuationCompleted = true;
                if (continued) return selected.Id == attempt.SourceId
                    ? "目前帳號額度已恢復，已保留帳號並在原對話送出一次「繼續執行」。"
                    : "已切換至可用帳號，並在原對話送出「繼續執行」；繼續監看目前帳號。";
            }
            return "已切換至下一個可用帳號，繼續監看目前帳號。";
        }

        /// <summary>
        /// Repeats the whole precondition set with fresh reads and queries: source still logged in,
        /// candidate order and credentials unchanged, source still usable, and candidate unpaused
        /// and Available. Every mismatch throws the same UserError.
        /// </summary>
        private async Task RevalidateBeforeInterruptAsync(string sourceId, string candidateId, IList<Account> ordered, CancellationToken token, bool quotaRecovery = false) {
            token.ThrowIfCancellationRequested();
            Account current = ReadCurrent();
            List<Account> latest = ReadAccounts();
            if (!ValidAccount(current) || current.Id != sourceId || Find(latest, sourceId) == null || !SameCandidates(ordered, latest, sourceId)) throw ChangedContinuationPrecondition();
            AccountUsage currentUsage = await QueryAsync(current, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            latest = ReadAccounts();
            if (!StillCurrent(sourceId) || !SameCandidates(ordered, latest, sourceId) || !UsableSource(sourceId, currentUsage, quotaRecovery)) throw ChangedContinuationPrecondition();
            Account selected = Find(latest, candidateId);
            if (!ValidAccount(selected)) throw ChangedContinuationPrecondition();
            // When the candidate is the source itself, it is not queried twice.
            AccountUsage selectedUsage = sourceId == candidateId ? currentUsage : await QueryAsync(selected, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            if (!StillCurrent(sourceId) || !SameCandidates(ordered, ReadAccounts(), sourceId) || !UsableSource(sourceId, currentUsage, quotaRecovery) || Paused(candidateId) || Availability(selectedUsage) != UsageAvailability.Available) throw ChangedContinuationPrecondition();
        }

        private static UserError ChangedContinuationPrecondition() {
            return new UserError("額度、登入或帳號順序已變更，尚未中止原對話或套用帳號；已停止自動切換。");
        }

        /// <summary>
        /// Returns null for any non-cancellation failure, which Availability maps to Unknown. A
        /// token cancelled during a failed query still surfaces as OperationCanceledException.
        /// </summary>
        private async Task<AccountUsage> QueryAsync(Account account, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            try {
                AccountUsage usage = await host.QueryUsage(account, token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                return usage;
            } catch (OperationCanceledException) {
                throw;
            } catch (Exception) {
                // Typed cancellation wins; ordinary query failures are
                // treated as unknown usage.
                token.ThrowIfCancellationRequested();
                return null;
            }
        }

        private UsageAvailability Availability(AccountUsage usage) { return usage == null ? UsageAvailability.Unknown : usage.GetAvailability(Now(), MaxUsageAge); }
        /// <summary>
        /// With no BudgetPaused delegate, no account is ever treated as paused.
        /// </summary>
        private bool Paused(string id) { return host.BudgetPaused != null && host.BudgetPaused(id); }
        /// <summary>
        /// True means the source still justifies leaving or reviving it. A paused source always
        /// qualifies. In recovery, any known reading qualifies, Available or Exhausted. In normal
        /// mode the reading must be Exhausted, so a source that has regained quota aborts the
        /// switch.
        /// </summary>
        private bool UsableSource(string id, AccountUsage usage, bool quotaRecovery) { return Paused(id) || (quotaRecovery ? Availability(usage) != UsageAvailability.Unknown : Availability(usage) == UsageAvailability.Exhausted); }
        private string QuotaWaitSource() { return host.ReadQuotaWaitSource == null ? null : host.ReadQuotaWaitSource(); }
        /// <summary>
        /// A host clock, when supplied, lets availability be evaluated against an injected time.
        /// </summary>
        private DateTimeOffset Now() { return host.UtcNow == null ? DateTimeOffset.UtcNow : host.UtcNow(); }
        /// <summary>
        /// Host failures read as null, which every caller treats as "not a valid saved login".
        /// </summary>
        private Account ReadCurrent() { try { return Copy(host.ReadCurrent()); } catch { return null; } }
        private bool StillCurrent(string id) { Account current = ReadCurrent(); return ValidAccount(current) && current.Id == id && Find(ReadAccounts(), id) != null; }
        private List<Account> ReadAccounts() {
            var result = new List<Account>();
            IList<Account> source = host.ReadAccounts();
            // Null entries are dropped and each account is copied, so snapshots kept in ordered
            // are not altered by later host changes.
            if (source != null) foreach (Account item in source) if (item != null) result.Add(Copy(item));
            return result;
        }
        private static bool ValidAccount(Account account) { return account != null && !string.IsNullOrWhiteSpace(account.Id) && !string.IsNullOrWhiteSpace(account.Auth); }
        /// <summary>
        /// Matches by Id only, with ordinal string equality; the first match wins.
        /// </summary>
        private static Account Find(IList<Account> accounts, string id) { foreach (Account account in accounts) if (account.Id == id) return account; return null; }
        /// <summary>
        /// True only when the two lists have the same length and the same Ids in the same order,
        /// with equal Auth for every entry except sourceId. For example, the source's Auth changing
        /// still counts as the same list, while a candidate's Auth changing does not.
        /// </summary>
        private static bool SameCandidates(IList<Account> before, IList<Account> after, string sourceId) {
            if (before.Count != after.Count) return false;
            for (int i = 0; i < before.Count; i++) if (before[i].Id != after[i].Id || (before[i].Id != sourceId && before[i].Auth != after[i].Auth)) return false;
            return true;
        }
        /// <summary>
        /// A field-by-field copy. Any Account member not listed here is not carried into snapshots.
        /// </summary>
        private static Account Copy(Account account) {
            return account == null ? null : new Account { Id = account.Id, Auth = account.Auth, Workspace = account.Workspace, Plan = account.Plan, Email = account.Email, Label = account.Label, SavedAt = account.SavedAt, PendingLogin = account.PendingLogin };
        }
        private void SetState(AutoSwitchState state, string message, string currentId, string candidateId) {
            State = state; StatusMessage = message; CurrentAccountId = currentId; CandidateAccountId = candidateId;
            // Handler exceptions are swallowed so a failing subscriber cannot break a run or its
            // cleanup.
            Action handler = Changed; if (handler != null) { try { handler(); } catch { } }
        }
    }
}
