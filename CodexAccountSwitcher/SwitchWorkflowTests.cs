/*
 * Tests the order of a switch: repeatedly probe for blocking processes, apply credentials only
 * once the probe reports clear, then launch. The probes are scripted queues of booleans, where
 * true means blockers remain. The tests check that applying precedes launching and that
 * cancellation, timeout, a failed probe or a failed apply stops everything after it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher {
    public static class SwitchWorkflowTests {
        static void Check(bool condition) {
            if (!condition) throw new Exception("Assertion failed");
        }

        /// <summary>
        /// Both zero intervals remove waiting between probes, so the tests never sleep, and only
        /// the timeout varies. GetAwaiter().GetResult() rethrows the task's own exception rather
        /// than an AggregateException, so the catch blocks below can match specific types.
        /// </summary>
        static void Run(Func<Task<bool>> probe, Action apply, Action launch, CancellationToken token, TimeSpan timeout) {
            SwitchWorkflow.RunAsync(probe, apply, launch, token, TimeSpan.Zero, TimeSpan.Zero, timeout).GetAwaiter().GetResult();
        }

        public static void Register(Action<string, Action> test) {
            test("Wait for the IDE backend as well as desktop, then apply before launching", () => {
                // Queue.Dequeue throws once the queue is empty, so an extra probe fails the test.
                // Emptying the queue exactly shows two busy probes followed by two clear ones
                // before applying.
                Queue<bool> snapshots = new Queue<bool>(new[] { true, true, false, false });
                List<string> events = new List<string>();
                Run(() => Task.FromResult(snapshots.Dequeue()), () => events.Add("applied"), () => events.Add("launched"), CancellationToken.None, TimeSpan.FromSeconds(5));
                Check(snapshots.Count == 0 && string.Join(",", events) == "applied,launched");
            });

            test("A process reappearing during the quiet interval delays credential changes", () => {
                Queue<bool> snapshots = new Queue<bool>(new[] { false, true, false, false });
                int applied = 0;
                // A single clear probe is not enough. After false then true, applying happens only
                // once the last two false values have been consumed.
                Run(() => Task.FromResult(snapshots.Dequeue()), () => { Check(snapshots.Count == 0); applied++; }, () => { }, CancellationToken.None, TimeSpan.FromSeconds(5));
                Check(applied == 1);
            });

            test("Cancelling while an IDE is running never writes credentials or launches", () => {
                using (CancellationTokenSource cancel = new CancellationTokenSource()) {
                    bool touched = false;
                    bool canceled = false;
                    try {
                        Run(() => {
                            // The probe cancels the token itself and then reports busy, so
                            // cancellation arrives while blockers remain.
                            cancel.Cancel();
                            return Task.FromResult(true);
                        }, () => touched = true, () => touched = true, cancel.Token, TimeSpan.FromSeconds(5));
                    } catch (OperationCanceledException) {
                        canceled = true;
                    }
                    Check(canceled && !touched);
                }
            });

            test("A blocked switch times out without applying or launching", () => {
                bool touched = false;
                bool timedOut = false;
                try {
                    // With a zero timeout and a probe that is always busy, a UserError is expected
                    // before either action runs.
                    Run(() => Task.FromResult(true), () => touched = true, () => touched = true, CancellationToken.None, TimeSpan.Zero);
                } catch (UserError) {
                    timedOut = true;
                }
                Check(timedOut && !touched);
            });

            test("Process inspection failure cannot be mistaken for an exited application", () => {
                bool touched = false;
                bool failed = false;
                try {
                    // A throwing probe must propagate its UserError instead of being read as "no
                    // blockers".
                    Run(() => { throw new UserError("Inspection unavailable"); }, () => touched = true, () => touched = true, CancellationToken.None, TimeSpan.Zero);
                } catch (UserError) {
                    failed = true;
                }
                Check(failed && !touched);
            });

            test("Failed credential application never launches the desktop", () => {
                bool launched = false;
                bool failed = false;
                try {
                    // The probe reports clear at once, so apply runs and throws, and launch must
                    // not follow.
                    Run(() => Task.FromResult(false), () => { throw new UserError("Write failed"); }, () => launched = true, CancellationToken.None, TimeSpan.FromSeconds(5));
                } catch (UserError) {
                    failed = true;
                }
                Check(failed && !launched);
            });
        }
    }
}
