/*
 * Starts the backend as a child process and relays newline-delimited JSON between the client's
 * text streams and the backend's standard input and output. Every request, reply and notification
 * is recorded under stateGate, so the bridge knows which turns, requests and spawned processes are
 * still open. ReadSnapshot combines those records with paged backend queries and an activity
 * sequence that grows on every change. A result counts only if the sequence did not move during
 * the query. Control callers, either on the named pipe or in-process, first freeze new work, then
 * confirm idleness, close the backend's input and wait for a clean exit, and each state is
 * published to a per-instance catalog file. HostContinuation checks a stopped conversation before
 * it is resumed elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CodexAccountSwitcher {
public sealed class ManagedBridge : IDisposable {
    /// <summary>
    /// 32 * 1024 * 1024 = 33,554,432 characters. This is both the JSON serializer's MaxJsonLength
    /// and the per-line limit for client input, and also for backend output when host control is
    /// off.
    /// </summary>
    private const int MaxLineChars = 32 * 1024 * 1024;
    /// <summary>
    /// Sequential layout that NtQueryInformationProcess fills in. Only InheritedFromUniqueProcessId
    /// is read, in ParentProcessId.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessBasicInformation {
        public IntPtr Reserved1;
        public IntPtr PebBaseAddress;
        public IntPtr Reserved2;
        public IntPtr Reserved3;
        public IntPtr UniqueProcessId;
        public IntPtr InheritedFromUniqueProcessId;
    }
    /// <summary>
    /// Gives the process id of the client connected to a pipe handle. AuthorizedClient uses it to
    /// identify pipe callers.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint processId);
    /// <summary>
    /// Used only by ParentProcessId, when the options supply no owner process id.
    /// </summary>
    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr process, int informationClass, ref ProcessBasicInformation info, int length, out int returned);
    /// <summary>
    /// Result of one ReadSnapshot pass. Sequence is activitySequence when the pass began. Known
    /// means the runtime did not change during the pass. Idle needs Known plus zero Active, Pending
    /// and Background. Turns maps thread id to turn id for the active turns the bridge has tracked.
    /// </summary>
    private sealed class Snapshot {
        public bool Known, Idle; public int Active, Pending, Background; public long Sequence;
        public string Reason;
        public Dictionary<string,string> Turns = new Dictionary<string,string>();
    }
    /// <summary>
    /// Guards every tracking collection, flag, state and reason below. Locks nest as controlGate,
    /// then stateGate, then backendExitGate. A thread holding backendWriteGate may take stateGate,
    /// but stateGate is never held while waiting for backendWriteGate.
    /// </summary>
    private readonly object stateGate = new object();
    /// <summary>
    /// Serializes writes to backendInput, so client lines, internal Rpc lines and the EOF close
    /// never interleave or land mid-line.
    /// </summary>
    private readonly object backendWriteGate = new object();
    /// <summary>
    /// Serializes lines written to the client from the backend reader thread and from rejections on
    /// client threads.
    /// </summary>
    private readonly object outputGate = new object();
    /// <summary>
    /// Lets only one control operation (pipe command, HostControl, HostContinuation or
    /// FinishIdleShutdown) run at a time, so snapshots and commits never overlap.
    /// </summary>
    private readonly object controlGate = new object();
    private readonly ManagedBridgeOptions options;
    private readonly TextReader clientInput;
    private readonly TextWriter clientOutput;
    /// <summary>
    /// Ids with this prefix belong to the bridge's own Rpc calls. ForwardClient rejects client
    /// requests that use it, and ReadBackend keeps backend replies carrying it away from the
    /// client.
    /// </summary>
    private readonly string internalPrefix;
    /// <summary>
    /// Waiting Rpc callers keyed by full request id. ReadBackend completes them from replies, and
    /// backend exit fails all that remain.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<Dictionary<string, object>>> internalRequests = new Dictionary<string, TaskCompletionSource<Dictionary<string, object>>>();
    /// <summary>
    /// Key(id) mapped to method name for client requests still awaiting a backend reply. Each entry
    /// counts as pending work in snapshots.
    /// </summary>
    private readonly Dictionary<string, string> clientRequests = new Dictionary<string, string>();
    /// <summary>
    /// Subset of clientRequests keys whose request IsReadOnlyFrontendRequest accepted. It is kept
    /// in step on add and on reply.
    /// </summary>
    private readonly HashSet<string> readOnlyClientRequests = new HashSet<string>();
    /// <summary>
    /// Thread id mapped to turn id from turn/started. The entry is removed only by a turn/completed
    /// carrying the same turn id.
    /// </summary>
    private readonly Dictionary<string, string> activeTurns = new Dictionary<string, string>();
    /// <summary>
    /// Keys of requests the backend sent to the client that are not yet answered or resolved.
    /// </summary>
    private readonly HashSet<string> pendingServerRequests = new HashSet<string>();
    /// <summary>
    /// Process handles from accepted process/spawn requests. A handle stays until process/exited or
    /// a failed spawn reply, and each one counts as background work.
    /// </summary>
    private readonly HashSet<string> spawnedProcesses = new HashSet<string>();
    /// <summary>
    /// Request key mapped to process handle, so a failed spawn reply can release the handle.
    /// </summary>
    private readonly Dictionary<string,string> processRequests = new Dictionary<string,string>();
    /// <summary>
    /// Keys of turn/start requests whose clientUserMessageId equals the admission's reserved
    /// operation id. Their accepted turn id is reported back to the admission.
    /// </summary>
    private readonly Dictionary<string,string> continuationRequests = new Dictionary<string,string>();
    /// <summary>
    /// thread/resume request key mapped to the thread id it asked for.
    /// </summary>
    private readonly Dictionary<string,string> frontendResumeRequests = new Dictionary<string,string>();
    /// <summary>
    /// Context projected from the parameters of thread/start and thread/resume requests. Null means
    /// projection failed or produced nothing.
    /// </summary>
    private readonly Dictionary<string,string> frontendContextRequests = new Dictionary<string,string>();
    /// <summary>
    /// Thread id mapped to the frontend context set by the last authoritative start or resume
    /// reply. ContinuationContext refuses threads without an entry.
    /// </summary>
    private readonly Dictionary<string,string> frontendContexts = new Dictionary<string,string>(StringComparer.Ordinal);
    /// <summary>
    /// Threads for which a client thread/resume succeeded and the reply named the same thread.
    /// </summary>
    private readonly HashSet<string> frontendResumedThreads = new HashSet<string>(StringComparer.Ordinal);
    private Process backend;
    private StreamWriter backendInput;
    private Task backendReaderTask;
    private NamedPipeServerStream listeningPipe;
    /// <summary>
    /// state moves from starting to running, then to quiescing and finally quiesced, or to unknown.
    /// reason holds the latest problem code shown to control callers.
    /// </summary>
    private string instanceId, pipeName, backendStartedUtc, catalogPath, state = "starting", reason = "initializing";
    /// <summary>
    /// inFlightForwards counts client lines admitted under stateGate but not yet fully written to
    /// the backend. Snapshots add it to Pending.
    /// </summary>
    private int backendPid, exitCode = 1, ownerPid, inFlightForwards;
    /// <summary>
    /// frozen blocks new client requests. expectedExit, eofAttempted and backendInputClosed record
    /// how far a deliberate shutdown has gone. protocolHealthy is only ever set to false, so once
    /// lost every later snapshot is unknown.
    /// </summary>
    private bool initialized, initializeReplyForwarded, clientInitialized, frozen, expectedExit, protocolHealthy = true, resumeRequested, disposed, eofAttempted, backendInputClosed;
    /// <summary>
    /// activitySequence grows on every tracked change, so comparing it with a Snapshot's Sequence
    /// shows whether work arrived in between. requestSequence numbers internal Rpc ids.
    /// </summary>
    private long requestSequence, activitySequence;
    private string wrapperStartedUtc, ownerStartedUtc;
    /// <summary>
    /// The idle snapshot accepted by a HostControl prepare. Commit requires it, the freeze, and an
    /// activity sequence still equal to its Sequence.
    /// </summary>
    private ManagedBridge.Snapshot preparedSnapshot;
    /// <summary>
    /// Set once backendInput exists. HostForward waits on it for up to 5 seconds.
    /// </summary>
    private readonly ManualResetEventSlim backendReady = new ManualResetEventSlim();
    /// <summary>
    /// Volatile because ObserveBackendExit callers and property readers access them without
    /// stateGate.
    /// </summary>
    private volatile bool backendStarted, backendExitObserved, idleTerminationIssued;
    private readonly object backendExitGate = new object();
    public string InstanceId { get { return instanceId; } }
    public string PipeName { get { return pipeName; } }
    public int ExitCode { get { return exitCode; } }
    internal bool BackendExitObserved { get { return backendExitObserved; } }
    internal bool IdleTerminationIssued { get { return idleTerminationIssued; } }
    /// <summary>
    /// Returns true once the backend is known to have exited, and caches its exit code on first
    /// sight. Returns false before the start or while the process runs. Exceptions from HasExited
    /// count as not yet observed.
    /// </summary>
    internal bool ObserveBackendExit() {
        lock (backendExitGate) {
            if (backendExitObserved) return true;
            if (!backendStarted) return false;
            try {
                if (!backend.HasExited) return false;
                exitCode = backend.ExitCode;
                backendExitObserved = true;
                return true;
            } catch (InvalidOperationException) { return false; } catch (System.ComponentModel.Win32Exception) { return false; }
        }
    }
    /// <summary>
    /// Returns true only when Kill was actually issued. If the process has already exited it
    /// returns false. If Kill throws but the exit is now visible it returns false, otherwise it
    /// rethrows.
    /// </summary>
    internal bool TerminateOwnedBackend() {
        lock (backendExitGate) {
            if (ObserveBackendExit()) return false;
            if (!backendStarted) throw new IOException("Owned backend process has not been verified.");
            try { backend.Kill(); return true; }
            catch (InvalidOperationException) { if (!ObserveBackendExit()) throw; }
            catch (System.ComponentModel.Win32Exception) { if (!ObserveBackendExit()) throw; }
            return false;
        }
    }
    internal ContinuationAdmission ContinuationAdmission { get { return options.Admission; } }
    /// <summary>
    /// True only after a client thread/resume for this thread succeeded with a reply naming the
    /// same thread. A null thread id gives false.
    /// </summary>
    internal bool HasFrontendResumedThread(string threadId) {
        bool lockTaken = false;
        try { Monitor.Enter(stateGate, ref lockTaken); return threadId != null && frontendResumedThreads.Contains(threadId); }
        finally { if (lockTaken) Monitor.Exit(stateGate); }
    }
    /// <summary>
    /// True while a client thread/resume for this thread is still waiting for its reply.
    /// </summary>
    internal bool HasPendingFrontendResumeThread(string threadId) {
        bool lockTaken = false;
        try { Monitor.Enter(stateGate, ref lockTaken); return threadId != null && frontendResumeRequests.Values.Contains(threadId); }
        finally { if (lockTaken) Monitor.Exit(stateGate); }
    }
    /// <summary>
    /// True only with at least one outstanding client request, no outstanding server request, and
    /// every outstanding client request classed read-only. With no client requests it is false.
    /// </summary>
    internal bool HasOnlyReadOnlyPendingRequests { get { bool lockTaken = false; try { Monitor.Enter(stateGate, ref lockTaken); return clientRequests.Count > 0 && pendingServerRequests.Count == 0 && clientRequests.Keys.All(key => readOnlyClientRequests.Contains(key)); } finally { if (lockTaken) Monitor.Exit(stateGate); } } }
    /// <summary>
    /// getAuthStatus is read-only only if every parameter is includeToken with a bool value or
    /// refreshToken equal to false. For example {includeToken:true} passes and {refreshToken:true}
    /// does not. Null or empty parameters pass. Other methods must be startup requests or appear in
    /// the fixed list.
    /// </summary>
    internal static bool IsReadOnlyFrontendRequest(string method, Dictionary<string,object> parameters) {
        if (ContinuationAdmission.IsReadOnlyDesktopStartupRequest(method, parameters)) return true;
        if (method == "getAuthStatus") return parameters == null || parameters.Keys.All(key =>
            (key == "includeToken" && parameters[key] is bool) ||
            (key == "refreshToken" && object.Equals(parameters[key], false)));
        return new[] { "account/read", "account/rateLimits/read", "model/list", "models/list", "config/read", "configRequirements/read", "experimentalFeature/list", "skills/list", "plugin/list", "app/list", "mcpServerStatus/list", "permissionProfile/list", "thread/list", "thread/read", "thread/loaded/list", "thread/turns/list", "thread/items/list", "thread/backgroundTerminals/list", "thread/goal/get", "environment/list", "environment/read", "fs/readFile", "fs/listDirectory", "fs/getMetadata", "fs/read", "fs/list", "fs/stat" }.Contains(method);
    }
    /// <summary>
    /// True only while the bridge is undisposed and the backend is running. The client must have a
    /// forwarded successful initialize reply and, when the options require it, must also have sent
    /// the initialized notification.
    /// </summary>
    internal bool TransportReady {
        get {
            bool lockTaken = false;
            try {
                Monitor.Enter(stateGate, ref lockTaken);
                return !disposed && BackendAlive() && initialized && initializeReplyForwarded && (!options.RequireInitializedNotification || clientInitialized);
            } finally { if (lockTaken) Monitor.Exit(stateGate); }
        }
    }
    /// <summary>
    /// Derives the pipe name, the internal id prefix and the catalog generation from one random
    /// 32-hex-digit id. It records the owner's start time, so OwnerAlive can later tell that
    /// process apart from a new one reusing its pid.
    /// </summary>
    public ManagedBridge(ManagedBridgeOptions options, TextReader clientInput, TextWriter clientOutput) {
        this.options = options; this.clientInput = clientInput; this.clientOutput = clientOutput;
        instanceId = Guid.NewGuid().ToString("N"); pipeName = "CodexAccountSwitcher.vscode." + instanceId;
        internalPrefix = "__cas_control_" + instanceId + ":";
        using (Process current = Process.GetCurrentProcess()) wrapperStartedUtc = Utc(current.StartTime);
        ownerPid = options.OwnerProcessId > 0 ? options.OwnerProcessId : ParentProcessId(); ownerStartedUtc = StartTime(ownerPid);
    }
    /// <summary>
    /// Returns null when the top-level JSON is not an object, for example an array or a number, and
    /// throws on malformed text. Objects come back as Dictionary&lt;string,object&gt; and arrays as
    /// object[].
    /// </summary>
    public static Dictionary<string,object> Parse(string value) { JavaScriptSerializer serializer = new JavaScriptSerializer(); serializer.MaxJsonLength = MaxLineChars; serializer.RecursionLimit = 256; return serializer.DeserializeObject(value) as Dictionary<string,object>; }
    public static string Encode(object value) { JavaScriptSerializer serializer = new JavaScriptSerializer(); serializer.MaxJsonLength = MaxLineChars; serializer.RecursionLimit = 256; return serializer.Serialize(value); }
    /// <summary>
    /// Map, Str and ArrayOf return null for a null container, a missing key or a value of another
    /// type. Str formats numbers and booleans with the invariant culture.
    /// </summary>
    private static Dictionary<string,object> Map(Dictionary<string,object> value,string name) { object item; return value != null && value.TryGetValue(name,out item) ? item as Dictionary<string,object> : null; }
    private static string Str(Dictionary<string,object> value,string name) { object item; return value != null && value.TryGetValue(name,out item) && item != null ? Convert.ToString(item,CultureInfo.InvariantCulture) : null; }
    private static object[] ArrayOf(Dictionary<string,object> value,string name) { object item; return value != null && value.TryGetValue(name,out item) ? item as object[] : null; }
    /// <summary>
    /// Prefixes by id type so the string id "1" and the numeric id 1 stay distinct: "s:1" versus
    /// "n:1".
    /// </summary>
    private static string Key(object id) { return id is string ? "s:" + (string)id : "n:" + Convert.ToString(id,CultureInfo.InvariantCulture); }
    private static string Utc(DateTime value) { return value.ToUniversalTime().ToString("o",CultureInfo.InvariantCulture); }
    /// <summary>
    /// Returns null if the process has exited or cannot be opened. A pid paired with its start time
    /// identifies a process across pid reuse.
    /// </summary>
    private static string StartTime(int pid) { try { using (Process p=Process.GetProcessById(pid)) return Utc(p.StartTime); } catch { return null; } }
    /// <summary>
    /// True only if ownerPid is still running with the same start time that the constructor
    /// recorded.
    /// </summary>
    private bool OwnerAlive() { return ownerPid > 0 && ownerStartedUtc != null && StartTime(ownerPid) == ownerStartedUtc; }
    private bool BackendAlive() { try { return backend != null && !backend.HasExited; } catch { return false; } }
    /// <summary>
    /// Rejects reparse points both before and after creation, then verifies the ACL actually
    /// present afterwards. A directory that already exists with broader access is therefore
    /// refused.
    /// </summary>
    public static void PrivateDirectory(string path) { EnsureNoReparsePoint(path); DirectorySecurity security=new DirectorySecurity(); SecurityIdentifier owner=WindowsIdentity.GetCurrent().User; security.SetOwner(owner); security.SetAccessRuleProtection(true,false); security.AddAccessRule(new FileSystemAccessRule(owner,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow)); Directory.CreateDirectory(path,security); EnsureNoReparsePoint(path); VerifyPrivateDirectorySecurity(Directory.GetAccessControl(path),owner); }
    /// <summary>
    /// The owner must be the current user. Any Allow rule, explicit or inherited, for another
    /// identity except LocalSystem throws. Deny rules are not examined.
    /// </summary>
    internal static void VerifyPrivateDirectorySecurity(DirectorySecurity security,SecurityIdentifier current) {
        if(!security.GetOwner(typeof(SecurityIdentifier)).Equals(current)) throw new IOException("Integration directory owner changed.");
        SecurityIdentifier localSystem=new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null);
        foreach(FileSystemAccessRule rule in security.GetAccessRules(true,true,typeof(SecurityIdentifier)))
            if(rule.AccessControlType==AccessControlType.Allow && !rule.IdentityReference.Equals(current) && !rule.IdentityReference.Equals(localSystem))
                throw new IOException("Integration directory is not private to this Windows user.");
    }
    /// <summary>
    /// CreateNew fails if the file already exists. The file gets a protected ACL granting only the
    /// current user, no sharing, and write-through writes.
    /// </summary>
    internal static FileStream CreatePrivateFile(string path) {
        EnsureNoReparsePoint(Path.GetDirectoryName(Path.GetFullPath(path)));
        SecurityIdentifier user=WindowsIdentity.GetCurrent().User;
        FileSecurity security=new FileSecurity(); security.SetOwner(user); security.SetAccessRuleProtection(true,false);
        security.AddAccessRule(new FileSystemAccessRule(user,FileSystemRights.FullControl,AccessControlType.Allow));
        return new FileStream(path,FileMode.CreateNew,FileSystemRights.ReadData|FileSystemRights.WriteData|FileSystemRights.AppendData|FileSystemRights.ReadExtendedAttributes|FileSystemRights.WriteExtendedAttributes|FileSystemRights.ReadAttributes|FileSystemRights.WriteAttributes|FileSystemRights.ReadPermissions,FileShare.None,4096,FileOptions.WriteThrough,security);
    }
    /// <summary>
    /// Walks from the full path up to its root. Any existing directory on the way that is a reparse
    /// point throws, and parts that do not exist are skipped.
    /// </summary>
    public static void EnsureNoReparsePoint(string path) { DirectoryInfo directory=new DirectoryInfo(Path.GetFullPath(path)); while(directory!=null) { if(directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint)!=0) throw new IOException("A reparse point is not supported for integration files."); directory=directory.Parent; } }
    /// <summary>
    /// Quotes one argument for Windows command-line parsing. Backslashes are doubled only before a
    /// quote or before the closing quote. Example: a\"b becomes "a\\\"b", and dir\ becomes "dir\\",
    /// while a\b stays "a\b".
    /// </summary>
    public static string QuoteArgument(string value) {
        StringBuilder output=new StringBuilder("\"");
        int pending=0;
        foreach(char character in value) {
            if(character=='\\') { pending++; continue; }
            if(character=='"') { output.Append('\\',pending*2+1); output.Append(character); pending=0; continue; }
            output.Append('\\',pending); pending=0; output.Append(character);
        }
        return output.Append('\\',pending*2).Append('"').ToString();
    }
    /// <summary>
    /// Runs the whole lifetime and returns only after the backend has exited and the bridge is
    /// disposed.
    /// </summary>
    public void Run() {
        // The catalog directory is made private before any catalog file is written into it.
        string directory=options.CatalogDirectory ?? ManagedBridgeOptions.DefaultCatalogDirectory; PrivateDirectory(directory); catalogPath=Path.Combine(directory,instanceId+".json");
        ProcessStartInfo info=new ProcessStartInfo(options.BackendExecutable,string.Join(" ",(options.BackendArguments ?? new string[0]).Select(QuoteArgument))){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=new UTF8Encoding(false),StandardErrorEncoding=new UTF8Encoding(false)};
        if(options.BackendWorkingDirectory!=null) info.WorkingDirectory=options.BackendWorkingDirectory;
        // Only the listed variable names are accepted, and the originator override only with its
        // single fixed value. Anything else aborts startup. A null value removes the variable from
        // the child's environment.
        if (options.BackendEnvironment != null) foreach (var change in options.BackendEnvironment) {
            if (!new[] {"CODEX_APP_TOOLS_PIPE_PATH","CODEX_MCP_NODE_PATH","CODEX_BROWSER_USE_NODE_PATH","CODEX_ELECTRON_RESOURCES_PATH","CODEX_CLI_PATH","CODEX_INTERNAL_ORIGINATOR_OVERRIDE"}.Contains(change.Key) ||
                (change.Key=="CODEX_INTERNAL_ORIGINATOR_OVERRIDE" && change.Value!="Codex Desktop")) throw new IOException("An unsupported managed backend environment key was supplied.");
            if (change.Value==null) info.EnvironmentVariables.Remove(change.Key); else info.EnvironmentVariables[change.Key]=change.Value;
        }
        // backendStarted is set only after Start succeeds, so ObserveBackendExit and
        // TerminateOwnedBackend never query a process that did not start.
        backend=new Process(){StartInfo=info}; if(!backend.Start()) throw new IOException("The managed backend could not start.");
        backendStarted=true;
        try {
            // The encoder throws on invalid UTF-16, and "\n" line endings give every protocol line
            // a single LF terminator.
            backendInput=new StreamWriter(backend.StandardInput.BaseStream,new UTF8Encoding(false,true),4096){NewLine="\n"}; backendPid=backend.Id; backendStartedUtc=Utc(backend.StartTime);
            // Set before the reader and client loops start, so HostForward callers can proceed
            // once input exists.
            backendReady.Set();
            // The reader must run before state becomes running, so replies are consumed from the
            // start. The control pipe is opened only after the catalog that names it has been
            // written.
            backendReaderTask=Task.Factory.StartNew(ReadBackend,TaskCreationOptions.LongRunning); Task.Factory.StartNew(DrainStderr,TaskCreationOptions.LongRunning); lock(stateGate){state="running"; WriteCatalog();} if(!options.DisableControlPipe) Task.Factory.StartNew(ServeControl,TaskCreationOptions.LongRunning);
            // The client loop runs until input EOF. An oversized or unreadable line ends it and
            // marks the runtime unknown.
            Task client=Task.Factory.StartNew(()=>{try{string line; while((line=ReadLine(clientInput,MaxLineChars))!=null)ForwardClient(line);}catch{MarkUnknown("clientStreamFailed");}},TaskCreationOptions.LongRunning);
            // Polls every 100 ms for client EOF. It also stops if the backend dies without a
            // deliberate shutdown being under way.
            while(!client.Wait(100)) { lock(stateGate) { if(!expectedExit && !BackendAlive()) break; } }
            // Gives the reader up to one second to forward the backend's final output and record
            // its exit before cleanup.
            if(!BackendAlive()) backendReaderTask.Wait(1000);
        } catch { MarkUnknown("clientStreamFailed"); }
        finally { lock(stateGate) { frozen=true; } CloseBackendInput(); while(BackendAlive()) Thread.Sleep(100); ObserveBackendExit(); Dispose(); }
    }
    /// <summary>
    /// Reads one character at a time and strips a trailing CR. It throws once a line reaches the
    /// limit without a newline. At EOF it returns the partial text, or null if none was read.
    /// </summary>
    private static string ReadLine(TextReader input,int limit) { StringBuilder value=new StringBuilder(); int character; while((character=input.Read())>=0) { if(character=='\n') return value.ToString().TrimEnd('\r'); if(value.Length>=limit) throw new IOException("Protocol line exceeded the size limit."); value.Append((char)character); } return value.Length==0 ? null : value.ToString(); }
    private void WriteClient(string line) { lock(outputGate) { clientOutput.WriteLine(line); clientOutput.Flush(); } }
    /// <summary>
    /// Throws when the backend has exited or input was never created. Callers treat the throw as a
    /// failed write.
    /// </summary>
    private void WriteBackend(string line) { lock(backendWriteGate) { if(!BackendAlive() || backendInput==null) throw new IOException("Backend unavailable."); backendInput.WriteLine(line); backendInput.Flush(); } }
    /// <summary>
    /// The deadline is shared with the caller's clock, so time spent waiting for the lock counts,
    /// and it is checked again after acquiring it. turn/interrupt rechecks authorization right
    /// before the line is sent.
    /// </summary>
    private void WriteControllerMessage(string line,string method,Stopwatch clock,int timeout) {
        int remaining=timeout-(int)clock.ElapsedMilliseconds;
        if(remaining<=0 || !Monitor.TryEnter(backendWriteGate,remaining)) throw new IOException("Controller write deadline expired.");
        try {
            if(clock.ElapsedMilliseconds>=timeout) throw new IOException("Controller write deadline expired.");
            if(method=="turn/interrupt" && !ControlEnabled()) throw new IOException("Integration control authorization was revoked.");
            if(!BackendAlive()) throw new IOException("Backend unavailable.");
            backendInput.WriteLine(line); backendInput.Flush();
        } finally { Monitor.Exit(backendWriteGate); }
    }
    /// <summary>
    /// Answers a client request with an error carrying its original id, without involving the
    /// backend.
    /// </summary>
    private void RejectClient(object id,string message) { WriteClient(Encode(new {id=id,error=new {code=-32070,message=message}})); }
    /// <summary>
    /// In-process entry point. The bounded mode makes unparsable lines and slow writes throw to the
    /// caller instead of being forwarded raw.
    /// </summary>
    internal void HostForward(string line) { if(!options.EnableHostControl || line==null || line.Length>MaxLineChars || disposed) throw new IOException("Desktop forwarding is unavailable."); if(!backendReady.Wait(5000)) throw new IOException("Desktop backend startup deadline expired."); ForwardClient(line,true); }
    /// <summary>
    /// Classifies a client line as a request (method and id), a response (id only) or a
    /// notification (method only). It admits or rejects it under stateGate, records tracking state,
    /// then writes it to the backend outside the lock.
    /// </summary>
    private void ForwardClient(string line, bool bounded=false) {
        // On the stream path, text that is not JSON is still forwarded, but marks the protocol
        // unhealthy. On the bounded path it is refused.
        Dictionary<string,object> message=null; try { message=Parse(line); } catch { if(bounded) { MarkUnknown("unrecognizedClientProtocol"); throw new IOException("Invalid desktop protocol."); } ForwardUnrecognized(line); return; }
        if(message==null) { if(bounded) { MarkUnknown("unrecognizedClientProtocol"); throw new IOException("Invalid desktop protocol."); } ForwardUnrecognized(line); return; }
        object id; bool hasId=message.TryGetValue("id",out id); string method=Str(message,"method"); bool request=method!=null && hasId; string reject=null;
        lock(stateGate) {
            // Checks run in order: reserved id namespace, dead backend, freeze, unverified
            // continuation owner for turn/start or turn/steer while the admission is armed, then
            // the admission's own ShouldAllow.
            if(request) {
                if(id is string && ((string)id).StartsWith(internalPrefix,StringComparison.Ordinal)) reject="Reserved bridge request namespace.";
                else if(!BackendAlive()) reject="Managed Codex backend is unavailable.";
                else if(frozen) reject="Account switching is in progress. Retry after the Codex integration reconnects.";
                else if(options.Admission!=null && options.Admission.IsArmed &&
                    (method=="turn/start" || method=="turn/steer") &&
                    options.IsContinuationOwner!=null && !options.IsContinuationOwner()) reject="This owned backend has not been verified as the restored conversation owner.";
                else if(options.Admission!=null && !options.Admission.ShouldAllow(method,Map(message,"params"))) reject="The restored conversation is reserved for a single account-switch continuation.";
                else {
                    string key=Key(id);
                    // A reused id overwrites the earlier entry, so replies can no longer be
                    // matched reliably, and the protocol is marked unhealthy.
                    if(clientRequests.ContainsKey(key)) { protocolHealthy=false; reason="duplicateClientRequestId"; }
                    // A new initialize resets the handshake, so TransportReady stays false until
                    // the fresh reply is forwarded.
                    if(method=="initialize") { initialized=false; initializeReplyForwarded=false; clientInitialized=false; }
                    clientRequests[key]=method; activitySequence++; if(IsReadOnlyFrontendRequest(method,Map(message,"params"))) readOnlyClientRequests.Add(key); else readOnlyClientRequests.Remove(key);
                    // Projection failure stores null. If the reply is authoritative, that removes
                    // any stored context for the resulting thread.
                    if(method=="thread/start" || method=="thread/resume") { string context=null; try { context=ContinuationAdmission.ProjectFrontendContext(Map(message,"params"),options.VerifyAppCommand); } catch {} frontendContextRequests[key]=context; }
                    if(method=="thread/resume") { string requestedThread=Str(Map(message,"params"),"threadId"); if(!string.IsNullOrEmpty(requestedThread)) frontendResumeRequests[key]=requestedThread; }
                    if(method=="turn/start" && options.Admission!=null) { string operation=Str(Map(message,"params"),"clientUserMessageId"); if(operation==options.Admission.ReservedOperationId) continuationRequests[key]=operation; }
                    // Each spawn must name a fresh handle. A missing handle or a repeat marks the
                    // protocol unhealthy and tracks nothing.
                    if(method=="process/spawn") {
                        string processKey=Str(Map(message,"params"),"processHandle");
                        if(processKey==null) { protocolHealthy=false; reason="unknownProcessHandle"; }
                        else if(spawnedProcesses.Add(processKey)) processRequests[key]=processKey;
                        else { protocolHealthy=false; reason="duplicateProcessHandle"; }
                    }
                }
            } else {
                // While the admission is armed, client notifications other than initialized are
                // dropped silently, with no reply and no forwarding.
                if(method!=null && !hasId && options.Admission!=null && options.Admission.IsArmed && method!="initialized") return;
                // A client answer to a server request clears that request. This is allowed even
                // when frozen, so outstanding work can drain.
                if(method==null && hasId) { pendingServerRequests.Remove(Key(id)); activitySequence++; }
                else if(frozen && method!="initialized") { protocolHealthy=false; reason="notificationDuringQuiesce"; return; }
            }
            // Counted under the same lock as admission, so a concurrent snapshot sees either the
            // tracked request or the in-flight count.
            if(reject==null) inFlightForwards++;
        }
        // Rejections are written after stateGate is released, keeping client output out of the
        // state lock.
        if(reject!=null) { RejectClient(id,reject); return; }
        try {
            // The bounded path gives the write 5 seconds in a separate task. The task can still
            // finish after the caller has been told it failed.
            if(!bounded) WriteBackend(line);
            else { Task sent=Task.Factory.StartNew(()=>WriteBackend(line)); if(!sent.Wait(5000)) throw new IOException("Desktop backend write deadline expired."); sent.GetAwaiter().GetResult(); }
            // clientInitialized is set only after the notification has actually reached the
            // backend.
            if(method=="initialized" && !hasId) { lock(stateGate) { clientInitialized=true; activitySequence++; } }
        } catch {
            // On a failed write the request's tracking is undone so it does not count as pending,
            // and the client receives an error reply.
            MarkUnknown("backendWriteFailed");
            if(request) { lock(stateGate) { clientRequests.Remove(Key(id)); readOnlyClientRequests.Remove(Key(id)); frontendResumeRequests.Remove(Key(id)); frontendContextRequests.Remove(Key(id)); } RejectClient(id,"Managed Codex backend is unavailable."); }
            if(bounded) throw new IOException("Desktop forwarding did not complete safely.");
        }
        finally { lock(stateGate) { inFlightForwards--; activitySequence++; } }
    }
    /// <summary>
    /// Marks the protocol unhealthy. While frozen the line is dropped, otherwise it is written raw
    /// with the same in-flight accounting as ForwardClient.
    /// </summary>
    private void ForwardUnrecognized(string line) { lock(stateGate) { protocolHealthy=false; reason="unrecognizedClientProtocol"; if(frozen) return; inFlightForwards++; } try { WriteBackend(line); } finally { lock(stateGate) { inFlightForwards--; activitySequence++; } } }
    /// <summary>
    /// Forwards backend output to the client and updates tracking until EOF or an error. When the
    /// loop ends it waits for exit. The state becomes quiesced only if a deliberate shutdown
    /// completed and the exit code was 0 or followed an idle termination. It then fails waiting Rpc
    /// calls and rewrites the catalog.
    /// </summary>
    private void ReadBackend() {
        // With host control, BackendLineReader allows lines up to 134217728 characters and reports
        // longer ones as oversized. Without it, ReadLine throws past MaxLineChars and the loop
        // ends.
        try { var reader=options.EnableHostControl ? new BackendLineReader(backend.StandardOutput,DesktopHistoryReply.MaximumBytes) : null; while(true) { bool oversized=false; string line=reader==null?ReadLine(backend.StandardOutput,MaxLineChars):reader.Read(out oversized); if(line==null) break;
            // Replies that are oversized, or large by DesktopHistoryReply.IsLarge, are replaced
            // rather than parsed. exceedsLimit is set when the line was cut or its UTF-8 byte
            // count passes the same figure.
            if(reader!=null && (oversized || DesktopHistoryReply.IsLarge(line))) { HandleLargeDesktopReply(line,oversized || System.Text.Encoding.UTF8.GetByteCount(line)>DesktopHistoryReply.MaximumBytes); continue; }
            Dictionary<string,object> message=null; try { message=Parse(line); } catch { MarkUnknown("unrecognizedBackendProtocol"); }
            bool internalReply=false; bool initializeReply=false;
            // Replies to internal ids complete the waiting Rpc and are never forwarded to the
            // client.
            if(message!=null) { object id; bool hasId=message.TryGetValue("id",out id); string method=Str(message,"method"); if(method==null && hasId && id is string && ((string)id).StartsWith(internalPrefix,StringComparison.Ordinal)) { TaskCompletionSource<Dictionary<string,object>> completion=null; lock(stateGate) { internalRequests.TryGetValue((string)id,out completion); internalRequests.Remove((string)id); } if(completion!=null) completion.TrySetResult(message); internalReply=true; }
            else { if(method==null && hasId && !message.ContainsKey("error") && Map(message,"result")!=null) { lock(stateGate) initializeReply=clientRequests.TryGetValue(Key(id),out string liveMethod) && liveMethod=="initialize"; } ObserveBackend(message,id,hasId,method); } } else MarkUnknown("unrecognizedBackendProtocol");
            // Lines go to the client verbatim, even unparsable ones. initializeReplyForwarded is
            // set after the write, so TransportReady is true only once the client has the reply.
            if(!internalReply) { WriteClient(line); if(initializeReply) lock(stateGate) { initializeReplyForwarded=true; activitySequence++; } }
            }
        } catch { MarkUnknown("backendStreamFailed"); }
        finally { try { backend.WaitForExit(); } catch {} lock(stateGate) { bool ownedExit=expectedExit && eofAttempted && backendInputClosed && !BackendAlive() && (backend.ExitCode==0 || idleTerminationIssued); state=ownedExit?"quiesced":"unknown"; reason=ownedExit?null:"backendExitedUnexpectedly"; foreach(TaskCompletionSource<Dictionary<string,object>> pending in internalRequests.Values) pending.TrySetException(new IOException("Backend disconnected.")); internalRequests.Clear(); try{WriteCatalog();}catch{protocolHealthy=false;reason="catalogUnavailable";} } }
    }
    /// <summary>
    /// Buffered line reader with bounded memory. Once a line would pass the limit, it keeps only
    /// its first min(4096, limit) characters and discards the rest up to the newline.
    /// </summary>
    internal sealed class BackendLineReader {
        private readonly TextReader input; private readonly int limit; private readonly char[] buffer=new char[16384]; private int offset, available;
        internal BackendLineReader(TextReader input,int limit) { this.input=input; this.limit=limit; }
        internal string Read(out bool oversized) {
            oversized=false; StringBuilder value=new StringBuilder();
            while(true) {
                // A read of zero characters is EOF. Leftover text without a newline is returned as
                // the last line.
                if(offset==available) { available=input.Read(buffer,0,buffer.Length); offset=0; if(available==0) return value.Length==0?null:value.ToString(); }
                int separator=Array.IndexOf(buffer,'\n',offset,available-offset);
                // count covers the characters up to the newline in this buffer, or all remaining
                // characters when there is none.
                int count=(separator<0?available:separator)-offset;
                if(!oversized) {
                    // Example: with 134217000 characters held and a 2000-character chunk, the
                    // chunk does not fit. take = 4096 - 134217000 is negative, so nothing is
                    // appended, the value is cut to 4096 characters and later chunks are skipped.
                    if(count>limit-value.Length) { int visible=Math.Min(4096,limit); int take=Math.Min(visible-value.Length,count); if(take>0) value.Append(buffer,offset,take); value=new StringBuilder(value.ToString(0,Math.Min(visible,value.Length))); oversized=true; }
                    else value.Append(buffer,offset,count);
                }
                // The newline itself is consumed so the next Read starts after it, and a trailing
                // CR is trimmed.
                offset+=count; if(separator>=0) { offset++; return value.ToString().TrimEnd('\r'); }
            }
        }
    }
    /// <summary>
    /// Handles a large backend reply without fully parsing it. Only the envelope is read to find
    /// the id.
    /// </summary>
    private void HandleLargeDesktopReply(string line,bool exceedsLimit) {
        object id; bool isResult; if(!DesktopHistoryReply.TryReadEnvelope(line,out id,out isResult)) { MarkUnknown("desktopResponseUnavailable"); return; }
        // The method comes from the client request with that id. It stays null for internal ids
        // and unknown ids.
        string method; lock(stateGate) clientRequests.TryGetValue(Key(id),out method);
        bool historyMethod=method=="thread/read" || method=="thread/resume" || method=="thread/turns/list" || method=="thread/items/list";
        // The original line reaches the client only for the four history-reading methods, when
        // TryReadEnvelope reports isResult and the line is within the limit. Otherwise the client
        // gets an error reply in its place.
        bool forwardIdentityReply=historyMethod && isResult && !exceedsLimit;
        // completed is the substitute message used for bookkeeping and for internal waiters. It
        // has an empty result in the pass-through case and an error otherwise.
        Dictionary<string,object> completed=new Dictionary<string,object>{{"id",id}};
        if(forwardIdentityReply) completed["result"]=new Dictionary<string,object>();
        else completed["error"]=new {code=-32070,message="This Codex response exceeded the managed desktop reply limit."};
        // Internal callers receive the substitute, and nothing is forwarded to the client.
        if(id is string && ((string)id).StartsWith(internalPrefix,StringComparison.Ordinal)) {
            TaskCompletionSource<Dictionary<string,object>> request; bool handled=false;
            lock(stateGate) { handled=internalRequests.TryGetValue((string)id,out request); if(handled) internalRequests.Remove((string)id); }
            if(request!=null) request.TrySetResult(completed); return;
        }
        // A reply whose id matches no client request is not forwarded and makes the runtime
        // unknown.
        if(method==null) { MarkUnknown("desktopResponseUnavailable"); return; }
        // Bookkeeping runs on the substitute, so the client request is closed just as a normal
        // reply would close it.
        ObserveBackend(completed,id,true,null);
        WriteClient(forwardIdentityReply ? line : Encode(completed));
    }
    /// <summary>
    /// Updates tracking from one backend message under stateGate. Replies close their client
    /// request and settle the related maps. Backend requests become pending server requests.
    /// Notifications update turns and processes. Replies with ids the bridge did not record are
    /// ignored.
    /// </summary>
    private void ObserveBackend(Dictionary<string,object> message,object id,bool hasId,string method) {
        lock(stateGate) {
            if(method==null) {
                if(hasId) {
                    string requestKey=Key(id);
                    string requestedMethod;
                    if(clientRequests.TryGetValue(requestKey,out requestedMethod)) {
                        clientRequests.Remove(requestKey); readOnlyClientRequests.Remove(requestKey); activitySequence++;
                        if(requestedMethod=="initialize") {
                            // The handshake counts as done only when the initialize reply carries
                            // no error.
                            initialized=!message.ContainsKey("error");
                            reason=initialized?null:"initializeFailed";
                        }
                        string frontendContext;
                        if(frontendContextRequests.TryGetValue(requestKey,out frontendContext)) {
                            frontendContextRequests.Remove(requestKey);
                            string outcomeThread=Str(Map(Map(message,"result"),"thread"),"id"),requestedThread;
                            // The context is stored only for thread/start, or for a resume whose
                            // reply names the requested thread. A resume that lands on another
                            // thread leaves stored contexts untouched.
                            bool authoritative=requestedMethod=="thread/start" || (frontendResumeRequests.TryGetValue(requestKey,out requestedThread) && requestedThread==outcomeThread);
                            if(!message.ContainsKey("error") && !string.IsNullOrEmpty(outcomeThread) && authoritative) { if(frontendContext==null) frontendContexts.Remove(outcomeThread); else frontendContexts[outcomeThread]=frontendContext; }
                        }
                        string processHandle;
                        if(processRequests.TryGetValue(requestKey,out processHandle)) {
                            processRequests.Remove(requestKey);
                            // A failed spawn releases its handle so it no longer counts as
                            // background work and may be reused.
                            if(message.ContainsKey("error")) spawnedProcesses.Remove(processHandle);
                        }
                        string resumedThread;
                        if(frontendResumeRequests.TryGetValue(requestKey,out resumedThread)) {
                            frontendResumeRequests.Remove(requestKey);
                            // The thread is recorded as resumed only on success with a matching
                            // thread id in the reply.
                            if(!message.ContainsKey("error") && Str(Map(Map(message,"result"),"thread"),"id")==resumedThread) frontendResumedThreads.Add(resumedThread);
                        }
                        string quotaOperation;
                        if(continuationRequests.TryGetValue(requestKey,out quotaOperation)) {
                            continuationRequests.Remove(requestKey);
                            string quotaTurnId=Str(Map(Map(message,"result"),"turn"),"id");
                            // The accepted turn id is passed to the admission only when the reply
                            // succeeded and names a turn.
                            if(!message.ContainsKey("error") && !string.IsNullOrEmpty(quotaTurnId) && options.Admission!=null) options.Admission.RecordAcceptedTurn(quotaOperation,quotaTurnId);
                        }
                    }
                    // Replies never fall through to the notification handling below.
                    return;
                }
            }
            Dictionary<string,object> parameters=Map(message,"params");
            // A backend message with both id and method is a request to the client. It stays
            // pending until answered or until serverRequest/resolved.
            if(hasId) { pendingServerRequests.Add(Key(id)); activitySequence++; }
            // A turn/started without thread or turn id makes the runtime unknown. A later
            // turn/started on the same thread replaces the tracked turn.
            if(method=="turn/started") { string thread=Str(parameters,"threadId"),turn=Str(Map(parameters,"turn"),"id"); if(thread==null || turn==null) { protocolHealthy=false; reason="unknownTurn"; } else activeTurns[thread]=turn; activitySequence++; }
            else if(method=="turn/completed") { string thread=Str(parameters,"threadId"),turn=Str(Map(parameters,"turn"),"id"); string currentTurn; if(thread!=null && activeTurns.TryGetValue(thread,out currentTurn) && currentTurn==turn) activeTurns.Remove(thread); activitySequence++; }
            else if(method=="serverRequest/resolved") { if(parameters!=null && parameters.ContainsKey("requestId")) pendingServerRequests.Remove(Key(parameters["requestId"])); activitySequence++; }
            else if(method=="process/exited") { string handle=Str(parameters,"processHandle"); if(handle!=null) spawnedProcesses.Remove(handle); activitySequence++; }
            else if(method=="thread/status/changed" || method=="thread/started" || method=="thread/closed") activitySequence++;
        }
    }
    /// <summary>
    /// Reads and discards stderr so the backend never blocks on a full stderr pipe.
    /// </summary>
    private void DrainStderr() { try { char[] buffer=new char[4096]; while(backend.StandardError.Read(buffer,0,buffer.Length)>0) { } } catch {} }
    /// <summary>
    /// Marks the runtime unknown with a reason code. Recovery is not possible, because
    /// protocolHealthy never returns to true.
    /// </summary>
    private void MarkUnknown(string code) { lock(stateGate) { protocolHealthy=false; reason=code; } }
    /// <summary>
    /// Sends one internal request and waits for its reply. The caller's clock and timeout are
    /// shared, so successive calls spend one budget: with timeout 5000 and 3200 ms already used,
    /// both write and reply must finish within 1800 ms. A write timeout also marks the runtime
    /// unknown, because the line may be half written.
    /// </summary>
    private Dictionary<string,object> Rpc(string method, object parameters, Stopwatch clock, int timeout) {
        string id = internalPrefix + Interlocked.Increment(ref requestSequence).ToString(CultureInfo.InvariantCulture);
        TaskCompletionSource<Dictionary<string,object>> response = new TaskCompletionSource<Dictionary<string,object>>();
        lock(stateGate) internalRequests.Add(id,response);
        try {
            string line = Encode(new {id=id,method=method,@params=parameters});
            Task write=Task.Factory.StartNew(()=>WriteControllerMessage(line,method,clock,timeout));
            int remaining=timeout-(int)clock.ElapsedMilliseconds;
            if(remaining<=0 || !write.Wait(remaining)) { MarkUnknown("backendWriteTimeout"); throw new IOException("runtimeQueryTimeout"); }
            remaining=timeout-(int)clock.ElapsedMilliseconds;
            if(remaining<=0 || !response.Task.Wait(remaining)) throw new IOException("runtimeQueryTimeout");
            // An error reply, or a result that is not an object, becomes an IOException with a
            // short reason.
            Dictionary<string,object> message=response.Task.Result; if(message.ContainsKey("error")) throw new IOException("runtimeQueryRejected");
            Dictionary<string,object> result=Map(message,"result"); if(result==null) throw new IOException("runtimeQueryInvalid"); return result;
        } finally { lock(stateGate) internalRequests.Remove(id); }
    }
    /// <summary>
    /// Measures current work. Local fast paths come first, then paged backend queries for loaded
    /// threads, their status and background terminals, and finally local counts. The result is
    /// Known only if the activity sequence did not change meanwhile.
    /// </summary>
    private Snapshot ReadSnapshot(Stopwatch clock,int timeout) {
        Snapshot value = new Snapshot();
        // The sequence is captured before anything else. A quiesced, exited backend is known idle.
        // A dead backend, an incomplete handshake or an unhealthy protocol returns unknown with a
        // reason, without querying.
        lock(stateGate) { value.Sequence = activitySequence; if(state=="quiesced" && !BackendAlive()) { value.Known=true; value.Idle=true; return value; } if(!BackendAlive()) { value.Reason=reason ?? "backendUnavailable"; return value; } if(!initialized || !initializeReplyForwarded || (options.RequireInitializedNotification && !clientInitialized)) { value.Reason=reason=="initializeFailed"?reason:"initializing"; return value; } if(!protocolHealthy) { value.Reason=reason ?? "backendUnavailable"; return value; }
            // With host control, an outstanding client history request reports the conversation as
            // loading, without querying the backend.
            if(options.EnableHostControl && clientRequests.Values.Any(method=>method=="thread/resume" || method=="thread/read" || method=="thread/list" || method=="thread/turns/list" || method=="thread/items/list")) { value.Pending=clientRequests.Count+pendingServerRequests.Count+inFlightForwards; value.Reason="desktopConversationLoading"; return value; } }
        try {
            // Pages through loaded threads, at most 100 further pages. A repeated cursor or a
            // duplicate thread id aborts the query.
            HashSet<string> loaded = new HashSet<string>(); string cursor=null; HashSet<string> cursors=new HashSet<string>(); int pages=0;
            while(true) {
                if(pages>=100) throw new IOException("paginationLimit");
                Dictionary<string,object> response=Rpc("thread/loaded/list",new {cursor=cursor,limit=100},clock,timeout); object[] identifiers=ArrayOf(response,"data"); if(identifiers==null) throw new IOException("runtimeQueryInvalid");
                foreach(object item in identifiers) { string identifier=item as string; if(identifier==null || !loaded.Add(identifier)) throw new IOException("runtimeQueryInvalid"); }
                cursor=Str(response,"nextCursor"); if(cursor==null) break; if(!cursors.Add(cursor)) throw new IOException("paginationLoop"); pages++;
            }
            foreach(string identifier in loaded) {
                // Each loaded thread is read. Active ones count, and carry their turn id when one
                // was tracked. Any status other than active, idle or notLoaded aborts the query.
                Dictionary<string,object> thread=Map(Rpc("thread/read",new {threadId=identifier,includeTurns=false},clock,timeout),"thread"); string type=Str(Map(thread,"status"),"type");
                if(type=="active") { value.Active++; lock(stateGate) { string turn; if(activeTurns.TryGetValue(identifier,out turn)) value.Turns[identifier]=turn; } }
                else if(type!="idle" && type!="notLoaded") throw new IOException("unknownThreadState");
                // Background terminals are paged per thread with the same cursor and page bounds.
                cursor=null; cursors.Clear(); int terminalPages=0;
                while(true) {
                    if(terminalPages>=100) throw new IOException("paginationLimit");
                    Dictionary<string,object> terminals=Rpc("thread/backgroundTerminals/list",new {threadId=identifier,cursor=cursor,limit=100},clock,timeout); object[] values=ArrayOf(terminals,"data"); if(values==null) throw new IOException("runtimeQueryInvalid"); value.Background+=values.Length;
                    cursor=Str(terminals,"nextCursor"); if(cursor==null) break; if(!cursors.Add(cursor)) throw new IOException("paginationLoop"); terminalPages++;
                }
            }
            // Example: a turn/started arriving mid-query bumps activitySequence, so Sequence no
            // longer matches and the snapshot reports runtimeChangedDuringQuery, not idle.
            lock(stateGate) { value.Pending=clientRequests.Count+pendingServerRequests.Count+inFlightForwards; value.Background += spawnedProcesses.Count; value.Known=protocolHealthy && value.Sequence==activitySequence; value.Reason=value.Known?null:"runtimeChangedDuringQuery"; value.Idle=value.Known && value.Active==0 && value.Pending==0 && value.Background==0; }
        } catch { value.Known=false; value.Idle=false; value.Reason="runtimeQueryUnavailable"; }
        return value;
    }
    /// <summary>
    /// Status object for control callers. The snapshot's reason wins, otherwise the bridge's
    /// current reason is reported.
    /// </summary>
    private object Result(Snapshot snapshot) { lock(stateGate) return new {protocolVersion=1,instanceId=instanceId,generation=instanceId,state=state,known=snapshot.Known,idle=snapshot.Idle,transportReady=TransportReady,activeTurns=snapshot.Active,pendingRequests=snapshot.Pending,backgroundTerminals=snapshot.Background,backendPid=backendPid,backendStartedUtc=backendStartedUtc,ownerAlive=OwnerAlive(),controlEnabled=ControlEnabled(),requiresReload=state=="quiesced",resumeRequested=resumeRequested,reason=snapshot.Reason ?? reason}; }
    /// <summary>
    /// Reads a thread without turns and requires the reply to name the same thread.
    /// </summary>
    private Dictionary<string,object> ContinuationThread(string threadId,Stopwatch clock,int timeout) { var thread=Map(Rpc("thread/read",new{threadId=threadId,includeTurns=false},clock,timeout),"thread"); if(thread==null || Str(thread,"id")!=threadId) throw new IOException("Continuation thread identity changed."); return thread; }
    /// <summary>
    /// Asks for the newest turns first and uses only the newest. Returns null when the thread has
    /// no turns, and throws when that turn lacks an id.
    /// </summary>
    private Dictionary<string,object> ContinuationTurn(string threadId,Stopwatch clock,int timeout) { var rows=Rpc("thread/turns/list",new{threadId=threadId,sortDirection="desc",itemsView="notLoaded",limit=2},clock,timeout); object[] data=ArrayOf(rows,"data"); if(data==null || data.Length==0) return null; var turn=data[0] as Dictionary<string,object>; if(turn==null || string.IsNullOrEmpty(Str(turn,"id"))) throw new IOException("Continuation turn identity unavailable."); return turn; }
    /// <summary>
    /// True only for a failed turn whose error.codexErrorInfo is the string "usageLimitExceeded".
    /// </summary>
    private static bool QuotaFailedTurn(Dictionary<string,object> turn) { if(Str(turn,"status")!="failed") return false; var error=Map(turn,"error"); object info; return error!=null && error.TryGetValue("codexErrorInfo",out info) && info is string && (string)info=="usageLimitExceeded"; }
    /// <summary>
    /// Requires non-null approval policy, sandbox and reviewer, while the permission profile may be
    /// absent. The result is encoded as one JSON string so prepare can compare it exactly with the
    /// captured value.
    /// </summary>
    private static string ContinuationPolicies(Dictionary<string,object> resumed) { object approval,sandbox,reviewer; if(!resumed.TryGetValue("approvalPolicy",out approval) || approval==null || !resumed.TryGetValue("sandbox",out sandbox) || sandbox==null || !resumed.TryGetValue("approvalsReviewer",out reviewer) || reviewer==null) throw new IOException("Continuation permissions unavailable."); object profile; resumed.TryGetValue("activePermissionProfile",out profile); return Encode(new {approvalPolicy=approval,approvalsReviewer=reviewer,sandbox=sandbox,permissions=profile}); }
    /// <summary>
    /// A missing goal key gives false and a null goal gives true. Otherwise the goal must belong to
    /// the thread and be paused, blocked, budgetLimited or complete.
    /// </summary>
    private static bool InactiveContinuationGoal(Dictionary<string,object> response,string threadId) { object value; if(response==null || !response.TryGetValue("goal",out value)) return false; if(value==null) return true; var goal=value as Dictionary<string,object>; return goal!=null && Str(goal,"threadId")==threadId && new[]{"paused","blocked","budgetLimited","complete"}.Contains(Str(goal,"status")); }
    /// <summary>
    /// Resumes the thread without turns and builds a receipt of its settings. It requires a rooted
    /// cwd, a model, a provider, no disabled plugins, the default or a null collaboration mode, and
    /// a frontend context set by an authoritative client start or resume.
    /// </summary>
    private Dictionary<string,object> ContinuationContext(string threadId,Stopwatch clock,int timeout,string expectedFrontendContext=null) {
        Dictionary<string,object> resumed=Rpc("thread/resume",new{threadId=threadId,excludeTurns=true},clock,timeout),thread=Map(resumed,"thread");
        if(thread==null || Str(thread,"id")!=threadId) throw new IOException("Continuation resume changed thread identity.");
        string cwd=Str(resumed,"cwd"),model=Str(resumed,"model"),provider=Str(resumed,"modelProvider");
        if(string.IsNullOrWhiteSpace(cwd) || !Path.IsPathRooted(cwd) || string.IsNullOrWhiteSpace(model) || string.IsNullOrWhiteSpace(provider)) throw new IOException("Continuation settings unavailable.");
        object[] disabled=ArrayOf(resumed,"disabledPluginIds"); if(disabled==null || disabled.Length!=0) throw new IOException("Continuation cannot replace saved disabled-plugin settings.");
        object mode; if(!resumed.TryGetValue("collaborationMode",out mode) || (mode!=null && (!(mode is Dictionary<string,object>) || Str((Dictionary<string,object>)mode,"mode")!="default"))) throw new IOException("Continuation requires the default collaboration mode.");
        string[] runtimeRoots=ContinuationRuntimeRoots(resumed);
        string context; lock(stateGate) { if(!frontendContexts.TryGetValue(threadId,out context)) throw new IOException("The actual frontend context has not been verified for continuation."); }
        object environments; if(!thread.TryGetValue("environments",out environments)) throw new IOException("The actual local environment is unavailable for continuation.");
        bool deferredEnvironmentBinding=false;
        // On prepare, the stored context's base must match the caller's snapshot. If the thread
        // has no environments yet, the snapshot is used and the binding is marked deferred.
        if(expectedFrontendContext!=null) {
            string snapshot=ContinuationAdmission.ValidateFrontendContextJson(expectedFrontendContext);
            if(ContinuationAdmission.FrontendBaseContextJson(context)!=ContinuationAdmission.FrontendBaseContextJson(snapshot)) throw new IOException("The actual frontend tools or instructions changed after restoration.");
            if(environments==null) { deferredEnvironmentBinding=true; context=snapshot; }
            else context=ContinuationAdmission.MergeFrontendEnvironment(context,environments,cwd);
        }
        else {
            // On capture, the thread must already have environments to merge into the stored
            // context.
            if(environments==null) throw new IOException("The actual local environment is unavailable for continuation.");
            context=ContinuationAdmission.MergeFrontendEnvironment(context,environments,cwd);
        }
        // cwd is normalized with GetFullPath. The rollout path is canonicalized and may be null
        // here, and BoundContinuationRollout settles it afterwards.
        return new Dictionary<string,object>{{"threadId",threadId},{"cwd",Path.GetFullPath(cwd)},{"model",model},{"modelProvider",provider},{"effort",Str(resumed,"reasoningEffort")},{"permissionsJson",ContinuationPolicies(resumed)},{"runtimeWorkspaceRoots",runtimeRoots},{"frontendContextJson",context},{"deferredEnvironmentBinding",deferredEnvironmentBinding},{"rolloutPath",CanonicalContinuationRollout(Str(thread,"path"),true)}}; }
    private static string CanonicalContinuationRollout(string value,bool allowMissing) {
        // With allowMissing, a null or empty value stays null. Otherwise the value always goes
        // through CanonicalRolloutPath.
        return allowMissing && string.IsNullOrEmpty(value) ? null : ContinuationAdmission.CanonicalRolloutPath(value);
    }
    /// <summary>
    /// The metadata path and the receipt path must agree case-insensitively, or exactly one may be
    /// present. Example: metadata null and receipt "X" gives "X", while both null throws.
    /// </summary>
    private static string BoundContinuationRollout(Dictionary<string,object> metadata,Dictionary<string,object> context) {
        string path=CanonicalContinuationRollout(Str(metadata,"path"),true),requestedPath=Str(context,"rolloutPath");
        if((path==null && requestedPath==null) || (path!=null && requestedPath!=null && !string.Equals(path,requestedPath,StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Continuation rollout identity is unavailable or changed.");
        return path ?? requestedPath;
    }
    /// <summary>
    /// Accepts at most 64 roots. Each must be non-blank, at most 4096 characters, free of control
    /// characters, and fully qualified: "C:foo" (root "C:") and "\foo" (root "\") are refused.
    /// Results are full paths with trailing separators trimmed, except for a bare root such as
    /// "C:\". They are deduplicated and sorted case-insensitively so two lists compare element by
    /// element.
    /// </summary>
    private static string[] ContinuationRuntimeRoots(Dictionary<string,object> value) {
        object raw; if(value==null || !value.TryGetValue("runtimeWorkspaceRoots",out raw) || !(raw is object[])) throw new IOException("Continuation workspace roots unavailable.");
        object[] roots=(object[])raw; if(roots.Length>64) throw new IOException("Continuation workspace roots exceed their bound.");
        var result=new List<string>();
        foreach(object item in roots) {
            string root=item as string; string qualification;
            if(string.IsNullOrWhiteSpace(root) || root.Length>4096 || root.Any(char.IsControl) || !Path.IsPathRooted(root)) throw new IOException("Continuation workspace root is invalid.");
            qualification=Path.GetPathRoot(root);
            if(string.IsNullOrEmpty(qualification) || qualification.Length<3 || qualification.EndsWith(":",StringComparison.Ordinal)) throw new IOException("Continuation workspace root is not fully qualified.");
            string full=Path.GetFullPath(root),systemRoot=Path.GetPathRoot(full); result.Add(full.Length==systemRoot.Length?full:full.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar));
        }
        return result.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(root=>root,StringComparer.OrdinalIgnoreCase).ToArray();
    }
    /// <summary>
    /// Requires a persistent root thread (ephemeral false, no parent) that does not refuse direct
    /// input and whose source does not mention cloud. The environments key must exist. Null is
    /// accepted only with allowUnboundEnvironment, otherwise the environments are merged into an
    /// empty projected context, where only a throw matters and the result is discarded.
    /// </summary>
    private static void CheckContinuationLocal(Dictionary<string,object> thread,bool allowUnboundEnvironment=false) { object ephemeral,input; if(!thread.TryGetValue("ephemeral",out ephemeral) || !(ephemeral is bool) || (bool)ephemeral || !string.IsNullOrEmpty(Str(thread,"parentThreadId"))) throw new IOException("Continuation requires a persistent root conversation."); if(thread.TryGetValue("canAcceptDirectInput",out input) && input is bool && !(bool)input) throw new IOException("Continuation input is unavailable."); string source=Str(thread,"source")??""; if(source.IndexOf("cloud",StringComparison.OrdinalIgnoreCase)>=0) throw new IOException("Cloud continuation is unsupported."); object environments; if(!thread.TryGetValue("environments",out environments)) throw new IOException("Continuation local environment is unavailable."); if(environments==null) { if(allowUnboundEnvironment) return; throw new IOException("Continuation local environment is unavailable."); } ContinuationAdmission.MergeFrontendEnvironment(ContinuationAdmission.ProjectFrontendContext(new Dictionary<string,object>(),null),environments,Str(thread,"cwd")); }
    /// <summary>
    /// Methods are capture, stopped and prepare. The timeout is clamped to 100–15000 ms, and every
    /// query inside shares one clock under controlGate. The backend must be ready and running,
    /// unfrozen, with no EOF sent.
    /// </summary>
    internal Dictionary<string,object> HostContinuation(string method,Dictionary<string,object> parameters,int timeoutMs) {
        if(!options.EnableHostControl || !ControlEnabled()) throw new IOException("Continuation control is unavailable."); int timeout=Math.Max(100,Math.Min(15000,timeoutMs));
        lock(controlGate) { Stopwatch clock=Stopwatch.StartNew();
            lock(stateGate) if(!TransportReady || state!="running" || frozen || eofAttempted) throw new IOException("Continuation backend is not running.");
            if(method=="capture") {
                // Capture needs a known snapshot but not an idle one, because the target turn may
                // still be running.
                Snapshot snapshot=ReadSnapshot(clock,timeout); if(!snapshot.Known) throw new IOException("Continuation work state is unknown.");
                Dictionary<string,Dictionary<string,object>> loadedThreads=new Dictionary<string,Dictionary<string,object>>(); string cursor=null; int pageCount=0;
                // Reads every loaded thread, up to 21 pages. A non-string or repeated id means the
                // inventory changed.
                while(true) { if(pageCount>=20) throw new IOException("Continuation inventory exceeds its bound."); Dictionary<string,object> response=Rpc("thread/loaded/list",new{cursor=cursor,limit=100},clock,timeout); object[] ids=ArrayOf(response,"data"); if(ids==null) throw new IOException("Continuation inventory unavailable."); foreach(object raw in ids) { if(!(raw is string)||loadedThreads.ContainsKey((string)raw)) throw new IOException("Continuation inventory changed."); loadedThreads.Add((string)raw,ContinuationThread((string)raw,clock,timeout)); } cursor=Str(response,"nextCursor"); if(cursor==null) break; pageCount++; }
                // activeThreads holds every active thread, and activeRoots those active threads without a
                // parent.
                var activeThreads=loadedThreads.Where(item=>Str(Map(item.Value,"status"),"type")=="active").ToArray(); var activeRoots=activeThreads.Where(item=>string.IsNullOrEmpty(Str(item.Value,"parentThreadId"))).ToArray();
                string selected=null; Dictionary<string,object> selectedTurn=null; if(activeRoots.Length>1) throw new IOException("More than one desktop conversation is active.");
                // Exactly one active top-level thread is selected directly. With none, each
                // top-level thread's newest turn is checked, and exactly one may have failed on
                // the usage limit.
                if(activeRoots.Length==1) { selected=activeRoots[0].Key; selectedTurn=ContinuationTurn(selected,clock,timeout); } else foreach(var candidate in loadedThreads.Where(item=>string.IsNullOrEmpty(Str(item.Value,"parentThreadId")))) { Dictionary<string,object> candidateTurn=ContinuationTurn(candidate.Key,clock,timeout); if(QuotaFailedTurn(candidateTurn)) { if(selected!=null) throw new IOException("More than one quota-failed conversation is loaded."); selected=candidate.Key; selectedTurn=candidateTurn; } }
                // With nothing selected, capture reports captured false, but only when no thread
                // is active at all.
                if(selected==null) { if(activeThreads.Length!=0) throw new IOException("Active conversation root is unavailable."); return new Dictionary<string,object>{{"captured",false}}; }
                // Every active thread must reach the selected one by following parent ids through
                // loaded threads. Example: C with parent B with parent S passes, while a cycle, a
                // missing parent or a chain ending elsewhere throws.
                foreach(var root in activeThreads) { string ancestor=root.Key; var path=new HashSet<string>(); while(ancestor!=selected) { if(!path.Add(ancestor) || !loadedThreads.TryGetValue(ancestor,out var parent)) throw new IOException("Unrelated active conversation blocks continuation."); ancestor=Str(parent,"parentThreadId"); if(string.IsNullOrEmpty(ancestor)) throw new IOException("Unrelated active conversation blocks continuation."); } }
                CheckContinuationLocal(loadedThreads[selected],false);
                // The target's newest turn must still be in progress or failed on the usage limit.
                if(selectedTurn==null || (Str(selectedTurn,"status")!="inProgress" && !QuotaFailedTurn(selectedTurn))) throw new IOException("Continuation target no longer needs interruption.");
                Dictionary<string,object> backendAccount=Map(Rpc("account/read",new{refreshToken=false},clock,timeout),"account");
                // The backend's logged-in account must be of the expected type, and its email must
                // equal expectedEmail ignoring case.
                if(backendAccount==null || Str(backendAccount,"type")!="chatgpt" || !string.Equals(Str(backendAccount,"email"),Str(parameters,"expectedEmail"),StringComparison.OrdinalIgnoreCase)) throw new IOException("The source backend login differs from its credential file.");
                Dictionary<string,object> goal=Rpc("thread/goal/get",new{threadId=selected},clock,timeout);
                if(!InactiveContinuationGoal(goal,selected)) throw new IOException("Active goals must be paused before automatic continuation.");
                Dictionary<string,object> result=ContinuationContext(selected,clock,timeout);
                result["rolloutPath"]=BoundContinuationRollout(loadedThreads[selected],result);
                // The newest turn is read again after all the other queries. A changed id or
                // status means the target moved during capture.
                Dictionary<string,object> afterTurn=ContinuationTurn(selected,clock,timeout);
                if(Str(afterTurn,"id")!=Str(selectedTurn,"id") || Str(afterTurn,"status")!=Str(selectedTurn,"status")) throw new IOException("Continuation target changed while capturing.");
                result["captured"]=true; result["turnId"]=Str(selectedTurn,"id"); result["originalTurnStatus"]=Str(selectedTurn,"status"); return result;
            }
            // stopped and prepare both name the thread and turn that capture returned.
            string conversation=Str(parameters,"threadId"),requestedTurn=Str(parameters,"turnId");
            if(string.IsNullOrWhiteSpace(conversation) || string.IsNullOrWhiteSpace(requestedTurn)) throw new IOException("Continuation target missing.");
            Dictionary<string,object> current=ContinuationThread(conversation,clock,timeout); CheckContinuationLocal(current,true);
            // The newest turn must still be the captured one, so a newer turn blocks continuation.
            var currentTurn=ContinuationTurn(conversation,clock,timeout); if(currentTurn==null || Str(currentTurn,"id")!=requestedTurn) throw new IOException("Another turn intervened in the conversation.");
            string status=Str(currentTurn,"status"); bool resumable=status=="interrupted" || QuotaFailedTurn(currentTurn);
            if(method=="stopped") {
                // Reports without changing anything. stopped is true only when the turn is
                // resumable and the runtime is known idle.
                Snapshot snapshot=ReadSnapshot(clock,timeout); return new Dictionary<string,object>{{"stopped",resumable && snapshot.Known && snapshot.Idle},{"turnStatus",status},{"known",snapshot.Known},{"activeTurns",snapshot.Active},{"pendingRequests",snapshot.Pending},{"backgroundTerminals",snapshot.Background}};
            }
            // Prepare needs a resumable turn on a thread that is not active. Unsupported method
            // names also end here.
            if(method!="prepare" || !resumable || Str(Map(current,"status"),"type")=="active") throw new IOException("Continuation target has not stopped.");
            Dictionary<string,object> receipt=ContinuationContext(conversation,clock,timeout,Str(parameters,"frontendContextJson"));
            receipt["rolloutPath"]=BoundContinuationRollout(current,receipt);
            // The caller's rollout path must be present, and equal the bound one after
            // canonicalization.
            if(!string.Equals(Str(receipt,"rolloutPath"),CanonicalContinuationRollout(Str(parameters,"rolloutPath"),false),StringComparison.OrdinalIgnoreCase)) throw new IOException("Continuation rollout path changed.");
            // Settings must match exactly, with a missing value treated as an empty string.
            foreach(string key in new[]{"cwd","model","modelProvider","effort","permissionsJson","frontendContextJson"}) if(!string.Equals(Str(receipt,key)??"",Str(parameters,key)??"",StringComparison.Ordinal)) throw new IOException("Continuation model or permissions changed.");
            if(!Enumerable.SequenceEqual(ContinuationRuntimeRoots(receipt),ContinuationRuntimeRoots(parameters),StringComparer.OrdinalIgnoreCase)) throw new IOException("Continuation workspace roots changed.");
            Dictionary<string,object> account=Map(Rpc("account/read",new{refreshToken=false},clock,timeout),"account");
            if(account==null || Str(account,"type")!="chatgpt" || !string.Equals(Str(account,"email"),Str(parameters,"expectedEmail"),StringComparison.OrdinalIgnoreCase)) throw new IOException("The restored backend account differs from the target.");
            var resumedGoal=Rpc("thread/goal/get",new{threadId=conversation},clock,timeout);
            if(!InactiveContinuationGoal(resumedGoal,conversation)) throw new IOException("An automatic goal resumed before continuation.");
            bool modelReady=false; string modelCursor=null; var modelCursors=new HashSet<string>(); int modelPages=0;
            // Pages the visible model list. The original model is available if any entry's id or
            // model field equals it.
            while(true) { if(modelPages>=20) throw new IOException("Model inventory exceeds its bound."); var response=Rpc("model/list",new{cursor=modelCursor,limit=100,includeHidden=false},clock,timeout); object[] models=ArrayOf(response,"data"); if(models==null) throw new IOException("Target account model inventory unavailable."); foreach(object raw in models) { var entry=raw as Dictionary<string,object>; if(entry!=null && (Str(entry,"id")==Str(receipt,"model") || Str(entry,"model")==Str(receipt,"model"))) modelReady=true; } modelCursor=Str(response,"nextCursor"); if(modelCursor==null) break; if(!modelCursors.Add(modelCursor)) throw new IOException("Model inventory cursor repeated."); modelPages++; }
            if(!modelReady) throw new IOException("The target account cannot use the original model.");
            // A last idle check right before reporting ready, after all other checks.
            Snapshot idleSnapshot=ReadSnapshot(clock,timeout); if(!idleSnapshot.Known || !idleSnapshot.Idle) throw new IOException("The restored backend is no longer idle.");
            receipt["ready"]=true; receipt["turnId"]=requestedTurn; receipt["originalTurnStatus"]=status; return receipt;
        }
    }
    /// <summary>
    /// In-process control with the same clamped timeout and controlGate. Supported methods are
    /// status, confirmCommit, unprepare, prepare, commit and beginCommit.
    /// </summary>
    internal Dictionary<string,object> HostControl(string method,int timeoutMs) {
        if(!options.EnableHostControl) throw new IOException("In-process control is unavailable.");
        int timeout=Math.Max(100,Math.Min(15000,timeoutMs));
        lock(controlGate) {
            Stopwatch clock=Stopwatch.StartNew(); Snapshot snapshot;
            // Prepare freezes intake, then keeps the snapshot only if it is known idle, its
            // sequence is unchanged and control is authorized. Otherwise it unfreezes and reports
            // not idle. Unprepare lifts the freeze only before any shutdown step.
            if(method=="status") snapshot=ReadSnapshot(clock,timeout);
            else if(method=="confirmCommit") snapshot=ConfirmCommittedExit(clock,timeout);
            else if(method=="unprepare") { lock(stateGate) if(!expectedExit && !eofAttempted && state=="running") { frozen=false; preparedSnapshot=null; } snapshot=ReadSnapshot(clock,timeout); }
            else if(method=="prepare") { if(!ControlEnabled()) throw new IOException("Integration control authorization was revoked."); lock(stateGate) { if(expectedExit || eofAttempted || state!="running") throw new IOException("Runtime cannot prepare new work."); frozen=true; preparedSnapshot=null; } snapshot=ReadSnapshot(clock,timeout); lock(stateGate) { if(snapshot.Known && snapshot.Idle && snapshot.Sequence==activitySequence && ControlEnabled()) preparedSnapshot=snapshot; else { frozen=false; snapshot.Idle=false; } } return HostResult(snapshot); }
            else if(method=="commit" || method=="beginCommit") {
                bool preparedClose; Snapshot prepared;
                // Once EOF has been attempted, a commit only confirms the exit, so a repeated
                // commit cannot close twice.
                lock(stateGate) { preparedClose=eofAttempted; prepared=preparedSnapshot; if(!preparedClose && (prepared==null || !frozen || !ControlEnabled())) throw new IOException("No valid prepared runtime."); }
                if(preparedClose) return HostResult(ConfirmCommittedExit(clock,timeout));
                snapshot=ReadSnapshot(clock,timeout);
                // A fresh snapshot must still match the prepared sequence, and nothing may have
                // happened since. Otherwise the commit is refused and the freeze stays.
                lock(stateGate) if(!snapshot.Known || !snapshot.Idle || snapshot.Sequence!=prepared.Sequence || activitySequence!=prepared.Sequence || !ControlEnabled()) { snapshot.Known=false; snapshot.Idle=false; snapshot.Reason="preparedRuntimeChanged"; return HostResult(snapshot); }
                // The freeze is kept if the commit aborts. beginCommit returns once EOF is sent,
                // while commit also waits for the exit.
                snapshot=CommitQuiet(snapshot,clock,timeout,true,method!="beginCommit");
            }
            else throw new IOException("Unsupported in-process operation.");
            return HostResult(snapshot);
        }
    }
    /// <summary>
    /// Round-trips the anonymous status object through JSON to get a dictionary, then adds the
    /// prepare and EOF fields.
    /// </summary>
    private Dictionary<string,object> HostResult(Snapshot snapshot) { var value=Parse(Encode(Result(snapshot))); lock(stateGate) { value["prepared"]=preparedSnapshot!=null && frozen && !eofAttempted; value["preparedSequence"]=preparedSnapshot==null?-1:preparedSnapshot.Sequence; value["eofCommitted"]=eofAttempted; } return value; }
    /// <summary>
    /// First marks the shutdown as expected and writes the catalog, rolling back if the write
    /// fails. A task then closes the backend's input while holding the write lock, so no line can
    /// follow EOF. The sequence and authorization are rechecked under both locks just before
    /// closing.
    /// </summary>
    private Snapshot CommitQuiet(Snapshot quiet,Stopwatch clock,int timeout,bool preserveBarrier,bool waitForExit=true) {
        lock(stateGate) { if(quiet.Sequence!=activitySequence || !protocolHealthy || !ControlEnabled()) { if(!preserveBarrier) frozen=false; quiet.Known=false; quiet.Idle=false; quiet.Reason="runtimeChangedDuringQuery"; return quiet; } expectedExit=true; state="quiescing"; try { WriteCatalog(); } catch { expectedExit=false; if(!preserveBarrier) frozen=false; state="running"; throw; } }
        // Set inside the close task at the point past which EOF counts as sent, and then no
        // rollback happens.
        bool closeCommitted = false;
        Task close=Task.Factory.StartNew(()=>{ int remaining=timeout-(int)clock.ElapsedMilliseconds; if(remaining<=0 || !Monitor.TryEnter(backendWriteGate,remaining)) throw new IOException("Backend close deadline expired."); try{ lock(stateGate) { if(clock.ElapsedMilliseconds>=timeout || quiet.Sequence!=activitySequence || !protocolHealthy || !ControlEnabled()) throw new IOException("Quiesce was cancelled before EOF."); closeCommitted=true; eofAttempted=true; } backendInput.Close(); lock(stateGate) backendInputClosed=true; } finally { Monitor.Exit(backendWriteGate); } });
        int commitRemaining=Math.Max(0,timeout-(int)clock.ElapsedMilliseconds);
        bool committed=false; try { committed=close.Wait(commitRemaining); } catch {}
        // On a timeout the state becomes unknown. Shutdown flags are rolled back only if EOF was
        // never attempted.
        if(!committed) { lock(stateGate) { if(!closeCommitted) { expectedExit=false; if(!preserveBarrier) frozen=false; } state="unknown"; reason="backendCloseUnavailable"; WriteCatalog(); } return new Snapshot{Reason="backendCloseUnavailable"}; }
        if(!waitForExit) return new Snapshot{Reason="backendExitPending"};
        return ConfirmCommittedExit(clock,timeout);
    }
    /// <summary>
    /// Requires a completed deliberate shutdown and waits out the remaining time for the exit. Exit
    /// code 0, or any code after an idle termination, makes the state quiesced and clears the
    /// prepared snapshot. Otherwise the state becomes unknown with a failure or timeout reason.
    /// </summary>
    private Snapshot ConfirmCommittedExit(Stopwatch clock,int timeout) {
        lock(stateGate) { if(!expectedExit || !eofAttempted || !backendInputClosed || !frozen || !ControlEnabled()) return new Snapshot{Reason="backendExitUnconfirmed"}; }
        // A cached exit code is used when available. Exceptions from the process object fall back
        // to that cache.
        int? observedExit=null; try { if(backendExitObserved) observedExit=ExitCode; else if(backend!=null && (backend.HasExited || backend.WaitForExit(Math.Max(0,timeout-(int)clock.ElapsedMilliseconds)))) { if(backend.HasExited) observedExit=backend.ExitCode; } } catch { if(backendExitObserved) observedExit=ExitCode; }
        lock(stateGate) { if(!ControlEnabled()) return new Snapshot{Reason="backendExitUnconfirmed"}; if(!observedExit.HasValue || (observedExit.Value!=0 && !idleTerminationIssued)) { state="unknown"; reason=observedExit.HasValue?"backendExitFailed":"backendExitTimeout"; WriteCatalog(); return new Snapshot{Reason=reason}; } state="quiesced"; reason=null; preparedSnapshot=null; WriteCatalog(); return new Snapshot{Known=true,Idle=true}; }
    }
    /// <summary>
    /// Kills the backend only when a deliberate shutdown has sent EOF, the prepared snapshot still
    /// matches, control is authorized and mayContinue agrees. idleTerminationIssued then lets the
    /// resulting nonzero exit count as quiesced.
    /// </summary>
    internal Dictionary<string,object> FinishIdleShutdown(Func<bool> mayContinue,int timeout) {
        Stopwatch clock=Stopwatch.StartNew();
        lock(controlGate) {
            lock(stateGate) {
                if(!options.EnableHostControl || !expectedExit || !eofAttempted || !backendInputClosed || !frozen || !protocolHealthy || preparedSnapshot==null || preparedSnapshot.Sequence!=activitySequence || !ControlEnabled() || mayContinue==null || !mayContinue()) return HostResult(new Snapshot{Reason="backendExitUnconfirmed"});
                if(!idleTerminationIssued) idleTerminationIssued=TerminateOwnedBackend();
            }
            return HostResult(ConfirmCommittedExit(clock,timeout));
        }
    }
    private object Control(string method, Dictionary<string,object> parameters) {
        int timeout=5000; object rawTimeout;
        // timeoutMs is parsed as text and clamped. For example "50" becomes 100 and "60000"
        // becomes 15000, while a non-integer throws.
        if(parameters!=null && parameters.TryGetValue("timeoutMs",out rawTimeout)) { int requested; if(!int.TryParse(Convert.ToString(rawTimeout,CultureInfo.InvariantCulture),out requested)) throw new IOException("Invalid timeout."); timeout=Math.Max(100,Math.Min(15000,requested)); }
        // Every method except status must name this instance's id as expectedGeneration, so
        // commands meant for an older instance fail.
        if(method!="status" && Str(parameters,"expectedGeneration")!=instanceId) throw new IOException("Runtime generation does not match.");
        if((method=="interrupt" || method=="quiesce") && !ControlEnabled()) throw new IOException("Integration control authorization was revoked.");
        lock(controlGate) { Stopwatch clock=Stopwatch.StartNew();
            if(method=="status") return Result(ReadSnapshot(clock,timeout));
            // Resume only records a flag in the catalog, and only after the backend has quiesced
            // and exited.
            if(method=="resume") { lock(stateGate) { if(state!="quiesced" || BackendAlive()) throw new IOException("The managed backend has not quiesced."); resumeRequested=true; WriteCatalog(); } return Result(new Snapshot{Known=true,Idle=true}); }
            // Interrupt needs a known snapshot with a tracked turn id for every active thread. It
            // interrupts each one, then polls every 50 ms until no thread is active or the time
            // runs out.
            if(method=="interrupt") { Snapshot before=ReadSnapshot(clock,timeout); if(!before.Known || before.Turns.Count!=before.Active) { before.Known=false; before.Reason="activeTurnIdentityUnavailable"; return Result(before); } foreach(var pair in before.Turns) { if(!ControlEnabled()) throw new IOException("Integration control authorization was revoked."); Rpc("turn/interrupt",new{threadId=pair.Key,turnId=pair.Value},clock,timeout); } Snapshot after; do { after=ReadSnapshot(clock,timeout); if(after.Known && after.Active==0) break; Thread.Sleep(50); } while(clock.ElapsedMilliseconds<timeout); return Result(after); }
            if(method!="quiesce") throw new IOException("Unsupported controller method.");
            // Quiesce on an already quiesced, exited backend reports idle. Otherwise intake is
            // frozen before measuring.
            lock(stateGate) { if(state=="quiesced" && !BackendAlive()) return Result(new Snapshot{Known=true,Idle=true}); frozen=true; }
            Snapshot quiet=ReadSnapshot(clock,timeout);
            // Work is still present, so the freeze is lifted and the measurement returned.
            if(!quiet.Known || !quiet.Idle) { lock(stateGate) frozen=false; return Result(quiet); }
            // preserveBarrier false, so a failed commit lifts the freeze.
            return Result(CommitQuiet(quiet,clock,timeout,false));
        }
    }
    /// <summary>
    /// Serves one connection at a time on a pipe only the current user may open. Each connection
    /// carries one request line of at most 16384 characters, which must arrive within 3 seconds,
    /// and gets one reply line.
    /// </summary>
    private void ServeControl() {
        while(!disposed) {
            try {
                PipeSecurity security=new PipeSecurity(); security.SetAccessRuleProtection(true,false); security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,PipeAccessRights.FullControl,AccessControlType.Allow));
                using(NamedPipeServerStream pipe=new NamedPipeServerStream(pipeName,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,4096,4096,security)) {
                    // Stored so Dispose can close the pipe and end a waiting WaitForConnection.
                    lock(stateGate) { if(disposed) break; listeningPipe=pipe; }
                    pipe.WaitForConnection();
                    using(StreamReader reader=new StreamReader(pipe,new UTF8Encoding(false),false,4096,true)) using(StreamWriter writer=new StreamWriter(pipe,new UTF8Encoding(false),4096,true){AutoFlush=true}) {
                        Task<string> line=Task.Factory.StartNew(()=>ReadLine(reader,16384));
                        // A client that sends no line in time is disconnected without a reply.
                        if(!line.Wait(3000)) continue;
                        object id=null; object response;
                        // The caller is verified before the command runs. Any failure returns one
                        // generic error with the request id, when it could be read.
                        try { Dictionary<string,object> message=Parse(line.Result); if(message==null || !message.TryGetValue("id",out id)) throw new IOException("Invalid controller request."); string controlMethod=Str(message,"method"); if(!AuthorizedClient(pipe,controlMethod)) throw new IOException("Controller identity could not be verified."); response=new {id=id,result=Control(controlMethod,Map(message,"params"))}; }
                        catch { response=new {id=id,error=new {code=-32071,message="The managed runtime request could not be completed safely."}}; }
                        writer.WriteLine(Encode(response));
                    }
                }
            } catch { if(!disposed) Thread.Sleep(100); }
        }
    }
    /// <summary>
    /// Taken under the write lock so EOF never cuts a line in half. Errors are ignored.
    /// </summary>
    private void CloseBackendInput() { lock(backendWriteGate) { try { if(backendInput!=null) backendInput.Close(); else if(backend!=null) backend.StandardInput.Close(); } catch {} } }

    /// <summary>
    /// With no authorization file, control is always enabled. Otherwise the file is read on every
    /// call and must be at most 65536 bytes, not a reparse point, with Enabled true and a matching
    /// AuthorizationGeneration. Any error counts as disabled, so revocation applies at the next
    /// check.
    /// </summary>
    private bool ControlEnabled() {
        if(options.AuthorizationFile==null) return true;
        try {
            EnsureNoReparsePoint(Path.GetDirectoryName(options.AuthorizationFile)); FileInfo info=new FileInfo(options.AuthorizationFile); if(!info.Exists || info.Length>65536 || (info.Attributes & FileAttributes.ReparsePoint)!=0) return false;
            var value=Parse(File.ReadAllText(options.AuthorizationFile,Encoding.UTF8));
            object enabled;
            return value!=null && value.TryGetValue("Enabled",out enabled) && object.Equals(enabled,true) && options.AuthorizationGeneration!=null && Str(value,"AuthorizationGeneration")==options.AuthorizationGeneration;
        } catch { return false; }
    }
    private void WriteCatalog() {
        // The catalog records process identities with start times, the pipe name and the state.
        // The home directory comes from the environment variable or falls back to a folder under
        // the user profile.
        if(catalogPath==null || disposed) return; EnsureNoReparsePoint(Path.GetDirectoryName(catalogPath)); var value=new { ProtocolVersion=1, Kind="vscode-stdio", InstanceId=instanceId, Generation=instanceId, PipeName=pipeName, WrapperPid=Process.GetCurrentProcess().Id, WrapperStartedUtc=wrapperStartedUtc, OwnerPid=ownerPid, OwnerStartedUtc=ownerStartedUtc, BackendPid=backendPid, BackendStartedUtc=backendStartedUtc, State=state, ResumeRequested=resumeRequested, UpdatedUtc=Utc(DateTime.UtcNow), CodexHome=Path.GetFullPath(Environment.GetEnvironmentVariable("CODEX_HOME") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex")) };
        // Writes a temporary file and then replaces or moves it, so readers see either the old or
        // the new catalog in full.
        string temporary=catalogPath+".tmp"; File.WriteAllText(temporary,Encode(value),new UTF8Encoding(false)); if(File.Exists(catalogPath)) File.Replace(temporary,catalogPath,null); else File.Move(temporary,catalogPath);
    }
    /// <summary>
    /// Runs only once. Closing the listening pipe stops ServeControl, and the catalog is deleted.
    /// The Process object is disposed only after its exit is observed and the reader has finished.
    /// </summary>
    public void Dispose() {
        lock(stateGate) { if(disposed) return; disposed=true; try { if(listeningPipe!=null) listeningPipe.Dispose(); } catch {} try { if(catalogPath!=null) File.Delete(catalogPath); } catch(IOException) {} catch(UnauthorizedAccessException) {} }
        lock(backendExitGate) if(ObserveBackendExit() && (backendReaderTask==null || backendReaderTask.IsCompleted)) backend.Dispose();
    }
    /// <summary>
    /// The owner process may ask for status when its pid and start time match. Otherwise the
    /// executable path must equal ControllerExecutable (any method) or HelperExecutable (status
    /// only). The start time is read again afterwards, so a pid reused during the check fails.
    /// </summary>
    private bool AuthorizedClient(NamedPipeServerStream pipe,string method) {
        try {
            uint pid; if(!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(),out pid) || pid==0) return false;
            using(Process client=Process.GetProcessById(checked((int)pid))) {
                string startTime=Utc(client.StartTime);
                if(method=="status" && pid==(uint)ownerPid && startTime==ownerStartedUtc && OwnerAlive()) return true;
                string executable=Path.GetFullPath(client.MainModule.FileName);
                bool authorized=(options.ControllerExecutable!=null && string.Equals(executable,Path.GetFullPath(options.ControllerExecutable),StringComparison.OrdinalIgnoreCase)) || (method=="status" && options.HelperExecutable!=null && string.Equals(executable,Path.GetFullPath(options.HelperExecutable),StringComparison.OrdinalIgnoreCase));
                return authorized && StartTime(checked((int)pid))==startTime;
            }
        } catch { return false; }
    }
    /// <summary>
    /// Returns 0 when the query fails. An owner pid of 0 makes OwnerAlive false.
    /// </summary>
    private static int ParentProcessId() {
        try { ProcessBasicInformation info=new ProcessBasicInformation(); int returned; using(Process current=Process.GetCurrentProcess()) if(NtQueryInformationProcess(current.Handle,0,ref info,Marshal.SizeOf(info),out returned)==0) return checked((int)info.InheritedFromUniqueProcessId.ToInt64()); } catch {}
        return 0;
    }
}
}
