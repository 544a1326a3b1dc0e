/*
 * Runs a local relay between a desktop app's standard streams and a managed host's WebSocket.
 * Launch checks come first: pass-through arguments are filtered, the endpoint is parsed from the
 * environment, and ValidateLaunch proves the process chain relay → app → host and reads a private
 * session snapshot. VerifyListener then confirms the host owns the loopback port. RunAsync pumps
 * newline-delimited JSON from input to the socket and socket messages back to output. Every frame
 * in both directions passes ValidateMessage or ValidateResponse before it moves on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
namespace CodexAccountSwitcher {
    internal static class DesktopAppRelay
    {
        /// <summary>
        /// Upper bound for any single line read from input and for ordinary replies: 32 × 1024 ×
        /// 1024 = 33,554,432 bytes.
        /// </summary>
        internal const int MaximumMessageBytes = 32 * 1024 * 1024;
        /// <summary>
        /// Larger bound of 128 MiB allowed only for replies that ValidateResponse accepts as
        /// history envelopes.
        /// </summary>
        private const int MaximumHistoryResponseBytes = DesktopHistoryReply.MaximumBytes;
        /// <summary>
        /// Writes no byte-order mark and throws on invalid byte sequences instead of substituting
        /// characters.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Splits a stream into lines at byte 10; offset and available persist between calls, so
        /// one instance must serve a whole stream or buffered bytes after a line are lost.
        /// </summary>
        private sealed class LineReader
        {
            private readonly Stream input;
            private int offset;
            private int available;
            private readonly byte[] buffer = new byte[16384];
            internal LineReader(Stream input) { this.input = input; }
            /// <summary>
            /// Accumulates bytes up to the next newline across as many 16 KiB reads as needed,
            /// returns the line without its terminator, and returns null only on a clean end of
            /// stream.
            /// </summary>
            internal async Task<byte[]> ReadAsync(CancellationToken cancellation)
            {
                using var output = new MemoryStream();
                for (;;)
                {
                    if (offset == available)
                    {
                        available = await input.ReadAsync(buffer, 0, buffer.Length, cancellation).ConfigureAwait(false);
                        offset = 0;
                        // A read of zero bytes means end of stream: leftover partial data is an
                        // error, while nothing pending ends the sequence.
                        if (available == 0)
                        {
                            if (output.Length != 0) throw new IOException("Incomplete managed relay NDJSON frame.");
                            return null;
                        }
                    }
                    var index = offset;
                    while (index < available && buffer[index] != 10) index++;
                    // The bound is checked before copying, so a line that never ends stops growing
                    // once it would pass 32 MiB instead of filling memory.
                    if (output.Length + index - offset > MaximumMessageBytes) throw new IOException("Managed relay message exceeds its bound.");
                    output.Write(buffer, offset, index - offset);
                    offset = index;
                    // No newline in the rest of the buffer: refill and keep appending to the same
                    // line.
                    if (offset >= available) continue;
                    // Steps past the newline so the next call starts on the following line.
                    offset++;
                    var bytes = output.ToArray();
                    // Drops one trailing carriage return so CRLF-terminated lines pass the no-CR
                    // rule in ValidateMessage; for input "ab\r\n" the result is "ab".
                    if (bytes.Length > 0 && bytes[bytes.Length - 1] == 13) Array.Resize(ref bytes, bytes.Length - 1);
                    ValidateMessage(bytes);
                    return bytes;
                }
            }
        }
        /// <summary>
        /// Six 32-bit fields read back to back from the table filled by GetExtendedTcpTable in
        /// VerifyListener.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TcpRow
        {
            public uint State, LocalAddress, LocalPort, RemoteAddress, RemotePort, Pid;
        }
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr table, ref int length, bool order, int family, int kind, uint reserved);
        /// <summary>
        /// Swaps the two low bytes of the stored port into host order; for example Port(0x901F) =
        /// (0x1F &lt;&lt; 8) | 0x90 = 8080.
        /// </summary>
        private static int Port(uint value) { return ((int)value & 255) << 8 | (int)((value >> 8) & 255); }
        /// <summary>
        /// Builds the first WebSocket message: a JSON object with a type, version 1 and the pipe
        /// path, which may be null.
        /// </summary>
        internal static byte[] CreateGreeting(string appToolsPipePath)
        {
            if (appToolsPipePath != null)
            {
                const string prefix = @"\\.\pipe\";
                // A pipe path must be the pipe prefix plus 1 to 128 printable ASCII characters
                // with no slash or backslash, so the name cannot point at another directory.
                if (!appToolsPipePath.StartsWith(prefix, StringComparison.Ordinal)
                    || appToolsPipePath.Length <= prefix.Length || appToolsPipePath.Length - prefix.Length > 128
                    || appToolsPipePath.Substring(prefix.Length).Any(c => c < 33 || c > 126 || c == '\\' || c == '/'))
                    throw new IOException("Invalid managed desktop tool broker pipe.");
            }
            var bytes = Utf8.GetBytes(Json.Encode(new { type = "switcherDesktopRelay", version = 1, appToolsPipePath = appToolsPipePath }));
            // Caps the encoded greeting at 2048 bytes.
            if (bytes.Length > 2048) throw new IOException("Managed desktop relay context is too large.");
            return bytes;
        }
        internal static Task SendGreetingAsync(WebSocket socket, string appToolsPipePath, CancellationToken cancellation)
        {
            var bytes = CreateGreeting(appToolsPipePath);
            return socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellation);
        }
        /// <summary>
        /// True only when "app-server" appears and none of the startup-policy, sign-out, help or
        /// version flags are present.
        /// </summary>
        internal static bool IsRpcServer(string[] args) { return args != null && Array.IndexOf(args, "app-server") >= 0 && !args.Any(a => IsStartupPolicyMode(a) || a == "--startup-sign-out" || a == "--help" || a == "--version" || a == "-h" || a == "-V"); }
        private static bool IsStartupPolicyMode(string arg) { return arg == "--startup-oauth" || arg == "--print-startup-config"; }
        /// <summary>
        /// Accepts either a lone version flag or exactly one app-server mode, one startup policy
        /// mode, one client identity and at most one analytics flag, in any order and at most 24
        /// arguments; anything else throws.
        /// </summary>
        internal static void ValidatePassThroughArgs(string[] args)
        {
            if (args != null && args.Length == 1 && (args[0] == "--version" || args[0] == "-V")) return;
            int serverModes = 0, startupModes = 0, identities = 0, analytics = 0;
            if (args == null || args.Length > 24) throw new IOException("Unsupported managed relay startup command.");
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg == "app-server") { serverModes++; continue; }
                if (IsStartupPolicyMode(arg)) { startupModes++; continue; }
                if (arg == "--analytics-default-enabled") { analytics++; continue; }
                // A trailing -c or --startup-client-info with no value fails both tests and
                // reaches the final throw.
                if (arg == "-c" && ++i < args.Length)
                {
                    var v = args[i];
                    // Only two fixed feature switches and the two URL overrides that match the
                    // environment are allowed as -c values.
                    if (v == "features.code_mode_host=true" || v == "features.windows_sandbox_service=true"
                        || MatchesUrlOverride(v, "chatgpt_base_url", "CODEX_APP_SERVER_CHATGPT_BASE_URL")
                        || MatchesUrlOverride(v, "openai_base_url", "CODEX_APP_SERVER_OPENAI_BASE_URL")) continue;
                    throw new IOException("Unsupported managed relay startup configuration.");
                }
                else if (arg == "--startup-client-info" && ++i < args.Length)
                {
                    var v = args[i];
                    // The identity must be a JSON object of exactly three keys: name and title
                    // fixed, version 1–64 characters of letters, digits, dots, plus or minus.
                    if (v == null || v.Length > 512) throw new IOException("Invalid managed relay startup identity.");
                    var info = Json.Object(v);
                    if (info == null || info.Count != 3 || Json.Str(info, "name") != "codex_desktop" || Json.Str(info, "title") != "Codex Desktop"
                        || !Regex.IsMatch(Json.Str(info, "version"), "^[A-Za-z0-9.+-]{1,64}$")) throw new IOException("Invalid managed relay startup identity.");
                    identities++; continue;
                }
                throw new IOException("Unsupported managed relay startup command.");
            }
            // Counts are checked after the loop, so a missing mode or a repeated identity is
            // rejected even when each argument was valid alone.
            if (serverModes != 1 || startupModes != 1 || identities != 1 || analytics > 1) throw new IOException("Unsupported managed relay startup command.");
        }
        /// <summary>
        /// True only when the environment variable is set and the value is exactly the key, "=",
        /// and the Json.Encode form of the variable's trimmed text.
        /// </summary>
        private static bool MatchesUrlOverride(string value, string key, string environment)
        {
            var actual = Environment.GetEnvironmentVariable(environment);
            return !string.IsNullOrWhiteSpace(actual) && value == key + "=" + Json.Encode(actual.Trim());
        }
        internal static DesktopAppRelayEndpoint ParseEndpoint(string raw)
        {
            Uri uri;
            if (string.IsNullOrEmpty(raw) || raw.Length > 2048 || !Uri.TryCreate(raw, UriKind.Absolute, out uri)
                || uri.Scheme != "ws" || uri.Host != "127.0.0.1" || uri.Port < 1 || uri.Port > 65535
                || uri.AbsolutePath != "/rpc" || uri.Query != "" || uri.Fragment != "")
                throw new IOException("Invalid managed relay endpoint.");
            // Missing user info yields a single element and is rejected, as is any user name other
            // than "switcher".
            var user = uri.UserInfo.Split(new[] { ':' }, 2);
            if (user.Length != 2 || Uri.UnescapeDataString(user[0]) != "switcher")
                throw new IOException("Invalid managed relay endpoint.");
            var secret = Uri.UnescapeDataString(user[1]);
            // The secret must be 24–256 characters from letters, digits, underscore and hyphen.
            if (secret.Length < 24 || secret.Length > 256 || secret.Any(c => !(c >= 'a' && c <= 'z') && !(c >= 'A' && c <= 'Z') && !(c >= '0' && c <= '9') && c != '_' && c != '-'))
                throw new IOException("Invalid managed relay endpoint.");
            var clean = new UriBuilder(uri) { UserName = "", Password = "" }.Uri;
            return new DesktopAppRelayEndpoint(clean, "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("switcher:" + secret)));
        }
        internal static DesktopAppRelayEndpoint ReadEndpoint()
        {
            return ParseEndpoint(Environment.GetEnvironmentVariable("CAS_DESKTOP_RELAY_ENDPOINT"));
        }
        /// <summary>
        /// All three identities must exist, match their expected executables ignoring case, pass
        /// the same check, and form the chain host → app → relay through the descendant check.
        /// </summary>
        internal static bool ValidParentBinding(DesktopProcessIdentity relay, DesktopProcessIdentity app, DesktopProcessIdentity host,
            string relayExecutable, string appExecutable, string hostExecutable, Func<DesktopProcessIdentity, bool> same,
            Func<DesktopProcessIdentity, DesktopProcessIdentity, bool> descendant)
        {
            return relay != null && app != null && host != null && same != null && descendant != null
                && string.Equals(relay.ExecutablePath, relayExecutable, StringComparison.OrdinalIgnoreCase)
                && string.Equals(app.ExecutablePath, appExecutable, StringComparison.OrdinalIgnoreCase)
                && string.Equals(host.ExecutablePath, hostExecutable, StringComparison.OrdinalIgnoreCase)
                && same(relay) && same(app) && same(host) && descendant(relay, app) && descendant(app, host);
        }
        /// <summary>
        /// Proves the launch chain in stages: the host from environment proof, the relay's own
        /// path, the app found among ancestors, then a session snapshot that must agree with all of
        /// them; returns the package target and host identity.
        /// </summary>
        internal static Tuple<DesktopPackageTarget, DesktopProcessIdentity> ValidateLaunch()
        {
            var app = Environment.GetEnvironmentVariable("CAS_DESKTOP_RELAY_APP_EXE");
            var host = Environment.GetEnvironmentVariable("CAS_DESKTOP_RELAY_HOST_EXE");
            var started = Environment.GetEnvironmentVariable("CAS_DESKTOP_RELAY_HOST_STARTED_UTC");
            int hostPid;
            // The host PID is parsed with NumberStyles.None, so signs, spaces and separators fail;
            // zero or negative values are also rejected.
            if (string.IsNullOrWhiteSpace(app) || !Path.IsPathRooted(app) || string.IsNullOrWhiteSpace(host)
                || !Path.IsPathRooted(host) || !int.TryParse(Environment.GetEnvironmentVariable("CAS_DESKTOP_RELAY_HOST_PID"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out hostPid) || hostPid <= 0)
                throw new IOException("Missing managed relay launch proof.");
            var hostIdentity = DesktopNative.Identity(hostPid);
            // The host's recorded start time must equal the environment value exactly, so a reused
            // PID from another process fails.
            if (hostIdentity == null || hostIdentity.StartedUtc != started) throw new IOException("Managed relay host identity changed.");
            var executing = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            // The running relay must be DesktopAppRelay.exe in the same directory as the host
            // executable.
            var expectedRelay = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(host)), "DesktopAppRelay.exe");
            var relayIdentity = DesktopNative.Identity(Process.GetCurrentProcess().Id);
            DesktopProcessIdentity ancestor = relayIdentity; DesktopProcessIdentity appProcess = null;
            var seen = new HashSet<int>();
            // Walks parent links up to 12 levels from the relay, and the seen set stops at any PID
            // cycle; the first ancestor whose executable is the app becomes appProcess.
            for (int i = 0; i < 12 && ancestor != null && seen.Add(ancestor.Pid); ancestor = DesktopNative.Identity(ancestor.ParentPid), i++)
                if (string.Equals(ancestor.ExecutablePath, Path.GetFullPath(app), StringComparison.OrdinalIgnoreCase)) { appProcess = ancestor; break; }
            if (!string.Equals(executing, expectedRelay, StringComparison.OrdinalIgnoreCase)
                || !ValidParentBinding(relayIdentity, appProcess, hostIdentity, expectedRelay, Path.GetFullPath(app), Path.GetFullPath(host), DesktopNative.Same, DesktopNative.IsDescendant))
                throw new IOException("Untrusted managed relay parent.");
            var directory = Environment.GetEnvironmentVariable("CAS_DESKTOP_RELAY_SESSION_DIRECTORY");
            if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathRooted(directory)) throw new IOException("Missing private managed relay catalog.");
            DesktopSessionFiles.VerifyPrivate(directory, false);
            DesktopSessionState snapshot = null;
            var watch = Stopwatch.StartNew();
            // Polls session.json every 40 ms for up to 5 seconds until its host and app agree with
            // the live processes; read errors of type IOException are retried.
            while (watch.Elapsed < TimeSpan.FromSeconds(5))
            {
                try
                {
                    snapshot = DesktopSessionFiles.ReadSnapshot(Path.Combine(directory, "session.json"));
                    if (snapshot != null && DesktopNative.Equal(snapshot.Host, hostIdentity) && snapshot.App != null
                        && string.Equals(snapshot.App.ExecutablePath, Path.GetFullPath(app), StringComparison.OrdinalIgnoreCase)
                        && DesktopNative.Same(snapshot.App) && DesktopNative.IsDescendant(relayIdentity, snapshot.App)) break;
                }
                catch (IOException) { }
                Thread.Sleep(40);
            }
            // After a timeout the last snapshot still replaces appProcess, and the checks below
            // decide whether it is acceptable.
            if (snapshot != null) appProcess = snapshot.App;
            Guid sessionId;
            // The session id must be a 32-digit GUID in N format equal to the session directory's
            // name, with a trailing separator ignored.
            if (snapshot == null || !Guid.TryParseExact(snapshot.SessionId, "N", out sessionId) || Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar)) != snapshot.SessionId || !DesktopNative.Equal(snapshot.Host, hostIdentity) || !ValidParentBinding(relayIdentity, appProcess,
                hostIdentity, expectedRelay, Path.GetFullPath(app), Path.GetFullPath(host), DesktopNative.Same, DesktopNative.IsDescendant))
                throw new IOException("Managed relay private catalog identity changed.");
            var package = ResolveRelayTarget(snapshot.App.ExecutablePath, executing);
            return Tuple.Create(package, hostIdentity);
        }
        internal static DesktopPackageTarget ResolveRelayTarget(string appExecutable, string relayExecutable)
        {
            return ResolveRelayTarget(appExecutable, relayExecutable, DesktopPackageTarget.Resolve);
        }
        /// <summary>
        /// Rejects a package whose CLI executable is this relay, which would otherwise launch
        /// itself; the resolver is passed in, and the two-argument overload uses
        /// DesktopPackageTarget.Resolve.
        /// </summary>
        internal static DesktopPackageTarget ResolveRelayTarget(string appExecutable, string relayExecutable, Func<string, DesktopPackageTarget> resolvePackage)
        {
            var package = resolvePackage(appExecutable);
            if (string.Equals(Path.GetFullPath(package.CliExecutable), Path.GetFullPath(relayExecutable), StringComparison.OrdinalIgnoreCase))
                throw new IOException("Recursive relay target.");
            return package;
        }
        /// <summary>
        /// Succeeds only when the host is still the same process and the TCP table holds a row with
        /// the expected state, the given port, the host's PID and the required local address.
        /// </summary>
        internal static void VerifyListener(DesktopProcessIdentity host, int port)
        {
            if (!DesktopNative.Same(host)) throw new IOException("Managed relay host changed.");
            int length = 0;
            // The first call passes no buffer so the API reports the size it needs; any other
            // status, or a size under 4 bytes or over 16 MiB, is refused.
            if (GetExtendedTcpTable(IntPtr.Zero, ref length, false, 2, 5, 0) != 122 || length < 4 || length > 16777216) throw new IOException("Managed relay listener identity unavailable.");
            var table = Marshal.AllocHGlobal(length);
            try
            {
                if (GetExtendedTcpTable(table, ref length, false, 2, 5, 0) != 0) throw new IOException("Managed relay listener identity unavailable.");
                // The table is a 4-byte row count followed by fixed-size rows, and the count is
                // checked against the buffer length before any row is read.
                int count = Marshal.ReadInt32(table);
                int size = Marshal.SizeOf(typeof(TcpRow));
                if (count < 0 || (long)count * size + 4 > length) throw new IOException("Invalid managed relay listener table.");
                for (int i = 0; i < count; i++)
                {
                    var row = (TcpRow)Marshal.PtrToStructure(IntPtr.Add(table, 4 + i * size), typeof(TcpRow));
                    // The host is checked again inside the match so a process that exited during
                    // the scan does not count as owning the port.
                    if (row.State == 2 && Port(row.LocalPort) == port && row.Pid == host.Pid && row.LocalAddress == 0x0100007F && DesktopNative.Same(host)) return;
                }
                throw new IOException("The relay endpoint is not owned by its managed host.");
            }
            finally { Marshal.FreeHGlobal(table); }
        }
        /// <summary>
        /// Runs the real executable with validated, quoted arguments and returns its exit code;
        /// standard input and output are inherited rather than redirected.
        /// </summary>
        internal static int PassThrough(string executable, string[] args)
        {
            ValidatePassThroughArgs(args);
            var start = new ProcessStartInfo(executable, string.Join(" ", args.Select(ManagedBridge.QuoteArgument))) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
            // Removes relay-specific variables so the child does not see the relay's own endpoint,
            // launch proof or CLI overrides.
            foreach (var key in start.EnvironmentVariables.Keys.Cast<string>().ToArray())
                if (key.StartsWith("CAS_DESKTOP_", StringComparison.OrdinalIgnoreCase) || key == "CODEX_APP_SERVER_WS_URL" || key == "CODEX_APP_SERVER_FORCE_CLI" || key == "CODEX_CLI_PATH") start.EnvironmentVariables.Remove(key);
            using (var process = Process.Start(start))
            {
                // Stderr is drained to Stream.Null while waiting so the child never blocks on a
                // full pipe.
                var stderr = process.StandardError.BaseStream.CopyToAsync(Stream.Null); process.WaitForExit(); stderr.GetAwaiter().GetResult();
                return process.ExitCode;
            }
        }
        internal static void ValidateMessage(byte[] bytes) { ValidateMessage(bytes, bytes.Length); }
        /// <summary>
        /// A frame must be 1 to 32 MiB of valid UTF-8 with no CR or LF, must start and end with
        /// braces after trimming, and must deserialize to a JSON object with nesting up to 128;
        /// parser errors become IOException.
        /// </summary>
        private static void ValidateMessage(byte[] bytes, int length) { if (length == 0 || length > MaximumMessageBytes) throw new IOException("Managed relay message exceeds its bound."); var text = Utf8.GetString(bytes, 0, length); if (text.IndexOf('\n') >= 0 || text.IndexOf('\r') >= 0 || text.TrimStart().Length == 0 || text.TrimStart()[0] != '{' || text.TrimEnd()[text.TrimEnd().Length - 1] != '}') throw new IOException("Invalid managed relay NDJSON frame."); try { if (!(new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = MaximumMessageBytes, RecursionLimit = 128 }.DeserializeObject(text) is Dictionary<string, object>)) throw new IOException("Invalid managed relay JSON object."); } catch (ArgumentException) { throw new IOException("Invalid managed relay JSON object."); } catch (InvalidOperationException) { throw new IOException("Invalid managed relay JSON object."); } }
        /// <summary>
        /// Replies up to 32 MiB get the same rules as messages; larger ones, up to 128 MiB, must
        /// end with a closing brace and have a first 4096 bytes that DesktopHistoryReply reads as a
        /// history envelope.
        /// </summary>
        private static void ValidateResponse(byte[] bytes, int length) { if (length <= MaximumMessageBytes) { ValidateMessage(bytes, length); return; } var envelope = Encoding.ASCII.GetString(bytes, 0, 4096); object id; bool isResult; if (length > MaximumHistoryResponseBytes || bytes[length - 1] != 125 || !DesktopHistoryReply.TryReadEnvelope(envelope, out id, out isResult) || !isResult) throw new IOException("Invalid managed relay history response."); }
        /// <summary>
        /// Each call builds a new LineReader, so bytes read past the first line stay in that reader
        /// and are not seen by a later call.
        /// </summary>
        internal static async Task<byte[]> ReadLineAsync(Stream input, CancellationToken cancellation) { return await new LineReader(input).ReadAsync(cancellation).ConfigureAwait(false); }
        /// <summary>
        /// Sends each validated input line as one complete text message and stops at end of input;
        /// one reader serves the whole stream so buffered bytes carry over.
        /// </summary>
        private static async Task InputAsync(WebSocket socket, Stream input, CancellationToken cancellation)
        {
            var reader = new LineReader(input);
            for (;;)
            {
                var bytes = await reader.ReadAsync(cancellation).ConfigureAwait(false);
                if (bytes == null) break;
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellation).ConfigureAwait(false);
            }
        }
        private static async Task OutputAsync(WebSocket socket, Stream output, CancellationToken cancellation)
        {
            var chunk = new byte[16384];
            // A fresh MemoryStream per message keeps each reply separate from the next.
            for (;;)
                using (var accumulated = new MemoryStream())
                {
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(chunk), cancellation).ConfigureAwait(false);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // A close is clean only when no partial message is pending and the
                            // status is NormalClosure; anything else is an error.
                            if (accumulated.Length != 0 || result.CloseStatus != WebSocketCloseStatus.NormalClosure) throw new IOException("Managed relay closed unexpectedly.");
                            return;
                        }
                        // Only text fragments are accepted, and their total may not pass the 128
                        // MiB history bound.
                        if (result.MessageType != WebSocketMessageType.Text || accumulated.Length + result.Count > MaximumHistoryResponseBytes) throw new IOException("Invalid managed relay WebSocket frame.");
                        accumulated.Write(chunk, 0, result.Count);
                    } while (!result.EndOfMessage);
                    // GetBuffer avoids a copy, but its array can be longer than the data, so the
                    // real length is passed on.
                    var frame = accumulated.GetBuffer(); var length = (int)accumulated.Length;
                    ValidateResponse(frame, length);
                    // Each reply is written as one line with its newline and flushed right away so
                    // the reader sees it without delay.
                    await output.WriteAsync(frame, 0, length, cancellation).ConfigureAwait(false);
                    await output.WriteAsync(new[] { (byte)'\n' }, 0, 1, cancellation).ConfigureAwait(false);
                    await output.FlushAsync(cancellation).ConfigureAwait(false);
                }
        }
        /// <summary>
        /// Pumps both directions at once under a linked token and returns 0 when the first
        /// direction ends cleanly; a fault in that direction propagates.
        /// </summary>
        internal static async Task<int> RunAsync(WebSocket socket, Stream input, Stream output, CancellationToken cancellation)
        {
            using (var stopping = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                // The input loop is started through Task.Run so it begins on the thread pool
                // rather than on the caller's thread.
                var inputCompletion = Task.Run(() => InputAsync(socket, input, stopping.Token));
                var outputCompletion = OutputAsync(socket, output, stopping.Token);
                try
                {
                    var completed = await Task.WhenAny(inputCompletion, outputCompletion).ConfigureAwait(false);
                    // Awaiting the finished task rethrows its failure before any close is
                    // attempted.
                    await completed.ConfigureAwait(false);
                    // The socket is closed on its output side only when it is still open, and the
                    // close is given three seconds.
                    using (var close = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
                        if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", close.Token).ConfigureAwait(false);
                    if (completed == inputCompletion)
                    {
                        // When input ended first, the output side gets up to three seconds to
                        // deliver the remaining replies; its failure is rethrown only if it ended
                        // inside that window.
                        var drained = await Task.WhenAny(outputCompletion, Task.Delay(3000, cancellation)).ConfigureAwait(false);
                        if (drained == outputCompletion) await outputCompletion.ConfigureAwait(false);
                    }
                    return 0;
                }
                finally { stopping.Cancel(); socket.Abort(); ObserveFailure(inputCompletion); ObserveFailure(outputCompletion); }
            }
        }
        /// <summary>
        /// Reads the exception of a faulted task so it counts as observed; tasks that succeed or
        /// are cancelled are left alone.
        /// </summary>
        private static void ObserveFailure(Task task) { task.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted); }
    }
}
