/*
 * Wires the automatic account switcher and the desktop continuation workflow into the main window,
 * and drives the continuation and desktop-control parts of the UI. CreateAutomatic builds the
 * RuntimeCoordinator first, then the DesktopContinuationWorkflow, then the AutoSwitchController,
 * whose host delegates read auth.json and the vault and pass quota, apply, launch and continuation
 * steps on to `runtimes` and `continuation`. The remaining members compute continuation and
 * desktop-control state from shared fields (vault, runtimes, continuationSupport,
 * monitorRequested, desktopConnected, busy, manualOperation) and paint it into named elements.
 * They also gate manual operations and connect to or stop desktop processes outside managed
 * control. Finally they build the themed desktop-control dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace CodexAccountSwitcher
{
    public sealed partial class MainView
    {
        /// <summary>
        /// The order of construction matters. `runtimes.ConfirmQuietAsync` and
        /// `continuation.CancelAsync` are passed as method groups, which bind to their targets when
        /// the host object is built, so both fields must already be non-null. The continuation
        /// workflow's own delegates also read `runtimes`.
        /// </summary>
        void CreateAutomatic()
        {
            runtimes = new RuntimeCoordinator(storage, home);
            continuation = CreateContinuationWorkflow();
            automatic = new AutoSwitchController(
                new AutoSwitchHost
                {
                    ReadCurrent = delegate
                    {
                        // When ReadAuth returns null the host reports no current account instead
                        // of passing null to Account.Parse.
                        string raw = Files.ReadAuth(Path.Combine(home, "auth.json"));
                        return raw == null ? null : Account.Parse(raw);
                    },
                    ReadAccounts = delegate
                    {
                        // Accounts are ranked by BudgetPrimaryPreferred, highest key first.
                        // OrderByDescending is a stable sort, so accounts with equal keys keep
                        // their vault order. ToList snapshots the ranking for this one read.
                        return vault.Data.Accounts.OrderByDescending(delegate(Account a)
                        { return BudgetPrimaryPreferred(a.Id); }).ToList();
                    },
                    QueryUsage = QueryAutomaticUsage,
                    BudgetPaused = IsBudgetSecondaryPaused,
                    PrepareContinuation = delegate(
                        Account source, Account target,
                        Func<System.Threading.CancellationToken, System.Threading.Tasks.Task> revalidate,
                        System.Threading.CancellationToken token)
                    { return continuation.PrepareAsync(source, target, revalidate, token); },
                    ReadQuotaWaitSource = delegate { return continuation.WaitingForQuotaSourceId; },
                    ObserveQuotaWait = delegate(Account source, System.Threading.CancellationToken token)
                    { return continuation.ObserveQuotaWaitAsync(source, token); },
                    PrepareQuotaContinuation = delegate(
                        Account source, Account target,
                        Func<System.Threading.CancellationToken, System.Threading.Tasks.Task> revalidate,
                        System.Threading.CancellationToken token)
                    { return continuation.PrepareQuotaResetAsync(source, target, revalidate, token); },
                    RetainCurrentAccount = delegate(Account target) { continuation.MarkAccountApplied(target); },
                    CancelQuotaWait = delegate {
                        // When no quota wait is pending, this hands back an already completed
                        // false task and does not call CancelAsync at all.
                        return continuation.WaitingForQuotaSourceId == null
                        ? System.Threading.Tasks.Task.FromResult(false) : continuation.CancelAsync();
                    },
                    WaitForRuntimeExit = WaitForRuntimesToExit,
                    ConfirmRuntimeQuiet = runtimes.ConfirmQuietAsync,
                    PrepareApply = async delegate (Account target, string expectedId,
                        System.Threading.CancellationToken token)
                    {
                        // Waits for the runtimes to get ready for an auth change, bounded by 30
                        // seconds. It then rechecks cancellation and prepares the switch to the
                        // target; the controller runs the returned commit, which writes the login
                        // and then marks the continuation's account applied.
                        await runtimes.PrepareAuthMutationAsync(TimeSpan.FromSeconds(30), token);
                        token.ThrowIfCancellationRequested();
                        Action commit = await new SwitchService(vault, home, runtimes.CredentialProcessesRunning)
                            .PrepareAsync(target.Auth, false, expectedId, token, null);
                        return delegate { commit(); continuation.MarkAccountApplied(target); };
                    },
                    Launch = async delegate
                    {
                        // Launch and RestoreRuntimes call the same restore method and differ only
                        // in the boolean argument: true here, false in RestoreRuntimes.
                        await runtimes.RestoreAfterAbortedSwitchAsync(
                            Installation.DesktopExe(), true);
                    },
                    ContinueAfterSwitch = delegate(Account target, System.Threading.CancellationToken token)
                    { return continuation.ContinueAsync(target, token); },
                    CancelContinuation = continuation.CancelAsync,
                    RestoreRuntimes = delegate
                    { return runtimes.RestoreAfterAbortedSwitchAsync(Installation.DesktopExe(), false); },
                    UtcNow = delegate { return DateTimeOffset.UtcNow; }
                });
            // Raised whenever the controller's state changes. The status text is left alone during
            // manual operations so that it does not overwrite manual progress messages.
            automatic.Changed += delegate
            {
                Action stopMonitorsOnFault = null;
                if (!manualOperation)
                    Element<TextBlock>("AutoStatus").Text = automatic.StatusMessage;
                // Applies only when the controller has faulted and disabled itself while
                // monitoring was requested, and the window is neither closing nor running a manual
                // operation. It then turns monitoring off in memory, on the timer, on the checkbox
                // and, through Guard, in the saved vault setting.
                if (!manualOperation && !closing && !automatic.Enabled && monitorRequested
                    && automatic.State == AutoSwitchState.Faulted)
                {
                    monitorRequested = false;
                    monitorTimer.Stop();
                    SetMonitorCheck(false);
                    if (stopMonitorsOnFault == null)
                        stopMonitorsOnFault = delegate
                        {
                            vault.Data.AutoMonitorEnabled = false; vault.Save();
                        };
                    Guard(stopMonitorsOnFault);
                }
                UpdateButtons();
            };
            // Syncs the interrupt checkbox with the saved setting once, when the controller is
            // created.
            Element<CheckBox>("InterruptCheck").IsChecked = vault.Data.AllowInterrupt;
            UpdateContinuationButton();
        }

        /// <summary>
        /// In demo mode the in-memory flag is used. Otherwise a missing vault counts as false,
        /// while an unset AutoContinueDesktop value defaults to true.
        /// </summary>
        bool ContinuationRequested
        {
            get
            {
                if (demo) return demoContinueRequested;
                return vault != null && (vault.Data.AutoContinueDesktop ?? true);
            }
        }

        /// <summary>
        /// Continuation actually runs only when all four conditions hold: the installed version
        /// probed as Supported, the user asked for it, runtimes exist, and desktop control is
        /// requested.
        /// </summary>
        bool DesktopContinuationEnabled
        {
            get
            {
                return continuationSupport == DesktopContinuationSupport.Supported
                    && ContinuationRequested
                    && runtimes != null
                    && runtimes.Desktop.ControlRequested;
            }
        }

        /// <summary>
        /// RunManual is called with preserveMonitoring true, so the toggle is silently skipped
        /// while the automatic controller is running. Outside demo mode the vault is saved and then
        /// reloaded before the button is repainted.
        /// </summary>
        async Task ToggleContinuation()
        {
            if (busy || manualOperation) return;
            await RunManual(async delegate
            {
                bool desired = !ContinuationRequested;
                if (!demo)
                {
                    vault.Data.AutoContinueDesktop = desired;
                    vault.Save(); vault = new Vault(storage);
                }
                else demoContinueRequested = desired;
                UpdateContinuationButton();
                Status(desired ? "已開啟：切換後於原對話模式驗證自動續跑" : "已關閉自動續跑");
                await RefreshDesktopControlState();
            }, true);
        }

        /// <summary>
        /// Probes at most once. Any non-null result, including Unverified, blocks later probes.
        /// When the official app is absent, the field stays null and the probe is retried on the
        /// next call.
        /// </summary>
        async Task RefreshContinuationCompatibility()
        {
            string app = Installation.DesktopExe();
            if (continuationSupport != null || string.IsNullOrEmpty(app)) return;
            try
            {
                // The compatibility probe runs on the thread pool to keep the UI thread free. Any
                // exception it throws is recorded as Unverified.
                continuationSupport = await Task.Run(delegate {
                    return DesktopContinuationCompatibility.CheckTarget(DesktopPackageTarget.Resolve(app)); });
            }
            catch
            {
                continuationSupport = DesktopContinuationSupport.Unverified;
            }
            UpdateContinuationButton();
        }

        /// <summary>
        /// The mode text is chosen in a fixed priority order: switched off, LocalWorkOnly,
        /// Unverified, not yet probed, monitoring off, desktop not connected, and finally ready.
        /// The first matching case wins.
        /// </summary>
        void UpdateContinuationButton()
        {
            bool requested = ContinuationRequested;
            var button = Element<Button>("ContinueDesktopButton");
            button.Content = requested ? "關閉自動續跑" : "開啟自動續跑";
            button.Background = requested ? RosterTheme.Primary : RosterTheme.Surface;
            button.Foreground = requested ? Brushes.White : RosterTheme.Primary;
            button.BorderBrush = RosterTheme.Primary;
            button.ToolTip = "記住此開關；不會立即送出訊息。需版本相容、自動監看及受管桌面連線。";
            var text = Element<TextBlock>("ContinuationModeText");
            text.Text = !requested ? "自動續跑：已關閉"
                : continuationSupport == DesktopContinuationSupport.LocalWorkOnly
                    ? "自動續跑：設定已開啟 · 此版 Codex 暫不支援桌面續跑"
                    : continuationSupport == DesktopContinuationSupport.Unverified
                    ? "自動續跑：設定已開啟 · Codex 版本未通過驗證，暫不執行"
                    : continuationSupport == null ? "自動續跑：設定已開啟 · 版本尚未確認"
                    : !monitorRequested ? "自動續跑：已開啟 · 等待開啟自動監看"
                    : !desktopConnected ? "自動續跑：已開啟 · 等待桌面連線"
                    : "自動續跑：已開啟 · 等待額度觸發";
            // The text uses the primary colour only when continuation is requested and the version
            // is Supported. Every other state, including waiting for monitoring or a connection,
            // shows the warning colour.
            text.Foreground = requested && continuationSupport == DesktopContinuationSupport.Supported
                ? RosterTheme.Primary : RosterTheme.Warning;
            UpdateContinuationDetail();
        }

        /// <summary>
        /// A workflow-supplied detail always wins. The built-in LocalWorkOnly hint appears only
        /// when there is no detail and monitoring and continuation are both on. An empty result
        /// hides the text block.
        /// </summary>
        void UpdateContinuationDetail()
        {
            var text = Element<TextBlock>("ContinuationStatusText");
            string detail = continuationDetail;
            if (string.IsNullOrEmpty(detail) && monitorRequested && ContinuationRequested
                && continuationSupport == DesktopContinuationSupport.LocalWorkOnly)
                 detail = "此版 Codex 需回原對話手動續跑。";
            text.Text = detail ?? string.Empty;
            text.Visibility = string.IsNullOrEmpty(detail)
                ? Visibility.Collapsed : Visibility.Visible;
        }

        DesktopContinuationWorkflow CreateContinuationWorkflow()
        {
            // Shared by the delegates of this single workflow instance. Capture overwrites its
            // checkpoint with the latest one from the managed desktop, and Start looks up a turn
            // that was sent with it.
            var turn = new ContinuationTurn { owner = this };
            return new DesktopContinuationWorkflow(
                new ContinuationTicketStore(storage, home),
                new DesktopContinuationOperations
                {
                    Enabled = delegate { return DesktopContinuationEnabled; },
                    ReadCurrentId = delegate
                    {
                        string raw = Files.ReadAuth(Path.Combine(home, "auth.json"));
                        // Only the account id is needed here. A missing auth file yields a null
                        // id.
                        return raw == null ? null : Account.Parse(raw).Id;
                    },
                    Capture = turn.CaptureAsync,
                    BeforeInterrupt = WaitForContinuationInterruptAsync,
                    BindRestore = delegate (DesktopContinuationCheckpoint checkpoint, string operation,
                        System.Threading.CancellationToken token)
                    {
                        token.ThrowIfCancellationRequested();
                        runtimes.Desktop.BindContinuationRestore(checkpoint, operation);
                        // Binding runs synchronously, and the delegate then returns a completed
                        // false task.
                        return Task.FromResult(false);
                    },
                    Interrupt = async delegate (DesktopContinuationCheckpoint checkpoint,
                        System.Threading.CancellationToken token)
                    {
                        // Enablement is checked again at interrupt time, because settings can
                        // change after the checkpoint was captured. When disabled, the interrupt
                        // step ends without asking the desktop to stop the turn.
                        if (!DesktopContinuationEnabled) return;
                        await InterruptContinuationAsync(checkpoint, token);
                    },
                    WaitStopped = delegate (DesktopContinuationCheckpoint checkpoint,
                        System.Threading.CancellationToken token)
                    { return runtimes.Desktop.WaitContinuationStoppedAsync(checkpoint, token); },
                    PrepareAfterRestore = delegate (DesktopContinuationCheckpoint checkpoint, Account target,
                        System.Threading.CancellationToken token)
                    { return runtimes.Desktop.PrepareContinuationAsync(checkpoint, target.Id, target.Email, token); },
                    // Open has the desktop load the original conversation; Start opens it again
                    // on its own connection and sends the single continue turn.
                    Open = OpenContinuationAsync,
                    Start = turn.StartTurnAsync,
                    Release = delegate(DesktopContinuationCheckpoint checkpoint, string operation,
                        System.Threading.CancellationToken token)
                    {
                        return runtimes.Desktop.CancelContinuationAsync(checkpoint, operation, token);
                    },
                    Status = delegate(string text) {
                        // Status can arrive from worker threads. Dispatcher.Invoke runs the update
                        // synchronously on the UI thread, which is the only thread allowed to
                        // touch the text block.
                        Window.Dispatcher.Invoke(new Action(delegate {
                            continuationDetail = text; UpdateContinuationDetail(); })); }
                });
        }

        void SetMonitorCheck(bool value)
        {
            // The flag is raised only for the duration of the programmatic change, so code that
            // checks suppressMonitorChange can tell this apart from a user click.
            suppressMonitorChange = true;
            Element<CheckBox>("MonitorCheck").IsChecked = value;
            suppressMonitorChange = false;
        }

        /// <summary>
        /// Returns an already completed task without running the action when operations are busy,
        /// or when the caller wants monitoring kept and the automatic controller is currently
        /// running.
        /// </summary>
        Task RunManual(Func<Task> action, bool preserveMonitoring = false)
        {
            if (OperationsBusy || (preserveMonitoring && automatic != null && automatic.IsRunning))
                return Task.FromResult(0);
            return RunManualCore(action, preserveMonitoring);
        }

        /// <summary>
        /// Outside demo mode this throws UserError until `runtimes` has been created. Callers
        /// either catch that or let it surface as a user-facing error.
        /// </summary>
        bool DesktopControlRequested
        {
            get
            {
                if (demo) return demoDesktopControlRequested;
                if (runtimes == null) throw new UserError("桌面控制設定尚未讀取完成。");
                return runtimes.Desktop.ControlRequested;
            }
        }

        void UpdateDesktopControlIndicator()
        {
            var indicator = Element<TextBlock>("DesktopControlStatusText");
            bool requested;
            // A failed read, such as runtimes not being created yet, shows a warning text instead
            // of letting the error escape the UI update.
            try { requested = DesktopControlRequested; }
            catch { indicator.Text = "無法讀取桌面控制設定";
                indicator.Foreground = RosterTheme.Warning; return; }
            indicator.Text = requested ? "桌面 · " + desktopConnectionText
                : "桌面控制已關閉";
            indicator.Foreground = requested && desktopConnected
                ? RosterTheme.Primary : RosterTheme.Muted;
        }

        /// <summary>
        /// A session counts as connected only when all of these hold: control is enabled, the
        /// transport is ready, the state string is exactly "running", no backend exit code is
        /// recorded, and both host and app pass DesktopNative.Same.
        /// </summary>
        static bool IsConnectedDesktopSession(DesktopSessionState state)
        {
            return state != null && state.ControlEnabled && state.TransportReady
                && state.State == "running" && state.BackendExitCode == null
                && DesktopNative.Same(state.Host) && DesktopNative.Same(state.App);
        }

        static bool HasDesktopConnection(IList<DesktopSessionState> states)
        {
            return states != null && states.Any(IsConnectedDesktopSession);
        }

        async Task TryStartDesktopAutomatically()
        {
            // Demo is checked first, so the throwing DesktopControlRequested getter is reached
            // only outside demo mode. Any running desktop process makes this a no-op.
            if (demo || busy || closing || !DesktopControlRequested
                || ProcessInspector.Inspect().Any(p => p.Kind == "Desktop"))
                 return;
            await RunAutomaticResumeAsync();
        }

        Task<DesktopShutdownResult> RequestUnmanagedDesktopQuit(CancellationToken token,
            bool rememberStartupOwner = false)
        {
            // When desktop control is off, this returns a completed null result. Control is
            // checked again after launch prerequisites are validated, because it may be switched
            // off in between.
            if (!runtimes.Desktop.ControlRequested)
                 return Task.FromResult<DesktopShutdownResult>(null);
            return WithUnmanagedDesktop(token, delegate(DesktopProcessIdentity app)
            {
                runtimes.Desktop.ValidateLaunchPrerequisites(app.ExecutablePath);
                token.ThrowIfCancellationRequested();
                return !runtimes.Desktop.ControlRequested ? (DesktopShutdownResult)null
                    : DesktopNative.Shutdown(app); }, rememberStartupOwner);
        }

        /// <summary>
        /// Runs on the thread pool. When foreground activation is allowed it connects to any
        /// running desktop; otherwise the managed package name is passed to ConnectRunning. Finding
        /// none throws InvalidOperationException, or OperationCanceledException if cancellation
        /// came first. The identity is always disposed in finally once the action returns, so the
        /// action must not keep it.
        /// </summary>
        Task<T> WithUnmanagedDesktop<T>(CancellationToken token,
            Func<DesktopProcessIdentity, T> action, bool rememberStartupOwner = false)
        {
            return Task.Run(delegate()
            {
                DesktopProcessIdentity unmanaged = null;
                try
                {
                    unmanaged = LocalClientActivation.AllowForegroundActivation()
                        ? DesktopNative.ConnectRunning()
                        : DesktopNative.ConnectRunning(runtimes.Desktop.ResolveStartTarget().PackageFullName);
                
                    if (unmanaged == null)
                    {
                        token.ThrowIfCancellationRequested();
                        throw new InvalidOperationException();
                    }
                        
                    token.ThrowIfCancellationRequested();
                    if (rememberStartupOwner)
                         runtimes.Desktop.RememberStartupUnmanaged(unmanaged);
                    return action(unmanaged);
                }
                finally { ProcessInspector.DisposeIdentity(unmanaged); }
            }, token);
        }

        /// <summary>
        /// Returns false unless a managed desktop identity is found and startup ownership is
        /// ManagedBackendUnknown. In that case it first tries a stop bounded by 12 seconds. When
        /// that gives a null result, it prepares a forced shutdown with the same bound and stops
        /// the process directly. Either way it reports true.
        /// </summary>
        Task<bool> TryRecoverStartupBackend(CancellationToken token)
        {
            return Task.Run(async delegate()
            {
                using (var desktop = runtimes.Desktop.ConnectManagedIdentity())
                {
                    if (desktop == null || runtimes.Desktop.StartupOwnership != DesktopStartupOwnership.ManagedBackendUnknown)
                        return false;
                    DesktopShutdownResult confirmed = await runtimes.Desktop.StopAsync(
                        TimeSpan.FromSeconds(12), token);
                    if (confirmed == null)
                    {
                        desktop.PrepareForceShutdown(TimeSpan.FromSeconds(12), token);
                        await ProcessInspector.StopAsync(desktop.Process, token)
                            .ConfigureAwait(false);
                    }
                    return true;
                }
            }, token);
        }

        /// <summary>
        /// Each actor's own identity and, when present, its parent's identity are disposed.
        /// </summary>
        static void DisposeDesktopActors(IEnumerable<DesktopProcessIdentity> actors)
        {
            foreach (var actor in actors)
            {
                ProcessInspector.DisposeIdentity(actor);
                if (actor.ParentIdentity != null)
                     ProcessInspector.DisposeIdentity(actor.ParentIdentity);
            }
        }

        async Task OpenCodexApp()
        {
            // The busy flag prevents overlapping opens. Errors are shown to the user, and the
            // finally block always clears busy and refreshes buttons and desktop state, even after
            // a failure.
            if (busy) return;
            SetBusy(true);
            try
            {
                await OpenDesktop();
            }
            catch (Exception error) { ShowError(error);
            }
            finally
            {
                SetBusy(false);
                UpdateButtons(); await RefreshDesktopControlState();
            }
        }

        Window CreateThemedDialog(string title, double width)
        {
            // The dialog is owned by the main window and centred on it. Copying the window's
            // implicit Button style, keyed by typeof(Button), makes the dialog's buttons match the
            // main theme.
            var dialog = new Window { Title = title, Owner = Window, Width = width,
                Icon = Window.Icon,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize, Background = RosterTheme.Cream,
                Foreground = RosterTheme.Ink, FontFamily = Window.FontFamily };
            dialog.Resources[typeof(Button)] = Window.Resources[typeof(Button)];
            return dialog;
        }

        void ShowDesktopControl()
        {
            CreateDesktopControlDialog().ShowDialog();
        }

        Window CreateDesktopControlDialog()
        {
            var dialog = CreateThemedDialog("桌面控制", 610);
            // Height is capped at 570 or at the work area minus 40, whichever is smaller. The
            // ScrollViewer added at the end keeps content reachable on short screens.
            dialog.Height = Math.Min(570, SystemParameters.WorkArea.Height - 40);
            var panel = new StackPanel { Margin = new Thickness(25) };
            // Outside demo mode this throws UserError while runtimes is null, so in that state the
            // dialog is never built.
            bool requested = DesktopControlRequested;
            TextBlock stateTitle = new TextBlock { Name = "DesktopControlStateTitle",
                FontSize = 18, FontWeight=FontWeights.SemiBold };
            TextBlock stateDetail = new TextBlock { TextWrapping = TextWrapping.Wrap,
                Margin=new Thickness(0,4,0,0), FontSize=12 };
            var state = new Border { Child=new StackPanel {
                Children = { stateTitle,stateDetail }},
                Padding = new Thickness(14,12,14,12), CornerRadius=new CornerRadius(8),
                Margin = new Thickness(0,0,0,12) };
            panel.Children.Add(state);
            // The switch is editable only outside demo mode, with runtimes present, and with no
            // busy state, manual operation or running automatic controller.
            var controlSwitch = new CheckBox {
                Name = "DesktopControlSwitch", Content = "開啟桌面自動控制（記住此設定）",
                IsChecked = requested, IsEnabled = !demo && runtimes != null && !busy
                    && !manualOperation && (automatic == null || !automatic.IsRunning),
                FontWeight = FontWeights.SemiBold, Margin=new Thickness(0,0,0,14) };
            panel.Children.Add(controlSwitch);
            RoutedEventHandler clickHandler = async delegate
            {
                await SetDesktopControlRequested(controlSwitch.IsChecked == true);
            };
            controlSwitch.Click += clickHandler;
            // Paints the state once immediately, so the dialog has content before Loaded fires.
            Refresh();
            RoutedEventHandler loadedHandler = delegate
            {
                // On Loaded, the lifecycle presentation is refreshed before repainting. The
                // current lifecycle event is then handled, so the dialog reflects desktop state at
                // the moment it appears.
                runtimes.Desktop.Lifecycle.RefreshPresentation(); Refresh();
                HandleDesktopLifecycleChange(runtimes.Desktop.Lifecycle.CurrentEvent);
            };
            dialog.Loaded += loadedHandler;
            panel.Children.Add(new TextBlock { Text =
                "Roster 開啟時會自動連線。若已有一般 Codex 視窗，會在確認後送出正常退出，再接管重開。",
                TextWrapping = TextWrapping.Wrap, LineHeight = 22 });
            // Captured once when the dialog is created. The click handler uses it both to revert
            // the checkbox on error and to choose which status message to show.
            bool savedBlockLocalWork = !demo && runtimes != null
                && runtimes.Desktop.BlockLocalWork;
            var blockLocalWork = new CheckBox { Content =
                "受管桌面封鎖 Local Work（重新啟動後生效）",
                IsChecked = savedBlockLocalWork, IsEnabled = !demo && runtimes != null
                    && !busy && !manualOperation && (automatic == null || !automatic.IsRunning),
                Margin = new Thickness(0,14,0,0) };
            var localWorkStatus = new TextBlock { Text =
                "僅影響下次由切換器啟動的桌面。請正常 Quit 後重新開啟；封鎖後 Local Work 無法使用，可能顯示設定錯誤。無法驗證 App 版本時會停止啟動。",
                TextWrapping = TextWrapping.Wrap, LineHeight = 20,
                Foreground = RosterTheme.Muted, Margin = new Thickness(0,6,0,0) };
            // The first message is shown only when the block was saved as on, is being turned off,
            // and a desktop process is still running. Otherwise the message depends only on the
            // new value. Any failure restores the checkbox to the saved value and shows the error.
            blockLocalWork.Click += async delegate {
                try
                {
                    if (demo || runtimes == null) throw new UserError("正式環境設定尚未讀取完成。");
                    bool value = blockLocalWork.IsChecked == true;
                    runtimes.Desktop.SetBlockLocalWork(value);
                    bool active = ProcessInspector.Inspect().Any(p => p.Kind == "Desktop");
                    localWorkStatus.Text = savedBlockLocalWork && !value && active
                        ? "已開啟；官方程式仍在執行時，Local Work 可能仍顯示無法使用。Quit 後重新開啟即會恢復。"
                        : value ? "已開啟；下次啟動受管桌面時生效。Local Work 可能會自動停用且無法手動開啟。"
                          + Environment.NewLine + "若遇版本無法驗證，切換器會停止啟動桌面。若已啟用並造成設定錯誤，請關閉此開關後正常 Quit 並重新開啟。"
                        : "已關閉；下次啟動受管桌面時生效。建議先正常 Quit，再重新開啟。";
                }
                catch (Exception error)
                { blockLocalWork.IsChecked = savedBlockLocalWork; ShowError(error); }
            };
            panel.Children.Add(blockLocalWork);
            panel.Children.Add(localWorkStatus);
            AddRecoveryButton(dialog, panel);
            dialog.Content = new ScrollViewer { Content=panel, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
            return dialog;
        }

        /// <summary>
        /// Opens the integration dialog modally, blocking the main window until it closes.
        /// </summary>
        void ShowIntegration()
        {
            CreateVSCodeIntegrationDialog().ShowDialog();
        }
    }
}
