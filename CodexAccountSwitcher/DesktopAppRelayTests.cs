/*
 * Registers self-tests for the desktop relay through a caller-supplied callback, each test being a
 * named delegate that throws when it fails. Most tests call DesktopAppRelay's static helpers
 * directly: target resolution, argument screening, endpoint parsing, greeting building, parent
 * binding and NDJSON line reading. The last tests run RunAsync against two private doubles, a
 * stream that never ends and a socket that closes on request, and also against a real loopback
 * DesktopWebSocketServer. Tests that change files or environment variables undo those changes in
 * finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher {
    /// <summary>
    /// All assertions go through Check and Rejected, so a test fails only by throwing out of its
    /// delegate.
    /// </summary>
    public static class DesktopAppRelayTests {
        /// <summary>
        /// Throws a plain Exception carrying the message, which is how a failed condition reaches
        /// whoever runs the test delegate.
        /// </summary>
        private static void Check(bool value, string message) {
            if (!value) throw new Exception(message);
        }

        /// <summary>
        /// Returns true when the operation throws and false when it completes. The bare catch
        /// counts an exception of any type as a rejection.
        /// </summary>
        private static bool Rejected(Action operation) {
            try {
                operation();
                return false;
            } catch {
                return true;
            }
        }

        /// <summary>
        /// Runs nothing itself. Each call hands the callback a display name and a body, and the
        /// caller decides when and in what order the bodies run.
        /// </summary>
        public static void Register(Action<string, Action> test) {
            test("Desktop relay accepts an upgraded package without bypassing Local Work version or recursive target checks", delegate {
                // The "N" format gives 32 hex digits with no hyphens, so repeated runs get
                // distinct fixture folders under the temp directory.
                string root = Path.Combine(Path.GetTempPath(), "CodexAccountSwitcher-relay-package-" + Guid.NewGuid().ToString("N"));
                string package = Path.Combine(root, "OpenAI.Codex_26.1027.3384.0_x64__2p2nqsd0c76g0");
                string app = Path.Combine(package, "app", "ChatGPT.exe");
                string cli = Path.Combine(package, "app", "resources", "codex.exe");
                try {
                    Directory.CreateDirectory(Path.GetDirectoryName(cli));
                    File.WriteAllText(app, "synthetic App");
                    File.WriteAllText(cli, "synthetic CLI");
                    // The minimal manifest maps application Id "App" to the executable written
                    // above, giving DesktopLauncher.Resolve inside the resolver something to
                    // resolve.
                    File.WriteAllText(Path.Combine(package, "AppxManifest.xml"), "<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\"><Applications><Application Id=\"App\" Executable=\"app/ChatGPT.exe\"/></Applications></Package>");
                    // An archive with arbitrary text sits beside the CLI, so the Local Work policy
                    // check below has an unverified archive to refuse.
                    File.WriteAllText(Path.Combine(Path.GetDirectoryName(cli), "app.asar"), "synthetic updated archive");
                    // Stands in for package lookup. It asserts that it receives the exact App path
                    // and that the manifest resolves. It throws IOException once the CLI file is
                    // gone, which is what makes the last ResolveRelayTarget call fail.
                    Func<string, DesktopPackageTarget> resolve = path => {
                        Check(path == app, "The resolver received another App path.");
                        Check(DesktopLauncher.Resolve(path).AppUserModelId == "OpenAI.Codex_2p2nqsd0c76g0!App", "The manifest was not resolved.");
                        if (!File.Exists(cli)) throw new IOException("Synthetic backend missing.");
                        return new DesktopPackageTarget { AppExecutable = path, CliExecutable = cli, AppId = "App" };
                    };
                    // The relay path lies in the fixture root and not at the CLI, so this call is
                    // the non-recursive case and must succeed.
                    var target = DesktopAppRelay.ResolveRelayTarget(app, Path.Combine(root, "DesktopAppRelay.exe"), resolve);
                    Check(target.CliExecutable == cli && target.AppId == "App", "An upgraded package could not resolve its own CLI.");
                    Check(Rejected(() => DesktopLocalWorkPolicy.ValidateTarget(target)), "The optional Local Work policy accepted an unverified archive.");
                    // Passing the CLI itself as the relay executable would make the resolved
                    // backend the relay. The call must throw even though the resolver succeeds.
                    Check(Rejected(() => DesktopAppRelay.ResolveRelayTarget(app, cli, resolve)), "A recursive CLI target was accepted.");
                    // Removing the CLI makes the resolver throw, so the same call that succeeded
                    // earlier must now be rejected.
                    File.Delete(cli);
                    Check(Rejected(() => DesktopAppRelay.ResolveRelayTarget(app, Path.Combine(root, "DesktopAppRelay.exe"), resolve)), "A package without its CLI was accepted.");
                } finally {
                    // Before the recursive delete, the root must resolve under the temp directory
                    // and carry the fixture prefix, and EnsureNoReparsePoint is called on it. A
                    // Check failing here throws from finally and replaces any exception from the
                    // try block.
                    string full = Path.GetFullPath(root);
                    // Trimming and then appending one backslash makes "C:\Temp" and "C:\Temp\"
                    // compare the same, and keeps a sibling such as "C:\TempX" from matching the
                    // prefix.
                    string tempRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\') + "\\";
                    Check(full.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase) && Path.GetFileName(full).StartsWith("CodexAccountSwitcher-relay-package-", StringComparison.Ordinal), "Unsafe fixture cleanup.");
                    ManagedBridge.EnsureNoReparsePoint(full);
                    if (Directory.Exists(full)) Directory.Delete(full, true);
                }
            });
            // IsRpcServer must be true for app-server without one-shot flags, even when a leading
            // -c override comes first. It must be false for a startup-config print, --version and
            // app-server --help.
            test("Desktop App relay distinguishes startup policy probes from persistent JSON-RPC", delegate {
                Check(DesktopAppRelay.IsRpcServer(new[] {
                    "app-server", "--analytics-default-enabled"
                }) && DesktopAppRelay.IsRpcServer(new[] {
                    "-c", "features.code_mode_host=true",
                    "app-server", "--stdio"
                }), "The actual App RPC command was not relayed.");
                Check(!DesktopAppRelay.IsRpcServer(new[] {
                    "app-server", "--analytics-default-enabled", "--print-startup-config",
                    "--startup-client-info", "{}"
                }) && !DesktopAppRelay.IsRpcServer(new[] { "--version" })
                    && !DesktopAppRelay.IsRpcServer(new[] { "app-server", "--help" }),
                    "A one-shot startup policy/version/help command was mistaken for a persistent RPC stream.");
            });
            test("Desktop App routes the startup OAuth policy query to the bundled CLI", delegate {
                // The client info is a JSON object passed as a single argument after
                // --startup-client-info.
                string info = Json.Encode(new {
                    name = "codex_desktop",
                    title = "Codex Desktop",
                    version = "26.1201.5006.0"
                });
                var baseCommand = new[] {
                    "-c", "features.code_mode_host=true",
                    "app-server", "--analytics-default-enabled",
                    "--startup-oauth", "--startup-client-info", info
                };
                // Because the OAuth query is a one-shot command, IsRpcServer must classify it as
                // not a persistent stream.
                Check(!DesktopAppRelay.IsRpcServer(baseCommand), "The startup query would reach the uninitialized backend.");
                // The base command is accepted on its own and with one extra -c feature override,
                // so not every -c pair is refused.
                DesktopAppRelay.ValidatePassThroughArgs(baseCommand);
                DesktopAppRelay.ValidatePassThroughArgs(baseCommand.Concat(new[] { "-c", "features.windows_sandbox_service=true" }).ToArray());
                // The base already holds --startup-oauth, so each appended flag is either that
                // flag again or a second startup mode. Every one must be rejected.
                foreach (string flag in new[] {
                    "--print-startup-config", "--startup-oauth", "--startup-sign-out", "--stdio"
                }) {
                    Check(Rejected(delegate {
                        DesktopAppRelay.ValidatePassThroughArgs(
                            baseCommand.Concat(new[] {
                                flag
                            }).ToArray());
                    }), "The helper accepted a conflicting startup option.");
                }
                // Without --startup-client-info and its JSON, the OAuth query is refused.
                Check(Rejected(delegate {
                    DesktopAppRelay.ValidatePassThroughArgs(new[] { "app-server", "--startup-oauth" });
                }), "The startup helper accepted a missing desktop identity.");
            });
            // Only the startup-config query and --version pass. Account commands, exec, config
            // set, sign-out and an approval_policy override must each be rejected. That holds even
            // when they are appended to an otherwise accepted command.
            test("Desktop App relay one-shot commands cannot bypass guarded execution or change accounts", delegate {
                string info = Json.Encode(new { name = "codex_desktop", title = "Codex Desktop", version = "26.1021.3705" });
                var baseCommand = new[] { "-c", "features.code_mode_host=true", "app-server", "--analytics-default-enabled", "--print-startup-config", "--startup-client-info", info };
                DesktopAppRelay.ValidatePassThroughArgs(baseCommand);
                DesktopAppRelay.ValidatePassThroughArgs(new[] { "--version" });
                var rejected = new[] {
                    new[] { "login" }, new[] { "logout" }, new[] { "exec", "synthetic" }, new[] { "config", "set", "synthetic" },
                    baseCommand.Concat(new[] { "--startup-sign-out" }).ToArray(),
                    baseCommand.Concat(new[] { "-c", "approval_policy=never" }).ToArray(),
                    baseCommand.Concat(new[] { "exec", "synthetic" }).ToArray()
                };
                foreach (var command in rejected) {
                    Check(Rejected(delegate {
                        DesktopAppRelay.ValidatePassThroughArgs(command);
                    }), "An unguarded CLI command or account mutation was accepted.");
                }
            });
            test("Desktop App relay rejects external endpoints and keeps credentials out of its transport URI", delegate {
                // A 43-character credential is accepted, while "short" in the last bad endpoint
                // below is rejected.
                string token = new string('a', 43);
                // ParseEndpoint moves the user info into an Authorization header. The check
                // expects "Basic " plus base64 of "switcher:" and the token, an empty UserInfo,
                // and no token text anywhere in AbsoluteUri.
                DesktopAppRelayEndpoint loopback = DesktopAppRelay.ParseEndpoint("ws://switcher:" + token + "@127.0.0.1:17891/rpc");
                Check(loopback.Address.UserInfo == "" && loopback.Address.AbsoluteUri.IndexOf(token, StringComparison.Ordinal) < 0
                    && loopback.Authorization == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("switcher:" + token)),
                    "The loopback relay endpoint exposed its credential or changed authentication.");
                // Each bad endpoint changes exactly one part of the accepted one: host, scheme
                // (wss), host name "localhost" in place of the IP, path, an added query, user
                // name, and credential length.
                foreach (string raw in new[] {
                    "ws://switcher:" + token + "@example.invalid:17891/rpc",
                    "wss://switcher:" + token + "@127.0.0.1:17891/rpc",
                    "ws://switcher:" + token + "@localhost:17891/rpc",
                    "ws://switcher:" + token + "@127.0.0.1:17891/other",
                    "ws://switcher:" + token + "@127.0.0.1:17891/rpc?token=other",
                    "ws://other:" + token + "@127.0.0.1:17891/rpc",
                    "ws://switcher:short@127.0.0.1:17891/rpc"
                }) {
                    Check(Rejected(delegate { DesktopAppRelay.ParseEndpoint(raw); }), "An untrusted relay endpoint was accepted.");
                }
            });
            // For both a null pipe and a local pipe name, the greeting must be at most 2048 bytes
            // of JSON with exactly three keys. The type and version values are fixed, and
            // appToolsPipePath echoes the input, null included.
            test("Desktop App relay greeting contains only one bounded local broker pipe or null", delegate {
                foreach (string path in new[] { null, "\\\\.\\pipe\\synthetic-app-tools-123" }) {
                    byte[] bytes = DesktopAppRelay.CreateGreeting(path);
                    var greeting = Json.Object(Encoding.UTF8.GetString(bytes));
                    Check(bytes.Length <= 2048 && greeting.Count == 3
                        && Json.Str(greeting, "type") == "switcherDesktopRelay"
                        && object.Equals(greeting["version"], 1)
                        && object.Equals(greeting["appToolsPipePath"], path),
                        "The greeting changed its exact schema or forwarded another environment value.");
                }
                // Rejected pipe values: empty, a remote UNC path (built by concatenation), a file
                // under the drive root, an empty pipe name, nested segments, a forward slash, a
                // space, a 129-character name and a non-ASCII name.
                string[] invalid = new[] {
                    "", "\\" + "\\remote\\pipe\\broker", Path.GetPathRoot(Path.GetTempPath()) + "broker",
                    "\\\\.\\pipe\\", "\\\\.\\pipe\\a\\b", "\\\\.\\pipe\\a/b", "\\\\.\\pipe\\with space",
                    "\\\\.\\pipe\\" + new string('x', 129), "\\\\.\\pipe\\一"
                };
                foreach (string path in invalid) {
                    Check(Rejected(delegate { DesktopAppRelay.CreateGreeting(path); }), "An invalid broker pipe was forwarded.");
                }
            });
            // Saves both variables first, because the test rewrites process-wide environment state
            // that the finally block must restore. Setting a variable to null there deletes it.
            test("Desktop App relay uses only its private endpoint without changing desktop transport selection", delegate {
                string oldRelay = Environment.GetEnvironmentVariable("CAS_DESKTOP_RELAY_ENDPOINT");
                string oldDesktop = Environment.GetEnvironmentVariable("CODEX_APP_SERVER_WS_URL");
                try {
                    string relayEndpoint = "ws://switcher:" + new string('c', 43) + "@127.0.0.1:17892/rpc";
                    Environment.SetEnvironmentVariable("CAS_DESKTOP_RELAY_ENDPOINT", relayEndpoint);
                    // The desktop variable points somewhere else, so port 17892 can only come from
                    // the relay variable.
                    Environment.SetEnvironmentVariable("CODEX_APP_SERVER_WS_URL", "ws://untrusted.invalid/rpc");
                    Check(DesktopAppRelay.ReadEndpoint().Address.Port == 17892, "The relay used the public desktop transport override.");
                    Environment.SetEnvironmentVariable("CAS_DESKTOP_RELAY_ENDPOINT", null);
                    // A valid endpoint placed only in the desktop variable must still make
                    // ReadEndpoint throw, so ReadEndpoint reads the relay variable alone.
                    Environment.SetEnvironmentVariable("CODEX_APP_SERVER_WS_URL", relayEndpoint);
                    Check(Rejected(delegate { DesktopAppRelay.ReadEndpoint(); }), "The relay fell back to a public desktop endpoint.");
                } finally {
                    Environment.SetEnvironmentVariable("CAS_DESKTOP_RELAY_ENDPOINT", oldRelay);
                    Environment.SetEnvironmentVariable("CODEX_APP_SERVER_WS_URL", oldDesktop);
                }
            });
            // values.Contains acts as the liveness predicate and firstParents as the parent
            // relation. All three cases pass the identities' own executable paths and change only
            // liveness or ancestry.
            test("Desktop App relay requires its exact live App parent and Host ownership", delegate {
                string directory = Path.GetTempPath();
                var host = new DesktopProcessIdentity { Pid = 11, ExecutablePath = Path.Combine(directory, "DesktopRuntimeHost.exe") };
                var app = new DesktopProcessIdentity { Pid = 12, ExecutablePath = Path.Combine(directory, "synthetic-app.exe") };
                var relay = new DesktopProcessIdentity { Pid = 13, ExecutablePath = Path.Combine(directory, "DesktopAppRelay.exe") };
                var values = new HashSet<DesktopProcessIdentity> { host, app, relay };
                // && binds tighter than ||, so the relation holds for exactly two pairs: relay
                // under App, and App under Host.
                Func<DesktopProcessIdentity, DesktopProcessIdentity, bool> firstParents = delegate(DesktopProcessIdentity child, DesktopProcessIdentity parent) {
                    return child == relay && parent == app || child == app && parent == host;
                };
                Check(DesktopAppRelay.ValidParentBinding(relay, app, host, relay.ExecutablePath, app.ExecutablePath, host.ExecutablePath,
                    values.Contains, firstParents), "The known managed launch ancestry was rejected.");
                Check(!DesktopAppRelay.ValidParentBinding(relay, app, host, relay.ExecutablePath, app.ExecutablePath, host.ExecutablePath,
                    values.Contains, delegate { return false; }), "An unrelated App was allowed to invoke the relay.");
                // With the Host no longer live, the same ancestry must be refused.
                values.Remove(host);
                Check(!DesktopAppRelay.ValidParentBinding(relay, app, host, relay.ExecutablePath, app.ExecutablePath, host.ExecutablePath,
                    values.Contains, firstParents), "A stale Host authorized the relay.");
            });
            // ReadLineAsync must return the line without its CR LF, byte for byte, multi-byte
            // UTF-8 included.
            test("Desktop App relay bounds NDJSON and rejects malformed UTF8 JSON and truncated lines", delegate {
                byte[] value = Encoding.UTF8.GetBytes("{\"text\":\"繼續執行\"}");
                using (MemoryStream input = new MemoryStream(value.Concat(new byte[] { 13, 10 }).ToArray())) {
                    Check(DesktopAppRelay.ReadLineAsync(input, CancellationToken.None).GetAwaiter().GetResult().SequenceEqual(value), "The relay changed UTF8 or CRLF framing.");
                }
                // Bad inputs: 0xc3 starts a two-byte UTF-8 sequence but 0x28 is not a continuation
                // byte; "{bad}" is not JSON; "[]" is not an object; "{}" has no newline; "\n" is
                // an empty line.
                byte[][] invalid = new[] {
                    new byte[] { 0xc3, 0x28, 10 },
                    Encoding.UTF8.GetBytes("{bad}\n"), Encoding.UTF8.GetBytes("[]\n"),
                    Encoding.UTF8.GetBytes("{}"), Encoding.UTF8.GetBytes("\n")
                };
                foreach (byte[] data in invalid) Check(Rejected(delegate {
                    using (MemoryStream stream = new MemoryStream(data)) DesktopAppRelay.ReadLineAsync(stream, CancellationToken.None).GetAwaiter().GetResult();
                }), "An invalid NDJSON record reached the transport.");
                // The buffer is one byte past 33554432 (2^25) bytes, and ValidateMessage must
                // throw on it.
                Check(Rejected(delegate { DesktopAppRelay.ValidateMessage(new byte[33554433]); }), "The message bound was not enforced.");
            });
            // The empty MemoryStream gives stdin EOF at once. RunAsync must return 0 after exactly
            // one close call on the socket and must write nothing to output.
            test("Desktop App relay normal stdin EOF closes WebSocket and exits zero", delegate {
                using (var socket = new ClosingSocket()) using (var input = new MemoryStream())
                using (var output = new MemoryStream()) using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5))) {
                    Check(DesktopAppRelay.RunAsync(socket, input, output, timeout.Token).GetAwaiter().GetResult() == 0
                        && socket.NormalCloseOutputs == 1 && output.Length == 0, "Normal App stdin EOF was reported as a backend crash.");
                }
            });
            // Every receive reports a binary message, and stdin never ends, so only the socket
            // side can stop RunAsync. It must throw with output still empty, and the 5-second
            // token limits the wait.
            test("Desktop App relay rejects binary WebSocket data without writing stdout", delegate {
                using (var socket = new ClosingSocket { BinaryFrame = true })
                using (var input = new BlockingInput(new byte[0])) using (var output = new MemoryStream())
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5))) {
                    Check(Rejected(delegate { DesktopAppRelay.RunAsync(socket, input, output, timeout.Token).GetAwaiter().GetResult(); }) && output.Length == 0,
                        "A binary frame was written into App NDJSON.");
                }
            });
            test("Desktop App relay delivers a large history record followed by a short reply over loopback", delegate {
                string token = new string('b', 43);
                string first = "{\"id\":8,\"result\":{\"history\":\"";
                string boundary = "一個字\"}}";
                // The padding makes the ASCII prefix exactly 16383 bytes, so the emoji's four
                // UTF-8 bytes sit at offsets 16383 to 16386, across the 16384 mark. About 32 MiB
                // of 'b' follows, and the three-byte CJK characters in the boundary end the
                // record.
                string history = first + new string('a', 16383 - first.Length)
                    + "😀" + new string('b', 33554432) + boundary;
                Exception failure = null;
                using (var done = new ManualResetEventSlim())
                using (var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(25)))
                using (var server = new DesktopWebSocketServer(token, delegate { return true; }, delegate(DesktopWebSocketConnection connection) {
                    try {
                        connection.SendHistoryReply(history, deadline.Token);
                        connection.SendText("{\"id\":9,\"result\":{}}", deadline.Token);
                        connection.Close(1000, "");
                    } catch (Exception ex) { failure = ex; } finally { done.Set(); }
                })) {
                    server.Start();
                    // The endpoint is parsed from the server's own URI, and the resulting
                    // Authorization header is sent on connect.
                    var endpoint = DesktopAppRelay.ParseEndpoint(server.Endpoint.AbsoluteUri);
                    // Empty BlockingInput keeps stdin open forever, so RunAsync can only finish
                    // because the server closes.
                    using (var socket = new ClientWebSocket()) using (var input = new BlockingInput(new byte[0])) using (var output = new MemoryStream()) {
                        // With no proxy, ClientWebSocket connects straight to the loopback server.
                        socket.Options.Proxy = null;
                        socket.Options.SetRequestHeader("Authorization", endpoint.Authorization);
                        socket.ConnectAsync(endpoint.Address, deadline.Token).GetAwaiter().GetResult();
                        Check(DesktopAppRelay.RunAsync(socket, input, output, deadline.Token).GetAwaiter().GetResult() == 0 && done.Wait(1000) && failure == null,
                            "A large reply disconnected the relay.");
                        // GetBuffer can return an array longer than the data, so every read is
                        // bounded by historyBytes or output.Length.
                        byte[] buffer = output.GetBuffer();
                        int historyBytes = Encoding.UTF8.GetByteCount(history);
                        // The checks cover three things: the emoji's four bytes decode intact at
                        // offset 16383, the boundary ends the history bytes, and the remainder is
                        // exactly a newline, the short reply and a newline.
                        Check(Encoding.UTF8.GetString(buffer, 16383, 4) == "😀"
                            && Encoding.UTF8.GetString(buffer, historyBytes - Encoding.UTF8.GetByteCount(boundary), Encoding.UTF8.GetByteCount(boundary)) == boundary
                            && Encoding.UTF8.GetString(buffer, historyBytes, (int)output.Length - historyBytes) == "\n{\"id\":9,\"result\":{}}\n",
                            "A UTF-8 boundary or the next reply was corrupted.");
                    }
                }
            });
            test("Desktop App relay actual loopback WebSocket preserves Unicode records and normal server close", delegate {
                string token = new string('b', 43);
                string greeting = null;
                string first = null;
                string second = null;
                Exception serverError = null;
                var finished = new ManualResetEventSlim(false);
                // The handler runs the exchange on a pool thread. It reads three text messages
                // (the greeting, then two stdin lines), sends one reply and closes with 1000.
                using (var server = new DesktopWebSocketServer(token, delegate { return true; }, delegate(DesktopWebSocketConnection connection) {
                    Task.Run(() => {
                        try {
                            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10))) {
                                greeting = connection.ReadText(timeout.Token);
                                first = connection.ReadText(timeout.Token);
                                second = connection.ReadText(timeout.Token);
                                connection.SendText("{\"reply\":\"正常結束\"}", timeout.Token);
                                connection.Close(1000, "");
                            }
                        } catch (Exception ex) { serverError = ex; } finally { finished.Set(); }
                    });
                }))
                using (var socket = new ClientWebSocket()) using (var input = new BlockingInput(System.Text.Encoding.UTF8.GetBytes("{\"text\":\"繼續執行\"}\n{\"second\":true}\n")))
                using (var output = new MemoryStream()) using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12))) {
                    server.Start();
                    var endpoint = DesktopAppRelay.ParseEndpoint(server.Endpoint.AbsoluteUri);
                    socket.Options.Proxy = null;
                    socket.Options.SetRequestHeader("Authorization", endpoint.Authorization);
                    socket.ConnectAsync(endpoint.Address, timeout.Token).GetAwaiter().GetResult();
                    // The greeting is sent before RunAsync starts, so it is the first message the
                    // server reads, and its pipe path is null.
                    DesktopAppRelay.SendGreetingAsync(socket, null, timeout.Token).GetAwaiter().GetResult();
                    // The stopwatch guards against RunAsync waiting on blocked stdin after the
                    // server closes; the run must take under 6 seconds.
                    var elapsed = Stopwatch.StartNew();
                    Check(DesktopAppRelay.RunAsync(socket, input, output, timeout.Token).GetAwaiter().GetResult() == 0, "A normal guarded backend close did not exit successfully.");
                    Check(finished.Wait(1000) && serverError == null && Json.Str(Json.Object(greeting), "type") == "switcherDesktopRelay"
                        && Json.Object(greeting)["appToolsPipePath"] == null && first == "{\"text\":\"繼續執行\"}" && second == "{\"second\":true}"
                        && Encoding.UTF8.GetString(output.ToArray()) == "{\"reply\":\"正常結束\"}\n"
                        && elapsed.Elapsed < TimeSpan.FromSeconds(6),
                        "Loopback WebSocket records changed or normal server close waited on blocked App stdin.");
                }
                // finished is not in a using block, so it is disposed here after the server and
                // socket are gone.
                finished.Dispose();
            });
        }

        /// <summary>
        /// Serves its bytes only through ReadAsync, then returns a task that completes only on
        /// cancellation, like stdin left open. Synchronous Read throws, so any synchronous read
        /// would fail a test.
        /// </summary>
        private sealed class BlockingInput : Stream {
            private readonly byte[] bytes;
            private int offset;
            internal BlockingInput(byte[] bytes) { this.bytes = bytes; }
            public override Task<int> ReadAsync(byte[] buffer, int start, int count, CancellationToken cancellation) {
                if (offset < bytes.Length) {
                    // For example, 10 bytes read with count 4 come back as 4, 4 and 2, and the
                    // next call blocks.
                    int read = Math.Min(count, bytes.Length - offset);
                    Buffer.BlockCopy(bytes, offset, buffer, start, read);
                    offset += read;
                    return Task.FromResult(read);
                }
                var completion = new TaskCompletionSource<int>();
                // Cancels the pending read when the token fires; Register runs the callback at
                // once if the token is already canceled.
                cancellation.Register(() => completion.TrySetCanceled());
                return completion.Task;
            }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// A WebSocket whose receive waits until close output is requested and then reports a Close
        /// message. It counts close calls so a test can check the relay closed exactly once.
        /// </summary>
        private sealed class ClosingSocket : WebSocket {
            /// <summary>
            /// Counts calls to CloseOutputAsync, including those made through CloseAsync.
            /// </summary>
            internal int NormalCloseOutputs;
            internal bool BinaryFrame;
            /// <summary>
            /// Completed by a close request, or canceled by Abort, to release a pending
            /// ReceiveAsync.
            /// </summary>
            private readonly TaskCompletionSource<WebSocketReceiveResult> closed = new TaskCompletionSource<WebSocketReceiveResult>();
            private WebSocketState state = WebSocketState.Open;
            public override WebSocketCloseStatus? CloseStatus { get { return WebSocketCloseStatus.NormalClosure; } }
            public override string CloseStatusDescription { get { return ""; } }
            public override string SubProtocol { get { return null; } }
            public override WebSocketState State { get { return state; } }
            public override void Abort() { state = WebSocketState.Aborted; closed.TrySetCanceled(); }
            /// <summary>
            /// Forwards to CloseOutputAsync, so both close paths increment the same counter.
            /// </summary>
            public override Task CloseAsync(WebSocketCloseStatus status, string description, CancellationToken cancellation) { return CloseOutputAsync(status, description, cancellation); }
            public override Task CloseOutputAsync(WebSocketCloseStatus status, string description, CancellationToken cancellation) {
                NormalCloseOutputs++;
                state = WebSocketState.CloseSent;
                // The Close-type result lets the waiting receive see a normal closure with the
                // status the relay sent.
                closed.TrySetResult(new WebSocketReceiveResult(0, WebSocketMessageType.Close, true, status, ""));
                return Task.FromResult(true);
            }
            public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellation) {
                // When set, every call returns a one-byte final binary message at once and never
                // touches the buffer.
                if (BinaryFrame) return Task.FromResult(new WebSocketReceiveResult(1, WebSocketMessageType.Binary, true));
                return closed.Task;
            }
            /// <summary>
            /// Discards outgoing data, so these tests only observe close and receive behaviour.
            /// </summary>
            public override Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType type, bool end, CancellationToken cancellation) { return Task.FromResult(true); }
            /// <summary>
            /// Dispose aborts, which cancels any receive still waiting on the close task.
            /// </summary>
            public override void Dispose() { Abort(); }
        }
    }
}
