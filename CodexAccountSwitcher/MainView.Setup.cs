/*
 * Builds the main window from an embedded XAML resource, sets its artwork, prepares the quota,
 * budget and routing pages, and attaches every named button and checkbox to handlers in the rest
 * of the partial class. Most handlers hand the click to an account body there (save, rename,
 * remove, reorder, add, switch, restore), or run a command through Run and then call Load to
 * reload. Three dispatcher timers poll on 1, 60 and 3 second intervals, and closing the window
 * stops them. In demo mode, sample data is loaded at once instead of running Init when the window
 * loads.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

namespace CodexAccountSwitcher {
    public sealed partial class MainView {
        public MainView(bool demoMode, bool afterUpdate = false) {
            demo = demoMode;
            this.afterUpdate = afterUpdate;
            home = Installation.CodexHome;
            storage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexAccountSwitcher");
            // The window must be loaded before any Element or Click lookup below, because those
            // lookups find controls by name inside it.
            using (var source = typeof(MainView).Assembly.GetManifestResourceStream("MainWindow.xaml")) {
                Window = (Window)XamlReader.Load(source);
            }
            // Only the 32-pixel frame of the icon is used, and LoadArtwork throws if the icon has
            // no frame of that width.
            Window.Icon = LoadArtwork("RosterIcon.ico", 32);
            Element<Image>("RosterLogo").Source = LoadArtwork("RosterLogo.png");
            InitializeQuotaPage();
            InitializeBudgetAlerts();
            InitializeRoutingPage();
            Element<TextBlock>("RosterVersion").Text = "v" + RosterUpdate.Current;
            Click("CheckUpdateButton", (s,r) => CheckUpdate());
            Click("CaptionMinimizeButton", (s,r) => SystemCommands.MinimizeWindow(Window));
            Click("CaptionMaximizeButton", (s,r) => { if (Window.WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(Window); else SystemCommands.MaximizeWindow(Window); });
            Click("CaptionCloseButton", (s,r) => SystemCommands.CloseWindow(Window));
            // Caps the height to fit the work area but never below MinHeight: with height 1100,
            // work area 1000 and MinHeight 600, the result is min(1100, max(600, 976)) = 976. With
            // a work area of 500, the result is 600.
            Window.Height = Math.Min(Window.Height, Math.Max(Window.MinHeight, SystemParameters.WorkArea.Height - 24));
            List.SelectionChanged += (s,r) => UpdateButtons();
            Click("UsageButton", async (s,r) => { try { await RefreshUsage(); UpdateQuotaDisplay(await LoadQuotaCardsAsync()); } catch (Exception ex) { Element<TextBlock>("UsageText").Text = "刷新失敗：" + ex.Message; } });
            Click("SaveButton", async (s,r) => await RunManual(Save));
            Click("RenameButton", (s,r) => Guard(Rename));
            // The selected account is removed by its id only after an explicit Yes.
            Click("RemoveButton", (s,r) => { if (vault != null && List.SelectedItem is AccountRow row && Confirm("刪除這個帳號？本機檔案會移到回收目錄。")) Guard(Remove); });
            Click("MoveUpButton", (s,r) => Guard(() => MoveSelected(-1))); Click("MoveDownButton", (s,r) => Guard(() => MoveSelected(1)));
            Click("SelectPriorityButton", (s,r) => Guard(SelectPriority));
            Click("AddButton", AddAccountClick);
            Click("SwitchButton", (s,r) => ManualSwitch(Selected.Auth));
            Click("RestoreButton", (s,r) => RestoreFailure());
            Click("OpenAppButton", OpenCodexAppClick);
            // Cancels the running operation, or turns monitoring off when nothing is pending.
            Click("CancelButton", StopMonitoringClick);
            // If the current account is saved, its id is escaped by Ps and passed in single
            // quotes to set-current. Otherwise stop-desktop runs. The view reloads only when Run
            // returns non-null.
            Click("CancelButton", async (s,r) => { var g = vault == null || current == null ? null : vault.Data.Accounts.FirstOrDefault(a => a.Id == current.Id); if (await Run(home, g == null ? "stop-desktop" : "set-current '" + Ps(g.Id) + "'", true) != null) await Load("已取消進行中的切換"); });
            Click("BrowserButton", (s,r) => Guard(OpenBrowser));
            // The repair script runs with the repairs temp folder as its first argument, and Load
            // runs whatever Run returns.
            Click("RuntimeButton", async (s,r) => { Element<TextBlock>("ResultText").Text = "正在安裝並修復…"; var p = System.IO.Path.Combine(Installation.Directory, "repair-codex-roster.ps1"); await Run(System.IO.Path.Combine(Installation.CodexHome, ".tmp", "repairs"), "-NoLogo -NoProfile -ExecutionPolicy Bypass -File " + Quote(p), false); await Load("已完成安裝與修復"); });
            Click("RetireBackendButton", async (s,r) => await RetireCurrentBackend());
            Click("DesktopControlButton", (s,r) => Guard(ShowDesktopControl));
            // A null IsChecked counts as false, and the setting is saved as soon as the box is
            // clicked.
            Click("IntegrationButton", (s,r) => Guard(ShowIntegration)); Element<CheckBox>("MonitorCheck").Checked += MonitorChecked; Element<CheckBox>("MonitorCheck").Unchecked += MonitorUnchecked; Element<CheckBox>("InterruptCheck").Click += (s,r) => Guard(() => { if (vault != null) { vault.Data.AllowInterrupt = Element<CheckBox>("InterruptCheck").IsChecked == true; vault.Save(); } });
            Click("ContinueDesktopButton", async (s,r) => await FinishDesktopHandoff());
            // Closing is cancelled before the await, because setting Cancel after an await would
            // no longer block the close. The window stays open only while a handoff exists and
            // monitoring is off; any other close goes through WindowClosing.
            Window.Closing += async (s, args) => { if (vault != null && !vault.Data.AutoMonitorEnabled && RosterHandoff.Exists(continuation)) { args.Cancel = true; await StopDesktopHandoff(); } else WindowClosing(s, args); };
            freshnessTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            freshnessTimer.Tick += (s,r) => Guard(() => RowRefreshTimerTick(s, r));
            monitorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            monitorTimer.Tick += async (s,r) => await MonitorTick();
            desktopStartupTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            desktopStartupTimer.Tick += async (s,r) => await DesktopStartupTick();
            // Only the freshness timer starts when the window loads; the other two are started
            // elsewhere.
            Window.Loaded += (s,r) => { freshnessTimer.Start(); };
            Window.Closed += (s,r) => { freshnessTimer.Stop(); monitorTimer.Stop(); desktopStartupTimer.Stop(); desktopStartupLifetime.Cancel(); };
            // Init is attached to Loaded only outside demo mode, so demo data never triggers it.
            if (demo) LoadDemo(); else Window.Loaded += Init;
        }
        /// <summary>
        /// Decodes an embedded image with OnLoad caching, so the frames remain usable after the
        /// stream is disposed. A width of 0 returns the first frame; any other width returns the
        /// first frame of exactly that pixel width.
        /// </summary>
        static System.Windows.Media.Imaging.BitmapFrame LoadArtwork(string resource, int width = 0) {
            using (var source = typeof(MainView).Assembly.GetManifestResourceStream(resource)) {
                var frames = System.Windows.Media.Imaging.BitmapDecoder.Create(
                    source,
                    System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames;
                return width == 0 ? frames[0] : frames.First(frame => frame.PixelWidth == width);
            }
        }
    }
}
