/*
 * Runs in one of two modes picked by the first argument: --launch stores the current process
 * identity in the specification file and starts a PowerShell bootstrap script, waiting up to 20
 * seconds for it, while --inside-package checks the package identity and runs DesktopRuntimeHost.
 * DesktopBridgeMember connects a ManagedBridge to a WebSocket connection through
 * DesktopProtocolFeed, a bounded queue of input lines read as a TextReader, and
 * DesktopProtocolOutput, which sends each written line to the socket. It then drives status,
 * prepare and commit control calls, and status calls made at the same time share one task.
 * DesktopContinuationRetirements keeps a bounded record of retired checkpoints by operation id,
 * and DesktopContinuationNavigationClaims limits and spaces out navigation attempts for each
 * operation and app process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher {
internal static class DesktopHostProgram {
    /// <summary>
    /// Exit codes: 2 when the arguments have the wrong shape, 3 when the bootstrap script is still
    /// running after 20 seconds, 1 for any exception, and 0 otherwise.
    /// </summary>
    public static int Main(string[] args) {
        // Set only after the specification validates, so the catch block writes launch-error.json
        // only into a validated session directory; earlier failures leave no error file.
        string errorDirectory = null;
        try {
            if (args.Length != 2 || (args[0] != "--launch" && args[0] != "--inside-package")) return 2;
            string full = Path.GetFullPath(args[1]);
            DesktopHostSpecification specification = DesktopSessionFiles.ReadSpecification(full);
            DesktopRuntimeHost.ValidateSpecification(specification, full);
            errorDirectory = specification.Directory;
            if (args[0] == "--launch") {
                // The identity is stored in the specification and written to disk before
                // PowerShell starts, so the file whose path goes to the script already carries it.
                specification.BootstrapHost = DesktopNative.Identity(Process.GetCurrentProcess().Id);
                if (specification.BootstrapHost == null) throw new IOException("Desktop bootstrap identity unavailable.");
                DesktopSessionFiles.Write(full, specification);
                // The bootstrap script is looked up in the same directory as HostExecutable, and
                // that directory goes through EnsureNoReparsePoint before the existence check.
                string launch = Path.Combine(Path.GetDirectoryName(specification.HostExecutable), "desktop-start.ps1");
                ManagedBridge.EnsureNoReparsePoint(Path.GetDirectoryName(launch));
                if (!File.Exists(launch)) throw new IOException("Desktop bootstrap missing.");
                string powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
                // PowerShell is taken from the System folder with profile loading turned off and
                // no window, both paths go through QuoteArgument, and the script runs in the
                // session directory.
                ProcessStartInfo start = new ProcessStartInfo(powerShell, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + ManagedBridge.QuoteArgument(launch) + " -Specification " + ManagedBridge.QuoteArgument(full)) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = specification.Directory };
                using (Process process = Process.Start(start)) {
                    // A timeout returns 3 without throwing, so it records no launch-error file,
                    // unlike a nonzero script exit.
                    if (!process.WaitForExit(20000)) return 3;
                    if (process.ExitCode != 0) throw new IOException("Windows package launch refused.");
                }
                return 0;
            } else {
                // Package mode runs the host only when the current package full name equals the
                // one named in the specification.
                if (DesktopNative.CurrentPackageFullName() != specification.PackageFullName) throw new IOException("Desktop package identity mismatch.");
                using (DesktopRuntimeHost host = new DesktopRuntimeHost(specification)) { host.Run(); }
                return 0;
            }
        } catch (Exception ex) {
            // Only the exception's type name is recorded, and a failure while writing this file is
            // swallowed so that 1 is still returned.
            if (errorDirectory != null) try { DesktopSessionFiles.Write(Path.Combine(errorDirectory, "launch-error.json"), new { failed = true, code = ex.GetType().Name }); } catch { }
            return 1;
        }
    }
}

/// <summary>
/// Turns queued lines into a character stream: Send adds a newline to each line, Read blocks until
/// a character is available, and once End has been called and the queue is drained Read returns -1.
/// </summary>
internal sealed class DesktopProtocolFeed : TextReader {
    private readonly BlockingCollection<string> lines = new BlockingCollection<string>(256);
    private string current;
    private int index;
    internal bool Ended;
    internal void Send(string line) {
        // Throws for null, for more than 33554432 characters, after End, or when the 256-line
        // queue stays full for 2 seconds, so a stalled reader shows up as an IOException for the
        // sender instead of letting the queue grow.
        if (line == null || line.Length > 33554432 || Ended || !lines.TryAdd(line + "\n", 2000)) throw new IOException("Desktop backend input unavailable.");
    }
    internal void End() {
        if (!Ended) { Ended = true; lines.CompleteAdding(); }
    }
    public override int Read() {
        // Characters are handed out from the current line one at a time; TryTake waits without
        // limit and returns false only after CompleteAdding once the queue is empty, which becomes
        // end of stream.
        while (current == null || index >= current.Length) {
            if (!lines.TryTake(out current, Timeout.Infinite)) return -1;
            index = 0;
        }
        return current[index++];
    }
}

/// <summary>
/// Only WriteLine(string) forwards to Send; no other TextWriter write method is overridden, so text
/// written through those methods does not reach Send.
/// </summary>
internal sealed class DesktopProtocolOutput : TextWriter {
    internal Action<string> Send;
    public override Encoding Encoding { get { return new UTF8Encoding(false); } }
    public override void WriteLine(string value) {
        // Reading Send into a local once means a concurrent change to it cannot turn the null
        // check and the call into two different values.
        Action<string> send = Send;
        if (send != null) send(value);
    }
}

/// <summary>
/// Shares one running query among concurrent callers: while a task is in flight every caller gets
/// that task, and the next call after it completes starts a new one.
/// </summary>
internal sealed class DesktopStatusQuery<T> {
    private readonly object gate = new object();
    private Task<T> flight;

    internal Task<T> GetStatus(Func<T> query) {
        if (query == null) throw new ArgumentNullException("query");
        lock (gate) {
            // A faulted or cancelled task also counts as completed, so a failed status query is
            // retried on the next call instead of being returned again.
            if (flight == null || flight.IsCompleted) flight = Task.Run(query);
            return flight;
        }
    }

    internal T Execute(string method, Func<string, T> control) {
        if (control == null) throw new ArgumentNullException("control");
        // Methods other than status run directly on the caller's thread and are never shared.
        if (method != "status") return control(method);
        // GetAwaiter().GetResult() blocks the caller and rethrows the query's own exception
        // instead of an AggregateException.
        return GetStatus(delegate() { return control("status"); }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Runs a control change on the caller's thread under the given gate; a change is never
    /// shared with, or answered from, a status query in flight.
    /// </summary>
    internal T Mutate(object gate, Func<T> change) {
        if (change == null) throw new ArgumentNullException("change");
        lock (gate) return change();
    }
}

/// <summary>
/// One bridge session for one socket connection and generation: it owns the input feed, the output
/// that sends lines to the socket, and the background task running the bridge, and it records
/// commit and exit state in volatile flags read across threads.
/// </summary>
internal sealed class DesktopBridgeMember : IDesktopSessionMember, IDesktopSessionBoundedCommit {
    private readonly DesktopStatusQuery<Dictionary<string, object>> statusQuery = new DesktopStatusQuery<Dictionary<string, object>>();
    private readonly object completionGate = new object();
    internal readonly ManagedBridge Bridge;
    internal readonly DesktopProtocolFeed Feed;
    internal readonly DesktopWebSocketConnection Connection;
    internal readonly Task Running;
    internal DesktopProcessIdentity Backend;
    internal Dictionary<string, object> Last;
    internal volatile bool CommitConfirmed;
    internal volatile bool OwnerExitCleanup;
    internal volatile bool UnexpectedExit;
    internal volatile bool ContinuationOwner;
    internal bool HasVerifiedAppBroker;
    internal readonly string AppToolsPipePath;
    private volatile bool disconnected;
    public bool Disconnected { get { return disconnected; } }
    internal bool BackendExited { get { return Bridge.ObserveBackendExit(); } }
    /// <summary>
    /// True only when a commit was confirmed or owner-exit cleanup was set, the backend was seen to
    /// exit with code 0, its identity was captured, and DesktopNative.Same no longer matches that
    /// identity.
    /// </summary>
    public bool Exited0 { get { return (CommitConfirmed || OwnerExitCleanup) && BackendExited && Bridge.ExitCode == 0 && Backend != null && !DesktopNative.Same(Backend); } }
    /// <summary>
    /// Also counts as retired when, after a confirmed commit, the bridge issued idle termination
    /// and the backend is gone, whatever its exit code.
    /// </summary>
    public bool Retired { get { return Exited0 || (CommitConfirmed && Bridge.IdleTerminationIssued && BackendExited && Backend != null && !DesktopNative.Same(Backend)); } }

    /// <summary>
    /// Each shorter constructor passes null for the parameters it lacks, down to the full
    /// constructor.
    /// </summary>
    internal DesktopBridgeMember(DesktopHostSpecification spec, DesktopPackageTarget target, DesktopWebSocketConnection connection, int generation) : this(spec, target, connection, generation, null) { }
    internal DesktopBridgeMember(DesktopHostSpecification spec, DesktopPackageTarget target, DesktopWebSocketConnection connection, int generation, string[] fixtureBackendArguments) : this(spec, target, connection, generation, fixtureBackendArguments, null) { }
    internal DesktopBridgeMember(DesktopHostSpecification spec, DesktopPackageTarget target, DesktopWebSocketConnection connection, int generation, string[] fixtureBackendArguments, ContinuationAdmission admission) : this(spec, target, connection, generation, fixtureBackendArguments, admission, null) { }
    internal DesktopBridgeMember(DesktopHostSpecification spec, DesktopPackageTarget target, DesktopWebSocketConnection connection, int generation, string[] fixtureBackendArguments, ContinuationAdmission admission, Func<string, bool> verifyAppCommand) : this(spec, target, connection, generation, fixtureBackendArguments, admission, verifyAppCommand, null) {
    }
    internal DesktopBridgeMember(DesktopHostSpecification spec, DesktopPackageTarget target, DesktopWebSocketConnection connection, int generation,
        string[] fixtureBackendArguments, ContinuationAdmission admission, Func<string, bool> verifyAppCommand, string appToolsPipePath) {
        AppToolsPipePath = appToolsPipePath;
        Connection = connection; Feed = new DesktopProtocolFeed();
        DesktopProtocolOutput output = new DesktopProtocolOutput();
        // After any send fails, the member marks itself disconnected and disposes the connection,
        // and later lines are dropped without error.
        output.Send = delegate(string line) {
            if (disconnected) return;
            try {
                bool large = DesktopHistoryReply.IsLarge(line);
                // Lines recognised as large history replies get 60 seconds and SendHistoryReply;
                // all other lines get 10 seconds and SendText.
                using (CancellationTokenSource timeout = new CancellationTokenSource(large ? 60000 : 10000)) {
                    if (large) Connection.SendHistoryReply(line, timeout.Token); else Connection.SendText(line, timeout.Token);
                }
            } catch { disconnected = true; Connection.Dispose(); }
        };
        ManagedBridgeOptions options = new ManagedBridgeOptions();
        options.BackendExecutable = target.CliExecutable; options.BackendArguments = fixtureBackendArguments ?? DesktopRuntimeHost.ManagedBackendArguments();
        // Each generation gets its own catalog directory under members, so two members of the same
        // session do not share catalog files.
        options.BackendWorkingDirectory = Path.GetDirectoryName(target.AppExecutable); options.CatalogDirectory = Path.Combine(spec.Directory, "members", generation.ToString());
        options.ControllerExecutable = spec.ControllerExecutable; options.AuthorizationFile = spec.ConfigurationPath;
        options.AuthorizationGeneration = spec.AuthorizationGeneration;
        options.OwnerProcessId = Process.GetCurrentProcess().Id; options.EnableHostControl = true; options.DisableControlPipe = true;
        // IsContinuationOwner reads the field each time it is called, so the bridge sees later
        // changes to ContinuationOwner.
        options.RequireInitializedNotification = false; options.Admission = admission; options.IsContinuationOwner = delegate() { return ContinuationOwner; }; options.VerifyAppCommand = verifyAppCommand;
        // When fixture arguments are given, no managed backend environment is built.
        options.BackendEnvironment = fixtureBackendArguments == null ? DesktopRuntimeHost.ManagedBackendEnvironment(target, appToolsPipePath) : null;
        // Running completes when Bridge.Run returns, and ReadControl uses that to detect an exit
        // that was not planned.
        Bridge = new ManagedBridge(options, Feed, output); Running = Task.Factory.StartNew(Bridge.Run, TaskCreationOptions.LongRunning);
    }
    /// <summary>
    /// Every control call goes through statusQuery, which shares only concurrent status calls.
    /// </summary>
    private Dictionary<string, object> Control(string method) { return statusQuery.Execute(method, ReadControl); }
    /// <summary>
    /// Commit waits up to 15 seconds and every other method waits up to 7 seconds.
    /// </summary>
    private Dictionary<string, object> ReadControl(string method) { return ReadControl(method, method == "commit" ? 15000 : 7000); }
    private Dictionary<string, object> ReadControl(string method, int timeoutMs) {
        // Last always holds the newest reply, even a null one.
        Dictionary<string, object> value = Bridge.HostControl(method, timeoutMs); Last = value;
        if (value != null) {
            int pid = DesktopSessionFiles.Count(value, "backendPid"); string started = DesktopSessionFiles.Text(value, "backendStartedUtc");
            // The backend identity is captured only once, and only when the reported pid's current
            // start time matches backendStartedUtc, so a reused pid is not adopted.
            if (Backend == null && pid > 0) {
                DesktopProcessIdentity candidate = DesktopNative.Identity(pid);
                if (candidate != null && candidate.StartedUtc == started) Backend = candidate;
            }
        }
        // A status reply with eofCommitted triggers a 100 ms confirmCommit, whose reply completes
        // the commit if it reports quiesced.
        if (method == "status" && !CommitConfirmed && DesktopSessionFiles.Flag(value, "eofCommitted")) CompleteConfirmedCommit(Bridge.HostControl("confirmCommit", 100));
        // UnexpectedExit is set once the bridge task ends without a confirmed commit or owner-exit
        // cleanup, and nothing here clears it.
        if (Running.IsCompleted && !CommitConfirmed && !OwnerExitCleanup) UnexpectedExit = true;
        return value;
    }
    public Dictionary<string, object> Status() { return Control("status"); }
    internal void Forward(string line) { Bridge.HostForward(line); }
    public Dictionary<string, object> Prepare() { return Control("prepare"); }
    public void Unprepare() { Control("unprepare"); }
    public Dictionary<string, object> Commit() { return CommitWithDeadline(15000, 5000); }
    /// <summary>
    /// Runs a commit within a caller-given time budget and checks mayContinue before every poll; it
    /// throws OperationCanceledException at once if there is no predicate, the budget is under 100
    /// ms, or the predicate is already false.
    /// </summary>
    public Dictionary<string, object> CommitForShutdown(Func<bool> mayContinue, int budgetMs) {
        if (mayContinue == null || budgetMs < 100 || !mayContinue()) throw new OperationCanceledException();
        budgetMs = Math.Min(DesktopSessionTransaction.GracefulShutdownBudgetMs, budgetMs);
        Stopwatch elapsed = Stopwatch.StartNew();
        Dictionary<string, object> result = ReadControl("beginCommit", Math.Min(7000, budgetMs));
        long inventoryStarted = elapsed.ElapsedMilliseconds;
        // Polls while the reply reports eofCommitted with a pending or timed-out backend exit.
        // Example: with a 10000 ms budget and beginCommit returning at 500 ms, confirmCommit is
        // polled for up to 1000 ms at a time; once 2000 ms have passed since 500 ms,
        // FinishIdleShutdown gets at most 3000 ms and the loop stops.
        while (DesktopSessionFiles.Flag(result, "eofCommitted") && (DesktopSessionFiles.Text(result, "reason") == "backendExitPending" || DesktopSessionFiles.Text(result, "reason") == "backendExitTimeout")) {
            int remaining = budgetMs - (int)elapsed.ElapsedMilliseconds;
            if (remaining < 100 || !mayContinue()) break;
            if (elapsed.ElapsedMilliseconds - inventoryStarted >= 2000L) { result = Bridge.FinishIdleShutdown(mayContinue, Math.Min(3000, remaining)); break; }
            result = ReadControl("confirmCommit", Math.Min(1000, remaining));
        }
        CompleteConfirmedCommit(result);
        return result;
    }
    internal Dictionary<string, object> CommitWithDeadline(int timeoutMs, int confirmationMs) {
        Dictionary<string, object> result = ReadControl("commit", timeoutMs);
        // confirmCommit is sent only when the commit reply is not already quiet and quiesced and
        // it reports eofCommitted.
        if (!DesktopSessionFiles.Quiet(result) || DesktopSessionFiles.Text(result, "state") != "quiesced")
            if (DesktopSessionFiles.Flag(result, "eofCommitted")) result = ReadControl("confirmCommit", confirmationMs);
        CompleteConfirmedCommit(result);
        return result;
    }
    /// <summary>
    /// Acts only on a quiet, quiesced reply. The lock and the CommitConfirmed check make the
    /// completion steps run once even when a status call and a commit call race.
    /// </summary>
    private void CompleteConfirmedCommit(Dictionary<string, object> result) {
        if (!DesktopSessionFiles.Quiet(result) || DesktopSessionFiles.Text(result, "state") != "quiesced") return;
        lock (completionGate) {
            if (CommitConfirmed) return;
            // Ending the feed makes the bridge's reader see end of input; the member then waits up
            // to 2 seconds for Run to return, and closes the socket with code 1000 only if it is
            // still connected.
            CommitConfirmed = true; Feed.End();
            Running.Wait(2000);
            if (!disconnected) Connection.Close(1000, "Account switch backend retired.");
        }
    }
    internal void MarkDisconnected() { disconnected = true; }
    /// <summary>
    /// Ends the input and marks the socket disconnected without closing it, which
    /// TerminateAfterOwnerExit requires first.
    /// </summary>
    internal void EndForConfirmedOwnerExit() { OwnerExitCleanup = true; disconnected = true; Feed.End(); }
    internal void TerminateAfterOwnerExit() { if (!OwnerExitCleanup) throw new IOException("The owned App has not exited."); Bridge.TerminateOwnedBackend(); }
}

/// <summary>
/// Keeps retired checkpoints by operation id, up to a capacity of 1 to 256, and evicts the oldest
/// first.
/// </summary>
internal sealed class DesktopContinuationRetirements {
    private readonly int capacity;
    private readonly Queue<string> order = new Queue<string>();
    private readonly Dictionary<string, DesktopContinuationCheckpoint> checkpoints = new Dictionary<string, DesktopContinuationCheckpoint>(StringComparer.Ordinal);
    internal DesktopContinuationRetirements(int capacity = 32) { if (capacity < 1 || capacity > 256) throw new ArgumentOutOfRangeException("capacity"); this.capacity = capacity; }
    internal bool IsReleased(DesktopContinuationCheckpoint checkpoint, string operationId) {
        DesktopContinuationCheckpoint value;
        if (operationId == null || !checkpoints.TryGetValue(operationId, out value)) return false;
        // An operation id seen before but now paired with a different checkpoint throws instead of
        // reporting released.
        if (!DesktopRuntimeHost.SameContinuation(checkpoint, value)) throw new IOException("Retired continuation binding changed.");
        return true;
    }
    internal void Remember(DesktopContinuationCheckpoint checkpoint, string operationId) {
        if (IsReleased(checkpoint, operationId)) return;
        // What is stored is a JSON round-trip of the checkpoint, not the caller's reference. A
        // null operation id reaches Add and throws; past capacity the oldest id is dropped, so
        // with capacity 32 the 33rd id evicts the first.
        DesktopContinuationCheckpoint clone = Json.Decode<DesktopContinuationCheckpoint>(Json.Encode(checkpoint));
        checkpoints.Add(operationId, clone); order.Enqueue(operationId);
        while (order.Count > capacity) checkpoints.Remove(order.Dequeue());
    }
}

/// <summary>
/// Records, per operation and app process, how many navigation attempts were made and when, under
/// one lock, and keeps at most 32 keys.
/// </summary>
internal sealed class DesktopContinuationNavigationClaims {
    private readonly Func<long> monotonicMilliseconds;
    private readonly object gate = new object();
    private readonly Dictionary<string, Attempt> attempted = new Dictionary<string, Attempt>(StringComparer.Ordinal);
    private readonly Queue<string> order = new Queue<string>();
    internal DesktopContinuationNavigationClaims(Func<long> monotonicMilliseconds = null) {
        // The default clock turns Stopwatch ticks into milliseconds; a caller can supply another
        // clock.
        this.monotonicMilliseconds = monotonicMilliseconds ?? delegate() { return (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency)); };
    }
    private static string Key(string operation, DesktopProcessIdentity app) {
        Guid id; DateTimeOffset started;
        if (!Guid.TryParseExact(operation, "N", out id) || app == null || app.Pid <= 0 || string.IsNullOrEmpty(app.ExecutablePath) || !DateTimeOffset.TryParse(app.StartedUtc, out started)) throw new IOException("Navigation operation binding is invalid.");
        // The key combines the operation id, which must be a 32-digit GUID in N format, the pid,
        // the start time as UTC ticks, and the upper-cased executable path. Any invalid part
        // throws instead of producing a key.
        return operation + "\n" + app.Pid + "\n" + started.UtcDateTime.Ticks + "\n" + app.ExecutablePath.ToUpperInvariant();
    }
    internal bool WasAttempted(string operation, DesktopProcessIdentity app) { lock (gate) { Attempt value; return attempted.TryGetValue(Key(operation, app), out value) && value.Count > 0; } }
    private bool Eligible(Attempt value, long now) {
        if (value == null) return true;
        if (value.Retired) throw new IOException("Original conversation navigation previously failed.");
        // At most 8 attempts, at least 2000 ms apart; a clock that reads earlier than the last
        // attempt makes the key ineligible, and a retired key throws instead of returning false.
        return value.Count < 8 && now >= value.LastMilliseconds && now - value.LastMilliseconds >= 2000L;
    }
    internal bool CanAttempt(string operation, DesktopProcessIdentity app) { lock (gate) { Attempt value; attempted.TryGetValue(Key(operation, app), out value); return Eligible(value, monotonicMilliseconds()); } }
    private Attempt Add(string key) {
        Attempt value = new Attempt(); attempted.Add(key, value); order.Enqueue(key);
        while (order.Count > 32) attempted.Remove(order.Dequeue());
        return value;
    }
    /// <summary>
    /// Checks and records an attempt under one lock. Example: a claim at 1000 ms succeeds with
    /// count 1, one at 2500 ms is refused, one at 3000 ms succeeds with count 2, and a ninth claim
    /// is always refused.
    /// </summary>
    internal bool TryClaim(string operation, DesktopProcessIdentity app) {
        lock (gate) {
            string key = Key(operation, app); Attempt value; attempted.TryGetValue(key, out value); long now = monotonicMilliseconds();
            if (!Eligible(value, now)) return false;
            if (value == null) value = Add(key);
            value.Count++; value.LastMilliseconds = now; return true;
        }
    }
    internal void Retire(string operation, DesktopProcessIdentity app) {
        lock (gate) {
            // Creates an entry if none exists, so later CanAttempt or TryClaim calls for this
            // binding throw, while WasAttempted stays false until a claim has counted.
            string key = Key(operation, app); Attempt value; if (!attempted.TryGetValue(key, out value)) value = Add(key); value.Retired = true;
        }
    }
    private sealed class Attempt { internal int Count; internal long LastMilliseconds; internal bool Retired; }
}
}
