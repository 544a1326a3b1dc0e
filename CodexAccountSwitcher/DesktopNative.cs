/*
 * Windows process and package helpers of the desktop integration. A process identity is read from
 * the kernel through a handle: pid, creation instant (round-trip UTC text), full image path, parent
 * pid and Windows session. Same reads the pid again and accepts the identity only while all five
 * still match a running process, so a reused pid or a supplied parent never passes. IsDescendant
 * walks the live parent chain, Shutdown asks a verified App to close its windows and waits for its
 * exit, and the package helpers ask kernel32 for the package of this process and the install folder
 * of a package. The App tools broker is a local named pipe carrying JSON frames, each preceded by
 * its UTF-8 length as a little-endian uint32, like the App's codex-ipc pipe; VerifyAppToolsPipe
 * proves which process serves it and NavigateOriginalConversation asks it to open one conversation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace CodexAccountSwitcher {
    internal static partial class DesktopNative {
        const int ProcessQueryLimitedInformation = 0x1000, Synchronize = 0x00100000, WaitTimeout = 0x102, WmClose = 0x0010;
        const int MaxFrameBytes = 1024 * 1024;
        const string PipePrefix = @"\\.\pipe\";
        static readonly Encoding Utf8 = new UTF8Encoding(false, true);

        [StructLayout(LayoutKind.Sequential)]
        struct ProcessBasicInformation {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }
        delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern SafeProcessHandle OpenProcess(int access, bool inherit, int processId);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetProcessTimes(SafeProcessHandle process, out long creation, out long exit, out long kernel, out long user);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
        static extern bool QueryFullProcessImageName(SafeProcessHandle process, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ProcessIdToSessionId(int processId, out int sessionId);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int WaitForSingleObject(SafeProcessHandle handle, int milliseconds);
        [DllImport("ntdll.dll")]
        static extern int NtQueryInformationProcess(SafeProcessHandle process, int informationClass, ref ProcessBasicInformation information, int length, out int returned);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint processId);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int GetCurrentPackageFullName(ref int length, StringBuilder name);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int GetPackagePathByFullName(string fullName, ref int length, StringBuilder path);
        [DllImport("user32.dll")]
        static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);
        [DllImport("user32.dll")]
        static extern int GetWindowThreadProcessId(IntPtr window, out int processId);
        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The identity of a running process with its handle kept open in Lifetime, so the pid
        /// cannot be reused while the identity is held; null when the process cannot be opened or
        /// has exited.
        /// </summary>
        internal static DesktopProcessIdentity Identity(int pid) { return Read(pid, true); }

        static DesktopProcessIdentity Read(int pid, bool keep) {
            if (pid <= 0) return null;
            SafeProcessHandle handle = OpenProcess(ProcessQueryLimitedInformation | Synchronize, false, pid);
            if (handle.IsInvalid) { handle.Dispose(); return null; }
            try {
                long creation, exit, kernel, user; int size = 32768, session; StringBuilder image = new StringBuilder(size);
                ProcessBasicInformation basic = new ProcessBasicInformation(); int returned;
                if (WaitForSingleObject(handle, 0) != WaitTimeout || !GetProcessTimes(handle, out creation, out exit, out kernel, out user)
                    || !QueryFullProcessImageName(handle, 0, image, ref size) || !ProcessIdToSessionId(pid, out session)
                    || NtQueryInformationProcess(handle, 0, ref basic, Marshal.SizeOf(basic), out returned) != 0) { handle.Dispose(); return null; }
                DesktopProcessIdentity identity = new DesktopProcessIdentity {
                    Pid = pid,
                    StartedUtc = DateTime.FromFileTimeUtc(creation).ToString("o", CultureInfo.InvariantCulture),
                    ExecutablePath = image.ToString(0, size),
                    ParentPid = checked((int)basic.InheritedFromUniqueProcessId.ToInt64()),
                    SessionId = session
                };
                if (keep) identity.Lifetime = handle; else handle.Dispose();
                return identity;
            } catch (Exception) { handle.Dispose(); return null; }
        }

        /// <summary>
        /// Every process of this Windows session whose identity can be read, taken one by one; the
        /// handles are released again, so the list holds plain records.
        /// </summary>
        internal static List<DesktopProcessIdentity> Snapshot() {
            List<DesktopProcessIdentity> result = new List<DesktopProcessIdentity>();
            int session;
            using (Process self = Process.GetCurrentProcess()) session = self.SessionId;
            foreach (Process process in Process.GetProcesses()) using (process) {
                DesktopProcessIdentity identity = Read(process.Id, false);
                if (identity != null && identity.SessionId == session) result.Add(identity);
            }
            return result;
        }

        static bool TryStart(string value, out DateTimeOffset started) {
            return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out started);
        }

        /// <summary>
        /// Both present with the same pid, creation instant, image path (case-insensitive), parent
        /// pid and session. Creation times compare as instants, so one moment written at another
        /// offset is equal; text that is not a time compares as text.
        /// </summary>
        internal static bool Equal(DesktopProcessIdentity left, DesktopProcessIdentity right) {
            if (left == null || right == null || left.Pid != right.Pid || left.ParentPid != right.ParentPid || left.SessionId != right.SessionId
                || !string.Equals(left.ExecutablePath, right.ExecutablePath, StringComparison.OrdinalIgnoreCase)) return false;
            DateTimeOffset a, b;
            if (TryStart(left.StartedUtc, out a) && TryStart(right.StartedUtc, out b)) return a.UtcTicks == b.UtcTicks;
            return left.StartedUtc != null && string.Equals(left.StartedUtc, right.StartedUtc, StringComparison.Ordinal);
        }

        /// <summary>
        /// True while the identity still denotes the same running process, read afresh.
        /// </summary>
        internal static bool Same(DesktopProcessIdentity identity) {
            DateTimeOffset started;
            if (identity == null || !TryStart(identity.StartedUtc, out started)) return false;
            return Equal(Read(identity.Pid, false), identity);
        }

        /// <summary>
        /// Walks the live parent chain of the child, never its stored parent pid alone: both must be
        /// the same live processes, and every parent on the way must have started no later than its
        /// child, so a reused parent pid ends the walk.
        /// </summary>
        internal static bool IsDescendant(DesktopProcessIdentity child, DesktopProcessIdentity parent) {
            if (!Same(child) || !Same(parent)) return false;
            DesktopProcessIdentity cursor = child; HashSet<int> seen = new HashSet<int>();
            while (seen.Add(cursor.Pid) && seen.Count <= 64) {
                DesktopProcessIdentity next = Read(cursor.ParentPid, false);
                DateTimeOffset childStarted, parentStarted;
                if (next == null || !TryStart(cursor.StartedUtc, out childStarted) || !TryStart(next.StartedUtc, out parentStarted) || parentStarted > childStarted) return false;
                if (Equal(next, parent)) return Same(child);
                cursor = next;
            }
            return false;
        }

        /// <summary>
        /// The visible top-level windows of a process.
        /// </summary>
        static List<IntPtr> VisibleWindows(int pid) {
            List<IntPtr> windows = new List<IntPtr>();
            EnumWindows(delegate(IntPtr window, IntPtr parameter) {
                int owner;
                GetWindowThreadProcessId(window, out owner);
                if (owner == pid && IsWindowVisible(window)) windows.Add(window);
                return true;
            }, IntPtr.Zero);
            return windows;
        }

        /// <summary>
        /// Asks a verified App to close by posting WM_CLOSE to each of its visible top-level
        /// windows, then waits up to 15 seconds for the process to exit. A stale identity or an App
        /// without a window is refused without touching any process.
        /// </summary>
        internal static DesktopShutdownResult Shutdown(DesktopProcessIdentity app) {
            if (!Same(app)) return new DesktopShutdownResult { Refused = true, Reason = "AppIdentityChanged" };
            using (Process process = Process.GetProcessById(app.Pid)) {
                // The handle is opened before the second check, so the pid cannot change owner
                // between the check and the close request.
                IntPtr handle = process.Handle;
                if (!Same(app)) return new DesktopShutdownResult { Refused = true, Reason = "AppIdentityChanged" };
                List<IntPtr> windows = VisibleWindows(app.Pid);
                if (windows.Count == 0) return new DesktopShutdownResult { Refused = true, Reason = "AppWindowUnavailable" };
                foreach (IntPtr window in windows) PostMessage(window, WmClose, IntPtr.Zero, IntPtr.Zero);
                if (!process.WaitForExit(15000)) return new DesktopShutdownResult { Reason = "AppExitTimeout" };
                return new DesktopShutdownResult { Success = true, ExitCode = process.ExitCode };
            }
        }

        /// <summary>
        /// Package full name of this process, or null when it runs outside any package.
        /// </summary>
        internal static string CurrentPackageFullName() {
            int length = 0;
            int status = GetCurrentPackageFullName(ref length, null);
            if (status != 122) return null;
            StringBuilder name = new StringBuilder(length);
            return GetCurrentPackageFullName(ref length, name) == 0 ? name.ToString() : null;
        }

        /// <summary>
        /// Install folder of an installed package; throws IOException when Windows does not know it.
        /// </summary>
        internal static string PackagePath(string fullName) {
            int length = 0;
            if (string.IsNullOrEmpty(fullName) || GetPackagePathByFullName(fullName, ref length, null) != 122 || length <= 0 || length > 32768) throw new IOException("Desktop package path unavailable.");
            StringBuilder path = new StringBuilder(length);
            if (GetPackagePathByFullName(fullName, ref length, path) != 0) throw new IOException("Desktop package path unavailable.");
            return path.ToString();
        }

        /// <summary>
        /// The flat name of a local pipe path \\.\pipe\name: 1 to 128 printable ASCII characters
        /// without separators, and not "." or "..". Anything else throws IOException.
        /// </summary>
        internal static string AppToolsPipeName(string path) {
            if (path == null || !path.StartsWith(PipePrefix, StringComparison.Ordinal)) throw new IOException("The App tools pipe is not local.");
            string name = path.Substring(PipePrefix.Length);
            if (name.Length == 0 || name.Length > 128 || name == "." || name == ".." || name.Any(c => c <= ' ' || c > '~' || c == '\\' || c == '/')) throw new IOException("Invalid App tools pipe name.");
            return name;
        }

        /// <summary>
        /// Connects to the pipe, proves that the process serving it is exactly the expected live App
        /// running the expected executable, and disconnects without writing a byte.
        /// </summary>
        internal static DesktopProcessIdentity VerifyAppToolsPipe(string path, DesktopProcessIdentity app, string executablePath, int timeoutMs) {
            string name = AppToolsPipeName(path);
            if (app == null || !Same(app) || !string.Equals(app.ExecutablePath, executablePath, StringComparison.OrdinalIgnoreCase)) throw new IOException("The App tools owner changed.");
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous)) {
                pipe.Connect(timeoutMs);
                return Owner(pipe, app);
            }
        }

        static DesktopProcessIdentity Owner(NamedPipeClientStream pipe, DesktopProcessIdentity app) {
            uint pid;
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out pid) || pid > int.MaxValue) throw new IOException("The App tools owner is unavailable.");
            DesktopProcessIdentity owner = Read((int)pid, false);
            if (owner == null || !Equal(owner, app) || !Same(app)) throw new IOException("The App tools pipe belongs to another process.");
            return owner;
        }

        /// <summary>
        /// Asks the App broker to show the original conversation. The broker must first list the
        /// navigate_to_codex_page tool in the codex_app namespace; otherwise, or when claim refuses,
        /// nothing is sent and the result is false. After the call is written, a missing or
        /// unacknowledged reply throws, so the caller can retire the attempt instead of repeating it.
        /// </summary>
        internal static bool NavigateOriginalConversation(string path, DesktopProcessIdentity app, string executablePath, string threadId, string turnId, Func<CancellationToken, bool> claim, int timeoutMs) {
            string name = AppToolsPipeName(path);
            if (app == null || !Same(app) || !string.Equals(app.ExecutablePath, executablePath, StringComparison.OrdinalIgnoreCase)) throw new IOException("The App tools owner changed.");
            Stopwatch clock = Stopwatch.StartNew();
            using (CancellationTokenSource deadline = new CancellationTokenSource(timeoutMs))
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous)) {
                pipe.Connect(timeoutMs);
                Owner(pipe, app);
                WriteAppBrokerFrame(pipe, new { jsonrpc = "2.0", id = 1, method = "tools/list", @params = new { threadStartKind = "default" } });
                Dictionary<string, object> listed = ReadBounded(pipe, clock, timeoutMs);
                object[] tools = Field(Json.Map(listed, "result"), "tools") as object[];
                if (!Equals(Field(listed, "id"), 1) || tools == null || !tools.Any(tool => Json.Str(tool as Dictionary<string, object>, "name") == "navigate_to_codex_page" && Json.Str(tool as Dictionary<string, object>, "namespace") == "codex_app")) return false;
                if (!claim(deadline.Token)) return false;
                Owner(pipe, app);
                WriteAppBrokerFrame(pipe, new {
                    jsonrpc = "2.0", id = 2, method = "tools/call",
                    @params = new { @namespace = "codex_app", tool = "navigate_to_codex_page", threadId = threadId, turnId = turnId, hostId = "local", callerSource = "codex", arguments = new { threadId = threadId } }
                });
                if (!AcknowledgedOriginalNavigation(ReadBounded(pipe, clock, timeoutMs))) throw new IOException("The App did not acknowledge the navigation.");
                return true;
            }
        }

        /// <summary>
        /// Reads one frame within what is left of the time limit; on expiry the pipe is closed,
        /// which also ends the pending read, and IOException is thrown.
        /// </summary>
        static Dictionary<string, object> ReadBounded(Stream pipe, Stopwatch clock, int timeoutMs) {
            Task<Dictionary<string, object>> read = Task.Run(() => ReadAppBrokerFrame(pipe));
            int remaining = (int)Math.Max(0, timeoutMs - clock.ElapsedMilliseconds);
            if (!read.Wait(remaining)) { pipe.Dispose(); throw new IOException("The App broker did not answer in time."); }
            if (read.Result == null) throw new IOException("The App broker closed the connection.");
            return read.Result;
        }

        /// <summary>
        /// The reply to call 2 must report success with exactly one inputText item whose text is the
        /// JSON object {"navigated":true} and nothing more.
        /// </summary>
        internal static bool AcknowledgedOriginalNavigation(Dictionary<string, object> response) {
            Dictionary<string, object> result = Json.Map(response, "result");
            object[] items = Field(result, "contentItems") as object[];
            if (!Equals(Field(response, "id"), 2) || !Equals(Field(result, "success"), true) || items == null || items.Length != 1) return false;
            Dictionary<string, object> item = items[0] as Dictionary<string, object>;
            string text = Field(item, "text") as string;
            if (Json.Str(item, "type") != "inputText" || text == null) return false;
            try {
                Dictionary<string, object> inner = ManagedBridge.Parse(text);
                return inner != null && inner.Count == 1 && Equals(Field(inner, "navigated"), true);
            } catch (Exception) { return false; }
        }

        static object Field(Dictionary<string, object> value, string name) { object item; return value != null && value.TryGetValue(name, out item) ? item : null; }

        /// <summary>
        /// One frame: a little-endian uint32 byte count of at most 1 MiB, then that many bytes of
        /// UTF-8 JSON holding an object. Returns null when the stream ends before a frame starts,
        /// and throws IOException for a frame cut short or invalid.
        /// </summary>
        internal static Dictionary<string, object> ReadAppBrokerFrame(Stream stream) {
            byte[] prefix = new byte[4];
            int first = stream.Read(prefix, 0, 4);
            if (first == 0) return null;
            ReadExactly(stream, prefix, first);
            if (!BitConverter.IsLittleEndian) Array.Reverse(prefix);
            uint count = BitConverter.ToUInt32(prefix, 0);
            if (count == 0 || count > MaxFrameBytes) throw new IOException("App broker frame exceeds its bound.");
            byte[] bytes = new byte[count];
            ReadExactly(stream, bytes, 0);
            Dictionary<string, object> value;
            try { value = ManagedBridge.Parse(Utf8.GetString(bytes)); }
            catch (ArgumentException) { throw new IOException("Invalid App broker frame."); }
            catch (InvalidOperationException) { throw new IOException("Invalid App broker frame."); }
            if (value == null) throw new IOException("Invalid App broker frame.");
            return value;
        }

        static void ReadExactly(Stream stream, byte[] bytes, int offset) {
            while (offset < bytes.Length) {
                int count = stream.Read(bytes, offset, bytes.Length - offset);
                if (count == 0) throw new EndOfStreamException("App broker closed before a complete frame.");
                offset += count;
            }
        }

        internal static void WriteAppBrokerFrame(Stream stream, object value) {
            byte[] bytes = Utf8.GetBytes(ManagedBridge.Encode(value));
            if (bytes.Length == 0 || bytes.Length > MaxFrameBytes) throw new IOException("App broker frame exceeds its bound.");
            byte[] length = BitConverter.GetBytes((uint)bytes.Length);
            if (!BitConverter.IsLittleEndian) Array.Reverse(length);
            stream.Write(length, 0, length.Length);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }
    }
}
