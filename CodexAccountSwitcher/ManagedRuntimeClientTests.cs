/*
 * Drives ManagedRuntimeClient against a synthetic named-pipe peer and a real throwaway child
 * process, and registers each scenario as a named check. Every scenario builds a Fixture, which
 * creates a private temporary catalog and starts a PowerShell child to act as the backend. It also
 * writes a ManagedRuntimeRecord that names this process as both wrapper and owner. Fixture.Serve
 * answers exactly one request per pipe connection with a chosen status dictionary, so a multi-step
 * exchange needs a fresh Pipe per step. Reflection helpers reach the client's non-public Request
 * method, Records method and paused list. Asynchronous bodies go through Run and Finish, which
 * block synchronously and give up after fifteen seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher
{
    /// <summary>
    /// Holds the checks; Register hands each name and body to the caller's test callback, which
    /// decides when they run.
    /// </summary>
    public static class ManagedRuntimeClientTests
    {
        /// <summary>
        /// Fails by throwing a plain Exception with the message. A failure inside a pipe callback
        /// therefore faults that Serve task, and the failure surfaces where the task is finished.
        /// </summary>
        private static void Check(bool condition, string message)
        {
            if (!condition) throw new Exception(message);
        }
        /// <summary>
        /// Starts the body on the thread pool and blocks until it ends, so awaits inside do not
        /// capture the caller's synchronization context. GetResult rethrows the first exception
        /// unwrapped.
        /// </summary>
        private static void Run(Func<Task> operation)
        {
            Task.Run(operation).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Races the operation against a 15000 ms delay and fails if the delay wins. Otherwise the
        /// second await rethrows the operation's own fault or cancellation, which WhenAny never
        /// does.
        /// </summary>
        private static async Task Finish(Task operation)
        {
            if (await Task.WhenAny(operation, Task.Delay(15000)) != operation) throw new Exception("The synthetic pipe test did not finish.");
            await operation;
        }
        /// <summary>
        /// With RunContinuationsAsynchronously, TrySetResult in a server body returns at once
        /// instead of running the waiting check's continuation inline on the server's thread.
        /// </summary>
        private static TaskCompletionSource<bool> Signal()
        {
            return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        /// <summary>
        /// Calls the client's non-public instance Request(record, method, token) by reflection, so
        /// a check can send a single protocol method outside the switch workflow. Faults raised
        /// after the first await stay inside the returned task.
        /// </summary>
        private static Task<RuntimeState> Request(ManagedRuntimeClient client, ManagedRuntimeRecord record, string method, CancellationToken token)
        {
            var requestMethod = typeof(ManagedRuntimeClient).GetMethod("Request", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            return (Task<RuntimeState>)requestMethod.Invoke(client, new object[] { record, method, token });
        }
        /// <summary>
        /// Returns the client's own list, not a copy. Checks use it both to see which records the
        /// client still owns and to seed it directly, so recovery starts from a paused state.
        /// </summary>
        private static List<ManagedRuntimeRecord> Paused(ManagedRuntimeClient client)
        {
            var paused = typeof(ManagedRuntimeClient).GetField("paused", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            return (List<ManagedRuntimeRecord>)paused.GetValue(client);
        }
        /// <summary>
        /// Invokes the non-public Records method to see which catalog entries the client, built
        /// with Root and Home, treats as in scope.
        /// </summary>
        private static List<ManagedRuntimeRecord> Records(ManagedRuntimeClient client)
        {
            var records = typeof(ManagedRuntimeClient).GetMethod("Records", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            return (List<ManagedRuntimeRecord>)records.Invoke(client, new object[0]);
        }
        /// <summary>
        /// Each call to test pairs a message-style name with a synchronous body; failures are
        /// exceptions from Check or from the client.
        /// </summary>
        public static void Register(Action<string, Action> test)
        {
            // Expects exactly status, quiesce, status, each on a fresh pipe instance because Serve
            // disposes its pipe after one reply. Only then may credentials be applied.
            test("Manual switching pauses an idle owned backend before allowing credential application", delegate {
                Run(async delegate {
                    using (var f = new Fixture(true)) {
                        // The synthetic inspection reports these two blockers until StopChild
                        // removes the backend entry, so the process view changes once the child
                        // exits.
                        f.Blockers.Add(new ProcessBlocker { Pid = f.Record.WrapperPid, Kind = "Integration" });
                        f.Blockers.Add(new ProcessBlocker { Pid = f.Record.BackendPid, Kind = "VSCode" });
                        f.WriteRecord();
                        var methods = new List<string>();
                        var serve = Task.Run(async delegate {
                            await f.Serve(f.Pipe(), f.Data(), delegate(Dictionary<string, object> request) {
                                methods.Add(Json.Str(request, "method"));
                                Check(Json.Str(request, "method") == "status", "Manual switching did not first inspect the runtime.");
                            });
                            // The quiesce reply says quiesced with requiresReload true, matching
                            // what Data produces once Record.State reads quiesced.
                            var quiesced = f.Data();
                            quiesced["state"] = "quiesced";
                            quiesced["requiresReload"] = true;
                            await f.Serve(f.Pipe(), quiesced, delegate(Dictionary<string, object> request) {
                                methods.Add(Json.Str(request, "method"));
                                Check(Json.Str(request, "method") == "quiesce", "Idle manual switching sent an unexpected mutation.");
                                // The child is stopped and the catalog rewritten before the reply
                                // goes out. By the time the client reads the quiesce result, the
                                // backend has exited and the record says quiesced.
                                f.StopChild();
                                f.WriteRecord();
                            });
                            // Data is built only after the quiesce exchange, so it already
                            // reflects Record.State set to quiesced and carries requiresReload
                            // true.
                            await f.Serve(f.Pipe(), f.Data(), delegate(Dictionary<string, object> request) {
                                methods.Add(Json.Str(request, "method"));
                                Check(Json.Str(request, "method") == "status", "Manual switching did not confirm the paused runtime.");
                            });
                        });
                        bool applied = false;
                        await Finish(f.Client.WaitForManualExitAsync(null, f.Lifetime.Token));
                        // The client must have called the synthetic inspection at least four
                        // times, and the child must have exited, before the wait returned.
                        Check(f.Child.HasExited && f.Inspections >= 4, "Manual switching returned before normal exit and the quiet checks.");
                        // applied stands for the credential write, taken only when the client
                        // reports no credential processes.
                        if (!f.Client.CredentialProcessesRunning()) applied = true;
                        await Finish(serve);
                        Check(applied && string.Join(",", methods) == "status,quiesce,status", "Idle manual switching did not permit application after the expected lifecycle.");
                    }
                });
            });

            test("Manual switching waits without interrupting active turns or other blocked runtime states", delegate {
                Run(async delegate {
                    // Each reason gets a fresh fixture. Active, pending and background set one
                    // counter to 1 with idle false; unknown clears known; disabled clears
                    // controlEnabled. Unmanaged leaves the status idle but adds a blocker whose
                    // Pid matches neither recorded process.
                    string[] reasons = new[] { "active", "pending", "background", "unknown", "unmanaged", "disabled" };
                    foreach (string reason in reasons) using (var f = new Fixture(true)) using (var cancel = new CancellationTokenSource()) {
                        f.Blockers.Add(new ProcessBlocker { Pid = f.Record.WrapperPid, Kind = "Integration" });
                        f.Blockers.Add(new ProcessBlocker { Pid = f.Record.BackendPid, Kind = "VSCode" });
                        if (reason == "unmanaged") f.Blockers.Add(new ProcessBlocker { Pid = int.MaxValue, Kind = "Desktop", Description = "Synthetic unmanaged runtime" });
                        f.WriteRecord();
                        var state = f.Data();
                        if (reason == "active") { state["idle"] = false; state["activeTurns"] = 1; }
                        if (reason == "pending") { state["idle"] = false; state["pendingRequests"] = 1; }
                        if (reason == "background") { state["idle"] = false; state["backgroundTerminals"] = 1; }
                        if (reason == "unknown") state["known"] = false;
                        if (reason == "disabled") state["controlEnabled"] = false;
                        int requests = 0;
                        var serve = Task.Run(async delegate {
                            // Exactly two status exchanges are served, so the client may poll
                            // twice and must send nothing but status.
                            for (int index = 0; index < 2; index++) await f.Serve(f.Pipe(), state, delegate(Dictionary<string, object> request) {
                                // Counts from the server thread; the count is read only after
                                // serve has been awaited.
                                requests++;
                                Check(Json.Str(request, "method") == "status", "Manual switching attempted to stop blocked work: " + reason);
                            });
                        });
                        bool accepted = false, cancelled = false;
                        int reports = 0;
                        // Cancelling on the second progress report ends the wait from inside the
                        // client's own loop. accepted is set only if WaitForManualExitAsync
                        // completes normally.
                        try { await Finish(f.Client.WaitForManualExitAsync(delegate(string text) { if ((reports += 1) == 2) cancel.Cancel(); }, cancel.Token)); accepted = true; }
                        catch (OperationCanceledException) { cancelled = true; }
                        await Finish(serve);
                        // Requires cancellation, exactly two status requests, nothing taken into
                        // paused, and the child still running.
                        Check(cancelled && !accepted && requests == 2 && Paused(f.Client).Count == 0 && !f.Child.HasExited, "Manual switching did not preserve blocked work until cancellation: " + reason);
                    }
                });
            });

            test("Manual switching refuses a newly busy runtime and recovery preserves its running backend", delegate {
                Run(async delegate {
                    using (var f = new Fixture(true)) {
                        f.Blockers.Add(new ProcessBlocker { Pid = f.Record.WrapperPid, Kind = "Integration" });
                        f.Blockers.Add(new ProcessBlocker { Pid = f.Record.BackendPid, Kind = "VSCode" });
                        f.WriteRecord(); var busy = f.Data(); busy["idle"] = false; busy["activeTurns"] = 1;
                        // The first status is idle, so the client sends quiesce, but that reply is
                        // busy. The third exchange must be a plain status check issued by
                        // recovery, never a reload or resume.
                        var serve = Task.Run(async delegate { await f.Serve(f.Pipe(), f.Data(), delegate(Dictionary<string, object> request) { Check(Json.Str(request, "method") == "status", "Missing initial manual status check."); }); await f.Serve(f.Pipe(), busy, delegate(Dictionary<string, object> request) { Check(Json.Str(request, "method") == "quiesce", "Unexpected manual stop request."); }); await f.Serve(f.Pipe(), busy, delegate(Dictionary<string, object> request) { Check(Json.Str(request, "method") == "status", "Recovery tried to reload a runtime that rejected quiesce."); }); });
                        bool accepted = false, rejected = false;
                        try { await Finish(f.Client.WaitForManualExitAsync(null, f.Lifetime.Token)); accepted = true; } catch (UserError) { rejected = true; }
                        // A paused count of 1 shows the record was taken into ownership before
                        // quiesce and kept after the rejection raised UserError.
                        Check(rejected && !accepted && Paused(f.Client).Count == 1 && !f.Child.HasExited, "A rejected manual quiesce allowed credential application.");
                        // RestoreAsync runs before serve is awaited, so recovery's status call
                        // consumes the third exchange.
                        await Finish(f.Client.RestoreAsync()); await Finish(serve);
                        Check(Paused(f.Client).Count == 0 && !f.Child.HasExited, "Manual recovery disturbed the live backend.");
                    }
                });
            });

            test("Managed runtime status requires a complete consistent protocol snapshot", delegate {
                using (var f = new Fixture()) {
                    // The unmodified Data snapshot is the baseline that every variant below
                    // departs from by one field.
                    Check(ManagedRuntimeClient.ParseState(f.Data(), f.Record).Known, "The complete synthetic status was rejected.");
                    // Removing any one of these fields must make the snapshot unknown.
                    foreach (string omitted in new[] { "protocolVersion", "activeTurns", "pendingRequests", "backgroundTerminals", "idle", "known" }) {
                        var incomplete = f.Data();
                        incomplete.Remove(omitted);
                        Check(!ManagedRuntimeClient.ParseState(incomplete, f.Record).Known, "Missing status data was treated as known: " + omitted);
                    }
                    // Null, a numeric string, a negative number, a fraction and a boolean each
                    // must be refused as pendingRequests.
                    foreach (object malformed in new object[] { null, "0", -1, 0.5, true }) {
                        var numeric = f.Data();
                        numeric["pendingRequests"] = malformed;
                        Check(!ManagedRuntimeClient.ParseState(numeric, f.Record).Known, "Malformed pending requests were treated as idle.");
                    }
                    // activeTurns 1 while idle stays true must be rejected as contradictory.
                    var contradictory = f.Data(); contradictory["activeTurns"] = 1;
                    Check(!ManagedRuntimeClient.ParseState(contradictory, f.Record).Known, "Busy and idle status was accepted together.");
                    var unknown = f.Data(); unknown["state"] = "unknown";
                    Check(!ManagedRuntimeClient.ParseState(unknown, f.Record).Known, "An unknown runtime was treated as known.");
                }
            });

            // The pipe server runs in this process, but the record now names the child as wrapper.
            // The client must detect that mismatch and refuse before the quiesce line is written.
            test("Managed pipe validates the server PID before sending a mutation", delegate {
                Run(async delegate {
                    using (var f = new Fixture()) {
                        bool received = false;
                        // Serve starts without being awaited, so the pipe is listening before the
                        // client connects; received records whether any request line arrived.
                        Task server = f.Serve(f.Pipe(), f.Data(), delegate(Dictionary<string, object> request) { received = true; });
                        f.Record.WrapperPid = f.Child.Id;
                        // The child's real start time is also copied in, so the record describes a
                        // live process and only its mismatch with the actual pipe server can
                        // trigger rejection.
                        f.Record.WrapperStartedUtc = Fixture.Utc(f.Child.StartTime);
                        bool rejected = false;
                        try { await Request(f.Client, f.Record, "quiesce", f.Lifetime.Token); }
                        catch { rejected = true; }
                        await Finish(server);
                        Check(rejected && !received, "A mutation reached an unverified pipe server.");
                    }
                });
            });

            test("Managed pipe rejects stale process identity before sending a mutation", delegate {
                Run(async delegate {
                    using (var f = new Fixture()) {
                        bool received = false;
                        Task server = f.Serve(f.Pipe(), f.Data(), delegate(Dictionary<string, object> request) { received = true; });
                        // Shifting WrapperStartedUtc by one tick makes the recorded start time
                        // disagree with this live process, while the PID and pipe stay correct.
                        f.Record.WrapperStartedUtc = DateTimeOffset.Parse(f.Record.WrapperStartedUtc, CultureInfo.InvariantCulture).AddTicks(1).ToString("o");
                        bool rejected = false;
                        try {
                            await Request(f.Client, f.Record, "interrupt", f.Lifetime.Token);
                        }
                        catch {
                            rejected = true;
                        }
                        // When the client refuses without connecting, Serve is still waiting.
                        // Cancelling Lifetime disposes the pipe, and the resulting fault is
                        // tolerated only because cancellation was requested.
                        f.Lifetime.Cancel();
                        try { await Finish(server); }
                        catch { if (!f.Lifetime.IsCancellationRequested) throw; }
                        Check(rejected && !received, "A mutation reached a process with stale identity.");
                    }
                });
            });

            test("Managed pipe rejects mismatched generation and backend identity", delegate {
                Run(async delegate {
                    using (var f = new Fixture()) {
                        // Each reply gets one identity field wrong: generation and
                        // backendStartedUtc receive a foreign string, and backendPid becomes the
                        // wrapper's PID.
                        foreach (string name in new[] { "generation", "backendPid", "backendStartedUtc" }) {
                            var data = f.Data();
                            if (name == "backendPid") data[name] = f.Record.WrapperPid; else data[name] = "synthetic-mismatch";
                            var server = f.Serve(f.Pipe(), data, null);
                            bool rejected = false;
                            try {
                                RuntimeState state = await Request(f.Client, f.Record, "status", f.Lifetime.Token);
                                // The client may either throw or return an unknown state; both
                                // count as rejection.
                                rejected = !state.Known;
                            } catch { rejected = true; }
                            await Finish(server);
                            Check(rejected, "Mismatched runtime identity was accepted: " + name);
                        }
                    }
                });
            });

            // Reads the record back through Records: it counts while valid, still counts after its
            // child exits once State says quiesced, and drops out once its home path lies outside
            // the client's home.
            test("Managed catalogs retain a quiesced owned child and ignore foreign homes", delegate {
                using (var f = new Fixture()) {
                    f.WriteRecord();
                    Check(Records(f.Client).Count == 1, "A valid private catalog was ignored.");
                    f.StopChild();
                    // StopChild set State to quiesced; rewriting makes the catalog file reflect
                    // it.
                    f.WriteRecord();
                    Check(Records(f.Client).Count == 1, "A quiesced record disappeared when its owned child exited.");
                    f.Record.CodexHome = Path.Combine(f.Root, "different-home");
                    // The unchanged InstanceId means this write replaces the earlier file instead
                    // of adding a second record.
                    f.WriteRecord();
                    Check(Records(f.Client).Count == 0, "A different Codex home was included in the controlled cohort.");
                }
            });

            test("Rejected quiesce preserves a running backend without requesting an unnecessary reload", delegate {
                Run(async delegate {
                    using (var f = new Fixture()) {
                        // Seeding paused directly starts recovery without a prior quiesce. A busy
                        // status with the child alive must make RestoreAsync release ownership
                        // after a status check alone.
                        Paused(f.Client).Add(f.Record);
                        var state = f.Data();
                        state["idle"] = false;
                        state["activeTurns"] = 1;
                        var server = f.Serve(f.Pipe(), state, delegate(Dictionary<string, object> request) {
                            Check(Json.Str(request, "method") == "status", "A still-running backend received an unexpected recovery mutation.");
                        });
                        await Finish(f.Client.RestoreAsync());
                        await Finish(server);
                        Check(Paused(f.Client).Count == 0 && !f.Child.HasExited, "Recovery changed or retained ownership of the running backend.");
                    }
                });
            });

            test("Cancelled rejected quiesce recovery waits for status without reloading the running backend", delegate {
                Run(async delegate {
                    using (var f = new Fixture())
                    using (var cancel = new CancellationTokenSource()) {
                        var receivedQuiesce = Signal();
                        Paused(f.Client).Add(f.Record);
                        var pipe = f.Pipe();
                        // The first connection reads quiesce, signals, then holds the pipe for
                        // 10300 ms without replying. Because Pipe allows only one instance, the
                        // status server behind it cannot exist until that hold ends, so recovery
                        // must wait for it.
                        var server = Task.Run(async delegate {
                            var lifetime = f.Lifetime.Token;
                            using (pipe)
                            using (lifetime.Register(delegate { try { pipe.Dispose(); } catch { } })) {
                                await pipe.WaitForConnectionAsync(f.Lifetime.Token);
                                // The reader leaves the pipe open; the outer using disposes it
                                // after the hold.
                                using (var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true)) {
                                    var request = Json.Object(await reader.ReadLineAsync());
                                    Check(Json.Str(request, "method") == "quiesce", "The first synthetic request was not quiesce.");
                                    receivedQuiesce.TrySetResult(true);
                                    await Task.Delay(10300, f.Lifetime.Token);
                                }
                            }
                            var busy = f.Data();
                            busy["idle"] = false;
                            busy["activeTurns"] = 1;
                            await f.Serve(f.Pipe(), busy, delegate(Dictionary<string, object> request) {
                                Check(Json.Str(request, "method") == "status", "Recovery requested reload instead of checking the running backend.");
                            });
                        });
                        // A separate token means cancelling this request leaves the fixture's
                        // Lifetime, and so the server, untouched.
                        Task<RuntimeState> quiesce = Request(f.Client, f.Record, "quiesce", cancel.Token);
                        await Finish(receivedQuiesce.Task);
                        cancel.Cancel();
                        // Whatever the cancelled call does is ignored; only the recovery that
                        // follows is under check.
                        try { await quiesce; }
                        catch { }
                        await Finish(f.Client.RestoreAsync());
                        await Finish(server);
                        // The busy reply must lead recovery to drop ownership and leave the child
                        // running.
                        Check(Paused(f.Client).Count == 0 && !f.Child.HasExited, "Cancelled rejected quiesce did not preserve the running backend.");
                    }
                });
            });

            test("Managed restoration retains ownership until resume is explicitly confirmed", delegate {
                Run(async delegate {
                    using (var f = new Fixture()) {
                        // With the child stopped, Data reports quiesced and requiresReload true
                        // unless a field is overridden.
                        f.StopChild();
                        Paused(f.Client).Add(f.Record);
                        // Each reply withholds one confirmation and must make RestoreAsync throw
                        // with the record still in paused. Only the last reply, with all three
                        // true, clears ownership.
                        foreach (string name in new[] { "resumeRequested", "requiresReload", "controlEnabled" }) {
                            var data = f.Data();
                            data["resumeRequested"] = true;
                            // For resumeRequested this overwrites the line above, so that case
                            // replies with no resume confirmation at all.
                            data[name] = false;
                            var server = f.Serve(f.Pipe(), data, null);
                            bool rejected = false;
                            try { await f.Client.RestoreAsync(); } catch { rejected = true; }
                            await Finish(server);
                            Check(rejected && Paused(f.Client).Count == 1, "Unconfirmed resume discarded ownership of the paused runtime: " + name);
                        }
                        var resumed = f.Data();
                        resumed["resumeRequested"] = true;
                        var final = f.Serve(f.Pipe(), resumed, null);
                        await Finish(f.Client.RestoreAsync());
                        await Finish(final);
                        Check(Paused(f.Client).Count == 0, "Confirmed resume did not clear paused ownership.");
                    }
                });
            });

            test("Cancelled quiesce recovery waits for the previous server operation to release its pipe", delegate {
                Run(async delegate {
                    using (var f = new Fixture())
                    using (var cancel = new CancellationTokenSource()) {
                        var quiesced = Signal();
                        Paused(f.Client).Add(f.Record);
                        var pipe = f.Pipe();
                        // The backend exits during quiesce, and the pipe is held for 3100 ms
                        // before the next instance exists. Recovery must then send resume and
                        // accept a resumeRequested reply.
                        var server = Task.Run(async delegate {
                            var serverToken = f.Lifetime.Token;
                            using (pipe)
                            using (serverToken.Register(delegate { try { pipe.Dispose(); } catch { } })) {
                                await pipe.WaitForConnectionAsync(f.Lifetime.Token);
                                using (var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true)) {
                                    var request = Json.Object(await reader.ReadLineAsync());
                                    Check(Json.Str(request, "method") == "quiesce", "The first synthetic request was not quiesce.");
                                    // Stopping the child here makes Record.State quiesced, so the
                                    // later confirmed reply also carries requiresReload true.
                                    f.StopChild();
                                    quiesced.TrySetResult(true);
                                    await Task.Delay(3100, f.Lifetime.Token);
                                }
                            }
                            var confirmed = f.Data();
                            confirmed["resumeRequested"] = true;
                            await f.Serve(f.Pipe(), confirmed, delegate(Dictionary<string, object> request) {
                                Check(Json.Str(request, "method") == "resume", "Recovery did not request resume.");
                            });
                        });
                        Task<RuntimeState> quiesce = Request(f.Client, f.Record, "quiesce", cancel.Token);
                        await Finish(quiesced.Task);
                        cancel.Cancel();
                        try { await quiesce; }
                        catch { }
                        await Finish(f.Client.RestoreAsync());
                        await Finish(server);
                        // An empty paused list shows the confirmed resume released ownership.
                        Check(Paused(f.Client).Count == 0, "Cancelled quiesce did not complete recovery.");
                    }
                });
            });
        }

        // A hidden real child supplies a genuine operating-system process handle.
        // The pipe is a harmless synthetic peer, never Codex's user-level server.
        private sealed class Fixture : IDisposable
        {
            /// <summary>
            /// Unique directory under the temp path; Dispose deletes it only after checking it sits
            /// directly in temp with this prefix.
            /// </summary>
            public readonly string Root;
            public readonly string Home;
            /// <summary>
            /// Catalog path under Root, created private through Files.PrivateDirectory; WriteRecord
            /// puts one file per record here.
            /// </summary>
            public readonly string Catalog;
            public readonly Process Child;
            /// <summary>
            /// Names this process as wrapper and owner and the child as backend. Checks change it
            /// in place and must call WriteRecord to update the catalog.
            /// </summary>
            public readonly ManagedRuntimeRecord Record;
            public readonly ManagedRuntimeClient Client;
            /// <summary>
            /// Counts calls to the synthetic inspection; the increment is atomic because the
            /// delegate runs on whichever thread the client uses.
            /// </summary>
            public int Inspections;
            /// <summary>
            /// The synthetic inspection returns a copy of this list on each call, so later edits do
            /// not alter results already handed out.
            /// </summary>
            public readonly List<ProcessBlocker> Blockers = new List<ProcessBlocker>();
            /// <summary>
            /// Cancels itself after 15000 ms and on Dispose; its token bounds every pipe wait and
            /// disposes pipes still open.
            /// </summary>
            public readonly CancellationTokenSource Lifetime = new CancellationTokenSource(15000);
            /// <summary>
            /// syntheticInspection selects the three-argument client with the delegate below
            /// instead of the two-argument constructor.
            /// </summary>
            public Fixture(bool syntheticInspection = false)
            {
                Root = Path.Combine(Path.GetTempPath(), "codex-managed-client-tests-" + Guid.NewGuid().ToString("N"));
                Home = Path.Combine(Root, "synthetic-home");
                Catalog = Path.Combine(Root, "integrations", "vscode", "runtimes");
                Files.PrivateDirectory(Catalog);
                Directory.CreateDirectory(Home);
                // Windows PowerShell from the system folder blocks on one line of standard input,
                // so the child stays alive until StopChild writes a line or Dispose kills it.
                string shell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
                Child = Process.Start(new ProcessStartInfo(
                    shell,
                    "-NoLogo -NoProfile -NonInteractive -Command \"[Console]::ReadLine() | Out-Null\"") {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                });
                // This process also hosts every pipe server. Its start time and the child's are
                // stored in UTC round-trip form.
                using (Process current = Process.GetCurrentProcess()) {
                    string id = Guid.NewGuid().ToString("N");
                    // One GUID serves as instance id, generation and pipe-name suffix, keeping
                    // each fixture's pipe and catalog file distinct.
                    Record = new ManagedRuntimeRecord {
                        ProtocolVersion = 1, Kind = "vscode-stdio", InstanceId = id, Generation = id,
                        PipeName = "codex-managed-client-test-" + id, WrapperPid = current.Id,
                        WrapperStartedUtc = Utc(current.StartTime), OwnerPid = current.Id,
                        OwnerStartedUtc = Utc(current.StartTime), BackendPid = Child.Id,
                        BackendStartedUtc = Utc(Child.StartTime), CodexHome = Home, State = "running"
                    };
                }
                Client = syntheticInspection
                    ? new ManagedRuntimeClient(Root, Home, delegate { Interlocked.Increment(ref Inspections); return new List<ProcessBlocker>(Blockers); })
                    : new ManagedRuntimeClient(Root, Home);
            }
            /// <summary>
            /// Round-trip "o" format in invariant culture; the stale-identity check parses this
            /// text back and shifts it by one tick.
            /// </summary>
            public static string Utc(DateTime value)
            {
                return value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            }
            /// <summary>
            /// Builds a complete, idle, controllable status that matches Record, new on each call
            /// so checks can change one field without side effects. state and requiresReload follow
            /// Record.State at the moment of the call.
            /// </summary>
            public Dictionary<string, object> Data()
            {
                return new Dictionary<string, object> {
                    { "protocolVersion", 1 }, { "generation", Record.Generation }, { "instanceId", Record.InstanceId },
                    { "ownerAlive", true }, { "controlEnabled", true }, { "state", Record.State }, { "known", true },
                    { "idle", true }, { "activeTurns", 0 }, { "pendingRequests", 0 }, { "backgroundTerminals", 0 },
                    { "backendPid", Record.BackendPid }, { "backendStartedUtc", Record.BackendStartedUtc },
                    { "requiresReload", Record.State == "quiesced" }, { "resumeRequested", false }
                };
            }
            public void WriteRecord()
            {
                // UTF-8 without BOM, one file named by InstanceId, so repeated writes replace it.
                File.WriteAllText(Path.Combine(Catalog, Record.InstanceId + ".json"), Json.Encode(Record), new UTF8Encoding(false));
            }
            /// <summary>
            /// Does nothing if the child has already exited; Record and Blockers then stay as they
            /// were.
            /// </summary>
            public void StopChild()
            {
                if (Child.HasExited) return;
                // The empty line satisfies the child's ReadLine, so it exits with code 0 rather
                // than being killed.
                Child.StandardInput.WriteLine(); Child.StandardInput.Flush();
                Check(Child.WaitForExit(5000) && Child.ExitCode == 0, "The owned synthetic backend did not exit normally.");
                Record.State = "quiesced";
                Blockers.RemoveAll(delegate(ProcessBlocker blocker) { return blocker.Pid == Record.BackendPid; });
            }
            /// <summary>
            /// Creates a single-instance server on Record.PipeName, so a new instance can be
            /// created only after the previous one is disposed.
            /// </summary>
            public NamedPipeServerStream Pipe()
            {
                var security = new PipeSecurity();
                // Protects the DACL from inheritance and discards inherited entries, leaving only
                // the current user's rule below.
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
                return new NamedPipeServerStream(Record.PipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security);
            }
            /// <summary>
            /// Accepts one connection, reads one JSON line, passes it to received, and answers with
            /// the request's id and data as result before disposing the pipe.
            /// </summary>
            public async Task Serve(NamedPipeServerStream pipe, Dictionary<string, object> data, Action<Dictionary<string, object>> received = null)
            {
                var lifetime = Lifetime.Token;
                using (pipe)
                using (lifetime.Register(delegate { try { pipe.Dispose(); } catch { } })) {
                    await pipe.WaitForConnectionAsync(Lifetime.Token);
                    using (var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true)) {
                        string text = await reader.ReadLineAsync();
                        // A client that closes without sending makes ReadLineAsync return null;
                        // Serve then ends without replying.
                        if (text == null) return;
                        Dictionary<string, object> request = Json.Object(text);
                        // An exception here leaves Serve before any reply is written, so a wrong
                        // method faults the server task and the client gets no response.
                        if (received != null) received(request);
                        using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true)) {
                            // Echoing request["id"] lets the client pair the reply with its
                            // request.
                            await writer.WriteLineAsync(Json.Encode(new { id = request["id"], result = data }));
                            await writer.FlushAsync();
                        }
                    }
                }
            }
            /// <summary>
            /// Cancels pipe waits, kills a still-running child, then deletes Root only after the
            /// path check.
            /// </summary>
            public void Dispose()
            {
                Lifetime.Cancel(); Lifetime.Dispose();
                try {
                    if (!Child.HasExited) { Child.Kill(); Child.WaitForExit(5000); }
                } finally { Child.Dispose(); }
                string full = Path.GetFullPath(Root);
                // Trimming separators makes the temp path comparable with GetDirectoryName, which
                // returns it without a trailing separator.
                string temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Guards the recursive delete: Root must be a direct child of temp whose name
                // carries the fixture prefix.
                Check(string.Equals(Path.GetDirectoryName(full), temp, StringComparison.OrdinalIgnoreCase) && Path.GetFileName(full).StartsWith("codex-managed-client-tests-", StringComparison.Ordinal), "Unexpected synthetic cleanup directory.");
                if (Directory.Exists(full)) Directory.Delete(full, true);
            }
        }
    }
}
