/*
 * Decides, for each desktop request, whether it may pass while a single automatic continuation
 * turn is pending. The constructor captures the thread, operation id, model, effort, permission
 * policy, working folder, runtime roots, rollout path and a canonical frontend summary, and it
 * throws IOException on any malformed input. TryAdmit then runs every request under one lock. It
 * lets the one turn/start that carries the reserved operation id through once, after ValidStart
 * compares it with the captured state, and it checks thread/resume and a fixed set of bare reads.
 * RecordAcceptedTurn then binds the server's turn id to that claim. All structural comparisons go
 * through Canonical, which serializes values with their keys sorted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace CodexAccountSwitcher {

/// <summary>
/// Holds one pending continuation. Once armed is false, every request other than the reserved start
/// passes unchecked, so this gate must stay armed until the caller calls Release, Cancel or
/// turn/interrupt.
/// </summary>
internal sealed class ContinuationAdmission {
    /// <summary>
    /// This is already in canonical form, with its keys in ordinal order and no environments, so
    /// ValidateFrontendContextJson returns it unchanged.
    /// </summary>
    internal const string EmptyFrontendContextJson = "{\"config\":{},\"developerInstructions\":null,\"environments\":[],\"version\":1}";

    /// <summary>
    /// Guards armed, claimed and observedTurnId. Every other field is set once in the constructor
    /// and only read after that.
    /// </summary>
    private readonly object gate = new object();
    private readonly string threadId;
    private readonly string operationId;
    private readonly string model;
    private readonly string effort;
    private readonly string cwd;
    private readonly string modelProvider;
    private readonly string rolloutPath;
    /// <summary>
    /// Holds the parsed permissions JSON. The constructor guarantees that it has a non-null
    /// approvalPolicy and a sandbox object, and that it has no keys beyond approvalPolicy,
    /// approvalsReviewer, sandbox and permissions.
    /// </summary>
    private readonly Dictionary<string, object> policy;
    /// <summary>
    /// These roots are canonicalized and compared case-insensitively, so a trailing separator or a
    /// change of letter case does not make a root count as different.
    /// </summary>
    private readonly HashSet<string> capturedRuntimeRoots;
    /// <summary>
    /// Holds the canonical summary output of ValidateFrontendContextJson. ValidStart and
    /// ValidResume parse it again each time they need the expected environments, config or
    /// instruction digest.
    /// </summary>
    private readonly string frontendContextJson;
    /// <summary>
    /// The raw config in a resume request is checked against this callback for its MCP command.
    /// When the callback is null, any such command is rejected.
    /// </summary>
    private readonly Func<string, bool> verifyAppCommand;
    /// <summary>
    /// Starts true. It only ever changes to false, through Release, Cancel or turn/interrupt.
    /// </summary>
    private bool armed = true;
    /// <summary>
    /// Becomes true the first time the reserved turn/start is admitted. A second request that
    /// carries the same operation id is then rejected.
    /// </summary>
    private bool claimed;
    /// <summary>
    /// Holds the turn id that the server reported for the claimed start. Once it is set, later
    /// acknowledgements must repeat the same id.
    /// </summary>
    private string observedTurnId;

    /// <summary>
    /// The shorter constructors fill the missing values in this order: no cwd, no model provider,
    /// no runtime roots, no rollout path, the empty frontend context and no command verifier.
    /// </summary>
    internal ContinuationAdmission(
        string threadId,
        string operationId,
        string model,
        string effort,
        string permissionsJson)
        : this(threadId, operationId, model, effort, permissionsJson,
               null) {}

    internal ContinuationAdmission(
        string threadId,
        string operationId,
        string model,
        string effort,
        string permissionsJson,
        string cwd)
        : this(threadId, operationId, model, effort, permissionsJson,
               cwd, null) {}

    internal ContinuationAdmission(
        string threadId,
        string operationId,
        string model,
        string effort,
        string permissionsJson,
        string cwd,
        string modelProvider)
        : this(threadId, operationId, model, effort, permissionsJson,
               cwd, modelProvider, new string[0]) {}

    internal ContinuationAdmission(
        string threadId,
        string operationId,
        string model,
        string effort,
        string permissionsJson,
        string cwd,
        string modelProvider,
        string[] runtimeWorkspaceRoots)
        : this(threadId, operationId, model, effort, permissionsJson,
               cwd, modelProvider, runtimeWorkspaceRoots, null) {}

    internal ContinuationAdmission(
        string threadId,
        string operationId,
        string model,
        string effort,
        string permissionsJson,
        string cwd,
        string modelProvider,
        string[] runtimeWorkspaceRoots,
        string rolloutPath)
        : this(threadId, operationId, model, effort, permissionsJson,
               cwd, modelProvider, runtimeWorkspaceRoots, rolloutPath,
               EmptyFrontendContextJson, null) {}

    /// <summary>
    /// Validates every captured value before storing it, and throws IOException so that a partly
    /// valid continuation is never constructed. The effort may be null and is only compared later,
    /// by equality.
    /// </summary>
    internal ContinuationAdmission(
        string threadId,
        string operationId,
        string model,
        string effort,
        string permissionsJson,
        string cwd,
        string modelProvider,
        string[] runtimeWorkspaceRoots,
        string rolloutPath,
        string frontendContextJson,
        Func<string, bool> verifyAppCommand = null) {
        RequireText(threadId);
        RequireText(operationId);
        RequireText(model);
        // Permissions JSON longer than 16384 characters is refused before parsing, which matches
        // the serializer's MaxJsonLength.
        if (permissionsJson == null || permissionsJson.Length > 16384) {
            throw new IOException(
                "Continuation permissions are unavailable.");
        }
        JavaScriptSerializer serializer = new JavaScriptSerializer {
            MaxJsonLength = 16384
        };
        policy = serializer.Deserialize<Dictionary<string, object>>(
            permissionsJson);
        // The policy needs a non-null approvalPolicy and a sandbox object. Any key outside the
        // four known ones rejects the whole policy.
        if (policy == null || !policy.ContainsKey("approvalPolicy")
            || policy["approvalPolicy"] == null
            || !(Value(policy, "sandbox")
                 is Dictionary<string, object>)
            || policy.Keys.Any(key =>
                !(new[] {
                    "approvalPolicy", "approvalsReviewer", "sandbox",
                    "permissions"
                }).Contains(key))) {
            throw new IOException(
                "Continuation permission fields are invalid.");
        }
        this.threadId = threadId;
        this.operationId = operationId;
        this.model = model;
        this.effort = effort;
        this.modelProvider = modelProvider;
        // The cwd must be canonicalized before the environment check below, because
        // NormalizeEnvironments compares against this.cwd.
        if (cwd != null)
            this.cwd = CanonicalRoot(cwd);
        this.frontendContextJson =
            ValidateFrontendContextJson(frontendContextJson);
        this.verifyAppCommand = verifyAppCommand;
        Dictionary<string, object> frontendContext =
            ParseFrontendContext(this.frontendContextJson);
        // The stored environments must already equal their normalized form for the captured cwd.
        // If the summary names a different folder, NormalizeEnvironments throws before the
        // comparison is even reached.
        if (Canonical(Value(frontendContext, "environments"))
            != Canonical(NormalizeEnvironments(
                Value(frontendContext, "environments"), this.cwd))) {
            throw new IOException(
                "Continuation environment binding changed.");
        }
        if (rolloutPath != null)
            this.rolloutPath = CanonicalRolloutPath(rolloutPath);
        // Callers that pass no roots get an empty array from the shorter constructors. Null is
        // therefore rejected here, along with more than 64 roots.
        if (runtimeWorkspaceRoots == null
            || runtimeWorkspaceRoots.Length > 64) {
            throw new IOException(
                "Continuation runtime roots are invalid.");
        }
        capturedRuntimeRoots =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Duplicates are counted after canonicalization. For example, "C:\A" and "c:\a\" both
        // become "C:\A" under case-insensitive comparison, so the second one throws.
        foreach (string root in runtimeWorkspaceRoots) {
            if (!capturedRuntimeRoots.Add(CanonicalRoot(root))) {
                throw new IOException(
                    "Continuation runtime roots contain duplicates.");
            }
        }
    }

    /// <summary>
    /// Read without the lock because operationId is readonly.
    /// </summary>
    internal string ReservedOperationId {
        get { return operationId; }
    }

    internal string ObservedTurnId {
        get { lock (gate) return observedTurnId; }
    }

    internal bool IsArmed {
        get { lock (gate) return armed; }
    }

    internal bool WasClaimed {
        get { lock (gate) return claimed; }
    }

    /// <summary>
    /// Does the same as TryAdmit but discards the rejection message.
    /// </summary>
    internal bool ShouldAllow(
        string method,
        Dictionary<string, object> parameters) {
        string rejection;
        return TryAdmit(method, parameters, out rejection);
    }

    /// <summary>
    /// All admission decisions and state changes happen inside one lock. This means two concurrent
    /// copies of the reserved start cannot both see claimed as false.
    /// </summary>
    internal bool TryAdmit(
        string method,
        Dictionary<string, object> parameters,
        out string rejection) {
        lock (gate) {
            rejection = null;
            // When parameters is null, StringValue returns null. Because operationId is never
            // empty, such a request never takes the reserved-start branch.
            string transportMessageId =
                StringValue(parameters, "clientUserMessageId");
            // This check comes before the armed test, so the reserved id is refused permanently
            // after a release, even though other traffic then passes freely.
            if (transportMessageId == operationId) {
                if (!armed || claimed || method != "turn/start"
                    || !ValidStart(parameters)) {
                    return Reject(out rejection);
                }
                // The claim is recorded when the request is admitted, not when the server accepts
                // it. A start that the server rejects still uses up the one attempt.
                claimed = true;
                return true;
            }
            // After disarming, every method is admitted without inspection, apart from the
            // reserved id above.
            if (!armed) return true;
            // Only the single armed request above may start the continuation.
            // Other conversation mutations fail closed while armed.
            if (method == "turn/start" || method == "turn/steer")
                return Reject(out rejection);
            // Null or empty parameters are allowed. Otherwise only includeToken with a bool value,
            // and refreshToken with the exact value false, are accepted. For example,
            // {"refreshToken":true} is rejected.
            if (method == "getAuthStatus") {
                if (parameters != null && !parameters.Keys.All(key =>
                    (key == "includeToken"
                        && parameters[key] is bool)
                    || (key == "refreshToken"
                        && Equals(parameters[key], false)))) {
                    return Reject(out rejection);
                }
                return true;
            }
            // These selector/networking reads cannot mutate thread authority.
            // Keep their parameter shape narrow instead of allowing any
            // read-shaped method to pass merely because of its name.
            if (method == "collaborationMode/list"
                || method == "account/gatewayOAuth/read"
                || method == "remoteControl/status/read"
                || method == "windowsSandbox/readiness"
                || method == "plugin/installed") {
                return IsReadOnlyDesktopStartupRequest(method, parameters)
                    || Reject(out rejection);
            }
            // An interrupt always passes and disarms the gate, whether or not the reserved start
            // has been claimed yet.
            if (method == "turn/interrupt") {
                armed = false;
                return true;
            }
            // A resume is allowed only when it re-opens the captured thread with settings that
            // match the captured state.
            if (method == "thread/resume") {
                return ValidResume(parameters) || Reject(out rejection);
            }
            // Unknown methods are rejected. Login, import, deletion, settings,
            // and unvalidated reads must never become side doors here.
            return IsReadOnlyRequest(method) || Reject(out rejection);
        }
    }

    /// <summary>
    /// Only clears armed. The claimed flag and observedTurnId keep their values, so WasClaimed
    /// still reports an earlier start.
    /// </summary>
    internal void Release() {
        lock (gate) armed = false;
    }

    /// <summary>
    /// Refuses to disarm unless the caller names the same reserved operation, so a stale cancel for
    /// another operation throws instead.
    /// </summary>
    internal void Cancel(string expectedOperationId) {
        if (expectedOperationId != operationId) {
            throw new IOException("Continuation operation changed.");
        }
        Release();
    }

    /// <summary>Bind server acceptance to the reserved one-shot claim.</summary>
    internal void RecordAcceptedTurn(string messageId, string turnId) {
        // The turn id is checked outside the lock because it does not depend on shared state.
        RequireText(turnId);
        lock (gate) {
            // Repeating the same turnId is accepted and does nothing new. A different turnId for
            // the same claim throws.
            if (!claimed || messageId != operationId
                || (observedTurnId != null && observedTurnId != turnId)) {
                throw new IOException(
                    "Continuation acknowledgement did not match its reserved operation.");
            }
            observedTurnId = turnId;
        }
    }

    /// <summary>Project one complete JSON-RPC block into a validated,
    /// deterministic, identifier-and-content-free frontend summary object.
    /// The raw instruction text is consequently never retained or persisted.</summary>
    internal static string ProjectFrontendContext(
        Dictionary<string, object> parameters,
        Func<string, bool> verifyAppCommand) {
        // Parameters come from a resume request. Only config and developerInstructions are read
        // here, and the environments are left empty for MergeFrontendEnvironment to fill in.
        if (parameters == null) {
            throw new IOException(
                "Frontend continuation context is unavailable.");
        }
        object developer = Value(parameters, "developerInstructions");
        object digest = null;
        if (developer != null) {
            string text = developer as string;
            // The character limit is checked first, so the encoder never runs on very large text.
            // The byte limit then catches multi-byte text that stays under the character count.
            if (text == null || text.Length > 65536) {
                throw new IOException(
                    "Frontend continuation instructions are invalid.");
            }
            // This encoder throws on unpaired surrogates instead of replacing them, so malformed
            // text cannot produce a digest.
            byte[] utf8 = new UTF8Encoding(false, true).GetBytes(text);
            if (utf8.Length > 65536) {
                throw new IOException(
                    "Frontend continuation instructions exceeded their bound.");
            }
            // The digest is the SHA-256 hash of the UTF-8 bytes, written as 64 uppercase hex
            // characters after the dashes from BitConverter are removed. This is exactly the form
            // that ValidateFrontendContextJson requires.
            using (SHA256 sha256 = SHA256.Create()) {
                digest = new Dictionary<string, object> {
                    { "sha256",
                      BitConverter.ToString(sha256.ComputeHash(utf8))
                          .Replace("-", "") },
                    { "utf8Bytes", utf8.Length }
                };
            }
        }
        // A missing config is treated as an empty object in raw mode. Raw-only keys such as
        // model_reasoning_effort are dropped during normalization.
        string raw = Canonical(new Dictionary<string, object> {
            { "version", 1 },
            { "config", NormalizeFrontendConfig(
                Value(parameters, "config"), false, verifyAppCommand) },
            { "developerInstructions", digest },
            { "environments", new object[0] }
        });
        // Validating the result again makes sure the projected summary meets the same rules as a
        // stored one, including the size limit.
        return ValidateFrontendContextJson(raw);
    }

    /// <summary>
    /// Replaces the environments of a validated summary with the normalized local environment for
    /// cwd. NormalizeEnvironments throws if the environment's folder differs from cwd.
    /// </summary>
    internal static string MergeFrontendEnvironment(
        string summary,
        object environments,
        string cwd) {
        Dictionary<string, object> context = ParseFrontendContext(
            ValidateFrontendContextJson(summary));
        context["environments"] = NormalizeEnvironments(environments, cwd);
        return ValidateFrontendContextJson(Canonical(context));
    }

    /// <summary>
    /// Returns the summary with its environments cleared. Two summaries can then be compared on
    /// config and instruction digest alone.
    /// </summary>
    internal static string FrontendBaseContextJson(string summary) {
        Dictionary<string, object> context = ParseFrontendContext(
            ValidateFrontendContextJson(summary));
        context["environments"] = new object[0];
        return Canonical(context);
    }

    /// <summary>
    /// Checks a summary and returns its canonical form. The result must have exactly version 1,
    /// config, developerInstructions and environments, with each part normalized, so equal
    /// summaries produce equal strings.
    /// </summary>
    internal static string ValidateFrontendContextJson(string summary) {
        Dictionary<string, object> context = ParseFrontendContext(summary);
        // JavaScriptSerializer returns integer JSON numbers as int, so the version check depends
        // on Equals with the int value 1.
        if (context.Count != 4 || !context.ContainsKey("version")
            || !Equals(context["version"], 1)
            || !context.ContainsKey("config")
            || !context.ContainsKey("developerInstructions")
            || !context.ContainsKey("environments")) {
            throw new IOException(
                "Frontend continuation summary fields are invalid.");
        }
        if (!(context["config"] is Dictionary<string, object>)) {
            throw new IOException(
                "Frontend continuation capabilities are invalid.");
        }
        // Projected mode accepts only keys that have already been normalized, so a raw MCP command
        // or an effort override in a stored summary is rejected.
        context["config"] = NormalizeFrontendConfig(
            context["config"], true, null);
        // The digest is either null, meaning no instructions were given, or exactly the sha256 and
        // utf8Bytes pair produced by ProjectFrontendContext.
        object digest = context["developerInstructions"];
        if (digest != null) {
            Dictionary<string, object> values =
                digest as Dictionary<string, object>;
            if (values == null || values.Count != 2
                || !values.ContainsKey("sha256")
                || !values.ContainsKey("utf8Bytes")
                || !(values["sha256"] is string)
                || !Regex.IsMatch((string)values["sha256"],
                                  "^[0-9A-F]{64}$",
                                  RegexOptions.CultureInvariant)
                || !(values["utf8Bytes"] is int)
                || (int)values["utf8Bytes"] < 0
                || (int)values["utf8Bytes"] > 65536) {
                throw new IOException(
                    "Frontend continuation instruction digest is invalid.");
            }
        }
        // The environment list is checked here only for its shape. NormalizeEnvironments then
        // enforces the single local entry and sorts its roots.
        IList environments = context["environments"] as IList;
        if (environments == null) {
            throw new IOException(
                "Frontend continuation environments are invalid.");
        }
        foreach (object item in environments) {
            Dictionary<string, object> summaryEnvironment =
                item as Dictionary<string, object>;
            if (summaryEnvironment == null || summaryEnvironment.Count != 3
                || !summaryEnvironment.ContainsKey("environmentId")
                || !summaryEnvironment.ContainsKey("cwd")
                || !summaryEnvironment.ContainsKey("runtimeWorkspaceRoots")
                || !(summaryEnvironment["runtimeWorkspaceRoots"] is IList)) {
                throw new IOException(
                    "Frontend continuation environment summary fields are invalid.");
            }
        }
        context["environments"] =
            NormalizeEnvironments(context["environments"], null);
        return Canonical(context);
    }

    /// <summary>
    /// Parses a summary of at most 16384 UTF-8 bytes and at most 12 levels of nesting. An empty
    /// string or a non-object JSON value throws IOException.
    /// </summary>
    private static Dictionary<string, object> ParseFrontendContext(
        string summary) {
        if (String.IsNullOrEmpty(summary)
            || Encoding.UTF8.GetByteCount(summary) > 16384) {
            throw new IOException(
                "Frontend continuation summary is unavailable.");
        }
        Dictionary<string, object> context =
            new JavaScriptSerializer {
                MaxJsonLength = 16384, RecursionLimit = 12
            }.Deserialize<Dictionary<string, object>>(summary);
        if (context == null) {
            throw new IOException(
                "Frontend continuation summary is invalid.");
        }
        return context;
    }

    /// <summary>
    /// Builds a new config that contains only the recognized capability keys. In raw mode a null
    /// value gives an empty config, and up to ten keys are allowed. In projected mode the two
    /// raw-only keys are unknown, so at most eight can remain.
    /// </summary>
    private static Dictionary<string, object> NormalizeFrontendConfig(
        object value,
        bool projected,
        Func<string, bool> verifyAppCommand) {
        Dictionary<string, object> normalized =
            new Dictionary<string, object>();
        if (value == null && !projected) return normalized;
        Dictionary<string, object> config =
            value as Dictionary<string, object>;
        if (config == null || config.Count > (projected ? 8 : 10)) {
            throw new IOException(
                "Frontend continuation configuration is unsupported.");
        }
        var capabilities = new[] {
            "features.unified_image_budget",
            "features.code_mode_tool_description_first",
            "features.compaction_image_budget",
            "features.guardianv2_decisions_comparison",
            "features.realtime_conversation"
        };
        foreach (KeyValuePair<string, object> entry in config) {
            // A valid effort override is accepted but not copied into the result. ValidResume
            // compares it with the captured effort separately.
            if (entry.Key == "model_reasoning_effort" && !projected) {
                string effort = entry.Value as string;
                if (effort != null && new[] {
                    "none", "minimal", "low", "medium", "high", "xhigh",
                    "max", "ultra"
                }.Contains(effort)) {
                    continue;
                }
                throw new IOException(
                    "Frontend reasoning effort override is invalid.");
            } else if (entry.Key == "features.request_permissions_tool"
                       && !projected) {
                if (!Equals(entry.Value, true)) {
                    throw new IOException(
                        "Frontend permission-request configuration is invalid.");
                }
            } else if (capabilities.Contains(entry.Key)) {
                if (!(entry.Value is bool))
                    throw new IOException(
                        "Frontend continuation feature values are invalid.");
                normalized.Add(entry.Key, entry.Value);
            } else if (entry.Key == "mcp_servers.cua_repl") {
                Dictionary<string, object> server =
                    entry.Value as Dictionary<string, object>;
                string commandField = projected ? "commandKind" : "command";
                // The server must be disabled and must have exactly two fields: the command field
                // for this mode and enabled.
                if (server == null || server.Count != 2
                    || !server.ContainsKey(commandField)
                    || !server.ContainsKey("enabled")
                    || !Equals(server["enabled"], false)) {
                    throw new IOException(
                        "Active frontend MCP servers are unsupported.");
                }
                string command = server[commandField] as string;
                if (projected
                        ? command != "verifiedManagedApp"
                        : (command == null || verifyAppCommand == null
                           || !verifyAppCommand(command))) {
                    throw new IOException(
                        "Frontend MCP command is not this managed App.");
                }
                normalized.Add(entry.Key, new Dictionary<string, object> {
                    { "commandKind", "verifiedManagedApp" },
                    { "enabled", false }
                });
            } else if (entry.Key == "apps.connector_openai_pages.tools") {
                Dictionary<string, object> tools =
                    entry.Value as Dictionary<string, object>;
                string[] names = {
                    "chatgpt_space.create_presentation",
                    "chatgpt_space.create_spreadsheet",
                    "chatgpt_space.create_canvas",
                    "chatgpt_space.execute_artifact_code",
                    "chatgpt_space.inspect_artifact"
                };
                // The five Pages tool names must all be present, and no others. Each tool keeps
                // only its boolean enabled flag.
                if (tools == null || tools.Count != names.Length
                    || names.Any(name => !tools.ContainsKey(name))) {
                    throw new IOException(
                        "Frontend Pages capabilities are unsupported.");
                }
                Dictionary<string, object> configTools =
                    new Dictionary<string, object>();
                foreach (string name in names) {
                    Dictionary<string, object> state =
                        tools[name] as Dictionary<string, object>;
                    if (state == null || state.Count != 1
                        || !state.ContainsKey("enabled")
                        || !(state["enabled"] is bool)) {
                        throw new IOException(
                            "Frontend Pages approval or tool configuration changed.");
                    }
                    configTools.Add(name, new Dictionary<string, object> {
                        { "enabled", state["enabled"] }
                    });
                }
                normalized.Add(entry.Key, configTools);
            } else if (entry.Key
                       == "plugins.codex-app-tools@openai-bundled."
                          + "mcp_servers.codex_app.enabled_tools") {
                // The tool names are sorted with ordinal comparison so that the order does not
                // affect the canonical comparison. For example, ["b.x","a.y"] becomes
                // ["a.y","b.x"]. A duplicate name or a name that does not match the pattern
                // throws.
                IList enabled = entry.Value as IList;
                if (enabled == null || enabled.Count > 128) {
                    throw new IOException(
                        "Frontend App tool capabilities exceeded their bound.");
                }
                SortedSet<string> ordered = new SortedSet<string>(
                    StringComparer.Ordinal);
                foreach (object item in enabled) {
                    string name = item as string;
                    if (name == null || !Regex.IsMatch(
                            name,
                            "^[A-Za-z][A-Za-z0-9_.:/-]{0,255}$",
                            RegexOptions.CultureInvariant)
                        || !ordered.Add(name)) {
                        throw new IOException(
                            "Frontend App tool capabilities are invalid.");
                    }
                }
                normalized.Add(entry.Key, ordered.ToArray());
            } else {
                throw new IOException(
                    "Unknown frontend continuation configuration was rejected.");
            }
        }
        return normalized;
    }

    /// <summary>
    /// Reduces an environment list to either nothing or exactly one local entry, with a canonical
    /// cwd and sorted roots. When cwd is given, the entry's folder must match it.
    /// </summary>
    private static object[] NormalizeEnvironments(
        object value,
        string cwd) {
        // A missing list and an empty list both normalize to an empty array, so a request that
        // leaves environments out compares equal to one that sends [].
        if (value == null) return new object[0];
        IList environments = value as IList;
        if (environments == null || environments.Count > 1) {
            throw new IOException(
                "Continuation requires one local environment.");
        }
        if (environments.Count == 0) return new object[0];
        Dictionary<string, object> environment =
            environments[0] as Dictionary<string, object>;
        // Exactly three keys are required, all from the known set, so environmentId must be
        // present. Its value must be "local".
        if (environment == null || environment.Count != 3
            || !environment.ContainsKey("cwd")
            || !environment.ContainsKey("runtimeWorkspaceRoots")
            || environment.Keys.Any(key => key != "environmentId"
                && key != "cwd" && key != "runtimeWorkspaceRoots")
            || StringValue(environment, "environmentId") != "local") {
            throw new IOException(
                "Continuation requires the local default environment.");
        }
        string canonicalCwd = CanonicalRoot(StringValue(environment, "cwd"));
        if (cwd != null && !String.Equals(canonicalCwd, CanonicalRoot(cwd),
                                          StringComparison.OrdinalIgnoreCase)) {
            throw new IOException(
                "Continuation environment directory changed.");
        }
        object rootValue = Value(environment, "runtimeWorkspaceRoots");
        IList roots = rootValue as IList;
        if (roots == null || roots.Count > 64) {
            throw new IOException(
                "Continuation environment roots are invalid.");
        }
        // The roots are sorted case-insensitively and duplicates throw. For example,
        // ["D:\b","c:\a\"] becomes ["c:\a","D:\b"].
        SortedSet<string> ordered = new SortedSet<string>(
            StringComparer.OrdinalIgnoreCase);
        if (roots != null) {
            foreach (object root in roots) {
                if (!(root is string)
                    || !ordered.Add(CanonicalRoot((string)root))) {
                    throw new IOException(
                        "Continuation environment roots are invalid.");
                }
            }
        }
        return new object[] {
            new Dictionary<string, object> {
                { "environmentId", "local" },
                { "cwd", canonicalCwd },
                { "runtimeWorkspaceRoots", ordered.ToArray() }
            }
        };
    }

    /// <summary>
    /// Checks the reserved start against the captured state, field by field. Any exception, for
    /// example from CanonicalRoot or from the JSON parsing of the git context, is caught below and
    /// treated as a mismatch.
    /// </summary>
    private bool ValidStart(Dictionary<string, object> parameters) {
        try {
            if (parameters == null || parameters.Keys.Any(key =>
                !(new[] {
                    "threadId", "input", "clientUserMessageId", "model",
                    "effort", "cwd", "approvalPolicy", "approvalsReviewer",
                    "sandboxPolicy", "permissions", "disabledPluginIds",
                    "turnTrigger", "parentTurnId", "rootTurnId",
                    "additionalContext", "toolOutput", "environments",
                    "runtimeWorkspaceRoots", "cyberAccessProgram",
                    "serviceTier", "multiAgentMode", "summary",
                    "personality", "responsesapiClientMetadata",
                    "outputSchema", "collaborationMode"
                }).Contains(key))) {
                return false;
            }
            // Both threadId and model are required and must match exactly. A missing value gives
            // null, which never equals the captured text.
            if (StringValue(parameters, "threadId") != threadId
                || StringValue(parameters, "model") != model) {
                return false;
            }
            // Effort is compared only when the key is present. An explicit null therefore passes
            // only if the captured effort was also null.
            object value;
            if (parameters.TryGetValue("effort", out value)
                && !Equals(value, effort)) return false;
            // A non-null cwd must canonically equal the captured folder. If no folder was
            // captured, any cwd fails.
            if (parameters.TryGetValue("cwd", out value) && value != null) {
                if (cwd == null || !(value is string)
                    || !String.Equals(CanonicalRoot((string)value),
                                      cwd,
                                      StringComparison.OrdinalIgnoreCase)) {
                    return false;
                }
            }
            // The input must be a single text item whose text is exactly the fixed continuation
            // literal. If text_elements is present, it must be an empty list.
            IList input = Value(parameters, "input") as IList;
            if (input == null || input.Count != 1) return false;
            Dictionary<string, object> item =
                input[0] as Dictionary<string, object>;
            if (item == null || item.Keys.Any(key =>
                key != "type" && key != "text" && key != "text_elements")
                || StringValue(item, "type") != "text"
                || StringValue(item, "text") != "繼續執行") {
                return false;
            }
            if (item.TryGetValue("text_elements", out value)) {
                IList elements = value as IList;
                if (elements == null || elements.Count != 0) return false;
            }
            // Both policy keys must be present in the request. If the captured policy has no
            // approvalsReviewer, Value returns null, so the request must send an explicit null.
            foreach (string policyName in new[] {
                    "approvalPolicy", "approvalsReviewer"}) {
                if (!parameters.TryGetValue(policyName, out value)
                    || Canonical(value) != Canonical(Value(policy, policyName))) {
                    return false;
                }
            }
            // A start names either a permission profile or a sandbox policy, never both. For
            // example, with a policy of {approvalPolicy:"never", sandbox:{type:"readOnly"}} and no
            // profile, the request must send sandboxPolicy {type:"readOnly"} and must not send
            // permissions.
            object permissions = Value(parameters, "permissions");
            object sandbox = Value(parameters, "sandboxPolicy");
            if (permissions != null && sandbox != null) return false;
            var permissionProfile =
                Value(policy, "permissions") as Dictionary<string, object>;
            if (permissions != null) {
                if (!(permissions is string)
                    || permissionProfile == null
                    || StringValue(permissionProfile, "id")
                       != (string)permissions) {
                    return false;
                }
            } else if (permissionProfile != null || sandbox == null) {
                return false;
            }
            if (sandbox != null
                && Canonical(sandbox)
                   != Canonical(Value(policy, "sandbox"))) {
                return false;
            }
            // These fields are all on the allowed-key list, but only so that a null value is
            // tolerated. Any non-null value fails the start.
            foreach (string prohibited in new[] {
                "turnTrigger", "parentTurnId", "rootTurnId",
                "toolOutput", "cyberAccessProgram", "serviceTier",
                "outputSchema", "collaborationMode"
            }) {
                if (Value(parameters, prohibited) != null) return false;
            }
            value = Value(parameters, "disabledPluginIds");
            if (value != null && (!(value is IList)
                || ((IList)value).Count != 0)) {
                return false;
            }
            value = Value(parameters, "multiAgentMode");
            if (value != null && !Equals(
                value, "explicitRequestOnly")) {
                return false;
            }
            value = Value(parameters, "summary");
            if (value != null && (!(value is string) || !new[] {
                    "none", "auto", "concise", "detailed"
                }.Contains((string)value))) {
                return false;
            }
            value = Value(parameters, "personality");
            if (value != null && (!(value is string) || !new[] {
                    "none", "friendly", "pragmatic"
                }.Contains((string)value))) {
                return false;
            }
            // Runtime roots, client metadata and additional context each have their own bounded
            // validators, and an absent value passes each of them.
            if (!ValidRuntimeRoots(Value(parameters,
                                         "runtimeWorkspaceRoots"))
                || !ValidClientMetadata(Value(parameters,
                                              "responsesapiClientMetadata"))
                || !ValidAdditionalContext(Value(parameters,
                                                 "additionalContext"))) {
                return false;
            }
            // The start's environments must equal the stored summary's environments after
            // normalization. A start without environments therefore matches only a summary whose
            // environments are empty.
            Dictionary<string, object> expectedFrontend =
                ParseFrontendContext(frontendContextJson);
            if (Canonical(NormalizeEnvironments(
                    Value(parameters, "environments"), cwd))
                != Canonical(Value(expectedFrontend, "environments"))) {
                return false;
            }
            return true;
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Each requested root must be a captured root or the captured cwd, or else a writable root of
    /// a workspaceWrite sandbox. A non-string item makes CanonicalRoot throw, and ValidStart turns
    /// that into a rejection.
    /// </summary>
    private bool ValidRuntimeRoots(object value) {
        if (value == null) return true;
        IList roots = value as IList;
        if (roots == null || roots.Count > 64) return false;
        var sandbox = Value(policy, "sandbox")
            as Dictionary<string, object>;
        if (sandbox == null) return false;
        var writable = Value(sandbox, "writableRoots") as IList;
        string sandboxType = StringValue(sandbox, "type");
        foreach (object item in roots) {
            string raw = item as string;
            string canonical = CanonicalRoot(raw);
            if (capturedRuntimeRoots.Contains(canonical)) continue;
            if (cwd != null && String.Equals(CanonicalRoot(cwd), canonical,
                                             StringComparison.OrdinalIgnoreCase)) {
                continue;
            }
            // Writable roots are canonicalized before comparison, so "C:\Repo\" in the policy
            // allows a request for "c:\repo".
            if (sandboxType != "workspaceWrite" || writable == null
                || !writable.Cast<object>().Any(allowed =>
                    allowed is string
                    && String.Equals(CanonicalRoot((string)allowed),
                                     canonical,
                                     StringComparison.OrdinalIgnoreCase))) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Accepts only a single workspace_kind key whose value is "project" or "projectless".
    /// </summary>
    private static bool ValidClientMetadata(object value) {
        if (value == null) return true;
        var metadata = value as Dictionary<string, object>;
        return metadata != null && metadata.Count == 1
            && (new[] { "project", "projectless" })
                .Contains(StringValue(metadata, "workspace_kind"));
    }

    /// <summary>
    /// Allows at most the time and git context entries. Each must be an object with exactly two
    /// keys, kind and value.
    /// </summary>
    private bool ValidAdditionalContext(object value) {
        if (value == null) return true;
        var context = value as Dictionary<string, object>;
        if (context == null || context.Count > 2
            || context.Keys.Any(key => key != "codex_apps_client_time_context"
                                       && key != "codex_git_state")) {
            return false;
        }
        foreach (KeyValuePair<string, object> item in context) {
            var entry = item.Value as Dictionary<string, object>;
            if (entry == null || entry.Count != 2
                || !entry.ContainsKey("kind") || !entry.ContainsKey("value")) {
                return false;
            }
            string text = StringValue(entry, "value");
            // The time context must have kind "application", be at most 512 characters, and match
            // the fixed template exactly. Only the timezone name and the date digits can vary.
            if (item.Key == "codex_apps_client_time_context") {
                const string pattern =
                    "^<timezone>[A-Za-z0-9_+/-]{1,128}</timezone>\\n"
                    + "<current_date>[0-9]{4}-[0-9]{2}-[0-9]{2}"
                    + "</current_date>\\nUse this client time context for "
                    + "user-facing dates, times, and schedules instead of "
                    + "the execution host's timezone and current date\\.$";
                if (StringValue(entry, "kind") != "application" || text == null
                    || text.Length > 512
                    || !Regex.IsMatch(text, pattern,
                                      RegexOptions.CultureInvariant)) {
                    return false;
                }
            } else if (StringValue(entry, "kind") != "untrusted"
                       || !ValidGitContext(text)) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Accepts a git context only if it is the fixed XML wrapper around canonically HTML-escaped
    /// JSON. That JSON must bind to this thread and operation and contain only bounded, known
    /// fields.
    /// </summary>
    private bool ValidGitContext(string text) {
        const string prefix =
            "<environment_context>\n  <git source=\"app\" trust=\"untrusted\">";
        const string suffix = "</git>\n</environment_context>";
        // The byte limit is checked before any parsing, and the serializer's MaxJsonLength uses
        // the same limit.
        if (text == null || Encoding.UTF8.GetByteCount(text) > 3947
            || !text.StartsWith(prefix, StringComparison.Ordinal)
            || !text.EndsWith(suffix, StringComparison.Ordinal)) {
            return false;
        }
        string escaped = text.Substring(prefix.Length,
            text.Length - prefix.Length - suffix.Length);
        // The &amp; entity is decoded last, so "&amp;lt;" decodes to "&lt;" rather than "<".
        string raw = escaped.Replace("&quot;", "\"").Replace("&#39;", "'")
                            .Replace("&lt;", "<").Replace("&gt;", ">")
                            .Replace("&amp;", "&");
        // Escaping the decoded text must give back the exact inner text. For example, an inner raw
        // quote survives decoding but is escaped again as &quot;, so the text is rejected.
        if (EscapeHtml(raw) != escaped) return false;
        var payload = new JavaScriptSerializer {
            MaxJsonLength = 3947
        }.Deserialize<Dictionary<string, object>>(raw);
        if (payload == null || payload.Keys.Any(key => !(new[] {
            "schemaVersion", "phase", "hostId", "sessionId", "threadId",
            "clientUserMessageId", "appVersion", "appServerVersion",
            "status", "capturedAt", "worktreeId", "headCommitSha", "branch",
            "detached", "upstream", "remotes", "remotesOmitted",
            "failureReason", "headUnavailableReason", "branchUnavailableReason",
            "upstreamUnavailableReason", "remotesUnavailableReason",
            "omissionReason", "omittedFields"
        }).Contains(key))) {
            return false;
        }
        // These checks bind the payload to this continuation: schemaVersion 1, phase
        // before_turn_request, host "local", the captured thread and the reserved operation id.
        if (!Equals(Value(payload, "schemaVersion"), 1)
            || StringValue(payload, "phase") != "before_turn_request"
            || StringValue(payload, "hostId") != "local"
            || StringValue(payload, "threadId") != threadId
            || StringValue(payload, "clientUserMessageId") != operationId
            || !(new[] { "complete", "partial", "failed", "not_git" })
                .Contains(StringValue(payload, "status"))) {
            return false;
        }
        DateTimeOffset capturedAt;
        if (!DateTimeOffset.TryParse(
                StringValue(payload, "capturedAt"),
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out capturedAt)) {
            return false;
        }
        foreach (string field in new[] {
                "sessionId", "worktreeId", "appVersion", "appServerVersion"
            }) {
            if (!OptionalText(Value(payload, field), 256)) return false;
        }
        if (!OptionalText(Value(payload, "branch"), 1024)) return false;
        object headSha = Value(payload, "headCommitSha");
        if (headSha != null && (!(headSha is string)
                || !Regex.IsMatch((string)headSha,
                    "^(?:[0-9a-fA-F]{40}|[0-9a-fA-F]{64})$",
                    RegexOptions.CultureInvariant))) {
            return false;
        }
        if (Value(payload, "detached") != null
            && !(Value(payload, "detached") is bool)) return false;
        // This field is required, because null is not an int. It must lie between 0 and 1000000.
        object remotesOmitted = Value(payload, "remotesOmitted");
        if (!(remotesOmitted is int) || (int)remotesOmitted < 0
            || (int)remotesOmitted > 1000000) return false;
        foreach (string failure in new[] {
                "failureReason", "headUnavailableReason",
                "branchUnavailableReason", "upstreamUnavailableReason",
                "remotesUnavailableReason", "omissionReason"
            }) {
            if (!ValidGitFailure(Value(payload, failure))) return false;
        }
        var upstream = Value(payload, "upstream")
            as Dictionary<string, object>;
        // When upstream is present, it must be an object with only the three named keys, each
        // holding null or text of at most 1024 characters.
        if (Value(payload, "upstream") != null && (upstream == null
            || upstream.Keys.Any(key =>
                !(new[] { "remoteName", "mergeRef", "trackingRef" })
                    .Contains(key))
            || upstream.Values.Any(item => !OptionalText(item, 1024)))) {
            return false;
        }
        var remotes = Value(payload, "remotes") as IList;
        if (Value(payload, "remotes") != null
            && (remotes == null || remotes.Count > 16)) {
            return false;
        }
        // Each of at most 16 remotes needs a non-empty name. Its fetchUrl and unavailableReason
        // are optional, within their limits.
        if (remotes != null) foreach (object item in remotes) {
            var remote = item as Dictionary<string, object>;
            if (remote == null || remote.Keys.Any(key =>
                    !(new[] { "name", "fetchUrl", "unavailableReason" })
                        .Contains(key))
                || !ValidText(StringValue(remote, "name"), 256, false)
                || !OptionalText(Value(remote, "fetchUrl"), 2048)
                || !ValidGitFailure(Value(remote, "unavailableReason"))) {
                return false;
            }
        }
        // Only "upstream" and "branch" may be listed as omitted, with at most two entries.
        var omitted = Value(payload, "omittedFields") as IList;
        if (Value(payload, "omittedFields") != null
            && (omitted == null || omitted.Count > 2
                || omitted.Cast<object>().Any(item =>
                    !Equals(item, "upstream") && !Equals(item, "branch")))) {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Accepts null or one of the fixed failure codes. Matching is case-sensitive.
    /// </summary>
    private static bool ValidGitFailure(object value) {
        return value == null || (value is string && (new[] {
            "timeout", "cancelled", "command_failed", "size_limit",
            "invalid_value", "unresolved", "unsafe_url"
        }).Contains((string)value));
    }

    /// <summary>
    /// Accepts null, or a string that may be empty, has no control characters and is at most
    /// maximum characters long.
    /// </summary>
    private static bool OptionalText(object value, int maximum) {
        return value == null || value is string && ValidText(
            (string)value, maximum, true);
    }

    /// <summary>
    /// Returns an absolute, fully resolved path without trailing separators, except for a bare
    /// root. For example, "C:\Work\" becomes "C:\Work", while "C:\" stays "C:\". Every refusal
    /// throws IOException.
    /// </summary>
    private static string CanonicalRoot(string value) {
        if (!ValidText(value, 4096, false)
            || !Path.IsPathRooted(value)) {
            throw new IOException(
                "Continuation runtime root is not absolute.");
        }
        // A path such as "C:foo" has the root "C:", and "\foo" has the root "\". Both are refused
        // because they depend on the current drive or directory.
        string root = Path.GetPathRoot(value);
        if (String.IsNullOrEmpty(root) || root.Length < 3
            || root.EndsWith(":", StringComparison.Ordinal)) {
            throw new IOException(
                "Continuation runtime root is drive-relative.");
        }
        string canonical = Path.GetFullPath(value);
        string canonicalRoot = Path.GetPathRoot(canonical);
        // Only a bare root keeps its trailing separator, because trimming "C:\" would give the
        // drive-relative "C:".
        if (canonical.Length != canonicalRoot.Length) {
            return canonical.TrimEnd(Path.DirectorySeparatorChar,
                                     Path.AltDirectorySeparatorChar);
        }
        return canonical;
    }

    // Policy: the path selects exactly one local absolute drive target.
    // Volume, device, drive-relative, UNC/share, traversal, and reserved-name
    // rejections intentionally remain in force.
    internal static string CanonicalRolloutPath(string value) {
        // Unlike CanonicalRoot, this check never resolves the path. It works only on the text of
        // the path.
        if (!ValidText(value, 4096, false)) {
            throw new IOException("Continuation rollout path is invalid.");
        }
        // With a \\?\ prefix, only backslashes may follow. The prefix itself is dropped from the
        // returned path.
        bool verbatim = value.StartsWith(@"\\?\", StringComparison.Ordinal);
        string body = verbatim ? value.Substring(4) : value;
        // Requires a drive letter, a colon and a separator, with at least one more character after
        // them. For example, "C:\" alone is too short and "C:x\y" has no separator.
        if (body.Length < 4
            || (body[0] < 'A' || body[0] > 'Z')
                && (body[0] < 'a' || body[0] > 'z')
            || body[1] != ':'
            || (body[2] != '\\'
                && (verbatim || body[2] != '/')
                || verbatim && body.IndexOf('/') >= 0)) {
            throw new IOException(
                "Continuation rollout path is not a local absolute drive path.");
        }
        body = body.Replace('/', '\\');
        string[] parts = body.Substring(3).Split('\\');
        // An empty component rejects doubled or trailing separators. Components that end in a dot
        // or a space, or that contain wildcard or reserved characters, are refused.
        foreach (string part in parts) {
            if (part.Length == 0 || part.Length > 255
                || part == "." || part == ".."
                || part.EndsWith(".", StringComparison.Ordinal)
                || part.EndsWith(" ", StringComparison.Ordinal)
                || part.Any(character => Char.IsControl(character)
                    || "<>:\"|?*".IndexOf(character) >= 0)) {
                throw new IOException(
                    "Continuation rollout path has an ambiguous component.");
            }
            // Both the overall component and its first dot-delimited segment
            // must be non-reserved. Windows treats names such as NUL.x as NUL.
            string stem = part.Split('.')[0];
            string normalizedStem = stem.TrimEnd(' ').ToUpperInvariant();
            // A four-character name made of COM or LPT followed by a digit is treated as a device,
            // and a superscript one, two or three counts as that digit. So "COM1.log" and "lpt²"
            // are refused, while "COM" and "COM10" pass.
            if (new[] {
                    "CON", "PRN", "AUX", "NUL", "CONIN$", "CONOUT$"
                }.Contains(normalizedStem)
                || normalizedStem.Length == 4
                   && (normalizedStem.StartsWith("COM", StringComparison.Ordinal)
                       || normalizedStem.StartsWith("LPT", StringComparison.Ordinal))
                && (normalizedStem[3] >= '0' && normalizedStem[3] <= '9'
                    || "¹²³".IndexOf(normalizedStem[3]) >= 0)) {
                throw new IOException(
                    "Continuation rollout path uses a device component.");
            }
        }
        // Only the drive letter is changed to upper case. For example, "c:/Users/x/r.jsonl" is
        // returned as "C:\Users\x\r.jsonl".
        return Char.ToUpperInvariant(body[0]) + body.Substring(1);
    }

    /// <summary>
    /// Rejects null, text over maximum characters, any control character, and empty text unless
    /// empty is true.
    /// </summary>
    private static bool ValidText(string value, int maximum, bool empty) {
        return value != null && value.Length <= maximum
            && (empty || value.Length > 0)
            && !value.Any(char.IsControl);
    }

    /// <summary>
    /// The replacements run in the same order they would in the inverse, with &amp; first, so
    /// escaping never encodes its own entities twice.
    /// </summary>
    private static string EscapeHtml(string value) {
        return value.Replace("&", "&amp;").Replace("<", "&lt;")
            .Replace(">", "&gt;").Replace("\"", "&quot;")
            .Replace("'", "&#39;");
    }

    /// <summary>
    /// Accepts a resume of the captured thread only if every field it provides agrees with the
    /// captured state. Absent fields are allowed, and any exception gives false.
    /// </summary>
    private bool ValidResume(Dictionary<string, object> parameters) {
        try {
            if (parameters == null
                || StringValue(parameters, "threadId") != threadId
                || parameters.Keys.Any(key =>
                    !(new[] {
                        "threadId", "excludeTurns", "initialTurnsPage",
                        "model", "modelProvider", "cwd", "approvalPolicy",
                        "approvalsReviewer", "sandbox", "permissions",
                        "runtimeWorkspaceRoots", "history", "path",
                        "personality", "config", "developerInstructions",
                        "environments"
                    }).Contains(key))) {
                return false;
            }
            object value;
            if (parameters.TryGetValue("excludeTurns", out value)
                && !(value is bool)) return false;
            // Supplying history would replace the thread's content, so any non-null history is
            // refused.
            if (Value(parameters, "history") != null) return false;
            // A non-null path must match the captured rollout path after canonicalization. If no
            // rollout path was captured, any path fails.
            if (parameters.TryGetValue("path", out value) && value != null
                && (!(value is string) || rolloutPath == null
                    || !String.Equals(
                            CanonicalRolloutPath((string)value),
                            rolloutPath,
                            StringComparison.OrdinalIgnoreCase))) return false;
            // Only the exact first page of five full items in descending order is accepted.
            if (parameters.TryGetValue("initialTurnsPage", out value)
                && value != null) {
                var page = value as Dictionary<string, object>;
                if (page == null || page.Count != 3
                    || !Equals(Value(page, "limit"), 5)
                    || StringValue(page, "itemsView") != "full"
                    || StringValue(page, "sortDirection") != "desc") {
                    return false;
                }
            }
            if (parameters.TryGetValue("personality", out value) && value != null
                && (!(value is string) || !(new[] {
                    "none", "friendly", "pragmatic"
                }).Contains((string)value))) return false;
            // The request's config and instructions are projected the same way the summary was
            // built. This means the instructions must hash to the stored digest, and a request
            // without instructions matches only a null digest.
            Dictionary<string, object> provided =
                ParseFrontendContext(ProjectFrontendContext(
                    parameters, verifyAppCommand));
            Dictionary<string, object> expected =
                ParseFrontendContext(frontendContextJson);
            var providedConfig = Value(parameters, "config")
                as Dictionary<string, object>;
            // Projection discards model_reasoning_effort, so it is compared with the captured
            // effort directly here.
            if (providedConfig != null && providedConfig.TryGetValue(
                    "model_reasoning_effort", out value)
                && !Equals(value, effort)) return false;
            // Environments are compared only when they are provided. A resume that leaves them out
            // is not held to the stored list.
            if (Canonical(Value(provided, "config"))
                    != Canonical(Value(expected, "config"))
                || Canonical(Value(provided, "developerInstructions"))
                    != Canonical(Value(expected, "developerInstructions"))
                || Value(parameters, "environments") != null
                && Canonical(NormalizeEnvironments(
                        Value(parameters, "environments"), cwd))
                    != Canonical(Value(expected, "environments"))) {
                return false;
            }
            if (parameters.TryGetValue("model", out value) && value != null
                && !Equals(value, model)) return false;
            if (parameters.TryGetValue("modelProvider", out value)
                && value != null && !Equals(value, modelProvider)) return false;
            if (parameters.TryGetValue("cwd", out value) && value != null && (
                cwd == null || !(value is string)
                || !String.Equals(CanonicalRoot((string)value), cwd,
                                  StringComparison.OrdinalIgnoreCase))) {
                return false;
            }
            // Unlike a start, a resume that provides roots must repeat exactly the captured set.
            // Comparison is done after canonicalization and ignores order.
            if (parameters.TryGetValue("runtimeWorkspaceRoots", out value)
                && value != null) {
                IList roots = value as IList;
                if (roots == null || roots.Count > 64) return false;
                var providedRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (object entry in roots) {
                    if (!(entry is string) || !providedRoots.Add(
                        CanonicalRoot((string)entry))) return false;
                }
                if (!providedRoots.SetEquals(capturedRuntimeRoots)) return false;
            }
            // Unlike a start, both policy fields may be missing or null here. They are compared
            // only when present.
            foreach (string policyName in new[] {
                    "approvalPolicy", "approvalsReviewer"}) {
                if (parameters.TryGetValue(policyName, out value)
                    && value != null && Canonical(value)
                       != Canonical(Value(policy, policyName))) {
                    return false;
                }
            }
            object permissions = Value(parameters, "permissions");
            object sandbox = Value(parameters, "sandbox");
            if (permissions != null && sandbox != null) return false;
            if (permissions != null) {
                var permissionProfile =
                    Value(policy, "permissions") as Dictionary<string, object>;
                if (!(permissions is string) || permissionProfile == null
                    || StringValue(permissionProfile, "id")
                       != (string)permissions) {
                    return false;
                }
            }
            // A resume names the sandbox as a mode string derived from the captured sandbox type.
            // For example, the type workspaceWrite requires "workspace-write", and an unknown type
            // refuses any sandbox.
            if (sandbox != null) {
                var sandboxPolicy =
                    Value(policy, "sandbox") as Dictionary<string, object>;
                string type = sandboxPolicy == null
                    ? null : StringValue(sandboxPolicy, "type");
                string expectedSandbox =
                    type == "readOnly" ? "read-only" :
                    type == "workspaceWrite" ? "workspace-write" :
                    type == "dangerFullAccess" ? "danger-full-access" : null;
                if (!(sandbox is string) || expectedSandbox == null
                    || (string)sandbox != expectedSandbox) {
                    return false;
                }
            }
            return true;
        } catch {
            return false;
        }
    }

    // Desktop startup/selector queries are read-only. Keep this predicate
    // split from `IsReadOnlyRequest` because plugin/installed accepts bounded
    // cwds and plugin-name parameters whereas the other reads must be bare.
    internal static bool IsReadOnlyDesktopStartupRequest(
        string method,
        Dictionary<string, object> parameters) {
        // Returns false for any other method, so the method test here does not depend on the
        // caller's own check.
        if (method != "collaborationMode/list"
            && method != "account/gatewayOAuth/read"
            && method != "remoteControl/status/read"
            && method != "windowsSandbox/readiness"
            && method != "plugin/installed") {
            return false;
        }
        // The four other startup reads must carry no parameters at all.
        if (method != "plugin/installed") {
            return parameters == null || parameters.Count == 0;
        }
        if (parameters == null) return true;
        if (parameters.Keys.Any(key =>
                key != "cwds" && key != "installSuggestionPluginNames")) {
            return false;
        }
        try {
            object value;
            if (parameters.TryGetValue("cwds", out value) && value != null) {
                var roots = value as IList;
                if (roots == null || roots.Count > 64) return false;
                var unique = new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase);
                foreach (object item in roots) {
                    if (!(item is string)) return false;
                    // Each cwd must be an absolute drive path such as "C:\Repo". A UNC path passes
                    // CanonicalRoot, but its root is not three characters long, so it is refused
                    // here, as is a repeated folder.
                    string root = CanonicalRoot((string)item);
                    string drive = Path.GetPathRoot(root);
                    if (drive == null || drive.Length != 3 || drive[1] != ':'
                        || !unique.Add(root)) {
                        return false;
                    }
                }
            }
            // Up to 256 plugin names are allowed, each non-empty, at most 256 characters and free
            // of control characters.
            if (parameters.TryGetValue("installSuggestionPluginNames",
                                       out value) && value != null) {
                var names = value as IList;
                if (names == null || names.Count > 256) return false;
                foreach (object item in names) {
                    if (!(item is string) || !ValidText(
                        (string)item, 256, false)) return false;
                }
            }
            return true;
        } catch { return false; }
    }

    /// <summary>
    /// Matches the method name exactly and case-sensitively against a fixed list of reads. Anything
    /// not on the list is rejected by TryAdmit.
    /// </summary>
    private static bool IsReadOnlyRequest(string method) {
        return new[] {
            "initialize", "initialized", "account/read",
            "account/rateLimits/read", "model/list", "models/list",
            "config/read", "configRequirements/read",
            "experimentalFeature/list", "skills/list", "plugin/list", "app/list",
            "mcpServerStatus/list", "permissionProfile/list", "thread/list",
            "thread/read", "thread/loaded/list", "thread/turns/list",
            "thread/items/list", "thread/backgroundTerminals/list",
            "thread/goal/get", "environment/list", "environment/read",
            "fs/readFile", "fs/listDirectory", "fs/getMetadata", "fs/read",
            "fs/list", "fs/stat"
        }.Contains(method);
    }

    /// <summary>
    /// Treats a null dictionary and a missing key alike, returning null for both.
    /// </summary>
    private static object Value(
        Dictionary<string, object> dictionary,
        string key) {
        object value;
        return dictionary != null && dictionary.TryGetValue(key, out value)
            ? value : null;
    }

    /// <summary>
    /// Returns null when the value is missing or is not a string, so a number and an absent field
    /// compare the same way.
    /// </summary>
    private static string StringValue(
        Dictionary<string, object> dictionary,
        string key) {
        return Value(dictionary, key) as string;
    }

    /// <summary>
    /// Serializes with keys sorted by ordinal order, so two values compare equal as strings
    /// whenever their content matches. For example, {"b":1,"a":[2]} and {"a":[2],"b":1} both give
    /// {"a":[2],"b":1}. Null gives "null".
    /// </summary>
    private static string Canonical(object value) {
        return new JavaScriptSerializer {
            MaxJsonLength = 32768
        }.Serialize(Normalize(value, 0));
    }

    /// <summary>
    /// Dictionaries are rebuilt with sorted keys and lists keep their order. Nesting deeper than 12
    /// levels throws IOException.
    /// </summary>
    private static object Normalize(object value, int depth) {
        if (depth > 12) {
            throw new IOException(
                "Continuation metadata nesting exceeded its bound.");
        }
        IDictionary<string, object> obj = value as IDictionary<string, object>;
        if (obj != null) {
            var sorted = new SortedDictionary<string, object>(StringComparer.Ordinal);
            foreach (var pair in obj) {
                sorted.Add(pair.Key, Normalize(pair.Value, depth + 1));
            }
            return sorted;
        }
        IList list = value as IList;
        if (list != null) {
            var values = new List<object>();
            foreach (object item in list) values.Add(Normalize(item, depth + 1));
            return values;
        }
        return value;
    }

    /// <summary>
    /// Every refused request gets this same message, whichever check failed.
    /// </summary>
    private static bool Reject(out string rejection) {
        rejection =
            "Automatic continuation is pending or this continuation was already attempted.";
        return false;
    }

    /// <summary>
    /// Requires identity text that is not blank, is at most 4096 characters long and has no control
    /// characters.
    /// </summary>
    private static void RequireText(string value) {
        if (String.IsNullOrWhiteSpace(value) || value.Length > 4096
            || value.Any(char.IsControl)) {
            throw new IOException("Continuation identity is invalid.");
        }
    }
}

} // namespace
