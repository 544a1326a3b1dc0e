/*
 * Holds the data shapes for the desktop integration: the session state reported for the managed
 * desktop, the integration settings and the launch specification for the host. DesktopSessionState
 * also turns its flags and reason into a one-line Traditional Chinese status, taking the first
 * matching case, so owner-exit cleanup, a still-running older installation and a backend exit code
 * outrank the usual idle or busy report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.IO.Compression;

namespace CodexAccountSwitcher {
  public sealed class DesktopSessionState {
    public int ProtocolVersion{get;set;}
    public string SessionId{get;set;}
    public int Generation{get;set;}
    public DesktopProcessIdentity Host{get;set;}
    public DesktopProcessIdentity App{get;set;}
    public List<DesktopProcessIdentity> OwnedActors{get;set;}
    public string Home{get;set;}
    public string PipeName{get;set;}
    public bool Known{get;set;}
    public bool Idle{get;set;}
    public bool ControlEnabled{get;set;}
    public bool TransportReady{get;set;}
    public string State{get;set;}
    public int ActiveTurns{get;set;}
    public int PendingRequests{get;set;}
    public int BackgroundTerminals{get;set;}
    public bool AllBackendsExited{get;set;}
    public bool AppExitConfirmed{get;set;}
    public bool RecoveryAccepted{get;set;}
    public bool OwnerExitCleanup{get;set;}
    public string Reason{get;set;}
    public int? BackendExitCode{get;set;}
    /// <summary>
    /// What a look at the App's window found (PowerShellDesktopControlClient); never part of a
    /// session record or a pipe reply.
    /// </summary>
    [System.Web.Script.Serialization.ScriptIgnore] public bool HasCodexWindow{get;set;}
    [System.Web.Script.Serialization.ScriptIgnore] public string WindowTitle{get;set;}
    /// <summary>
    /// Defaults the protocol version to 1 and starts with an empty actor list, so OwnedActors is
    /// non-null on a fresh instance.
    /// </summary>
    public DesktopSessionState(){
      ProtocolVersion=1;OwnedActors=new List<DesktopProcessIdentity>();}
    internal bool RetirementRecorded{get;set;}
    internal bool PreviousInstallationIdle{get;set;}
    internal DateTime CatalogWrittenUtc{get;set;}
    internal DesktopProcessIdentity[] PreviousInstallationQuitActors{
      get;set;}
    /// <summary>
    /// True once retirement is recorded, or while owner-exit cleanup is both flagged and the
    /// current state.
    /// </summary>
    internal bool IsRetiringOwner{get{return RetirementRecorded ||
      (OwnerExitCleanup && State=="ownerExitCleanup");}}
    /// <summary>
    /// Needs the cleanup state and flag together with a confirmed app exit and control still
    /// enabled.
    /// </summary>
    internal bool CanRecoverOwnerExit{get{return State=="ownerExitCleanup" &&
      OwnerExitCleanup && AppExitConfirmed && ControlEnabled;}}
    /// <summary>
    /// Example: control enabled, state known, not quiesced and not idle, with 2 turns, 1 pending
    /// request and 0 background terminals, yields the busy text listing 2, 1 and 0. The three
    /// desktopStatus reasons are tested before ControlEnabled, so they report unknown even with
    /// control off.
    /// </summary>
    public string Describe() {
      string status = OwnerExitCleanup && State!="exited" ?
        "舊桌面視窗已退出，正在等待它的 Codex 後端結束" :
        Reason=="previousInstallationStillRunning"
          ? PreviousInstallationDetail()
        : BackendExitCode!=null
          ? "受管後端已退出（代碼 "+BackendExitCode.Value+"），請正常 Quit 後重新啟用"
        : Reason=="desktopStatusTimeout" ||
          Reason=="desktopStatusRejected" ||
          Reason=="desktopStatusUnavailable" ? UnknownDetail()
        : ControlEnabled
          ? (Known
              ? ((State=="quiesced" && AllBackendsExited &&
                  AppExitConfirmed)
                  ? "已正常暫停，等待恢復"
                  : (Idle ? "閒置" : "忙碌，執行中回合 "+ActiveTurns+
                     "、待處理要求 "+PendingRequests+"、背景工作 "+
                     BackgroundTerminals))
              : UnknownDetail())
          : (Reason=="localWorkPolicyChanged"
              ? "Local Work 選項已變更，請正常 Quit 後重新開啟受管桌面"
              : "自動控制已停用，請從 Codex 選單正常 Quit");
      // A policy change under enabled control keeps the normal status and adds a note that the
      // Local Work setting applies on the next reopen.
      if(ControlEnabled && Reason=="localWorkPolicyChanged")
        status+="，下次重開時套用 Local Work 設定";
      return "桌面控制："+status+"。";
    }
    /// <summary>
    /// Lists the three counts while any is nonzero; once all are zero it reports that the older
    /// version is being confirmed idle before handover.
    /// </summary>
    string PreviousInstallationDetail() => ActiveTurns!=0 ||
        PendingRequests!=0 || BackgroundTerminals!=0
      ? "等待舊版 Codex 工作完成（回合 "+ActiveTurns+"、待處理要求 "+
        PendingRequests+"、背景工作 "+BackgroundTerminals+"）後接手"
      : "正在確認舊版 Codex 已閒置，安全退出後會由目前版本接手";
    /// <summary>
    /// Maps each known reason to its blocking message, prefixed with a backend-connected note when
    /// the transport is ready; the three control status reasons skip that prefix, and any other
    /// reason gives a generic unknown-state message.
    /// </summary>
    string UnknownDetail(){
      string connected=TransportReady ? "後端已連線，" : "";
      if(Reason=="initializing")return connected+(TransportReady
        ? "正在取得工作狀態，已阻止切換" : "連線初始化中，已阻止切換");
      if(Reason=="runtimeQueryUnavailable")return connected+
        "工作狀態查詢未完成，已阻止切換";
      if(Reason=="desktopConversationLoading")return connected+
        "正在載入對話，載入完成後會重新檢查工作狀態";
      if(Reason=="desktopResponseUnavailable")return connected+
        "無法核對後端回覆，已暫停帳號切換";
      if(Reason=="runtimeChangedDuringQuery")return connected+
        "查詢期間工作狀態變動，尚未確認可安全切換";
      if(Reason=="desktopStatusTimeout")return
        "控制狀態查詢逾時，正在等待重新確認；尚未自動關閉";
      if(Reason=="desktopStatusRejected")return
        "控制狀態尚未確認，可能正在重新連線；已阻止切換";
      if(Reason=="desktopStatusUnavailable")return
        "暫時無法查詢控制狀態，已阻止切換";
      return connected+"工作狀態未知，已阻止切換";
    }
  }
  internal sealed class DesktopIntegrationConfiguration {
    public int ProtocolVersion{get;set;}
    public bool Enabled{get;set;}
    public bool? ControlRequested{get;set;}
    public bool BlockLocalWork{get;set;}
    public string AuthorizationGeneration{get;set;}
    public string Home{get;set;}
    /// <summary>
    /// An explicit value wins; otherwise control is requested when enabled or when no authorization
    /// generation is set. Example: null, disabled and generation "g1" gives false.
    /// </summary>
    internal bool ResolveControlRequested()=>
      ControlRequested??(Enabled ||
        string.IsNullOrEmpty(AuthorizationGeneration));
  }
  /// <summary>
  /// Property bag with no logic of its own.
  /// </summary>
  internal sealed class DesktopHostSpecification {
    public int ProtocolVersion{get;set;}
    public string SessionId{get;set;}
    public string Directory{get;set;}
    public string ConfigurationPath{get;set;}
    public string AuthorizationGeneration{get;set;}
    public string Home{get;set;}
    public string AppExecutable{get;set;}
    public string ControllerExecutable{get;set;}
    public string HostExecutable{get;set;}
    public string PackageFullName{get;set;}
    public string PackageFamilyName{get;set;}
    public string AppId{get;set;}
    public bool FirstEnable{get;set;}
    public bool BlockLocalWork{get;set;}
    public string UiProfile{get;set;}
    public string SqliteHome{get;set;}
    public DesktopProcessIdentity BootstrapHost{get;set;}
    public string FixtureProfileRoot{get;set;}
    public string FixtureProxyUri{get;set;}
  }
}
