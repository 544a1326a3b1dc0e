/*
 * Connects to the desktop app's local named pipe as a client, checks that the server process is
 * the managed app, then exchanges length-prefixed UTF-8 JSON frames with it. ConnectAsync
 * connects, runs the ownership check, and calls InitializeAsync to get a client id. Only then does
 * RequestAsync accept other methods. Requests are sent one at a time. Each one runs the ownership
 * check again before sending and after the matching response arrives. Each request has a local
 * deadline, and when it expires the stream is closed.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace CodexAccountSwitcher { internal sealed class DesktopConversationPipe:IDesktopConversationTransport,IDisposable {
 /// <summary>
 /// The frame limit is 1 MiB, and both the writer and the reader enforce it.
 /// </summary>
 internal const int MaxFrameBytes=1024*1024;
 [DllImport("kernel32.dll",SetLastError=true)]
 private static extern bool GetNamedPipeServerProcessId(IntPtr pipe,out uint pid);
 private static readonly Encoding Utf8=new UTF8Encoding(false,true);
 /// <summary>
 /// The flight semaphore lets only one request run at a time, because responses are found by
 /// reading the shared stream in order.
 /// </summary>
 private readonly Stream stream;private readonly Action verify;private readonly SemaphoreSlim flight=new SemaphoreSlim(1,1);
 /// <summary>
 /// This placeholder id stays in place until InitializeAsync stores a validated GUID, and
 /// RequestAsync refuses every method except initialize until then.
 /// </summary>
 private bool disposed;private string clientId="initializing-client";
 internal DesktopConversationPipe(Stream stream,Action verify){this.stream=stream;this.verify=verify;}
 /// <summary>
 /// Host and App must both pass the identity check. The pid must then belong to App or to a
 /// non-null owned actor that has App's executable path (case-insensitive) and also passes the
 /// check.
 /// </summary>
 internal static bool IsOwnedRouter(DesktopSessionState state,int pid,Func<DesktopProcessIdentity,bool> same){
  if(state==null||state.App==null||state.Host==null||state.OwnedActors==null||same==null||!same(state.Host)||!same(state.App))return false;
  return new[]{state.App}.Concat(state.OwnedActors).Any(actor=>actor!=null&&actor.Pid==pid&&string.Equals(actor.ExecutablePath,state.App.ExecutablePath,StringComparison.OrdinalIgnoreCase)&&same(actor));
 }
 internal static async Task<IDesktopConversationTransport> ConnectAsync(DesktopSessionState state,CancellationToken cancellation){
  var pipe=new NamedPipeClientStream(".","codex-ipc",PipeDirection.InOut,PipeOptions.Asynchronous);
  // If any step fails, the pipe is disposed before the error is rethrown. On success, the returned
  // transport owns the pipe.
  try{
   await pipe.ConnectAsync(3000,cancellation).ConfigureAwait(false);
   // A pid above int.MaxValue, or a failed pid query, is rejected before the cast.
   Action verify=()=>{uint pid;if(!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(),out pid)||pid>int.MaxValue||!IsOwnedRouter(state,(int)pid,DesktopNative.Same))throw new UserError("桌面通訊服務不屬於目前受管 Codex，已停止自動中止與續聊。");};
   verify();
   var transport=new DesktopConversationPipe(pipe,verify);
   await transport.InitializeAsync(cancellation).ConfigureAwait(false);
   return transport;
  }catch{pipe.Dispose();throw;}
 }
 internal async Task InitializeAsync(CancellationToken cancellation){
  var response=await RequestAsync("initialize",0,new Dictionary<string,object>{{"clientType","account-switcher"}},null,cancellation).ConfigureAwait(false);
  var result=Json.Map(response,"result");var id=Json.Str(result,"clientId");Guid parsed;
  // The reply must be a success, its clientId must be a hyphenated GUID, and handledByClientId
  // must echo that same id.
  if(Json.Str(response,"resultType")!="success"||!Guid.TryParseExact(id,"D",out parsed)||Json.Str(response,"handledByClientId")!=id)throw new UserError("無法建立獨立桌面通訊身分。");
  clientId=id;
 }
 public async Task<Dictionary<string,object>> RequestAsync(string method,int version,Dictionary<string,object> parameters,string targetClientId,CancellationToken cancellation){
  if(disposed)throw new ObjectDisposedException(nameof(DesktopConversationPipe));
  if(method!="initialize"&&clientId=="initializing-client")throw new IOException("Desktop IPC initialization is required.");
  await flight.WaitAsync(cancellation).ConfigureAwait(false);
  try{
   // The local deadline is 30 s or 15 s. That is 5 s or 3 s longer than the timeoutMs value placed
   // in the frame.
   using(var bounded=CancellationTokenSource.CreateLinkedTokenSource(cancellation)){bounded.CancelAfter(TimeSpan.FromSeconds(method=="thread-follower-interrupt-turn"?30:15));
    // When the deadline passes, the stream is disposed so that any pending read or write ends.
    // After that the transport cannot be used.
    using(var registration=bounded.Token.Register(DisposeStreamQuietly)){
     // If the deadline has fired, the catch rethrows the error as a cancellation instead of the
     // disposal or IO error.
     try{
      verify();
      var request=Guid.NewGuid().ToString("D");
      var frame=new Dictionary<string,object>{{"type","request"},{"requestId",request},{"sourceClientId",clientId},{"method",method},{"version",version},{"params",parameters},{"timeoutMs",method=="thread-follower-interrupt-turn"?25000:12000}};
      if(targetClientId!=null)frame["targetClientId"]=targetClientId;
      await WriteFrameAsync(stream,frame,bounded.Token).ConfigureAwait(false);
      // At most 128 incoming frames are read per request. Frames of other types are skipped.
      for(int messages=0;messages<128;messages++){
       var received=await ReadFrameAsync(stream,bounded.Token).ConfigureAwait(false);var type=Json.Str(received,"type");
       if(type=="response"&&Json.Str(received,"requestId")==request){verify();return received;}
       // This client declines discovery and answers any request sent to it with an error.
       if(type=="client-discovery-request")await WriteFrameAsync(stream,new{type="client-discovery-response",requestId=Json.Str(received,"requestId"),response=new{canHandle=false}},bounded.Token).ConfigureAwait(false);
       else if(type=="request")await WriteFrameAsync(stream,new{type="response",requestId=Json.Str(received,"requestId"),resultType="error",error="no-handler-for-request"},bounded.Token).ConfigureAwait(false);
      }
      throw new IOException("Desktop IPC response bound exceeded.");
     }catch{bounded.Token.ThrowIfCancellationRequested();throw;}
    }
   }
  }finally{flight.Release();}
 }
 internal static async Task WriteFrameAsync(Stream stream,object value,CancellationToken cancellation){
  var bytes=Utf8.GetBytes(Json.Encode(value));
  // Empty payloads are refused as well as oversized ones.
  if(bytes.Length==0||bytes.Length>MaxFrameBytes)throw new IOException("Desktop IPC frame exceeds its bound.");
  // The prefix is a little-endian uint32. For example, a 300-byte payload is preceded by 2C 01 00
  // 00.
  var length=BitConverter.GetBytes((uint)bytes.Length);if(!BitConverter.IsLittleEndian)Array.Reverse(length);
  await stream.WriteAsync(length,0,length.Length,cancellation).ConfigureAwait(false);
  await stream.WriteAsync(bytes,0,bytes.Length,cancellation).ConfigureAwait(false);
  await stream.FlushAsync(cancellation).ConfigureAwait(false);
 }
 internal static async Task<Dictionary<string,object>> ReadFrameAsync(Stream stream,CancellationToken cancellation){
  var prefix=new byte[4];await ReadExactlyAsync(stream,prefix,cancellation).ConfigureAwait(false);
  if(!BitConverter.IsLittleEndian)Array.Reverse(prefix);var count=BitConverter.ToUInt32(prefix,0);
  if(count==0||count>MaxFrameBytes)throw new IOException("Desktop IPC frame exceeds its bound.");
  var bytes=new byte[(int)count];await ReadExactlyAsync(stream,bytes,cancellation).ConfigureAwait(false);
  Dictionary<string,object> value;
  // Because the decoder throws on invalid UTF-8, bad bytes surface as ArgumentException and are
  // reported as IOException.
  try{value=Json.Object(Utf8.GetString(bytes));}catch(ArgumentException){throw new IOException("Invalid desktop IPC message.");}
  catch(InvalidOperationException){throw new IOException("Invalid desktop IPC message.");}
  if(value==null)throw new IOException("Invalid desktop IPC message.");return value;
 }
 private static async Task ReadExactlyAsync(Stream stream,byte[] bytes,CancellationToken cancellation){int offset=0;
  // A read that returns zero bytes means the peer closed the pipe partway through a frame.
  while(offset<bytes.Length){int count=await stream.ReadAsync(bytes,offset,bytes.Length-offset,cancellation).ConfigureAwait(false);if(count==0)throw new EndOfStreamException("Desktop IPC closed before a complete frame.");offset+=count;}}
 public void Dispose(){disposed=true;stream.Dispose();}
 /// <summary>
 /// Any exception is swallowed here because this runs as a cancellation callback.
 /// </summary>
 private void DisposeStreamQuietly(){try{stream.Dispose();}catch{}}
}}
