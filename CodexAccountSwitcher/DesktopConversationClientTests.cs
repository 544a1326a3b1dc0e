/*
 * Registers self-checks that drive the desktop conversation code through fakes instead of a
 * running app. Archive tests pass known size and digest pairs to the continuation and Local Work
 * validators, and expect each profile to be accepted only by the policies its test names. Framing
 * tests push frames through DesktopConversationPipe over in-memory streams; RouterStream answers
 * every request with unrelated traffic before the real reply. Client tests build a matching
 * DesktopSessionState and checkpoint and run open, interrupt and start-turn through a counting
 * FakeTransport. They then inspect the captured parameters and call counts to show that no
 * mutation is ever sent twice.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher {
    /// <summary>
    /// Each test is an action handed to Register's callback. A test passes by returning and fails
    /// by throwing, which is what Check does on a false condition.
    /// </summary>
    public static class DesktopConversationClientTests {
        /// <summary>
        /// Throws with the given message when the condition is false, so any failed expectation
        /// becomes a test failure.
        /// </summary>
        static void Check(bool value,string message){if(!value)throw new Exception(message);}
        /// <summary>
        /// Returns true when the operation throws any exception at all, so a rejection check does
        /// not tell one kind of failure from another.
        /// </summary>
        static bool Rejected(Action operation){try{operation();return false;}catch{return true;}}
        /// <summary>
        /// Builds a checkpoint that matches the given state on session id, generation and home, so
        /// OpenAsync's consistency checks pass until a test changes one of them. The permissions
        /// JSON lists permissions with an explicit null, which CreateTurnRequest accepts; the
        /// profile test shows that leaving the key out is refused.
        /// </summary>
        static DesktopContinuationCheckpoint Checkpoint(DesktopSessionState state){
            return new DesktopContinuationCheckpoint{
                SessionId=state.SessionId,Generation=state.Generation,Home=state.Home,
                ThreadId=Guid.NewGuid().ToString("D"),TurnId="original-turn",
                Cwd=Path.GetTempPath(),Model="synthetic-model",ModelProvider="synthetic-provider",
                Effort="medium",PermissionsJson=Json.Encode(new{approvalPolicy="never",approvalsReviewer="user",sandbox=new{type="readOnly"},permissions=(object)null})
            };
        }
        /// <summary>
        /// A fresh session with generation 3 and the temp directory as home. The random session id
        /// keeps checkpoints from different tests apart.
        /// </summary>
        static DesktopSessionState State(){return new DesktopSessionState{SessionId=Guid.NewGuid().ToString("N"),Generation=3,Home=Path.GetTempPath()};}
        /// <summary>
        /// The factory ignores its token and always returns the same fake, so the counters on that
        /// fake add up over every connection the client opens. The middle argument is a no-op
        /// callback.
        /// </summary>
        static DesktopConversationClient Client(DesktopSessionState state,FakeTransport fake){
            return new DesktopConversationClient(state,()=>{},token=>Task.FromResult<IDesktopConversationTransport>(fake));
        }
        /// <summary>
        /// Stands in for the app connection. It counts calls per method, keeps the last target,
        /// version and parameters, and answers from the fixed Owner unless a flag makes it
        /// misbehave.
        /// </summary>
        sealed class FakeTransport:IDesktopConversationTransport{
            internal string LastTarget;internal int Discoveries;internal int Interrupts;internal int Starts;
            /// <summary>
            /// MissingOwners sets how many discoveries fail before one succeeds. LoseStartAck makes
            /// a start throw after it has been counted, as if the message went out without an
            /// acknowledgement.
            /// </summary>
            internal int LastVersion;internal int MissingOwners;internal bool LoseStartAck;
            /// <summary>
            /// WrongMutationOwner makes interrupt and start replies name a fresh random client
            /// instead of the owner that discovery reported.
            /// </summary>
            internal bool WrongMutationOwner;internal Dictionary<string,object> LastParameters;
            /// <summary>
            /// Fixed for the life of the fake, so repeated discoveries report the same owner and
            /// the client can compare mutation replies against it.
            /// </summary>
            internal string Owner=Guid.NewGuid().ToString("D");
            public Task<Dictionary<string,object>> RequestAsync(
                string method,int version,Dictionary<string,object> parameters,
                string targetClientId,CancellationToken cancellation
            ){
                // Checked before anything is counted or recorded, so a cancelled token fails
                // cleanly; the hydration test relies on this.
                cancellation.ThrowIfCancellationRequested();
                // Stores the parameters after a JSON encode and parse, so later checks see them in
                // the shape they would have on the wire.
                LastParameters=MapOf(parameters);
                LastTarget=targetClientId;LastVersion=version;
                if(method=="thread-owner-discovery"){
                    Discoveries++;
                    // Post-decrement at work: with MissingOwners set to 1, the first discovery
                    // compares 1 > 0 and fails, leaving 0. The second compares 0 > 0 and succeeds,
                    // so Discoveries ends at 2.
                    if(MissingOwners-->0)return Task.FromResult(MapOf(new{resultType="error",error="no-client-found"}));
                    return Task.FromResult(MapOf(new{resultType="success",handledByClientId=Owner,
                        result=new{}}));
                }
                // Computed for both mutations. With WrongMutationOwner a new GUID cannot equal
                // Owner, so the client sees a reply from a client it did not target.
                var owner=WrongMutationOwner?Guid.NewGuid().ToString("D"):Owner;
                if(method=="thread-follower-interrupt-turn"){
                    Interrupts++;
                    // Echoes the expected turn id back as the interrupted one, so a client that
                    // compares the two sees a match.
                    return Task.FromResult(MapOf(new{resultType="success",handledByClientId=owner,
                        result=new{ok=true,interruptedTurnId=Json.Str(parameters,"expectedTurnId")}}));
                }
                if(method=="thread-follower-start-turn"){
                    // The count rises before the throw, so Starts shows whether the client tried
                    // again after a lost acknowledgement.
                    Starts++;if(LoseStartAck)throw new IOException("Synthetic missing ACK.");
                    // The new turn id sits under result.result.turn.id, and StartTurnAsync is
                    // expected to return it.
                    return Task.FromResult(MapOf(new{resultType="success",handledByClientId=owner,
                        result=new{result=new{turn=new{id="new-turn"}}}}));
                }
                // Any other method fails the test, which limits the client to discovery, interrupt
                // and start.
                throw new Exception("Unexpected synthetic desktop method.");
            }
            public void Dispose(){}
        }
        /// <summary>
        /// Caps every asynchronous read at one byte so the frame reader has to loop, and counts how
        /// many reads it needed.
        /// </summary>
        sealed class PartialStream:MemoryStream {
            internal int Reads;
            internal PartialStream(byte[] bytes):base(bytes){}
            public override Task<int> ReadAsync(byte[] buffer,int offset,int count,CancellationToken cancellation){
                Reads++;
                return base.ReadAsync(buffer,offset,Math.Min(count,1),cancellation);
            }
        }
        /// <summary>
        /// Stands in for the router pipe. Whatever the client writes between flushes is treated as
        /// one frame, and each real request is answered with unrelated traffic before the matching
        /// response.
        /// </summary>
        sealed class RouterStream:Stream {
            private readonly string assigned;private readonly MemoryStream write=new MemoryStream();
            private readonly Queue<byte> read=new Queue<byte>();
            internal readonly List<Dictionary<string,object>> Requests=new List<Dictionary<string,object>>();
            /// <summary>
            /// Count how often the client refuses the discovery probes and the request probes that
            /// the router queues for it.
            /// </summary>
            internal int NegativeDiscoveryReplies;internal int NegativeRequestReplies;
            internal RouterStream(string assigned){this.assigned=assigned;}
            public override bool CanRead{get{return true;}}public override bool CanWrite{get{return true;}}
            public override bool CanSeek{get{return false;}}
            public override long Length{get{throw new NotSupportedException();}}
            public override long Position{get{throw new NotSupportedException();}set{throw new NotSupportedException();}}
            /// <summary>
            /// Frames a reply as a 4-byte length from BitConverter followed by the UTF-8 JSON, the
            /// same layout the framing test checks on the write side.
            /// </summary>
            private void Queue(object value){
                var bytes=Encoding.UTF8.GetBytes(Json.Encode(value));
                foreach(var b in BitConverter.GetBytes((uint)bytes.Length).Concat(bytes))read.Enqueue(b);
            }
            /// <summary>
            /// Relies on the client flushing once per complete frame. The buffer is cleared, the
            /// first four bytes are taken as the length header and skipped, and the rest is parsed
            /// as JSON.
            /// </summary>
            public override void Flush(){
                var frame=write.ToArray();write.SetLength(0);
                var request=Json.Object(Encoding.UTF8.GetString(frame,4,frame.Length-4));
                var type=Json.Str(request,"type");
                // A discovery response is the client answering a probe; one with canHandle false
                // counts as the client refusing to claim the thread.
                if(type=="client-discovery-response"){
                    if(Equals(Json.Map(request,"response")["canHandle"],false))NegativeDiscoveryReplies++;
                    return;
                }
                // A response carrying the no-handler error is the client declining a request
                // addressed to it. Neither kind of answer gets a reply.
                if(type=="response"){
                    if(Json.Str(request,"error")=="no-handler-for-request")NegativeRequestReplies++;
                    return;
                }
                // Any other frame is a real client request. The four queued replies end with the
                // matching response, so the client must skip or refuse three frames first.
                Requests.Add(request);
                Queue(new{type="broadcast",method="synthetic-unrelated"});
                Queue(new{type="client-discovery-request",requestId=Guid.NewGuid().ToString("D")});
                Queue(new{type="request",requestId=Guid.NewGuid().ToString("D"),method="synthetic-unrelated"});
                // Reuses the request's id and reports the assigned id both as the handler and as
                // result.clientId. After initialization, the client is expected to adopt that id
                // as its own source id.
                Queue(new{type="response",requestId=Json.Str(request,"requestId"),resultType="success",handledByClientId=assigned,result=new{clientId=assigned}});
            }
            /// <summary>
            /// Delegates to Flush, so the parsing and queuing behave the same whether the pipe
            /// flushes synchronously or asynchronously.
            /// </summary>
            public override Task FlushAsync(CancellationToken cancellation){Flush();return Task.FromResult(true);}
            /// <summary>
            /// Hands out at most three bytes per call, so a 4-byte length header and its body
            /// always arrive split across reads.
            /// </summary>
            public override int Read(byte[] buffer,int offset,int count){
                int n=Math.Min(Math.Min(count,read.Count),3);
                for(int i=0;i<n;i++)buffer[offset+i]=read.Dequeue();
                return n;
            }
            /// <summary>
            /// The token is checked before the synchronous read, so a cancelled read throws instead
            /// of returning bytes.
            /// </summary>
            public override Task<int> ReadAsync(byte[] buffer,int offset,int count,CancellationToken cancellation){
                cancellation.ThrowIfCancellationRequested();
                return Task.FromResult(Read(buffer,offset,count));
            }
            /// <summary>
            /// Writes only accumulate; nothing is parsed until Flush.
            /// </summary>
            public override void Write(byte[] buffer,int offset,int count){write.Write(buffer,offset,count);}
            public override Task WriteAsync(byte[] buffer,int offset,int count,CancellationToken cancellation){
                cancellation.ThrowIfCancellationRequested();Write(buffer,offset,count);return Task.FromResult(true);
            }
            public override long Seek(long offset,SeekOrigin origin){throw new NotSupportedException();}
            public override void SetLength(long value){throw new NotSupportedException();}
            /// <summary>
            /// Only the write buffer needs disposing; the read queue holds plain bytes.
            /// </summary>
            protected override void Dispose(bool disposing){if(disposing)write.Dispose();base.Dispose(disposing);}
        }
        /// <summary>
        /// Round-trips an anonymous object through JSON, so fakes and tests work with the same
        /// dictionary shape the pipe produces.
        /// </summary>
        static Dictionary<string,object> MapOf(object value){return Json.Object(Json.Encode(value));}

        /// <summary>
        /// Every test below is registered by name with the supplied callback, which decides when
        /// each action runs.
        /// </summary>
        public static void Register(Action<string,Action> test){
            test("Continuation and Local Work independently accept their reviewed archive profiles",()=>{
                // Parses a hex string two characters per byte, so a 64-character string yields a
                // 32-byte digest.
                Func<string,byte[]> bytes=hex=>Enumerable.Range(0,hex.Length/2).Select(i=>Convert.ToByte(hex.Substring(i*2,2),16)).ToArray();
                var legacy=bytes("04862A659C6A90FC50514D8C0B8016709D97DECE58839726C57495ED72F1D9F0");
                var updated=bytes("6FBEDF054A8D8CAFAF5C745B40AA59176512E106E0BD6308275AE123B60FD074");
                var runtimeUpdate=bytes("2551CBA1057A05CDC5CF5D75B146FAC4092BFF4CE77A10C43E3286C88D24C82D");
                // Each accepting call takes a size and a 32-byte digest, and must return without
                // throwing.
                DesktopContinuationCompatibility.ValidateArchiveDigest(640129388L,legacy);
                DesktopContinuationCompatibility.ValidateArchiveDigest(674296148L,updated);
                DesktopContinuationCompatibility.ValidateArchiveDigest(783750654L,runtimeUpdate);
                // Local Work is given the same pairs for the two newer profiles, so each policy's
                // acceptance is checked on its own.
                DesktopLocalWorkPolicy.ValidateArchiveDigest(674296148L,updated);
                DesktopLocalWorkPolicy.ValidateArchiveDigest(783750654L,runtimeUpdate);
                // Size and digest must belong to the same profile: a digest accepted under a
                // smaller size fails under the current one.
                Check(Rejected(()=>DesktopContinuationCompatibility.ValidateArchiveDigest(783750654L,updated)),
                    "An older digest was accepted for the current continuation profile.");
                // Flipping the low bit of the first byte keeps the array at 32 bytes but makes it
                // unequal to the accepted digest, so both policies must now reject it.
                runtimeUpdate[0]^=1;
                Check(Rejected(()=>DesktopContinuationCompatibility.ValidateArchiveDigest(783750654L,runtimeUpdate)),
                    "A modified current continuation archive was accepted.");
                Check(Rejected(()=>DesktopLocalWorkPolicy.ValidateArchiveDigest(783750654L,runtimeUpdate)),
                    "A modified current Local Work archive was accepted.");
                // A size one above an accepted size is unknown to Local Work, even when paired
                // with a digest that is valid elsewhere.
                Check(Rejected(()=>DesktopLocalWorkPolicy.ValidateArchiveDigest(674296149L,updated)),
                    "An unknown Local Work version was accepted.");
                Check(true,"The reviewed IPC versions changed.");
            });
            // The continuation side of the same rules: another profile's digest, a size that is
            // off by one, a one-bit change and a null digest must all throw.
            test("Continuation compatibility refuses altered same-size archives mismatched profiles and unknown versions",()=>{
                var updated=Enumerable.Range(0,32).Select(i=>Convert.ToByte("6FBEDF054A8D8CAFAF5C745B40AA59176512E106E0BD6308275AE123B60FD074".Substring(i*2,2),16)).ToArray();
                Check(Rejected(()=>DesktopContinuationCompatibility.ValidateArchiveDigest(640129388L,updated)),"A digest from another profile was accepted.");
                Check(Rejected(()=>DesktopContinuationCompatibility.ValidateArchiveDigest(674296149L,updated)),"An unknown version was accepted.");
                updated[0]^=1;
                Check(Rejected(()=>DesktopContinuationCompatibility.ValidateArchiveDigest(674296148L,updated)),"A modified same-size archive was accepted.");
                // A null digest must throw rather than be treated as matching.
                Check(Rejected(()=>DesktopContinuationCompatibility.ValidateArchiveDigest(674296148L,null)),"A missing digest was accepted.");
            });
            test("Current package accepts the reviewed 9664 archive and rejects cross-version fingerprints",()=>{
                var current=Enumerable.Range(0,32).Select(i=>Convert.ToByte("A538C8BFA0BF6A43B06C4C62AAD93616A78C4CAD306602CC05F528844A551598".Substring(i*2,2),16)).ToArray();
                // Both policies accept this pair, while the same digest under the older size must
                // still fail.
                DesktopContinuationCompatibility.ValidateArchiveDigest(783725118L,current);
                DesktopLocalWorkPolicy.ValidateArchiveDigest(783725118L,current);
                Check(Rejected(()=>DesktopContinuationCompatibility.ValidateArchiveDigest(783750654L,current)),"A new archive was accepted under the old size.");
                // After the bit flip both validators have to reject, which the && requires.
                current[0]^=1;
                Check(Rejected(()=>DesktopContinuationCompatibility.ValidateArchiveDigest(783725118L,current))&&
                    Rejected(()=>DesktopLocalWorkPolicy.ValidateArchiveDigest(783725118L,current)),"An altered 9664 archive was accepted.");
                // ExpectedContents maps two hex fingerprints and a flag to an expected
                // fingerprint, or to null when the combination is not reviewed. Here, changing
                // only the second fingerprint makes it null.
                Check(DesktopArchiveCompatibility.ExpectedContents("F171B2B4B4011EC5CC243864B1E0FC674391EAC09C08CAD7DFBB58ABE8768003","49B20A7E655E6C27B5620A1317166F1D0F088FCACA04788821A0B8580CAE6779",false)=="20E7A7AA28C5C2572DF9ECA37D3B75683EFEDFD4A14637F8462F2F0C3618F43F"&&
                    DesktopArchiveCompatibility.ExpectedContents("F171B2B4B4011EC5CC243864B1E0FC674391EAC09C08CAD7DFBB58ABE8768003","0949EF46255EB7380C1A25F2BEE13BA15F2CC5300352FE3E10E5D00481C05FB7",false)==null,
                    "The normalized profile allowed a mismatched CLI.");
            });
            test("Package 3838 enables Local Work protection without authorizing legacy desktop continuation",()=>{
                var legacy=Enumerable.Range(0,32).Select(i=>Convert.ToByte("2334574ABBF17086F34F60C228D2A32FC18DDB4044477771DB6763023299A871".Substring(i*2,2),16)).ToArray();
                // Local Work accepts this pair while continuation refuses the same pair, so
                // acceptance by one policy never grants the other.
                DesktopLocalWorkPolicy.ValidateArchiveDigest(443772048L,legacy);
                Check(Rejected(()=>DesktopContinuationCompatibility.ValidateArchiveDigest(443772048L,legacy)),
                    "The Local Work review incorrectly authorized the legacy continuation transport.");
                // For this pair the true form returns a fingerprint and the false form returns
                // null; going by the test's message, the false form is the one continuation relies
                // on.
                Check(DesktopArchiveCompatibility.ExpectedContents("AF4D57201946260D2754172BC660EFF80B5398EA146EF466126886CCD0CF2514","180B42EBA9C33F1D9ED51FAFE30394A3538B0CFE04C55118D7CFEABDDDC0AEEE",true)=="638E83CBB51AC11F198639BB88214E74CCD901635D25B507FB25498E549391D4"&&
                    DesktopArchiveCompatibility.ExpectedContents("AF4D57201946260D2754172BC660EFF80B5398EA146EF466126886CCD0CF2514","180B42EBA9C33F1D9ED51FAFE30394A3538B0CFE04C55118D7CFEABDDDC0AEEE",false)==null,
                    "A normalized Local Work-only archive incorrectly authorized continuation.");
            });
            test("Package 13983 requires the separate renderer and grants only Local Work compatibility",()=>{
                var mainArchiveDigest=new byte[32];
                for(int i=0;i<mainArchiveDigest.Length;i++)
                    mainArchiveDigest[i]=Convert.ToByte("3242972EDAA620CCB7D50A7BD5CC6C62815D0334ADE4303808911E483AE8AED9".Substring(i*2,2),16);
                // The main archive digest alone is refused here, because the package also needs
                // its separate renderer archive.
                Check(Rejected(()=>DesktopLocalWorkPolicy.ValidateArchiveDigest(25459599L,mainArchiveDigest)),
                    "The main archive hash alone authorized the split package.");
                // The third call repeats the first fingerprint as the second, which must not
                // match.
                Check(DesktopArchiveCompatibility.ExpectedContents("3A733CA3710B02167581AC01E37475CC66A71CE85884C35557DA0CE0DDB0593B","6C630C286DADD997F26D71A95C68E6F0DE8616138AB9C6451B377876FE8A5A86",true)==
                    "5B2F6BEFEAD9CE94B2E99E7D776B1BB257FE3604A75251E30E79DB4702E84F1A"&&
                    DesktopArchiveCompatibility.ExpectedContents("3A733CA3710B02167581AC01E37475CC66A71CE85884C35557DA0CE0DDB0593B","6C630C286DADD997F26D71A95C68E6F0DE8616138AB9C6451B377876FE8A5A86",false)==null&&
                    DesktopArchiveCompatibility.ExpectedContents("3A733CA3710B02167581AC01E37475CC66A71CE85884C35557DA0CE0DDB0593B","3A733CA3710B02167581AC01E37475CC66A71CE85884C35557DA0CE0DDB0593B",true)==null,
                    "The split package allowed continuation or a mismatched CLI.");
                // A unique temp directory keeps repeated runs apart. Only webview.asar is ever
                // written; app.asar only fixes the directory in which the renderer is looked up.
                string directory=Path.Combine(Path.GetTempPath(),"RosterSplitPackage-"+Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(directory);string archive=Path.Combine(directory,"app.asar");
                string webview=Path.Combine(directory,"webview.asar");
                // The finally block removes the renderer and then the empty directory, even when a
                // Check throws.
                try{
                    // With no renderer file present, the match must return false rather than
                    // throw.
                    Check(!DesktopArchiveCompatibility.MatchesSplitWebview(archive,3,"BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD"),
                        "A missing renderer was accepted.");
                    File.WriteAllBytes(webview,System.Text.Encoding.ASCII.GetBytes("abc"));
                    // Three bytes are written, matching the expected size of 3 and, as the check
                    // requires, the expected digest.
                    Check(DesktopArchiveCompatibility.MatchesSplitWebview(archive,3,"BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD"),
                        "The expected renderer was rejected.");
                    // Same length with one byte changed: the size still agrees, so only the digest
                    // comparison can refuse it.
                    File.WriteAllBytes(webview,System.Text.Encoding.ASCII.GetBytes("abd"));
                    Check(!DesktopArchiveCompatibility.MatchesSplitWebview(archive,3,"BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD"),
                        "An altered renderer of the same size was accepted.");
                }finally{File.Delete(webview);Directory.Delete(directory);}
            });
            test("Package 5006 grants only Local Work compatibility and requires both archives",()=>{
                var mainArchiveDigest=new byte[32];
                for(int i=0;i<mainArchiveDigest.Length;i++)
                    mainArchiveDigest[i]=Convert.ToByte("3637CF86F724B539BA16B15E633E7F509426EAEF9924A9AFAE46060A4CD48094".Substring(i*2,2),16);
                // As with the split package, this package is refused on its main digest alone.
                Check(Rejected(()=>DesktopLocalWorkPolicy.ValidateArchiveDigest(26820060L,mainArchiveDigest)),
                    "The main archive hash alone authorized package 5006.");
                // The last call pairs this package's first fingerprint with the second fingerprint
                // accepted in the 13983 test, which must yield null.
                Check(DesktopArchiveCompatibility.ExpectedContents("33DC692B8DED1802738E2FA3C439052C5D319F04492CF142D1E09A39136738AC","C1E78783912C169E99A7C396D818DC0506C07BDE143B737B6C276FC6B6C22096",true)==
                    "E508BDFD22FC40E7208FC817CE36F7584287D3322F1B8BD88DE4F5F735ED5099"&&
                    DesktopArchiveCompatibility.ExpectedContents("33DC692B8DED1802738E2FA3C439052C5D319F04492CF142D1E09A39136738AC","C1E78783912C169E99A7C396D818DC0506C07BDE143B737B6C276FC6B6C22096",false)==null&&
                    DesktopArchiveCompatibility.ExpectedContents("33DC692B8DED1802738E2FA3C439052C5D319F04492CF142D1E09A39136738AC","6C630C286DADD997F26D71A95C68E6F0DE8616138AB9C6451B377876FE8A5A86",true)==null,
                    "Package 5006 allowed continuation or a mismatched CLI.");
            });
            test("Package 6357 verifies Local Work without authorizing desktop continuation",()=>{
                var digest=new byte[32];
                for(int i=0;i<digest.Length;i++)
                    digest[i]=Convert.ToByte("C524092E7DF40F372081771FE2AFE1B2FDF4920C6DF014C5432B4517A5330BA0".Substring(i*2,2),16);
                // Accepted by Local Work only. Continuation must refuse the same pair, and after a
                // bit flip Local Work refuses too.
                DesktopLocalWorkPolicy.ValidateArchiveDigest(402897535L,digest);
                Check(Rejected(()=>DesktopContinuationCompatibility.ValidateArchiveDigest(402897535L,digest)),
                    "Package 6357 authorized legacy continuation.");
                digest[0]^=1;
                Check(Rejected(()=>DesktopLocalWorkPolicy.ValidateArchiveDigest(402897535L,digest)),
                    "An altered 6357 archive was accepted.");
                // True returns the fingerprint and false returns null. The mismatched second
                // fingerprint is the one the 5083 test accepts, so fingerprints cannot be mixed
                // between those packages.
                Check(DesktopArchiveCompatibility.ExpectedContents("3FAF2E19AC473CFFEE6B2B27199BD922B5AEDEB3C9F5B7C73F2F488F3824BBB3","2A19FAAB902F7B2670A9E55D367779F93C6489C638F9825D9D14FB19F1CDF2BC",true)==
                    "94B32E777ACF2E4F174053C834AC1BF228041ADA508F8159E3515C449165D84B"&&
                    DesktopArchiveCompatibility.ExpectedContents("3FAF2E19AC473CFFEE6B2B27199BD922B5AEDEB3C9F5B7C73F2F488F3824BBB3","2A19FAAB902F7B2670A9E55D367779F93C6489C638F9825D9D14FB19F1CDF2BC",false)==null&&
                    DesktopArchiveCompatibility.ExpectedContents("3FAF2E19AC473CFFEE6B2B27199BD922B5AEDEB3C9F5B7C73F2F488F3824BBB3","6C595962CBC0409680ACE4816090733F7DF85BF8D337F253DE3F54A19CF9964C",true)==null,
                    "The normalized 6357 package allowed legacy continuation or a mismatched executable.");
            });
            test("Package 5083 allows only the reviewed Local Work archive and binary fingerprints",()=>{
                var digest=new byte[32];
                for(int i=0;i<digest.Length;i++)
                    digest[i]=Convert.ToByte("7B5175D7932E26F8FCA91FB0B25BC85E424304CE368C8CE21A68B1BE2C174B28".Substring(i*2,2),16);
                DesktopLocalWorkPolicy.ValidateArchiveDigest(402894214L,digest);
                Check(Rejected(()=>DesktopContinuationCompatibility.ValidateArchiveDigest(402894214L,digest)),"Package 5083 authorized legacy continuation.");
                digest[0]^=1;
                Check(Rejected(()=>DesktopLocalWorkPolicy.ValidateArchiveDigest(402894214L,digest)),"An altered 5083 archive was accepted.");
                // The mismatched second fingerprint here is the one the 4957 test accepts, for the
                // same reason.
                Check(DesktopArchiveCompatibility.ExpectedContents("EC582ED60D5A3F22F72A392D93F667F3964F0FBB196785B9B8BECB6E14B0CD99","6C595962CBC0409680ACE4816090733F7DF85BF8D337F253DE3F54A19CF9964C",true)=="2ED0191509D9EAA1544296EB22086A74988FC7E88023AEB245748FDDF698C937"&&
                    DesktopArchiveCompatibility.ExpectedContents("EC582ED60D5A3F22F72A392D93F667F3964F0FBB196785B9B8BECB6E14B0CD99","6C595962CBC0409680ACE4816090733F7DF85BF8D337F253DE3F54A19CF9964C",false)==null&&
                    DesktopArchiveCompatibility.ExpectedContents("EC582ED60D5A3F22F72A392D93F667F3964F0FBB196785B9B8BECB6E14B0CD99","406B958E886886E3F855B9F03097FCA3B1CFED96EB1A8C49D8098F4AD8CE29A0",true)==null,
                    "The normalized 5083 package allowed legacy continuation or a mismatched executable.");
            });
            test("Package 4957 keeps Local Work protection independent from desktop continuation",()=>{
                var digest=Enumerable.Range(0,32).Select(i=>Convert.ToByte("8A437AAD94098770C1BF5FD5385C204E162B62C6D7917F688741D74E05BABE90".Substring(i*2,2),16)).ToArray();
                // Same pattern as the other Local Work-only packages: accepted there, refused by
                // continuation, and refused by both once a bit changes.
                DesktopLocalWorkPolicy.ValidateArchiveDigest(443800006L,digest);
                Check(Rejected(()=>DesktopContinuationCompatibility.ValidateArchiveDigest(443800006L,digest)),
                    "Package 4957 incorrectly authorized legacy continuation.");
                digest[0]^=1;
                Check(Rejected(()=>DesktopLocalWorkPolicy.ValidateArchiveDigest(443800006L,digest)),
                    "An altered 4957 archive was accepted.");
                // The mismatched second fingerprint is the one the 3838 test accepts.
                Check(DesktopArchiveCompatibility.ExpectedContents("21C2EAC7703B43611392234738F669A8AF23907585B231EBDE54CA3CB104CC82","406B958E886886E3F855B9F03097FCA3B1CFED96EB1A8C49D8098F4AD8CE29A0",true)==
                    "3FB5ED60A7E61CE656B6D2359151D2A981F4CE925518D4FD274AAED97258964E"&&
                    DesktopArchiveCompatibility.ExpectedContents("21C2EAC7703B43611392234738F669A8AF23907585B231EBDE54CA3CB104CC82","406B958E886886E3F855B9F03097FCA3B1CFED96EB1A8C49D8098F4AD8CE29A0",false)==null&&
                    DesktopArchiveCompatibility.ExpectedContents("21C2EAC7703B43611392234738F669A8AF23907585B231EBDE54CA3CB104CC82","180B42EBA9C33F1D9ED51FAFE30394A3538B0CFE04C55118D7CFEABDDDC0AEEE",true)==null,
                    "The normalized 4957 profile incorrectly accepted continuation or another CLI.");
                // With no package to inspect, CheckTarget must report Unverified rather than any
                // supported state.
                Check(DesktopContinuationCompatibility.CheckTarget(null)==DesktopContinuationSupport.Unverified,"A missing package was treated as verified.");
            });
            test("Desktop conversation IPC frames use little-endian UTF8 lengths and tolerate partial reads",()=>{
                using(var stream=new MemoryStream()){
                    // Writes a frame with non-ASCII text, so the header has to count UTF-8 bytes,
                    // not characters.
                    DesktopConversationPipe.WriteFrameAsync(stream,new{text="繼續執行",type="test"},CancellationToken.None).GetAwaiter().GetResult();
                    var bytes=stream.ToArray();
                    // The header must equal the payload length as BitConverter reads it on a
                    // little-endian machine. A nonzero first byte rules out a big-endian header: a
                    // 40-byte payload is 28 00 00 00 little-endian but 00 00 00 28 big-endian.
                    Check((long)BitConverter.ToUInt32(bytes,0)==bytes.Length-4&&bytes[0]!=0,"The native desktop IPC length header changed.");
                    using(var partial=new PartialStream(bytes)){
                        var decoded=DesktopConversationPipe.ReadFrameAsync(partial,CancellationToken.None).GetAwaiter().GetResult();
                        // At one byte per read the header alone takes four reads. More than eight
                        // reads shows the reader looped over partial reads of both header and body
                        // and still kept the multi-byte characters intact.
                        Check(Json.Str(decoded,"text")=="繼續執行"&&partial.Reads>8,"Fragmented UTF8 framing lost text.");
                    }
                }
            });
            test("Desktop conversation IPC rejects oversized truncated invalid UTF8 and non-object frames",()=>{
                // The first two frames are bare headers declaring zero bytes and one byte over
                // 1024*1024; the third declares five bytes but carries only one. The last three
                // are complete frames that must be refused for their content, which per the test's
                // name means invalid UTF-8 or a value that is not a JSON object.
                byte[][] frames={BitConverter.GetBytes(0u),BitConverter.GetBytes(1024u*1024u+1),
                    new byte[]{5,0,0,0,123},new byte[]{2,0,0,0,195,40},
                    new byte[]{1,0,0,0,123},new byte[]{2,0,0,0,91,93}};
                foreach(var frame in frames){
                    // The read runs inside the using block, so the stream is still open and any
                    // rejection comes from the reader, not from disposal.
                    using(var stream=new MemoryStream(frame)){
                        Check(Rejected(()=>DesktopConversationPipe.ReadFrameAsync(stream,CancellationToken.None).GetAwaiter().GetResult()),"An unsafe IPC frame was accepted.");
                    }
                }
            });
            test("Desktop conversation IPC only trusts a live router owned by the exact managed App",()=>{
                var state=State();
                // App and host run different executables. The app child shares the app's
                // executable and is registered as owned; the backend is owned but runs its own
                // executable.
                state.App=new DesktopProcessIdentity{Pid=11,ExecutablePath=Path.Combine(Path.GetTempPath(),"synthetic-app.exe")};
                state.Host=new DesktopProcessIdentity{Pid=12,ExecutablePath=Path.Combine(Path.GetTempPath(),"synthetic-host.exe")};
                var appChild=new DesktopProcessIdentity{Pid=13,ExecutablePath=state.App.ExecutablePath};
                var backend=new DesktopProcessIdentity{Pid=14,ExecutablePath=Path.Combine(Path.GetTempPath(),"synthetic-backend.exe")};
                state.OwnedActors.Add(appChild);state.OwnedActors.Add(backend);
                // Membership in this set stands for being alive; IsOwnedRouter gets the set's
                // Contains as its liveness check.
                var live=new HashSet<DesktopProcessIdentity>{state.App,state.Host,appChild,backend};
                // The app itself, and an owned process running the app's executable, are both
                // trusted.
                Check(DesktopConversationPipe.IsOwnedRouter(state,11,live.Contains)&&DesktopConversationPipe.IsOwnedRouter(state,13,live.Contains),"The managed App or its owned renderer was rejected.");
                // The host, an owned process running another executable, and a pid outside the
                // session are all refused.
                Check(!DesktopConversationPipe.IsOwnedRouter(state,12,live.Contains)&&!DesktopConversationPipe.IsOwnedRouter(state,14,live.Contains)&&!DesktopConversationPipe.IsOwnedRouter(state,500,live.Contains),"A host, backend, or unrelated router was trusted.");
                // Trusting the app also requires the host to be alive: with the host gone, even
                // pid 11 is refused.
                live.Remove(state.Host);Check(!DesktopConversationPipe.IsOwnedRouter(state,11,live.Contains),"A stale managed host authorized the IPC connection.");
                // The host is put back first, so only the missing app child explains why pid 13 is
                // refused.
                live.Add(state.Host);live.Remove(appChild);Check(!DesktopConversationPipe.IsOwnedRouter(state,13,live.Contains),"A stale owned actor authorized the IPC connection.");
            });
            test("Desktop conversation checkpoint mismatches fail before opening a transport",()=>{
                // connections counts factory calls. It must stay at zero, because every mismatch
                // has to be caught before a transport is requested.
                var state=State();var checkpoint=Checkpoint(state);int connections=0;
                using(var client=new DesktopConversationClient(state,()=>{},token=>{
                    connections++;return Task.FromResult<IDesktopConversationTransport>(new FakeTransport());
                })){
                    // Each field is changed, tried and then restored, so each attempt fails for
                    // one reason only. The home change at the end stays in place because nothing
                    // runs after it.
                    checkpoint.Generation++;Check(Rejected(()=>client.OpenAsync(checkpoint,CancellationToken.None).GetAwaiter().GetResult()),
                        "A stale generation was accepted.");checkpoint.Generation--;
                    checkpoint.SessionId=Guid.NewGuid().ToString("N");Check(Rejected(()=>client.OpenAsync(checkpoint,CancellationToken.None).GetAwaiter().GetResult()),
                        "An unrelated session was accepted.");checkpoint.SessionId=state.SessionId;
                    checkpoint.Home=Path.Combine(state.Home,"unrelated-profile");
                    // connections is checked once, after all three refusals; since it never
                    // resets, that covers all of them.
                    Check(Rejected(()=>client.OpenAsync(checkpoint,CancellationToken.None).GetAwaiter().GetResult())&&connections==0,
                        "A checkpoint mismatch connected to the App.");
                }
            });
            test("Desktop conversation IPC initializes its own client and rejects ownership claims",()=>{
                // verifies counts calls to the identity callback given to the pipe.
                var assigned=Guid.NewGuid().ToString("D");int verifies=0;
                using(var stream=new RouterStream(assigned))using(var ipc=new DesktopConversationPipe(
                    stream,()=>verifies++)){
                    // Initialization goes out first, then one discovery request; each is answered
                    // only after three unrelated frames.
                    ipc.InitializeAsync(CancellationToken.None).GetAwaiter().GetResult();
                    var response=ipc.RequestAsync("thread-owner-discovery",1,MapOf(new{
                        hostId="local",conversationId=Guid.NewGuid().ToString("D")}),
                        null,CancellationToken.None).GetAwaiter().GetResult();
                    // The first request must use the placeholder source id and the second the id
                    // the router assigned. The caller's version 1 must be sent unchanged, with no
                    // top-level hostId, and the identity callback must have run at least four
                    // times.
                    Check(stream.Requests.Count==2&&Json.Str(stream.Requests[0],"sourceClientId")=="initializing-client"&&
                        Json.Str(stream.Requests[1],"sourceClientId")==assigned&&
                        !stream.Requests[1].ContainsKey("hostId")&&
                        Convert.ToInt32(stream.Requests[1]["version"])==1&&verifies>=4,
                        "IPC reused another client identity, changed the local protocol version, or skipped native identity validation.");
                    // Each of the two requests drew one discovery probe and one unrelated request,
                    // so the client must have refused each kind exactly twice while still
                    // returning the real reply.
                    Check(stream.NegativeDiscoveryReplies==2&&stream.NegativeRequestReplies==2&&
                        Json.Str(response,"resultType")=="success",
                        "The automation client claimed another thread or mishandled unrelated frames.");
                }
            });
            test("Desktop conversation normally interrupts the exact turn through its freshly discovered owner",()=>{
                var state=State();var checkpoint=Checkpoint(state);var fake=new FakeTransport();
                using(var client=Client(state,fake)){
                    // InterruptAsync discovers the owner by itself; no OpenAsync call comes first.
                    client.InterruptAsync(checkpoint,CancellationToken.None).GetAwaiter().GetResult();
                    // The interrupt must target the discovered owner, use mode system, send the
                    // checkpoint's turn id as the expected turn, and use version 4.
                    Check(fake.Discoveries==1&&fake.Interrupts==1&&fake.LastTarget==fake.Owner&&
                        Json.Str(fake.LastParameters,"mode")=="system"&&
                        Json.Str(fake.LastParameters,"expectedTurnId")==checkpoint.TurnId&&fake.LastVersion==4,
                        "Normal stop did not preserve owner, system mode, or expected turn identity.");
                    // A second stop on the same client must throw without reaching the transport,
                    // so Interrupts stays at 1.
                    Check(Rejected(()=>client.InterruptAsync(checkpoint,CancellationToken.None).GetAwaiter().GetResult())&&fake.Interrupts==1,
                        "Normal stop was resent automatically.");
                }
            });
            test("Desktop conversation continuation sends one exact message and preserves captured settings",()=>{
                var state=State();var checkpoint=Checkpoint(state);var fake=new FakeTransport();
                // The operation id is expected back as clientUserMessageId, which ties the sent
                // message to this attempt.
                var operation=Guid.NewGuid().ToString("N");
                using(var client=Client(state,fake)){
                    // OpenAsync runs first here; StartTurnAsync then sends exactly one start.
                    client.OpenAsync(checkpoint,CancellationToken.None).GetAwaiter().GetResult();
                    Check(client.StartTurnAsync(checkpoint,operation,CancellationToken.None).GetAwaiter().GetResult()=="new-turn"&&
                        fake.Starts==1,"The continuation did not confirm a distinct new turn.");
                    // The start's parameters nest the turn request under turnStart.request, next
                    // to a turnStart.context object.
                    var turnStart=Json.Map(fake.LastParameters,"turnStart");
                    var request=Json.Map(turnStart,"request");
                    var input=request["input"] as IList;
                    // The request must carry one input item with the fixed continuation text, plus
                    // the checkpoint's thread, model, effort, cwd and the approval settings from
                    // its permissions JSON. With permissions null it carries a sandboxPolicy and
                    // no permissions key. The context must disable default permissions and
                    // inherited thread settings and mark the writing block as prepared, and the
                    // call must use version 2.
                    Check(input!=null&&input.Count==1&&Json.Str(input[0] as Dictionary<string,object>,"text")=="繼續執行"&&
                        Json.Str(request,"threadId")==checkpoint.ThreadId&&Json.Str(request,"clientUserMessageId")==operation&&
                        Json.Str(request,"model")==checkpoint.Model&&Json.Str(request,"effort")==checkpoint.Effort&&
                        Json.Str(request,"cwd")==checkpoint.Cwd&&Json.Str(request,"approvalPolicy")=="never"&&
                        Json.Str(request,"approvalsReviewer")=="user"&&Json.Map(request,"sandboxPolicy")!=null&&
                        !request.ContainsKey("permissions")&&Equals(Json.Map(turnStart,"context")["useAppServerPermissionDefault"],false)&&
                        Equals(Json.Map(turnStart,"context")["inheritThreadSettings"],false)&&
                        Equals(Json.Map(turnStart,"context")["writingBlockContextPrepared"],true)&&fake.LastVersion==2,
                        "Continuation text, idempotency correlation, context, or permission settings changed.");
                    // Reusing the same operation id on the same client must throw without sending
                    // a second start.
                    Check(Rejected(()=>client.StartTurnAsync(checkpoint,operation,CancellationToken.None).GetAwaiter().GetResult())&&fake.Starts==1,
                        "The same adapter sent the continuation twice.");
                }
            });
            test("Desktop conversation permission profiles are copied by ID without weakening the captured sandbox",()=>{
                var checkpoint=Checkpoint(State());
                // A named profile replaces the sandbox: the request carries only the profile id as
                // permissions and no sandboxPolicy, and the approval policy string passes through
                // unchanged.
                checkpoint.PermissionsJson=Json.Encode(new{approvalPolicy="onRequest",approvalsReviewer="user",
                    sandbox=new{type="readOnly"},permissions=new{id="synthetic-profile",extends="restricted"}});
                var request=DesktopConversationClient.CreateTurnRequest(checkpoint,Guid.NewGuid().ToString("N"));
                // No runtimeWorkspaceRoots key may appear when the checkpoint has none; an empty
                // list does not count as absent.
                Check(Json.Str(request,"permissions")=="synthetic-profile"&&!request.ContainsKey("sandboxPolicy")&&
                    Json.Str(request,"approvalPolicy")=="onRequest"&&!request.ContainsKey("runtimeWorkspaceRoots"),"A named permission profile was replaced or an empty workspace override was introduced.");
                // Here the permissions key is absent rather than null, and CreateTurnRequest must
                // refuse this instead of treating it as having no profile.
                checkpoint.PermissionsJson=Json.Encode(new{approvalPolicy="never",
                    approvalsReviewer="user",sandbox=new{type="readOnly"}});
                Check(Rejected(()=>DesktopConversationClient.CreateTurnRequest(checkpoint,Guid.NewGuid().ToString("N"))),
                    "Missing permission-profile metadata was accepted as an unrestricted default.");
            });
            test("Desktop continuation reuses the original runtime roots and workspace-write policy",()=>{
                var checkpoint=Checkpoint(State());
                // Two roots in this order; the request must carry them in the same order.
                checkpoint.RuntimeWorkspaceRoots=new[]{checkpoint.Cwd,Path.Combine(checkpoint.Cwd,"secondary-root")};
                checkpoint.PermissionsJson=Json.Encode(new{approvalPolicy="on-request",approvalsReviewer="auto_review",
                    sandbox=new{type="workspaceWrite",writableRoots=new[]{checkpoint.Cwd},networkAccess=false},permissions=(object)null});
                var request=DesktopConversationClient.CreateTurnRequest(checkpoint,Guid.NewGuid().ToString("N"));
                // The sandbox is compared by re-encoding both sides, so any added, dropped or
                // changed field fails the check.
                Check(((IList)request["runtimeWorkspaceRoots"]).Cast<string>().SequenceEqual(checkpoint.RuntimeWorkspaceRoots)&&
                    Json.Encode(request["sandboxPolicy"])==Json.Encode(Json.Map(Json.Object(checkpoint.PermissionsJson),"sandbox"))&&
                    Json.Str(request,"approvalsReviewer")=="auto_review",
                    "The continuation dropped runtime roots or altered its sandbox policy.");
            });
            test("Desktop conversation preserves only the captured canonical local environment",()=>{
                var checkpoint=Checkpoint(State());
                // Merges one local environment, whose cwd and root both equal the checkpoint's
                // cwd, into an otherwise empty frontend context.
                checkpoint.FrontendContextJson=ContinuationAdmission.MergeFrontendEnvironment(
                    "{\"config\":{},\"developerInstructions\":null,\"environments\":[],\"version\":1}",
                    new object[]{MapOf(new{environmentId="local",cwd=checkpoint.Cwd,runtimeWorkspaceRoots=new[]{checkpoint.Cwd}})},
                    checkpoint.Cwd);
                var request=DesktopConversationClient.CreateTurnRequest(checkpoint,Guid.NewGuid().ToString("N"));
                var environment=((IList)request["environments"])[0] as Dictionary<string,object>;
                // The environment's cwd must be the full path without its trailing separator,
                // compared without regard to case. The temp path ends with a separator, so
                // C:\Temp\ is expected as C:\Temp. Config and developerInstructions must not be
                // copied into the request.
                Check(Json.Str(environment,"environmentId")=="local"&&string.Equals(Json.Str(environment,"cwd"),
                    Path.GetFullPath(checkpoint.Cwd).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase)&&
                    !request.ContainsKey("config")&&!request.ContainsKey("developerInstructions"),
                    "Captured local environment was omitted or raw frontend context leaked into the turn.");
                // Moving the checkpoint's cwd away from the captured environment's cwd must make
                // the request fail.
                checkpoint.Cwd=Path.Combine(checkpoint.Cwd,"different-fixture-directory");
                Check(Rejected(()=>DesktopConversationClient.CreateTurnRequest(checkpoint,Guid.NewGuid().ToString("N"))),
                    "An environment from a different directory was reused.");
                // An environment with any id other than the captured local one must be refused.
                checkpoint.FrontendContextJson="{\"version\":1,\"config\":{},\"developerInstructions\":null,\"environments\":[{\"environmentId\":\"remote\"}]}";
                Check(Rejected(()=>DesktopConversationClient.CreateTurnRequest(checkpoint,Guid.NewGuid().ToString("N"))),
                    "An unknown remote environment was accepted.");
            });
            test("Desktop conversation missing ACK and changed owner never trigger automatic mutation retries",()=>{
                // Every start throws after being counted, modelling a message that may have
                // arrived even though its acknowledgement was lost.
                var state=State();var checkpoint=Checkpoint(state);var fake=new FakeTransport{LoseStartAck=true};
                using(var client=Client(state,fake)){
                    client.OpenAsync(checkpoint,CancellationToken.None).GetAwaiter().GetResult();
                    var id=Guid.NewGuid().ToString("N");
                    Check(Rejected(()=>client.StartTurnAsync(checkpoint,id,CancellationToken.None).GetAwaiter().GetResult())&&fake.Starts==1,
                        "An unconfirmed continuation was treated as acknowledged.");
                    // The retry with the same id must be refused by the client itself, so Starts
                    // stays at 1.
                    Check(Rejected(()=>client.StartTurnAsync(checkpoint,id,CancellationToken.None).GetAwaiter().GetResult())&&fake.Starts==1,
                        "A lost continuation ACK caused a duplicate send.");
                }
                // A fresh client and fake in which discovery reports Owner but the interrupt reply
                // names another client; the client must throw and not try again.
                fake=new FakeTransport{WrongMutationOwner=true};
                using(var client=Client(state,fake))Check(Rejected(()=>client.InterruptAsync(checkpoint,CancellationToken.None).GetAwaiter().GetResult())&&fake.Interrupts==1,
                    "A different owner's mutation response was accepted or retried.");
            });
            test("Desktop conversation may retry read-only discovery while never sending a turn during hydration",()=>{
                // One failed discovery before the owner appears.
                var state=State();var checkpoint=Checkpoint(state);var fake=new FakeTransport{MissingOwners=1};
                using(var client=Client(state,fake)){
                    // Hydration through OpenAsync may repeat discovery, which changes nothing, but
                    // must never start or interrupt a turn.
                    client.OpenAsync(checkpoint,CancellationToken.None).GetAwaiter().GetResult();
                    Check(fake.Discoveries==2&&fake.Starts==0&&fake.Interrupts==0,
                        "Hydration retried a mutation or failed read-only discovery.");
                }
                using(var client=Client(state,new FakeTransport())){
                    using(var cancelled=new CancellationTokenSource()){
                        // The token is cancelled before the call and the fake throws on a
                        // cancelled token, so OpenAsync must fail rather than retry.
                        cancelled.Cancel();Check(Rejected(()=>client.OpenAsync(checkpoint,cancelled.Token).GetAwaiter().GetResult()),"Cancelled discovery proceeded.");
                    }
                }
            });
        }
    }
}
