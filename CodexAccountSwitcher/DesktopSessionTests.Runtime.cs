/*
 * Registers named checks through a caller-supplied callback for the account switcher's handling of
 * the desktop App's background runtime. The checks build session states, raw snapshot
 * dictionaries, harnessed quiesce transactions and on-disk record fixtures. They cover diagnostic
 * projection, readiness and shutdown gates, strict snapshot validation, locking during status
 * refresh, the prepare/commit/shutdown order, orphan handling, environment overrides and recovery
 * polling. Tests that change process-wide environment variables restore them in finally blocks,
 * and tests that look up the current process's identity dispose its Lifetime when one is returned.
 * End-to-end tests against the fake App and backend executables are registered only when both
 * files sit beside the test binaries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CodexAccountSwitcher
{
    public static partial class DesktopSessionTests
    {
        /// <summary>
        /// Passes each check to test as a name and a body, in a fixed order. Whether and when a
        /// body runs is decided by that callback, not here. Bodies share no state with each other
        /// except process-wide environment variables, which the tests that change them restore.
        /// </summary>
        public static void Register(Action<string, Action> test)
        {
            // The grouped registrations from the other parts of this partial class come first, so
            // their checks are handed to the callback before the inline ones below.
            RegisterBootstrapEncodingTests(test);
            RegisterContinuationRetirementTests(test);
            RegisterMemberGroupTests(test);
            RegisterSharedStatusTests(test);
            RegisterControlPreferenceTests(test);
            RegisterLocalWorkConfigurationTests(test);
            test("Desktop diagnostics project only content-free state and bound unknown reasons", delegate()
            {
                // One marker string is planted in every free-form field (Home, host path, Reason),
                // so a leak of any of them shows up as a simple substring match in the encoded
                // report.
                string secret = "private-fixture-marker";
                DesktopSessionState state = new DesktopSessionState
                {
                    SessionId = Guid.NewGuid().ToString("N"),
                    Generation = 1,
                    State = "running",
                    TransportReady = true,
                    Home = secret,
                    Host = new DesktopProcessIdentity
                    {
                        ExecutablePath = secret,
                        Pid = 123
                    },
                    Reason = secret
                };
                // The report is encoded to JSON text with a null second argument, so the following
                // checks run against exactly what would be emitted, including property names.
                string unknown = ManagedBridge.Encode(Program.CreateDesktopDiagnosticsReport(
                    new[] { state },
                    null));
                // Besides the marker value, the names Home, Host, OwnedActors and Pid must not
                // appear at all. The projection has to drop these properties entirely, not just
                // blank their values.
                Check(
                    !unknown.Contains(secret) &&
                    !unknown.Contains("Home") &&
                    !unknown.Contains("Host") &&
                    !unknown.Contains("OwnedActors") &&
                    !unknown.Contains("Pid"),
                    "Diagnostic output exposed process paths or private fields.");
                // The report is parsed back to check its shape: success is true, there is exactly
                // one session, and an unrecognized Reason is collapsed to the fixed value "other"
                // rather than echoed.
                Dictionary<string, object> result = ManagedBridge.Parse(unknown);
                object[] sessions = result["sessions"] as object[];
                Dictionary<string, object> diagnostic =
                    sessions[0] as Dictionary<string, object>;
                Check(
                    Equals(result["success"], true) &&
                    sessions.Length == 1 &&
                    DesktopSessionFiles.Text(diagnostic, "Reason") == "other",
                    "Diagnostic projection lost state or echoed a free-form reason.");
                // The same state object is reused with a recognized reason code. "initializing"
                // must pass through unchanged, which shows the collapse to "other" applies only to
                // unknown text.
                state.Reason = "initializing";
                Check(
                    ManagedBridge.Encode(Program.CreateDesktopDiagnosticsReport(
                        new[] { state }, null)).Contains("initializing"),
                    "A known content-free diagnostic code was lost.");
                // "localWorkPolicyChanged" is another recognized code. It must survive projection
                // so a restart caused by a Local Work policy change stays visible in diagnostics.
                state.Reason = "localWorkPolicyChanged";
                Check(
                    ManagedBridge.Encode(Program.CreateDesktopDiagnosticsReport(
                        new[] { state },
                        null)).Contains("localWorkPolicyChanged"),
                    "The managed Local Work restart reason was lost.");
            });
            test("Only a transient read failure from a live authorized desktop defers continuation capture", delegate()
            {
                // Running, control enabled and transport ready together form the live, authorized
                // baseline. Each later case changes only the reason or one of these three fields.
                DesktopSessionState state = new DesktopSessionState
                {
                    State = "running",
                    ControlEnabled = true,
                    TransportReady = true
                };
                // These three reasons are treated as transient read failures. With the live
                // baseline, each must defer continuation capture instead of failing closed.
                foreach (string reason in new[]
                {
                    "runtimeQueryUnavailable",
                    "runtimeChangedDuringQuery",
                    "initializing"
                })
                {
                    state.Reason = reason;
                    Check(
                        DesktopSessionClient.IsContinuationCaptureDeferred(state),
                        "A recoverable read failed closed indefinitely.");
                }
                // These reasons describe a real change or a broken connection. Even on the same
                // live baseline they must not defer, so capture fails closed for them.
                foreach (string reason in new[]
                {
                    "localWorkPolicyChanged",
                    "desktopTransportDisconnected",
                    "unrecognizedBackendProtocol"
                })
                {
                    state.Reason = reason;
                    Check(
                        !DesktopSessionClient.IsContinuationCaptureDeferred(state),
                        "An unsafe desktop state was treated as transient.");
                }
                // From here on the reason stays transient, and each liveness condition is removed
                // in turn. The previous one is restored before the next is removed, so each check
                // isolates a single cause for refusing deferral.
                state.Reason = "runtimeQueryUnavailable";
                state.ControlEnabled = false;
                Check(
                    !DesktopSessionClient.IsContinuationCaptureDeferred(state),
                    "A revoked session deferred capture.");
                state.ControlEnabled = true;
                state.TransportReady = false;
                Check(
                    !DesktopSessionClient.IsContinuationCaptureDeferred(state),
                    "A disconnected session deferred capture.");
                state.TransportReady = true;
                // Any recorded backend exit code, 1 in this case, must stop deferral even though
                // control and transport are both still reported up.
                state.BackendExitCode = 1;
                Check(
                    !DesktopSessionClient.IsContinuationCaptureDeferred(state),
                    "An exited backend deferred capture.");
            });
            test("Desktop transport startup readiness does not authorize an unknown runtime shutdown", delegate()
            {
                string expectedId = Guid.NewGuid().ToString("N");
                // The transport is established but the work state is unknown: Known and Idle are
                // both false and the reason is a transient query failure. This is the gap between
                // being ready to launch and being allowed to shut down.
                DesktopSessionState state = new DesktopSessionState
                {
                    SessionId = expectedId,
                    Generation = 1,
                    State = "running",
                    ControlEnabled = true,
                    TransportReady = true,
                    Known = false,
                    Idle = false,
                    Reason = "runtimeQueryUnavailable"
                };
                // Launch readiness needs only the session id, a live authorized running session
                // and the transport handshake. It must not wait for the work state to become
                // known.
                Check(
                    DesktopSessionClient.IsLaunchTransportReady(state, expectedId),
                    "A live established transport still waited for full work-state certainty to finish startup.");
                // The same state must not permit shutdown when passed with an empty
                // RuntimeInspection and a false flag. An established transport alone gives no
                // permission to close or switch.
                Check(
                    !RuntimeCoordinator.MayBeginShutdown(
                        new RuntimeInspection(),
                        new[] { state },
                        false),
                    "Transport readiness was mistaken for permission to close or switch an unknown runtime.");

                // The test process itself serves as a real, live process, so
                // DesktopNative.Identity returns an identity whose process is certainly running
                // while the checks run.
                using (Process current = Process.GetCurrentProcess())
                {
                    DesktopProcessIdentity identity = DesktopNative.Identity(current.Id);
                    Check(identity != null, "Fixture process identity unavailable.");
                    // The session claims the live process as both host and owned actor. This
                    // checks whether an unknown-state session can hide its own processes from the
                    // blocker list.
                    state.Host = identity;
                    state.OwnedActors.Add(identity);
                    ProcessBlocker blocker = new ProcessBlocker
                    {
                        Pid = identity.Pid,
                        Kind = "Integration",
                        Name = "DesktopRuntimeHost.exe"
                    };
                    // The client gets the temp directory for both path arguments and a delegate
                    // that always reports the single blocker. FilterOwnedProcesses is then called
                    // directly with that same blocker.
                    DesktopSessionClient client = new DesktopSessionClient(
                        Path.GetTempPath(),
                        Path.GetTempPath(),
                        delegate() { return new List<ProcessBlocker>(new[] { blocker }); });
                    // The blocker must survive filtering. A session whose work state is unknown
                    // must not exempt processes it owns, or a busy host could slip past the switch
                    // guard.
                    Check(
                        client.FilterOwnedProcesses(
                            new List<ProcessBlocker>(new[] { blocker }),
                            new[] { state }).Count == 1,
                        "A transport-ready unknown state removed a real process blocker.");
                    // Lifetime is released only when the identity lookup supplied one. This runs
                    // before the using block ends, so it is released ahead of the Process object.
                    if (identity.Lifetime != null)
                    {
                        identity.Lifetime.Dispose();
                    }
                }

                // Switching to known and idle, with the same empty inspection and false flag, must
                // now allow shutdown. This shows the earlier refusal came from the unknown work
                // state alone.
                state.Known = true;
                state.Idle = true;
                Check(
                    RuntimeCoordinator.MayBeginShutdown(
                        new RuntimeInspection(),
                        new[] { state },
                        false),
                    "The original known-idle shutdown gate changed.");
            });
            test("Desktop launch transport readiness requires the current running authorized session", delegate()
            {
                string expectedId = Guid.NewGuid().ToString("N");
                // The factory returns a new fully ready state on every call, so each negative case
                // changes exactly one field without inheriting edits from the case before it.
                Func<DesktopSessionState> readyState = delegate()
                {
                    return new DesktopSessionState
                    {
                        SessionId = expectedId,
                        Generation = 1,
                        State = "running",
                        ControlEnabled = true,
                        TransportReady = true
                    };
                };
                // A null state, meaning no live state could be read, must never count as ready for
                // the expected session.
                Check(
                    !DesktopSessionClient.IsLaunchTransportReady(null, expectedId),
                    "Missing live state established readiness.");
                // TransportReady is false while Known and Idle are true. A known work status must
                // not stand in for the transport handshake.
                DesktopSessionState state = readyState();
                state.TransportReady = false;
                state.Known = true;
                state.Idle = true;
                Check(
                    !DesktopSessionClient.IsLaunchTransportReady(state, expectedId),
                    "Known work status replaced the transport handshake.");
                state = readyState();
                state.ControlEnabled = false;
                Check(
                    !DesktopSessionClient.IsLaunchTransportReady(state, expectedId),
                    "Revoked transport became ready.");
                state = readyState();
                // An exit code of 0 still blocks readiness. Any recorded backend exit, successful
                // or not, means there is no live backend to hand the launch to.
                state.BackendExitCode = 0;
                Check(
                    !DesktopSessionClient.IsLaunchTransportReady(state, expectedId),
                    "An exited backend became ready.");
                state = readyState();
                // Generation 0 marks a session with no admitted backend yet, so it must not
                // satisfy a launch even with every other field set to ready.
                state.Generation = 0;
                Check(
                    !DesktopSessionClient.IsLaunchTransportReady(state, expectedId),
                    "A session without an admitted backend became ready.");
                state = readyState();
                // A "quiesced" session has paused its connection and does not count as a running
                // launch, even with the transport flag still true.
                state.State = "quiesced";
                Check(
                    !DesktopSessionClient.IsLaunchTransportReady(state, expectedId),
                    "A paused connection was reported as a running launch.");
                // A fresh random id stands in for the expected session, so an otherwise perfect
                // state from a different session must not fulfil this launch.
                Check(
                    !DesktopSessionClient.IsLaunchTransportReady(
                        readyState(),
                        Guid.NewGuid().ToString("N")),
                    "Another session fulfilled this launch.");
            });
            test("Desktop transport readiness is optional for legacy metadata and strictly typed when supplied", delegate()
            {
                // RawState supplies a snapshot dictionary that passes validation. Removing
                // TransportReady must still pass, so records written before the field existed stay
                // readable.
                Dictionary<string, object> legacy = RawState();
                legacy.Remove("TransportReady");
                DesktopSessionFiles.ValidateSnapshot(legacy);
                // Once the key is present, null, the string "true" and the integer 1 must all be
                // rejected. Only a real boolean is accepted, and an explicit null does not count
                // as absent.
                foreach (object invalid in new object[] { null, "true", 1 })
                {
                    legacy["TransportReady"] = invalid;
                    Check(
                        Rejected(delegate()
                        {
                            DesktopSessionFiles.ValidateSnapshot(legacy);
                        }),
                        "A malformed transport-ready field was accepted.");
                }
                // Putting a real true back must validate again. This shows the rejections above
                // came from the field's type, not from the dictionary having been changed in other
                // ways.
                legacy["TransportReady"] = true;
                DesktopSessionFiles.ValidateSnapshot(legacy);
            });
            test("Desktop unknown work-state descriptions distinguish an established connection without echoing diagnostic content", delegate()
            {
                // No Known or Idle values are set, so the state is unknown while the transport is
                // up. The reason names a transient query failure.
                DesktopSessionState state = new DesktopSessionState
                {
                    State = "running",
                    ControlEnabled = true,
                    TransportReady = true,
                    Reason = "runtimeQueryUnavailable"
                };
                // The description must contain the phrases for a connected backend, an unfinished
                // query and a blocked switch. It must never contain the word for idle, which would
                // wrongly suggest the switch may go ahead.
                Check(
                    state.Describe().Contains("後端已連線") &&
                    state.Describe().Contains("查詢未完成") &&
                    state.Describe().Contains("阻止切換") &&
                    !state.Describe().Contains("閒置"),
                    "A connected unknown state was described as idle or an unstarted transport.");
                // Each transient reason has its own wording. A work state that changed during the
                // query must be worded differently from a query that did not finish.
                state.Reason = "runtimeChangedDuringQuery";
                Check(
                    state.Describe().Contains("工作狀態變動"),
                    "A changing work state lost its explanation.");
                // Initialization must read as still obtaining the work state, so it cannot be
                // mistaken for a check that completed.
                state.Reason = "initializing";
                Check(
                    state.Describe().Contains("取得工作狀態"),
                    "Initialization status was indistinguishable from a finished work-state check.");
                // For an unrecognized reason the description must not contain the reason text
                // itself. Free-form diagnostics never reach the interface.
                state.Reason = "private-fixture-detail";
                Check(
                    !state.Describe().Contains(state.Reason),
                    "An unrecognized diagnostic value was echoed into the interface.");
            });
            test("Desktop public quiescence downgrades lost proof while retaining its private recovery stage", delegate()
            {
                // The transaction's private stage is quiesced and its EOF is committed. The public
                // stage is computed from that stage and a proof flag, without touching the
                // transaction.
                DesktopSessionTransaction transaction = new DesktopSessionTransaction
                {
                    Stage = "quiesced",
                    EofCommitted = true
                };
                // With complete proof, the private quiesced stage is published unchanged.
                Check(
                    DesktopRuntimeHost.PublicSnapshotStage(transaction.Stage, true) == "quiesced",
                    "Complete proof lost successful quiescence.");
                // Without proof, the published stage becomes "recoveryRequired", while the
                // transaction still holds "quiesced" and EofCommitted. The public view is
                // downgraded, but the private recovery ownership is kept.
                Check(
                    DesktopRuntimeHost.PublicSnapshotStage(transaction.Stage, false)
                        == "recoveryRequired" &&
                    transaction.Stage == "quiesced" &&
                    transaction.EofCommitted,
                    "Lost proof either produced an invalid public state or discarded private recovery ownership.");
                // The downgrade applies only to quiesced. A running stage without proof is
                // published as running.
                Check(
                    DesktopRuntimeHost.PublicSnapshotStage("running", false) == "running",
                    "A normal running stage was altered.");
            });
            // Two variants are registered: true leaves App exit unconfirmed ("reopened App"), and
            // false records it as confirmed ("late failed status"). Under C# 5 foreach rules, each
            // lambda captures its own iteration's value.
            foreach (bool capturedTranscript in new[] { false, true })
            {
                test("Desktop historical quiesced record with " +
                    (capturedTranscript ? "reopened App" : "late failed status") +
                    " is downgraded without granting idle", delegate()
                {
                    using (Process current = Process.GetCurrentProcess())
                    {
                        // The live test process is recorded as both host and sole owned actor, so
                        // the quiesced record claims exit while its recorded process is plainly
                        // still running.
                        DesktopProcessIdentity identity = DesktopNative.Identity(current.Id);
                        using (RecordFixture fixture = new RecordFixture(
                            identity,
                            new[] { identity }))
                        {
                            fixture.Record.State = "quiesced";
                            fixture.Record.AllBackendsExited = true;
                            // In both variants the record says all backends exited. Only the
                            // App-exit claim differs, so the downgrade must happen whether or not
                            // the record claims the App is gone.
                            fixture.Record.AppExitConfirmed = !capturedTranscript;
                            fixture.Save();
                            // GetAwaiter().GetResult() blocks on the async inspection and rethrows
                            // its original exception rather than wrapping it in an
                            // AggregateException.
                            List<DesktopSessionState> states =
                                fixture.Client.InspectAsync(CancellationToken.None)
                                    .GetAwaiter().GetResult();
                            // The inspected state must come back as "recoveryRequired" with Known,
                            // Idle and both exit-proof flags cleared. A historical quiesced record
                            // never grants idle by itself.
                            Check(
                                states.Count == 1 &&
                                states[0].State == "recoveryRequired" &&
                                !states[0].Known &&
                                !states[0].Idle &&
                                !states[0].AllBackendsExited &&
                                !states[0].AppExitConfirmed,
                                "Unverified quiescence granted idle permission.");
                        }
                        if (identity.Lifetime != null)
                        {
                            identity.Lifetime.Dispose();
                        }
                    }
                });
            }
            test("Desktop historical live lost-proof actors remain blocking after normalization", delegate()
            {
                using (Process current = Process.GetCurrentProcess())
                {
                    DesktopProcessIdentity identity = DesktopNative.Identity(current.Id);
                    using (RecordFixture fixture = new RecordFixture(
                        identity,
                        new[] { identity }))
                    {
                        fixture.Record.State = "quiesced";
                        // The chained assignment sets Known and Idle to false together. The record
                        // keeps backend exit but not App exit, and its actor is the live test
                        // process.
                        fixture.Record.Known = fixture.Record.Idle = false;
                        fixture.Record.AllBackendsExited = true;
                        fixture.Record.AppExitConfirmed = false;
                        fixture.Save();
                        List<DesktopSessionState> states =
                            fixture.Client.InspectAsync(CancellationToken.None)
                                .GetAwaiter().GetResult();
                        // After normalization the state stays unknown and not idle, and
                        // CredentialProcessesRunning must report true, so the live recorded actor
                        // still blocks credential changes.
                        Check(
                            states.Count == 1 &&
                            !states[0].Known &&
                            !states[0].Idle &&
                            fixture.Client.CredentialProcessesRunning(),
                            "A live actor escaped the switch guard after downgrade.");
                    }
                    if (identity.Lifetime != null)
                    {
                        identity.Lifetime.Dispose();
                    }
                }
            });
            test("Desktop legacy complete quiescence without diagnostic fields remains compatible", delegate()
            {
                // The identity is built by DeadCatalogIdentity for the host executable path beside
                // the test binaries. It is used as both host and owned actor.
                DesktopProcessIdentity catalogIdentity = DeadCatalogIdentity(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        "DesktopRuntimeHost.exe"));
                using (RecordFixture fixture = new RecordFixture(catalogIdentity, new[] { catalogIdentity }))
                {
                    fixture.Record.State = "quiesced";
                    fixture.Record.AllBackendsExited = fixture.Record.AppExitConfirmed = true;
                    // Encoding the record and parsing it back gives a plain dictionary. Removing
                    // BackendExitCode then reproduces a legacy snapshot written before that field
                    // existed.
                    Dictionary<string, object> legacy =
                        ManagedBridge.Parse(ManagedBridge.Encode(fixture.Record));
                    legacy.Remove("BackendExitCode");
                    string compatibilityPath = Path.Combine(
                        fixture.Directory,
                        "session.json");
                    // The dictionary is written straight to session.json in the fixture directory,
                    // so ReadSnapshot sees exactly this legacy shape.
                    DesktopSessionFiles.Write(compatibilityPath, legacy);
                    DesktopSessionState compatible =
                        DesktopSessionFiles.ReadSnapshot(compatibilityPath);
                    // A complete legacy quiescence, with both exit flags true, must read back as
                    // quiesced, known and idle, with a BackendExitCode that has no value.
                    Check(
                    compatible.State == "quiesced" &&
                    compatible.Known &&
                    compatible.Idle &&
                    !compatible.BackendExitCode.HasValue,
                    "A complete legacy snapshot lost compatibility.");
                    // ActiveTurns is a required field. Removing it must still be rejected, which
                    // shows the legacy allowance covers only the diagnostic field and leaves
                    // structural validation intact.
                    legacy.Remove("ActiveTurns");
                    DesktopSessionFiles.Write(compatibilityPath, legacy);
                    Check(
                    Rejected(delegate()
                    {
                        DesktopSessionFiles.ReadSnapshot(compatibilityPath);
                    }),
                    "Historical handling bypassed structural validation.");
                }
            });
            test("Desktop snapshot reads tolerate atomic replacement without blocking the writer", delegate()
            {
                DesktopProcessIdentity catalogIdentity = DeadCatalogIdentity(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        "DesktopRuntimeHost.exe"));
                // The start event holds every task until all of them exist, so the writer and both
                // readers begin together and overlap as much as possible.
                using (RecordFixture fixture = new RecordFixture(catalogIdentity, new[] { catalogIdentity }))
                using (ManualResetEventSlim start = new ManualResetEventSlim(false))
                {
                    string path = Path.Combine(fixture.Directory, "session.json");
                    // Failures are collected as exception type names in a thread-safe queue, so no
                    // task stops on its first error and the final message lists each distinct kind
                    // once.
                    ConcurrentQueue<string> failures = new ConcurrentQueue<string>();
                    int reads = 0;
                    int writes = 0;
                    List<Task> tasks = new List<Task>();
                    // The single writer saves 200 times, sleeping 1 ms between saves so
                    // replacements interleave with the readers' loops.
                    tasks.Add(Task.Run(delegate()
                    {
                        start.Wait();
                        for (int i = 0; i < 200; i++)
                        {
                            try
                            {
                                fixture.Save();
                                Interlocked.Increment(ref writes);
                            }
                            catch (Exception ex)
                            {
                                failures.Enqueue(ex.GetType().Name);
                            }
                            Thread.Sleep(1);
                        }
                    }));
                    // Two readers each make 350 reads, so a clean run counts exactly 700
                    // successful reads. The loop variable is not used inside the lambda.
                    for (int reader = 0; reader < 2; reader++)
                    {
                        tasks.Add(Task.Run(delegate()
                        {
                            start.Wait();
                            for (int i = 0; i < 350; i++)
                            {
                                try
                                {
                                    // Every read must yield the fixture's own session id. A read
                                    // that caught a partly replaced file would fail to parse or
                                    // would mismatch.
                                    DesktopSessionState state =
                                        DesktopSessionFiles.ReadSnapshot(path);
                                    Check(state.SessionId == fixture.Record.SessionId,
                                        "Atomic read mixed sessions.");
                                    // The counters are shared between tasks and incremented with
                                    // Interlocked so no update is lost. A read that threw is
                                    // recorded as a failure and never counted.
                                    Interlocked.Increment(ref reads);
                                }
                                catch (Exception ex)
                                {
                                    failures.Enqueue(ex.GetType().Name);
                                }
                            }
                        }));
                    }
                    // Releases all three tasks at once.
                    start.Set();
                    // The 20-second bound turns a hang, such as a reader blocking the writer's
                    // replacement, into a failed check instead of a stuck run.
                    Check(Task.WaitAll(tasks.ToArray(), 20000),
                        "Concurrent metadata fixture did not finish.");
                    // The exact totals must hold: 200 writes and 700 reads. Any recorded failure
                    // also fails the check, with its distinct type names added to the message.
                    Check(failures.IsEmpty && writes == 200 && reads == 700,
                        "Atomic replacement failed a private reader/writer: " +
                        string.Join(",", failures.Distinct()));
                }
            });
            test("Desktop retained-handle reads still reject broad ACLs oversize and malformed UTF8", delegate()
            {
                DesktopProcessIdentity catalogIdentity = DeadCatalogIdentity(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        "DesktopRuntimeHost.exe"));
                using (RecordFixture fixture = new RecordFixture(catalogIdentity, new[] { catalogIdentity }))
                {
                    string path = Path.Combine(fixture.Directory, "session.json");
                    // The original security descriptor is read before the change. The finally
                    // block puts it back, so the size and encoding checks below run on a file that
                    // is private again.
                    System.Security.AccessControl.FileSecurity original =
                        File.GetAccessControl(path);
                    System.Security.AccessControl.FileSecurity widened =
                        File.GetAccessControl(path);
                    // Adds an allow-read rule for the world SID, which makes the metadata file
                    // readable by everyone. That broad ACL must make ReadSnapshot refuse the file.
                    widened.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                        new System.Security.Principal.SecurityIdentifier(
                            System.Security.Principal.WellKnownSidType.WorldSid,
                            null),
                        System.Security.AccessControl.FileSystemRights.Read,
                        System.Security.AccessControl.AccessControlType.Allow));
                    File.SetAccessControl(path, widened);
                    try
                    {
                        Check(Rejected(delegate()
                        {
                            DesktopSessionFiles.ReadSnapshot(path);
                        }), "A non-private metadata ACL was accepted.");
                    }
                    finally
                    {
                        File.SetAccessControl(path, original);
                    }
                    // 128 × 1024 + 1 = 131,073 zero bytes, one byte past 128 KiB. The file must be
                    // rejected for size before its content matters.
                    File.WriteAllBytes(path, new byte[128 * 1024 + 1]);
                    Check(Rejected(delegate()
                    {
                        DesktopSessionFiles.ReadPrivateText(path);
                    }), "An oversized file bypassed the byte bound.");
                    // Three bytes that are not valid UTF-8 must cause a rejection, not a decode
                    // that quietly substitutes replacement characters.
                    File.WriteAllBytes(path, new byte[] { 0xff, 0xfe, 0xfd });
                    Check(Rejected(delegate()
                    {
                        DesktopSessionFiles.ReadPrivateText(path);
                    }), "Malformed UTF8 was silently replaced.");
                }
            });
            test("Desktop slow status queries do not hold frontend admission during startup", delegate()
            {
                // This plain object stands in for the frontend admission lock. RefreshMemberStatus
                // receives it, and a second task competes for it.
                object admission = new object();
                Member slow = new Member();
                using (ManualResetEventSlim queried = new ManualResetEventSlim(false))
                using (ManualResetEventSlim finish = new ManualResetEventSlim(false))
                using (ManualResetEventSlim forwarded = new ManualResetEventSlim(false))
                {
                    // The member's status call signals that it has started, then blocks for up to
                    // 3 seconds until the test releases it. This keeps a status query in flight on
                    // purpose.
                    slow.OnStatus = delegate()
                    {
                        queried.Set();
                        Check(finish.Wait(3000), "Fixture status deadline expired.");
                    };
                    List<IDesktopSessionMember> members =
                        new List<IDesktopSessionMember>(new[] { slow });
                    // The refresh runs on a worker thread so the test thread can probe the lock
                    // while the slow status call is still blocked.
                    Task<bool> refresh = Task.Run(delegate()
                    {
                        return DesktopRuntimeHost.RefreshMemberStatus(admission, members);
                    });
                    try
                    {
                        Check(queried.Wait(1000), "Slow status query did not begin.");
                        // This task takes the admission lock. It can only set forwarded if the
                        // refresh is not holding the lock across the status call.
                        Task request = Task.Run(delegate()
                        {
                            lock (admission)
                            {
                                forwarded.Set();
                            }
                        });
                        // Forwarded must be set while the refresh is still incomplete. This shows
                        // admission was available during the slow query.
                        Check(forwarded.Wait(1000) && !refresh.IsCompleted,
                            "A status RPC blocked frontend startup admission.");
                        Check(request.Wait(1000), "Frontend admission did not complete.");
                    }
                    finally
                    {
                        // The finally block releases the status call even after a failed check, so
                        // the refresh can finish and its task is not left waiting.
                        finish.Set();
                        Check(refresh.Wait(3000), "Fixture status did not complete.");
                    }
                    // The refresh must report success and never commit. A read-only status pass
                    // must not record a backend exit.
                    Check(refresh.Result && slow.CommitCalls == 0,
                        "Read-only status committed a backend exit.");
                }
            });
            test("Desktop failed status remains unknown without preparing or closing a backend", delegate()
            {
                Member failed = new Member
                {
                    OnStatus = delegate()
                    {
                        throw new IOException("Fixture unavailable status.");
                    }
                };
                object admission = new object();
                List<IDesktopSessionMember> members = new List<IDesktopSessionMember>();
                members.Add(failed);
                // The refresh must return false rather than throw or report healthy, and it must
                // neither prepare nor commit the member whose status failed.
                Check(!DesktopRuntimeHost.RefreshMemberStatus(admission, members) &&
                    failed.PrepareCalls == 0 && failed.CommitCalls == 0,
                    "Failed read-only status was healthy or mutated the backend.");
            });
            test("Desktop backend exit diagnostics distinguish failure from successful startup", delegate()
            {
                // A backend that exits with code 7 while starting is the failure case that the
                // description must separate from a good startup.
                DesktopSessionState failed = new DesktopSessionState
                {
                    State = "starting",
                    BackendExitCode = 7
                };
                // The description must include the code 7 and the phrase for an exited backend,
                // and it must not call the session idle.
                Check(failed.Describe().Contains("7") &&
                    failed.Describe().Contains("後端已退出") &&
                    !failed.Describe().Contains("閒置"),
                    "Exited backend was reported as a successful or idle startup.");
            });
            test("Desktop exit diagnostics cannot contradict known idle or successful quiescence", delegate()
            {
                Dictionary<string, object> raw = RawState();
                // RawState is known and idle. Adding an exit code of 7 contradicts that, so
                // validation must reject it.
                raw["BackendExitCode"] = 7;
                Check(Rejected(delegate()
                {
                    DesktopSessionFiles.ValidateSnapshot(raw);
                }), "Failed backend was marked known idle.");
                // The chained assignment clears both Known and Idle. With the contradiction gone,
                // the same exit code is accepted.
                raw["Known"] = raw["Idle"] = false;
                DesktopSessionFiles.ValidateSnapshot(raw);
                // A string "7" must be rejected because the exit code must be an integer. Removing
                // the key entirely is then accepted, since the field is optional.
                raw["BackendExitCode"] = "7";
                Check(Rejected(delegate()
                {
                    DesktopSessionFiles.ValidateSnapshot(raw);
                }), "Invalid exit diagnostic type was accepted.");
                raw.Remove("BackendExitCode");
                DesktopSessionFiles.ValidateSnapshot(raw);
            });
            // A second set of grouped registrations is placed here, so their checks come between
            // the diagnostic checks and the transaction checks in the callback's order.
            RegisterFirstEnableTests(test);
            RegisterManagedOpenTests(test);
            RegisterPreviousInstallationTests(test);
            test("Desktop session idle prepare commits EOF0 before exact App close", delegate()
            {
                // The harness wraps one member whose defaults are idle and prepared. Close drives
                // the whole transaction: freeze, prepare, commit EOF, then shut down the App.
                Member member = new Member();
                Harness harness = new Harness(member);
                Check(harness.Close(), "Idle transaction failed.");
                // A successful idle close needs exactly one prepare, one commit and one shutdown,
                // with the member gone and the stage at quiesced.
                Check(member.PrepareCalls == 1 && member.CommitCalls == 1 &&
                    member.Gone && harness.Shutdowns == 1 &&
                    harness.Session.Stage == "quiesced",
                    "EOF/App order was not confirmed.");
                // The freeze happens once and is never undone. The admission barrier stays in
                // place after success, so no new work can start before the credential switch.
                Check(harness.Freezes == 1 && harness.Unfreezes == 0 &&
                    harness.Session.Frozen,
                    "Successful session did not retain admission barrier.");
            });
            // One variant is registered for each kind of busy signal. Each variant sets exactly
            // one signal, and "unknown" uses an unknown work state with all counts at zero.
            foreach (string captured in new[] { "turn", "pending", "background", "unknown" })
            {
                test("Desktop session blocks " + captured + " before any EOF or App shutdown", delegate()
                {
                    Member member = new Member();
                    Harness harness = new Harness(member);
                    member.Turns = captured == "turn" ? 1 : 0;
                    member.Pending = captured == "pending" ? 1 : 0;
                    member.Background = captured == "background" ? 1 : 0;
                    member.WorkState = captured == "unknown"
                        ? DesktopWorkStateKind.Unknown
                        : DesktopWorkStateKind.Known;
                    // Each kind of busy or unknown work must stop Close before any prepare, freeze
                    // or App shutdown, so nothing is changed when there is foreign work.
                    Check(!harness.Close() && member.PrepareCalls == 0 &&
                        harness.Freezes == 0 && harness.Shutdowns == 0,
                        "Late-prepare boundary did not block foreign work.");
                });
            }
            test("Desktop session requires a prepared lease even when snapshot says idle", delegate()
            {
                // The snapshot says idle but the member reports no prepared lease. Without a
                // lease, Close must neither commit EOF nor shut the App down.
                Member member = new Member { Prepared = false };
                Harness harness = new Harness(member);
                Check(!harness.Close() && member.CommitCalls == 0 && harness.Shutdowns == 0,
                    "An unprepared lease was committed.");
            });
            test("Desktop session cancellation after prepare rolls back before EOF", delegate()
            {
                Member member = new Member();
                Harness harness = new Harness(member);
                // The hook runs inside prepare and disconnects the controller, simulating a
                // cancellation that arrives after prepare but before EOF.
                member.OnPrepare = delegate()
                {
                    harness.Connected = false;
                };
                // A cancellation before EOF must unprepare exactly once, skip the commit and
                // shutdown, and lift the freeze, because nothing irreversible has happened yet.
                Check(!harness.Close() && member.CommitCalls == 0 &&
                    member.UnprepareCalls == 1 && harness.Shutdowns == 0 &&
                    !harness.Session.Frozen,
                    "Disconnected controller did not cancel before EOF.");
            });
            test("Desktop session revocation after prepare prevents EOF and RM", delegate()
            {
                Member member = new Member();
                Harness harness = new Harness(member);
                // Revoking control inside prepare must have the same result as a disconnect: no
                // EOF, no shutdown, and exactly one unprepare.
                member.OnPrepare = delegate() { harness.Enabled = false; };
                Check(!harness.Close() && member.CommitCalls == 0 &&
                    harness.Shutdowns == 0 && member.UnprepareCalls == 1,
                    "Revocation was ignored.");
            });
            test("Desktop session changed membership generation cancels its prepared transaction", delegate()
            {
                Member member = new Member();
                Harness harness = new Harness(member);
                // Increasing the session generation during prepare makes the prepared transaction
                // stale, so Close must refuse to commit or shut down.
                member.OnPrepare = delegate() { harness.Session.Generation++; };
                Check(!harness.Close() && member.CommitCalls == 0 &&
                    harness.Shutdowns == 0,
                    "Stale membership was committed.");
            });
            test("Desktop stale expected generation is rejected before freeze, prepare or EOF", delegate()
            {
                Member member = new Member();
                Harness harness = new Harness(member);
                // Quiesce is called directly with a predicate that always returns true and a
                // generation one lower than the current one. The stale expected generation must be
                // refused before any freeze, prepare or EOF.
                Check(!harness.Session.Quiesce(delegate() { return true; }, harness.Session.Generation - 1) &&
                    member.PrepareCalls == 0 && member.CommitCalls == 0 &&
                    harness.Freezes == 0 && harness.Shutdowns == 0,
                    "A stale caller controlled the replacement generation.");
            });
            test("Desktop session lost commit reply retains frozen recovery ownership", delegate()
            {
                // ThrowCommit makes the commit call fail after it has been issued. The EOF may or
                // may not have been delivered.
                Member member = new Member { ThrowCommit = true };
                Harness harness = new Harness(member);
                // Because the EOF may have been delivered, the session must record it as
                // committed, stay frozen, and move to recoveryRequired rather than treating the
                // failure as a rollback.
                Check(!harness.Close() && harness.Session.EofCommitted &&
                    harness.Session.Frozen &&
                    harness.Session.Stage == "recoveryRequired",
                    "Unknown commit was treated as a rollback.");
                // In this state there is no unprepare, no App shutdown and no unfreeze. Undoing a
                // possibly delivered EOF would leave the App's state uncertain.
                Check(member.UnprepareCalls == 0 && harness.Shutdowns == 0 &&
                    harness.Unfreezes == 0,
                    "A possible EOF was undone or App was closed.");
            });
            test("Desktop session RM refusal never becomes credential-commit ready", delegate()
            {
                Member member = new Member();
                Harness harness = new Harness(member);
                // Refuse makes the App shutdown step fail after the EOF. The member is already
                // gone and the shutdown was attempted once.
                harness.Refuse = true;
                // A refused shutdown must end in recoveryRequired with the freeze held, and never
                // in the state that allows the credential commit.
                Check(!harness.Close() && member.Gone && harness.Shutdowns == 1 &&
                    harness.Session.Stage == "recoveryRequired" &&
                    harness.Session.Frozen,
                    "RM refusal was treated as successful close.");
            });
            test("Desktop session requires App exit0 and disappearance after RM", delegate()
            {
                // One harness reports App exit code 7, and the other reports the App still present
                // after shutdown. Neither may reach quiesced.
                Harness exited = new Harness(new Member());
                exited.ExitCode = 7;
                Harness still = new Harness(new Member());
                still.Gone = false;
                Check(!exited.Close() && !still.Close() &&
                    exited.Session.Stage != "quiesced" &&
                    still.Session.Stage != "quiesced",
                    "App nonzero or still alive passed.");
            });
            test("Desktop transaction waits for late Electron child exits before declaring quiescence", delegate()
            {
                Harness harness = new Harness(new Member());
                int observations = 0;
                // AppGone returns false on the first two polls and true on the third. This
                // simulates child processes that exit a little after the main App.
                harness.Session.AppGone = delegate()
                {
                    observations++;
                    return observations >= 3;
                };
                // Close must keep polling until the third observation, then succeed with exactly
                // one shutdown. A short settling delay is not a failed shutdown.
                Check(harness.Close() && observations >= 3 &&
                    harness.Shutdowns == 1 &&
                    harness.Session.Stage == "quiesced",
                    "A normally settling process family was misclassified as failed shutdown.");
            });
            test("Desktop committed recovery retains its host instead of racing the control reply", delegate()
            {
                // Refuse drives the transaction into committed recovery, which is the state whose
                // host must be kept.
                Harness harness = new Harness(new Member());
                harness.Refuse = true;
                Check(!harness.Close() && harness.Session.EofCommitted,
                    "Fixture did not reach committed recovery.");
                // In recoveryRequired with a committed EOF and a true third argument, owner-exit
                // cleanup must not run, because it would tear down the control pipe that recovery
                // still needs.
                Check(!DesktopRuntimeHost.ShouldCleanupOwnerExit(
                        harness.Session.Stage,
                        harness.Session.EofCommitted,
                        true),
                    "Recovery would dispose its control pipe before restoration.");
                // Quiesced with a committed EOF must also keep its host. A plain running stage
                // with no committed EOF is cleaned up normally.
                Check(!DesktopRuntimeHost.ShouldCleanupOwnerExit(
                        "quiesced",
                        true,
                        true) &&
                    DesktopRuntimeHost.ShouldCleanupOwnerExit(
                        "running",
                        false,
                        true),
                    "Transactional close and ordinary owner exit were conflated.");
                // Recovery with a committed EOF may be released when the third argument is false,
                // which the message describes as explicitly disabled, fully gone ownership.
                Check(DesktopRuntimeHost.ShouldCleanupOwnerExit(
                        "recoveryRequired",
                        true,
                        false),
                    "Explicitly disabled, fully gone ownership could not be released.");
                // A stage that is already ownerExitCleanup keeps cleaning up even with the third
                // argument true, so a cleanup in progress is never dropped.
                Check(DesktopRuntimeHost.ShouldCleanupOwnerExit(
                        "ownerExitCleanup",
                        true,
                        true),
                    "Restored authorization abandoned cleanup already in progress.");
            });
            test("Desktop orphan busy generation retains input and blocks replacement admission", delegate()
            {
                // An orphaned member still has an active turn. Admitting a replacement must fail,
                // and the orphan must not be ended or sent EOF.
                Member orphan = new Member { Orphan = true, Turns = 1 };
                Harness harness = new Harness(orphan);
                Check(!harness.Session.Admit(new Member()) && !orphan.Gone &&
                    orphan.CommitCalls == 0,
                    "A busy orphan was replaced or EOFed.");
            });
            test("An orphaned desktop channel leaves the other conversation channel open", delegate()
            {
                Member live = new Member();
                Member orphan = new Member();
                Harness harness = new Harness(live, orphan);
                orphan.Orphan = true;
                orphan.Pending = 1;
                // Observing a lost peer must gate only future backend admission.
                // The already-current conversation still requires history and is
                // not the unknown refresh peer being observed here.
                harness.Session.NoteDisconnectedMember(orphan);
                // Counts calls to the reject callback. Zero means the history request was admitted
                // and not bounced.
                int rejects = 0;
                // A minimal JSON-RPC request for thread/read with id 1, standing for the surviving
                // conversation fetching its history.
                Dictionary<string, object> request =
                    ManagedBridge.Parse("{\"id\":1,\"method\":\"thread/read\"}");
                // On success EnterFrontendAdmission returns with the session's Admission monitor
                // held by the calling thread. That is why the test exits the monitor right after;
                // otherwise the lock would stay held for the checks below.
                Check(
                    DesktopRuntimeHost.EnterFrontendAdmission(
                        harness.Session,
                        request,
                        delegate(object id) { rejects++; }),
                    "The surviving chat could not request history.");
                Monitor.Exit(harness.Session.Admission);
                // The session must sit in the orphaned stage, refuse new members, and refuse Close
                // with no shutdown, while the live conversation's history request was still
                // served.
                Check(rejects == 0 &&
                    harness.Session.Stage == "orphaned" &&
                    !harness.Session.CanAdmitMember() &&
                    !harness.Close() && harness.Shutdowns == 0,
                    "A lost peer blocked live history or permitted an unsafe account switch.");
                // With the session frozen, even a confirmed orphan exit must not finish recovery,
                // because finishing would remove the switch barrier.
                harness.Session.Frozen = true;
                orphan.Gone = true;
                Check(!harness.Session.FinishOrphanRecovery() &&
                    harness.Session.Frozen,
                    "Orphan recovery removed a switch barrier.");
                // Once unfrozen, the same confirmed exit finishes recovery. The stage goes back to
                // running and new members are admitted again.
                harness.Session.Frozen = false;
                Check(
                    harness.Session.FinishOrphanRecovery() &&
                    harness.Session.Stage == "running" &&
                    harness.Session.CanAdmitMember(),
                    "A confirmed late orphan exit did not restore peer admission.");
            });
            test("Desktop separate owned connections never replace the still-live first backend", delegate()
            {
                Member first = new Member();
                Harness harness = new Harness(first);
                Member second = new Member();
                // Admitting a second connection keeps the first as a member, live and with no
                // commit, and raises the generation from 1 to 2.
                Check(harness.Session.Admit(second) &&
                    harness.Session.Members.Contains(first) &&
                    !first.Gone && first.CommitCalls == 0 &&
                    harness.Session.Generation == 2,
                    "An independently owned account connection replaced or ended live chat work.");
                // After the first connection is marked gone, another admission still succeeds and
                // raises the generation to 3. A retired member does not block later distinct
                // admissions.
                first.Gone = true;
                Check(
                    harness.Session.Admit(new Member()) &&
                    harness.Session.Generation == 3,
                    "A retired connection prevented a distinct owned replacement.");
            });
            test("Desktop cancelled orphan close preserves its preexisting admission barrier", delegate()
            {
                Member orphan = new Member { Orphan = true, Turns = 1 };
                Harness harness = new Harness(orphan);
                // The barrier and the orphaned stage are set before Close, so the check is that a
                // failed close leaves a barrier that existed earlier exactly as it found it.
                harness.Session.Frozen = true;
                harness.Session.Stage = "orphaned";
                Check(!harness.Close() && harness.Session.Frozen &&
                    harness.Session.Stage == "orphaned" && harness.Unfreezes == 0,
                    "Orphan failure reopened admission.");
            });
            test("Desktop recovery cancellation cannot unfreeze a possible committed EOF", delegate()
            {
                // ThrowCommit leaves the commit uncertain. Close's result is ignored because only
                // the recovery state it leaves behind matters here.
                Harness harness = new Harness(new Member { ThrowCommit = true });
                harness.Close();
                // Cancelling after an uncertain commit must keep the freeze and the
                // recoveryRequired stage. There must be no unfreeze, because the EOF may already
                // have reached the backend.
                harness.Session.CancelBeforeEof();
                Check(harness.Session.Frozen &&
                    harness.Session.Stage == "recoveryRequired" &&
                    harness.Unfreezes == 0,
                    "Cancellation discarded committed ownership.");
            });
            test("Desktop session public metadata contains no endpoint credential or prompt fields", delegate()
            {
                DesktopSessionState state = new DesktopSessionState
                {
                    SessionId = Guid.NewGuid().ToString("N"),
                    Generation = 2,
                    State = "running",
                    Known = true,
                    Idle = false,
                    ControlEnabled = true,
                    ActiveTurns = 1
                };
                // The state object is serialized directly with JavaScriptSerializer, which emits
                // its public properties by name. This checks the full public shape, not the
                // diagnostics projection.
                string json = new JavaScriptSerializer().Serialize(state);
                // No serialized name may mention an endpoint, credential or prompt. ActiveTurns =
                // 1 must be described with the word for busy.
                Check(!json.Contains("Endpoint") && !json.Contains("Credential") &&
                    !json.Contains("Prompt") && state.Describe().Contains("忙碌"),
                    "Session metadata exposed a content/capability field.");
            });
            test("Desktop snapshot requires explicit protocol, counts and boolean fields", delegate()
            {
                // The unmodified RawState must validate, so every rejection in the loop is caused
                // by the single field removed.
                DesktopSessionFiles.ValidateSnapshot(RawState());
                foreach (string name in new[]
                {
                    "ProtocolVersion", "Generation", "Known", "Idle", "ControlEnabled",
                    "ActiveTurns", "PendingRequests", "BackgroundTerminals",
                    "AllBackendsExited", "AppExitConfirmed", "RecoveryAccepted",
                    "OwnerExitCleanup", "Host", "App", "OwnedActors", "Home",
                    "PipeName", "State", "SessionId"
                })
                {
                    // Each pass builds a fresh dictionary inside the loop, so only one field is
                    // missing at a time and each lambda captures its own copy.
                    Dictionary<string, object> raw = RawState();
                    raw.Remove(name);
                    Check(Rejected(delegate() { DesktopSessionFiles.ValidateSnapshot(raw); }),
                        "Missing field silently defaulted: " + name);
                }
            });
            test("Desktop snapshot rejects negative, wrong-type and contradictory idle counts", delegate()
            {
                // Four invalid values: -1 is negative, "0" is a string, null is not a count, and 1
                // contradicts the idle state RawState describes. All four must be rejected.
                foreach (object invalid in new object[] { -1, "0", null, 1 })
                {
                    Dictionary<string, object> raw = RawState();
                    raw["PendingRequests"] = invalid;
                    Check(Rejected(delegate() { DesktopSessionFiles.ValidateSnapshot(raw); }),
                        "Invalid pending count passed.");
                }
                Dictionary<string, object> unknown = RawState();
                // Known is false while Idle stays true, which claims idleness for an unknown
                // state. That combination must be rejected.
                unknown["Known"] = false;
                Check(Rejected(delegate() { DesktopSessionFiles.ValidateSnapshot(unknown); }),
                    "Unknown was marked idle.");
            });
            test("Desktop snapshot refuses quiescence without complete backend and App exit evidence", delegate()
            {
                Dictionary<string, object> raw = RawState();
                // Quiesced without both exit proofs must be rejected. Setting AllBackendsExited
                // and AppExitConfirmed together is what makes the same snapshot valid.
                raw["State"] = "quiesced";
                Check(Rejected(delegate() { DesktopSessionFiles.ValidateSnapshot(raw); }),
                    "Incomplete quiescence was accepted.");
                raw["AllBackendsExited"] = true;
                raw["AppExitConfirmed"] = true;
                DesktopSessionFiles.ValidateSnapshot(raw);
            });
            test("Desktop startup preserves captured profile paths and removes only session context", delegate()
            {
                // Both profile-path variables are saved before the test so the finally block can
                // restore them. Restoring null removes a variable that was not set before.
                string previousUserData = Environment.GetEnvironmentVariable(
                    "CODEX_ELECTRON_USER_DATA_PATH");
                string previousSqlite = Environment.GetEnvironmentVariable("CODEX_SQLITE_HOME");
                try
                {
                    string userData = Path.Combine(Path.GetTempPath(), "private-fixture-ui");
                    string sqlite = Path.Combine(Path.GetTempPath(), "private-fixture-sqlite");
                    Environment.SetEnvironmentVariable("CODEX_ELECTRON_USER_DATA_PATH", userData);
                    Environment.SetEnvironmentVariable("CODEX_SQLITE_HOME", sqlite);
                    // CapturePath must return exactly the values set just before, so user-data and
                    // SQLite locations carry into the started App.
                    Check(DesktopSessionFiles.CapturePath("CODEX_ELECTRON_USER_DATA_PATH") == userData &&
                        DesktopSessionFiles.CapturePath("CODEX_SQLITE_HOME") == sqlite,
                        "User data paths were not captured.");
                    // Profile paths and model preferences must not count as ephemeral, so they are
                    // kept across the restart.
                    Check(!DesktopSessionFiles.EphemeralEnvironment("CODEX_ELECTRON_USER_DATA_PATH") &&
                        !DesktopSessionFiles.EphemeralEnvironment("CODEX_SQLITE_HOME") &&
                        !DesktopSessionFiles.EphemeralEnvironment("CODEX_MODEL"),
                        "A production preference was classified as ephemeral.");
                    // Thread id, WebSocket URL and IPC hook variables belong to the previous
                    // session's context. They must count as ephemeral so they are removed from the
                    // new session.
                    Check(DesktopSessionFiles.EphemeralEnvironment("CODEX_THREAD_ID") &&
                        DesktopSessionFiles.EphemeralEnvironment("CODEX_APP_SERVER_WS_URL") &&
                        DesktopSessionFiles.EphemeralEnvironment("VSCODE_IPC_HOOK"),
                        "A foreign session capability would be retained.");
                }
                finally
                {
                    Environment.SetEnvironmentVariable("CODEX_ELECTRON_USER_DATA_PATH", previousUserData);
                    Environment.SetEnvironmentVariable("CODEX_SQLITE_HOME", previousSqlite);
                }
            });
            test("Desktop startup refuses external WebSocket, forced CLI and custom CLI overrides", delegate()
            {
                // All three override variables are saved first and restored in the finally block,
                // because each step below changes process-wide state.
                string previousUrl = Environment.GetEnvironmentVariable(
                    "CODEX_APP_SERVER_WS_URL");
                string previousForce = Environment.GetEnvironmentVariable(
                    "CODEX_APP_SERVER_FORCE_CLI");
                string previousCli = Environment.GetEnvironmentVariable("CODEX_CLI_PATH");
                // The target's bundled CLI path is a temp path. Setting the CLI override to that
                // same path is the only accepted case.
                DesktopPackageTarget target = new DesktopPackageTarget
                {
                    CliExecutable = Path.Combine(
                        Path.GetTempPath(), "fixture-bundled-cli.exe")
                };
                try
                {
                    Environment.SetEnvironmentVariable("CODEX_APP_SERVER_WS_URL", null);
                    Environment.SetEnvironmentVariable("CODEX_APP_SERVER_FORCE_CLI", null);
                    Environment.SetEnvironmentVariable("CODEX_CLI_PATH",
                        target.CliExecutable);
                    // With no URL, no forced CLI, and a CLI override equal to the bundled path,
                    // validation passes.
                    DesktopSessionFiles.ValidateExternalStartup(target);
                    // Each later step sets one override and clears the earlier one, so each
                    // rejection comes from a single cause.
                    Environment.SetEnvironmentVariable(
                        "CODEX_CLI_PATH",
                        Path.Combine(Path.GetTempPath(), "different-fixture-cli.exe"));
                    Check(
                        Rejected(delegate()
                        {
                            DesktopSessionFiles.ValidateExternalStartup(target);
                        }),
                        "Custom CLI override was overwritten.");
                    Environment.SetEnvironmentVariable("CODEX_CLI_PATH", null);
                    Environment.SetEnvironmentVariable("CODEX_APP_SERVER_FORCE_CLI", "1");
                    Check(
                        Rejected(delegate()
                        {
                            DesktopSessionFiles.ValidateExternalStartup(target);
                        }),
                        "Forced CLI override was overwritten.");
                    Environment.SetEnvironmentVariable("CODEX_APP_SERVER_FORCE_CLI", null);
                    Environment.SetEnvironmentVariable(
                        "CODEX_APP_SERVER_WS_URL",
                        "ws://127.0.0.1:12345/private-fixture");
                    Check(
                        Rejected(delegate()
                        {
                            DesktopSessionFiles.ValidateExternalStartup(target);
                        }),
                        "External WebSocket override was overwritten.");
                }
                finally
                {
                    Environment.SetEnvironmentVariable(
                        "CODEX_APP_SERVER_WS_URL",
                        previousUrl);
                    Environment.SetEnvironmentVariable(
                        "CODEX_APP_SERVER_FORCE_CLI",
                        previousForce);
                    Environment.SetEnvironmentVariable(
                        "CODEX_CLI_PATH",
                        previousCli);
                }
            });
            test("Desktop bootstrap exclusion is bound to host path, creation identity and Windows session", delegate()
            {
                // The bootstrap identity combines pid, creation time, Windows session 5 and the
                // host executable path. All of them must match before the process may be excluded.
                DesktopProcessIdentity bootstrap = new DesktopProcessIdentity
                {
                    Pid = 100,
                    StartedUtc = "2026-01-01T00:00:00.0000000Z",
                    SessionId = 5,
                    ExecutablePath = Path.Combine(
                        Path.GetTempPath(), "private-fixture", "DesktopRuntimeHost.exe")
                };
                // The identity is accepted for its own path and session 5. It is rejected for a
                // different executable path in the same folder or for session 6.
                Check(DesktopSessionFiles.ValidBootstrap(
                    bootstrap, bootstrap.ExecutablePath, 5), "Valid host bootstrap was rejected.");
                Check(!DesktopSessionFiles.ValidBootstrap(
                    bootstrap,
                    Path.Combine(Path.GetTempPath(), "private-fixture", "ChatGPT.exe"),
                    5) && !DesktopSessionFiles.ValidBootstrap(bootstrap, bootstrap.ExecutablePath, 6),
                    "Unrelated App/session was excluded as a bootstrap.");
                // A start time that cannot be parsed removes the creation identity, so validation
                // must fail even though path and session still match.
                bootstrap.StartedUtc = "invalid";
                Check(!DesktopSessionFiles.ValidBootstrap(
                    bootstrap, bootstrap.ExecutablePath, 5), "Bootstrap missing creation identity passed.");
            });
            test("Desktop recovery early ACK is separate from confirmed readiness", delegate()
            {
                string id = Guid.NewGuid().ToString("N");
                // Starting with recovery accepted is only an early acknowledgement, not proof of
                // readiness.
                DesktopSessionState early = new DesktopSessionState
                {
                    SessionId = id,
                    Generation = 1,
                    State = "starting",
                    RecoveryAccepted = true,
                    ControlEnabled = true
                };
                Check(!DesktopRecoveryReadiness.Ready(early, id, 1),
                    "Accepted startup was prematurely reported ready.");

                HashSet<string> touched = new HashSet<string> { id };
                int reads = 0;
                // The arguments are: the touched set, session id, expected generation, a condition
                // delegate that stays true, a reader, a 1-second timeout and a 1 ms poll interval.
                // The first read returns the early state and the second returns a running, known,
                // not-idle state.
                DesktopRecoveryReadiness.WaitAsync(
                    touched,
                    id,
                    1,
                    delegate() { return true; },
                    delegate(CancellationToken cancellation)
                    {
                        reads++;
                        return Task.FromResult(reads == 1 ? early : new DesktopSessionState
                        {
                            SessionId = id,
                            Generation = 1,
                            State = "running",
                            Known = true,
                            Idle = false,
                            RecoveryAccepted = true,
                            ControlEnabled = true
                        });
                    },
                    TimeSpan.FromSeconds(1),
                    TimeSpan.FromMilliseconds(1),
                    CancellationToken.None).GetAwaiter().GetResult();
                // Exactly two reads are expected, and the id must leave the touched set. This
                // proves a known running session counts as ready without being idle.
                Check(reads == 2 && !touched.Contains(id),
                    "Fresh known running readiness was not adopted, or idle was incorrectly required.");
            });
            test("Desktop recovery readiness refreshes membership after generation races", delegate()
            {
                string id = Guid.NewGuid().ToString("N");
                HashSet<string> touched = new HashSet<string> { id };
                int reads = 0;
                DesktopRecoveryReadiness.WaitAsync(
                    touched,
                    id,
                    2,
                    delegate() { return true; },
                    delegate(CancellationToken cancellation)
                    {
                        // The first two reads report generation 1 against an expected 2, and every
                        // later read reports 2.
                        reads++;
                        return Task.FromResult(new DesktopSessionState
                        {
                            SessionId = id,
                            Generation = reads < 3 ? 1 : 2,
                            State = "running",
                            Known = true,
                            RecoveryAccepted = true,
                            ControlEnabled = true
                        });
                    },
                    TimeSpan.FromSeconds(1),
                    TimeSpan.FromMilliseconds(1),
                    CancellationToken.None).GetAwaiter().GetResult();
                // Exactly three reads are required before the id is removed: a stale generation is
                // never accepted, and the status is read again after the race.
                Check(reads == 3 && !touched.Contains(id),
                    "A stale generation was accepted or fresh status was not retried.");
            });
            test("Desktop recovery timeout preserves touched ownership for a later inspection", delegate()
            {
                string id = Guid.NewGuid().ToString("N");
                HashSet<string> touched = new HashSet<string> { id };
                int reads = 0;
                Check(
                    Rejected(delegate()
                    {
                        // Every read returns an empty state that never becomes ready. With a 15 ms
                        // timeout and 1 ms polling, the wait must end by throwing.
                        DesktopRecoveryReadiness.WaitAsync(
                            touched,
                            id,
                            1,
                            delegate() { return true; },
                            delegate(CancellationToken cancellation)
                            {
                                reads++;
                                return Task.FromResult(new DesktopSessionState());
                            },
                            TimeSpan.FromMilliseconds(15),
                            TimeSpan.FromMilliseconds(1),
                            CancellationToken.None).GetAwaiter().GetResult();
                    }),
                    "Unknown startup never timed out.");
                // After the timeout the id must stay in the touched set, so a later inspection
                // still knows this session needs recovery.
                Check(touched.Contains(id) && reads > 0,
                    "Timeout discarded recovery ownership.");
            });
            test("Desktop recovery readiness stops on configuration or host control revocation", delegate()
            {
                string id = Guid.NewGuid().ToString("N");
                // The state is ready in every respect. It is shared by both halves of this test,
                // and the second half changes its ControlEnabled.
                DesktopSessionState state = new DesktopSessionState
                {
                    SessionId = id,
                    Generation = 1,
                    State = "running",
                    Known = true,
                    Idle = false,
                    ControlEnabled = true
                };
                HashSet<string> configRevoked = new HashSet<string> { id };
                int configReads = 0;
                // The condition delegate returns false. The wait must stop after one read with a
                // false result and clear the marker, because recovery is no longer wanted.
                Check(!DesktopRecoveryReadiness.WaitAsync(
                    configRevoked,
                    id,
                    1,
                    delegate() { return false; },
                    delegate(CancellationToken cancellation)
                    {
                        configReads++;
                        return Task.FromResult(state);
                    },
                    TimeSpan.FromSeconds(1),
                    TimeSpan.FromMilliseconds(1),
                    CancellationToken.None).GetAwaiter().GetResult(),
                    "Configuration revocation did not stop readiness.");
                Check(configReads == 1 && !configRevoked.Contains(id),
                    "Configuration revocation kept its pending marker.");

                HashSet<string> hostRevoked = new HashSet<string> { id };
                // This time the host revokes control in the state itself. The wait must again
                // return false and clear its marker.
                state.ControlEnabled = false;
                Check(!DesktopRecoveryReadiness.WaitAsync(
                    hostRevoked,
                    id,
                    1,
                    delegate() { return true; },
                    delegate(CancellationToken cancellation)
                    {
                        return Task.FromResult(state);
                    },
                    TimeSpan.FromSeconds(1),
                    TimeSpan.FromMilliseconds(1),
                    CancellationToken.None).GetAwaiter().GetResult(),
                    "Host control revocation did not stop readiness.");
                Check(!hostRevoked.Contains(id),
                    "Host control revocation kept its pending marker.");
            });
            test("Desktop refresh proves ancestry only for genuinely new App identities", delegate()
            {
                string executable = Path.Combine(
                    Path.GetTempPath(), "private-fixture", "ChatGPT.exe");
                // existing is the baseline's only identity, and unchanged is the retained list's
                // only identity. Both use the same executable path and session.
                DesktopProcessIdentity existing = new DesktopProcessIdentity
                {
                    Pid = 1,
                    StartedUtc = "2026-01-01T00:00:00.0000000Z",
                    ExecutablePath = executable,
                    SessionId = 1
                };
                DesktopProcessIdentity unchanged = new DesktopProcessIdentity
                {
                    Pid = 2,
                    StartedUtc = "2026-01-01T00:00:01.0000000Z",
                    ExecutablePath = executable,
                    SessionId = 1
                };
                DesktopProcessIdentity[] baseline = new[] { existing };
                DesktopProcessIdentity[] retained = new[] { unchanged };
                // An identity already found in the baseline or retained list needs no ancestry
                // proof, so repeated refreshes skip the costly parent-process walk.
                Check(
                    !DesktopRuntimeHost.NeedsAncestryProof(
                        existing, executable, baseline, retained) &&
                    !DesktopRuntimeHost.NeedsAncestryProof(
                        unchanged, executable, baseline, retained),
                    "Fresh unchanged identities repeated expensive ancestry walks.");
                // reused takes unchanged's pid with a different start time, which means the pid
                // was reused. Matching therefore uses both pid and creation time.
                DesktopProcessIdentity reused = new DesktopProcessIdentity
                {
                    Pid = unchanged.Pid,
                    StartedUtc = "2026-01-01T00:00:02.0000000Z",
                    ExecutablePath = executable,
                    SessionId = 1
                };
                DesktopProcessIdentity novel = new DesktopProcessIdentity
                {
                    Pid = 3,
                    StartedUtc = reused.StartedUtc,
                    ExecutablePath = executable,
                    SessionId = 1
                };
                // Both a reused pid and a pid never seen before must need ancestry proof before
                // they count as owned.
                Check(
                    DesktopRuntimeHost.NeedsAncestryProof(
                        reused, executable, baseline, retained) &&
                    DesktopRuntimeHost.NeedsAncestryProof(
                        novel, executable, baseline, retained),
                    "A reused PID or unregistered App bypassed ancestry validation.");
            });
            // The fake App and fake backend executables are looked up beside the test binaries.
            // Without both, the end-to-end checks below are never registered.
            string app = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "FakeDesktopApp.exe");
            string backend = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "FakeManagedBackend.exe");
            if (File.Exists(app) && File.Exists(backend))
            {
                test("Desktop native WebSocket matches the App handshake without initialized notification", delegate()
                {
                    // The temp directory is disposed at the end of the body, after the child
                    // process has been killed.
                    TempDirectory temp = new TempDirectory();
                    // The fake App is started in "integration" mode with the temp path passed for
                    // both directory arguments. The protocol client then connects through that
                    // path.
                    using (ProcessGuard child = StartFixture(
                        app, temp.Path, "integration", temp.Path))
                    {
                        using (Harness.ProtocolClient client =
                            Harness.Protocol.Connect(temp.Path))
                        {
                            // An initialize request sends client info and capabilities, including
                            // an opt-out for the thread/started notification. This mirrors the
                            // App's own handshake.
                            client.Request("initialize", new Dictionary<string, object>
                            {
                                { "clientInfo", new Dictionary<string, object>
                                {
                                    { "name", "Codex Desktop" },
                                    { "title", null },
                                    { "version", "26.519.22139" }
                                }},
                                { "capabilities", new Dictionary<string, object>
                                {
                                    { "experimentalApi", true },
                                    { "optOutNotificationMethods",
                                        new object[] { "thread/started" } }
                                }}
                            });
                            // The initialize reply, id 1, is consumed. No initialized notification
                            // is sent before the next request.
                            client.Response(1);
                            client.Request("model/list", new Dictionary<string, object>());
                            // model/list, sent right after initialize, must still get a reply with
                            // id 2. The handshake must not wait for an initialized notification.
                            Check(client.Response(2) != null,
                                "A pre-initialized model request lost the native App handshake.");
                        }
                        // The fake App is killed and given up to 5 seconds to exit before the
                        // guard is disposed.
                        child.Process.Kill();
                        child.Process.WaitForExit(5000);
                    }
                    temp.Dispose();
                });
                // One end-to-end variant is registered for each kind of live owned work. Each
                // lambda captures its own loop value.
                foreach (string captured in new[] { "active", "pending", "background" })
                {
                    test("Desktop native WebSocket EOF preserves owned " + captured +
                        " backend while fake App is alive", delegate()
                    {
                        NativeEofPreservesOwnedBackend(app, backend, captured);
                    });
                }
                // The remaining end-to-end checks each pass the fake App and backend paths to a
                // helper that runs the full process scenario named in the title.
                test("Desktop disabled control preserves live orphan work until its owner really exits", delegate()
                {
                    DisabledControlPreservesOrphanWork(app, backend);
                });
                test("Desktop native backend nonzero exit never becomes successful quiescence", delegate()
                {
                    NativeBackendNonzeroExitNeverQuiesces(app, backend);
                });
                test("Desktop owner retirement observes nonzero backend exit without granting quiescence", delegate()
                {
                    OwnerRetirementObservesNonzeroBackendExit(app, backend);
                });
                test("Desktop owner retirement observes exit even when its bridge catalog stays locked", delegate()
                {
                    OwnerRetirementObservesExitWithLockedCatalog(app, backend);
                });
                // This and the next two checks cover the idle switch's backend termination and the
                // explicit owner-exit recovery path. Each check passes the same two executable
                // paths to its helper.
                test("Idle switch retires a verified backend that stays open after stdin EOF", delegate()
                {
                    IdleSwitchRetiresBackendOpenAfterEof(app, backend);
                });
                test("Idle switch termination refuses a busy member and does not signal its App", delegate()
                {
                    IdleSwitchTerminationRefusesBusyMember(app, backend);
                });
                test("Explicit owner-exit recovery terminates only its lingering fixture backend", delegate()
                {
                    OwnerExitRecoveryTerminatesLingeringBackend(app, backend);
                });
                // The last three checks cover owner retirement: every retained App handle must
                // report exit, and an unavailable Process handle is never taken as proof of exit.
                test("Desktop owner retirement requires every retained owned App handle to report exit", delegate()
                {
                    OwnerRetirementRequiresEveryAppHandleExit(app, backend);
                });
                test("Desktop unexpected backend exit can retire its host only after owned App exit", delegate()
                {
                    UnexpectedBackendExitRetiresAfterAppExit(app, backend);
                });
                test("Desktop owner retirement does not infer exit from an unavailable Process handle", delegate()
                {
                    OwnerRetirementDoesNotInferExitFromUnavailableHandle(app, backend);
                });
                test("Desktop native WebSocket App handshake stays ready through prepare and release", () => Scenario(app, backend).DesktopHandshakeStaysReady());
            }
        }
    }
}
