/*
 * These scenarios check that desktop session supervision never treats an unconfirmed or abnormal
 * exit as a clean one, and that busy, stale or revoked state keeps sessions from closing or
 * counting as ready. SocketScenario methods drive a SocketFixture that holds a live owner App and
 * a backend member. The smaller nested classes are counters and scripted status readers whose
 * answers depend on how many times they have been called, for use by shutdown and
 * DesktopRecoveryReadiness.WaitAsync paths. Every expectation goes through Check with the message
 * to report when it does not hold.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher
{
    public static partial class DesktopSessionTests
    {
        private sealed partial class SocketScenario
        {
            /// <summary>
            /// The backend is made to exit with code 7 while the owner App is still alive. That
            /// exit must be recorded as a backend exit but not as a normal exit or owner cleanup.
            /// Once the App is gone too, retirement must succeed without any normal-exit evidence.
            /// </summary>
            public void UnexpectedExit()
            {
                using (var fixture = new SocketFixture(app, backend, "unexpected-exit"))
                {
                    // Running is waited on as a task, so the check only passes if the crash
                    // request actually ends the backend within 7000 ms.
                    fixture.Member.Forward(ManagedBridge.Encode(new { id = "fixture:crash", method = "test/crash", @params = new { } }));
                    Check(fixture.Member.Running.Wait(7000), "Fixture backend did not exit unexpectedly.");
                    Check(fixture.Member.BackendExited && fixture.Member.Bridge.ExitCode == 7 && !fixture.Member.Exited0 && !fixture.Member.OwnerExitCleanup, "Unexpected exit was promoted to a confirmed normal exit.");
                    Check(!DesktopRuntimeHost.OwnedAppsExited(fixture.App, new[] { fixture.App }), "A surviving App was ignored during retirement.");
                    // Writing the .stop file beside the marker is what ends the owner App here, as
                    // the WaitForExit check that follows depends on.
                    File.WriteAllText(fixture.Marker + ".stop", "normal-owner-exit");
                    Check(fixture.App.WaitForExit(5000), "Fixture owner did not exit.");
                    // Release needs every owned App to be gone and the backend exit to have been
                    // observed, while Exited0 stays false. This shows an abnormal exit alone is
                    // enough to free the supervisor.
                    var released = DesktopRuntimeHost.OwnedAppsExited(fixture.App, new[] { fixture.App }) && fixture.Member.BackendExited && !fixture.Member.Exited0;
                    Check(released, "A fully gone unexpected-exit session still required normal-exit evidence to release its supervisor.");
                }
            }

            /// <summary>
            /// The owner has truly exited, but the list also holds a handle that cannot be queried.
            /// OwnedAppsExited must then answer false rather than skip that handle.
            /// </summary>
            public void UnavailableHandle()
            {
                using (var fixture = new SocketFixture(app, backend, "idle"))
                {
                    File.WriteAllText(fixture.Marker + ".stop", "normal-owner-exit");
                    Check(fixture.App.WaitForExit(5000), "Fixture owner did not exit.");
                    // The Process is never started and is then disposed, so it has no process
                    // behind it to report an exit.
                    var unavailable = new Process();
                    unavailable.Dispose();
                    Check(!DesktopRuntimeHost.OwnedAppsExited(fixture.App, new[] { fixture.App, unavailable }), "An unavailable handle was accepted as positive exit evidence.");
                    // The idle backend was never seen to exit, so the owner leaving must not mark
                    // it as exited.
                    Check(!fixture.Member.BackendExited && !fixture.Member.Exited0, "An unobserved backend exit was accepted.");
                }
            }

            /// <summary>
            /// Shutdown target that always reports success with exit code 0. The closes field
            /// counts calls so a test can assert how many times shutdown ran.
            /// </summary>
            internal sealed class ShutdownCounter
            {
                public SocketScenario Scenario;
                public int closes;

                public DesktopShutdownResult Shutdown()
                {
                    closes++;
                    return new DesktopShutdownResult { Success = true, ExitCode = 0 };
                }
            }
        }

        /// <summary>
        /// Saves a record that says quiesced but has lost its Known and Idle proof. Reading it back
        /// must yield recoveryRequired with reason desktopQuiescenceProofLost. Inspection must
        /// still return no entries, and the file on disk must keep its original text.
        /// </summary>
        private sealed class HistoricProofCase
        {
            public SocketScenario Scenario;
            public bool captured;

            public void Run()
            {
                var identity = DeadCatalogIdentity(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DesktopRuntimeHost.exe"));
                using (var fixture = new RecordFixture(identity, new[] { identity }))
                {
                    fixture.Record.State = "quiesced";
                    fixture.Record.Known = fixture.Record.Idle = false;
                    fixture.Record.AllBackendsExited = true;
                    // When captured is true the saved flag is false, so the snapshot check shows
                    // the App exit flag is passed through as saved and never made up.
                    fixture.Record.AppExitConfirmed = !captured;
                    fixture.Save();
                    var snapshot = DesktopSessionFiles.ReadSnapshot(Path.Combine(fixture.Directory, "session.json"));
                    Check(snapshot.State == "recoveryRequired" && !snapshot.Known && !snapshot.Idle && snapshot.Reason == "desktopQuiescenceProofLost" && snapshot.AppExitConfirmed == !captured, "Historic lost proof became a successful paused state or fabricated App exit.");
                    Check(fixture.Client.InspectAsync(CancellationToken.None).GetAwaiter().GetResult().Count == 0, "An expired historical transition poisoned subsequent inspection.");
                    Check(File.ReadAllText(Path.Combine(fixture.Directory, "session.json"), Encoding.UTF8).Contains("quiesced"), "Historical normalization rewrote private data.");
                }
            }
        }

        /// <summary>
        /// captured picks the busy condition: "turn", "pending" or "background" sets that counter
        /// to 1, and any other value clears Known instead. In every case Close must fail without
        /// committing or shutting anything down. Unprepare must be called exactly once, and the
        /// session must not stay frozen.
        /// </summary>
        private sealed class NonquietMemberCase
        {
            public SocketScenario Scenario;
            public string captured;

            public void Run()
            {
                var member = new Member();
                if (captured == "turn")
                {
                    member.Turns = 1;
                }
                else if (captured == "pending")
                {
                    member.Pending = 1;
                }
                else if (captured == "background")
                {
                    member.Background = 1;
                }
                else
                {
                    member.Known = false;
                }
                var harness = new Harness(new[] { member });
                Check(!harness.Close(), "Nonquiet member was accepted.");
                Check(member.CommitCalls == 0 && !member.Gone && harness.Shutdowns == 0 && member.UnprepareCalls == 1 && !harness.Session.Frozen, "Nonquiet failure closed a backend or did not reopen admission.");
            }
        }

        /// <summary>
        /// Observe returns false on calls 1 and 2 and true from call 3 on, because the counter is
        /// incremented before it is compared.
        /// </summary>
        private sealed class ObservationCounter
        {
            public int observations;

            public bool Observe()
            {
                return ++observations >= 3;
            }
        }

        private sealed class RejectCounter
        {
            public int rejects;

            /// <summary>
            /// The id is ignored; only the number of rejections is kept.
            /// </summary>
            public void Reject(object id)
            {
                rejects++;
            }
        }

        private sealed class EarlyStatusReader
        {
            public string id;
            public DesktopSessionState early;
            public int reads;

            /// <summary>
            /// The first read returns the preset early state. Every later read returns generation
            /// 2, running, with one active turn, so a waiter that moves past the first answer meets
            /// a busy session.
            /// </summary>
            public Task<DesktopSessionState> ReadAsync(CancellationToken token)
            {
                reads++;
                return Task.FromResult(reads == 1 ? early : new DesktopSessionState { SessionId = id, Generation = 2, State = "running", Known = true, RecoveryAccepted = true, ControlEnabled = true, ActiveTurns = 1 });
            }
        }

        private sealed class StaleGenerationReader
        {
            public string id;
            public int reads;

            /// <summary>
            /// Reads answer generation 1, then throw IOException, then generation 3 from the third
            /// read on. This walks a waiter through a failed read into a newer generation.
            /// </summary>
            public Task<DesktopSessionState> ReadAsync(CancellationToken token)
            {
                reads++;
                if (reads == 2)
                {
                    throw new IOException("Fake stale-generation status.");
                }
                return Task.FromResult(new DesktopSessionState { SessionId = id, Generation = reads == 1 ? 1 : 3, State = "running", Known = true, RecoveryAccepted = true, ControlEnabled = true });
            }
        }

        private sealed class StartingStateWait
        {
            public string id;
            public HashSet<string> touched;
            public int reads;

            /// <summary>
            /// The reader always reports "starting" with Known left false, so the wait never sees a
            /// ready state in the 80 ms and 2 ms spans it is given. Any exception it raises reaches
            /// the caller through GetResult, and reads records how often status was polled.
            /// </summary>
            public void Run()
            {
                DesktopRecoveryReadiness.WaitAsync(touched, id, 1, () => true, (CancellationToken token) =>
                {
                    reads++;
                    return Task.FromResult(new DesktopSessionState { SessionId = id, Generation = 1, State = "starting", RecoveryAccepted = true, ControlEnabled = true });
                }, TimeSpan.FromMilliseconds(80), TimeSpan.FromMilliseconds(2), CancellationToken.None).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Shared holder, so code outside RevocationWait can switch revocation on while a wait is
        /// running.
        /// </summary>
        private sealed class RevocationFlag
        {
            public bool globalRevocation;
        }

        private sealed class RevocationWait
        {
            public RevocationFlag Revocation;
            public string id;
            public HashSet<string> touched;
            public int reads;
            public bool enabled;

            public void Run()
            {
                DesktopRecoveryReadiness.WaitAsync(touched, id, 1, () => enabled, (CancellationToken token) =>
                {
                    reads++;
                    // After the flag is set, the next read turns enabled off, so the enabled
                    // delegate returns false from then on. The reported ControlEnabled follows the
                    // flag, so it is false before revocation.
                    if (Revocation.globalRevocation)
                    {
                        enabled = false;
                    }
                    return Task.FromResult(new DesktopSessionState { SessionId = id, Generation = 1, State = "running", Known = true, RecoveryAccepted = true, ControlEnabled = Revocation.globalRevocation });
                }, TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(1), CancellationToken.None).GetAwaiter().GetResult();
            }
        }

        private sealed class BusyOrphanCase
        {
            public SocketScenario Scenario;
            public string captured;

            /// <summary>
            /// captured names the fixture mode that keeps the orphaned backend busy. Neither
            /// reading its status nor a prepare that fails must end the backend, close its feed or
            /// stop the owner App.
            /// </summary>
            public void Run()
            {
                using (var fixture = new SocketFixture(Scenario.app, Scenario.backend, captured))
                {
                    var status = fixture.Member.Status();
                    Check(!DesktopSessionFiles.Flag(status, "idle") && !fixture.Member.Running.IsCompleted, "Live orphan work was discarded.");
                    var prepared = fixture.Member.Prepare();
                    Check(!DesktopSessionFiles.Quiet(prepared) && !fixture.Member.Running.IsCompleted && !fixture.Member.Feed.Ended && !fixture.App.HasExited, "Socket EOF or nonquiet prepare ended a busy backend.");
                    // The prepare above did not reach a quiet state, so Unprepare is called to
                    // undo it before the fixture is disposed.
                    fixture.Member.Unprepare();
                }
            }
        }
    }
}
