/*
 * Joins the names the window's wiring gives its desktop jobs to the bodies elsewhere in the
 * partial class: the 3-second start/attach tick, the connection refresh, ending an old backend,
 * the continuation button, stopping a hand-off before the window closes, the startup attempt, the
 * desktop-control switch and the state box of its dialog, and status text sent from worker
 * threads.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CodexAccountSwitcher {
    public sealed partial class MainView {
        Task DesktopStartupTick() { return QueryAndAttachDesktopAsync(); }
        Task RefreshDesktopControlState() { return RefreshDesktopSessionStateAsync(); }
        /// <summary>
        /// The "結束舊版後端" button: ends the single leftover backend whose desktop window has
        /// already exited, after the user says Yes.
        /// </summary>
        Task RetireCurrentBackend() { return RunManual(TerminateOldBackendAsync, true); }
        /// <summary>
        /// The continuation button only flips the saved preference; nothing is sent.
        /// </summary>
        Task FinishDesktopHandoff() { return ToggleContinuation(); }
        /// <summary>
        /// Runs when closing was refused because a hand-off is still held: it is released and
        /// closed for good, and the window closes once none is left.
        /// </summary>
        async Task StopDesktopHandoff() {
            await Guard(continuation.CancelAsync);
            if (!RosterHandoff.Exists(continuation)) Window.Close();
        }
        /// <summary>
        /// Runs the action on the window thread and waits for it.
        /// </summary>
        void Ui(Action action) { Window.Dispatcher.Invoke(action); }
        /// <summary>
        /// Control is requested and no desktop process runs, so the managed desktop is started at
        /// once, with nothing to wait for.
        /// </summary>
        Task RunAutomaticResumeAsync() { return RunManual(() => StartDesktopControlCore(false), true); }

        /// <summary>
        /// Saves the switch of the desktop-control dialog. Turning control on lets the startup tick
        /// attach or start the managed desktop; turning it off stops the tick first, so it cannot
        /// start anything, and then disables every session. The dialog is repainted from the
        /// stored setting either way.
        /// </summary>
        async Task SetDesktopControlRequested(bool requested) {
            try {
                runtimes.Desktop.SetControlRequested(requested);
                if (requested) {
                    startupQuitRequested = false;
                    desktopStartupTimer.Start();
                } else {
                    desktopStartupTimer.Stop();
                    await RunManual(() => runtimes.Desktop.DisableAsync(CancellationToken.None), false);
                }
                desktopConnected = false;
                desktopConnectionText = requested ? "待開啟受管桌面" : "自動控制已停用";
            } catch (Exception error) { ShowError(error); }
            UpdateDesktopControlIndicator();
            Guard(() => {
                runtimes.Desktop.Lifecycle.RefreshPresentation();
                HandleDesktopLifecycleChange(runtimes.Desktop.Lifecycle.CurrentEvent);
            });
        }

        /// <summary>
        /// Paints the state box and the switch of an open desktop-control dialog: whether control
        /// is on, and what the latest recorded session reports (or the connection text when none
        /// is recorded).
        /// </summary>
        void HandleDesktopLifecycleChange(DesktopSessionState lifecycleEvent) {
            foreach (Window dialog in Window.OwnedWindows) {
                if (!(LogicalTreeHelper.FindLogicalNode(dialog, "DesktopControlStateTitle") is TextBlock title)) continue;
                var lines = (StackPanel)title.Parent;
                bool requested = DesktopControlRequested;
                title.Text = requested ? "● 桌面控制已開啟" : "○ 桌面控制已關閉";
                title.Foreground = requested ? RosterTheme.Primary : RosterTheme.Muted;
                ((TextBlock)lines.Children[1]).Text = !requested ? "關閉設定已保留；重新開啟切換器不會自動啟用。"
                    : lifecycleEvent != null ? lifecycleEvent.Describe() : "桌面 · " + desktopConnectionText;
                ((Border)lines.Parent).Background = requested ? RosterTheme.Mist : RosterTheme.Surface;
                if (LogicalTreeHelper.FindLogicalNode(dialog, "DesktopControlSwitch") is CheckBox controlSwitch)
                    controlSwitch.IsChecked = requested;
            }
        }

        /// <summary>
        /// One row of the confirmation dialog: a bold title over a muted explanation.
        /// </summary>
        void AddGuidanceRow(StackPanel panel, string title, string text) {
            panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 6, 0, 0) });
            panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = RosterTheme.Muted, LineHeight = 21 });
        }
    }
}
