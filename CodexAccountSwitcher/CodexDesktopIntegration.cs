/*
 * Serves a WebSocket upgrade at one path on a loopback listener and hands each accepted connection
 * to a caller-supplied callback. Start opens the listener on an OS-chosen port and runs Accept on
 * a long-running task. Accept reserves one of four handshake slots per client and starts
 * Handshake. Handshake reads the raw upgrade request, then either rejects it with an HTTP status
 * or completes it through the native parser, and it always releases the slot. The connection and
 * pending sets and the frozen and disposed flags are guarded by gate.
 * DesktopWebSocketReceiveProgress follows frame boundaries in received bytes so that an unfinished
 * message can time out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using System.Threading;
namespace CodexAccountSwitcher {
internal sealed class DesktopWebSocketServer : IDisposable {
 /// <summary>
 /// Six 32-bit fields, so each row is 24 bytes. TcpIdentity reads these rows one after another,
 /// starting after the table's leading 4-byte count.
 /// </summary>
 private struct TcpRow { public uint State, LocalAddress, LocalPort, RemoteAddress, RemotePort, Pid; }
 [DllImport("iphlpapi.dll",EntryPoint="GetExtendedTcpTable",SetLastError=true)]
 private static extern uint GetExtendedTcpTable(nint table,ref int length,bool order,int family,int kind,uint reserved);
 /// <summary>
 /// HandshakeTimeout bounds the whole header read and the send timeout during the handshake.
 /// MaxConnections caps accepted connections, while handshakeSlots separately caps concurrent
 /// handshakes at four.
 /// </summary>
 private const int HeaderLimit=16*1024,HandshakeTimeout=5000,MaxConnections=8;
 private readonly object gate=new object();
 private readonly string credential,authorization;
 private readonly Func<DesktopWebSocketPeer,bool> authorize;
 private readonly Action<DesktopWebSocketConnection> connected;
 private readonly HashSet<DesktopWebSocketConnection> connections=new HashSet<DesktopWebSocketConnection>();
 private readonly HashSet<global::System.Net.Sockets.TcpClient> pending=new HashSet<global::System.Net.Sockets.TcpClient>();
 private readonly SemaphoreSlim handshakeSlots=new SemaphoreSlim(4,4);
 private global::System.Net.Sockets.TcpListener listener;
 private bool frozen,disposed;
 public global::System.Uri Endpoint{get;private set;}
 public DesktopWebSocketServer(string credential,Func<DesktopWebSocketPeer,bool> authorizePeer,Action<DesktopWebSocketConnection> connected){
  // The credential must be 24 to 256 printable ASCII characters with no colon, because Basic
  // credentials are split at the first colon between user name and password.
  if(String.IsNullOrEmpty(credential)||credential.Length<24||credential.Length>256||credential.Any(c=>c<'!'||c>'~'||c==':'||c=='\r'||c=='\n'))throw new ArgumentException("A bounded random integration credential is required.","credential");
  if(authorizePeer==null||connected==null)throw new ArgumentNullException();
  // The expected Authorization header is built once here, so every handshake compares against the
  // same string.
  this.credential=credential;authorization="Basic "+Convert.ToBase64String(Encoding.UTF8.GetBytes("switcher:"+credential));
  authorize=authorizePeer;this.connected=connected;
 }
 public void Start(){
  lock(gate){if(disposed)throw new ObjectDisposedException("DesktopWebSocketServer");if(listener!=null)throw new InvalidOperationException("Integration listener already started.");
   // Port 0 lets the OS choose a free loopback port, and Endpoint then reports that port.
   listener=new global::System.Net.Sockets.TcpListener(global::System.Net.IPAddress.Loopback,0);listener.Server.ExclusiveAddressUse=true;listener.Start(8);
   // The resulting URI carries the credential as its user info, so whoever receives Endpoint can
   // authenticate.
   Endpoint=new UriBuilder("ws","127.0.0.1",((global::System.Net.IPEndPoint)listener.LocalEndpoint).Port,"/rpc"){UserName="switcher",Password=credential}.Uri;
   global::System.Threading.Tasks.Task.Factory.StartNew(Accept,global::System.Threading.CancellationToken.None,global::System.Threading.Tasks.TaskCreationOptions.LongRunning,global::System.Threading.Tasks.TaskScheduler.Default);
  }
 }
 /// <summary>
 /// While frozen, new handshakes get 503, but connections that are already established stay open.
 /// </summary>
 public void Freeze(){lock(gate)if(!disposed)frozen=true;}
 public void Unfreeze(){lock(gate)if(!disposed)frozen=false;}
 private void Accept(){
  // Dispose stops the listener, which makes AcceptTcpClient throw. The catch ends the loop only
  // once disposed is set and otherwise keeps accepting.
  while(true){global::System.Net.Sockets.TcpClient client;try{client=listener.AcceptTcpClient();}catch{lock(gate)if(disposed)break;continue;}
   // Wait(0) never blocks, so a burst beyond four concurrent handshakes is answered with 503
   // instead of queuing. A slot that was taken is released here if disposal intervened.
   bool slot=handshakeSlots.Wait(0);lock(gate){if(disposed){client.Close();if(slot)handshakeSlots.Release();break;}pending.Add(client);}
   if(!slot){Reply(client,503);lock(gate)pending.Remove(client);client.Close();continue;}
   global::System.Threading.Tasks.Task.Factory.StartNew(()=>Handshake(client),global::System.Threading.CancellationToken.None,global::System.Threading.Tasks.TaskCreationOptions.None,global::System.Threading.Tasks.TaskScheduler.Default);
  }
 }
 /// <summary>
 /// The loop runs over the expected value's length and pads the shorter side with 0. The length
 /// difference is folded into diff, so "ab" against "abc" starts with diff=2^3=1 and fails.
 /// </summary>
 private static bool EqualSecret(string left,string right){int diff=left.Length^right.Length;for(int i=0;i<right.Length;i++)diff|=(i<left.Length?left[i]:0)^right[i];return diff==0;}
 private static bool Token(string value,string wanted){return value!=null&&value.Split(',').Any(part=>String.Equals(part.Trim(),wanted,StringComparison.OrdinalIgnoreCase));}
 private static string Header(Dictionary<string,string> headers,string name){string value;return headers.TryGetValue(name,out value)?value:null;}
 /// <summary>
 /// Requires exactly 16 decoded bytes and an exact round trip. A non-canonical encoding of the same
 /// bytes re-encodes differently, so it is rejected.
 /// </summary>
 private static bool ValidKey(string value){try{byte[] raw=Convert.FromBase64String(value??"");return raw.Length==16&&Convert.ToBase64String(raw)==value;}catch(FormatException){return false;}}
 private static Dictionary<string,string> ReadUpgrade(global::System.Net.Sockets.TcpClient client,out string request){
  // Reads one byte at a time so it stops exactly after the blank line, leaving any frame bytes
  // that follow unread in the socket for the connection.
  List<byte> bytes=new List<byte>();Stopwatch age=Stopwatch.StartNew();
  while(bytes.Count<HeaderLimit){
   if(age.ElapsedMilliseconds>=HandshakeTimeout)throw new global::System.IO.IOException("Integration handshake timed out.");
   // Polls in 100 ms steps so the 5000 ms deadline is rechecked even when the peer sends nothing.
   if(!client.Client.Poll(100000,global::System.Net.Sockets.SelectMode.SelectRead))continue;
   byte[] one=new byte[1];int count=client.Client.Receive(one,0,1,global::System.Net.Sockets.SocketFlags.None);if(count==0)throw new global::System.IO.IOException("Incomplete integration handshake.");
   if(one[0]==0||one[0]>127)throw new global::System.IO.IOException("Invalid integration header encoding.");
   bytes.Add(one[0]);int size=bytes.Count;if(size>=4&&bytes[size-4]==13&&bytes[size-3]==10&&bytes[size-2]==13&&bytes[size-1]==10)break;
  }
  if(bytes.Count>=HeaderLimit)throw new global::System.IO.IOException("Integration headers exceeded their limit.");
  string text=Encoding.ASCII.GetString(bytes.ToArray());string[] lines=text.Split(new[]{"\r\n"},StringSplitOptions.None);request=lines[0];
  // The text ends with CRLFCRLF, so splitting yields the request line, the headers and two empty
  // strings. At most 66 lines therefore means at most 63 headers.
  Dictionary<string,string> headers=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);if(lines.Length>66)throw new global::System.IO.IOException("Too many integration headers.");
  foreach(string line in lines.Skip(1)){
   // Lines beginning with whitespace (folded continuations) and names that are empty or have no
   // colon are rejected rather than merged.
   if(line.Length==0)continue;int split=line.IndexOf(':');if(split<=0||line.Length>4096||Char.IsWhiteSpace(line[0]))throw new global::System.IO.IOException("Malformed integration header.");
   // The dictionary ignores case, so "host" and "Host" count as a duplicate.
   string name=line.Substring(0,split);if(name.Any(c=>!Char.IsLetterOrDigit(c)&&"!#$%&'*+-.^_`|~".IndexOf(c)<0)||headers.ContainsKey(name))throw new global::System.IO.IOException("Duplicate or malformed integration header.");
   string value=line.Substring(split+1).Trim();if(value.Any(c=>(c<' '&&c!='\t')||c==127))throw new global::System.IO.IOException("Malformed integration header value.");headers.Add(name,value);
  }
  return headers;
 }
 private void Handshake(global::System.Net.Sockets.TcpClient client){DesktopWebSocketConnection accepted=null;IntPtr parser=IntPtr.Zero;try{
   client.NoDelay=true;client.SendTimeout=HandshakeTimeout;lock(gate)if(disposed)return;string request;Dictionary<string,string> headers=ReadUpgrade(client,out request);
   // Capacity is checked only after the headers are read, and it is checked again under the lock
   // before the response is sent, because other handshakes may finish in between.
   lock(gate){if(disposed||frozen||connections.Count>=MaxConnections){Reply(client,503);return;}}
   // A request carrying Origin is refused before the credential is checked.
   if(headers.ContainsKey("Origin")){Reply(client,403);return;}if(!EqualSecret(Header(headers,"Authorization")??"",authorization)){Reply(client,401);return;}
   string expectedHost="127.0.0.1:"+((global::System.Net.IPEndPoint)client.Client.LocalEndPoint).Port;
   if(request!="GET /rpc HTTP/1.1"||!String.Equals(Header(headers,"Host"),expectedHost,StringComparison.OrdinalIgnoreCase)||!Token(Header(headers,"Upgrade"),"websocket")||!Token(Header(headers,"Connection"),"Upgrade")||Header(headers,"Sec-WebSocket-Version")!="13"||!ValidKey(Header(headers,"Sec-WebSocket-Key"))||headers.ContainsKey("Transfer-Encoding")||(headers.ContainsKey("Content-Length")&&Header(headers,"Content-Length")!="0")){Reply(client,400);return;}
   string subprotocol=Header(headers,"Sec-WebSocket-Protocol");if(subprotocol!=null&&subprotocol.Trim()!="codex-app-server"){Reply(client,400);return;}
   // The peer process is resolved from the TCP table, and both the caller's authorize callback and
   // DesktopNative.Same must accept it.
   DesktopProcessIdentity identity=TcpIdentity(client);if(identity==null){Reply(client,403);return;}
   DesktopWebSocketPeer peer=new DesktopWebSocketPeer{Pid=identity.Pid,StartedUtc=identity.StartedUtc,ExecutablePath=identity.ExecutablePath,ParentPid=identity.ParentPid};
   if(!authorize(peer)||!DesktopNative.Same(identity)){Reply(client,403);return;}
   DesktopWebSocketNative.Check(DesktopWebSocketNative.CreateServer(IntPtr.Zero,0,out parser));string response=DesktopWebSocketNative.Handshake(parser,headers,subprotocol);
   lock(gate){if(disposed||frozen||connections.Count>=MaxConnections){Reply(client,503);return;}
    // The 101 response is written and EndHandshake is called under gate, so Dispose cannot miss a
    // connection that is being added.
    byte[] accept=Encoding.ASCII.GetBytes(response);client.GetStream().Write(accept,0,accept.Length);DesktopWebSocketNative.Check(DesktopWebSocketNative.EndHandshake(parser));
    // Ownership of parser passes to the connection, so it is zeroed to keep the finally block from
    // deleting it. The removal callback drops the connection from the set when it is disposed.
    accepted=new DesktopWebSocketConnection(client,parser,peer,connection=>{lock(gate)connections.Remove(connection);});parser=IntPtr.Zero;connections.Add(accepted);pending.Remove(client);
   }
   // The callback runs on its own task, so a slow consumer does not hold the handshake thread. If
   // it throws, the connection is disposed.
   var supplied=accepted;global::System.Threading.Tasks.Task.Factory.StartNew(()=>{try{connected(supplied);}catch{supplied.Dispose();}},global::System.Threading.CancellationToken.None,global::System.Threading.Tasks.TaskCreationOptions.None,global::System.Threading.Tasks.TaskScheduler.Default);
 }catch{if(accepted==null)Reply(client,400);}finally{if(parser!=IntPtr.Zero)DesktopWebSocketNative.Delete(parser);lock(gate)pending.Remove(client);if(accepted==null)client.Close();handshakeSlots.Release();}}
 private static void Reply(global::System.Net.Sockets.TcpClient client,int status){try{client.SendTimeout=1000;string challenge=status==401?"WWW-Authenticate: Basic realm=\"CodexAccountSwitcher\"\r\n":"";byte[] bytes=Encoding.ASCII.GetBytes("HTTP/1.1 "+status+" Rejected\r\nConnection: close\r\nContent-Length: 0\r\n"+challenge+"\r\n");
   // Sending is shut down, then up to 32 KiB of input that has already arrived is read. Closing a
   // socket with unread input can reset the connection and discard the reply.
   client.GetStream().Write(bytes,0,bytes.Length);client.Client.Shutdown(global::System.Net.Sockets.SocketShutdown.Send);byte[] sink=new byte[1024];int drained=0;
   while(client.Available>0&&drained<32768){int count=client.Client.Receive(sink,0,Math.Min(sink.Length,client.Available),global::System.Net.Sockets.SocketFlags.None);if(count<=0)break;drained+=count;}
  }catch{}
 }
 /// <summary>
 /// Takes the low two bytes as a network-order port. For example, 0x901F gives (0x1F&lt;&lt;8)|0x90
 /// = 8080.
 /// </summary>
 private static int Port(uint value){return (int)(value&0xff)<<8|(int)((value>>8)&0xff);}
 private static DesktopProcessIdentity TcpIdentity(global::System.Net.Sockets.TcpClient client){
  var remote=client.Client.RemoteEndPoint as global::System.Net.IPEndPoint;var local=client.Client.LocalEndPoint as global::System.Net.IPEndPoint;
  if(remote==null||local==null||!global::System.Net.IPAddress.IsLoopback(remote.Address)||!global::System.Net.IPAddress.IsLoopback(local.Address))return null;
  // A sizing call with a null buffer must return the expected status and a length between 4 bytes
  // and 16 MiB. Any other result gives up at once.
  for(int attempt=0;attempt<5;attempt++){int length=0;uint status=GetExtendedTcpTable(IntPtr.Zero,ref length,false,2,5,0);if(status!=122||length<4||length>16*1024*1024)return null;
   // If the table grew between the two calls, the second call fails and the loop retries. The
   // count is bounded by the buffer length before any row is read.
   IntPtr table=Marshal.AllocHGlobal(length);try{if(GetExtendedTcpTable(table,ref length,false,2,5,0)!=0)continue;int count=Marshal.ReadInt32(table);int rowSize=Marshal.SizeOf(typeof(TcpRow));if(count<0||(long)count*rowSize+4>length)return null;
    // Keeps rows in state 5 whose local side equals this socket's remote end and whose remote side
    // equals its local end. That is the client's own socket, so its Pid is the connecting process.
    // Addresses are compared by the bytes of the address word in memory order.
    var candidates=new HashSet<int>();for(int i=0;i<count;i++){TcpRow row=(TcpRow)Marshal.PtrToStructure(IntPtr.Add(table,4+i*rowSize),typeof(TcpRow));if(row.State==5&&Port(row.LocalPort)==remote.Port&&Port(row.RemotePort)==local.Port&&BitConverter.GetBytes(row.LocalAddress).SequenceEqual(remote.Address.GetAddressBytes())&&BitConverter.GetBytes(row.RemoteAddress).SequenceEqual(local.Address.GetAddressBytes()))candidates.Add((int)row.Pid);}
    // Two or more owners means there is no identity. No match sleeps 10 ms and retries, up to five
    // attempts.
    if(candidates.Count==1)return DesktopNative.Identity(candidates.Single());if(candidates.Count>1)return null;
   }finally{Marshal.FreeHGlobal(table);}System.Threading.Thread.Sleep(10);
  }
  return null;
 }
 /// <summary>
 /// Snapshots and clears the tracked sets under gate, then closes clients and disposes connections
 /// outside it. Each connection's removal callback takes gate itself.
 /// </summary>
 public void Dispose(){DesktopWebSocketConnection[] supplied;global::System.Net.Sockets.TcpClient[] retained;lock(gate){if(disposed)return;disposed=true;frozen=true;if(listener!=null)listener.Stop();supplied=connections.ToArray();retained=pending.ToArray();pending.Clear();}foreach(var client in retained)client.Close();foreach(var connection in supplied)connection.Dispose();}
}
/// <summary>
/// Follows frame boundaries in received bytes without decoding payloads, so a message left
/// incomplete for more than 30 seconds can be failed by CheckTimeout.
/// </summary>
internal sealed class DesktopWebSocketReceiveProgress {
 /// <summary>
 /// Large enough for 2 fixed bytes, an 8-byte extended length and a 4-byte mask.
 /// </summary>
 private readonly byte[] header=new byte[14];
 private int headerBytes,headerRequired=2,opcode;
 private ulong payloadRemaining;
 private bool final,fragmented;
 private long incompleteSince=-1;
 internal void CheckTimeout(long nowMilliseconds){if(incompleteSince>=0&&nowMilliseconds-incompleteSince>30000)throw new global::System.IO.IOException("Incomplete desktop integration message timed out.");}
 /// <summary>
 /// Only a final continuation or a final text or binary frame ends fragmentation. Control frames
 /// leave it, and the running timer, unchanged.
 /// </summary>
 private void FrameComplete(){if((opcode==0&&final)||((opcode==1||opcode==2)&&final))fragmented=false;if(!fragmented)incompleteSince=-1;headerBytes=0;headerRequired=2;}
 internal void Observe(byte[] bytes,int count,long nowMilliseconds){
  int position=0;
  while(position<count){
   // The timer starts at the first header byte of a frame unless a fragmented message already
   // started it.
   if(headerBytes<headerRequired){if(headerBytes==0&&incompleteSince<0)incompleteSince=nowMilliseconds;header[headerBytes++]=bytes[position++];
    // For example, with second byte 0xFE the mask bit is set and the length is 126, so 2+2+4 = 8
    // header bytes are needed.
    if(headerBytes==2){int small=header[1]&127;headerRequired=2+(small==126?2:small==127?8:0)+((header[1]&128)!=0?4:0);}
    if(headerBytes==headerRequired){opcode=header[0]&15;final=(header[0]&128)!=0;int small=header[1]&127;payloadRemaining=(ulong)small;
     // The extended length is big-endian. With 0xFE followed by 0x01 0x00, payloadRemaining is
     // 256.
     if(small>=126){payloadRemaining=0;int width=small==126?2:8;for(int i=0;i<width;i++)payloadRemaining=(payloadRemaining<<8)|header[2+i];}
     if((opcode==1||opcode==2)&&!final)fragmented=true;if(payloadRemaining==0)FrameComplete();}
   }else{int available=(int)Math.Min((ulong)(count-position),payloadRemaining);position+=available;payloadRemaining-=(ulong)available;if(payloadRemaining==0)FrameComplete();}
  }
 }
}
}
