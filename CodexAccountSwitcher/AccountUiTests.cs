/*
 * Registers named UI tests through a caller-supplied callback. Each test builds a MainView and
 * clicks its controls by raising Click routed events directly, then asserts on the visible state
 * with Check, which throws on the first false condition. Most tests construct the view with its
 * first flag true, which the test names call demo mode. Many tests read or seed private MainView
 * fields and methods through reflection to reach state the window does not expose. Buttons walks
 * the visual tree, and EditReset queues a dialog-filling callback before clicking so it runs while
 * the editor is open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;

namespace CodexAccountSwitcher
{
    public static class AccountUiTests
    {
        /// <summary>
        /// Every failure throws the same message, so the stack trace is the only thing that tells
        /// failed assertions apart.
        /// </summary>
        private static void Check(bool condition)
        {
            if (!condition) throw new Exception("Account UI assertion failed.");
        }

        /// <summary>
        /// Looks a named element up in the window's name scope. A missing name gives null, and an
        /// element of another type throws InvalidCastException at the cast.
        /// </summary>
        private static Button Button(MainView view, string name)
        {
            return (Button)view.Window.FindName(name);
        }

        /// <summary>
        /// Raising ClickEvent directly skips the normal mouse and keyboard path. The IsEnabled
        /// check is what makes a test fail when it clicks a control a user could not click.
        /// </summary>
        private static void Click(MainView view, string name)
        {
            var button = Button(view, name);
            Check(button.IsEnabled);
            button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        /// <summary>
        /// Drives a reset-time editor in two parts. First it queues a callback at ApplicationIdle
        /// priority, then it clicks the entry button. The queued callback can only run before the
        /// Check on submitted if the click handler pumps the dispatcher while the dialog is open.
        /// If no owned window exists when the callback runs, submitted stays false and the test
        /// fails.
        /// </summary>
        private static void EditReset(MainView view, Button entry, bool clear)
        {
            bool submitted = false;
            view.Window.Dispatcher.BeginInvoke((Action)delegate
            {
                // SingleOrDefault throws if the window owns more than one dialog at that moment,
                // so a leftover dialog from an earlier step also fails the test.
                var dialog = view.Window.OwnedWindows.Cast<Window>().SingleOrDefault();
                if (dialog == null) return;
                try
                {
                    // Assumes the dialog content is a StackPanel whose first WrapPanel holds the
                    // date TextBox and then the time TextBox. Both are filled with tomorrow at
                    // 13:15 even when the test is clearing.
                    var row = ((StackPanel)dialog.Content).Children.OfType<WrapPanel>().First();
                    ((TextBox)row.Children[0]).Text = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                    ((TextBox)row.Children[1]).Text = "13:15";
                    // The clear flag picks the button by its caption: the clear label when true,
                    // the save label when false. Single throws if that caption is missing or
                    // duplicated.
                    var submit = Buttons(dialog).Single(b => (string)b.Content == (clear ? "清除" : "儲存"));
                    // A disabled submit button leaves submitted false, which the outer Check then
                    // reports.
                    if (!submit.IsEnabled) return;
                    submit.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    // Success is measured by the dialog having closed itself in response to the
                    // click, not by any returned value.
                    submitted = !dialog.IsVisible;
                }
                finally
                {
                    // Closing a dialog that is still open ends its modal loop. Without this, the
                    // outer click would not return and the test would hang instead of failing.
                    if (dialog.IsVisible) dialog.Close();
                }
            }, DispatcherPriority.ApplicationIdle);
            // This click opens the editor, and the callback queued above runs inside it once the
            // dispatcher is idle.
            entry.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Check(submitted);
        }

        /// <summary>
        /// Each call to test passes a display name and a body. Bodies create their own windows and
        /// temp folders, so they do not depend on one another's order.
        /// </summary>
        public static void Register(Action<string, Action> test)
        {
            test("Quota overview keeps saved accounts and bridge profiles separate from switching", delegate
            {
                var view = new MainView(true, false);
                try
                {
                    var accounts = (ListBox)view.Window.FindName("AccountList");
                    object selected = accounts.SelectedItem;

                    Click(view, "QuotaNav");
                    var cards = (ItemsControl)view.Window.FindName("QuotaCards");
                    // The quota page shows three cards while the account list keeps two rows.
                    // Refreshing quotas therefore adds the third card without adding a switchable
                    // account.
                    Check(cards.Items.Count == 3 && accounts.Items.Count == 2);
                    // The third card must have exactly two lines for each of the two pool labels
                    // checked here and on the next line.
                    Check(((QuotaCard)cards.Items[2]).Lines.Count(line => line.Label.Contains("Claude 與 GPT")) == 2);
                    Check(((QuotaCard)cards.Items[2]).Lines.Count(line => line.Label.Contains("Gemini")) == 2);

                    Click(view, "QuotaRefresh");
                    Click(view, "AccountsNav");
                    // ReferenceEquals proves the same row object is still selected after
                    // refreshing and navigating, not a rebuilt row that merely looks equal.
                    Check(object.ReferenceEquals(accounts.SelectedItem, selected));
                    Check(((Grid)view.Window.FindName("AccountsPage")).Visibility == Visibility.Visible);
                    Check(((Grid)view.Window.FindName("QuotaPage")).Visibility == Visibility.Collapsed);
                }
                finally { view.Window.Close(); }
            });

            test("Quota time buttons open a shared editor and isolate pool changes through refresh", delegate
            {
                var view = new MainView(true, false);
                try
                {
                    // The window is shown at its minimum width but transparent and off the
                    // taskbar. Layout then runs for real, and ActualWidth reflects the narrowest
                    // supported size instead of the zero of an unshown window.
                    view.Window.Width = view.Window.MinWidth;
                    view.Window.ShowInTaskbar = false;
                    view.Window.Opacity = 0;
                    view.Window.Show();
                    Click(view, "QuotaNav");
                    Click(view, "BudgetPlan");
                    var cards = (ItemsControl)view.Window.FindName("QuotaCards");
                    // UpdateLayout runs before every walk because edits and refreshes regenerate
                    // item containers. Filtering on a QuotaLine DataContext drops every other
                    // button on the cards.
                    Func<Button[]> buttons = () => { view.Window.UpdateLayout(); return Buttons(cards).Where(b => b.DataContext is QuotaLine).ToArray(); };
                    var initial = buttons();
                    // Seven time buttons must be enabled and unclipped. A button whose ActualWidth
                    // is below its desired width minus its left margin would be truncated at
                    // minimum window width.
                    Check(initial.Length == 7 && initial.All(b => b.IsEnabled && b.ActualWidth >= b.DesiredSize.Width - b.Margin.Left));
                    // The target is looked up again on each call rather than cached, because the
                    // container found earlier may be replaced after a refresh. Single requires
                    // exactly one line with that pool and window pair.
                    Func<Button> target = () => buttons().Single(b => ((QuotaLine)b.DataContext).Pool == "gemini" && ((QuotaLine)b.DataContext).Window == "five_hour");
                    EditReset(view, target(), false);
                    Click(view, "QuotaRefresh");
                    // After saving a time and refreshing, the edited line shows the manual prefix.
                    // Its Remaining value is still 86.3, so the edit changes only the reset time.
                    Check(target().Content.ToString().StartsWith("手動") && ((QuotaLine)target().DataContext).Remaining == 86.3);
                    // One edit marks exactly two time buttons as manual, so the change reaches one
                    // more button and no others.
                    Check(buttons().Count(b => b.Content.ToString().StartsWith("手動")) == 2);
                    EditReset(view, target(), true);
                    // Clearing returns the same line to the system prefix.
                    Check(target().Content.ToString().StartsWith("系統"));
                    var editor = (StackPanel)view.Window.FindName("BudgetEditors");
                    // Clearing through the last button in the budget editors panel must remove
                    // every manual mark on the quota cards, which the next line checks.
                    EditReset(view, Buttons(editor).Last(), true);
                    Check(buttons().All(b => !b.Content.ToString().StartsWith("手動")));
                    EditReset(view, buttons().First(), false);
                    // Editing the first quota button marks only that button manual while every
                    // budget editor button stays on the system prefix. This is the pool isolation
                    // the test name refers to.
                    Check(buttons().First().Content.ToString().StartsWith("手動") && Buttons(editor).All(b => b.Content.ToString().StartsWith("系統")));
                }
                finally { view.Window.Close(); }
            });

            test("Weekly reset editor uses local dates and opens both demo accounts", delegate
            {
                var view = new MainView(true, false);
                try
                {
                    Click(view, "QuotaNav");
                    Click(view, "BudgetPlan");
                    // The budget panel holds one editor per account row, which is two here.
                    Check(((StackPanel)view.Window.FindName("BudgetEditors")).Children.Count == 2);
                    DateTimeOffset parsed;
                        DateTime tomorrow = DateTime.Today.AddDays(1);
                        // TryBudgetTime reads date and time as local time. Tomorrow plus "13:15"
                        // must come back as a value whose LocalDateTime is tomorrow's midnight
                        // plus 13 hours 15 minutes.
                        Check(MainView.TryBudgetTime(tomorrow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), "13:15", out parsed));
                        Check(parsed.LocalDateTime == tomorrow.AddHours(13).AddMinutes(15));
                    // A day that does not exist in that month and the hour "24:01" are both
                    // rejected.
                    Check(!MainView.TryBudgetTime("2026-02-30", "24:01", out parsed));
                    // A date long in the past is rejected even though it is well formed.
                    Check(!MainView.TryBudgetTime("2000-01-01", "12:00", out parsed));
                    // The second BudgetPlan click toggles the budget panel back to collapsed.
                    Click(view, "BudgetPlan");
                    Check(((StackPanel)view.Window.FindName("BudgetPanel")).Visibility == Visibility.Collapsed);
                }
                finally { view.Window.Close(); }
            });

            test("Routing demo keeps navigation and rule edits isolated", delegate
            {
                var view = new MainView(true, false);
                try
                {
                    Click(view, "RoutingNav");
                    Check(((Grid)view.Window.FindName("RoutingPage")).Visibility == Visibility.Visible);
                    Check(((Grid)view.Window.FindName("QuotaPage")).Visibility == Visibility.Collapsed);
                    // The routing controls and rule list are private MainView fields, so they are
                    // read through reflection with instance and non-public binding flags.
                    var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
                    var rules = (List<RoutingRule>)typeof(MainView).GetField("routingRules", flags).GetValue(view);
                    var add = (Button)typeof(MainView).GetField("routingAdd", flags).GetValue(view);
                    var save = (Button)typeof(MainView).GetField("routingSave", flags).GetValue(view);
                    var image = (ComboBox)typeof(MainView).GetField("routingImage", flags).GetValue(view);
                    // The page starts with two image choices and a single rule.
                    Check(image.Items.Count == 2 && rules.Count == 1);
                    add.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    // Add appends the new rule at the end with a preset source string, leaving the
                    // first rule at index 0.
                    Check(rules.Count == 2 && rules[1].Source == "antigravity:gpt");
                    save.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    // In this mode save only reports, through a status text carrying the
                    // not-written marker, that nothing was stored.
                    Check(((TextBlock)typeof(MainView).GetField("routingStatus", flags).GetValue(view)).Text.Contains("未寫入"));
                    Click(view, "QuotaNav");
                    Click(view, "RoutingNav");
                    // Leaving the page and coming back keeps the unsaved second rule in the same
                    // list instance.
                    Check(rules.Count == 2);
                    Click(view, "AccountsNav");
                    Check(((Grid)view.Window.FindName("RoutingPage")).Visibility == Visibility.Collapsed);
                }
                finally { view.Window.Close(); }
            });

            test("Routing expands new rules and retains invalid drafts through refresh", delegate
            {
                var view = new MainView(true, false);
                try
                {
                    Click(view, "RoutingNav");
                    var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
                    // Reads any private field of this view by name. A wrong name makes GetField
                    // return null, which throws at GetValue.
                    Func<string, object> read = name => typeof(MainView).GetField(name, flags).GetValue(view);
                    var rules = (List<RoutingRule>)read("routingRules");
                    var expanded = (HashSet<RoutingRule>)read("expandedRules");
                    var boxes = (Dictionary<RoutingRule, TextBox>)read("percentBoxes");
                    // No rule starts expanded. Adding one must expand exactly the rule that was
                    // added, as the next checks show.
                    Check(expanded.Count == 0);
                    ((Button)read("routingAdd")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    var added = rules.Last();
                    Check(expanded.SetEquals(new[] { added }));
                    // A percent above 100 is typed into the new rule's box to check that an
                    // invalid draft is kept.
                    boxes[added].Text = "101";
                    Click(view, "RoutingRefresh");
                    // Refreshing the page neither resets the typed text nor collapses the added
                    // rule, so the draft survives for correction.
                    Check(boxes[added].Text == "101" && expanded.Contains(added));
                    Click(view, "RoutingSave");
                    // Saving with 101 is refused, and the status names the allowed range from 0 to
                    // 100.
                    Check(((TextBlock)read("routingStatus")).Text.Contains("0 至 100"));
                    boxes[added].Text = "12.5";
                    Click(view, "RoutingSave");
                    // A fractional value inside the range is accepted and copied into the rule's
                    // Percent before the not-written status appears.
                    Check(added.Percent == 12.5 && ((TextBlock)read("routingStatus")).Text.Contains("未寫入"));
                    var list = (StackPanel)read("modelList");
                    // The model list starts collapsed with four entries, and showModels makes it
                    // visible.
                    Check(list.Visibility == Visibility.Collapsed && list.Children.Count == 4);
                    ((Button)read("showModels")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    Check(list.Visibility == Visibility.Visible);
                }
                finally { view.Window.Close(); }
            });

            test("Routing profile selectors use saved names, swap accounts, and reject duplicate automatic roles", delegate
            {
                var view = new MainView(true, false);
                try
                {
                    Click(view, "ProfileRolesButton");
                    var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
                    var primary = (ComboBox)typeof(MainView).GetField("routingPrimary", flags).GetValue(view);
                    var secondary = (ComboBox)typeof(MainView).GetField("routingSecondary", flags).GetValue(view);
                    var accounts = (ListBox)view.Window.FindName("AccountList");
                    var first = ((AccountRow)accounts.Items[0]).Account;
                    var second = ((AccountRow)accounts.Items[1]).Account;
                    Check(primary.Items.Cast<RoutingOption>().Any(o => o.Id == first.Id && o.Name.Contains(first.DisplayName)));
                    // Choosing the second account as primary while it is already the secondary
                    // swaps the two selectors. Primary ends on the second account and secondary on
                    // the first, so both roles never hold the same account.
                    primary.SelectedValue = first.Id;
                    secondary.SelectedValue = second.Id;
                    primary.SelectedValue = second.Id;
                    Check((string)primary.SelectedValue == second.Id && (string)secondary.SelectedValue == first.Id);
                    var data = (RoutingResponse)typeof(MainView).GetField("routingData", flags).GetValue(view);
                    // Both effective roles are forced onto the same account, then both selectors
                    // are emptied. The empty value makes both roles fall back to those effective
                    // values.
                    data.EffectivePrimary = first.Id;
                    data.EffectiveSecondary = first.Id;
                    primary.SelectedValue = "";
                    secondary.SelectedValue = "";
                    var save = (Button)typeof(MainView).GetField("routingSave", flags).GetValue(view);
                    save.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    // Save must then refuse, with a status saying the same account cannot be used
                    // for both roles.
                    Check(((TextBlock)typeof(MainView).GetField("routingStatus", flags).GetValue(view)).Text.Contains("不能使用相同帳號"));
                }
                finally { view.Window.Close(); }
            });

            test("Quota transport distinguishes an absent limit from an exhausted limit", delegate
            {
                // Builds a JSON array with one entry and two lines. Line A carries the given
                // remaining value and line B carries null, so a zero and an absent value travel
                // side by side.
                Func<double, string> payload = value => Json.Encode(new[] {
                    new { Name = "Test", Source = "Agent", Lines = new[] {
                        new { Label = "A", Remaining = (double?)value },
                        new { Label = "B", Remaining = (double?)null } } } });
                var zero = BridgeQuotaReader.Parse(payload(0)).Single();
                // A remaining value of 0 is known and formatted as "0%", so an exhausted limit is
                // not confused with a missing one.
                Check(zero.Lines[0].Known && zero.Lines[0].Percent == "0%");
                // A null remaining value is unknown and shows the not-provided text instead of a
                // percentage.
                Check(!zero.Lines[1].Known && zero.Lines[1].Percent == "未提供");
                // A value of 110 is outside the percent range, and the whole entry then comes back
                // with no lines, including the null line B.
                Check(BridgeQuotaReader.Parse(payload(110)).Single().Lines.Length == 0);
                // Unparseable input still yields exactly one entry. Its note does not echo any
                // part of the input text.
                Check(BridgeQuotaReader.Parse("invalid private sentinel").Single().Note.IndexOf("sentinel") < 0);
            });

            test("The Roster title bar uses app colors and preserves caption and resize hit regions", delegate
            {
                var view = new MainView(true, false);
                try
                {
                    var chrome = WindowChrome.GetWindowChrome(view.Window);
                    var title = (Border)view.Window.FindName("RosterTitleBar");
                    // The title bar must use the exact shared theme brush instances, not copies
                    // with equal colors.
                    Check(object.ReferenceEquals(title.Background, RosterTheme.Mist));
                    Check(object.ReferenceEquals(title.BorderBrush, RosterTheme.SoftGold));
                    // The chrome keeps a 10-pixel top-left corner radius, a non-zero caption
                    // height so the bar drags the window, and a non-zero top resize border.
                    Check(chrome.CornerRadius.TopLeft == 10 && chrome.CaptionHeight > 0 && chrome.ResizeBorderThickness.Top > 0);
                    // A zero glass frame and no Aero caption buttons mean the window draws its own
                    // minimize, maximize and close buttons.
                    Check(chrome.GlassFrameThickness == new Thickness(0) && !chrome.UseAeroCaptionButtons);
                    Check(((TextBlock)view.Window.FindName("RosterVersion")).Text == "v" + RosterUpdate.Current);
                    // Only when no update public key is configured does clicking the update check
                    // report the missing key. With a key present this step is skipped.
                    if (RosterUpdate.PublicKey == null)
                    {
                        Click(view, "CheckUpdateButton");
                        Check(((TextBlock)view.Window.FindName("UpdateStatus")).Text.Contains("公鑰"));
                    }
                    foreach (var name in new[] { "CheckUpdateButton", "CaptionMinimizeButton", "CaptionMaximizeButton", "CaptionCloseButton" })
                    {
                        var button = Button(view, name);
                        // Each caption-area button must take focus and be hit-test visible in the
                        // chrome. Otherwise a click on it would be treated as a caption drag.
                        Check(button.Focusable && WindowChrome.GetIsHitTestVisibleInChrome(button));
                        // A non-empty automation name lets accessibility tools announce each
                        // icon-only button.
                        Check(!string.IsNullOrEmpty(AutomationProperties.GetName(button)));
                    }
                }
                finally { view.Window.Close(); }
            });

            test("Brand artwork has an unframed sidebar logo and a native window icon", delegate
            {
                var view = new MainView(true, false);
                try
                {
                    var logo = (Image)view.Window.FindName("RosterLogo");
                    var icon = (System.Windows.Media.Imaging.BitmapSource)view.Window.Icon;
                    // The logo's source image is wider than its displayed width, which is at least
                    // 128, so it is drawn scaled down.
                    Check(logo.Source.Width > logo.Width && logo.Width >= 128);
                    // The logo's logical parent is a StackPanel rather than a framing element, and
                    // the older header icon element no longer exists.
                    Check(LogicalTreeHelper.GetParent(logo) is StackPanel);
                    Check(view.Window.FindName("RosterHeaderIcon") == null);
                    Check(icon.PixelWidth == 32);
                    Check(object.ReferenceEquals(view.Window.Background, RosterTheme.Cream));
                    Check(object.ReferenceEquals(Button(view, "AddButton").Background, RosterTheme.Primary));
                    // The main window gets a native handle before the private dialog factory is
                    // invoked with a title and a width of 430.
                    new WindowInteropHelper(view.Window).EnsureHandle();
                    var dialogMethod = typeof(MainView).GetMethod("CreateThemedDialog",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    var dialog = (Window)dialogMethod.Invoke(view, new object[] { "Preview", 430.0 });
                    // A themed dialog reuses the main window's icon instance and the cream
                    // background brush.
                    try { Check(object.ReferenceEquals(dialog.Icon, icon) && object.ReferenceEquals(dialog.Background, RosterTheme.Cream)); }
                    finally { dialog.Close(); }
                }
                finally { view.Window.Close(); }
            });

            test("Roster consolidates updates and keeps advanced controls collapsed by default", delegate
            {
                var view = new MainView(true, false);
                try
                {
                    var advanced = (Expander)view.Window.FindName("AdvancedOptions");
                    Check(!advanced.IsExpanded);
                    // The stop and refresh buttons must be absent from the name scope, while usage
                    // and open-app stay available.
                    Check(view.Window.FindName("StopCodexButton") == null && view.Window.FindName("RefreshButton") == null);
                    Check(Button(view, "UsageButton").IsEnabled && Button(view, "OpenAppButton") != null);
                    Check(Button(view, "DesktopControlButton").Content.ToString() == "桌面控制…");
                    advanced.IsExpanded = true;
                    // Both buttons are checked once the advanced expander is opened.
                    Check(Button(view, "ContinueDesktopButton") != null && Button(view, "IntegrationButton") != null);
                }
                finally { view.Window.Close(); }
            });

            test("Automatic continuation button toggles its preference without sending or changing the selected account", delegate
            {
                var view = new MainView(true, false);
                try
                {
                    var accounts = (ListBox)view.Window.FindName("AccountList");
                    object selected = accounts.SelectedItem;
                    string selectedAuth = ((AccountRow)selected).Account.Auth;
                    // Auto-continuation starts on, so the button offers to turn it off.
                    Check(Button(view, "ContinueDesktopButton").Content.ToString() == "關閉自動續跑");
                    Click(view, "ContinueDesktopButton");
                    Check(Button(view, "ContinueDesktopButton").Content.ToString() == "開啟自動續跑");
                    // After one click the button offers to turn it back on, and the mode text
                    // reads off.
                    Check(((TextBlock)view.Window.FindName("ContinuationModeText")).Text == "自動續跑：已關閉");
                    Click(view, "ContinueDesktopButton");
                    Check(Button(view, "ContinueDesktopButton").Content.ToString() == "關閉自動續跑");
                    // Turning it back on shows a mode text noting that the version is not yet
                    // confirmed, rather than a plain on state.
                    Check(((TextBlock)view.Window.FindName("ContinuationModeText")).Text.Contains("版本尚未確認"));
                    // Toggling changes neither the selected row nor its account's Auth value, so
                    // no account switch happens.
                    Check(object.ReferenceEquals(selected, accounts.SelectedItem) && ((AccountRow)selected).Account.Auth == selectedAuth);
                }
                finally { view.Window.Close(); }
            });

            test("Desktop startup failure preserves the active monitor and saved preference", delegate
            {
                // Constructed with the first flag false, the mode the other tests call non-demo. A
                // real vault in a fresh temp folder is then injected.
                var view = new MainView(false, false);
                var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
                var path = Path.Combine(Path.GetTempPath(), "roster-monitor-" + Guid.NewGuid().ToString("N"));
                try
                {
                    var vault = new Vault(path);
                    vault.Data.AutoMonitorEnabled = true;
                    vault.Save();
                    int cancelledQuotaWaits = 0;
                    // Every host callback is stubbed to finish at once. CancelQuotaWait counts its
                    // calls so the test can prove a failed start never cancels the quota wait.
                    var automatic = new AutoSwitchController(new AutoSwitchHost {
                        ReadCurrent = () => null,
                        ReadAccounts = () => vault.Data.Accounts,
                        QueryUsage = (_, __) => Task.FromResult<AccountUsage>(null),
                        WaitForRuntimeExit = _ => Task.FromResult(0),
                        ConfirmRuntimeQuiet = _ => Task.FromResult(0),
                        PrepareApply = (_, __, ___) => Task.FromResult<Action>(() => { }),
                        Launch = () => Task.FromResult(0),
                        CancelQuotaWait = () => { cancelledQuotaWaits++; return Task.FromResult(0); } });
                    // The vault, controller and monitor-requested flag are injected into private
                    // fields. SetMonitorCheck then puts the checkbox into the checked state.
                    typeof(MainView).GetField("vault", flags).SetValue(view, vault);
                    typeof(MainView).GetField("automatic", flags).SetValue(view, automatic);
                    typeof(MainView).GetField("monitorRequested", flags).SetValue(view, true);
                    typeof(MainView).GetMethod("SetMonitorCheck", flags).Invoke(view, new object[] { true });
                    var timer = (DispatcherTimer)typeof(MainView).GetField("monitorTimer", flags).GetValue(view);
                    timer.Start(); automatic.Enable();
                    // The start delegate throws synchronously when called rather than returning a
                    // faulted task. RunManual therefore meets the failure at call time.
                    Func<Task> start = () => { throw new UserError("Synthetic desktop startup failure."); };
                    var run = (Task)typeof(MainView).GetMethod("RunManual", flags).Invoke(view, new object[] { start, true });
                    // Waiting synchronously rethrows any exception RunManual lets escape. The test
                    // thus also needs RunManual to absorb the startup error.
                    run.GetAwaiter().GetResult();
                    // After the failure the controller is still enabled, the monitor timer is
                    // still running, and no quota wait was cancelled.
                    Check(automatic.Enabled && timer.IsEnabled && cancelledQuotaWaits == 0);
                    Check(((CheckBox)view.Window.FindName("MonitorCheck")).IsChecked == true);
                    // A new Vault read from the same folder still has AutoMonitorEnabled set, so
                    // the failure did not write an off preference.
                    Check(new Vault(path).Data.AutoMonitorEnabled);
                }
                finally { view.Window.Close(); if (Directory.Exists(path)) Directory.Delete(path, true); }
            });

            test("Automatic continuation badge distinguishes an enabled preference from an unsupported version and busy operations", delegate
            {
                var view = new MainView(true, false);
                try
                {
                    var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
                    var support = typeof(MainView).GetField("continuationSupport", flags);
                    var enabled = typeof(MainView).GetProperty("DesktopContinuationEnabled", flags);
                    var update = typeof(MainView).GetMethod("UpdateButtons", flags);
                    var bridgeHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                    // A RuntimeCoordinator built on a fresh temp path replaces the view's runtimes
                    // before the continuation checks run.
                    typeof(MainView).GetField("runtimes", flags).SetValue(view, new RuntimeCoordinator(bridgeHome, bridgeHome));
                    // DesktopContinuationEnabled is true only while support is Supported. It is
                    // false at the start, for LocalWorkOnly and for Unverified.
                    Check(!(bool)enabled.GetValue(view, null));
                    support.SetValue(view, DesktopContinuationSupport.Supported);
                    Check((bool)enabled.GetValue(view, null));
                    support.SetValue(view, DesktopContinuationSupport.LocalWorkOnly);
                    Check(!(bool)enabled.GetValue(view, null));
                    update.Invoke(view, null);
                    // With LocalWorkOnly support, UpdateButtons writes a mode text saying desktop
                    // continuation is not supported for now.
                    Check(((TextBlock)view.Window.FindName("ContinuationModeText")).Text.Contains("暫不支援桌面續跑"));
                    var status = (TextBlock)view.Window.FindName("ContinuationStatusText");
                    // The extra status line stays hidden until monitoring is requested, then shows
                    // a manual continuation notice.
                    Check(status.Visibility == Visibility.Collapsed);
                    typeof(MainView).GetField("monitorRequested", flags).SetValue(view, true);
                    update.Invoke(view, null);
                    Check(status.Visibility == Visibility.Visible && status.Text.Contains("手動續跑"));
                    // The button still offers to turn continuation off, because the saved
                    // preference is on even though support is limited.
                    Check(Button(view, "ContinueDesktopButton").Content.ToString() == "關閉自動續跑");
                    support.SetValue(view, DesktopContinuationSupport.Unverified);
                    Check(!(bool)enabled.GetValue(view, null));
                    update.Invoke(view, null);
                    // Unverified support shows a distinct text saying the version failed
                    // verification and nothing will run. The status line is hidden again even
                    // though monitoring is still requested.
                    Check(((TextBlock)view.Window.FindName("ContinuationModeText")).Text.Contains("版本未通過驗證，暫不執行"));
                    Check(((TextBlock)view.Window.FindName("ContinuationStatusText")).Visibility == Visibility.Collapsed);
                    typeof(MainView).GetField("busy", flags).SetValue(view, true);
                    update.Invoke(view, null);
                    // While busy, the continuation button is disabled. busy is then cleared before
                    // the window closes.
                    Check(!Button(view, "ContinueDesktopButton").IsEnabled);
                    typeof(MainView).GetField("busy", flags).SetValue(view, false);
                }
                finally { view.Window.Close(); }
            });

            test("Automatic continuation on and off preferences survive reopening the encrypted vault", delegate
            {
                var directory = Path.Combine(Path.GetTempPath(), "CodexAccountSwitcher-continue-toggle-" + Guid.NewGuid().ToString("N"));
                try
                {
                    // Saves the off value, reopens the vault from disk and checks it. The on value
                    // then gets the same round trip through a second reopen.
                    var first = new Vault(directory);
                    first.Data.AutoContinueDesktop = false;
                    first.Save();
                    first = new Vault(directory);
                    Check(first.Data.AutoContinueDesktop == false);
                    first.Data.AutoContinueDesktop = true;
                    first.Save();
                    Check(new Vault(directory).Data.AutoContinueDesktop == true);
                }
                finally
                {
                    // The recursive delete only runs after checking that the folder's parent is
                    // the temp folder and calling ManagedBridge.EnsureNoReparsePoint on it.
                    Check(Path.GetDirectoryName(directory).TrimEnd(Path.DirectorySeparatorChar) == Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar));
                    ManagedBridge.EnsureNoReparsePoint(directory);
                    if (Directory.Exists(directory)) Directory.Delete(directory, true);
                }
            });

            test("Account order buttons preserve selection, usage snapshots, and boundary states", delegate
            {
                var view = new MainView(true, false);
                try
                {
                    var list = (ListBox)view.Window.FindName("AccountList");
                    var selected = (AccountRow)list.SelectedItem;
                    var usage = selected.Usage;
                    string auth = selected.Account.Auth;
                    // The second row starts selected, so move-up is enabled and move-down, at the
                    // bottom edge, is disabled.
                    Check(list.SelectedIndex == 1 && Button(view, "MoveUpButton").IsEnabled && !Button(view, "MoveDownButton").IsEnabled);
                    Click(view, "MoveUpButton");
                    // Moving up keeps the same row object selected at its new index 0.
                    Check(list.SelectedIndex == 0 && object.ReferenceEquals(list.SelectedItem, selected));
                    // The row keeps its usage snapshot instance and its Auth value, so reordering
                    // refetches and rewrites nothing.
                    Check(object.ReferenceEquals(selected.Usage, usage) && selected.Account.Auth == auth);
                    // Priorities are renumbered from position: the moved row becomes 1 and the
                    // other row becomes 2.
                    Check(selected.Priority == 1 && ((AccountRow)list.Items[1]).Priority == 2);
                    Check(!Button(view, "MoveUpButton").IsEnabled && Button(view, "MoveDownButton").IsEnabled);
                    Click(view, "UsageButton");
                    // Refreshing usage does not re-sort the list. The moved row stays first.
                    Check(object.ReferenceEquals(list.Items[0], selected));
                    Click(view, "MoveDownButton");
                    Check(list.SelectedIndex == 1 && selected.Priority == 2);
                }
                finally { view.Window.Close(); }
            });

            test("Priority selection accepts weekly-only accounts and changes only selection", delegate
            {
                var view = new MainView(true, false);
                try
                {
                    var list = (ListBox)view.Window.FindName("AccountList");
                    var first = (AccountRow)list.Items[0];
                    var second = (AccountRow)list.Items[1];
                    string current = ((TextBlock)view.Window.FindName("CurrentName")).Text;
                    // The first account gets a weekly window with 0 remaining and no five-hour
                    // window, so it is exhausted and ranks behind available accounts.
                    first.SetUsage(new AccountUsage { Weekly = new UsageWindow { RemainingPercent = 0 }, FetchedAt = DateTimeOffset.UtcNow });
                    list.SelectedIndex = 0;
                    Click(view, "SelectPriorityButton");
                    // The priority button selects the second row, which is available while its
                    // five-hour text is the not-provided value. A missing five-hour window does
                    // not block selection.
                    Check(object.ReferenceEquals(list.SelectedItem, second));
                    Check(second.Availability == UsageAvailability.Available && second.FiveHourText == "未提供");
                    // Only the list selection moves. The current account name, the row order and
                    // the first row's priority are unchanged.
                    Check(((TextBlock)view.Window.FindName("CurrentName")).Text == current);
                    Check(object.ReferenceEquals(list.Items[0], first) && first.Priority == 1);
                    first.SetUsage(new AccountUsage { Weekly = new UsageWindow { RemainingPercent = 50 }, FetchedAt = DateTimeOffset.UtcNow });
                    Click(view, "SelectPriorityButton");
                    // Once the first account has weekly quota again, the same button returns to it
                    // because it has priority 1.
                    Check(object.ReferenceEquals(list.SelectedItem, first));
                }
                finally { view.Window.Close(); }
            });

            test("Priority button rechecks expired or failed snapshots at click time", delegate
            {
                var view = new MainView(true, false);
                try
                {
                    var list = (ListBox)view.Window.FindName("AccountList");
                    var first = (AccountRow)list.Items[0];
                    var second = (AccountRow)list.Items[1];
                    // A snapshot fetched two minutes ago counts as expired, as the badge test
                    // below also shows for a two-minute age.
                    first.Usage.FetchedAt = DateTimeOffset.UtcNow.AddMinutes(-2);
                    second.UsageFailed("Synthetic failure");
                    object selected = list.SelectedItem;
                    Click(view, "SelectPriorityButton");
                    // With one expired and one failed snapshot, the click re-evaluates both rows,
                    // finds neither usable and keeps the current selection.
                    Check(object.ReferenceEquals(selected, list.SelectedItem));
                    // The button then turns itself off, and both rows report Unknown availability.
                    Check(!Button(view, "SelectPriorityButton").IsEnabled);
                    Check(first.Availability == UsageAvailability.Unknown && second.Availability == UsageAvailability.Unknown);
                }
                finally { view.Window.Close(); }
            });

            test("Usage badges distinguish querying, exhausted, missing, and stale snapshots", delegate
            {
                var row = new AccountRow();
                // A row with no snapshot is Unknown. A weekly value of 0 makes it Exhausted.
                Check(row.Availability == UsageAvailability.Unknown);
                row.SetUsage(new AccountUsage { Weekly = new UsageWindow { RemainingPercent = 0 }, FetchedAt = DateTimeOffset.UtcNow });
                Check(row.Availability == UsageAvailability.Exhausted);
                // BeginUsage marks the row as refreshing, and the badge falls back to Unknown
                // while the query runs.
                row.BeginUsage();
                Check(row.IsUsageRefreshing && row.Availability == UsageAvailability.Unknown);
                row.SetUsage(new AccountUsage { Weekly = new UsageWindow { RemainingPercent = 25 }, FetchedAt = DateTimeOffset.UtcNow });
                // A fresh snapshot with 25 remaining ends the refresh and reports Available.
                Check(!row.IsUsageRefreshing && row.Availability == UsageAvailability.Available);
                row.Usage.FetchedAt = DateTimeOffset.UtcNow.AddMinutes(-2);
                // Making the same snapshot two minutes old turns it back to Unknown without any
                // new data.
                Check(row.Availability == UsageAvailability.Unknown);
                row.UsageFailed("Synthetic cancellation");
                // A failure clears the snapshot entirely and ends the refresh state.
                Check(row.Usage == null && !row.IsUsageRefreshing);
            });

            test("Daily budget alert stays inert in demo mode and recognizes only an active synthetic pause", delegate
            {
                var view = new MainView(true, false);
                try
                {
                    var status = (TextBlock)view.Window.FindName("BudgetStatus");
                    var allow = Button(view, "BudgetAllow");
                    // Until budget data is loaded, the status shows a fixed placeholder text and
                    // the allow button is hidden.
                    Check(status.Text == "預算狀態僅在實際使用時顯示。" && allow.Visibility == Visibility.Collapsed);
                    var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
                    var records = typeof(MainView).GetField("budgetAccounts", flags);
                    string day = "2026-12-11";
                    // The active day and three paused secondary records are injected. One matches
                    // the day, one matches but carries Override, and one is dated the day before.
                    typeof(MainView).GetField("budgetActiveDay", flags).SetValue(view, day);
                    records.SetValue(view, new[] {
                        new BudgetAccount { Account = "synthetic-secondary", Role = "secondary", Day = day, Paused = true },
                        new BudgetAccount { Account = "synthetic-override", Role = "secondary", Day = day, Paused = true, Override = true },
                        new BudgetAccount { Account = "synthetic-yesterday", Role = "secondary", Day = "2026-12-10", Paused = true } });
                    var method = typeof(MainView).GetMethod("IsBudgetSecondaryPaused", flags);
                    // IsBudgetSecondaryPaused is true only for a paused record on the active day
                    // without an override.
                    Check((bool)method.Invoke(view, new object[] { "synthetic-secondary" }));
                    Check(!(bool)method.Invoke(view, new object[] { "synthetic-override" }));
                    Check(!(bool)method.Invoke(view, new object[] { "synthetic-yesterday" }));
                }
                finally { view.Window.Close(); }
            });
        }

        /// <summary>
        /// Depth-first walk over the visual tree. Each Button is yielded before its own
        /// descendants, so buttons nested inside a button's template are returned too. The walk is
        /// lazy, so it reflects the tree at the moment of enumeration.
        /// </summary>
        private static IEnumerable<Button> Buttons(DependencyObject node)
        {
            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(node, i);
                if (child is Button) yield return (Button)child;
                foreach (var nested in Buttons(child)) yield return nested;
            }
        }
    }
}
