/*
 * Holds the shared state of the main window's account, quota, budget, routing and
 * desktop-monitoring features, and handles the self-update check. The update path runs on a worker
 * thread: it asks the updater for a newer build, gets the user's consent, installs it, then marks
 * the window for restart and closes it. Exception types from either step are turned into short
 * user-facing messages. Small helpers look up named controls in the loaded Window and read the
 * account list's current selection.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Media3D;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Web.Script.Serialization;
namespace CodexAccountSwitcher {
    public sealed partial class MainView {
        private Vault vault;
        private readonly string home;
        private readonly string storage;
        private string desktop;
        private string currentRaw;
        private string loginUrl;
        private Account current;
        /// <summary>
        /// Combined with manualOperation in OperationsBusy, so either flag alone counts as a
        /// running operation.
        /// </summary>
        private bool busy;
        private bool demo;
        /// <summary>
        /// Set when the window was started again after an update; Init then skips the desktop
        /// auto-start.
        /// </summary>
        private readonly bool afterUpdate;
        private CancellationTokenSource cancellation;
        private readonly DispatcherTimer freshnessTimer;
        private readonly DispatcherTimer monitorTimer;
        private readonly DispatcherTimer desktopStartupTimer;
        private readonly CancellationTokenSource desktopStartupLifetime = new CancellationTokenSource();
        private DesktopProcessIdentity startupPreviousApp;
        private DesktopProcessIdentity[] startupPreviousBackends;
        private AutoSwitchController automatic;
        private RuntimeCoordinator runtimes;
        private DesktopContinuationWorkflow continuation;
        private bool monitorRequested;
        private bool suppressMonitorChange;
        private bool manualOperation;
        private bool manualFailed;
        private bool closing;
        private bool startupQuitRequested;
        private bool finishingSwitch;
        private bool demoDesktopControlRequested;
        private bool desktopStateQuery;
        private bool desktopAutoStartChecking;
        private bool desktopConnected;
        private bool demoContinueRequested;
        private DesktopContinuationSupport? continuationSupport;
        private string continuationDetail;
        private int desktopConnectionRefreshTicks;
        private string desktopConnectionText;
        private readonly DispatcherTimer budgetTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        private readonly CancellationTokenSource budgetLifetime = new CancellationTokenSource();
        private BudgetAccount[] budgetAccounts = new BudgetAccount[0];
        private bool budgetBusy;
        private string budgetWakeCommand;
        private string budgetActiveDay;
        private readonly WakeActivity budgetWakeActivity = new WakeActivity();
        private Window budgetDialog;
        private BudgetAccount budgetDialogAccount;
        private int weeklyEditRevision;
        private ResetSnapshot resetSnapshot;
        /// <summary>
        /// One-shot: its interval is set to the next manual reset each time it is armed.
        /// </summary>
        private readonly DispatcherTimer resetExpiry = new DispatcherTimer();
        private QuotaCard[] quotaCards;
        /// <summary>
        /// The quota page says it refreshes every minute.
        /// </summary>
        private readonly DispatcherTimer quotaTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        private CancellationTokenSource quotaRequest;
        private RoutingResponse routingData;
        private readonly List<RoutingRule> routingRules = new List<RoutingRule>();
        private StackPanel routingRows;
        private ComboBox routingImage;
        private ComboBox routingPrimary;
        private ComboBox routingSecondary;
        private bool routingProfileChanging;
        private string previousPrimary;
        private string previousSecondary;
        private System.Windows.Controls.TextBlock routingStatus;
        private System.Windows.Controls.TextBlock routingDecision;
        private System.Windows.Controls.TextBlock claudeState;
        private System.Windows.Controls.StackPanel modelList;
        private System.Windows.Controls.Button refreshRouting;
        private System.Windows.Controls.Button showModels;
        /// <summary>
        /// These three collections are keyed by routing rule and track which rows are expanded,
        /// which rows hold a rejected percent text, and which box edits each row's percent.
        /// </summary>
        private readonly HashSet<RoutingRule> expandedRules = new HashSet<RoutingRule>();
        private readonly Dictionary<RoutingRule,string> invalidPercent = new Dictionary<RoutingRule,string>();
        private readonly Dictionary<RoutingRule,TextBox> percentBoxes = new Dictionary<RoutingRule,TextBox>();
        private System.Windows.Controls.Button routingSave;
        private System.Windows.Controls.Button routingAdd;
        private System.Windows.Controls.Button addClaude;
        private System.Windows.Controls.Button loginClaude;
        private bool routingBusy;
        private bool routingDirty;
        /// <summary>
        /// Set only after Install returns without throwing and just before the window closes, so
        /// whoever owns the window can tell an update close from a normal one.
        /// </summary>
        internal bool RestartForUpdate { get; private set; }
        private async void CheckUpdate(object sender, RoutedEventArgs args) {
            // Returns before the button or cursor is touched, so nothing needs resetting in this
            // case.
            if (demo) {
                MessageBox.Show("示範模式不會更新", "Codex 名冊"); return; }
            Button button = (Button)sender;
            // Re-enabled in finally on every path, including the no-update and declined returns.
            button.IsEnabled = false;
            Window.Cursor = System.Windows.Input.Cursors.Wait;
            try {
                // A null result means no newer build, and the handler stops with an up-to-date
                // message.
                RosterUpdate update = await Task.Run(() => RosterUpdate.Check());
                if (update == null) {
                    MessageBox.Show("目前已是最新版", "Codex 名冊"); return; }
                // Only an explicit OK continues; OK is also the default button.
                if (MessageBox.Show("更新到 Codex 名冊 "+update.Target+"?\r\n\r\n名冊會替換為核可版本，并保留原本啟動方式。現有帳戶和設定不變。", "更新 Codex 名冊", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.OK) != MessageBoxResult.OK) {
                    return; }
                Status("更新 Codex 名冊 "+update.Target+"...");
                // Downloads the chosen build and installs it beside the running one.
                await Task.Run(() => update.Download());
                RestartForUpdate = true;
                // The finally block still runs after Close, restoring the button and the arrow
                // cursor.
                Window.Close();
            } catch (Exception error) {
                // The box shows the string Status returns for the mapped message, then the status
                // line is replaced with a shorter failure note.
                MessageBox.Show(Status(UpdateError(error)), "更新 Codex 名冊"); Status("更新失敗");
            } finally { button.IsEnabled = true; Window.Cursor = System.Windows.Input.Cursors.Arrow; }
        }

        /// <summary>
        /// Only the exception's own type is tested, in this order, so a WebException wrapped inside
        /// another exception gets the generic disk-and-permission text.
        /// </summary>
        private static string UpdateError(Exception error) {
            if (error is WebException) return "更新連線失敗，請稍後再試";
            // Covers failed verification of a downloaded build, reported as leaving the installed
            // version unchanged.
            if (error is CryptographicException || error is InvalidDataException) return "更新驗證失敗，未切換版本";
            return "更新失敗，請檢查磁碟空間及權限或稍後重試";
        }
        public Window Window { get; private set; }
        private bool OperationsBusy { get { return busy || manualOperation; } }
        /// <summary>
        /// A missing name gives null; an element of another type throws InvalidCastException.
        /// </summary>
        private T Element<T>(string name) where T : FrameworkElement { return (T)Window.FindName(name); }
        /// <summary>
        /// A missing button surfaces as a NullReferenceException when the handler is attached.
        /// </summary>
        private void Click(string name, RoutedEventHandler handler) { Element<Button>(name).Click += handler; }
        private ListBox List { get { return Element<ListBox>("AccountList"); } }
        /// <summary>
        /// Gives null both when nothing is selected and when the selected item is not an
        /// AccountRow.
        /// </summary>
        private Account Selected { get { return List.SelectedItem is AccountRow ? ((AccountRow)List.SelectedItem).Account : null; } }
    }
}
