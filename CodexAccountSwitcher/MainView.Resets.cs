/*
 * Keeps the main window's manual reset list and budget alerts in step with the local bridge, or
 * with sample data in demo mode. PollResetsSafe fetches the reset snapshot, and ManualResetDialog
 * writes a change for one pool, each going through SetResetSnapshot and redrawing the quota cards.
 * The budget actions (acknowledge in BudgetModal, allow in BudgetAllow) post to the bridge and
 * then call RefreshBudget. The shared budgetBusy flag and the budgetWakeCommand slot keep budget
 * commands from overlapping: a request made while one is running is parked and later started by
 * DrainBudgetWake.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CodexAccountSwitcher
{
    public sealed partial class MainView
    {
        // Reads the manual reset list from the bridge.  A snapshot replaced locally while the
        // request was running is kept; in demo mode a sample list is set once.
        async Task PollResetsSafe(CancellationToken token)
        {
            if (demo)
            {
                // The sample list is built only on the first demo poll; later demo polls leave any
                // local edits alone.
                if (resetSnapshot == null)
                {
                    // ExampleBudget runs first because the sample reset reads budgetAccounts[0]
                    // and [1] right after it, so at least two sample accounts must exist by then.
                    ExampleBudget();
                    SetResetSnapshot(new ResetSnapshot
                    {
                        Ok = true,
                        Primary = budgetAccounts[0].Account,
                        Secondary = budgetAccounts[1].Account,
                        Resets = new[]
                        {
                            new ManualReset { Owner = budgetAccounts[1].Account, Pool = "codex", Window = "weekly", ResetAt = budgetAccounts[1].EffectiveReset }
                        }
                    });
                }
                return;
            }
            // Holds the snapshot reference from before the request, so a newer snapshot set while
            // awaiting (for example by a save in ManualResetDialog) can be detected.
            ResetSnapshot snapshot = resetSnapshot;
            try
            {
                string raw = await BridgeQuotaReader.RoutingAsync("quota-resets", null, token);
                // A poll cancelled during the await stops here and never replaces the snapshot.
                token.ThrowIfCancellationRequested();
                var next = string.IsNullOrEmpty(raw) ? null : Json.Decode<ResetSnapshot>(raw);
                // The reply is applied only if it is well formed and resetSnapshot is still the
                // same object as before the request; otherwise the fresher local state wins and
                // the reply is dropped.
                if (next != null && next.Ok && next.Resets != null && resetSnapshot == snapshot)
                    SetResetSnapshot(next);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { }
        }

        // Lets the user set or clear the reset time of one pool.  The account's role and the
        // snapshot day must still match when saving; a weekly codex change refreshes the budget.
        void ManualResetDialog(QuotaLine line, bool budgetRow, ResetSnapshot snapshot)
        {
            // The role is captured only when the caller's snapshot is for the same day as the
            // current one; otherwise it stays null. Save later compares it with the live role to
            // detect an account that changed role while the dialog was open.
            string expectedRole = snapshot == null || resetSnapshot == null || snapshot.Day != resetSnapshot.Day
                ? null : snapshot.Role(line.Owner);
            var dialog = new Window
            {
                Title = Text("手動調整", "Manual reset"),
                Width = 420, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Window,
                Background = RosterTheme.Ink, Foreground = new SolidColorBrush(Color.FromRgb(238, 243, 247)),
                Style = (Style)Window.FindResource(typeof(Window))
            };
            Border b = new Border { Background = RosterTheme.Ink, BorderBrush = RosterTheme.Lavender, BorderThickness = new Thickness(1), Padding = new Thickness(16) };
            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = Text("手動調整額度", "Adjust reset"), Foreground = Brushes.White, FontSize = 15.5, FontWeight = FontWeights.Bold });
            // With Pool "codex", WindowLabel null and Window "weekly" this gives "codex（weekly）",
            // and an Agent of "a1" adds " · a1".
            string label = line.Pool + "（" + (line.WindowLabel ?? line.Window) + "）";
            if (!String.IsNullOrEmpty(line.Agent)) label += " · " + line.Agent;
            panel.Children.Add(new TextBlock { Text = Targeting() + " " + (line.Owner ?? "?") + " — " + label, Style = (Style)Window.FindResource("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 10) });
            StackPanel row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            TextBox date = new TextBox { Width = 122, Height = 30, Style = (Style)Window.FindResource("Field") };
            TextBox time = new TextBox { Width = 76, Height = 30, Margin = new Thickness(8, 0, 8, 0), Style = (Style)Window.FindResource("Field") };
            DateTimeOffset init;
            // A stored reset time is read as a round-trip timestamp and shown in local time. If it
            // is missing or unparsable, both fields stay empty for the user to fill in.
            if (DateTimeOffset.TryParse(line.ResetAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out init))
            {
                date.Text = init.ToLocalTime().ToString("yyyy-MM-dd");
                time.Text = init.ToLocalTime().ToString("HH:mm");
            }
            row.Children.Add(date); row.Children.Add(time);
            panel.Children.Add(row);
            TextBlock feedback = new TextBlock { Text = Text("週期可沿用前次規律；指定未來時間會取消週期。", "Weekly cycles repeat at this clock time; a future time is one-shot."), Style = (Style)Window.FindResource("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
            panel.Children.Add(feedback);
            Button clear = new Button { Content = Text("清除時間", "Clear"), Style = (Style)Window.FindResource("SecondaryButton"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 8),
                Visibility = !String.IsNullOrEmpty(line.ResetAt) ? Visibility.Visible : Visibility.Collapsed };
            panel.Children.Add(clear);
            Button confirm = new Button { Content = Text("儲存", "Save"), Style = (Style)Window.FindResource("PrimaryButton"), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 0, 0, 8) };
            panel.Children.Add(confirm);
            // Both buttons share this handler, and sender tells them apart. Clear skips time
            // parsing and sends a null reset time.
            async void Save(object sender, RoutedEventArgs args)
            {
                DateTimeOffset target = default(DateTimeOffset);
                // TryBudgetTime must produce a valid local target. On failure the message is shown
                // in the dialog, which stays open.
                if (sender != clear && !TryBudgetTime(date.Text, time.Text, out target))
                { feedback.Text = "請輸入未來 7 天內的有效本機時間，避開夏令時間跳過或重複的時段。"; return; }
                // Checked again at save time because the snapshot may have been replaced while the
                // dialog was open: the day, the owner's role and ValidResetTarget must all still
                // agree with what the dialog was opened for.
                if (snapshot == null || resetSnapshot == null || snapshot.Day != resetSnapshot.Day
                    || expectedRole != resetSnapshot.Role(line.Owner) || !ValidResetTarget(line, budgetRow, snapshot))
                { feedback.Text = "無法確認帳號或額度，請重新整理。"; return; }
                // Disabling the panel blocks a second save while this one is awaiting. The finally
                // block re-enables it on every path, including the early return after a refused
                // save.
                panel.IsEnabled = false;
                try
                {
                    // The target is sent in UTC round-trip form, so 14:30 local at UTC+8 is sent
                    // as 06:30 UTC. A null resetAt marks a clear.
                    string resetAt = sender == clear ? null : target.UtcDateTime.ToString("o", CultureInfo.InvariantCulture);
                    if (demo)
                    {
                        // In demo mode the pool's existing entry is always removed first, so a set
                        // replaces it rather than adding a duplicate, and a clear just leaves it
                        // out.
                        List<ManualReset> updated = resetSnapshot.Resets
                            .Where(r => !r.Matches(line)).ToList();
                        if (resetAt != null) updated.Add(new ManualReset { Owner = line.Owner, Pool = line.Pool, Window = line.Window, ResetAt = resetAt });
                        resetSnapshot.Resets = updated.ToArray();
                        SetResetSnapshot(resetSnapshot);
                    }
                    else
                    {
                        // The request carries the pool's identity, the snapshot day and the role
                        // captured when the dialog opened. Agent is sent as an empty string
                        // instead of null.
                        string raw = await BridgeQuotaReader.RoutingAsync("quota-reset", Json.Encode(new
                        {
                            line.Owner, line.Pool, line.Window, Agent = line.Agent ?? "",
                            snapshot.Day, Role = expectedRole, ResetAt = resetAt
                        }), budgetLifetime.Token);
                        ResetSnapshot response = string.IsNullOrEmpty(raw) ? null : Json.Decode<ResetSnapshot>(raw);
                        if (response == null || !response.Ok || response.Resets == null)
                        {
                            // A missing reply gets a generic message; a reply that refused the
                            // change shows its own Error text.
                            feedback.Text = response == null ? "無法儲存，請重新整理。" : response.Error;
                            return;
                        }
                        SetResetSnapshot(response);
                        BudgetAccount saved = response.AccountState;
                        // The returned account state replaces the cached entry only if it belongs
                        // to this owner and to the active budget day. The entry is matched on both
                        // account and role, and nothing is added if no entry matches.
                        if (saved != null && saved.Account == line.Owner && saved.Day == budgetActiveDay)
                        {
                            int index = Array.FindIndex(budgetAccounts, a => a.Account == saved.Account && a.Role == saved.Role);
                            if (index >= 0) budgetAccounts[index] = saved;
                        }
                    }
                    ShowQuotaCards(quotaCards);
                    // The save awaited the bridge, so the user may already have closed the dialog;
                    // it is closed only if still open.
                    if (dialog.IsVisible) dialog.Close();
                    // Only a weekly codex change on a real, assigned account affects the budget.
                    // Bumping weeklyEditRevision before PresentBudget marks the budget view as
                    // edited.
                    if (!demo && line.Pool == "codex" && line.Window == "weekly"
                        && expectedRole != "unassigned")
                    {
                        weeklyEditRevision++;
                        PresentBudget();
                        // While another budget command runs, the refresh is parked in
                        // budgetWakeCommand without overwriting one already waiting;
                        // DrainBudgetWake starts it later.
                        if (budgetBusy)
                            budgetWakeCommand = budgetWakeCommand ?? "budget-status";
                        else
                            await RefreshBudget("budget-status");
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception) { feedback.Text = "無法確認儲存結果，請重新整理。"; }
                finally { panel.IsEnabled = true; }
            }
            clear.Click += Save;
            confirm.Click += Save;
            panel.Children.Add(new TextBlock { Text = Text("手動調整只改顯示和卡片額度池。", "Manual reset changes only this display and card pool."), Style = (Style)Window.FindResource("Muted") });
            // ShowDialog makes the dialog modal, so the Save handlers run inside its message loop
            // while this method waits.
            b.Child = panel; dialog.Content = b; dialog.Owner = Window; dialog.ShowDialog();
        }

        // Budget alert for one account; acknowledging it is stored through the bridge.
        void BudgetModal(BudgetAccount account, string reason)
        {
            RestoreOpacity();
            Window dialog = new Window
            {
                Title = Text("多帳號額度提示", "Multi-account budget alert"),
                Width = 390, SizeToContent = SizeToContent.Height, MaxHeight = 290,
                ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window, Background = RosterTheme.Ink, Foreground = new SolidColorBrush(Color.FromRgb(238, 243, 247)),
                Style = (Style)Window.FindResource(typeof(Window))
            };
            // The dialog and its account are recorded so other code can tell an alert is on screen
            // and which account it is for.
            budgetDialog = dialog;
            budgetDialogAccount = account;
            // Clears the record only if it still points at this dialog, so closing an older alert
            // does not erase the record of a newer one.
            dialog.Closed += (sender, args) => { if (ReferenceEquals(budgetDialog, dialog)) { budgetDialog = null; budgetDialogAccount = null; } };
            Border b = new Border { Background = RosterTheme.Ink, BorderBrush = RosterTheme.Lavender, BorderThickness = new Thickness(1), Padding = new Thickness(16) };
            StackPanel stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = Text("多帳號額度提示", "Multi-account budget alert"), Foreground = Brushes.White, FontSize = 15.5, FontWeight = FontWeights.Bold });
            // With no effective reset the message depends on the reason code, with the equal-share
            // text as the fallback; otherwise it shows the budget's expiry in local time.
            string budget = account.EffectiveReset == null
                ? (reason == "mode_outside_two_zone" ? Text("錯帳號不要切換。", "Inactive account. Do not switch.")
                    : reason == "mode_sample_fail" ? Text("重新整理此額度。", "Refresh this quota.")
                    : Text("平分額度已用完。", "Equal share exhausted."))
                : Text("到期時間 " + LocalClock(ResetInstant(account.EffectiveReset)) + "。",
                    "Resets at " + LocalClock(ResetInstant(account.EffectiveReset)) + ".");
            stack.Children.Add(new TextBlock { Text = BudgetName(account) + " · " + budget, Style = (Style)Window.FindResource("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 14) });
            StackPanel buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            Button confirm = new Button { Content = Text("我知道了", "I understand"), Style = (Style)Window.FindResource("PrimaryButton"), Margin = new Thickness(0, 0, 8, 0) };
            TextBlock detail = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(255, 170, 127)), Style = (Style)Window.FindResource("Muted"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            async void Acknowledge(object sender, RoutedEventArgs args)
            {
                // An alert for a past budget day, or one opened after budget work was cancelled,
                // just closes without contacting the bridge.
                if (account.Day != budgetActiveDay || budgetLifetime.IsCancellationRequested)
                {
                    dialog.Close();
                    return;
                }
                // Disabled while the request is pending to stop repeated acknowledgements.
                confirm.IsEnabled = false;
                try
                {
                    string raw = await BridgeQuotaReader.RoutingAsync("budget-ack", Json.Encode(new { account.Account, account.Day }), budgetLifetime.Token);
                    BudgetActionResponse result = string.IsNullOrEmpty(raw) ? null : Json.Decode<BudgetActionResponse>(raw);
                    if (result != null && result.Ok)
                    {
                        // The local account is marked acknowledged before the refresh, so the view
                        // reflects it even if the refresh is slow.
                        account.Acknowledged = true; dialog.Close(); await RefreshBudget("budget-status");
                    }
                    else
                    {
                        // On a refused or failed save, the error text appears beside the button
                        // and the button is enabled again for a retry.
                        detail.Text = "無法儲存確認，請稍後再試。";
                        confirm.IsEnabled = true;
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception)
                {
                    detail.Text = "無法儲存確認，請稍後再試。";
                    confirm.IsEnabled = true;
                }
            }
            confirm.Click += Acknowledge;
            DockPanel footer = new DockPanel { LastChildFill = false };
            buttons.Children.Add(confirm); footer.Children.Add(detail); DockPanel.SetDock(buttons, Dock.Right); footer.Children.Add(buttons);
            // Shown without blocking, unlike the reset dialog, so the main window stays usable
            // while the alert is open.
            stack.Children.Add(footer); b.Child = stack; dialog.Content = b; dialog.Show();
        }

        // Stores the allow marker for the first account at risk, then refreshes the budget.
        async Task BudgetAllow()
        {
            // Does nothing in demo mode, while another budget command runs, or after budget work
            // has been cancelled.
            if (demo || budgetBusy || budgetLifetime.IsCancellationRequested)
                return;
            // Only the first paused secondary account (IsPausedSecondary) is allowed; when none
            // is paused nothing is sent.
            BudgetAccount account = budgetAccounts.FirstOrDefault(IsPausedSecondary);
            if (account == null) return;
            // Setting budgetBusy makes any budget refresh requested meanwhile wait in
            // budgetWakeCommand instead of overlapping.
            budgetBusy = true;
            Element<Button>("BudgetAllow").IsEnabled = false;
            bool allowed = false;
            try
            {
                string raw = await BridgeQuotaReader.RoutingAsync("budget-allow", Json.Encode(new { account.Account, account.Day }), budgetLifetime.Token);
                BudgetActionResponse result = string.IsNullOrEmpty(raw) ? null : Json.Decode<BudgetActionResponse>(raw);
                allowed = result != null && result.Ok;
                if (!allowed)
                    Element<TextBlock>("BudgetStatus").Text = "無法儲存允許設定，請稍後再試。";
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
                Element<TextBlock>("BudgetStatus").Text = "無法儲存允許設定，請稍後再試。";
            }
            finally
            {
                // budgetBusy is cleared and the button re-enabled on every path before any parked
                // command is started.
                budgetBusy = false;
                Element<Button>("BudgetAllow").IsEnabled = true;
                DrainBudgetWake();
            }
            // The refresh happens only after a successful save and after budgetBusy was cleared,
            // so it is not parked behind this call.
            if (allowed) await RefreshBudget("budget-status");
        }

        // Runs a budget command that was queued while another one was busy.
        void DrainBudgetWake()
        {
            // Nothing runs while an alert dialog is active, nothing is queued, demo mode is on, a
            // command is running, or budget work is cancelled; the parked command stays for a
            // later call.
            if (budgetDialog != null || budgetWakeCommand == null || demo || budgetBusy
                || budgetLifetime.IsCancellationRequested)
                return;
            // Taking the command and clearing the slot before starting it means each parked
            // command runs only once.
            string command = budgetWakeCommand;
            budgetWakeCommand = null;
            // BeginInvoke queues the refresh on the window's dispatcher instead of running it
            // inside the caller, for example inside BudgetAllow's finally block.
            Window.Dispatcher.BeginInvoke((Action)(async () => await RefreshBudget(command)));
        }

        async void RefreshQuotaAndBudget()
        {
            // The quota page update and the budget status refresh run at the same time, and this
            // waits for both.
            await Task.WhenAll(UpdateQuotaPage(true), RefreshBudget("budget-status"));
        }

        async void RefreshQuotaPage()
        {
            await UpdateQuotaPage(false);
        }

        async void OpenQuotaPage()
        {
            SetQuotaPage(true);
            // Periodic polling starts only outside demo mode; the first load happens at once
            // instead of waiting for the timer.
            if (!demo) quotaTimer.Start();
            await UpdateQuotaPage(false);
        }
    }
}
