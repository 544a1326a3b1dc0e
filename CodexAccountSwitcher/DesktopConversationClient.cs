/*
 * Runs one guarded hand-off of a conversation to the managed desktop app. OpenAsync connects a
 * transport lazily and polls owner discovery until a window claims the thread. InterruptAsync asks
 * that owner to stop the checkpointed turn, and StartTurnAsync sends a single follow-up turn that
 * CreateTurnRequest builds from the checkpoint's saved cwd, model, environments and permissions.
 * Every step re-runs Check against the checkpoint and the live session, and each reply must name
 * the owner id that discovery found. InterruptAsync, which calls OpenAsync, must succeed before
 * StartTurnAsync; both sends are limited to one attempt per instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher
{
    public sealed class DesktopConversationClient : IDisposable
    {
        private readonly DesktopSessionState state;
        /// <summary>
        /// Creates the transport; OpenAsync calls it only while no transport is held, and the
        /// internal constructor lets a caller supply its own factory.
        /// </summary>
        private readonly Func<CancellationToken, Task<IDesktopConversationTransport>> connect;
        private readonly Action validate;
        private IDesktopConversationTransport transport;
        /// <summary>
        /// Client id of the owning window from discovery; cleared at the start of every OpenAsync
        /// and on Dispose, so an empty value blocks StartTurnAsync.
        /// </summary>
        private string owner;
        private bool disposed;
        /// <summary>
        /// Used with startAttempted below as once-only flags flipped from 0 to 1 by CompareExchange
        /// and never reset, so a second send is refused even when the first one failed.
        /// </summary>
        private int startAttempted;
        private int interruptAttempted;
        public DesktopConversationClient(DesktopSessionState state)
        {
            this.state = state;
            // Captured by the closure, so the package target check stops repeating once it has
            // succeeded, while the live-state check runs on every call; if ValidateTarget throws,
            // the flag stays false and the check runs again next time.
            var packageValidated = false;
            validate = () => {
                ValidateLiveState(state);
                if (!packageValidated) {
                    DesktopContinuationCompatibility.ValidateTarget(DesktopPackageTarget.Resolve(state.App.ExecutablePath));
                    packageValidated = true;
                }
            };
            connect = async token => await DesktopConversationPipe.ConnectAsync(state, token).ConfigureAwait(false);
        }
        /// <summary>
        /// This constructor does no live-state or package check of its own; those come only from
        /// the supplied validate.
        /// </summary>
        internal DesktopConversationClient(DesktopSessionState state, Action validate,
            Func<CancellationToken, Task<IDesktopConversationTransport>> connect)
        {
            this.state = state;
            this.validate = validate;
            this.connect = connect;
        }
        private static void ValidateLiveState(DesktopSessionState state)
        {
            // Every condition must hold: control enabled, transport ready, state exactly
            // "running", no backend exit code, and both host and app still Same per DesktopNative.
            if (state == null || !state.ControlEnabled || !state.TransportReady || state.State != "running"
                || state.BackendExitCode != null || !DesktopNative.Same(state.Host)
                || !DesktopNative.Same(state.App))
                throw new UserError("桌面對話的受管連線已改變，已停止自動中止與續聊。");
        }
        internal static void ValidateCheckpoint(DesktopSessionState state, DesktopContinuationCheckpoint checkpoint)
        {
            Guid sessionId;
            Guid threadId;
            // Session id must parse as 32 hex digits ("N") and thread id as a hyphenated GUID
            // ("D"). Session id is compared ordinally with the state's, so letter case matters.
            // Generation must also match, the turn id must be 1–128 letters, digits, '_' or '-',
            // and home paths must match after Canonical, ignoring case.
            if (state == null || checkpoint == null || !Guid.TryParseExact(checkpoint.SessionId, "N", out sessionId)
                || !Guid.TryParseExact(checkpoint.ThreadId, "D", out threadId)
                || checkpoint.SessionId != state.SessionId || checkpoint.Generation != state.Generation
                || string.IsNullOrWhiteSpace(checkpoint.TurnId) || !Regex.IsMatch(checkpoint.TurnId, "^[A-Za-z0-9_-]{1,128}$")
                || !string.Equals(DesktopSessionFiles.Canonical(checkpoint.Home), DesktopSessionFiles.Canonical(state.Home), StringComparison.OrdinalIgnoreCase))
                throw new UserError("原對話與受管桌面身分不符，已停止自動續聊。");
        }
        private void Check(DesktopContinuationCheckpoint checkpoint)
        {
            // The disposed flag is tested before any validation, so a disposed client never
            // reaches the session checks.
            if (disposed) throw new ObjectDisposedException(nameof(DesktopConversationClient));
            ValidateCheckpoint(state, checkpoint);
            validate();
        }
        public async Task OpenAsync(DesktopContinuationCheckpoint checkpoint, CancellationToken cancellation)
        {
            Check(checkpoint);
            // The transport is reused across calls; if connect throws, it stays null and the next
            // OpenAsync tries again.
            if (transport == null) {
                transport = await connect(cancellation).ConfigureAwait(false);
            }
            var loaded = Stopwatch.StartNew();
            owner = null;
            // Polls for up to 30 seconds with a 300 ms pause, so about 100 tries at most,
            // re-running Check on each pass.
            while (loaded.Elapsed < TimeSpan.FromSeconds(30)) {
                cancellation.ThrowIfCancellationRequested();
                Check(checkpoint);
                var response = await transport.RequestAsync("thread-owner-discovery", DesktopContinuationCompatibility.OwnerVersion,
                    new Dictionary<string, object> {
                        { "hostId", "local" },
                        { "conversationId", checkpoint.ThreadId }
                    }, null, cancellation).ConfigureAwait(false);
                var result = Json.Str(response, "resultType");
                if (result == "success") {
                    var candidate = Json.Str(response, "handledByClientId");
                    Guid parsed;
                    // The owner must be a hyphenated GUID; anything else aborts instead of leaving
                    // a value EnsureOwnerReply would later accept.
                    if (!Guid.TryParseExact(candidate, "D", out parsed))
                        throw new UserError("無法驗證桌面對話的擁有視窗。");
                    owner = candidate;
                    return;
                }
                // Only "no-client-found" means the window may still be loading; any other error
                // stops the loop at once.
                if (Json.Str(response, "error") != "no-client-found")
                    throw new UserError("桌面尚未接受原對話的連線，已停止自動續聊。");
                await Task.Delay(300, cancellation).ConfigureAwait(false);
            }
            throw new UserError("原對話尚未在受管 Codex 載入完成，已停止自動續聊；不會重複送出訊息。");
        }
        public async Task InterruptAsync(DesktopContinuationCheckpoint checkpoint, CancellationToken cancellation)
        {
            await OpenAsync(checkpoint, cancellation).ConfigureAwait(false);
            Check(checkpoint);
            // The flag is set before sending, so a timeout or exception still blocks a second
            // interrupt on this instance.
            if (Interlocked.CompareExchange(ref interruptAttempted, 1, 0) != 0)
                throw new UserError("此回合的中止要求已送出，請先確認原對話狀態。");
            var response = await transport.RequestAsync("thread-follower-interrupt-turn", DesktopContinuationCompatibility.InterruptVersion,
                new Dictionary<string, object> {
                    { "hostId", "local" },
                    { "conversationId", checkpoint.ThreadId },
                    { "mode", "system" },
                    { "expectedTurnId", checkpoint.TurnId }
                }, owner, cancellation).ConfigureAwait(false);
            EnsureOwnerReply(response);
            var result = Json.Map(response, "result");
            // ok must be the boolean true itself, and interruptedTurnId must equal the
            // checkpoint's turn, so stopping some other turn counts as failure.
            if (result == null || !Equals(Get(result, "ok"), true)
                || Json.Str(result, "interruptedTurnId") != checkpoint.TurnId)
                throw new UserError("未確認原回合已正常中止，已停止自動切換。");
        }
        public async Task<string> StartTurnAsync(DesktopContinuationCheckpoint checkpoint, string messageId,
            CancellationToken cancellation)
        {
            Guid ignored;
            // Accepts the id in either 32-digit or hyphenated GUID form, and rejects it before any
            // session state is touched.
            if (!Guid.TryParseExact(messageId, "N", out ignored) && !Guid.TryParseExact(messageId, "D", out ignored))
                throw new UserError("續聊操作識別無效，尚未送出訊息。");
            Check(checkpoint);
            // Requires an earlier successful OpenAsync, because the owner id is only set there.
            if (transport == null || string.IsNullOrEmpty(owner))
                throw new UserError("原對話尚未完成連線，尚未送出續聊訊息。");
            // Flipped before the request goes out, so if the reply is lost the message is not sent
            // again.
            if (Interlocked.CompareExchange(ref startAttempted, 1, 0) != 0)
                throw new UserError("此續聊要求已嘗試送出，已停止重送，請查看原對話。");
            var turnStart = CreateTurnRequest(checkpoint, messageId);
            var response = await transport.RequestAsync("thread-follower-start-turn", DesktopContinuationCompatibility.StartVersion,
                new Dictionary<string, object> {
                    { "hostId", "local" },
                    { "conversationId", checkpoint.ThreadId },
                    { "turnStart", new { request = turnStart,
                        context = new { useAppServerPermissionDefault = false, inheritThreadSettings = false,
                            writingBlockContextPrepared = true } } }
                }, owner, cancellation).ConfigureAwait(false);
            EnsureOwnerReply(response);
            // The new turn id is read from result.result.turn.id; it must differ from the
            // interrupted turn and follow the same character rule.
            var turn = Json.Str(Json.Map(Json.Map(Json.Map(response, "result"), "result"), "turn"), "id");
            if (string.IsNullOrWhiteSpace(turn) || turn == checkpoint.TurnId
                || !Regex.IsMatch(turn, "^[A-Za-z0-9_-]{1,128}$"))
                throw new UserError("續聊要求已送出，但尚未確認新回合；已停止重送，請查看原對話。");
            return turn;
        }
        internal static Dictionary<string, object> CreateTurnRequest(DesktopContinuationCheckpoint checkpoint,
            string messageId)
        {
            var request = new Dictionary<string, object> {
                { "threadId", checkpoint.ThreadId },
                { "input", new[] { new { type = "text", text = "繼續執行" } } },
                { "clientUserMessageId", messageId }
            };
            // Optional fields are added only when non-empty, so missing settings are left out
            // rather than sent blank.
            if (!string.IsNullOrEmpty(checkpoint.Cwd)) request["cwd"] = checkpoint.Cwd;
            if (!string.IsNullOrEmpty(checkpoint.Model)) request["model"] = checkpoint.Model;
            if (!string.IsNullOrEmpty(checkpoint.Effort)) request["effort"] = checkpoint.Effort;
            if (checkpoint.RuntimeWorkspaceRoots.Length != 0)
                request["runtimeWorkspaceRoots"] = checkpoint.RuntimeWorkspaceRoots.ToArray();
            var context = ContinuationAdmission.ValidateFrontendContextJson(checkpoint.FrontendContextJson);
            var values = Json.Object(context);
            var storedEnvironment = values["environments"];
            // Merging the stored environments with the checkpoint cwd must give back the same
            // context; any difference means the local environment has changed.
            if (ContinuationAdmission.MergeFrontendEnvironment(context, storedEnvironment, checkpoint.Cwd) != context)
                throw new UserError("原對話的本機執行環境已改變，尚未送出續聊訊息。");
            var environments = storedEnvironment as System.Collections.IList;
            // Only a non-empty environment list is forwarded.
            if (environments != null && environments.Count != 0)
                request["environments"] = storedEnvironment;
            // Permissions text must be present and at most 65536 characters before it is parsed.
            if (string.IsNullOrWhiteSpace(checkpoint.PermissionsJson) || checkpoint.PermissionsJson.Length > 65536)
                throw new UserError("原對話權限尚未確認，尚未送出續聊訊息。");
            var permissions = Json.Object(checkpoint.PermissionsJson);
            // All four keys must exist and sandbox must be an object; permissions may be null, but
            // if set it must be an object.
            if (permissions == null || !permissions.ContainsKey("approvalPolicy")
                || !permissions.ContainsKey("approvalsReviewer") || !permissions.ContainsKey("sandbox")
                || !permissions.ContainsKey("permissions") || Json.Map(permissions, "sandbox") == null
                || (permissions["permissions"] != null && Json.Map(permissions, "permissions") == null))
                throw new UserError("原對話權限資料不完整，尚未送出續聊訊息。");
            request["approvalPolicy"] = permissions["approvalPolicy"];
            request["approvalsReviewer"] = permissions["approvalsReviewer"];
            var profile = Json.Map(permissions, "permissions");
            // With no profile, the stored sandbox is sent as sandboxPolicy; with a profile, only
            // its id (at most 256 characters) is sent as permissions, and no sandbox is sent.
            if (profile == null) {
                request["sandboxPolicy"] = permissions["sandbox"];
            } else {
                var id = Json.Str(profile, "id");
                if (string.IsNullOrWhiteSpace(id) || id.Length > 256)
                    throw new UserError("原對話的權限設定檔無法確認，尚未送出續聊訊息。");
                request["permissions"] = id;
            }
            return request;
        }
        private void EnsureOwnerReply(Dictionary<string, object> response)
        {
            // Both a success result and the same owner id are required, so a reply handled by
            // another window is rejected.
            if (Json.Str(response, "resultType") != "success" || Json.Str(response, "handledByClientId") != owner)
                throw new UserError("桌面對話的擁有視窗已改變或未接受要求，已停止自動重送。");
        }
        private static object Get(Dictionary<string, object> value, string key)
        {
            object result;
            return value == null || !value.TryGetValue(key, out result) ? null : result;
        }
        public void Dispose()
        {
            // Later calls then fail in Check; the once-only flags are not reset, because a
            // disposed client cannot be used again.
            disposed = true;
            if (transport != null) transport.Dispose();
            transport = null;
            owner = null;
        }
    }
}
