/*
 * Registers scenario checks for the quota-wait path of the automatic account switcher by driving
 * an AutoSwitchController through a Fixture whose AutoSwitchHost delegates work on in-memory
 * state. Each host delegate bumps a counter and asserts call order: Launch needs exactly one apply
 * or retain before it, and ContinueAfterSwitch needs the chosen account and one launch. A wrong
 * order therefore throws inside the controller's own flow. Each check changes Remaining, Accounts,
 * Current, Now or a host delegate, runs TickAsync or StopAsync, and then reads the counters and
 * PendingSource. Every await is bounded at five seconds by Finish, and Run blocks on a thread-pool
 * task.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher {
    public static class QuotaResetTests {
        /// <summary>
        /// Holds one controller and all the state its host reads, so every check starts from two
        /// exhausted accounts with "current" logged in.
        /// </summary>
        private sealed class Fixture {
            /// <summary>
            /// A fixed clock start keeps FetchedAt and ResetsAt deterministic, and Now only moves
            /// when a check advances it.
            /// </summary>
            internal readonly DateTimeOffset InitialNow = new DateTimeOffset(2030,1,1,0,0,0,TimeSpan.Zero);
            /// <summary>
            /// List order is priority order: index 0 ("higher") outranks index 1 ("current"), and
            /// reversing the list swaps their priority.
            /// </summary>
            internal readonly List<Account> Accounts = new List<Account>();
            internal readonly AutoSwitchHost Host;
            internal readonly AutoSwitchController Controller;
            /// <summary>
            /// Remaining percent per account id, read by Query; an id with no entry throws
            /// KeyNotFoundException, so any account that may be queried needs a value here.
            /// </summary>
            internal readonly Dictionary<string,double> Remaining = new Dictionary<string,double>();
            /// <summary>
            /// Ids in query order, cleared by checks that must prove an account was never queried.
            /// </summary>
            internal readonly List<string> Queries = new List<string>();
            internal DateTimeOffset Now;
            internal Account Current;
            /// <summary>
            /// Models the persisted wait intent as the id of the account whose quota failure was
            /// captured; ObserveQuotaWait sets it, a successful preparation or either cancel clears
            /// it, and ReadQuotaWaitSource exposes it.
            /// </summary>
            internal string PendingSource;
            /// <summary>
            /// Call counters for each host delegate; assertions compare them to exact values, so
            /// every delegate call during a tick is visible.
            /// </summary>
            internal int Observations;
            internal int Preparations;
            internal int Waits;
            internal int QuietChecks;
            internal int Applies;
            internal int Retains;
            internal int Launches;
            internal int Starts;
            internal int Restores;
            internal int WaitCancellations;
            internal int ContinuationCancellations;
            /// <summary>
            /// When false, ObserveQuotaWait reports no captured quota-stopped conversation and
            /// leaves PendingSource untouched, modelling an exhausted sample with nothing to
            /// resume.
            /// </summary>
            internal bool CaptureFailedForQuota=true;
            /// <summary>
            /// Both accounts start at zero allowance, so the first tick sees every account
            /// exhausted while "current", the lower-priority entry, is logged in.
            /// </summary>
            internal Fixture() {
                Now=InitialNow;
                Accounts.Add(Profile("higher"));
                Accounts.Add(Profile("current"));
                Current=Accounts[1];
                Remaining["higher"]=0;Remaining["current"]=0;
                Host=new AutoSwitchHost {
                    ReadCurrent=delegate { return Current; },
                    ReadAccounts=delegate { return Accounts; },
                    QueryUsage=Query,
                    UtcNow=delegate { return Now; },
                    ReadQuotaWaitSource=delegate { return PendingSource; },
                    ObserveQuotaWait=delegate(Account account,CancellationToken token){token.ThrowIfCancellationRequested();Observations++;if(CaptureFailedForQuota){PendingSource=account.Id;}return Task.FromResult(CaptureFailedForQuota);},
                    PrepareQuotaContinuation=async delegate(Account source,Account target,Func<CancellationToken,Task> revalidate,CancellationToken token) {Check(PendingSource==source.Id,"A quota continuation had no matching wait intent.");
                            // The controller's revalidate runs before PendingSource is cleared, so
                            // the wait counts as claimed only after validation passes; if
                            // revalidate throws, the intent stays recorded.
                            Preparations++;await revalidate(token);token.ThrowIfCancellationRequested();
                            PendingSource=null;},
                    WaitForRuntimeExit=delegate(CancellationToken token) {token.ThrowIfCancellationRequested();Waits++;return Task.FromResult(0);},
                    ConfirmRuntimeQuiet=delegate(CancellationToken token) {token.ThrowIfCancellationRequested();QuietChecks++;return Task.FromResult(0);},
                    PrepareApply=delegate(Account target,string expectedSourceId,CancellationToken token) {return Task.FromResult((Action)delegate {
                            // The returned action defers the credential write: when invoked, it
                            // requires that the login is still the expected source and differs
                            // from the target, then makes the target current.
                            Check(Current.Id==expectedSourceId&&target.Id!=Current.Id,"The reset path rewrote the same account or changed an unexpected login.");Applies++;Current=target;});},
                    RetainCurrentAccount=delegate(Account target) {Check(Current.Id==target.Id&&Waits==1&&QuietChecks==1,"Retaining the source preceded runtime shutdown and final validation.");Retains++;},
                    Launch=delegate { Check(Applies+Retains==1,"Restart preceded one account decision.");Launches++;return Task.FromResult(0);},
                    ContinueAfterSwitch=delegate(Account target,CancellationToken token) {token.ThrowIfCancellationRequested();Check(Current.Id==target.Id&&Launches==1,"Continuation preceded the chosen account or restart.");Starts++;return Task.FromResult(true);},
                    CancelQuotaWait=delegate{WaitCancellations++;PendingSource=null;return Task.FromResult(0);},
                    CancelContinuation=delegate{ContinuationCancellations++;PendingSource=null;return Task.FromResult(0);},
                    RestoreRuntimes=delegate{Restores++;return Task.FromResult(0);}};
                // Several checks later replace delegates on this same Host object after the
                // controller has been built.
                Controller=new AutoSwitchController(Host);
            }
            /// <summary>
            /// Builds a synthetic profile whose auth and email derive from the id, all on the
            /// "plus" plan.
            /// </summary>
            internal static Account Profile(string id) { return new Account { Id=id,Auth="synthetic-auth-"+id,Email=id+"@example.com",Plan="plus" }; }
            /// <summary>
            /// Samples carry FetchedAt equal to Now and a weekly window resetting one day ahead,
            /// with no other window; the freshness checks age or move these fields one at a time.
            /// </summary>
            internal AccountUsage Usage(double remaining) { return new AccountUsage { FetchedAt=Now,Weekly=new UsageWindow { RemainingPercent=remaining,ResetsAt=Now.AddDays(1) } }; }
            /// <summary>
            /// Honours cancellation before recording the id, so a cancelled query leaves no entry
            /// in Queries.
            /// </summary>
            internal Task<AccountUsage> Query(Account account,CancellationToken token) { token.ThrowIfCancellationRequested();Queries.Add(account.Id);return Task.FromResult(Usage(Remaining[account.Id])); }
            /// <summary>
            /// Enables monitoring and awaits one bounded tick; with a preset PendingSource this
            /// first tick already sees the restored intent.
            /// </summary>
            internal async Task Start() { Controller.Enable();await Finish(Controller.TickAsync()); }
            /// <summary>
            /// With both allowances at zero and capture on, one tick must record "current" as the
            /// wait source without stopping a runtime, writing credentials or sending anything.
            /// </summary>
            internal async Task EstablishWait() {
                await Start();
                Check(PendingSource=="current"&&Controller.Enabled&&Controller.State==AutoSwitchState.WaitingForQuota,"Exhausted accounts with a captured quota failure did not enter waiting state.");
                Check(Waits==0&&Applies==0&&Retains==0&&Launches==0&&Starts==0,"Entering quota wait stopped a runtime, wrote credentials or sent a message.");
            }
            /// <summary>
            /// Asserts that no credential write, retain, restart or continuation has happened.
            /// </summary>
            internal void CheckNoCommit() {Check(Applies==0&&Retains==0&&Launches==0&&Starts==0,"An unconfirmed reset committed or continued.");}
        }
        /// <summary>
        /// Throws a plain Exception so a failed condition surfaces through Run with its message.
        /// </summary>
        private static void Check(bool condition,string message){if(!condition){throw new Exception(message);}}
        /// <summary>
        /// Task.Run keeps the async body off any caller synchronization context, such as the WPF
        /// dispatcher, so blocking on GetResult cannot deadlock, and GetResult rethrows the
        /// original exception unwrapped.
        /// </summary>
        private static void Run(Func<Task> action) { Task.Run(action).GetAwaiter().GetResult(); }
        /// <summary>
        /// RunContinuationsAsynchronously keeps a TrySetResult inside a host delegate from running
        /// the waiting check's continuation inline on the controller's call stack.
        /// </summary>
        private static TaskCompletionSource<bool> Signal() { return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously); }
        /// <summary>
        /// If the five-second delay wins the race, the check fails; otherwise awaiting the
        /// operation again rethrows any exception it ended with.
        /// </summary>
        private static async Task Finish(Task operation) { Check(ReferenceEquals(await Task.WhenAny(operation,Task.Delay(5000)),operation),"Quota reset operation did not finish.");await operation; }

        /// <summary>
        /// The callback receives a display name and a synchronous body that throws on failure.
        /// </summary>
        public static void Register(Action<string,Action> test) {
            // The second tick still sees zero allowance everywhere, so the controller must stay
            // enabled in WaitingForQuota with no flight in progress.
            test("Quota reset wait leaves the App idle until fresh allowance exists",delegate {Run(async delegate {
                var f=new Fixture();await f.EstablishWait();await Finish(f.Controller.TickAsync());
                Check(f.Controller.Enabled&&f.Controller.State==AutoSwitchState.WaitingForQuota&&!f.Controller.IsRunning,"Waiting held a flight open or stopped the monitor.");
                Check(f.Waits==0&&f.QuietChecks==0&&f.Preparations==0,"Waiting bound or stopped a desktop before any allowance returned.");f.CheckNoCommit();});});
            // At 75 percent the higher account outranks the source, so the expected path is one
            // apply, one preparation, one launch and one continuation; a further tick must add
            // nothing.
            test("Quota reset of a higher priority account switches and continues once",delegate{Run(async delegate{
                var f=new Fixture();await f.EstablishWait();f.Remaining["higher"]=75;
                await Finish(f.Controller.TickAsync());Check(f.Current.Id=="higher"&&f.Applies==1&&f.Retains==0&&f.Preparations==1&&f.Launches==1&&f.Starts==1,"A higher-priority reset did not use the single continuation path.");
                await Finish(f.Controller.TickAsync());Check(f.Starts==1&&f.Applies==1&&f.Launches==1,"An already completed reset was repeated on the next tick.");});});
            // Retaining the current account needs exactly one runtime exit wait and one quiet
            // check first, which the RetainCurrentAccount delegate asserts; the auth string must
            // stay unchanged.
            test("Quota reset of the current account retains credentials and continues once",delegate{Run(async delegate{
                var f=new Fixture();await f.EstablishWait();string auth=f.Current.Auth;f.Remaining["current"]=50;
                await Finish(f.Controller.TickAsync());Check(f.Current.Id=="current"&&f.Current.Auth==auth&&f.Applies==0&&f.Retains==1&&f.Preparations==1&&f.Waits==1&&f.QuietChecks==1&&f.Launches==1&&f.Starts==1,"The current-account reset wrote credentials or skipped validated restart/continuation.");
                await Finish(f.Controller.TickAsync());Check(f.Starts==1&&f.Retains==1,"The same-account continuation repeated.");});});
            // Current has more allowance, 60 against 40, but higher still wins, so priority order
            // decides before the amount remaining.
            test("Simultaneous quota resets choose the highest priority before the current account",delegate{Run(async delegate{
                var f=new Fixture();await f.EstablishWait();f.Remaining["higher"]=40;f.Remaining["current"]=60;
                await Finish(f.Controller.TickAsync());Check(f.Current.Id=="higher"&&f.Applies==1&&f.Retains==0&&f.Starts==1,"The source's early Available result hid a higher-priority reset.");});});
            // After RemoveAt(0) only "current" remains, and Current still refers to it, so
            // recovery can only retain it.
            test("A single-account quota reset can continue without a credential write",delegate{Run(async delegate{
                var f=new Fixture();f.Accounts.RemoveAt(0);await f.EstablishWait();f.Remaining["current"]=80;
                await Finish(f.Controller.TickAsync());Check(f.Applies==0&&f.Retains==1&&f.Starts==1,"One account could not recover after its allowance reset.");});});
            // The usage sample has only a weekly window whatever the plan, so changing the plan
            // checks that a weekly-only reset is still accepted.
            test("Recovered weekly-only allowance remains eligible for quota continuation",delegate{Run(async delegate{
                var f=new Fixture();await f.EstablishWait();f.Current.Plan="prolite";f.Remaining["current"]=99;
                await Finish(f.Controller.TickAsync());Check(f.Retains==1&&f.Starts==1,"A missing five-hour window made a valid weekly-only reset unusable.");});});
            // The intent is present before the first tick and the allowance is already back, so
            // the very first tick has to resume it.
            test("A restored waiting intent handles an already refreshed current allowance",delegate{Run(async delegate{
                var f=new Fixture();f.PendingSource="current";f.Remaining["current"]=90;
                await f.Start();Check(f.Retains==1&&f.Starts==1,"An existing safe wait was lost to the normal Available early return.");});});
            // Both accounts are available and no intent exists, so ObserveQuotaWait must never
            // even be called.
            test("An available account without a quota wait never sends a continuation",delegate{Run(async delegate{
                var f=new Fixture();f.Remaining["current"]=90;f.Remaining["higher"]=90;
                await f.Start();f.CheckNoCommit();Check(f.Observations==0&&f.Preparations==0,"An ordinary idle account acquired an automatic continuation.");});});
            // Exhaustion is reported without a captured failure, so PendingSource stays null, and
            // a later recovery to 80 must not trigger a continuation.
            test("Exhaustion without an authoritative quota-stopped conversation does not create a wait",delegate{Run(async delegate{
                var f=new Fixture();f.CaptureFailedForQuota=false;await f.Start();
                Check(f.PendingSource==null&&f.Controller.Enabled&&f.Controller.State!=AutoSwitchState.WaitingForQuota,"A quota-zero sample alone created a continuation intent.");
                f.Remaining["current"]=80;await Finish(f.Controller.TickAsync());f.CheckNoCommit();});});
            // "lower" sits at index 2 below "current"; Queries is cleared after the wait begins,
            // so a reset of "lower" must be neither queried nor acted on.
            test("Quota wait never chooses a lower-priority reset",delegate{Run(async delegate{
                var f=new Fixture();f.Accounts.Add(Fixture.Profile("lower"));f.Remaining["lower"]=0;await f.EstablishWait();f.Queries.Clear();
                f.Remaining["lower"]=100;await Finish(f.Controller.TickAsync());f.CheckNoCommit();
                Check(f.PendingSource=="current"&&!f.Queries.Contains("lower"),"A lower-priority account displaced the recorded source while waiting.");});});
            // The prefix picks the defect (null usage, a sample two minutes old, or a weekly reset
            // equal to Now) and the suffix picks its account. Source faults hit "current" and
            // target faults hit "higher", which is set to 70; for example, "stale-target" ages
            // only the sample for higher.
            foreach(string mode in new[]{"unknown-source","stale-source","reset-source","unknown-target","stale-target","reset-target"}){
                test("Quota reset requires fresh allowance: "+mode,delegate{Run(async delegate{
                    var f=new Fixture();await f.EstablishWait();f.Remaining["higher"]=70;
                    f.Host.QueryUsage=delegate(Account account,CancellationToken token) {
                        token.ThrowIfCancellationRequested();
                        bool source=mode.EndsWith("source",StringComparison.Ordinal)?account.Id=="current":account.Id=="higher";
                        if(source&&mode.StartsWith("unknown",StringComparison.Ordinal)){return Task.FromResult((AccountUsage)null);}
                        AccountUsage usage=f.Usage(f.Remaining[account.Id]);
                        if(source&&mode.StartsWith("stale",StringComparison.Ordinal)){usage.FetchedAt=f.Now.AddMinutes(-2);}
                        if(source&&mode.StartsWith("reset",StringComparison.Ordinal)){usage.Weekly.ResetsAt=f.Now;}
                        return Task.FromResult(usage);};
                    await Finish(f.Controller.TickAsync());f.CheckNoCommit();Check(f.Preparations==0&&f.Waits==0,"Unconfirmed reset data reached continuation preparation.");});});}
            // Stopping without preserve must cancel the wait, so re-enabling with 90 percent back
            // has no intent left to resume.
            test("Stopping an idle quota wait cancels it before future allowance can resume",delegate{Run(async delegate{
                var f=new Fixture();await f.EstablishWait();await Finish(f.Controller.StopAsync(false));
                Check(f.PendingSource==null&&f.WaitCancellations>0&&!f.Controller.Enabled,"Stopping did not clear the outstanding wait intent.");
                f.Remaining["current"]=90;f.Controller.Enable();await Finish(f.Controller.TickAsync());f.CheckNoCommit();});});
            // StopAsync(true) lands while the only query is blocked, so the unclaimed intent must
            // survive. After monitoring restarts, two ticks must produce exactly one
            // retain-and-continue.
            test("Closing during a quota query preserves an unclaimed wait for one later continuation",delegate{Run(async delegate{
                var f=new Fixture();await f.EstablishWait();var entered=Signal();var original=f.Host.QueryUsage;
                // Task.Delay(-1, token) never finishes on its own and ends only when the
                // controller cancels the token.
                f.Host.QueryUsage=async delegate(Account account,CancellationToken token){entered.TrySetResult(true);await Task.Delay(-1,token);return f.Usage(0);};
                Task tick=f.Controller.TickAsync();await Finish(entered.Task);await Finish(f.Controller.StopAsync(true));await Finish(tick);
                Check(f.PendingSource=="current"&&f.WaitCancellations==0&&f.ContinuationCancellations==0&&!f.Controller.Enabled&&!f.Controller.IsRunning,
                    "Closing a read-only quota check cancelled the safe waiting intent.");
                f.CheckNoCommit();
                f.Host.QueryUsage=original;f.Remaining["current"]=70;f.Controller.Enable();await Finish(f.Controller.TickAsync());
                await Finish(f.Controller.TickAsync());Check(f.Retains==1&&f.Applies==0&&f.Starts==1&&f.Launches==1,
                    "The preserved wait was lost or resumed more than once after monitoring restarted.");});});
            // Before claim, the block sits in preparation while PendingSource is still set. After
            // claim, the default preparation has cleared it and the block sits in runtime
            // shutdown, which is why only that variant expects one restore.
            foreach(bool afterClaim in new[]{false,true}){
                test("Closing during quota preparation cancels an owned continuation "+(afterClaim?"after claim":"before claim"),delegate{Run(async delegate{
                    var f=new Fixture();await f.EstablishWait();f.Remaining["current"]=70;var entered=Signal();
                    Task tick;
                    if(afterClaim){
                        f.Host.WaitForRuntimeExit=async delegate(CancellationToken token){
                            Check(f.PendingSource==null,"Runtime shutdown began before the wait was claimed.");f.Waits++;
                            entered.TrySetResult(true);
                            await Task.Delay(-1,token);
                        };
                        tick=f.Controller.TickAsync();
                    }else{
                        f.Host.PrepareQuotaContinuation=async delegate(Account source,Account target,Func<CancellationToken,Task> _,CancellationToken token){
                            f.Preparations++;entered.TrySetResult(true);
                            await Task.Delay(-1,token);
                        };
                        tick=f.Controller.TickAsync();
                    }
                    await Finish(entered.Task);await Finish(f.Controller.StopAsync(true));await Finish(tick);
                    // Both variants expect exactly one continuation cancellation, whose delegate
                    // clears PendingSource, and no wait cancellation.
                    Check(f.PendingSource==null&&f.ContinuationCancellations==1&&f.WaitCancellations==0&&f.Restores==(afterClaim?1:0)&&!f.Controller.Enabled,
                        "Preserve-on-close retained a claimed/preparing continuation or skipped runtime recovery.");
                    f.CheckNoCommit();f.Controller.Enable();await Finish(f.Controller.TickAsync());f.CheckNoCommit();});});}
            // Switching the login to "higher" by hand, with allowance there, must drop the wait
            // instead of continuing on an account the source no longer matches.
            test("A manual login change invalidates the quota wait",delegate{Run(async delegate{
                var f=new Fixture();await f.EstablishWait();f.Current=f.Accounts[0];f.Remaining["higher"]=90;
                await Finish(f.Controller.TickAsync());f.CheckNoCommit();Check(f.PendingSource==null,"A wait survived changing the active account.");});});
            // Reversing the list inside preparation puts "current" ahead of "higher" before
            // revalidate runs, so revalidate is expected to throw; the exception after it fires
            // only if it did not.
            test("A changed priority before preparation validation never shuts down a runtime",delegate{Run(async delegate{
                var f=new Fixture();await f.EstablishWait();f.Remaining["higher"]=90;
                f.Host.PrepareQuotaContinuation=async delegate(Account source,Account target,Func<CancellationToken,Task> revalidate,CancellationToken token){
                    f.Preparations++;f.Accounts.Reverse();
                    await revalidate(token);
                    throw new Exception("Changed account order passed pre-claim validation.");};
                await Finish(f.Controller.TickAsync());f.CheckNoCommit();
                Check(f.Waits==0&&f.ContinuationCancellations>0,"Priority changes reached runtime shutdown or left a handoff owned.");});});
            // The source is depleted again between selection and revalidate, so revalidate must
            // reject it before any runtime shutdown.
            test("A selected account exhausted during prerequisite waiting is not resumed",delegate{Run(async delegate{
                var f=new Fixture();await f.EstablishWait();f.Remaining["current"]=90;
                f.Host.PrepareQuotaContinuation=async delegate(Account source,Account target,Func<CancellationToken,Task> revalidate,CancellationToken token){
                    f.Preparations++;f.Remaining["current"]=0;await revalidate(token);
                    throw new Exception("Depleted account passed pre-claim validation.");};
                await Finish(f.Controller.TickAsync());f.CheckNoCommit();Check(f.Waits==0,"A depleted reset reached shutdown.");});});
            // Each mode corrupts the state after shutdown has begun, so the final commit must
            // refuse it and restore runtimes exactly once.
            foreach(string mode in new[]{"depleted","priority","identity","stale"}){
                test("Quota reset final commit rejects "+mode+" after shutdown",delegate{Run(async delegate{
                    var f=new Fixture();await f.EstablishWait();
                    var originalWait=f.Host.WaitForRuntimeExit;
                    f.Remaining["higher"]=90;
                    f.Host.WaitForRuntimeExit=async delegate(CancellationToken token){await originalWait(token);
                        if(mode=="depleted"){f.Remaining["higher"]=0;}else if(mode=="priority"){f.Accounts.Reverse();}else if(mode=="identity"){f.Current=f.Accounts[0];}};
                    // Advancing the clock two minutes during the quiet check makes every sample
                    // fetched earlier two minutes old at the final commit.
                    if(mode=="stale"){f.Host.ConfirmRuntimeQuiet=delegate(CancellationToken token){f.QuietChecks++;f.Now=f.Now.AddMinutes(2);return Task.FromResult(0);};}
                    await Finish(f.Controller.TickAsync());f.CheckNoCommit();
                    Check(f.Restores==1,"Aborting after shutdown failed to recover the existing runtime.");});});}
            // A second TickAsync during an active flight must return the same Task instance
            // instead of starting another preparation.
            test("Concurrent reset ticks share one preparation and cancellation stops before commit",delegate{Run(async delegate{
                var f=new Fixture();await f.EstablishWait();f.Remaining["current"]=90;var entered=Signal();
                f.Host.PrepareQuotaContinuation=async delegate(Account source,Account target,Func<CancellationToken,Task> _,CancellationToken token){
                    f.Preparations++;entered.TrySetResult(true);await Task.Delay(-1,token);};
                Task first=f.Controller.TickAsync();await Finish(entered.Task);Check(ReferenceEquals(first,f.Controller.TickAsync())&&f.Preparations==1,"Concurrent ticks created competing reset preparations.");
                await Finish(f.Controller.StopAsync(false));await Finish(first);f.CheckNoCommit();
                Check(f.PendingSource==null&&!f.Controller.Enabled&&f.Waits==0,"Cancellation retained or executed the reset intent.");});});
            // The lost acknowledgement is counted before the throw, so the continuation may have
            // been delivered; the controller must fault and disarm rather than send it again.
            test("An uncertain reset continuation is never sent again",delegate{Run(async delegate{
                var f=new Fixture();await f.EstablishWait();f.Remaining["current"]=90;
                f.Host.ContinueAfterSwitch=delegate(Account target,CancellationToken token){
                    f.Starts++;throw new System.IO.IOException("Synthetic lost start acknowledgement.");};
                await Finish(f.Controller.TickAsync());await Finish(f.Controller.TickAsync());
                Check(f.Starts==1&&f.Retains==1&&f.Applies==0&&f.Launches==1&&!f.Controller.Enabled&&f.Controller.State==AutoSwitchState.Faulted&&f.ContinuationCancellations>0,
                    "An uncertain reset continuation was repeated or monitoring stayed armed.");});});
        }
    }
}
