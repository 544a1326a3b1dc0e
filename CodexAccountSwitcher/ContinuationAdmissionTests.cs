/*
 * Registers checks for ContinuationAdmission, a guard that admits one reserved continuation turn
 * for a captured thread, operation id, model, effort, policy and workspace. Each test builds
 * request dictionaries with the helpers below, in the same shapes JavaScriptSerializer produces.
 * It then calls ShouldAllow with a method name and asserts through Check, which throws on failure.
 * The tests depend on state the guard keeps between calls: a refused request must leave WasClaimed
 * false and the permit intact, the first matching turn/start uses the permit, and Cancel, Release
 * or turn/interrupt disarm the guard. The static projection and path helpers are checked
 * separately, with no guard involved.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using Microsoft.Win32;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Web.Script.Serialization;

namespace CodexAccountSwitcher {
    /// <summary>
    /// Holds the fixtures and tests. Register passes each named body to the supplied callback,
    /// which decides when and how to run it.
    /// </summary>
    public static class ContinuationAdmissionTests {
        /// <summary>
        /// Every test asserts through this method. A failed expectation is reported by throwing a
        /// plain Exception carrying the message, so the runner only needs to catch exceptions.
        /// </summary>
        static void Check(bool value, string message) {
            if (!value) throw new Exception(message);
        }
        /// <summary>
        /// Builds turn/start parameters matching what Guard captures: the thread, the model, medium
        /// effort, the reserved text input with an empty text_elements array, on-request approval
        /// reviewed by the user, and the :read-only profile. The argument becomes
        /// clientUserMessageId, so any other id produces an unrelated manual turn. Each call
        /// returns a fresh dictionary that a test may mutate.
        /// </summary>
        static Dictionary<string, object> Request(string operation) {
            return new Dictionary<string, object> {
            { "threadId", "synthetic-thread" },{ "clientUserMessageId", operation },{ "model", "synthetic-model" },
            { "effort", "medium" },{ "input", new object[] { new Dictionary<string, object> { { "type", "text" },
            { "text", "繼續執行" }, { "text_elements", new object[0] } } } },
            { "approvalPolicy", "on-request" },{ "approvalsReviewer", "user" },{ "permissions", ":read-only" } };
        }
        /// <summary>
        /// Creates a guard for one operation with the read-only Policy and the temp folder as
        /// working directory. It uses the six-argument constructor, so no provider, runtime roots,
        /// rollout path or frontend baseline are captured.
        /// </summary>
        static ContinuationAdmission Guard(string operation) {
            return new ContinuationAdmission("synthetic-thread", operation, "synthetic-model",
                "medium", Policy, Path.GetTempPath());
        }
        /// <summary>
        /// Builds a thread/resume payload in the frontend's shape. It carries raw developer
        /// instructions, a disabled managed MCP server whose command ManagedCommand recognises,
        /// five page-connector tools that are all disabled, and a three-name enabled_tools list.
        /// Tests change one piece at a time to prove that each piece is bound by the baseline.
        /// </summary>
        static Dictionary<string, object> FrontendResume() {
            var tools = new Dictionary<string, object>();
            // Each tool gets its own nested dictionary, so a test can flip one tool's enabled flag
            // without affecting the other four.
            foreach (string tool in new[] { "create_presentation", "create_spreadsheet",
                "create_canvas", "execute_artifact_code", "inspect_artifact" }) {
                tools.Add("chatgpt_space." + tool, new Dictionary<string, object> {
                    { "enabled", false } });
            }
            return new Dictionary<string, object> { { "threadId", "synthetic-thread" },
                { "developerInstructions", "Synthetic application guidance; never retain this raw text in a ticket." },
                { "config", new Dictionary<string, object> {
                    { "mcp_servers.cua_repl", new Dictionary<string, object> {
                        { "command", "synthetic-managed-app.exe" }, { "enabled", false } } },
                    { "apps.connector_openai_pages.tools", tools },
                    { "plugins.codex-app-tools@openai-bundled.mcp_servers.codex_app.enabled_tools",
                        new[] { "read_thread", "list_threads", "send_message_to_thread" } } } } };
        }
        /// <summary>
        /// Returns the single local environment that baselines bind to: id local, with Workspace as
        /// both the cwd and the only runtime root. Tests that change the cwd, drop the roots or
        /// null them expect a refusal.
        /// </summary>
        static object[] LocalEnvironment() {
            return new object[] { new Dictionary<string, object> { { "environmentId", "local" },
                { "cwd", Workspace },
                { "runtimeWorkspaceRoots", new[] { Workspace } } } };
        }
        /// <summary>
        /// Predicate passed to the projection and to the guard to recognise the managed app
        /// command. The command delta test swaps in another name, which this predicate does not
        /// match.
        /// </summary>
        static bool ManagedCommand(string command) {
            return command == "synthetic-managed-app.exe";
        }
        /// <summary>
        /// Combines ColdResume's path, provider, personality and paging with the frontend config.
        /// It then applies the observed overrides: 6581-character instructions, a 39-name tool
        /// list, all five AppFeatureKeys set to featureValue, and a low reasoning effort. Every
        /// call builds new dictionaries, so changing one result never changes another.
        /// </summary>
        static Dictionary<string, object> ObservedFrontendResume(bool featureValue) {
            var resume = ColdResume();
            var source = FrontendResume();
            // Only config comes from the frontend payload. Everything else keeps its cold-resume
            // value.
            resume["config"] = source["config"];
            // The instructions delta later uses a string of the same length built from a different
            // character, so the two values cannot be told apart by length alone.
            resume["developerInstructions"] = new string('g', 6581);
            // This cast reaches the same dictionary now stored in resume, so the edits below
            // change the returned payload.
            var config = (Dictionary<string, object>)resume["config"];
            // Thirty-nine names. The additional-tool delta appends a fortieth to show the list is
            // compared exactly.
            config["plugins.codex-app-tools@openai-bundled.mcp_servers.codex_app.enabled_tools"] = new[] {
                "create_worktree", "attach_worktree", "get_worktree_creation_status",
                "archive_worktree", "restore_worktree", "read_pull_request_check_diagnostics",
                "list_artifacts", "automation_update", "open_in_codex", "compile_latex_document",
                "create_latex_project", "navigate_to_codex_page", "read_thread_terminal",
                "check_app_update", "get_usage_limits", "load_workspace_dependencies",
                "fork_thread", "handoff_thread", "get_handoff_status", "list_projects",
                "create_thread", "list_threads", "list_archived_threads", "read_thread",
                "wait_threads", "send_message_to_thread", "set_thread_archived",
                "set_thread_title", "set_thread_read_state", "update_sidebar_preferences",
                "move_thread_to_project", "create_sidebar_section", "rename_sidebar_section",
                "delete_sidebar_section", "move_project_to_sidebar_section",
                "move_thread_to_sidebar_section", "reorder_section", "reorder_sidebar_projects",
                "reorder_sidebar_sections" };
            // All five flags share one value. The outer test runs with both false and true, so the
            // check covers both polarities.
            foreach (string key in AppFeatureKeys) config[key] = featureValue;
            // The raw shape carries this effort override. The tests expect projection to accept it
            // but keep it out of the stored capability JSON.
            config["model_reasoning_effort"] = "low";
            return resume;
        }
        /// <summary>
        /// The serialized read-only policy that the default guard captures: on-request approval by
        /// the user, a readOnly sandbox with no network, and the :read-only profile with no parent.
        /// Request sends the matching approvalPolicy, approvalsReviewer and permissions values.
        /// </summary>
        static readonly string Policy = "{\"approvalPolicy\":\"on-request\",\"approvalsReviewer\":\"user\",\"sandbox\":{\"type\":\"readOnly\",\"networkAccess\":false},\"permissions\":{\"id\":\":read-only\",\"extends\":null}}";
        /// <summary>
        /// The five boolean feature keys that projection pins. Tests flip, remove and retype each
        /// of them, and also add an unknown feature beside them.
        /// </summary>
        static readonly string[] AppFeatureKeys = { "features.unified_image_budget",
            "features.code_mode_tool_description_first", "features.compaction_image_budget",
            "features.guardianv2_decisions_comparison", "features.realtime_conversation" };
        /// <summary>
        /// A fixed folder under the temp path, used as cwd, writable root and runtime root across
        /// the fixtures. The fixtures only use it as a path string.
        /// </summary>
        static string Workspace { get { return Path.Combine(Path.GetTempPath(), "continuation-synthetic-workspace"); } }
        /// <summary>
        /// Serializes a workspace-write policy with Workspace as the only writable root and no
        /// network access. When named is true, permissions names the :workspace profile. Otherwise
        /// permissions serializes as null, and NormalizedRequest(false) sends an inline
        /// sandboxPolicy instead.
        /// </summary>
        static string WorkspacePolicy(bool named) {
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "approvalPolicy", "on-request" },
                { "approvalsReviewer", "user" }, { "sandbox", new Dictionary<string, object> {
                    { "type", "workspaceWrite" }, { "writableRoots", new[] { Workspace } },
                    { "networkAccess", false } } },
                { "permissions", named ? new Dictionary<string, object> { { "id", ":workspace" },
                    { "extends", null } } : null } });
        }
        /// <summary>
        /// Builds the full turn/start message the desktop sends after normalization. Parsing it
        /// from JSON keeps the exact key set and explicit nulls. The named flag must match the one
        /// given to WorkspacePolicy: named requests carry the :workspace profile, and unnamed ones
        /// clear it and send the equivalent sandbox description.
        /// </summary>
        static Dictionary<string, object> NormalizedRequest(bool named) {
            var request = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>("{\"threadId\":\"synthetic-thread\",\"clientUserMessageId\":\"synthetic-operation\",\"input\":[{\"type\":\"text\",\"text\":\"繼續執行\"}],\"cwd\":null,\"approvalPolicy\":\"on-request\",\"approvalsReviewer\":\"user\",\"sandboxPolicy\":null,\"permissions\":\":workspace\",\"runtimeWorkspaceRoots\":[],\"model\":\"synthetic-model\",\"serviceTier\":null,\"effort\":\"medium\",\"multiAgentMode\":\"explicitRequestOnly\",\"summary\":null,\"personality\":null,\"responsesapiClientMetadata\":{\"workspace_kind\":\"project\"},\"outputSchema\":null,\"collaborationMode\":null}");
            // The path values are assigned after parsing because Workspace depends on the
            // machine's temp directory.
            request["cwd"] = Workspace;
            request["runtimeWorkspaceRoots"] = new[] { Workspace };
            // For the unnamed policy, the inline sandbox repeats the type, root and network
            // setting of WorkspacePolicy(false), so the two forms describe the same policy.
            if (!named) {
                request["permissions"] = null;
                request["sandboxPolicy"] = new Dictionary<string, object> { { "type", "workspaceWrite" },
                    { "writableRoots", new[] { Workspace } }, { "networkAccess", false } };
            }
            // Two context entries the guard must tolerate: an application-kind time context with
            // fixed wording, and an untrusted Git state bound to this operation id. The mutation
            // tests change either value, or add a third entry, and expect a refusal.
            request["additionalContext"] = new Dictionary<string, object> { { "codex_apps_client_time_context",
                new Dictionary<string, object> { { "kind", "application" }, { "value",
                    "<timezone>Etc/UTC</timezone>\n<current_date>2026-10-26</current_date>\nUse this client time context for user-facing dates, times, and schedules instead of the execution host's timezone and current date." } } },
                { "codex_git_state", new Dictionary<string, object> { { "kind", "untrusted" },
                    { "value", GitContext("synthetic-operation", false) } } } };
            return request;
        }
        /// <summary>
        /// Renders the Git state block the desktop attaches. A fixed field set is serialized to
        /// JSON, HTML-escaped, and wrapped in environment_context and git elements. The operation
        /// argument fills clientUserMessageId so a test can produce a mismatch, and unsafeField
        /// adds a developerInstructions field that the guard must refuse.
        /// </summary>
        static string GitContext(string operation, bool unsafeField) {
            var fields = new Dictionary<string, object> { { "schemaVersion", 1 },
                { "phase", "before_turn_request" }, { "hostId", "local" },
                { "sessionId", "synthetic-session" }, { "threadId", "synthetic-thread" },
                { "clientUserMessageId", operation }, { "appVersion", "0.0.0" },
                { "appServerVersion", "0.0.0" }, { "status", "complete" },
                { "capturedAt", "2026-10-26T00:00:00.000Z" }, { "worktreeId", "synthetic-worktree" },
                { "headCommitSha", new string('a', 40) }, { "branch", "synthetic-branch" },
                { "detached", false }, { "upstream", null }, { "remotes", new object[0] },
                { "remotesOmitted", 0 } };
            // The extra field is added before serialization, so it ends up inside the escaped JSON
            // rather than beside it.
            if (unsafeField) fields["developerInstructions"] = "unexpected";
            // Ampersands are replaced first so that later replacements are not escaped twice. For
            // example, a quote becomes &quot; and the ampersand it introduces is not rewritten
            // again.
            var json = new JavaScriptSerializer().Serialize(fields).Replace("&", "&amp;").Replace("<", "&lt;")
                .Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");
            return "<environment_context>\n  <git source=\"app\" trust=\"untrusted\">" + json + "</git>\n</environment_context>";
        }
        /// <summary>
        /// Parses the cold-resume payload the desktop sends for a stored thread. It has no model or
        /// history, a named provider, a friendly personality, a descending full page of five turns,
        /// and one permission-tool feature set to true.
        /// </summary>
        static Dictionary<string, object> ColdResume() {
            var resume = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>("{\"threadId\":\"synthetic-thread\",\"history\":null,\"path\":null,\"model\":null,\"modelProvider\":\"synthetic-provider\",\"cwd\":null,\"personality\":\"friendly\",\"excludeTurns\":true,\"initialTurnsPage\":{\"limit\":5,\"itemsView\":\"full\",\"sortDirection\":\"desc\"},\"config\":{\"features.request_permissions_tool\":true}}");
            // The rollout file lives under Workspace. Tests build guards from this exact string,
            // or from an equivalent spelling of it.
            resume["path"] = Path.Combine(Workspace, "sessions", "synthetic-rollout.jsonl");
            resume["cwd"] = Workspace;
            return resume;
        }
        /// <summary>
        /// Gives each test to the caller as a name plus a body. The bodies share only static
        /// fixtures, and each builds its own guards, so no guard state carries over between tests.
        /// </summary>
        public static void Register(Action<string, Action> test) {
            // Checks path canonicalization and how resume uses it. Equivalent spellings of one
            // local file must give the same result. Relative, remote, device or ambiguous
            // spellings must raise IOException. A guard that captured the rollout path must admit
            // only that physical file.
            test("Continuation rollout binds only equivalent ordinary and verbatim local drive files", () => {
                string original = Path.Combine(Path.GetTempPath(), "continuation-path-fixture", "rollout.jsonl");
                // Two backslashes followed by a question mark and a backslash form the verbatim
                // prefix.
                string verbatim = new string('\\', 2) + "?\\";
                string canonical = ContinuationAdmission.CanonicalRolloutPath(original);
                // Both the verbatim-prefixed spelling and the forward-slash spelling must reduce
                // to the plain canonical string.
                Check(ContinuationAdmission.CanonicalRolloutPath(verbatim + original) == canonical
                    && ContinuationAdmission.CanonicalRolloutPath(original.Replace('\\', '/')) == canonical,
                    "Equivalent local-drive rollout spellings did not share the original binding.");
                // A drive root, six 60-character folders and the file name give a long path. On a
                // three-character root such as C:\ the length is 3 + 365 + 14 = 382. The verbatim
                // form must come back unchanged instead of being cut to the legacy limit.
                string longPath = Path.GetPathRoot(original) + string.Join("\\",
                    Enumerable.Repeat(new string('a', 60), 6)) + "\\rollout.jsonl";
                Check(longPath.Length > 260 && ContinuationAdmission.CanonicalRolloutPath(verbatim + longPath) == longPath,
                    "Canonicalizing an already bounded absolute rollout used legacy MAX_PATH parsing.");
                // The first two characters are the drive letter and colon of the temp path, such
                // as C:, so every case uses a real local drive.
                string root = original.Substring(0, 2);
                string separator = "\\";
                // Every spelling below must raise IOException. They cover drive-relative and
                // root-relative forms, plain and verbatim UNC shares, device and object-manager
                // prefixes, and verbatim forms that are relative, use forward slashes or contain a
                // question mark. They also cover dot and dot-dot segments, doubled or trailing
                // separators, names with trailing dots or spaces, stream suffixes, reserved device
                // names including a superscript-digit variant, and wildcards.
                foreach (string ambiguous in new[] {
                    root + "relative.jsonl", separator + "root-relative.jsonl",
                    new string('\\', 2) + string.Join(separator, new[] { "server", "share", "rollout.jsonl" }),
                    verbatim + string.Join(separator, new[] { "UNC", "server", "share", "rollout.jsonl" }),
                    new string('\\', 2) + "." + separator + root + separator + "rollout.jsonl",
                    separator + "??" + separator + root + separator + "rollout.jsonl",
                    verbatim + root + "relative.jsonl",
                    verbatim + root + "/fixture/rollout.jsonl",
                    verbatim + root + "?fixture" + separator + "rollout.jsonl",
                    root + separator + string.Join(separator, new[] { "fixture", ".", "rollout.jsonl" }),
                    root + separator + string.Join(separator, new[] { "fixture", "..", "rollout.jsonl" }),
                    root + separator + "fixture" + separator + separator + "rollout.jsonl",
                    root + separator + "fixture" + separator,
                    root + separator + "fixture." + separator + "rollout.jsonl",
                    root + separator + "fixture " + separator + "rollout.jsonl",
                    root + separator + "fixture" + separator + "rollout.jsonl:stream",
                    root + separator + "CON" + separator + "rollout.jsonl",
                    root + separator + "fixture" + separator + "NUL.jsonl",
                    root + separator + "COM1.txt" + separator + "rollout.jsonl",
                    root + separator + "LPT9" + separator + "rollout.jsonl",
                    root + separator + "CONIN$" + separator + "rollout.jsonl",
                    root + separator + "COM¹" + separator + "rollout.jsonl",
                    root + separator + "fixture" + separator + "rollout?.jsonl" }) {
                    // Only IOException counts as a rejection. Any other exception type escapes the
                    // loop and fails the test.
                    bool rejected = false;
                    try { ContinuationAdmission.CanonicalRolloutPath(ambiguous); }
                    catch (IOException) { rejected = true; }
                    // One failing spelling stops the loop, so later spellings are only checked
                    // once earlier ones are rejected.
                    Check(rejected, "An ambiguous, device, remote or relative rollout spelling was accepted.");
                }
                // The guard captured the plain path, but the resume names the file in verbatim
                // form. The test expects the two spellings to match.
                var resume = ColdResume();
                resume["path"] = verbatim + original;
                // The nine-argument constructor also captures the provider, the runtime roots
                // (empty here) and the rollout path.
                var guard = new ContinuationAdmission("synthetic-thread", "synthetic-operation",
                    "synthetic-model", "medium", Policy, Workspace, "synthetic-provider", new string[0], original);
                Check(guard.ShouldAllow("thread/resume", resume),
                    "The actual frontend could not cold-resume its captured verbatim local rollout.");
                // A sibling file in the same folder, written in the same verbatim form, must be
                // refused, so the binding is to the file and not to the folder or the prefix.
                resume["path"] = verbatim + Path.Combine(Path.GetDirectoryName(original), "different-rollout.jsonl");
                Check(!guard.ShouldAllow("thread/resume", resume),
                    "An equivalent namespace admitted a different physical rollout.");
            });
            // Runs the observed frontend shape with both feature polarities. The baseline must
            // leave out the effort override, and the permission default must not change the
            // projection. Each single change must be refused without using the permit, a cold
            // resume with no effort must still pass, and each guard admits exactly one local turn
            // at low effort.
            test("Actual native frontend 39-tool five-boolean and effort-override shape preserves every setting through one local continuation", () => {
                foreach (bool featureValue in new[] { false, true }) {
                    var raw = ObservedFrontendResume(featureValue);
                    // Baseline pipeline: project the raw resume into capability JSON, then bind
                    // the local environment and workspace. The guards below compare against the
                    // resulting string.
                    string captured = ContinuationAdmission.MergeFrontendEnvironment(
                        ContinuationAdmission.ProjectFrontendContext(raw, ManagedCommand), LocalEnvironment(), Workspace);
                    // The effort override must not appear in the captured text at all.
                    Check(!captured.Contains("model_reasoning_effort"),
                        "A duplicated model setting was persisted as an App capability.");
                    // Turning the permission-request feature on must project to the same text as
                    // the captured baseline once its environment binding is removed.
                    var defaultPermission = ObservedFrontendResume(featureValue);
                    ((Dictionary<string, object>)defaultPermission["config"])["features.request_permissions_tool"] = true;
                    Check(ContinuationAdmission.ProjectFrontendContext(defaultPermission, ManagedCommand)
                        == ContinuationAdmission.FrontendBaseContextJson(captured),
                        "The exact ten-key pinned raw configuration was rejected or changed capability semantics.");
                    // Fourteen cases: the five feature flips plus nine named changes. Each case
                    // gets a fresh guard, so a pass in one case cannot affect the next.
                    foreach (string delta in AppFeatureKeys.Concat(new[] { "wrong-type", "unknown-feature",
                        "missing-feature", "additional-tool", "instructions", "effort-change",
                        "effort-type", "effort-null", "effort-unknown" })) {
                        // The eleven-argument form also captures the frontend baseline and the
                        // managed-command predicate. Effort is low to match the observed override,
                        // and the rollout path is the one ColdResume produced.
                        var guard = new ContinuationAdmission("synthetic-thread", "synthetic-operation",
                            "synthetic-model", "low", Policy, Workspace, "synthetic-provider", new[] { Workspace },
                            (string)raw["path"], captured, ManagedCommand);
                        var resume = ObservedFrontendResume(featureValue);
                        var config = (Dictionary<string, object>)resume["config"];
                        // Only one branch matches per iteration, so each resume differs from the
                        // observed shape in exactly one way.
                        if (AppFeatureKeys.Contains(delta)) config[delta] = !featureValue;
                        if (delta == "wrong-type") config[AppFeatureKeys[0]] = featureValue ? "true" : "false";
                        if (delta == "unknown-feature") config["features.unknown_capability"] = true;
                        if (delta == "missing-feature") config.Remove(AppFeatureKeys[0]);
                        if (delta == "additional-tool") config["plugins.codex-app-tools@openai-bundled.mcp_servers.codex_app.enabled_tools"] =
                            ((string[])config["plugins.codex-app-tools@openai-bundled.mcp_servers.codex_app.enabled_tools"]).Concat(new[] { "additional_tool" }).ToArray();
                        if (delta == "instructions") resume["developerInstructions"] = new string('h', 6581);
                        if (delta == "effort-change") config["model_reasoning_effort"] = "high";
                        if (delta == "effort-type") config["model_reasoning_effort"] = true;
                        if (delta == "effort-null") config["model_reasoning_effort"] = null;
                        if (delta == "effort-unknown") config["model_reasoning_effort"] = "unrecognized";
                        // The refusal must leave WasClaimed false, and the unmodified shape must
                        // still pass afterwards. Together these show that a rejection does not
                        // change the guard.
                        Check(!guard.ShouldAllow("thread/resume", resume) && !guard.WasClaimed
                            && guard.ShouldAllow("thread/resume", ObservedFrontendResume(featureValue)),
                            "The real frontend shape changed " + delta + " or consumed the reserved send.");
                        // A cold hydration without the effort key must pass, because the guard
                        // already holds low effort from construction.
                        var coldResume = ObservedFrontendResume(featureValue);
                        ((Dictionary<string, object>)coldResume["config"]).Remove("model_reasoning_effort");
                        Check(guard.ShouldAllow("thread/resume", coldResume) && !guard.WasClaimed,
                            "Cold hydration could not inherit the separately verified captured effort.");
                        // The turn sends low effort, the local environment and the Workspace root,
                        // matching everything the guard captured.
                        var request = Request("synthetic-operation");
                        request["effort"] = "low";
                        request["environments"] = LocalEnvironment();
                        request["runtimeWorkspaceRoots"] = new[] { Workspace };
                        // The first call uses the permit, so the identical second call must be
                        // refused.
                        Check(guard.ShouldAllow("turn/start", request) && !guard.ShouldAllow("turn/start", request),
                            "The exact observed capability context rejected or replayed its continuation.");
                    }
                    // Non-boolean values for a pinned feature must make projection throw: null,
                    // zero, a string, an empty object and an empty array. Any exception type
                    // counts.
                    foreach (object value in new object[] { null, 0, "true", new Dictionary<string, object>(), new object[0] }) {
                        var candidate = ObservedFrontendResume(featureValue);
                        ((Dictionary<string, object>)candidate["config"])[AppFeatureKeys[0]] = value;
                        bool rejected = false;
                        try { ContinuationAdmission.ProjectFrontendContext(candidate, ManagedCommand); }
                        catch { rejected = true; }
                        Check(rejected, "A non-boolean pinned feature value was accepted into the source baseline.");
                    }
                    // Effort values that are not recognised strings must also make projection
                    // throw. These are a boolean, zero, an unknown string and empty containers.
                    foreach (object value in new object[] { true, 0, "unrecognized", new Dictionary<string, object>(),
                        new object[0] }) {
                        var candidate = ObservedFrontendResume(featureValue);
                        ((Dictionary<string, object>)candidate["config"])["model_reasoning_effort"] = value;
                        bool rejected = false;
                        try { ContinuationAdmission.ProjectFrontendContext(candidate, ManagedCommand); }
                        catch { rejected = true; }
                        Check(rejected, "An unbounded or ambiguous effort override was accepted into the source baseline.");
                    }
                    // Minimal version-1 context JSON with nothing but an effort key. Validating
                    // the stored schema must refuse it even when it never went through projection.
                    var injected = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                        "{\"config\":{},\"developerInstructions\":null,\"environments\":[],\"version\":1}");
                    ((Dictionary<string, object>)injected["config"])["model_reasoning_effort"] = "low";
                    bool schemaRejected = false;
                    try { ContinuationAdmission.ValidateFrontendContextJson(
                        new JavaScriptSerializer().Serialize(injected)); }
                    catch { schemaRejected = true; }
                    Check(schemaRejected, "A model effort override was injected into the durable capability schema.");
                }
            });
            // getAuthStatus counts as a read. Missing flags, includeToken true or false with
            // refreshToken false, and includeToken alone all pass without claiming. A refresh,
            // non-boolean or null flags, and an extra accountId are refused, and so is the same
            // name with a write suffix.
            test("Pinned legacy auth hydration permits token reads without refresh state changes or unknown parameters", () => {
                var guard = Guard("synthetic-operation");
                foreach (var request in new[] { new Dictionary<string, object>(),
                    new Dictionary<string, object> { { "includeToken", false }, { "refreshToken", false } },
                    new Dictionary<string, object> { { "includeToken", true }, { "refreshToken", false } },
                    new Dictionary<string, object> { { "includeToken", true } } }) {
                    // WasClaimed is checked after every read, so even one auth call that used the
                    // permit would fail the test.
                    Check(guard.ShouldAllow("getAuthStatus", request) && !guard.WasClaimed,
                        "The pinned App's readonly auth hydration was blocked.");
                }
                foreach (var request in new[] { new Dictionary<string, object> { { "refreshToken", true } },
                    new Dictionary<string, object> { { "includeToken", "true" } },
                    new Dictionary<string, object> { { "includeToken", null } },
                    new Dictionary<string, object> { { "refreshToken", 0 } },
                    new Dictionary<string, object> { { "includeToken", true }, { "accountId", "different-account" } } }) {
                    Check(!guard.ShouldAllow("getAuthStatus", request) && !guard.WasClaimed,
                        "Auth refresh or an unsupported legacy auth override was admitted.");
                }
                Check(!guard.ShouldAllow("getAuthStatus/write", new Dictionary<string, object>()),
                    "A legacy auth mutation inherited readonly permission.");
            });
            // Projection must drop the raw instructions and command path, yet keep the
            // verifiedManagedApp and sha256 markers. It must also pass strict validation unchanged
            // and come back intact after being merged with the local environment.
            test("Frontend capabilities and instruction digest retain semantics without raw instructions commands or credentials", () => {
                var frontend = FrontendResume();
                string projected = ContinuationAdmission.ProjectFrontendContext(frontend, ManagedCommand);
                Check(!projected.Contains("Synthetic application guidance") && !projected.Contains("synthetic-managed-app.exe")
                    && projected.Contains("verifiedManagedApp") && projected.Contains("sha256"),
                    "The frontend summary retained raw instructions or command paths.");
                // Validation returns its input when the input conforms, so equality here means the
                // text was neither rejected nor rewritten.
                Check(projected == ContinuationAdmission.ValidateFrontendContextJson(projected),
                    "A frontend projection did not satisfy its strict durable schema.");
                string admitted = ContinuationAdmission.MergeFrontendEnvironment(projected, LocalEnvironment(), Workspace);
                // FrontendBaseContextJson removes the environment binding again, so the original
                // projection must come back while the merged text still mentions local.
                Check(ContinuationAdmission.FrontendBaseContextJson(admitted) == projected && admitted.Contains("local"),
                    "Local environment binding changed the source capability baseline.");
                ((Dictionary<string, object>)frontend["config"])["features.request_permissions_tool"] = true;
                Check(ContinuationAdmission.ProjectFrontendContext(frontend, ManagedCommand) == projected,
                    "A safe permission-request hydration default changed effective capability semantics.");
            });
            // Each guard is built from the merged baseline with no rollout path. One changed
            // aspect of the resume must be refused without claiming, after which the original
            // resume and a local turn pass once. A second loop sends turns with missing or altered
            // environments, and all of them are refused.
            test("Restored frontend must preserve every tool flag and instruction digest and send the exact captured local environment", () => {
                string baseline = ContinuationAdmission.MergeFrontendEnvironment(
                    ContinuationAdmission.ProjectFrontendContext(FrontendResume(), ManagedCommand), LocalEnvironment(), Workspace);
                // The seven deltas change the instructions, the tool list, one page flag, the
                // managed server's enabled flag or command, an extra config key, or a remote
                // environment.
                foreach (string delta in new[] { "instruction", "enabled-tool", "pages-flag", "active-cua", "command", "unknown-config", "remote-environment" }) {
                    var guard = new ContinuationAdmission("synthetic-thread", "synthetic-operation", "synthetic-model",
                        "medium", Policy, Workspace, "synthetic-provider", new[] { Workspace }, null, baseline, ManagedCommand);
                    var resume = FrontendResume();
                    var config = (Dictionary<string, object>)resume["config"];
                    if (delta == "instruction") resume["developerInstructions"] = "A different application instruction.";
                    if (delta == "enabled-tool") config["plugins.codex-app-tools@openai-bundled.mcp_servers.codex_app.enabled_tools"] =
                        new[] { "read_thread", "list_threads", "send_message_to_thread", "additional_tool" };
                    if (delta == "pages-flag") ((Dictionary<string, object>)((Dictionary<string, object>)config["apps.connector_openai_pages.tools"])["chatgpt_space.inspect_artifact"])["enabled"] = true;
                    if (delta == "active-cua") ((Dictionary<string, object>)config["mcp_servers.cua_repl"])["enabled"] = true;
                    if (delta == "command") ((Dictionary<string, object>)config["mcp_servers.cua_repl"])["command"] = "another-command.exe";
                    // An extra MCP server entry is a config key that the baseline does not
                    // contain.
                    if (delta == "unknown-config") config["mcp_servers.remote"] = new Dictionary<string, object> { { "url", "https://example.invalid/mcp" } };
                    if (delta == "remote-environment") resume["environments"] = new object[] { new Dictionary<string, object> { { "environmentId", "remote" }, { "cwd", Workspace } } };
                    Check(!guard.ShouldAllow("thread/resume", resume) && !guard.WasClaimed
                        && guard.ShouldAllow("thread/resume", FrontendResume()),
                        "A changed " + delta + " frontend was admitted or consumed the send permit.");
                    var request = Request("synthetic-operation");
                    request["environments"] = LocalEnvironment();
                    // Turn/start carries the captured local environment and is admitted only once
                    // per guard.
                    Check(guard.ShouldAllow("turn/start", request) && !guard.ShouldAllow("turn/start", request),
                        "The captured local continuation was rejected or replayed.");
                }
                // Environments are null, empty, a local entry with another cwd, an entry without
                // roots, or an entry with null roots. The guard must not fill in any of these from
                // its baseline.
                foreach (object environments in new object[] { null, new object[0],
                    new object[] { new Dictionary<string, object> { { "environmentId", "local" }, { "cwd", Workspace + "-other" },
                        { "runtimeWorkspaceRoots", new[] { Workspace } } } },
                    new object[] { new Dictionary<string, object> { { "environmentId", "local" }, { "cwd", Workspace } } },
                    new object[] { new Dictionary<string, object> { { "environmentId", "local" }, { "cwd", Workspace },
                        { "runtimeWorkspaceRoots", null } } } }) {
                    var guard = new ContinuationAdmission("synthetic-thread", "synthetic-operation", "synthetic-model",
                        "medium", Policy, Workspace, "synthetic-provider", new[] { Workspace }, null, baseline, ManagedCommand);
                    var request = Request("synthetic-operation");
                    request["environments"] = environments;
                    // Each of these is refused on a fresh guard and leaves the permit unused.
                    Check(!guard.ShouldAllow("turn/start", request) && !guard.WasClaimed,
                        "A missing or changed captured local environment was silently normalized away.");
                }
            });
            // Projection must throw for an enabled managed server, added args, env or url fields,
            // an unknown config key, an approval field on a page tool, a duplicated tool name, or
            // non-string instructions. Merging must throw for an environment that has a command
            // field or missing or null roots.
            test("Frontend projection refuses unknown configuration active MCP credentials and unbound environment fields", () => {
                foreach (string mutation in new[] { "active", "args", "env", "url", "unknown",
                    "approval", "duplicate-tools", "instruction-type" }) {
                    var frontend = FrontendResume();
                    var config = (Dictionary<string, object>)frontend["config"];
                    var cua = (Dictionary<string, object>)config["mcp_servers.cua_repl"];
                    if (mutation == "active") cua["enabled"] = true;
                    if (mutation == "args") cua["args"] = new[] { "unexpected" };
                    if (mutation == "env") cua["env"] = new Dictionary<string, object> { { "UNEXPECTED", "value" } };
                    if (mutation == "url") cua["url"] = "http://127.0.0.1:12345/mcp";
                    if (mutation == "unknown") config["instructions"] = "unexpected";
                    if (mutation == "approval") ((Dictionary<string, object>)((Dictionary<string, object>)config["apps.connector_openai_pages.tools"])["chatgpt_space.inspect_artifact"])["approval"] = "never";
                    if (mutation == "duplicate-tools") config["plugins.codex-app-tools@openai-bundled.mcp_servers.codex_app.enabled_tools"] = new[] { "read_thread", "read_thread" };
                    if (mutation == "instruction-type") frontend["developerInstructions"] = new Dictionary<string, object>();
                    bool rejected = false;
                    try { ContinuationAdmission.ProjectFrontendContext(frontend, ManagedCommand); }
                    catch { rejected = true; }
                    Check(rejected, "Unsupported frontend " + mutation + " configuration was projected as safe.");
                }
                foreach (string mutation in new[] { "command", "missing-roots", "null-roots" }) {
                    var environments = LocalEnvironment();
                    var environment = (Dictionary<string, object>)environments[0];
                    if (mutation == "command") environment["command"] = "unexpected";
                    if (mutation == "missing-roots") environment.Remove("runtimeWorkspaceRoots");
                    if (mutation == "null-roots") environment["runtimeWorkspaceRoots"] = null;
                    bool rejected = false;
                    // Empty version-1 context JSON keeps this check on environment validation
                    // alone, with no capability data involved.
                    try { ContinuationAdmission.MergeFrontendEnvironment(
                        "{\"config\":{},\"developerInstructions\":null,\"environments\":[],\"version\":1}",
                        environments, Workspace); }
                    catch { rejected = true; }
                    Check(rejected, "Unknown or ambiguous " + mutation + " environment output was accepted.");
                }
            });
            // Each guard captures ColdResume's rollout path and no roots. The resume must be
            // refused without claiming if it changes the path, supplies history, replaces or
            // extends config, sets the permission feature false or to an object, replaces or
            // extends the turns page, or changes personality. The original still passes
            // afterwards.
            test("Actual pinned cold-resume history path personality and page metadata hydrate only the captured rollout", () => {
                foreach (string mutation in new[] { "path", "history", "config", "config-extra",
                    "config-false", "config-object", "page-type", "page-override", "personality" }) {
                    var resume = ColdResume();
                    string rollout = (string)resume["path"];
                    var guard = new ContinuationAdmission("synthetic-thread", "synthetic-operation",
                        "synthetic-model", "medium", Policy, Workspace, "synthetic-provider",
                        new string[0], rollout);
                    if (mutation == "path") resume["path"] = Path.Combine(Workspace, "another-rollout.jsonl");
                    if (mutation == "history") resume["history"] = new object[0];
                    // Replacing config with a full-access sandbox setting must be refused just
                    // like the smaller config edits below it.
                    if (mutation == "config") resume["config"] = new Dictionary<string, object> { { "sandbox_mode", "danger-full-access" } };
                    if (mutation == "config-extra") ((Dictionary<string, object>)resume["config"])["developer_instructions"] = "unexpected";
                    if (mutation == "config-false") ((Dictionary<string, object>)resume["config"])["features.request_permissions_tool"] = false;
                    if (mutation == "config-object") ((Dictionary<string, object>)resume["config"])["features.request_permissions_tool"] = new Dictionary<string, object>();
                    if (mutation == "page-type") resume["initialTurnsPage"] = 5;
                    if (mutation == "page-override") ((Dictionary<string, object>)resume["initialTurnsPage"])["history"] = new object[0];
                    if (mutation == "personality") resume["personality"] = "unexpected instructions";
                    Check(!guard.ShouldAllow("thread/resume", resume) && !guard.WasClaimed
                        && guard.ShouldAllow("thread/resume", ColdResume()),
                        "Cold resume " + mutation + " passed or blocked the captured request.");
                }
            });
            // Checks a read-only guard with the temp folder as cwd and one captured visualization
            // root. Resume accepts only the captured root set, and turns are refused when they
            // change roots, the sandbox or the profile.
            test("Read-only continuation accepts only its captured runtime and visualization roots without changing sandbox policy", () => {
                string visualRoot = Path.Combine(Path.GetTempPath(), "continuation-synthetic-visualizations", "synthetic-thread");
                var guard = new ContinuationAdmission("synthetic-thread", "synthetic-operation",
                    "synthetic-model", "medium", Policy, Path.GetTempPath(), "synthetic-provider", new[] { visualRoot });
                // Repeating exactly the captured root passes, and a sibling root differing only by
                // suffix is refused.
                Check(guard.ShouldAllow("thread/resume", new Dictionary<string, object> { { "threadId", "synthetic-thread" },
                        { "runtimeWorkspaceRoots", new[] { visualRoot } } })
                    && !guard.ShouldAllow("thread/resume", new Dictionary<string, object> { { "threadId", "synthetic-thread" },
                        { "runtimeWorkspaceRoots", new[] { visualRoot + "-another" } } }),
                    "Hydration changed the captured runtime root set.");
                // Each mutation uses a fresh guard. The turn starts with both roots and then takes
                // one change: a foreign root, a relative root, a full-access inline sandbox with
                // the profile cleared, or the workspace profile.
                foreach (string mutation in new[] { "new-root", "new-sandbox", "new-profile", "relative-root" }) {
                    var readOnly = new ContinuationAdmission("synthetic-thread", "synthetic-operation",
                        "synthetic-model", "medium", Policy, Path.GetTempPath(), "synthetic-provider", new[] { visualRoot });
                    var request = Request("synthetic-operation");
                    request["runtimeWorkspaceRoots"] = new[] { Path.GetTempPath(), visualRoot };
                    if (mutation == "new-root") request["runtimeWorkspaceRoots"] = new[] { visualRoot + "-another" };
                    if (mutation == "relative-root") request["runtimeWorkspaceRoots"] = new[] { "relative-root" };
                    if (mutation == "new-sandbox") { request["permissions"] = null;
                        request["sandboxPolicy"] = new Dictionary<string, object> { { "type", "dangerFullAccess" } }; }
                    if (mutation == "new-profile") request["permissions"] = ":workspace";
                    Check(!readOnly.ShouldAllow("turn/start", request) && !readOnly.WasClaimed,
                        "A captured read-only " + mutation + " override passed admission.");
                    // The captured pair, visualization root first and temp path second, is
                    // admitted once and refused when repeated on the same guard.
                    var captured = Request("synthetic-operation");
                    captured["runtimeWorkspaceRoots"] = new[] { visualRoot, Path.GetTempPath() };
                    Check(readOnly.ShouldAllow("turn/start", captured) && !readOnly.ShouldAllow("turn/start", captured),
                        "The original read-only visualization context was rejected or replayed.");
                }
            });
            // For both policy forms, a guard built from WorkspacePolicy must admit the matching
            // NormalizedRequest once, set WasClaimed, and refuse the identical request afterwards.
            // The time and Git context entries therefore do not block the send.
            test("Pinned desktop normalization preserves captured explicit policy and one continuation through safe time and Git metadata", () => {
                foreach (bool named in new[] { false, true }) {
                    var guard = new ContinuationAdmission("synthetic-thread", "synthetic-operation", "synthetic-model",
                        "medium", WorkspacePolicy(named), Workspace);
                    var request = NormalizedRequest(named);
                    Check(guard.ShouldAllow("turn/start", request) && guard.WasClaimed
                        && !guard.ShouldAllow("turn/start", request),
                        "The exact pinned normalized desktop wire was rejected or replayed.");
                }
            });
            // Named policy only. Each case changes one field of a fresh normalized request and
            // expects a refusal without claiming, after which an untouched request still passes.
            test("Normalized desktop defaults never permit missing policy extra roots arbitrary context or privilege overrides", () => {
                foreach (string mutation in new[] { "null-policy", "missing-profile", "runtime-root",
                    "unknown-metadata", "unknown-context", "git-binding", "git-instructions",
                    "time-context", "collaboration",
                    "tier", "environment", "unknown-field",
                    "multi-agent" }) {
                    var guard = new ContinuationAdmission("synthetic-thread", "synthetic-operation", "synthetic-model",
                        "medium", WorkspacePolicy(true), Workspace);
                    var request = NormalizedRequest(true);
                    var context = (Dictionary<string, object>)request["additionalContext"];
                    if (mutation == "null-policy") request["approvalPolicy"] = null;
                    if (mutation == "missing-profile") request["permissions"] = null;
                    if (mutation == "runtime-root") request["runtimeWorkspaceRoots"] = new[] { Path.Combine(Workspace, "new-root") };
                    if (mutation == "unknown-metadata") ((Dictionary<string, object>)request["responsesapiClientMetadata"])["instructions"] = "unexpected";
                    if (mutation == "unknown-context") context["unexpected_context"] = new Dictionary<string, object> { { "kind", "application" }, { "value", "unexpected" } };
                    // The Git block here names a different operation id. The next case keeps the
                    // id but adds an instruction field inside the escaped JSON.
                    if (mutation == "git-binding") ((Dictionary<string, object>)context["codex_git_state"])["value"] = GitContext("different-operation", false);
                    if (mutation == "git-instructions") ((Dictionary<string, object>)context["codex_git_state"])["value"] = GitContext("synthetic-operation", true);
                    // The time context keeps its kind but gets different text, so its value is
                    // compared as well as its key.
                    if (mutation == "time-context") ((Dictionary<string, object>)context["codex_apps_client_time_context"])["value"] = "unexpected instructions";
                    if (mutation == "collaboration") request["collaborationMode"] = new Dictionary<string, object> { { "mode", "default" } };
                    if (mutation == "tier") request["serviceTier"] = "priority";
                    if (mutation == "environment") request["environments"] = new object[] { new Dictionary<string, object> { { "environmentId", "remote" } } };
                    if (mutation == "unknown-field") request["developerInstructions"] = "unexpected";
                    if (mutation == "multi-agent") request["multiAgentMode"] = "automatic";
                    Check(!guard.ShouldAllow("turn/start", request) && !guard.WasClaimed
                        && guard.ShouldAllow("turn/start", NormalizedRequest(true)),
                        "The normalized " + mutation + " override passed or consumed the valid send permit.");
                }
            });
            // Startup reads with empty parameters pass, and so does a plain resume of the target
            // thread with excludeTurns. A turn/start or turn/steer for another operation id is
            // refused and leaves the permit unused.
            test("Continuation admission allows read-only initialization and hydration while blocking unrelated new turns", () => {
                var guard = Guard("synthetic-operation");
                foreach (string method in new[] { "initialize", "initialized", "account/read",
                    "thread/read", "thread/loaded/list", "model/list" }) {
                    Check(guard.ShouldAllow(method, new Dictionary<string, object>()),
                        "Read-only startup or hydration was blocked.");
                }
                Check(guard.ShouldAllow("thread/resume", new Dictionary<string, object> { { "threadId", "synthetic-thread" },
                        { "excludeTurns", true } }),
                    "Plain target-thread hydration was blocked.");
                // Both methods are refused for a manual id while the guard is armed, so a manual
                // turn cannot run before the reserved continuation.
                Check(!guard.ShouldAllow("turn/start", Request("manual-message"))
                    && !guard.ShouldAllow("turn/steer", Request("manual-message")) && !guard.WasClaimed,
                    "An unrelated frontend turn raced the reserved continuation.");
            });
            // Each readiness or listing method must accept null and empty parameters but refuse
            // refreshToken or command options. plugin/installed also accepts absolute cwds with
            // plugin names, or both set to null. None of these calls claims the permit, and the
            // reserved turn is then admitted once.
            test("Actual desktop hydration may list presets installed plugins and credential-free readiness without claiming a send", () => {
                var guard = Guard("synthetic-operation");
                foreach (string method in new[] { "collaborationMode/list", "account/gatewayOAuth/read",
                    "remoteControl/status/read", "windowsSandbox/readiness", "plugin/installed" }) {
                    Check(guard.ShouldAllow(method, null) && guard.ShouldAllow(method, new Dictionary<string, object>()),
                        "A parameterless " + method + " startup read was rejected.");
                    Check(!guard.ShouldAllow(method, new Dictionary<string, object> { { "refreshToken", true } })
                        && !guard.ShouldAllow(method, new Dictionary<string, object> { { "command", "unexpected" } }),
                        "A startup read accepted mutation options.");
                }
                Check(guard.ShouldAllow("plugin/installed", new Dictionary<string, object> {
                        { "cwds", new[] { Workspace } }, { "installSuggestionPluginNames", new[] { "synthetic-plugin" } } }),
                    "A schema-valid local installed-plugin listing was rejected.");
                Check(guard.ShouldAllow("plugin/installed", new Dictionary<string, object> {
                        { "cwds", null }, { "installSuggestionPluginNames", null } }),
                    "Null optional list fields were rejected.");
                // Checking WasClaimed first and then sending the turn twice shows the reads
                // neither used nor reset the permit.
                Check(!guard.WasClaimed && guard.ShouldAllow("turn/start", Request("synthetic-operation"))
                    && !guard.ShouldAllow("turn/start", Request("synthetic-operation")),
                    "Readiness checks consumed or reset the one continuation permit.");
            });
            // Neighbouring methods such as login, logout, cancel, remote-control toggles, sandbox
            // setup, and plugin install or uninstall are refused. The malformed plugin/installed
            // parameters must be refused too, and the permit must remain unused afterwards.
            test("Desktop startup reads reject unknown options malformed discovery and neighboring mutating methods", () => {
                var guard = Guard("synthetic-operation");
                foreach (string method in new[] { "account/gatewayOAuth/login", "account/gatewayOAuth/cancel",
                    "account/login/start", "account/logout", "remoteControl/enable",
                    "remoteControl/disable", "windowsSandbox/setupStart",
                    "plugin/install", "plugin/uninstall" }) {
                    Check(!guard.ShouldAllow(method, new Dictionary<string, object>()),
                        "A neighboring " + method + " mutation was admitted.");
                }
                // The malformed cases cover a non-array cwds, a numeric entry, relative, URL and
                // UNC paths, 65 cwds, non-array or null names, a name with a newline, 257 names, a
                // 257-character name, and a config object.
                foreach (var malformed in new[] { new Dictionary<string, object> { { "cwds", "not-an-array" } },
                    new Dictionary<string, object> { { "cwds", new object[] { 1 } } },
                    new Dictionary<string, object> { { "cwds", new[] { "relative-root" } } },
                    new Dictionary<string, object> { { "cwds", new[] { "https://unexpected.invalid/" } } },
                    new Dictionary<string, object> { { "cwds", new[] { new string('\\', 2) + string.Join(Path.DirectorySeparatorChar.ToString(), new[] { "unexpected", "share" }) } } },
                    new Dictionary<string, object> { { "cwds", Enumerable.Range(0, 65).Select(i => Workspace + i).ToArray() } },
                    new Dictionary<string, object> { { "installSuggestionPluginNames", true } },
                    new Dictionary<string, object> { { "installSuggestionPluginNames", new object[] { null } } },
                    new Dictionary<string, object> { { "installSuggestionPluginNames", new[] { "unexpected\nname" } } },
                    new Dictionary<string, object> { { "installSuggestionPluginNames", Enumerable.Repeat("synthetic", 257).ToArray() } },
                    new Dictionary<string, object> { { "installSuggestionPluginNames", new[] { new string('x', 257) } } },
                    new Dictionary<string, object> { { "config", new Dictionary<string, object> { { "enabled", true } } } } }) {
                    Check(!guard.ShouldAllow("plugin/installed", malformed),
                        "Malformed installed-plugin discovery passed the barrier.");
                }
                Check(!guard.WasClaimed && guard.ShouldAllow("turn/start", Request("synthetic-operation")),
                    "Rejected startup mutations consumed the valid send.");
            });
            // Eight tasks wait on one event so their calls start together. The counter is
            // incremented with Interlocked so it is exact, and exactly one admission is expected.
            test("Concurrent identical continuation requests have exactly one backend admission", () => {
                var guard = Guard("synthetic-operation");
                int admitted = 0;
                using (var start = new ManualResetEvent(false)) {
                    var tasks = Enumerable.Range(0, 8).Select(index => Task.Run(() => {
                        start.WaitOne();
                        if (guard.ShouldAllow("turn/start", Request("synthetic-operation")))
                            Interlocked.Increment(ref admitted);
                    })).ToArray();
                    // Setting the event releases all eight tasks at once, after every task has
                    // been created.
                    start.Set();
                    // Waits at most ten seconds, so a hang fails the test instead of blocking the
                    // runner.
                    Check(Task.WaitAll(tasks, 10000), "Concurrent admission did not finish.");
                }
                Check(admitted == 1 && guard.WasClaimed, "A continuation was admitted more than once.");
            });
            // Each case changes one field: the thread, the text (which also drops text_elements),
            // the profile, the approval policy, the model, the cwd, an extra toolOutput, or a
            // sandboxPolicy alongside the profile. The bad turn is refused without claiming, and
            // the correct request then passes on the same guard.
            test("Invalid continuation thread text permissions and model do not consume the correct send permit", () => {
                foreach (var mutation in new[] { "thread", "text", "permissions", "approval", "model", "cwd", "toolOutput", "dual-policy" }) {
                    var guard = Guard("synthetic-operation");
                    var request = Request("synthetic-operation");
                    if (mutation == "thread") request["threadId"] = "different-thread";
                    if (mutation == "text") request["input"] = new object[] { new Dictionary<string, object> {
                            { "type", "text" }, { "text", "different text" } } };
                    if (mutation == "permissions") request["permissions"] = ":full-access";
                    if (mutation == "approval") request["approvalPolicy"] = "never";
                    if (mutation == "model") request["model"] = "different-model";
                    if (mutation == "cwd") request["cwd"] = Path.Combine(Path.GetTempPath(), "different-work");
                    // The value is an anonymous object rather than a dictionary.
                    if (mutation == "toolOutput") request["toolOutput"] = new { name = "unexpected" };
                    if (mutation == "dual-policy") request["sandboxPolicy"] = new Dictionary<string, object> { { "type", "readOnly" }, { "networkAccess", false } };
                    Check(!guard.ShouldAllow("turn/start", request) && !guard.WasClaimed,
                        "An invalid " + mutation + " request consumed or passed admission.");
                    Check(guard.ShouldAllow("turn/start", Request("synthetic-operation")),
                        "A rejected request consumed the valid continuation permit.");
                }
            });
            // Whether or not the reserved turn was already admitted, Cancel with its id must
            // disarm the guard. Afterwards the reserved operation is refused for good, while a
            // turn with a new id passes.
            test("Released or cancelled continuation admission allows manual work but permanently rejects the reserved operation", () => {
                foreach (bool admitted in new[] { false, true }) {
                    var guard = Guard("synthetic-operation");
                    if (admitted) Check(guard.ShouldAllow("turn/start", Request("synthetic-operation")),
                        "Original admission failed.");
                    guard.Cancel("synthetic-operation");
                    Check(!guard.IsArmed && !guard.ShouldAllow("turn/start", Request("synthetic-operation"))
                        && guard.ShouldAllow("turn/start", Request("manual-after-release")),
                        "Releasing a guard enabled a replay or blocked ordinary manual work.");
                }
            });
            // RecordAcceptedTurn throws IOException before any admission and leaves ObservedTurnId
            // null. After admission the same turn id may be recorded repeatedly, but a different
            // id throws and the first id is kept.
            test("Continuation acknowledgement must match the reserved admitted operation and remain stable", () => {
                var guard = Guard("synthetic-operation");
                bool rejected = false;
                try { guard.RecordAcceptedTurn("synthetic-operation", "new-turn"); }
                catch (IOException) { rejected = true; }
                Check(rejected && guard.ObservedTurnId == null, "An unadmitted turn became the receipt.");
                // The return value is ignored, because this call is needed only so that recording
                // becomes allowed.
                guard.ShouldAllow("turn/start", Request("synthetic-operation"));
                guard.RecordAcceptedTurn("synthetic-operation", "new-turn");
                // Recording the same id a second time must not throw.
                guard.RecordAcceptedTurn("synthetic-operation", "new-turn");
                rejected = false;
                try { guard.RecordAcceptedTurn("synthetic-operation", "different-turn"); }
                catch (IOException) { rejected = true; }
                Check(rejected && guard.ObservedTurnId == "new-turn",
                    "A different turn replaced the continuation receipt.");
            });
            // While armed, the guard must refuse auth, goal, thread creation and history edits,
            // configuration writes, command and process methods, and an unknown method, without
            // using the permit. After the reserved turn and Release, a login start passes.
            test("Armed continuation blocks auth goal history and configuration mutations including unknown methods", () => {
                var guard = Guard("synthetic-operation");
                foreach (string method in new[] { "account/login/start", "account/logout", "thread/goal/set", "thread/goal/clear",
                    "thread/start", "thread/fork", "thread/inject_items", "thread/revert", "thread/rollback",
                    "config/value/write", "config/batchWrite", "command/exec", "process/spawn",
                    "unknown/futureMutation" }) {
                    Check(!guard.ShouldAllow(method, new Dictionary<string, object>()),
                        "An armed " + method + " mutation was permitted.");
                }
                Check(guard.ShouldAllow("turn/start", Request("synthetic-operation")),
                    "Rejected mutations consumed the reserved send.");
                guard.Release();
                Check(guard.ShouldAllow("account/login/start", new Dictionary<string, object>()),
                    "Manual account operations did not recover after release.");
            });
            // Each resume override is refused without claiming: another thread, model or provider,
            // a full-access sandbox, history, a rollout path, instructions, or an unknown config
            // key. A resume that restates the captured settings explicitly is accepted.
            test("Armed target hydration accepts captured policy but rejects history instructions and privilege overrides", () => {
                foreach (string mutation in new[] { "thread", "model", "policy", "history", "path", "instructions", "configuration", "provider" }) {
                    var guard = Guard("synthetic-operation");
                    var request = new Dictionary<string, object> { { "threadId", "synthetic-thread" } };
                    if (mutation == "thread") request["threadId"] = "another-thread";
                    if (mutation == "model") request["model"] = "different-model";
                    if (mutation == "policy") request["sandbox"] = "danger-full-access";
                    if (mutation == "history") request["history"] = new object[0];
                    if (mutation == "path") request["path"] = Path.Combine(Path.GetTempPath(), "other-rollout");
                    if (mutation == "instructions") request["developerInstructions"] = "unexpected instructions";
                    if (mutation == "configuration") request["config"] = new Dictionary<string, object> { { "unrecognized_override", true } };
                    if (mutation == "provider") request["modelProvider"] = "unknown-provider";
                    Check(!guard.ShouldAllow("thread/resume", request) && !guard.WasClaimed,
                        "A hydration " + mutation + " override was permitted.");
                }
                // With a provider captured, the resume may repeat the model, provider, read-only
                // sandbox, approval policy and reviewer that Policy already holds.
                var turnSafe = new ContinuationAdmission("synthetic-thread", "synthetic-operation", "synthetic-model",
                    "medium", Policy, Path.GetTempPath(), "synthetic-provider");
                Check(turnSafe.ShouldAllow("thread/resume", new Dictionary<string, object> { { "threadId", "synthetic-thread" },
                        { "model", "synthetic-model" }, { "modelProvider", "synthetic-provider" },
                        { "sandbox", "read-only" }, { "approvalPolicy", "on-request" }, { "approvalsReviewer", "user" } }),
                    "Hydration with explicitly matching captured settings was rejected.");
            });
            // Interrupting the target thread is allowed and disarms the guard. The reserved
            // operation is refused afterwards, while a new manual operation passes.
            test("A frontend Stop retires automatic continuation and returns manual control", () => {
                var guard = Guard("synthetic-operation");
                Check(guard.ShouldAllow("turn/interrupt", new Dictionary<string, object> {
                        { "threadId", "synthetic-thread" }, { "turnId", "original-turn" } })
                    && !guard.IsArmed && !guard.ShouldAllow("turn/start", Request("synthetic-operation"))
                    && guard.ShouldAllow("turn/start", Request("manual-next")),
                    "A user Stop left the automatic send armed or blocked future manual work.");
            });
        }
    }
}
