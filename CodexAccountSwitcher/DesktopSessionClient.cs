/*
 * Drives a managed desktop session through files in an integration folder and through one named
 * pipe per session. Settings live in a JSON configuration file, and each session writes a snapshot
 * into its own folder named by a GUID. Records reads and validates those snapshots, InspectAsync
 * refreshes the live ones with a "status" request, and Request carries every pipe exchange after
 * checking which process serves the pipe. Launching writes a launch specification, starts a host
 * process, then polls until the session reports a stable, ready transport. Before sign-in data
 * changes, WaitForExitAsync quiesces idle sessions and records them in a shared set, which
 * RestoreAsync later brings back, optionally sending a bound continuation checkpoint.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.IO.Pipes;

namespace CodexAccountSwitcher {
/// <summary>
/// Each instance holds per-switch state: the touched set, HadManagedDesktop and at most one bound
/// continuation. RestoreAsync only revives sessions that the same instance quiesced, found
/// quiesced, or detected.
/// </summary>
public sealed class DesktopSessionClient {
 /// <summary>
 /// integration is storage/integrations/desktop, sessions is its sessions subfolder, and
 /// configuration is its config.json. home is canonicalized once, so every later home check
 /// compares canonical forms case-insensitively.
 /// </summary>
 readonly string integration,sessions,configuration,home,hostExecutable,controller;
 /// <summary>
 /// Supplies the OS process blockers; the internal constructors let callers replace it.
 /// </summary>
 readonly Func<List<ProcessBlocker>> inspect;
 readonly Func<string,DesktopPackageTarget> validatePrerequisites;
 /// <summary>
 /// continuationRestore and continuationOperation are always set together by
 /// BindContinuationRestore and cleared together by CancelContinuationAsync.
 /// </summary>
 DesktopContinuationCheckpoint continuationRestore;
 string continuationOperation;
 /// <summary>
 /// Windows API that reports the process id serving the connected end of a pipe; Request compares
 /// it with the recorded host pid.
 /// </summary>
 [DllImport("kernel32.dll",EntryPoint="GetNamedPipeServerProcessId",SetLastError=true)]
 static extern bool GetNamedPipeServerProcessId(IntPtr pipe,out uint pid);
 /// <summary>
 /// Becomes true once this instance quiesces a managed session or finds one quiesced;
 /// WaitForExitAsync resets it when it starts.
 /// </summary>
 public bool HadManagedDesktop { get; private set; }
 public DesktopSessionClient(string storage,string home):this(storage,home,ProcessInspector.Inspect){}
 internal DesktopSessionClient(string storage,string home,Func<List<ProcessBlocker>> inspect):this(storage,home,inspect,null){}
 /// <summary>
 /// Session ids that RestoreAsync must bring back; the ordinal set lets repeated polls add the same
 /// id without duplicates.
 /// </summary>
 readonly HashSet<string> touched=new HashSet<string>(StringComparer.Ordinal);
 /// <summary>
 /// When validatePrerequisites is null, it falls back to ValidateLaunchPrerequisites.
 /// </summary>
 internal DesktopSessionClient(string storage,string home,Func<List<ProcessBlocker>> inspect,Func<string,DesktopPackageTarget> validatePrerequisites){
  integration=Path.Combine(Path.GetFullPath(storage),"integrations","desktop");
  sessions=Path.Combine(integration,"sessions"); configuration=Path.Combine(integration,"config.json");
  this.home=DesktopSessionFiles.Canonical(home);
  this.inspect=inspect;
  controller=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"CodexRoster.exe");
  hostExecutable=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"DesktopRuntimeHost.exe");
  this.validatePrerequisites=validatePrerequisites ?? ValidateLaunchPrerequisites;
 }
 /// <summary>
 /// The file must exist, so the default configuration that ReadConfiguration builds for a missing
 /// file never counts as enabled. Any read failure or home mismatch also reads as disabled instead
 /// of throwing.
 /// </summary>
 public bool Enabled { get { if(!File.Exists(configuration)) return false; try{var c=ReadConfiguration();return c.Enabled && c.ResolveControlRequested();}catch{return false;} } }
 DesktopIntegrationConfiguration ReadConfiguration(){
  bool missing=false;
  try{
   // The configuration must be a plain file; a directory or a reparse point such as a symbolic
   // link is rejected.
   FileAttributes configAttributes=File.GetAttributes(configuration);
   if((configAttributes&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0)throw new IOException("Desktop configuration is not a regular file.");
  }catch(FileNotFoundException){missing=true;}
  catch(DirectoryNotFoundException){missing=true;}
  if(missing){
   // For a missing file, every existing ancestor up to the root must be a real directory and not a
   // reparse point. Missing ancestors are skipped, so a storage folder that was never created
   // still yields the default configuration.
   for(var parent=new DirectoryInfo(Path.GetDirectoryName(configuration));parent!=null;parent=parent.Parent){
    try{FileAttributes a=File.GetAttributes(parent.FullName);
     if((a&FileAttributes.Directory)==0||(a&FileAttributes.ReparsePoint)!=0)throw new IOException("Desktop configuration directory changed.");}
    catch(FileNotFoundException){}catch(DirectoryNotFoundException){}
   }
   return new DesktopIntegrationConfiguration{ProtocolVersion=1,Home=home};
  }
  var value=DesktopSessionFiles.ReadConfiguration(configuration);
  // A configuration written for a different home folder is refused rather than reused.
  if(!string.Equals(DesktopSessionFiles.Canonical(value.Home),home,StringComparison.OrdinalIgnoreCase))throw new IOException("Desktop configuration home changed.");
  return value;
 }
 public bool ControlRequested { get { return ReadConfiguration().ResolveControlRequested(); } }
 public void InitializeControlPreference(){
  DesktopIntegrationConfiguration c=ReadConfiguration();
  // Only an unset preference is filled, turning the resolved default into an explicit stored
  // value; an explicit value stays and nothing is written.
  if(c.ControlRequested!=null)return;
  c.ControlRequested=c.ResolveControlRequested();
  DesktopSessionFiles.CreatePrivate(integration);
  DesktopSessionFiles.Write(configuration,c);
 }
 public void SetControlRequested(bool value){
  DesktopIntegrationConfiguration c=ReadConfiguration();
  // The write is skipped when the stored value already equals value: always for true, and for
  // false only when Enabled is already off. Turning control off while still enabled writes, so
  // Enabled is cleared as well.
  if(c.ControlRequested==value&&c.ControlRequested!=null){if(value||!c.Enabled)return;}
  c.ControlRequested=value;
  if(!value)c.Enabled=false;
  DesktopSessionFiles.CreatePrivate(integration);
  DesktopSessionFiles.Write(configuration,c);
 }
 public bool BlockLocalWork { get { return ReadConfiguration().BlockLocalWork; } }
 public void SetBlockLocalWork(bool value){
  DesktopIntegrationConfiguration c=ReadConfiguration();
  c.BlockLocalWork=value; DesktopSessionFiles.CreatePrivate(integration); DesktopSessionFiles.Write(configuration,c);
 }
 List<DesktopSessionState> Records(){
  var result=new List<DesktopSessionState>(); if(!Directory.Exists(sessions))return result;
  DesktopSessionFiles.VerifyPrivate(sessions,false);
  // More than 64 session folders stops the scan with an error instead of reading them.
  string[] dirs=Directory.GetDirectories(sessions); if(dirs.Length>64)throw new UserError("桌面整合記錄過多，請先檢查先前工作階段。");
  foreach(string d in dirs){string path=Path.Combine(d,"session.json");if(!File.Exists(path))continue;
   try{DesktopSessionState record=DesktopSessionFiles.ReadSnapshot(path);
    Guid ignored;
    // Every snapshot must use protocol 1, sit in a folder named by its own hyphen-less session id,
    // name the pipe derived from that id, belong to this home, have a positive host pid and list
    // at most 256 owned actors. One bad snapshot aborts the whole scan.
    if(record==null||record.ProtocolVersion!=1||!Guid.TryParseExact(record.SessionId,"N",out ignored)||Path.GetFileName(d)!=record.SessionId||record.Generation<0||record.Host==null||record.Host.Pid<=0||record.OwnedActors==null||record.OwnedActors.Count>256||!string.Equals(DesktopSessionFiles.Canonical(record.Home),home,StringComparison.OrdinalIgnoreCase)||string.IsNullOrEmpty(record.PipeName)||record.PipeName!="CodexAccountSwitcher.desktop."+record.SessionId)throw new UserError("桌面整合記錄驗證失敗，已停止自動控制。");
    // Recomputed from the snapshot rather than taken as stored.
    record.RetirementRecorded=record.OwnerExitCleanup&&record.State=="ownerExitCleanup";
    if(!CurrentInstallation(record)){
      // A snapshot from a replaced or rolled-back application has no proven
      // control process in this installation. Never request it to stop: use
      // only a bounded idle history for the ordinary previous-version handoff.
      if(!DesktopNative.Same(record.Host)&&!record.OwnedActors.Any(DesktopNative.Same))continue;
      // Only one fact survives from the older snapshot: whether it was last seen known, idle,
      // ready, running, without backend exit or exit cleanup. All other state is reset to unknown,
      // so control decisions do not rely on it.
      record.PreviousInstallationIdle=record.Known&&record.Idle&&record.TransportReady&&record.State=="running"&&record.BackendExitCode==null&&!record.OwnerExitCleanup;
      record.Known=record.Idle=record.ControlEnabled=false; record.AllBackendsExited=record.AppExitConfirmed=record.RecoveryAccepted=false; record.State="unknown"; record.Reason="previousInstallationStillRunning";
    }
    result.Add(record);
   }catch(UserError){throw;}
   catch(Exception ex){throw new UserError("無法驗證桌面整合記錄（"+ex.GetType().Name+"／"+((uint)ex.HResult).ToString("X8")+"），已停止切換。請重新整理後再試。");}
  } return result;}
 /// <summary>
 /// Returns null when control is off, no app path is given, or no idle previous-installation
 /// session is found. The lookup runs twice, one second apart, and both results must describe the
 /// same idle session, so a session that turns busy in between is left running. Prerequisites are
 /// checked before the wait, so a broken install fails before any shutdown.
 /// </summary>
 internal async Task<DesktopShutdownResult> TryQuitPreviousInstallationAsync(string appExe,CancellationToken cancellation){
  cancellation.ThrowIfCancellationRequested();
  if(!ControlRequested||string.IsNullOrEmpty(appExe))return null;
  Func<DesktopSessionState> find=()=>DesktopAutoStart.FindIdlePreviousInstallation(
   Records(),inspect(),appExe,hostExecutable,DateTime.UtcNow,DesktopNative.Same,DesktopNative.IsDescendant,
   processId=>DesktopNative.Identity(processId));
  DesktopSessionState first=find();if(first==null)return null;
  validatePrerequisites(appExe);
  await Task.Delay(1000,cancellation).ConfigureAwait(false);
  DesktopSessionState latest=find();cancellation.ThrowIfCancellationRequested();
  if(!ControlRequested||!DesktopAutoStart.SameIdlePreviousInstallation(first,latest))return null;
  return DesktopNative.Shutdown(latest.App);
 }
 /// <summary>
 /// A record belongs to this installation only when its host path canonically equals the host
 /// executable beside this assembly; Request refuses all others.
 /// </summary>
 bool CurrentInstallation(DesktopSessionState record){
  return record!=null&&record.Host!=null&&string.Equals(DesktopSessionFiles.Canonical(record.Host.ExecutablePath),
   DesktopSessionFiles.Canonical(hostExecutable),StringComparison.OrdinalIgnoreCase);}
 public Task EnableAndLaunchAsync(string appExe,CancellationToken cancellation){return EnableAndLaunchAsync(appExe,null,cancellation,null);}
 /// <summary>
 /// Validation and the stored control request come before the wait. On each poll the waiter's
 /// callback may first run recoverClosedBackend, then builds the blocker list from inspect. It adds
 /// every still-alive host or owned actor of the inspected sessions whose pid is not yet listed.
 /// Afterwards LaunchCore runs with firstEnable set, which mints a fresh authorization generation.
 /// </summary>
 public async Task EnableAndLaunchAsync(string appExe,Action<string> status,CancellationToken cancellation,Func<CancellationToken,Task<bool>> recoverClosedBackend=null){
  cancellation.ThrowIfCancellationRequested();
  validatePrerequisites(appExe);
  SetControlRequested(true);
  await DesktopFirstEnableWaiter.WaitAsync(async()=>{
    if(recoverClosedBackend!=null&&await recoverClosedBackend(cancellation).ConfigureAwait(false)&&status!=null)status("已要求結束舊 Codex 後端，正在確認程序退出…");
    List<ProcessBlocker> blockers=inspect();
    // A null list is an error, never treated as "no blockers".
    if(blockers==null)throw new UserError("無法確認背景程序，已停止首次啟用。");
    foreach(DesktopSessionState record in await InspectAsync(cancellation).ConfigureAwait(false))
     foreach(DesktopProcessIdentity actor in new[]{record.Host}.Concat(record.OwnedActors))
      if(DesktopNative.Same(actor)&&!blockers.Any(p=>p.Pid==actor.Pid))
       blockers.Add(new ProcessBlocker{Pid=actor.Pid,Kind="Integration",Name=Path.GetFileName(actor.ExecutablePath),CreationTime=actor.StartedUtc,
        Description=DesktopSessionFiles.IdentityEquals(actor,record.Host)?"尚未退出的桌面控制協調器":"尚未退出的受管桌面程序"});
    return blockers;
   },status,cancellation,
   TimeSpan.FromMilliseconds(700),TimeSpan.FromSeconds(1),TimeSpan.FromMinutes(5)).ConfigureAwait(false);
  await LaunchCore(appExe,cancellation,true).ConfigureAwait(false);
 }
 public Task LaunchIfEnabledAsync(string appExe,CancellationToken cancellation){return LaunchIfEnabledAsync(appExe,null,cancellation);}
 public Task LaunchIfEnabledAsync(string appExe,Action<string> status,CancellationToken cancellation){return LaunchIfEnabledAsync(appExe,status,cancellation,false);}
 public async Task OpenManagedAsync(string appExe,Action<string> status=null,CancellationToken cancellation=default(CancellationToken),Func<CancellationToken,Task<bool>> recoverClosedBackend=null){
  cancellation.ThrowIfCancellationRequested();
  if(!ControlRequested)throw new UserError("桌面控制已關閉，已停止受管啟動；登入資料未變更。");
  // An already enabled integration goes through the checks for existing sessions, with waiting for
  // unmanaged processes allowed; otherwise the first-enable path runs.
  if(Enabled)await LaunchIfEnabledAsync(appExe,status,cancellation,true,recoverClosedBackend).ConfigureAwait(false);
  else await EnableAndLaunchAsync(appExe,status,cancellation,recoverClosedBackend).ConfigureAwait(false);
 }
 /// <summary>
 /// Does nothing while disabled. Previous-installation sessions send everything through
 /// EnableAndLaunchAsync so they are waited out. Otherwise the first session with a live host
 /// decides alone, and every branch in that loop returns or throws. Only when no host is alive can
 /// a live owned actor or a Desktop process block the launch or route it through the protected
 /// path. With none of these, a fresh session launches.
 /// </summary>
 async Task LaunchIfEnabledAsync(string appExe,Action<string> status,CancellationToken cancellation,bool waitForUnmanaged,Func<CancellationToken,Task<bool>> recoverClosedBackend=null){
  if(Enabled){
   List<DesktopSessionState> states=await InspectAsync(cancellation).ConfigureAwait(false);
   if(states.Any(s=>s.Reason=="previousInstallationStillRunning")){cancellation.ThrowIfCancellationRequested();validatePrerequisites(appExe);if(status!=null)status("偵測到舊版桌面整合，正在等候舊版 Codex 正常退出。");await EnableAndLaunchAsync(appExe,status,cancellation,recoverClosedBackend).ConfigureAwait(false);return;}
   foreach(DesktopSessionState record in states.Where(s=>DesktopNative.Same(s.Host))){
    if(record.OwnerExitCleanup&&record.State!="exited"){
     // With waitForUnmanaged and a recovery callback, cleanup is waited out through the
     // first-enable path, which can ask the old backend to end.
     if(waitForUnmanaged&&recoverClosedBackend!=null){await EnableAndLaunchAsync(appExe,status,cancellation,recoverClosedBackend).ConfigureAwait(false);return;}
     throw new UserError(record.CanRecoverOwnerExit?"舊 Codex 後端仍在收尾。若一直未退出，可在「進階選項」選「結束舊 Codex 後端」。":"舊 Codex 後端仍在收尾。請稍後再按「開啟 Codex App」。");}
    if(!record.Known||!record.ControlEnabled)throw new UserError("既有桌面整合狀態未知，請先正常 Quit 後恢復，避免重複啟動。");
    // A fully quiesced session is restored instead of launching a second one; a running one
    // returns below with nothing to launch.
    if(record.State=="quiesced"&&record.AllBackendsExited&&record.AppExitConfirmed){touched.Add(record.SessionId);HadManagedDesktop=true;await RestoreAsync().ConfigureAwait(false);return;}
    if(record.State!="running")throw new UserError("桌面整合仍在處理先前的正常退出，請稍後重試。");
    return;
   }
   if(states.Any(s=>s.OwnedActors.Any(DesktopNative.Same))||inspect().Any(p=>p.Kind=="Desktop")){
    if(!waitForUnmanaged)throw new UserError("仍有未受控的桌面程序，請先從 Codex 選單正常 Quit；不會啟動第二個工作階段。");
    // The visible desktop window can remain after the backend exits.
    // Retire that window only after the explicit user action, then launch
    // through the ordinary protected path.
    cancellation.ThrowIfCancellationRequested();
    if(!ControlRequested)throw new UserError("桌面控制已關閉，已停止受管啟動；登入資料未變更。");
    await EnableAndLaunchAsync(appExe,status,cancellation,recoverClosedBackend).ConfigureAwait(false);return;
   }
   await LaunchCore(appExe,cancellation,false).ConfigureAwait(false);return;
  }
 }
 /// <summary>
 /// Resolves the package target, checks external startup and the local-work CLI override, and, when
 /// BlockLocalWork is set, checks the target against the local-work policy. Then it requires the
 /// companion files beside this assembly.
 /// </summary>
 internal DesktopPackageTarget ValidateLaunchPrerequisites(string appExe){
  DesktopPackageTarget target=DesktopPackageTarget.Resolve(appExe);
  DesktopSessionFiles.ValidateExternalStartup(target);
  DesktopSessionFiles.ValidateLocalWorkCliOverride(Environment.GetEnvironmentVariable("CODEX_TPP_LOCAL_EXECUTOR_CLI_PATH"),target.CliExecutable,BlockLocalWork);
  if(BlockLocalWork)DesktopLocalWorkPolicy.ValidateTarget(target);
  string relayExecutable=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"DesktopAppRelay.exe");
  if(!File.Exists(hostExecutable)||!File.Exists(controller)||!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"desktop-start.ps1"))||!File.Exists(relayExecutable)||(File.GetAttributes(relayExecutable)&FileAttributes.ReparsePoint)!=0)throw new UserError("桌面整合元件不完整，請使用完整發行資料夾。");
  // The returned paths are not kept here; LaunchCore captures them again for the host
  // specification.
  DesktopSessionFiles.CapturePath("CODEX_ELECTRON_USER_DATA_PATH");
  DesktopSessionFiles.CapturePath("CODEX_SQLITE_HOME");
  return target;
 }
 async Task LaunchCore(string appExe,CancellationToken cancellation,bool firstEnable){cancellation.ThrowIfCancellationRequested();
  DesktopPackageTarget target=validatePrerequisites(appExe);
  DesktopIntegrationConfiguration configured=ReadConfiguration();
  // Read again right before launching, so a control switch-off since the caller's own checks stops
  // the launch.
  if(!configured.ResolveControlRequested())throw new UserError("桌面控制已關閉，已停止啟動；登入資料未變更。");
  if(configured.BlockLocalWork)DesktopLocalWorkPolicy.ValidateTarget(target);
  string uiProfile=DesktopSessionFiles.CapturePath("CODEX_ELECTRON_USER_DATA_PATH");
  string sqliteHome=DesktopSessionFiles.CapturePath("CODEX_SQLITE_HOME");
  DesktopSessionFiles.CreatePrivate(integration);
  DesktopSessionFiles.CreatePrivate(sessions);
  // firstEnable mints a new authorization generation; otherwise the stored one is reused.
  string generation=firstEnable?Guid.NewGuid().ToString("N"):configured.AuthorizationGeneration;
  // Each launch gets a new session id and a private folder of the same name, which matches the
  // folder check in Records.
  var id=Guid.NewGuid().ToString("N"); string dir=Path.Combine(sessions,id); DesktopSessionFiles.CreatePrivate(dir);
  configured.Enabled=true; configured.ControlRequested=true; configured.AuthorizationGeneration=generation;
  // Enabled is stored before the host starts, because the wait loop below aborts as soon as
  // Enabled reads false.
  DesktopSessionFiles.Write(configuration,configured);
  var spec=new DesktopHostSpecification{ProtocolVersion=1,SessionId=id,Directory=dir,Home=home,ConfigurationPath=configuration,AuthorizationGeneration=generation,
   AppExecutable=target.AppExecutable,ControllerExecutable=controller,HostExecutable=hostExecutable,PackageFullName=target.PackageFullName,PackageFamilyName=target.PackageFamilyName,AppId=target.AppId,BlockLocalWork=configured.BlockLocalWork,FirstEnable=firstEnable,UiProfile=uiProfile,SqliteHome=sqliteHome};
  string launchPath=Path.Combine(dir,"launch.json"); DesktopSessionFiles.Write(launchPath,spec);
  ProcessStartInfo psi=new ProcessStartInfo(hostExecutable,"--launch "+ManagedBridge.QuoteArgument(launchPath)){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=dir};
  // Only the Process handle is disposed; the host keeps running, and readiness is learned solely
  // from its snapshots.
  using(Process process=Process.Start(psi)){}
  var stopwatch=Stopwatch.StartNew(); long? connectedAt=null; int generationAtConnection=-1;
  while(stopwatch.Elapsed<TimeSpan.FromSeconds(120)){ cancellation.ThrowIfCancellationRequested();
   if(!Enabled)throw new UserError("桌面自動控制已停用，已停止啟動等待；已開啟的程式可繼續正常運作。");
   DesktopSessionState state=(await InspectAsync(cancellation).ConfigureAwait(false)).SingleOrDefault(s=>s.SessionId==id);
   string sessionPath=Path.Combine(dir,"session.json");
   DesktopSessionState observed=state;
   // When live status has nothing for this id, the snapshot file is read directly, so a backend
   // exit code still ends the wait early.
   if(observed==null&&File.Exists(sessionPath))observed=DesktopSessionFiles.ReadSnapshot(sessionPath);
   if(observed!=null&&observed.BackendExitCode!=null)throw new UserError("受管後端啟動後已退出（代碼 "+observed.BackendExitCode.Value+"）。請先停用桌面自動控制、正常 Quit，再重新啟用；可先從開始功能表使用一般 Codex。");
    if(IsLaunchTransportReady(state,id)){
       // Readiness must hold for 3000 ms at one generation. For example, ready at 600 ms with
       // generation 1 returns at the first poll from 3600 ms. If generation 2 appears at 1500 ms,
       // the clock restarts there and the return comes from 4500 ms. Any not-ready poll resets it.
       if(connectedAt==null||generationAtConnection!=state.Generation){connectedAt=stopwatch.ElapsedMilliseconds;generationAtConnection=state.Generation;}
       if(stopwatch.ElapsedMilliseconds-connectedAt.Value>=3000)return;
      }else connectedAt=null;
   if(File.Exists(Path.Combine(dir,"launch-error.json")))throw new UserError("Windows 未能啟動桌面整合；現有工作未被關閉。請先正常 Quit 後再試。");
   await Task.Delay(300,cancellation).ConfigureAwait(false);
  }
  // Reached after 120 seconds of 300 ms polls without stable readiness.
  throw new UserError("桌面整合尚未確認準備完成。請檢查 Codex 視窗；請勿重複啟動或強制結束工作。");
 }
 /// <summary>
 /// Generation must exceed zero, so a snapshot at generation 0 never counts as ready.
 /// </summary>
 internal static bool IsLaunchTransportReady(DesktopSessionState state,string sessionId){return state!=null&&state.SessionId==sessionId&&state.Generation>0&&state.TransportReady&&state.ControlEnabled&&state.State=="running"&&state.BackendExitCode==null;}
 /// <summary>
 /// Enabled is cleared first, which stops launch waits, restores and captures that check it. The
 /// preference is made explicit so it is not lost, and nothing is written when no configuration
 /// file exists.
 /// </summary>
 public async Task DisableAsync(CancellationToken cancellation){if(File.Exists(configuration)){DesktopIntegrationConfiguration c=ReadConfiguration(); c.ControlRequested=c.ResolveControlRequested();c.Enabled=false;DesktopSessionFiles.Write(configuration,c);}
  // Sessions of other installations are skipped, and a failed disable request is ignored unless
  // the caller cancelled.
  foreach(DesktopSessionState record in Records()){cancellation.ThrowIfCancellationRequested();if(!CurrentInstallation(record))continue;try{await Request(record,"disable",cancellation,false).ConfigureAwait(false);}catch{cancellation.ThrowIfCancellationRequested();}}
 }
 /// <summary>
 /// Performs one request and response exchange. recovery allows connection retries and accepts a
 /// reply whose generation has grown; otherwise the generation must match exactly. observe sees the
 /// raw reply before the typed state is returned.
 /// </summary>
 async Task<DesktopSessionState> Request(DesktopSessionState record,string method,CancellationToken cancellation,bool recovery,Dictionary<string,object> payload=null,Action<Dictionary<string,object>> observe=null){
  if(!CurrentInstallation(record))throw new UserError("舊版桌面整合尚未退出，請從 Codex 選單正常 Quit；新版不會接管舊版控制管線。");
  // Deadlines are 120 s for quiesce, 20 s for restore and any continuation method, and 10 s for
  // everything else; linking means caller cancellation also ends the request.
  using(CancellationTokenSource deadline=CancellationTokenSource.CreateLinkedTokenSource(cancellation)){deadline.CancelAfter(method=="quiesce"?120000:(method=="restore"||method.StartsWith("continuation",StringComparison.Ordinal)?20000:10000));
   try{
    Stopwatch connectStopwatch=Stopwatch.StartNew();
    NamedPipeClientStream pipe=null;
    for(;;){
     deadline.Token.ThrowIfCancellationRequested();
     // Name the accepting process. A stale per-session pipe from a recycled
     // process whose start time happens to match must not authorize control.
     if(!DesktopNative.Same(record.Host))throw new UserError("桌面整合協調程序已改變，請正常 Quit 後重新啟用。");
     var candidate=new NamedPipeClientStream(".",record.PipeName,PipeDirection.InOut,PipeOptions.Asynchronous);
     bool retry=false;
     try{await candidate.ConnectAsync(1500,deadline.Token).ConfigureAwait(false);pipe=candidate;}
     catch(Exception connectFailure){
      candidate.Dispose();
      // Only recovery requests retry, only on IOException or TimeoutException, and only within 12
      // s of the first attempt. Each try waits up to 1500 ms, then pauses 100 ms; other requests
      // fail on the first failed connect.
      if(!(connectFailure is IOException||connectFailure is TimeoutException)||!recovery||connectStopwatch.ElapsedMilliseconds>12000)throw;
      retry=true;
     }
     if(!retry)break;
     await Task.Delay(100,deadline.Token).ConfigureAwait(false);
    }
    using(pipe)
    using(deadline.Token.Register(()=>{try{pipe.Dispose();}catch{}})){
     uint pipeServerProcessId;
     // The serving process must be the recorded host pid, and the host must still match its
     // recorded identity, so a matching pipe name alone grants nothing.
     if(!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(),out pipeServerProcessId)||(long)pipeServerProcessId!=record.Host.Pid||!DesktopNative.Same(record.Host))throw new UserError("無法驗證桌面整合管線的擁有程序。");
     // Both wrappers leave the pipe open so the outer using owns it; the writer emits UTF-8
     // without a byte-order mark.
     using(var writer=new StreamWriter(pipe,new UTF8Encoding(false),4096,true))
     using(var reader=new StreamReader(pipe,Encoding.UTF8,false,4096,true)){
      string requestId=Guid.NewGuid().ToString("N");
      // Every request carries a fresh id plus the expected session id and generation; payload keys
      // may add fields but never replace these four.
      var message=new Dictionary<string,object>{{"id",requestId},{"method",method},{"expectedSessionId",record.SessionId},{"expectedGeneration",record.Generation}};
      if(payload!=null)foreach(KeyValuePair<string,object> pair in payload){if(message.ContainsKey(pair.Key))throw new IOException("Continuation cannot override request identity.");message.Add(pair.Key,pair.Value);}
      await writer.WriteLineAsync(new JavaScriptSerializer().Serialize(message)).ConfigureAwait(false);await writer.FlushAsync().ConfigureAwait(false);
      var line=new StringBuilder();var one=new char[1];
      // Reads one character at a time up to a newline, capped at 131072 characters; end of stream
      // or reaching the cap fails.
      while(line.Length<131072){
       int read=await reader.ReadAsync(one,0,1).ConfigureAwait(false);
       if(read==0)throw new IOException("Desktop control response was lost.");
       if(one[0]=='\n')break;line.Append(one[0]);}
      if(line.Length>=131072)throw new IOException("Desktop response exceeds its bound.");
      var response=ManagedBridge.Parse(line.ToString());
      if(DesktopSessionFiles.Text(response,"id")!=requestId||response.ContainsKey("error"))throw new UserError("桌面整合未接受要求，已停止切換。請重新檢查工作狀態。");
      if(!response.TryGetValue("result",out object raw))throw new IOException("Desktop state missing.");
      DesktopSessionFiles.ValidateSnapshot(raw as Dictionary<string,object>);
      // The serialize and deserialize round trip turns the validated dictionary into a typed
      // state.
      DesktopSessionState state=new JavaScriptSerializer().Deserialize<DesktopSessionState>(new JavaScriptSerializer().Serialize(raw));
      // The reply must name the same session, host identity and home, list at most 256 actors, and
      // never report a generation below the record's.
      if(state==null||state.SessionId!=record.SessionId||!DesktopSessionFiles.IdentityEquals(state.Host,record.Host)||(!recovery&&state.Generation!=record.Generation)||state.Generation<record.Generation||state.OwnedActors==null||state.OwnedActors.Count>256||!string.Equals(DesktopSessionFiles.Canonical(state.Home),this.home,StringComparison.OrdinalIgnoreCase))throw new IOException("Desktop response identity changed.");
      // Idle must be backed by Known and by zero active turns, pending requests and background
      // terminals.
      if(state.Idle&&(!state.Known||state.ActiveTurns!=0||state.PendingRequests!=0||state.BackgroundTerminals!=0))throw new IOException("Contradictory desktop state.");
      if(observe!=null)observe(response);
      return state;
     }
    }
   }catch(Exception){
    // Once the deadline or the caller's token is cancelled, any failure surfaces as
    // OperationCanceledException, which InspectAsync reports as desktopStatusTimeout.
    deadline.Token.ThrowIfCancellationRequested();
    throw;
   }
  }
 }
 /// <summary>
 /// Drops sessions with no live host or actor. Previous-installation records pass through as
 /// Records shaped them, and their pipes are never contacted. For current sessions the status reply
 /// replaces the snapshot. A failed status keeps the snapshot but marks it unknown with a timeout,
 /// rejected or unavailable reason, so callers still see the session as blocking.
 /// </summary>
 public async Task<List<DesktopSessionState>> InspectAsync(CancellationToken cancellation){List<DesktopSessionState> result=new List<DesktopSessionState>();
  foreach(DesktopSessionState record in Records()){
   cancellation.ThrowIfCancellationRequested();
   if(!DesktopNative.Same(record.Host)&&!record.OwnedActors.Any(DesktopNative.Same))continue;
   if(!CurrentInstallation(record)){result.Add(record);continue;}
   try{result.Add(await Request(record,"status",cancellation,false).ConfigureAwait(false));}
   catch(Exception ex){cancellation.ThrowIfCancellationRequested();record.Known=false;record.Idle=false;record.ControlEnabled=false;record.State="unknown";record.Reason=ex is OperationCanceledException||ex is TimeoutException?"desktopStatusTimeout":(ex is UserError?"desktopStatusRejected":"desktopStatusUnavailable");result.Add(record);}
  } return result;}
 /// <summary>
 /// Only valid for a current-installation record with CanRecoverOwnerExit. soleBackend, when given,
 /// is sent as a pid and a start time. Success is decided only by the host and every owned actor
 /// vanishing within 8 s, polled every 250 ms; the error wording records whether the request itself
 /// failed.
 /// </summary>
 public async Task TerminateRetiringBackendsAsync(DesktopSessionState record,CancellationToken cancellation,DesktopProcessIdentity soleBackend=null){
  cancellation.ThrowIfCancellationRequested();
  if(record==null||!record.CanRecoverOwnerExit||!CurrentInstallation(record))throw new UserError("沒有可核對且桌面已退出的舊 Codex 後端。");
  Exception requestFailure=null;
  var payload=soleBackend!=null?new Dictionary<string,object>{
   {"soleBackendPid",soleBackend.Pid},{"soleBackendStartedUtc",soleBackend.StartedUtc}}:null;
  try{
   await Request(record,"terminateRetiringBackends",cancellation,false,payload).ConfigureAwait(false);
  }catch(Exception firstFailure){
   // Even a rejected, silent, or disconnected control request is verified
   // against OS process identities below.
   cancellation.ThrowIfCancellationRequested();
   requestFailure=firstFailure;
  }
  var stopwatch=Stopwatch.StartNew();
  while(DesktopNative.Same(record.Host)||record.OwnedActors.Any(DesktopNative.Same)){
   cancellation.ThrowIfCancellationRequested();
   if(stopwatch.Elapsed>=TimeSpan.FromSeconds(8))throw new UserError(requestFailure==null?"舊 Codex 後端仍未確認退出，請再檢查工作狀態。":"無法結束舊後端。請確認 Codex 視窗未重開，並重新檢查工作狀態。");
   await Task.Delay(250,cancellation).ConfigureAwait(false);
  }
 }
 /// <summary>
 /// The checkpoint's session must be live, from this installation, known, controlled and hosted by
 /// its recorded process; the generation is not compared here.
 /// </summary>
 public async Task<DesktopSessionState> GetContinuationSessionAsync(DesktopContinuationCheckpoint checkpoint,CancellationToken cancellation){
  ValidateContinuationBinding(checkpoint);
  var states=await InspectAsync(cancellation).ConfigureAwait(false);
  DesktopSessionState matched=states.SingleOrDefault(s=>s.SessionId==checkpoint.SessionId);
  if(matched==null||!CurrentInstallation(matched)||!matched.Known||!matched.ControlEnabled||!DesktopNative.Same(matched.Host))throw new UserError("續聊所屬的受管桌面尚未確認，已停止自動送出。");
  return matched;
 }
 /// <summary>
 /// Returns null when control is not requested, no session is live, or the reply carries no
 /// continuation. Exactly one ready, running session is required. Recognized transient states throw
 /// ContinuationCaptureDeferred, so the caller can retry later. The loop runs for at most 30 s,
 /// retrying every 300 ms while the desktop reports captureWaiting.
 /// </summary>
 public async Task<DesktopContinuationCheckpoint> CaptureContinuationAsync(CancellationToken cancellation){
  if(!ControlRequested)return null;
  var stopwatch=Stopwatch.StartNew();
  while(stopwatch.Elapsed<TimeSpan.FromSeconds(30)){
   cancellation.ThrowIfCancellationRequested();
   if(!ControlRequested||!Enabled)throw new UserError("桌面自動控制已停用，已停止擷取續聊。");
   var inspected=await InspectAsync(cancellation).ConfigureAwait(false);if(inspected.Count==0)return null;
   if(inspected.Count==1&&IsContinuationCaptureDeferred(inspected[0]))throw new ContinuationCaptureDeferred();
   if(inspected.Count!=1||!inspected[0].Known||!inspected[0].ControlEnabled||!inspected[0].TransportReady||inspected[0].State!="running")throw new UserError("無法確認單一受管桌面，已停止自動中止與續聊。");
   object raw=null;Exception captureFailure=null;
   try{await Request(inspected[0],"continuationCapture",cancellation,false,null,data=>data.TryGetValue("continuation",out raw)).ConfigureAwait(false);}
   catch(Exception failure){captureFailure=failure;}
   cancellation.ThrowIfCancellationRequested();
   if(captureFailure!=null){
    // The mutating request may still have completed after its response was lost.
    // Re-read the bounded monitor snapshot before any backend-only fallback.
    var reconciled=await InspectAsync(cancellation).ConfigureAwait(false);
    // Another pass is allowed only for the same single session and host with a generation above
    // the one inspected; anything else rethrows the original failure.
    if(reconciled.Count!=1)throw captureFailure;
    var state=reconciled[0];if(state.SessionId!=inspected[0].SessionId||!DesktopSessionFiles.IdentityEquals(state.Host,inspected[0].Host))throw captureFailure;
    if(IsContinuationCaptureDeferred(state))throw new ContinuationCaptureDeferred();if(state.Generation<=inspected[0].Generation)throw captureFailure;
    // Monitor replay is now authoritative; accept another bounded pass without
    // asking the backend where its owner process lives.
    await Task.Delay(300,cancellation).ConfigureAwait(false);
    continue;
   }
   if(raw==null)return null;
   if(DesktopSessionFiles.Flag(raw as Dictionary<string,object>,"captureWaiting")){
    await Task.Delay(300,cancellation).ConfigureAwait(false);continue;
   }
   var checkpoint=new JavaScriptSerializer().ConvertToType<DesktopContinuationCheckpoint>(raw);
   ValidateContinuationBinding(checkpoint);
   // The checkpoint must belong to the session and generation inspected just before the capture.
   if(checkpoint.SessionId!=inspected[0].SessionId||checkpoint.Generation!=inspected[0].Generation)throw new UserError("擷取續聊時桌面連線已變更，已停止自動中止。");
   return checkpoint;
  }
  throw new ContinuationCaptureDeferred();
 }
 /// <summary>
 /// Deferred means running, controlled, transport ready, no backend exit, and not yet known for one
 /// of four transient reasons.
 /// </summary>
 internal static bool IsContinuationCaptureDeferred(DesktopSessionState state){
  return state.State=="running"&&state.ControlEnabled&&state.TransportReady&&!state.Known&&state.BackendExitCode==null&&
   (state.Reason=="runtimeQueryUnavailable"||state.Reason=="runtimeChangedDuringQuery"||
    state.Reason=="desktopConversationLoading"||state.Reason=="initializing");
 }
 void ValidateContinuationBinding(DesktopContinuationCheckpoint checkpoint){
  Guid id;Guid thread;
  // Session id must be 32 hex digits without hyphens and the thread id a hyphenated GUID;
  // generation must be at least 1, the turn id non-blank, and the home this client's home.
  if(checkpoint==null||!Guid.TryParseExact(checkpoint.SessionId,"N",out id)||checkpoint.Generation<1||!Guid.TryParseExact(checkpoint.ThreadId,"D",out thread)||string.IsNullOrWhiteSpace(checkpoint.TurnId)||!string.Equals(DesktopSessionFiles.Canonical(checkpoint.Home),home,StringComparison.OrdinalIgnoreCase))
   throw new UserError("續聊紀錄與目前桌面不符，已停止自動送出。");
 }
 public void BindContinuationRestore(DesktopContinuationCheckpoint checkpoint,string operationId){
  ValidateContinuationBinding(checkpoint);
  Guid parsed;
  if(!Guid.TryParseExact(operationId,"N",out parsed))throw new IOException("Invalid continuation operation.");
  // Only one operation can be bound. Rebinding the same operation id replaces the checkpoint; a
  // different id is refused until CancelContinuationAsync clears it.
  if(continuationRestore!=null&&continuationOperation!=operationId)throw new UserError("另一筆續聊尚未處理，已停止建立新操作。");
  // A copy is kept, made by an encode and decode round trip, so later changes to the caller's
  // object do not alter what restore sends.
  continuationRestore=Json.Decode<DesktopContinuationCheckpoint>(Json.Encode(checkpoint));
  continuationOperation=operationId;
 }
 static Dictionary<string,object> ContinuationPayload(DesktopContinuationCheckpoint checkpoint,string operationId){
  var payload=new Dictionary<string,object>{{"continuation",checkpoint}};
  if(operationId!=null)payload.Add("operationId",operationId);
  return payload;
 }
 /// <summary>
 /// Polls every 400 ms for up to 5 minutes until the reply's continuation is flagged stopped. The
 /// generation must stay at the checkpoint's throughout, so a backend restart during the wait
 /// aborts.
 /// </summary>
 public async Task WaitContinuationStoppedAsync(DesktopContinuationCheckpoint checkpoint,CancellationToken cancellation){
  ValidateContinuationBinding(checkpoint);
  var stopwatch=Stopwatch.StartNew();
  while(stopwatch.Elapsed<TimeSpan.FromMinutes(5)){
   cancellation.ThrowIfCancellationRequested();
   DesktopSessionState state=await GetContinuationSessionAsync(checkpoint,cancellation).ConfigureAwait(false);
   if(state.Generation!=checkpoint.Generation)throw new UserError("中止期間後端代次已變更，已停止切換。");
   Dictionary<string,object> response=null;
   await Request(state,"continuationStopped",cancellation,false,ContinuationPayload(checkpoint,null),data=>response=Json.Map(data,"continuation")).ConfigureAwait(false);
   if(response!=null&&DesktopSessionFiles.Flag(response,"stopped"))return;
   await Task.Delay(400,cancellation).ConfigureAwait(false);
  }
  throw new UserError("對話或背景工作尚未正常結束，未套用帳號；不會強制關閉。");
 }

 /// <summary>
 /// Waits for the restored session: generation above the checkpoint's, recovery accepted, running
 /// and transport ready. Then it sends continuationPrepare with the bound operation id and the
 /// expected account id and email. ready returns a copy at the new generation;
 /// waitingForConversation polls again after 300 ms; any other reply fails. The whole wait is
 /// capped at 30 s.
 /// </summary>
 public async Task<DesktopContinuationCheckpoint> PrepareContinuationAsync(DesktopContinuationCheckpoint checkpoint,string expectedAccountId,string expectedEmail,CancellationToken cancellation){
  ValidateContinuationBinding(checkpoint);
  var stopwatch=Stopwatch.StartNew();
  DesktopSessionState last=null;Exception lastFailure=null;
  while(stopwatch.Elapsed<TimeSpan.FromSeconds(30)){
   cancellation.ThrowIfCancellationRequested();
   if(!ControlRequested||!Enabled)throw new UserError("桌面自動控制已停用，已停止續聊。");
   last=null;lastFailure=null;
   try{last=await GetContinuationSessionAsync(checkpoint,cancellation).ConfigureAwait(false);}
   catch(Exception failure){lastFailure=failure;}
   cancellation.ThrowIfCancellationRequested();
   // UserError or IOException from the lookup count as "not ready yet"; any other exception
   // propagates.
   if(lastFailure!=null&&!(lastFailure is UserError)&&!(lastFailure is IOException))throw lastFailure;
   if(last==null||last.Generation<=checkpoint.Generation||!last.RecoveryAccepted||last.State!="running"||!last.TransportReady){
    await Task.Delay(300,cancellation).ConfigureAwait(false);continue;
   }
   var payload=ContinuationPayload(checkpoint,continuationOperation);
   payload.Add("expectedAccountId",expectedAccountId);
   payload.Add("expectedEmail",expectedEmail);
   Dictionary<string,object> prepared=null;Exception preparedFailure=null;
   try{await Request(last,"continuationPrepare",cancellation,false,payload,data=>prepared=Json.Map(data,"continuation")).ConfigureAwait(false);}
   catch(Exception failure){preparedFailure=failure;}
   cancellation.ThrowIfCancellationRequested();
   if(preparedFailure!=null){
    var confirmed=await InspectAsync(cancellation).ConfigureAwait(false);
    var state=confirmed.SingleOrDefault(item=>item.SessionId==checkpoint.SessionId);
    // After a failed prepare, retry only when the same host now reports a generation beyond the
    // one just used.
    if(state==null||!DesktopSessionFiles.IdentityEquals(state.Host,last.Host)||state.Generation<=last.Generation)throw preparedFailure;
    await Task.Delay(300,cancellation).ConfigureAwait(false);continue;
   }
   // The caller's checkpoint is left unchanged; the copy carries the new generation for later
   // continuation requests.
   if(prepared!=null&&DesktopSessionFiles.Flag(prepared,"ready")){var preparedCheckpoint=Json.Decode<DesktopContinuationCheckpoint>(Json.Encode(checkpoint));preparedCheckpoint.Generation=last.Generation;return preparedCheckpoint;}
   if(prepared==null||!DesktopSessionFiles.Flag(prepared,"waitingForConversation"))throw new UserError("續聊帳號、模型或權限尚未確認，已停止送出。");
   await Task.Delay(300,cancellation).ConfigureAwait(false);
  }
  throw new UserError("原對話尚未在完整受管桌面載入，已停止自動續聊；尚未送出訊息。");
 }

 public async Task<string> GetContinuationTurnAsync(DesktopContinuationCheckpoint checkpoint,string operationId,CancellationToken cancellation){
  DesktopSessionState state=await GetContinuationSessionAsync(checkpoint,cancellation).ConfigureAwait(false);
  Dictionary<string,object> receipt=null;
  await Request(state,"continuationReceipt",cancellation,false,ContinuationPayload(checkpoint,operationId),data=>receipt=Json.Map(data,"continuation")).ConfigureAwait(false);
  // Null when the reply has no continuation member; otherwise whatever turnId the receipt holds.
  return receipt==null?null:DesktopSessionFiles.Text(receipt,"turnId");
 }

 /// <summary>
 /// Uses Records rather than InspectAsync, so no status request comes before the release. The
 /// release is sent as a recovery request, accepting connect retries and a grown generation. The
 /// bound restore is cleared in finally even when release fails, but only if it belongs to this
 /// operation.
 /// </summary>
 public async Task CancelContinuationAsync(DesktopContinuationCheckpoint checkpoint,string operationId,CancellationToken cancellation){
  ValidateContinuationBinding(checkpoint);
  try{
   List<DesktopSessionState> sessions=Records();
   DesktopSessionState state=sessions.SingleOrDefault(s=>s.SessionId==checkpoint.SessionId);
   if(state!=null&&CurrentInstallation(state)&&DesktopNative.Same(state.Host))await Request(state,"continuationRelease",cancellation,true,ContinuationPayload(checkpoint,operationId)).ConfigureAwait(false);
  }finally{if(continuationOperation==operationId){continuationRestore=null;continuationOperation=null;}}
 }
 /// <summary>
 /// Removes each process that is a live owned actor, matched by pid and identity, of a known,
 /// controlled current-installation session with a live host; everything else stays as uncovered.
 /// Null inputs throw.
 /// </summary>
 public List<ProcessBlocker> FilterOwnedProcesses(List<ProcessBlocker> processes,IList<DesktopSessionState> states){
  if(processes==null||states==null)throw new ArgumentNullException();
  return processes.Where(p=>!states.Any(s=>CurrentInstallation(s)&&s.Known&&s.ControlEnabled&&DesktopNative.Same(s.Host)&&
   s.OwnedActors.Any(actor=>actor.Pid==p.Pid&&DesktopNative.Same(actor)))).ToList();
 }
 /// <summary>
 /// Polls every 700 ms for up to 5 minutes. A session is quiet only when quiesced with all backends
 /// exited and app exit confirmed. Unknown or uncontrolled sessions block without action and busy
 /// ones are waited on. Idle ones are asked to quiesce, and the reply must confirm full quiesce. An
 /// empty list counts as quiet at once, and quiet always leads to ConfirmQuietAsync.
 /// </summary>
 public async Task WaitForExitAsync(Action<string> status,CancellationToken cancellation){HadManagedDesktop=false;Stopwatch s=Stopwatch.StartNew();
  while(s.Elapsed<TimeSpan.FromMinutes(5))
  {
   cancellation.ThrowIfCancellationRequested();List<DesktopSessionState> last=await InspectAsync(cancellation).ConfigureAwait(false);
   if(status!=null&&last.Count!=0)status(string.Join("\n",last.Select(x=>x.Describe())));
   bool quiet=true;
   foreach(DesktopSessionState record in last){
    if(!record.Known||!record.ControlEnabled){quiet=false;continue;}
    if(record.State=="quiesced"&&record.AllBackendsExited&&record.AppExitConfirmed){touched.Add(record.SessionId);HadManagedDesktop=true;continue;}
    quiet=false;
    // The session is marked touched before the quiesce request, so a failed quiesce still leaves
    // it for RestoreAsync.
    if(!record.Idle)continue;touched.Add(record.SessionId);HadManagedDesktop=true;
    DesktopSessionState result=await Request(record,"quiesce",cancellation,false).ConfigureAwait(false);
    if(!result.Known||!result.Idle||result.State!="quiesced"||!result.AllBackendsExited||!result.AppExitConfirmed)
     throw new UserError("桌面程式未確認完整正常結束，登入資料尚未變更。請正常 Quit 或恢復整合後重試。");
   }
   if(quiet){await ConfirmQuietAsync(cancellation).ConfigureAwait(false);return;}
   await Task.Delay(700,cancellation).ConfigureAwait(false);
  }
  throw new UserError("等待桌面工作超過 5 分鐘，已停止自動切換；不會中斷工作。");
 }
 /// <summary>
 /// Inspects again on its own: any session not fully quiesced, or any Desktop process not covered
 /// by a controlled session, fails.
 /// </summary>
 public async Task ConfirmQuietAsync(CancellationToken cancellation){List<DesktopSessionState> last=await InspectAsync(cancellation).ConfigureAwait(false);
  if(last.Any(s=>!s.Known||!s.ControlEnabled||s.State!="quiesced"||!s.AllBackendsExited||!s.AppExitConfirmed))throw new UserError("桌面工作階段尚未確認正常暫停，已取消套用帳號。");
  List<ProcessBlocker> uncovered=FilterOwnedProcesses(inspect(),last);
  if(uncovered.Any(p=>p.Kind=="Desktop"))throw new UserError("偵測到未受控或重新啟動的桌面程序，已取消套用帳號。");
 }
 /// <summary>
 /// Reads snapshots only and sends no pipe requests. Returns true when an owned actor of a not
 /// fully quiesced record is alive, or when any non-host owned actor is alive even after quiesce.
 /// It is also true when an uncovered Desktop, CLI or Unknown process remains. Any failure counts
 /// as running.
 /// </summary>
 public bool CredentialProcessesRunning(){
  try{
   List<DesktopSessionState> sessions=Records();
   foreach(DesktopSessionState record in sessions){
    if((!record.Known||!record.ControlEnabled||record.State!="quiesced"||
     !record.AllBackendsExited||!record.AppExitConfirmed)&&
     record.OwnedActors.Any(DesktopNative.Same))return true;
    if(record.OwnedActors.Any(actor=>!DesktopSessionFiles.IdentityEquals(actor,record.Host)&&DesktopNative.Same(actor)))return true;
   }
   return FilterOwnedProcesses(inspect(),sessions).Any(p=>p.Kind=="Desktop"||p.Kind=="CLI"||p.Kind=="Unknown");
  }catch{return true;}
 }
 /// <summary>
 /// Loops over a copy because the touched set itself is handed to the readiness waiter. Each
 /// session needs a live host and Enabled still true. Restore is skipped when already accepted and
 /// in starting, running or orphaned state; otherwise it is sent as a recovery request with the
 /// bound continuation for a matching session. CancellationToken.None means caller cancellation
 /// never abandons recovery. One session's failure does not stop the others; a single error follows
 /// at the end.
 /// </summary>
 public async Task RestoreAsync(){
  bool blocked=false;
  foreach(string id in touched.ToArray()){
   try{
    DesktopSessionState record=Records().SingleOrDefault(s=>s.SessionId==id);
    if(record==null||!DesktopNative.Same(record.Host))throw new IOException("Desktop recovery host missing.");
    if(!Enabled)throw new IOException("Desktop recovery control revoked.");
    DesktopSessionState current=record;
    if(!record.RecoveryAccepted||(record.State!="starting"&&record.State!="running"&&record.State!="orphaned")){
     var payload=continuationRestore!=null&&continuationRestore.SessionId==record.SessionId?ContinuationPayload(continuationRestore,continuationOperation):null;
     current=await Request(record,"restore",CancellationToken.None,true,payload).ConfigureAwait(false);if(!current.RecoveryAccepted)throw new IOException("Desktop recovery was not accepted.");}
    await DesktopRecoveryReadiness.WaitAsync(touched,id,current.Generation,()=>Enabled,
     async token=>{var fresh=Records().SingleOrDefault(s=>s.SessionId==id);if(fresh==null||!DesktopNative.Same(fresh.Host))throw new IOException("Desktop recovery host changed.");
      return await Request(fresh,"status",token,false).ConfigureAwait(false);},TimeSpan.FromSeconds(120),TimeSpan.FromMilliseconds(400),CancellationToken.None).ConfigureAwait(false);
   }catch{blocked=true;}
  }
  if(blocked)throw new UserError("部分桌面工作階段尚未確認恢復，狀態已保留。請先從 Codex 正常 Quit；若仍為未知狀態，先「停用桌面自動控制」，等程序正常結束後再啟用。未重送聊天訊息。");
 }
 public async Task RestoreDetectedAsync(CancellationToken cancellation){
  // Sessions reported quiesced, prepared or recoveryRequired join any touched earlier, and all are
  // restored together.
  foreach(DesktopSessionState state in await InspectAsync(cancellation).ConfigureAwait(false))if(state.State=="quiesced"||state.State=="prepared"||state.State=="recoveryRequired")touched.Add(state.SessionId);
  await RestoreAsync().ConfigureAwait(false);
 }
 /// <summary>
 /// The installed Codex App package, the one a managed start launches.
 /// </summary>
 public DesktopPackageTarget ResolveStartTarget(){return DesktopPackageTarget.Resolve(DesktopLauncher.InstalledExecutable());}
 DesktopLifecycle lifecycle;
 /// <summary>
 /// What the desktop-control dialog shows, read from the session records of this installation.
 /// </summary>
 public DesktopLifecycle Lifecycle{get{return lifecycle??(lifecycle=new DesktopLifecycle(()=>Records().Where(CurrentInstallation).ToList()));}}
 /// <summary>
 /// The App found running outside management when the window started and asked to quit; a
 /// copy without the caller's handle, which the caller disposes.
 /// </summary>
 DesktopProcessIdentity startupUnmanaged;
 public void RememberStartupUnmanaged(DesktopProcessIdentity unmanaged){
  startupUnmanaged=new DesktopProcessIdentity{Pid=unmanaged.Pid,StartedUtc=unmanaged.StartedUtc,ExecutablePath=unmanaged.ExecutablePath,ParentPid=unmanaged.ParentPid,SessionId=unmanaged.SessionId};
 }
 /// <summary>
 /// The one session of this installation whose host still runs while its App window has exited,
 /// or null.
 /// </summary>
 DesktopSessionState RetiringSession(){
  List<DesktopSessionState> retiring=Records().Where(r=>CurrentInstallation(r)&&r.IsRetiringOwner&&DesktopNative.Same(r.Host)).ToList();
  return retiring.Count==1?retiring[0]:null;
 }
 /// <summary>
 /// UnmanagedApp while the App remembered at startup still runs; otherwise ManagedBackendUnknown
 /// when a session lost its App window while its backend runs on, and None when neither holds.
 /// </summary>
 public DesktopStartupOwnership StartupOwnership{get{
  if(startupUnmanaged!=null&&DesktopNative.Same(startupUnmanaged))return DesktopStartupOwnership.UnmanagedApp;
  return RetiringSession()!=null?DesktopStartupOwnership.ManagedBackendUnknown:DesktopStartupOwnership.None;}}
 /// <summary>
 /// A held handle on the single backend still running for the retiring session (an owned actor
 /// that is neither its host nor its App), or null when there is no such single backend.
 /// </summary>
 public ManagedDesktopHandle ConnectManagedIdentity(){
  DesktopSessionState record=RetiringSession();if(record==null)return null;
  List<DesktopProcessIdentity> backends=record.OwnedActors.Where(a=>!DesktopSessionFiles.IdentityEquals(a,record.Host)&&!DesktopSessionFiles.IdentityEquals(a,record.App)&&DesktopNative.Same(a)).ToList();
  if(backends.Count!=1)return null;
  DesktopProcessIdentity held=DesktopNative.Identity(backends[0].Pid);
  if(held==null)return null;
  if(!DesktopNative.Equal(held,backends[0])){ProcessInspector.DisposeIdentity(held);return null;}
  try{return new ManagedDesktopHandle(held,Process.GetProcessById(held.Pid));}
  catch(ArgumentException){ProcessInspector.DisposeIdentity(held);return null;}
 }
 /// <summary>
 /// Asks the host of the retiring session to end its backends, bounded by timeout. Null when that
 /// was refused or not confirmed in time; a caller cancellation still throws.
 /// </summary>
 public async Task<DesktopShutdownResult> StopAsync(TimeSpan timeout,CancellationToken cancellation){
  List<DesktopSessionState> retiring=(await InspectAsync(cancellation).ConfigureAwait(false)).Where(s=>s.CanRecoverOwnerExit).ToList();
  if(retiring.Count!=1)return null;
  DesktopSessionState record=retiring[0];
  using(CancellationTokenSource bounded=CancellationTokenSource.CreateLinkedTokenSource(cancellation)){
   bounded.CancelAfter(timeout);
   try{await TerminateRetiringBackendsAsync(record,bounded.Token).ConfigureAwait(false);}
   catch(Exception failure) when(failure is UserError||failure is OperationCanceledException){cancellation.ThrowIfCancellationRequested();return null;}
  }
  return new DesktopShutdownResult{Success=true};
 }
}
}
