/*
 * Integration tests that drive the real AutoSwitchController, DesktopContinuationWorkflow and
 * ContinuationTicketStore against a Fixture whose host and desktop callbacks are in-memory fakes
 * that count calls. Most tests first create a durable quota wait with one controller tick while
 * every account has zero remaining quota. They then change the quota, the capture behaviour or the
 * delivery outcome and tick again. The fakes read the ticket store to assert that each side effect
 * follows its durable state: Captured before bind, Sending before start, Stopped before the
 * runtime wait, and AccountApplied before launch. Reopen rebuilds the store, workflow and
 * controller over the same directory to model a process restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CodexAccountSwitcher {
    public static class QuotaResetIntegrationTests {
        /// <summary>
        /// Failures are plain exceptions, so they propagate out of Run and out of the delegate
        /// handed to the registration callback.
        /// </summary>
        private static void Check(bool condition, string message) { if (!condition) { throw new Exception(message); } }
        /// <summary>
        /// Task.Run executes the async body on the thread pool, where there is no synchronization
        /// context, so the blocking GetResult cannot deadlock against continuations posted back to
        /// the caller's thread.
        /// </summary>
        private static void Run(Func<Task> action) { Task.Run(action).GetAwaiter().GetResult(); }
        /// <summary>
        /// Bounds each awaited step at ten seconds, so a hung workflow fails the test instead of
        /// blocking the runner.
        /// </summary>
        private static async Task Finish(Task operation) {
            var completed = await Task.WhenAny(
                operation,
                Task.Delay(10000));
            // WhenAny returns the task that finished first; a reference comparison tells the
            // operation apart from the delay.
            Check(ReferenceEquals(completed, operation), "Quota reset integration timed out.");
            // WhenAny does not rethrow the winner's fault, so awaiting the operation again
            // surfaces its exception or cancellation.
            await operation;
        }

        /// <summary>
        /// Owns one temporary directory, two synthetic accounts, a mutable checkpoint and call
        /// counters. Fields are public to the tests so each case can reshape quota, capture or
        /// delivery between ticks.
        /// </summary>
        private sealed class Fixture : IDisposable {
            internal readonly string Root;
            internal readonly List<Account> Accounts = new List<Account>();
            internal readonly DesktopContinuationCheckpoint Checkpoint;
            internal readonly DesktopContinuationOperations Operations;
            /// <summary>
            /// Weekly remaining percent returned by QueryUsage, keyed by account Id. Both start at
            /// 0, so the first tick finds no account with allowance and must wait.
            /// </summary>
            internal readonly Dictionary<string, double> Remaining = new Dictionary<string, double>();
            /// <summary>
            /// A fixed clock makes usage fetch times and reset times (always one day later)
            /// deterministic.
            /// </summary>
            internal readonly DateTimeOffset Now = new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);
            internal ContinuationTicketStore Store;
            internal DesktopContinuationWorkflow Workflow;
            internal AutoSwitchController Controller;
            internal Account Current;
            internal bool ContinuationEnabled = true;
            /// <summary>
            /// Call counters are fixture fields that Reopen never resets, so after a simulated
            /// restart they still count every side effect since construction. That is what lets
            /// tests prove "exactly once" across restarts.
            /// </summary>
            internal int Applies;
            internal int Retains;
            internal int Launches;
            internal int Starts;
            internal int Releases;
            internal int Interrupts;
            internal int Binds;
            internal int Waits;
            /// <summary>
            /// When set, Start counts the send and then throws, modelling a submission whose
            /// acknowledgement never arrived.
            /// </summary>
            internal bool LostStartReply;
            /// <summary>
            /// Set by BindRestore; WaitForRuntimeExit and Launch read the ticket through it, so
            /// they rely on a bind having happened first.
            /// </summary>
            internal string LastOperation;

            internal Fixture() {
                // A fresh GUID-named directory per fixture keeps tickets from separate tests or
                // runs apart.
                Root = Path.Combine(Path.GetTempPath(), "CodexAccountSwitcher-quota-integration-" + Guid.NewGuid().ToString("N"));
                Files.PrivateDirectory(Root);
                Accounts.Add(new Account { Id = "higher", Email = "higher@example.com", Auth = "synthetic-higher-auth" });
                Accounts.Add(new Account { Id = "current", Email = "current@example.com", Auth = "synthetic-current-auth" });
                // The active account is "current"; "higher" is the alternative that tests give
                // quota to when they expect a genuine switch.
                Current = Accounts[1];
                Remaining["higher"] = 0; Remaining["current"] = 0;
                // Describes a turn whose status is already "failed". Tests mutate this object to
                // simulate a later user turn; Capture hands out clones of it.
                Checkpoint = new DesktopContinuationCheckpoint {
                    SessionId = Guid.NewGuid().ToString("N"),
                    Generation = 1,
                    ThreadId = Guid.NewGuid().ToString(),
                    TurnId = "quota-failed-original",
                    Home = Root,
                    Cwd = Root,
                    OriginalTurnStatus = "failed",
                    RolloutPath = Path.Combine(Root, "sessions", "synthetic-rollout.jsonl"),
                    Model = "fixture-model",
                    ModelProvider = "fixture",
                    FrontendContextJson = ContinuationAdmission.ProjectFrontendContext(new Dictionary<string, object>(), null),
                    PermissionsJson = "{" +
                        "\"approvalPolicy\":\"never\"," +
                        "\"approvalsReviewer\":\"user\"," +
                        "\"sandbox\":{" +
                            "\"type\":\"readOnly\"," +
                            "\"networkAccess\":false" +
                        "}," +
                        "\"permissions\":null" +
                    "}"
                };
                // Desktop-side fakes; each throws on cancellation first, so a cancelled token
                // stops the workflow before any counted side effect.
                Operations = new DesktopContinuationOperations {
                    Enabled = () => ContinuationEnabled,
                    ReadCurrentId = () => Current.Id,
                    Capture = token => {
                        token.ThrowIfCancellationRequested();
                        return Task.FromResult(Clone(Checkpoint));
                    },
                    BeforeInterrupt = (checkpoint, token) => { token.ThrowIfCancellationRequested(); return Task.FromResult(0); },
                    BindRestore = (checkpoint, operation, token) => {
                        token.ThrowIfCancellationRequested();
                        // Binding is only legal once the ticket for this operation is durably
                        // Captured.
                        Check(Store.Read(operation).State == "Captured", "The desktop was bound before durable quota-wait claim.");
                        LastOperation = operation;
                        Binds++;
                        return Task.FromResult(0);
                    },
                    Interrupt = (checkpoint, token) => { Interrupts++; throw new Exception("An already quota-failed turn must not be interrupted again."); },
                    WaitStopped = (checkpoint, token) => { token.ThrowIfCancellationRequested(); return Task.FromResult(0); },
                    PrepareAfterRestore = (checkpoint, target, token) => {
                        token.ThrowIfCancellationRequested();
                        // Requires that the chosen account is already current and was launched
                        // exactly once. A preflight before the restart, or on the wrong account,
                        // fails here.
                        Check(Launches == 1 && Current.Id == target.Id, "The workflow preflight ran before the chosen account restarted.");
                        // Returns a copy with Generation raised by one, e.g. 1 to 2, without
                        // touching the shared Checkpoint.
                        var next = Clone(checkpoint); next.Generation++; return Task.FromResult(next);
                    },
                    Open = (checkpoint, token) => { token.ThrowIfCancellationRequested(); return Task.FromResult(0); },
                    Start = (checkpoint, operation, token) => {
                        token.ThrowIfCancellationRequested();
                        var ticket = Store.Read(operation);
                        // The send is allowed only after the ticket is in Sending and carries the
                        // fixed continuation message. This proves the single-send reservation was
                        // persisted before transport.
                        Check(ticket.State == "Sending" && ticket.Message == "繼續執行",
                            "Start crossed the transport before the durable single-send reservation.");
                        Starts++;
                        // Starts is incremented before the throw, so a lost acknowledgement still
                        // counts as a send that happened.
                        if (LostStartReply) {
                            throw new IOException("Synthetic start acknowledgement lost after submission.");
                        }
                        return Task.FromResult("continued-after-reset");
                    },
                    Release = (checkpoint, operation, token) => { Releases++; return Task.FromResult(0); }
                };
                // Builds the store, workflow and controller for the first time; tests call Reopen
                // again to model a restart.
                Reopen();
            }

            private static DesktopContinuationCheckpoint Clone(DesktopContinuationCheckpoint value) {
                // A JSON round trip gives an independent deep copy, so later edits to Checkpoint
                // don't alter already captured or prepared copies.
                return Json.Decode<DesktopContinuationCheckpoint>(Json.Encode(value));
            }

            internal void Reopen() {
                // A new store over Root sees only what earlier instances persisted, which is how a
                // restart is modelled.
                Store = new ContinuationTicketStore(Root, Root);
                Workflow = new DesktopContinuationWorkflow(Store, Operations);
                Controller = new AutoSwitchController(new AutoSwitchHost {
                    ReadCurrent = () => Current,
                    ReadAccounts = () => Accounts,
                    UtcNow = () => Now,
                    QueryUsage = (account, token) => {
                        token.ThrowIfCancellationRequested();
                        // Usage comes only from Remaining; a missing account Id would throw
                        // KeyNotFoundException.
                        return Task.FromResult(new AccountUsage { FetchedAt = Now, Weekly = new UsageWindow { RemainingPercent = Remaining[account.Id], ResetsAt = Now.AddDays(1) } });
                    },
                    ReadQuotaWaitSource = () => Workflow.WaitingForQuotaSourceId,
                    ObserveQuotaWait = (source, token) => Workflow.ObserveQuotaWaitAsync(source, token),
                    PrepareQuotaContinuation = (source, target, revalidate, token) => Workflow.PrepareQuotaResetAsync(source, target, revalidate, token),
                    PrepareContinuation = (source, target, revalidate, token) => Workflow.PrepareAsync(source, target, revalidate, token),
                    WaitForRuntimeExit = token => {
                        token.ThrowIfCancellationRequested();
                        // The runtime may be waited on only after the ticket reached Stopped.
                        // MarkQuiesced then advances the workflow.
                        Check(Store.Read(LastOperation).State == "Stopped",
                            "Runtime shutdown preceded confirmed terminal state.");
                        Waits++;
                        Workflow.MarkQuiesced(); return Task.FromResult(0);
                    },
                    ConfirmRuntimeQuiet = token => { token.ThrowIfCancellationRequested(); return Task.FromResult(0); },
                    PrepareApply = (target, expected, token) => Task.FromResult(new Action(() => {
                        // The deferred apply action must replace the expected current account with
                        // a different one; applying to the same account would count as a retain,
                        // not a switch.
                        Check(Current.Id == expected && target.Id != expected, "The credential operation was not a genuine account switch.");
                        Applies++; Current = target; Workflow.MarkAccountApplied(target);
                    })),
                    RetainCurrentAccount = target => {
                        // The retain path must keep the source account and records the decision in
                        // the workflow just as an apply does.
                        Check(Current.Id == target.Id, "The retained account was not the source.");
                        Retains++; Workflow.MarkAccountApplied(target);
                    },
                    Launch = () => {
                        // A restart is allowed only after the account decision is persisted as
                        // AccountApplied.
                        Check(Store.Read(LastOperation).State == "AccountApplied",
                            "Restart preceded the durable account decision.");
                        Launches++;
                        return Task.FromResult(0);
                    },
                    ContinueAfterSwitch = (target, token) => Workflow.ContinueAsync(target, token),
                    CancelContinuation = () => Workflow.CancelAsync(),
                    CancelQuotaWait = () => Workflow.WaitingForQuotaSourceId == null
                        ? Task.FromResult(0)
                        : Workflow.CancelAsync(),
                    RestoreRuntimes = () => Task.FromResult(0)
                });
            }

            /// <summary>
            /// One enabled tick with zero quota everywhere must leave the controller in
            /// WaitingForQuota with exactly one pending ticket in that state at version 2. No bind,
            /// runtime wait, interrupt or send may have occurred.
            /// </summary>
            internal async Task EstablishWait() {
                Controller.Enable(); await Finish(Controller.TickAsync());
                var pending = Store.ReadPending();
                Check(Controller.State == AutoSwitchState.WaitingForQuota && pending.Count == 1 && pending[0].State == "WaitingForQuota" && pending[0].Version == 2, "The controller did not persist a recoverable quota wait through the real workflow.");
                Check(Binds == 0 && Waits == 0 && Interrupts == 0 && Starts == 0, "Waiting changed a desktop or sent a continuation.");
            }

            /// <summary>
            /// Refuses to delete unless Root's parent is the temp directory. It then calls
            /// ManagedBridge.EnsureNoReparsePoint before the recursive delete.
            /// </summary>
            public void Dispose() {
                string parent = Path.GetDirectoryName(Path.GetFullPath(Root));
                string normalized = parent.TrimEnd('\\');
                Check(string.Equals(normalized, Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase), "Unexpected integration cleanup root.");
                ManagedBridge.EnsureNoReparsePoint(Root);
                Directory.Delete(Root, true);
            }
        }

        /// <summary>
        /// Hands each named test body to the supplied callback; loops register one case per
        /// variant.
        /// </summary>
        public static void Register(Action<string, Action> test) {
            // Covers deferred capture both with an existing durable wait and with monitoring
            // enabled but no wait yet.
            foreach (bool existingWait in new[] { false, true }) {
                test(existingWait ? "Transient capture preserves a durable quota wait"
                    : "Transient capture retries quota handoff without disabling monitoring", delegate {
                    Run(async delegate {
                        using (var f = new Fixture()) {
                            if (existingWait) await f.EstablishWait(); else f.Controller.Enable();
                            var pending = f.Store.ReadPending().SingleOrDefault();
                            var capture = f.Operations.Capture;
                            bool available = false;
                            // While unavailable, capture throws ContinuationCaptureDeferred; once
                            // the flag flips, the original fake capture is used again.
                            f.Operations.Capture = token => available ? capture(token) : throw new ContinuationCaptureDeferred();
                            // Gives "higher" 70 percent, so the tick has a switch target and
                            // reaches capture.
                            f.Remaining["higher"] = 70;
                            await Finish(f.Controller.TickAsync());
                            var after = f.Store.ReadPending().SingleOrDefault();
                            // The controller must stay enabled with its recheck status. An
                            // existing wait must keep its operation id and WaitingForQuota state,
                            // and without one no ticket may appear. No desktop or account step may
                            // run.
                            Check(f.Controller.Enabled && f.Controller.StatusMessage.Contains("重新檢查")
                                && (existingWait ? after != null && after.OperationId == pending.OperationId
                                    && after.State == "WaitingForQuota" : after == null)
                                && f.Binds == 0 && f.Waits == 0 && f.Applies == 0
                                && f.Launches == 0 && f.Starts == 0,
                                "Deferred capture changed the desktop, account or quota wait.");
                            // Two ticks are allowed after recovery; only the totals are checked:
                            // one apply, one launch, one send, no interrupt.
                            available = true;
                            await Finish(f.Controller.TickAsync());
                            await Finish(f.Controller.TickAsync());
                            Check(f.Controller.Enabled && f.Applies == 1 && f.Launches == 1 && f.Starts == 1 && f.Interrupts == 0,
                                "A recovered read-only capture did not switch and resume exactly once.");
                        }
                    });
                });
            }
            foreach (bool retain in new[] { false, true }) {
                test("Quota reset full controller workflow continues once using " + (retain ? "the same account" : "a higher-priority account"), delegate {
                    Run(async delegate {
                        using (var f = new Fixture()) {
                            await f.EstablishWait();
                            // Quota returning to "current" should take the retain path; quota on
                            // "higher" should take the switch path.
                            f.Remaining[retain ? "current" : "higher"] = 80;
                            await Finish(f.Controller.TickAsync());
                            // The single recovery ticket must be Continued, carry the new turn id
                            // from Start, and record both source and target accounts.
                            var ticket = f.Store.ReadRecovery().Single();
                            Check(ticket.State == "Continued" && ticket.NewTurnId == "continued-after-reset"
                                && ticket.SourceAccountId == "current" && ticket.TargetAccountId == (retain ? "current" : "higher"), "The final ticket did not bind the original and selected accounts.");
                            Check(f.Starts == 1 && f.Binds == 1 && f.Waits == 1 && f.Launches == 1
                                && f.Applies == (retain ? 0 : 1) && f.Retains == (retain ? 1 : 0)
                                && f.Interrupts == 0, "The recovery sequence repeated or skipped a required step.");
                            // An extra tick after completion must not launch or send again.
                            await Finish(f.Controller.TickAsync());
                            Check(f.Starts == 1 && f.Launches == 1, "The completed quota recovery was sent again.");
                        }
                    });
                });
            }
            test("Quota reset waiting survives a workflow and controller restart before allowance returns", delegate {
                Run(async delegate { using (var f = new Fixture()) {
                    await f.EstablishWait();
                    var operation = f.Store.ReadPending().Single().OperationId;
                    // Rebuilding over the same directory drops in-memory workflow state; only the
                    // persisted ticket remains.
                    f.Reopen();
                    // Startup recovery must reload the wait for "current" without releasing the
                    // desktop.
                    await Finish(f.Workflow.RecoverPendingAsync());
                    Check(f.Releases == 0 && f.Workflow.WaitingForQuotaSourceId == "current", "Startup released or erased an unclaimed wait.");
                    f.Remaining["current"] = 60; f.Controller.Enable(); await Finish(f.Controller.TickAsync());
                    // The same operation id must reach Continued, with one retain and one send.
                    Check(f.Starts == 1 && f.Retains == 1 && f.Store.Read(operation).State == "Continued", "Restarted waiting work did not use its original durable operation once.");
                } });
            });
            test("Quota reset uncertain delivery stays nonretryable after workflow and controller restart", delegate {
                Run(async delegate {
                    using (var f = new Fixture()) {
                        await f.EstablishWait();
                        var operation = f.Store.ReadPending().Single().OperationId;
                        // Quota returns on the same account, but the start acknowledgement is
                        // lost.
                        f.Remaining["current"] = 60; f.LostStartReply = true;
                        await Finish(f.Controller.TickAsync());
                        // An unacknowledged send must fault the controller and park the ticket in
                        // NeedsAttention, not a retryable state.
                        Check(f.Starts == 1 && f.Controller.State == AutoSwitchState.Faulted && f.Store.Read(operation).State == "NeedsAttention", "Lost delivery acknowledgement remained retryable.");
                        // Restart, recover and tick again; the parked ticket must not become a
                        // wait or trigger a second launch or send.
                        f.Reopen(); await Finish(f.Workflow.RecoverPendingAsync()); f.Controller.Enable(); await Finish(f.Controller.TickAsync());
                        Check(f.Starts == 1 && f.Launches == 1 && f.Workflow.WaitingForQuotaSourceId == null && f.Store.Read(operation).State == "NeedsAttention", "Restart reconstructed an uncertain continuation.");
                    }
                });
            });
            test("Quota reset manual turn changes cancel durable waiting before account application", delegate {
                Run(async delegate {
                    using (var f = new Fixture()) {
                        await f.EstablishWait();
                        var operation = f.Store.ReadPending().Single().OperationId;
                        // Later captures now report a different, in-progress turn, modelling a
                        // user acting manually while the wait was pending.
                        f.Checkpoint.TurnId = "new-user-turn"; f.Checkpoint.OriginalTurnStatus = "inProgress";
                        f.Remaining["higher"] = 80; await Finish(f.Controller.TickAsync());
                        // The wait must end Cancelled before any account change, runtime wait,
                        // bind, interrupt or send.
                        Check(f.Store.Read(operation).State == "Cancelled" && f.Applies == 0 && f.Retains == 0
                            && f.Waits == 0 && f.Binds == 0 && f.Starts == 0 && f.Interrupts == 0,
                            "A newer manual turn was interrupted or automatically continued.");
                    }
                });
            });
            test("Quota reset monitor stop cancels durable intent without desktop release or a future send", delegate {
                Run(async delegate { using (var f = new Fixture()) {
                    await f.EstablishWait();
                    var operation = f.Store.ReadPending().Single().OperationId;
                    // Stopping an idle wait must persist cancellation without calling Release.
                    await Finish(f.Controller.StopAsync(false));
                    Check(f.Store.Read(operation).State == "Cancelled" && f.Releases == 0 && f.Workflow.WaitingForQuotaSourceId == null, "Stopping an idle wait did not persist cancellation or unnecessarily touched desktop control.");
                    // With quota back and monitoring re-enabled, the cancelled operation must not
                    // resume.
                    f.Remaining["current"] = 80; f.Controller.Enable(); await Finish(f.Controller.TickAsync());
                    Check(f.Starts == 0 && f.Binds == 0 && f.Launches == 0, "A cancelled reset resumed after monitoring was re-enabled.");
                } });
            });
        }
    }
}
