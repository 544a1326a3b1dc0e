/*
 * Builds the editable routing-rule cards and connects the window's buttons, closing and lifecycle
 * events to the account API, the vault settings and the status line. Each rule card edits its
 * RoutingRule object in place, flags routing as changed and redraws only its own summary, while
 * reorder and delete change routingRules and rebuild every card through RenderRoutingRules.
 * Percent text that fails validation is kept in invalidPercent so it survives redraws, and
 * SaveRouting reads each percent box again before posting the whole list. Button handlers run
 * through Guard or RunAccountAction, and background callbacks push status text through the window
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Web.Script.Serialization;
namespace CodexAccountSwitcher {
public sealed partial class MainView {
        /// <summary>
        /// Flat value and label pairs turned into options by Choices; "any" is also used for a rule
        /// whose TaskFit is null.
        /// </summary>
        private static readonly RoutingOption[] TaskChoices = Choices(
            "any", "所有任務", "opus_preferred", "較適合 Opus 的任務", "large_frontend", "大型網頁前端");
        /// <summary>
        /// Values stored in rule.Window to choose which quota window supplies the remaining
        /// percentage.
        /// </summary>
        private static readonly RoutingOption[] WindowChoices = Choices(
            "minimum", "最低剩餘", "five_hour", "5 小時剩餘", "weekly", "每週剩餘");
        /// <summary>
        /// A reset time entered by hand for one quota line, identified by the owner, pool and
        /// window triple.
        /// </summary>
        public sealed class ManualReset {
            public string Owner { get; set; }
            public string Pool { get; set; }
            public string Window { get; set; }
            public string ResetAt { get; set; }
            /// <summary>
            /// The roster script's "list" output also names the reset's quota scope and when it
            /// was last changed; ManagedUntil is filled from the bridge's slot state on load.
            /// </summary>
            public string Scope { get; set; }
            public string UpdatedAt { get; set; }
            public DateTimeOffset? ManagedUntil { get; set; }
            /// <summary>
            /// All three keys must be equal as strings; a null key matches only a null key.
            /// </summary>
            internal bool Matches(QuotaLine line) {
                return Owner == line.Owner && Pool == line.Pool && Window == line.Window;
            }
        }
        public sealed class ResetSnapshot {
            public bool Ok { get; set; }
            public string Error { get; set; }
            public string Day { get; set; }
            public string Primary { get; set; }
            public string Secondary { get; set; }
            public ManualReset[] Resets { get; set; }
            public BudgetAccount AccountState { get; set; }
            /// <summary>
            /// From the roster script: the fingerprint of the roster the snapshot was made for,
            /// and the login that was active in auth.json at that time.
            /// </summary>
            public string Fingerprint { get; set; }
            public ActiveLogin Active { get; set; }
            /// <summary>
            /// Primary is checked first, so an owner equal to both slots reports "primary"; an
            /// owner matching neither slot is "unassigned".
            /// </summary>
            internal string Role(string owner) {
                if (owner == Primary) return "primary";
                if (owner == Secondary) return "secondary";
                return "unassigned";
            }
        }
        /// <summary>
        /// True only for a non-null account stamped with budgetActiveDay.
        /// </summary>
        private bool IsCurrentDay(BudgetAccount a) { return a != null && a.Day == budgetActiveDay; }
        /// <summary>
        /// A paused secondary counts only for the active day and only while no override is set.
        /// </summary>
        private bool IsPausedSecondary(BudgetAccount a) { return a.Role == "secondary" && a.Day == budgetActiveDay && a.Paused && !a.Override; }
        /// <summary>
        /// An empty string counts the same as null, so a rule missing either end is incomplete.
        /// </summary>
        private static bool IsIncompleteRule(RoutingRule r) { return string.IsNullOrEmpty(r.Source) || string.IsNullOrEmpty(r.Target); }
        /// <summary>
        /// The button handlers capture index, so the card is only correct for the current order;
        /// move and delete therefore rebuild every card through RenderRoutingRules.
        /// </summary>
        private Border RuleCard(RoutingRule rule, int index) {
            StackPanel panel = new StackPanel();
            Border card = RoutingCard(panel);
            TextBlock position = Caption(
                (index + 1).ToString("00"), 13, true);
            Border badge = new Border { Background = RosterTheme.Mist, Child = position,
                Padding = new Thickness(8, 5, 8, 5), CornerRadius = new CornerRadius(7),
                Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            TextBlock task = Caption("", 15, true);
            TextBlock quota = Caption("", 13, false);
            TextBlock target = Caption("", 14, true);
            target.Foreground = RosterTheme.Primary;
            target.Margin = new Thickness(0, 5, 0, 0);
            quota.Margin = new Thickness(0, 8, 0, 0);
            CheckBox enabled = new CheckBox { IsChecked = rule.Enabled, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0), FontSize = 13, Cursor = Cursors.Hand };
            DockPanel header = new DockPanel();
            header.Children.Add(badge); header.Children.Add(enabled); header.Children.Add(task);
            WrapPanel actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            StackPanel editor = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
            Button edit = new Button();
            // Recomputes everything derived from the rule and from expandedRules, so any edit can
            // call it without rebuilding the card; the summary shows an input hint instead of the
            // percent while the box holds rejected text.
            Action update = delegate {
                bool expanded = expandedRules.Contains(rule);
                editor.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
                edit.Content = expanded ? "收合" : "編輯";
                card.BorderBrush = expanded ? RosterTheme.Lavender : RosterTheme.SoftGold;
                enabled.Content = rule.Enabled ? "啟用" : "停用";
                enabled.Foreground = rule.Enabled ? RosterTheme.Primary : RosterTheme.Muted;
                task.Text = OptionName(TaskChoices, rule.TaskFit ?? "any");
                quota.Text = "當　" + OptionName(routingData.Sources, rule.Source)
                    + "  ·  " + OptionName(WindowChoices, rule.Window)
                    + " " + rule.Operator + " " + (invalidPercent.ContainsKey(rule) ? "請輸入 0 至 100"
                        : rule.Percent.ToString(CultureInfo.InvariantCulture) + "%");
                target.Text = "→　" + OptionName(routingData.Sources, rule.Target);
                target.Foreground = rule.Enabled ? RosterTheme.Primary : RosterTheme.Muted;
            };
            // The rule is edited in place, so routingRules already holds the new value; this only
            // flags the change and refreshes the summary.
            Action changed = delegate { MarkRoutingChanged(); update(); };
            enabled.Checked += delegate { rule.Enabled = true; changed(); };
            enabled.Unchecked += delegate { rule.Enabled = false; changed(); };
            // The labels double as action keys: move up, move down, edit and delete are told apart
            // by comparing these strings in the click handler, so changing a label means changing
            // every comparison too.
            string[] names = { "上移", "下移", "編輯", "刪除" };
            for (int i = 0; i < names.Length; i++) {
                string action = names[i];
                // Edit reuses the button created above so update can switch its caption between
                // edit and collapse.
                Button button = action == "編輯" ? edit : new Button { Content = action };
                button.Padding = new Thickness(10, 5, 10, 5);
                button.Margin = new Thickness(5, 0, 0, 0);
                // Move up is disabled on the first card and move down on the last; edit and delete
                // are always enabled. With three rules, index 2 enables move up but not move down.
                button.IsEnabled = action == "上移" ? index > 0 : (action != "下移" || index < routingRules.Count - 1);
                if (action == "刪除") button.Foreground = RosterTheme.Warning;
                if (action == "編輯") {
                    button.Background = RosterTheme.Mist; button.BorderBrush = Brushes.Transparent;
                }
                button.Click += delegate {
                    if (action == "編輯") {
                        // When Add reports the rule already present it is removed instead, so each
                        // click flips the expanded state.
                        if (!expandedRules.Add(rule)) expandedRules.Remove(rule);
                        update(); return;
                    }
                    // Move and delete both begin by removing the rule at its captured index;
                    // moving index 2 up then reinserts it at index 1.
                    MarkRoutingChanged(); routingRules.RemoveAt(index);
                    // Deleting also drops the rule's entries in expandedRules and invalidPercent
                    // so those collections stop referring to it.
                    if (action == "刪除") { expandedRules.Remove(rule); invalidPercent.Remove(rule); RenderRoutingRules(null); return; }
                    routingRules.Insert(index + (action == "上移" ? -1 : 1), rule);
                    // The moved rule is handed to the redraw; delete passes null because its rule
                    // is gone.
                    RenderRoutingRules(rule);
                };
                actions.Children.Add(button);
            }
            panel.Children.Add(Pair(header, actions, 565));
            panel.Children.Add(quota); panel.Children.Add(target); panel.Children.Add(editor);
            // A null TaskFit is shown and edited as "any".
            ComboBox taskChoice = RoutingChoice(TaskChoices, rule.TaskFit ?? "any", delegate(string v) {
                rule.TaskFit = v; changed(); });
            // Sources flagged TargetOnly can still be picked as the target below, but never as the
            // source whose quota is checked.
            ComboBox source = RoutingChoice(routingData.Sources.Where(delegate(RoutingOption o) {
                return !o.TargetOnly; }), rule.Source, delegate(string v) { rule.Source = v; changed(); });
            editor.Children.Add(Pair(Field("任務類型", taskChoice), Field("檢查額度的模型", source), 570));
            ComboBox window = RoutingChoice(WindowChoices, rule.Window, delegate(string v) {
                rule.Window = v; changed(); });
            // Each operator is both value and label, and the chosen text is stored unchanged in
            // rule.Operator.
            ComboBox comparison = RoutingChoice(Choices(">", ">", ">=", ">=", "<", "<", "<=", "<=", "=", "="),
                rule.Operator, delegate(string v) { rule.Operator = v; changed(); });
            comparison.Width = 80;
            // The box reopens with the rejected text when one is pending, so a redraw does not
            // replace what was typed with the last valid number.
            TextBox percent = new TextBox { Text = invalidPercent.ContainsKey(rule) ? invalidPercent[rule]
                : rule.Percent.ToString(CultureInfo.InvariantCulture), Width = 76, Margin = new Thickness(8,0,6,0),
                VerticalContentAlignment = VerticalAlignment.Center };
            // SaveRouting looks the box up here to read its current text.
            percentBoxes.Add(rule, percent);
            AutomationProperties.SetName(comparison, "比較運算子"); AutomationProperties.SetName(percent, "剩餘百分比");
            // Text that parses with the invariant culture to a value from 0 to 100 becomes
            // rule.Percent and clears the pending entry; "1e2" is accepted as 100, while "abc",
            // "101" or "50,5" are kept as pending text and rule.Percent keeps its last valid
            // value.
            percent.TextChanged += delegate {
                double parsed;
                if (double.TryParse(percent.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
                    && parsed >= 0 && parsed <= 100) { rule.Percent = parsed; invalidPercent.Remove(rule); }
                else invalidPercent[rule] = percent.Text;
                changed();
            };
            StackPanel threshold = new StackPanel { Orientation = Orientation.Horizontal };
            threshold.Children.Add(comparison); threshold.Children.Add(percent);
            threshold.Children.Add(Caption("%", 14, false));
            Panel limit = Pair(Field("額度期間", window), Field("剩餘門檻", threshold), 425);
            limit.Margin = new Thickness(0, 12, 0, 12); editor.Children.Add(limit);
            editor.Children.Add(Field("符合時分派給", RoutingChoice(routingData.Sources, rule.Target,
                delegate(string v) { rule.Target = v; changed(); })));
            update();
            return card;
        }
        /// <summary>
        /// Rules with pending invalid text keep their last valid Percent; every other rule takes
        /// its value from its box again, using the same invariant 0 to 100 check as the editor.
        /// </summary>
        private async Task SaveRouting() {
            foreach (RoutingRule rule in routingRules) {
                double value;
                if (!invalidPercent.ContainsKey(rule) && double.TryParse(percentBoxes[rule].Text,
                    NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= 0 && value <= 100)
                    rule.Percent = value;
            }
            // The whole list goes out in one request under the rules key.
            await Api.BrowsePost<object>("set-session-routing", new { rules = routingRules });
        }
        private void MinimizeClick(object sender, RoutedEventArgs args) {
            SystemCommands.MinimizeWindow(Window);
        }
        /// <summary>
        /// A maximized window is restored; any other state is maximized.
        /// </summary>
        private void MaximizeClick(object sender, RoutedEventArgs args) {
            if (Window.WindowState == WindowState.Maximized) {
                SystemCommands.RestoreWindow(Window);
                return;
            }
            SystemCommands.MaximizeWindow(Window);
        }
        private void CloseClick(object sender, RoutedEventArgs args) {
            SystemCommands.CloseWindow(Window);
        }
        private void AccountSelectionChanged(object sender, SelectionChangedEventArgs args) {
            UpdateButtons();
        }
        /// <summary>
        /// The API call is passed as a delegate together with the progress text that
        /// RunAccountAction shows.
        /// </summary>
        private async void SwitchClick(object sender, RoutedEventArgs args) {
            await RunAccountAction(delegate { return Api.SwitchAuto(); }, "正在切換帳號...");
        }
        private async void LaunchClick(object sender, RoutedEventArgs args) {
            await RunAccountAction(delegate { return Api.Launch(); }, "正在啟動啟用的後端...");
        }
        private async void StopClick(object sender, RoutedEventArgs args) {
            await Task.Run(new Action(Api.StopServerAndWait));
        }
        private async void LogoutClick(object sender, RoutedEventArgs args) {
            // Declining the confirmation returns before any API call is made.
            if (!await Dialog.Confirm(Window, "登出", "要結束受管後端任務並登出嗎？")) return;
            await RunAccountAction(delegate { return Api.Browse<LogoutResponse>("codex_logout", new { }); }, "正在結束受管後端任務...");
        }
        private async void OpenCodexClick(object sender, RoutedEventArgs args) {
            await RunAccountAction(delegate { return Api.Jump(); }, "正在開啟 Codex...");
        }
        private async void ResumeClick(object sender, RoutedEventArgs args) {
            // Sends the session id stored in the vault; the status is set only after RefreshAll
            // finishes and reports the outcome of this call. A failure becomes the status message.
            await Guard(async delegate {
                ResumeResponse response = await Api.Post<ResumeResponse>(
                    "ResumeChat", new { sessionId = vault.Data.CurrentSessionId });
                await RefreshAll();
                Status(response.Ok ? "正在以原本的會話與工作目錄打開 Codex。" : "沒有可恢復的會話。");
            });
        }
        /// <summary>
        /// Synchronous work is passed to Guard as an Action, while Task-returning work is awaited.
        /// </summary>
        private void PriorityClick(object sender, RoutedEventArgs args) { Guard(new Action(SelectPriority)); }
        private async void AddClick(object sender, RoutedEventArgs args) {
            await Guard(new Func<Task>(AddFlow));
        }
        private async void RenameClick(object sender, RoutedEventArgs args) {
            // The synchronous operation is wrapped in an already completed task so it goes through
            // the awaited Guard call.
            await Guard(delegate { Rename(); return Task.FromResult(0); });
        }
        private async void RemoveClick(object sender, RoutedEventArgs args) {
            await Guard(delegate { Remove(); return Task.FromResult(0); });
        }
        private async void MoveUpClick(object sender, RoutedEventArgs args) {
            await Guard(delegate { MoveSelected(-1); return Task.FromResult(0); });
        }
        private async void MoveDownClick(object sender, RoutedEventArgs args) {
            await Guard(delegate { MoveSelected(1); return Task.FromResult(0); });
        }
        private void BrowserClick(object sender, RoutedEventArgs args) {
            Guard(new Action(OpenBrowser));
        }
        private async void AnalysisClick(object sender, RoutedEventArgs args) {
            await Guard(Analysis);
        }
        private async void TokenClick(object sender, RoutedEventArgs args) {
            await Guard(Token);
        }
        private void DesktopControlHelpClick(object sender, RoutedEventArgs args) {
            Guard(new Action(ShowDesktopControl));
        }
        private void IntegrationClick(object sender, RoutedEventArgs args) {
            Guard(new Action(ShowIntegration));
        }
        private async void DiagnosticsClick(object sender, RoutedEventArgs args) {
            await Guard(Diagnostics);
        }
        private async void SaveBudgetClick(object sender, RoutedEventArgs args) {
            await Guard(SaveBudgetSettings);
        }
        private void InterruptChanged(object sender, RoutedEventArgs args) {
            // Skipped while no vault is loaded; an indeterminate checkbox is saved as false, and
            // the setting is written at once.
            Guard(delegate {
                if (vault != null) {
                    vault.Data.AllowInterrupt = Element<CheckBox>("InterruptCheck").IsChecked == true;
                    vault.Save();
                }
            });
        }
        private async void ResetRoutingClick(object sender, RoutedEventArgs args) {
            // Does nothing when there are no rules or the user cancels the confirmation. The local
            // rules are cleared only after the server cleared its own; a failure becomes the status
            // message.
            if (routingRules.Count == 0 || !await Dialog.Confirm(Window, "精細路由",
                "已按欄位分派的會話將改由預設模型接手。要重設嗎？")) return;
            MarkRoutingChanged();
            await Guard(async delegate {
                await Api.BrowsePost<object>("clear-session-routing", new { all = true });
                expandedRules.Clear(); routingRules.Clear(); RenderRoutingRules(null);
            });
        }
        private void ApplicationExit(object sender, EventArgs args) {
            // Background jobs stop first, then the server is stopped and waited on, then sign-in
            // leftovers are cleaned up.
            Guard(delegate { Api.StopJobs(); Api.StopServerAndWait(); CleanupLogin(); });
        }
        private async void WindowActivated(object sender, EventArgs args) {
            // Lifecycle state is refreshed before the full refresh that runs on every activation.
            await ProtectionHost.RefreshLifecycleState();
            await Guard(RefreshAll);
        }
        private void LifecyclePendingTick(object sender, EventArgs args) {
            ProtectionHost.DispatchLifecyclePending(delegate(string text) {
                // Status and redraw go through the window dispatcher; when nothing is pending and
                // the app runs from source, the update flag is cleared and the update is presented
                // again.
                Window.Dispatcher.Invoke(new Action(delegate {
                    Status(text); Refresh();
                    if (ProtectionHost.Pending == null && Api.RunningFromSource) {
                        softwareUpdateAvailable = false;
                        Guard(new Action(CheckUpdate));
                    }
                }));
            });
        }
        private void WindowClosed(object sender, EventArgs args) {
            // Repeats the shutdown steps from WindowClosing so timers and startup work are stopped
            // whichever close path runs.
            freshnessTimer.Stop();
            monitorTimer.Stop();
            desktopStartupTimer.Stop();
            desktopStartupLifetime.Cancel();
        }
        private void ShowPendingSwitch(string text) {
            // Invoke blocks the calling thread until the UI thread has written the text.
            Window.Dispatcher.Invoke(new Action(delegate {
                Element<TextBlock>("AutoStatus").Text = "等待切換：\n" + text;
            }));
        }
        private Task ToggleAutoContinue() {
            // The stored flag becomes the opposite of the current ContinuationRequested value; the
            // completed task lets it fit Task-returning callers.
            vault.Data.AutoContinueDesktop = !ContinuationRequested;
            vault.Save();
            Status(ContinuationRequested
                ? "自動續跑設定已開啟；版本相容、自動監看及桌面連線均就緒後才會觸發，按鈕不會立即送出訊息。"
                : "自動續跑已關閉；不會自動送出「繼續執行」。");
            return Task.FromResult(0);
        }
        private void DisableAutoMonitor() {
            vault.Data.AutoMonitorEnabled = false; vault.Save();
        }
        private static bool IsWindowVisible(Window w) { return w.IsVisible; }
        private static List<ProcessBlocker> InspectProcesses() { return ProcessInspector.Inspect(); }
        private static bool IsKnown(DesktopSessionState s) { return s.Known; }
        private static bool IsIdle(DesktopSessionState s) { return s.Idle; }
        private static bool IsShownWindow(Window w) { return w.IsVisible; }
        private static bool IsPreviousInstallationRunning(DesktopSessionState s) { return s.Reason == "previousInstallationStillRunning"; }
        private static bool IsDesktopProcess(ProcessBlocker p) { return p.Kind == "Desktop"; }
        private Task StartDesktopControl() { return StartDesktopControlCore(false); }
        /// <summary>
        /// Builds desktop-control settings from vault values passed through Bounded with a fallback
        /// and a range: response timeout 15 minutes within 5 seconds to 24 hours, retry attempts 20
        /// within 0 to 20, and automatic retry on unless explicitly false.
        /// </summary>
        private async Task<List<ProcessBlocker>> CodexAuthenticationBlockers() {
            DesktopControlSettings settings = new DesktopControlSettings {
                ResponseTimeout = TimeSpan.FromSeconds(Bounded(vault.Data.DesktopResponseTimeoutSeconds, 15 * 60, 5, 24 * 60 * 60)),
                RetryInterval = TimeSpan.FromSeconds(Bounded(vault.Data.DesktopRetryIntervalSeconds,
                    DesktopControlSettings.DefaultRetryInterval.TotalSeconds,
                    DesktopControlSettings.MinimumRetryInterval.TotalSeconds,
                    DesktopControlSettings.MaximumRetryInterval.TotalSeconds)),
                MaximumRetryAttempts = (int)Bounded(vault.Data.DesktopMaximumRetryAttempts, 20, 0, 20),
                AutomaticRetryEnabled = vault.Data.DesktopAutomaticRetryEnabled != false,
            };
            DesktopSessionState state = null;
            double animation = Bounded(vault.Data.DesktopWindowAnimationMilliseconds, 220, 0, 2000);
            // The current operation number is captured so the client can tell whether a later
            // operation has replaced this one.
            long expectedOperation = ProtectionHost.CurrentOperation;
            IDesktopControlClient client = new PowerShellDesktopControlClient(settings, animation, _ => { },
                commandTimeout: TimeSpan.FromSeconds(35), maximumDiagnosticDepth: 8, maximumDiagnosticNodes: 750,
                isOperationCurrent: delegate { return ProtectionHost.IsCurrentOperation(expectedOperation); });
            try {
                // Any inspection failure leaves state null, and then only processes that can quit
                // are returned.
                state = await client.InspectAsync(CancellationToken.None);
            } catch { }
            // Keeps protected processes that can quit, plus a protected desktop process only when
            // inspection found an app window whose normalized title equals the normalized literal.
            return ProcessInspector.Inspect().Where(delegate(ProcessBlocker item) {
                return item.IsProtected && (item.ProcessCanQuit || (item.Kind == "Desktop" && state != null
                    && state.HasCodexWindow && string.Equals(
                        BudgetClient.NormalizeComparable(state.WindowTitle),
                        BudgetClient.NormalizeComparable("Codex"), StringComparison.Ordinal)));
            }).ToList();
        }
        private void ShowWorkerStatus(string text) {
            Window.Dispatcher.Invoke(new Action(delegate {
                Status(text);
            }));
        }
        /// <summary>
        /// The address is kept so OpenBrowser can reopen it, and the browser button stays visible
        /// for that; the page is opened at once.
        /// </summary>
        private void ShowLoginUrl(string url) {
            Window.Dispatcher.Invoke(new Action(delegate {
                loginUrl = url;
                Element<Button>("BrowserButton").Visibility = Visibility.Visible;
                Status("請完成瀏覽器登入。若自動選到原帳號，請在登入頁改選另一個帳號；完成後會自動儲存。");
                Guard(new Action(OpenBrowser));
            }));
        }
        private void ShowSwitchNotApplied(string text) {
            // Shows the given reason between a fixed heading and a note that a manual switch waits
            // for work to finish and can be cancelled.
            Window.Dispatcher.Invoke(new Action(delegate {
                Status("尚未套用選取帳號。\n" + text + "\n手動切換會等待對話與背景工作結束，再自動關閉受管後端；可按取消。");
            }));
        }
    }
}
