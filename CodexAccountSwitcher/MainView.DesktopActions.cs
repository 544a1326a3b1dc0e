/*
 * Code-behind for the main window's desktop-app and quota actions: opening or showing the desktop
 * app, reading every account's remaining usage one account at a time, and building the
 * confirmation dialog and inline panel that turn managed control on or off. Most paths first check
 * the shared demo flag and the runtimes object, and return early when demo mode is on or runtimes
 * is missing. The long-running paths set flags and timers that other handlers read: busy,
 * cancellation, desktopStartupTimer and startupQuitRequested. User-facing failures arrive as
 * UserError, whose message is shown as is, while other exceptions go to ShowError with the method
 * name as a tag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Configuration;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
namespace CodexAccountSwitcher
{
    public sealed partial class MainView
    {
        /// <summary>
        /// Brings an already running copy of the desktop executable to the front, or starts one
        /// when none is running. A matching process wins over the control setting: only when
        /// nothing matches does ControlRequested choose between managed startup and a plain launch.
        /// </summary>
        private async Task OpenDesktop()
        {
            if (demo || runtimes == null)
            {
                return;
            }
            // A missing path and a path that no longer exists on disk both end in the same
            // UserError, so nothing below runs with a bad executable.
            string executable = Installation.DesktopExe();
            if (string.IsNullOrEmpty(executable) || !File.Exists(executable))
            {
                throw new UserError("找不到 Codex App，請先完成安裝後再試。");
            }
            // Taking the process snapshot inside Task.Run keeps the UI thread responsive during
            // the native enumeration; execution returns to the UI thread for the status updates
            // that follow.
            List<DesktopProcessIdentity> snapshot = await Task.Run(() => DesktopNative.Snapshot());
            try
            {
                // Only processes whose identity matches this exact executable count, so copies of
                // the app from other install locations are treated as not running.
                List<DesktopProcessIdentity> running = snapshot.Where(identity => string.Equals(identity.ExecutablePath, executable, StringComparison.OrdinalIgnoreCase)).ToList();
                if (running.Count > 0)
                {
                    // Any stops at the first process that TryShowApp can show. If none can be
                    // shown, the status says the app is already running and points to the taskbar
                    // or tray instead.
                    Status(running.Any(DesktopNative.TryShowApp) ? "已顯示 Codex。" : "Codex 已在執行，可從工作列或系統匣開啟。");
                    await RefreshDesktopControlState();
                    return;
                }
            }
            finally
            {
                // Every identity in the snapshot is disposed here, including the ones that did not
                // match. This also happens on the early return, after RefreshDesktopControlState
                // has finished.
                DisposeDesktopActors(snapshot);
            }
            if (runtimes.Desktop.ControlRequested)
            {
                // With control requested, startup goes through the managed path instead of
                // Installation.Launch, so the switcher can track the process it opens.
                await StartDesktopControlCore(false);
                return;
            }
            Installation.Launch(executable);
            Status("已送出 Codex App 開啟要求。");
        }

        /// <summary>
        /// Reads quota for every listed account in sequence through a separate UsageSession per
        /// account, updating each row as its result arrives. A failure on one row does not stop the
        /// loop; a cancel ends the whole run.
        /// </summary>
        private async Task RefreshUsage()
        {
            // Demo mode makes no queries: it only re-stamps each existing usage with the current
            // time and pushes it back into the row, and rows without usage stay empty.
            if (demo)
            {
                foreach (AccountRow r in List.Items)
                {
                    if (r.Usage != null)
                    {
                        r.Usage.FetchedAt = DateTimeOffset.UtcNow;
                        r.SetUsage(r.Usage);
                    }
                }
                UpdateButtons();
                return;
            }
            // The busy flag is set before the first await, so a second click during a run returns
            // here instead of starting a parallel pass over the same rows.
            if (busy || vault == null || List.Items.Count == 0)
            {
                return;
            }
            busy = true;
            cancellation = new CancellationTokenSource();
            // The browser button is hidden for the length of the run; nothing in this method shows
            // it again.
            Element<Button>("BrowserButton").Visibility = Visibility.Collapsed;
            UpdateButtons();
            List<AccountRow> rows = List.Items.Cast<AccountRow>().ToList();
            int ok = 0;
            int failed = 0;
            try
            {
                Refresh();
                // The row list is taken again after Refresh, so the loop and the count in the
                // progress text follow whatever the list holds after that call.
                rows = List.Items.Cast<AccountRow>().ToList();
                string cli = Installation.CliExe();
                foreach (AccountRow row in rows)
                {
                    // The token is checked before each account, and again after each read
                    // finishes, so a cancel that lands while a read is in flight does not write
                    // that read's result into its row.
                    cancellation.Token.ThrowIfCancellationRequested();
                    row.BeginUsage();
                    // The position shown is ok + failed + 1: after two successes and one failure
                    // in a list of five, it reads 4/5.
                    Status("正在查詢帳號額度（" + (ok + failed + 1) + "/" + rows.Count + "）… 可按取消。查詢不會切換目前帳號。");
                    try
                    {
                        using UsageSession client = new UsageSession();
                        AccountUsage usage = await client.ReadAsync(cli, storage, row.Account, cancellation.Token);
                        cancellation.Token.ThrowIfCancellationRequested();
                        row.SetUsage(usage);
                        ok++;
                    }
                    catch (OperationCanceledException)
                    {
                        // The row is marked as cancelled and the exception is rethrown, so the
                        // outer handler reports the cancel once. Rows after it are left in
                        // whatever state they already had.
                        row.UsageFailed("查詢已取消，請重新更新額度。");
                        throw;
                    }
                    catch (Exception error)
                    {
                        // Only UserError messages reach the row as they are; any other exception
                        // shows a generic retry hint, and the loop moves on to the next account.
                        row.UsageFailed(error is UserError ? error.Message : "暫時無法查詢，請稍後重試。");
                        failed++;
                    }
                }
                Status("已更新 " + ok + " 個帳號的額度。" + (failed > 0 ? "另有 " + failed + " 個查詢失敗，請查看各帳號提示。" : "") + " 數值以查詢時間為準。");
            }
            catch (OperationCanceledException)
            {
                Status("額度查詢已取消，目前登入不受影響。");
            }
            catch (Exception error)
            {
                ShowError(error, "RefreshUsage");
            }
            finally
            {
                busy = false;
                // The token source is disposed and cleared on every exit path, including cancel
                // and error, before the buttons are refreshed from the reset busy flag.
                cancellation.Dispose();
                cancellation = null;
                UpdateButtons();
            }
        }

        /// <summary>
        /// Builds a modal confirmation window entirely in code. Confirming closes the window and
        /// asks runtimes to restore detected sessions; cancelling closes it with no change.
        /// </summary>
        private void StartDesktopControlClick(object sender, RoutedEventArgs e)
        {
            Window dialog = new Window();
            dialog.Title = "啟用桌面控制";
            // Setting Owner lets CenterOwner place the dialog over the main window and keeps it
            // above that window while it is open.
            dialog.Owner = Window;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.Width = 580;
            // Height follows the content but never goes below MinHeight, while the width starts at
            // 580.
            dialog.SizeToContent = SizeToContent.Height;
            dialog.MinHeight = 500;
            dialog.MaxWidth = 680;
            dialog.ResizeMode = ResizeMode.NoResize;
            dialog.Background = RosterTheme.Canvas;
            dialog.FontFamily = RosterTheme.Font;

            Border frame = new Border();
            frame.Margin = new Thickness(24);
            frame.Padding = new Thickness(26);
            frame.Background = RosterTheme.Surface;
            frame.BorderBrush = RosterTheme.Recessed;
            frame.BorderThickness = new Thickness(1);
            frame.CornerRadius = new CornerRadius(14);
            StackPanel panel = new StackPanel();
            frame.Child = panel;
            dialog.Content = frame;

            TextBlock title = new TextBlock();
            title.Text = "啟用桌面控制的確認";
            title.FontSize = 24;
            title.FontWeight = FontWeights.Bold;
            title.Margin = new Thickness(0, 0, 0, 14);
            panel.Children.Add(title);

            TextBlock message = new TextBlock();
            message.Text = "啟用不會影響 Codex CLI，也不會直接操作 VS Code。"
                + "開啟時，切換器會辨識是否正在使用目前或另一個 AppX 位置的 Codex App、CLI/VS Code 後端，"
                + "並確認沒有切換或恢復操作。關閉 App 時不會殺 task；這是正在運作的一般使用狀態，"
                + "不是停用控制，也不是啟用可能造成 UI 鎖死的額外障礙。\n\n"
                + "在官方 app-server 恢復活動工作階段前，Codex UI 配對、Remote Compute 與手機控制"
                + "可能暫時不可用。若這些用了 30 秒仍不可用，仍可再次啟用。切換開關只控制這個切換器，"
                + "開啟行為由 Codex 恢復驗證決定；成功伺服器握手後才送出 started。";
            message.TextWrapping = TextWrapping.Wrap;
            message.Foreground = RosterTheme.Muted;
            message.FontSize = 14.5;
            message.LineHeight = 24;
            message.Margin = new Thickness(0, 0, 0, 18);
            panel.Children.Add(message);
            StackPanel guidance = new StackPanel();
            guidance.Margin = new Thickness(0, 0, 0, 16);
            AddGuidanceRow(guidance, "拒絕", "無論哪種工作，受管 App 會保持開啟，只是可能不在控制中。");
            AddGuidanceRow(guidance, "使用控制", "已經開啟時按取消，會保持 App 開啟並維持目前控制，不會停用。");
            AddGuidanceRow(guidance, "切換帳號", "會讀到住家狀態檔中的等待狀態並把工作轉交給另一個帳號；沒有等待工作時才會連動關閉。");
            panel.Children.Add(guidance);

            Grid buttonRow = new Grid();
            ColumnDefinition leading = new ColumnDefinition();
            // The star-sized first column takes up the leftover width, which pushes the cancel and
            // confirm buttons to the right edge.
            leading.Width = new GridLength(1, GridUnitType.Star);
            buttonRow.ColumnDefinitions.Add(leading);
            ColumnDefinition cancelColumn = new ColumnDefinition();
            cancelColumn.Width = GridLength.Auto;
            buttonRow.ColumnDefinitions.Add(cancelColumn);
            ColumnDefinition acceptColumn = new ColumnDefinition();
            acceptColumn.Width = GridLength.Auto;
            buttonRow.ColumnDefinitions.Add(acceptColumn);
            panel.Children.Add(buttonRow);

            Button cancel = new Button();
            cancel.Content = "取消";
            cancel.Style = (Style)Window.Resources["Secondary"];
            cancel.Width = 110;
            cancel.Margin = new Thickness(0, 8, 0, 8);
            // IsCancel makes Escape and the cancel button close the dialog without further code.
            cancel.IsCancel = true;
            Grid.SetColumn(cancel, 1);
            buttonRow.Children.Add(cancel);

            Button confirm = new Button();
            confirm.Content = "啟用桌面控制";
            confirm.Style = (Style)Window.Resources["Primary"];
            confirm.Width = 140;
            confirm.Margin = new Thickness(12, 8, 0, 8);
            confirm.Click += async delegate(object confirmSender, RoutedEventArgs confirmEvent)
            {
                // The dialog is closed before the restore call, so the slow work runs after
                // ShowDialog has returned and does not hold the modal window open.
                dialog.Close();
                await RunManual(async delegate()
                {
                    // CancellationToken.None means this restore cannot be cancelled from here once
                    // it has started.
                    await runtimes.RestoreDetectedAsync(CancellationToken.None);
                    Status("已檢查並重送已辨識工作階段的恢復要求。請確認桌面／VS Code 視窗與登入帳號；未重送聊天訊息。");
                }, false);
            };
            Grid.SetColumn(confirm, 2);
            buttonRow.Children.Add(confirm);

            dialog.ShowDialog();
        }


        /// <summary>
        /// Ends a single leftover backend whose desktop owner has already exited, after the user
        /// confirms. The token comes from desktopStartupLifetime, so both the inspection and the
        /// termination stop when that lifetime is cancelled.
        /// </summary>
        private async Task TerminateOldBackendAsync()
        {
            CancellationToken lifetime = desktopStartupLifetime.Token;
            List<DesktopSessionState> sessions = await runtimes.Desktop.InspectAsync(lifetime);
            // Exactly one session is needed: zero sessions, or two or more, raise the same
            // UserError, as does a single session that cannot recover from its owner's exit, so
            // the app never guesses which backend to end.
            if (sessions.Count != 1 || !sessions[0].CanRecoverOwnerExit)
            {
                throw new UserError("沒有單一可核對且桌面已退出的舊 Codex 後端。");
            }
            // The warning box defaults to No, so pressing Enter does not end the backend; only an
            // explicit Yes goes on to termination.
            MessageBoxResult choice = MessageBox.Show(Window,
                "強制結束已關閉桌面的舊後端，可能中斷該後端尚未完成的工作。要繼續嗎？",
                "結束舊 Codex 後端",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (choice != MessageBoxResult.Yes)
            {
                return;
            }
            await runtimes.Desktop.TerminateRetiringBackendsAsync(sessions[0], lifetime, null);
            Status("舊 Codex 後端已退出。可重試切換帳號或開啟 Codex。");
        }

    }
}
