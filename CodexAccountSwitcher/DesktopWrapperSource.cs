/*
 * Chooses between running the real command-line tool directly and bridging an RPC-server session
 * over a local WebSocket, depending on the launch check and the arguments. The bridge reads an
 * address and authorization value, checks the listening process against the launch identity,
 * connects, sends a greeting that carries a pipe path from the environment, then relays standard
 * input and output. Any failure ends with one message and exit code 1.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;

namespace CodexAccountSwitcher {

internal static class DesktopAppRelayProgram {
    public static int Main(string[] args) {
        try {
            Tuple<DesktopPackageTarget, DesktopProcessIdentity> launch = DesktopAppRelay.ValidateLaunch();
            if (!DesktopAppRelay.IsRpcServer(args)) {
                // The real tool's exit code becomes this process's exit code.
                return DesktopAppRelay.PassThrough(launch.Item1.CliExecutable, args);
            }
            DesktopAppRelayEndpoint endpoint = DesktopAppRelay.ReadEndpoint();
            using (ClientWebSocket socket = new ClientWebSocket()) {
                // With no proxy, the connection goes straight to the endpoint address.
                socket.Options.Proxy = null;
                socket.Options.SetRequestHeader("Authorization", endpoint.Authorization);
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                DesktopAppRelay.VerifyListener(launch.Item2, endpoint.Address.Port);
                // The connect attempt is cancelled if it takes more than ten seconds.
                using (CancellationTokenSource connectCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10))) {
                    socket.ConnectAsync(endpoint.Address, connectCancellation.Token).GetAwaiter().GetResult();
                }
                // The same check runs again after connecting, before any data is sent.
                DesktopAppRelay.VerifyListener(launch.Item2, endpoint.Address.Port);
                using (CancellationTokenSource greetingCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10))) {
                    DesktopAppRelay.SendGreetingAsync(
                        socket,
                        Environment.GetEnvironmentVariable("CODEX_APP_TOOLS_PIPE_PATH"),
                        greetingCancellation.Token
                    ).GetAwaiter().GetResult();
                }
                using (Stream stdin = Console.OpenStandardInput())
                using (Stream stdout = Console.OpenStandardOutput()) {
                    // No cancellation is passed, so this waits until the relay returns its exit
                    // code.
                    return DesktopAppRelay.RunAsync(
                        socket,
                        stdin,
                        stdout,
                        CancellationToken.None
                    ).GetAwaiter().GetResult();
                }
            }
        } catch {
            // Every exception ends up here, and its details are not printed.
            Console.Error.WriteLine("The managed desktop relay could not start or its connection ended unexpectedly.");
            return 1;
        }
    }
}

/// <summary>
/// Both values are read-only and are set once, in the constructor.
/// </summary>
internal sealed class DesktopAppRelayEndpoint {
    internal readonly Uri Address;
    internal readonly string Authorization;

    internal DesktopAppRelayEndpoint(Uri address, string authorization) {
        Address = address;
        Authorization = authorization;
    }
}

}
