using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace CodexAccountSwitcher {
    internal static class ManagedBridgeProgram {
        /// <summary>
        /// Reports the process id of the server end of a connected named pipe. `CheckResume` uses
        /// it to confirm that the expected wrapper process is the one serving the pipe.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint processId);

        /// <summary>
        /// Maintenance modes are matched by exact argument count and first argument, so
        /// `--configure` with a missing or extra argument falls through to normal relaying. Any
        /// exception in any mode ends in the generic message and exit code 1.
        /// </summary>
        public static int Main(string[] args) {
            try {
                string executable = Assembly.GetExecutingAssembly().Location;
                string localApplication = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string authorizationFile = Path.Combine(localApplication, "CodexAccountSwitcher", "integrations", "vscode", "config.json");
                if (args.Length == 2 && args[0] == "--configure") { Configure(authorizationFile, executable, args[1]); return 0; }
                if (args.Length == 1 && args[0] == "--disable-control") { DisableControl(authorizationFile); return 0; }
                if (args.Length == 3 && args[0] == "--check-resume") { return CheckResume(executable, args[1], args[2]) ? 0 : 1; }
                string authDirectory = Path.GetDirectoryName(authorizationFile);
                // The folder and the file are both checked for reparse points before reading, so a
                // link cannot point the configuration read elsewhere.
                ManagedBridge.EnsureNoReparsePoint(authDirectory);
                if ((File.GetAttributes(authorizationFile) & FileAttributes.ReparsePoint) != 0) {
                    throw new IOException();
                }
                string authorizationText = File.ReadAllText(authorizationFile, Encoding.UTF8);
                Dictionary<string, object> authorization = ManagedBridge.Parse(authorizationText);
                object configuredBackend;
                if (authorization == null || !authorization.TryGetValue("RealCliPath", out configuredBackend) || !(configuredBackend is string)) {
                    throw new IOException();
                }
                string backend = Path.GetFullPath((string)configuredBackend);
                // The backend must exist and must not be this helper itself. Otherwise the helper
                // would launch itself again on every call.
                if (!File.Exists(backend) || string.Equals(backend, Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase)) {
                    throw new IOException();
                }
                // Example: arguments `login --status` contain no `app-server`, so the real
                // executable runs with those arguments and its exit code is returned.
                if (Array.IndexOf(args, "app-server") < 0) {
                    // `ProcessStartInfo` takes a single command-line string, so each argument is
                    // quoted before joining to keep spaces and quotes intact.
                    string[] quoted = Array.ConvertAll(args, ManagedBridge.QuoteArgument);
                    ProcessStartInfo startInfo = new ProcessStartInfo(backend, string.Join(" ", quoted)) {
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using (Process child = Process.Start(startInfo)) {
                        child.WaitForExit();
                        return child.ExitCode;
                    }
                }
                // UTF-8 without a byte-order mark, so the bridged line protocol does not start
                // with stray bytes.
                Console.InputEncoding = new UTF8Encoding(false);
                Console.OutputEncoding = new UTF8Encoding(false);
                // Can be null when the configuration has no generation. `Text` returns null for
                // missing keys.
                string generation = Text(authorization, "AuthorizationGeneration");
                ManagedBridgeOptions options = new ManagedBridgeOptions {
                    BackendExecutable = backend,
                    BackendArguments = args,
                    HelperExecutable = executable,
                    ControllerExecutable = Path.Combine(Path.GetDirectoryName(executable), "CodexRoster.exe"),
                    AuthorizationFile = authorizationFile,
                    AuthorizationGeneration = generation
                };
                // The bridge reads requests from standard input and writes to standard output
                // until `Run` returns. Its exit code becomes the process exit code.
                using (ManagedBridge bridge = new ManagedBridge(options, Console.In, Console.Out)) {
                    bridge.Run();
                    return bridge.ExitCode;
                }
            } catch {
                Console.Error.WriteLine("The optional Codex integration could not start. Check its local configuration or disable it in VS Code.");
                return 1;
            }
        }

        /// <summary>
        /// Returns null for a missing or null entry and otherwise an invariant-culture string. A
        /// parsed number 1 therefore becomes "1", which is how `CheckResume` compares
        /// `ProtocolVersion`.
        /// </summary>
        private static string Text(Dictionary<string, object> value, string key) {
            object item;
            if (value == null || !value.TryGetValue(key, out item) || item == null) {
                return null;
            }
            return Convert.ToString(item, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only a boxed boolean `true` counts. The string "true" or the number 1 yields false.
        /// </summary>
        private static bool IsTrue(Dictionary<string, object> value, string key) {
            object item;
            return value != null && value.TryGetValue(key, out item) && Equals(item, true);
        }

        /// <summary>
        /// A pid alone can be reused, so the process start time must also equal the recorded
        /// round-trip ("o") UTC string exactly. Unparseable or non-positive pids, a null time, an
        /// exited process or a denied query all give false.
        /// </summary>
        private static bool MatchesProcess(string pidText, string started) {
            int pid;
            if (!int.TryParse(pidText, out pid) || pid <= 0 || started == null) {
                return false;
            }
            try {
                using (Process process = Process.GetProcessById(pid)) {
                    DateTime observed = process.StartTime;
                    return observed.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) == started;
                }
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Throws when the file is missing, larger than 64 KiB, or a reparse point, or when its
        /// folder is one. Callers rely on the exception to abort.
        /// </summary>
        private static Dictionary<string, object> ReadPrivateJson(string path) {
            ManagedBridge.EnsureNoReparsePoint(Path.GetDirectoryName(path));
            FileInfo file = new FileInfo(path);
            if (!file.Exists || file.Length > 65536L || (file.Attributes & FileAttributes.ReparsePoint) != 0) {
                throw new IOException();
            }
            return ManagedBridge.Parse(File.ReadAllText(path, Encoding.UTF8));
        }

        /// <summary>
        /// Records the validated backend path and this helper's path, creating the private folders
        /// first. The authorization generation is kept only when nothing material changed and
        /// control was still enabled.
        /// </summary>
        private static void Configure(string path, string executable, string requestedBackend) {
            string backend = Path.GetFullPath(requestedBackend);
            if (!File.Exists(backend) || string.Equals(backend, Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase)) {
                throw new IOException();
            }
            string directory = Path.GetDirectoryName(path);
            ManagedBridge.PrivateDirectory(directory);
            ManagedBridge.PrivateDirectory(ManagedBridgeOptions.DefaultCatalogDirectory);
            // A fresh generation is the default. It survives only through the unchanged, enabled
            // branch below.
            string generation = Guid.NewGuid().ToString("N");
            if (File.Exists(path)) {
                Dictionary<string, object> current = ReadPrivateJson(path);
                bool changed = !string.Equals(Text(current, "RealCliPath"), backend, StringComparison.OrdinalIgnoreCase) ||
                               !string.Equals(Text(current, "BridgeExecutable"), executable, StringComparison.OrdinalIgnoreCase);
                // When the backend or helper path differs, any catalog entry whose wrapper process
                // is still alive with the same start time blocks the change.
                if (changed) {
                    foreach (string entry in Directory.GetFiles(ManagedBridgeOptions.DefaultCatalogDirectory, "*.json")) {
                        Dictionary<string, object> presence = ReadPrivateJson(entry);
                        if (MatchesProcess(Text(presence, "WrapperPid"), Text(presence, "WrapperStartedUtc"))) {
                            throw new IOException("A managed window still uses the previous integration configuration.");
                        }
                    }
                } else if (IsTrue(current, "Enabled") && Text(current, "AuthorizationGeneration") != null) {
                    generation = Text(current, "AuthorizationGeneration");
                }
            }
            object configuration = new {
                ProtocolVersion = 1,
                Enabled = true,
                AuthorizationGeneration = generation,
                RealCliPath = backend,
                BridgeExecutable = executable
            };
            // The new content is written to a uniquely named sibling file first, so the
            // configuration file only appears or is replaced once fully written.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllText(temporary, ManagedBridge.Encode(configuration), new UTF8Encoding(false));
                if (File.Exists(path)) {
                    File.Replace(temporary, path, null);
                } else {
                    File.Move(temporary, path);
                }
            } finally {
                // Removes the temporary file if writing, replacing or moving failed partway.
                if (File.Exists(temporary)) {
                    File.Delete(temporary);
                }
            }
        }

        /// <summary>
        /// Keeps every other key and only sets `Enabled` to false. Requires an existing
        /// configuration, since `ReadPrivateJson` throws otherwise.
        /// </summary>
        private static void DisableControl(string path) {
            Dictionary<string, object> configuration = ReadPrivateJson(path);
            configuration["Enabled"] = false;
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllText(temporary, ManagedBridge.Encode(configuration), new UTF8Encoding(false));
                File.Replace(temporary, path, null);
            } finally {
                if (File.Exists(temporary)) {
                    File.Delete(temporary);
                }
            }
        }

        private static bool CheckResume(string executable, string instance, string owner) {
            Guid parsed;
            // The instance must be exactly 32 hex digits in "N" form. It doubles as the catalog
            // file name, the generation and the pipe-name suffix.
            if (instance.Length != 32 || !Guid.TryParseExact(instance, "N", out parsed)) {
                return false;
            }
            Dictionary<string, object> presence = ReadPrivateJson(Path.Combine(ManagedBridgeOptions.DefaultCatalogDirectory, instance + ".json"));
            // The catalog entry must describe a quiesced window with a resume requested. Its owner
            // and wrapper must be alive with matching start times, and its backend must no longer
            // be running.
            if (Text(presence, "ProtocolVersion") != "1" || Text(presence, "Kind") != "vscode-stdio" ||
                Text(presence, "InstanceId") != instance || Text(presence, "Generation") != instance ||
                Text(presence, "OwnerPid") != owner || Text(presence, "State") != "quiesced" ||
                !IsTrue(presence, "ResumeRequested") || Text(presence, "PipeName") != "CodexAccountSwitcher.vscode." + instance ||
                !MatchesProcess(owner, Text(presence, "OwnerStartedUtc")) ||
                !MatchesProcess(Text(presence, "WrapperPid"), Text(presence, "WrapperStartedUtc")) ||
                MatchesProcess(Text(presence, "BackendPid"), Text(presence, "BackendStartedUtc"))) {
                return false;
            }
            // The wrapper must be running this same helper executable. A failure to read its
            // module throws, which `Main` turns into exit code 1.
            using (Process wrapper = Process.GetProcessById(int.Parse(Text(presence, "WrapperPid"), CultureInfo.InvariantCulture))) {
                if (!string.Equals(Path.GetFullPath(wrapper.MainModule.FileName), Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase)) {
                    return false;
                }
            }
            using (NamedPipeClientStream stream = new NamedPipeClientStream(".", Text(presence, "PipeName"), PipeDirection.InOut, PipeOptions.Asynchronous)) {
                // Waits up to 2 seconds. A timeout throws and so also ends in exit code 1.
                stream.Connect(2000);
                uint serverProcess;
                // The process serving the pipe must be the recorded wrapper, not some other
                // process using the same name.
                if (!GetNamedPipeServerProcessId(stream.SafePipeHandle.DangerousGetHandle(), out serverProcess) || serverProcess.ToString(CultureInfo.InvariantCulture) != Text(presence, "WrapperPid")) {
                    return false;
                }
                // Checked again after connecting, in case the wrapper exited and its pid was
                // reused since the first check.
                if (!MatchesProcess(Text(presence, "WrapperPid"), Text(presence, "WrapperStartedUtc"))) {
                    return false;
                }
                // `leaveOpen` is true so the reader and writer do not close the pipe. The outer
                // `using` disposes it.
                using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false), false, 4096, true))
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true) { AutoFlush = true }) {
                    string requestId = Guid.NewGuid().ToString("N");
                    // One JSON line per request. `expectedGeneration` asks the wrapper about this
                    // instance only.
                    writer.WriteLine(ManagedBridge.Encode(new { id = requestId, method = "status", @params = new { expectedGeneration = instance, timeoutMs = 1000 } }));
                    Task<string> readLine = Task.Factory.StartNew(() => reader.ReadLine());
                    // The reply is read on a task so the wait is bounded to 2 seconds. No reply,
                    // end of stream, or a line over 65536 characters means not resumable.
                    if (!readLine.Wait(2000) || readLine.Result == null || readLine.Result.Length > 65536) {
                        return false;
                    }
                    Dictionary<string, object> response = ManagedBridge.Parse(readLine.Result);
                    object result;
                    // The reply must echo this request's id and carry a `result` with no `error`
                    // key.
                    if (response == null || Text(response, "id") != requestId || response.ContainsKey("error") || !response.TryGetValue("result", out result)) {
                        return false;
                    }
                    Dictionary<string, object> status = result as Dictionary<string, object>;
                    // The wrapper's own view must agree with the catalog, and it must report
                    // itself known, idle, owner alive, resume requested and requiring reload.
                    return status != null && Text(status, "instanceId") == instance && Text(status, "generation") == instance &&
                           Text(status, "state") == "quiesced" && IsTrue(status, "known") && IsTrue(status, "idle") &&
                           IsTrue(status, "ownerAlive") && IsTrue(status, "resumeRequested") && IsTrue(status, "requiresReload");
                }
            }
        }
    }
}
