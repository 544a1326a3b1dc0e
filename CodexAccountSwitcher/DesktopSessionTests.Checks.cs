/*
 * Runs private static checks, each of which builds a small fixture, calls the desktop session code
 * and passes a condition and a failure message to Check. The checks cover the first-enable waiter,
 * the diagnostics projection, snapshot validation and the session files, launch readiness, the
 * shutdown gate and the close transaction. The transaction checks use the Harness and Member
 * fixtures: a Member callback can change harness or session state in the middle of a step. Checks
 * that need a live actor use the current process's identity and dispose its Lifetime afterwards.
 * File checks write and read session.json inside the directory of a RecordFixture.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher
{
    public static partial class DesktopSessionTests
    {
        /// <summary>
        /// The blocker reader reports PID 48101 while reads is 1 to 3 and PID 48102 from the fourth
        /// read on. The waiter must therefore poll at least four times, and its messages must
        /// mention both PIDs. The small TimeSpan arguments keep the fixture fast. launched counts
        /// the continuation after WaitAsync returns, so it must be exactly one.
        /// </summary>
        private static void PendingEnableReportsRemainingProcess()
        {
            int reads=0,launched=0;
            List<string> messages=new List<string>();
            DesktopFirstEnableWaiter.WaitAsync(delegate{reads++;return Task.FromResult(reads<4?new List<ProcessBlocker>{new ProcessBlocker{Kind="DesktopRuntimeHost",Name="DesktopRuntimeHost.exe",Pid=48101}}:new List<ProcessBlocker>{new ProcessBlocker{Kind="DesktopRuntimeHost",Name="DesktopRuntimeHost.exe",Pid=48102}});},delegate(string m){messages.Add(m);},CancellationToken.None,TimeSpan.FromMilliseconds(1),TimeSpan.FromMilliseconds(2),TimeSpan.FromSeconds(1)).GetAwaiter().GetResult();
            launched++;
            // Traced example: reads 1, 2 and 3 yield 48101 and read 4 yields 48102, so both PIDs
            // can reach messages only if polling went past the third read.
            Check(reads>=4&&launched==1&&messages.Any(s=>s.Contains("48101"))&&messages.Any(s=>s.Contains("48102")),"The pending enable omitted the remaining process or did not continue automatically.");
        }
        /// <summary>
        /// Every read reports the same PID 48201, but the Kind suffix changes from the stable label
        /// on the first read to the insiders label afterwards. The messages must show the PID and
        /// must never name VS Code, even though both Kind strings carry vscode labels.
        /// </summary>
        private static void PendingEnableShowsActualDesktopPid()
        {
            int reads=0;
            List<string> messages=new List<string>();
            DesktopFirstEnableWaiter.WaitAsync(delegate{reads++;return Task.FromResult(new List<ProcessBlocker>{new ProcessBlocker{Kind="DesktopRuntimeHost:"+(reads==1?"vscode-stable":"vscode-insiders"),Name="DesktopRuntimeHost.exe",Pid=48201}});},delegate(string m){messages.Add(m);},CancellationToken.None,TimeSpan.FromMilliseconds(1),TimeSpan.FromMilliseconds(2),TimeSpan.FromSeconds(1)).GetAwaiter().GetResult();
            Check(messages.Any(s=>s.Contains("48201")),"The actual desktop PID was hidden.");
            // The check is case-insensitive and covers both spellings, with and without the space.
            Check(messages.All(s=>s.IndexOf("VS Code",StringComparison.OrdinalIgnoreCase)<0&&s.IndexOf("VSCode",StringComparison.OrdinalIgnoreCase)<0),"The pending message claimed an absent VS Code blocker.");
        }
        /// <summary>
        /// Matches the PID that the pending-enable fixture reports for the first three reads.
        /// </summary>
        private static bool MentionsFirstPendingPid(string s) {
            return s.Contains("48101");
        }
        /// <summary>
        /// Matches the PID that the fixture reports from the fourth read on.
        /// </summary>
        private static bool MentionsSecondPendingPid(string s) {
            return s.Contains("48102");
        }
        /// <summary>
        /// Matches the single PID used by the desktop-PID fixture.
        /// </summary>
        private static bool MentionsDesktopPid(string s) {
            return s.Contains("48201");
        }
        /// <summary>
        /// Same case-insensitive test as the inline check in PendingEnableShowsActualDesktopPid.
        /// </summary>
        private static bool OmitsVsCodeName(string s) {
            return s.IndexOf("VS Code", StringComparison.OrdinalIgnoreCase)<0 && s.IndexOf("VSCode", StringComparison.OrdinalIgnoreCase)<0;
        }
        /// <summary>
        /// One marker string goes into Home, into the host executable path and into Reason. The
        /// encoded report must contain neither the marker nor the field names Home, Host,
        /// OwnedActors or Pid. Parsed back, the report must still succeed with one row whose Reason
        /// is projected to "other". Recognised codes such as "initializing" and
        /// "localWorkPolicyChanged" must pass through unchanged.
        /// </summary>
        private static void DiagnosticsOmitPrivateFields()
        {
            string privateMarker="private-fixture-marker";
            var state=new DesktopSessionState{SessionId=Guid.NewGuid().ToString("N"),Generation=1,State="running",TransportReady=true,Home=privateMarker,
                Host=new DesktopProcessIdentity{ExecutablePath=privateMarker,Pid=123},Reason=privateMarker};
            string text=ManagedBridge.Encode(Program.CreateDesktopDiagnosticsReport(new[]{state},null));
            Check(!text.Contains(privateMarker)&&!text.Contains("Home")&&
                  !text.Contains("Host")&&!text.Contains("OwnedActors")&&
                  !text.Contains("Pid"),
                "Diagnostic output exposed process paths or private fields.");
            var parsed=ManagedBridge.Parse(text);
            object[] rows=parsed["sessions"] as object[];
            Check(Equals(parsed["success"],true)&&rows.Length==1&&DesktopSessionFiles.Text(rows[0] as Dictionary<string,object>,"Reason")=="other","Diagnostic projection lost state or echoed a free-form reason.");
            // The same state object is reused, so only Reason differs between these encodings.
            state.Reason="initializing";
            Check(ManagedBridge.Encode(Program.CreateDesktopDiagnosticsReport(new[]{state},null)).Contains("initializing"),"A known content-free diagnostic code was lost.");
            state.Reason="localWorkPolicyChanged";
            Check(ManagedBridge.Encode(Program.CreateDesktopDiagnosticsReport(new[]{state},null)).Contains("localWorkPolicyChanged"),
                "The managed Local Work restart reason was lost.");
        }
        /// <summary>
        /// Capture is deferred only for the three recoverable reasons, and only while the session
        /// is running, control is enabled, the transport is ready and no exit code is set. After
        /// the reason loops, each step starts from a recoverable reason and turns one condition
        /// false, restoring the flag changed before it.
        /// </summary>
        private static void ContinuationCaptureDefersOnlyRecoverableReads()
        {
            var state=new DesktopSessionState{State="running",ControlEnabled=true,TransportReady=true};
            foreach(string reason in new[]{"runtimeQueryUnavailable","runtimeChangedDuringQuery","initializing"})
            {state.Reason=reason;Check(DesktopSessionClient.IsContinuationCaptureDeferred(state),"A recoverable read failed closed indefinitely.");}
            foreach(string reason in new[]{"localWorkPolicyChanged","desktopTransportDisconnected","unrecognizedBackendProtocol"})
            {state.Reason=reason;Check(!DesktopSessionClient.IsContinuationCaptureDeferred(state),"An unsafe desktop state was treated as transient.");}
            // The reason is set back to a recoverable one so that only ControlEnabled can explain
            // the result.
            state.Reason="runtimeQueryUnavailable";state.ControlEnabled=false;
            Check(!DesktopSessionClient.IsContinuationCaptureDeferred(state),"A revoked session deferred capture.");
            state.ControlEnabled=true;state.TransportReady=false;
            Check(!DesktopSessionClient.IsContinuationCaptureDeferred(state),"A disconnected session deferred capture.");
            // Any exit code counts here, not only a nonzero one.
            state.TransportReady=true;state.BackendExitCode=1;
            Check(!DesktopSessionClient.IsContinuationCaptureDeferred(state),"An exited backend deferred capture.");
        }
        /// <summary>
        /// The session has a live transport but an unknown, non-idle work state. Launch readiness
        /// must accept it while the shutdown gate refuses it. With the current process as host and
        /// owned actor, a blocker with that PID must survive owned-process filtering. Only after
        /// Known and Idle both become true may the same empty inspection begin shutdown.
        /// </summary>
        private static void TransportReadinessDoesNotPermitShutdown()
        {
            string id=Guid.NewGuid().ToString("N");
            var state=new DesktopSessionState{SessionId=id,Generation=1,State="running",ControlEnabled=true,TransportReady=true,Known=false,Idle=false,Reason="runtimeQueryUnavailable"};
            Check(DesktopSessionClient.IsLaunchTransportReady(state,id),"A live established transport still waited for full work-state certainty to finish startup.");
            Check(!RuntimeCoordinator.MayBeginShutdown(new RuntimeInspection(),new[]{state},false),"Transport readiness was mistaken for permission to close or switch an unknown runtime.");
            // The current process supplies a real live PID. It is disposed in the finally block
            // even if a Check or the identity lookup fails.
            var current=System.Diagnostics.Process.GetCurrentProcess();
            try{
            var identity=DesktopNative.Identity(current.Id);
            Check(identity!=null,"Fixture process identity unavailable.");
            state.Host=identity;state.OwnedActors.Add(identity);
            var blocker=new ProcessBlocker{Pid=identity.Pid,Kind="Integration",Name="DesktopRuntimeHost.exe"};
            // Both directories are the temp path, and the blocker source always returns the same
            // blocker built from the fixture PID.
            var client=new DesktopSessionClient(System.IO.Path.GetTempPath(),System.IO.Path.GetTempPath(),()=>new List<ProcessBlocker>{blocker});
                var blockers=new List<ProcessBlocker>{blocker};
                Check(client.FilterOwnedProcesses(blockers,new[]{state}).Count==1,"A transport-ready unknown state removed a real process blocker.");
            // Lifetime may be null, so it is disposed only when present, inside the try so that
            // the process is still released afterwards.
            if(identity.Lifetime!=null)identity.Lifetime.Dispose();
            }finally{current.Dispose();}
            state.Known=state.Idle=true;
            Check(RuntimeCoordinator.MayBeginShutdown(new RuntimeInspection(),new[]{state},false),"The original known-idle shutdown gate changed.");
        }
        /// <summary>
        /// make builds a baseline state that is ready for id. Each later check changes one field of
        /// a fresh baseline, and the last passes a different session id.
        /// </summary>
        private static void LaunchTransportReadinessRequiresLiveSession()
        {
            string id=Guid.NewGuid().ToString("N");Func<DesktopSessionState> make=()=>new DesktopSessionState{SessionId=id,Generation=1,State="running",ControlEnabled=true,TransportReady=true};
            Check(!DesktopSessionClient.IsLaunchTransportReady(null,id),"Missing live state established readiness.");
            var s=make();s.TransportReady=false;s.Known=s.Idle=true;Check(!DesktopSessionClient.IsLaunchTransportReady(s,id),"Known work status replaced the transport handshake.");
            s=make();s.ControlEnabled=false;Check(!DesktopSessionClient.IsLaunchTransportReady(s,id),"Revoked transport became ready.");
            s=make();s.BackendExitCode=0;Check(!DesktopSessionClient.IsLaunchTransportReady(s,id),"An exited backend became ready.");
            // Generation 0 is treated as having no admitted backend, while the baseline uses 1.
            s=make();s.Generation=0;Check(!DesktopSessionClient.IsLaunchTransportReady(s,id),"A session without an admitted backend became ready.");
            s=make();s.State="quiesced";Check(!DesktopSessionClient.IsLaunchTransportReady(s,id),"A paused connection was reported as a running launch.");
            Check(!DesktopSessionClient.IsLaunchTransportReady(make(),Guid.NewGuid().ToString("N")),"Another session fulfilled this launch.");
        }
        /// <summary>
        /// A snapshot without TransportReady is accepted. null, the string "true" and the integer 1
        /// must each be rejected, and only a real boolean passes. The same dictionary is mutated in
        /// place, so the final assignment also shows that the rejections left it usable.
        /// </summary>
        private static void TransportReadyFieldIsValidated()
        {var raw=RawState();raw.Remove("TransportReady");DesktopSessionFiles.ValidateSnapshot(raw);foreach(object value in new object[]{null,"true",1}){raw["TransportReady"]=value;Check(Rejected(()=>DesktopSessionFiles.ValidateSnapshot(raw)),"A malformed transport-ready field was accepted.");}raw["TransportReady"]=true;DesktopSessionFiles.ValidateSnapshot(raw);}
        /// <summary>
        /// For a running, connected session with an unknown work state, Describe must contain fixed
        /// phrases for the connection, the unfinished query and the switch block, and must not
        /// contain the idle phrase. Each known reason has its own phrase. An unrecognised reason
        /// must never be echoed into the text.
        /// </summary>
        private static void ConnectedUnknownStateIsDescribed()
        {var s=new DesktopSessionState{State="running",ControlEnabled=true,TransportReady=true,Reason="runtimeQueryUnavailable"};Check(s.Describe().Contains("後端已連線")&&s.Describe().Contains("查詢未完成")&&s.Describe().Contains("阻止切換")&&!s.Describe().Contains("閒置"),"A connected unknown state was described as idle or an unstarted transport.");s.Reason="runtimeChangedDuringQuery";Check(s.Describe().Contains("工作狀態變動"),"A changing work state lost its explanation.");s.Reason="initializing";Check(s.Describe().Contains("取得工作狀態"),"Initialization status was indistinguishable from a finished work-state check.");s.Reason="private-fixture-detail";Check(!s.Describe().Contains(s.Reason),"An unrecognized diagnostic value was echoed into the interface.");}
        /// <summary>
        /// The boolean decides whether a quiesced stage may be published. Without it, the public
        /// stage becomes "recoveryRequired", while the transaction itself keeps Stage "quiesced"
        /// and EofCommitted for private recovery. "running" passes through unchanged even without
        /// proof.
        /// </summary>
        private static void PublicSnapshotStageRequiresProof()
        {
            var s=new DesktopSessionTransaction{Stage="quiesced",EofCommitted=true};
            Check(DesktopRuntimeHost.PublicSnapshotStage(s.Stage,true)=="quiesced","Complete proof lost successful quiescence.");
            Check(DesktopRuntimeHost.PublicSnapshotStage(s.Stage,false)=="recoveryRequired"&&s.Stage=="quiesced"&&s.EofCommitted,"Lost proof either produced an invalid public state or discarded private recovery ownership.");
            Check(DesktopRuntimeHost.PublicSnapshotStage("running",false)=="running","A normal running stage was altered.");
        }
        /// <summary>
        /// The record is saved as quiesced with all backends exited but app exit unconfirmed, and
        /// the live current process is recorded as host and actor. Inspection must return one state
        /// that is neither known nor idle, and credential processes must still count as running.
        /// The fixture is disposed before the identity lifetime.
        /// </summary>
        private static void DowngradedSnapshotKeepsSwitchGuard()
        {using(var process=System.Diagnostics.Process.GetCurrentProcess()){var id=DesktopNative.Identity(process.Id);
            using(var fixture=new RecordFixture(id,new[]{id}))
            {fixture.Record.State="quiesced";fixture.Record.Known=fixture.Record.Idle=false;fixture.Record.AllBackendsExited=true;fixture.Record.AppExitConfirmed=false;fixture.Save();
                var states=fixture.Client.InspectAsync(CancellationToken.None).GetAwaiter().GetResult();
                Check(states.Count==1&&!states[0].Known&&!states[0].Idle&&fixture.Client.CredentialProcessesRunning(),"A live actor escaped the switch guard after downgrade.");
            }if(id.Lifetime!=null)id.Lifetime.Dispose();}}
        /// <summary>
        /// The backend identity is built from a path next to the assembly, and the record is saved
        /// as fully quiesced. After the record is round-tripped through ManagedBridge,
        /// BackendExitCode is removed and the file is rewritten: reading it must still give
        /// quiesced, known and idle with no exit code. Removing ActiveTurns as well must be
        /// rejected, so only the exit-code field is optional.
        /// </summary>
        private static void LegacySnapshotStaysCompatible(){var backend=DeadCatalogIdentity(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"DesktopRuntimeHost.exe"));using(var fixture=new RecordFixture(backend,new[]{backend})){fixture.Record.State="quiesced";fixture.Record.AllBackendsExited=fixture.Record.AppExitConfirmed=true;var old=ManagedBridge.Parse(ManagedBridge.Encode(fixture.Record));old.Remove("BackendExitCode");DesktopSessionFiles.Write(System.IO.Path.Combine(fixture.Directory,"session.json"),old);var parsed=DesktopSessionFiles.ReadSnapshot(System.IO.Path.Combine(fixture.Directory,"session.json"));Check(parsed.State=="quiesced"&&parsed.Known&&parsed.Idle&&!parsed.BackendExitCode.HasValue,"A complete legacy snapshot lost compatibility.");old.Remove("ActiveTurns");DesktopSessionFiles.Write(System.IO.Path.Combine(fixture.Directory,"session.json"),old);Check(Rejected(()=>DesktopSessionFiles.ReadSnapshot(System.IO.Path.Combine(fixture.Directory,"session.json"))),"Historical handling bypassed structural validation.");}}
        /// <summary>
        /// One writer saves 200 times with 1 ms pauses. Two readers read 350 times each. All tasks
        /// wait on start so that they overlap. Every read must see the fixture's session id, and
        /// every exception is recorded by type name. Expected totals: writes 200 and reads 2 × 350
        /// = 700, all within the 20-second limit.
        /// </summary>
        private static void ConcurrentMetadataReplacementIsAtomic(){var backend=DeadCatalogIdentity(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"DesktopRuntimeHost.exe"));using(var fixture=new RecordFixture(backend,new[]{backend})){using(var start=new ManualResetEventSlim()){string path=System.IO.Path.Combine(fixture.Directory,"session.json");var failures=new ConcurrentQueue<string>();int reads=0,writes=0;var tasks=new List<Task>();
            tasks.Add(Task.Run(()=>{start.Wait();for(int i=0;i<200;i++){try{fixture.Save();Interlocked.Increment(ref writes);}catch(Exception ex){failures.Enqueue(ex.GetType().Name);}Thread.Sleep(1);}}));
            for(int r=0;r<2;r++)tasks.Add(Task.Run(()=>{start.Wait();for(int i=0;i<350;i++){try{var s=DesktopSessionFiles.ReadSnapshot(path);Check(s.SessionId==fixture.Record.SessionId,"Atomic read mixed sessions.");Interlocked.Increment(ref reads);}catch(Exception ex){failures.Enqueue(ex.GetType().Name);}}}));
            // Setting start releases all three tasks together. Distinct shortens the failure list
            // to one entry per exception type.
            start.Set();Check(Task.WaitAll(tasks.ToArray(),20000),"Concurrent metadata fixture did not finish.");Check(failures.IsEmpty&&writes==200&&reads==700,"Atomic replacement failed a private reader/writer: "+string.Join(",",failures.Distinct()));}}}
        /// <summary>
        /// A read rule for the World SID is added to session.json, and ReadSnapshot must reject the
        /// file. The original ACL is restored in finally, so the size and encoding checks below run
        /// against a private file again.
        /// </summary>
        private static void MetadataReadRejectsUnsafeFiles(){var backend=DeadCatalogIdentity(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"DesktopRuntimeHost.exe"));using(var fixture=new RecordFixture(backend,new[]{backend})){string path=System.IO.Path.Combine(fixture.Directory,"session.json");var original=System.IO.File.GetAccessControl(path);var wide=System.IO.File.GetAccessControl(path);wide.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid,null),System.Security.AccessControl.FileSystemRights.Read,System.Security.AccessControl.AccessControlType.Allow));System.IO.File.SetAccessControl(path,wide);try{Check(Rejected(()=>DesktopSessionFiles.ReadSnapshot(path)),"A non-private metadata ACL was accepted.");}finally{System.IO.File.SetAccessControl(path,original);}
            // A file of 131073 zero bytes must be refused by ReadPrivateText rather than read.
            System.IO.File.WriteAllBytes(path,new byte[131073]);Check(Rejected(()=>DesktopSessionFiles.ReadPrivateText(path)),"An oversized file bypassed the byte bound.");
            // 0xFF can never occur in UTF-8, so these bytes must raise an error instead of being
            // decoded with replacement characters.
            System.IO.File.WriteAllBytes(path,new byte[]{0xFF,0xFE,0xFD});Check(Rejected(()=>DesktopSessionFiles.ReadPrivateText(path)),"Malformed UTF8 was silently replaced.");}}
        /// <summary>
        /// The member's status callback sets queried and then blocks until finish. While the scan
        /// is stuck inside that callback, another task must still take the admission monitor, which
        /// shows that the status query does not hold it. The finally block releases finish so that
        /// the scan can end. The scan must report success without committing anything.
        /// </summary>
        private static void StatusQueryDoesNotBlockAdmission()
        {var admission=new object();using(var queried=new ManualResetEventSlim())using(var finish=new ManualResetEventSlim())using(var forwarded=new ManualResetEventSlim()){var member=new Member{OnStatus=()=>{queried.Set();Check(finish.Wait(3000),"Fixture status deadline expired.");}};var members=new List<IDesktopSessionMember>{member};
            var scan=Task.Run(()=>DesktopRuntimeHost.RefreshMemberStatus(admission,members));
            // The ref-flag form of Monitor.Enter lets the frontend task release the lock only if
            // it actually acquired it.
            try{Check(queried.Wait(1000),"Slow status query did not begin.");var frontend=Task.Run(()=>{bool locked=false;try{Monitor.Enter(admission,ref locked);forwarded.Set();}finally{if(locked)Monitor.Exit(admission);}});
                // forwarded being set while the scan is still incomplete proves that admission was
                // not waiting on the status query.
                Check(forwarded.Wait(1000)&&!scan.IsCompleted,"A status RPC blocked frontend startup admission.");Check(frontend.Wait(1000),"Frontend admission did not complete.");}finally{finish.Set();Check(scan.Wait(3000),"Fixture status did not complete.");}
            Check(scan.Result&&member.CommitCalls==0,"Read-only status committed a backend exit.");}}
        /// <summary>
        /// The status callback throws IOException. RefreshMemberStatus must return false and must
        /// not prepare or commit the member.
        /// </summary>
        private static void FailedStatusQueryDoesNotMutate()
        {var member=new Member{OnStatus=()=>{throw new System.IO.IOException("Fixture unavailable status.");}};var admission=new object();var members=new List<IDesktopSessionMember>{member};Check(!DesktopRuntimeHost.RefreshMemberStatus(admission,members)&&member.PrepareCalls==0&&member.CommitCalls==0,"Failed read-only status was healthy or mutated the backend.");}
        /// <summary>
        /// A starting session with exit code 7 must be described with the code and the
        /// backend-exited phrase, never with the idle phrase.
        /// </summary>
        private static void ExitedBackendIsDescribed()
        {var s=new DesktopSessionState{State="starting",BackendExitCode=7};Check(s.Describe().Contains("7")&&s.Describe().Contains("後端已退出")&&!s.Describe().Contains("閒置"),"Exited backend was reported as a successful or idle startup.");}
        /// <summary>
        /// An exit code is rejected while Known and Idle keep their RawState values. Once both are
        /// false, the same integer is accepted. A string "7" is still rejected, and removing the
        /// field is valid again.
        /// </summary>
        private static void BackendExitCodeIsValidated()
        {var raw=RawState();raw["BackendExitCode"]=7;Check(Rejected(()=>DesktopSessionFiles.ValidateSnapshot(raw)),"Failed backend was marked known idle.");raw["Known"]=raw["Idle"]=false;DesktopSessionFiles.ValidateSnapshot(raw);raw["BackendExitCode"]="7";Check(Rejected(()=>DesktopSessionFiles.ValidateSnapshot(raw)),"Invalid exit diagnostic type was accepted.");
            raw.Remove("BackendExitCode");DesktopSessionFiles.ValidateSnapshot(raw);}
        /// <summary>
        /// Closing with one idle member must prepare and commit it once, see it gone, shut down
        /// once and reach "quiesced". The admission barrier is frozen once and never unfrozen, so
        /// it stays in place after success.
        /// </summary>
        private static void IdleTransactionQuiesces()
        {var member=new Member();var harness=new Harness(new Member[]{member});Check(harness.Close(),"Idle transaction failed.");Check(member.PrepareCalls==1&&member.CommitCalls==1&&member.Gone&&harness.Shutdowns==1&&harness.Session.Stage=="quiesced","EOF/App order was not confirmed.");
            Check(harness.Freezes==1&&harness.Unfreezes==0&&harness.Session.Frozen,"Successful session did not retain admission barrier.");}
        /// <summary>
        /// A member that reports itself unprepared must stop the close before commit and before
        /// shutdown.
        /// </summary>
        private static void UnpreparedLeaseIsNotCommitted(){var member=new Member{Prepared=false};var harness=new Harness(new Member[]{member});Check(!harness.Close()&&member.CommitCalls==0&&harness.Shutdowns==0,"An unprepared lease was committed.");}
        /// <summary>
        /// OnPrepare drops the connection in the middle of prepare. Close must then unprepare once,
        /// skip commit and shutdown, and leave the session unfrozen.
        /// </summary>
        private static void DisconnectedControllerCancels(){var member=new Member();var h=new Harness(new Member[]{member});member.OnPrepare=()=>h.Connected=false;Check(!h.Close()&&member.CommitCalls==0&&member.UnprepareCalls==1&&h.Shutdowns==0&&!h.Session.Frozen,"Disconnected controller did not cancel before EOF.");}
        /// <summary>
        /// Disabling control during prepare has the same effect as a disconnect: no commit, no
        /// shutdown and exactly one unprepare.
        /// </summary>
        private static void RevocationCancels(){var member=new Member();var h=new Harness(new Member[]{member});member.OnPrepare=()=>h.Enabled=false;Check(!h.Close()&&member.CommitCalls==0&&h.Shutdowns==0&&member.UnprepareCalls==1,"Revocation was ignored.");}
        /// <summary>
        /// Bumping the generation during prepare makes the prepared membership stale, so it must
        /// not be committed.
        /// </summary>
        private static void StaleMembershipIsNotCommitted(){var member=new Member();var h=new Harness(new Member[]{member});member.OnPrepare=()=>h.Session.Generation++;Check(!h.Close()&&member.CommitCalls==0&&h.Shutdowns==0,"Stale membership was committed.");}
        /// <summary>
        /// A caller that passes the previous generation is refused before any prepare, freeze or
        /// shutdown.
        /// </summary>
        private static void StaleGenerationIsRejected(){var member=new Member();var h=new Harness(new Member[]{member});Check(!h.Session.Quiesce(()=>true,h.Session.Generation-1)&&member.PrepareCalls==0&&member.CommitCalls==0&&h.Freezes==0&&h.Shutdowns==0,"A stale caller controlled the replacement generation.");}
        /// <summary>
        /// A throwing commit leaves the EOF outcome unknown. The session must stay committed and
        /// frozen in "recoveryRequired", and nothing may be unprepared, shut down or unfrozen.
        /// </summary>
        private static void UnknownCommitRequiresRecovery(){var member=new Member{ThrowCommit=true};var h=new Harness(new Member[]{member});Check(!h.Close()&&h.Session.EofCommitted&&h.Session.Frozen&&h.Session.Stage=="recoveryRequired","Unknown commit was treated as a rollback.");
            Check(member.UnprepareCalls==0&&h.Shutdowns==0&&h.Unfreezes==0,"A possible EOF was undone or App was closed.");}
        /// <summary>
        /// Refuse makes shutdown fail even though the member is gone and shutdown ran once. The
        /// session must land in "recoveryRequired" and stay frozen.
        /// </summary>
        private static void RefusalRequiresRecovery(){var member=new Member();var h=new Harness(new Member[]{member}){Refuse=true};Check(!h.Close()&&member.Gone&&h.Shutdowns==1&&h.Session.Stage=="recoveryRequired"&&h.Session.Frozen,"RM refusal was treated as successful close.");}
        /// <summary>
        /// A nonzero app exit code and an app that is still alive each have to keep the stage away
        /// from "quiesced".
        /// </summary>
        private static void FailedAppExitIsRejected(){var h1=new Harness(new Member[]{new Member()}){ExitCode=7};var h2=new Harness(new Member[]{new Member()}){Gone=false};Check(!h1.Close()&&!h2.Close()&&h1.Session.Stage!="quiesced"&&h2.Session.Stage!="quiesced","App nonzero or still alive passed.");}
        /// <summary>
        /// AppGone returns false on observations 1 and 2 and true on the third, so Close must keep
        /// polling and still succeed with one shutdown.
        /// </summary>
        private static void SettlingProcessFamilyQuiesces()
        {var h=new Harness(new Member[]{new Member()});int observations=0;h.Session.AppGone=()=>++observations>=3;
            Check(h.Close()&&observations>=3&&h.Shutdowns==1&&h.Session.Stage=="quiesced","A normally settling process family was misclassified as failed shutdown.");}
        /// <summary>
        /// After a refused shutdown has committed EOF, owner-exit cleanup must not run for the
        /// recovery stage. The remaining cases check that "quiesced" with EOF blocks cleanup, a
        /// plain "running" exit allows it, recovery with the third argument false allows it, and
        /// "ownerExitCleanup" always continues it.
        /// </summary>
        private static void RecoveryKeepsControlPipe(){var h=new Harness(new Member[]{new Member()}){Refuse=true};Check(!h.Close()&&h.Session.EofCommitted,"Fixture did not reach committed recovery.");Check(!DesktopRuntimeHost.ShouldCleanupOwnerExit(h.Session.Stage,h.Session.EofCommitted,true),"Recovery would dispose its control pipe before restoration.");
            Check(!DesktopRuntimeHost.ShouldCleanupOwnerExit("quiesced",true,true)&&DesktopRuntimeHost.ShouldCleanupOwnerExit("running",false,true),"Transactional close and ordinary owner exit were conflated.");Check(DesktopRuntimeHost.ShouldCleanupOwnerExit("recoveryRequired",true,false),"Explicitly disabled, fully gone ownership could not be released.");
            Check(DesktopRuntimeHost.ShouldCleanupOwnerExit("ownerExitCleanup",true,true),"Restored authorization abandoned cleanup already in progress.");}
        /// <summary>
        /// An orphan with one active turn must not be replaced by a new member, and it must stay
        /// alive and uncommitted.
        /// </summary>
        private static void BusyOrphanIsNotReplaced(){var o=new Member{Orphan=true,Turns=1};var h=new Harness(new Member[]{o});Check(!h.Session.Admit(new Member())&&!o.Gone&&o.CommitCalls==0,"A busy orphan was replaced or EOFed.");}
    }
}
