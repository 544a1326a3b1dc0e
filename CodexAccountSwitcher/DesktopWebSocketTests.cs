/*
 * Integration tests for the desktop WebSocket server, run in-process against a live loopback
 * listener. Each test creates a Fixture that starts a server with a fixed credential and an
 * authorizer accepting only this process. It then talks to the server either through
 * ClientWebSocket or through a raw TcpClient, which writes hand-built frames with Frame and reads
 * server frames with ServerFrame. The server side of each link comes from Fixture.Connection,
 * which must be taken only after a client connects. Some tests drive
 * DesktopWebSocketReceiveProgress directly with synthetic timestamps to pin down the
 * partial-message deadline without waiting on real time.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher
{
    /// <summary>
    /// Register hands every test to a caller-supplied runner; the private helpers above it enforce
    /// deadlines and encode or decode raw frames.
    /// </summary>
    internal static class DesktopWebSocketTests
    {
        /// <summary>
        /// The server is built with this credential, and clients send it as the Basic password
        /// after the user name "switcher". Raw can swap in a different password to test rejection.
        /// </summary>
        private const string Credential = "synthetic-desktop-transport-credential-001";
        private static void Check(bool value, string message) { if (!value) { throw new Exception(message); } }
        /// <summary>
        /// Waits at most the given time, then calls GetAwaiter().GetResult() so a faulted task
        /// rethrows its own exception rather than an AggregateException. Rejected and the
        /// cancellation tests depend on that to catch IOException or OperationCanceledException
        /// directly.
        /// </summary>
        private static void Finish(Task task, int milliseconds = 5000) { Check(Task.WhenAny(task, Task.Delay(milliseconds)).GetAwaiter().GetResult() == task, "Synthetic WebSocket operation exceeded its deadline."); task.GetAwaiter().GetResult(); }
        /// <summary>
        /// Counts as rejection only an IOException or ObjectDisposedException from the task. A
        /// successful read, another exception type, or the deadline message from Finish all make
        /// the test fail.
        /// </summary>
        private static void Rejected(Task task) { var failed = false; try { Finish(task); } catch (IOException) { failed = true; } catch (ObjectDisposedException) { failed = true; } Check(failed, "Malformed integration traffic was accepted."); }
        /// <summary>
        /// Encodes one client frame. The first byte holds FIN (0x80), RSV1 (0x40) and the opcode.
        /// The second byte holds the mask bit and a 7-bit length, or 126 followed by a 16-bit
        /// big-endian length. For example, Frame(9, true, "ping") gives 0x89, 0x84, the four key
        /// bytes and four masked bytes, ten bytes in all.
        /// </summary>
        private static byte[] Frame(int opcode, bool final, byte[] data, bool mask = true, bool reserved = false)
        {
            using (var frame = new MemoryStream())
            {
                frame.WriteByte((byte)((final ? 0x80 : 0) | (reserved ? 0x40 : 0) | opcode));
                // Lengths of 126 and up use the two-byte extended form, which covers the
                // 32768-byte fragments in the aggregate-limit test.
                if (data.Length < 126) frame.WriteByte((byte)((mask ? 0x80 : 0) | data.Length));
                else { frame.WriteByte((byte)((mask ? 0x80 : 0) | 126)); frame.WriteByte((byte)(data.Length >> 8)); frame.WriteByte((byte)data.Length); }
                // A fixed masking key keeps the frames deterministic; with mask set to false it is
                // neither written nor applied.
                var key = new byte[] { 1, 2, 3, 4 };
                if (mask) frame.Write(key, 0, key.Length);
                for (var i = 0; i < data.Length; i++) frame.WriteByte((byte)(data[i] ^ (mask ? key[i % 4] : 0)));
                return frame.ToArray();
            }
        }
        private static void Write(TcpClient client, byte[] bytes) { client.GetStream().Write(bytes, 0, bytes.Length); }
        /// <summary>
        /// Reads one server frame from the raw socket and returns its payload and opcode. The mask
        /// bit must be clear, and only the 7-bit length or the 126 extended length is decoded.
        /// </summary>
        private static byte[] ServerFrame(TcpClient client, out int opcode)
        {
            var stream = client.GetStream();
            int b1 = stream.ReadByte(), b2 = stream.ReadByte();
            // ReadByte returns -1 at end of stream, so this check fails when the server closed
            // before sending a frame.
            Check(b1 >= 0 && b2 >= 0 && (b2 & 0x80) == 0, "Synthetic server frame was absent or incorrectly masked.");
            opcode = b1 & 0xf;
            var length = b2 & 0x7f;
            if (length == 126) length = stream.ReadByte() << 8 | stream.ReadByte();
            Check(length >= 0 && length <= 65535, "Unexpected synthetic frame size.");
            var payload = new byte[length];
            // Stream.Read may return fewer bytes than asked, so the loop keeps reading until the
            // payload is full. A zero count means the connection ended mid-frame.
            for (var offset = 0; offset < length;)
            {
                var count = stream.Read(payload, offset, length - offset); Check(count > 0, "Synthetic frame was truncated."); offset += count;
            }
            return payload;
        }
        /// <summary>
        /// Expects CheckTimeout to throw IOException at the given timestamp, which shows that a
        /// partial frame or unfinished message is still bounded.
        /// </summary>
        private static void DeadlineRejected(DesktopWebSocketReceiveProgress progress, long milliseconds)
        {
            var failed = false;
            try { progress.CheckTimeout(milliseconds); }
            catch (IOException) { failed = true; }
            Check(failed, "A real partial frame or fragmented message lost its deadline.");
        }

        /// <summary>
        /// The test argument receives a display name and a body; each body throws on failure.
        /// </summary>
        public static void Register(Action<string, Action> test)
        {
            test("Desktop WebSocket authenticates a native TCP peer and exchanges UTF8 through ClientWebSocket", delegate
            {
                using (var fixture = new Fixture())
                using (var client = fixture.Client())
                {
                    // The connection is taken only after the client handshake has finished,
                    // because Fixture queues connections as the server accepts them.
                    var connection = fixture.Connection();
                    int self;
                    using (var process = Process.GetCurrentProcess()) self = process.Id;
                    // Client and server run in the same process, so the peer the server resolved
                    // for the TCP socket must have this process's id.
                    Check(connection.Peer.Pid == self && connection.Peer.StartedUtc != null, "TCP peer process identity was not verified.");
                    // The read is started on another task before the client sends, because
                    // ReadText blocks until a whole text message arrives.
                    var read = Task.Factory.StartNew(delegate { return connection.ReadText(CancellationToken.None); });
                    var input = Encoding.UTF8.GetBytes("synthetic 中文");
                    Finish(client.SendAsync(new ArraySegment<byte>(input), WebSocketMessageType.Text, true, CancellationToken.None));
                    Finish(read);
                    Check(read.Result == "synthetic 中文", "UTF8 input changed.");
                    connection.SendText("synthetic reply", CancellationToken.None);
                    var output = new byte[128];
                    var reply = client.ReceiveAsync(new ArraySegment<byte>(output), CancellationToken.None);
                    Finish(reply);
                    Check(reply.Result.MessageType == WebSocketMessageType.Text && Encoding.UTF8.GetString(output, 0, reply.Result.Count) == "synthetic reply", "UTF8 output changed.");
                }
            });
            test("Desktop WebSocket rejects missing authentication browser origins and unauthorized process ownership", delegate
            {
                int status;
                // The three probes share one fixture. They check a missing Authorization header
                // (401), a wrong password (401) and a browser Origin header (403).
                using (var fixture = new Fixture()) { using (fixture.Raw(out status, false)) { Check(status == 401, "Missing credentials were accepted."); } using (fixture.Raw(out status, true, "", "GET /rpc HTTP/1.1", "synthetic-wrong-credential")) { Check(status == 401, "Incorrect credentials were accepted."); } using (fixture.Raw(out status, true, "Origin: https://synthetic.example\r\n")) { Check(status == 403, "A browser origin was accepted."); } }
                // Fixture(false) builds an authorizer that always returns false, so even a
                // correctly authenticated upgrade must be refused with 403.
                using (var denied = new Fixture(false)) using (denied.Raw(out status)) Check(status == 403, "An unauthorized TCP peer was accepted.");
            });
            test("Desktop WebSocket freeze blocks upgrades and unfreeze restores authenticated acceptance", delegate
            {
                using (var fixture = new Fixture())
                {
                    // While frozen, an upgrade with valid credentials must get 503. After
                    // Unfreeze, a normal client must again yield a queued connection.
                    fixture.Server.Freeze(); int status;
                    using (fixture.Raw(out status)) Check(status == 503, "Frozen listener accepted an upgrade.");
                    fixture.Server.Unfreeze();
                    using (fixture.Client()) Check(fixture.Connection() != null, "Unfreeze did not restore acceptance.");
                }
            });
            test("Desktop WebSocket bounds and validates HTTP upgrade headers", delegate
            {
                using (var fixture = new Fixture())
                {
                    int status;
                    // Raw already writes Sec-WebSocket-Version, so this extra line sends the
                    // header twice.
                    using (fixture.Raw(out status, true, "Sec-WebSocket-Version: 13\r\n")) Check(status == 400, "Duplicate upgrade headers were accepted.");
                    using (fixture.Raw(out status, true, "", "POST /rpc HTTP/1.1")) Check(status == 400, "A non-GET upgrade was accepted.");
                    // The server must refuse a Sec-WebSocket-Key value that is not valid base64.
                    using (fixture.Raw(out status, true, "", "GET /rpc HTTP/1.1", Credential, "not-base64")) Check(status == 400, "An invalid handshake key was accepted.");
                    // The single 17000-character header pushes the request past whatever
                    // header-size bound the server enforces. Raw stops reading the reply at 32768
                    // characters.
                    using (fixture.Raw(out status, true, "X-Large: " + new string('x', 17000) + "\r\n")) Check(status == 400, "Oversized headers were accepted.");
                    // The server must ignore an offered extension and still answer 101, not fail
                    // the handshake.
                    using (fixture.Raw(out status, true, "Sec-WebSocket-Extensions: permessage-deflate; client_max_window_bits\r\n")) Check(status == 101, "Declining an offered optional extension blocked a compatible client.");
                }
            });
            test("Desktop WebSocket native parser preserves fragmented UTF8 messages", delegate
            {
                using (var fixture = new Fixture())
                {
                    int status;
                    using (var client = fixture.Raw(out status)) { Check(status == 101, "Synthetic raw upgrade failed.");
                        var connection = fixture.Connection(); var read = Task.Factory.StartNew(delegate { return connection.ReadText(CancellationToken.None); });
                        // Each of the two characters is three UTF-8 bytes. The split after byte 2
                        // cuts the first character in half, so the server must join fragment
                        // payloads before decoding.
                        var bytes = Encoding.UTF8.GetBytes("甲乙");
                        // Opcode 1 with FIN clear starts the text message, and opcode 0 with FIN
                        // set finishes it.
                        Write(client, Frame(1, false, new[] { bytes[0], bytes[1] }));
                        Write(client, Frame(0, true, new[] { bytes[2], bytes[3], bytes[4], bytes[5] }));
                        Finish(read); Check(read.Result == "甲乙", "Fragmented multi-byte text changed."); }
                }
            });
            test("Desktop WebSocket permits an independent sender while the reader is blocked", delegate
            {
                using (var fixture = new Fixture()) using (var client = fixture.Client())
                {
                    var connection = fixture.Connection();
                    var read = Task.Factory.StartNew(delegate { return connection.ReadText(CancellationToken.None); });
                    // The send runs on its own task while ReadText is already blocked, and must
                    // reach the client before any client data is sent.
                    var send = Task.Factory.StartNew(delegate { connection.SendText("server-first", CancellationToken.None); });
                    var output = new byte[128];
                    var reply = client.ReceiveAsync(new ArraySegment<byte>(output), CancellationToken.None);
                    Finish(send); Finish(reply);
                    Check(Encoding.UTF8.GetString(output, 0, reply.Result.Count) == "server-first", "Pending receive blocked independent send.");
                    var input = Encoding.UTF8.GetBytes("client-later");
                    Finish(client.SendAsync(new ArraySegment<byte>(input), WebSocketMessageType.Text, true, CancellationToken.None));
                    Finish(read); Check(read.Result == "client-later", "Concurrent sender corrupted the receive state.");
                }
            });
            test("Desktop WebSocket native ping handling returns pong without losing the text reader", delegate
            {
                using (var fixture = new Fixture())
                {
                    int status;
                    using (var client = fixture.Raw(out status))
                    {
                        var connection = fixture.Connection(); var read = Task.Factory.StartNew(delegate { return connection.ReadText(CancellationToken.None); });
                        // A ping (opcode 9) arriving while ReadText waits must be answered with a
                        // pong (opcode 10) carrying the same payload. ReadText must then keep
                        // waiting for text.
                        Write(client, Frame(9, true, Encoding.UTF8.GetBytes("ping")));
                        int opcode; var pong = ServerFrame(client, out opcode);
                        Check(opcode == 10 && Encoding.UTF8.GetString(pong) == "ping", "Native ping did not receive the matching pong.");
                        Write(client, Frame(1, true, Encoding.UTF8.GetBytes("after-ping")));
                        Finish(read); Check(read.Result == "after-ping", "Control traffic consumed the text message.");
                    }
                }
            });
            test("Desktop WebSocket an idle reader survives a handled ping beyond the partial-message deadline", delegate
            {
                using (var fixture = new Fixture()) { int status;
                    using (var client = fixture.Raw(out status)) {
                        var connection = fixture.Connection(); var read = Task.Factory.StartNew(delegate { return connection.ReadText(CancellationToken.None); });
                        Write(client, Frame(9, true, Encoding.UTF8.GetBytes("idle-ping"))); int opcode; var pong = ServerFrame(client, out opcode);
                        Check(opcode == 10 && Encoding.UTF8.GetString(pong) == "idle-ping", "Native ping did not receive the matching pong.");
                        // Sleeps 31.5 s, past the roughly 30-second partial-message bound shown by
                        // the progress tests below. A fully handled ping must not leave that bound
                        // armed on an idle reader.
                        Thread.Sleep(31500);
                        // If the reader has already ended, rethrow its exception so the failure
                        // shows why.
                        if (read.IsCompleted) read.GetAwaiter().GetResult();
                        Check(!read.IsCompleted, "An idle reader ended after handling a complete control frame.");
                        Write(client, Frame(1, true, Encoding.UTF8.GetBytes("after-idle-ping")));
                        Finish(read); Check(read.Result == "after-idle-ping", "The idle ping damaged the next text message.");
                    }
                }
            });
            test("Desktop WebSocket complete ping and pong traffic leaves no partial-message deadline", delegate
            {
                var progress = new DesktopWebSocketReceiveProgress();
                var ping = Frame(9, true, Encoding.UTF8.GetBytes("ping"));
                // Each complete frame is observed, then checked 30001 ms later. With ping at 100
                // and check at 30101, no error means a complete control or text frame leaves no
                // deadline pending.
                progress.Observe(ping, ping.Length, 100); progress.CheckTimeout(30101);
                var pong = Frame(10, true, Encoding.UTF8.GetBytes("pong"));
                progress.Observe(pong, pong.Length, 30101); progress.CheckTimeout(60102);
                var text = Frame(1, true, Encoding.UTF8.GetBytes("complete"));
                progress.Observe(text, text.Length, 60102); progress.CheckTimeout(90103);
            });
            test("Desktop WebSocket a ping followed by a partial frame in the same network read retains its bound", delegate
            {
                var ping = Frame(9, true, Encoding.UTF8.GetBytes("ping"));
                var text = Frame(1, true, Encoding.UTF8.GetBytes("partial-payload"));
                // One network read holds a full ping followed by a cut-off text frame. The cuts
                // fall inside the two header bytes (1), before the mask key (2), inside the mask
                // key (5), and one byte short of the payload end.
                foreach (var partialBytes in new[] { 1, 2, 5, text.Length - 1 })
                {
                    var progress = new DesktopWebSocketReceiveProgress();
                    var read = new byte[ping.Length + partialBytes];
                    Buffer.BlockCopy(ping, 0, read, 0, ping.Length);
                    Buffer.BlockCopy(text, 0, read, ping.Length, partialBytes);
                    // Observed at 100, the partial frame must pass at 30099 and fail at 30101. So
                    // the bound is 30000 ms from the read that left it partial, and the earlier
                    // complete ping does not clear it.
                    progress.Observe(read, read.Length, 100); progress.CheckTimeout(30099);
                    DeadlineRejected(progress, 30101);
                }
                var split = new DesktopWebSocketReceiveProgress();
                // The same text frame arrives as its first byte at 100 and the rest at 200.
                // Checking at 30201, past 30000 from the first read, must pass, because completing
                // the frame clears the deadline.
                split.Observe(text, 1, 100);
                var remaining = new byte[text.Length - 1]; Buffer.BlockCopy(text, 1, remaining, 0, remaining.Length); split.Observe(remaining, remaining.Length, 200);
                split.CheckTimeout(30201);
            });
            test("Desktop WebSocket control traffic cannot extend an unfinished fragmented message deadline", delegate
            {
                var first = Frame(1, false, Encoding.UTF8.GetBytes("first"));
                var ping = Frame(9, true, Encoding.UTF8.GetBytes("ping"));
                var pong = Frame(10, true, Encoding.UTF8.GetBytes("pong"));
                var controlAtBoundary = new DesktopWebSocketReceiveProgress();
                // A FIN-clear text frame at 100 leaves the message unfinished. The ping at 25000
                // and pong at 29000 must not restart the clock: 30099 still passes and 30101
                // fails.
                controlAtBoundary.Observe(first, first.Length, 100);
                controlAtBoundary.Observe(ping, ping.Length, 25000);
                controlAtBoundary.Observe(pong, pong.Length, 29000);
                controlAtBoundary.CheckTimeout(30099);
                DeadlineRejected(controlAtBoundary, 30101);
                var unchangedByPongOnly = new DesktopWebSocketReceiveProgress();
                var last = Frame(0, true, Encoding.UTF8.GetBytes("last"));
                unchangedByPongOnly.Observe(first, first.Length, 100);
                unchangedByPongOnly.Observe(ping, ping.Length, 25000);
                // The final continuation at 30000 completes the message. The check at 60101 is
                // more than 30000 ms after every observation, so it passes only when no deadline
                // is left.
                unchangedByPongOnly.Observe(last, last.Length, 30000);
                unchangedByPongOnly.CheckTimeout(60101);
            });
            test("Desktop WebSocket native parser rejects unmasked reserved binary and invalid UTF8 traffic", delegate
            {
                // Each frame must be refused on its own fresh fixture. The list covers an unmasked
                // frame, RSV1 set, a binary message, a text payload that is not valid UTF-8, and a
                // continuation with no message started. It also covers a ping with FIN clear, a
                // one-byte close body and a two-byte close body.
                foreach (var malformed in new[] { Frame(1, true, new byte[] { 65 }, false), Frame(1, true, new byte[] { 65 }, true, true), Frame(2, true, new byte[] { 1 }), Frame(1, true, new byte[] { 0xc0, 0xaf }), Frame(0, true, new byte[] { 65 }), Frame(9, false, new byte[] { 65 }), Frame(8, true, new byte[] { 3 }), Frame(8, true, new byte[] { 3, 237 }) })
                {
                    using (var fixture = new Fixture()) { int status; using (var client = fixture.Raw(out status)) {
                        var connection = fixture.Connection(); var read = Task.Factory.StartNew(delegate { return connection.ReadText(CancellationToken.None); });
                        Write(client, malformed); Rejected(read);
                    } }
                }
            });
            test("Desktop WebSocket truncated frames are failures rather than a normal protocol EOF", delegate
            {
                using (var fixture = new Fixture()) { int status;
                    using (var client = fixture.Raw(out status)) {
                        var connection = fixture.Connection(); var read = Task.Factory.StartNew(delegate { return connection.ReadText(CancellationToken.None); });
                        // The header announces a masked five-byte text frame, but only two mask
                        // key bytes follow before the client shuts down its send side. End of
                        // stream inside a frame must fault the reader, not return null.
                        Write(client, new byte[] { 0x81, 0x85, 1, 2 }); client.Client.Shutdown(SocketShutdown.Send); Rejected(read);
                    }
                }
            });
            test("Desktop WebSocket valid close frames return normal EOF and a close response", delegate
            {
                using (var fixture = new Fixture()) { int status;
                    using (var client = fixture.Raw(out status)) {
                        var connection = fixture.Connection(); var read = Task.Factory.StartNew(delegate { return connection.ReadText(CancellationToken.None); });
                        // A close frame with a two-byte body must get a close frame back, and
                        // ReadText must return null.
                        Write(client, Frame(8, true, new byte[] { 0x03, 0xe8 }));
                        int opcode; ServerFrame(client, out opcode);
                        Finish(read); Check(opcode == 8 && read.Result == null, "A valid close was not recognized as normal protocol EOF.");
                    }
                }
            });
            test("Desktop WebSocket blocked receive cancellation releases the connection", delegate
            {
                using (var fixture = new Fixture()) using (var client = fixture.Client())
                {
                    // No client data is ever sent, so ReadText stays blocked until the 150 ms
                    // token fires. It must then throw OperationCanceledException within Finish's
                    // deadline.
                    using (var cancellation = new CancellationTokenSource(150))
                    {
                        var connection = fixture.Connection(); var read = Task.Factory.StartNew(delegate { return connection.ReadText(cancellation.Token); });
                        var canceled = false; try { Finish(read); } catch (OperationCanceledException) { canceled = true; }
                        Check(canceled, "Blocked receive ignored cancellation.");
                    }
                }
            });
            test("Desktop WebSocket send backpressure is cancellable with bounded memory", delegate
            {
                using (var fixture = new Fixture()) { int status;
                    // The client shrinks its receive buffer and never reads. The 16777216-byte
                    // ASCII message, one byte per character, therefore fills the socket buffers
                    // and leaves SendText blocked until the 200 ms token cancels it.
                    using (var client = fixture.Raw(out status)) { client.ReceiveBufferSize = 1024;
                        using (var cancellation = new CancellationTokenSource(200))
                        {
                            var connection = fixture.Connection(); var send = Task.Factory.StartNew(delegate { connection.SendText(new string('x', 16777216), cancellation.Token); });
                            var canceled = false; try { Finish(send); } catch (OperationCanceledException) { canceled = true; }
                            Check(canceled, "A blocked sender ignored cancellation.");
                        }
                    }
                }
            });
            test("Desktop WebSocket outbound UTF8 byte limits reject oversized text before poisoning the connection", delegate
            {
                using (var fixture = new Fixture())
                using (var client = fixture.Client())
                {
                    var connection = fixture.Connection();
                    var rejected = false;
                    try
                    {
                        // The character encodes as three UTF-8 bytes, so 11184811 of them make
                        // 33554433 bytes, one byte more than 33554432. SendText must throw
                        // IOException before any byte reaches the socket.
                        connection.SendText(new string('界', 11184811), CancellationToken.None);
                    }
                    catch (IOException)
                    {
                        rejected = true;
                    }
                    Check(rejected, "UTF8 expansion exceeded the message-byte limit.");

                    // A normal send right after the rejection must arrive intact, so the refused
                    // message left no partial frame on the wire.
                    connection.SendText("still-open", CancellationToken.None);
                    var output = new byte[128];
                    var reply = client.ReceiveAsync(new ArraySegment<byte>(output), CancellationToken.None);
                    Finish(reply);
                    Check(Encoding.UTF8.GetString(output, 0, reply.Result.Count) == "still-open", "Rejecting oversized output damaged the connection.");
                }
            });
            test("Desktop WebSocket inbound fragmented messages cannot exceed the aggregate byte limit", delegate
            {
                using (var fixture = new Fixture()) { int status;
                    using (var client = fixture.Raw(out status)) {
                        var connection = fixture.Connection(); var read = Task.Factory.StartNew(delegate { return connection.ReadText(CancellationToken.None); });
                        // The writer runs on its own task because its blocking writes can stall
                        // once the server stops reading. Errors are swallowed because the server
                        // may drop the socket mid-write.
                        var writer = Task.Factory.StartNew(delegate {
                            var fragment = new byte[32768];
                            for (var i = 0; i < fragment.Length; i++) fragment[i] = 65;
                            var first = Frame(1, false, fragment);
                            var continuation = Frame(0, false, fragment);
                            try
                            {
                                Write(client, first);
                                // The first frame plus one continuation for each total from 32768
                                // through 33554432 makes 1025 fragments, or 33587200 bytes. That
                                // is more than the 33554432 total, so the reader must fail at some
                                // point before the loop ends.
                                for (var total = fragment.Length; total <= 33554432; total += fragment.Length) Write(client, continuation);
                            }
                            catch (IOException) { }
                            catch (SocketException) { }
                        });
                        // The writer is awaited after the rejection so it has ended before the
                        // fixture and socket are disposed.
                        Rejected(read); Finish(writer);
                    }
                }
            });
        }
        /// <summary>
        /// Starts one server per test and queues each accepted server-side connection. Tests must
        /// call Connection after the client connects and dispose the fixture to stop the server.
        /// </summary>
        private sealed class Fixture : IDisposable
        {
            public readonly DesktopWebSocketServer Server;
            public readonly BlockingCollection<DesktopWebSocketConnection> Accepted = new BlockingCollection<DesktopWebSocketConnection>();
            public Fixture(bool allow = true)
            {
                int self;
                using (var current = Process.GetCurrentProcess()) self = current.Id;
                // The authorizer accepts only when allow is true, the peer is this process and
                // both start time and executable path were resolved. Every accepted connection is
                // added to Accepted for Connection to take.
                Server = new DesktopWebSocketServer(Credential, delegate(DesktopWebSocketPeer peer) { return allow && peer.Pid == self && peer.StartedUtc != null && peer.ExecutablePath != null; }, delegate(DesktopWebSocketConnection connection) { Accepted.Add(connection); });
                Server.Start();
            }
            /// <summary>
            /// Waits up to 5 s for a queued connection and fails the test when none arrives.
            /// </summary>
            public DesktopWebSocketConnection Connection() { DesktopWebSocketConnection connection; Check(Accepted.TryTake(out connection, 5000), "Authenticated synthetic connection was not accepted."); return connection; }
            public ClientWebSocket Client()
            {
                var client = new ClientWebSocket();
                // Credentials go only in a Basic Authorization header of "switcher:" plus
                // Credential. The URI built below has any user name and password cleared.
                client.Options.SetRequestHeader("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("switcher:" + Credential)));
                var uri = new UriBuilder(Server.Endpoint) { UserName = "", Password = "" }.Uri;
                using (var cancellation = new CancellationTokenSource(5000))
                {
                    Finish(client.ConnectAsync(uri, cancellation.Token));
                }
                return client;
            }
            /// <summary>
            /// Performs the upgrade handshake by hand so each header can be left out, repeated or
            /// corrupted. It returns the still-open socket for raw framing, and the caller disposes
            /// it.
            /// </summary>
            public TcpClient Raw(out int status, bool auth = true, string extra = "", string request = "GET /rpc HTTP/1.1", string password = Credential, string key = "c3kykZtvsEdmUBUml2QwDQ==")
            {
                // The 5 s socket timeouts stop blocking reads and writes in raw tests from hanging
                // without end.
                var client = new TcpClient(); client.Connect(IPAddress.Loopback, Server.Endpoint.Port); client.ReceiveTimeout = client.SendTimeout = 5000;
                var value = request + "\r\nHost: 127.0.0.1:" + Server.Endpoint.Port + "\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: " + key + "\r\nSec-WebSocket-Version: 13\r\n" + (auth ? "Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("switcher:" + password)) + "\r\n" : "") + extra + "\r\n";
                var bytes = Encoding.ASCII.GetBytes(value); client.GetStream().Write(bytes, 0, bytes.Length);
                // Reads the reply one byte at a time until the blank line ending the headers, end
                // of stream, or 32768 characters. No byte after the headers is consumed, so later
                // frames stay unread.
                var response = new StringBuilder(); int current;
                while (response.Length < 32768 && !response.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) && (current = client.GetStream().ReadByte()) >= 0) response.Append((char)current);
                // The status is the second space-separated token of the status line, so "HTTP/1.1
                // 101 Switching Protocols" gives 101. A reply with no space gives 0.
                var parts = response.ToString().Split(' '); status = parts.Length > 1 ? int.Parse(parts[1]) : 0; return client;
            }
            /// <summary>
            /// Only the server is disposed here; sockets and clients are disposed by the tests that
            /// created them.
            /// </summary>
            public void Dispose() { Server.Dispose(); }
        }
    }
}
