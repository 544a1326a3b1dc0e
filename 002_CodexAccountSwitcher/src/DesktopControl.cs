/*
 * Finds the assistant's running processes in the current Windows session and turns them into a
 * message telling the user how to close each one. Inspect reads every process through a WMI query,
 * FromSnapshots keeps the candidates in this session and fills in each one's parent name from the
 * same snapshot, Classify assigns each a kind, and Describe groups the results by kind into text.
 * Any failure during inspection becomes a UserError, so a switch never goes ahead on an incomplete
 * picture. RuntimeInspection merges these unmanaged blockers with managed runtime states into one
 * status text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Web.Script.Serialization;

namespace CodexAccountSwitcher {
    public sealed class ProcessSnapshot { public int Pid { get; set; } public int ParentPid { get; set; } public int SessionId { get; set; } public string Name { get; set; } public string ExecutablePath { get; set; } public string ParentName { get; set; } public string CreationTime { get; set; } }
    public sealed class ProcessBlocker { public int Pid { get; set; } public string Kind { get; set; } public string Name { get; set; } public string Description { get; set; } public string CreationTime { get; set; } }

    public static class ProcessInspector {
        /// <summary>
        /// Trims the name and drops a trailing ".exe" in any case, so " Codex.EXE" becomes "Codex";
        /// null becomes an empty string.
        /// </summary>
        static string BaseName(string name) {
            string value = (name ?? "").Trim();
            return value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? value.Substring(0, value.Length - 4) : value;
        }
        static bool IsName(string name, params string[] expected) {
            return expected.Any(value => String.Equals(BaseName(name), value, StringComparison.OrdinalIgnoreCase));
        }
        static bool Contains(string path, string fragment) { return path.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0; }
        public static bool IsCandidate(string name) {
            return IsName(name, "codex", "chatgpt", "ManagedBridge", "DesktopRuntimeHost", "DesktopAppRelay");
        }
        /// <summary>
        /// The checks run in order and the first match wins. The relay and bridge names are tested
        /// before any path or parent test, and a path that matches no known location still counts
        /// as "CLI". Only a blank path falls through to "Unknown".
        /// </summary>
        public static ProcessBlocker Classify(ProcessSnapshot snapshot) {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            if (!IsCandidate(snapshot.Name)) throw new ArgumentException("Not a Codex process.", "snapshot");
            // Forward slashes become backslashes so that the backslash path fragments below also
            // match paths written with slashes.
            string path = (snapshot.ExecutablePath ?? "").Replace('/', '\\');
            string kind, description;
            if (IsName(snapshot.Name, "DesktopAppRelay")) { kind = "Desktop"; description = "Codex 桌面受管傳輸程序"; }
            else if (IsName(snapshot.Name, "ManagedBridge", "DesktopRuntimeHost")) { kind = "Integration"; description = IsName(snapshot.Name, "DesktopRuntimeHost") ? "桌面控制協調器" : "VS Code 實驗整合協調器"; }
            else if (Contains(path, @"\.vscode\extensions\") || Contains(path, @"\.vscode-insiders\extensions\") || IsName(snapshot.ParentName, "code", "code-insiders")) { kind = "VSCode"; description = "VS Code 的 Codex 擴充套件"; }
            else if (Contains(path, @"\.cursor\extensions\") || Contains(path, @"\.windsurf\extensions\") || IsName(snapshot.ParentName, "cursor", "windsurf", "devenv", "rider64", "rider", "idea64", "idea", "pycharm64", "pycharm", "webstorm64", "webstorm", "clion64", "clion", "studio64", "antigravity")) { kind = "OtherIde"; description = "其他 IDE 的 Codex 工作程序"; }
            else if (IsName(snapshot.Name, "chatgpt") || IsName(snapshot.ParentName, "chatgpt") || Contains(path, @"\openai.codex_") || Contains(path, @"\OpenAI\Codex\bin\")) { kind = "Desktop"; description = "ChatGPT / Codex 桌面程式或背景程序"; }
            else if (!String.IsNullOrWhiteSpace(path)) { kind = "CLI"; description = "Codex CLI 或其他 Codex 工作程序"; }
            else { kind = "Unknown"; description = "來源尚未辨識的 Codex 工作程序"; }
            // A null Name cannot reach this line, because IsCandidate of an empty name fails
            // earlier, so the "codex" fallback is never used on this path.
            return new ProcessBlocker { Pid = snapshot.Pid, Kind = kind, Name = snapshot.Name ?? "codex", Description = description, CreationTime = snapshot.CreationTime };
        }
        /// <summary>
        /// Returns new snapshots and leaves the input objects unchanged. Duplicate Pid values make
        /// ToDictionary throw, and Inspect turns that into a UserError.
        /// </summary>
        public static List<ProcessBlocker> FromSnapshots(IEnumerable<ProcessSnapshot> snapshots, int sessionId) {
            if (snapshots == null) throw new ArgumentNullException("snapshots");
            List<ProcessSnapshot> all = snapshots.ToList();
            Dictionary<int, ProcessSnapshot> byPid = all.ToDictionary(value => value.Pid);
            List<ProcessBlocker> result = new List<ProcessBlocker>();
            foreach (ProcessSnapshot item in all.Where(value => value.SessionId == sessionId && IsCandidate(value.Name))) {
                string parentName = item.ParentName;
                ProcessSnapshot parent;
                // A parent name from the snapshot is used only if it is empty, and a parent in
                // another session is ignored. ReadSnapshots never sets ParentName, so every entry
                // it produces is resolved here.
                if (String.IsNullOrEmpty(parentName) && byPid.TryGetValue(item.ParentPid, out parent) && parent.SessionId == sessionId) parentName = parent.Name;
                result.Add(Classify(new ProcessSnapshot { Pid = item.Pid, ParentPid = item.ParentPid, SessionId = item.SessionId, Name = item.Name, ExecutablePath = item.ExecutablePath, ParentName = parentName, CreationTime = item.CreationTime }));
            }
            // Sorting by Kind and then Pid keeps each kind's processes together in a fixed order,
            // and Describe relies on that order when it groups them.
            return result.OrderBy(value => value.Kind).ThenBy(value => value.Pid).ToList();
        }
        public static List<ProcessBlocker> Inspect() {
            // Any exception, whether a query timeout, an incomplete row or a duplicate PID, is
            // replaced by a single user-facing UserError. The caller therefore never receives a
            // partial list.
            try { using (Process self = Process.GetCurrentProcess()) return FromSnapshots(ReadSnapshots(), self.SessionId); }
            catch (Exception) { throw new UserError("無法確認 Codex 背景程序是否已結束，已停止切換。請稍後重試；登入資料尚未變更。"); }
        }
        static List<ProcessSnapshot> ReadSnapshots() {
            var values = new List<ProcessSnapshot>();
            // ReturnImmediately = false makes Get collect all results first, and the query stops
            // after 5 seconds instead of blocking the switch indefinitely.
            var options = new System.Management.EnumerationOptions { ReturnImmediately = false, Timeout = TimeSpan.FromSeconds(5) };
            using (var searcher = new System.Management.ManagementObjectSearcher("root\\CIMV2", "SELECT Name, ProcessId, ParentProcessId, ExecutablePath, SessionId, CreationDate FROM Win32_Process", options))
            using (var objects = searcher.Get()) {
                // Each ManagementObject is disposed as soon as it has been read.
                foreach (System.Management.ManagementObject item in objects) using (item) {
                    object pid = item["ProcessId"], parent = item["ParentProcessId"], session = item["SessionId"];
                    string name = item["Name"] as string;
                    // A row missing an id, parent, session or name aborts the whole read rather
                    // than being skipped, because a skipped process could still be running.
                    if (pid == null || parent == null || session == null || String.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("Incomplete process inspection.");
                    values.Add(new ProcessSnapshot { Pid = Convert.ToInt32(pid), ParentPid = Convert.ToInt32(parent), SessionId = Convert.ToInt32(session), Name = name, ExecutablePath = item["ExecutablePath"] as string, CreationTime = item["CreationDate"] as string });
                }
            }
            return values;
        }
        internal static bool IsCodexDesktop(string executable) {
            return DesktopLauncher.IsRegisteredExecutable(executable, DesktopNative.PackagePath);
        }
        /// <summary>
        /// Does nothing when Lifetime is null.
        /// </summary>
        internal static void DisposeIdentity(DesktopProcessIdentity identity) { if (identity.Lifetime != null) identity.Lifetime.Dispose(); }
        public static string Describe(IList<ProcessBlocker> blockers) {
            if (blockers == null) throw new ArgumentNullException("blockers");
            // An empty list means nothing is blocking, so the method returns the "ready to apply"
            // message instead of a waiting list.
            if (blockers.Count == 0) return "Codex 相關程序已結束，可以套用帳號。";
            var lines = new List<string>();
            // The key maps "Desktop" to 1 and every other kind to 0. OrderBy is stable, so the
            // desktop group comes last and the other groups keep the order FromSnapshots gave
            // them.
            foreach (var group in blockers.GroupBy(value => value.Kind).OrderBy(group => group.Key == "Desktop" ? 1 : 0)) {
                // At most three PIDs are listed. For five blockers with PIDs 10 to 14, this gives
                // "10、11、12 等 5 個".
                string names = String.Join("、", group.Take(3).Select(value => value.Pid.ToString()));
                if (group.Count() > 3) names += " 等 " + group.Count() + " 個";
                string action;
                switch (group.Key) {
                    case "VSCode": action = "請正常停止 Codex 擴充套件；未啟用實驗整合時，需儲存工作並關閉對應 VS Code 視窗。"; break;
                    case "Integration": action = "請由桌面控制或 VS Code 整合正常暫停，或從對應桌面／IDE 程式正常結束。"; break;
                    case "OtherIde": action = "請先儲存工作，再關閉使用 Codex 的 IDE 或其 Codex 擴充套件。"; break;
                    case "Desktop": action = "請從選單或系統匣選「結束 / Quit」。"; break;
                    case "CLI": action = "請結束終端機中的 Codex 工作與其他使用 Codex 的工具。"; break;
                    default: action = "請依 PID 在工作管理員確認來源，並從該程式正常結束。"; break;
                }
                // Each group's line uses the Description of its first blocker.
                lines.Add("• " + group.First().Description + "（PID " + names + "）\n  " + action);
            }
            return "仍在等待：\n" + String.Join("\n", lines);
        }
    }

    /// <summary>
    /// Holds one managed runtime's identity: its pipe name, and the PID and start time of the
    /// wrapper, owner and backend processes.
    /// </summary>
    public sealed class ManagedRuntimeRecord {
        public int ProtocolVersion { get; set; }
        public string Kind { get; set; }
        public string InstanceId { get; set; }
        public string Generation { get; set; }
        public string PipeName { get; set; }
        public int WrapperPid { get; set; }
        public string WrapperStartedUtc { get; set; }
        public int OwnerPid { get; set; }
        public string OwnerStartedUtc { get; set; }
        public int BackendPid { get; set; }
        public string BackendStartedUtc { get; set; }
        public string CodexHome { get; set; }
        public string State { get; set; }
    }
    /// <summary>
    /// Holds the reported condition of one managed runtime. Known false means its work state could
    /// not be read, and the counters then carry no meaning.
    /// </summary>
    public sealed class RuntimeState {
        public ManagedRuntimeRecord Record { get; set; }
        public bool Known { get; set; }
        public bool Idle { get; set; }
        public bool RequiresReload { get; set; }
        public bool ResumeRequested { get; set; }
        public bool ControlEnabled { get; set; }
        public int ActiveTurns { get; set; }
        public int PendingRequests { get; set; }
        public int BackgroundTerminals { get; set; }
        public string State { get; set; }
    }
    public sealed class RuntimeInspection {
        public List<RuntimeState> Managed { get; private set; }
        public List<ProcessBlocker> Unmanaged { get; private set; }
        public List<string> AdditionalStatus { get; private set; }
        public RuntimeInspection() { Managed = new List<RuntimeState>(); Unmanaged = new List<ProcessBlocker>(); AdditionalStatus = new List<string>(); }
        /// <summary>
        /// Lists the extra status lines first, then the unmanaged blockers, then one line per
        /// managed runtime. When all three are empty, it returns the "nothing running" message.
        /// </summary>
        public string Describe() {
            var lines = new List<string>();
            lines.AddRange(AdditionalStatus);
            if (Unmanaged.Count > 0) lines.Add("下列程序的工作狀態未知，需先從來源程式正常結束。\n" + ProcessInspector.Describe(Unmanaged));
            // The checks run in order: unknown, control disabled, State "quiesced", idle, and only
            // then busy with counts. A runtime that is Known, has control enabled, is in state
            // "running" and is not idle, with 2 turns, 1 request and 0 terminals, shows those
            // three numbers.
            foreach (var item in Managed) lines.Add("VS Code 實驗整合：" + (!item.Known ? "工作狀態未知" : !item.ControlEnabled ? "自動控制已停用，請正常重新載入視窗" : item.State == "quiesced" ? "已暫停，等待恢復" : item.Idle ? "閒置" : "忙碌，執行中回合 " + item.ActiveTurns + "、待處理要求 " + item.PendingRequests + "、背景工作 " + item.BackgroundTerminals) + "。");
            return lines.Count == 0 ? "沒有偵測到仍在執行的 Codex 程序。" : String.Join("\n", lines);
        }
    }
}
