/*
 * Pauses editor integration runtimes before credentials change and resumes them afterwards,
 * talking to each runtime's wrapper process over a named pipe with one JSON line per request and
 * one per reply. Records reads and filters the runtime record files. RequestCore connects, checks
 * that the pipe server is the recorded wrapper, and checks the reply, which ParseState turns into
 * a RuntimeState. WaitForExitAsync repeats InspectAsync once a second, interrupting or quiescing
 * runtimes and adding them to the shared paused list, then ConfirmQuietAsync checks that only
 * paused wrappers remain. RestoreAsync, reached directly or through RestoreDetectedAsync, later
 * resumes each paused record and removes it from that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher {
    /// <summary>
    /// The paused list lives on the instance, so the same instance must run both the pause and the
    /// later RestoreAsync.
    /// </summary>
    public sealed class ManagedRuntimeClient {
        /// <summary>
        /// Lets RequestCore compare the pipe server's process id with the recorded wrapper pid.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint processId);

        private readonly string directory;
        private readonly string codexHome;
        /// <summary>
        /// The public constructor passes ProcessInspector.Inspect; the internal one accepts any
        /// replacement and rejects null.
        /// </summary>
        private readonly Func<List<ProcessBlocker>> inspectProcesses;
        /// <summary>
        /// Records this client asked to quiesce, keyed in practice by Generation; entries leave
        /// only when RestoreAsync resumes them or finds their wrapper gone.
        /// </summary>
        private readonly List<ManagedRuntimeRecord> paused = new List<ManagedRuntimeRecord>();
        /// <summary>
        /// Reset at the start of each WaitForExitAsync and set once any pass sees an unmanaged
        /// blocker of kind "Desktop".
        /// </summary>
        public bool DesktopWasRunning { get; private set; }
        public ManagedRuntimeClient(string storage, string home) : this(storage, home, ProcessInspector.Inspect) { }
        internal ManagedRuntimeClient(string storage, string home, Func<List<ProcessBlocker>> inspectProcesses) {
            if (inspectProcesses == null) {
                throw new ArgumentNullException("inspectProcesses");
            }
            directory = Path.Combine(storage, "integrations", "vscode", "runtimes");
            // Full path with trailing separators trimmed, so "C:\x\" and "C:\x" compare equal in
            // Records.
            codexHome = Path.GetFullPath(home).TrimEnd(Path.DirectorySeparatorChar);
            this.inspectProcesses = inspectProcesses;
        }
        /// <summary>
        /// A pid alone can be reused, so identity also needs an exact match on start-time ticks and
        /// the current session. Returns false for pid &lt;= 0, an unparsable time, an exited
        /// process or any exception.
        /// </summary>
        internal static bool SameProcess(int pid, string started) {
            DateTimeOffset expected;
            if (pid <= 0 || !DateTimeOffset.TryParse(started, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expected)) return false;
            try {
                using (Process process = Process.GetProcessById(pid)) return !process.HasExited && process.SessionId == Process.GetCurrentProcess().SessionId && process.StartTime.ToUniversalTime().Ticks == expected.UtcDateTime.Ticks;
            } catch { return false; }
        }
        private List<ManagedRuntimeRecord> Records() {
            List<ManagedRuntimeRecord> records = new List<ManagedRuntimeRecord>();
            if (!Directory.Exists(directory)) return records;
            // Walks from the runtimes folder up through every ancestor to the root, refusing the
            // whole scan if any is a reparse point.
            for (DirectoryInfo cursor = new DirectoryInfo(directory); cursor != null; cursor = cursor.Parent) if ((cursor.Attributes & FileAttributes.ReparsePoint) != 0) throw new UserError("整合資料夾不支援重新導向連結。" );
            // The folder must be owned by the current user's SID, otherwise the scan throws
            // instead of returning no records.
            if (!Directory.GetAccessControl(directory).GetOwner(typeof(SecurityIdentifier)).Equals(WindowsIdentity.GetCurrent().User)) throw new UserError("無法確認實驗整合資料夾的擁有者。" );
            // Reads at most 64 record files, and GetFiles gives no fixed order, so which 64 are
            // read is not defined.
            foreach (string path in Directory.GetFiles(directory, "*.json").Take(64)) {
                try {
                    FileInfo info = new FileInfo(path);
                    // Linked files and files over 32768 bytes are skipped without being read.
                    if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length > 32768) continue;
                    ManagedRuntimeRecord record = Json.Decode<ManagedRuntimeRecord>(File.ReadAllText(path, Encoding.UTF8));
                    // InstanceId must equal the file name without extension, and the pipe name may
                    // contain no path separators.
                    if (record == null || record.ProtocolVersion != 1 || record.Kind != "vscode-stdio" || String.IsNullOrEmpty(record.PipeName) || record.PipeName.Length > 200 || record.PipeName.IndexOfAny(new[] { '\\', '/' }) >= 0 || String.IsNullOrEmpty(record.Generation) || record.InstanceId != Path.GetFileNameWithoutExtension(path)) continue;
                    // Both the wrapper and its owner must still be the same live processes, so
                    // records left behind by exited processes are dropped.
                    if (!SameProcess(record.WrapperPid, record.WrapperStartedUtc) || !SameProcess(record.OwnerPid, record.OwnerStartedUtc)) continue;
                    // Only records whose home folder matches this client's, ignoring case, are
                    // kept.
                    if (String.IsNullOrEmpty(record.CodexHome) || !String.Equals(Path.GetFullPath(record.CodexHome).TrimEnd(Path.DirectorySeparatorChar), codexHome, StringComparison.OrdinalIgnoreCase)) continue;
                    records.Add(record);
                } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { } catch (InvalidOperationException) { }
            }
            return records;
        }
        /// <summary>
        /// True only for an entry boxed as bool true; a missing entry or one of another type reads
        /// as false.
        /// </summary>
        private static bool Flag(Dictionary<string, object> data, string name) { object value; return data != null && data.TryGetValue(name, out value) && value is bool && (bool)value; }
        /// <summary>
        /// Returns -1 for a missing entry, one not boxed as int, or a negative value, so -1 marks
        /// an unusable count.
        /// </summary>
        private static int Count(Dictionary<string, object> data, string name) { object value; return data == null || !data.TryGetValue(name, out value) || !(value is int) || (int)value < 0 ? -1 : (int)value; }
        internal static RuntimeState ParseState(Dictionary<string, object> data, ManagedRuntimeRecord record) {
            RuntimeState runtime = new RuntimeState { Record = record, State = Json.Str(data, "state"), ActiveTurns = Count(data, "activeTurns"), PendingRequests = Count(data, "pendingRequests"), BackgroundTerminals = Count(data, "backgroundTerminals"), RequiresReload = Flag(data, "requiresReload"), ResumeRequested = Flag(data, "resumeRequested"), ControlEnabled = Flag(data, "controlEnabled") };
            // A reply is valid only with protocolVersion 1, three non-negative counts, state
            // "running" or "quiesced", and an "idle" entry that is a bool.
            object idle; bool valid = Count(data, "protocolVersion") == 1 && runtime.ActiveTurns >= 0 && runtime.PendingRequests >= 0 && runtime.BackgroundTerminals >= 0 && (runtime.State == "running" || runtime.State == "quiesced") && data.TryGetValue("idle", out idle) && idle is bool;
            runtime.Known = valid && Flag(data, "known");
            // Idle also needs all three counts at zero, so idle true with activeTurns 1 gives Idle
            // false.
            runtime.Idle = runtime.Known && Flag(data, "idle") && runtime.ActiveTurns == 0 && runtime.PendingRequests == 0 && runtime.BackgroundTerminals == 0;
            // In that same case Known is cleared, so a contradictory reply never counts as
            // controllable in WaitForExitAsync.
            if (Flag(data, "idle") && !runtime.Idle) runtime.Known = false;
            return runtime;
        }
        /// <summary>
        /// Checks wrapper and owner identity again before every attempt. With waitForBusyPipe, it
        /// retries after 100 ms on a timeout or on the two listed error codes (low 16 bits of
        /// HResult); other failures propagate.
        /// </summary>
        private static async Task<NamedPipeClientStream> Connect(ManagedRuntimeRecord record, bool waitForBusyPipe, CancellationToken cancellation) {
            while (true) {
                cancellation.ThrowIfCancellationRequested();
                if (!SameProcess(record.WrapperPid, record.WrapperStartedUtc) || !SameProcess(record.OwnerPid, record.OwnerStartedUtc)) throw new UserError("實驗整合程序已改變，已停止控制要求。" );
                NamedPipeClientStream pipe = new NamedPipeClientStream(".", record.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                // Cancelling disposes the pipe, which aborts a pending ConnectAsync.
                using (cancellation.Register(() => { try { pipe.Dispose(); } catch { } })) {
                    try { await pipe.ConnectAsync(waitForBusyPipe ? 10000 : 2000, cancellation).ConfigureAwait(false); return pipe; } catch (IOException exception) { pipe.Dispose(); int code = exception.HResult & 0xffff; if (waitForBusyPipe && (code == 121 || code == 231)) { } else throw; } catch (TimeoutException) { pipe.Dispose(); if (!waitForBusyPipe) throw; } catch { pipe.Dispose(); throw; }
                }
                await Task.Delay(100, cancellation).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Only "resume" waits for a busy pipe.
        /// </summary>
        private Task<RuntimeState> Request(ManagedRuntimeRecord record, string method, CancellationToken cancellation) { return RequestCore(record, method, cancellation, method == "resume"); }
        private async Task<RuntimeState> RequestCore(ManagedRuntimeRecord record, string method, CancellationToken cancellation, bool waitForBusyPipe) {
            using (CancellationTokenSource totalCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                // One budget covers connecting, writing and reading: 15 s for resume, 12 s for
                // quiesce, 7 s otherwise.
                totalCancellation.CancelAfter(waitForBusyPipe ? 15000 : method == "quiesce" ? 12000 : 7000);
                using (NamedPipeClientStream pipe = await Connect(record, waitForBusyPipe, totalCancellation.Token).ConfigureAwait(false))
                using (totalCancellation.Token.Register(() => { try { pipe.Dispose(); } catch { } })) {
                    uint pipeServer;
                    // A different process serving the same pipe name fails the pid check and gets
                    // no request.
                    if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out pipeServer) || pipeServer != record.WrapperPid || !SameProcess(record.WrapperPid, record.WrapperStartedUtc) || !SameProcess(record.OwnerPid, record.OwnerStartedUtc)) throw new UserError("實驗整合程序已改變，已停止控制要求。" );
                    // Both streams leave the pipe open; the outer using disposes it.
                    using (StreamWriter writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true)) using (StreamReader reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true)) {
                        string id = Guid.NewGuid().ToString("N");
                        // expectedGeneration lets the wrapper refuse a request meant for an
                        // earlier generation of the runtime.
                        await writer.WriteLineAsync(Json.Encode(new { id, method, @params = new { expectedGeneration = record.Generation, timeoutMs = 5000 } })).ConfigureAwait(false);
                        await writer.FlushAsync().ConfigureAwait(false);
                        StringBuilder line = new StringBuilder(); char[] buffer = new char[1];
                        // Reads one character at a time up to the first '\n', which is not kept.
                        // End of stream first raises IOException.
                        while (line.Length < 131072) { int count = await reader.ReadAsync(buffer, 0, 1).ConfigureAwait(false); if (count == 0) throw new IOException("Integration connection closed."); if (buffer[0] == '\n') break; line.Append(buffer[0]); }
                        // A reply of 131072 characters or more without a newline is refused.
                        if (line.Length >= 131072) throw new UserError("實驗整合回覆超出限制。" );
                        // The reply must echo the request id and match the record's generation,
                        // instance, backend pid and backend start time, with ownerAlive true.
                        Dictionary<string, object> response = Json.Object(line.ToString()), value = Json.Map(response, "result"); if (Json.Str(response, "id") != id || value == null || Json.Str(value, "generation") != record.Generation || Json.Str(value, "instanceId") != record.InstanceId || !Flag(value, "ownerAlive") || Count(value, "backendPid") != record.BackendPid || Json.Str(value, "backendStartedUtc") != record.BackendStartedUtc) throw new UserError("無法確認實驗整合回覆，請檢查 VS Code 狀態。" );
                        return ParseState(value, record);
                    }
                }
            }
        }
        /// <summary>
        /// A failed status request records a default RuntimeState with Known false, unless
        /// cancellation caused the failure. Unmanaged blockers are processes matching no Known
        /// runtime's backend or wrapper by both pid and start time.
        /// </summary>
        public async Task<RuntimeInspection> InspectAsync(CancellationToken cancellation) {
            List<ManagedRuntimeRecord> records = await Task.Run(() => Records(), cancellation).ConfigureAwait(false);
            RuntimeInspection inspection = new RuntimeInspection();
            foreach (ManagedRuntimeRecord record in records) {
                cancellation.ThrowIfCancellationRequested();
                RuntimeState runtime;
                try { runtime = await Request(record, "status", cancellation).ConfigureAwait(false); } catch { cancellation.ThrowIfCancellationRequested(); runtime = new RuntimeState { Record = record }; }
                inspection.Managed.Add(runtime);
            }
            List<ProcessBlocker> processes = await Task.Run(inspectProcesses, cancellation).ConfigureAwait(false);
            inspection.Unmanaged.AddRange(processes.Where(delegate(ProcessBlocker blocker) { return !inspection.Managed.Any(runtime => runtime.Known && ((runtime.Record.BackendPid == blocker.Pid && SameProcess(blocker.Pid, runtime.Record.BackendStartedUtc)) || runtime.Record.WrapperPid == blocker.Pid && SameProcess(blocker.Pid, runtime.Record.WrapperStartedUtc))); }));
            return inspection;
        }
        public Task WaitForManualExitAsync(Action<string> status, CancellationToken cancellation) { return WaitForExitAsync(false, status, cancellation); }
        /// <summary>
        /// Proceeds only when no unmanaged blocker exists and every managed runtime is Known with
        /// ControlEnabled. Any pass that still has to act sets allPaused false, so a fresh inspection
        /// must find everything paused before ConfirmQuietAsync runs. Gives up after 5 minutes.
        /// </summary>
        public async Task WaitForExitAsync(bool allowInterrupt, Action<string> status, CancellationToken cancellation) {
            Stopwatch elapsed = Stopwatch.StartNew();
            HashSet<string> interrupted = new HashSet<string>();
            DesktopWasRunning = false;
            while (true) {
                cancellation.ThrowIfCancellationRequested();
                RuntimeInspection inspection = await InspectAsync(cancellation).ConfigureAwait(false);
                if (inspection.Unmanaged.Any(item => item.Kind == "Desktop")) DesktopWasRunning = true;
                if (status != null) status(inspection.Describe());
                if (inspection.Unmanaged.Count == 0 && inspection.Managed.All(runtime => runtime.Known && runtime.ControlEnabled)) {
                    bool allPaused = true;
                    foreach (RuntimeState runtime in inspection.Managed) {
                        if (paused.Any(record => record.Generation == runtime.Record.Generation)) continue;
                        allPaused = false;
                        // The interrupted set sends "interrupt" at most once per generation, even
                        // across passes.
                        if (!runtime.Idle && allowInterrupt && runtime.ActiveTurns > 0 && interrupted.Add(runtime.Record.Generation)) await Request(runtime.Record, "interrupt", cancellation).ConfigureAwait(false);
                        // The record joins paused before the quiesce request, so a failed or
                        // refused quiesce still gets a resume attempt from RestoreAsync.
                        if (runtime.Idle) { paused.Add(runtime.Record); RuntimeState quiesced = await Request(runtime.Record, "quiesce", cancellation).ConfigureAwait(false); if (!quiesced.Known || !quiesced.Idle || quiesced.State != "quiesced") throw new UserError("VS Code 尚未確認正常暫停，已停止切換。" ); }
                    }
                    if (allPaused) {
                        await ConfirmQuietAsync(cancellation).ConfigureAwait(false);
                        return;
                    }
                }
                // Checked only after a pass, so the last pass can run past 5 minutes by up to its
                // request budgets.
                if (elapsed.Elapsed > TimeSpan.FromMinutes(5)) throw new UserError("等待相關工作超過 5 分鐘，自動切換已停止。" );
                await Task.Delay(1000, cancellation).ConfigureAwait(false);
            }
        }
        public async Task ConfirmQuietAsync(CancellationToken cancellation) {
            // Two checks 1 s apart, so a process that restarts between them still cancels the
            // switch. Only paused wrappers whose backend has exited are tolerated.
            for (int attempt = 0; attempt < 2; attempt++) { cancellation.ThrowIfCancellationRequested(); List<ProcessBlocker> blockers = await Task.Run(inspectProcesses, cancellation).ConfigureAwait(false); if (blockers.Any(delegate(ProcessBlocker blocker) { return !IsPausedWrapper(blocker); })) throw new UserError("相關程序仍在執行或重新啟動，已取消套用帳號。"); if (attempt == 0) await Task.Delay(1000, cancellation).ConfigureAwait(false); }
        }
        /// <summary>
        /// Matches a live paused wrapper by pid and start time and needs that record's backend (pid
        /// &gt; 0) to be gone.
        /// </summary>
        private bool IsPausedWrapper(ProcessBlocker blocker) { return paused.Any(record => record.WrapperPid == blocker.Pid && SameProcess(record.WrapperPid, record.WrapperStartedUtc) && record.BackendPid > 0 && !SameProcess(record.BackendPid, record.BackendStartedUtc)); }
        /// <summary>
        /// Runs the inspector synchronously on the caller's thread.
        /// </summary>
        public bool CredentialProcessesRunning() { return inspectProcesses().Any(delegate(ProcessBlocker blocker) { return !IsPausedWrapper(blocker); }); }
        /// <summary>
        /// Continues past failures and throws one error at the end; records that failed stay in
        /// paused for a later call. Runs without cancellation, so each request is bounded only by
        /// its own budget.
        /// </summary>
        public async Task RestoreAsync() {
            bool restoreFailed = false;
            foreach (ManagedRuntimeRecord record in paused.ToArray()) {
                try {
                    // A wrapper that has exited has nothing left to resume, so its record is
                    // simply dropped.
                    if (!SameProcess(record.WrapperPid, record.WrapperStartedUtc)) {
                        paused.Remove(record);
                        continue;
                    }
                    if (SameProcess(record.BackendPid, record.BackendStartedUtc)) {
                        RuntimeState status = null;
                        // A failed status check is ignored, and the record falls through to a
                        // resume request.
                        try { status = await RequestCore(record, "status", CancellationToken.None, true).ConfigureAwait(false); } catch { }
                        // A backend that is still live and reports "running" needs no resume.
                        if (status != null && status.Known && status.State == "running" && SameProcess(record.BackendPid, record.BackendStartedUtc)) {
                            paused.Remove(record);
                            continue;
                        }
                    }
                    RuntimeState runtime = await Request(record, "resume", CancellationToken.None).ConfigureAwait(false);
                    // The resume counts only when the runtime stays quiesced and idle and reports
                    // requiresReload, resumeRequested and controlEnabled.
                    if (!runtime.Known || !runtime.Idle || runtime.State != "quiesced" || !runtime.RequiresReload || !runtime.ResumeRequested || !runtime.ControlEnabled) throw new UserError("VS Code 尚未接受恢復要求。" );
                    paused.Remove(record);
                } catch { restoreFailed = true; }
            }
            if (restoreFailed) throw new UserError("VS Code 恢復要求未完成，請手動重新載入對應視窗。" );
        }
        /// <summary>
        /// Adopts records that report idle and quiesced but are not yet in paused, then restores
        /// every paused record. A failed status request throws here before RestoreAsync runs.
        /// </summary>
        public async Task RestoreDetectedAsync(CancellationToken cancellation) {
            foreach (ManagedRuntimeRecord record in await Task.Run(() => Records(), cancellation).ConfigureAwait(false)) {
                RuntimeState runtime = await Request(record, "status", cancellation).ConfigureAwait(false);
                if (runtime.Known && runtime.Idle && runtime.State == "quiesced" && !paused.Any(item => item.Generation == record.Generation)) paused.Add(record);
            }
            await RestoreAsync().ConfigureAwait(false);
        }
    }
}
