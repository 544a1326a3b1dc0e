/*
 * Self-checks for the desktop session layer, each a private static method that builds fakes,
 * drives one behaviour and asserts through Check with a failure message, while Rejected wraps
 * calls that are expected to be refused. Admission and shutdown tests drive a Harness around
 * scripted Member fakes, whose flags decide what the session sees from Status, Prepare and Commit.
 * Snapshot tests mutate one field of a fresh RawState dictionary before calling ValidateSnapshot;
 * environment tests save process variables first and restore them in finally because they change
 * process-wide state. Readiness tests give WaitAsync scripted readers and count reads to pin the
 * exact polling behaviour. Three disposable fixtures provide a named-pipe navigation broker, an
 * on-disk session record and a live WebSocket bridge with a fake app process, and each deletes
 * only its own temp root.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CodexAccountSwitcher
{
    public static partial class DesktopSessionTests
    {
        private sealed partial class Harness
        {
            /// <summary>
            /// Refuse and ExitCode are settings, and the counters below are what tests read back,
            /// for example Shutdowns must stay zero while a lost peer blocks a switch, and
            /// Unfreezes must stay zero when an orphan failure or a failed commit has to keep the
            /// freeze barrier.
            /// </summary>
            internal bool Refuse;
            internal int ExitCode;
            internal int Shutdowns;
            internal int Freezes;
            internal int Unfreezes;
            internal int Writes;
        }

        /// <summary>Tests independent history admission while a lost peer is recovering.</summary>
        private static void OrphanMemberDoesNotBlockIndependentAccountSwitch()
        {
            Member first = new Member();
            Member second = new Member();
            Harness harness = new Harness(first, second);
            // The second peer is marked disconnected with one outstanding request, so the session
            // has to treat it as an orphan that may still hold work rather than as a clean exit.
            second.Orphan = true;
            second.Pending = 1;
            harness.Session.NoteDisconnectedMember(second);
            int rejects = 0;
            Dictionary<string, object> request = ManagedBridge.Parse(
                "{\"id\":1,\"method\":\"thread/read\"}");
            // A history read from the surviving peer has to be admitted even though the session is
            // recovering an orphan; the reject callback only counts, so a refusal shows up as
            // rejects > 0.
            Check(DesktopRuntimeHost.EnterFrontendAdmission(
                    harness.Session, request, delegate { rejects++; }),
                "The surviving chat could not request history.");
            // A successful EnterFrontendAdmission returns with the Admission monitor still held by
            // this thread, so it has to be released here; Monitor.Exit would throw if the lock
            // were not owned, and leaving it held would block later admissions.
            Monitor.Exit(harness.Session.Admission);
            // Live history must keep working, but the session has to stay orphaned, refuse new
            // members, and refuse Close without triggering any shutdown, because the orphan might
            // still be active.
            Check(rejects == 0 && harness.Session.Stage == "orphaned"
                    && !harness.Session.CanAdmitMember()
                    && !harness.Close() && harness.Shutdowns == 0,
                "A lost peer blocked live history or permitted an unsafe account switch.");

            // Even a confirmed exit of the orphan must not finish recovery while a switch freeze
            // is in place, so the freeze flag has to survive the failed call.
            harness.Session.Frozen = true;
            second.Gone = true;
            Check(!harness.Session.FinishOrphanRecovery() && harness.Session.Frozen,
                "Orphan recovery removed a switch barrier.");
            // Once the freeze is lifted, the same confirmed exit lets recovery finish, moving the
            // stage back to running and reopening member admission.
            harness.Session.Frozen = false;
            Check(harness.Session.FinishOrphanRecovery()
                    && harness.Session.Stage == "running" && harness.Session.CanAdmitMember(),
                "A confirmed late orphan exit did not restore peer admission.");
        }

        /// <summary>A retired connection must not shut down an independently owned replacement.</summary>
        private static void RetiredMemberDoesNotShutDownIndependentReplacement()
        {
            Member first = new Member();
            Harness harness = new Harness(first);
            Member second = new Member();
            // Admitting a second, independently owned member adds it beside the first instead of
            // replacing it: the first is still present, not retired, never committed, and the
            // generation goes from 1 to 2.
            Check(harness.Session.Admit(second) && harness.Session.Members.Contains(first)
                    && !first.Gone && first.CommitCalls == 0 && harness.Session.Generation == 2,
                "An independently owned account connection replaced or ended live chat work.");
            // After the first member retires, another distinct member is still admitted and the
            // generation advances to 3, so a retired entry never blocks replacements.
            first.Gone = true;
            Check(harness.Session.Admit(new Member()) && harness.Session.Generation == 3,
                "A retired connection prevented a distinct owned replacement.");
        }

        private static void OrphanFailureRemainsUnsafe()
        {
            // An orphaned member with one active turn is the least safe case: its work may still
            // be running and nothing can confirm it stopped.
            Member member = new Member { Orphan = true, Turns = 1 };
            Harness harness = new Harness(member);
            // Frozen and the orphaned stage are set directly so Close starts from a state where
            // admission is already barred; Close must fail and leave both untouched, with no
            // unfreeze recorded.
            harness.Session.Frozen = true;
            harness.Session.Stage = "orphaned";
            Check(!harness.Close() && harness.Session.Frozen
                    && harness.Session.Stage == "orphaned" && harness.Unfreezes == 0,
                "Orphan failure reopened admission.");
        }

        private static void CancellationAfterCommitRequiresRecovery()
        {
            // ThrowCommit makes Commit throw after counting the call, which simulates a commit
            // whose reply was lost, so the session cannot tell whether ownership moved.
            Member member = new Member { ThrowCommit = true };
            Harness harness = new Harness(member);
            // The result of Close is ignored; only the state after the following cancellation
            // matters.
            harness.Close();
            // Cancelling after a commit was attempted must not roll back to an open session: the
            // session stays frozen in recoveryRequired and never unfreezes.
            harness.Session.CancelBeforeEof();
            Check(harness.Session.Frozen && harness.Session.Stage == "recoveryRequired"
                    && harness.Unfreezes == 0, "Cancellation discarded committed ownership.");
        }

        private static void SessionMetadataExcludesCapabilities()
        {
            // A busy running state (one active turn, not idle) is serialized with
            // JavaScriptSerializer, which writes public properties by name, so any endpoint,
            // credential or prompt property would show up as its name in the JSON.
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
            string json = new JavaScriptSerializer().Serialize(state);
            // Describe has to report the busy condition through its localized label, since Idle is
            // false and ActiveTurns is 1.
            Check(!json.Contains("Endpoint") && !json.Contains("Credential")
                    && !json.Contains("Prompt") && state.Describe().Contains("忙碌"),
                "Session metadata exposed a content/capability field.");
        }

        private static void StatusFieldsMustBeConcrete()
        {
            // The full baseline snapshot has to pass first; otherwise every removal below would be
            // rejected for an unrelated reason and the loop would prove nothing.
            DesktopSessionFiles.ValidateSnapshot(RawState());
            string[] fields = new[]
            {
                "ProtocolVersion", "Generation", "Known", "Idle", "ControlEnabled",
                "ActiveTurns", "PendingRequests", "BackgroundTerminals",
                "AllBackendsExited", "AppExitConfirmed", "RecoveryAccepted",
                "OwnerExitCleanup", "Host", "App", "OwnedActors", "Home", "PipeName",
                "State", "SessionId"
            };
            foreach (string field in fields)
            {
                // A fresh dictionary for each field keeps exactly one field missing per check;
                // reusing one dictionary would pile up removals.
                Dictionary<string, object> raw = RawState();
                raw.Remove(field);
                // Each absent field has to make validation fail rather than quietly fall back to a
                // default such as zero, false or an empty string.
                Check(Rejected(delegate { DesktopSessionFiles.ValidateSnapshot(raw); }),
                    "Missing field silently defaulted: " + field);
            }
        }

        private static void InvalidCountsAreCorrupt()
        {
            // The bad values are a negative count, a numeric string, null, and a well-typed
            // positive 1, which this baseline snapshot must also refuse; every one is placed in
            // PendingRequests on a fresh copy.
            foreach (object invalid in new object[] { -1, "0", null, 1 })
            {
                Dictionary<string, object> raw = RawState();
                raw["PendingRequests"] = invalid;
                Check(Rejected(delegate { DesktopSessionFiles.ValidateSnapshot(raw); }),
                    "Invalid pending count passed.");
            }
            Dictionary<string, object> unknown = RawState();
            // The baseline with only Known flipped to false has to be refused, so an unknown state
            // can never pass as a usable idle snapshot.
            unknown["Known"] = false;
            Check(Rejected(delegate { DesktopSessionFiles.ValidateSnapshot(unknown); }),
                "Unknown was marked idle.");
        }

        private static void QuiescenceRequiresAppAndBackendProof()
        {
            Dictionary<string, object> raw = RawState();
            // Claiming quiesced without proof of exit is refused; the same dictionary then gets
            // both exit confirmations and has to validate without throwing.
            raw["State"] = "quiesced";
            Check(Rejected(delegate { DesktopSessionFiles.ValidateSnapshot(raw); }),
                "Incomplete quiescence was accepted.");
            // Both flags are required together: AllBackendsExited covers the backend processes and
            // AppExitConfirmed covers the app, and quiescence needs both.
            raw["AllBackendsExited"] = true;
            raw["AppExitConfirmed"] = true;
            DesktopSessionFiles.ValidateSnapshot(raw);
        }

        private static void UserDataPathsArePreserved()
        {
            // Both variables are saved before they are overwritten, because environment variables
            // are process-wide and later tests would otherwise inherit these fixture paths;
            // restoring a null previous value removes the variable again.
            string previousUserData = Environment.GetEnvironmentVariable("CODEX_ELECTRON_USER_DATA_PATH");
            string previousSqlite = Environment.GetEnvironmentVariable("CODEX_SQLITE_HOME");
            try
            {
                string userData = Path.Combine(Path.GetTempPath(), "private-fixture-ui");
                string sqlite = Path.Combine(Path.GetTempPath(), "private-fixture-sqlite");
                Environment.SetEnvironmentVariable("CODEX_ELECTRON_USER_DATA_PATH", userData);
                Environment.SetEnvironmentVariable("CODEX_SQLITE_HOME", sqlite);
                // CapturePath has to return the current value of each user-data variable
                // unchanged, so a user's chosen UI data and SQLite locations carry over.
                Check(DesktopSessionFiles.CapturePath("CODEX_ELECTRON_USER_DATA_PATH") == userData
                        && DesktopSessionFiles.CapturePath("CODEX_SQLITE_HOME") == sqlite,
                    "User data paths were not captured.");
                // The user-data, SQLite home and model variables are preferences to keep, so none
                // may be classified as ephemeral.
                Check(!DesktopSessionFiles.EphemeralEnvironment("CODEX_ELECTRON_USER_DATA_PATH")
                        && !DesktopSessionFiles.EphemeralEnvironment("CODEX_SQLITE_HOME")
                        && !DesktopSessionFiles.EphemeralEnvironment("CODEX_MODEL"),
                    "A production preference was classified as ephemeral.");
                // The thread id, app-server WebSocket URL and editor IPC hook belong to another
                // running session, so they have to be classified as ephemeral and dropped.
                Check(DesktopSessionFiles.EphemeralEnvironment("CODEX_THREAD_ID")
                        && DesktopSessionFiles.EphemeralEnvironment("CODEX_APP_SERVER_WS_URL")
                        && DesktopSessionFiles.EphemeralEnvironment("VSCODE_IPC_HOOK"),
                    "A foreign session capability would be retained.");
            }
            finally
            {
                Environment.SetEnvironmentVariable("CODEX_ELECTRON_USER_DATA_PATH", previousUserData);
                Environment.SetEnvironmentVariable("CODEX_SQLITE_HOME", previousSqlite);
            }
        }

        private static void CustomOverridesAreRejected()
        {
            string oldWebSocket = Environment.GetEnvironmentVariable("CODEX_APP_SERVER_WS_URL");
            string oldForce = Environment.GetEnvironmentVariable("CODEX_APP_SERVER_FORCE_CLI");
            string oldCli = Environment.GetEnvironmentVariable("CODEX_CLI_PATH");
            // The target's bundled CLI path is the only CLI value that counts as not being an
            // override.
            DesktopPackageTarget target = new DesktopPackageTarget
            {
                CliExecutable = Path.Combine(Path.GetTempPath(), "fixture-bundled-cli.exe")
            };
            try
            {
                // The baseline has no WebSocket or forced-CLI variable, and the CLI path equals
                // the bundled executable, so startup validation has to pass without throwing.
                Environment.SetEnvironmentVariable("CODEX_APP_SERVER_WS_URL", null);
                Environment.SetEnvironmentVariable("CODEX_APP_SERVER_FORCE_CLI", null);
                Environment.SetEnvironmentVariable("CODEX_CLI_PATH", target.CliExecutable);
                DesktopSessionFiles.ValidateExternalStartup(target);

                // A CLI path that differs from the bundled one is a user override and has to be
                // refused instead of overwritten.
                Environment.SetEnvironmentVariable("CODEX_CLI_PATH",
                    Path.Combine(Path.GetTempPath(), "different-fixture-cli.exe"));
                Check(Rejected(delegate { DesktopSessionFiles.ValidateExternalStartup(target); }),
                    "Custom CLI override was overwritten.");

                // Each case clears the previous override before setting the next, so only one
                // override is present per check and each refusal is traced to a single cause.
                Environment.SetEnvironmentVariable("CODEX_CLI_PATH", null);
                Environment.SetEnvironmentVariable("CODEX_APP_SERVER_FORCE_CLI", "1");
                Check(Rejected(delegate { DesktopSessionFiles.ValidateExternalStartup(target); }),
                    "Forced CLI override was overwritten.");

                Environment.SetEnvironmentVariable("CODEX_APP_SERVER_FORCE_CLI", null);
                Environment.SetEnvironmentVariable("CODEX_APP_SERVER_WS_URL",
                    "ws://127.0.0.1:12345/private-fixture");
                Check(Rejected(delegate { DesktopSessionFiles.ValidateExternalStartup(target); }),
                    "External WebSocket override was overwritten.");
            }
            finally
            {
                Environment.SetEnvironmentVariable("CODEX_APP_SERVER_WS_URL", oldWebSocket);
                Environment.SetEnvironmentVariable("CODEX_APP_SERVER_FORCE_CLI", oldForce);
                Environment.SetEnvironmentVariable("CODEX_CLI_PATH", oldCli);
            }
        }

        private static void BootstrapIdentityIsOwnerScoped()
        {
            // Process identity is the combination of PID, creation time, session id and executable
            // path; this host identity is the reference for the bootstrap checks.
            DesktopProcessIdentity owner = new DesktopProcessIdentity
            {
                Pid = 100,
                StartedUtc = "2026-01-01T00:00:00.0000000Z",
                SessionId = 5,
                ExecutablePath = Path.Combine(Path.GetTempPath(),
                    "private-fixture", "DesktopRuntimeHost.exe")
            };
            // Only a matching executable path and matching session id (5) make a valid bootstrap;
            // another executable or session 6 have to be refused.
            Check(DesktopSessionFiles.ValidBootstrap(owner, owner.ExecutablePath, 5),
                "Valid host bootstrap was rejected.");
            Check(!DesktopSessionFiles.ValidBootstrap(owner,
                    Path.Combine(Path.GetTempPath(), "private-fixture", "ChatGPT.exe"), 5)
                    && !DesktopSessionFiles.ValidBootstrap(owner, owner.ExecutablePath, 6),
                "Unrelated App/session was excluded as a bootstrap.");
            // An unparseable creation time removes the identity needed to tell this process apart
            // from a reused PID, so even an otherwise exact match has to fail.
            owner.StartedUtc = "invalid";
            Check(!DesktopSessionFiles.ValidBootstrap(owner, owner.ExecutablePath, 5),
                "Bootstrap missing creation identity passed.");
        }

        private static void RecoveryReadinessIsFreshGenerationAndKind()
        {
            string id = Guid.NewGuid().ToString("N");
            // The recovery has been accepted and control is enabled, but the stage is still
            // starting, so Ready must not report it ready for generation 1.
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
            // Arguments are the touched set, session id, expected generation, an enabled
            // predicate, a status reader, a 1 second bound and a 1 ms poll interval.
            DesktopRecoveryReadiness.WaitAsync(touched, id, 1, delegate { return true; },
                delegate
                {
                    reads++;
                    return Task.FromResult(reads < 2 ? early : new DesktopSessionState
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
                TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(1),
                CancellationToken.None).GetAwaiter().GetResult();
            // With a reader that returns this starting state first and a known busy running state
            // next, WaitAsync has to finish after exactly two reads and take the id out of
            // touched, which is how completion releases recovery ownership.
            Check(reads == 2 && !touched.Contains(id),
                "Fresh known running readiness was not adopted, or idle was incorrectly required.");
        }

        private static void StaleGenerationIsRetried()
        {
            string id = Guid.NewGuid().ToString("N");
            HashSet<string> touched = new HashSet<string> { id };
            int reads = 0;
            // The reader returns generation 1 on reads 1 and 2 and generation 2 from read 3, for
            // example read 2 gives stale 1 and read 3 gives the expected 2.
            DesktopRecoveryReadiness.WaitAsync(touched, id, 2, delegate { return true; },
                delegate
                {
                    reads++;
                    return Task.FromResult(new DesktopSessionState
                    {
                        SessionId = id,
                        Generation = reads < 3 ? 1 : 2,
                        State = "running",
                        Known = true,
                        Idle = true
                    });
                },
                TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(1),
                CancellationToken.None).GetAwaiter().GetResult();
            // Stale generations are polled again rather than accepted, so the wait ends on the
            // third read with the id removed from touched.
            Check(reads == 3 && !touched.Contains(id),
                "A stale generation was accepted or fresh status was not retried.");
        }

        private static void UnknownReadinessEventuallyTimesOut()
        {
            string id = Guid.NewGuid().ToString("N");
            HashSet<string> touched = new HashSet<string> { id };
            int reads = 0;
            Check(Rejected(delegate
            {
                // The reader always returns null, meaning no status is known, so only the 25 ms
                // bound can end the wait, and it has to end by failing.
                DesktopRecoveryReadiness.WaitAsync(touched, id, 1, delegate { return true; },
                    delegate
                    {
                        reads++;
                        return Task.FromResult(null as DesktopSessionState);
                    },
                    TimeSpan.FromMilliseconds(25), TimeSpan.FromMilliseconds(1),
                    CancellationToken.None).GetAwaiter().GetResult();
            }), "Unknown startup never timed out.");
            // A timeout has to leave the id in touched so recovery ownership is kept, and reads >
            // 0 shows polling actually happened before the bound.
            Check(touched.Contains(id) && reads > 0,
                "Timeout discarded recovery ownership.");
        }

        private static void RevocationStopsReadinessAndKeepsOwnership()
        {
            // Both revocation shapes are covered: with true the predicate passes once and is
            // turned off by the first read, and with false it is false from the start.
            foreach (bool globalRevocation in new[] { true, false })
            {
                string id = Guid.NewGuid().ToString("N");
                bool enabled = true;
                HashSet<string> touched = new HashSet<string> { id };
                int reads = 0;
                Check(Rejected(delegate
                {
                    // The predicate is enabled && globalRevocation; the reader clears enabled, so
                    // after the first read the predicate is false in both iterations.
                    DesktopRecoveryReadiness.WaitAsync(touched, id, 1,
                        delegate { return enabled && globalRevocation; },
                        delegate
                        {
                            reads++;
                            enabled = false;
                            return Task.FromResult(null as DesktopSessionState);
                        },
                        TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(1),
                        CancellationToken.None).GetAwaiter().GetResult();
                }), "Revoked recovery was reported ready.");
                // In both shapes exactly one read happens, the wait fails rather than reporting
                // ready, and the id stays in touched, so revocation stops polling without giving
                // up ownership.
                Check(touched.Contains(id) && reads == 1,
                    "Revocation lost ownership or continued polling.");
            }
        }

        private static void ProcessReuseRequiresExactValidation()
        {
            string app = Path.Combine(Path.GetTempPath(), "private-fixture", "ChatGPT.exe");
            DesktopProcessIdentity validIdentity = new DesktopProcessIdentity
            {
                Pid = 1, StartedUtc = "2026-01-01T00:00:00.0000000Z",
                ExecutablePath = app, SessionId = 1
            };
            DesktopProcessIdentity reusedPid = new DesktopProcessIdentity
            {
                Pid = 2, StartedUtc = "2026-01-01T00:00:01.0000000Z",
                ExecutablePath = app, SessionId = 1
            };
            DesktopProcessIdentity[] valid = new[] { validIdentity };
            DesktopProcessIdentity[] blocking = new[] { reusedPid };
            // Identities that exactly match an entry in the valid list or the blocking list are
            // already classified, so neither needs another ancestry walk.
            Check(!DesktopRuntimeHost.NeedsAncestryProof(validIdentity, app, valid, blocking)
                    && !DesktopRuntimeHost.NeedsAncestryProof(reusedPid, app, valid, blocking),
                "Fresh unchanged identities repeated expensive ancestry walks.");
            // Same PID as the blocking entry but a later start time: the PID was reused, so the
            // earlier classification no longer applies.
            DesktopProcessIdentity recycled = new DesktopProcessIdentity
            {
                Pid = reusedPid.Pid, StartedUtc = "2026-01-01T00:00:02.0000000Z",
                ExecutablePath = app, SessionId = 1
            };
            // PID 3 appears in neither list, so this app process has never been classified.
            DesktopProcessIdentity missingIdentity = new DesktopProcessIdentity
            {
                Pid = 3, StartedUtc = recycled.StartedUtc,
                ExecutablePath = app, SessionId = 1
            };
            // Both the reused PID and the unlisted process have to require ancestry proof;
            // matching on PID alone would let a recycled process inherit a trusted status.
            Check(DesktopRuntimeHost.NeedsAncestryProof(recycled, app, valid, blocking)
                    && DesktopRuntimeHost.NeedsAncestryProof(missingIdentity, app, valid, blocking),
                "A reused PID or unregistered App bypassed ancestry validation.");
        }

        /// <summary>
        /// Single-connection named-pipe server that answers one discovery request and then at most
        /// one tool call, recording what it receives for the test to inspect.
        /// </summary>
        private sealed class NavigationBrokerFixture : IDisposable
        {
            private readonly NamedPipeServerStream pipe;
            /// <summary>
            /// Background task that runs the whole broker conversation; Dispose waits on it so
            /// failures inside it reach the test.
            /// </summary>
            private readonly Task serving;
            /// <summary>
            /// Full client path of the pipe, in the Windows \\.\pipe\ form that clients open.
            /// </summary>
            internal readonly string Path;
            /// <summary>
            /// Number of tool calls received, updated with Interlocked because the serving task
            /// writes it while the test thread reads it.
            /// </summary>
            internal int Calls;
            /// <summary>
            /// Every received frame in arrival order, the discovery request first; a concurrent
            /// queue because producer and reader run on different threads.
            /// </summary>
            internal readonly ConcurrentQueue<Dictionary<string, object>> Requests =
                new ConcurrentQueue<Dictionary<string, object>>();

            internal NavigationBrokerFixture(bool ready, bool loseAcknowledgement,
                object acknowledgement = null)
            {
                // A unique pipe name per fixture stops parallel or leftover fixtures from
                // colliding; maxNumberOfServerInstances 1 allows only one client.
                string name = "CodexAccountSwitcher-navigation-" + Guid.NewGuid().ToString("N");
                Path = @"\\.\pipe\" + name;
                pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                serving = Task.Run(delegate
                {
                    // The serving task blocks until a client connects, then the first frame has to
                    // be the discovery call.
                    pipe.WaitForConnection();
                    Dictionary<string, object> discovery = DesktopNative.ReadAppBrokerFrame(pipe);
                    Requests.Enqueue(discovery);
                    // The readiness probe may only list tools with the default thread start kind;
                    // any other method is a failure inside the task.
                    Check(Json.Str(discovery, "method") == "tools/list"
                            && Json.Str(Json.Map(discovery, "params"), "threadStartKind") == "default",
                        "The readiness probe invoked an unexpected broker operation.");
                    // When ready, the reply lists the single navigation tool in its namespace;
                    // otherwise it sends an empty tool list, which means the broker is not ready.
                    DesktopNative.WriteAppBrokerFrame(pipe, new
                    {
                        jsonrpc = "2.0",
                        id = 1,
                        result = new
                        {
                            tools = ready
                                ? new object[]
                                {
                                    new { name = "navigate_to_codex_page", @namespace = "codex_app" }
                                }
                                : new object[0]
                        }
                    });
                    // A not-ready broker ends after discovery, so a client that still tries to
                    // navigate gets no reply.
                    if (!ready)
                    {
                        return;
                    }
                    Dictionary<string, object> request = null;
                    try
                    {
                        // An IOException while reading the second frame means the client
                        // disconnected, which ends the conversation the same way a null frame
                        // does.
                        request = DesktopNative.ReadAppBrokerFrame(pipe);
                    }
                    catch (IOException)
                    {
                    }
                    if (request == null)
                    {
                        return;
                    }
                    Requests.Enqueue(request);
                    Interlocked.Increment(ref Calls);
                    // To simulate a lost acknowledgement, the call is recorded and counted but no
                    // reply is sent; ReadByte blocks until the client writes or closes the pipe,
                    // so the task ends only when the client gives up.
                    if (loseAcknowledgement)
                    {
                        pipe.ReadByte();
                        return;
                    }
                    // A caller-supplied acknowledgement takes precedence; the default is a
                    // successful result with id 2 whose text content reports navigation done.
                    DesktopNative.WriteAppBrokerFrame(pipe, acknowledgement ?? new
                    {
                        jsonrpc = "2.0",
                        id = 2,
                        result = new
                        {
                            success = true,
                            contentItems = new[]
                            {
                                new { type = "inputText", text = "{\"navigated\":true}" }
                            }
                        }
                    });
                });
            }

            public void Dispose()
            {
                // The 5 second wait stops a stuck broker from hanging the tests, and Task.Wait
                // rethrows any failed Check raised inside the serving task.
                Check(serving.Wait(5000), "The synthetic navigation broker did not finish within its bound.");
                pipe.Dispose();
            }
        }

        private sealed class RecordFixture : IDisposable
        {
            /// <summary>
            /// Private temp root standing in for a previous installation; the config, sessions
            /// directory and session record all live under it.
            /// </summary>
            internal readonly string Root;
            internal readonly string Directory;
            internal readonly string Configuration;
            /// <summary>
            /// Client under test, given the fixture root for both of its path arguments and a
            /// blocker source that always reports no blocking processes.
            /// </summary>
            internal readonly DesktopSessionClient Client;
            /// <summary>
            /// Mutable session record; tests change it and then call Save to rewrite session.json.
            /// </summary>
            internal readonly DesktopSessionState Record;

            internal RecordFixture(DesktopProcessIdentity host,
                params DesktopProcessIdentity[] actors)
            {
                Root = Path.Combine(Path.GetTempPath(),
                    "CodexAccountSwitcher-previous-installation-" + Guid.NewGuid().ToString("N"));
                // Each level is created through CreatePrivate one after another, so every
                // directory in the integrations/desktop/sessions/<id> chain is created the same
                // way as the root.
                DesktopSessionFiles.CreatePrivate(Root);
                string desktop = Path.Combine(Root, "integrations", "desktop");
                string sessions = Path.Combine(desktop, "sessions");
                string sessionId = Guid.NewGuid().ToString("N");
                DesktopSessionFiles.CreatePrivate(desktop);
                DesktopSessionFiles.CreatePrivate(sessions);
                Directory = Path.Combine(sessions, sessionId);
                DesktopSessionFiles.CreatePrivate(Directory);
                Configuration = Path.Combine(desktop, "config.json");
                // An enabled protocol-1 configuration whose Home points back at the fixture root,
                // so the client resolves sessions inside this fixture only.
                DesktopSessionFiles.Write(Configuration, new DesktopIntegrationConfiguration
                {
                    ProtocolVersion = 1,
                    Enabled = true,
                    AuthorizationGeneration = "private-fixture",
                    Home = Root
                });
                // The record describes a known, idle, running generation-1 session owned by the
                // given host and actors, with a pipe name derived from its session id.
                Record = new DesktopSessionState
                {
                    SessionId = sessionId,
                    Generation = 1,
                    Host = host,
                    OwnedActors = actors.ToList(),
                    Home = Root,
                    PipeName = "CodexAccountSwitcher.desktop." + sessionId,
                    State = "running",
                    Known = true,
                    Idle = true,
                    ControlEnabled = true
                };
                // The record is written before the client is built, so the client's first look
                // finds a valid session.
                Save();
                Client = new DesktopSessionClient(Root, Root, delegate { return new List<ProcessBlocker>(); });
            }

            internal void Save()
            {
                DesktopSessionFiles.Write(Path.Combine(Directory, "session.json"), Record);
            }

            public void Dispose()
            {
                // Cleanup only deletes a root sitting directly under the temp folder; comparing
                // the trimmed full parent path guards the recursive delete against a wrong Root.
                string parent = Path.GetDirectoryName(Path.GetFullPath(Root))
                    .TrimEnd(Path.DirectorySeparatorChar);
                Check(parent == Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar),
                    "Unexpected catalog fixture cleanup target.");
                // EnsureNoReparsePoint is checked on Root before the recursive delete.
                ManagedBridge.EnsureNoReparsePoint(Root);
                // Fully qualified because the Directory field of this class hides the System.IO
                // type name.
                System.IO.Directory.Delete(Root, true);
            }
        }

        private sealed class SocketFixture : IDisposable
        {
            internal readonly string Root;
            /// <summary>
            /// Path of the marker file the fake app creates when it is ready; the .error and .stop
            /// suffixes next to it carry failure and stop signals.
            /// </summary>
            internal readonly string Marker;
            internal readonly DesktopWebSocketServer Server;
            internal DesktopBridgeMember Member;
            internal readonly Process App;
            /// <summary>
            /// Exit code the backend must report at cleanup: -1 for stubborn-owner-exit, 7 for
            /// bad-exit and unexpected-exit, otherwise 0.
            /// </summary>
            private readonly int expectedBackendExit;
            /// <summary>
            /// Set only at the very end of Cleanup, so Dispose after a failed constructor cleanup
            /// tries again instead of skipping.
            /// </summary>
            private bool cleaned;

            /// <summary>
            /// Signalled once the server has built the bridge member for the connecting app.
            /// </summary>
            private readonly ManualResetEvent memberCreated = new ManualResetEvent(false);

            internal SocketFixture(string fakeApp, string fakeBackend, string mode)
            {
                Root = Path.Combine(Path.GetTempPath(),
                    "CodexAccountSwitcher-desktop-" + Guid.NewGuid().ToString("N"));
                DesktopSessionFiles.CreatePrivate(Root);
                Marker = Path.Combine(Root, "owner-marker");
                expectedBackendExit = mode == "stubborn-owner-exit"
                    ? -1 : mode == "bad-exit" || mode == "unexpected-exit" ? 7 : 0;
                try
                {
                    string authorization = Path.Combine(Root, "authorization.json");
                    DesktopSessionFiles.Write(authorization,
                        new { Enabled = true, AuthorizationGeneration = "private-fixture" });
                    DesktopHostSpecification spec = new DesktopHostSpecification
                    {
                        Directory = Root,
                        ConfigurationPath = authorization,
                        AuthorizationGeneration = "private-fixture",
                        ControllerExecutable = fakeApp
                    };
                    string credential = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                    // The server accepts only peers whose executable path equals the fake app,
                    // compared case-insensitively as Windows paths are.
                    Server = new DesktopWebSocketServer(credential,
                        delegate (DesktopWebSocketPeer peer)
                        {
                            return string.Equals(peer.ExecutablePath, fakeApp,
                                StringComparison.OrdinalIgnoreCase);
                        },
                        delegate (DesktopWebSocketConnection connection)
                        {
                            // Each accepted connection gets a member for the fake backend; pending
                            // mode is scripted as idle and every other mode is passed as its own
                            // script name.
                            Member = new DesktopBridgeMember(spec,
                                new DesktopPackageTarget { CliExecutable = fakeBackend }, connection, 1,
                                mode == "pending"
                                    ? new[] { "idle" }
                                    : new[] { mode });
                            memberCreated.Set();
                            string message;
                            try
                            {
                                // Text frames are forwarded until the connection returns null at
                                // end of stream or throws; either way finally marks the member
                                // disconnected so status reflects the closed socket.
                                while ((message = connection.ReadText(CancellationToken.None)) != null)
                                {
                                    Member.Forward(message);
                                }
                            }
                            catch
                            {
                            }
                            finally
                            {
                                Member.MarkDisconnected();
                            }
                        });
                    Server.Start();
                    ProcessStartInfo start = new ProcessStartInfo(fakeApp,
                        ManagedBridge.QuoteArgument(Marker) + " " + mode)
                    { UseShellExecute = false, CreateNoWindow = true };
                    // The fake app learns the server address only through this variable, so it
                    // connects to this fixture's server and nothing else.
                    start.EnvironmentVariables["CODEX_APP_SERVER_WS_URL"] = Server.Endpoint.AbsoluteUri;
                    App = Process.Start(start);
                    // Up to 7 s for the authenticated connection, then up to 8 s for the marker;
                    // an .error file ends the wait early with an IOException.
                    Check(memberCreated.WaitOne(7000),
                        "Fake App did not establish an authenticated owned connection.");
                    Stopwatch markerWait = Stopwatch.StartNew();
                    while (!File.Exists(Marker) && markerWait.ElapsedMilliseconds < 8000)
                    {
                        if (File.Exists(Marker + ".error"))
                        {
                            throw new IOException("Fake App failed.");
                        }
                        Thread.Sleep(20);
                    }
                    // The app must still be running after the marker appears, showing the owner
                    // stays alive after its socket closes.
                    Check(File.Exists(Marker) && !App.HasExited,
                        "Fake owner did not remain alive after socket EOF.");
                    markerWait.Restart();
                    // In desktop-handshake mode the connection is expected to stay open; in every
                    // other mode it is expected to be closed, which is why the loop compares
                    // Disconnected against this flag.
                    bool handshakeMode = mode == "desktop-handshake";
                    while (markerWait.ElapsedMilliseconds < 5000)
                    {
                        try
                        {
                            // Status can throw while the member is still settling, so errors are
                            // swallowed and the poll retries every 20 ms for up to 5 s.
                            if (DesktopSessionFiles.Flag(Member.Status(), "known")
                                    && Member.Disconnected != handshakeMode)
                            {
                                break;
                            }
                        }
                        catch { }
                        Thread.Sleep(20);
                    }
                    Check(Member.Disconnected != handshakeMode
                            && DesktopSessionFiles.Flag(Member.Last, "known"),
                        "Fixture connection/status was not confirmed.");
                }
                catch
                {
                    // On any constructor failure, cleanup runs without exit verification so the
                    // app process and temp root are not left behind, and the original exception is
                    // rethrown.
                    try { Cleanup(false); }
                    catch { }
                    throw;
                }
            }

            public void Dispose()
            {
                Cleanup(true);
            }

            private void Cleanup(bool verify)
            {
                if (cleaned)
                {
                    return;
                }
                if (App != null)
                {
                    // Writing the .stop file asks the fake app to exit normally; the wait allows 5
                    // s and then up to 20 s more before failing.
                    File.WriteAllText(Marker + ".stop", "normal-owner-exit");
                    Check(App.WaitForExit(5000) || App.WaitForExit(20000),
                        "Fake App remains alive; backend input was preserved.");
                    if (verify)
                    {
                        Check(App.ExitCode == 0, "Fake App did not exit normally.");
                    }
                }
                if (Member != null)
                {
                    // The owner exit is confirmed only after the app has gone, so the backend is
                    // ended on that basis and has 7 s to finish by itself.
                    Member.EndForConfirmedOwnerExit();
                    Check(Member.Running.Wait(7000),
                        "Owner-exit backend did not finish naturally.");
                    if (verify)
                    {
                        // The backend exit code has to equal the mode's expected code, and Exited0
                        // has to be true exactly when that code is 0, for example bad-exit needs
                        // code 7 with Exited0 false.
                        Check(Member.Bridge.ExitCode == expectedBackendExit
                                && Member.Exited0 == (expectedBackendExit == 0),
                            "Backend exit evidence was misclassified.");
                    }
                }
                if (Server != null)
                {
                    Server.Dispose();
                }
                if (App != null)
                {
                    App.Dispose();
                }
                memberCreated.Dispose();

                // Same guard as the record fixture: only a root directly under the temp folder is
                // deleted.
                string parent = Path.GetDirectoryName(Path.GetFullPath(Root))
                    .TrimEnd(Path.DirectorySeparatorChar);
                Check(parent == Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar),
                    "Unexpected fixture cleanup target.");
                ManagedBridge.EnsureNoReparsePoint(Root);
                Directory.Delete(Root, true);
                cleaned = true;
            }
        }

        private partial class Member : IDesktopSessionMember
        {
            /// <summary>
            /// Gone backs Retired and turns Status to quiesced; Orphan backs Disconnected.
            /// </summary>
            internal bool Gone;
            internal bool Orphan;
            internal bool ThrowCommit;
            internal int Turns;
            internal int Pending;
            internal int Background;
            internal int PrepareCalls;
            internal int CommitCalls;
            internal int UnprepareCalls;
            /// <summary>
            /// Hooks run at the start of Prepare and Status, so a test can change state while the
            /// session is in the middle of an operation.
            /// </summary>
            internal Action OnPrepare;
            internal Action OnStatus;

            public bool Retired { get { return Gone; } }
            public bool Disconnected { get { return Orphan; } }

            public Dictionary<string, object> Status()
            {
                if (OnStatus != null)
                {
                    OnStatus();
                }
                // Idle is reported only when the Idle flag is set and turns, pending requests and
                // background terminals are all zero, so setting any count to 1 makes the member
                // busy.
                return new Dictionary<string, object>
                {
                    { "known", Known },
                    { "idle", Idle && Turns == 0 && Pending == 0 && Background == 0 },
                    { "activeTurns", Turns },
                    { "pendingRequests", Pending },
                    { "backgroundTerminals", Background },
                    { "prepared", Prepared },
                    { "state", Gone ? "quiesced" : "running" }
                };
            }

            public Dictionary<string, object> Prepare()
            {
                PrepareCalls++;
                if (OnPrepare != null)
                {
                    OnPrepare();
                }
                return Status();
            }

            /// <summary>
            /// Commit counts the call before anything else; with ThrowCommit it throws before
            /// setting Gone, so the member still looks live, as a commit whose reply was lost
            /// would.
            /// </summary>
            public Dictionary<string, object> Commit()
            {
                CommitCalls++;
                if (ThrowCommit)
                {
                    throw new IOException("Fake lost commit reply.");
                }
                Gone = true;
                return Status();
            }

            /// <summary>
            /// Unprepare only counts calls, so tests can assert a preparation was rolled back.
            /// </summary>
            public void Unprepare()
            {
                UnprepareCalls++;
            }

            /// <summary>
            /// All three default to true, so a new Member is known, prepared and idle unless a test
            /// says otherwise.
            /// </summary>
            internal bool Known = true;
            internal bool Prepared = true;
            internal bool Idle = true;
        }

        /// <summary>
        /// Member variant that also supports the bounded shutdown commit, passing the continuation
        /// check and time budget to a test hook.
        /// </summary>
        private sealed class BoundedMember : Member, IDesktopSessionBoundedCommit
        {
            internal Func<Func<bool>, int, Dictionary<string, object>> OnBoundedCommit;

            public Dictionary<string, object> CommitForShutdown(
                Func<bool> mayContinue, int budgetMs)
            {
                if (OnBoundedCommit != null)
                {
                    // With no hook set, the bounded commit behaves exactly like the plain Commit,
                    // including its counting and its ThrowCommit failure.
                    return OnBoundedCommit(mayContinue, budgetMs);
                }
                return Commit();
            }
        }
    }
}
