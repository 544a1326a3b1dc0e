/*
 * Starts the managed Codex desktop session and confirms that it connected. It first stops the
 * startup timer and gives up if control is no longer requested. Otherwise it marks the view busy
 * with a fresh cancellation source and can wait for older processes to finish, trying on each poll
 * to recover a leftover startup backend. It then opens the managed app and checks the connection
 * within 15 seconds. A wait that ends in UserError re-arms the timer for a later retry, while
 * other failures set manualFailed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CodexAccountSwitcher {
    public sealed partial class MainView
    {
        private async Task StartDesktopControlCore(bool waitForExit) {
            desktopStartupTimer.Stop();
            if (!runtimes.Desktop.ControlRequested) return;
            busy = true;
            cancellation = new CancellationTokenSource();
            UpdateButtons();
            try {
                Status(waitForExit ? "正在等待 Codex 收尾，隨後會自動重開。" : "正在連線至 Codex…");
                desktopConnected = false;
                desktopConnectionText = "正在啟動受管桌面";
                UpdateDesktopControlIndicator();
                string exe = Installation.DesktopExe();
                if (string.IsNullOrEmpty(exe)) throw new UserError("找不到 Codex App。請先在目前的 Windows 使用者安裝官方 Codex App。");
                if (waitForExit) {
                    try {
                        // Each poll first tries to recover a leftover startup backend and only
                        // then inspects processes, so a backend retired during the wait is
                        // reflected in the very next check.
                        await DesktopFirstEnableWaiter.WaitAsync(async () => {
                            await TryRecoverStartupBackend(cancellation.Token).ConfigureAwait(false);
                            return ProcessInspector.Inspect();
                        }, null, cancellation.Token, TimeSpan.FromMilliseconds(700), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(20));
                    } catch (UserError) {
                        // A UserError from the waiter is treated as "still winding down": the
                        // attempt is deferred to the timer rather than reported, and manualFailed
                        // stays unset.
                        desktopConnectionText = "等待 Codex 相關程序收尾";
                        desktopStartupTimer.Start();
                        Status("Codex 還在收尾，退出後會自動連線。");
                        return;
                    }
                }
                await runtimes.Desktop.OpenManagedAsync(exe, message => Ui(() => Status(message)), cancellation.Token, TryRecoverStartupBackend);
                // The linked source limits only the connection check to 15 seconds while still
                // honouring user cancellation; either kind of cancellation surfaces as
                // OperationCanceledException below.
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token))
                {
                    linked.CancelAfter(TimeSpan.FromSeconds(15));
                    var sessions = await runtimes.Desktop.InspectAsync(linked.Token);
                    if (!HasDesktopConnection(sessions)) throw new UserError("尚未確認桌面連線，可從「進階選項」檢查工作狀態。");
                }
                Status("已連線至 Codex。");
            } catch (OperationCanceledException) {
                manualFailed = true;
                Status("已取消啟動等待。若受管桌面已開啟，它會繼續運作；開關設定已保留。");
            } catch (Exception ex) {
                manualFailed = true; ShowError(ex, "StartDesktopControlCore");
            } finally {
                busy = false; cancellation.Dispose(); cancellation = null; UpdateButtons();
            }
            await RefreshDesktopControlState();
        }
    }
}
