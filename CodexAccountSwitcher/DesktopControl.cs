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
