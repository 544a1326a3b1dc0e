/*
 * Registers self-tests through a caller-supplied callback that takes a test name and body; each
 * body fails through Check with its message. The previous-installation tests build a RecordFixture
 * from either a catalog identity for a host path or the live identity of this test process. They
 * then check what InspectAsync, FilterOwnedProcesses, DisableAsync and CredentialProcessesRunning
 * report. The encoding test cuts the launcher script before its package step and appends Base64
 * comparisons of metadata fields. It runs that script under Windows PowerShell, with Get-Content
 * defaulting to ASCII, once with explicit UTF-8 reads removed and once as shipped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher {
    public static partial class DesktopSessionTests {
        private static void RegisterPreviousInstallationTests(Action<string, Action> test) {
            // A host path under the temp folder rather than the application's base directory; the
            // current-installation test uses the base directory instead.
            string oldHost = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(), "private-fixture-older-release", "DesktopRuntimeHost.exe");

            test("Desktop ignores fully exited previous-installation records without assuming successful quiescence", () => {
                var identity = DeadCatalogIdentity(oldHost);
                // The same identity fills both identity slots, so host and backend describe one
                // process.
                using (var fixture = new RecordFixture(identity, identity)) {
                    Check(fixture.Client.InspectAsync(System.Threading.CancellationToken.None).GetAwaiter().GetResult().Count == 0,
                        "A dead older release prevented an upgrade.");
                    // Skipping the record must leave both exit flags false and the client still
                    // enabled, not mark the old session as cleanly finished.
                    Check(!fixture.Record.AllBackendsExited && !fixture.Record.AppExitConfirmed && fixture.Client.Enabled,
                        "Skipping an expired record changed authorization or fabricated exit success.");
                }
            });

            test("Desktop retains a live previous-installation host as uncontrolled and never connects to its pipe", () => {
                using (Process current = Process.GetCurrentProcess()) {
                    // Using this test process's own identity guarantees the recorded host is alive
                    // for the whole test.
                    DesktopProcessIdentity identity = DesktopNative.Identity(current.Id);
                    Check(identity != null, "Fixture process identity unavailable.");
                    using (RecordFixture fixture = new RecordFixture(identity, identity)) {
                        // A single-instance server is created under the record's pipe name so a
                        // connection attempt would find a listener; it is never waited on, and the
                        // checks read IsConnected.
                        using (NamedPipeServerStream pipe = new NamedPipeServerStream(
                            fixture.Record.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                            PipeOptions.Asynchronous)) {
                            List<DesktopSessionState> sessions = fixture.Client.InspectAsync(
                                System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                            Check(sessions.Count == 1 && sessions[0].Reason == "previousInstallationStillRunning" &&
                                !sessions[0].Known && !sessions[0].Idle && !sessions[0].ControlEnabled && !pipe.IsConnected,
                                "A previous installation was queried or granted control/idle authority.");
                            // The blocker carries this process's pid, so it matches the live
                            // previous-installation session exactly.
                            ProcessBlocker owned = new ProcessBlocker { Pid = identity.Pid, Kind = "Integration", Name = "DesktopRuntimeHost.exe" };
                            Check(fixture.Client.FilterOwnedProcesses(new List<ProcessBlocker> { owned }, sessions).Count == 1,
                                "A previous installation removed a real process blocker.");
                            // Setting Known and ControlEnabled on the returned session still
                            // leaves one blocker, so the filter must not trust these flags on
                            // their own.
                            sessions[0].Known = sessions[0].ControlEnabled = true;
                            Check(fixture.Client.FilterOwnedProcesses(new List<ProcessBlocker> { owned }, sessions).Count == 1,
                                "Caller-supplied stale flags exempted a different installation.");
                            fixture.Client.DisableAsync(System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                            // After revocation the configuration file must read back disabled, the
                            // pipe must stay unconnected and DesktopNative.Same must still match,
                            // meaning this process was left untouched.
                            Check(!DesktopSessionFiles.Read<DesktopIntegrationConfiguration>(fixture.Configuration).Enabled &&
                                !pipe.IsConnected && DesktopNative.Same(identity),
                                "Revoking old control queried its pipe, ended its process, or failed to persist.");
                        }
                    }
                    // Disposed only after the fixture and pipe have been disposed.
                    if (identity.Lifetime != null) identity.Lifetime.Dispose();
                }
            });

            test("Desktop retains a previous-installation live actor even after its host exits", () => {
                using (Process current = Process.GetCurrentProcess()) {
                    DesktopProcessIdentity actor = DesktopNative.Identity(current.Id);
                    Check(actor != null, "Fixture process identity unavailable.");
                    DesktopProcessIdentity dead = DeadCatalogIdentity(oldHost);
                    // The host and backend identities come from DeadCatalogIdentity, while the
                    // third identity is this live process as an actor.
                    using (RecordFixture fixture = new RecordFixture(dead, dead, actor)) {
                        var sessions = fixture.Client.InspectAsync(System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                        // Even with the host gone, one unknown session must remain and credential
                        // processes must still be reported as running.
                        Check(sessions.Count == 1 && !sessions[0].Known && fixture.Client.CredentialProcessesRunning(),
                            "A surviving actor was lost with its previous host.");
                    }
                    if (actor.Lifetime != null) actor.Lifetime.Dispose();
                }
            });

            test("Desktop current-installation expired records retain existing behavior", () => {
                // The host lives in the application's base directory, so the record belongs to the
                // current installation.
                string currentHost = System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "DesktopRuntimeHost.exe");
                DesktopProcessIdentity dead = DeadCatalogIdentity(currentHost);
                using (RecordFixture fixture = new RecordFixture(dead, dead)) {
                    Check(fixture.Client.InspectAsync(System.Threading.CancellationToken.None).GetAwaiter().GetResult().Count == 0,
                        "A current-installation expired record became an upgrade blocker.");
                }
            });

            test("Desktop previous-installation handling still validates catalog home binding", () => {
                DesktopProcessIdentity dead = DeadCatalogIdentity(oldHost);
                using (RecordFixture fixture = new RecordFixture(dead, dead)) {
                    // The record is re-bound to an other-home folder under the fixture root and
                    // saved; inspection must be rejected rather than skipped as expired metadata.
                    fixture.Record.Home = System.IO.Path.Combine(fixture.Root, "other-home"); fixture.Save();
                    Check(Rejected(() => {
                        fixture.Client.InspectAsync(System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                    }), "An unrelated home catalog bypassed validation as expired metadata.");
                }
            });
        }

        /// <summary>
        /// Returns the child's exit code, which Check limits to 0 when every field matched or 42
        /// when any field differed.
        /// </summary>
        private static int RunBootstrapMetadataPrefix(
            string prefix, string root, string metadata, Dictionary<string, string> fields, bool legacy) {
            string script = System.IO.Path.Combine(root, legacy ? "legacy-prefix.ps1" : "utf8-prefix.ps1");
            // The default parameter line goes right after the ErrorActionPreference line; if that
            // exact text is absent, Replace changes nothing.
            string body = prefix.Replace("$ErrorActionPreference = 'Stop'",
                "$ErrorActionPreference = 'Stop'\r\n$PSDefaultParameterValues['Get-Content:Encoding'] = 'ASCII'");
            // In the legacy run, removing the explicit encoding leaves Get-Content on the injected
            // ASCII default.
            if (legacy) body = body.Replace(" -Encoding UTF8", String.Empty);
            var builder = new System.Text.StringBuilder(body);
            // Each field's UTF-8 bytes are compared as Base64 with the case-sensitive -cne
            // operator, so the expected values appear in the script only as ASCII; a missing or
            // corrupted value exits 42.
            foreach (var field in fields)
                builder.AppendLine("if ([Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes([string]$specificationData." +
                    field.Key + ")) -cne '" + System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(field.Value)) + "') { exit 42 }");
            builder.AppendLine("exit 0");
            // Written with a byte-order mark so Windows PowerShell reads the script itself as
            // UTF-8.
            File.WriteAllText(script, builder.ToString(), new System.Text.UTF8Encoding(true));
            // The fixed System32 path targets Windows PowerShell rather than whatever is first on
            // the search path.
            string powerShell = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                "WindowsPowerShell", "v1.0", "powershell.exe");
            ProcessStartInfo startInfo = new ProcessStartInfo(powerShell,
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + ManagedBridge.QuoteArgument(script) +
                " -Specification " + ManagedBridge.QuoteArgument(metadata)) {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = root
                };
            using (Process child = Process.Start(startInfo)) {
                // Both streams are drained asynchronously before waiting, so a full output buffer
                // cannot stall the child.
                Task<string> output = child.StandardOutput.ReadToEndAsync(), error = child.StandardError.ReadToEndAsync();
                Check(child.WaitForExit(20000), "The metadata-only PowerShell fixture did not exit within its bound.");
                Task.WaitAll(output, error);
                // Any exit code other than 0 or 42 means the prefix failed before reaching the
                // appended checks.
                Check(child.ExitCode == 0 || child.ExitCode == 42, "The metadata prefix failed before its isolated Unicode assertions.");
                return child.ExitCode;
            }
        }

        private static void RegisterBootstrapEncodingTests(Action<string, Action> test) {
            test("Desktop bootstrap preserves UTF8 metadata under a legacy PowerShell text default without launching a package", () => {
                string launcher = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "desktop-start.ps1");
                string script = File.ReadAllText(launcher, System.Text.Encoding.UTF8);
                // The prefix ends at the installed-package assignment, and the check requires that
                // text not to be at the very start.
                int boundary = script.IndexOf("$installedPackage =", StringComparison.Ordinal);
                Check(boundary > 0, "The package activation boundary was not found.");
                string prefix = script.Substring(0, boundary);
                // Guards against running any package command in the test.
                Check(!prefix.Contains("Invoke-CommandInDesktopPackage") && !prefix.Contains("Get-AppxPackage"),
                    "The isolated prefix would operate a package.");
                // A GUID suffix gives each run its own directory under the temp folder.
                string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CodexAccountSwitcher-encoding-" + Guid.NewGuid().ToString("N"));
                DesktopSessionFiles.CreatePrivate(root);
                try {
                    // Contains non-ASCII characters, so reading the file as ASCII changes every
                    // path that includes it.
                    string unicode = "fixture-測試-Ω";
                    Dictionary<string, string> fields = new Dictionary<string, string> {
                            { "HostExecutable", System.IO.Path.Combine(root, unicode, "DesktopRuntimeHost.exe") },
                            { "Home", System.IO.Path.Combine(root, unicode, "home") },
                            { "Directory", System.IO.Path.Combine(root, unicode, "session") },
                            { "ConfigurationPath", System.IO.Path.Combine(root, unicode, "config.json") }
                        };
                    // ProtocolVersion is written to the metadata but is not among the compared
                    // fields.
                    var value = fields.ToDictionary(item => item.Key, item => (object)item.Value);
                    value.Add("ProtocolVersion", 1);
                    string metadata = System.IO.Path.Combine(root, "launch.json");
                    DesktopSessionFiles.Write(metadata, value);
                    // The legacy run must fail first, which proves the fixture can detect
                    // corruption; only then does the shipped run's exit code 0 show that the paths
                    // are preserved.
                    Check(RunBootstrapMetadataPrefix(prefix, root, metadata, fields, true) == 42,
                        "The old implicit decoding did not demonstrate Unicode corruption.");
                    Check(RunBootstrapMetadataPrefix(prefix, root, metadata, fields, false) == 0,
                        "The bootstrap did not preserve every Unicode metadata path.");
                }
                finally {
                    // Before the recursive delete, the target must sit directly under the temp
                    // folder and must not be a reparse point.
                    string parent = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(root)).TrimEnd('\\');
                    Check(parent == System.IO.Path.GetFullPath(System.IO.Path.GetTempPath()).TrimEnd('\\'),
                        "Unexpected metadata cleanup target.");
                    ManagedBridge.EnsureNoReparsePoint(root);
                    Directory.Delete(root, true);
                }
            });
        }
    }
}
