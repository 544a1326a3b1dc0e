/*
 * Registers self-checks for the continuation ticket store, each run against a throwaway directory
 * under the system temp path. A Fixture builds a private root and home, a store over them and
 * fresh checkpoints, and its Restored helper walks a ticket through the required state order. Most
 * checks create or read tickets, change in-memory copies or the file on disk, then open a second
 * store over the same root to act as a restart or another process. Check throws on a failed
 * expectation and Reject turns any thrown exception into true, so a test body fails by throwing
 * out of the callback passed to Register.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CodexAccountSwitcher {
    /// <summary>In-tree fixtures for the private reopen continuation ticket.</summary>
    public static class ContinuationTicketTests {
        /// <summary>
        /// Any false condition ends the current test body with a plain Exception carrying the
        /// message.
        /// </summary>
        static void Check(bool condition, string message) { if (!condition) throw new Exception(message); }
        /// <summary>
        /// Returns true when the operation throws any exception type and false when it finishes, so
        /// every rejection check accepts whatever exception the store raises.
        /// </summary>
        static bool Reject(Action operation) {
            try { operation(); return false; } catch { return true; }
        }

        /// <summary>
        /// Owns one isolated store per test: a unique root under the temp path, a home inside it,
        /// and the ticket directory the store writes into. Every test opens it in a using block so
        /// the tree is deleted even after a failed Check.
        /// </summary>
        sealed class Fixture : IDisposable {
            internal readonly string Root, Home, Directory;
            internal readonly ContinuationTicketStore Store;
            internal Fixture() {
                Root = Path.Combine(Path.GetTempPath(), "CodexAccountSwitcher-continuation-" + Guid.NewGuid().ToString("N"));
                Home = Path.Combine(Root, "home");
                // Both directories are created through CreatePrivate before the store is built
                // over them.
                DesktopSessionFiles.CreatePrivate(Root); DesktopSessionFiles.CreatePrivate(Home);
                Store = new ContinuationTicketStore(Root, Home);
                // Tests look up a ticket file here as OperationId plus ".dpapi" and count
                // "*.dpapi" files to prove a rejected call wrote nothing.
                Directory = Path.Combine(Root, "integrations", "continuation");
            }
            /// <summary>
            /// Each call draws new GUIDs for session, thread, turn and rollout file, so two
            /// checkpoints never describe the same original turn unless one object is reused. Home
            /// and Cwd both point at the fixture home and the rollout path is absolute under it.
            /// </summary>
            internal DesktopContinuationCheckpoint Checkpoint() {
                return new DesktopContinuationCheckpoint {
                    SessionId = Guid.NewGuid().ToString("N"), Generation = 1,
                    ThreadId = "fixture-thread-" + Guid.NewGuid().ToString("N"),
                    TurnId = "fixture-turn-" + Guid.NewGuid().ToString("N"),
                    Home = Home, Cwd = Home, Model = "synthetic-model", ModelProvider = "synthetic-provider",
                    Effort = "medium", OriginalTurnStatus = "inProgress",
                    RolloutPath = Path.Combine(Home, "sessions", "synthetic-" + Guid.NewGuid().ToString("N") + ".jsonl"),
                    PermissionsJson = "{\"approvalPolicy\":\"on-request\",\"approvalsReviewer\":\"user\",\"sandbox\":{\"type\":\"readOnly\",\"networkAccess\":false},\"permissions\":{\"id\":\":read-only\",\"extends\":null}}"
                };
            }
            /// <summary>
            /// Distinct source and target ids give a version 1 ticket; test 82 shows identical ids
            /// are refused by Create.
            /// </summary>
            internal ContinuationTicket Create() { return Store.Create("synthetic-source-account", "synthetic-target-account", Checkpoint()); }
            /// <summary>
            /// The four states must be applied in this order; test 402 shows a jump straight from
            /// Captured to Restored is rejected.
            /// </summary>
            internal void Restored(ContinuationTicket ticket) {
                foreach (string state in new[] { "Stopped", "Quiesced", "AccountApplied", "Restored" }) Store.MarkState(ticket, state);
            }
            public void Dispose() {
                // Trimming the trailing separator lets the full temp path compare equal to the
                // separator-free result of GetDirectoryName.
                string tempRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
                // Deletion proceeds only when Root's parent is exactly the temp directory and its
                // name carries the fixture prefix, e.g. parent equal to the temp path and name
                // "CodexAccountSwitcher-continuation-" plus 32 hex digits.
                bool safe = Path.GetDirectoryName(Path.GetFullPath(Root)).TrimEnd(Path.DirectorySeparatorChar) == tempRoot
                    && Path.GetFileName(Root).StartsWith("CodexAccountSwitcher-continuation-", StringComparison.Ordinal);
                Check(safe, "Unsafe fixture cleanup target.");
                // The reparse-point check runs on Root before the recursive delete, so a failure
                // there stops removal of the tree.
                ManagedBridge.EnsureNoReparsePoint(Root);
                System.IO.Directory.Delete(Root, true);
            }
        }

        /// <summary>
        /// Each call passes a display name and a body; bodies share nothing and build their own
        /// Fixture and stores.
        /// </summary>
        public static void Register(Action<string, Action> test) {
            // CreateQuotaWait with one checkpoint twice must return the same OperationId, and a
            // fresh store must read back a version 2 WaitingForQuota record whose target is the
            // source account, with neither the thread id nor the state name in the file text.
            test("Quota wait records survive store restart privately without reserving a send", () => {
                using (Fixture fixture = new Fixture()) {
                    DesktopContinuationCheckpoint checkpoint = fixture.Checkpoint();
                    // Only a "failed" original turn may become a quota wait; the next test rejects
                    // the other statuses.
                    checkpoint.OriginalTurnStatus = "failed";
                    ContinuationTicket ticket = fixture.Store.CreateQuotaWait("source", checkpoint);
                    ContinuationTicket duplicate = fixture.Store.CreateQuotaWait("source", checkpoint);
                    ContinuationTicketStore reopened = new ContinuationTicketStore(fixture.Root, fixture.Home);
                    ContinuationTicket saved = reopened.Read(ticket.OperationId);
                    string disk = File.ReadAllText(Path.Combine(fixture.Directory, ticket.OperationId + ".dpapi"));
                    Check(saved.Version == 2 && saved.State == "WaitingForQuota" && saved.TargetAccountId == "source"
                            && saved.OperationId == duplicate.OperationId && !disk.Contains(checkpoint.ThreadId)
                            && !disk.Contains("WaitingForQuota"), "A waiting record was duplicated, lost on reopen, or exposed private context.");
                    // Changing the caller's checkpoint after creation must not show in the record
                    // read back, and a waiting record must throw rather than return false when
                    // asked to send or to enter the normal state chain.
                    checkpoint.Model = "caller-mutated-model";
                    Check(saved.Checkpoint.Model != checkpoint.Model && Reject(() => reopened.TryBeginSend(saved))
                            && Reject(() => reopened.MarkState(saved, "Stopped")), "Waiting could send or skip its durable claim.");
                }
            });

            // Every non-failed status is refused for a wait, and Create still refuses a
            // same-account version 1 ticket.
            test("Quota waits require a verified failed turn and preserve legacy same-account rejection", () => {
                using (Fixture fixture = new Fixture()) {
                    foreach (string status in new[] { "inProgress", "interrupted", "completed" }) {
                        DesktopContinuationCheckpoint checkpoint = fixture.Checkpoint(); checkpoint.OriginalTurnStatus = status;
                        Check(Reject(() => fixture.Store.CreateQuotaWait("source", checkpoint)), "A non-quota terminal state became resumable.");
                    }
                    DesktopContinuationCheckpoint failed = fixture.Checkpoint(); failed.OriginalTurnStatus = "failed";
                    Check(Reject(() => fixture.Store.Create("source", "source", failed)), "Version 1 gained implicit same-account behavior.");
                    // Once a version 1 ticket exists for this turn, a quota wait for the same
                    // checkpoint is refused, so one original turn yields one record.
                    ContinuationTicket legacy = fixture.Store.Create("source", "target", failed);
                    Check(legacy.Version == 1 && Reject(() => fixture.Store.CreateQuotaWait("source", failed)),
                        "A new wait bypassed an existing original-turn record.");
                }
            });

            // Two stores over one root each hold their own copy of a wait and claim it in parallel
            // with different destinations; exactly one claim may succeed and the record ends
            // Captured. No start event lines the tasks up here, so they may run in sequence, and
            // the count must still be one.
            test("Only one competing process can claim a quota wait and choose its immutable destination", () => {
                using (Fixture fixture = new Fixture()) {
                    DesktopContinuationCheckpoint checkpoint = fixture.Checkpoint(); checkpoint.OriginalTurnStatus = "failed";
                    ContinuationTicket wait = fixture.Store.CreateQuotaWait("source", checkpoint);
                    ContinuationTicketStore second = new ContinuationTicketStore(fixture.Root, fixture.Home);
                    ContinuationTicket left = fixture.Store.Read(wait.OperationId), right = second.Read(wait.OperationId);
                    int claims = 0;
                    // Interlocked keeps the shared counter correct when both tasks increment at
                    // once.
                    Task.WaitAll(Task.Run(() => { if (fixture.Store.ClaimQuotaWait(left, "source")) Interlocked.Increment(ref claims); }),
                        Task.Run(() => { if (second.ClaimQuotaWait(right, "higher")) Interlocked.Increment(ref claims); }));
                    ContinuationTicket claimed = fixture.Store.Read(wait.OperationId);
                    // A later claim on the stale wait object returns false instead of throwing,
                    // while recreating the wait for the claimed turn throws.
                    Check(claims == 1 && claimed.State == "Captured" && !fixture.Store.ClaimQuotaWait(wait, "another")
                            && Reject(() => fixture.Store.CreateQuotaWait("source", checkpoint)), "A wait was claimed twice or recreated after claim.");
                    // Editing the destination on a read copy makes the next transition throw, so
                    // the claimed target is bound to the record.
                    claimed.TargetAccountId = "forged";
                    Check(Reject(() => fixture.Store.MarkState(claimed, "Stopped")), "The claimed destination could be changed.");
                }
            });

            // The source account reclaims its own wait, walks to Restored and reserves the send; a
            // new store then sees Sending, where both a second send and a new claim return false.
            test("Same-account quota recovery keeps the durable one-send rule across a lost acknowledgement", () => {
                using (Fixture fixture = new Fixture()) {
                    DesktopContinuationCheckpoint checkpoint = fixture.Checkpoint(); checkpoint.OriginalTurnStatus = "failed";
                    ContinuationTicket wait = fixture.Store.CreateQuotaWait("source", checkpoint);
                    Check(fixture.Store.ClaimQuotaWait(wait, "source"), "The original account could not claim restored quota.");
                    fixture.Restored(wait);
                    Check(fixture.Store.TryBeginSend(wait), "A validated same-account restore could not send.");
                    ContinuationTicketStore reopened = new ContinuationTicketStore(fixture.Root, fixture.Home);
                    ContinuationTicket recovered = reopened.Read(wait.OperationId);
                    Check(!reopened.TryBeginSend(recovered) && recovered.State == "Sending"
                            && !reopened.ClaimQuotaWait(recovered, "other"), "Restart made a same-account uncertain send retryable.");
                    // After MarkNeedsAttention the turn still cannot be turned back into a wait.
                    reopened.MarkNeedsAttention(recovered);
                    Check(Reject(() => reopened.CreateQuotaWait("source", checkpoint)), "Attention state was reset into a wait.");
                }
            });

            // The wait and claimed variables are separate copies of one record: after claiming
            // through one copy, cancelling through the stale copy must return false and leave
            // Captured on disk.
            test("Cancelling a stale quota wait cannot cancel another process's already claimed same-account recovery", () => {
                using (Fixture fixture = new Fixture()) {
                    DesktopContinuationCheckpoint checkpoint = fixture.Checkpoint(); checkpoint.OriginalTurnStatus = "failed";
                    ContinuationTicket wait = fixture.Store.CreateQuotaWait("source", checkpoint);
                    ContinuationTicket claimed = fixture.Store.Read(wait.OperationId);
                    Check(fixture.Store.ClaimQuotaWait(claimed, "source") && !fixture.Store.CancelQuotaWait(wait)
                            && fixture.Store.Read(wait.OperationId).State == "Captured", "A stale GUI cancelled another owner's claimed recovery.");
                    fixture.Restored(claimed);
                    // The winning copy still reaches Restored and reserves its send after the
                    // stale cancel attempt.
                    Check(fixture.Store.TryBeginSend(claimed), "The winning claim was invalidated by a stale cancellation.");
                }
            });

            test("A quota wait cannot be rebound to a changed checkpoint or reopened after cancellation", () => {
                using (Fixture fixture = new Fixture()) {
                    DesktopContinuationCheckpoint checkpoint = fixture.Checkpoint(); checkpoint.OriginalTurnStatus = "failed";
                    ContinuationTicket wait = fixture.Store.CreateQuotaWait("source", checkpoint);
                    ContinuationTicket tampered = fixture.Store.Read(wait.OperationId);
                    // Bumping Generation on a read copy makes ClaimQuotaWait throw instead of
                    // claiming a record whose checkpoint no longer matches.
                    tampered.Checkpoint.Generation += 1;
                    Check(Reject(() => fixture.Store.ClaimQuotaWait(tampered, "target")), "A changed capture generation was claimed.");
                    // Recreating a wait for the same turn with a different Model throws rather
                    // than returning the existing record.
                    checkpoint.Model = "changed-model";
                    Check(Reject(() => fixture.Store.CreateQuotaWait("source", checkpoint)), "An idempotent wait changed its context.");
                    // Cancel updates the passed object to Cancelled; afterwards a claim returns
                    // false and a new wait from the same checkpoint throws.
                    fixture.Store.Cancel(wait);
                    Check(wait.State == "Cancelled" && !fixture.Store.ClaimQuotaWait(wait, "target")
                            && Reject(() => fixture.Store.CreateQuotaWait("source", wait.Checkpoint)), "Cancellation allowed another automatic send for the old turn.");
                }
            });

            test("Clock corrections cannot invalidate durable continuation states or make an uncertain send retryable", () => {
                using (Fixture fixture = new Fixture()) {
                    // The lambda captures the local now, so every later assignment to now changes
                    // the time the store reads.
                    DateTimeOffset instant = new DateTimeOffset(2026, 10, 26, 1, 0, 0, TimeSpan.Zero); DateTimeOffset now = instant;
                    ContinuationTicketStore store = new ContinuationTicketStore(fixture.Root, fixture.Home, () => now);
                    // CreatedUtc is stamped at the fixed instant and kept for comparison.
                    ContinuationTicket ticket = store.Create("source", "target", fixture.Checkpoint()); string created = ticket.CreatedUtc;
                    // With the clock one second earlier the four transitions must still succeed,
                    // and UpdatedUtc must remain equal to CreatedUtc instead of stepping back to
                    // the earlier time.
                    now = instant.AddSeconds(-1);
                    foreach (string state in new[] { "Stopped", "Quiesced", "AccountApplied", "Restored" }) store.MarkState(ticket, state);
                    Check(ticket.State == "Restored" && ticket.UpdatedUtc == created && store.Read(ticket.OperationId).State == "Restored",
                        "A backwards clock invalidated a normal durable state transition.");
                    // Moving five minutes ahead lets the send reservation run; the UpdatedUtc it
                    // leaves is kept as the claim stamp.
                    now = instant.AddMinutes(5);
                    Check(store.TryBeginSend(ticket), "A restored ticket could not claim its one delivery.");
                    string claimed = ticket.UpdatedUtc;
                    // A store reopened with the clock an hour behind must see Sending with the
                    // same stamp and must refuse a second send.
                    now = instant.AddHours(-1);
                    ContinuationTicketStore reopened = new ContinuationTicketStore(fixture.Root, fixture.Home, () => now);
                    ContinuationTicket reread = reopened.Read(ticket.OperationId);
                    Check(!reopened.TryBeginSend(reread) && reread.State == "Sending" && reread.UpdatedUtc == claimed,
                        "A reopened ticket changed its durable Sending claim after the clock moved backwards.");
                    reopened.MarkNeedsAttention(reread);
                    // MarkNeedsAttention under the early clock keeps the claim stamp, the original
                    // store's in-memory ticket reports NeedsAttention after its refused send, and
                    // CreatedUtc on disk is unchanged.
                    Check(reread.UpdatedUtc == claimed && !store.TryBeginSend(ticket) && ticket.State == "NeedsAttention"
                            && reopened.Read(ticket.OperationId).CreatedUtc == created,
                        "A lost acknowledgement or clock correction reset the operation's identity or eligibility.");
                }
            });

            test("Tickets accept the exact local Rust rollout spelling without applying legacy MAX_PATH normalization", () => {
                using (Fixture fixture = new Fixture()) {
                    // Home under the temp path plus "sessions", two 120-character segments and
                    // "rollout.jsonl" exceeds 260 characters, which the Check confirms.
                    string actual = Path.Combine(fixture.Home, "sessions", new string('a', 120), new string('b', 120), "rollout.jsonl");
                    // The checkpoint stores the path with the \\?\ extended-length prefix, while
                    // the comparison below uses the plain spelling.
                    DesktopContinuationCheckpoint checkpoint = fixture.Checkpoint(); checkpoint.RolloutPath = @"\\?\" + actual;
                    ContinuationTicket ticket = fixture.Store.Create("source", "target", checkpoint);
                    fixture.Restored(ticket);
                    ContinuationTicket reopened = fixture.Store.Read(ticket.OperationId);
                    // Both spellings must canonicalize to the same path after a round trip through
                    // disk, and the ticket must still reserve its send.
                    Check(actual.Length > 260 && ContinuationAdmission.CanonicalRolloutPath(reopened.Checkpoint.RolloutPath)
                            == ContinuationAdmission.CanonicalRolloutPath(actual) && fixture.Store.TryBeginSend(reopened),
                        "The exact authenticated local rollout alias was rejected or lost its durable transition binding.");
                }
            });

            test("Durable frontend context stores only encrypted capability semantics and instruction digest with immutable local binding", () => {
                using (Fixture fixture = new Fixture()) {
                    DesktopContinuationCheckpoint checkpoint = fixture.Checkpoint();
                    // The projection receives raw developer instruction text; the check below
                    // requires the stored context not to contain it.
                    string baseline = ContinuationAdmission.ProjectFrontendContext(new System.Collections.Generic.Dictionary<string, object>{
                        {"developerInstructions", "Synthetic private instruction text that must never appear in a ticket."}
                    }, null);
                    // Adds one local environment whose cwd and only runtime root are the fixture
                    // home, matching the checkpoint's Cwd.
                    checkpoint.FrontendContextJson = ContinuationAdmission.MergeFrontendEnvironment(baseline,
                        new object[] { new System.Collections.Generic.Dictionary<string, object>{
                            {"environmentId","local"}, {"cwd",fixture.Home}, {"runtimeWorkspaceRoots",new[]{fixture.Home}}
                        } }, fixture.Home);
                    ContinuationTicket ticket = fixture.Store.Create("source", "target", checkpoint);
                    string path = Path.Combine(fixture.Directory, ticket.OperationId + ".dpapi");
                    string disk = File.ReadAllText(path);
                    ContinuationTicket loaded = fixture.Store.Read(ticket.OperationId);
                    // The context must round-trip unchanged, lack the instruction text, and
                    // neither "sha256" nor "environmentId" may appear in the file text.
                    Check(loaded.Checkpoint.FrontendContextJson == checkpoint.FrontendContextJson
                            && !loaded.Checkpoint.FrontendContextJson.Contains("Synthetic private instruction")
                            && !disk.Contains("sha256") && !disk.Contains("environmentId"), "The frontend baseline was lost or retained raw private context.");
                    // Swapping in an empty but well-formed context on a read copy must make the
                    // next transition throw and leave the file byte-for-byte the same.
                    loaded.Checkpoint.FrontendContextJson = "{\"config\":{},\"developerInstructions\":null,\"environments\":[],\"version\":1}";
                    Check(Reject(() => fixture.Store.MarkState(loaded, "Stopped")) && File.ReadAllText(path) == disk,
                        "The captured frontend capability baseline was editable.");
                    // Null, an empty object, raw instruction text and an extra config key are each
                    // refused at Create.
                    foreach (string invalid in new[] {null, "{}", "{\"version\":1,\"config\":{},\"developerInstructions\":\"raw text\",\"environments\":[]}",
                        "{\"version\":1,\"config\":{\"token\":\"secret\"},\"developerInstructions\":null,\"environments\":[]}"}) {
                        DesktopContinuationCheckpoint next = fixture.Checkpoint(); next.FrontendContextJson = invalid;
                        Check(Reject(() => fixture.Store.Create("source", "target", next)), "An invalid raw frontend summary was accepted.");
                    }
                    DesktopContinuationCheckpoint wrongCwd = fixture.Checkpoint();
                    // Paths inside JSON strings have doubled backslashes, so both search and
                    // replacement are escaped, e.g. C:\T\home appears as C:\\T\\home and becomes
                    // C:\\T\\home-other.
                    wrongCwd.FrontendContextJson = checkpoint.FrontendContextJson.Replace(fixture.Home.Replace("\\", "\\\\"),
                        (fixture.Home + "-other").Replace("\\", "\\\\"));
                    // A local environment pointing at a sibling of the working directory is
                    // refused, and the directory still holds only the first ticket.
                    Check(Reject(() => fixture.Store.Create("source", "target", wrongCwd)) && Directory.GetFiles(fixture.Directory, "*.dpapi").Length == 1,
                        "A local environment escaped the captured working directory or wrote a rejected record.");
                }
            });

            test("Captured rollout identity is encrypted immutable and requires a fully qualified path", () => {
                using (Fixture fixture = new Fixture()) {
                    // The fixture checkpoint's rollout path is absolute under the fixture home.
                    ContinuationTicket ticket = fixture.Create();
                    string encryptedPath = Path.Combine(fixture.Directory, ticket.OperationId + ".dpapi");
                    string encrypted = File.ReadAllText(encryptedPath);
                    ContinuationTicket loaded = fixture.Store.Read(ticket.OperationId);
                    // The path must survive a read exactly and must not appear in the file text.
                    Check(loaded.Checkpoint.RolloutPath == ticket.Checkpoint.RolloutPath
                            && !encrypted.Contains(ticket.Checkpoint.RolloutPath), "The pinned rollout identity was not retained privately.");
                    // Pointing a read copy at another rollout file must make the next transition
                    // throw without rewriting the file.
                    loaded.Checkpoint.RolloutPath = Path.Combine(fixture.Home, "different-rollout.jsonl");
                    Check(Reject(() => fixture.Store.MarkState(loaded, "Stopped"))
                            && File.ReadAllText(encryptedPath) == encrypted, "The captured rollout identity was editable after capture.");
                    // Null, plain relative, drive-relative and drive-less rooted paths are all
                    // refused, and none leaves a file behind.
                    foreach (string invalid in new[] {null, "relative-rollout.jsonl", @"C:drive-relative.jsonl", @"\missing-drive.jsonl"}) {
                        DesktopContinuationCheckpoint checkpoint = fixture.Checkpoint(); checkpoint.RolloutPath = invalid;
                        Check(Reject(() => fixture.Store.Create("source", "target", checkpoint)), "An unbound rollout path was accepted.");
                    }
                    Check(Directory.GetFiles(fixture.Directory, "*.dpapi").Length == 1, "A rejected rollout path wrote another ticket.");
                }
            });

            test("Captured runtime roots are encrypted immutable absolute bounded context rather than editable settings", () => {
                using (Fixture fixture = new Fixture()) {
                    DesktopContinuationCheckpoint checkpoint = fixture.Checkpoint();
                    // Two absolute roots, the home and a nested directory under it, are the
                    // accepted baseline.
                    checkpoint.RuntimeWorkspaceRoots = new[] { fixture.Home, Path.Combine(fixture.Home, "visualizations", "synthetic-thread") };
                    ContinuationTicket ticket = fixture.Store.Create("source", "target", checkpoint);
                    string path = Path.Combine(fixture.Directory, ticket.OperationId + ".dpapi");
                    string encrypted = File.ReadAllText(path);
                    ContinuationTicket reopened = fixture.Store.Read(ticket.OperationId);
                    // SequenceEqual requires the same roots in the same order after a read, and
                    // the nested segment name must not appear in the file text.
                    Check(reopened.Checkpoint.RuntimeWorkspaceRoots.SequenceEqual(checkpoint.RuntimeWorkspaceRoots)
                            && !encrypted.Contains("visualizations"), "Captured runtime roots were dropped or stored as public text.");
                    // Replacing one array element on a read copy is enough to make the next
                    // transition throw.
                    reopened.Checkpoint.RuntimeWorkspaceRoots[1] = Path.Combine(fixture.Home, "another-root");
                    Check(Reject(() => fixture.Store.MarkState(reopened, "Stopped")) && File.ReadAllText(path) == encrypted,
                        "Runtime roots changed after capturing the immutable ticket.");
                    // Each name selects one malformed roots value built below; every one must be
                    // refused at Create.
                    foreach (string invalid in new[] { "null", "relative", "drive-relative", "missing-drive", "duplicate", "too-many", "control" }) {
                        DesktopContinuationCheckpoint invalidCheckpoint = fixture.Checkpoint();
                        if (invalid == "null") invalidCheckpoint.RuntimeWorkspaceRoots = null;
                        if (invalid == "relative") invalidCheckpoint.RuntimeWorkspaceRoots = new[] { "relative-root" };
                        if (invalid == "drive-relative") invalidCheckpoint.RuntimeWorkspaceRoots = new[] { @"C:relative-root" };
                        if (invalid == "missing-drive") invalidCheckpoint.RuntimeWorkspaceRoots = new[] { @"\relative-root" };
                        // The duplicate differs from the first entry only by letter case, so roots
                        // that differ only in case count as duplicates.
                        if (invalid == "duplicate") invalidCheckpoint.RuntimeWorkspaceRoots = new[] { fixture.Home, fixture.Home.ToUpperInvariant() };
                        // Sixty-five absolute roots are refused while the two-entry list above is
                        // accepted.
                        if (invalid == "too-many") invalidCheckpoint.RuntimeWorkspaceRoots = Enumerable.Range(0, 65)
                            .Select(index => Path.Combine(fixture.Home, "root-" + index)).ToArray();
                        if (invalid == "control") invalidCheckpoint.RuntimeWorkspaceRoots = new[] { fixture.Home + "\nunsafe" };
                        Check(Reject(() => fixture.Store.Create("source", "target", invalidCheckpoint)), "Invalid " + invalid + " runtime roots were accepted.");
                    }
                    // None of the rejected root lists may leave a ticket file behind.
                    Check(Directory.GetFiles(fixture.Directory, "*.dpapi").Length == 1, "Invalid roots wrote another durable ticket.");
                }
            });

            test("Continuation recovery includes completed and cancelled barriers without making either ticket sendable", () => {
                using (Fixture fixture = new Fixture()) {
                    // One ticket is completed, one cancelled before sending and one left Captured,
                    // so recovery sees both terminal kinds and a pending record.
                    ContinuationTicket completed = fixture.Create(); fixture.Restored(completed);
                    Check(fixture.Store.TryBeginSend(completed), "The first send reservation failed.");
                    fixture.Store.Complete(completed, "acknowledged-new-turn");
                    ContinuationTicket cancelled = fixture.Create(); fixture.Store.Cancel(cancelled);
                    ContinuationTicket pending = fixture.Create();
                    ContinuationTicketStore reopened = new ContinuationTicketStore(fixture.Root, fixture.Home);
                    var recovery = reopened.ReadRecovery();
                    // ReadRecovery must return all three records with their durable states rather
                    // than only pending ones.
                    Check(recovery.Count == 3 && recovery.Any(item => item.OperationId == completed.OperationId && item.State == "Continued")
                            && recovery.Any(item => item.OperationId == cancelled.OperationId && item.State == "Cancelled")
                            && recovery.Any(item => item.OperationId == pending.OperationId && item.State == "Captured"),
                        "Recovery omitted a terminal admission barrier.");
                    // CreatedUtc strings must already be in ascending ordinal order.
                    Check(recovery.Select(item => item.CreatedUtc).SequenceEqual(recovery.Select(item => item.CreatedUtc).OrderBy(value => value, StringComparer.Ordinal)),
                        "Recovery tickets were not in creation order.");
                    // ReadPending counts only the Captured ticket, and reserving a send on either
                    // terminal record returns false.
                    Check(reopened.ReadPending().Count == 1 && !reopened.TryBeginSend(recovery.Single(item => item.OperationId == completed.OperationId))
                            && !reopened.TryBeginSend(recovery.Single(item => item.OperationId == cancelled.OperationId)),
                        "Recovery reset terminal state or changed pending semantics.");
                    // Reading back confirms recovery left both terminal states on disk.
                    Check(reopened.Read(completed.OperationId).State == "Continued" && reopened.Read(cancelled.OperationId).State == "Cancelled",
                        "Recovery changed a durable terminal record.");
                }
            });

            test("Canonical captured permission metadata survives ticket storage and the actual desktop turn request passes admission once", () => {
                // Both passes share one fixture; each builds a new checkpoint with fresh thread
                // and turn ids, so the second Create is not taken for a duplicate.
                using (Fixture fixture = new Fixture()) foreach (bool provided in new[] { false, true }) {
                    DesktopContinuationCheckpoint checkpoint = fixture.Checkpoint(); checkpoint.RuntimeWorkspaceRoots = new[] { fixture.Home }; checkpoint.FrontendContextJson = "{\"config\":{},\"developerInstructions\":null,\"environments\":[],\"version\":1}";
                    checkpoint.FrontendContextJson = ContinuationAdmission.MergeFrontendEnvironment(checkpoint.FrontendContextJson,
                        new object[] { new System.Collections.Generic.Dictionary<string, object>{
                            {"environmentId","local"}, {"cwd",fixture.Home}, {"runtimeWorkspaceRoots",new[]{fixture.Home}}
                        } }, fixture.Home);
                    // When permissions is set to null the request must carry sandboxPolicy
                    // instead, as checked at the end of the loop.
                    if (!provided) { var policy = Json.Object(checkpoint.PermissionsJson); policy["permissions"] = null; checkpoint.PermissionsJson = Json.Encode(policy); }
                    ContinuationTicket ticket = fixture.Store.Create("source", "target", checkpoint);
                    fixture.Restored(ticket);
                    ContinuationTicket restored = fixture.Store.Read(ticket.OperationId);
                    // The admission is built only from values read back from disk, so it checks
                    // the stored checkpoint against the request built from it.
                    ContinuationAdmission admission = new ContinuationAdmission(restored.Checkpoint.ThreadId, restored.OperationId,
                        restored.Checkpoint.Model, restored.Checkpoint.Effort, restored.Checkpoint.PermissionsJson,
                        restored.Checkpoint.Cwd, restored.Checkpoint.ModelProvider, restored.Checkpoint.RuntimeWorkspaceRoots,
                        restored.Checkpoint.RolloutPath, restored.Checkpoint.FrontendContextJson, null);
                    // Encoding and parsing back yields the request as a JSON object, the shape the
                    // admission inspects.
                    var started = Json.Object(Json.Encode(DesktopConversationClient.CreateTurnRequest(restored.Checkpoint, restored.OperationId)));
                    // A second round trip makes an independent copy, so nulling its environments
                    // leaves started untouched.
                    var withForeignEnvironment = Json.Object(Json.Encode(started));
                    withForeignEnvironment["environments"] = null;
                    // A request without the captured local environment must be refused and must
                    // not consume the one admission.
                    Check(!admission.ShouldAllow("turn/start", withForeignEnvironment) && !admission.WasClaimed,
                        "The actual IPC request silently lost the source local environment binding.");
                    // The durable send reservation comes first; the real request is then admitted
                    // once and an identical second request is refused.
                    Check(fixture.Store.TryBeginSend(restored) && admission.ShouldAllow("turn/start", started)
                            && !admission.ShouldAllow("turn/start", started), "The captured ticket and desktop request admission chain failed or allowed duplicate admission.");
                    // Exactly one of permissions or sandboxPolicy may appear, chosen by whether
                    // the named profile was captured.
                    Check(provided ? started.ContainsKey("permissions") && !started.ContainsKey("sandboxPolicy")
                            : started.ContainsKey("sandboxPolicy") && !started.ContainsKey("permissions"), "Captured named and resolved policies were mixed on the wire.");
                }
            });

            test("Continuation tickets are encrypted private durable records with an exact fixed message", () => {
                using (Fixture fixture = new Fixture()) {
                    ContinuationTicket ticket = fixture.Create();
                    string path = Path.Combine(fixture.Directory, ticket.OperationId + ".dpapi");
                    string disk = File.ReadAllText(path);
                    // VerifyPrivate is called on the new ticket file with true before its contents
                    // are checked.
                    DesktopSessionFiles.VerifyPrivate(path, true);
                    // The message must equal the fixed text, while that text, the thread id, home
                    // and source account are all absent from the file text.
                    Check(ticket.Message == "繼續執行" && !disk.Contains(ticket.Checkpoint.ThreadId)
                            && !disk.Contains(ticket.Checkpoint.Home) && !disk.Contains(ticket.SourceAccountId)
                            && !disk.Contains("繼續執行"), "Ticket data was readable on disk.");
                    // A second store instance reads the record to show it survives reopening with
                    // state, message, thread and permissions intact.
                    ContinuationTicket reopened = new ContinuationTicketStore(fixture.Root, fixture.Home).Read(ticket.OperationId);
                    Check(reopened.State == "Captured" && reopened.Message == ticket.Message
                            && reopened.Checkpoint.ThreadId == ticket.Checkpoint.ThreadId
                            && reopened.Checkpoint.PermissionsJson == ticket.Checkpoint.PermissionsJson,
                        "Encrypted ticket did not survive reopening.");
                }
            });

            // TryBeginSend must persist Sending before returning, so a store opened afterward,
            // acting as a restart, finds the claim already taken.
            test("Continuation Sending claim is durable before delivery and reopening cannot send twice", () => {
                using (Fixture fixture = new Fixture()) {
                    ContinuationTicket ticket = fixture.Create(); fixture.Restored(ticket);
                    Check(fixture.Store.TryBeginSend(ticket), "The first restored ticket did not claim delivery.");
                    ContinuationTicketStore reopened = new ContinuationTicketStore(fixture.Root, fixture.Home);
                    ContinuationTicket recovered = reopened.Read(ticket.OperationId);
                    Check(recovered.State == "Sending" && !reopened.TryBeginSend(recovered),
                        "A crash after the durable Sending claim made delivery retryable.");
                    reopened.MarkNeedsAttention(recovered);
                    // The stale ticket in the first store is refused and reports NeedsAttention,
                    // and ReadPending still counts it, unlike Continued or Cancelled records.
                    Check(!fixture.Store.TryBeginSend(ticket) && ticket.State == "NeedsAttention" && reopened.ReadPending().Count == 1,
                        "An uncertain acknowledgement allowed a repeated send or disappeared.");
                }
            });

            test("Concurrent continuation stores can claim a restored ticket only once", () => {
                // The manual-reset event holds both tasks until Set so the two claims start as
                // close together as possible.
                using (Fixture fixture = new Fixture()) using (ManualResetEvent start = new ManualResetEvent(false)) {
                    ContinuationTicket ticket = fixture.Create(); fixture.Restored(ticket);
                    ContinuationTicketStore other = new ContinuationTicketStore(fixture.Root, fixture.Home);
                    ContinuationTicket second = other.Read(ticket.OperationId); int claims = 0;
                    Task a = Task.Run(() => { start.WaitOne(); if (fixture.Store.TryBeginSend(ticket)) Interlocked.Increment(ref claims); });
                    Task b = Task.Run(() => { start.WaitOne(); if (other.TryBeginSend(second)) Interlocked.Increment(ref claims); });
                    // Ten seconds bound the wait so a hung claim fails the test instead of
                    // blocking it.
                    start.Set(); Check(Task.WaitAll(new[] { a, b }, 10000), "Concurrent claims failed to finish.");
                    Check(claims == 1 && fixture.Store.Read(ticket.OperationId).State == "Sending",
                        "Concurrent stores both claimed the same continuation.");
                }
            });

            // Reusing the same checkpoint keeps the thread and turn ids, so only the operation id
            // and target differ.
            test("A new operation cannot bypass continuation deduplication for the same original turn", () => {
                using (Fixture fixture = new Fixture()) {
                    DesktopContinuationCheckpoint checkpoint = fixture.Checkpoint();
                    ContinuationTicket first = fixture.Store.Create("source", "target", checkpoint);
                    fixture.Restored(first); Check(fixture.Store.TryBeginSend(first), "Initial claim failed.");
                    // A fresh store creating a new operation for a turn already in Sending must
                    // throw, and no second file may appear.
                    Check(Reject(() => new ContinuationTicketStore(fixture.Root, fixture.Home).Create(
                        "source", "another-target", checkpoint)), "A fresh operation ID bypassed the original turn's uncertain send claim.");
                    Check(Directory.GetFiles(fixture.Directory, "*.dpapi").Length == 1, "A rejected duplicate operation wrote another ticket.");
                }
            });

            test("Completed continuation records reject replay and require a distinct acknowledged turn", () => {
                using (Fixture fixture = new Fixture()) {
                    // The send reservation result is not checked here; the test concerns
                    // completion.
                    ContinuationTicket ticket = fixture.Create(); fixture.Restored(ticket); fixture.Store.TryBeginSend(ticket);
                    // Acknowledging with the interrupted turn's own id throws, since the
                    // continuation must be a different turn.
                    Check(Reject(() => fixture.Store.Complete(ticket, ticket.Checkpoint.TurnId)),
                        "The original interrupted turn was accepted as the continuation.");
                    // Completing twice with the same new turn id succeeds both times, so a
                    // repeated acknowledgement is accepted.
                    fixture.Store.Complete(ticket, "synthetic-new-turn");
                    fixture.Store.Complete(ticket, "synthetic-new-turn");
                    ContinuationTicketStore reopened = new ContinuationTicketStore(fixture.Root, fixture.Home);
                    // After reopening, the record stays unsendable, keeps the new turn id and is
                    // no longer pending.
                    Check(!reopened.TryBeginSend(ticket) && reopened.Read(ticket.OperationId).NewTurnId == "synthetic-new-turn"
                        && reopened.ReadPending().Count == 0, "A completed continuation became sendable again.");
                    // A different new turn id after completion throws instead of overwriting the
                    // first.
                    Check(Reject(() => fixture.Store.Complete(ticket, "different-new-turn")),
                        "A conflicting acknowledgement rewrote a completed turn.");
                }
            });

            test("Continuation cancellation before sending is terminal and cancellation after Sending stays uncertain", () => {
                using (Fixture fixture = new Fixture()) {
                    // Cancelling before any send yields Cancelled, after which a send reservation
                    // returns false.
                    ContinuationTicket planned = fixture.Create(); fixture.Store.Cancel(planned);
                    Check(planned.State == "Cancelled" && !fixture.Store.TryBeginSend(planned), "A cancelled pre-send ticket was retryable.");
                    ContinuationTicket questionable = fixture.Create(); fixture.Restored(questionable); fixture.Store.TryBeginSend(questionable);
                    // Cancelling after the Sending claim yields NeedsAttention instead of
                    // Cancelled, because the send may already have happened.
                    fixture.Store.Cancel(questionable);
                    Check(questionable.State == "NeedsAttention" && !fixture.Store.TryBeginSend(questionable),
                        "Cancellation incorrectly promised an already attempted send was undone.");
                }
            });

            test("Continuation immutable bindings and out-of-order transitions fail without overwriting disk", () => {
                using (Fixture fixture = new Fixture()) {
                    ContinuationTicket ticket = fixture.Create();
                    // The file text is kept so the check below can prove rejected transitions left
                    // it untouched.
                    string path = Path.Combine(fixture.Directory, ticket.OperationId + ".dpapi"); string before = File.ReadAllText(path);
                    Check(Reject(() => fixture.Store.MarkState(ticket, "Restored")), "A ticket skipped shutdown and account application.");
                    ticket.TargetAccountId = "changed-target";
                    Check(Reject(() => fixture.Store.MarkState(ticket, "Stopped")), "A mutable caller changed the bound destination account.");
                    Check(File.ReadAllText(path) == before, "A rejected transition rewrote the durable record.");
                    // A store built over the same root with a different home must refuse to read
                    // the ticket.
                    ContinuationTicketStore wrongHome = new ContinuationTicketStore(fixture.Root, Path.Combine(fixture.Root, "other-home"));
                    Check(Reject(() => wrongHome.Read(ticket.OperationId)), "A different CODEX_HOME accepted the ticket.");
                }
            });

            test("Corrupt continuation envelopes are preserved and cannot be treated as empty or reauthorized", () => {
                using (Fixture fixture = new Fixture()) {
                    ContinuationTicket ticket = fixture.Create();
                    string path = Path.Combine(fixture.Directory, ticket.OperationId + ".dpapi");
                    Action readTicket = () => fixture.Store.Read(ticket.OperationId);
                    Action readPending = () => fixture.Store.ReadPending();
                    // An empty object, a non-numeric Version, a version 1 envelope with
                    // undecodable ciphertext and 65,537 characters of filler each replace the
                    // ticket file in turn.
                    foreach (string invalid in new[] {"{}", "{\"Version\":true,\"Ciphertext\":\"invalid\"}",
                        "{\"Version\":1,\"Ciphertext\":\"invalid\"}", new string('x', 64 * 1024 + 1)}) {
                        File.WriteAllText(path, invalid);
                        // One corrupt file makes both the single read and the full pending scan
                        // throw.
                        Check(Reject(readTicket) && Reject(readPending), "A corrupt ticket was ignored or accepted.");
                        // The corrupt content must still be on disk after each failed read.
                        Check(File.ReadAllText(path) == invalid, "A corrupt ticket was overwritten during failed validation.");
                    }
                }
            });

            test("Continuation records reject arbitrary instruction content in captured permission metadata", () => {
                using (Fixture fixture = new Fixture()) {
                    // The same checkpoint is reused for all three cases; since each Create throws,
                    // no earlier record exists for the turn.
                    DesktopContinuationCheckpoint checkpoint = fixture.Checkpoint();
                    // Instruction text beside approvalPolicy is refused, as are extra fields
                    // inside a permissions profile and a relative writable root.
                    checkpoint.PermissionsJson = "{\"approvalPolicy\":\"never\",\"developerInstructions\":\"private-fixture\"}";
                    Check(Reject(() => fixture.Store.Create("source", "target", checkpoint)), "Instructions were admitted into policy metadata.");
                    checkpoint.PermissionsJson = "{\"permissions\":{\"id\":\"profile\",\"prompt\":\"private-fixture\"}}";
                    Check(Reject(() => fixture.Store.Create("source", "target", checkpoint)), "Arbitrary permission profile content was persisted.");
                    checkpoint.PermissionsJson = "{\"sandbox\":{\"type\":\"readOnly\",\"writableRoots\":[\"relative-path\"]}}";
                    Check(Reject(() => fixture.Store.Create("source", "target", checkpoint)), "A relative write root was admitted.");
                }
            });

            test("Continuation store rejects broad ACLs without silently repairing the original record", () => {
                using (Fixture fixture = new Fixture()) {
                    ContinuationTicket ticket = fixture.Create();
                    string path = Path.Combine(fixture.Directory, ticket.OperationId + ".dpapi");
                    string encrypted = File.ReadAllText(path);
                    // Two separate reads give independent objects, so adding a rule to broad
                    // leaves original as the ACL to restore.
                    FileSecurity original = File.GetAccessControl(path);
                    FileSecurity broad = File.GetAccessControl(path);
                    // Grants read access to the world SID, which the store must treat as too
                    // broad.
                    broad.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        FileSystemRights.Read, AccessControlType.Allow));
                    File.SetAccessControl(path, broad);
                    try {
                        Action readTicket = () => fixture.Store.Read(ticket.OperationId);
                        Action mark = () => fixture.Store.TryBeginSend(ticket);
                        // Both reading and reserving a send must throw while the broad rule is
                        // present.
                        Check(Reject(readTicket) && Reject(mark), "A broadly readable ticket was accepted.");
                    } finally { File.SetAccessControl(path, original); }
                    // The store must not have rewritten the file while refusing it.
                    Check(File.ReadAllText(path) == encrypted, "Security rejection changed the existing ticket.");
                }
            });
        }
    }
}
