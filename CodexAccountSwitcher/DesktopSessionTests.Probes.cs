/*
 * Test fixtures for DesktopSessionTransaction, DesktopRuntimeHost, DesktopSessionClient and
 * DesktopFirstEnableWaiter, written as small classes whose methods are passed as delegates to the
 * code under test. Each fixture keeps counters such as reads, validations, launched or attempts,
 * which the tests inspect afterward. Several fixtures share a signal or cancellation holder, so
 * one callback can unblock or cancel another. The lock-holding fixtures take the same monitor the
 * production code uses and block on a ManualResetEventSlim, so another thread sees the contended
 * state until the test releases it. SocketScenario runs against launched fixture processes and
 * checks exit evidence end to end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher
{
    public static partial class DesktopSessionTests
    {
        private sealed partial class Harness
        {
            /// <summary>
            /// The transaction under test. The constructor replaces all its hooks, so the counters
            /// record every callback.
            /// </summary>
            internal readonly DesktopSessionTransaction Session = new DesktopSessionTransaction();
            /// <summary>
            /// Enabled and Gone are read through lambdas on each call, so a test can flip them
            /// after construction and the session sees the new value. Connected is only consulted
            /// by Close.
            /// </summary>
            internal bool Enabled = true, Connected = true, Gone = true;
            internal Harness(params Member[] members)
            {
                Session.Enabled = () => Enabled;
                Session.AppGone = () => Gone;
                // Counts each call and reports either a refusal with no exit code or a success
                // carrying ExitCode. For example, Refuse false with ExitCode 0 yields Success
                // true, Refused false and ExitCode 0.
                Session.Shutdown = delegate {
                    Shutdowns++;
                    return new DesktopShutdownResult { Success = !Refuse, Refused = Refuse,
                        ExitCode = Refuse ? (int?)null : ExitCode };
                };
                Session.Freeze = delegate { Freezes++; };
                Session.Unfreeze = delegate { Unfreezes++; };
                Session.Persist = delegate { Writes++; };
                // Members are admitted in argument order after all hooks are wired, and any failed
                // admission aborts fixture construction through Check.
                foreach (Member member in members)
                    Check(Session.Admit(member), "Fixture member admission failed.");
            }
            internal bool Close()
            {
                // Quiesce receives a callback that reads the current Connected field, so a test
                // can change connectivity between calls.
                return Session.Quiesce(delegate { return Connected; });
            }
        }

        /// <summary>
        /// Adds replies from all three reply paths into one total. transaction is the session whose
        /// admission the fixtures contend for.
        /// </summary>
        private sealed class FrontendReplies
        {
            public DesktopSessionTransaction transaction;
            public int replies;
            public void OnReply(object id) { replies++; }
            public void OnRetryReply(object id) { replies++; }
            public void OnLastReply(object id) { replies++; }
        }

        private sealed class HeldSignal
        {
            public System.Threading.ManualResetEventSlim held;
        }

        private sealed class AdmissionHolder
        {
            public HeldSignal signal;
            public FrontendReplies frontend;
            public System.Threading.ManualResetEventSlim release;
            /// <summary>
            /// Takes the transaction's Admission monitor, marks the transaction frozen, signals
            /// held, then keeps the lock until release is set, so other threads meet a frozen
            /// session whose admission is held. The finally exits the monitor only if Enter
            /// actually succeeded.
            /// </summary>
            public void Hold()
            {
                bool entered = false;
                object sync = default(object);
                try
                {
                    // Assigning sync inside the Enter call makes the finally exit exactly the
                    // object that was locked.
                    System.Threading.Monitor.Enter(sync = frontend.transaction.Admission, ref entered);
                    frontend.transaction.Frozen = true;
                    // held is set only after Frozen is true, so a waiting test knows the frozen
                    // state is already in place when it sends its request.
                    signal.held.Set();
                    // Waits without a timeout, so the Admission lock stays held until the test
                    // sets release.
                    release.Wait();
                }
                finally { if (entered) System.Threading.Monitor.Exit(sync); }
            }
        }

        private sealed class FrozenRequest
        {
            public AdmissionHolder holder;
            public HeldSignal signal;
            public FrontendReplies frontend;
            public System.Collections.Generic.Dictionary<string, object> request;
            /// <summary>
            /// Returns true when frontend admission refuses the request. The reply callback must
            /// receive the original "ordinary-read" id. The counter is shared with other fixture
            /// code, so it is incremented atomically.
            /// </summary>
            public bool RejectWhileFrozen()
            {
                return !DesktopRuntimeHost.EnterFrontendAdmission(frontend.transaction, request,
                    delegate(object id) {
                        Check(object.Equals(id, "ordinary-read"),
                            "The frozen reply changed request identity.");
                        System.Threading.Interlocked.Increment(ref frontend.replies);
                    });
            }
        }

        /// <summary>
        /// Drives continuation navigation claims with a caller-set clock. All three claim methods
        /// claim the same operation for the same app process, so only call order separates the
        /// first claim from repeats.
        /// </summary>
        private sealed class ContinuationFixture
        {
            public long now;
            public DesktopProcessIdentity app;
            public DesktopContinuationNavigationClaims claims;
            public string operation;
            public int readinessClaims;
            public Account target;
            public long Now() { return now; }
            /// <summary>
            /// Counts how often readiness asked for a claim; the second and third claims are not
            /// counted.
            /// </summary>
            public bool ClaimReadiness(CancellationToken token)
            {
                readinessClaims++;
                return claims.TryClaim(operation, app);
            }
            public bool ClaimSecond(CancellationToken token) { return claims.TryClaim(operation, app); }
            public bool ClaimThird(CancellationToken token) { return claims.TryClaim(operation, app); }
            /// <summary>
            /// Each Require method passes the target with one field changed: a different id, a
            /// different email, or the same email upper-cased. This lets tests check how
            /// RequireContinuationTarget compares each field.
            /// </summary>
            public void RequireOtherId() { DesktopRuntimeHost.RequireContinuationTarget(target, "different-target", target.Email); }
            public void RequireOtherEmail() { DesktopRuntimeHost.RequireContinuationTarget(target, target.Id, "different@example.com"); }
            public void RequireUpperCaseEmail() { DesktopRuntimeHost.RequireContinuationTarget(
                target, target.Id, target.Email.ToUpperInvariant()); }
        }

        /// <summary>
        /// Settable clock: tests assign now directly and pass Now as the time source.
        /// </summary>
        private sealed class FixtureClock
        {
            public long now;
            public long Now() { return now; }
        }

        /// <summary>
        /// Simulates a two-member group shutdown that shares one 90000 budget on a fake clock. Each
        /// commit advances now to spend part of that budget.
        /// </summary>
        private sealed class GroupCommit
        {
            public long now;
            public BoundedMember first;
            public BoundedMember second;
            public long Now() { return now; }
            public System.Collections.Generic.Dictionary<string, object> CommitFirst(
                System.Func<bool> allowed, int budget)
            {
                // The first commit is valid only after both members prepared exactly once, and it
                // must see the full 90000 budget.
                Check(first.PrepareCalls == 1 && second.PrepareCalls == 1 && budget == 90000,
                    "A runtime was committed before the entire group prepared or without its initial shared budget.");
                // Spends 60000 of the 90000, leaving 30000 for the second member.
                now += 60000;
                return first.Commit();
            }
            public System.Collections.Generic.Dictionary<string, object> CommitSecond(
                System.Func<bool> allowed, int budget)
            {
                // The second commit must get the remaining 30000 rather than a fresh 90000, and
                // the deadline must still be open when it starts.
                Check(budget == 30000 && allowed(),
                    "A later member received a new rather than remaining shutdown budget.");
                second.CommitCalls++;
                // Advancing by 30001 puts the clock one unit past the shared deadline (60000 +
                // 30001 = 90001 > 90000), so allowed() must now report false.
                now += 30001;
                Check(!allowed(), "The group deadline was not observed during confirmation.");
                // Returns known and idle as false but eofCommitted as true, so the caller gets an
                // EOF commit that is reported after the deadline has passed.
                return new Dictionary<string, object> {
                    { "known", false }, { "idle", false }, { "eofCommitted", true } };
            }
        }

        /// <summary>
        /// State shared by the status query threads. controlGate is the monitor that serializes
        /// control calls, and reads and mutations count which kind of call got through.
        /// </summary>
        private sealed class StatusQueryState
        {
            public DesktopStatusQuery<int> query;
            public object controlGate;
            public int reads;
            public int mutations;
        }

        private sealed class StatusEntered
        {
            public System.Threading.ManualResetEventSlim entered;
        }

        private sealed class StatusControl
        {
            public StatusEntered signal;
            public StatusQueryState state;
            public System.Threading.ManualResetEventSlim release;
            /// <summary>
            /// Serializes every control call on controlGate. A "status" call counts a read, signals
            /// entered, then blocks inside the lock for up to 3000 ms until released, and returns
            /// 44. Any other method counts a mutation and returns 45, so a mutation can proceed
            /// only after the status read leaves the gate.
            /// </summary>
            public int Control(string method)
            {
                bool entered = false;
                object sync = default(object);
                try
                {
                    System.Threading.Monitor.Enter(sync = state.controlGate, ref entered);
                    if (method == "status")
                    {
                        System.Threading.Interlocked.Increment(ref state.reads);
                        signal.entered.Set();
                        // Fails if the test does not set release within 3 s; until then the gate
                        // stays held.
                        Check(release.Wait(3000), "The overlapping status query was not released.");
                        return 44;
                    }
                    System.Threading.Interlocked.Increment(ref state.mutations);
                    return 45;
                }
                finally { if (entered) System.Threading.Monitor.Exit(sync); }
            }
        }

        /// <summary>
        /// ReadStatus calls control directly, while ExecuteAsync routes a method through
        /// DesktopStatusQuery on a thread-pool task, so overlapping reads and mutations can be
        /// compared.
        /// </summary>
        private sealed class StatusReaders
        {
            public StatusControl gate;
            public StatusEntered signal;
            public StatusQueryState state;
            public System.Func<string, int> control;
            public int ReadStatus()
            {
                return control("status");
            }
            public Task<int> ExecuteAsync(string method)
            {
                // Task.Run lets the query run alongside the caller, which can then wait on the
                // entered signal.
                return Task.Run(() => state.query.Execute(method, control));
            }
        }

        /// <summary>
        /// Launch guard that always fails: each validation counts the attempt and throws an
        /// IOException, so tests can count validations and observe the failure from Open.
        /// </summary>
        private sealed class RejectingGuard
        {
            public int validations;
            public DesktopSessionClient client;
            public DesktopPackageTarget Validate(string exe)
            {
                validations++;
                throw new System.IO.IOException("Fixture launch guard.");
            }
            public void Open()
            {
                // Blocks on the async open with GetAwaiter().GetResult(), so an exception surfaces
                // directly rather than wrapped in an AggregateException.
                client.OpenManagedAsync("synthetic-app", null, CancellationToken.None, null).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Lets the recovery fixture cancel whichever token source the test assigns.
        /// </summary>
        private sealed class CancellationHolder
        {
            public CancellationTokenSource cancellation;
        }

        /// <summary>
        /// Scripts first-enable recovery. Inspect reports one desktop blocker until two recovery
        /// attempts have run, Recover succeeds only on its second call, and Report cancels once the
        /// exit report arrives.
        /// </summary>
        private sealed class FirstEnableRecoveryFixture
        {
            public CancellationHolder holder;
            public int attempts;
            public List<string> reports;
            public List<ProcessBlocker> Inspect()
            {
                // Trace: attempt 1 returns false with attempts at 1, so Inspect is still blocked.
                // Attempt 2 returns true with attempts at 2, and Inspect then returns an empty
                // list.
                if (attempts >= 2)
                    return new List<ProcessBlocker>();
                return new List<ProcessBlocker> { FirstEnableDesktop(48602) };
            }
            public void Report(string message)
            {
                reports.Add(message);
                // Only a report starting with this exact ordinal prefix cancels. Other messages
                // are recorded without cancelling.
                if (message.StartsWith("相關程序已退出", StringComparison.Ordinal))
                    holder.cancellation.Cancel();
            }
            public Task<bool> Recover(CancellationToken token)
            {
                // Checking the token first means a recovery call made after cancellation throws
                // instead of counting an attempt.
                token.ThrowIfCancellationRequested();
                return Task.FromResult(++attempts == 2);
            }
        }

        /// <summary>
        /// Open path with no blockers and a valid target. inspections and validations show which
        /// checks OpenManagedAsync ran.
        /// </summary>
        private sealed class QuietOpenFixture
        {
            public int inspections;
            public int validations;
            public DesktopSessionClient client;
            public List<ProcessBlocker> Inspect()
            {
                inspections++;
                return new List<ProcessBlocker>();
            }
            public DesktopPackageTarget Validate(string exe)
            {
                validations++;
                return new DesktopPackageTarget();
            }
            public void Open()
            {
                client.OpenManagedAsync("synthetic-app", null, CancellationToken.None, null).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Counts validations and progress reports for an open whose validation always succeeds.
        /// </summary>
        private sealed class OpenCounters
        {
            public int validations;
            public int reports;
            public DesktopPackageTarget Validate(string exe)
            {
                validations++;
                return new DesktopPackageTarget();
            }
            public void Report(string text) { reports++; }
        }

        private sealed class ExplicitCancellation
        {
            public CancellationTokenSource cancellation;
        }

        /// <summary>
        /// Inspect always reports a blocker, Validate insists the launch target is unchanged, and
        /// any report cancels the run. The counters therefore show how far the explicit open got
        /// before cancellation.
        /// </summary>
        private sealed class ExplicitOpenFixture
        {
            public ExplicitCancellation holder;
            public int inspections;
            public int validations;
            public List<string> reports;
            public List<ProcessBlocker> Inspect()
            {
                inspections++;
                return new List<ProcessBlocker> { FirstEnableDesktop(48602) };
            }
            public DesktopPackageTarget Validate(string exe)
            {
                validations++;
                // The exe passed to validation must be the same "synthetic-app" name that was
                // given to the open.
                Check(exe == "synthetic-app", "The explicit open changed its launch target.");
                return new DesktopPackageTarget();
            }
            public void Report(string text)
            {
                reports.Add(text);
                // Cancels on every report; cancelling a source that is already cancelled has no
                // further effect.
                holder.cancellation.Cancel();
            }
        }

        /// <summary>
        /// Scripted exit probe: the first read reports a desktop blocker, the second a remaining
        /// CLI process, and later reads report none. Every read first checks that no launch was
        /// counted, so a launch before any later read fails that read.
        /// </summary>
        private sealed class AlienFollowUpProbe
        {
            public int reads;
            public int launched;
            public Task<List<ProcessBlocker>> Probe()
            {
                reads++;
                Check(launched == 0, "Launch preceded the prerequisite exit check.");
                if (reads == 1)
                    return Task.FromResult(new List<ProcessBlocker> { FirstEnableDesktop(48101) });
                if (reads == 2)
                    return Task.FromResult(new List<ProcessBlocker> { new ProcessBlocker {
                        Pid = 48102, Kind = "CLI", Name = "codex.exe", Description = "Fixture remaining desktop CLI"
                    } });
                return Task.FromResult(new List<ProcessBlocker>());
            }
        }

        /// <summary>
        /// Reports a blocker only on the first read, so a waiter sees the exit from the second read
        /// onward.
        /// </summary>
        private sealed class SingleExitProbe
        {
            public int reads;
            public Task<List<ProcessBlocker>> Probe()
            {
                return Task.FromResult(++reads == 1
                    ? new List<ProcessBlocker> { FirstEnableDesktop(48201) }
                    : new List<ProcessBlocker>());
            }
        }

        /// <summary>
        /// Blocked only on read 2 and empty otherwise, so one quiet read is not proof of exit. A
        /// launch counted while reads continue fails the check.
        /// </summary>
        private sealed class LateTargetProbe
        {
            public int reads;
            public int launched;
            public Task<List<ProcessBlocker>> Probe()
            {
                reads++;
                Check(launched == 0, "Launch happened inside a quiet interval.");
                return Task.FromResult(reads == 2
                    ? new List<ProcessBlocker> { FirstEnableDesktop(48301) }
                    : new List<ProcessBlocker>());
            }
        }

        /// <summary>
        /// The blocker never clears; every read is counted.
        /// </summary>
        private sealed class PersistentTargetProbe
        {
            public int reads;
            public Task<List<ProcessBlocker>> Probe()
            {
                reads++;
                return Task.FromResult(new List<ProcessBlocker> { FirstEnableDesktop(48401) });
            }
        }

        /// <summary>
        /// Cancels the token on any report. Paired with the persistent probe, it shows how a
        /// report-triggered cancellation ends a wait on a blocker that never clears.
        /// </summary>
        private sealed class ProbeCancellation
        {
            public PersistentTargetProbe probe;
            public CancellationTokenSource cancellation;
            public void Report(string text)
            {
                cancellation.Cancel();
            }
        }

        /// <summary>
        /// Runs the waiter against a blocker that never clears. launched is incremented only if
        /// WaitAsync returns normally, so it stays 0 whenever the wait throws.
        /// </summary>
        private sealed class StubbornTargetWait
        {
            public int reads;
            public int launched;
            public void Run()
            {
                // GetAwaiter().GetResult() blocks the calling thread and rethrows any failure from
                // the wait directly.
                DesktopFirstEnableWaiter.WaitAsync(delegate {
                    reads++;
                    return Task.FromResult(new List<ProcessBlocker> { FirstEnableDesktop(48501) });
                }, null, CancellationToken.None,
                    TimeSpan.FromMilliseconds(2), TimeSpan.FromMilliseconds(2),
                    TimeSpan.FromMilliseconds(60)).GetAwaiter().GetResult();
                launched++;
            }
        }

        /// <summary>
        /// Each probe read takes 35 ms, longer than the 10 ms timespan passed to the waiter. Tests
        /// use it to see how a slow read interacts with the wait limits and whether a launch
        /// follows.
        /// </summary>
        private sealed class SlowProbeWait
        {
            public int reads;
            public int launched;
            public void Run()
            {
                DesktopFirstEnableWaiter.WaitAsync(new Func<Task<List<ProcessBlocker>>>(SlowProbe), null,
                    CancellationToken.None,
                    TimeSpan.FromMilliseconds(1), TimeSpan.FromMilliseconds(1),
                    TimeSpan.FromMilliseconds(10)).GetAwaiter().GetResult();
                launched++;
            }
            public async Task<List<ProcessBlocker>> SlowProbe()
            {
                reads++;
                // ConfigureAwait(false) resumes on the thread pool, so the blocking GetResult in
                // Run cannot deadlock on a captured context.
                await Task.Delay(35).ConfigureAwait(false);
                return new List<ProcessBlocker>();
            }
        }

        /// <summary>
        /// Every probe read throws a UserError. launched counts only if the waiter returns anyway.
        /// </summary>
        private sealed class FailedProbeWait
        {
            public int reads;
            public int launched;
            public void Run()
            {
                DesktopFirstEnableWaiter.WaitAsync(delegate {
                    reads++;
                    throw new UserError("Fixture process metadata unavailable.");
                }, null, CancellationToken.None,
                    TimeSpan.FromMilliseconds(1), TimeSpan.FromMilliseconds(2),
                    TimeSpan.FromMilliseconds(60)).GetAwaiter().GetResult();
                launched++;
            }
        }

        /// <summary>
        /// Probe that is always quiet and counts its reads.
        /// </summary>
        private sealed class QuietProbe
        {
            public int reads;
            public Task<List<ProcessBlocker>> Probe()
            {
                reads++;
                return Task.FromResult(new List<ProcessBlocker>());
            }
        }

        private sealed partial class SocketScenario
        {
            public string app;
            public string backend;

            /// <summary>
            /// Against the "desktop-handshake" fixture, the member must be connected,
            /// transport-ready and quiet, and able to prepare. After Unprepare it must still have
            /// an open transport and a live feed.
            /// </summary>
            public void DesktopHandshakeStaysReady()
            {
                using (var fixture = new SocketFixture(app, backend, "desktop-handshake"))
                {
                    Check(!fixture.Member.Disconnected && fixture.Member.Bridge.TransportReady &&
                        DesktopSessionFiles.Quiet(fixture.Member.Status()),
                        "A connected desktop using its actual handshake stayed permanently unready.");
                    Check(DesktopSessionFiles.Flag(fixture.Member.Prepare(), "prepared"),
                        "The notification-free desktop could not prepare a fresh idle state.");
                    fixture.Member.Unprepare();
                    Check(fixture.Member.Bridge.TransportReady && !fixture.Member.Feed.Ended,
                        "Checking readiness or releasing prepare closed the desktop backend.");
                }
            }

            /// <summary>
            /// Writing an authorization file with Enabled false must make Prepare reject. The feed,
            /// the backend task and the app process must all stay alive.
            /// </summary>
            public void RevokedControlKeepsOrphanWork()
            {
                using (var fixture = new SocketFixture(app, backend, "active"))
                {
                    DesktopSessionFiles.Write(Path.Combine(fixture.Root, "authorization.json"),
                        new { Enabled = false, AuthorizationGeneration = "private-fixture" });
                    Check(Rejected(delegate { fixture.Member.Prepare(); }) && !fixture.Member.Feed.Ended &&
                        !fixture.Member.Running.IsCompleted && !fixture.App.HasExited,
                        "Revoked control closed live orphan work.");
                }
            }

            /// <summary>
            /// The "bad-exit" backend prepares quietly, but its commit must not count as a
            /// zero-exit EOF. Exited0 and CommitConfirmed stay false, and the commit result is not
            /// quiet.
            /// </summary>
            public void NonzeroExitIsNotEof0()
            {
                using (var fixture = new SocketFixture(app, backend, "bad-exit"))
                {
                    Check(DesktopSessionFiles.Quiet(fixture.Member.Prepare()), "Idle fake backend did not prepare.");
                    Dictionary<string, object> committed = fixture.Member.Commit();
                    Check(!fixture.Member.Exited0 && !DesktopSessionFiles.Quiet(committed) &&
                        !fixture.Member.CommitConfirmed, "Nonzero backend exit was accepted as EOF0.");
                }
            }

            /// <summary>
            /// Steps through owner exit. A live owner is not reported as exited. After the stop
            /// marker the owner exits and is reported as exited. Only EndForConfirmedOwnerExit then
            /// ends the backend, which exits with code 7 and so never sets Exited0.
            /// </summary>
            public void OwnerExitRetiresWithoutPermission()
            {
                using (var fixture = new SocketFixture(app, backend, "bad-exit"))
                using (Process current = Process.GetCurrentProcess())
                {
                    // While the owner runs, OwnedAppsExited must be false and the backend
                    // untouched.
                    Check(!DesktopRuntimeHost.OwnedAppsExited(fixture.App, new Process[] { fixture.App }) &&
                        !fixture.Member.BackendExited, "Live owner/backend was retired.");
                    File.WriteAllText(fixture.Marker + ".stop", "normal-owner-exit");
                    Check(fixture.App.WaitForExit(5000), "Fixture owner did not exit.");
                    // The list holds only the owner, so the still-running test process does not
                    // affect the result.
                    Check(DesktopRuntimeHost.OwnedAppsExited(fixture.App, new Process[] { fixture.App }) &&
                        !current.HasExited, "An unrelated live process prevented owned-App retirement.");
                    Check(!fixture.Member.Feed.Ended && !fixture.Member.BackendExited,
                        "Merely checking owner exit ended its backend.");
                    // Ending the backend is a separate step from confirming owner exit; the check
                    // above shows the query alone leaves the feed open.
                    fixture.Member.EndForConfirmedOwnerExit();
                    Check(fixture.Member.Running.Wait(7000), "Owned backend did not exit after EOF.");
                    Check(fixture.Member.BackendExited && fixture.Member.Bridge.BackendExitObserved &&
                        fixture.Member.Bridge.ExitCode == 7 && !fixture.Member.Exited0,
                        "Nonzero exit must release the empty host without granting normal-exit evidence.");
                    // A fresh transaction with permissive hooks admits the retired member. Quiesce
                    // must still fail, stay out of the "quiesced" stage and never call the
                    // shutdown hook. This shows that retiring a backend with a nonzero exit grants
                    // no permission to change accounts.
                    var shutdowns = new ShutdownCounter { Scenario = this, closes = 0 };
                    var session = new DesktopSessionTransaction {
                        Enabled = delegate { return true; },
                        AppGone = delegate { return true; },
                        Freeze = delegate { },
                        Unfreeze = delegate { },
                        Persist = delegate { },
                        Shutdown = shutdowns.Shutdown };
                    session.Admit(fixture.Member);
                    Check(!session.Quiesce(delegate { return true; }) && session.Stage != "quiesced" &&
                        shutdowns.closes == 0, "Retirement became permission to change accounts.");
                }
            }

            public void LockedCatalogKeepsExitEvidence()
            {
                using (var fixture = new SocketFixture(app, backend, "idle"))
                {
                    // Builds the member's catalog path from the root, "members", "1" and the
                    // bridge instance id.
                    string catalog = Path.Combine(fixture.Root, "members", "1",
                        fixture.Member.Bridge.InstanceId + ".json");
                    // Holding the catalog open with FileShare.Read blocks other writers and
                    // deletion for the whole exit sequence.
                    using (File.Open(catalog, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        File.WriteAllText(fixture.Marker + ".stop", "normal-owner-exit");
                        Check(fixture.App.WaitForExit(5000), "Fixture owner did not exit.");
                        fixture.Member.EndForConfirmedOwnerExit();
                        // Even with the catalog locked, the member must record a zero exit and the
                        // catalog file must remain.
                        Check(fixture.Member.Running.Wait(7000) && fixture.Member.BackendExited &&
                            fixture.Member.Exited0 && File.Exists(catalog),
                            "A locked catalog hid positive process exit evidence.");
                    }
                }
            }

            /// <summary>
            /// With the "stubborn-owner-exit" fixture, an idle lease plus CommitForShutdown with a
            /// 7000 budget must retire the backend quietly. It must not claim Exited0, and the
            /// owner app keeps running.
            /// </summary>
            public void IdleFallbackRetiresBackend()
            {
                using (var fixture = new SocketFixture(app, backend, "stubborn-owner-exit"))
                {
                    Check(DesktopSessionFiles.Flag(fixture.Member.Prepare(), "prepared"), "Fixture did not get an idle lease.");
                    // The allowed callback always returns true, so the caller never reports the
                    // deadline as passed.
                    Dictionary<string, object> committed = fixture.Member.CommitForShutdown(delegate { return true; }, 7000);
                    Check(DesktopSessionFiles.Quiet(committed) && fixture.Member.Retired &&
                        !fixture.Member.Exited0 && !fixture.App.HasExited,
                        "Idle fallback did not retire the exact backend, or it misclassified the exit.");
                }
            }

            /// <summary>
            /// An active backend must refuse to prepare and must reject CommitForShutdown, leaving
            /// both the backend and the app alive.
            /// </summary>
            public void BusyBackendIsNotTerminated()
            {
                using (var fixture = new SocketFixture(app, backend, "active"))
                {
                    Check(!DesktopSessionFiles.Flag(fixture.Member.Prepare(), "prepared") &&
                        Rejected(delegate { fixture.Member.CommitForShutdown(delegate { return true; }, 4000); }) &&
                        !fixture.Member.BackendExited && !fixture.App.HasExited,
                        "A busy backend was eligible for termination.");
                }
            }

            /// <summary>
            /// TerminateAfterOwnerExit is rejected while the owner lives. After the owner exits and
            /// EOF is sent, the stubborn backend keeps running. Only then does targeted termination
            /// end it, and that exit must not count as a normal zero exit.
            /// </summary>
            public void RecoveryRequiresOwnerExit()
            {
                using (var fixture = new SocketFixture(app, backend, "stubborn-owner-exit"))
                using (Process current = Process.GetCurrentProcess())
                {
                    Check(Rejected(new System.Action(fixture.Member.TerminateAfterOwnerExit)) &&
                        !fixture.Member.BackendExited && !fixture.App.HasExited, "Recovery accepted a live owner.");
                    File.WriteAllText(fixture.Marker + ".stop", "normal-owner-exit");
                    Check(fixture.App.WaitForExit(5000), "Fixture owner did not exit.");
                    fixture.Member.EndForConfirmedOwnerExit();
                    // If this 250 ms wait completed, the backend would already have exited,
                    // leaving nothing to recover.
                    Check(!fixture.Member.Running.Wait(250), "No backend remained for explicit recovery.");
                    fixture.Member.TerminateAfterOwnerExit();
                    Check(fixture.Member.Running.Wait(7000) && fixture.Member.BackendExited &&
                        !fixture.Member.Exited0 && !current.HasExited,
                        "Recovery did not observe the targeted exit, or treated it as normal quiescence.");
                }
            }

            /// <summary>
            /// After the owner exits, OwnedAppsExited must still be false when the list includes
            /// the live test process, is empty, or has a null entry. None of these checks may end
            /// the active backend.
            /// </summary>
            public void MissingEvidenceIsNotExit()
            {
                using (var fixture = new SocketFixture(app, backend, "active"))
                using (Process current = Process.GetCurrentProcess())
                {
                    File.WriteAllText(fixture.Marker + ".stop", "normal-owner-exit");
                    Check(fixture.App.WaitForExit(5000), "Fixture owner did not exit.");
                    Check(!DesktopRuntimeHost.OwnedAppsExited(fixture.App, new Process[] { fixture.App, current }),
                        "A retained live child was ignored.");
                    Check(!DesktopRuntimeHost.OwnedAppsExited(fixture.App, new Process[0]) &&
                        !DesktopRuntimeHost.OwnedAppsExited(fixture.App, new Process[] { fixture.App, null }),
                        "Missing owned-process evidence was treated as a confirmed exit.");
                    Check(!fixture.Member.Feed.Ended && !fixture.Member.Running.IsCompleted,
                        "An exit check interrupted the active fixture backend.");
                }
            }
        }
    }
}
