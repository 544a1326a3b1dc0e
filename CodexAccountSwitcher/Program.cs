/*
 * Supplies the roster window's shared brushes and an account row view model that turns usage
 * snapshots into status text, percentages and colours. Main reads the command-line mode, runs
 * diagnostics, history export, self-tests, previews or quota printing, and otherwise opens one
 * window per user session, relaunching after an update when the view asks for it. WakeActivity
 * compares monotonic tick counts with the system's last-input time to decide whether the user has
 * come back after a break of four hours or more. Its MarkAway, MarkSuspended, Resume,
 * ReturnFromAway and Poll methods share the away, suspension and input-baseline fields. QuotaCard
 * and QuotaLine turn an account's usage windows into display lines with bar values and reset text.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace CodexAccountSwitcher
{
    /// <summary>
    /// Colour palette shared by every row and quota line; each brush is created once when the class
    /// is first used.
    /// </summary>
    public static class RosterTheme
    {
        /// <summary>
        /// Splits a 0xRRGGBB integer into its channels. For 0x5A4C8C, rgb &gt;&gt; 16 gives 0x5A,
        /// (byte)(rgb &gt;&gt; 8) keeps only the low byte 0x4C, and (byte)rgb gives 0x8C. Any bits
        /// above the low 24 are ignored.
        /// </summary>
        private static Brush BrandBrush(int rgb)
        {
            var brush = new SolidColorBrush(Color.FromRgb(
                (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
            // A frozen brush cannot change, so these static instances can be shared by many
            // elements and read from any thread.
            brush.Freeze();
            return brush;
        }

        public static readonly Brush Primary = BrandBrush(0x5A4C8C);
        public static readonly Brush Lavender = BrandBrush(0x8E7EC6);
        public static readonly Brush Mist = BrandBrush(0xE8DEF5);
        public static readonly Brush Gold = BrandBrush(0xB48257);
        public static readonly Brush SoftGold = BrandBrush(0xD9B996);
        public static readonly Brush Cream = BrandBrush(0xF9F2EA);
        public static readonly Brush Surface = BrandBrush(0xFFFBF7);
        public static readonly Brush Ink = BrandBrush(0x312644);
        public static readonly Brush Muted = BrandBrush(0x5E536C);
        public static readonly Brush Warning = BrandBrush(0x79472F);
        /// <summary>
        /// Names used by the dialogs built in code: the window background, the frame border and
        /// the window font of MainWindow.xaml.
        /// </summary>
        public static readonly Brush Canvas = Cream;
        public static readonly Brush Recessed = SoftGold;
        public static readonly FontFamily Font = new FontFamily("Microsoft JhengHei UI");
    }

    /// <summary>
    /// View model for one saved account in the list. BeginUsage, then SetUsage or UsageFailed, move
    /// it through its refresh states, and each step raises a single change notification.
    /// </summary>
    public sealed class AccountRow : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Backing delegate for the PropertyChanged event; it is updated only through the lock-free
        /// accessors below.
        /// </summary>
        private System.ComponentModel.PropertyChangedEventHandler PropertyChangedHandler;
        /// <summary>
        /// Passed to GetAvailability as the largest age a usage snapshot may have.
        /// </summary>
        public static readonly TimeSpan UsageMaxAge = TimeSpan.FromMinutes(1);
        public Account Account { get; set; }
        public int Priority { get; set; }
        public string PriorityText { get { return "優先 " + Priority; } }
        public string Name { get { return Account.DisplayName; } }
        /// <summary>
        /// Needs a non-empty display name, because Substring(0, 1) throws on an empty string.
        /// </summary>
        public string Initial { get { return Name.Substring(0, 1).ToUpperInvariant(); } }
        public string Detail { get { return Account.Detail; } }
        public string Workspace { get { return Account.WorkspaceDisplay; } }
        public string Saved { get { return "儲存於 " + Account.SavedAt; } }
        public string Status { get; set; }
        public AccountUsage Usage { get; private set; }
        public string UsageNote { get; private set; }
        public bool IsUsageRefreshing { get; private set; }

        /// <summary>
        /// Reports Unknown while a refresh is running, even when older usage is still shown, so
        /// stale figures never count as available during a query.
        /// </summary>
        public UsageAvailability Availability
        {
            get
            {
                return Usage == null || IsUsageRefreshing
                    ? UsageAvailability.Unknown
                    : Usage.GetAvailability(DateTimeOffset.UtcNow, UsageMaxAge);
            }
        }

        /// <summary>
        /// The refresh check comes first so the user sees the querying text instead of the generic
        /// unknown hint that Availability would also produce.
        /// </summary>
        public string AvailabilityText
        {
            get
            {
                if (IsUsageRefreshing)
                    return "查詢中";
                switch (Availability)
                {
                    case UsageAvailability.Available: return "額度可用";
                    case UsageAvailability.Exhausted: return "額度已用完";
                    default: return "狀態未知 · 請更新額度";
                }
            }
        }

        public Brush AvailabilityBrush
        {
            get
            {
                switch (Availability)
                {
                    case UsageAvailability.Available: return RosterTheme.Primary;
                    case UsageAvailability.Exhausted: return RosterTheme.Warning;
                    default: return RosterTheme.Muted;
                }
            }
        }
        /// <summary>
        /// Adding or removing a handler copies the current delegate and builds the combined or
        /// reduced one. CompareExchange stores it only if no other thread changed the field in the
        /// meantime; otherwise the loop retries with the newer delegate. No handler is lost when
        /// subscriptions race.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                System.ComponentModel.PropertyChangedEventHandler previous;
                System.ComponentModel.PropertyChangedEventHandler current = PropertyChangedHandler;
                do
                {
                    previous = current;
                    System.ComponentModel.PropertyChangedEventHandler next =
                        (System.ComponentModel.PropertyChangedEventHandler)Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(
                        ref PropertyChangedHandler, next, previous);
                } while (!ReferenceEquals(current, previous));
            }
            remove
            {
                System.ComponentModel.PropertyChangedEventHandler previous;
                System.ComponentModel.PropertyChangedEventHandler current = PropertyChangedHandler;
                do
                {
                    previous = current;
                    System.ComponentModel.PropertyChangedEventHandler next =
                        (System.ComponentModel.PropertyChangedEventHandler)Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(
                        ref PropertyChangedHandler, next, previous);
                } while (!ReferenceEquals(current, previous));
            }
        }

        public AccountRow()
        {
            UsageNote = "尚未查詢額度";
        }

        /// <summary>
        /// A window counts as available only when it exists and carries a remaining percent. A
        /// window without a percent is shown as malformed by FiveHourText.
        /// </summary>
        public bool FiveHourAvailable
        {
            get { return Usage != null && Usage.FiveHour != null && Usage.FiveHour.RemainingPercent.HasValue; }
        }

        public bool WeeklyAvailable
        {
            get { return Usage != null && Usage.Weekly != null && Usage.Weekly.RemainingPercent.HasValue; }
        }

        /// <summary>
        /// Falls back to 0 so bound progress bars always receive a number.
        /// </summary>
        public double FiveHourValue { get { return FiveHourAvailable ? Usage.FiveHour.RemainingPercent.Value : 0; } }
        public double WeeklyValue { get { return WeeklyAvailable ? Usage.Weekly.RemainingPercent.Value : 0; } }

        /// <summary>
        /// With a percent, "0.#" keeps at most one decimal, so 42.26 shows as 42.3 and 80 as 80.
        /// Otherwise three fallbacks apply in order: a window with no percent gets the malformed
        /// text, usage with no window gets the not-provided text, and no usage at all gets a dash.
        /// </summary>
        public string FiveHourText
        {
            get { return FiveHourAvailable ? ("剩餘 " + FiveHourValue.ToString("0.#") + "%") :
                Usage != null && Usage.FiveHour != null ? "資料異常" : Usage != null ? "未提供" : "—"; }
        }

        public string WeeklyText
        {
            get { return WeeklyAvailable ? ("剩餘 " + WeeklyValue.ToString("0.#") + "%") :
                Usage != null && Usage.Weekly != null ? "資料異常" : Usage != null ? "未提供" : "—"; }
        }

        public string FiveHourReset
        {
            get { return ResetText(Usage == null ? null : Usage.FiveHour); }
        }

        public string WeeklyReset
        {
            get { return ResetText(Usage == null ? null : Usage.Weekly); }
        }

        /// <summary>
        /// An empty string means there is no window. A reset time already in the past gets a prompt
        /// to refresh, since the remaining figure may no longer hold. A future reset is converted
        /// to local time and shown as month/day hour:minute.
        /// </summary>
        private static string ResetText(UsageWindow window)
        {
            if (window == null)
                return "";
            if (!window.ResetsAt.HasValue)
                return "重設時間未提供";
            if (window.ResetsAt.Value <= DateTimeOffset.UtcNow)
                return "已到重設時間，請更新額度";
            return window.ResetsAt.Value.ToLocalTime().ToString("MM/dd HH:mm") + " 重設（本機時間）";
        }

        /// <summary>
        /// A null property name tells WPF bindings that every property changed, so all computed
        /// getters are read again after one call. Copying the delegate to a local first keeps a
        /// concurrent remove from nulling it between the check and the call.
        /// </summary>
        public void Notify()
        {
            var handler = PropertyChangedHandler;
            if (handler != null)
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(null));
        }

        /// <summary>
        /// Keeps the previous Usage so old figures stay visible during the query. The note tells a
        /// first query apart from an update.
        /// </summary>
        public void BeginUsage()
        {
            IsUsageRefreshing = true;
            UsageNote = Usage == null ? "正在查詢…" : "正在更新…（目前顯示上次資料）";
            Notify();
        }

        /// <summary>
        /// Expects a non-null usage, because its members are read directly. The note prefix is
        /// picked in order: malformed data wins, then both windows missing, then weekly-only. A
        /// five-hour-only snapshot or one with both windows gets no prefix. The fetch time in local
        /// HH:mm:ss is always appended.
        /// </summary>
        public void SetUsage(AccountUsage usage)
        {
            Usage = usage;
            IsUsageRefreshing = false;
            UsageNote = (usage.HasMalformedData ? "額度資料異常 · " :
                usage.FiveHour == null && usage.Weekly == null ? "服務未提供這兩種上限 · " :
                usage.FiveHour == null && usage.Weekly != null ? "僅提供每週上限，依每週額度判斷 · " : "")
                + "更新於 " + usage.FetchedAt.ToLocalTime().ToString("HH:mm:ss");
            Notify();
        }

        /// <summary>
        /// Clearing Usage turns availability back to Unknown and the window texts to dashes; the
        /// given message replaces the note.
        /// </summary>
        public void UsageFailed(string message)
        {
            IsUsageRefreshing = false;
            Usage = null;
            UsageNote = message;
            Notify();
        }
    }
    internal static class Program
    {
        /// <summary>
        /// Returns the reason unchanged only if it is in the fixed list below and "other"
        /// otherwise, so free-form text never reaches the report. Null or empty gives null.
        /// </summary>
        private static string DiagnosticReason(string reason)
        {
            if (string.IsNullOrEmpty(reason))
                return null;
            string[] known = new string[] {
                "initializing","backendUnavailable","runtimeQueryUnavailable",
                "runtimeChangedDuringQuery","desktopConversationLoading",
                "desktopResponseUnavailable","runtimeQueryInvalid",
                "runtimeQueryTimeout","unrecognizedClientProtocol",
                "duplicateClientRequestId","unknownProcessHandle",
                "duplicateProcessHandle","notificationDuringQuiesce",
                "backendWriteFailed","backendStreamFailed",
                "backendExitedUnexpectedly","unrecognizedBackendProtocol",
                "unknownTurn","initializeFailed","catalogUnavailable",
                "preparedRuntimeChanged","desktopTransportDisconnected",
                "desktopMetadataUnavailable","desktopBackendExited",
                "desktopWorkStateUnknown","desktopStatusTimeout",
                "desktopStatusRejected","desktopStatusUnavailable",
                "desktopQuiescenceProofLost","previousInstallationStillRunning",
                "localWorkPolicyChanged","normalCloseUnconfirmed",
                "cancelledBeforeEof","orphanEofUnconfirmed",
                "ownerExitedWithUnconfirmedNormalBackendExit",
                "disabledOwnerExitedWithUnconfirmedBackendExit"};
            return System.Linq.Enumerable.Contains(known, reason) ? reason : "other";
        }

        /// <summary>
        /// ToArray evaluates the projection at once, so the report holds a fixed snapshot of the
        /// states. success is true exactly when errorType is null.
        /// </summary>
        internal static object CreateDesktopDiagnosticsReport(
            System.Collections.Generic.IEnumerable<DesktopSessionState> states,
            string errorType)
        {
            var sessions = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(states, delegate(DesktopSessionState state) {
                    return new {
                        SessionId = state.SessionId,
                        Generation = state.Generation,
                        State = state.State,
                        Known = state.Known,
                        Idle = state.Idle,
                        TransportReady = state.TransportReady,
                        ControlEnabled = state.ControlEnabled,
                        Reason = DiagnosticReason(state.Reason),
                        ActiveTurns = state.ActiveTurns,
                        PendingRequests = state.PendingRequests,
                        BackgroundTerminals = state.BackgroundTerminals,
                        BackendExitCode = state.BackendExitCode
                    };
                }));
            return new { success = errorType == null, errorType = errorType, sessions = sessions };
        }

        /// <summary>
        /// Returns 0 after writing a report and 1 on any exception. directory stays null until its
        /// path has been built, so the catch block knows whether it can write a failure report
        /// there.
        /// </summary>
        private static int RunDesktopDiagnostics()
        {
            string directory = null;
            try
            {
                string root = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CodexAccountSwitcher");
                directory = System.IO.Path.Combine(
                    root, "integrations", "desktop", "diagnostics");
                // The output directory is created before the inspection runs, so both the success
                // and failure paths can write into it.
                DesktopSessionFiles.CreatePrivate(directory);
                // The token cancels the inspection after 20 seconds.
                using (var cancel = new System.Threading.CancellationTokenSource(
                    TimeSpan.FromSeconds(20)))
                {
                    var client = new DesktopSessionClient(root, Installation.CodexHome);
                    // Blocks until the inspection finishes. ConfigureAwait(false) lets the
                    // continuation run without the calling context, so the blocking GetResult
                    // cannot end up waiting on itself.
                    var states = client.InspectAsync(cancel.Token)
                        .ConfigureAwait(false).GetAwaiter().GetResult();
                    DesktopSessionFiles.Write(
                        System.IO.Path.Combine(directory, "latest.json"),
                        CreateDesktopDiagnosticsReport(states, null));
                }
                return 0;
            }
            catch (Exception error)
            {
                // The failure report has an empty session list and only the exception's type name.
                // Any error while writing it is swallowed so the exit code stays 1.
                if (directory != null)
                {
                    try
                    {
                        DesktopSessionFiles.Write(
                            System.IO.Path.Combine(directory, "latest.json"),
                            CreateDesktopDiagnosticsReport(
                                new DesktopSessionState[0], error.GetType().Name));
                    }
                    catch { }
                }
                return 1;
            }
        }

        /// <summary>
        /// WPF needs the main thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Each mode matches only an exact argument count. Any other combination falls through
            // to the checks further down.
            if (args.Length == 1 && args[0] == "--desktop-diagnostics")
                return RunDesktopDiagnostics();
            if (args.Length == 3 && args[0] == "--export-history")
            {
                try
                {
                    string folder = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "CodexAccountSwitcher");
                    LocalCodexSnapshot.Export(folder, args[1], args[2]);
                    return 0;
                }
                catch { return 1; }
            }
            if (args.Length == 2 && args[0] == "--self-test")
                return SelfTests.Run(args[1]);
            if (args.Length == 1 && args[0] == "--primary-budget-quota")
                return BridgeQuotaReader.PrintPrimary(true);
            if (args.Length == 1 && args[0] == "--primary-quota")
                return BridgeQuotaReader.PrintPrimary(false);
            return RunWindow(args);
        }

        /// <summary>
        /// The preview modes and the window launch: the only paths that name WPF types, kept out
        /// of Main so that the command-line modes above run where WPF is missing.
        /// </summary>
        private static int RunWindow(string[] args)
        {
            // Preview modes create an Application but never run it; the view is built and only
            // rendered to the path in args[1].
            if (args.Length == 2 && args[0] == "--preview")
            {
                new Application();
                new MainView(true, false).Render(args[1], false);
                return 0;
            }
            if (args.Length == 2 && args[0] == "--preview-routing")
            {
                new Application();
                var view = new MainView(true, false);
                view.ShowRoutingPage();
                view.Render(args[1], false);
                return 0;
            }
            if (args.Length == 2 && args[0] == "--preview-budget")
            {
                new Application();
                var view = new MainView(true, false);
                // Raising Click directly drives the BudgetPlan button's handler, so the rendered
                // image shows the budget plan state.
                view.ShowQuotaPage();
                ((Button)view.Window.FindName("BudgetPlan")).RaiseEvent(
                    new System.Windows.RoutedEventArgs(Button.ClickEvent));
                view.Render(args[1], false);
                return 0;
            }
            if (args.Length == 2 && args[0] == "--preview-quota")
            {
                new Application();
                var view = new MainView(true, false);
                view.ShowQuotaPage();
                view.Render(args[1], false);
                return 0;
            }
            if (args.Length == 2 && args[0] == "--preview-wait")
            {
                new Application();
                new MainView(true, false).Render(args[1], true);
                return 0;
            }
            // Only no arguments, --updated or --current reach the normal launch. Anything else
            // exits with 2.
            bool updated = args.Length == 1 && args[0] == "--updated";
            if (args.Length > 0
                && !updated && !(args.Length == 1 && args[0] == "--current"))
                return 2;
            // Only a bare launch checks for a newer installed version. If that version is
            // launched, this process exits with 0.
            if (args.Length == 0 && RosterUpdate.LaunchNewer(false))
                return 0;
            bool created;
            // The mutex name holds the user's SID under the Local prefix, so each user in each
            // session gets one instance. created is false when another process already owns the
            // mutex.
            using (var mutex = new System.Threading.Mutex(
                true,
                "Local\\CodexAccountSwitcher-"
                    + System.Security.Principal.WindowsIdentity.GetCurrent().User.Value,
                out created))
            {
                if (!created)
                {
                    MessageBox.Show("Codex Roster 已經開啟，請使用原本的視窗。", "Codex Roster");
                    return 0;
                }
                try
                {
                    var app = new Application();
                    var view = new MainView(false, updated);
                    // Run blocks until the window closes. Unless the view asks for an update
                    // restart, the process exits with 0.
                    app.Run(view.Window);
                    if (!view.RestartForUpdate)
                        return 0;
                }
                catch
                {
                    MessageBox.Show("無法開啟 Codex Roster。請確認使用 Windows 10 / 11 與 .NET Framework 4.8。", "Codex Roster");
                    return 1;
                }
                finally
                {
                    // The mutex is released in finally, before the update launch below runs, so a
                    // newly started instance can create it.
                    mutex.ReleaseMutex();
                }
            }
            if (RosterUpdate.LaunchNewer(true))
                return 0;
            MessageBox.Show("新版已安裝，但自動啟動失敗。請重新開啟 Codex Roster。", "Codex Roster");
            return 1;
        }
    }

    /// <summary>
    /// Budget state for one account. Nullable members keep a missing value apart from zero or
    /// false.
    /// </summary>
    public sealed class BudgetAccount
    {
        public string Account { get; set; }
        public string Role { get; set; }
        public string Day { get; set; }
        public double? Remaining { get; set; }
        public double? ApiRemaining { get; set; }
        public double? DailyAvailable { get; set; }
        public int? ReserveDays { get; set; }
        public bool? HasFiveHour { get; set; }
        public bool Fresh { get; set; }
        public string EffectiveReset { get; set; }
        public string ReportedReset { get; set; }
        public string ResetSource { get; set; }
        public double? Threshold { get; set; }
        public int? Days { get; set; }
        public bool Paused { get; set; }
        public bool Override { get; set; }
        public bool Acknowledged { get; set; }
        public bool Warn { get; set; }
    }

    public sealed class BudgetResponse
    {
        public string Day { get; set; }
        public BudgetAccount[] Accounts { get; set; }
        public string Error { get; set; }
    }

    public sealed class BudgetActionResponse
    {
        public BudgetAccount AccountState { get; set; }
        public bool Ok { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// Detects a return after a long break from two sources: a gap between successive user inputs,
    /// and time spent away or suspended.
    /// </summary>
    internal sealed class WakeActivity
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LastInputInfo info);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();
        private struct LastInputInfo
        {
            internal uint Size;
            internal uint Time;
        }
        /// <summary>
        /// Time sources are injected so they can be replaced; the parameterless constructor uses
        /// the system tick count and last-input time.
        /// </summary>
        private readonly Func<ulong> tick;
        private readonly Func<uint?> lastInput;
        /// <summary>
        /// awaySince keeps the earliest away tick. previousInput is the tick of the last input seen
        /// by Poll, or null when no baseline exists.
        /// </summary>
        private ulong? awaySince, previousInput;
        /// <summary>
        /// 4 × 60 × 60 × 1000 = 14,400,000 ms.
        /// </summary>
        private const ulong BreakMilliseconds = 4UL * 60 * 60 * 1000;
        /// <summary>
        /// suspendedSince keeps the earliest suspension tick. resumeInput is the input tick Poll
        /// must see exceeded before it treats the suspension as over.
        /// </summary>
        private ulong? suspendedSince, resumeInput;
        private bool suspended;
        internal WakeActivity() : this(GetTickCount64, ReadLastInput) { }
        internal WakeActivity(Func<ulong> tick, Func<uint?> lastInput)
        {
            this.tick = tick;
            this.lastInput = lastInput;
            // Seeding the baseline with the current tick makes the first Poll measure input gaps
            // from construction.
            previousInput = tick();
        }
        /// <summary>
        /// Keeps the earliest away time; a smaller tick than the stored one replaces it.
        /// </summary>
        internal void MarkAway()
        {
            ulong now = tick();
            if (!awaySince.HasValue || now < awaySince.Value)
                awaySince = now;
        }
        /// <summary>
        /// Clearing resumeInput makes Poll wait for Resume before it judges the suspension.
        /// </summary>
        internal void MarkSuspended()
        {
            ulong now = tick();
            if (!suspendedSince.HasValue || now < suspendedSince.Value)
                suspendedSince = now;
            suspended = true;
            resumeInput = null;
        }
        /// <summary>
        /// Does nothing unless a suspension is pending. The baseline becomes the last input time,
        /// or now if that cannot be read, so only input after the wake ends the suspension.
        /// </summary>
        internal void Resume()
        {
            if (!suspended)
                return;
            suspended = false;
            ulong now = tick();
            ulong? input = InputTime(now);
            resumeInput = input ?? now;
        }
        /// <summary>
        /// Measures the break from the earlier of the away and suspension starts. Away at 1,000 and
        /// now at 14,401,000 gives 14,400,000 and so true. Every marker is then cleared and the
        /// input baseline moves to now.
        /// </summary>
        internal bool ReturnFromAway()
        {
            ulong now = tick();
            ulong? start = awaySince;
            if (suspendedSince.HasValue
                && (!start.HasValue || suspendedSince.Value < start.Value))
                start = suspendedSince;
            bool result = start.HasValue && now >= start.Value
                && now - start.Value >= BreakMilliseconds;
            awaySince = null;
            suspendedSince = null;
            resumeInput = null;
            previousInput = now;
            return result;
        }
        /// <summary>
        /// Reports true once per break. While away or suspended it never fires. After a suspension
        /// it waits for input newer than resumeInput, then reports whether the suspension lasted
        /// the break. Otherwise it compares successive input times.
        /// </summary>
        internal bool Poll()
        {
            ulong now = tick();
            ulong? input = InputTime(now);
            // An unreadable input time drops the baseline, so the next readable poll starts over.
            if (!input.HasValue)
            {
                previousInput = null;
                return false;
            }
            if (awaySince.HasValue || suspended)
                return false;
            if (suspendedSince.HasValue)
            {
                if (!resumeInput.HasValue)
                {
                    resumeInput = input;
                    return false;
                }
                if (input.Value <= resumeInput.Value)
                    return false;
                bool broken = now >= suspendedSince.Value
                    && now - suspendedSince.Value >= BreakMilliseconds;
                suspendedSince = null;
                resumeInput = null;
                previousInput = input;
                return broken;
            }
            // A missing baseline, or a clock that went backwards, resets the baseline without
            // reporting.
            if (!previousInput.HasValue || now < previousInput.Value)
            {
                previousInput = now;
                return false;
            }
            // An input no newer than the baseline means no new activity.
            if (input.Value < previousInput.Value)
                return false;
            if (input.Value == previousInput.Value)
                return false;
            // With a baseline of 10,000 and new input at 14,410,000 the gap is 14,400,000, so this
            // returns true and the new input becomes the baseline.
            bool result = input.Value - previousInput.Value >= BreakMilliseconds;
            previousInput = input;
            return result;
        }
        /// <summary>
        /// The last-input time is a 32-bit tick, so the idle span uses unchecked 32-bit subtraction
        /// and stays right across a wrap. With now's low bits at 5 and last at 0xFFFFFFFB, idle is
        /// 10. An idle span longer than now yields null; otherwise the result is the 64-bit tick of
        /// the last input.
        /// </summary>
        private ulong? InputTime(ulong now)
        {
            uint? last = lastInput();
            if (!last.HasValue)
                return null;
            ulong idle = unchecked((uint)now - last.Value);
            if (idle > now)
                return null;
            return now - idle;
        }
        /// <summary>
        /// The structure's Size field must be set before the call. A failed call yields null.
        /// </summary>
        private static uint? ReadLastInput()
        {
            LastInputInfo info = new LastInputInfo();
            info.Size = (uint)Marshal.SizeOf(typeof(LastInputInfo));
            return GetLastInputInfo(ref info) ? info.Time : (uint?)null;
        }
    }

    /// <summary>
    /// One usage window shown as a bar on a quota card.
    /// </summary>
    public sealed class QuotaLine
    {
        internal string Title;
        /// <summary>
        /// A manually set reset time; while in the future it takes precedence over the reported
        /// one.
        /// </summary>
        internal DateTimeOffset? Manual;
        public string Label { get; set; }
        public string Owner { get; set; }
        public string Pool { get; set; }
        public string Window { get; set; }
        public string Agent { get; set; }
        public string ReportedReset { get; set; }
        /// <summary>
        /// A caption for the window that the bridge may send; the reset dialog falls back to
        /// Window without it.
        /// </summary>
        public string WindowLabel { get; set; }
        /// <summary>
        /// The manual reset time in round-trip form, or null when none is set.
        /// </summary>
        public string ResetAt { get { return Manual == null ? null : Manual.Value.ToString("o"); } }
        /// <summary>
        /// The reset in effect as local month/day text: the manual time while one is set,
        /// otherwise the reported one, and empty when neither is known.
        /// </summary>
        public string DisplayReset
        {
            get
            {
                DateTimeOffset reported;
                if (Manual != null) return Manual.Value.LocalDateTime.ToString("MM/dd HH:mm");
                return DateTimeOffset.TryParse(ReportedReset, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out reported) ? reported.LocalDateTime.ToString("MM/dd HH:mm") : "";
            }
        }
        /// <summary>
        /// A line can be edited only when owner, pool and window are all set.
        /// </summary>
        public bool Editable
        {
            get { return !string.IsNullOrEmpty(Owner) && !string.IsNullOrEmpty(Pool)
                && !string.IsNullOrEmpty(Window); }
        }
        public string Reset { get; set; }
        public double? Remaining { get; set; }
        /// <summary>
        /// Only values from 0 to 100 count as known; anything outside is treated like a missing
        /// value.
        /// </summary>
        public bool Known { get { return Remaining.HasValue && Remaining >= 0 && Remaining <= 100; } }
        public double BarValue { get { return Known ? Remaining.Value : 0; } }
        public string Percent { get { return Known ? BarValue.ToString("0.##") + "%" : "未提供"; } }
        public string ResetText
        {
            get
            {
                // A lifted comparison with a null Manual is false, so the manual time shows only
                // while it is set and still ahead. Otherwise the system reset is shown, or a
                // prompt when none is given.
                if (Manual > DateTimeOffset.UtcNow)
                    return "手動  " + Manual.Value.LocalDateTime.ToString("MM/dd HH:mm");
                return string.IsNullOrWhiteSpace(Reset) ? "設定重置時間" : "系統  " + Reset;
            }
        }
        /// <summary>
        /// Known lines at or below 15% use the warning brush; unknown lines use the muted one.
        /// </summary>
        public Brush Color { get { return Known ? (BarValue <= 15 ? RosterTheme.Warning : RosterTheme.Primary) : RosterTheme.Muted; } }
    }

    public sealed class QuotaCard
    {
        public string Name { get; set; }
        public string Source { get; set; }
        public string Note { get; set; }
        public QuotaLine[] Lines { get; set; }
        /// <summary>
        /// The account's e-mail hint and whether it is the login in auth.json.
        /// </summary>
        public string Email { get; set; }
        public bool IsCurrent { get; set; }
        public bool HasNote { get { return !string.IsNullOrWhiteSpace(Note); } }
        /// <summary>
        /// Adds a line for each window present. ReportedReset keeps the round-trip "o" timestamp,
        /// and Reset holds the local month/day display. When usage exists, the caller's note is
        /// replaced by a malformed note, a no-limits note or an empty string, so it survives only
        /// when usage is null. Plan must be non-null, because it is upper-cased.
        /// </summary>
        internal static QuotaCard FromAccount(Account account, string status, AccountUsage usage, string note)
        {
            var lines = new System.Collections.Generic.List<QuotaLine>();
            Action<string, string, UsageWindow> add = delegate(string label, string period, UsageWindow window)
            {
                if (window != null)
                    lines.Add(new QuotaLine { Owner = account.Id, Pool = "codex", Window = period, Label = label, ReportedReset = window.ResetsAt.HasValue ? window.ResetsAt.Value.ToString("o") : null, Remaining = window.RemainingPercent, Reset = window.ResetsAt.HasValue ? window.ResetsAt.Value.ToLocalTime().ToString("MM/dd HH:mm") : "" });
            };
            if (usage != null)
            {
                add("5 小時", "five_hour", usage.FiveHour);
                add("每週", "weekly", usage.Weekly);
                note = usage.HasMalformedData ? "部分額度資料異常"
                    : lines.Count == 0 ? "未提供用量上限" : "";
            }
            return new QuotaCard { Name = account.DisplayName,
                Source = "Codex · " + account.Plan.ToUpperInvariant() + " · " + status,
                Note = note, Lines = lines.ToArray() };
        }
    }
}
