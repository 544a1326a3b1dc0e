/*
 * Runs a Python bridge script as a child process and turns its output into validated quota cards,
 * prints the active account's remaining usage as JSON, and defines the routing data exchanged with
 * the bridge. ReadAsync and RoutingAsync both go through Read, which finds the bridge folder and
 * interpreter, runs the script with one command and optional stdin, and returns its stdout or
 * null. Parse turns any failure into a single placeholder card. PrintPrimary works separately
 * through UsageSession and reads auth.json before and after sampling, so a budget sample is
 * reported only if the active account stayed the same.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher
{
    internal static class BridgeQuotaReader
    {
        /// <summary>
        /// Character cap of 131072. It applies both to raw stdout in ReadBounded and to the text
        /// that Parse accepts.
        /// </summary>
        private const int OutputLimit = 1024 * 128;

        /// <summary>
        /// Builds a new one-card array with no lines on every call, so callers of Parse never get
        /// null or an empty array.
        /// </summary>
        private static QuotaCard[] Unavailable()
        {
            return new[]
            {
                new QuotaCard
                {
                    Name = "AI Bridge",
                    Source = "本機",
                    Note = "目前無法讀取額度資訊。",
                    Lines = new QuotaLine[0],
                }
            };
        }

        /// <summary>
        /// Accepts all or nothing: one bad card or line rejects the whole payload. Limits are at
        /// most 64 cards and 32 lines per card. Name, Source and Label must be non-blank and at
        /// most 200 characters, while Note (1000) and Reset (300) may be null. Remaining may be
        /// null, but if it is set it must be finite and within 0..100. Decode exceptions also yield
        /// the placeholder.
        /// </summary>
        internal static QuotaCard[] Parse(string text)
        {
            try
            {
                if (string.IsNullOrEmpty(text) || text.Length > OutputLimit) return Unavailable();
                var value = Json.Decode<QuotaCard[]>(text);
                if (value == null || value.Length > 64) return Unavailable();
                foreach (var card in value)
                {
                    if (card == null || !Valid(card.Name, 200, false) || !Valid(card.Source, 200, false)
                        || !Valid(card.Note, 1000, true) || card.Lines == null || card.Lines.Length > 32)
                        return Unavailable();
                    foreach (var line in card.Lines)
                    {
                        if (line == null || !Valid(line.Label, 200, false) || !Valid(line.Reset, 300, true)
                            || (line.Remaining.HasValue && (double.IsNaN(line.Remaining.Value)
                                || double.IsInfinity(line.Remaining.Value) || line.Remaining.Value < 0
                                || line.Remaining.Value > 100)))
                            return Unavailable();
                    }
                }
                return value;
            }
            catch (Exception)
            {
                return Unavailable();
            }
        }

        /// <summary>
        /// Null passes only when optional. Otherwise the value must fit max and, if required,
        /// contain a non-whitespace character; for example "  " fails with optional false and
        /// passes with optional true.
        /// </summary>
        private static bool Valid(string value, int max, bool optional)
        {
            if (value == null) return optional;
            return value.Length <= max && (optional || !string.IsNullOrWhiteSpace(value));
        }

        /// <summary>
        /// Exit code 0 means something was printed, 1 means failure. Without includeBudget it
        /// prints only a map keyed five_hour and weekly; with it, an object holding that map plus a
        /// weekly sample or null.
        /// </summary>
        internal static int PrintPrimary(bool includeBudget = false)
        {
            try
            {
                var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexAccountSwitcher");
                var account = Account.Parse(Files.ReadAuth(Path.Combine(Installation.CodexHome, "auth.json")));
                using (var session = new UsageSession())
                {
                    // Blocks on the async read, since this path is synchronous. Availability is
                    // then judged against a one-minute freshness window.
                    var usage = session.ReadAsync(Installation.CliExe(), data, account, CancellationToken.None).GetAwaiter().GetResult();
                    var availability = usage.GetAvailability(
                        DateTimeOffset.UtcNow, AccountRow.UsageMaxAge);
                    // In plain mode, unavailable usage ends with exit 1. In budget mode output
                    // still goes out, with an empty windows map.
                    if (!includeBudget && availability == UsageAvailability.Unknown) return 1;
                    var remaining = new Dictionary<string, double?>();
                    if (availability != UsageAvailability.Unknown)
                    {
                        if (usage.FiveHour != null) remaining["five_hour"] = usage.FiveHour.RemainingPercent;
                        if (usage.Weekly != null) remaining["weekly"] = usage.Weekly.RemainingPercent;
                    }
                    if (!includeBudget)
                    {
                        Console.WriteLine(Json.Encode(remaining));
                        return 0;
                    }

                    // Re-reads auth.json after the usage read, so an account switch during the
                    // read discards the sample.
                    var activeAfter = Account.Parse(Files.ReadAuth(Path.Combine(Installation.CodexHome, "auth.json")));
                    object sample = null;
                    var weekly = usage.Weekly;
                    // The sample needs the same account and a set fetch time that is not in the
                    // future and at most one minute old. It also needs a weekly window with a
                    // valid percentage in 0..100. A fetch 90 seconds old leaves sample as null
                    // while windows is still printed.
                    if (activeAfter.Id == account.Id && usage.FetchedAt != default(DateTimeOffset)
                        && usage.FetchedAt <= DateTimeOffset.UtcNow
                        && DateTimeOffset.UtcNow - usage.FetchedAt <= AccountRow.UsageMaxAge
                        && weekly != null && !weekly.InvalidPercentage
                        && weekly.RemainingPercent.HasValue
                        && !double.IsNaN(weekly.RemainingPercent.Value)
                        && !double.IsInfinity(weekly.RemainingPercent.Value)
                        && weekly.RemainingPercent.Value >= 0
                        && weekly.RemainingPercent.Value <= 100)
                    {
                        // reset_at is written with a numeric UTC offset and the invariant culture,
                        // so output does not depend on the user's locale.
                        sample = new
                        {
                            remaining = weekly.RemainingPercent.Value,
                            reset_at = weekly.ResetsAt == null ? null
                                : weekly.ResetsAt.Value.ToString(
                                    "yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture),
                            account_id = account.Id,
                            has_five_hour = usage.HasFiveHourWindow,
                        };
                    }
                    Console.WriteLine(Json.Encode(new { windows = remaining, sample = sample }));
                    return 0;
                }
            }
            catch
            {
                // Any failure, including a missing or unreadable auth file, maps to exit 1 with
                // nothing printed.
                return 1;
            }
        }

        /// <summary>
        /// A null from Read reaches Parse as empty text and becomes the placeholder card.
        /// </summary>
        internal static Task<QuotaCard[]> ReadAsync(CancellationToken token)
        {
            return Task.Run(() => Parse(Read("quota --overview", null, token)), token);
        }

        /// <summary>
        /// Allow-list of exact command strings. Anything else throws before a process starts, and
        /// only these strings are spliced unquoted into the command line built by Read. The result
        /// is raw stdout or null.
        /// </summary>
        internal static Task<string> RoutingAsync(string command, string input, CancellationToken token)
        {
            if (command != "auth claude --provider claude"
                && command != "add-agent claude claude"
                && command != "routing"
                && command != "save-routing"
                && command != "budget-status"
                && command != "budget-wake"
                && command != "budget-wake-rest"
                && command != "budget-ack" && command != "budget-allow"
                && command != "budget-reset"
                && command != "quota-resets"
                && command != "quota-reset")
                throw new ArgumentException("Invalid command");
            return Task.Run(() => Read(command, input, token), token);
        }

        /// <summary>
        /// Returns stdout on success and null on any failure, but rethrows cancellation so callers
        /// can tell the two apart.
        /// </summary>
        private static string Read(string command, string input, CancellationToken token)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                var assemblyHome = Path.GetDirectoryName(typeof(BridgeQuotaReader).Assembly.Location);
                var folder = new DirectoryInfo(assemblyHome);
                var parent = folder.Parent;
                var home = assemblyHome;
                // Inside a release\vX.Y.Z folder that lacks the script, the bridge home is taken
                // two levels up.
                if (!File.Exists(Path.Combine(home, "bridge_cli.py"))
                    && Regex.IsMatch(folder.Name,
                        @"^v\d+\.\d+\.\d+$", RegexOptions.IgnoreCase)
                    && parent != null
                    && string.Equals(parent.Name, "release",
                        StringComparison.OrdinalIgnoreCase)
                    && parent.Parent != null)
                    home = parent.Parent.FullName;
                var script = Path.Combine(home, "bridge_cli.py");
                var localData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
                if (string.IsNullOrEmpty(localData))
                    localData = Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData);
                // The cached interpreter path is used only if it starts with a drive letter, is
                // named python.exe, python3.exe or python3.N.exe, and exists. Otherwise the
                // project's .venv interpreter is tried.
                var cache = Path.Combine(localData, "CodexRoster", "bridge-python.txt");
                var python = File.Exists(cache)
                    ? File.ReadAllText(cache, Encoding.UTF8).Trim() : "";
                if (!Regex.IsMatch(python, @"^[A-Za-z]:[\\/]")
                    || !Regex.IsMatch(Path.GetFileName(python),
                        @"^python(?:3(?:\.\d+)?)?\.exe$",
                        RegexOptions.IgnoreCase)
                    || !File.Exists(python))
                    python = Path.Combine(home, ".venv", "Scripts", "python.exe");
                // If setup is incomplete, the quota command gets a card telling the user to run
                // setup, and every other command gets null.
                if (!File.Exists(python) || !File.Exists(script)
                    || !File.Exists(Path.Combine(home, "ai_bridge", "cli.py")))
                    return command == "quota --overview"
                        ? Json.Encode(new[] { new { Name = "AI Bridge", Source = "設定", Note = "請執行 Setup-Roster.cmd 初始化或修復 AI Bridge。", Lines = new object[0] } })
                        : null;
                // -I starts Python in isolated mode, which ignores PYTHON* environment variables
                // and the user site directory. The script path is quoted, and the allow-listed
                // command is appended as arguments.
                var start = new ProcessStartInfo(python, $"-I \"{script}\" {command}")
                {
                    WorkingDirectory = home,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = input != null,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                };
                // Login runs in a visible console without redirection so the user can interact
                // with it. It waits with no timeout, ignores the token, and returns "ok" only on
                // exit code 0.
                if (command == "auth claude --provider claude")
                {
                    start.CreateNoWindow = false;
                    start.RedirectStandardInput = start.RedirectStandardOutput
                        = start.RedirectStandardError = false;
                    start.StandardOutputEncoding = start.StandardErrorEncoding = null;
                    using (var login = Process.Start(start))
                    {
                        if (login == null) return null;
                        login.WaitForExit();
                        return login.ExitCode == 0 ? "ok" : null;
                    }
                }
                using (var process = new Process { StartInfo = start })
                {
                    if (!process.Start()) return null;
                    // Both streams are drained concurrently before waiting, so the child cannot
                    // stall on a full pipe buffer.
                    var stdout = Task.Run(() => ReadBounded(process.StandardOutput));
                    var stderr = Task.Run(() => ReadBounded(process.StandardError));
                    // Cancelling kills the child; the check after WaitForExit then throws
                    // OperationCanceledException.
                    using (token.Register(() => Kill(process)))
                    {
                        if (input != null)
                        {
                            var bytes = Encoding.UTF8.GetBytes(input);
                            // Disposing the stream closes stdin, so the script sees end of input.
                            using (var stream = process.StandardInput.BaseStream)
                                stream.Write(bytes, 0, bytes.Length);
                        }
                        // Hard limit of 45 seconds, after which the child is killed and the result
                        // is null.
                        if (!process.WaitForExit(45000)) { Kill(process); return null; }
                        token.ThrowIfCancellationRequested();
                        // The readers get two more seconds to finish. A nonzero exit or over-limit
                        // output also gives null.
                        if (!Task.WaitAll(new Task[] { stdout, stderr }, 2000)
                            || process.ExitCode != 0 || stdout.Result == null) return null;
                        return stdout.Result;
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Keeps reading after the cap so the pipe still drains, but drops the excess. For example,
        /// 130000 characters followed by a 4096-character chunk reaches 134096, which exceeds
        /// 131072, so the result is null.
        /// </summary>
        private static string ReadBounded(StreamReader reader)
        {
            var builder = new StringBuilder();
            var buffer = new char[4096];
            bool exceeded = false;
            int read;
            while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (builder.Length + read <= OutputLimit) builder.Append(buffer, 0, read);
                else exceeded = true;
            }
            return exceeded ? null : builder.ToString();
        }

        /// <summary>
        /// Ignores the exceptions thrown when the process has already exited or cannot be
        /// terminated, so Kill can be called from both the timeout and cancellation paths.
        /// </summary>
        private static void Kill(Process process)
        {
            try { if (!process.HasExited) process.Kill(); }
            catch (System.InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
        }
    }

    /// <summary>
    /// One selectable entry in the routing lists. ToString gives its display text.
    /// </summary>
    public sealed class RoutingOption
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Available { get; set; }
        public bool TargetOnly { get; set; }
        public bool CanLogin { get; set; }
        public string Note { get; set; }
        public override string ToString()
        {
            // Falls back to Id when Name is null, and adds a marker when the option is
            // unavailable.
            return (Name ?? Id) + (Available ? "" : "（不可用）");
        }
    }

    /// <summary>
    /// One routing condition as exchanged with the bridge. Nothing here validates Percent or the
    /// string fields.
    /// </summary>
    public sealed class RoutingRule
    {
        public bool Enabled { get; set; }
        public string Source { get; set; }
        public string Window { get; set; }
        public string TaskFit { get; set; }
        public string Operator { get; set; }
        public double Percent { get; set; }
        public string Target { get; set; }
    }

    /// <summary>
    /// Routing choices as exchanged with the bridge, with rules kept in array order.
    /// </summary>
    public sealed class RoutingSettings
    {
        public string Image { get; set; }
        public string PrimaryProfile { get; set; }
        public string SecondaryProfile { get; set; }
        public RoutingRule[] Rules { get; set; }
    }

    /// <summary>
    /// Bridge reply to a routing query, combining the options, effective profiles, saved settings,
    /// a decision text and an error text.
    /// </summary>
    public sealed class RoutingResponse
    {
        public RoutingOption[] Profiles { get; set; }
        public string EffectivePrimary { get; set; }
        public string EffectiveSecondary { get; set; }
        public RoutingOption[] ImageOptions { get; set; }
        public RoutingOption[] Sources { get; set; }
        public RoutingSettings Settings { get; set; }
        public string Decision { get; set; }
        public string Error { get; set; }
    }
}
