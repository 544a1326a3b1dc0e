/*
 * Automated checks that drive DesktopContinuationWorkflow through account handoffs and quota waits
 * with every desktop effect replaced by counting fakes and one ticket store kept in a fresh
 * temporary folder. Each test builds a Fixture, swaps individual delegates in its Operations to
 * inject failures or assertions, then calls the workflow's Observe, Prepare, Commit, Continue,
 * Recover or Cancel steps in the order a real switch would use. Restarts are simulated by building
 * a second workflow over the same store, so only durable ticket state carries over. Assertions
 * then check the fake counters and the stored ticket states, which must show at most one send and
 * no automatic retry after uncertainty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher {
    // Every effect is fake or isolated beneath a unique temporary root.
    public static class DesktopContinuationWorkflowTests {
        /// <summary>
        /// Owns one test's temporary root, ticket store, checkpoint and fake operations. Its
        /// counters and Current are mutated by the fakes and read back by the assertions.
        /// </summary>
        private sealed class Fixture : IDisposable {
            /// <summary>
            /// Unique per fixture, so parallel or leftover runs never share tickets.
            /// </summary>
            internal readonly string Root;
            internal readonly ContinuationTicketStore Store;
            internal readonly DesktopContinuationCheckpoint Checkpoint;
            internal readonly DesktopContinuationOperations Operations;
            /// <summary>
            /// Fixed accounts. Tests compare their Id values against Current to tell which account
            /// the fake desktop reports.
            /// </summary>
            internal readonly Account Source = new Account { Id = "source", Email = "source@example.com" };
            internal readonly Account Target = new Account { Id = "target", Email = "target@example.com" };
            /// <summary>
            /// Returned by ReadCurrentId. Tests change it to simulate a completed switch or a
            /// manual account change.
            /// </summary>
            internal string Current = "source";
            /// <summary>
            /// Call counters bumped by the Interrupt, Start, Release and PrepareAfterRestore fakes.
            /// Expected values such as Preflights == 2 are read against them.
            /// </summary>
            internal int Interrupts;
            internal int Starts;
            internal int Releases;
            internal int Preflights;

            internal Fixture() {
                // The "N" format gives 32 hex digits without hyphens, which keeps the folder name
                // plain.
                Root = Path.Combine(Path.GetTempPath(), "CodexAccountSwitcher-continuation-flow-" + Guid.NewGuid().ToString("N"));
                Files.PrivateDirectory(Root);
                // Both workflows in a restart test are built over this one store, which is how
                // state survives the simulated restart.
                Store = new ContinuationTicketStore(Root, Root);
                // Capture hands back this same instance, so a test that edits its fields after a
                // first observation changes what the next capture reports. The default
                // "inProgress" status makes handoff tests go through Interrupt; quota tests set
                // "failed" instead.
                Checkpoint = new DesktopContinuationCheckpoint {
                    SessionId = Guid.NewGuid().ToString("N"),
                    Generation = 1,
                    ThreadId = Guid.NewGuid().ToString(),
                    TurnId = "original-turn",
                    Home = Root,
                    Cwd = Root,
                    RolloutPath = Path.Combine(Root, "sessions", "synthetic-rollout.jsonl"),
                    Model = "fixture-model",
                    FrontendContextJson = ContinuationAdmission.ProjectFrontendContext(new Dictionary<string, object>(), null),
                    ModelProvider = "fixture",
                    OriginalTurnStatus = "inProgress",
                    PermissionsJson = "{\"approvalPolicy\":\"never\",\"approvalsReviewer\":\"user\",\"sandbox\":{\"type\":\"readOnly\",\"networkAccess\":false},\"permissions\":null}"
                };
                // Default fakes succeed immediately and count calls. Tests replace single members
                // to inject a throw or an ordering check.
                Operations = new DesktopContinuationOperations {
                    Enabled = () => true,
                    ReadCurrentId = () => Current,
                    Capture = _ => Task.FromResult<DesktopContinuationCheckpoint>(Checkpoint),
                    BindRestore = (_, __, ___) => Task.FromResult(0),
                    Interrupt = (_, __) => { Interrupts++; return Task.FromResult(0); },
                    WaitStopped = (_, __) => Task.FromResult(0),
                    PrepareAfterRestore = (cp, target, _) => { Preflights++; return Task.FromResult(cp); },
                    Open = (_, __) => Task.FromResult(0),
                    Start = (_, operation, __) => {
                        // Fails the run if the packet goes out before the ticket is durably marked
                        // "Sending". A crash between the two steps therefore always leaves
                        // evidence of a possible send.
                        Check(Store.Read(operation).State == "Sending", "The packet preceded the durable send reservation.");
                        Starts++;
                        // Returns a fixed id for the new turn.
                        return Task.FromResult("continued-turn");
                    },
                    Release = (_, __, ___) => { Releases++; return Task.FromResult(0); }
                };
            }

            /// <summary>
            /// Each call yields a fresh workflow with no in-memory state. Calling it twice models a
            /// switcher restart.
            /// </summary>
            internal DesktopContinuationWorkflow Workflow() { return new DesktopContinuationWorkflow(Store, Operations); }

            /// <summary>
            /// The order matters: quiesce first, then flip Current, then report the applied
            /// account. This way ReadCurrentId already returns Target when the workflow checks it.
            /// </summary>
            internal void Commit(DesktopContinuationWorkflow workflow) {
                workflow.MarkQuiesced();
                Current = Target.Id;
                workflow.MarkAccountApplied(Target);
            }

            /// <summary>
            /// Refuses to delete unless Root sits directly under the system temp path, compared
            /// case-insensitively with trailing backslashes trimmed. The reparse-point call also
            /// runs before the recursive Directory.Delete, so a bad root throws before anything is
            /// removed.
            /// </summary>
            public void Dispose() {
                string parent = Path.GetDirectoryName(Path.GetFullPath(Root));
                string normalizedParent = parent.TrimEnd('\\');
                Check(string.Equals(normalizedParent, Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase), "Unexpected cleanup root.");
                ManagedBridge.EnsureNoReparsePoint(Root);
                Directory.Delete(Root, true);
            }
        }

        /// <summary>
        /// Throws a plain Exception, so a failed check inside a fake propagates out of whatever
        /// workflow call invoked it.
        /// </summary>
        private static void Check(bool value, string message) { if (!value) throw new Exception(message); }

        /// <summary>
        /// The callback receives a test name and a body. Each body creates and disposes its own
        /// Fixture, so tests share no state. The foreach loops below register one named test per
        /// value, and each body captures its own loop value.
        /// </summary>
        public static void Register(Action<string, Action> test) {
            test("Quota wait survives a switcher restart without binding stopping releasing or sending", () => {
                using (var fixture = new Fixture()) {
                    // A "failed" original turn is the only status the tests treat as eligible for
                    // a quota wait.
                    fixture.Checkpoint.OriginalTurnStatus = "failed";
                    int binds = 0, stoppedChecks = 0;
                    fixture.Operations.BindRestore = (cp, operation, token) => { binds++; return Task.FromResult(0); };
                    fixture.Operations.WaitStopped = (cp, token) => { stoppedChecks++; return Task.FromResult(0); };
                    DesktopContinuationWorkflow first = fixture.Workflow();
                    // Returns true when the wait is recorded against Source.
                    Check(first.ObserveQuotaWaitAsync(fixture.Source, CancellationToken.None).GetAwaiter().GetResult(),
                        "The quota failure was not retained.");
                    // A second workflow over the same store stands in for a restarted switcher.
                    DesktopContinuationWorkflow recovered = fixture.Workflow();
                    recovered.RecoverPendingAsync().GetAwaiter().GetResult();
                    // After recovery the wait must be rebuilt purely from the one pending ticket.
                    // Bind, WaitStopped, Interrupt, Start and Release must all stay at zero,
                    // because a wait alone may not touch the desktop.
                    Check(recovered.WaitingForQuotaSourceId == fixture.Source.Id && !recovered.HasHandoff &&
                        recovered.ObserveQuotaWaitAsync(fixture.Source, CancellationToken.None).GetAwaiter().GetResult() &&
                        fixture.Store.ReadPending().Count == 1 && binds == 0 && stoppedChecks == 0 &&
                        fixture.Interrupts == 0 && fixture.Starts == 0 && fixture.Releases == 0,
                        "A pure wait acquired desktop control, mutated the turn, or was not recoverable.");
                }
            });

            // Runs twice: same = true resets onto Source itself, false moves to the separate
            // Target account.
            foreach (bool same in new[] { false, true }) {
                test("Quota reset reuses one verified restart and sends once for " +
                    (same ? "the current account" : "a higher-priority account"), () => {
                    using (var fixture = new Fixture()) {
                        fixture.Checkpoint.OriginalTurnStatus = "failed";
                        bool prerequisites = false, revalidated = false;
                        // Records that the prerequisite step ran before any restore is bound.
                        fixture.Operations.BeforeInterrupt = (cp, token) => { prerequisites = true; return Task.FromResult(0); };
                        fixture.Operations.BindRestore = (cp, operation, token) => {
                            // The restore may be bound only after the prerequisite hook and the
                            // revalidation callback have both run. The ticket must still read
                            // "Captured" at that point.
                            Check(prerequisites && revalidated && fixture.Store.Read(operation).State == "Captured",
                                "Restore preceded the durable claim or fresh quota.");
                            return Task.FromResult(0);
                        };
                        DesktopContinuationWorkflow workflow = fixture.Workflow();
                        workflow.ObserveQuotaWaitAsync(fixture.Source, CancellationToken.None).GetAwaiter().GetResult();
                        Account target = same ? fixture.Source : fixture.Target;
                        // The callback passed here is the fresh quota check; setting revalidated
                        // lets BindRestore verify it came first.
                        workflow.PrepareQuotaResetAsync(fixture.Source, target,
                            _ => { revalidated = true; return Task.FromResult(0); }, CancellationToken.None).GetAwaiter().GetResult();
                        // The original turn already failed, so the reset must not interrupt it.
                        // The wait is consumed and turned into a handoff.
                        Check(workflow.WaitingForQuotaSourceId == null && workflow.HasHandoff && fixture.Interrupts == 0,
                            "Quota failure was interrupted or remained claimable.");
                        // Done inline rather than through Commit because the target varies between
                        // Source and Target.
                        workflow.MarkQuiesced();
                        fixture.Current = target.Id;
                        workflow.MarkAccountApplied(target);
                        Check(workflow.ContinueAsync(target, CancellationToken.None).GetAwaiter().GetResult() &&
                            fixture.Starts == 1 && fixture.Preflights == 2,
                            "The selected account did not complete one validated continuation.");
                        bool repeated = false;
                        // The same reset must be rejected once the ticket is consumed. Any
                        // exception counts, and the recovery record must read "Continued".
                        try { workflow.PrepareQuotaResetAsync(fixture.Source, target, null, CancellationToken.None).GetAwaiter().GetResult(); }
                        catch { repeated = true; }
                        Check(repeated && fixture.Starts == 1 &&
                            fixture.Store.ReadRecovery().Single().State == "Continued",
                            "The reset was processed twice.");
                    }
                });
            }

            // Only a failed turn becomes a wait. "none" replaces Capture with one returning null
            // to model an idle App.
            foreach (string capturedState in new[] { "inProgress", "interrupted", "completed", "none" }) {
                test("Quota wait does not capture " + capturedState + " turns", () => {
                    using (var fixture = new Fixture()) {
                        fixture.Checkpoint.OriginalTurnStatus = capturedState;
                        // Swapping Capture is needed because the status field alone cannot express
                        // a missing turn.
                        if (capturedState == "none") fixture.Operations.Capture = _ => Task.FromResult<DesktopContinuationCheckpoint>(null);
                        DesktopContinuationWorkflow workflow = fixture.Workflow();
                        // No recovery record may be written at all for these statuses.
                        Check(!workflow.ObserveQuotaWaitAsync(fixture.Source, CancellationToken.None).GetAwaiter().GetResult() &&
                            workflow.WaitingForQuotaSourceId == null && fixture.Store.ReadRecovery().Count == 0 &&
                            fixture.Starts == 0 && fixture.Interrupts == 0,
                            "An active manually stopped completed or missing turn became an automatic wait.");
                    }
                });
            }

            // Each variant edits one field of the shared checkpoint, or Current for "source",
            // between two observations. The second capture then disagrees with the stored ticket.
            foreach (string capturedChange in new[] { "turn", "thread", "generation", "model", "permissions", "source" })
                test("Quota waiting cancels when the original " + capturedChange + " changes", () => {
                using (var fixture = new Fixture()) {
                    fixture.Checkpoint.OriginalTurnStatus = "failed";
                    DesktopContinuationWorkflow workflow = fixture.Workflow();
                    workflow.ObserveQuotaWaitAsync(fixture.Source, CancellationToken.None).GetAwaiter().GetResult();
                    if (capturedChange == "turn") fixture.Checkpoint.TurnId = "manual-turn";
                    if (capturedChange == "thread") fixture.Checkpoint.ThreadId = Guid.NewGuid().ToString();
                    if (capturedChange == "generation") fixture.Checkpoint.Generation += 1;
                    if (capturedChange == "model") fixture.Checkpoint.Model = "another-model";
                    // A null PermissionsJson counts as a change just like a different value.
                    if (capturedChange == "permissions") fixture.Checkpoint.PermissionsJson = null;
                    if (capturedChange == "source") fixture.Current = "manual-account";
                    // The second observation must report no wait and mark the single ticket
                    // "Cancelled". Release stays zero because nothing had been bound yet.
                    Check(!workflow.ObserveQuotaWaitAsync(fixture.Source, CancellationToken.None).GetAwaiter().GetResult() &&
                        workflow.WaitingForQuotaSourceId == null &&
                        fixture.Store.ReadRecovery().Single().State == "Cancelled" &&
                        fixture.Releases == 0 && fixture.Starts == 0,
                        "A changed conversation or account retained an old automatic intent.");
                }
            });

            // BeforeInterrupt rewrites TurnId while the reset is waiting on prerequisites. This
            // simulates a manual turn starting in that window, so the recapture before claiming
            // must see a different turn.
            test("Quota wait recaptures the exact terminal turn after waiting and before claiming", () => {
                using (var fixture = new Fixture()) {
                    fixture.Checkpoint.OriginalTurnStatus = "failed";
                    int binds = 0;
                    fixture.Operations.BeforeInterrupt = (cp, token) => {
                        fixture.Checkpoint.TurnId = "new-manual-turn";
                        return Task.FromResult(0);
                    };
                    fixture.Operations.BindRestore = (cp, operation, token) => { binds++; return Task.FromResult(0); };
                    DesktopContinuationWorkflow workflow = fixture.Workflow();
                    workflow.ObserveQuotaWaitAsync(fixture.Source, CancellationToken.None).GetAwaiter().GetResult();
                    bool cancelled = false;
                    // Expected to throw UserError. Other exception types escape and fail the test.
                    try { workflow.PrepareQuotaResetAsync(fixture.Source, fixture.Target, _ => Task.FromResult(0), CancellationToken.None).GetAwaiter().GetResult(); }
                    catch (UserError) { cancelled = true; }
                    // Zero binds and a "Cancelled" ticket show the claim never happened.
                    Check(cancelled && binds == 0 && fixture.Starts == 0 && workflow.WaitingForQuotaSourceId == null &&
                        fixture.Store.ReadRecovery().Single().State == "Cancelled",
                        "A manual turn that appeared during the prerequisite wait was resumed automatically.");
                }
            });

            test("Disabling automatic continuation cancels an unclaimed quota wait without contacting the App", () => {
                using (var fixture = new Fixture()) {
                    fixture.Checkpoint.OriginalTurnStatus = "failed";
                    DesktopContinuationWorkflow workflow = fixture.Workflow();
                    workflow.ObserveQuotaWaitAsync(fixture.Source, CancellationToken.None).GetAwaiter().GetResult();
                    // Flipping the setting after the wait is recorded makes the next observation
                    // cancel it.
                    fixture.Operations.Enabled = () => false;
                    // Releases == 0 confirms the App was not contacted for a wait that never bound
                    // anything.
                    Check(!workflow.ObserveQuotaWaitAsync(fixture.Source, CancellationToken.None).GetAwaiter().GetResult() &&
                        workflow.WaitingForQuotaSourceId == null && fixture.Releases == 0 &&
                        fixture.Starts == 0 && fixture.Store.ReadRecovery().Single().State == "Cancelled",
                        "Disabling left a hidden automatic wait.");
                }
            });

            test("A quota claim interrupted before binding is never restored as an automatic wait", () => {
                using (var fixture = new Fixture()) {
                    fixture.Checkpoint.OriginalTurnStatus = "failed";
                    DesktopContinuationWorkflow workflow = fixture.Workflow();
                    workflow.ObserveQuotaWaitAsync(fixture.Source, CancellationToken.None).GetAwaiter().GetResult();
                    // The store's own claim is called directly to model a claim committed just
                    // before a crash.
                    ContinuationTicket ticket = fixture.Store.ReadPending().Single();
                    Check(fixture.Store.ClaimQuotaWait(ticket, fixture.Source.Id), "Could not model a committed claim.");
                    DesktopContinuationWorkflow recovered = fixture.Workflow();
                    recovered.RecoverPendingAsync().GetAwaiter().GetResult();
                    // Recovery must not rebuild the wait. The claimed ticket becomes
                    // "NeedsAttention" instead, and Start stays at zero.
                    Check(recovered.WaitingForQuotaSourceId == null && fixture.Starts == 0 &&
                        fixture.Store.ReadPending().Single().State == "NeedsAttention",
                        "A crash after claiming reconstructed an automatic send.");
                }
            });

            test("A same-account quota continuation with a lost acknowledgement never becomes a wait again", () => {
                using (var fixture = new Fixture()) {
                    fixture.Checkpoint.OriginalTurnStatus = "failed";
                    // Counts the start and then throws, so the packet may or may not have reached
                    // the App. The outcome is unknowable from the switcher's side.
                    fixture.Operations.Start = (cp, operation, token) => {
                        fixture.Starts++;
                        throw new IOException("Synthetic lost same-account reply.");
                    };
                    DesktopContinuationWorkflow first = fixture.Workflow();
                    first.ObserveQuotaWaitAsync(fixture.Source, CancellationToken.None).GetAwaiter().GetResult();
                    // Source is both origin and target here, the same-account reset path.
                    first.PrepareQuotaResetAsync(fixture.Source, fixture.Source, _ => Task.FromResult(0), CancellationToken.None).GetAwaiter().GetResult();
                    first.MarkQuiesced();
                    first.MarkAccountApplied(fixture.Source);
                    try { first.ContinueAsync(fixture.Source, CancellationToken.None).GetAwaiter().GetResult(); }
                    catch (IOException) { }
                    DesktopContinuationWorkflow recovered = fixture.Workflow();
                    bool cancelled = false;
                    // A fresh workflow observing the same source must raise UserError rather than
                    // reopen the wait. The ticket is left "NeedsAttention".
                    try { recovered.ObserveQuotaWaitAsync(fixture.Source, CancellationToken.None).GetAwaiter().GetResult(); }
                    catch (UserError) { cancelled = true; }
                    Check(cancelled && fixture.Starts == 1 && recovered.WaitingForQuotaSourceId == null &&
                        fixture.Store.ReadPending().Single().State == "NeedsAttention",
                        "An uncertain same-account send was recreated as a reset wait.");
                }
            });

            test("Desktop handoff revalidates quota after other runtimes finish and before Stop", () => {
                using (var fixture = new Fixture()) {
                    bool ready = false, checkedQuota = false, bound = false;
                    // Marks that other runtimes have finished; the revalidation callback asserts
                    // this happened first.
                    fixture.Operations.BeforeInterrupt = (cp, token) => { ready = true; return Task.FromResult(0); };
                    fixture.Operations.BindRestore = (cp, operation, token) => {
                        Check(checkedQuota, "Restore was bound before revalidation.");
                        bound = true;
                        return Task.FromResult(0);
                    };
                    DesktopContinuationWorkflow workflow = fixture.Workflow();
                    bool refused = false;
                    try {
                        // This overload takes a quota revalidation callback. Throwing UserError
                        // from it models the quota changing during the wait.
                        workflow.PrepareAsync(fixture.Source, fixture.Target, _ => {
                            Check(ready, "Quota was checked before waiting ended.");
                            checkedQuota = true;
                            throw new UserError("Synthetic quota reset while waiting.");
                        }, CancellationToken.None).GetAwaiter().GetResult();
                    } catch (UserError) { refused = true; }
                    // Refusal must leave the original turn running: no interrupt, no bound
                    // restore, and Current still on Source.
                    Check(refused && checkedQuota && !bound &&
                        fixture.Interrupts == 0 && fixture.Starts == 0 && fixture.Current == fixture.Source.Id,
                        "A changed quota still interrupted the original turn or bound a restore.");
                }
            });

            test("Desktop handoff startup bounds old reservation cleanup and never reconstructs sends", () => {
                using (var fixture = new Fixture()) {
                    // Creates six tickets for distinct threads and turns, old-turn-0 through
                    // old-turn-5, in that order.
                    for (int index = 0; index < 6; index++) {
                        fixture.Checkpoint.ThreadId = Guid.NewGuid().ToString();
                        fixture.Checkpoint.TurnId = "old-turn-" + index;
                        fixture.Store.Create(fixture.Source.Id, fixture.Target.Id, fixture.Checkpoint);
                    }
                    var released = new List<string>();
                    fixture.Operations.Release = (cp, operation, token) => { released.Add(cp.TurnId); return Task.FromResult(0); };
                    DesktopContinuationWorkflow workflow = fixture.Workflow();
                    workflow.RecoverPendingAsync().GetAwaiter().GetResult();
                    // Recovery releases only the four newest, newest first: old-turn-5, 4, 3, 2.
                    // Old-turn-0 and 1 are never released.
                    Check(released.Count == 4 && released[0] == "old-turn-5" && released[3] == "old-turn-2",
                        "Startup did not bound cleanup to the newest reservations.");
                    // Every ticket, released or not, must end up "NeedsAttention" so none is
                    // retried.
                    Check(fixture.Starts == 0 && fixture.Store.ReadPending().All(item => item.State == "NeedsAttention"),
                        "Startup reconstructed a send or left old tickets retryable.");
                }
            });

            test("Desktop handoff reserves one send after fresh account UI and backend checks", () => {
                using (var fixture = new Fixture()) {
                    DesktopContinuationWorkflow workflow = fixture.Workflow();
                    // The overload without a callback. With the default "inProgress" status,
                    // exactly one Interrupt is expected and no Start.
                    workflow.PrepareAsync(fixture.Source, fixture.Target, CancellationToken.None).GetAwaiter().GetResult();
                    Check(fixture.Interrupts == 1 && fixture.Starts == 0, "Prepare sent continuation before switching.");
                    fixture.Commit(workflow);
                    Check(workflow.ContinueAsync(fixture.Target, CancellationToken.None).GetAwaiter().GetResult(), "Continuation was not sent.");
                    IList<ContinuationTicket> tickets = fixture.Store.ReadPending();
                    // A successful continuation leaves no pending ticket, which shows the final
                    // acknowledgement was stored.
                    Check(fixture.Preflights == 2 && fixture.Starts == 1 && tickets.Count == 0,
                        "Fresh checks or final durable acknowledgement were missing.");
                    bool repeated = false;
                    // A second ContinueAsync must throw, so a repeated completion cannot start
                    // another turn.
                    try { workflow.ContinueAsync(fixture.Target, CancellationToken.None).GetAwaiter().GetResult(); }
                    catch { repeated = true; }
                    Check(repeated && fixture.Starts == 1, "A repeated completion started another turn.");
                }
            });

            test("Desktop handoff reconciles a quota failure racing Stop without retrying a mutation", () => {
                using (var fixture = new Fixture()) {
                    // Interrupt fails, but the default WaitStopped still reports the turn stopped.
                    // The handoff proceeds with one Stop and one Start.
                    fixture.Operations.Interrupt = (cp, token) => {
                        fixture.Interrupts++;
                        throw new UserError("The exact turn already ended for quota.");
                    };
                    DesktopContinuationWorkflow workflow = fixture.Workflow();
                    workflow.PrepareAsync(fixture.Source, fixture.Target, CancellationToken.None).GetAwaiter().GetResult();
                    fixture.Commit(workflow);
                    workflow.ContinueAsync(fixture.Target, CancellationToken.None).GetAwaiter().GetResult();
                    Check(fixture.Interrupts == 1 && fixture.Starts == 1,
                        "A confirmed quota failure repeated Stop or lost its one continuation.");
                }
                using (var fixture = new Fixture()) {
                    fixture.Operations.Interrupt = (cp, token) => {
                        fixture.Interrupts++;
                        throw new UserError("Synthetic Stop failure.");
                    };
                    // WaitStopped also fails, so nothing proves the turn ended. PrepareAsync is
                    // expected to surface a UserError and leave Current on Source.
                    fixture.Operations.WaitStopped = (cp, token) =>
                        throw new IOException("The backend did not establish the exact terminal turn.");
                    DesktopContinuationWorkflow workflow = fixture.Workflow();
                    bool refused = false;
                    try { workflow.PrepareAsync(fixture.Source, fixture.Target, CancellationToken.None).GetAwaiter().GetResult(); }
                    catch (UserError) { refused = true; }
                    Check(refused && fixture.Interrupts == 1 && fixture.Starts == 0 && fixture.Current == fixture.Source.Id,
                        "A Stop failure without authoritative evidence advanced the handoff.");
                }
            });

            test("Desktop handoff never retries a lost continuation acknowledgement after reopening", () => {
                using (var fixture = new Fixture()) {
                    // Counts and then throws, modelling a lost reply after a possible send.
                    fixture.Operations.Start = (cp, operation, token) => {
                        fixture.Starts++;
                        throw new IOException("Synthetic lost acknowledgement after a possible send.");
                    };
                    DesktopContinuationWorkflow first = fixture.Workflow();
                    first.PrepareAsync(fixture.Source, fixture.Target, CancellationToken.None).GetAwaiter().GetResult();
                    fixture.Commit(first);
                    try { first.ContinueAsync(fixture.Target, CancellationToken.None).GetAwaiter().GetResult(); }
                    catch (IOException) { }
                    // The uncertain send must end as "NeedsAttention" rather than a retryable
                    // state.
                    Check(fixture.Starts == 1 && fixture.Store.ReadPending().Single().State == "NeedsAttention",
                        "The uncertain send became retryable.");
                    // Current is set back to Source so the reopened workflow sees the original
                    // situation, and its PrepareAsync is still expected to throw.
                    fixture.Current = fixture.Source.Id;
                    DesktopContinuationWorkflow reopened = fixture.Workflow();
                    bool repeated = false;
                    try { reopened.PrepareAsync(fixture.Source, fixture.Target, CancellationToken.None).GetAwaiter().GetResult(); }
                    catch { repeated = true; }
                    Check(repeated && fixture.Starts == 1, "A restart repeated the same original turn.");
                }
            });

            test("Desktop handoff retains a completed send when cleanup fails and releases it after reopening", () => {
                using (var fixture = new Fixture()) {
                    // Release always fails here, so cleanup after a confirmed send cannot finish
                    // in the first run.
                    fixture.Operations.Release = (cp, operation, token) => {
                        fixture.Releases++;
                        throw new IOException("Synthetic lost release acknowledgement.");
                    };
                    DesktopContinuationWorkflow first = fixture.Workflow();
                    first.PrepareAsync(fixture.Source, fixture.Target, CancellationToken.None).GetAwaiter().GetResult();
                    fixture.Commit(first);
                    bool cleanupFailed = false;
                    try { first.ContinueAsync(fixture.Target, CancellationToken.None).GetAwaiter().GetResult(); }
                    catch (IOException) { cleanupFailed = true; }
                    // ContinueAsync surfaces the IOException, yet the pending list is already
                    // empty. The status message must keep the phrase checked here.
                    Check(cleanupFailed && fixture.Starts == 1 && fixture.Store.ReadPending().Count == 0 &&
                        first.StatusMessage.Contains("已送出一次"),
                        "A failed cleanup erased a confirmed send or silently claimed normal control.");
                    // Release succeeds from now on; the reopened workflow's recovery gives the
                    // second of the two release calls.
                    fixture.Operations.Release = (cp, operation, token) => { fixture.Releases++; return Task.FromResult(0); };
                    DesktopContinuationWorkflow reopened = fixture.Workflow();
                    reopened.RecoverPendingAsync().GetAwaiter().GetResult();
                    Check(fixture.Releases == 2 && fixture.Starts == 1,
                        "Reopening did not release the completed reservation without sending again.");
                }
            });

            test("Desktop handoff refuses a changed target account before any continuation packet", () => {
                using (var fixture = new Fixture()) {
                    DesktopContinuationWorkflow workflow = fixture.Workflow();
                    workflow.PrepareAsync(fixture.Source, fixture.Target, CancellationToken.None).GetAwaiter().GetResult();
                    fixture.Commit(workflow);
                    // The account changes after Commit, so ContinueAsync must refuse before any
                    // packet.
                    fixture.Current = "another-account";
                    bool refused = false;
                    try { workflow.ContinueAsync(fixture.Target, CancellationToken.None).GetAwaiter().GetResult(); }
                    catch { refused = true; }
                    Check(refused && fixture.Starts == 0, "A different account received the continuation.");
                    // Cancelling releases the UI barrier exactly once.
                    workflow.CancelAsync().GetAwaiter().GetResult();
                    Check(fixture.Releases == 1, "The UI admission barrier was not released.");
                }
            });

            test("Desktop handoff does not interrupt an already failed quota turn or send for an idle App", () => {
                using (var fixture = new Fixture()) {
                    // Already failed, so PrepareAsync builds a handoff without interrupting.
                    fixture.Checkpoint.OriginalTurnStatus = "failed";
                    DesktopContinuationWorkflow workflow = fixture.Workflow();
                    workflow.PrepareAsync(fixture.Source, fixture.Target, CancellationToken.None).GetAwaiter().GetResult();
                    Check(fixture.Interrupts == 0 && workflow.HasHandoff && fixture.Starts == 0,
                        "A completed quota failure was interrupted again.");
                }
                using (var fixture = new Fixture()) {
                    // No captured turn: no handoff, and ContinueAsync returns false instead of
                    // sending.
                    fixture.Operations.Capture = _ => Task.FromResult<DesktopContinuationCheckpoint>(null);
                    DesktopContinuationWorkflow empty = fixture.Workflow();
                    empty.PrepareAsync(fixture.Source, fixture.Target, CancellationToken.None).GetAwaiter().GetResult();
                    Check(!empty.HasHandoff && fixture.Interrupts == 0 &&
                        !empty.ContinueAsync(fixture.Target, CancellationToken.None).GetAwaiter().GetResult(),
                        "An idle App received an unsolicited message.");
                }
            });

            test("Desktop handoff cancellation after restoring never sends and releases the UI gate", () => {
                using (var fixture = new Fixture())
                using (var cancellation = new CancellationTokenSource()) {
                    DesktopContinuationWorkflow workflow = fixture.Workflow();
                    workflow.PrepareAsync(fixture.Source, fixture.Target, cancellation.Token).GetAwaiter().GetResult();
                    fixture.Commit(workflow);
                    // Cancelled after Commit, so the cancellation lands at ContinueAsync, which
                    // must throw OperationCanceledException before Start.
                    cancellation.Cancel();
                    bool cancelled = false;
                    try { workflow.ContinueAsync(fixture.Target, cancellation.Token).GetAwaiter().GetResult(); }
                    catch (OperationCanceledException) { cancelled = true; }
                    // CancelAsync afterwards must still release the gate once.
                    workflow.CancelAsync().GetAwaiter().GetResult();
                    Check(cancelled && fixture.Starts == 0 && fixture.Releases == 1, "A stopped monitor still sent continuation.");
                }
            });
        }
    }
}
