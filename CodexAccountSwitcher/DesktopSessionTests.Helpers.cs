// Helpers the desktop session checks call: scenario wrappers, fake App launcher and relay client.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CodexAccountSwitcher
{
    public static partial class DesktopSessionTests
    {
        // Each wrapper runs the SocketScenario body that its registered title describes.
        private static SocketScenario Scenario(string app, string backend) => new SocketScenario { app = app, backend = backend };
        /// <summary>
        /// Only this wrapper goes through BusyOrphanCase, which also takes the captured value;
        /// every other wrapper here calls one SocketScenario method directly on a fresh scenario.
        /// </summary>
        private static void NativeEofPreservesOwnedBackend(string app, string backend, string captured) => new BusyOrphanCase { Scenario = Scenario(app, backend), captured = captured }.Run();
        private static void DisabledControlPreservesOrphanWork(string app, string backend) => Scenario(app, backend).RevokedControlKeepsOrphanWork();
        private static void NativeBackendNonzeroExitNeverQuiesces(string app, string backend) => Scenario(app, backend).NonzeroExitIsNotEof0();
        private static void OwnerRetirementObservesNonzeroBackendExit(string app, string backend) => Scenario(app, backend).OwnerExitRetiresWithoutPermission();
        private static void OwnerRetirementObservesExitWithLockedCatalog(string app, string backend) => Scenario(app, backend).LockedCatalogKeepsExitEvidence();
        private static void IdleSwitchRetiresBackendOpenAfterEof(string app, string backend) => Scenario(app, backend).IdleFallbackRetiresBackend();
        private static void IdleSwitchTerminationRefusesBusyMember(string app, string backend) => Scenario(app, backend).BusyBackendIsNotTerminated();
        private static void OwnerExitRecoveryTerminatesLingeringBackend(string app, string backend) => Scenario(app, backend).RecoveryRequiresOwnerExit();
        private static void OwnerRetirementRequiresEveryAppHandleExit(string app, string backend) => Scenario(app, backend).MissingEvidenceIsNotExit();
        private static void UnexpectedBackendExitRetiresAfterAppExit(string app, string backend) => Scenario(app, backend).UnexpectedExit();
        private static void OwnerRetirementDoesNotInferExitFromUnavailableHandle(string app, string backend) => Scenario(app, backend).UnavailableHandle();

        // Runs the fake App "<directory> <mode>" against a desktop WebSocket whose member drives FakeManagedBackend.
        private static ProcessGuard StartFixture(string executable, string directory, string mode, string hostDirectory)
        {
            // The authorization file enables control and records the same generation string that
            // the host specification below carries, so the file and the specification agree.
            string authorization = Path.Combine(hostDirectory, "authorization.json");
            DesktopSessionFiles.Write(authorization, new { Enabled = true, AuthorizationGeneration = "private-fixture" });
            DesktopHostSpecification spec = new DesktopHostSpecification { Directory = hostDirectory, ConfigurationPath = authorization, AuthorizationGeneration = "private-fixture", ControllerExecutable = executable };
            // The member's CLI is FakeManagedBackend.exe, taken from the same folder as the fake
            // App executable.
            DesktopPackageTarget target = new DesktopPackageTarget { CliExecutable = Path.Combine(Path.GetDirectoryName(executable), "FakeManagedBackend.exe") };
            ProcessGuard guard = new ProcessGuard();
            // A peer is accepted only when its executable path matches the fake App's path,
            // ignoring case; each accepted connection gets its own member, created in the callback
            // below.
            guard.Server = new DesktopWebSocketServer(Guid.NewGuid().ToString("N"),
                peer => string.Equals(peer.ExecutablePath, executable, StringComparison.OrdinalIgnoreCase),
                connection =>
                {
                    // Member is assigned on the connection's callback, so it stays null until the
                    // fake App connects; Dispose allows for that.
                    guard.Member = new DesktopBridgeMember(spec, target, connection, 1, new[] { mode });
                    string message;
                    // Forwarding runs until ReadText returns null at the end of the connection;
                    // any exception also ends the loop without surfacing, and the finally block
                    // runs EndForConfirmedOwnerExit either way.
                    try { while ((message = connection.ReadText(CancellationToken.None)) != null) guard.Member.Forward(message); }
                    catch { }
                    finally { guard.Member.EndForConfirmedOwnerExit(); }
                });
            // The server is started before the fake App launches, so the endpoint handed over in
            // CODEX_APP_SERVER_WS_URL is already served when the App starts.
            guard.Server.Start();
            // The directory goes through QuoteArgument, while mode follows one space later exactly
            // as given.
            ProcessStartInfo start = new ProcessStartInfo(executable, ManagedBridge.QuoteArgument(directory) + " " + mode) { UseShellExecute = false, CreateNoWindow = true };
            start.EnvironmentVariables["CODEX_APP_SERVER_WS_URL"] = guard.Server.Endpoint.AbsoluteUri;
            guard.Process = Process.Start(start);
            return guard;
        }

        // Owns the started fixture process and its server; Dispose ends both and waits for the backend.
        private sealed class ProcessGuard : IDisposable
        {
            internal Process Process;
            internal DesktopWebSocketServer Server;
            internal DesktopBridgeMember Member;

            public void Dispose()
            {
                // Killing the fake App first closes its side of the socket, which ends the
                // forwarding loop in StartFixture and leads to EndForConfirmedOwnerExit for the
                // member.
                if (!Process.HasExited) Process.Kill();
                Process.Dispose();
                Server.Dispose();
                // The wait is capped at 7000 ms and its result is ignored, so a member still
                // running after that does not make Dispose throw.
                if (Member != null) Member.Running.Wait(7000);
            }
        }

        // A private folder under the temp path, deleted with its contents on Dispose.
        private sealed class TempDirectory : IDisposable
        {
            /// <summary>
            /// Each instance gets a distinct folder, because the name ends in a GUID written as 32
            /// hex digits.
            /// </summary>
            internal readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CodexAccountSwitcher-test-" + Guid.NewGuid().ToString("N"));
            internal TempDirectory() { DesktopSessionFiles.CreatePrivate(Path); }
            /// <summary>
            /// The recursive delete throws if a file inside is still held open.
            /// </summary>
            public void Dispose() { Directory.Delete(Path, true); }
        }

        private sealed partial class Harness
        {
            // Connects to the fake App's integration relay through the port it writes to <path>/fake-app.port.
            internal static class Protocol
            {
                internal static ProtocolClient Connect(string path)
                {
                    string portFile = System.IO.Path.Combine(path, "fake-app.port");
                    Stopwatch wait = Stopwatch.StartNew();
                    // The loop polls every 20 ms and passes Check a false condition once 10000 ms
                    // have passed, with the relay failure message.
                    while (!File.Exists(portFile)) { Check(wait.ElapsedMilliseconds < 10000, "Fake App did not open its integration relay."); Thread.Sleep(20); }
                    // The file's whole text must parse as an integer port; the client then
                    // connects to the IPv4 loopback address on that port.
                    return new ProtocolClient(new TcpClient("127.0.0.1", int.Parse(File.ReadAllText(portFile))));
                }
            }

            // JSON-RPC over newline-delimited lines: requests get ids 1, 2, ...; Response returns that id's result.
            internal sealed class ProtocolClient : IDisposable
            {
                private readonly TcpClient client;
                private readonly StreamReader reader;
                private readonly StreamWriter writer;
                /// <summary>
                /// Starts at 0 and is pre-incremented, so the first request carries id 1 and the
                /// third carries id 3; Request returns no id, so callers count their own calls.
                /// </summary>
                private int next;

                internal ProtocolClient(TcpClient client)
                {
                    this.client = client;
                    // Each blocking read in Response waits at most 10000 ms.
                    client.ReceiveTimeout = 10000;
                    reader = new StreamReader(client.GetStream(), new UTF8Encoding(false));
                    // AutoFlush with a "\n" line ending sends each request at once as a single
                    // line.
                    writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                }

                internal void Request(string method, Dictionary<string, object> parameters)
                {
                    writer.WriteLine(ManagedBridge.Encode(new Dictionary<string, object> { { "id", ++next }, { "method", method }, { "params", parameters } }));
                }

                internal Dictionary<string, object> Response(int id)
                {
                    string line;
                    object value;
                    while ((line = reader.ReadLine()) != null)
                    {
                        Dictionary<string, object> message = ManagedBridge.Parse(line);
                        // Lines for other ids, and lines without an id, are read and dropped. A
                        // reply that arrives before its Response call is therefore lost, and
                        // asking for id 1 after reading id 2 would skip past it. Convert.ToString
                        // makes the check work whatever numeric type the parser produced: a parsed
                        // 2 gives "2", which matches id 2.
                        if (message != null && message.TryGetValue("id", out value) && Convert.ToString(value) == id.ToString()) return Json.Map(message, "result");
                    }
                    // Reached when ReadLine returns null, meaning the relay closed its stream
                    // before the wanted reply arrived.
                    throw new IOException("The fake App closed before reply " + id + ".");
                }

                public void Dispose() { client.Close(); }
            }
        }

        private partial class Member
        {
            // Known maps to the Known status flag; Unknown clears it.
            internal DesktopWorkStateKind WorkState
            {
                // Any value other than Known stores false, so the getter reports Unknown for it.
                get { return Known ? DesktopWorkStateKind.Known : DesktopWorkStateKind.Unknown; }
                set { Known = value == DesktopWorkStateKind.Known; }
            }
        }
    }
}
