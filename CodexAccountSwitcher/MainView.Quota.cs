/*
 * Backs the daily-budget panel, the manual reset-time editor and the quota overview page of the
 * main window. Budget and reset data come from Windows PowerShell scripts whose output lines start
 * with a tag prefix followed by JSON. That JSON is deserialized into budgetAccounts and
 * resetSnapshot, which the renderers and ApplyReset then read. The quota page builds one card per
 * roster account concurrently, plus bridge cards. The quotaRequest token source lets only one
 * refresh run at a time, and a forced refresh cancels the previous one. Edits from the reset
 * dialog run a mutation script, then reload the reset snapshot, the budget and the quota page in
 * that order, so each later step sees the new data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Automation;
using System.Linq;
using System.Security.Principal;
using System.Windows.Threading;
using System.Runtime.InteropServices;

namespace CodexAccountSwitcher
{
    public sealed partial class MainView
    {
        /// <summary>
        /// Finds the roster row whose account id equals the budget entry's Account and uses its
        /// display name. With no such row it falls back to a role label: "副帳號" only for role
        /// "secondary", "主帳號" for every other role, including a null role.
        /// </summary>
        private string BudgetName(BudgetAccount account)
        {
            AccountRow row = List.Items.Cast<AccountRow>()
                .FirstOrDefault(r => r.Account != null && r.Account.Id == account.Account);
            return row != null ? row.Account.DisplayName :
                account.Role == "secondary" ? "副帳號" : "主帳號";
        }

        /// <summary>
        /// Error state: hides the allow button and the per-account editors and shows a retry
        /// message. Stored budget data is left untouched.
        /// </summary>
        private void BudgetRefreshFailed()
        {
            Element<Button>("BudgetAllow").Visibility = Visibility.Collapsed;
            Element<TextBlock>("BudgetStatus").Text = "無法更新每日預算，請稍後再試。";
            Element<StackPanel>("BudgetEditors").Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Redraws the budget panel from budgetAccounts. The status line and the allow button
        /// describe only the first entry with role "secondary". It then keeps at most one warning
        /// dialog open, matched to current data.
        /// </summary>
        private void PresentBudget()
        {
            Element<StackPanel>("BudgetEditors").Visibility = Visibility.Visible;
            RenderBudgetEditors();
            BudgetAccount value = budgetAccounts.FirstOrDefault(a => a.Role == "secondary");
            // Override is checked before Paused, so a secondary account that is both paused and
            // allowed for today reads as allowed.
            Element<TextBlock>("BudgetStatus").Text = value == null ? "尚無副帳號預算狀態。" :
                BudgetName(value) + (value.Override ? "：今天已允許使用。" :
                    value.Paused ? "：已達每日預算門檻，暫停使用。" : "：目前未因每日預算暫停。");
            // The allow button appears only while the secondary account is paused and not yet
            // overridden, the one case where AllowBudget changes anything visible.
            Element<Button>("BudgetAllow").Visibility = value != null && value.Paused && !value.Override ?
                Visibility.Visible : Visibility.Collapsed;
            // An open warning is closed when its day differs from budgetActiveDay, or when no
            // refreshed entry still matches its account, role, effective reset and day while
            // warning and unacknowledged. The Closed handler set in ShowBudgetWarning clears
            // budgetDialog, which lets the next block show a newer warning.
            if (budgetDialog != null && (budgetDialogAccount.Day != budgetActiveDay ||
                !budgetAccounts.Any(a => a.Account == budgetDialogAccount.Account &&
                    a.Role == budgetDialogAccount.Role && a.EffectiveReset == budgetDialogAccount.EffectiveReset &&
                    a.Day == budgetDialogAccount.Day && a.Warn && !a.Acknowledged))) budgetDialog.Close();
            if (budgetDialog == null)
            {
                // Only the first warned, unacknowledged entry in list order gets a dialog; later
                // ones wait for a following PresentBudget call.
                BudgetAccount prompt = budgetAccounts.FirstOrDefault(a => a.Warn && !a.Acknowledged);
                if (prompt != null) ShowBudgetWarning(prompt);
            }
        }

        /// <summary>
        /// Demo data taken from the first two roster rows, so it needs at least two rows. The
        /// secondary entry's DailyAvailable of 54 matches 90% remaining minus 3 reserve days × 12%
        /// (90 − 36). Its manual reset is one day earlier than the reported one, so the editor
        /// shows a manual override.
        /// </summary>
        private void ExampleBudget()
        {
            string[] ids = List.Items.Cast<AccountRow>().Select(r => r.Account.Id).ToArray();
            DateTimeOffset now = DateTimeOffset.Now;
            budgetAccounts = new[] {
                new BudgetAccount { Account = ids[0], Role = "primary", ApiRemaining = 60, HasFiveHour = true, Fresh = true,
                    ResetSource = "system", EffectiveReset = now.AddDays(6).ToString("o"), ReportedReset = now.AddDays(6).ToString("o") },
                new BudgetAccount { Account = ids[1], Role = "secondary", ApiRemaining = 90, HasFiveHour = false, Fresh = true,
                    ResetSource = "manual", EffectiveReset = now.AddDays(3).ToString("o"), ReportedReset = now.AddDays(4).ToString("o"), ReserveDays = 3, DailyAvailable = 54 }
            };
        }

        /// <summary>
        /// Parses a stored reset string and returns its local wall-clock time, or null when the
        /// string is null or unparsable.
        /// </summary>
        private static DateTime? LocalReset(string raw)
        {
            DateTimeOffset? instant = ResetInstant(raw);
            return instant == null ? (DateTime?)null : instant.Value.LocalDateTime;
        }

        /// <summary>
        /// Validates a date and time typed by the user as local time. It rejects text that is not
        /// exactly "yyyy-MM-dd HH:mm", and local times that fall in a daylight-saving gap or
        /// overlap. The result must be strictly after now and at most seven days ahead. Example at
        /// 10:00: 09:00 today fails the first bound, and 10:30 seven days later fails the second.
        /// </summary>
        internal static bool TryBudgetTime(string date, string time, out DateTimeOffset reset)
        {
            reset = default(DateTimeOffset);
            DateTime value;
            if (!DateTime.TryParseExact(date.Trim() + " " + time.Trim(), "yyyy-MM-dd HH:mm",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out value) ||
                TimeZoneInfo.Local.IsInvalidTime(value) || TimeZoneInfo.Local.IsAmbiguousTime(value)) return false;
            DateTimeOffset now = DateTimeOffset.Now;
            // A coarse calendar-day filter (today through eight days ahead). The exact seven-day
            // window is enforced by the return expression.
            if (value.Date < now.Date || value.Date > now.Date.AddDays(8)) return false;
            // The parsed DateTime has unspecified kind, so this constructor attaches the local
            // zone's offset for that moment.
            reset = new DateTimeOffset(value);
            return reset > now && reset <= now.AddDays(7);
        }

        /// <summary>
        /// Installs a new reset snapshot and arms resetExpiry to fire 100 ms after the earliest
        /// reset instant still in the future. The timer is stopped first so an interval from an
        /// older snapshot cannot fire. When no future instant exists, Min over the nullable
        /// sequence yields null and the timer stays stopped.
        /// </summary>
        private void SetResetSnapshot(ResetSnapshot snapshot)
        {
            resetSnapshot = snapshot;
            resetExpiry.Stop();
            DateTimeOffset now = DateTimeOffset.UtcNow;
            DateTimeOffset? first = snapshot.Resets.Select(r => ResetInstant(r.ResetAt))
                .Where(t => t != null && t.Value > now).Min();
            if (first != null)
            {
                resetExpiry.Interval = first.Value - now + TimeSpan.FromMilliseconds(100);
                resetExpiry.Start();
            }
            RenderBudgetEditors();
        }

        /// <summary>
        /// Invariant-culture parse of a stored instant; a null or malformed string gives null. A
        /// string without an offset is read as local time.
        /// </summary>
        private static DateTimeOffset? ResetInstant(string raw)
        {
            DateTimeOffset value;
            return DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out value) ? value : (DateTimeOffset?)null;
        }

        /// <summary>
        /// Reloads manual reset data from the roster script's "list" output, tagged
        /// "manual-resets:" (14 characters, hence Substring(14)). No tagged line means the current
        /// snapshot is kept. The token reaches only the process call.
        /// </summary>
        private async Task LoadResetSnapshot(CancellationToken token)
        {
            string project = ProjectRoot();
            string script = Path.Combine(project, "scripts", "codex-auth-reset-roster.ps1");
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
                + @"\WindowsPowerShell\Microsoft.PowerShell_profile.ps1";
            string argument = File.Exists(profile) ? "" : "-NoProfile ";
            argument += "-ExecutionPolicy Bypass -File \"" + script + "\" list";
            string outputText = (await ProcessHost.RunAsync(@"C:\Windows\System32\WindowsPowerShell\v1.0\powerShell.exe",
                argument, project, 30000, token)).FirstOrDefault(r => r.StartsWith("manual-resets:"));
            if (outputText == null) return;
            var serializer = new JavaScriptSerializer();
            ResetSnapshot data = serializer.Deserialize<ResetSnapshot>(outputText.Substring(14));
            Dictionary<string, string> managedUntil = new Dictionary<string, string>();
            // slot-state.json may hold the per-slot map under an "accounts" key or as the root
            // object; both shapes are accepted. Each entry's managed_until is collected under the
            // key owner + NUL + pool.
            string state = Path.Combine(project, "var", "codex-auth-bridge", "slot-state.json");
            if (File.Exists(state))
            {
                object root = serializer.DeserializeObject(File.ReadAllText(state));
                Dictionary<string, object> map = root is Dictionary<string, object> wrapper && wrapper.ContainsKey("accounts") ?
                    wrapper["accounts"] as Dictionary<string, object> : root as Dictionary<string, object>;
                if (map != null) foreach (KeyValuePair<string, object> pair in map)
                {
                    var row = pair.Value as Dictionary<string, object>;
                    if (row != null && row.ContainsKey("managed_until"))
                        managedUntil[pair.Key] = row["managed_until"] as string;
                }
            }
            foreach (ManualReset reset in data.Resets)
            {
                // Maps a reset's scope to the pool names used in slot-state: both "codex" and
                // "claude-subscription" map to "codex", "claude-gpt" maps to "claude_gpt". Unknown
                // scopes give an empty pool and are skipped.
                string pool = reset.Scope == "codex" || reset.Scope == "claude-subscription" ? "codex" :
                    reset.Scope == "gemini" ? "gemini" : reset.Scope == "claude-gpt" ? "claude_gpt" : "";
                string manageTime;
                // ManagedUntil is set only when the reset's UpdatedAt string compares greater than
                // the slot's managed_until string. A null managed_until compares lower than any
                // string, so it passes, and ResetInstant(null) leaves ManagedUntil null.
                if (pool.Length > 0 && managedUntil.TryGetValue(reset.Owner + "\u0000" + pool, out manageTime) &&
                    reset.UpdatedAt.CompareTo(manageTime) > 0) reset.ManagedUntil = ResetInstant(manageTime);
            }
            // If the roster changed after the script computed its fingerprint, the snapshot
            // describes other accounts and is dropped. The next load gets another chance.
            if (Files.Fingerprint(List.Items.Cast<AccountRow>().Select(row => row.Account)) != data.Fingerprint) return;
            // Installed on the UI thread, because SetResetSnapshot touches the timer and rebuilds
            // controls.
            await Window.Dispatcher.InvokeAsync(() => SetResetSnapshot(data), DispatcherPriority.Background);
        }

        /// <summary>
        /// Sets a line's Manual override from the first matching snapshot reset, or to null when
        /// none matches.
        /// </summary>
        private void ApplyReset(QuotaLine line)
        {
            ManualReset reset = resetSnapshot == null ? null : resetSnapshot.Resets.FirstOrDefault(r => r.Matches(line));
            line.Manual = ResetInstant(reset == null ? null : reset.ResetAt);
            // Before any snapshot has loaded, a Codex weekly line borrows the effective reset of a
            // budget entry for the same owner whose reset source is "manual", so budget edits
            // still show.
            if (resetSnapshot == null && line.Pool == "codex" && line.Window == "weekly")
            {
                BudgetAccount primary = budgetAccounts.FirstOrDefault(a => a.Account == line.Owner && a.ResetSource == "manual");
                if (primary != null) line.Manual = ResetInstant(primary.EffectiveReset);
            }
        }

        /// <summary>
        /// Keeps the cards in quotaCards, which ValidResetTarget and the demo edit path search
        /// later. Each line gets a full title, e.g. card "Antigravity", agent "antigravity", label
        /// "Gemini · 每週" gives "Antigravity · antigravity · Gemini · 每週". A line without an agent
        /// skips the middle part.
        /// </summary>
        private void ShowQuotaCards(IEnumerable<QuotaCard> items)
        {
            quotaCards = items.ToArray();
            foreach (QuotaCard group in quotaCards) foreach (QuotaLine line in group.Lines)
            {
                line.Title = group.Name + (string.IsNullOrEmpty(line.Agent) ? "" : " · " + line.Agent) +
                    " · " + line.Label;
                ApplyReset(line);
            }
            Element<ItemsControl>("QuotaCards").ItemsSource = quotaCards;
        }

        /// <summary>
        /// Rebuilds every budget editor row from budgetAccounts, and does nothing while BudgetPanel
        /// is hidden. Each row is a synthetic Codex weekly QuotaLine with the manual override
        /// applied, plus a button that opens the reset editor in budget mode.
        /// </summary>
        private void RenderBudgetEditors()
        {
            if (Element<StackPanel>("BudgetPanel").Visibility != Visibility.Visible) return;
            StackPanel editors = Element<StackPanel>("BudgetEditors");
            editors.Children.Clear();
            foreach (BudgetAccount account in budgetAccounts)
            {
                // When BudgetName found no roster row it returns the bare role label, which then
                // equals role. The title then shows the first eight characters of the account id
                // instead.
                string role = account.Role == "primary" ? "主帳號" : "副帳號", name = BudgetName(account);
                DateTime? reported = LocalReset(account.ReportedReset);
                QuotaLine line = new QuotaLine { Owner = account.Account, Pool = "codex", Window = "weekly",
                    Title = role + " · " + (name == role ? account.Account.Substring(0, 8) : name) + " · 每週",
                    ReportedReset = account.ReportedReset, Reset = reported == null ? "" : reported.Value.ToString("MM/dd HH:mm") };
                ApplyReset(line);
                Button reset = new Button { Content = line.ResetText, Foreground = RosterTheme.Primary, Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                reset.Click += (sender, e) => ManualResetDialog(line, true, resetSnapshot);
                StackPanel text = new StackPanel();
                text.Children.Add(new TextBlock { Text = line.Title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                // Summary text. The prefix says whether the percentage is fresh from the API or
                // the last known value. A five-hour allowance replaces the daily plan. The
                // ExampleBudget secondary entry renders as "API 剩餘 90%    預留 3 天 × 12%    今日可用
                // 54%".
                text.Children.Add(new TextBlock { Foreground = RosterTheme.Muted, TextWrapping = TextWrapping.Wrap,
                    Text = (account.Fresh ? "API 剩餘 " : "上次剩餘 ") + (account.ApiRemaining == null ? "未知" : account.ApiRemaining.Value.ToString("0.##") + "%") +
                        (account.HasFiveHour == true ? "    含 5 小時額度，免用每日預留規則" :
                            account.DailyAvailable != null ? string.Format("    預留 {0} 天 × 12%    今日可用 {1:0.##}%", account.ReserveDays, account.DailyAvailable) :
                                "    資料不足，暫無每日規劃") });
                DockPanel row = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
                // The button is docked right and added first, so the text panel, as the last
                // child, fills the remaining width.
                DockPanel.SetDock(reset, Dock.Right);
                row.Children.Add(reset); row.Children.Add(text);
                editors.Children.Add(row);
            }
        }

        /// <summary>
        /// Builds one labelled input for the reset dialog. The label doubles as tooltip and
        /// automation name, because the dialog shows no separate caption per box. Input is capped
        /// at 16 characters.
        /// </summary>
        private static TextBox ResetField(int width, string label, string value)
        {
            TextBox box = new TextBox { Width = width, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 10, 0),
                BorderBrush = RosterTheme.SoftGold, Text = value, ToolTip = label, MaxLength = 16 };
            AutomationProperties.SetName(box, label);
            return box;
        }

        /// <summary>
        /// Modal editor for one line's manual reset. The snapshot and the owner's role are captured
        /// when the dialog opens. On save or clear they are compared again, so a change in between
        /// aborts the write instead of applying it to stale data.
        /// </summary>
        private void OpenResetEditor(QuotaLine line, bool budgetRow)
        {
            ResetSnapshot snapshot = resetSnapshot;
            string expectedRole = snapshot == null ? null : snapshot.Role(line.Owner);
            Window dialog = CreateThemedDialog("預計重置時間", 430);
            dialog.SizeToContent = SizeToContent.Height;
            StackPanel panel = new StackPanel { Margin = new Thickness(24) };
            DateTime? reported = LocalReset(line.ReportedReset);
            // A manual override already in the past counts as absent. The dialog then shows no
            // "手動優先" note and disables Clear.
            DateTime? manual = line.Manual == null || line.Manual.Value <= DateTimeOffset.UtcNow ? (DateTime?)null : line.Manual.Value.LocalDateTime;
            // Initial value: the future manual time, else the reported reset if it is still ahead,
            // else one hour from now. A null reported value fails the comparison.
            DateTime initial = manual ?? (reported > DateTime.Now ? reported.Value : DateTime.Now.AddHours(1));
            panel.Children.Add(new TextBlock { Text = line.Title, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new TextBlock { Foreground = RosterTheme.Primary, Margin = new Thickness(0, 8, 0, 16),
                Text = "系統回報  " + (reported == null ? "未提供" : reported.Value.ToString("yyyy-MM-dd HH:mm")) + (manual == null ? "" : "    手動優先") });
            panel.Children.Add(new TextBlock { Text = "本機時間  yyyy-MM-dd  HH:mm", Foreground = RosterTheme.Muted });
            TextBox date = ResetField(140, "重置日期", initial.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            TextBox time = ResetField(85, "重置時間", initial.ToString("HH:mm", CultureInfo.InvariantCulture));
            WrapPanel editor = new WrapPanel { Margin = new Thickness(0, 6, 0, 10) };
            editor.Children.Add(date); editor.Children.Add(time); panel.Children.Add(editor);
            TextBlock feedback = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = RosterTheme.Muted,
                Text = demo ? "示範資料，變更僅供預覽。" : "手動時間優先，清除或到期後恢復系統回報。" };
            panel.Children.Add(feedback);
            WrapPanel actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
            Button clear = new Button { Content = "清除", IsEnabled = manual != null };
            Button cancel = new Button { Content = "取消", IsCancel = true, Margin = new Thickness(10, 0, 10, 0) };
            Button save = new Button { Content = "儲存", Background = RosterTheme.Primary, Foreground = Brushes.White, IsDefault = true };
            actions.Children.Add(clear); actions.Children.Add(cancel); actions.Children.Add(save);
            panel.Children.Add(actions); dialog.Content = panel;
            // One handler serves both Clear and Save; the sender decides which. A validation
            // failure only changes the feedback text and keeps the dialog open.
            RoutedEventHandler send = async (sender, e) =>
            {
                bool clearing = sender == clear;
                DateTimeOffset value = default(DateTimeOffset);
                if (!clearing && !TryBudgetTime(date.Text, time.Text, out value)) { feedback.Text = "請輸入目前起一週內的存在時間。"; return; }
                // Command words for the roster script: "reset-clear <pool> <window>", or
                // "reset-save <pool> <window> <round-trip time>".
                string mutation = (clearing ? "reset-clear " : "reset-save ") + line.Pool + " " + line.Window +
                    (clearing ? "" : " " + value.ToString("o"));
                // Demo mode changes only in-memory data, never the script. It updates the roster
                // account, the non-editable lines of the same owner, and the budget entries when
                // editing from the budget panel. The panel and the quota page are then redrawn.
                if (demo)
                {
                    foreach (AccountRow row in List.Items) if (row.Account.Id == line.Owner)
                        row.Account = row.Account.WithFiveHour(true, "manual", clearing ? null : value.UtcDateTime.ToString("o"));
                    if (quotaCards != null) foreach (QuotaLine scoped in quotaCards.SelectMany(c => c.Lines)) if (scoped.Owner == line.Owner && !scoped.Editable)
                    {
                        scoped.Manual = clearing ? (DateTimeOffset?)null : value;
                        scoped.Reset = scoped.DisplayReset;
                    }
                    dialog.Close();
                    List.Items.Refresh();
                    // ReserveDays becomes the whole days until the new reset, clamped to 1..7. 3.5
                    // days gives 3. When clearing, value stays default, the difference is hugely
                    // negative, and the clamp gives 1.
                    if (budgetRow && budgetAccounts != null) foreach (BudgetAccount account in budgetAccounts)
                        if (account.Account == line.Owner) { account.EffectiveReset = clearing ? account.ReportedReset : value.ToString("o"); account.ResetSource = clearing ? "system" : "manual"; account.ReserveDays = Math.Max(Math.Min((value - DateTimeOffset.Now).Days, 7), 1); }
                    PresentBudget();
                    await UpdateQuotaPage(false);
                    return;
                }
                // Live mode aborts and reloads the snapshot when it is missing, the owner's role
                // differs from the one seen at open, or the target no longer exists.
                if (snapshot == null || snapshot.Role(line.Owner) != expectedRole || !ValidResetTarget(line, budgetRow, snapshot))
                { dialog.Close(); await LoadResetSnapshot(CancellationToken.None); return; }
                // Budget rows need a snapshot from today's local date. Otherwise budget and
                // snapshot are both refreshed and the user must reopen the editor.
                if (budgetRow && snapshot.Day != DateTime.Now.ToString("yyyy-MM-dd"))
                { dialog.Close(); await RefreshBudget(); await LoadResetSnapshot(CancellationToken.None); return; }
                // Without a stored credential for the active account, the write proceeds only if
                // auth.json exists, the snapshot saw version 2, and the file's fingerprint still
                // equals the recorded one (compared case-insensitively).
                if (!File.Exists(Files.CredentialPath(home, snapshot.Active.Id)))
                {
                    string active = Path.Combine(home, "auth.json");
                    if (snapshot.Active.Version != 2 || !File.Exists(active) ||
                        !Files.FileFingerprint(active).Equals(snapshot.Active.Fingerprint, StringComparison.OrdinalIgnoreCase))
                    { dialog.Close(); await LoadResetSnapshot(CancellationToken.None); return; }
                }
                // The whole dialog is disabled while the script runs, so a second click cannot
                // start a parallel write.
                panel.IsEnabled = false; feedback.Text = clearing ? "正在清除…" : "正在儲存…";
                string project = ProjectRoot();
                string script = Path.Combine(project, "scripts", "codex-auth-reset-roster.ps1");
                string active_path = Path.Combine(home, "auth.json");
                string paths = " -Active \"" + active_path + "\" -Secret \"" + Cache.SecretPath + "\"";
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
                    + @"\WindowsPowerShell\Microsoft.PowerShell_profile.ps1";
                string argument = File.Exists(profile) ? "" : "-NoProfile ";
                argument += "-ExecutionPolicy Bypass -File \"" + script + "\"" + paths + " " + mutation;
                // Success means the script echoed the tagged snapshot line. On failure the dialog
                // stays open and enabled for another try.
                bool ok = (await ProcessHost.RunAsync(@"C:\Windows\System32\WindowsPowerShell\v1.0\powerShell.exe",
                    argument, project, 30000)).Any(r => r.StartsWith("manual-resets:"));
                if (!ok)
                { panel.IsEnabled = true; feedback.Text = "無法使用安全寫入或變更已不同。"; return; }
                // The snapshot reloads first, so the RefreshBudget → PresentBudget → ApplyReset
                // chain and the quota page pick up the new override.
                dialog.Close(); await LoadResetSnapshot(CancellationToken.None);
                await RefreshBudget(); await UpdateQuotaPage(false);
            };
            // Handlers are attached before ShowDialog, which blocks until the dialog closes.
            clear.Click += send; save.Click += send; dialog.ShowDialog();
        }

        /// <summary>
        /// Checks that an edit target still exists. A budget row needs a budget entry for the owner
        /// with the snapshot's day and role. A quota line needs an identical line (owner, agent,
        /// pool, window) on the shown cards. Its owner must also be an agent, a roster account not
        /// waiting for login, or the account in auth.json. A read or parse failure counts as
        /// invalid.
        /// </summary>
        private bool ValidResetTarget(QuotaLine line, bool budgetRow, ResetSnapshot snapshot)
        {
            if (budgetRow) return budgetAccounts.Any(a => a.Account == line.Owner && a.Day == snapshot.Day && a.Role == snapshot.Role(line.Owner));
            if (!quotaCards.SelectMany(c => c.Lines).Any(l => l.Owner == line.Owner && l.Agent == line.Agent &&
                l.Pool == line.Pool && l.Window == line.Window)) return false;
            if (!string.IsNullOrEmpty(line.Agent) || List.Items.Cast<AccountRow>().Any(r => !r.Account.PendingLogin && r.Account.Id == line.Owner)) return true;
            try { return Account.Parse(Files.ReadAuth(Path.Combine(home, "auth.json"))).Id == line.Owner; }
            catch { return false; }
        }

        /// <summary>
        /// Non-modal budget warning. budgetDialog and budgetDialogAccount record what is shown, so
        /// PresentBudget can close the dialog once the entry stops warning. The threshold line only
        /// formats the entry's own Days and Threshold values.
        /// </summary>
        private void ShowBudgetWarning(BudgetAccount account)
        {
            Window dialog = CreateThemedDialog("每日預算提醒", 440);
            dialog.Height = 265;
            StackPanel panel = new StackPanel { Margin = new Thickness(24) };
            string remaining = account.Remaining == null ? "未知" : account.Remaining.Value.ToString("0.##") + "%";
            panel.Children.Add(new TextBlock { Text = BudgetName(account) + "觸及門檻時剩餘 " + remaining +
                "，已達每日預算提醒門檻。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 15) });
            string text = string.Format("距每週重設還有 {0} 天，門檻為 12% × {0} = {1}%。",
                account.Days, account.Threshold);
            text += account.Role == "primary"
                ? "主帳號可繼續使用。"
                : account.Override ? "今天已手動允許副帳號。" : "副帳號今日暫停，需使用時可在額度總覽開啟。";
            TextBlock detail = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = RosterTheme.Muted };
            panel.Children.Add(detail);
            Button confirm = new Button { Content = "我知道了", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            panel.Children.Add(confirm);
            dialog.Content = panel;
            budgetDialog = dialog;
            budgetDialogAccount = account;
            // Clears budgetDialog only while it still points at this dialog, so closing an older
            // dialog cannot forget a newer one.
            dialog.Closed += (sender, e) => { if (budgetDialog == dialog) budgetDialog = null; };
            // Acknowledging closes the dialog, then sends "budget-ack" with the account and day to
            // the bridge and rereads the status. That reply updates budgetAccounts, so the same
            // warning is not shown again.
            confirm.Click += async (sender, e) =>
            {
                dialog.Close();
                try { await BridgeQuotaReader.RoutingAsync("budget-ack", Json.Encode(new { account.Account, account.Day }), budgetLifetime.Token); }
                catch (OperationCanceledException) { return; }
                await RefreshBudget();
            };
            dialog.Show();
        }

        /// <summary>
        /// Runs "budget-allow" and ignores the script's output, then rereads status to show the
        /// result. Unlike RefreshBudget, this method catches no exceptions.
        /// </summary>
        private async Task AllowBudget()
        {
            string project = ProjectRoot();
            string catalog = WriteAccountCatalog();
            string script = Path.Combine(project, "scripts", "codex-auth-multi-account.ps1");
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
                + @"\WindowsPowerShell\Microsoft.PowerShell_profile.ps1";
            string argument = File.Exists(profile) ? "" : "-NoProfile ";
            argument += "-ExecutionPolicy Bypass -File \"" + script
                + "\" -CodexHome \"" + home + "\" -AccountCatalog \"" + catalog + "\" budget-allow";
            await ProcessHost.RunAsync(@"C:\Windows\System32\WindowsPowerShell\v1.0\powerShell.exe",
                argument, project, 30000);
            await RefreshBudget();
        }

        private void InitializeQuotaPage()
        {
            // One handler on the cards container catches clicks bubbling up from templated
            // buttons. Only a button whose DataContext is an editable QuotaLine opens the editor,
            // in non-budget mode.
            Element<ItemsControl>("QuotaCards").AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((sender, e) =>
            {
                Button button = e.OriginalSource as Button;
                QuotaLine line = button == null ? null : button.DataContext as QuotaLine;
                if (line != null && line.Editable) ManualResetDialog(line, false, resetSnapshot);
            }));
            Click("AccountsNav", (sender, e) => SetQuotaPage(false));
            Click("QuotaNav", (sender, e) => ShowQuotaPage());
            Click("QuotaRefresh", async (sender, e) => await UpdateQuotaPage(true));
            quotaTimer.Tick += async (sender, e) => await UpdateQuotaPage(false);
            Window.Closed += (sender, e) => StopQuotaPage();
        }

        /// <summary>
        /// Stops periodic refresh and cancels the in-flight one. UpdateQuotaPage checks the token
        /// before showing results.
        /// </summary>
        private void StopQuotaPage()
        {
            quotaTimer.Stop();
            if (quotaRequest != null) quotaRequest.Cancel();
            quotaRequest = null;
        }

        /// <summary>
        /// Switches between the accounts and quota pages and always hides the routing page.
        /// QuotaNav is highlighted exactly when show is true; every other name is highlighted
        /// exactly when show is false.
        /// </summary>
        private void SetQuotaPage(bool show)
        {
            Element<Grid>("AccountsPage").Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            Element<Grid>("QuotaPage").Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            Element<Grid>("RoutingPage").Visibility = Visibility.Collapsed;
            foreach (string name in new[] { "AccountsNav", "QuotaNav", "RoutingNav" })
            {
                Button nav = Element<Button>(name); bool active = show == (name == "QuotaNav");
                nav.Background = active ? RosterTheme.Primary : Brushes.Transparent;
                nav.Foreground = active ? Brushes.White : RosterTheme.Ink;
            }
            // Leaving the quota page stops both the timer and any refresh still running.
            if (!show) StopQuotaPage();
        }

        /// <summary>
        /// The timer starts only after the first load finishes. Early ticks would return anyway,
        /// because a request is still in flight.
        /// </summary>
        internal async void ShowQuotaPage()
        { SetQuotaPage(true); await UpdateQuotaPage(false); quotaTimer.Start(); }

        /// <summary>
        /// Demo line owned by a fixed agent. hours == 0 means no known reset, so both the text and
        /// the reported value stay empty.
        /// </summary>
        private static QuotaLine ExampleLine(string label, string pool, string window, double remaining, int hours)
        {
            DateTimeOffset reset = DateTimeOffset.Now.AddHours(hours);
            return new QuotaLine { Owner = "agent:antigravity", Agent = "antigravity", Pool = pool, Window = window,
                Label = label, Remaining = remaining, Reset = hours == 0 ? "" : reset.ToString("MM/dd HH:mm"),
                ReportedReset = hours == 0 ? null : reset.ToString("o") };
        }

        private static QuotaCard[] ExampleBridgeCards()
        {
            return new[] { new QuotaCard { Name = "Antigravity", Source = "Google · antigravity", Lines = new[] {
                ExampleLine("Gemini · 5 小時", "gemini", "five_hour", 86.3, 3),
                ExampleLine("Gemini · 每週", "gemini", "weekly", 63.8, 144),
                ExampleLine("Claude 與 GPT · 5 小時", "claude_gpt", "five_hour", 100, 0),
                ExampleLine("Claude 與 GPT · 每週", "claude_gpt", "weekly", 12.5, 96)
            } } };
        }

        /// <summary>
        /// Refreshes the quota page. While a request is running, a normal call returns at once and
        /// a forced call cancels it and takes over. The reset snapshot load starts alongside if
        /// none exists and is not awaited.
        /// </summary>
        private async Task UpdateQuotaPage(bool force)
        {
            if (quotaRequest != null) { if (!force) return; quotaRequest.Cancel(); }
            CancellationTokenSource token = new CancellationTokenSource();
            quotaRequest = token; Element<ProgressBar>("QuotaProgress").Visibility = Visibility.Visible;
            if (resetSnapshot == null) _ = PollResetsSafe(token.Token);
            AccountRow[] rows = List.Items.Cast<AccountRow>().ToArray();
            DateTimeOffset now = DateTimeOffset.Now;
            QuotaCard[] cards;
            // Demo cards: only ChatGPT-type accounts get the two example Codex lines, and the
            // example bridge card is appended.
            if (demo) cards = rows.Select(row => new QuotaCard {
                Name = row.Account.DisplayName,
                Email = row.Account.Email, IsCurrent = row.Account.Id == this.current?.Id,
                Lines = row.Account.Type == AuthMode.Chatgpt ? new[] { ExampleLine("Codex · 5 小時", "codex", "five_hour", 91, 4),
                    ExampleLine("Codex · 每週", "codex", "weekly", 72, 73) } : new QuotaLine[0]
                          }).Concat(ExampleBridgeCards()).ToArray();
            else {
            // The "u" format begins with "yyyy-MM-dd", so the first ten characters are today's UTC
            // date. These are compared with the stored cache-day stamp.
            bool cacheFresh = TimeZoneInfo.ConvertTimeToUtc(now.LocalDateTime).ToString("u").Substring(0, 10)
                == Files.ReadTimestamp(home, "account-quota-cache-day-timestamp");
            byte[] cachedBridgeBody = force ? new byte[0] : Files.LimitBridgeQuotaBody(Cache.Read(BridgeQuotaCacheKey,
                cacheFresh), ConnectionState.CurrentAccount(home).Id);
            Task<BridgeQuotaData[]> bridgeData = cachedBridgeBody.Length > 0 ? Task.FromResult(Files.ParseBridgeQuota(cachedBridgeBody)) : Task.Run(() => Files.ReadBridgeQuota(ProjectRoot(), home));
            // The first two bridge entries are taken by position as the gemini and claude_gpt
            // pools. Missing ones become empty entries with those pool names. Each pool yields a
            // five-hour and a weekly line from the same values.
            async Task<QuotaCard[]> BridgeCards()
            {
                BridgeQuotaData[] data = await bridgeData;
                string bridgeFetch = ConnectionState.CacheAge(now - Files.ReadTimestampAt(home, BridgeQuotaCacheKey));
                string bridgeCacheCaption = CachedBridgeCaption(Cache.Read(BridgeQuotaCacheKey, false), ConnectionState.CurrentAccount(home).Id),
                    bridgeSource = bridgeCacheCaption ?? bridgeFetch;
                BridgeQuotaData gemini = data.Length > 0 ? data[0] : new BridgeQuotaData { Pool = "gemini" },
                    claude = data.Length > 1 ? data[1] : new BridgeQuotaData { Pool = "claude_gpt" };
                return new[] {
                    new QuotaCard { Name = "橋接額度", Source = bridgeSource, Lines = new[] {
                        LineFor(gemini.Pool, "five_hour", gemini.Remaining, gemini.ReportedResetAt, gemini.BucketResetTime, now),
                        LineFor(gemini.Pool, "weekly", gemini.Remaining, gemini.ReportedResetAt, gemini.BucketResetTime, now)
                    } },
                    new QuotaCard { Name = "橋接額度", Source = bridgeSource, Lines = new[] {
                        LineFor(claude.Pool, "five_hour", claude.Remaining, claude.ReportedResetAt, claude.BucketResetTime, now),
                        LineFor(claude.Pool, "weekly", claude.Remaining, claude.ReportedResetAt, claude.BucketResetTime, now)
                    } }
                };
            }
            Task<QuotaCard[]> bridge = BridgeCards();
            Task<QuotaCard> currentCard = null;
            // Without a cached body, the account currently in auth.json is read as an extra card
            // in parallel. A parse failure just skips that card.
            if (cachedBridgeBody.Length == 0 && rows.Any(row => !row.Account.PendingLogin && row.Account.Id == this.current?.Id))
                try { Account expected = Account.Parse(Files.ReadAuth(Path.Combine(home, "auth.json")));
                    currentCard = Task.Run(async () => await ReadRosterCard(new AccountRow { Account = expected }, force, token.Token), token.Token); }
                catch { }
            Task<QuotaCard>[] accountCards = rows.Select(row => ReadRosterCard(row, force, token.Token)).ToArray();
            // If any account card faults, WhenAll rethrows and this refresh ends before showing
            // anything; a refresh cancelled meanwhile returns quietly.
            List<QuotaCard> items = new List<QuotaCard>();
            try {
            await Task.WhenAll(accountCards);
            if (currentCard != null)
            { try { AddCard(items, await currentCard, "current"); } catch (OperationCanceledException) { throw; } catch { } }
            foreach (Task<QuotaCard> task in accountCards) AddCard(items, task.Result, "accounts");
            await AppendBridgeCards(bridge, items, token.Token);
            } catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            cards = items.ToArray(); }
            // A refresh cancelled by a forced one returns here without showing or clearing
            // quotaRequest, which now belongs to the newer call.
            if (token.IsCancellationRequested) return;
            ShowQuotaCards(cards);
            Element<ProgressBar>("QuotaProgress").Visibility = Visibility.Collapsed;
            // If the cache day stamp still differs from today's UTC date, one forced refresh
            // follows. That call cancels this token and replaces quotaRequest, so this call
            // returns without clearing it.
            if (!demo && !Cache.BridgeReadInterrupted && TimeZoneInfo.ConvertTimeToUtc(now.LocalDateTime).ToString("u").Substring(0, 10)
                != Files.ReadTimestamp(home, "account-quota-cache-day-timestamp"))
            { if (!token.IsCancellationRequested && quotaRequest == token) { await UpdateQuotaPage(true); return; } }
            // Budget status is redrawn after the cards so the editors and warnings reflect the
            // latest reset overrides.
            if (budgetAccounts != null) PresentBudget();
            quotaRequest.Dispose(); quotaRequest = null;
        }

        /// <summary>
        /// Marks routing edits as unsaved. This is ignored while a routing operation is running,
        /// before routing data has loaded, or in demo mode.
        /// </summary>
        private void MarkRoutingChanged()
        {
            if (routingBusy || routingData == null || demo) return;
            routingDirty = true;
            routingStatus.Text = "有尚未儲存的變更";
        }
    }
}
