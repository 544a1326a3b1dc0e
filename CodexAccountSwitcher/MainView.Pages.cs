/*
 * Members the quota, budget and routing pages call that no other part of the window defines: the
 * project folder and account catalog the roster scripts are given, the lines and captions of the
 * bridge pool cards, which budget entries the panel shows, the budget plan's result, timer and
 * desktop check, the texts and dialogs of the budget and reset dialogs, and the routing page's
 * page switch, edit check and save step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace CodexAccountSwitcher
{
    public sealed partial class MainView
    {
        /// <summary>
        /// Key under which the bridge's quota body is cached and time-stamped.
        /// </summary>
        private const string BridgeQuotaCacheKey = "bridge-quota";

        /// <summary>
        /// The login that was active in auth.json when the roster script made a reset snapshot:
        /// its account id, the auth.json format version the script read, and the file's
        /// fingerprint.
        /// </summary>
        public sealed class ActiveLogin
        {
            public string Id { get; set; }
            public int Version { get; set; }
            public string Fingerprint { get; set; }
        }

        /// <summary>
        /// The project folder holding bridge_cli.py, scripts\ and var\: the program's folder, or
        /// two levels up from a release\vX.Y.Z folder without bridge_cli.py, the way
        /// BridgeQuotaReader finds the bridge.
        /// </summary>
        private static string ProjectRoot()
        {
            DirectoryInfo folder = new DirectoryInfo(Path.GetDirectoryName(typeof(MainView).Assembly.Location));
            return !File.Exists(Path.Combine(folder.FullName, "bridge_cli.py")) && Regex.IsMatch(folder.Name, @"^v\d+\.\d+\.\d+$", RegexOptions.IgnoreCase)
                && folder.Parent != null && string.Equals(folder.Parent.Name, "release", StringComparison.OrdinalIgnoreCase) && folder.Parent.Parent != null
                ? folder.Parent.Parent.FullName : folder.FullName;
        }

        /// <summary>
        /// Writes the roster's accounts in list order (id and name) to account-catalog.json in the
        /// program's data folder and returns its path for the script's -AccountCatalog.
        /// </summary>
        private string WriteAccountCatalog()
        {
            string path = Path.Combine(storage, "account-catalog.json");
            File.WriteAllText(path, Json.Encode(List.Items.Cast<AccountRow>().Select(r => new { r.Account.Id, Name = r.Account.DisplayName })));
            return path;
        }

        /// <summary>
        /// One line of a bridge pool card. It shows the reported reset, or the bucket's own reset
        /// time without one; a reset already past at now shows as unknown. The lines belong to the
        /// Antigravity agent that serves the bridge pools, as the demo lines do, so their reset
        /// times can be edited.
        /// </summary>
        private static QuotaLine LineFor(string pool, string window, double? remaining, string reportedResetAt,
            DateTimeOffset? bucketResetTime, DateTimeOffset now)
        {
            DateTimeOffset? reset = ResetInstant(reportedResetAt) ?? bucketResetTime;
            if (reset <= now) reset = null;
            return new QuotaLine { Owner = "agent:antigravity", Agent = "antigravity", Pool = pool, Window = window,
                Label = (pool == "gemini" ? "Gemini" : "Claude 與 GPT") + " · " + (window == "five_hour" ? "5 小時" : "每週"),
                Remaining = remaining, Reset = reset == null ? "" : reset.Value.LocalDateTime.ToString("MM/dd HH:mm"),
                ReportedReset = reset == null ? null : reset.Value.ToString("o") };
        }

        /// <summary>
        /// Caption of a cached bridge body: null without one, so the card names the fetch age
        /// instead; otherwise it says the figures are the cache of the given account.
        /// </summary>
        private string CachedBridgeCaption(byte[] body, string accountId)
        {
            if (body.Length == 0) return null;
            AccountRow row = List.Items.Cast<AccountRow>().FirstOrDefault(r => r.Account != null && r.Account.Id == accountId);
            return "快取 · " + (row == null ? "目前帳號" : row.Account.DisplayName);
        }

        /// <summary>
        /// The usage button's quota read: RefreshQuotaCards with a forced read, which fills the
        /// quota page while that page is shown, then the cards the page holds.
        /// </summary>
        private async Task<QuotaCard[]> LoadQuotaCardsAsync()
        {
            await RefreshQuotaCards(true);
            return quotaCards;
        }

        /// <summary>
        /// Shows the cards on the quota page; null, when no page refresh has run yet, leaves it as
        /// it is.
        /// </summary>
        private void UpdateQuotaDisplay(QuotaCard[] cards)
        {
            if (cards != null) ShowQuotaCards(cards);
        }

        /// <summary>
        /// Adds an account card to the quota page. The "current" card, read again from auth.json,
        /// is marked as the signed-in login.
        /// </summary>
        private static void AddCard(List<QuotaCard> items, QuotaCard card, string text)
        {
            card.IsCurrent = text == "current";
            items.Add(card);
        }

        /// <summary>
        /// The panel shows the two accounts of the plan; an entry the bridge reports without a
        /// primary or secondary role is left out.
        /// </summary>
        private static bool IsBudgetAccountListed(BudgetAccount account)
        {
            return account.Role == "primary" || account.Role == "secondary";
        }

        /// <summary>
        /// Keeps the budget timer running after each budget tick, as BudgetResumed does, except in
        /// demo mode.
        /// </summary>
        private void SynchronizeBudgetRuntime()
        {
            if (!demo) budgetTimer.Start();
        }

        /// <summary>
        /// Draws a plan's result on the budget panel. accounts and day replace the shown state
        /// when the caller has newer ones; null keeps it. The panel draws from budgetAccounts,
        /// which Apply leaves as the result says, so every result is drawn the same way.
        /// </summary>
        private void ApplyBudgetResult(BudgetResult result, BudgetAccount[] accounts, string day)
        {
            if (accounts != null) budgetAccounts = accounts;
            if (day != null) budgetActiveDay = day;
            PresentBudget();
        }

        /// <summary>
        /// The desktop fence check, the only lifecycle request: the desktop and VS Code runtimes
        /// are inspected again and the status line says what they are doing, since the account
        /// a plan just opened may be switched to while they run.
        /// </summary>
        private async Task SendLifecycleRequestAsync(LifecycleCommand command)
        {
            if (command == LifecycleCommand.DesktopFenceCheck && runtimes != null)
                Status((await runtimes.InspectAsync(budgetLifetime.Token)).Describe());
        }

        /// <summary>
        /// Themed message dialog owned by owner: the message, in the warning colour when warning
        /// is set, any extra element below it, and one button with the given caption that closes
        /// it.
        /// </summary>
        private void ShowMessageDialog(Window owner, string title, string message, string button, UIElement extra, bool warning)
        {
            Window dialog = CreateThemedDialog(title, 440);
            dialog.Owner = owner;
            dialog.SizeToContent = SizeToContent.Height;
            StackPanel panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap,
                Foreground = warning ? RosterTheme.Warning : RosterTheme.Ink });
            if (extra != null) panel.Children.Add(extra);
            Button close = new Button { Content = button, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0) };
            close.Click += delegate { dialog.Close(); };
            panel.Children.Add(close);
            dialog.Content = panel;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Picks the Chinese text under a Chinese user interface language, the English one
        /// otherwise.
        /// </summary>
        private static string Text(string zh, string en)
        {
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh" ? zh : en;
        }

        /// <summary>
        /// The words before the account a reset dialog adjusts.
        /// </summary>
        private static string Targeting()
        {
            return Text("調整對象", "Adjusting");
        }

        /// <summary>
        /// Makes the main window opaque again if it was left transparent, so that the budget alert
        /// it owns is seen.
        /// </summary>
        private void RestoreOpacity()
        {
            if (Window.Opacity < 1) Window.Opacity = 1;
        }

        /// <summary>
        /// Local month/day and time of an instant, or "未知" without one.
        /// </summary>
        private static string LocalClock(DateTimeOffset? time)
        {
            return time == null ? "未知" : time.Value.LocalDateTime.ToString("MM/dd HH:mm");
        }

        /// <summary>
        /// Routing edits are unsaved while routingDirty is set, or while the rule list no longer
        /// holds exactly the rules last bound. Demo mode never sets the flag, so an added, moved
        /// or deleted rule still counts there.
        /// </summary>
        private bool Edited()
        {
            return routingDirty || routingData != null && !routingRules.SequenceEqual(routingData.Settings.Rules);
        }

        /// <summary>
        /// The menus commit on selection, so only the text box being edited needs committing
        /// before the routing save; nothing in this step can fail.
        /// </summary>
        private bool SaveMenu()
        {
            FlushSelectedText();
            return true;
        }

        /// <summary>
        /// Saves through SaveRouting and reports whether nothing is left unsaved: a refused check,
        /// a failed bridge write and demo mode all leave the edits pending.
        /// </summary>
        private async Task<bool> SaveRoutingAsync()
        {
            await SaveRouting(null, null);
            return !Edited();
        }

        /// <summary>
        /// Pushes the text of the focused text box into its binding, if it has one.
        /// </summary>
        private static void FlushSelectedText()
        {
            TextBox box = Keyboard.FocusedElement as TextBox;
            BindingExpression text = box == null ? null : box.GetBindingExpression(TextBox.TextProperty);
            if (text != null) text.UpdateSource();
        }

        /// <summary>
        /// Shows one of the pages "Accounts", "Quota" and "Routing" and highlights its navigation
        /// button; leaving the quota page stops its refresh, as SetQuotaPage does.
        /// </summary>
        private void ShowPage(string name)
        {
            foreach (string page in new[] { "Accounts", "Quota", "Routing" })
            {
                bool active = page == name;
                Element<Grid>(page + "Page").Visibility = active ? Visibility.Visible : Visibility.Collapsed;
                Button nav = Element<Button>(page + "Nav");
                nav.Background = active ? RosterTheme.Primary : Brushes.Transparent;
                nav.Foreground = active ? Brushes.White : RosterTheme.Ink;
            }
            if (name != "Quota") StopQuotaPage();
        }
    }
}
