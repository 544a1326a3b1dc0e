/*
 * Registers self-checks, through a caller-supplied test callback, for three parts of the desktop
 * session bridge. The continuation tests build a checkpoint, make JSON round-trip clones of it,
 * and create a bounded retirement ledger. They then drive ReleaseContinuationBinding through a
 * first release, a lost-acknowledgement retry, a changed checkpoint, a newer reservation and an
 * eviction. The status tests hold a DesktopStatusQuery reader open with paired
 * ManualResetEventSlim gates, so that overlapping callers can be seen sharing or not sharing one
 * task. The preference tests build a RecordFixture on disk, alter its configuration file, and
 * check that clients and ConfigurationAuthorizes keep the requested mode separate from the Enabled
 * authorization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher {
    public static partial class DesktopSessionTests {
        /// <summary>
        /// The steps inside this scenario run in order and share one ledger, so each Check depends
        /// on the state left by the step before it.
        /// </summary>
        static void RegisterContinuationRetirementTests(Action<string, Action> test) {
            test("Desktop continuation release retries are immutable idempotent and never clear a newer reservation", delegate {
                // The same permissions JSON feeds the checkpoint and every ContinuationAdmission,
                // so the admissions differ only in thread, operation and the other checkpoint
                // fields passed to them.
                const string approvals = "{\"approvalPolicy\":\"never\",\"approvalsReviewer\":\"user\",\"sandbox\":{\"type\":\"readOnly\"},\"permissions\":null}";
                // Two distinct operation identifiers: the first belongs to the original
                // reservation and the second to the newer generation's reservation.
                string operation = Guid.NewGuid().ToString("N");
                string nextOperation = Guid.NewGuid().ToString("N");
                var original = new DesktopContinuationCheckpoint {
                    SessionId = Guid.NewGuid().ToString("N"), Generation = 1, ThreadId = Guid.NewGuid().ToString("D"),
                    TurnId = "original-turn", Home = Path.GetTempPath(), Cwd = Path.GetTempPath(), Model = "fixture-model",
                    ModelProvider = "fixture", Effort = "medium", PermissionsJson = approvals,
                    OriginalTurnStatus = "inProgress"
                };
                // Two workspace roots allow the clone below to reverse their order.
                // SameContinuation must treat the roots as a set, so order alone must not change
                // identity.
                original.RuntimeWorkspaceRoots = new[] { Path.GetTempPath(), Path.Combine(Path.GetTempPath(), "fixture-visualization") };
                original.RolloutPath = Path.Combine(Path.GetTempPath(), "fixture-original-rollout.jsonl");
                // Encoding and then decoding gives an independent object. Each variant below
                // changes one field, to show that the field takes part in continuation identity.
                var copied = Json.Decode<DesktopContinuationCheckpoint>(Json.Encode(original));
                copied.RuntimeWorkspaceRoots = copied.RuntimeWorkspaceRoots.Reverse().ToArray();
                // Besides matching despite the reversed roots, the clone must hold a different
                // array, so changing one checkpoint's roots cannot alter the other.
                Check(DesktopRuntimeHost.SameContinuation(copied, original) && !ReferenceEquals(copied.RuntimeWorkspaceRoots, original.RuntimeWorkspaceRoots),
                    "The checkpoint clone shared mutable roots or ignored canonical set ordering.");
                var changedRoots = Json.Decode<DesktopContinuationCheckpoint>(Json.Encode(original));
                // Replacing the roots with an unrelated directory must break identity, so a
                // checkpoint with different roots never counts as the same continuation.
                changedRoots.RuntimeWorkspaceRoots = new[] { Path.Combine(Path.GetTempPath(), "unapproved-runtime-root") };
                Check(!DesktopRuntimeHost.SameContinuation(changedRoots, original), "Changed runtime roots preserved checkpoint authority.");
                var movedRollout = Json.Decode<DesktopContinuationCheckpoint>(Json.Encode(original));
                // Only the rollout path differs here, and that alone must also break identity.
                movedRollout.RolloutPath = Path.Combine(Path.GetTempPath(), "other-fixture-rollout.jsonl");
                Check(!DesktopRuntimeHost.SameContinuation(movedRollout, original), "A different rollout file preserved checkpoint authority.");
                var changedFrontend = Json.Decode<DesktopContinuationCheckpoint>(Json.Encode(original));
                // The original never sets FrontendContextJson, so a context projected from
                // developer instructions (with null as the second argument) counts as a change.
                changedFrontend.FrontendContextJson = ContinuationAdmission.ProjectFrontendContext(
                    new Dictionary<string, object> { { "developerInstructions", "Different synthetic frontend context" } }, null);
                Check(!DesktopRuntimeHost.SameContinuation(changedFrontend, original), "Changed frontend tools or instruction identity preserved checkpoint authority.");

                // old is the live reservation for the first operation. It must be armed from
                // construction, because later checks read IsArmed to tell whether a release
                // cleared it.
                var old = new ContinuationAdmission(original.ThreadId, operation, original.Model, original.Effort, approvals, original.Cwd, original.ModelProvider);
                // The ledger keeps at most two released checkpoint and operation pairs. The final
                // step shows that a third addition evicts the oldest.
                var retired = new DesktopContinuationRetirements(2);
                // First release: the caller's checkpoint and operation both match the current
                // binding, so the call returns true, disarms old and records the pair as released.
                Check(DesktopRuntimeHost.ReleaseContinuationBinding(original, operation, original, operation, new[] { old }, retired) && !old.IsArmed,
                    "The matching reservation was not released.");
                // Retry with the clone and no current binding, as after a lost acknowledgement.
                // The call returns false instead of throwing, because an equal checkpoint with
                // this operation is already released.
                Check(!DesktopRuntimeHost.ReleaseContinuationBinding(copied, operation, null, null, new[] { old }, retired),
                    "A lost-release-ACK retry was not idempotent.");
                // After release, the caller's own object is mutated. It no longer equals the
                // released checkpoint, so reusing the old operation with it must be rejected
                // rather than treated as a harmless retry.
                original.Model = "mutated-caller-object";
                Check(Rejected(delegate { DesktopRuntimeHost.ReleaseContinuationBinding(original, operation, null, null, new[] { old }, retired); }),
                    "A changed checkpoint reused an old release acknowledgement.");

                // The next generation is derived from the clone, so it shares thread, model and
                // roots. Only Generation and TurnId differ, which gives it a distinct identity.
                var next = Json.Decode<DesktopContinuationCheckpoint>(Json.Encode(copied));
                next.Generation = 2;
                next.TurnId = "next-original-turn";
                var newer = new ContinuationAdmission(next.ThreadId, nextOperation, next.Model, next.Effort, approvals, next.Cwd, next.ModelProvider);
                // A stale retry of the old release while the newer checkpoint is current returns
                // false and must leave newer armed. A retry never clears a reservation it does not
                // match.
                Check(!DesktopRuntimeHost.ReleaseContinuationBinding(copied, operation, next, nextOperation, new[] { old, newer }, retired) && newer.IsArmed,
                    "Retrying an old release cleared the newer operation.");
                // Pairing the retired operation identifier with the newer checkpoint is rejected,
                // and newer stays armed.
                Check(Rejected(delegate { DesktopRuntimeHost.ReleaseContinuationBinding(next, operation, next, nextOperation, new[] { newer }, retired); }) && newer.IsArmed,
                    "A retired operation identifier was rebound to another checkpoint.");
                // An exact match of checkpoint and nextOperation releases and disarms newer, which
                // adds the ledger's second entry.
                Check(DesktopRuntimeHost.ReleaseContinuationBinding(next, nextOperation, next, nextOperation, new[] { old, newer }, retired) && !newer.IsArmed,
                    "The new exact reservation could not be released.");
                var third = Json.Decode<DesktopContinuationCheckpoint>(Json.Encode(next));
                third.Generation = 3;
                string thirdOperation = Guid.NewGuid().ToString("N");
                // Remember adds a third pair directly to a ledger with capacity 2.
                retired.Remember(third, thirdOperation);
                // After the addition, the pairs for next and third are kept. The first pair,
                // recorded from the original checkpoint and the first operation, is the one
                // dropped, so the equal clone is no longer reported as released.
                Check(!retired.IsReleased(copied, operation) && retired.IsReleased(next, nextOperation) && retired.IsReleased(third, thirdOperation),
                    "The released-operation ledger did not enforce its fixed retention bound.");
            });
        }

        static void RegisterSharedStatusTests(Action<string, Action> test) {
            // Each status test blocks the first reader's delegate on release, so later calls
            // arrive while it is still running. The entered event signals that the delegate has
            // started.
            test("Desktop simultaneous status readers share only the in-flight query and the next request reads afresh", delegate {
                var query = new DesktopStatusQuery<int>();
                int reads = 0;
                using (var entered = new ManualResetEventSlim(false))
                using (var release = new ManualResetEventSlim(false)) {
                    // This delegate returns 41 only after release is set. The 3000 ms wait bounds
                    // a hung run rather than blocking forever.
                    Task<int> first = query.GetStatus(delegate {
                        Interlocked.Increment(ref reads);
                        entered.Set();
                        Check(release.Wait(3000), "The first status reader was not released.");
                        return 41;
                    });
                    try {
                        Check(entered.Wait(1000), "The first status query did not begin.");
                        // A second caller during the in-flight read must get the very same task.
                        // Its delegate, which would return -1, must never run, so reads stays at
                        // 1.
                        Task<int> second = query.GetStatus(delegate { Interlocked.Increment(ref reads); return -1; });
                        Check(ReferenceEquals(first, second) && !second.IsCompleted && reads == 1,
                            "Concurrent background and foreground readers queued two backend queries.");
                        release.Set();
                        // Once released, both awaiters see 41 from the single backend read.
                        Check(first.GetAwaiter().GetResult() == 41 && second.GetAwaiter().GetResult() == 41 && reads == 1,
                            "Readers did not receive the same completed observation.");
                        // After completion the finished task is not handed out again. A new call
                        // runs its own delegate, which returns 42 and raises reads to 2.
                        Task<int> fresh = query.GetStatus(delegate { Interlocked.Increment(ref reads); return 42; });
                        Check(!ReferenceEquals(first, fresh) && fresh.GetAwaiter().GetResult() == 42 && reads == 2,
                            "A completed status observation was reused as fresh state.");
                    } finally {
                        // Release is set again and the first task awaited, so a failed check
                        // cannot leave the blocked reader running past this test.
                        release.Set();
                        first.Wait(3000);
                    }
                }
            });

            test("Desktop simultaneous status failures reach every reader and do not poison the next query", delegate {
                var query = new DesktopStatusQuery<int>();
                int reads = 0;
                using (var entered = new ManualResetEventSlim(false))
                using (var release = new ManualResetEventSlim(false)) {
                    Task<int> first = query.GetStatus(delegate {
                        Interlocked.Increment(ref reads);
                        entered.Set();
                        Check(release.Wait(3000), "The failing status reader was not released.");
                        // The failing reader throws IOException after release, and the fault must
                        // reach every caller that shares its task.
                        throw new IOException("Synthetic status unavailable.");
                    });
                    try {
                        Check(entered.Wait(1000), "The failing status query did not begin.");
                        // This delegate never counts reads, so sharing is shown by the identical
                        // task reference rather than by the counter.
                        Task<int> second = query.GetStatus(delegate { return -1; });
                        Check(ReferenceEquals(first, second), "Concurrent readers did not share the failing observation.");
                        release.Set();
                        // Both awaits must throw, both tasks must be faulted, and only one backend
                        // read may have happened.
                        Check(Rejected(delegate { first.GetAwaiter().GetResult(); }) &&
                            Rejected(delegate { second.GetAwaiter().GetResult(); }) &&
                            first.IsFaulted && second.IsFaulted && reads == 1,
                            "A failed status query returned success to a reader.");
                        // A faulted result is not kept. The next call starts a fresh read, which
                        // returns 43 and raises reads to 2.
                        Task<int> recovered = query.GetStatus(delegate { Interlocked.Increment(ref reads); return 43; });
                        Check(!ReferenceEquals(first, recovered) && recovered.GetAwaiter().GetResult() == 43 && reads == 2,
                            "A failed observation prevented a fresh status retry.");
                    } finally {
                        release.Set();
                        // Waiting on a faulted task rethrows its exception, so the wait is wrapped
                        // to keep cleanup from replacing the test's own outcome.
                        try { first.Wait(3000); } catch {}
                    }
                }
            });

            test("Desktop prepare commit and unprepare never share a read-only status result", delegate {
                // Control mutations go through Mutate with a shared gate object. They must each
                // reach the backend rather than reuse a read-only status task.
                var query = new DesktopStatusQuery<int>();
                var controlGate = new object();
                int reads = 0, mutations = 0;
                using (var entered = new ManualResetEventSlim(false))
                using (var release = new ManualResetEventSlim(false)) {
                    // The control delegate blocks on release and then counts one mutation, so the
                    // counter shows how many backend operations actually ran.
                    Func<string, int> control = delegate {
                        entered.Set();
                        Check(release.Wait(3000), "The first control mutation was not released.");
                        Interlocked.Increment(ref mutations); return 45;
                    };
                    // A read-only status query that returns 44 is started before any mutation.
                    Task<int> status = query.GetStatus(delegate { Interlocked.Increment(ref reads); entered.Set(); return 44; });
                    try {
                        Check(entered.Wait(1000), "The overlapping status query did not begin.");
                        string[] operations = new[] { "prepare", "commit", "unprepare" };
                        // One task per operation name calls Mutate with the shared controlGate and
                        // a delegate that runs control for that name.
                        Task<int>[] changes = operations.Select(delegate(string operation) {
                            return Task.Run<int>(delegate { return query.Mutate(controlGate, delegate { return control(operation); }); });
                        }).ToArray();
                        release.Set();
                        // The check requires the status to read 44 from a single read, the control
                        // delegate to run three times, and every change task to yield 45.
                        Check(Task.WaitAll(changes, 3000) && status.GetAwaiter().GetResult() == 44 && changes.All(delegate(Task<int> change) { return change.Result == 45; }) && reads == 1 && mutations == 3,
                            "A control mutation reused shared status or skipped its own backend operation.");
                    } finally {
                        release.Set();
                        // The status task is awaited so that no background read outlives the test.
                        status.Wait(3000);
                    }
                }
            });
        }

        static void RegisterControlPreferenceTests(Action<string, Action> test) {
            // Each preference test starts from a RecordFixture for a catalog identity of
            // DesktopRuntimeHost.exe in the application base directory and disposes the fixture at
            // the end.
            test("Desktop control defaults on without fabricating authorization or starting a session", delegate {
                DesktopProcessIdentity catalogIdentity = DeadCatalogIdentity(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DesktopRuntimeHost.exe"));
                using (RecordFixture fixture = new RecordFixture(catalogIdentity, new[] { catalogIdentity })) {
                    // Deleting the configuration file models a fresh installation that has no
                    // stored preference.
                    File.Delete(fixture.Configuration);
                    DesktopSessionClient client = new DesktopSessionClient(fixture.Root, fixture.Root,
                        new Func<List<ProcessBlocker>>(delegate { throw new Exception("A preference queried live processes."); }));
                    // With no file, ControlRequested reads as on while Enabled stays off, and
                    // reading the preference must not create the file.
                    Check(client.ControlRequested && !client.Enabled && !File.Exists(fixture.Configuration),
                        "The default changed authorization or eagerly wrote configuration.");
                    // Initialization persists the default: ControlRequested true, Enabled false
                    // and no authorization generation.
                    client.InitializeControlPreference();
                    DesktopIntegrationConfiguration saved = DesktopSessionFiles.ReadConfiguration(fixture.Configuration);
                    Check(saved.ControlRequested == true && !saved.Enabled && string.IsNullOrEmpty(saved.AuthorizationGeneration),
                        "Initialization granted runtime authority.");
                    Check(saved.Home == fixture.Root && !saved.BlockLocalWork,
                        "Initialization changed unrelated preferences.");
                    // The raw private text is captured before a second initialization. Identical
                    // text afterwards shows that an existing choice is not rewritten.
                    string text = DesktopSessionFiles.ReadPrivateText(fixture.Configuration);
                    client.InitializeControlPreference();
                    Check(text == DesktopSessionFiles.ReadPrivateText(fixture.Configuration),
                        "A repeat initialization rewrote the preference.");
                }
            });

            test("Desktop control off and on choices survive new clients and initialization without granting authority", delegate {
                DesktopProcessIdentity catalogIdentity = DeadCatalogIdentity(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DesktopRuntimeHost.exe"));
                using (RecordFixture fixture = new RecordFixture(catalogIdentity, new[] { catalogIdentity })) {
                    // The fixture client first turns BlockLocalWork on and then stores an explicit
                    // off choice.
                    fixture.Client.SetBlockLocalWork(true);
                    fixture.Client.SetControlRequested(false);
                    // A new client over the same root models a restart, and initialization must
                    // keep the stored false.
                    DesktopSessionClient reopened = new DesktopSessionClient(fixture.Root, fixture.Root,
                        new Func<List<ProcessBlocker>>(delegate { return new List<ProcessBlocker>(); }));
                    reopened.InitializeControlPreference();
                    DesktopIntegrationConfiguration saved = DesktopSessionFiles.ReadConfiguration(fixture.Configuration);
                    Check(!reopened.ControlRequested && !reopened.Enabled && saved.ControlRequested == false && !saved.Enabled,
                        "Reopening replaced an explicit off choice with the default.");
                    // Saving the control choice must keep BlockLocalWork, the fixture's stored
                    // generation and Home.
                    Check(saved.BlockLocalWork && saved.AuthorizationGeneration == "private-fixture" && saved.Home == fixture.Root,
                        "Saving the control choice erased existing preferences or identity.");

                    // Turning control back on and reopening keeps the generation but leaves
                    // Enabled false, because the mode is a request and never authority.
                    reopened.SetControlRequested(true);
                    DesktopSessionClient reenabled = new DesktopSessionClient(fixture.Root, fixture.Root,
                        new Func<List<ProcessBlocker>>(delegate { return new List<ProcessBlocker>(); }));
                    reenabled.InitializeControlPreference();
                    saved = DesktopSessionFiles.ReadConfiguration(fixture.Configuration);
                    Check(reenabled.ControlRequested && !reenabled.Enabled && saved.ControlRequested == true &&
                        !saved.Enabled && saved.AuthorizationGeneration == "private-fixture",
                        "Turning the preference back on fabricated live authorization.");
                }
            });

            test("Desktop control never treats a directory or an invalid parent as a missing default-on configuration", delegate {
                DesktopProcessIdentity catalogIdentity = DeadCatalogIdentity(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DesktopRuntimeHost.exe"));
                using (RecordFixture fixture = new RecordFixture(catalogIdentity, new[] { catalogIdentity })) {
                    // A directory now stands at the configuration path, so the missing-file
                    // default must not apply.
                    File.Delete(fixture.Configuration);
                    Directory.CreateDirectory(fixture.Configuration);
                    // Reading, initializing and setting the preference must each be rejected
                    // rather than treating the path as absent.
                    Check(Rejected(delegate { bool unused = fixture.Client.ControlRequested; }) &&
                        Rejected(delegate { fixture.Client.InitializeControlPreference(); }) &&
                        Rejected(delegate { fixture.Client.SetControlRequested(true); }),
                        "A configuration directory was mistaken for a new default-on installation.");
                    // The rejected calls must leave the directory in place and empty, and must
                    // leave control unauthorized.
                    Check(Directory.Exists(fixture.Configuration) && Directory.GetFileSystemEntries(fixture.Configuration).Length == 0 &&
                        !fixture.Client.Enabled, "Rejected initialization changed a configuration directory or authorized control.");

                    string invalidParent = Path.Combine(fixture.Root, "invalid-parent-storage");
                    Directory.CreateDirectory(invalidParent);
                    string ancestor = Path.Combine(invalidParent, "integrations");
                    // A plain file named integrations sits under a new storage root, where the
                    // test treats it as a non-directory ancestor of the configuration.
                    File.WriteAllText(ancestor, "synthetic non-directory ancestor");
                    DesktopSessionClient client = new DesktopSessionClient(invalidParent, fixture.Root,
                        new Func<List<ProcessBlocker>>(delegate { return new List<ProcessBlocker>(); }));
                    // The client built on that storage root must reject reading and
                    // initialization, and must leave the blocking file's content as written.
                    Check(Rejected(delegate { bool unused = client.ControlRequested; }) &&
                        Rejected(delegate { client.InitializeControlPreference(); }) &&
                        File.ReadAllText(ancestor) == "synthetic non-directory ancestor",
                        "A non-directory ancestor silently became a default-on installation.");
                }
            });

            test("Desktop control legacy migration preserves explicit disabling and defaults unauthorised preferences on", delegate {
                DesktopProcessIdentity catalogIdentity = DeadCatalogIdentity(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DesktopRuntimeHost.exe"));
                using (RecordFixture fixture = new RecordFixture(catalogIdentity, new[] { catalogIdentity })) {
                    // The record is edited as a raw dictionary to model a legacy file written
                    // before ControlRequested existed.
                    Dictionary<string, object> record = ManagedBridge.Parse(DesktopSessionFiles.ReadPrivateText(fixture.Configuration));
                    record.Remove("ControlRequested");
                    record["Enabled"] = false;
                    // With no ControlRequested key, Enabled false and a stored generation, the
                    // legacy state must read as an explicit off choice.
                    DesktopSessionFiles.Write(fixture.Configuration, record);
                    Check(!fixture.Client.ControlRequested, "A legacy explicit disabled state defaulted back on.");
                    fixture.Client.InitializeControlPreference();
                    Check(DesktopSessionFiles.ReadConfiguration(fixture.Configuration).ControlRequested == false,
                        "Migration did not persist the legacy disabled choice.");

                    // With the generation also removed, Enabled false now reads as a record that
                    // was never authorized, so the mode falls back to on.
                    record.Remove("AuthorizationGeneration");
                    record["BlockLocalWork"] = true;
                    DesktopSessionFiles.Write(fixture.Configuration, record);
                    Check(fixture.Client.ControlRequested && !fixture.Client.Enabled,
                        "A never-authorized preference did not use the on default.");
                    fixture.Client.InitializeControlPreference();
                    DesktopIntegrationConfiguration saved = DesktopSessionFiles.ReadConfiguration(fixture.Configuration);
                    // Migration writes ControlRequested true but keeps BlockLocalWork, keeps
                    // Enabled false and adds no generation.
                    Check(saved.ControlRequested == true && saved.BlockLocalWork && !saved.Enabled &&
                        string.IsNullOrEmpty(saved.AuthorizationGeneration),
                        "The legacy preference migration changed unrelated policy or granted authorization.");
                }
            });

            test("Desktop control malformed preferences fail closed without rewriting configuration", delegate {
                DesktopProcessIdentity catalogIdentity = DeadCatalogIdentity(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DesktopRuntimeHost.exe"));
                using (RecordFixture fixture = new RecordFixture(catalogIdentity, new[] { catalogIdentity })) {
                    Dictionary<string, object> record = ManagedBridge.Parse(DesktopSessionFiles.ReadPrivateText(fixture.Configuration));
                    // Each value (null, a string, a number, an empty array and an empty object) is
                    // not a boolean, so every read and write path must reject it.
                    foreach (object malformed in new object[] { null, "false", 0, new object[0], new Dictionary<string, object>() }) {
                        record["ControlRequested"] = malformed;
                        DesktopSessionFiles.Write(fixture.Configuration, record);
                        // The text just written is the baseline, and the rejected calls must leave
                        // it unchanged.
                        string original = DesktopSessionFiles.ReadPrivateText(fixture.Configuration);
                        Check(Rejected(delegate { DesktopSessionFiles.ReadConfiguration(fixture.Configuration); }) &&
                            Rejected(delegate { bool unused = fixture.Client.ControlRequested; }) &&
                            Rejected(delegate { fixture.Client.InitializeControlPreference(); }) &&
                            Rejected(delegate { fixture.Client.SetControlRequested(true); }),
                            "Malformed preference was accepted or reset.");
                        Check(!fixture.Client.Enabled && original == DesktopSessionFiles.ReadPrivateText(fixture.Configuration),
                            "An invalid preference authorized control or changed private metadata.");
                    }
                }
            });

            test("Desktop control preference cannot rebind another home's private configuration", delegate {
                DesktopProcessIdentity catalogIdentity = DeadCatalogIdentity(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DesktopRuntimeHost.exe"));
                using (RecordFixture fixture = new RecordFixture(catalogIdentity, new[] { catalogIdentity })) {
                    Dictionary<string, object> record = ManagedBridge.Parse(DesktopSessionFiles.ReadPrivateText(fixture.Configuration));
                    // The stored Home is pointed at another directory, so this client's preference
                    // calls must refuse to write over that record.
                    record["Home"] = Path.Combine(fixture.Root, "different-home");
                    DesktopSessionFiles.Write(fixture.Configuration, record);
                    string original = DesktopSessionFiles.ReadPrivateText(fixture.Configuration);
                    Check(Rejected(delegate { fixture.Client.InitializeControlPreference(); }) &&
                        Rejected(delegate { fixture.Client.SetControlRequested(true); }) &&
                        original == DesktopSessionFiles.ReadPrivateText(fixture.Configuration),
                        "A control preference rebound an unrelated home.");
                }
            });

            test("Desktop upgrade revocation preserves the requested on mode across a new client", delegate {
                DesktopProcessIdentity catalogIdentity = DeadCatalogIdentity(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DesktopRuntimeHost.exe"));
                using (RecordFixture fixture = new RecordFixture(catalogIdentity, new[] { catalogIdentity })) {
                    // The fixture starts as a legacy enabled record, so the request and the
                    // authorization are both on.
                    Check(fixture.Client.ControlRequested && fixture.Client.Enabled,
                        "A legacy enabled fixture was not recognized.");
                    // DisableAsync revokes authority. A reopened client must still report the
                    // requested on mode, with Enabled false and the generation kept.
                    fixture.Client.DisableAsync(CancellationToken.None).GetAwaiter().GetResult();
                    DesktopSessionClient reopened = new DesktopSessionClient(fixture.Root, fixture.Root,
                        new Func<List<ProcessBlocker>>(delegate { return new List<ProcessBlocker>(); }));
                    reopened.InitializeControlPreference();
                    DesktopIntegrationConfiguration saved = DesktopSessionFiles.ReadConfiguration(fixture.Configuration);
                    Check(saved.ControlRequested == true && reopened.ControlRequested && !saved.Enabled && !reopened.Enabled &&
                        saved.AuthorizationGeneration == "private-fixture",
                        "Temporary upgrade revocation erased the user's mode or retained authority.");
                }
            });

            test("Desktop host cannot treat the requested on default as authorization or ignore an explicit off choice", delegate {
                // These checks call ConfigurationAuthorizes with in-memory objects only and touch
                // no files.
                string home = Path.Combine(Path.GetTempPath(), "private-control-mode-fixture");
                DesktopIntegrationConfiguration configuration = new DesktopIntegrationConfiguration {
                    ProtocolVersion = 1, Home = home
                };
                DesktopHostSpecification specification = new DesktopHostSpecification {
                    Home = home, AuthorizationGeneration = "private-fixture"
                };
                // With ControlRequested unset, ResolveControlRequested gives the on default.
                // Authorization is still refused, because Enabled is false and no generation is
                // stored.
                Check(configuration.ResolveControlRequested() && !DesktopRuntimeHost.ConfigurationAuthorizes(configuration, specification),
                    "The default granted host authority.");
                // Enabled true together with a generation equal to the specification's is the one
                // combination here that authorizes.
                configuration.Enabled = true;
                configuration.AuthorizationGeneration = "private-fixture";
                Check(DesktopRuntimeHost.ConfigurationAuthorizes(configuration, specification),
                    "A valid legacy authorization was rejected.");
                // An explicit false request overrides an otherwise valid enabled authorization.
                configuration.ControlRequested = false;
                Check(!DesktopRuntimeHost.ConfigurationAuthorizes(configuration, specification),
                    "A stale enabled authorization bypassed the explicit off preference.");
                // A true request with Enabled false is refused, so the mode cannot restore revoked
                // authority.
                configuration.ControlRequested = true;
                configuration.Enabled = false;
                Check(!DesktopRuntimeHost.ConfigurationAuthorizes(configuration, specification),
                    "Requested on mode restored revoked host authority.");
            });
        }
    }
}
