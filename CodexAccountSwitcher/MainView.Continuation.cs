/*
 * Prepares account switches and resumes interrupted desktop conversations from the main view.
 * PrepareSwitchAsync does the switch preparation through SwitchService and returns a deferred
 * action, so the caller decides when the switch is applied. The continuation helpers each resolve
 * a session for a checkpoint, use a short-lived DesktopConversationClient and dispose it.
 * Continuation support is checked separately, and when it is not confirmed any pending quota wait
 * is cancelled. ContinuationTurn keeps the checkpoint from CaptureAsync so that StartTurnAsync can
 * still look up a turn after a failed start.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CodexAccountSwitcher
{
    public sealed partial class MainView
    {
        /// <summary>
        /// Nothing is applied here: the awaited result is stored in preparation.commit, and the
        /// returned preparation.Apply is what the caller runs later to apply it.
        /// </summary>
        private async Task<Action> PrepareSwitchAsync(Account target, string expectedId, CancellationToken token)
        {
            var preparation = new SwitchPreparation();
            preparation.target = target;
            preparation.token = token;
            preparation.view = this;
            // Progress<T> posts each report to the synchronization context captured at
            // construction, so ReportProgress runs on the thread that called this method.
            var progress = new Progress<int>(preparation.ReportProgress);
            preparation.commit = await new SwitchService(vault, home, runtimes.CredentialProcessesRunning)
                .PrepareAsync(preparation.target.Auth, false, expectedId, preparation.token, progress);
            return preparation.Apply;
        }

        // 先還原執行中的程式狀態；切換前 Desktop 若在執行，就重新啟動它。
        private async Task AdoptLegacyDesktopContinuationAsync()
        {
            Refresh();
            await runtimes.RestoreAsync();
            if (runtimes.DesktopWasRunning)
            {
                await runtimes.LaunchDesktopAsync(Installation.DesktopExe());
            }
        }

        private async Task ToggleDesktopContinuationAsync()
        {
            // Returns without action while an operation or the automatic monitor is running, so a
            // toggle never starts alongside them.
            if (busy || manualOperation || automatic != null && automatic.IsRunning)
            {
                return;
            }
            // In demo mode only the requested flag flips and the buttons redraw, and nothing is
            // sent to the desktop.
            if (demo)
            {
                demoContinueRequested = !demoContinueRequested;
                UpdateButtons();
                return;
            }
            if (vault == null)
            {
                return;
            }
            await RunManual(ToggleAutoContinue, false);
        }

        // 無法證實 Desktop 支援續跑時，按鈕鎖住並取消這次續跑的額度等待。
        private async Task RefreshContinuationSupportAsync()
        {
            DesktopContinuationSupport support = DesktopContinuationSupport.Unverified;
            // Any exception while resolving or checking the package leaves support at Unverified,
            // which the check below treats as not supported.
            try
            {
                support = await Task.Run(() => DesktopContinuationCompatibility.CheckTarget(DesktopPackageTarget.Resolve(Installation.DesktopExe())));
            }
            catch
            {
            }
            continuationSupport = support;
            UpdateContinuationButton();
            // Only a continuation that is actually waiting on a quota source is cancelled, and
            // automatic switching is left as it is.
            if (support != DesktopContinuationSupport.Supported && continuation != null && continuation.WaitingForQuotaSourceId != null)
            {
                await continuation.CancelAsync();
                continuationDetail = "已取消這次續跑的額度等待。自動監看仍可依設定切換帳號。";
                UpdateContinuationDetail();
            }
        }

        private async Task InterruptContinuationAsync(DesktopContinuationCheckpoint checkpoint, CancellationToken token)
        {
            DesktopSessionState session = await runtimes.Desktop.GetContinuationSessionAsync(checkpoint, token);
            // The client lasts for this one call and is disposed even if InterruptAsync throws or
            // is cancelled.
            using (var client = new DesktopConversationClient(session))
            {
                await client.InterruptAsync(checkpoint, token);
            }
        }

        private async Task OpenContinuationAsync(DesktopContinuationCheckpoint checkpoint, CancellationToken token)
        {
            DesktopSessionState session = await runtimes.Desktop.GetContinuationSessionAsync(checkpoint, token);
            using (var client = new DesktopConversationClient(session))
            {
                await client.OpenAsync(checkpoint, token);
            }
        }

        /// <summary>
        /// Carries the checkpoint from CaptureAsync through to StartTurnAsync, and owner supplies
        /// access to the runtimes.
        /// </summary>
        private sealed class ContinuationTurn
        {
            public DesktopContinuationCheckpoint capturedCheckpoint;
            public MainView owner;

            public async Task<DesktopContinuationCheckpoint> CaptureAsync(CancellationToken token)
            {
                capturedCheckpoint = await owner.runtimes.Desktop.CaptureContinuationAsync(token);
                return capturedCheckpoint;
            }

            // 開啟對話並送出續跑；失敗時在十秒內查詢已送出的回合，查不到就丟出原本的錯誤。
            public async Task<string> StartTurnAsync(DesktopContinuationCheckpoint checkpoint, string operation, CancellationToken token)
            {
                DesktopSessionState session = await owner.runtimes.Desktop.GetContinuationSessionAsync(checkpoint, token);
                Exception failure;
                // The failure is recorded instead of rethrown at once, because the turn may
                // already have been sent before the error surfaced.
                try
                {
                    using (var client = new DesktopConversationClient(session))
                    {
                        await client.OpenAsync(checkpoint, token);
                        return await client.StartTurnAsync(checkpoint, operation, token);
                    }
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                // The lookup has its own ten-second limit, independent of the caller's token, and
                // it queries with capturedCheckpoint as stored by CaptureAsync.
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                {
                    // An exception or an empty result from the lookup falls through, so the caller
                    // receives the original failure.
                    try
                    {
                        string turn = await owner.runtimes.Desktop.GetContinuationTurnAsync(capturedCheckpoint, operation, timeout.Token);
                        if (!string.IsNullOrEmpty(turn))
                        {
                            return turn;
                        }
                    }
                    catch
                    {
                    }
                }
                throw failure;
            }
        }

        /// <summary>
        /// What PrepareSwitchAsync keeps between preparing a switch and applying it: the target,
        /// the token, the view that shows progress and the prepared commit.
        /// </summary>
        private sealed class SwitchPreparation
        {
            public Account target;
            public CancellationToken token;
            public MainView view;
            public Action commit;

            /// <summary>
            /// The preparation reports how far the backup of the local Codex history has come, in
            /// percent.
            /// </summary>
            public void ReportProgress(int percent)
            {
                view.Status("正在備份本機 Codex 記錄（" + percent + "%），完成後切換帳號…");
            }

            /// <summary>
            /// Writes the prepared login, unless the switch was cancelled in the meantime.
            /// </summary>
            public void Apply()
            {
                token.ThrowIfCancellationRequested();
                commit();
            }
        }

        private sealed class InspectionStatus
        {
            public RuntimeInspection inspection;
            public MainView owner;

            public void Show()
            {
                // Replaces the AutoStatus text with the fixed heading, followed on a new line by
                // the inspection's description.
                owner.Element<TextBlock>("AutoStatus").Text = string.Concat("等待正常中止原對話：\n", inspection.Describe());
            }
        }
    }
}
