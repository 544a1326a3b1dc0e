/*
 * Registers scenario tests for AutoSwitchController. Each test builds a Fixture whose
 * AutoSwitchHost delegates record how many quota queries, runtime waits, quiet checks, applies,
 * launches and restores happen, starting from two saved accounts where the current one has no
 * weekly allowance left. A test enables the controller, drives TickAsync and sometimes StopAsync,
 * then checks the counters, the recorded query order, State, Enabled and StatusMessage. Tests swap
 * individual host delegates to change usage, identity, credentials or account order at a chosen
 * step. TaskCompletionSource signals hold a delegate open so a stop can land mid-step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher {
    /// <summary>
    /// Holds only static helpers and Register. The scenarios are handed to a caller-supplied
    /// registration delegate rather than run here.
    /// </summary>
    public static class AutoSwitchTests {
        /// <summary>
        /// A false condition throws a plain Exception carrying the message, which fails whichever
        /// registered test is running.
        /// </summary>
        private static void Check(bool condition, string message) {
            if (!condition) throw new Exception(message);
        }
        /// <summary>
        /// RunContinuationsAsynchronously stops code awaiting the signal from running inline inside
        /// TrySetResult. Without it, a host delegate that sets a signal could have the test body
        /// resume on its own stack before the delegate returns.
        /// </summary>
        private static TaskCompletionSource<bool> Signal() {
            return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        private static async Task Finish(Task operation) {
            // Races the operation against a 5000 ms delay, so a hung controller fails the test
            // instead of blocking it forever. The second await then rethrows the operation's own
            // exception, if any, once it is known to be complete.
            Check(await Task.WhenAny(operation, Task.Delay(5000)) == operation, "The automatic switch operation did not finish.");
            await operation;
        }
        private static void Run(Func<Task> operation) {
            // Runs the async body on a thread pool thread and blocks until it ends, so
            // continuations never need a caller's synchronization context, such as the WPF
            // dispatcher, that the blocked caller would hold. GetResult rethrows the first
            // exception directly instead of an AggregateException.
            Task.Run(operation).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Shared state for one scenario: two saved accounts, a clock tests can move, and counters
        /// that the constructor's host delegates increment. Tests may replace any delegate on Host
        /// before calling Start, and read the counters afterwards.
        /// </summary>
        private sealed class Fixture {
            public Account Current;
            /// <summary>
            /// UtcNow returns this field. Tests advance it to age usage snapshots past a freshness
            /// window or past a weekly reset time.
            /// </summary>
            public DateTimeOffset Now = new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);
            public readonly List<Account> Accounts = new List<Account>();
            /// <summary>
            /// Account ids in the order the default Query ran. Lookups made by replacement
            /// delegates that never call Query are not recorded here.
            /// </summary>
            public readonly List<string> Queries = new List<string>();
            public int Waits;
            public int QuietChecks;
            public int Applies;
            public int Launches;
            public int Restores;
            /// <summary>
            /// Number of Query calls still inside their try block. The wait, quiet-check and commit
            /// delegates fail when it is nonzero, which proves every quota lookup has fully
            /// finished before runtimes or credentials are touched.
            /// </summary>
            public int OwnedQueries;
            public AutoSwitchHost Host;
            public AutoSwitchController Controller;
            public Fixture() {
                // Current starts as the same object stored first in Accounts, so in the saved
                // priority order current comes first and next second.
                Current = Profile("current");
                Accounts.Add(Current);
                Accounts.Add(Profile("next"));
                Host = new AutoSwitchHost {
                    ReadCurrent = () => Current,
                    ReadAccounts = () => Accounts,
                    UtcNow = () => Now,
                    QueryUsage = Query,
                    WaitForRuntimeExit = token => {
                        // Each delegate checks the token before counting, so a stop already
                        // requested when the call arrives throws OperationCanceledException and
                        // leaves Waits unchanged.
                        token.ThrowIfCancellationRequested();
                        Check(OwnedQueries == 0, "A query process was still owned while waiting for runtimes.");
                        Waits++;
                        return Task.FromResult(0);
                    },
                    ConfirmRuntimeQuiet = token => {
                        token.ThrowIfCancellationRequested();
                        Check(OwnedQueries == 0, "A query process was still owned during the final quiet check.");
                        QuietChecks++;
                        return Task.FromResult(0);
                    },
                    PrepareApply = (target, expectedSourceId, token) => Task.FromResult<Action>(() => {
                        Check(OwnedQueries == 0, "A query process survived until Apply.");
                        Check(Current.Id == expectedSourceId, "Apply received an unexpected source identity.");
                        Applies++;
                        Current = target;
                    }),
                    Launch = () => { Launches++; return Task.FromResult(0); },
                    RestoreRuntimes = () => { Restores++; return Task.FromResult(0); }
                };
                // The controller is given this Host object. Tests later assign new delegates to
                // the same object, and those assignments are what the scenarios rely on.
                Controller = new AutoSwitchController(Host);
            }
            /// <summary>
            /// Every field is derived from the id, so two Profile calls with the same id differ
            /// only by reference. Tests change Auth on one of them to model a rotated or re-logged
            /// credential.
            /// </summary>
            public static Account Profile(string id) {
                return new Account {
                    Id = id,
                    Auth = "synthetic-auth-" + id,
                    Workspace = "synthetic-workspace-" + id,
                    Plan = "plus",
                    Email = id + "@example.com"
                };
            }
            /// <summary>
            /// Builds a snapshot with only a weekly window, fetched at Now and resetting one day
            /// later. For example, Usage(0) is an exhausted allowance and Usage(75) leaves three
            /// quarters.
            /// </summary>
            public AccountUsage Usage(double remaining) {
                return new AccountUsage {
                    Weekly = new UsageWindow { RemainingPercent = remaining, ResetsAt = Now.AddDays(1) },
                    FetchedAt = Now
                };
            }
            /// <summary>
            /// Default quota lookup. It records the id, counts the query as owned until the finally
            /// block runs, and yields so the result always arrives asynchronously. It then reports
            /// 0% for current and 75% for every other account.
            /// </summary>
            public async Task<AccountUsage> Query(Account account, CancellationToken token) {
                Queries.Add(account.Id);
                OwnedQueries++;
                try {
                    await Task.Yield();
                    token.ThrowIfCancellationRequested();
                    // With this data, current is exhausted and next is usable, so an enabled tick
                    // proceeds to a switch.
                    return Usage(account.Id == "current" ? 0 : 75);
                } finally {
                    OwnedQueries--;
                }
            }
            /// <summary>
            /// Enables monitoring and awaits exactly one tick, bounded by Finish's time limit.
            /// </summary>
            public async Task Start() {
                Controller.Enable();
                await Finish(Controller.TickAsync());
            }
        }

        /// <summary>
        /// Each scenario is registered by name. Because Run blocks, each body is synchronous from
        /// the caller's point of view.
        /// </summary>
        public static void Register(Action<string, Action> test) {
            // Wraps the default wait and launch delegates so they append to trace, and adds
            // continuation hooks. The expected order is prepare (which itself awaits revalidate),
            // then the runtime wait, then launch, then continue. Any cancel entry, or a continue
            // before exactly one apply and launch, fails the test.
            test("Automatic quota handoff interrupts only after selecting a candidate and continues only after launch", () => Run(async () => {
                var trace = new List<string>();
                var f = new Fixture();
                var wait = f.Host.WaitForRuntimeExit;
                var launch = f.Host.Launch;
                // PrepareContinuation receives a revalidate callback. Awaiting it inside the hook
                // lets the controller recheck quota before the hook returns.
                f.Host.PrepareContinuation = async (source, target, revalidate, token) => {
                    Check(source.Id == "current" && target.Id == "next", "The handoff bound the wrong accounts.");
                    trace.Add("prepare");
                    await revalidate(token);
                };
                f.Host.WaitForRuntimeExit = async token => { trace.Add("wait"); await wait(token); };
                f.Host.Launch = async () => { trace.Add("launch"); await launch(); };
                f.Host.ContinueAfterSwitch = (target, token) => {
                    Check(f.Current.Id == target.Id && f.Applies == 1 && f.Launches == 1, "Continuation preceded account application or restart.");
                    trace.Add("continue");
                    return Task.FromResult(true);
                };
                f.Host.CancelContinuation = () => { trace.Add("cancel"); return Task.FromResult(0); };
                await f.Start();
                // After a successful handoff, the status must also contain the controller's
                // continuation text.
                Check(trace.SequenceEqual(new[] { "prepare", "wait", "launch", "continue" }) &&
                    f.Controller.StatusMessage.Contains("繼續執行"), "The successful handoff order was incorrect.");
            }));
            // ContinueAfterSwitch throws only after apply and launch have already happened. The
            // test expects one prepare, one continue and one cancel, one apply and one launch, no
            // restore, and a Faulted, disabled controller.
            test("An uncertain continuation never repeats account application or launch and releases its handoff", () => Run(async () => {
                var f = new Fixture();
                var prepares = 0;
                var continuations = 0;
                var cancellations = 0;
                f.Host.PrepareContinuation = async (source, target, revalidate, token) => { prepares++; await revalidate(token); };
                f.Host.ContinueAfterSwitch = (target, token) => {
                    continuations++;
                    throw new System.IO.IOException("Synthetic lost continuation reply.");
                };
                f.Host.CancelContinuation = () => { cancellations++; return Task.FromResult(0); };
                await f.Start();

                // An extra tick after the fault must not prepare, apply or launch again, so every
                // counter stays at one.
                await f.Controller.TickAsync();
                Check(prepares == 1 && continuations == 1 && cancellations == 1 && f.Applies == 1 && f.Launches == 1 &&
                    f.Restores == 0 && f.Controller.State == AutoSwitchState.Faulted && !f.Controller.Enabled,
                    "An uncertain continuation retried or lost its applied-account state.");
            }));
            // Six variants share one body, and each changes one precondition only after waited is
            // set inside PrepareContinuation. reset gives current 50% back, unknown returns null
            // usage for current, priority reverses the saved order, and candidate exhausts next.
            // stale moves the clock two minutes while next is queried. reset-during-candidate also
            // sets current's reset one minute ahead, and because current is queried before next,
            // the next lookup then moves the clock past that reset.
            foreach (var capturedCase in new[] { "reset", "unknown", "priority", "candidate", "stale", "reset-during-candidate" }) {
                test("Automatic quota handoff revalidates " + capturedCase + " after waiting and before any interrupt", () => {
                    Run(async () => {
                        var f = new Fixture();
                        var waited = false;
                        var interrupts = 0;
                        var releases = 0;
                        f.Host.QueryUsage = (account, token) => {
                            f.Queries.Add(account.Id);
                            token.ThrowIfCancellationRequested();
                            if (waited && account.Id == "current" && capturedCase == "unknown") return Task.FromResult<AccountUsage>(null);
                            if (waited && account.Id == "next") {
                                if (capturedCase == "stale" || capturedCase == "reset-during-candidate") f.Now = f.Now.AddMinutes(2);
                            }
                            var usage = f.Usage(account.Id == "current"
                                ? (waited && capturedCase == "reset" ? 50 : 0)
                                : (waited && capturedCase == "candidate" ? 0 : 75));
                            if (waited && account.Id == "current" && capturedCase == "reset-during-candidate") usage.Weekly.ResetsAt = f.Now.AddMinutes(1);
                            return Task.FromResult(usage);
                        };
                        f.Host.PrepareContinuation = async (source, target, revalidate, token) => {
                            await Task.Yield();
                            waited = true;
                            // Three minutes pass before revalidation, so the snapshots taken
                            // before the hook are already three minutes old when the controller
                            // rechecks.
                            f.Now = f.Now.AddMinutes(3);
                            if (capturedCase == "priority") f.Accounts.Reverse();
                            await revalidate(token);
                            // interrupts only increases if revalidate returns normally. Every
                            // variant expects revalidate to throw, so the count must stay zero.
                            interrupts++;
                        };
                        f.Host.CancelContinuation = () => { releases++; return Task.FromResult(0); };
                        await f.Start();
                        // Expects no interrupt, runtime wait, apply, launch or restore, exactly
                        // one CancelContinuation release, and a Faulted, disabled controller.
                        Check(interrupts == 0 && f.Waits == 0 && f.Applies == 0 && f.Launches == 0 &&
                            f.Restores == 0 && releases == 1 &&
                            f.Controller.State == AutoSwitchState.Faulted && !f.Controller.Enabled,
                            "A changed, reset or expired precondition reached Stop, runtime shutdown or credential application.");
                    });
                });
            }
            // Between the first lookup and revalidation, current is replaced by a same-id profile
            // with a new Auth. The expected query list holds three current/next pairs: the initial
            // lookup, the revalidation inside PrepareContinuation, and the check after runtime
            // shutdown.
            test("Automatic quota handoff freshly queries the rotated source and ordered candidate before Stop", () => Run(async () => {
                var f = new Fixture();
                var reads = 0;
                var interrupts = 0;
                f.Host.QueryUsage = async (account, token) => {
                    // ++reads == 2 picks the revalidation query, which is the first current lookup
                    // after the rotation.
                    if (account.Id == "current" && ++reads == 2) Check(account.Auth == "synthetic-rotated-before-stop", "The pre-interrupt query used a stale source token.");
                    return await f.Query(account, token);
                };
                f.Host.PrepareContinuation = async (source, target, revalidate, token) => {
                    await Task.Yield();
                    f.Now = f.Now.AddMinutes(3);
                    f.Current = Fixture.Profile("current");
                    f.Current.Auth = "synthetic-rotated-before-stop";
                    await revalidate(token);
                    // OwnedQueries is zero here because each default Query decrements in its
                    // finally block before revalidate can complete.
                    Check(f.OwnedQueries == 0, "A quota lookup survived until the normal interrupt.");
                    interrupts++;
                };
                await f.Start();
                Check(interrupts == 1 && f.Applies == 1 && f.Launches == 1 &&
                    f.Queries.SequenceEqual(new[] { "current", "next", "current", "next", "current", "next" }),
                    "The normal handoff omitted a fresh source/candidate check or changed query order.");
            }));
            // Before Enable, a tick queries nothing. After Start with every account at 40%, only
            // current is queried, and no candidate lookup or apply follows.
            test("Automatic switching is opt-in and checks only a usable current account", () => Run(async () => {
                var f = new Fixture();
                await f.Controller.TickAsync();
                Check(f.Queries.Count == 0 && !f.Controller.Enabled, "A disabled controller queried accounts.");
                f.Host.QueryUsage = (account, token) => { f.Queries.Add(account.Id); return Task.FromResult(f.Usage(40)); };
                await f.Start();
                Check(f.Queries.SequenceEqual(new[] { "current" }) && f.Applies == 0 && f.Controller.Enabled,
                    "A usable current account caused a switch or candidate queries.");
            }));
            // An id that is absent from Accounts is never queried. Once Current is set back to the
            // saved instance, null usage for it leaves the controller enabled without waiting or
            // applying.
            test("Unsaved current accounts and unknown usage do not trigger automatic switching", () => Run(async () => {
                var f = new Fixture();
                f.Current = Fixture.Profile("unsaved");
                await f.Start();
                Check(f.Queries.Count == 0 && f.Applies == 0 && f.Controller.Enabled, "An unsaved current account was queried or switched.");
                f.Current = f.Accounts[0];
                f.Host.QueryUsage = (account, token) => Task.FromResult<AccountUsage>(null);
                await Finish(f.Controller.TickAsync());
                Check(f.Waits == 0 && f.Applies == 0 && f.Controller.Enabled, "Unknown current usage caused a switch.");
            }));
            // Paused budget on the source makes current hand off to next even though current still
            // reports 22%. In the second fixture the paused candidate is never applied, even
            // though current is exhausted.
            test("Daily pause hands off an otherwise usable secondary and excludes paused candidates", () => Run(async () => {
                var pausedSource = new Fixture();
                pausedSource.Host.BudgetPaused = id => id == "current";
                pausedSource.Host.QueryUsage = (account, token) => Task.FromResult(pausedSource.Usage(22));
                await pausedSource.Start();
                Check(pausedSource.Current.Id == "next", "Paused source did not hand off.");

                var f = new Fixture();
                f.Host.BudgetPaused = id => id == "next";
                await f.Start();
                Check(f.Applies == 0, "Automatic switching selected a paused target.");
            }));
            // unavailable sits between current and next and returns null usage, so next, which has
            // only a weekly window, is chosen. unavailable never appears in Queries, because the
            // wrapper returns null before calling f.Query, which is what records ids.
            test("Automatic switching follows saved order and accepts a weekly-only candidate", () => Run(async () => {
                var f = new Fixture();
                f.Accounts.Insert(1, Fixture.Profile("unavailable"));
                f.Host.QueryUsage = async (account, token) => account.Id == "unavailable" ? null : await f.Query(account, token);
                await f.Start();
                Check(f.Applies == 1 && f.Launches == 1 && f.Restores == 0 && f.Current.Id == "next", "The weekly-only candidate was not applied and launched exactly once.");
                // The expected sequence is current and next before shutdown, then current and next
                // again after it.
                Check(f.Queries.SequenceEqual(new[] { "current", "next", "current", "next" }), "Current and candidate were not freshly queried before and after runtime shutdown.");
                Check(f.Waits == 1 && f.QuietChecks == 1 && f.OwnedQueries == 0 && f.Controller.Enabled, "The shutdown and final quiet check sequence was incomplete.");
            }));
            // The candidate lookup throws with a detail string. The controller must keep
            // monitoring, never wait for runtimes, and keep that detail out of StatusMessage.
            // Exactly two recorded queries mean one tick tried current and next once, with no
            // retry loop.
            test("Candidate query failure or no usable candidate waits for a later tick", () => Run(async () => {
                var f = new Fixture();
                f.Host.QueryUsage = (account, token) => {
                    f.Queries.Add(account.Id);
                    if (account.Id == "next") throw new Exception("synthetic-server-detail");
                    return Task.FromResult(f.Usage(0));
                };
                await f.Start();
                Check(f.Waits == 0 && f.Applies == 0 && f.Controller.Enabled && !f.Controller.StatusMessage.Contains("synthetic-server-detail"),
                    "A failed candidate query stopped monitoring or exposed diagnostics.");
                Check(f.Queries.Count == 2, "No-candidate handling looped within one tick.");
            }));
            // Every lookup swaps Current to an unsaved id, so the identity after the query no
            // longer matches the one that was checked and no shutdown begins.
            test("Changing the current identity during lookup abandons that switch attempt", () => Run(async () => {
                var f = new Fixture();
                f.Host.QueryUsage = (account, token) => { f.Current = Fixture.Profile("different"); return Task.FromResult(f.Usage(0)); };
                await f.Start();
                Check(f.Waits == 0 && f.Applies == 0, "A foreign current account was replaced.");
            }));
            // Runtime shutdown rotates current's Auth, and the second current query, the one after
            // shutdown, must carry the new value. The quiet check rotates it again, and the switch
            // still applies because the id has not changed.
            test("Current token rotation uses the latest credential and preserves source identity", () => Run(async () => {
                var f = new Fixture();
                f.Host.WaitForRuntimeExit = token => {
                    f.Waits++;
                    f.Current = Fixture.Profile("current");
                    f.Current.Auth = "synthetic-rotated-current";
                    return Task.FromResult(0);
                };
                var currentReads = 0;
                f.Host.QueryUsage = async (account, token) => {
                    if (account.Id == "current" && ++currentReads == 2) Check(account.Auth == "synthetic-rotated-current", "The current account was rechecked with stale credentials.");
                    return await f.Query(account, token);
                };
                f.Host.ConfirmRuntimeQuiet = token => {
                    f.QuietChecks++;
                    f.Current.Auth = "synthetic-rotated-again";
                    return Task.FromResult(0);
                };
                await f.Start();
                Check(f.Applies == 1 && f.Launches == 1, "Normal same-identity rotation blocked the validated switch.");
            }));
            // Current becomes an unsaved id during shutdown. The controller must restore runtimes
            // once and neither apply nor launch.
            test("Current identity changes during shutdown restore runtimes without applying", () => Run(async () => {
                var f = new Fixture();
                f.Host.WaitForRuntimeExit = token => {
                    f.Waits++;
                    f.Current = Fixture.Profile("different");
                    return Task.FromResult(0);
                };
                await f.Start();
                Check(f.Applies == 0 && f.Restores == 1 && f.Launches == 0, "An identity change after shutdown did not restore without applying.");
            }));
            // Current is exhausted only while Waits is zero; after shutdown it reports 50%. The
            // controller must then restore runtimes, leave the login unchanged and stay enabled.
            test("Current allowance recovery after shutdown restores runtimes and keeps the login", () => Run(async () => {
                var f = new Fixture();
                f.Host.QueryUsage = (account, token) => Task.FromResult(f.Usage(account.Id == "current" && f.Waits == 0 ? 0 : 50));
                await f.Start();
                Check(f.Applies == 0 && f.Restores == 1 && f.Controller.Enabled, "Recovered current allowance still triggered a switch.");
            }));
            // In depleted, every account reports 0% once Waits is nonzero, so the post-shutdown
            // snapshot for next is unusable. In reset, next's window resets one second after Now
            // and the quiet check adds two seconds, so that snapshot crosses its reset before
            // commit. Both cases expect one restore and no apply.
            test("Candidate depletion or reset during final validation prevents applying", () => Run(async () => {
                var depleted = new Fixture();
                depleted.Host.QueryUsage = (account, token) => Task.FromResult(depleted.Usage(account.Id == "current" || depleted.Waits > 0 ? 0 : 60));
                await depleted.Start();
                Check(depleted.Applies == 0 && depleted.Restores == 1, "A depleted final candidate was applied.");

                var reset = new Fixture();
                reset.Host.QueryUsage = (account, token) => {
                    var usage = reset.Usage(account.Id == "current" ? 0 : 50);
                    if (account.Id == "next") usage.Weekly.ResetsAt = reset.Now.AddSeconds(1);
                    return Task.FromResult(usage);
                };
                reset.Host.ConfirmRuntimeQuiet = token => { reset.QuietChecks++; reset.Now = reset.Now.AddSeconds(2); return Task.FromResult(0); };
                await reset.Start();
                Check(reset.Applies == 0 && reset.Restores == 1, "A snapshot crossing its reset time was applied.");
            }));
            // After the quiet check, either next's Auth changes or next and third swap places. In
            // both cases the candidate no longer matches what was queried, so nothing is applied
            // and runtimes are restored once.
            test("Candidate credentials or priority changes after querying invalidate the attempt", () => Run(async () => {
                foreach (var changeOrder in new[] { false, true }) {
                    var f = new Fixture();
                    f.Accounts.Add(Fixture.Profile("third"));
                    f.Host.ConfirmRuntimeQuiet = token => {
                        if (changeOrder) {
                            var saved = f.Accounts[1];
                            f.Accounts[1] = f.Accounts[2];
                            f.Accounts[2] = saved;
                        } else f.Accounts[1].Auth = "synthetic-relogged-candidate";
                        return Task.FromResult(0);
                    };
                    await f.Start();
                    Check(f.Applies == 0 && f.Restores == 1, "Changed candidate credentials or order were ignored.");
                }
            }));
            // The query waits on its token until cancelled, signals cleaning, and then holds until
            // release, keeping OwnedQueries at one. A second TickAsync during the first must
            // return the same Task and start no new query, and StopAsync must not complete while
            // the held query is still cleaning up.
            test("Concurrent ticks share one flight and stopping waits for query cleanup", () => Run(async () => {
                var f = new Fixture();
                var entered = Signal();
                var cleaning = Signal();
                var release = Signal();
                f.Host.QueryUsage = async (account, token) => {
                    f.Queries.Add(account.Id);
                    f.OwnedQueries++;
                    entered.TrySetResult(true);
                    var cancelled = false;
                    try {
                        await Task.Delay(Timeout.Infinite, token);
                    } catch (OperationCanceledException) {
                        cancelled = true;
                    }
                    cleaning.TrySetResult(true);
                    await release.Task;
                    f.OwnedQueries--;
                    // A cancelled lookup rethrows cancellation, but only after its cleanup has
                    // finished.
                    if (cancelled) throw new OperationCanceledException(token);
                    return f.Usage(0);
                };
                f.Controller.Enable();
                var first = f.Controller.TickAsync();
                await Finish(entered.Task);
                Check(ReferenceEquals(first, f.Controller.TickAsync()) && f.Queries.Count == 1, "Concurrent ticks started more than one query.");
                var stopped = f.Controller.StopAsync(false);
                await Finish(cleaning.Task);
                Check(!stopped.IsCompleted && f.Applies == 0, "Stop finished before query cleanup.");
                release.TrySetResult(true);
                await Finish(stopped);
                Check(f.OwnedQueries == 0 && !f.Controller.Enabled && f.Restores == 0 && !f.Controller.IsRunning, "Stopping a lookup left work or enabled monitoring behind.");
            }));
            // The runtime wait blocks until cancelled, and RestoreRuntimes blocks on release. Stop
            // must stay incomplete through that single restoration, and the controller must then
            // end Disabled rather than Faulted.
            test("Stopping during runtime shutdown awaits one restoration before completing", () => Run(async () => {
                var f = new Fixture();
                var waiting = Signal();
                var restoring = Signal();
                var release = Signal();
                f.Host.WaitForRuntimeExit = async token => {
                    f.Waits++;
                    waiting.TrySetResult(true);
                    await Task.Delay(Timeout.Infinite, token);
                };
                f.Host.RestoreRuntimes = async () => {
                    f.Restores++;
                    restoring.TrySetResult(true);
                    await release.Task;
                };
                f.Controller.Enable();
                var tick = f.Controller.TickAsync();
                await Finish(waiting.Task);
                var stopped = f.Controller.StopAsync(false);
                await Finish(restoring.Task);
                Check(!stopped.IsCompleted && f.Restores == 1 && f.Applies == 0, "Stop did not await exactly one restoration.");
                release.TrySetResult(true);
                await Finish(stopped);
                await Finish(tick);
                Check(f.Restores == 1 && !f.Controller.Enabled && f.Controller.State == AutoSwitchState.Disabled, "Cancellation did not remain disabled after restoration.");
            }));
            // A stop cancels the pending quiet check, so the commit action never runs and runtimes
            // are restored once.
            test("Stopping at the final quiet check prevents commit and restores runtimes", () => Run(async () => {
                var f = new Fixture();
                var quiet = Signal();
                f.Host.ConfirmRuntimeQuiet = async token => { quiet.TrySetResult(true); await Task.Delay(Timeout.Infinite, token); };
                f.Controller.Enable();
                var tick = f.Controller.TickAsync();
                await Finish(quiet.Task);
                await Finish(f.Controller.StopAsync(false));
                await Finish(tick);
                Check(f.Applies == 0 && f.Restores == 1, "A cancelled final check still applied credentials.");
            }));
            // Here PrepareApply blocks until cancelled. The throw after the delay would only run
            // if cancellation never arrived, since a cancelled Task.Delay throws instead of
            // completing.
            test("Stopping during the history backup prevents commit and restores runtimes", () => Run(async () => {
                var f = new Fixture();
                var backingUp = Signal();
                f.Host.PrepareApply = async (target, expected, token) => {
                    backingUp.TrySetResult(true);
                    await Task.Delay(Timeout.Infinite, token);
                    throw new Exception("The backup was not cancelled.");
                };
                f.Controller.Enable();
                var tick = f.Controller.TickAsync();
                await Finish(backingUp.Task);
                await Finish(f.Controller.StopAsync(false));
                await Finish(tick);
                Check(f.Applies == 0 && f.Launches == 0 && f.Restores == 1, "Cancelling backup still committed or left runtimes closed.");
            }));
            // The wrapper asserts that PrepareApply runs after shutdown (two queries, one wait)
            // and before the post-shutdown recheck, then advances the clock three minutes. Four
            // queries and a completed switch show that the recheck follows PrepareApply, so it
            // sees data fetched after the delay.
            test("An automatic switch rechecks quota after a backup longer than the freshness window", () => Run(async () => {
                var f = new Fixture();
                var prepare = f.Host.PrepareApply;
                f.Host.PrepareApply = (target, expected, token) => {
                    Check(f.Queries.Count == 2 && f.Waits == 1, "Backup should follow shutdown and precede the quota recheck.");
                    f.Now = f.Now.AddMinutes(3);
                    return prepare(target, expected, token);
                };
                await f.Start();
                Check(f.Queries.Count == 4 && f.Applies == 1 && f.Launches == 1, "A long backup prevented a switch with fresh quota.");
            }));
            // First case: the commit action throws, and the test expects Faulted, disabled, one
            // restore and no launch. Second case: Launch throws after apply, and even after an
            // extra tick the test expects one apply, one launch attempt, one restore and no error
            // detail in StatusMessage.
            test("Apply or launch failures disable monitoring and attempt recovery once", () => Run(async () => {
                var f = new Fixture();
                f.Host.PrepareApply = (target, expected, token) => Task.FromResult<Action>(() => { throw new Exception("synthetic-apply-detail"); });
                await f.Start();
                Check(!f.Controller.Enabled && f.Controller.State == AutoSwitchState.Faulted && f.Restores == 1 && f.Launches == 0, "Apply failure did not stop and restore.");

                var launch = new Fixture();
                launch.Host.Launch = () => { launch.Launches++; throw new Exception("synthetic-launch-detail"); };
                await launch.Start();
                await Finish(launch.Controller.TickAsync());
                Check(!launch.Controller.Enabled && launch.Controller.State == AutoSwitchState.Faulted && launch.Applies == 1 && launch.Launches == 1 && launch.Restores == 1, "Launch failure retried or did not recover once.");
                Check(!launch.Controller.StatusMessage.Contains("synthetic-launch-detail"), "Internal error details leaked into the status.");
            }));
            // The wrapped commit requests a stop right after applying. The launch must still run,
            // no restore may follow, and the controller must end disabled.
            test("A stop requested inside commit still completes launch without another restoration", () => Run(async () => {
                var f = new Fixture(); Task stopped = null;
                var prepare = f.Host.PrepareApply;
                f.Host.PrepareApply = async (target, expected, token) => {
                    var commit = await prepare(target, expected, token);
                    return () => { commit(); stopped = f.Controller.StopAsync(false); };
                };
                await f.Start();
                await Finish(stopped);
                Check(f.Applies == 1 && f.Launches == 1 && f.Restores == 0 && !f.Controller.Enabled, "A stop after commit left the runtimes closed.");
            }));
            // Launch holds on release. A stop requested at that point must not complete until
            // launch finishes, and it must neither cancel nor repeat the launch.
            test("Stopping after commit waits for asynchronous runtime launch to finish", () => Run(async () => {
                var f = new Fixture();
                var launching = Signal();
                var release = Signal();
                f.Host.Launch = async () => {
                    f.Launches++;
                    launching.TrySetResult(true);
                    await release.Task;
                };
                f.Controller.Enable();
                var tick = f.Controller.TickAsync();
                await Finish(launching.Task);
                var stopped = f.Controller.StopAsync(false);
                Check(f.Applies == 1 && !stopped.IsCompleted && f.Restores == 0, "Stop returned before committed runtime launch finished.");
                release.TrySetResult(true);
                await Finish(stopped);
                await Finish(tick);
                Check(f.Launches == 1 && f.Restores == 0 && !f.Controller.Enabled, "Committed runtime launch was cancelled or repeated.");
            }));
            // Changed fires when the state becomes Switching. The handler either stops the
            // controller or swaps in an unsaved current identity, and both must block the apply
            // and restore runtimes once.
            test("A stop or identity change announced immediately before commit prevents applying", () => Run(async () => {
                foreach (var stop in new[] { false, true }) {
                    var f = new Fixture();
                    Task stopped = null;
                    f.Controller.Changed += () => {
                        if (f.Controller.State != AutoSwitchState.Switching) return;
                        if (stop) stopped = f.Controller.StopAsync(false);
                        else f.Current = Fixture.Profile("different");
                    };
                    await f.Start();
                    if (stopped != null) await Finish(stopped);
                    Check(f.Applies == 0 && f.Restores == 1, "A change at the commit boundary was ignored.");
                }
            }));
            // While a stop is still restoring runtimes, Enable throws UserError. After cleanup
            // finishes, the same call succeeds.
            test("Monitoring cannot resume while a requested stop is still restoring runtimes", () => Run(async () => {
                var f = new Fixture();
                var waiting = Signal();
                var restoring = Signal();
                var release = Signal();
                f.Host.WaitForRuntimeExit = async token => { waiting.TrySetResult(true); await Task.Delay(Timeout.Infinite, token); };
                f.Host.RestoreRuntimes = async () => { restoring.TrySetResult(true); await release.Task; };
                f.Controller.Enable();
                var tick = f.Controller.TickAsync();
                await Finish(waiting.Task);
                var stopped = f.Controller.StopAsync(false);
                await Finish(restoring.Task);
                var rejected = false;
                try { f.Controller.Enable(); } catch (UserError) { rejected = true; }
                Check(rejected, "Monitoring resumed while stop cleanup was active.");
                release.TrySetResult(true);
                await Finish(stopped);
                await Finish(tick);
                f.Controller.Enable();
                Check(f.Controller.Enabled, "Monitoring could not be resumed after cleanup.");
            }));
            // After switching to next, the following tick adds exactly one query, for next. It
            // does not look at or switch back to the higher-priority account.
            test("Successful switches monitor the new account without returning to recovered higher priority", () => Run(async () => {
                var f = new Fixture();
                await f.Start();
                var queries = f.Queries.Count;
                await Finish(f.Controller.TickAsync());
                Check(f.Applies == 1 && f.Queries.Count == queries + 1 && f.Queries.Last() == "next",
                    "A higher-priority account caused an unnecessary return switch.");
            }));
            // The runtime wait throws, which triggers one restore that also throws. The controller
            // must stay Faulted and disabled, and a later StopAsync must not attempt restoration
            // again.
            test("Restoration failure is surfaced and cannot silently re-enable monitoring", () => Run(async () => {
                var f = new Fixture();
                f.Host.WaitForRuntimeExit = token => { throw new Exception("synthetic-runtime-failure"); };
                f.Host.RestoreRuntimes = () => { f.Restores++; throw new Exception("synthetic-restore-failure"); };
                await f.Start();
                await Finish(f.Controller.StopAsync(false));
                Check(f.Restores == 1 && f.Controller.State == AutoSwitchState.Faulted && !f.Controller.Enabled,
                    "Failed recovery was hidden or retried.");
            }));
        }
    }
}
