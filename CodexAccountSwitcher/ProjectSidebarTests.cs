/*
 * Registers self-tests for how the account switch handles the project sidebar. Each test builds a
 * fresh Fixture on disk and drives SwitchService.Apply against it. A Fixture writes a source auth
 * file and a renderer state JSON that holds the active sidebar plus an inactive snapshot for the
 * target account. It also creates, through winsqlite3, a small SQLite database of projects, roots
 * and threads. Passing cases read the state file back and inspect what reached the target
 * snapshot, while refusing cases use Reject and then confirm the auth and state files still match
 * what Save wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace CodexAccountSwitcher {
    internal static class ProjectSidebarTests {
        /// <summary>
        /// These imports call the system SQLite library directly; paths and SQL are passed as UTF-8
        /// byte arrays built by Utf8.
        /// </summary>
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_open_v2(byte[] path, out IntPtr db, int flags, IntPtr vfs);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_exec(IntPtr db, byte[] sql, IntPtr callback, IntPtr argument, IntPtr error);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_close(IntPtr db);

        /// <summary>
        /// Any failed expectation throws, which ends the running test body.
        /// </summary>
        private static void Check(bool condition) { if (!condition) throw new Exception("Unexpected project sidebar state."); }
        /// <summary>
        /// Passes only when the operation throws UserError; any other exception escapes unchanged,
        /// and normal completion counts as a failure because the switch should have been refused.
        /// </summary>
        private static void Reject(Action operation) {
            try { operation(); } catch (UserError) { return; }
            throw new Exception("An unsafe sidebar switch was accepted.");
        }
        /// <summary>
        /// Each call to test supplies a display name and a body; root is the parent directory under
        /// which every Fixture creates its own uniquely named home.
        /// </summary>
        internal static void Register(Action<string, Action> test, string root) {
            test("Account switch seeds only verified local sidebar records before changing auth", () => {
                var fixture = new Fixture(root);
                string before = fixture.Save();
                // The database bytes are captured before Apply so the test can prove later that
                // the switch only read the file.
                byte[] database = File.ReadAllBytes(fixture.Database);
                fixture.Apply();
                var state = Json.Object(File.ReadAllText(fixture.StatePath));
                // The envelope's owner still names the source account, and the target's settings
                // live under inactive, keyed by OwnerKey(TargetAuth).
                var envelope = Json.Map(state, "electron-account-renderer-state-v1");
                Check(Json.Str(envelope, "owner") == ProjectSidebar.OwnerKey(fixture.SourceAuth));
                var snapshot = Json.Map(Json.Map(envelope, "inactive"), ProjectSidebar.OwnerKey(fixture.TargetAuth));
                var globals = Json.Map(snapshot, "globals");
                Check(Json.Str(Json.Map(snapshot, "atoms"), "destination-preference") == "kept");
                // Target-only keys survive, and the source's unrelated source-only key is not
                // copied into the target snapshot.
                Check(Json.Str(globals, "destination-only") == "kept" && !globals.ContainsKey("source-only"));
                // The active local-projects map keeps its single entry, while the target snapshot
                // gains legacy-first beside its own legacy-second, making two.
                Check(Json.Map(state, "local-projects").Count == 1);
                Check(Json.Map(globals, "local-projects").Count == 2);
                var hostMaps = Json.Map(globals, "app-server-project-id-by-legacy-project-id-by-host");
                // legacy-first is mapped to db-first under this home's host key, matching the
                // database row, and the remote-fixture host map keeps its entry.
                Check(Json.Str(Json.Map(hostMaps, fixture.Host), "legacy-first") == "db-first");
                Check(Json.Str(Json.Map(hostMaps, "remote-fixture"), "remote-entry") == "kept");
                // Of the six source assignments only existing-chat is expected beside target-chat.
                // In the fixture, absent-chat has no threads row, conflicting-chat's row points at
                // db-second, projectless-chat's row has no project, cloud-only has no rollout
                // path, and remote-chat's membership host is remote-fixture.
                Check(Json.Map(globals, "thread-project-assignments").Count == 2);
                Check(Json.Str(Json.Map(Json.Map(globals, "thread-project-assignments"), "existing-chat"), "projectId") == "legacy-first");
                Check(Json.Str(Json.Map(globals, "thread-project-membership-host-ids"), "existing-chat") == "local");
                // The seeded project id is expected after the target's existing entry in both the
                // order and the pins.
                Check(Json.Encode(globals["project-order"]) == "[\"legacy-second\",\"legacy-first\"]");
                Check(Json.Encode(globals["pinned-project-ids"]) == "[\"legacy-second\",\"legacy-first\"]");
                Check(File.ReadAllText(fixture.AuthPath) == fixture.TargetAuth);
                // The pre-switch state text must be saved verbatim under the backup directory in
                // the home.
                string backupPath = Path.Combine(fixture.Home, ".codex-switcher-sidebar-backup", "sidebar-before-switch.json");
                Check(File.ReadAllText(backupPath) == before);
                Check(File.ReadAllBytes(fixture.Database).SequenceEqual(database));
                // After the switch, Prepare for the same source and target is expected to return
                // null.
                Check(ProjectSidebar.Prepare(fixture.Home, fixture.SourceAuth, fixture.TargetAuth, null) == null);
            });

            test("An account without a sidebar gets a new empty renderer envelope and original project IDs", () => {
                var fixture = new Fixture(root);
                // Clearing inactive removes the target's snapshot, so Apply has to create one from
                // nothing.
                Json.Map(Json.Map(fixture.State, "electron-account-renderer-state-v1"), "inactive").Clear();
                fixture.Save();
                fixture.Apply();
                var state = Json.Object(File.ReadAllText(fixture.StatePath));
                var snapshot = Json.Map(Json.Map(Json.Map(state, "electron-account-renderer-state-v1"), "inactive"), ProjectSidebar.OwnerKey(fixture.TargetAuth));
                Check(Json.Map(snapshot, "atoms").Count == 0);
                // The seeded project keeps its source id legacy-first rather than a new one.
                Check(Json.Map(Json.Map(snapshot, "globals"), "local-projects").ContainsKey("legacy-first"));
                // With no inactive section at all, Apply has to add one for the target.
                fixture = new Fixture(root);
                Json.Map(fixture.State, "electron-account-renderer-state-v1").Remove("inactive");
                fixture.Save();
                fixture.Apply();
                state = Json.Object(File.ReadAllText(fixture.StatePath));
                Check(Json.Map(Json.Map(Json.Map(state, "electron-account-renderer-state-v1"), "inactive"), ProjectSidebar.OwnerKey(fixture.TargetAuth)) != null);
            });

            test("Verified local sidebar uses the explicitly configured SQLite directory", () => {
                var fixture = new Fixture(root);
                // The directory name contains a space and is configured relative to the home, with
                // a trailing TOML comment on the setting line.
                string nested = Path.Combine(fixture.Home, "custom DB");
                Directory.CreateDirectory(nested);
                // After the move no database is left at the default path, so the seeded
                // assignments can only come from the configured directory.
                File.Move(fixture.Database, Path.Combine(nested, "state_5.sqlite"));
                File.WriteAllText(Path.Combine(fixture.Home, "config.toml"), "sqlite_home = 'custom DB' # local");
                fixture.Save();
                fixture.Apply();
                var state = Json.Object(File.ReadAllText(fixture.StatePath));
                var target = Json.Map(Json.Map(Json.Map(state, "electron-account-renderer-state-v1"), "inactive"), ProjectSidebar.OwnerKey(fixture.TargetAuth));
                var assignments = Json.Map(Json.Map(target, "globals"), "thread-project-assignments");
                Check(assignments.ContainsKey("existing-chat") && !assignments.ContainsKey("cloud-only") && !assignments.ContainsKey("remote-chat"));
            });

            test("Project name, root, mapping and missing database conflicts leave credentials and sidebar untouched", () => {
                // Each variant uses a fresh fixture and changes one thing before Save; because
                // Target is the same object as the snapshot's globals, the edits reach the written
                // state.
                foreach (string kind in new[] { "name", "root", "mapping", "missing" }) {
                    var fixture = new Fixture(root);
                    var project = Json.Map(fixture.Target, "local-projects");
                    // Renames the target's legacy-second to FIRST, which differs only in case from
                    // the source project's name First; both projects use FirstRoot.
                    if (kind == "name") Json.Map(project, "legacy-second")["name"] = "FIRST";
                    if (kind == "root") {
                        // Adds a target project with the source's id legacy-first but a different
                        // root, and maps it to the same db-first.
                        project.Add("legacy-first", Fixture.Project("legacy-first", "First", Path.Combine(fixture.Home, "different")));
                        Json.Map(Json.Map(fixture.Target, "app-server-project-id-by-legacy-project-id-by-host"), fixture.Host)["legacy-first"] = "db-first";
                    }
                    // A second legacy id on this host now maps to db-first.
                    if (kind == "mapping") Json.Map(Json.Map(fixture.Target, "app-server-project-id-by-legacy-project-id-by-host"), fixture.Host)["legacy-alias"] = "db-first";
                    if (kind == "missing") File.Delete(fixture.Database);
                    string before = fixture.Save();
                    Reject(fixture.Apply);
                    // A refused switch must leave the auth and state files exactly as written and
                    // must not create the backup directory.
                    Check(File.ReadAllText(fixture.AuthPath) == fixture.SourceAuth && File.ReadAllText(fixture.StatePath) == before);
                    Check(!Directory.Exists(Path.Combine(fixture.Home, ".codex-switcher-sidebar-backup")));
                }
            });

            test("A concurrent sidebar edit or returning desktop blocks the switch before auth changes", () => {
                foreach (bool edit in new[] { true, false }) {
                    var fixture = new Fixture(root);
                    string before = fixture.Save();
                    int checks = 0;
                    // The switch calls this callback more than once. The first call returns false
                    // so the switch goes on, and the second either returns true or appends a
                    // newline to the state file and returns false.
                    var service = new SwitchService(new Vault(Path.Combine(fixture.Home, "vault")), fixture.Home, () => {
                        if (++checks != 2) return false;
                        if (!edit) return true;
                        File.AppendAllText(fixture.StatePath, "\n");
                        return false;
                    });
                    Reject(() => service.Apply(fixture.TargetAuth, false, null));
                    Check(File.ReadAllText(fixture.AuthPath) == fixture.SourceAuth);
                    // The state file must hold only what Save wrote plus the newline the callback
                    // appended, so the switch wrote nothing to it.
                    Check(File.ReadAllText(fixture.StatePath) == before + (edit ? "\n" : ""));
                }
            });

            test("A switch refused after the sidebar write puts the sidebar back", () => {
                var fixture = new Fixture(root);
                string before = fixture.Save(), changed = SelfTests.Auth("sidebar-other", "fixture-workspace", "other@example.com", "plus", "fixture");
                // The first quiet check after the sidebar backup runs inside the sidebar write; it
                // changes auth.json there, so the last check before the auth swap refuses.
                string backup = Path.Combine(fixture.Home, ".codex-switcher-sidebar-backup", "sidebar-before-switch.json");
                var service = new SwitchService(new Vault(Path.Combine(fixture.Home, "vault")), fixture.Home, () => {
                    if (File.Exists(backup) && File.ReadAllText(fixture.AuthPath) == fixture.SourceAuth) File.WriteAllText(fixture.AuthPath, changed);
                    return false;
                });
                Reject(() => service.Apply(fixture.TargetAuth, false, null));
                Check(File.Exists(backup) && File.ReadAllText(fixture.AuthPath) == changed && File.ReadAllText(fixture.StatePath) == before);
            });

            test("An unscoped sidebar is preserved byte for byte and does not require SQLite", () => {
                var fixture = new Fixture(root);
                // Without the renderer envelope the state holds no per-account sidebar.
                fixture.State.Remove("electron-account-renderer-state-v1");
                string before = fixture.Save();
                // Deleting the database shows this case must succeed without opening it.
                File.Delete(fixture.Database);
                fixture.Apply();
                Check(File.ReadAllText(fixture.AuthPath) == fixture.TargetAuth && File.ReadAllText(fixture.StatePath) == before);
            });

            test("An old machine's local-host mapping cannot be used for a different Codex home", () => {
                var fixture = new Fixture(root);
                var hostMaps = Json.Map(fixture.State, "app-server-project-id-by-legacy-project-id-by-host");
                // The host map is moved to a local key for another home path, leaving no entry
                // under this home's own Host key.
                hostMaps.Add("local:" + Path.Combine(root, "different fixture home"), hostMaps[fixture.Host]);
                hostMaps.Remove(fixture.Host);
                string before = fixture.Save();
                Reject(fixture.Apply);
                Check(File.ReadAllText(fixture.AuthPath) == fixture.SourceAuth && File.ReadAllText(fixture.StatePath) == before);
            });
        }

        /// <summary>
        /// Appends a NUL because the SQLite C functions read the byte array as a zero-terminated
        /// string.
        /// </summary>
        private static byte[] Utf8(string value) { return Encoding.UTF8.GetBytes(value + "\0"); }
        /// <summary>
        /// Builds one isolated home with an auth file, a state dictionary and a SQLite database;
        /// tests may edit State or Target before calling Save, then call Apply.
        /// </summary>
        private sealed class Fixture {
            internal readonly string Home;
            internal readonly string Host;
            internal readonly string FirstRoot;
            internal readonly string Database;
            internal readonly string AuthPath;
            internal readonly string StatePath;
            internal readonly Dictionary<string, object> State;
            internal readonly Dictionary<string, object> Target;
            /// <summary>
            /// The two auth documents share workspace and plan values and differ in the first and
            /// email arguments, and the tests rely on OwnerKey giving them distinct keys.
            /// </summary>
            internal readonly string SourceAuth = SelfTests.Auth("sidebar-source", "fixture-workspace", "source@example.com", "plus", "fixture");
            internal readonly string TargetAuth = SelfTests.Auth("sidebar-target", "fixture-workspace", "target@example.com", "plus", "fixture");
            internal Fixture(string root) {
                // The GUID gives each fixture its own directory, and the prefix has non-ASCII
                // characters and a space, so such paths pass through the switch and the SQLite
                // open.
                Home = Path.Combine(root, "側欄 fixture-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Home);
                // Host map keys for this machine take the form local: followed by the home path.
                Host = "local:" + Home;
                FirstRoot = Path.Combine(Home, "first");
                Database = Path.Combine(Home, "state_5.sqlite");
                StatePath = Path.Combine(Home, ".codex-global-state.json");
                AuthPath = Path.Combine(Home, "auth.json");
                File.WriteAllText(AuthPath, SourceAuth);
                // Target is placed below as the target snapshot's globals without copying, so
                // later changes to it show up through State.
                Target = new Dictionary<string, object> {
                    { "local-projects", new Dictionary<string, object> { { "legacy-second", Project("legacy-second", "Second", FirstRoot) } } },
                    { "app-server-project-id-by-legacy-project-id-by-host", new Dictionary<string, object> {
                        { Host, new Dictionary<string, object> { { "legacy-second", "db-second" } } },
                        { "remote-fixture", new Dictionary<string, object> { { "remote-entry", "kept" } } } } },
                    { "project-order", new[] { "legacy-second" } },
                    { "pinned-project-ids", new[] { "legacy-second" } },
                    { "projectless-thread-ids", new[] { "projectless-chat" } },
                    { "thread-project-assignments", new Dictionary<string, object> { { "target-chat", Assignment("legacy-second") } } },
                    { "destination-only", "kept" }
                };
                // The active sidebar belongs to the source account and holds legacy-first at
                // FirstRoot mapped to db-first, plus six thread assignments that exercise the
                // filtering.
                State = new Dictionary<string, object> {
                    { "electron-account-renderer-state-v1", new Dictionary<string, object> {
                        { "owner", ProjectSidebar.OwnerKey(SourceAuth) },
                        { "inactive", new Dictionary<string, object> { { ProjectSidebar.OwnerKey(TargetAuth), new Dictionary<string, object> {
                            { "atoms", new Dictionary<string, object> { { "destination-preference", "kept" } } },
                            { "globals", Target } } } } } } },
                    { "local-projects", new Dictionary<string, object> { { "legacy-first", Project("legacy-first", "First", FirstRoot) } } },
                    { "app-server-project-id-by-legacy-project-id-by-host", new Dictionary<string, object> {
                        { Host, new Dictionary<string, object> { { "legacy-first", "db-first" } } } } },
                    { "project-order", new[] { "legacy-first" } },
                    { "pinned-project-ids", new[] { "legacy-first" } },
                    { "thread-project-assignments", new Dictionary<string, object> {
                        { "existing-chat", Assignment("legacy-first") },
                        { "absent-chat", Assignment("legacy-first") },
                        { "conflicting-chat", Assignment("legacy-first") },
                        { "projectless-chat", Assignment("legacy-first") },
                        { "cloud-only", Assignment("legacy-first") },
                        { "remote-chat", Assignment("legacy-first") }
                    } },
                    { "thread-project-membership-host-ids", new Dictionary<string, object> { { "remote-chat", "remote-fixture" } } },
                    { "source-only", "kept" }
                };
                // existing-chat and remote-chat point at this rollout file, which exists on disk.
                string rollout = Path.Combine(Home, "sessions", "rollout-fixture.jsonl");
                Directory.CreateDirectory(Path.GetDirectoryName(rollout));
                File.WriteAllText(rollout, "{}");
                IntPtr db;
                Check(sqlite3_open_v2(Utf8(Database), out db, 6 /* read-write create */, IntPtr.Zero) == 0);
                try {
                    // Both projects share the root FirstRoot; single quotes inside paths are
                    // doubled so they stay valid SQL string literals.
                    string sql = "CREATE TABLE projects(id TEXT, name TEXT); INSERT INTO projects VALUES ('db-first','First'),('db-second','Second');" +
                        "CREATE TABLE project_roots(project_id TEXT, position INTEGER, path TEXT);" +
                        "INSERT INTO project_roots VALUES ('db-first',0,'" + FirstRoot.Replace("'", "''") + "'),('db-second',0,'" + FirstRoot.Replace("'", "''") + "');" +
                        "CREATE TABLE threads(id TEXT, project_id TEXT, rollout_path TEXT);" +
                        "INSERT INTO threads VALUES ('existing-chat','db-first','" + rollout.Replace("'", "''") + "')," +
                        "('remote-chat','db-first','" + rollout.Replace("'", "''") + "')," +
                        "('projectless-chat',NULL,NULL),('conflicting-chat','db-second',NULL),('cloud-only','db-first',NULL);";
                    // The whole script runs in one call with no row callback or error message
                    // output, and only a zero result is accepted.
                    Check(sqlite3_exec(db, Utf8(sql), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) == 0);
                } finally { sqlite3_close(db); }
            }
            /// <summary>
            /// Returns the exact text written so tests can compare the state file byte for byte
            /// afterwards.
            /// </summary>
            internal string Save() {
                string text = Json.Encode(State);
                File.WriteAllText(StatePath, text);
                return text;
            }
            internal void Apply() {
                // Unlike the concurrency test, this callback always returns false.
                var service = new SwitchService(new Vault(Path.Combine(Home, "vault")), Home, () => false);
                service.Apply(TargetAuth, false, null);
            }
            /// <summary>
            /// Builds a sidebar project entry with a single root path and fixed timestamps.
            /// </summary>
            internal static Dictionary<string, object> Project(string id, string name, string path) {
                return new Dictionary<string, object> { { "id", id }, { "name", name },
                    { "rootPaths", new[] { path } }, { "createdAt", 1 }, { "updatedAt", 2 } };
            }
            /// <summary>
            /// Every assignment here uses the local project kind.
            /// </summary>
            private static Dictionary<string, object> Assignment(string project) {
                return new Dictionary<string, object> { { "projectId", project }, { "projectKind", "local" } };
            }
        }
    }
}
