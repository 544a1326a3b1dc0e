/*
 * Drives a one-shot "continue" handoff across an account switch. Each step is kept in a
 * ContinuationTicket persisted through ContinuationTicketStore, and desktop actions go through the
 * delegates of DesktopContinuationOperations. The constructor sorts recovered tickets: a single
 * version-2 quota wait is adopted, and everything else is queued for RecoverPendingAsync and
 * flagged if unfinished. A switch runs PrepareAsync (or ObserveQuotaWaitAsync then
 * PrepareQuotaResetAsync), then MarkQuiesced, MarkAccountApplied and ContinueAsync, each relying
 * on the state left by the one before. The single ticket field is the shared state, CancelAsync
 * closes it, and before each side effect the code rechecks that the feature is enabled and the
 * expected account is current.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace CodexAccountSwitcher
{
    /// <summary>
    /// Holds at most one active ticket in the ticket field. Durable progress goes through the
    /// store, and every status text is also passed to operations.Status when that callback is set.
    /// </summary>
    public sealed class DesktopContinuationWorkflow
    {
        private readonly ContinuationTicketStore store;
        private readonly DesktopContinuationOperations operations;
        /// <summary>
        /// The active ticket, or null. In state WaitingForQuota it is a quota wait owned by
        /// SourceAccountId; any other state is a handoff in progress, as HasHandoff reports.
        /// </summary>
        private ContinuationTicket ticket;
        /// <summary>
        /// Recovered tickets whose desktop binding may still be held. RecoverPendingAsync attempts
        /// releases from this list and then empties it.
        /// </summary>
        private readonly List<ContinuationTicket> interruptedOwners =
            new List<ContinuationTicket>();

        public DesktopContinuationWorkflow(
            ContinuationTicketStore store,
            DesktopContinuationOperations operations)
        {
            // Every delegate the workflow calls unconditionally must be present. Status and
            // BeforeInterrupt are optional and are null-checked where they are used.
            if (store == null || operations == null || operations.Enabled == null ||
                operations.ReadCurrentId == null || operations.Capture == null ||
                operations.BindRestore == null || operations.Interrupt == null ||
                operations.WaitStopped == null || operations.PrepareAfterRestore == null ||
                operations.Open == null || operations.Start == null || operations.Release == null)
                throw new ArgumentException("Incomplete desktop continuation operations.");
            this.store = store;
            this.operations = operations;
            int incomplete = 0;
            var waiting = new List<ContinuationTicket>();
            // Each recovered ticket goes one of two ways: version-2 quota waits are collected for
            // adoption, and everything else is queued for release and flagged unless already
            // Continued or Cancelled. Example: recovered states Restored, Continued and a v2
            // WaitingForQuota give incomplete = 1, two release entries and the adopted wait.
            foreach (ContinuationTicket recorded in store.ReadRecovery())
            {
                if (recorded.Version == 2 && recorded.State == "WaitingForQuota")
                {
                    waiting.Add(recorded);
                    continue;
                }
                // Recovery is status-only: it never sends "continue".
                if (recorded.State != "Continued" &&
                    recorded.State != "Cancelled")
                {
                    store.MarkNeedsAttention(recorded);
                    incomplete++;
                }
                interruptedOwners.Add(recorded);
            }
            // Exactly one quota wait can be resumed. Two or more are ambiguous, so each is flagged
            // and none is adopted, which leaves ticket null. These duplicates are not added to
            // interruptedOwners, so no release is attempted for them.
            if (waiting.Count == 1)
            {
                ticket = waiting[0];
            }
            else
            {
                foreach (var duplicate in waiting)
                {
                    store.MarkNeedsAttention(duplicate);
                    incomplete++;
                }
            }
            // Flagged records take priority over an adopted wait in the message. With neither, the
            // status is the empty string.
            SetStatus(incomplete > 0 ? "有先前未完成的續聊記錄；不會自動重送，請檢查原對話。" :
                      ticket != null ? "原對話正在等待額度恢復；會重新確認帳號與對話後再續跑。" :
                      string.Empty);
        }

        public string StatusMessage { get; private set; }
        /// <summary>
        /// True only for a ticket created by PrepareAsync or a claimed quota wait. A pending quota
        /// wait is reported through WaitingForQuotaSourceId instead.
        /// </summary>
        public bool HasHandoff
        {
            get { return ticket != null && ticket.State != "WaitingForQuota"; }
        }
        /// <summary>
        /// Source account of the pending quota wait, or null when there is none. PrepareAsync
        /// refuses to start while this is set.
        /// </summary>
        public string WaitingForQuotaSourceId
        {
            get
            {
                return ticket != null && ticket.State == "WaitingForQuota" ?
                       ticket.SourceAccountId : null;
            }
        }

        private void SetStatus(string value)
        {
            StatusMessage = value;
            if (operations.Status != null) operations.Status(value);
        }
        /// <summary>
        /// Throws OperationCanceledException both for a cancelled token and for the feature being
        /// switched off, so callers handle the two cases the same way.
        /// </summary>
        private void CheckEnabled(CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!operations.Enabled())
            {
                throw new OperationCanceledException("桌面自動續聊已關閉。", cancellation);
            }
        }
        /// <summary>
        /// Compares the account currently read from the desktop with the expected id. A null or
        /// empty expectation always fails.
        /// </summary>
        private void CheckCurrent(string expected)
        {
            if (string.IsNullOrEmpty(expected) ||
                operations.ReadCurrentId() != expected)
                throw new UserError("目前帳號已變更，已停止自動續聊；不會送出訊息。");
        }

        /// <summary>
        /// Walks interruptedOwners from the end and attempts at most four releases, each with its
        /// own five-second timeout. Failures are swallowed but still counted. With six entries,
        /// only the last four are attempted, and the list is cleared either way.
        /// </summary>
        public async Task RecoverPendingAsync()
        {
            for (int i = interruptedOwners.Count - 1, cleaned = 0;
                 i >= 0 && cleaned < 4; i--)
            {
                ContinuationTicket recorded = interruptedOwners[i];
                try
                {
                    using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                        await operations.Release(
                            recorded.Checkpoint,
                            recorded.OperationId,
                            timeout.Token).ConfigureAwait(true);
                }
                catch
                {
                    // Cleanup is best-effort.
                }
                cleaned++;
            }
            interruptedOwners.Clear();
        }
        public Task PrepareAsync(Account source, Account target, CancellationToken cancellation)
        {
            return PrepareAsync(source, target, null, cancellation);
        }
        /// <summary>
        /// Captures the source account's current turn, records a ticket, then stops that turn so
        /// the account can be switched. A null checkpoint means there is nothing to continue and
        /// leaves ticket null, so the later steps do nothing. Failures before the ticket exists
        /// only update the status; failures after it flag the ticket.
        /// </summary>
        public async Task PrepareAsync(
            Account source,
            Account target,
            Func<CancellationToken, Task> revalidate,
            CancellationToken cancellation)
        {
            if (WaitingForQuotaSourceId != null)
                throw new UserError("原對話仍在等待額度，請先完成或取消該次續聊。");
            // Dropping any earlier finished handoff here means a disabled feature or an empty
            // capture leaves no active ticket.
            ticket = null;
            if (!operations.Enabled()) return;
            CheckEnabled(cancellation);
            CheckCurrent(source.Id);
            SetStatus("正在確認原對話與可保留的執行設定…");
            DesktopContinuationCheckpoint checkpoint;
            try
            {
                checkpoint = await operations.Capture(cancellation).ConfigureAwait(true);
                if (checkpoint == null)
                {
                    SetStatus("目前沒有需要續聊的桌面回合，會只切換帳號並開啟 Codex。");
                    return;
                }
                CheckEnabled(cancellation);
                CheckCurrent(source.Id);
                // Durably record ownership before interrupt side effects.
                ticket = store.Create(source.Id, target.Id, checkpoint);
            }
            catch (OperationCanceledException)
            {
                SetStatus("桌面自動續聊已取消，尚未送出訊息。");
                throw;
            }
            catch (ContinuationCaptureDeferred deferred)
            {
                SetStatus(deferred.Message);
                throw;
            }
            catch (UserError error)
            {
                SetStatus(error.Message);
                throw;
            }
            catch
            {
                SetStatus("無法確認原對話或完整保留其設定，已停止自動續聊；尚未送出訊息。");
                throw;
            }
            // From here the ticket exists, so any failure, including cancellation, flags it for
            // attention before rethrowing.
            try
            {
                if (operations.BeforeInterrupt != null)
                    await operations.BeforeInterrupt(checkpoint, cancellation)
                        .ConfigureAwait(true);
                CheckEnabled(cancellation);
                CheckCurrent(source.Id);
                // Re-validate immediately before any interrupt side effect.
                if (revalidate != null) await revalidate(cancellation).ConfigureAwait(true);
                CheckEnabled(cancellation);
                CheckCurrent(source.Id);
                SetStatus("額度已耗盡，正在正常中止原對話並保存續聊狀態…");
                // BindRestore ties the checkpoint to this ticket's operation id before the turn is
                // touched.
                await operations.BindRestore(
                    checkpoint,
                    ticket.OperationId,
                    cancellation).ConfigureAwait(true);
                CheckEnabled(cancellation);

                Exception interruptFailure = null;
                // Only a running turn is interrupted. For any other status the code goes straight
                // to waiting for the turn to be stopped.
                if (checkpoint.OriginalTurnStatus == "inProgress")
                {
                    try
                    {
                        await operations.Interrupt(checkpoint, cancellation)
                            .ConfigureAwait(true);
                    }
                    catch (Exception error)
                    {
                        // A caller cancellation propagates as is. Any other interrupt error is
                        // held back, and the outcome then depends on whether the turn stops
                        // anyway.
                        cancellation.ThrowIfCancellationRequested();
                        interruptFailure = error;
                    }
                }
                if (interruptFailure == null)
                {
                    await operations.WaitStopped(checkpoint, cancellation).ConfigureAwait(true);
                }
                else
                {
                    // If the interrupt outcome is ambiguous, give the original turn a short
                    // bounded chance to stop before giving up. This path must not hold the
                    // workflow forever.
                    bool alreadyStopped = false;
                    using (var stopCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                        cancellation))
                    {
                        try
                        {
                            stopCancellation.CancelAfter(TimeSpan.FromSeconds(30));
                            await operations.WaitStopped(checkpoint, stopCancellation.Token)
                                .ConfigureAwait(true);
                            alreadyStopped = true;
                        }
                        catch
                        {
                            cancellation.ThrowIfCancellationRequested();
                        }
                    }
                    // If the turn stopped within the window, the interrupt error is discarded.
                    // Otherwise the original interrupt exception is rethrown, not the wait
                    // timeout.
                    if (!alreadyStopped) throw interruptFailure;
                }
                CheckEnabled(cancellation);
                CheckCurrent(source.Id);
                // Stopped is the state that the quiescing and account-switch steps build on.
                store.MarkState(ticket, "Stopped");
                SetStatus("原回合已正常結束，正在等待切換帳號。");
            }
            catch (Exception error)
            {
                // Keep the ownership explicit for recovery.
                try { store.MarkNeedsAttention(ticket); } catch { }
                if (error is UserError) SetStatus(error.Message);
                throw;
            }
        }

        /// <summary>
        /// Decides whether the source account's turn ended for lack of quota and, if so, records or
        /// keeps one quota wait; it returns true only then. A disabled feature, an account change,
        /// a missing, non-failed or different checkpoint each end an existing wait and return
        /// false. A persisted state other than WaitingForQuota means another operation already took
        /// the wait, so only the local reference is dropped.
        /// </summary>
        public async Task<bool> ObserveQuotaWaitAsync(
            Account source,
            CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!operations.Enabled())
            {
                if (WaitingForQuotaSourceId != null) await CancelAsync().ConfigureAwait(true);
                return false;
            }
            if (source == null || string.IsNullOrEmpty(source.Id) ||
                operations.ReadCurrentId() != source.Id)
            {
                if (WaitingForQuotaSourceId != null) await CancelAsync().ConfigureAwait(true);
                return false;
            }
            // An unfinished handoff blocks a new wait. A finished one, Continued or Cancelled, is
            // simply forgotten.
            if (ticket != null && ticket.State != "WaitingForQuota")
            {
                if (ticket.State != "Continued" &&
                    ticket.State != "Cancelled")
                    throw new UserError("先前續聊狀態尚未確認，無法建立新的額度等待。");
                ticket = null;
            }
            if (ticket != null)
            {
                ContinuationTicket persisted = store.Read(ticket.OperationId);
                if (persisted.State != "WaitingForQuota")
                {
                    ticket = null;
                    return false;
                }
                if (persisted.SourceAccountId != source.Id)
                {
                    await CancelAsync().ConfigureAwait(true);
                    return false;
                }
            }
            DesktopContinuationCheckpoint checkpoint = await operations.Capture(
                cancellation).ConfigureAwait(true);
            // Never publish a quota wait once disabled or after the account changed.
            CheckEnabled(cancellation);
            CheckCurrent(source.Id);
            // An existing wait is kept only while the captured checkpoint matches the one stored
            // in it. A new wait is created only when ticket is null.
            if (checkpoint == null || checkpoint.OriginalTurnStatus != "failed" ||
                (ticket != null && !ContinuationTicketStore.SameCheckpoint(
                     ticket.Checkpoint, checkpoint)))
            {
                if (ticket != null)
                {
                    await CancelAsync().ConfigureAwait(true);
                }
                SetStatus("目前沒有可確認的額度中止回合；不會自動續聊。");
                return false;
            }
            if (ticket == null)
                ticket = store.CreateQuotaWait(source.Id, checkpoint);
            SetStatus("原對話已因額度用完而停止，正在等待較高順位或目前帳號恢復額度。");
            return true;
        }

        /// <summary>
        /// Claims the pending quota wait for the target account and then stops the source turn as
        /// PrepareAsync does. The checkpoint is captured twice, and both captures must match the
        /// stored one. ClaimQuotaWait is the point after which the wait is consumed; a false result
        /// means another operation claimed it first.
        /// </summary>
        public async Task PrepareQuotaResetAsync(
            Account source,
            Account target,
            Func<CancellationToken, Task> revalidate,
            CancellationToken cancellation)
        {
            CheckEnabled(cancellation);
            if (source == null || target == null || string.IsNullOrEmpty(target.Id) ||
                ticket == null || ticket.State != "WaitingForQuota" ||
                ticket.SourceAccountId != source.Id)
                throw new UserError("額度等待記錄尚未確認，已停止自動續聊。");
            CheckCurrent(source.Id);
            // Later steps work on this local reference rather than on the field.
            ContinuationTicket claimed = ticket;
            ContinuationTicket persisted = store.Read(claimed.OperationId);
            if (persisted.State != "WaitingForQuota")
            {
                ticket = null;
                throw new UserError("這次額度恢復已由其他操作領取，不會重複續聊。");
            }
            DesktopContinuationCheckpoint observed = await operations.Capture(
                cancellation).ConfigureAwait(true);
            CheckEnabled(cancellation);
            CheckCurrent(source.Id);
            if (!ContinuationTicketStore.SameCheckpoint(claimed.Checkpoint, observed))
            {
                await CancelAsync().ConfigureAwait(true);
                throw new UserError("等待期間原對話或執行設定已變更，已取消自動續聊。");
            }
            if (operations.BeforeInterrupt != null)
                await operations.BeforeInterrupt(observed, cancellation).ConfigureAwait(true);
            CheckEnabled(cancellation);
            CheckCurrent(source.Id);
            if (revalidate != null) await revalidate(cancellation).ConfigureAwait(true);
            CheckEnabled(cancellation);
            CheckCurrent(source.Id);
            // Re-read the exact checkpoint immediately before claiming so a late change
            // cannot consume this one-shot recovery.
            DesktopContinuationCheckpoint freshObserved = await operations.Capture(
                cancellation).ConfigureAwait(true);
            CheckEnabled(cancellation);
            CheckCurrent(source.Id);
            if (!ContinuationTicketStore.SameCheckpoint(claimed.Checkpoint, freshObserved))
            {
                await CancelAsync().ConfigureAwait(true);
                throw new UserError("等待期間原對話或執行設定已變更，已取消自動續聊。");
            }
            // On false the durable record is left as the other operation set it; only the local
            // reference is dropped.
            if (!store.ClaimQuotaWait(claimed, target.Id))
            {
                ticket = null;
                throw new UserError("這次額度恢復已由其他操作領取，不會重複續聊。");
            }
            try
            {
                SetStatus("額度已恢復，正在驗證原回合並準備續跑…");
                await operations.BindRestore(
                    freshObserved,
                    claimed.OperationId,
                    cancellation).ConfigureAwait(true);
                await operations.WaitStopped(
                    freshObserved,
                    cancellation).ConfigureAwait(true);
                CheckEnabled(cancellation);
                CheckCurrent(source.Id);
                store.MarkState(claimed, "Stopped");
            }
            catch
            {
                // After a successful claim, any failure flags the claimed ticket for attention
                // instead of cancelling it.
                try { store.MarkNeedsAttention(claimed); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Records that the source side is quiet. Does nothing when ticket is null.
        /// </summary>
        public void MarkQuiesced()
        {
            if (ticket != null)
                store.MarkState(ticket, "Quiesced");
        }

        /// <summary>
        /// ContinueAsync accepts only the AccountApplied state written here. A mismatched target or
        /// a store failure flags the ticket instead and reports it through the status.
        /// </summary>
        public void MarkAccountApplied(Account target)
        {
            if (ticket == null) return;
            try
            {
                if (target.Id != ticket.TargetAccountId)
                    throw new UserError("續聊目標帳號不符。");
                store.MarkState(ticket, "AccountApplied");
                return;
            }
            catch
            {
                // The switch is committed; never roll back. Persist recovery state so a
                // relaunch does not try to guess.
                try { store.MarkNeedsAttention(ticket); } catch { }
            }
            SetStatus("帳號已確認，但續聊記錄尚未確認；會恢復 App，不會自動送出訊息。");
        }

        /// <summary>
        /// Sends the single continue into the original conversation on the target account. The
        /// conversation is prepared, opened and prepared again, so the checkpoint given to Start
        /// reflects the reopened view. TryBeginSend must succeed before Start, so a retry after any
        /// later failure is refused. The returned turn id counts only if it is non-blank and
        /// differs from the original turn id.
        /// </summary>
        public async Task<bool> ContinueAsync(Account target, CancellationToken cancellation)
        {
            // Returns false only when there is no handoff; every other unmet condition throws.
            if (ticket == null) return false;
            CheckEnabled(cancellation);
            CheckCurrent(ticket.TargetAccountId);
            if (target.Id != ticket.TargetAccountId ||
                ticket.State != "AccountApplied")
                throw new UserError("續聊狀態尚未確認；已停止自動送出，請檢查原對話。");
            bool sent = false;
            try
            {
                store.MarkState(ticket, "Restored");
                SetStatus("已重開 Codex，正在驗證目前帳號並載入原對話…");
                DesktopContinuationCheckpoint checkpoint = await operations.PrepareAfterRestore(
                    ticket.Checkpoint,
                    target,
                    cancellation).ConfigureAwait(true);
                CheckEnabled(cancellation);
                CheckCurrent(target.Id);
                await operations.Open(checkpoint, cancellation).ConfigureAwait(true);
                checkpoint = await operations.PrepareAfterRestore(
                    ticket.Checkpoint,
                    target,
                    cancellation).ConfigureAwait(true);
                CheckEnabled(cancellation);
                CheckCurrent(target.Id);
                // Durably record the send before starting it, so an ambiguous timeout
                // cannot cause a duplicate submission.
                if (!store.TryBeginSend(ticket))
                    throw new UserError("這次續聊已送出或結果未確認，不會重複送出。");
                string newTurnId = await operations.Start(
                    checkpoint,
                    ticket.OperationId,
                    cancellation).ConfigureAwait(true);
                if (string.IsNullOrWhiteSpace(newTurnId) ||
                    newTurnId == ticket.Checkpoint.TurnId)
                    throw new UserError("續聊回覆尚未確認；不會重複送出。");
                store.Complete(ticket, newTurnId);
                // sent only selects which status the catch reports. The ticket is flagged in
                // either case.
                sent = true;

                // Release with a short independent timeout.
                using (var releaseCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                    await operations.Release(
                        ticket.Checkpoint,
                        ticket.OperationId,
                        releaseCancellation.Token).ConfigureAwait(true);
                SetStatus("已在原對話送出一次「繼續執行」。");
                return true;
            }
            catch
            {
                try { store.MarkNeedsAttention(ticket); } catch { }
                SetStatus(sent ?
                    "已送出一次「繼續執行」，但桌面控制尚待釋放；已停止自動切換，重新開啟切換器後會嘗試恢復控制。" :
                    "自動續聊結果尚未確認，已停止重送；請檢查原對話。");
                throw;
            }
        }

        /// <summary>
        /// Ends the active ticket durably, releasing desktop control first unless it is a quota
        /// wait. The store update runs in finally, so a failed or timed-out release still closes
        /// the record, while the release exception still propagates.
        /// </summary>
        public async Task CancelAsync()
        {
            if (ticket == null) return;
            ContinuationTicket active = ticket;
            try
            {
                // A quota wait has nothing bound to release; keep it durable without
                // running the release call.
                if (active.State != "WaitingForQuota")
                {
                    using (var releaseCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                        await operations.Release(
                            active.Checkpoint,
                            active.OperationId,
                            releaseCancellation.Token).ConfigureAwait(true);
                    if (active.State == "Continued")
                        SetStatus("已送出一次「繼續執行」並恢復桌面控制；自動監看已停止，不會重送。");
                }
            }
            finally
            {
                // Even if the bounded release faults or times out, never leave durable
                // ownership that a later relaunch could replay.
                if (active.State == "WaitingForQuota")
                    store.CancelQuotaWait(active);
                else
                    store.Cancel(active);
                // Clears the field only if no other call replaced the ticket during the release
                // await.
                if (object.ReferenceEquals(ticket, active)) ticket = null;
            }
        }
    }
}
