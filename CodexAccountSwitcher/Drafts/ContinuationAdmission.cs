/*
 * Guards a request stream while a continuation is pending. The constructor captures and validates
 * a snapshot: thread, operation id, model, effort, permission policy, directories, rollout path
 * and a canonical frontend-context summary. TryAdmit then checks each incoming method against that
 * snapshot under one lock. Exactly one turn/start carrying the reserved operation id and matching
 * every captured field is admitted, which marks the admission claimed. Release, Cancel or a
 * turn/interrupt disarms the gate, after which every request passes except another reserved start.
 * Static helpers build, merge and re-validate summaries by parsing JSON with JavaScriptSerializer
 * and comparing key-sorted canonical serializations as strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace CodexAccountSwitcher
{
    /// <summary>
    /// Holds one captured continuation. The captured values are set once in the constructor, while
    /// armed, claimed and observedTurnId change afterwards and are only read or written under gate.
    /// </summary>
    internal sealed class ContinuationAdmission
    {
        /// <summary>
        /// Summary with no capabilities, no instruction digest and no environments, with its keys
        /// already in the ordinal order Canonical produces. The delegating constructors pass it
        /// when no frontend context is captured.
        /// </summary>
        internal const string EmptyFrontendContextJson =
            "{\"config\":{},\"developerInstructions\":null,\"environments\":[],\"version\":1}";

        /// <summary>
        /// TryAdmit holds this lock for the whole decision, so a check and the claim that follows
        /// cannot interleave with another request.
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
        /// Parsed permission JSON, limited by the constructor to approvalPolicy, approvalsReviewer,
        /// sandbox and permissions. ValidStart and ValidResume compare request fields against it
        /// through their canonical JSON.
        /// </summary>
        private readonly Dictionary<string, object> policy;
        /// <summary>
        /// Canonical runtime roots compared case-insensitively; empty when the caller supplied
        /// none.
        /// </summary>
        private readonly HashSet<string> capturedRuntimeRoots;
        /// <summary>
        /// Canonical output of ValidateFrontendContextJson, parsed again on each validation rather
        /// than kept as a dictionary.
        /// </summary>
        private readonly string frontendContextJson;
        /// <summary>
        /// Confirms a raw MCP command string. When it is null, any raw config that contains the
        /// cua_repl server is refused.
        /// </summary>
        private readonly Func<string, bool> verifyAppCommand;
        /// <summary>
        /// Starts true. Only Release, Cancel and an admitted turn/interrupt clear it, and nothing
        /// sets it again.
        /// </summary>
        private bool armed = true;
        /// <summary>
        /// Set once the reserved turn/start is admitted and never reset, so a second attempt with
        /// the same operation id is always refused.
        /// </summary>
        private bool claimed;
        /// <summary>
        /// Turn id acknowledged for the claimed start; stays null until RecordAcceptedTurn
        /// succeeds.
        /// </summary>
        private string observedTurnId;

        /// <summary>
        /// The shorter constructors fill the trailing arguments with defaults: no working
        /// directory, no model provider, an empty root list, no rollout path, the empty frontend
        /// context and no command verifier.
        /// </summary>
        internal ContinuationAdmission(
            string threadId,
            string operationId,
            string model,
            string effort,
            string permissionsJson)
            : this(threadId, operationId, model, effort, permissionsJson, null)
        {
        }

        internal ContinuationAdmission(
            string threadId,
            string operationId,
            string model,
            string effort,
            string permissionsJson,
            string cwd)
            : this(threadId, operationId, model, effort, permissionsJson, cwd, null)
        {
        }

        internal ContinuationAdmission(
            string threadId,
            string operationId,
            string model,
            string effort,
            string permissionsJson,
            string cwd,
            string modelProvider)
            : this(threadId, operationId, model, effort, permissionsJson, cwd, modelProvider, new string[0])
        {
        }

        internal ContinuationAdmission(
            string threadId,
            string operationId,
            string model,
            string effort,
            string permissionsJson,
            string cwd,
            string modelProvider,
            string[] runtimeWorkspaceRoots)
            : this(threadId, operationId, model, effort, permissionsJson, cwd, modelProvider, runtimeWorkspaceRoots, null)
        {
        }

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
            : this(
                threadId,
                operationId,
                model,
                effort,
                permissionsJson,
                cwd,
                modelProvider,
                runtimeWorkspaceRoots,
                rolloutPath,
                EmptyFrontendContextJson,
                null)
        {
        }

        /// <summary>
        /// Validates everything up front and throws IOException at the first problem, so a
        /// constructed instance always holds canonical paths and a validated summary. Effort and
        /// modelProvider are stored unchecked and may be null.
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
            Func<string, bool> verifyAppCommand)
        {
            // Thread, operation and model must each be non-blank, at most 4096 characters long and
            // free of control characters.
            RequireText(threadId);
            RequireText(operationId);
            RequireText(model);
            // The length cap matches the serializer's MaxJsonLength. Malformed JSON makes
            // Deserialize throw rather than return a value.
            if (permissionsJson == null || permissionsJson.Length > 16384)
            {
                throw new IOException("Continuation permissions are unavailable.");
            }
            policy = new JavaScriptSerializer { MaxJsonLength = 16384 }
                .Deserialize<Dictionary<string, object>>(permissionsJson);
            // The policy needs a non-null approvalPolicy and a sandbox object, and any key outside
            // the four allowed names fails it. The permissions and approvalsReviewer keys may be
            // absent.
            if (policy == null || !policy.ContainsKey("approvalPolicy") ||
                policy["approvalPolicy"] == null ||
                !(Value(policy, "sandbox") is Dictionary<string, object>) ||
                Array.Exists(new List<string>(policy.Keys).ToArray(),
                    delegate(string key) { return Array.IndexOf(new[] { "approvalPolicy", "approvalsReviewer", "sandbox", "permissions" }, key) < 0; }))
            {
                throw new IOException("Continuation permission fields are invalid.");
            }
            this.threadId = threadId;
            this.operationId = operationId;
            this.model = model;
            this.effort = effort;
            this.modelProvider = modelProvider;
            // A null cwd stays null. Later, any non-null request cwd then fails to match, and
            // environments are not bound to a directory.
            if (cwd != null)
            {
                this.cwd = CanonicalRoot(cwd);
            }
            // Validation returns the canonical form, so a summary written with its keys in another
            // order is stored re-serialized.
            this.frontendContextJson = ValidateFrontendContextJson(frontendContextJson);
            this.verifyAppCommand = verifyAppCommand;
            var captured = ParseFrontendContext(this.frontendContextJson);
            // Normalizing the stored environments again with this.cwd throws IOException when the
            // local environment names another directory (case is ignored). Because the stored list
            // is already in normalized form, the two canonical strings otherwise compare equal.
            if (!string.Equals(Canonical(Value(captured, "environments")), Canonical(NormalizeEnvironments(Value(captured, "environments"), this.cwd)), StringComparison.Ordinal))
            {
                throw new IOException("Continuation environment binding changed.");
            }
            // The rollout path is optional. Without one, every resume request that supplies a path
            // is refused.
            if (rolloutPath != null)
            {
                this.rolloutPath = CanonicalRolloutPath(rolloutPath);
            }
            // A null array or more than 64 roots is refused; the shorter constructors pass an
            // empty array instead of null.
            if (runtimeWorkspaceRoots == null || runtimeWorkspaceRoots.Length > 64)
            {
                throw new IOException("Continuation runtime roots are invalid.");
            }
            // Each root is canonicalized before insertion. For example, C:\a\ and c:\A become the
            // same entry and raise the duplicate error.
            capturedRuntimeRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var runtimeWorkspaceRoot in runtimeWorkspaceRoots)
            {
                if (!capturedRuntimeRoots.Add(CanonicalRoot(runtimeWorkspaceRoot)))
                {
                    throw new IOException("Continuation runtime roots contain duplicates.");
                }
            }
        }

        /// <summary>
        /// Captured once and never changed, so it is read without the lock.
        /// </summary>
        internal string ReservedOperationId { get { return operationId; } }
        /// <summary>
        /// These properties take the lock so that readers see the latest state written by TryAdmit,
        /// Release or RecordAcceptedTurn.
        /// </summary>
        internal string ObservedTurnId { get { lock (gate) { return observedTurnId; } } }
        internal bool IsArmed { get { lock (gate) { return armed; } } }
        internal bool WasClaimed { get { lock (gate) { return claimed; } } }

        /// <summary>
        /// Makes the same decision as TryAdmit but discards the rejection text. It can still change
        /// state: an admitted reserved start sets claimed, and turn/interrupt disarms.
        /// </summary>
        internal bool ShouldAllow(string method, Dictionary<string, object> parameters)
        {
            string rejection;
            return TryAdmit(method, parameters, out rejection);
        }

        /// <summary>
        /// Decides in a fixed order under the lock. On success rejection is null; on refusal it
        /// holds the single message from Reject.
        /// </summary>
        internal bool TryAdmit(string method, Dictionary<string, object> parameters, out string rejection)
        {
            lock (gate)
            {
                rejection = null;
                // The reserved id is checked before the armed flag, so a replay of that id after
                // release is refused rather than passed through.
                var clientId = StringValue(parameters, "clientUserMessageId");
                if (clientId == operationId)
                {
                    // Only the first turn/start with the reserved id, arriving while still armed,
                    // can be admitted. Any other method carrying that id is refused.
                    if (!armed || claimed || method != "turn/start")
                    {
                        return Reject(out rejection);
                    }
                    if (!ValidStart(parameters))
                    {
                        return Reject(out rejection);
                    }
                    // The claim is taken only after ValidStart passes, so a malformed attempt
                    // leaves the slot open for a later correct one.
                    claimed = true;
                    return true;
                }
                // Once disarmed, every request without the reserved id passes unchanged.
                if (!armed)
                {
                    return true;
                }
                // While armed, no other turn may start and no running turn may be steered.
                if (method == "turn/start" || method == "turn/steer")
                {
                    return Reject(out rejection);
                }
                if (method == "getAuthStatus")
                {
                    // A null or empty parameter set passes. Otherwise every key must be
                    // includeToken with any boolean, or refreshToken set to false, so a request
                    // that asks for a refresh is refused.
                    if (parameters == null || System.Linq.Enumerable.All(parameters.Keys, delegate(string key)
                    {
                        return (key == "includeToken" && parameters[key] is bool) ||
                            (key == "refreshToken" && object.Equals(parameters[key], false));
                    }))
                    {
                        return true;
                    }
                    return Reject(out rejection);
                }
                // These startup reads pass only with the exact parameter shapes
                // IsReadOnlyDesktopStartupRequest accepts. Reject always returns false, so the
                // right operand only fills in the message.
                if (method == "collaborationMode/list" ||
                    method == "account/gatewayOAuth/read" ||
                    method == "remoteControl/status/read" ||
                    method == "windowsSandbox/readiness" ||
                    method == "plugin/installed")
                {
                    return IsReadOnlyDesktopStartupRequest(method, parameters) || Reject(out rejection);
                }
                // An interrupt is let through and also ends the pending continuation, so the
                // reserved start can no longer be admitted afterwards.
                if (method == "turn/interrupt")
                {
                    armed = false;
                    return true;
                }
                // Resuming is allowed only for the captured thread with matching settings, as
                // decided by ValidResume.
                if (method == "thread/resume")
                {
                    return ValidResume(parameters) || Reject(out rejection);
                }
                // Any other method passes only if it appears in the fixed read-only list.
                return IsReadOnlyRequest(method) || Reject(out rejection);
            }
        }

        /// <summary>
        /// Disarms permanently; calling it again has no further effect.
        /// </summary>
        internal void Release()
        {
            lock (gate)
            {
                armed = false;
            }
        }

        /// <summary>
        /// Throws without disarming when the caller's id differs from the reserved one, so a
        /// cancellation aimed at another operation leaves this gate armed.
        /// </summary>
        internal void Cancel(string expectedOperationId)
        {
            if (expectedOperationId != operationId)
            {
                throw new IOException("Continuation operation changed.");
            }
            Release();
        }

        /// <summary>
        /// Records the turn id reported for the admitted start. Repeating the same turn id is
        /// accepted. It throws for a different turn id, for an unreserved message id, or when
        /// called before the claim.
        /// </summary>
        internal void RecordAcceptedTurn(string messageId, string turnId)
        {
            // The turn id is checked before the lock because this check reads no shared state.
            RequireText(turnId);
            lock (gate)
            {
                if (!claimed || messageId != operationId ||
                    (observedTurnId != null && observedTurnId != turnId))
                {
                    throw new IOException("Continuation acknowledgement did not match its reserved operation.");
                }
                observedTurnId = turnId;
            }
        }

        /// <summary>
        /// Projects raw resume parameters into the four-key summary form. The config is normalized
        /// from its raw shape and developer instructions become a digest plus byte count.
        /// Environments are left empty for MergeFrontendEnvironment to fill.
        /// </summary>
        internal static string ProjectFrontendContext(
            Dictionary<string, object> parameters,
            Func<string, bool> verifyAppCommand)
        {
            if (parameters == null)
            {
                throw new IOException("Frontend continuation context is unavailable.");
            }
            // Absent or null instructions give a null digest, which compares equal only to a
            // summary that also has none.
            var rawInstructions = Value(parameters, "developerInstructions");
            Dictionary<string, object> instructionEvidence = null;
            if (rawInstructions != null)
            {
                string instructions = rawInstructions as string;
                // The character limit runs first, so an oversized string is refused before
                // encoding. The byte limit can still fail afterwards, since one character can take
                // up to three UTF-8 bytes.
                if (instructions == null || instructions.Length > 65536)
                {
                    throw new IOException("Frontend continuation instructions are invalid.");
                }
                // The encoder is built to throw on invalid UTF-16 such as a lone surrogate,
                // instead of silently substituting a replacement character.
                byte[] encoded = new UTF8Encoding(false, true).GetBytes(instructions);
                if (encoded.Length > 65536)
                {
                    throw new IOException("Frontend continuation instructions exceeded their bound.");
                }
                // BitConverter produces uppercase hex pairs separated by dashes. Removing the
                // dashes leaves the 64 uppercase characters that ValidateFrontendContextJson
                // requires. For the text abc, utf8Bytes is 3.
                using (SHA256 digest = SHA256.Create())
                {
                    instructionEvidence = new Dictionary<string, object>
                    {
                        { "sha256", BitConverter.ToString(digest.ComputeHash(encoded)).Replace("-", "") },
                        { "utf8Bytes", encoded.Length }
                    };
                }
            }
            var projected = new Dictionary<string, object>
            {
                { "version", 1 },
                { "config", NormalizeFrontendConfig(Value(parameters, "config"), false, verifyAppCommand) },
                { "developerInstructions", instructionEvidence },
                { "environments", new object[0] }
            };
            // The projection goes through the same validation as stored summaries, so its output
            // is canonical and can be compared as a string with the captured summary.
            return ValidateFrontendContextJson(Canonical(projected));
        }

        /// <summary>
        /// Replaces a validated summary's environments with the request's, normalized and bound to
        /// cwd, then validates the result again.
        /// </summary>
        internal static string MergeFrontendEnvironment(string summary, object environments, string cwd)
        {
            var context = ParseFrontendContext(ValidateFrontendContextJson(summary));
            context["environments"] = NormalizeEnvironments(environments, cwd);
            return ValidateFrontendContextJson(Canonical(context));
        }

        /// <summary>
        /// Returns the summary with its environments cleared. The input is validated first, and the
        /// empty list needs no further check.
        /// </summary>
        internal static string FrontendBaseContextJson(string summary)
        {
            var context = ParseFrontendContext(ValidateFrontendContextJson(summary));
            context["environments"] = new object[0];
            return Canonical(context);
        }

        /// <summary>
        /// Requires exactly the keys version 1, config, developerInstructions and environments. It
        /// returns the canonical serialization with config and environments normalized, which is
        /// why stored and projected summaries can be compared as strings.
        /// </summary>
        internal static string ValidateFrontendContextJson(string summary)
        {
            var context = ParseFrontendContext(summary);
            // The version must deserialize to the integer 1; a quoted "1" is a string and fails.
            if (context.Count != 4 ||
                !context.ContainsKey("version") || !object.Equals(context["version"], 1) ||
                !context.ContainsKey("config") || !context.ContainsKey("developerInstructions") ||
                !context.ContainsKey("environments"))
            {
                throw new IOException("Frontend continuation summary fields are invalid.");
            }
            if (!(context["config"] is Dictionary<string, object>))
            {
                throw new IOException("Frontend continuation capabilities are invalid.");
            }
            // Stored summaries must use the projected config shape, which allows at most eight
            // keys and requires the commandKind marker.
            context["config"] = NormalizeFrontendConfig(context["config"], true, null);
            var instructions = context["developerInstructions"];
            // A non-null digest must have exactly sha256 and utf8Bytes. The hash must be 64
            // uppercase hex characters and the byte count an integer from 0 through 65536,
            // matching what ProjectFrontendContext produces.
            if (instructions != null)
            {
                var evidence = instructions as Dictionary<string, object>;
                if (evidence == null || evidence.Count != 2 ||
                    !evidence.ContainsKey("sha256") || !evidence.ContainsKey("utf8Bytes") ||
                    !(evidence["sha256"] is string) ||
                    !System.Text.RegularExpressions.Regex.IsMatch((string)evidence["sha256"], "^[0-9A-F]{64}$") ||
                    !(evidence["utf8Bytes"] is int) ||
                    ((int)evidence["utf8Bytes"] < 0) || ((int)evidence["utf8Bytes"] > 65536))
                {
                    throw new IOException("Frontend continuation instruction digest is invalid.");
                }
            }
            // Environments must be a JSON array. Each entry's three keys are checked here, and
            // NormalizeEnvironments then enforces a single local entry.
            var environments = context["environments"] as System.Collections.IList;
            if (environments == null)
            {
                throw new IOException("Frontend continuation environments are invalid.");
            }
            foreach (var item in environments)
            {
                var environment = item as Dictionary<string, object>;
                if (environment == null || environment.Count != 3 ||
                    !environment.ContainsKey("environmentId") || !environment.ContainsKey("cwd") ||
                    !environment.ContainsKey("runtimeWorkspaceRoots") ||
                    !(environment["runtimeWorkspaceRoots"] is System.Collections.IList))
                {
                    throw new IOException("Frontend continuation environment summary fields are invalid.");
                }
            }
            // Normalized without a directory binding, so only the canonical form is enforced here.
            // The constructor and MergeFrontendEnvironment bind the cwd.
            context["environments"] = NormalizeEnvironments(context["environments"], null);
            return Canonical(context);
        }

        /// <summary>
        /// Parses with a 16384-byte UTF-8 limit and a nesting limit of 12. Empty input or JSON null
        /// throws IOException, while malformed JSON makes the serializer throw.
        /// </summary>
        private static Dictionary<string, object> ParseFrontendContext(string summary)
        {
            if (string.IsNullOrEmpty(summary) || Encoding.UTF8.GetByteCount(summary) > 16384)
            {
                throw new IOException("Frontend continuation summary is unavailable.");
            }
            var context = new JavaScriptSerializer { MaxJsonLength = 16384, RecursionLimit = 12 }
                .Deserialize<Dictionary<string, object>>(summary);
            if (context == null)
            {
                throw new IOException("Frontend continuation summary is invalid.");
            }
            return context;
        }

        /// <summary>
        /// Normalizes a config object in one of two shapes: raw client config when projected is
        /// false, or the stored summary form when true. Accepted keys are copied into a fresh
        /// dictionary, with nested objects rebuilt, and any unrecognized key throws.
        /// </summary>
        private static Dictionary<string, object> NormalizeFrontendConfig(
            object value,
            bool projected,
            Func<string, bool> verifyAppCommand)
        {
            var normalized = new Dictionary<string, object>();
            // A missing raw config counts as empty, but a stored summary must always carry a
            // config object.
            if (value == null && !projected)
            {
                return normalized;
            }
            var configuration = value as Dictionary<string, object>;
            // The raw shape may carry model_reasoning_effort and
            // features.request_permissions_tool, which are checked and then dropped. That is why
            // raw config may have ten keys and stored config eight.
            if (configuration == null || configuration.Count > (projected ? 8 : 10))
            {
                throw new IOException("Frontend continuation configuration is unsupported.");
            }
            string[] safeFeatures =
            {
                "features.unified_image_budget",
                "features.code_mode_tool_description_first",
                "features.compaction_image_budget",
                "features.guardianv2_decisions_comparison",
                "features.realtime_conversation"
            };
            foreach (var item in configuration)
            {
                // The effort value is checked against the fixed list but not kept; ValidResume
                // compares it with the captured effort separately.
                if (item.Key == "model_reasoning_effort" && !projected)
                {
                    if (item.Value is string &&
                        Array.IndexOf(new[] { "none", "minimal", "low", "medium", "high", "xhigh", "max", "ultra" }, (string)item.Value) >= 0)
                    {
                        continue;
                    }
                    throw new IOException("Frontend reasoning effort override is invalid.");
                }
                // The permission-request feature must be exactly true in raw config and is dropped
                // from the output. In the stored shape this key falls through to the unknown-key
                // error.
                if (item.Key == "features.request_permissions_tool" && !projected)
                {
                    if (!object.Equals(item.Value, true))
                    {
                        throw new IOException("Frontend permission-request configuration is invalid.");
                    }
                    continue;
                }
                // The listed feature flags must be booleans and are copied unchanged.
                if (Array.IndexOf(safeFeatures, item.Key) >= 0)
                {
                    if (!(item.Value is bool))
                    {
                        throw new IOException("Frontend continuation feature values are invalid.");
                    }
                    normalized.Add(item.Key, item.Value);
                    continue;
                }
                // The server entry must be disabled and have exactly two fields. Raw config names
                // a command, while the stored shape must already hold the verifiedManagedApp
                // marker under commandKind.
                if (item.Key == "mcp_servers.cua_repl")
                {
                    var server = item.Value as Dictionary<string, object>;
                    string commandField = projected ? "commandKind" : "command";
                    if (server == null || server.Count != 2 || !server.ContainsKey(commandField) ||
                        !server.ContainsKey("enabled") || !object.Equals(server["enabled"], false))
                    {
                        throw new IOException("Active frontend MCP servers are unsupported.");
                    }
                    var serverCommand = server[commandField] as string;
                    // With projected false, a null callback refuses every command, so this server
                    // can only be matched when a verifier was supplied.
                    if (projected
                        ? serverCommand != "verifiedManagedApp"
                        : (serverCommand == null || verifyAppCommand == null || !verifyAppCommand(serverCommand)))
                    {
                        throw new IOException("Frontend MCP command is not this managed App.");
                    }
                    // Normalize the client MCP registration to the canonical managed App identity.
                    normalized.Add(item.Key, new Dictionary<string, object>
                    {
                        { "commandKind", "verifiedManagedApp" },
                        { "enabled", false }
                    });
                    continue;
                }
                // The Pages tools entry must list exactly the five expected tool names. Each entry
                // may hold only a boolean enabled flag, and each is rebuilt with just that flag.
                if (item.Key == "apps.connector_openai_pages.tools")
                {
                    var pagesTools = item.Value as Dictionary<string, object>;
                    string[] expectedNames =
                    {
                        "chatgpt_space.create_presentation",
                        "chatgpt_space.create_spreadsheet",
                        "chatgpt_space.create_canvas",
                        "chatgpt_space.execute_artifact_code",
                        "chatgpt_space.inspect_artifact"
                    };
                    if (pagesTools == null || pagesTools.Count != expectedNames.Length ||
                        Array.Exists(expectedNames, delegate(string name) { return !pagesTools.ContainsKey(name); }))
                    {
                        throw new IOException("Frontend Pages capabilities are unsupported.");
                    }
                    var normalizedTools = new Dictionary<string, object>();
                    foreach (var expectedName in expectedNames)
                    {
                        var tool = pagesTools[expectedName] as Dictionary<string, object>;
                        if (tool == null || tool.Count != 1 || !tool.ContainsKey("enabled") ||
                            !(tool["enabled"] is bool))
                        {
                            throw new IOException("Frontend Pages approval or tool configuration changed.");
                        }
                        normalizedTools.Add(expectedName, new Dictionary<string, object>
                        {
                            { "enabled", tool["enabled"] }
                        });
                    }
                    normalized.Add(item.Key, normalizedTools);
                    continue;
                }
                // At most 128 names are allowed. Each must start with a letter and have at most
                // 256 characters from the allowed set. A repeated name throws instead of
                // collapsing.
                if (item.Key == "plugins.codex-app-tools@openai-bundled.mcp_servers.codex_app.enabled_tools")
                {
                    var enabledTools = item.Value as System.Collections.IList;
                    if (enabledTools == null || enabledTools.Count > 128)
                    {
                        throw new IOException("Frontend App tool capabilities exceeded their bound.");
                    }
                    var names = new SortedSet<string>(StringComparer.Ordinal);
                    foreach (var raw in enabledTools)
                    {
                        string name = raw as string;
                        if (name == null ||
                            !System.Text.RegularExpressions.Regex.IsMatch(name, "^[A-Za-z][A-Za-z0-9_.:/-]{0,255}$") ||
                            !names.Add(name))
                        {
                            throw new IOException("Frontend App tool capabilities are invalid.");
                        }
                    }
                    // Names come out in ordinal sorted order, so the same names in any order
                    // normalize alike; for example b, a becomes a, b.
                    normalized.Add(item.Key, System.Linq.Enumerable.ToArray(names));
                    continue;
                }
                // Any key not handled above is refused, which keeps unknown capabilities out of
                // both shapes.
                throw new IOException("Unknown frontend continuation configuration was rejected.");
            }
            return normalized;
        }

        /// <summary>
        /// Reduces an environments value to the canonical list. Null or an empty list gives an
        /// empty array; otherwise the result is one local entry with a canonical cwd and sorted
        /// roots. A non-null cwd binds that entry to the directory.
        /// </summary>
        private static object[] NormalizeEnvironments(object value, string cwd)
        {
            if (value == null)
            {
                return new object[0];
            }
            var environments = value as System.Collections.IList;
            // More than one environment is never accepted.
            if (environments == null || environments.Count > 1)
            {
                throw new IOException("Continuation requires one local environment.");
            }
            if (environments.Count == 0)
            {
                return new object[0];
            }
            var environment = environments[0] as Dictionary<string, object>;
            // The entry must have exactly environmentId, cwd and runtimeWorkspaceRoots, and
            // environmentId must equal local.
            if (environment == null || environment.Count != 3 ||
                !environment.ContainsKey("cwd") || !environment.ContainsKey("runtimeWorkspaceRoots") ||
                System.Linq.Enumerable.Any(environment.Keys, delegate(string key)
                { return key != "environmentId" && key != "cwd" && key != "runtimeWorkspaceRoots"; }) ||
                StringValue(environment, "environmentId") != "local")
            {
                throw new IOException("Continuation requires the local default environment.");
            }
            // CanonicalRoot throws for a missing, relative or drive-relative cwd, so the
            // environment must name an absolute directory.
            string environmentCwd = CanonicalRoot(StringValue(environment, "cwd"));
            // Case is ignored, so C:\Work matches a captured c:\work, and the output keeps the
            // environment's own spelling.
            if (cwd != null && !string.Equals(environmentCwd, CanonicalRoot(cwd), StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Continuation environment directory changed.");
            }
            var roots = Value(environment, "runtimeWorkspaceRoots");
            var rootList = roots as System.Collections.IList;
            if (rootList == null || rootList.Count > 64)
            {
                throw new IOException("Continuation environment roots are invalid.");
            }
            // Roots go into a case-insensitive sorted set; a non-string entry or a duplicate after
            // canonicalization throws. For example D:\b and C:\a\ come out as C:\a then D:\b.
            var canonicalRoots = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            if (rootList != null)
            {
                foreach (var root in rootList)
                {
                    if (!(root is string) || !canonicalRoots.Add(CanonicalRoot((string)root)))
                    {
                        throw new IOException("Continuation environment roots are invalid.");
                    }
                }
            }
            // The rebuilt entry always has the same three keys, so Canonical yields identical text
            // for equivalent inputs.
            return new object[]
            {
                new Dictionary<string, object>
                {
                    { "environmentId", "local" },
                    { "cwd", environmentCwd },
                    { "runtimeWorkspaceRoots", System.Linq.Enumerable.ToArray(canonicalRoots) }
                }
            };
        }

        /// <summary>
        /// Checks the reserved turn/start against the snapshot. Any exception from canonicalizing
        /// paths or serializing values is caught, so the method returns false instead of throwing.
        /// </summary>
        private bool ValidStart(Dictionary<string, object> parameters)
        {
            try
            {
                // Every key must be in the allowed list, and threadId and model must match
                // exactly. A missing threadId or model reads as null and fails.
                if (parameters == null || System.Linq.Enumerable.Any(parameters.Keys, delegate(string key)
                    { return Array.IndexOf(new[]
                        {
                            "threadId", "input", "clientUserMessageId", "model", "effort", "cwd",
                            "approvalPolicy", "approvalsReviewer", "sandboxPolicy", "permissions",
                            "disabledPluginIds", "turnTrigger", "parentTurnId", "rootTurnId",
                            "additionalContext", "toolOutput", "environments", "runtimeWorkspaceRoots",
                            "cyberAccessProgram", "serviceTier", "multiAgentMode", "summary",
                            "personality", "responsesapiClientMetadata", "outputSchema",
                            "collaborationMode"
                        }, key) < 0; }) ||
                    StringValue(parameters, "threadId") != threadId ||
                    StringValue(parameters, "model") != model)
                {
                    return false;
                }
                object raw;
                // When the effort key is present, its value must equal the captured effort, so
                // null matches only a null capture. An absent key is accepted.
                if (parameters.TryGetValue("effort", out raw) && !object.Equals(raw, effort)) return false;
                // A non-null cwd must canonicalize to the captured cwd, ignoring case. With no
                // captured cwd, any non-null cwd fails.
                if (parameters.TryGetValue("cwd", out raw) && raw != null &&
                    (cwd == null || !(raw is string) || !string.Equals(CanonicalRoot((string)raw), cwd, StringComparison.OrdinalIgnoreCase))) return false;
                // The input must be a single text item holding exactly the fixed continuation
                // text. It may contain only type, text and an optional empty text_elements list.
                var input = Value(parameters, "input") as System.Collections.IList;
                if (input == null || input.Count != 1) return false;
                var first = input[0] as Dictionary<string, object>;
                if (first == null || System.Linq.Enumerable.Any(first.Keys, delegate(string key) { return key != "type" && key != "text" && key != "text_elements"; }) ||
                    StringValue(first, "type") != "text" || StringValue(first, "text") != "繼續執行")
                {
                    return false;
                }
                if (first.TryGetValue("text_elements", out raw))
                {
                    var elements = raw as System.Collections.IList;
                    if (elements == null || elements.Count != 0) return false;
                }
                // Both approval keys must be present in the request, each serializing to the same
                // canonical JSON as the captured value. When the policy lacks approvalsReviewer,
                // the request must send null for it.
                foreach (var key in new[] { "approvalPolicy", "approvalsReviewer" })
                {
                    if (!parameters.TryGetValue(key, out raw) ||
                        Canonical(raw) != Canonical(Value(policy, key))) return false;
                }
                var rawPermissions = Value(parameters, "permissions");
                var rawSandbox = Value(parameters, "sandboxPolicy");
                var profile = Value(policy, "permissions") as Dictionary<string, object>;
                // Exactly one of permissions or sandboxPolicy must be sent. A permissions string
                // must equal the captured profile id. A sandboxPolicy is allowed only when the
                // policy has no profile, and must equal the captured sandbox object. Sending both
                // or neither fails.
                if ((rawPermissions != null && rawSandbox != null) ||
                    (rawPermissions != null && (!(rawPermissions is string) || profile == null ||
                        StringValue(profile, "id") != (string)rawPermissions)) ||
                    (rawPermissions == null && (profile != null || rawSandbox == null)) ||
                    (rawSandbox != null && Canonical(rawSandbox) != Canonical(Value(policy, "sandbox")))) return false;
                // These fields must be absent or null in the automatic turn.
                foreach (var key in new[] { "turnTrigger", "parentTurnId", "rootTurnId", "toolOutput", "cyberAccessProgram", "serviceTier", "outputSchema", "collaborationMode" })
                {
                    if (Value(parameters, key) != null) return false;
                }
                // disabledPluginIds may only be an empty list; multiAgentMode, summary and
                // personality are limited to the fixed values shown.
                if ((raw = Value(parameters, "disabledPluginIds")) != null &&
                    (!(raw is System.Collections.IList) || ((System.Collections.IList)raw).Count != 0)) return false;
                if ((raw = Value(parameters, "multiAgentMode")) != null &&
                    !object.Equals(raw, "explicitRequestOnly")) return false;
                if ((raw = Value(parameters, "summary")) != null &&
                    (!(raw is string) || Array.IndexOf(new[] { "none", "auto", "concise", "detailed" }, (string)raw) < 0)) return false;
                if ((raw = Value(parameters, "personality")) != null &&
                    (!(raw is string) || Array.IndexOf(new[] { "none", "friendly", "pragmatic" }, (string)raw) < 0)) return false;
                // Roots, client metadata and additional context are each optional and checked by
                // their own helpers.
                if (!ValidRuntimeRoots(Value(parameters, "runtimeWorkspaceRoots")) ||
                    !ValidClientMetadata(Value(parameters, "responsesapiClientMetadata")) ||
                    !ValidAdditionalContext(Value(parameters, "additionalContext")))
                {
                    return false;
                }
                // The request's environments, normalized and bound to cwd, must equal the captured
                // ones. Omitting them gives an empty list, which matches only a summary captured
                // without environments.
                var expectedContext = ParseFrontendContext(frontendContextJson);
                if (!string.Equals(Canonical(NormalizeEnvironments(Value(parameters, "environments"), cwd)),
                    Canonical(Value(expectedContext, "environments")), StringComparison.Ordinal))
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts at most 64 roots. Each root must be a captured root, the captured cwd, or one of
        /// the sandbox's writableRoots when the sandbox type is workspaceWrite. A non-string entry
        /// makes CanonicalRoot throw, which ValidStart turns into a refusal.
        /// </summary>
        private bool ValidRuntimeRoots(object value)
        {
            if (value == null)
            {
                return true;
            }
            var roots = value as System.Collections.IList;
            if (roots == null || roots.Count > 64)
            {
                return false;
            }
            var sandbox = Value(policy, "sandbox") as Dictionary<string, object>;
            if (sandbox == null)
            {
                return false;
            }
            // writableRoots entries are canonicalized the same way before comparison, so C:\proj\
            // in the policy matches C:\PROJ in the request.
            var writableRoots = Value(sandbox, "writableRoots") as System.Collections.IList;
            string sandboxType = StringValue(sandbox, "type");
            foreach (var rawRoot in roots)
            {
                string root = rawRoot as string;
                string canonical = CanonicalRoot(root);
                if (capturedRuntimeRoots.Contains(canonical))
                {
                    continue;
                }
                if (cwd != null && string.Equals(CanonicalRoot(cwd), canonical, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (sandboxType != "workspaceWrite" || writableRoots == null ||
                    !System.Linq.Enumerable.Any(System.Linq.Enumerable.Cast<object>(writableRoots),
                        delegate(object allowed)
                        {
                            return allowed is string &&
                                string.Equals(CanonicalRoot((string)allowed), canonical, StringComparison.OrdinalIgnoreCase);
                        }))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Client metadata, when present, must hold only workspace_kind, with the value project or
        /// projectless.
        /// </summary>
        private static bool ValidClientMetadata(object value)
        {
            if (value == null)
            {
                return true;
            }
            var metadata = value as Dictionary<string, object>;
            return metadata != null && metadata.Count == 1 &&
                Array.IndexOf(new[] { "project", "projectless" }, StringValue(metadata, "workspace_kind")) >= 0;
        }

        private bool ValidAdditionalContext(object value)
        {
            // Conditional Desktop behavior is allowed only through known, non-authorizing context.
            // Unknown or authority-bearing context remains rejected by the typed gate.
            if (value == null)
            {
                return true;
            }
            // At most the two known keys may appear, and each must wrap an object with exactly
            // kind and value.
            var context = value as Dictionary<string, object>;
            if (context == null || context.Count > 2 || System.Linq.Enumerable.Any(context.Keys,
                    delegate(string key)
                    {
                        return key != "codex_apps_client_time_context" && key != "codex_git_state";
                    }))
            {
                return false;
            }
            foreach (var entry in context)
            {
                var item = entry.Value as Dictionary<string, object>;
                if (item == null || item.Count != 2 || !item.ContainsKey("kind") || !item.ContainsKey("value"))
                {
                    return false;
                }
                string text = StringValue(item, "value");
                // The time context must be an application item of at most 512 characters that
                // matches the fixed template with a timezone name and a four-two-two digit date.
                // The pattern checks digit shapes, not whether the date exists.
                if (entry.Key == "codex_apps_client_time_context")
                {
                    if (StringValue(item, "kind") == "application" &&
                        text != null && text.Length <= 512 &&
                        System.Text.RegularExpressions.Regex.IsMatch(text,
                            "^<timezone>[A-Za-z0-9_+/-]{1,128}</timezone>\\n<current_date>[0-9]{4}-[0-9]{2}-[0-9]{2}</current_date>\\nUse this client time context for user-facing dates, times, and schedules instead of the execution host's timezone and current date\\.$"))
                    {
                        continue;
                    }
                    return false;
                }
                // The git state must be marked untrusted and pass ValidGitContext.
                if (StringValue(item, "kind") != "untrusted" || !ValidGitContext(text))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Accepts only a fixed wrapper around an HTML-escaped JSON document. The document must
        /// describe this thread and operation before the turn request, and every field must come
        /// from a closed set of keys, types and bounds.
        /// </summary>
        private bool ValidGitContext(string text)
        {
            const string prefix = "<environment_context>\n  <git source=\"app\" trust=\"untrusted\">";
            const string suffix = "</git>\n</environment_context>";
            // The whole text is limited to 3947 UTF-8 bytes, the same figure later passed as the
            // serializer's MaxJsonLength.
            if (text == null || Encoding.UTF8.GetByteCount(text) > 3947 ||
                !text.StartsWith(prefix, StringComparison.Ordinal) || !text.EndsWith(suffix, StringComparison.Ordinal))
            {
                return false;
            }
            string escapedDocument = text.Substring(prefix.Length, text.Length - prefix.Length - suffix.Length);
            // &amp; is decoded last, so the escaped text &amp;lt; becomes the literal &lt; rather
            // than being decoded a second time into <.
            string rawDocumentJson = escapedDocument
                .Replace("&quot;", "\"")
                .Replace("&#39;", "'")
                .Replace("&lt;", "<")
                .Replace("&gt;", ">")
                .Replace("&amp;", "&");
            // Re-escaping must reproduce the original exactly. This refuses any unescaped special
            // character and any entity outside the five handled; for instance, a bare double quote
            // fails because it would come back as &quot;.
            if (EscapeHtml(rawDocumentJson) != escapedDocument)
            {
                return false;
            }
            const int maximumUtf8Bytes = 3947;
            var document = new JavaScriptSerializer { MaxJsonLength = maximumUtf8Bytes }
                .Deserialize<Dictionary<string, object>>(rawDocumentJson);
            // Only the listed keys are allowed. schemaVersion must be 1, phase before_turn_request
            // and hostId local. threadId and clientUserMessageId must equal the captured values,
            // and status must be one of the four listed.
            if (document == null ||
                System.Linq.Enumerable.Any(document.Keys, delegate(string key)
                {
                    return Array.IndexOf(new[]
                    {
                        "schemaVersion", "phase", "hostId", "sessionId", "threadId", "clientUserMessageId",
                        "appVersion", "appServerVersion", "status", "capturedAt", "worktreeId",
                        "headCommitSha", "branch", "detached", "upstream", "remotes", "remotesOmitted",
                        "failureReason", "headUnavailableReason", "branchUnavailableReason",
                        "upstreamUnavailableReason", "remotesUnavailableReason", "omissionReason",
                        "omittedFields"
                    }, key) < 0;
                }) ||
                !object.Equals(Value(document, "schemaVersion"), 1) ||
                StringValue(document, "phase") != "before_turn_request" ||
                StringValue(document, "hostId") != "local" ||
                StringValue(document, "threadId") != threadId ||
                StringValue(document, "clientUserMessageId") != operationId ||
                Array.IndexOf(new[] { "complete", "partial", "failed", "not_git" }, StringValue(document, "status")) < 0)
            {
                return false;
            }
            // capturedAt must parse as a date and time in the invariant culture; a missing value
            // reads as null and fails to parse.
            DateTimeOffset captured;
            if (!DateTimeOffset.TryParse(
                    StringValue(document, "capturedAt"),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind,
                    out captured))
            {
                return false;
            }
            // These identifiers are optional. When present, each must be a string of at most 256
            // characters without control characters, and an empty string is allowed.
            foreach (var key in new[] { "sessionId", "worktreeId", "appVersion", "appServerVersion" })
            {
                if (!OptionalText(Value(document, key), 256))
                {
                    return false;
                }
            }
            if (!OptionalText(Value(document, "branch"), 1024))
            {
                return false;
            }
            // A head commit, if present, must be 40 or 64 hex characters in either case.
            var headSha = Value(document, "headCommitSha");
            if (headSha != null && (!(headSha is string) || !System.Text.RegularExpressions.Regex.IsMatch((string)headSha, "^(?:[0-9a-fA-F]{40}|[0-9a-fA-F]{64})$")))
            {
                return false;
            }
            if (Value(document, "detached") != null && !(Value(document, "detached") is bool))
            {
                return false;
            }
            // remotesOmitted is required and must be an integer from 0 through 1000000; unlike
            // most fields here, a missing value fails.
            var omitted = Value(document, "remotesOmitted");
            if (!(omitted is int) || (int)omitted < 0 || (int)omitted > 1000000)
            {
                return false;
            }
            // Each failure reason is optional but limited to the codes accepted by
            // ValidGitFailure.
            foreach (var key in new[] { "failureReason", "headUnavailableReason", "branchUnavailableReason", "upstreamUnavailableReason", "remotesUnavailableReason", "omissionReason" })
            {
                if (!ValidGitFailure(Value(document, key)))
                {
                    return false;
                }
            }
            // An upstream object may hold only remoteName, mergeRef and trackingRef, each optional
            // text of at most 1024 characters.
            var upstream = Value(document, "upstream") as Dictionary<string, object>;
            if (Value(document, "upstream") != null && (upstream == null ||
                System.Linq.Enumerable.Any(upstream.Keys, delegate(string key) { return Array.IndexOf(new[] { "remoteName", "mergeRef", "trackingRef" }, key) < 0; }) ||
                System.Linq.Enumerable.Any(upstream.Values, delegate(object item) { return !OptionalText(item, 1024); })))
            {
                return false;
            }
            // At most 16 remotes are allowed. Each needs a non-empty name and may carry a fetch
            // URL of up to 2048 characters and an unavailability reason.
            var remotes = Value(document, "remotes") as System.Collections.IList;
            if (Value(document, "remotes") != null && (remotes == null || remotes.Count > 16))
            {
                return false;
            }
            if (remotes != null)
            {
                foreach (var raw in remotes)
                {
                    var remote = raw as Dictionary<string, object>;
                    if (remote == null || System.Linq.Enumerable.Any(remote.Keys, delegate(string key) { return Array.IndexOf(new[] { "name", "fetchUrl", "unavailableReason" }, key) < 0; }) ||
                        !ValidText(StringValue(remote, "name"), 256, false) ||
                        !OptionalText(Value(remote, "fetchUrl"), 2048) ||
                        !ValidGitFailure(Value(remote, "unavailableReason")))
                    {
                        return false;
                    }
                }
            }
            // omittedFields may hold at most two entries, each upstream or branch; repeats are not
            // checked.
            var omittedFields = Value(document, "omittedFields") as System.Collections.IList;
            if (Value(document, "omittedFields") != null &&
                (omittedFields == null || omittedFields.Count > 2 ||
                 System.Linq.Enumerable.Any(System.Linq.Enumerable.Cast<object>(omittedFields), delegate(object item) { return !object.Equals(item, "upstream") && !object.Equals(item, "branch"); })))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Null means no failure; otherwise the value must be one of the listed reason codes.
        /// </summary>
        private static bool ValidGitFailure(object value)
        {
            return value == null || (value is string &&
                Array.IndexOf(new[] { "timeout", "cancelled", "command_failed", "size_limit", "invalid_value", "unresolved", "unsafe_url" }, (string)value) >= 0);
        }

        /// <summary>
        /// Null passes. A string passes when it fits the limit and has no control characters, even
        /// if it is empty.
        /// </summary>
        private static bool OptionalText(object value, int maximum)
        {
            return value == null || (value is string && ValidText((string)value, maximum, true));
        }

        /// <summary>
        /// Turns an absolute path into the form used for comparisons. GetFullPath resolves . and ..
        /// segments, and trailing separators are removed except on a bare root. For example
        /// C:\work\sub\..\ becomes C:\work, while C:\ stays C:\. Casing is kept because callers
        /// compare ignoring case.
        /// </summary>
        private static string CanonicalRoot(string value)
        {
            // Null, empty, over 4096 characters, containing control characters or not rooted all
            // throw.
            if (!ValidText(value, 4096, false) || !Path.IsPathRooted(value))
            {
                throw new IOException("Continuation runtime root is not absolute.");
            }
            var rootName = Path.GetPathRoot(value);
            // A root shorter than three characters or ending in a colon, as in C:foo or \foo,
            // depends on the current drive or directory and is refused.
            if (string.IsNullOrEmpty(rootName) || rootName.Length < 3 || rootName.EndsWith(":", StringComparison.Ordinal))
            {
                throw new IOException("Continuation runtime root is drive-relative.");
            }
            var full = Path.GetFullPath(value);
            var fullRoot = Path.GetPathRoot(full);
            return full.Length == fullRoot.Length ? full : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Validates a rollout path and returns it with an uppercase drive letter. Only
        /// drive-letter paths are accepted, written with \ or / or with the \\?\ prefix. Relative
        /// segments are never resolved, so any . or .. component is refused.
        /// </summary>
        internal static string CanonicalRolloutPath(string value)
        {
            if (!ValidText(value, 4096, false))
            {
                throw new IOException("Continuation rollout path is invalid.");
            }
            // With the extended prefix, the prefix is removed and forward slashes are then refused
            // anywhere in the path.
            bool extended = value.StartsWith("\\\\?\\", StringComparison.Ordinal);
            string normalized = extended ? value.Substring(4) : value;
            // The path needs a letter, a colon and a separator followed by at least one more
            // character. Without the extended prefix, the separator may be / as well as \.
            if (normalized.Length < 4 ||
                ((normalized[0] < 'A' || normalized[0] > 'Z') && (normalized[0] < 'a' || normalized[0] > 'z') ||
                 normalized[1] != ':' || normalized[2] != '\\' && (extended || normalized[2] != '/') ||
                 extended && normalized.IndexOf('/') >= 0))
            {
                throw new IOException("Continuation rollout path is not a local absolute drive path.");
            }
            // Once slashes become backslashes, every component between separators must be
            // non-empty, so a trailing or doubled separator is refused.
            normalized = normalized.Replace('/', '\\');
            string[] components = normalized.Substring(3).Split('\\');
            foreach (string component in components)
            {
                // A component cannot be . or .., end with a dot or space, exceed 255 characters,
                // or contain control characters or any of the listed reserved characters.
                if (component.Length == 0 || component.Length > 255 ||
                    component == "." || component == ".." ||
                    component.EndsWith(".", StringComparison.Ordinal) ||
                    component.EndsWith(" ", StringComparison.Ordinal) ||
                    Array.Exists(component.ToCharArray(), delegate(char character)
                    { return char.IsControl(character) || "<>:\"|?*".IndexOf(character) >= 0; }))
                {
                    throw new IOException("Continuation rollout path has an ambiguous component.");
                }
                // Device names are checked on the text before the first dot, so nul.txt and
                // COM1.log are refused like NUL and COM1. COM or LPT followed by a digit or a
                // superscript one, two or three counts as a device.
                string stem = component.Split('.')[0];
                string device = stem.TrimEnd(' ').ToUpperInvariant();
                if (Array.IndexOf(new[] { "CON", "PRN", "AUX", "NUL", "CONIN$", "CONOUT$" }, device) >= 0 ||
                    device.Length == 4 && (device.StartsWith("COM", StringComparison.Ordinal) ||
                                           device.StartsWith("LPT", StringComparison.Ordinal)) &&
                    (device[3] >= '0' && device[3] <= '9' || "¹²³".IndexOf(device[3]) >= 0))
                {
                    throw new IOException("Continuation rollout path uses a device component.");
                }
            }
            // For example, \\?\c:\logs\run.jsonl becomes C:\logs\run.jsonl, so extended and plain
            // spellings compare equal.
            return char.ToUpperInvariant(normalized[0]) + normalized.Substring(1);
        }

        /// <summary>
        /// Requires a non-null string no longer than maximum and free of control characters; an
        /// empty string is allowed only when empty is true.
        /// </summary>
        private static bool ValidText(string value, int maximum, bool empty)
        {
            return value != null && value.Length <= maximum && (empty || value.Length > 0) &&
                !System.Linq.Enumerable.Any(value, delegate(char character) { return char.IsControl(character); });
        }

        /// <summary>
        /// Inverse of the decoding in ValidGitContext. &amp; is escaped first so that the entities
        /// added afterwards are not escaped twice.
        /// </summary>
        private static string EscapeHtml(string value)
        {
            return value
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&#39;");
        }

        /// <summary>
        /// Checks a thread/resume request against the snapshot: the captured thread and listed keys
        /// only, no inline history, the captured rollout path and a fixed first page. Config,
        /// instructions, environments, model, directories, roots and permissions must also match
        /// the capture. Unlike ValidStart, most fields are checked only when non-null, and any
        /// exception counts as a mismatch.
        /// </summary>
        private bool ValidResume(Dictionary<string, object> parameters)
        {
            try
            {
                if (parameters == null || StringValue(parameters, "threadId") != threadId ||
                    System.Linq.Enumerable.Any(parameters.Keys, delegate(string key) {
                        return Array.IndexOf(new[] {
                            "threadId", "excludeTurns", "initialTurnsPage", "model", "modelProvider",
                            "cwd", "approvalPolicy", "approvalsReviewer", "sandbox", "permissions",
                            "runtimeWorkspaceRoots", "history", "path", "personality", "config",
                            "developerInstructions", "environments"
                        }, key) < 0; }))
                {
                    return false;
                }
                object raw;
                // excludeTurns, when present, must be a boolean, so a JSON null fails.
                if (parameters.TryGetValue("excludeTurns", out raw) && !(raw is bool)) return false;
                // Supplying history is never allowed.
                if (Value(parameters, "history") != null) return false;
                // A non-null path must canonicalize to the captured rollout path, ignoring case.
                // Without a captured path, every supplied path fails.
                if (parameters.TryGetValue("path", out raw) && raw != null &&
                    (!(raw is string) || rolloutPath == null ||
                     !string.Equals(CanonicalRolloutPath((string)raw), rolloutPath, StringComparison.OrdinalIgnoreCase))) return false;
                if (parameters.TryGetValue("initialTurnsPage", out raw) && raw != null)
                {
                    var page = raw as Dictionary<string, object>;
                    // The first page must be exactly limit 5, itemsView full and sortDirection
                    // desc, with no other keys.
                    if (page == null || page.Count != 3 || !object.Equals(Value(page, "limit"), 5) ||
                        StringValue(page, "itemsView") != "full" || StringValue(page, "sortDirection") != "desc")
                    {
                        return false;
                    }
                }
                if ((raw = Value(parameters, "personality")) != null &&
                    (!(raw is string) || Array.IndexOf(new[] { "none", "friendly", "pragmatic" }, (string)raw) < 0)) return false;
                // The request is projected the same way the captured summary was, so config and
                // instruction digests compare as canonical strings. An unacceptable config makes
                // the projection throw, which the catch turns into false.
                var current = ParseFrontendContext(ProjectFrontendContext(parameters, verifyAppCommand));
                var expected = ParseFrontendContext(frontendContextJson);
                var rawConfig = Value(parameters, "config") as Dictionary<string, object>;
                // Projection drops the effort override, so it is compared with the captured effort
                // here instead.
                if (rawConfig != null && rawConfig.TryGetValue("model_reasoning_effort", out raw) && !object.Equals(raw, effort)) return false;
                if (!string.Equals(Canonical(Value(current, "config")), Canonical(Value(expected, "config")), StringComparison.Ordinal) ||
                    !string.Equals(Canonical(Value(current, "developerInstructions")),
                        Canonical(Value(expected, "developerInstructions")), StringComparison.Ordinal))
                {
                    return false;
                }
                // Environments are optional on resume. When present, they must normalize, bound to
                // cwd, to the captured list.
                if (Value(parameters, "environments") != null &&
                    !string.Equals(Canonical(NormalizeEnvironments(Value(parameters, "environments"), cwd)),
                        Canonical(Value(expected, "environments")), StringComparison.Ordinal))
                {
                    return false;
                }
                // Model and provider may be omitted, but a non-null value must equal the captured
                // one exactly.
                if (parameters.TryGetValue("model", out raw) && raw != null &&
                    !object.Equals(raw, model)) return false;
                if (parameters.TryGetValue("modelProvider", out raw) && raw != null &&
                    !object.Equals(raw, modelProvider)) return false;
                if (parameters.TryGetValue("cwd", out raw) && raw != null &&
                    (cwd == null || !(raw is string) || !string.Equals(CanonicalRoot((string)raw), cwd, StringComparison.OrdinalIgnoreCase))) return false;
                // Unlike ValidStart, the supplied roots must form exactly the captured set after
                // canonicalization, with no duplicates and nothing extra.
                if (parameters.TryGetValue("runtimeWorkspaceRoots", out raw) && raw != null)
                {
                    var currentRoots = raw as System.Collections.IList;
                    if (currentRoots == null || currentRoots.Count > 64)
                    {
                        return false;
                    }
                    var suppliedRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var currentRoot in currentRoots)
                    {
                        if (!(currentRoot is string) || !suppliedRoots.Add(CanonicalRoot((string)currentRoot)))
                        {
                            return false;
                        }
                    }
                    if (!suppliedRoots.SetEquals(capturedRuntimeRoots))
                    {
                        return false;
                    }
                }
                // Approval fields are optional here; when non-null they must match the captured
                // policy canonically.
                foreach (var key in new[] { "approvalPolicy", "approvalsReviewer" })
                {
                    if (parameters.TryGetValue(key, out raw) && raw != null &&
                        Canonical(raw) != Canonical(Value(policy, key))) return false;
                }
                // Sending both fails. permissions must name the captured profile id, and sandbox
                // is a mode string rather than an object.
                var rawPermissions = Value(parameters, "permissions");
                var rawSandbox = Value(parameters, "sandbox");
                if (rawPermissions != null && rawSandbox != null) return false;
                if (rawPermissions != null)
                {
                    var profile = Value(policy, "permissions") as Dictionary<string, object>;
                    if (!(rawPermissions is string) || profile == null || StringValue(profile, "id") != (string)rawPermissions) return false;
                }
                if (rawSandbox != null)
                {
                    var policySandbox = Value(policy, "sandbox") as Dictionary<string, object>;
                    var sandboxType = policySandbox == null ? null : StringValue(policySandbox, "type");
                    // The captured sandbox type maps to the mode name the request must use:
                    // readOnly to read-only, workspaceWrite to workspace-write, dangerFullAccess
                    // to danger-full-access. Any other captured type refuses every sandbox string.
                    var actual = sandboxType == "readOnly" ? "read-only" :
                        sandboxType == "workspaceWrite" ? "workspace-write" :
                        sandboxType == "dangerFullAccess" ? "danger-full-access" : null;
                    if (!(rawSandbox is string) || actual == null || (string)rawSandbox != actual) return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Admits five startup reads. Four of them must have no parameters at all, while
        /// plugin/installed may carry only a list of directories and a list of plugin names.
        /// </summary>
        internal static bool IsReadOnlyDesktopStartupRequest(string method, Dictionary<string, object> parameters)
        {
            if (method != "collaborationMode/list" &&
                method != "account/gatewayOAuth/read" && method != "remoteControl/status/read" &&
                method != "windowsSandbox/readiness" && method != "plugin/installed")
            {
                return false;
            }
            if (method != "plugin/installed")
            {
                return parameters == null || parameters.Count == 0;
            }
            if (parameters == null)
            {
                return true;
            }
            if (System.Linq.Enumerable.Any(parameters.Keys, delegate(string key)
                {
                    return key != "cwds" && key != "installSuggestionPluginNames";
                }))
            {
                return false;
            }
            try
            {
                object raw;
                // At most 64 cwds entries, with no duplicates ignoring case. Each must be an
                // absolute path whose canonical root is a drive such as C:\, so UNC paths fail.
                // CanonicalRoot throws on bad input, and the catch turns that into false.
                if (parameters.TryGetValue("cwds", out raw) && raw != null)
                {
                    var roots = raw as System.Collections.IList;
                    if (roots == null || roots.Count > 64)
                    {
                        return false;
                    }
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var value in roots)
                    {
                        if (!(value is string))
                        {
                            return false;
                        }
                        var canonical = CanonicalRoot((string)value);
                        var drive = Path.GetPathRoot(canonical);
                        if (drive == null || drive.Length != 3 || drive[1] != ':' || !seen.Add(canonical))
                        {
                            return false;
                        }
                    }
                }
                // At most 256 plugin names, each a non-empty string of at most 256 characters
                // without control characters.
                if (parameters.TryGetValue("installSuggestionPluginNames", out raw) && raw != null)
                {
                    var names = raw as System.Collections.IList;
                    if (names == null || names.Count > 256)
                    {
                        return false;
                    }
                    foreach (var value in names)
                    {
                        if (!(value is string) || !ValidText((string)value, 256, false))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fixed list of read and list methods allowed while armed, matched exactly and
        /// case-sensitively.
        /// </summary>
        private static bool IsReadOnlyRequest(string method)
        {
            return Array.IndexOf(new[]
            {
                "initialize", "initialized", "account/read", "account/rateLimits/read",
                "model/list", "models/list", "config/read", "configRequirements/read",
                "experimentalFeature/list", "skills/list", "plugin/list", "app/list",
                "mcpServerStatus/list", "permissionProfile/list",
                "thread/list", "thread/read", "thread/loaded/list", "thread/turns/list",
                "thread/items/list", "thread/backgroundTerminals/list", "thread/goal/get",
                "environment/list", "environment/read", "fs/readFile", "fs/listDirectory",
                "fs/getMetadata", "fs/read", "fs/list", "fs/stat"
            }, method) >= 0;
        }

        /// <summary>
        /// Returns null for a null dictionary, a missing key or a JSON null, so callers cannot tell
        /// these cases apart.
        /// </summary>
        private static object Value(Dictionary<string, object> dictionary, string key)
        {
            object value;
            return dictionary != null && dictionary.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// A present value that is not a string also reads as null.
        /// </summary>
        private static string StringValue(Dictionary<string, object> dictionary, string key)
        {
            return Value(dictionary, key) as string;
        }

        /// <summary>
        /// Serializes with dictionary keys sorted ordinally at every level, so key order never
        /// changes the result while list order still does. Output longer than 32768 characters
        /// makes the serializer throw.
        /// </summary>
        private static string Canonical(object value)
        {
            return new JavaScriptSerializer { MaxJsonLength = 32768 }.Serialize(Normalize(value, 0));
        }

        private static object Normalize(object value, int depth)
        {
            // Nesting deeper than 12 levels throws, which bounds the recursion.
            if (depth > 12)
            {
                throw new IOException("Continuation metadata nesting exceeded its bound.");
            }
            // Dictionaries become sorted copies and lists become List copies; scalars are returned
            // as they are.
            var dictionary = value as System.Collections.Generic.IDictionary<string, object>;
            if (dictionary != null)
            {
                var ordered = new SortedDictionary<string, object>(StringComparer.Ordinal);
                foreach (var item in dictionary)
                {
                    ordered.Add(item.Key, Normalize(item.Value, depth + 1));
                }
                return ordered;
            }
            var list = value as System.Collections.IList;
            if (list != null)
            {
                var normalized = new List<object>();
                foreach (var item in list)
                {
                    normalized.Add(Normalize(item, depth + 1));
                }
                return normalized;
            }
            return value;
        }

        /// <summary>
        /// Every refusal uses the same message and returns false, which lets callers write a check
        /// followed by || Reject(out rejection).
        /// </summary>
        private static bool Reject(out string rejection)
        {
            rejection = "Automatic continuation is pending or this continuation was already attempted.";
            return false;
        }

        /// <summary>
        /// Shared identity check: non-blank, at most 4096 characters and free of control
        /// characters, otherwise IOException.
        /// </summary>
        private static void RequireText(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 4096 ||
                Array.Exists(value.ToCharArray(), delegate(char item) { return char.IsControl(item); }))
            {
                throw new IOException("Continuation identity is invalid.");
            }
        }
    }
}
