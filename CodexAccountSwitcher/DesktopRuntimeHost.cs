/*
 * Hosts one desktop session: it checks a launch specification, starts the packaged app with a
 * private environment that points it at a loopback WebSocket relay, and admits only connections
 * from processes descended from that app and absent from the start-up snapshot. Each admitted
 * connection becomes a DesktopBridgeMember held in a shared DesktopSessionTransaction, and its
 * Admission object is the lock that guards the members, the tracked process handles and the
 * session state. Run polls every 500 ms to refresh status, track new descendants and detect owner
 * exit. ServeControl answers one request per connection on a named pipe limited to the current
 * user and the controller executable. Each state change is written to session.json through
 * Persist, and the continuation requests capture, navigate to and prepare one conversation so it
 * survives a relaunch under another login.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CodexAccountSwitcher {
 /// <summary>
 /// Holds open Process handles for every tracked app and relay, so it must be disposed to release
 /// them; disposal also stops the polling loop and the control pipe.
 /// </summary>
 internal sealed class DesktopRuntimeHost:IDisposable{
  /// <summary>
  /// Called with every buffer and count pointer null, so it reads nothing and only reports whether
  /// the pipe is still connected (see the connected probe in ServeControl).
  /// </summary>
  [DllImport("kernel32.dll",SetLastError=true)] static extern bool PeekNamedPipe(IntPtr pipe,IntPtr buffer,uint bytes,IntPtr read,IntPtr available,IntPtr remaining);
  /// <summary>
  /// Gives the process id of whoever opened the control pipe, which AuthorizedClient maps to an
  /// executable path.
  /// </summary>
  [DllImport("kernel32.dll",SetLastError=true)] static extern bool GetNamedPipeClientProcessId(IntPtr pipe,out uint pid);
  /// <summary>
  /// The one budget the member group shares for the normal close of its owned runtimes, counted
  /// from the first commit of a shutdown.
  /// </summary>
  internal static readonly TimeSpan NormalRuntimeShutdownBudget=TimeSpan.FromSeconds(10);
  /// <summary>
  /// Returns a new array on each call, so a caller can change its copy without affecting later
  /// callers.
  /// </summary>
  internal static string[] ManagedBackendArguments(){return new[]{"-c","features.code_mode_host=true","app-server","--stdio","--analytics-default-enabled","-c","plugins.codex-app-tools@openai-bundled.mcp_servers.codex_app.enabled=true"};}
  /// <summary>
  /// Removes the two variables that could point the app at another server or force another CLI,
  /// then sets the CLI path to the relay executable and passes the relay endpoint in its escaped
  /// AbsoluteUri form.
  /// </summary>
  internal static void ConfigureRelayTransport(ProcessStartInfo start,Uri endpoint,string relayExecutable){
   start.EnvironmentVariables.Remove("CODEX_APP_SERVER_WS_URL");
   start.EnvironmentVariables.Remove("CODEX_APP_SERVER_FORCE_CLI");
   start.EnvironmentVariables["CAS_DESKTOP_RELAY_ENDPOINT"]=endpoint.AbsoluteUri;
   start.EnvironmentVariables["CODEX_CLI_PATH"]=relayExecutable;
  }
  /// <summary>
  /// Builds the managed backend environment from the verified package: the resources directory is
  /// the CLI's own directory and node.exe must sit under cua_node\bin there. A null pipe path is
  /// allowed and passed through as a null value, while a non-null one is run through
  /// AppToolsPipeName only for its check, with the result discarded. A missing target or CLI throws
  /// IOException.
  /// </summary>
  internal static Dictionary<string,string> ManagedBackendEnvironment(DesktopPackageTarget target,string appToolsPipePath){
   if(target==null||String.IsNullOrWhiteSpace(target.CliExecutable))throw new IOException("The managed backend package is unavailable.");
   if(appToolsPipePath!=null)DesktopNative.AppToolsPipeName(appToolsPipePath);
   // Example: a CLI at D:\pkg\res\cli.exe gives resources D:\pkg\res and node
   // D:\pkg\res\cua_node\bin\node.exe.
   string codex=Path.GetFullPath(target.CliExecutable),resources=Path.GetDirectoryName(codex);
   string node=Path.Combine(resources,"cua_node","bin","node.exe");
   // Both the file and its directory are checked, so neither can resolve through a reparse point;
   // an absent file fails the same way.
   foreach(string file in new[]{codex,node}){
    ManagedBridge.EnsureNoReparsePoint(Path.GetDirectoryName(file));
    if(!File.Exists(file)||(File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)throw new IOException("A verified bundled backend runtime is unavailable.");
   }
   return new Dictionary<string,string>{
    {"CODEX_APP_TOOLS_PIPE_PATH",appToolsPipePath},
    {"CODEX_MCP_NODE_PATH",node},
    {"CODEX_BROWSER_USE_NODE_PATH",node},
    {"CODEX_ELECTRON_RESOURCES_PATH",resources},
    {"CODEX_CLI_PATH",codex},
    {"CODEX_INTERNAL_ORIGINATOR_OVERRIDE","Codex Desktop"}};
  }
  /// <summary>
  /// Accepts only the relay's first line, a JSON object with exactly three keys: type
  /// switcherDesktopRelay, version 1 and appToolsPipePath as a string or null. The byte count uses
  /// a throwing UTF-8 encoder, so a malformed surrogate fails as well as anything over 2048 bytes.
  /// The returned path is null when the relay offers no App tools pipe.
  /// </summary>
  internal static string ParseRelayGreeting(string line){
   if(line==null||new UTF8Encoding(false,true).GetByteCount(line)>2048)throw new IOException("Invalid managed desktop relay greeting.");
   var parsed=new JavaScriptSerializer{MaxJsonLength=2048,RecursionLimit=4}.Deserialize<Dictionary<string,object>>(line);
   object value;
   // JavaScriptSerializer turns a plain integer into a boxed int, so version 1 matches while 1.0,
   // which becomes a decimal, or "1" does not. A fourth key, a missing key or a non-string path
   // all fail.
   if(parsed==null||parsed.Count!=3||!parsed.ContainsKey("type")||!parsed.ContainsKey("version")||!parsed.TryGetValue("appToolsPipePath",out value)||!Object.Equals(parsed["type"],"switcherDesktopRelay")||!Object.Equals(parsed["version"],1)||(value!=null&&!(value is string)))throw new IOException("Invalid managed desktop relay greeting.");
   if(value!=null)DesktopNative.AppToolsPipeName((string)value);
   return (string)value;
  }
  /// <summary>
  /// A conversation whose frontend config lists any enabled App tools may move only to a backend
  /// with a verified App broker. A missing config map, a missing key or a value that is not a list
  /// counts as no tools, so no broker is needed.
  /// </summary>
  internal static void RequireContinuationBroker(string frontendContextJson,bool hasVerifiedAppBroker){
   string context=ContinuationAdmission.ValidateFrontendContextJson(frontendContextJson);
   var root=Json.Map(Json.Object(context),"config");
   object enabledTools;
   var tools=root!=null&&root.TryGetValue("plugins.codex-app-tools@openai-bundled.mcp_servers.codex_app.enabled_tools",out enabledTools)?enabledTools as System.Collections.IList:null;
   if(tools!=null&&tools.Count>0&&!hasVerifiedAppBroker)throw new IOException("The conversation requires a verified managed App broker.");
  }
  /// <summary>
  /// The id must match exactly and the email must match by ordinal, case-sensitive comparison; a
  /// null account or an empty expected id or email always rejects.
  /// </summary>
  internal static void RequireContinuationTarget(Account account,string expectedId,string expectedEmail){
   if(account==null||String.IsNullOrEmpty(expectedId)||String.IsNullOrWhiteSpace(expectedEmail)||account.Id!=expectedId||!String.Equals(account.Email,expectedEmail,StringComparison.Ordinal))throw new IOException("The restored login identity differs from the target.");
  }
  /// <summary>
  /// Checks the whole launch specification before a host is built: protocol 1, a 32-hex-digit
  /// session id (Guid format N), launch.json sitting directly in a session directory named after
  /// that id, and a non-empty authorization generation. It then ties the host, controller and relay
  /// executables to this install, the configuration file to the session's parent tree, and the
  /// package identity to the resolved app. Any mismatch throws IOException.
  /// </summary>
  internal static void ValidateSpecification(DesktopHostSpecification value,string path){
   Guid parsed;
   if(value==null||value.ProtocolVersion!=1||!Guid.TryParseExact(value.SessionId,"N",out parsed)||DesktopSessionFiles.Canonical(Path.GetDirectoryName(path))!=DesktopSessionFiles.Canonical(value.Directory)||Path.GetFileName(value.Directory)!=value.SessionId||Path.GetFileName(path)!="launch.json"||String.IsNullOrEmpty(value.AuthorizationGeneration))throw new IOException("Invalid desktop launch specification.");
   DesktopSessionFiles.VerifyPrivate(value.Directory,false);
   string expected;
   // The running module's path anchors the install; the controller must sit beside it and carry
   // one of the two accepted file names.
   using(var self=Process.GetCurrentProcess())expected=self.MainModule.FileName;
   if(!String.Equals(Path.GetFullPath(value.HostExecutable),expected,StringComparison.OrdinalIgnoreCase)||!String.Equals(Path.GetDirectoryName(Path.GetFullPath(value.ControllerExecutable)),Path.GetDirectoryName(expected),StringComparison.OrdinalIgnoreCase)||(Path.GetFileName(value.ControllerExecutable)!="CodexRoster.exe"&&Path.GetFileName(value.ControllerExecutable)!="CodexAccountSwitcher.exe"||!File.Exists(value.ControllerExecutable)))throw new IOException("Desktop controller installation changed.");
   ManagedBridge.EnsureNoReparsePoint(Path.GetDirectoryName(value.ControllerExecutable));
   string relay=Path.Combine(Path.GetDirectoryName(expected),"DesktopAppRelay.exe");
   if(!File.Exists(relay)||(File.GetAttributes(relay)&FileAttributes.ReparsePoint)!=0)throw new IOException("The desktop App relay is unavailable.");
   // For a session directory R\S\<id> the expected configuration file is R\config.json, two levels
   // above the session.
   string config=Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(value.Directory)),"config.json");
   if(!String.Equals(Path.GetFullPath(value.ConfigurationPath),Path.GetFullPath(config),StringComparison.OrdinalIgnoreCase))throw new IOException("Desktop configuration path changed.");
   var authorized=DesktopSessionFiles.ReadConfiguration(value.ConfigurationPath);
   if(!ConfigurationAuthorizes(authorized,value))throw new IOException("Desktop authorization or local Work policy changed.");
   var verified=DesktopPackageTarget.Resolve(value.AppExecutable);
   // The local-work CLI override in this host's own environment is checked against the freshly
   // resolved CLI before the package identity is compared.
   DesktopSessionFiles.ValidateLocalWorkCliOverride(Environment.GetEnvironmentVariable("CODEX_TPP_LOCAL_EXECUTOR_CLI_PATH"),verified.CliExecutable,value.BlockLocalWork);
   if(verified.PackageFullName!=value.PackageFullName||verified.PackageFamilyName!=value.PackageFamilyName||verified.AppId!=value.AppId)throw new IOException("Desktop package changed.");
   if(value.BlockLocalWork)DesktopLocalWorkPolicy.ValidateTarget(verified);
   // The bootstrap host recorded in the specification must still match the host executable and the
   // current process's Windows session id.
   using(var current=Process.GetCurrentProcess())if(!DesktopSessionFiles.ValidBootstrap(value.BootstrapHost,value.HostExecutable,current.SessionId))throw new IOException("Desktop bootstrap identity changed.");
   foreach(string root in new[]{value.UiProfile,value.SqliteHome})if(!String.IsNullOrEmpty(root)&&!Path.IsPathRooted(root))throw new IOException("Desktop data location is not absolute.");
   // A fixture run must keep its profile exactly at <session>\fixture-profile and its home
   // strictly inside the session directory. The separator appended before StartsWith stops a
   // sibling such as <session>x from passing as a child.
   if(!String.IsNullOrEmpty(value.FixtureProfileRoot)){
    if(!String.Equals(DesktopSessionFiles.Canonical(value.FixtureProfileRoot),DesktopSessionFiles.Canonical(Path.Combine(value.Directory,"fixture-profile")),StringComparison.OrdinalIgnoreCase))throw new IOException("Fixture profile must be private to the session.");
    DesktopSessionFiles.VerifyPrivate(value.FixtureProfileRoot,false);
    if(!DesktopSessionFiles.Canonical(value.Home).StartsWith(DesktopSessionFiles.Canonical(value.Directory)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Fixture home must be private to the session.");
    DesktopSessionFiles.VerifyPrivate(value.Home,false);
    Uri proxy;
    if(!String.IsNullOrEmpty(value.FixtureProxyUri)&&(!Uri.TryCreate(value.FixtureProxyUri,UriKind.Absolute,out proxy)||proxy.Scheme!="http"||proxy.Host!="127.0.0.1"||proxy.Port<1024||proxy.UserInfo.Length!=0||proxy.Query.Length!=0||proxy.Fragment.Length!=0||proxy.AbsolutePath!="/"))throw new IOException("Fixture proxy must be a local rejection server.");
   }else if(!String.IsNullOrEmpty(value.FixtureProxyUri)){
    // A proxy is only honoured together with a private fixture profile.
    throw new IOException("Fixture proxy requires an explicit private fixture profile.");
   }
  }

  /// <summary>
  /// baseline is the process snapshot taken at construction, so anything already running then is
  /// never adopted. catalog is the session.json path that Persist rewrites, and pipeName names the
  /// control pipe.
  /// </summary>
  readonly DesktopHostSpecification spec;readonly DesktopPackageTarget target;readonly List<DesktopProcessIdentity> baseline;readonly DesktopProcessIdentity identity;readonly Func<List<ProcessBlocker>> inspectAtStart;readonly string catalog,pipeName;
  /// <summary>
  /// members keeps retired entries as well, which is why admission caps the total at 128 while
  /// allowing at most 16 live members.
  /// </summary>
  readonly DesktopSessionTransaction transaction=new DesktopSessionTransaction();readonly List<DesktopBridgeMember> members=new List<DesktopBridgeMember>();DesktopWebSocketServer server;
  /// <summary>
  /// Handles are keyed by Key (pid and start time). An open handle keeps HasExited and ExitCode
  /// readable after the app exits, which ShutdownApp and OwnedAppGone rely on.
  /// </summary>
  readonly List<DesktopProcessIdentity> appRoots=new List<DesktopProcessIdentity>();readonly Dictionary<string,Process> appHandles=new Dictionary<string,Process>();
  readonly List<DesktopProcessIdentity> relayRoots=new List<DesktopProcessIdentity>();readonly Dictionary<string,Process> relayHandles=new Dictionary<string,Process>();
  /// <summary>
  /// initialApp is the process returned by Process.Start; app is the primary app identity, which
  /// Connected may replace once the old one is gone. metadataHealthy holds the result of the last
  /// member status sweep.
  /// </summary>
  Process initialApp;DesktopProcessIdentity app;NamedPipeServerStream listening;readonly CancellationTokenSource stopping=new CancellationTokenSource();bool disposed,recoveryAccepted,metadataHealthy=true;
  /// <summary>
  /// Both are written under the Admission lock but read without it, by Run for ownerExitCleanup and
  /// by the quiesce handler for appliedBlockLocalWork.
  /// </summary>
  volatile bool ownerExitCleanup;volatile bool appliedBlockLocalWork;
  readonly DesktopContinuationNavigationClaims navigationClaims=new DesktopContinuationNavigationClaims(null);
  /// <summary>
  /// Remembers up to 32 released checkpoint and operation pairs, so a repeated release returns
  /// alreadyReleased instead of failing.
  /// </summary>
  readonly DesktopContinuationRetirements retiredContinuations=new DesktopContinuationRetirements(32);
  /// <summary>
  /// lastReason is the fallback reason in snapshots, used only when the transaction has no reason
  /// of its own.
  /// </summary>
  string lastReason;
  /// <summary>
  /// continuationCheckpoint is set by a successful capture and cleared by release or by a restore
  /// without a continuation.
  /// </summary>
  DesktopContinuationCheckpoint continuationCheckpoint;
  /// <summary>
  /// Set only by Restore; together with the checkpoint it makes the next launch open that thread
  /// and build a ContinuationAdmission.
  /// </summary>
  string continuationOperationId;
  ContinuationAdmission continuationAdmission;
  /// <summary>
  /// The member that answered capture; continuationStopped must be sent to this same backend.
  /// </summary>
  DesktopBridgeMember continuationSourceMember;
  /// <summary>
  /// The production path inspects real processes at start; the fixture constructor substitutes a
  /// guard and demands a fixture profile.
  /// </summary>
  internal DesktopRuntimeHost(DesktopHostSpecification spec):this(spec,ProcessInspector.Inspect,false){}
  internal DesktopRuntimeHost(DesktopHostSpecification spec,Func<List<ProcessBlocker>> fixtureGuard):this(spec,fixtureGuard,true){}
  /// <summary>
  /// An existing session.json means this session already ran, so construction refuses to replay it.
  /// The host binds its own identity, takes the baseline snapshot and wires the transaction
  /// callbacks back into this object. The server does not exist yet at this point, hence the null
  /// checks in Freeze and Unfreeze.
  /// </summary>
  DesktopRuntimeHost(DesktopHostSpecification spec,Func<List<ProcessBlocker>> inspector,bool fixture){
   if(inspector==null||(fixture&&String.IsNullOrEmpty(spec.FixtureProfileRoot)))throw new IOException("Explicit private fixture configuration required.");
   inspectAtStart=inspector;this.spec=spec;target=DesktopPackageTarget.Resolve(spec.AppExecutable);
   catalog=Path.Combine(spec.Directory,"session.json");
   if(File.Exists(catalog))throw new IOException("Existing desktop transaction must not be replayed.");
   identity=DesktopNative.Identity(Process.GetCurrentProcess().Id);if(identity==null)throw new IOException("Unable to bind desktop host identity.");
   baseline=DesktopNative.Snapshot();pipeName="CodexAccountSwitcher.desktop."+spec.SessionId;
   transaction.Enabled=Enabled;transaction.AppGone=ConfirmedAppGone;transaction.Shutdown=ShutdownApp;
   transaction.Freeze=delegate{if(server!=null)server.Freeze();};transaction.Unfreeze=delegate{if(server!=null)server.Unfreeze();};
   transaction.Persist=Persist;
  }
  /// <summary>
  /// The launch check: runtime control must be authorized and the local-work block flag must equal
  /// the one the specification was written with.
  /// </summary>
  internal static bool ConfigurationAuthorizes(DesktopIntegrationConfiguration config,DesktopHostSpecification value){
   return RuntimeControlAuthorized(config,value)&&config.BlockLocalWork==value.BlockLocalWork;
  }
  /// <summary>
  /// Used for ongoing control. A later change to BlockLocalWork alone does not revoke control;
  /// Snapshot reports it as localWorkPolicyChanged instead.
  /// </summary>
  internal static bool RuntimeControlAuthorized(DesktopIntegrationConfiguration config,DesktopHostSpecification value){
   // Requires protocol 1, enabled with control requested, a non-empty generation equal on both
   // sides, and the same canonical home compared without regard to case.
   return config!=null&&value!=null&&config.ProtocolVersion==1&&config.Enabled&&config.ResolveControlRequested()&&!String.IsNullOrEmpty(value.AuthorizationGeneration)&&config.AuthorizationGeneration==value.AuthorizationGeneration&&String.Equals(DesktopSessionFiles.Canonical(config.Home),DesktopSessionFiles.Canonical(value.Home),StringComparison.OrdinalIgnoreCase);
  }
  /// <summary>
  /// Checks any override already present in the child environment. When local work is blocked, or
  /// an explicit override exists, it leaves the environment as it is. Otherwise it pins the
  /// variable to the full path of the verified CLI, which must be rooted.
  /// </summary>
  internal static void ConfigureIndependentLocalWorkCli(ProcessStartInfo start,string verifiedCliExecutable,bool blockLocalWork){
   if(start==null)throw new ArgumentNullException("start");
   string explicitOverride=start.EnvironmentVariables["CODEX_TPP_LOCAL_EXECUTOR_CLI_PATH"];
   DesktopSessionFiles.ValidateLocalWorkCliOverride(explicitOverride,verifiedCliExecutable,blockLocalWork);
   if(blockLocalWork||!String.IsNullOrWhiteSpace(explicitOverride))return;
   if(String.IsNullOrWhiteSpace(verifiedCliExecutable)||!Path.IsPathRooted(verifiedCliExecutable))throw new IOException("Verified Local Work CLI is unavailable.");
   start.EnvironmentVariables["CODEX_TPP_LOCAL_EXECUTOR_CLI_PATH"]=Path.GetFullPath(verifiedCliExecutable);
  }
  /// <summary>
  /// Accepts a command only when it is a fully qualified path that resolves to the verified app
  /// executable and the primary app is still the same process running that executable. Any
  /// exception during path handling yields false.
  /// </summary>
  internal static bool VerifyDisabledAppCommand(string command,DesktopProcessIdentity primaryApp,string verifiedAppExecutable){
   try{
    if(primaryApp==null||!DesktopNative.Same(primaryApp)||String.IsNullOrWhiteSpace(command)||command.Length>4096||command.Any(Char.IsControl)||!Path.IsPathRooted(command)||!String.Equals(primaryApp.ExecutablePath,verifiedAppExecutable,StringComparison.OrdinalIgnoreCase))return false;
    // Example roots: C:\x.exe has root C:\ of length 3 and passes; the drive-relative C:x.exe has
    // root C:, which ends with a colon, and \x.exe has root \ of length 1, so both are refused.
    string root=Path.GetPathRoot(command);if(String.IsNullOrEmpty(root)||root.Length<3||root.EndsWith(":",StringComparison.Ordinal))return false;
    return String.Equals(Path.GetFullPath(command),Path.GetFullPath(verifiedAppExecutable),StringComparison.OrdinalIgnoreCase);
   }catch{return false;}
  }
  /// <summary>
  /// Any read or parse failure, or a configuration that no longer authorizes runtime control,
  /// yields null; Enabled and Snapshot treat null as revoked.
  /// </summary>
  DesktopIntegrationConfiguration ReadAuthorizedConfiguration(){
   try{
    var configuration=DesktopSessionFiles.ReadConfiguration(spec.ConfigurationPath);
    return RuntimeControlAuthorized(configuration,spec)?configuration:null;
   }catch{return null;}
  }
  bool Enabled(){return ReadAuthorizedConfiguration()!=null;}
  /// <summary>
  /// Pairing the pid with the start time gives a reused pid a different key, so a new process never
  /// inherits an old entry.
  /// </summary>
  string Key(DesktopProcessIdentity value){return value.Pid+":"+value.StartedUtc;}
  /// <summary>
  /// Idempotent: an identity that is already tracked returns true. Reading process.Handle opens the
  /// OS handle first, and only then are the identity and the round-trip start time checked again,
  /// so the kept handle belongs to the verified process; on a mismatch it is disposed and false is
  /// returned.
  /// </summary>
  bool TrackApp(DesktopProcessIdentity value){
   if(value==null||!DesktopNative.Same(value))return false;
   string key=Key(value);if(appHandles.ContainsKey(key))return true;
   try{var process=Process.GetProcessById(value.Pid);var handle=process.Handle;
    if(!DesktopNative.Same(value)||process.StartTime.ToUniversalTime().ToString("o")!=value.StartedUtc){process.Dispose();return false;}
    appHandles.Add(key,process);appRoots.Add(value);return true;
   }catch{return false;}
  }
  string RelayExecutable{get{return Path.Combine(Path.GetDirectoryName(spec.HostExecutable),"DesktopAppRelay.exe");}}
  /// <summary>
  /// Beyond the checks TrackApp makes, a relay must run the relay executable beside the host, must
  /// not appear in the baseline, and must descend from an already tracked app root.
  /// </summary>
  bool TrackRelay(DesktopProcessIdentity value){
   if(value==null||!String.Equals(value.ExecutablePath,RelayExecutable,StringComparison.OrdinalIgnoreCase)||!DesktopNative.Same(value))return false;
   string key=Key(value);if(relayHandles.ContainsKey(key))return true;
   if(baseline.Any(p=>DesktopSessionFiles.IdentityEquals(p,value))||!appRoots.Any(root=>DesktopNative.IsDescendant(value,root)))return false;
   try{var process=Process.GetProcessById(value.Pid);var handle=process.Handle;
    if(!DesktopNative.Same(value)||process.StartTime.ToUniversalTime().ToString("o")!=value.StartedUtc){process.Dispose();return false;}
    relayHandles.Add(key,process);relayRoots.Add(value);return true;
   }catch{return false;}
  }

  /// <summary>
  /// WebSocket admission callback, also called again from Connected; Monitor locks are reentrant,
  /// so that nesting is allowed. The peer pid must resolve to the app or relay executable with the
  /// claimed start time, must be absent from the baseline, and must be a tracked root or one of its
  /// descendants. An accepted peer is tracked before true is returned.
  /// </summary>
  bool Authorize(DesktopWebSocketPeer peer){
   lock(transaction.Admission){
    if(disposed||transaction.Frozen||members.Where(m=>!m.Retired).Count()>=16||members.Count>=128||app==null)return false;
    var actual=DesktopNative.Identity(peer.Pid);
    bool isApp=actual!=null&&String.Equals(actual.ExecutablePath,target.AppExecutable,StringComparison.OrdinalIgnoreCase);
    bool isRelay=actual!=null&&String.Equals(actual.ExecutablePath,RelayExecutable,StringComparison.OrdinalIgnoreCase);
    if(actual==null||actual.StartedUtc!=peer.StartedUtc||(!isApp&&!isRelay)||baseline.Any(b=>DesktopSessionFiles.IdentityEquals(b,actual))||!appRoots.Any(root=>DesktopSessionFiles.IdentityEquals(actual,root)||DesktopNative.IsDescendant(actual,root)))return false;
    return isApp?TrackApp(actual):TrackRelay(actual);
   }
  }
  /// <summary>
  /// Admits a connection in three steps: authorize and track under the lock, read and check the
  /// relay greeting without it, then check ownership again and admit under the lock. After that it
  /// forwards traffic until the socket ends.
  /// </summary>
  void Connected(DesktopWebSocketConnection connection){
   DesktopBridgeMember member=null;DesktopProcessIdentity primaryApp;
   lock(transaction.Admission){
    if(transaction.Frozen||members.Where(m=>!m.Retired).Count()>=16||members.Count>=128||!Authorize(connection.Peer)){connection.Close(1013,"Previous owned backend is not safely retired.");connection.Dispose();return;}
    var actual=DesktopNative.Identity(connection.Peer.Pid);bool wasApp=actual!=null&&String.Equals(actual.ExecutablePath,target.AppExecutable,StringComparison.OrdinalIgnoreCase);
    if(actual==null||!(wasApp?TrackApp(actual):TrackRelay(actual))){connection.Close(1008,"Owned App identity changed.");connection.Dispose();return;}
    // The primary app moves to a newly connected app process only when there is no current one or
    // the current one is no longer the same process.
    if(wasApp&&(app==null||!DesktopNative.Same(app)))app=actual;
    primaryApp=app;
   }
   // The greeting is intentionally read outside the transaction admission lock.
   DesktopProcessIdentity managedRelayApp=null;
   string appToolsPipePath;
   try{
    using(var greetingCancellation=CancellationTokenSource.CreateLinkedTokenSource(stopping.Token)){
     // The greeting must arrive within 3000 ms, and stopping the host cancels the wait as well.
     greetingCancellation.CancelAfter(3000);
     appToolsPipePath=ParseRelayGreeting(connection.ReadText(greetingCancellation.Token));
    }
    if(appToolsPipePath!=null)managedRelayApp=DesktopNative.VerifyAppToolsPipe(appToolsPipePath,primaryApp,target.AppExecutable,2000);
   }catch{
    try{connection.Close(1008,"Managed desktop relay greeting could not be verified.");}catch{}
    connection.Dispose();return;
   }
   lock(transaction.Admission){
    // Everything checked before the unlocked greeting read is checked again, because the primary
    // app or the member set may have changed in the meantime; the app that serves the broker pipe
    // is also tracked.
    if(!transaction.CanAdmitMember()||!Authorize(connection.Peer)||!DesktopNative.Same(primaryApp)||!DesktopSessionFiles.IdentityEquals(app,primaryApp)||(managedRelayApp!=null&&!DesktopNative.Same(managedRelayApp))||(managedRelayApp!=null&&!TrackApp(managedRelayApp))){connection.Close(1008,"Managed App ownership changed during relay greeting.");connection.Dispose();return;}
    // Members are numbered as the next generation, and receive the current launch's continuation
    // admission along with a command checker bound to the primary app captured above.
    member=new DesktopBridgeMember(spec,target,connection,transaction.Generation+1,null,continuationAdmission,command=>VerifyDisabledAppCommand(command,primaryApp,target.AppExecutable),appToolsPipePath){
     HasVerifiedAppBroker=managedRelayApp!=null};
    // If the transaction refuses the member, its feed is ended and the socket dropped, and it
    // never enters members.
    if(!transaction.Admit(member)){member.Feed.End();connection.Dispose();return;}
    members.Add(member);
    // Any new member clears every continuation owner flag, including its own, so ownership must be
    // proved again by continuationPrepare.
    foreach(var existing in members)existing.ContinuationOwner=false;
    Persist();
   }
   try{
    // A read or parse failure ends the loop and records desktopTransportDisconnected; a null read
    // is a clean close.
    while(!stopping.IsCancellationRequested){
     string text=connection.ReadText(stopping.Token);if(text==null)break;var message=ManagedBridge.Parse(text);
     if(message==null)throw new IOException("Invalid desktop protocol.");
     string method=DesktopSessionFiles.Text(message,"method");
     // Messages without a method are responses and are forwarded without admission. Requests must
     // pass EnterFrontendAdmission, and while frozen those with an id get error -32070.
     if(method==null)member.Forward(text);
     else if(EnterFrontendAdmission(transaction,message,id=>connection.SendText(ManagedBridge.Encode(new{id,error=new{code=-32070,message="Desktop account switch admission is frozen."}}),stopping.Token))){
      // EnterFrontendAdmission returned while holding the Admission lock, and the finally below
      // releases it, so a forwarded request never overlaps a freeze.
      try{
       // A frontend resuming the captured thread on a backend that is not the owner clears all
       // owner flags, so ownership has to be proved again.
       if(continuationAdmission!=null&&continuationAdmission.IsArmed&&method=="thread/resume"&&continuationCheckpoint!=null&&DesktopSessionFiles.Text(Json.Map(message,"params"),"threadId")==continuationCheckpoint.ThreadId&&!member.ContinuationOwner){
        foreach(var item in members)item.ContinuationOwner=false;
       }
       member.Forward(text);
      }finally{Monitor.Exit(transaction.Admission);}
     }
    }
   }catch{lastReason="desktopTransportDisconnected";}
   finally{
    // A member that disconnects during owner-exit cleanup is not reported to the transaction, so
    // the cleanup keeps its stage.
    lock(transaction.Admission){
     member.MarkDisconnected();
     if(!ownerExitCleanup)transaction.NoteDisconnectedMember(member);
     Persist();
    }
   }
  }
  /// <summary>
  /// Restore calls this while already holding the lock, which the reentrant Monitor allows.
  /// </summary>
  void StartListenerAndApp(){
   lock(transaction.Admission)
    StartListenerAndAppLocked();
  }
  /// <summary>
  /// Rereads the configuration: the first launch needs full ConfigurationAuthorizes, while a
  /// relaunch needs only runtime control. The captured BlockLocalWork value drives both policy
  /// calls and becomes appliedBlockLocalWork.
  /// </summary>
  void StartListenerAndAppLocked(){
   var configuration=DesktopSessionFiles.ReadConfiguration(spec.ConfigurationPath);
   if(!RuntimeControlAuthorized(configuration,spec)||(initialApp==null&&!ConfigurationAuthorizes(configuration,spec)))throw new IOException("Desktop launch authorization changed.");
   bool blockLocalWork=configuration.BlockLocalWork;
   continuationSourceMember=null;
   // An admission exists only when a checkpoint was captured and a restore assigned an operation
   // id, meaning this launch continues that thread.
   continuationAdmission=continuationCheckpoint==null||continuationOperationId==null?null:new ContinuationAdmission(continuationCheckpoint.ThreadId,continuationOperationId,continuationCheckpoint.Model,continuationCheckpoint.Effort,continuationCheckpoint.PermissionsJson,continuationCheckpoint.Cwd,continuationCheckpoint.ModelProvider,continuationCheckpoint.RuntimeWorkspaceRoots,continuationCheckpoint.RolloutPath,continuationCheckpoint.FrontendContextJson,command=>VerifyDisabledAppCommand(command,app,target.AppExecutable));
   // 32 random bytes give 44 Base64 characters with one padding sign; trimming it and swapping +
   // and / gives a 43-character URL-safe credential for the server.
   byte[] random=new byte[32];using(var rng=RandomNumberGenerator.Create())rng.GetBytes(random);string credential=Convert.ToBase64String(random).TrimEnd('=').Replace('+','-').Replace('/','_');
   server=new DesktopWebSocketServer(credential,Authorize,Connected);server.Start();
   var start=new ProcessStartInfo(target.AppExecutable){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(target.AppExecutable)};
   // Strips ephemeral variables from the child environment, and in fixture runs every CODEX_,
   // OPENAI_, OTEL_ and ELECTRON_ variable, before the session values are set.
   foreach(string key in start.EnvironmentVariables.Keys.Cast<string>().ToArray())if(DesktopSessionFiles.EphemeralEnvironment(key)||(!String.IsNullOrEmpty(spec.FixtureProfileRoot)&&(key.StartsWith("CODEX_",StringComparison.OrdinalIgnoreCase)||key.StartsWith("OPENAI_",StringComparison.OrdinalIgnoreCase)||key.StartsWith("OTEL_",StringComparison.OrdinalIgnoreCase)||key.StartsWith("ELECTRON_",StringComparison.OrdinalIgnoreCase))))start.EnvironmentVariables.Remove(key);
   start.EnvironmentVariables["CODEX_HOME"]=Path.GetFullPath(spec.Home);
   ConfigureRelayTransport(start,server.Endpoint,RelayExecutable);
   start.EnvironmentVariables["CAS_DESKTOP_RELAY_APP_EXE"]=target.AppExecutable;start.EnvironmentVariables["CAS_DESKTOP_RELAY_HOST_EXE"]=spec.HostExecutable;
   // Hands the relay the host's pid, start time and session directory, so it can identify its
   // host.
   start.EnvironmentVariables["CAS_DESKTOP_RELAY_HOST_PID"]=identity.Pid.ToString(CultureInfo.InvariantCulture);start.EnvironmentVariables["CAS_DESKTOP_RELAY_HOST_STARTED_UTC"]=identity.StartedUtc;start.EnvironmentVariables["CAS_DESKTOP_RELAY_SESSION_DIRECTORY"]=spec.Directory;
   DesktopLocalWorkPolicy.Configure(start,target,spec.Directory,blockLocalWork);
   ConfigureIndependentLocalWorkCli(start,target.CliExecutable,blockLocalWork);
   // An empty profile or SQLite home removes any inherited value, so the app never falls back to
   // another session's data.
   if(!String.IsNullOrEmpty(spec.UiProfile))start.EnvironmentVariables["CODEX_ELECTRON_USER_DATA_PATH"]=spec.UiProfile;else start.EnvironmentVariables.Remove("CODEX_ELECTRON_USER_DATA_PATH");
   if(!String.IsNullOrEmpty(spec.SqliteHome))start.EnvironmentVariables["CODEX_SQLITE_HOME"]=spec.SqliteHome;else start.EnvironmentVariables.Remove("CODEX_SQLITE_HOME");
   if(!String.IsNullOrEmpty(spec.FixtureProfileRoot)){
    string profile=spec.FixtureProfileRoot;
    // The fixture profile gets private roaming, local, ui, sqlite and temp directories, and every
    // home-related variable is pointed inside it.
    foreach(var relative in new[]{"AppData\\Roaming","AppData\\Local","ui","sqlite","temp"})DesktopSessionFiles.CreatePrivate(Path.Combine(profile,relative));
    start.EnvironmentVariables["USERPROFILE"]=profile;start.EnvironmentVariables["HOME"]=profile;
    start.EnvironmentVariables["APPDATA"]=Path.Combine(profile,"AppData","Roaming");start.EnvironmentVariables["LOCALAPPDATA"]=Path.Combine(profile,"AppData","Local");
    // Example: profile D:\s\abc\fixture-profile gives HOMEDRIVE D: and HOMEPATH
    // \s\abc\fixture-profile, because the substring starts one character before the root ends so
    // it keeps the leading backslash.
    start.EnvironmentVariables["HOMEDRIVE"]=Path.GetPathRoot(profile).TrimEnd('\\');start.EnvironmentVariables["HOMEPATH"]=profile.Substring(Path.GetPathRoot(profile).Length-1);
    start.EnvironmentVariables["TEMP"]=Path.Combine(profile,"temp");start.EnvironmentVariables["TMP"]=Path.Combine(profile,"temp");
    start.EnvironmentVariables["CODEX_ELECTRON_USER_DATA_PATH"]=Path.Combine(profile,"ui");start.EnvironmentVariables["CODEX_SQLITE_HOME"]=Path.Combine(profile,"sqlite");
    start.Arguments="--user-data-dir="+ManagedBridge.QuoteArgument(Path.Combine(profile,"ui"));
    if(!String.IsNullOrEmpty(spec.FixtureProxyUri)){
     // NO_PROXY keeps the loopback WebSocket relay from being redirected.
     start.Arguments+=" --proxy-server="+ManagedBridge.QuoteArgument(spec.FixtureProxyUri);
     foreach(var key in new[]{"HTTP_PROXY","HTTPS_PROXY","ALL_PROXY"})start.EnvironmentVariables[key]=spec.FixtureProxyUri;
     start.EnvironmentVariables["NO_PROXY"]="127.0.0.1,localhost";
    }
   }
   // A continuing launch appends the thread's deep link, quoted and preceded by a space even when
   // there were no other arguments.
   if(continuationCheckpoint!=null&&continuationOperationId!=null)start.Arguments=(start.Arguments??"")+" "+ManagedBridge.QuoteArgument("codex://threads/"+continuationCheckpoint.ThreadId);
   // The same cleanup and values are applied to this host's own environment, so anything it starts
   // later without an explicit environment sees the same home, profile and proxy settings.
   foreach(string key in Environment.GetEnvironmentVariables().Keys.Cast<string>().ToArray())if(DesktopSessionFiles.EphemeralEnvironment(key)||(!String.IsNullOrEmpty(spec.FixtureProfileRoot)&&(key.StartsWith("CODEX_",StringComparison.OrdinalIgnoreCase)||key.StartsWith("OPENAI_",StringComparison.OrdinalIgnoreCase)||key.StartsWith("OTEL_",StringComparison.OrdinalIgnoreCase)||key.StartsWith("ELECTRON_",StringComparison.OrdinalIgnoreCase))))Environment.SetEnvironmentVariable(key,null);
   Environment.SetEnvironmentVariable("CODEX_HOME",Path.GetFullPath(spec.Home));Environment.SetEnvironmentVariable("CODEX_APP_SERVER_WS_URL",null);
   Environment.SetEnvironmentVariable("CODEX_APP_SERVER_FORCE_CLI",null);
   Environment.SetEnvironmentVariable("CODEX_ELECTRON_USER_DATA_PATH",spec.UiProfile);Environment.SetEnvironmentVariable("CODEX_SQLITE_HOME",spec.SqliteHome);
   if(!String.IsNullOrEmpty(spec.FixtureProfileRoot))foreach(var key in new[]{"USERPROFILE","HOME","APPDATA","LOCALAPPDATA","HOMEDRIVE","HOMEPATH","TEMP","TMP","CODEX_ELECTRON_USER_DATA_PATH","CODEX_SQLITE_HOME"})Environment.SetEnvironmentVariable(key,start.EnvironmentVariables[key]);
   if(!String.IsNullOrEmpty(spec.FixtureProxyUri))foreach(var key in new[]{"HTTP_PROXY","HTTPS_PROXY","ALL_PROXY","NO_PROXY"})Environment.SetEnvironmentVariable(key,start.EnvironmentVariables[key]);
   // If the identity cannot be bound and tracked right after start, the launch fails instead of
   // running an app the host does not own.
   initialApp=Process.Start(start);app=DesktopNative.Identity(initialApp.Id);
   if(app==null||!TrackApp(app))throw new IOException("Launched desktop process identity unavailable.");
   appliedBlockLocalWork=blockLocalWork;
   // A fresh launch resets freeze, EOF, cleanup and recovery flags and persists the starting
   // stage.
   transaction.Stage="starting";transaction.Frozen=false;transaction.EofCommitted=false;ownerExitCleanup=false;recoveryAccepted=false;Persist();
  }
  /// <summary>
  /// Refuses to start while any other inspected process runs, apart from this host and a
  /// still-identical bootstrap host; when it is not the first enable, VSCode and Integration kinds
  /// are tolerated. It then launches, starts the control server on a long-running task, and polls
  /// until cancelled or until owner-exit cleanup finishes.
  /// </summary>
  internal void Run(){
   var before=inspectAtStart();if(before.Any(p=>p.Pid!=identity.Pid&&(spec.BootstrapHost==null||p.Pid!=spec.BootstrapHost.Pid||!DesktopNative.Same(spec.BootstrapHost))&&(spec.FirstEnable||(p.Kind!="VSCode"&&p.Kind!="Integration"))))throw new UserError("Existing Codex processes must be normally Quit before enabling.");
   StartListenerAndApp();
   Task.Factory.StartNew(ServeControl,TaskCreationOptions.LongRunning);
   while(!stopping.IsCancellationRequested){
    try{
     // Member status is queried outside the lock because Status may block; during owner-exit
     // cleanup it is skipped and treated as healthy.
     bool statusHealthy=ownerExitCleanup||RefreshMemberStatus(transaction.Admission,transaction.Members);
     lock(transaction.Admission){
      metadataHealthy=statusHealthy;
      RefreshActors();
      // Owner exit means the initial app and every tracked app and relay handle have exited, while
      // ShouldCleanupOwnerExit allows cleanup in the current stage.
      if(OwnedAppGone()&&ShouldCleanupOwnerExit(transaction.Stage,transaction.EofCommitted,Enabled())){
       if(!ownerExitCleanup){
        // On the first detection only, new connections and frontend requests are frozen and every
        // member is told the owner has exited.
        server.Freeze();
        transaction.Frozen=true;
        ownerExitCleanup=true;
        foreach(var member in members)member.EndForConfirmedOwnerExit();
        transaction.Stage="ownerExitCleanup";
       }
       // The loop ends only when every backend has exited. Any member that is not retired means a
       // normal backend exit was never confirmed, and that is recorded as the reason.
       if(members.All(m=>m.BackendExited)){
        if(members.Any(m=>!m.Retired))lastReason="ownerExitedWithUnconfirmedNormalBackendExit";
        transaction.Stage="exited";
        Persist();break;
       }
      }
      else if(Enabled()&&transaction.Stage=="orphaned"&&!transaction.Frozen&&!transaction.EofCommitted)RetireIdleOrphan();
      Persist();
     }
    }catch{
     // Any polling failure marks metadata unhealthy and still tries to persist that state.
     lock(transaction.Admission){
      metadataHealthy=false;lastReason="desktopMetadataUnavailable";try{Persist();}catch{}
     }
    }
    Thread.Sleep(500);
   }
  }
  /// <summary>
  /// Takes the list of unretired members under the lock, then queries each without it. One failure
  /// marks the sweep unhealthy but the remaining members are still queried.
  /// </summary>
  internal static bool RefreshMemberStatus(object admission,IList<IDesktopSessionMember> source){
   IDesktopSessionMember[] members;lock(admission)members=source.Where(m=>!m.Retired).ToArray();
   bool healthy=true;
   foreach(var member in members)
    try{member.Status();}catch{healthy=false;}
   return healthy;
  }
  /// <summary>
  /// Only requests are rejected; a rejected request without an id is dropped silently. It returns
  /// true whenever the message was refused.
  /// </summary>
  internal static bool RejectFrozenFrontend(DesktopSessionTransaction transaction,Dictionary<string,object> message,Action<object> reject){
   if(DesktopSessionFiles.Text(message,"method")==null||!transaction.Frozen)return false;
   object id;if(message.TryGetValue("id",out id))reject(id);return true;
  }
  /// <summary>
  /// Spins on 25 ms TryEnter attempts so a freeze is seen even while waiting for the lock. It
  /// returns true only while holding the lock, and the caller must then release it. The frozen
  /// check is repeated after the lock is taken; a rejection there, or an exception, releases the
  /// lock before returning or rethrowing.
  /// </summary>
  internal static bool EnterFrontendAdmission(DesktopSessionTransaction transaction,Dictionary<string,object> message,Action<object> reject){
   while(true){
    if(RejectFrozenFrontend(transaction,message,reject))return false;
    if(Monitor.TryEnter(transaction.Admission,25)){
     try{if(!RejectFrozenFrontend(transaction,message,reject))return true;}catch{Monitor.Exit(transaction.Admission);throw;}
     Monitor.Exit(transaction.Admission);return false;
    }
   }
  }
  /// <summary>
  /// Adopts new instances of the app executable that descend from a tracked root, and hands any
  /// relay-executable process to TrackRelay for its own ancestry check.
  /// </summary>
  void RefreshActors(){
   foreach(var candidate in DesktopNative.Snapshot()){
    if(NeedsAncestryProof(candidate,target.AppExecutable,baseline,appRoots)&&appRoots.Any(root=>DesktopNative.IsDescendant(candidate,root))){TrackApp(candidate);continue;}
    if(String.Equals(candidate.ExecutablePath,RelayExecutable,StringComparison.OrdinalIgnoreCase))TrackRelay(candidate);
   }
  }
  /// <summary>
  /// True for an app-executable process that is neither in the baseline nor already tracked, so
  /// only those need an ancestry check.
  /// </summary>
  internal static bool NeedsAncestryProof(DesktopProcessIdentity candidate,string executable,IList<DesktopProcessIdentity> before,IList<DesktopProcessIdentity> tracked){
   return candidate!=null&&String.Equals(candidate.ExecutablePath,executable,StringComparison.OrdinalIgnoreCase)&&!before.Any(p=>DesktopSessionFiles.IdentityEquals(p,candidate))&&!tracked.Any(p=>DesktopSessionFiles.IdentityEquals(p,candidate));
  }
  /// <summary>
  /// Traces: ownerExitCleanup always continues; closingApp and committing never start cleanup;
  /// running with EOF uncommitted and enabled gives true; quiesced and enabled gives false; any
  /// stage when disabled gives true; with EOF committed and enabled the result is false.
  /// </summary>
  internal static bool ShouldCleanupOwnerExit(string stage,bool eofCommitted,bool enabled){
   if(stage=="ownerExitCleanup")return true;
   if(stage=="closingApp"||stage=="committing")return false;
   return !enabled||(!eofCommitted&&stage!="quiesced");
  }
  /// <summary>
  /// Each quiet, disconnected live member is prepared and must report quiet and prepared while
  /// authorization still holds, or it is unprepared. It is then committed with a deadline. If it
  /// does not confirm exit code 0, the reason is recorded, and it is unprepared unless EOF was
  /// already committed.
  /// </summary>
  void RetireIdleOrphan(){
   foreach(var member in members.Where(m=>!m.Retired&&m.Disconnected).ToArray()){
    if(!DesktopSessionFiles.Quiet(member.Last))continue;
    var prepared=member.Prepare();
    if(!DesktopSessionFiles.Quiet(prepared)||!DesktopSessionFiles.Flag(prepared,"prepared")||!Enabled()){member.Unprepare();continue;}
    var committed=member.CommitWithDeadline(2000,100);
    if(!member.Exited0){lastReason="orphanEofUnconfirmed";if(!DesktopSessionFiles.Flag(committed,"eofCommitted"))member.Unprepare();}
   }
   // Once orphan recovery finishes, only the two transport-loss reasons are cleared; other reasons
   // stay.
   if(transaction.FinishOrphanRecovery()&&(lastReason=="desktopTransportDisconnected"||lastReason=="orphanEofUnconfirmed"))lastReason=null;
  }
  bool OwnedAppGone(){
   return OwnedAppsExited(initialApp,appHandles.Values.Concat(relayHandles.Values).ToArray());
  }
  /// <summary>
  /// With nothing tracked, or a handle query that throws, the result is false, so an unknown state
  /// counts as still running.
  /// </summary>
  internal static bool OwnedAppsExited(Process initial, ICollection<Process> tracked){
   if(initial==null || tracked==null || tracked.Count==0) return false;
   try{return initial.HasExited && tracked.All(p=>p!=null && p.HasExited);}catch{return false;}
  }
  /// <summary>
  /// Confirmation also requires that no process at all runs the app executable, tracked or not.
  /// </summary>
  bool ConfirmedAppGone(){
   return OwnedAppGone()&&!DesktopNative.Snapshot().Any(p=>String.Equals(p.ExecutablePath,target.AppExecutable,StringComparison.OrdinalIgnoreCase));
  }
  /// <summary>
  /// Allowed only in owner-exit cleanup of the expected generation while authorized, and after the
  /// app is confirmed gone. An optional soleBackendPid and soleBackendStartedUtc pin must match
  /// exactly one retiring backend that is still the same process; otherwise nothing is terminated.
  /// </summary>
  void TerminateRetiringBackends(int generation,Dictionary<string,object> request){
   lock(transaction.Admission){
    if(generation!=transaction.Generation||!ownerExitCleanup||transaction.Stage!="ownerExitCleanup"||!Enabled())throw new IOException("The closing desktop session has changed.");
    RefreshActors();
    if(!ConfirmedAppGone())throw new IOException("A Codex desktop is still open.");
    var retiring=members.Where(m=>!m.BackendExited).ToArray();
    // A sole-backend request must match exactly one currently identical retiring backend.
    if(request.ContainsKey("soleBackendPid")||request.ContainsKey("soleBackendStartedUtc")){
     int pid=DesktopSessionFiles.Count(request,"soleBackendPid");
     string started=DesktopSessionFiles.Text(request,"soleBackendStartedUtc");
     if(retiring.Length!=1||retiring[0].Backend==null||retiring[0].Backend.Pid!=pid||retiring[0].Backend.StartedUtc!=started||!DesktopNative.Same(retiring[0].Backend))throw new IOException("The single retiring backend identity has changed.");
    }
    foreach(var member in retiring)member.TerminateAfterOwnerExit();
   }
  }
  /// <summary>
  /// Revoked authorization refuses. An app that is already gone counts as success only when the
  /// primary app's kept handle shows exit code 0. A changed primary identity refuses; otherwise the
  /// shutdown is delegated to DesktopNative.
  /// </summary>
  DesktopShutdownResult ShutdownApp(){
   if(!Enabled())return new DesktopShutdownResult{Refused=true,Reason="authorizationRevoked"};
   RefreshActors();
   if(ConfirmedAppGone()){
    Process exit;
    if(app==null||!appHandles.TryGetValue(Key(app),out exit)||!exit.HasExited||exit.ExitCode!=0)return new DesktopShutdownResult{Refused=true,Reason="AppExit0Unconfirmed"};
    return new DesktopShutdownResult{Success=true,ExitCode=0};
   }
   if(app==null||!DesktopNative.Same(app))return new DesktopShutdownResult{Refused=true,Reason="AppIdentityChanged"};
   return DesktopNative.Shutdown(app);
  }
  /// <summary>
  /// A quiesced stage whose proof is incomplete is reported as recoveryRequired, so a reader never
  /// sees quiesced without the proof.
  /// </summary>
  internal static string PublicSnapshotStage(string transactionStage,bool completeQuiescence){
   return transactionStage=="quiesced"&&!completeQuiescence?"recoveryRequired":transactionStage;
  }
  /// <summary>
  /// Builds the persisted and returned state. known needs every live member flagged known with no
  /// unexpected exit; quiesced needs the quiesced stage, healthy metadata, every member retired and
  /// the app confirmed gone. Owned actors are the host, the live app and relay roots and the live
  /// backends, with duplicates removed by Key.
  /// </summary>
  DesktopSessionState Snapshot(){
   var live=members.Where(m=>!m.Retired).ToArray();
   bool known=live.Length>0&&live.All(m=>!m.UnexpectedExit&&DesktopSessionFiles.Flag(m.Last,"known"));
   bool allExited=members.Count>0&&members.All(m=>m.Retired);
   bool appGone=ConfirmedAppGone();
   bool quiesced=transaction.Stage=="quiesced"&&metadataHealthy&&allExited&&appGone;
   var actors=new List<DesktopProcessIdentity>{identity};actors.AddRange(appRoots.Where(DesktopNative.Same));actors.AddRange(relayRoots.Where(DesktopNative.Same));
   actors.AddRange(members.Where(m=>m.Backend!=null&&!m.Retired).Select(m=>m.Backend));
   // Negative counters are clamped to zero before summing, so a bad status cannot hide work
   // reported by another member.
   int active=live.Sum(m=>Math.Max(0,DesktopSessionFiles.Count(m.Last,"activeTurns")));
   int pending=live.Sum(m=>Math.Max(0,DesktopSessionFiles.Count(m.Last,"pendingRequests")));
   int background=live.Sum(m=>Math.Max(0,DesktopSessionFiles.Count(m.Last,"backgroundTerminals")));
   var backendExited=members.LastOrDefault(m=>m.BackendExited&&!m.Retired);
   // Any live member whose backend exited makes the transport not ready, whatever the stage.
   bool transportReady=backendExited==null&&metadataHealthy&&(quiesced||(known&&(transaction.Stage=="running"||transaction.Stage=="prepared"||transaction.Stage=="orphaned")));
   // Control readiness needs at least one live member, all connected with a ready bridge, and some
   // tracked app root still alive.
   bool controlReady=live.Length>0&&live.All(m=>!m.Disconnected&&m.Bridge.TransportReady)&&appRoots.Any(DesktopNative.Same);
   var badBackend=live.FirstOrDefault(m=>!DesktopSessionFiles.Flag(m.Last,"known"));
   string backendReason=badBackend==null?null:SafeBackendReason(DesktopSessionFiles.Text(badBackend.Last,"reason"));
   var readableConfigurationForSnapshot=ReadAuthorizedConfiguration();bool currentConfigurationReadable=readableConfigurationForSnapshot!=null;
   string blockPolicyReason=currentConfigurationReadable&&readableConfigurationForSnapshot.BlockLocalWork!=appliedBlockLocalWork?"localWorkPolicyChanged":null;
   // Reason precedence is transaction reason, then lastReason, the first unknown backend's reason,
   // then the local-work policy change; an unproved quiesced stage always reports
   // desktopQuiescenceProofLost.
   return new DesktopSessionState{SessionId=spec.SessionId,Generation=transaction.Generation,Host=identity,App=app,Home=Path.GetFullPath(spec.Home),PipeName=pipeName,
    OwnedActors=actors.GroupBy(Key).Select(g=>g.First()).ToList(),Known=transportReady,Idle=transportReady&&(quiesced||live.All(m=>DesktopSessionFiles.Quiet(m.Last)))&&active==0&&pending==0&&background==0,TransportReady=controlReady,ControlEnabled=currentConfigurationReadable,
    State=PublicSnapshotStage(transaction.Stage,quiesced),ActiveTurns=active,
    PendingRequests=pending,BackgroundTerminals=background,AllBackendsExited=allExited,AppExitConfirmed=appGone,RecoveryAccepted=recoveryAccepted,OwnerExitCleanup=ownerExitCleanup,Reason=(transaction.Stage!="quiesced"||quiesced)?transaction.Reason??lastReason??backendReason??blockPolicyReason:"desktopQuiescenceProofLost",
    BackendExitCode=backendExited==null?(int?)null:backendExited.Bridge.ExitCode};
  }
  /// <summary>
  /// Any value outside the listed reasons, null included, becomes desktopWorkStateUnknown, so
  /// backend text never reaches the catalog unchecked.
  /// </summary>
  static string SafeBackendReason(string value){
   return Array.IndexOf(new[]{"initializing","runtimeQueryUnavailable","runtimeChangedDuringQuery","desktopConversationLoading","desktopResponseUnavailable","backendUnavailable","backendExitedUnexpectedly","backendStreamFailed","backendWriteFailed","unrecognizedClientProtocol","unrecognizedBackendProtocol","duplicateClientRequestId","unknownProcessHandle","duplicateProcessHandle","unknownTurn","notificationDuringQuiesce","catalogUnavailable","initializeFailed"},value)>=0?value:"desktopWorkStateUnknown";
  }
  /// <summary>
  /// Every caller holds the Admission lock, because Snapshot reads members and handles.
  /// </summary>
  void Persist(){DesktopSessionFiles.Write(catalog,Snapshot());}
  /// <summary>
  /// The pipe client's pid must map to the specification's controller executable and still be the
  /// same process. The checked cast throws on an out-of-range pid, and ServeControl's catch handles
  /// that.
  /// </summary>
  bool AuthorizedClient(NamedPipeServerStream pipe,out DesktopProcessIdentity client){
   client=null;uint pid;if(!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(),out pid))return false;
   client=DesktopNative.Identity(checked((int)pid));
   return client!=null&&String.Equals(client.ExecutablePath,spec.ControllerExecutable,StringComparison.OrdinalIgnoreCase)&&DesktopNative.Same(client);
  }
  /// <summary>
  /// Text fields compare ordinally with null equal to empty. Paths compare canonically without
  /// regard to case, where both empty are equal but one empty is not. Rollout paths are
  /// canonicalized first, and workspace roots go through SameContinuationRoots.
  /// </summary>
  internal static bool SameContinuation(DesktopContinuationCheckpoint left,DesktopContinuationCheckpoint right){
   if(left==null||right==null)return false;
   Func<string,string,bool> text=(a,b)=>String.Equals(a??"",b??"",StringComparison.Ordinal);
   Func<string,string,bool> path=(a,b)=>(String.IsNullOrEmpty(a)&&String.IsNullOrEmpty(b))||(!String.IsNullOrEmpty(a)&&!String.IsNullOrEmpty(b)&&String.Equals(DesktopSessionFiles.Canonical(a),DesktopSessionFiles.Canonical(b),StringComparison.OrdinalIgnoreCase));
   Func<string,string,bool> rolloutPath=(a,b)=>(String.IsNullOrEmpty(a)&&String.IsNullOrEmpty(b))||(!String.IsNullOrEmpty(a)&&!String.IsNullOrEmpty(b)&&String.Equals(ContinuationAdmission.CanonicalRolloutPath(a),ContinuationAdmission.CanonicalRolloutPath(b),StringComparison.OrdinalIgnoreCase));
   return text(left.SessionId,right.SessionId)&&left.Generation==right.Generation&&text(left.ThreadId,right.ThreadId)&&text(left.TurnId,right.TurnId)&&path(left.Home,right.Home)&&path(left.UiProfile,right.UiProfile)&&path(left.SqliteHome,right.SqliteHome)&&path(left.Cwd,right.Cwd)&&rolloutPath(left.RolloutPath,right.RolloutPath)&&text(left.Model,right.Model)&&text(left.ModelProvider,right.ModelProvider)&&text(left.Effort,right.Effort)&&text(left.PermissionsJson,right.PermissionsJson)&&text(left.FrontendContextJson,right.FrontendContextJson)&&text(left.OriginalTurnStatus,right.OriginalTurnStatus)&&SameContinuationRoots(left.RuntimeWorkspaceRoots,right.RuntimeWorkspaceRoots);
  }
  /// <summary>
  /// Null lists or more than 64 roots never match. Each root must be a fully qualified path; it is
  /// expanded, stripped of trailing separators except for a bare drive root, then deduplicated and
  /// sorted without regard to case. Example: {C:\A\, c:\a} and {C:\a} both normalize to one root
  /// and match.
  /// </summary>
  static bool SameContinuationRoots(string[] left,string[] right){
   if(left==null||right==null||left.Length>64||right.Length>64)return false;
   try{
    Func<string[],string[]> normalize=roots=>roots.Select(root=>{
     if(String.IsNullOrWhiteSpace(root)||root.Length>4096||root.Any(Char.IsControl)||!Path.IsPathRooted(root))throw new IOException("Invalid continuation workspace root.");
     string rootText=Path.GetPathRoot(root);if(String.IsNullOrEmpty(rootText)||rootText.Length<3||rootText.EndsWith(":",StringComparison.Ordinal))throw new IOException("Continuation workspace root is not fully qualified.");
     string full=Path.GetFullPath(root),rootPath=Path.GetPathRoot(full);return full.Length==rootPath.Length?full:full.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
    }).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(root=>root,StringComparer.OrdinalIgnoreCase).ToArray();
    return normalize(left).SequenceEqual(normalize(right),StringComparer.OrdinalIgnoreCase);
   }catch{return false;}
  }
  /// <summary>
  /// Continuation work needs an authorized, running, unfrozen session at the expected generation
  /// with 1 to 16 live members, all connected and ready, and the primary app alive. It returns a
  /// snapshot of that group.
  /// </summary>
  DesktopBridgeMember[] ContinuationMembers(int expectedGeneration){
   lock(transaction.Admission){
    var captured=members.Where(m=>!m.Retired).ToArray();
    if(!Enabled()||transaction.Generation!=expectedGeneration||transaction.Stage!="running"||transaction.Frozen||captured.Length<1||captured.Length>16||captured.Any(m=>m.Disconnected||!m.Bridge.TransportReady)||app==null||!DesktopNative.Same(app))throw new IOException("Continuation requires a fully connected owned desktop backend group.");
    return captured;
   }
  }
  /// <summary>
  /// Compares by reference and order, so any admitted, retired or reordered member counts as a
  /// changed group.
  /// </summary>
  void RequireSameContinuationGroup(DesktopBridgeMember[] captured,int expectedGeneration){
   if(!ContinuationMembers(expectedGeneration).SequenceEqual(captured))throw new IOException("The owned desktop backend group changed.");
  }
  static void RequireIdleContinuationPeers(IEnumerable<DesktopBridgeMember> group,DesktopBridgeMember owner){
   if(!IdleContinuationPeers(group,owner))throw new IOException("Another owned desktop backend is busy or unknown.");
  }
  /// <summary>
  /// A null owner checks every member. A status call that throws counts as busy.
  /// </summary>
  static bool IdleContinuationPeers(IEnumerable<DesktopBridgeMember> group,DesktopBridgeMember owner){
   foreach(var member in group.Where(m=>!Object.ReferenceEquals(m,owner))){
    try{if(!DesktopSessionFiles.Quiet(member.Status()))return false;}catch{return false;}
   }
   return true;
  }
  /// <summary>
  /// Asks the single verified App broker to open the captured thread in the new app. With no
  /// broker, or busy peers, it returns false without trying; two distinct broker pipes throw. The
  /// callback runs under the lock and checks the authority, the target login and idleness again,
  /// and makes sure no member has already resumed the thread before it claims the operation. Any
  /// failure retires the claim and rethrows.
  /// </summary>
  bool NavigateContinuation(DesktopBridgeMember[] group,int generation,DesktopContinuationCheckpoint checkpoint,string expectedId,string expectedEmail){
   var operation=continuationOperationId;var primaryApp=app;
   if(operation==null||!navigationClaims.CanAttempt(operation,primaryApp))return false;
   var brokers=group.Where(member=>member.HasVerifiedAppBroker&&member.AppToolsPipePath!=null).Select(member=>member.AppToolsPipePath).Distinct(StringComparer.Ordinal).ToArray();
   if(brokers.Length==0)return false;
   if(brokers.Length!=1)throw new IOException("The owned App broker binding is ambiguous.");
   if(!IdleContinuationPeers(group,null))return false;
   bool claimed;
   try{claimed=DesktopNative.NavigateOriginalConversation(brokers[0],primaryApp,target.AppExecutable,checkpoint.ThreadId,checkpoint.TurnId,navigationToken=>{
    lock(transaction.Admission){
     RequireSameContinuationGroup(group,generation);
     if(!SameContinuation(checkpoint,continuationCheckpoint)||operation!=continuationOperationId||!DesktopSessionFiles.IdentityEquals(primaryApp,app)||!DesktopNative.Same(primaryApp)||continuationAdmission==null||!continuationAdmission.IsArmed||continuationAdmission.WasClaimed)throw new IOException("Original conversation navigation authority changed.");
     // The login in this home's auth.json must be the expected target before navigation is
     // claimed.
     string accountText=Files.ReadAuth(Path.Combine(spec.Home,"auth.json"));
     RequireContinuationTarget(account:accountText==null?null:Account.Parse(accountText),expectedId,expectedEmail);
     if(!IdleContinuationPeers(group,null))return false;
     if(group.Any(member=>member.Bridge.HasFrontendResumedThread(checkpoint.ThreadId)))return false;
     navigationToken.ThrowIfCancellationRequested();
     if(!DesktopNative.Same(primaryApp))throw new IOException("The navigation App owner changed.");
     return navigationClaims.TryClaim(operation,primaryApp);
    }
   },10000);}catch{navigationClaims.Retire(operation,primaryApp);throw;}
   return claimed;
  }
  /// <summary>
  /// Waiting is allowed only when the peer's sole pending requests are read-only, it is known or
  /// still loading the conversation, and it has no active turns or background terminals.
  /// </summary>
  internal static bool MayWaitForReadOnlyPeer(Dictionary<string,object> status,bool onlyReadOnlyPending){
   return onlyReadOnlyPending&&(DesktopSessionFiles.Flag(status,"known")||DesktopSessionFiles.Text(status,"reason")=="desktopConversationLoading")&&DesktopSessionFiles.Count(status,"activeTurns")==0&&DesktopSessionFiles.Count(status,"backgroundTerminals")==0&&DesktopSessionFiles.Count(status,"pendingRequests")>0;
  }
  /// <summary>
  /// More than one proven owner throws; none returns null.
  /// </summary>
  internal static T UniqueContinuationOwner<T>(IEnumerable<T> group,Func<T,bool> proved) where T:class{
   var owners=group.Where(proved).ToArray();if(owners.Length>1)throw new IOException("More than one owned backend loaded the continuation conversation.");
   return owners.SingleOrDefault();
  }
  /// <summary>
  /// The continuation object must name this session, generation 1 or more, a hyphenated GUID thread
  /// id (format D), a turn id of 1 to 200 characters that is not all whitespace, and this home. Its
  /// rollout path is then canonicalized.
  /// </summary>
  DesktopContinuationCheckpoint ReadContinuationValue(Dictionary<string,object> request){
   object value;if(!request.TryGetValue("continuation",out value))throw new IOException("Continuation binding is missing.");
   var checkpoint=new JavaScriptSerializer().ConvertToType<DesktopContinuationCheckpoint>(value);Guid guid;
   if(checkpoint==null||checkpoint.SessionId!=spec.SessionId||checkpoint.Generation<1||!Guid.TryParseExact(checkpoint.ThreadId,"D",out guid)||String.IsNullOrWhiteSpace(checkpoint.TurnId)||checkpoint.TurnId.Length>200||!String.Equals(DesktopSessionFiles.Canonical(checkpoint.Home),DesktopSessionFiles.Canonical(spec.Home),StringComparison.OrdinalIgnoreCase))throw new IOException("Continuation binding changed.");
   checkpoint.RolloutPath=ContinuationAdmission.CanonicalRolloutPath(checkpoint.RolloutPath);
   return checkpoint;
  }
  /// <summary>
  /// Also requires equality with the current checkpoint, so a stale or edited binding is rejected.
  /// </summary>
  DesktopContinuationCheckpoint ReadContinuation(Dictionary<string,object> request){
   var checkpoint=ReadContinuationValue(request);
   if(!SameContinuation(checkpoint,continuationCheckpoint))throw new IOException("Continuation binding changed.");
   return checkpoint;
  }
  /// <summary>
  /// The operation id must be a format N GUID. A pair that was already released returns false
  /// without changes. Otherwise the checkpoint must equal the current one and the operation must
  /// match any assigned id, after which every admission reserved for it is cancelled and the pair
  /// is remembered.
  /// </summary>
  internal static bool ReleaseContinuationBinding(DesktopContinuationCheckpoint requested,string operation,DesktopContinuationCheckpoint current,string currentOperation,IEnumerable<ContinuationAdmission> admissions,DesktopContinuationRetirements retired){
   Guid parsed;if(!Guid.TryParseExact(operation,"N",out parsed))throw new IOException("Continuation release operation is invalid.");
   // A late retry for an already released pair is an idempotent result, not a new mutation.
   if(retired.IsReleased(requested,operation))return false;
   if(!SameContinuation(requested,current)||(currentOperation!=null&&currentOperation!=operation))throw new IOException("Continuation operation changed.");
   foreach(var item in admissions)if(item!=null&&item.ReservedOperationId==operation)item.Cancel(operation);
   retired.Remember(requested,operation);return true;
  }
  /// <summary>
  /// Dispatches continuationRelease, continuationCapture, continuationReceipt, continuationStopped
  /// and continuationPrepare; release is the only one that does not need a fully connected backend
  /// group.
  /// </summary>
  object HandleContinuation(string method,int generation,Dictionary<string,object> request){
   if(method=="continuationRelease"){
    lock(transaction.Admission){
     var released=ReadContinuationValue(request);string operation=DesktopSessionFiles.Text(request,"operationId");
     // False means this pair was released before, so the current binding is left as it is.
     if(!ReleaseContinuationBinding(released,operation,continuationCheckpoint,continuationOperationId,members.Select(item=>item.Bridge.ContinuationAdmission),retiredContinuations))return new{released=true,alreadyReleased=true};
     continuationCheckpoint=null;continuationOperationId=null;continuationSourceMember=null;return new{released=true,alreadyReleased=false};
    }
   }
   var group=ContinuationMembers(generation);
   if(method=="continuationCapture"){
    // Capture is refused once a restore has assigned an operation to a checkpoint.
    lock(transaction.Admission)if(continuationOperationId!=null)throw new IOException("A continuation is already pending.");
    string accountText=Files.ReadAuth(Path.Combine(spec.Home,"auth.json"));if(accountText==null)throw new IOException("Continuation requires a saved ChatGPT login.");
    var source=Account.Parse(accountText);
    DesktopBridgeMember member=null;Dictionary<string,object> found=null;
    foreach(var item in group){
     // Every member is asked with a 15000 ms limit; at most one may report a captured
     // conversation, and a second one throws.
     var response=item.Bridge.HostContinuation("capture",new Dictionary<string,object>{{"expectedEmail",source.Email}},15000);
     if(DesktopSessionFiles.Flag(response,"captured")){
      if(member!=null)throw new IOException("More than one owned backend has a resumable conversation.");
      member=item;found=response;
     }
    }
    if(member!=null)RequireContinuationBroker(DesktopSessionFiles.Text(found,"frontendContextJson"),member.HasVerifiedAppBroker);
    bool onlyReadOnlyPending=false;
    // Every other member must be quiet; read-only pending work makes the reply captureWaiting
    // instead of failing.
    foreach(var item in group.Where(item=>!Object.ReferenceEquals(item,member))){
     var status=item.Status();if(DesktopSessionFiles.Quiet(status))continue;
     if(MayWaitForReadOnlyPeer(status,item.Bridge.HasOnlyReadOnlyPendingRequests))onlyReadOnlyPending=true;else throw new IOException("Another owned desktop backend is busy or unknown.");
    }
    // Reading the login again detects an account switch during the capture round.
    string confirmedAccount=Files.ReadAuth(Path.Combine(spec.Home,"auth.json"));if(confirmedAccount==null||Account.Parse(confirmedAccount).Id!=source.Id)throw new IOException("The source login changed during capture.");
    lock(transaction.Admission){
     // The group is checked again under the lock. captureWaiting takes priority, and null means
     // there was nothing to capture.
     RequireSameContinuationGroup(group,generation);if(onlyReadOnlyPending)return new{captureWaiting=true};
     if(member==null)return null;
     var nextCheckpoint=new DesktopContinuationCheckpoint{SessionId=spec.SessionId,Generation=generation,ThreadId=DesktopSessionFiles.Text(found,"threadId"),TurnId=DesktopSessionFiles.Text(found,"turnId"),Home=Path.GetFullPath(spec.Home),UiProfile=spec.UiProfile,SqliteHome=spec.SqliteHome,Cwd=DesktopSessionFiles.Text(found,"cwd"),Model=DesktopSessionFiles.Text(found,"model"),ModelProvider=DesktopSessionFiles.Text(found,"modelProvider"),Effort=DesktopSessionFiles.Text(found,"effort"),RuntimeWorkspaceRoots=((object[])found["runtimeWorkspaceRoots"]).Cast<string>().ToArray(),RolloutPath=DesktopSessionFiles.Text(found,"rolloutPath"),PermissionsJson=DesktopSessionFiles.Text(found,"permissionsJson"),FrontendContextJson=DesktopSessionFiles.Text(found,"frontendContextJson"),OriginalTurnStatus=DesktopSessionFiles.Text(found,"originalTurnStatus")};
     // Only a hyphenated GUID thread id is accepted as a local thread.
     Guid parsedThread;if(!Guid.TryParseExact(nextCheckpoint.ThreadId,"D",out parsedThread))throw new IOException("Continuation thread is not local.");
     continuationCheckpoint=nextCheckpoint;continuationSourceMember=member;return nextCheckpoint;
    }
   }
   var checkpoint=ReadContinuation(request);
   if(method=="continuationReceipt"){
    string requestedOperation=DesktopSessionFiles.Text(request,"operationId");
    var closedAdmission=continuationAdmission;
    // The receipt reports the current admission's observed turn and claim only when the caller's
    // operation matches both the assigned and the reserved id.
    if(closedAdmission==null||continuationOperationId!=requestedOperation||closedAdmission.ReservedOperationId!=requestedOperation)throw new IOException("Continuation receipt operation changed.");
    return new{turnId=closedAdmission.ObservedTurnId,claimed=closedAdmission.WasClaimed};
   }
   // These parameters carry the checkpoint to the backend for the stopped and prepare steps.
   var relocatedParameters=new Dictionary<string,object>{
    {"threadId",checkpoint.ThreadId},{"turnId",checkpoint.TurnId},{"cwd",checkpoint.Cwd},{"model",checkpoint.Model},{"modelProvider",checkpoint.ModelProvider},{"effort",checkpoint.Effort},{"permissionsJson",checkpoint.PermissionsJson},{"runtimeWorkspaceRoots",checkpoint.RuntimeWorkspaceRoots.ToArray()},{"rolloutPath",checkpoint.RolloutPath},{"frontendContextJson",checkpoint.FrontendContextJson}};
   if(method=="continuationStopped"){
    // Stopped is only valid in the generation that captured the checkpoint, and it goes to the
    // backend that captured it; busy peers yield waitingForPeers.
    if(generation!=checkpoint.Generation)throw new IOException("Continuation interruption generation changed.");
    if(continuationSourceMember==null||!group.Contains(continuationSourceMember))throw new IOException("The captured conversation backend changed.");
    if(!IdleContinuationPeers(group,continuationSourceMember)){RequireSameContinuationGroup(group,generation);return new{stopped=false,waitingForPeers=true};}
    var response=continuationSourceMember.Bridge.HostContinuation("stopped",relocatedParameters,15000);
    RequireSameContinuationGroup(group,generation);
    return response;
   }
   // Prepare needs a later generation than the capture, meaning a relaunch, and an operation
   // assigned by Restore.
   if(method!="continuationPrepare"||generation<=checkpoint.Generation||continuationOperationId==null)throw new IOException("Continuation was not restored into a new backend.");
   string expectedAccountId=DesktopSessionFiles.Text(request,"expectedAccountId"),expectedEmail=DesktopSessionFiles.Text(request,"expectedEmail");
   string targetAccountText=Files.ReadAuth(Path.Combine(spec.Home,"auth.json"));RequireContinuationTarget(targetAccountText==null?null:Account.Parse(targetAccountText),expectedAccountId,expectedEmail);
   // Owner flags are cleared first, so a failed prepare leaves no member marked as owner.
   foreach(var item in group)item.ContinuationOwner=false;
   var owner=UniqueContinuationOwner(group,item=>item.Bridge.HasFrontendResumedThread(checkpoint.ThreadId));
   // When no member has resumed the thread yet, navigation is tried and the caller is told to
   // wait.
   if(owner==null){
    bool navigationAccepted=NavigateContinuation(group,generation,checkpoint,expectedAccountId,expectedEmail);
    return new{ready=false,waitingForConversation=true,navigationAccepted=navigationAccepted};
   }
   RequireContinuationBroker(checkpoint.FrontendContextJson,owner.HasVerifiedAppBroker);
   // Peers are checked before and after the prepare call, since the call is made without the lock.
   if(!IdleContinuationPeers(group,owner))return new{ready=false,waitingForConversation=true};
   relocatedParameters["expectedEmail"]=expectedEmail;
   var preparation=owner.Bridge.HostContinuation("prepare",relocatedParameters,15000);
   if(!IdleContinuationPeers(group,owner))return new{ready=false,waitingForConversation=true};
   RequireSameContinuationGroup(group,generation);
   // The final checks run under the lock: no other member may be loading the thread, and the same
   // unique owner must still hold it before it is marked.
   lock(transaction.Admission){
    RequireSameContinuationGroup(group,generation);
    if(group.Any(item=>!Object.ReferenceEquals(item,owner)&&item.Bridge.HasPendingFrontendResumeThread(checkpoint.ThreadId)))throw new IOException("Another owned backend is loading the continuation conversation.");
    if(!Object.ReferenceEquals(UniqueContinuationOwner(group,item=>item.Bridge.HasFrontendResumedThread(checkpoint.ThreadId)),owner))throw new IOException("The restored frontend conversation owner changed.");
    owner.ContinuationOwner=true;
   }
   return preparation;
  }

  /// <summary>
  /// Serves one request per connection on a single-instance pipe recreated each time. A client that
  /// is not the controller is dropped when the using block disposes the pipe. Any failure outside a
  /// request waits 100 ms before listening again.
  /// </summary>
  void ServeControl(){
   while(!stopping.IsCancellationRequested){
    try{
     // Turns off inherited rules and discards them, so only the current user's full-control rule
     // applies.
     var security=new PipeSecurity();security.SetAccessRuleProtection(true,false);
     security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,PipeAccessRights.FullControl,AccessControlType.Allow));
     using(var pipe=new NamedPipeServerStream(pipeName,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,4096,4096,security)){
      listening=pipe;pipe.WaitForConnection();DesktopProcessIdentity client;if(!AuthorizedClient(pipe,out client))continue;
      using(var reader=new StreamReader(pipe,new UTF8Encoding(false),false,4096,true))using(var writer=new StreamWriter(pipe,new UTF8Encoding(false),4096,true){AutoFlush=true}){
       // A request is one newline-terminated JSON line of at most 65536 characters, read within 5
       // s.
       string line=ReadBounded(reader);var request=ManagedBridge.Parse(line);string id=DesktopSessionFiles.Text(request,"id");
       object response;try{
        // Every request needs an id and this session's id; a mismatch returns the generic error.
        if(String.IsNullOrEmpty(id)||DesktopSessionFiles.Text(request,"expectedSessionId")!=spec.SessionId)throw new IOException("Stale desktop session generation.");
        int expected=DesktopSessionFiles.Count(request,"expectedGeneration");string method=DesktopSessionFiles.Text(request,"method");
        // The connected probe reports whether the controller is still the same process and the
        // pipe is still open; quiesce and restore use it.
        Func<bool> connected=()=>DesktopNative.Same(client)&&PeekNamedPipe(pipe.SafePipeHandle.DangerousGetHandle(),IntPtr.Zero,0,IntPtr.Zero,IntPtr.Zero,IntPtr.Zero);
	        object extra=null;
	        // A request without a method throws here, and the catch below turns it into the
	        // generic error response.
	        bool continuation=method.StartsWith("continuation",StringComparison.Ordinal);
	        if(continuation)extra=HandleContinuation(method,expected,request);
	        else if(method=="status"){
	         // The generation is checked before and after the unlocked status sweep, so a sweep
	         // that spans a relaunch is discarded.
	         lock(transaction.Admission)if(expected!=transaction.Generation)throw new IOException("Stale desktop generation.");
	         bool healthy=ownerExitCleanup||RefreshMemberStatus(transaction.Admission,transaction.Members);
	         lock(transaction.Admission){
	          if(expected!=transaction.Generation)throw new IOException("Stale desktop generation.");
	          metadataHealthy=healthy;RefreshActors();
	         }
	        }
	        else if(method=="quiesce"){
	         var configuration=ReadAuthorizedConfiguration();
	         // If the configuration now blocks local work but this launch did not apply the block,
	         // the target is checked before quiescing.
	         if(configuration!=null&&configuration.BlockLocalWork&&!appliedBlockLocalWork)DesktopLocalWorkPolicy.ValidateTarget(target);
	         transaction.Quiesce(connected,expected);
	        }
	        else if(method=="disable"){
	         // Winning this transaction admission lock closes both proxy forwarding and child admission. The
	         // changed managed config must already be durable and pass the ordinary revocation check.
	         lock(transaction.Admission){if(expected!=transaction.Generation||Enabled())throw new IOException("Configuration revocation was not committed.");transaction.CancelBeforeEof();}
	        }
	        else if(method=="terminateRetiringBackends")TerminateRetiringBackends(expected,request);
	        else if(method=="restore")Restore(connected,expected,request);
	        else throw new IOException("Unsupported desktop method.");
	        // Every successful request persists the state and returns a fresh snapshot together
	        // with any continuation result.
	        lock(transaction.Admission){
	         Persist();response=new{id,result=Snapshot(),continuation=extra};
	        }
	       }catch{response=new{id,error=new{code=-32071,message="Desktop session request could not be completed safely."}};}
       // Failures return only code -32071 with a fixed message; the serializer allows replies of
       // up to 131072 characters.
       writer.WriteLine(new JavaScriptSerializer{MaxJsonLength=131072}.Serialize(response));
      }
     }
    }catch{if(!stopping.IsCancellationRequested)Thread.Sleep(100);}
   }
  }
  /// <summary>
  /// Reads on a background task so the 5000 ms wait can end a stalled client. End of stream before
  /// a newline throws, as does a line longer than 65536 characters.
  /// </summary>
  static string ReadBounded(TextReader reader){
   var task=Task.Factory.StartNew(()=>{var b=new StringBuilder();int c;while((c=reader.Read())>=0&&c!='\n'){if(b.Length>=65536)throw new IOException("Desktop request too large.");b.Append((char)c);}if(c<0)throw new IOException("Desktop request closed.");return b.ToString();});
   if(!task.Wait(5000))throw new IOException("Desktop request timed out.");return task.Result;
  }
  /// <summary>
  /// Before EOF is committed with live members, only the barrier is cancelled. After EOF every
  /// member must be retired and the app confirmed gone. A continuation request must match the
  /// current checkpoint and bind a format N operation, while a plain restore clears continuation
  /// state. Then the server is replaced and the app relaunched.
  /// </summary>
  void Restore(Func<bool> connected,int expectedGeneration,Dictionary<string,object> request){
   lock(transaction.Admission){
    if(expectedGeneration!=transaction.Generation||!Enabled()||!connected())throw new IOException("Desktop recovery authorization or generation changed.");
    if(!transaction.EofCommitted&&members.Any(m=>!m.Retired)){
     // Before EOF only the barrier is cancelled; the App and its backends are neither reset nor relaunched.
     transaction.CancelBeforeEof();recoveryAccepted=true;Persist();return;
    }
    if(members.Any(m=>!m.Retired))throw new IOException("Old desktop backend has not exited safely.");
    // The user message here is shown as is; the running app is never force-closed.
    if(!ConfirmedAppGone())throw new UserError("桌面程式仍在執行，請先正常 Quit 再恢復；不會強制結束。");
    if(request.ContainsKey("continuation")){
     ReadContinuation(request);string operation=DesktopSessionFiles.Text(request,"operationId");Guid parsedOperation;
     if(!Guid.TryParseExact(operation,"N",out parsedOperation)||(continuationOperationId!=null&&continuationOperationId!=operation))throw new IOException("Continuation restore operation changed.");
     continuationOperationId=operation;
    }else{continuationCheckpoint=null;continuationOperationId=null;}
    if(server!=null)server.Dispose();StartListenerAndApp();recoveryAccepted=true;Persist();
   }
  }
  /// <summary>
  /// Idempotent. Disposing the listening pipe unblocks WaitForConnection so ServeControl can see
  /// the cancellation; all kept process handles are released last.
  /// </summary>
  public void Dispose(){
   if(disposed)return;disposed=true;stopping.Cancel();try{if(listening!=null)listening.Dispose();}catch{}if(server!=null)server.Dispose();
   foreach(var p in appHandles.Values)p.Dispose();foreach(var p in relayHandles.Values)p.Dispose();if(initialApp!=null)initialApp.Dispose();stopping.Dispose();
  }
 }
}
