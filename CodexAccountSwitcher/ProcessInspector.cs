/*
 * Lists the coding assistant's processes in the current Windows session and turns them into
 * closing instructions. Inspect reads every process through a WMI query of Win32_Process.
 * FromSnapshots keeps candidate names in this process's session, fills in missing parent names
 * from the same snapshot set, and classifies each process by name, path and parent. Describe then
 * groups the results into one message per kind. Any failure while inspecting is reported as a
 * single UserError. The file also holds bridge settings and a prefix check for JSON-RPC reply
 * lines.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace CodexAccountSwitcher {
    public static class ProcessInspector {
        /// <summary>
        /// Trims the name and drops a trailing ".exe" in any case, so " Codex.EXE" becomes "Codex";
        /// null yields an empty string, which matches no expected name.
        /// </summary>
        private static string BaseName(string name) {
            string value = (name ?? "").Trim();
            return value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? value.Substring(0, value.Length - 4) : value;
        }

        private static bool IsName(string name, params string[] expected) { return expected.Any(value => string.Equals(BaseName(name), value, StringComparison.OrdinalIgnoreCase)); }
        private static bool Contains(string path, string fragment) { return path.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0; }

        /// <summary>
        /// This name check is the only gate used by both FromSnapshots and Classify.
        /// </summary>
        public static bool IsCandidate(string name) { return IsName(name, "codex", "chatgpt", "ManagedBridge", "DesktopRuntimeHost", "DesktopAppRelay"); }

        /// <summary>
        /// The checks run in order and the first match wins. For example, codex.exe under
        /// .vscode\extensions with a chatgpt parent is VSCode, not Desktop. Only a process with no
        /// earlier match and no path becomes Unknown.
        /// </summary>
        public static ProcessBlocker Classify(ProcessSnapshot snapshot) {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            // Non-candidates are rejected with an exception instead of being given a kind.
            if (!IsCandidate(snapshot.Name)) throw new ArgumentException("Not a Codex process.", "snapshot");
            // Forward slashes are converted so the backslash fragments below match either
            // separator; a null path becomes empty.
            string path = (snapshot.ExecutablePath ?? "").Replace('/', '\\');
            string kind;
            string description;
            if (IsName(snapshot.Name, "DesktopAppRelay")) { kind = "Desktop"; description = "Codex 桌面受管傳輸程序"; }
            else if (IsName(snapshot.Name, "ManagedBridge", "DesktopRuntimeHost")) { kind = "Integration"; description = IsName(snapshot.Name, "DesktopRuntimeHost") ? "桌面控制協調器" : "VS Code 實驗整合協調器"; }
            else if (Contains(path, "\\.vscode\\extensions\\") || Contains(path, "\\.vscode-insiders\\extensions\\") || IsName(snapshot.ParentName, "code", "code-insiders")) { kind = "VSCode"; description = "VS Code 的 Codex 擴充套件"; }
            else if (Contains(path, "\\.cursor\\extensions\\") || Contains(path, "\\.windsurf\\extensions\\") || IsName(snapshot.ParentName, "cursor", "windsurf", "devenv", "rider64", "rider", "idea64", "idea", "pycharm64", "pycharm", "webstorm64", "webstorm", "clion64", "clion", "studio64", "antigravity")) { kind = "OtherIde"; description = "其他 IDE 的 Codex 工作程序"; }
            else if (IsName(snapshot.Name, "chatgpt") || IsName(snapshot.ParentName, "chatgpt") || Contains(path, "\\openai.codex_") || Contains(path, "\\OpenAI\\Codex\\bin\\")) { kind = "Desktop"; description = "ChatGPT / Codex 桌面程式或背景程序"; }
            else if (!string.IsNullOrWhiteSpace(path)) { kind = "CLI"; description = "Codex CLI 或其他 Codex 工作程序"; }
            else { kind = "Unknown"; description = "來源尚未辨識的 Codex 工作程序"; }
            return new ProcessBlocker { Pid = snapshot.Pid, Kind = kind, Name = snapshot.Name ?? "codex", Description = description, CreationTime = snapshot.CreationTime };
        }

        public static List<ProcessBlocker> FromSnapshots(IEnumerable<ProcessSnapshot> snapshots, int sessionId) {
            if (snapshots == null) throw new ArgumentNullException("snapshots");
            List<ProcessSnapshot> list = snapshots.ToList();
            // ToDictionary throws on a repeated PID, and Inspect turns that into its UserError.
            Dictionary<int, ProcessSnapshot> byPid = list.ToDictionary(value => value.Pid);
            List<ProcessBlocker> blockers = new List<ProcessBlocker>();
            foreach (ProcessSnapshot value in list.Where(value => value.SessionId == sessionId && IsCandidate(value.Name))) {
                string parentName = value.ParentName;
                ProcessSnapshot parent;
                // ReadSnapshots never sets ParentName, so for live data the parent name always
                // comes from here. A parent in another session, or one that has already exited,
                // leaves it empty.
                if (string.IsNullOrEmpty(parentName) && byPid.TryGetValue(value.ParentPid, out parent) && parent.SessionId == sessionId) parentName = parent.Name;
                // A fresh snapshot is built so the caller's objects are not changed.
                blockers.Add(Classify(new ProcessSnapshot { Pid = value.Pid, ParentPid = value.ParentPid, SessionId = value.SessionId, Name = value.Name, ExecutablePath = value.ExecutablePath, ParentName = parentName, CreationTime = value.CreationTime }));
            }
            // Sorting by kind and then PID keeps the output stable between calls; for example, CLI
            // comes before Desktop.
            return blockers.OrderBy(value => value.Kind).ThenBy(value => value.Pid).ToList();
        }

        public static List<ProcessBlocker> Inspect() {
            try {
                // The session ID of this process decides which processes count, so other users'
                // sessions are ignored.
                using (Process self = Process.GetCurrentProcess()) return FromSnapshots(ReadSnapshots(), self.SessionId);
            } catch (Exception) {
                throw new UserError("無法確認 Codex 背景程序是否已結束，已停止切換。請稍後重試；登入資料尚未變更。");
            }
        }

        private static List<ProcessSnapshot> ReadSnapshots() {
            List<ProcessSnapshot> list = new List<ProcessSnapshot>();
            // With ReturnImmediately off, the whole result set is fetched within the five-second
            // timeout before enumeration.
            EnumerationOptions options = new EnumerationOptions { ReturnImmediately = false, Timeout = TimeSpan.FromSeconds(5) };
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT Name, ProcessId, ParentProcessId, ExecutablePath, SessionId, CreationDate FROM Win32_Process", options))
            using (ManagementObjectCollection objects = searcher.Get())
            foreach (ManagementObject value in objects) using (value) {
                object pidValue = value["ProcessId"], parentValue = value["ParentProcessId"], sessionValue = value["SessionId"];
                string name = value["Name"] as string;
                // The whole read fails rather than skipping the row, so a partial list can never
                // look like "nothing running".
                if (pidValue == null || parentValue == null || sessionValue == null || string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("Incomplete process inspection.");
                // ExecutablePath and CreationDate are stored as given and may be null;
                // CreationDate stays the raw WMI string.
                list.Add(new ProcessSnapshot { Pid = Convert.ToInt32(pidValue), ParentPid = Convert.ToInt32(parentValue), SessionId = Convert.ToInt32(sessionValue), Name = name, ExecutablePath = value["ExecutablePath"] as string, CreationTime = value["CreationDate"] as string });
            }
            return list;
        }

        internal static bool IsCodexDesktop(string executable) { return DesktopLauncher.IsRegisteredExecutable(executable, DesktopNative.PackagePath); }
        /// <summary>
        /// Disposes Lifetime only when it is present.
        /// </summary>
        internal static void DisposeIdentity(DesktopProcessIdentity identity) { if (identity.Lifetime != null) identity.Lifetime.Dispose(); }
        /// <summary>
        /// Ends the process directly and waits until it has exited; a process that is already gone
        /// is left as it is.
        /// </summary>
        internal static async System.Threading.Tasks.Task StopAsync(System.Diagnostics.Process process, System.Threading.CancellationToken cancellation) {
            try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
            while (!process.HasExited) await System.Threading.Tasks.Task.Delay(100, cancellation).ConfigureAwait(false);
        }
        /// <summary>
        /// Returns a ready message when the list is empty; otherwise it returns one bullet per
        /// kind.
        /// </summary>
        public static string Describe(IList<ProcessBlocker> blockers) {
            if (blockers == null) throw new ArgumentNullException("blockers");
            if (blockers.Count == 0) return "Codex 相關程序已結束，可以套用帳號。";
            List<string> lines = new List<string>();
            // GroupBy keeps first-appearance order, and OrderBy is stable. The key moves only the
            // Desktop group to the end and leaves the other groups in place.
            foreach (IGrouping<string, ProcessBlocker> group in blockers.GroupBy(value => value.Kind).OrderBy(group => group.Key == "Desktop" ? 1 : 0)) {
                // At most three PIDs are listed. Five PIDs 1 to 5 give "1、2、3 等 5 個".
                string pids = string.Join("、", group.Take(3).Select(value => value.Pid.ToString()));
                if (group.Count() > 3) pids += " 等 " + group.Count() + " 個";
                string action;
                switch (group.Key) {
                    case "VSCode": action = "請正常停止 Codex 擴充套件；未啟用實驗整合時，需儲存工作並關閉對應 VS Code 視窗。"; break;
                    case "Integration": action = "請由桌面控制或 VS Code 整合正常暫停，或從對應桌面／IDE 程式正常結束。"; break;
                    case "OtherIde": action = "請先儲存工作，再關閉使用 Codex 的 IDE 或其 Codex 擴充套件。"; break;
                    case "Desktop": action = "請從選單或系統匣選「結束 / Quit」。"; break;
                    case "CLI": action = "請結束終端機中的 Codex 工作與其他使用 Codex 的工具。"; break;
                    default: action = "請依 PID 在工作管理員確認來源，並從該程式正常結束。"; break;
                }
                // The bullet uses the first blocker's description for the whole group. An
                // Integration group holding both DesktopRuntimeHost and ManagedBridge therefore
                // shows only one of their texts.
                lines.Add("• " + group.First().Description + "（PID " + pids + "）\n  " + action);
            }
            return "仍在等待：\n" + string.Join("\n", lines);
        }
    }

    public sealed class ManagedBridgeOptions {
        public string BackendExecutable { get; set; }
        public string[] BackendArguments { get; set; }
        public string CatalogDirectory { get; set; }
        public string ControllerExecutable { get; set; }
        public string HelperExecutable { get; set; }
        public string AuthorizationFile { get; set; }
        public string AuthorizationGeneration { get; set; }
        public int OwnerProcessId { get; set; }
        public bool EnableHostControl { get; set; }
        public bool DisableControlPipe { get; set; }
        public bool RequireInitializedNotification { get; set; }
        internal ContinuationAdmission Admission { get; set; }
        internal Func<bool> IsContinuationOwner { get; set; }
        internal Func<string, bool> VerifyAppCommand { get; set; }
        internal IDictionary<string, string> BackendEnvironment { get; set; }
        internal string BackendWorkingDirectory { get; set; }
        /// <summary>
        /// Initialization notification is required unless a caller turns it off.
        /// </summary>
        public ManagedBridgeOptions() { RequireInitializedNotification = true; }
        /// <summary>
        /// Built each time it is read:
        /// LocalApplicationData\CodexAccountSwitcher\integrations\vscode\runtimes.
        /// </summary>
        public static string DefaultCatalogDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexAccountSwitcher", "integrations", "vscode", "runtimes"); } }
    }

    internal static class DesktopHistoryReply {
        /// <summary>
        /// Byte limits are 32 MiB and 128 MiB. PrefixLimit is a count of characters examined, not
        /// bytes.
        /// </summary>
        internal const int NormalBytes = 32 * 1024 * 1024, MaximumBytes = 128 * 1024 * 1024, PrefixLimit = 4096;
        /// <summary>
        /// Anchored at the start. It accepts an optional "jsonrpc":"2.0" member, then "id" as an
        /// integer of up to 20 digits or a JSON string of up to 512 characters, then a "result" or
        /// "error" key. Other member orders do not match.
        /// </summary>
        private static readonly Regex Envelope = new Regex(@"\A\s*\{\s*(?:""jsonrpc""\s*:\s*""2\.0""\s*,\s*)?""id""\s*:\s*(?<id>-?[0-9]{1,20}|""(?:[^""\\\x00-\x1f]|\\.){0,512}"")\s*,\s*""(?<kind>result|error)""\s*:", RegexOptions.CultureInvariant);

        internal static bool TryReadEnvelope(string line, out object id, out bool result) {
            id = null; result = false;
            if (string.IsNullOrEmpty(line)) return false;
            // Match a line prefix and its delimited top-level shape; historical
            // item fields may contain any nested "id" or "result" text.
            Match match = Envelope.Match(line.Length > PrefixLimit ? line.Substring(0, PrefixLimit) : line);
            if (!match.Success) return false;
            // Only the captured id token is deserialized, giving a string for quoted ids and a
            // number otherwise. A malformed token returns false instead of throwing.
            try { id = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(match.Groups["id"].Value); }
            catch (ArgumentException) { return false; } catch (InvalidOperationException) { return false; }
            result = match.Groups["kind"].Value == "result";
            // Only string, int or long ids are accepted; any other deserialized type makes the
            // call fail even though the regex matched.
            return id is string || id is int || id is long;
        }

        /// <summary>
        /// A UTF-16 string of n chars encodes to at most 3n UTF-8 bytes. MaximumBytes / 12 equals
        /// NormalBytes / 3, which is 11,184,810 chars, so a shorter line cannot pass 32 MiB, and
        /// the costly byte count is skipped for it.
        /// </summary>
        internal static bool IsLarge(string line) { return line.Length > (MaximumBytes / 12) && Encoding.UTF8.GetByteCount(line) > NormalBytes; }
    }
}
