/*
 * Wraps one server-side WebSocket connection to the managed desktop app, driving the Windows
 * WebSocket Protocol Component through a TcpClient socket with message size caps, time limits and
 * cancellation. ReadText and the send methods post a receive or send to the native handle, then
 * loop on GetAction, moving bytes between the socket and native buffers and completing every
 * action they are handed. A count of in-flight operations decides when the native handle may be
 * deleted after Dispose, nativeGate guards every handle call, and wireGate keeps socket writes
 * from interleaving. The native wrapper also builds the raw HTTP 101 reply for the opening
 * handshake.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace CodexAccountSwitcher {
  internal sealed class DesktopWebSocketConnection : IDisposable {
    /// <summary>
    /// 32 MiB cap on a reassembled incoming text message and on SendText payloads; native send
    /// buffers may exceed it by at most 1024 bytes.
    /// </summary>
    internal const int MaxMessageBytes=32*1024*1024;
    readonly TcpClient client;
    /// <summary>
    /// Guards handle, disposed, closing, eventDisposed and operations; every native call on the
    /// handle is made while holding it.
    /// </summary>
    readonly object nativeGate=new object();
    /// <summary>
    /// readGate lets one ReadText run at a time, sendGate does the same for sends, and wireGate
    /// serializes the raw socket writes that both paths can issue.
    /// </summary>
    readonly object readGate=new object();
    readonly object sendGate=new object();
    readonly object wireGate=new object();
    /// <summary>
    /// Set after each completed action and on dispose, so a thread waiting out a no-action result
    /// wakes early instead of sleeping the full 25 ms.
    /// </summary>
    readonly AutoResetEvent nativeChanged=new AutoResetEvent(false);
    readonly DesktopWebSocketReceiveProgress receiveProgress=
      new DesktopWebSocketReceiveProgress();
    /// <summary>
    /// One clock for the whole connection; its elapsed milliseconds go to receiveProgress on every
    /// receive step and every chunk read.
    /// </summary>
    readonly Stopwatch receiveClock=Stopwatch.StartNew();
    /// <summary>
    /// Run once, from the first Dispose, with this connection as its argument.
    /// </summary>
    readonly Action<DesktopWebSocketConnection> removed;
    IntPtr handle;
    bool disposed;
    bool closing;
    bool eventDisposed;
    /// <summary>
    /// Number of ReadText and Send calls currently using the handle; the handle is deleted only
    /// when this is zero after dispose.
    /// </summary>
    int operations;
    public DesktopWebSocketPeer Peer { get; private set; }
    internal DesktopWebSocketConnection(TcpClient client,IntPtr handle,
        DesktopWebSocketPeer peer,Action<DesktopWebSocketConnection> removed){
      this.client=client;
      this.handle=handle;
      Peer=peer;
      this.removed=removed;
    }
    /// <summary>
    /// Registers an in-flight operation and fails on a disposed connection, so no new work starts
    /// after Dispose.
    /// </summary>
    void Enter(){
      lock(nativeGate){
        if(disposed)throw new ObjectDisposedException(
          "DesktopWebSocketConnection");
        operations++;
      }
    }
    /// <summary>
    /// Paired with Enter in a finally block; the last operation to leave a disposed connection
    /// frees the native resources.
    /// </summary>
    void Leave(){
      lock(nativeGate){
        operations--;
        Release();
      }
    }
    /// <summary>
    /// Runs with nativeGate held. Deletes the handle and disposes the event only when disposed and
    /// no operation remains, so a thread still inside ReadText or Send never uses a deleted handle;
    /// each resource is freed at most once.
    /// </summary>
    void Release(){
      if(!disposed||operations!=0)return;
      if(handle!=IntPtr.Zero){
        DesktopWebSocketNative.Delete(handle);
        handle=IntPtr.Zero;
      }
      if(!eventDisposed){
        eventDisposed=true;
        nativeChanged.Dispose();
      }
    }
    /// <summary>
    /// The event may already have been disposed by Release on another thread, so a late signal is
    /// ignored.
    /// </summary>
    void Signal(){
      try{nativeChanged.Set();}
      catch(ObjectDisposedException){}
    }
    /// <summary>
    /// Cancellation surfaces as OperationCanceledException, a disposed connection as IOException.
    /// </summary>
    void CheckAlive(CancellationToken token){
      token.ThrowIfCancellationRequested();
      lock(nativeGate){
        if(disposed)throw new IOException(
          "Desktop integration connection closed.");
      }
    }
    /// <summary>
    /// Reports the bytes handled for an action; skipped once Release has zeroed the handle. Waiters
    /// are woken either way.
    /// </summary>
    void Complete(IntPtr context,uint count){
      lock(nativeGate){
        if(handle!=IntPtr.Zero)DesktopWebSocketNative.Complete(handle,
          context,count);
      }
      Signal();
    }
    /// <summary>
    /// Asks for the next native action on the given queue; count goes in as the array length (8
    /// here) and comes back as the number of buffers filled. The application context is discarded.
    /// </summary>
    uint Action(uint queue,DesktopWebSocketNative.Buffer[] buffers,
        out uint count,out uint type,out IntPtr context){
      count=(uint)buffers.Length;
      uint action;
      IntPtr ignored;
      lock(nativeGate){
        if(disposed)throw new IOException(
          "Desktop integration connection closed.");
        DesktopWebSocketNative.Check(DesktopWebSocketNative.GetAction(
          handle,queue,buffers,ref count,out action,out type,out ignored,
          out context));
      }
      return action;
    }
    /// <summary>
    /// Writes every native buffer to the socket through a chunk of at most 64 KiB, with one 10
    /// second budget for the whole call. Example: a 100,000 byte buffer goes out as 65,536 then
    /// 34,464 bytes, each possibly over several partial sends.
    /// </summary>
    void WriteBuffers(DesktopWebSocketNative.Buffer[] buffers,uint count,
        CancellationToken token){
      lock(wireGate){
        Stopwatch timer=Stopwatch.StartNew();
        for(int index=0;index<count;index++){
          if(buffers[index].Length>MaxMessageBytes+1024)throw new IOException(
            "Native send buffer exceeded its bound.");
          byte[] chunk=new byte[Math.Min((int)buffers[index].Length,65536)];
          int offset=0;
          while(offset<buffers[index].Length){
            CheckAlive(token);
            if(timer.ElapsedMilliseconds>10000)throw new IOException(
              "Desktop integration send timed out.");
            int size=Math.Min(chunk.Length,(int)buffers[index].Length-offset);
            Marshal.Copy(IntPtr.Add(buffers[index].Data,offset),chunk,0,size);
            int copied=0;
            while(copied<size){
              CheckAlive(token);
              if(timer.ElapsedMilliseconds>10000)throw new IOException(
                "Desktop integration send timed out.");
              // Waits at most 100 ms for writability, so cancellation, disposal and the time
              // budget are rechecked between attempts.
              if(client.Client.Poll(100000,SelectMode.SelectWrite)){
                int sent=client.Client.Send(chunk,copied,size-copied,
                  SocketFlags.None);
                if(sent==0)throw new IOException(
                  "Desktop integration send closed.");
                copied+=sent;
              }
            }
            offset+=size;
          }
        }
      }
    }
    /// <summary>
    /// Returns the next complete text message, or null after the peer sends a close frame. Each
    /// outer pass posts one native receive; the inner loop services actions until that receive
    /// delivers a buffer. A fragment is appended and the next receive posted, so a message in three
    /// fragments takes three passes. Any failure disposes the connection.
    /// </summary>
    public string ReadText(CancellationToken cancellation){
      lock(readGate){
        Enter();
        try{
          // Cancelling disposes the connection, which aborts the handle and closes the socket so
          // blocked polls and waits end.
          using(cancellation.Register(Dispose)){
            using(MemoryStream bytes=new MemoryStream()){
              while(true){
                CheckAlive(cancellation);
                lock(nativeGate){
                  DesktopWebSocketNative.Check(DesktopWebSocketNative.Receive(
                    handle,IntPtr.Zero,IntPtr.Zero));
                }
                bool received=false;
                while(!received){
                  CheckAlive(cancellation);
                  receiveProgress.CheckTimeout(receiveClock.ElapsedMilliseconds);
                  var buffers=new DesktopWebSocketNative.Buffer[8];
                    uint count;
                    uint type;
                  IntPtr context;
                    uint action=Action(2,buffers,out count,out type,out context);
                  // No action yet: wait at most 25 ms for a completion signal, then ask again.
                  if(action==0){nativeChanged.WaitOne(25);continue;}
                  uint completed=0;
                  try{
                    if(action==3){
                      // Action 3 asks for bytes from the network: the first native buffer must
                      // hold 1 byte to 1 MiB, and at most 64 KiB is read into it per action.
                      if(count==0||buffers[0].Length==0||
                          buffers[0].Length>1048576)throw new IOException(
                        "Invalid native receive buffer.");
                      while(true){
                        CheckAlive(cancellation);
                        receiveProgress.CheckTimeout(
                          receiveClock.ElapsedMilliseconds);
                        // Polls in 100 ms steps so cancellation and the receiveProgress timeout
                        // are checked while the peer is silent.
                        if(client.Client.Poll(100000,SelectMode.SelectRead))
                          break;
                      }
                      byte[] networkBytes=
                        new byte[Math.Min((int)buffers[0].Length,65536)];
                      int read=client.Client.Receive(networkBytes,0,
                        networkBytes.Length,SocketFlags.None);
                      // A zero-byte read means the TCP stream ended.
                      if(read==0)throw new IOException(
                        "Desktop integration transport ended without a close frame.");
                      receiveProgress.Observe(networkBytes,read,
                        receiveClock.ElapsedMilliseconds);
                      Marshal.Copy(networkBytes,0,buffers[0].Data,read);
                      completed=(uint)read;
                    }else if(action==1){
                      // Action 1 during a receive means the native layer has bytes of its own to
                      // send, written out here under wireGate.
                      WriteBuffers(buffers,count,cancellation);
                      for(int index=0;index<count;index++)
                        completed+=buffers[index].Length;
                    }else if(action==4){
                      if(count!=1)throw new IOException(
                        "Invalid native message result.");
                      received=true;
                      // The close frame is completed first and its context cleared so the finally
                      // block does not complete it twice; Close then replies with code 1000 and
                      // disposes.
                      if(type==DesktopWebSocketNative.CloseType){
                        Complete(context,0);context=IntPtr.Zero;
                        Close(1000,"");
                        return null;
                      }
                      if(type==DesktopWebSocketNative.BinaryType||
                          type==DesktopWebSocketNative.BinaryFragment)
                        throw new IOException(
                          "Binary desktop integration messages are not supported.");
                      // These two other frame types are dropped: received is already true, so
                      // continue ends the inner loop and the outer loop posts a fresh receive.
                      if(type==0x80000005||type==0x80000006)continue;
                      if(type!=DesktopWebSocketNative.TextType&&
                          type!=DesktopWebSocketNative.TextFragment)
                        throw new IOException(
                          "Unsupported desktop integration frame type.");
                      // Checks the running total before copying, so fragments adding up past 32
                      // MiB fail without growing the buffer.
                      if(bytes.Length+buffers[0].Length>MaxMessageBytes)
                        throw new IOException(
                          "Desktop integration message exceeded its limit.");
                        byte[] fragment=new byte[(int)buffers[0].Length];
                      if(fragment.Length>0)Marshal.Copy(buffers[0].Data,
                        fragment,0,fragment.Length);
                      bytes.Write(fragment,0,fragment.Length);
                      // Only the final text type ends the message; a fragment leaves the inner
                      // loop to request more. Decoding throws on invalid UTF-8.
                      if(type==DesktopWebSocketNative.TextType)
                        return new UTF8Encoding(false,true)
                        .GetString(bytes.ToArray());
                    }else if(action!=2)throw new IOException(
                      "Invalid native integration action.");
                  }finally{
                    // Every action handed out with a context is completed with the bytes read or
                    // written, even when handling it threw.
                    if(context!=IntPtr.Zero)Complete(context,completed);
                  }
                }
              }
            }
          }
        }
        catch{
          // Dispose first so the handle is aborted, then rethrow as cancellation if the token
          // fired, since disposal also makes later checks throw IOException.
          Dispose();
          cancellation.ThrowIfCancellationRequested();
          throw;
        }
        finally{Leave();}
      }
    }
    /// <summary>
    /// text.Length is a cheap first bound, since each UTF-16 character encodes to at least one
    /// UTF-8 byte; the exact count follows. The strict encoder throws on unpaired surrogates.
    /// </summary>
    public void SendText(string text,CancellationToken cancellation){
      if(text==null)throw new ArgumentNullException("text");
      var encoding=new UTF8Encoding(false,true);
      if(text.Length>MaxMessageBytes||
          encoding.GetByteCount(text)>MaxMessageBytes)
        throw new IOException(
          "Desktop integration message exceeded its limit.");
      byte[] bytes=encoding.GetBytes(text);
      Send(bytes,DesktopWebSocketNative.TextType,0,cancellation);
    }
    /// <summary>
    /// Sends a reply of up to 128 MiB as one fragmented text message of 16K-character chunks, after
    /// the envelope check finds a terminal reply. One Encoder spans all chunks, so a surrogate pair
    /// split at a chunk edge carries into the next chunk, and complete flushes it on the last.
    /// </summary>
    internal void SendHistoryReply(string text,
        CancellationToken cancellation){
      const int ReplyChunkCharacters=16*1024;
      var encoding=new UTF8Encoding(false,true);
      object id;
      bool isResult;
      if(text==null||text.Length>DesktopHistoryReply.MaximumBytes||
          encoding.GetByteCount(text)>DesktopHistoryReply.MaximumBytes||
          !DesktopHistoryReply.TryReadEnvelope(text,out id,
            out isResult)||!isResult)
        throw new IOException("Invalid managed desktop history reply.");
      Encoder encoder=encoding.GetEncoder();
      var characters=new char[ReplyChunkCharacters];
      byte[] bytes=new byte[encoding.GetMaxByteCount(ReplyChunkCharacters)];
      // Holding sendGate across all chunks keeps other sends from slipping between fragments; the
      // lock is reentrant, so each inner Send takes it again.
      lock(sendGate){
        for(int position=0;position<text.Length;){
          int size=Math.Min(ReplyChunkCharacters,text.Length-position);
          text.CopyTo(position,characters,0,size);
          position+=size;
          bool complete=position==text.Length;
          int count=encoder.GetBytes(characters,0,size,bytes,0,complete);
          // Every chunk but the last goes as a text fragment, the last as final text. Example:
          // 40,000 characters go as 16,384, 16,384, then 7,232.
          Send(bytes,complete?DesktopWebSocketNative.TextType:DesktopWebSocketNative.TextFragment,0,cancellation,
            count);
        }
      }
    }
    /// <summary>
    /// Posts one buffer to the native send queue, then services queue 1 actions until action 2
    /// reports the send done, within 10 seconds. code fills the Status field, which carries the
    /// close code for close frames; byteCount sends only a prefix of bytes.
    /// </summary>
    void Send(byte[] bytes,uint type,ushort code,
        CancellationToken cancellation,
        int? byteCount=null){
      lock(sendGate){
        Enter();
        GCHandle pinned=default(GCHandle);
        try{
          using(cancellation.Register(Dispose)){
            CheckAlive(cancellation);
            // Pinned because the native layer keeps the address until the send finishes; freed in
            // the finally block.
            pinned=GCHandle.Alloc(bytes,GCHandleType.Pinned);
            var payload=new DesktopWebSocketNative.Buffer{
              Data=pinned.AddrOfPinnedObject(),
              Length=(uint)(byteCount??bytes.Length),Status=code};
            lock(nativeGate){
              DesktopWebSocketNative.Check(DesktopWebSocketNative.Send(handle,
                type,new[]{payload},IntPtr.Zero));
            }
            Stopwatch timer=Stopwatch.StartNew();
            while(true){
              CheckAlive(cancellation);
              if(timer.ElapsedMilliseconds>10000)throw new IOException(
                "Desktop integration send timed out.");
              var buffers=new DesktopWebSocketNative.Buffer[8];
                uint count;
                uint actionBufferType;
              IntPtr context;
                uint action=Action(1,buffers,out count,out actionBufferType,out context);
              if(action==0){nativeChanged.WaitOne(25);continue;}
              uint completed=0;
              try{
                if(action==1){
                  WriteBuffers(buffers,count,cancellation);
                  for(int index=0;index<count;index++)
                    completed+=buffers[index].Length;
                }else if(action==2){
                  return;
                }else{
                  throw new IOException("Invalid native send action.");
                }
              }finally{Complete(context,completed);}
            }
          }
        }
        catch{
          Dispose();
          cancellation.ThrowIfCancellationRequested();
          throw;
        }
        finally{
          if(pinned.IsAllocated)pinned.Free();
          Leave();
        }
      }
    }
    /// <summary>
    /// Accepts codes 1000 to 1014 except 1004, 1005 and 1006, plus 3000 to 4999; for example 1005
    /// and 2000 throw while 4000 passes. The reason is capped at 123 UTF-8 bytes so that, with the
    /// 2-byte code, it fits the 125-byte control frame payload of the WebSocket standard.
    /// </summary>
    public void Close(int code,string reason){
      if((code<3000||code>=5000)&&
          (code<1000||code>1014||code==1004||code==1005||code==1006))
        throw new ArgumentOutOfRangeException("code");
      byte[] bytes=new UTF8Encoding(false,true).GetBytes(reason??"");
      if(bytes.Length>123)
        throw new ArgumentException("Close reason exceeded its limit.",
          "reason");
      // Only the first caller sends a close frame; later calls, or calls after dispose, return at
      // once.
      lock(nativeGate){
        if(disposed||closing)return;
        closing=true;
      }
      try{
        // A failed close frame is ignored; the connection is disposed regardless.
        try{Send(bytes,DesktopWebSocketNative.CloseType,(ushort)code,
          CancellationToken.None);}
        catch{}
      }finally{Dispose();}
    }
    /// <summary>
    /// Only the first call aborts the handle, closes the socket, wakes waiters and runs the removed
    /// callback. Release frees the handle here only if no operation is in flight; otherwise the
    /// last Leave does it.
    /// </summary>
    public void Dispose(){
      bool first;
      lock(nativeGate){
        first=!disposed;
        if(!first)return;
        disposed=true;
        if(handle!=IntPtr.Zero)DesktopWebSocketNative.Abort(handle);
        Release();
      }
      try{client.Close();}catch{}
      Signal();
      if(removed!=null)removed(this);
    }
  }
  /// <summary>
  /// Exception carrying a user message that the managed desktop work state cannot be confirmed now
  /// and will be checked again at the next automatic watch.
  /// </summary>
  sealed class ContinuationCaptureDeferred : Exception {
    internal ContinuationCaptureDeferred() : base(
      "受管桌面工作狀態暫時無法確認，將在下次自動監看時重新檢查。") {}
  }
  static class DesktopWebSocketNative {
    internal const uint TextType=0x80000000;
    internal const uint TextFragment=0x80000001;
    internal const uint BinaryType=0x80000002;
    internal const uint BinaryFragment=0x80000003;
    internal const uint CloseType=0x80000004;
    /// <summary>
    /// Explicit 16-byte layout with Length at byte 8 and Status at byte 12, passed in arrays to the
    /// native send, receive and action calls.
    /// </summary>
    [StructLayout(LayoutKind.Explicit,Size=16)]
    internal struct Buffer {
      [FieldOffset(0)]public IntPtr Data;
      [FieldOffset(8)]public uint Length;
      [FieldOffset(12)]public ushort Status;
    }
    [DllImport("websocket.dll",EntryPoint="WebSocketCreateServerHandle")]
    internal static extern int CreateServer(IntPtr properties,uint count,
      out IntPtr handle);
    [DllImport("websocket.dll",EntryPoint="WebSocketBeginServerHandshake",
      CharSet=CharSet.Ansi)]
    static extern int BeginHandshake(IntPtr handle,string protocol,
      IntPtr extensions,uint extensionCount,[In]Header[] headers,
      uint headerCount,out IntPtr responseHeaders,out uint responseCount);
    [DllImport("websocket.dll",EntryPoint="WebSocketEndServerHandshake")]
    internal static extern int EndHandshake(IntPtr handle);
    [DllImport("websocket.dll",EntryPoint="WebSocketGetAction")]
    internal static extern int GetAction(IntPtr handle,uint queue,
      [In,Out]Buffer[] buffers,ref uint count,out uint action,out uint type,
      out IntPtr applicationContext,out IntPtr actionContext);
    [DllImport("websocket.dll",EntryPoint="WebSocketReceive")]
    internal static extern int Receive(IntPtr handle,IntPtr buffer,
      IntPtr applicationContext);
    [DllImport("websocket.dll",EntryPoint="WebSocketSend")]
    internal static extern int Send(IntPtr handle,uint type,
      [In]Buffer[] buffer,IntPtr applicationContext);
    [DllImport("websocket.dll",EntryPoint="WebSocketCompleteAction")]
    internal static extern void Complete(IntPtr handle,IntPtr context,
      uint count);
    [DllImport("websocket.dll",EntryPoint="WebSocketAbortHandle")]
    internal static extern void Abort(IntPtr handle);
    [DllImport("websocket.dll",EntryPoint="WebSocketDeleteHandle")]
    internal static extern void Delete(IntPtr handle);
    /// <summary>
    /// Native calls return HRESULT-style status; any negative value becomes an IOException.
    /// </summary>
    internal static void Check(int status){
      if(status<0)throw new IOException(
        "The native desktop integration protocol rejected the operation.");
    }
    /// <summary>
    /// Marshals the request headers to unmanaged ANSI strings, starts the native server handshake
    /// and turns its response headers into a raw HTTP 101 reply ending in a blank line. At most 32
    /// response headers are read, names up to 256 and values up to 4096 characters. Every string
    /// allocated here is freed in the finally block, even on failure.
    /// </summary>
    internal static string Handshake(IntPtr handle,
        Dictionary<string,string> values,string protocol) {
      var allocated = new List<IntPtr>();
      try {
        // ToArray runs the Select at once, so every allocation is recorded in allocated before
        // BeginHandshake can fail.
        var headers = values.Select(pair => {
          IntPtr name = Marshal.StringToHGlobalAnsi(pair.Key);
          IntPtr value = Marshal.StringToHGlobalAnsi(pair.Value);
          allocated.Add(name); allocated.Add(value);
          return new Header {
            Name=name,NameLength=(uint)pair.Key.Length,
            Value=value,ValueLength=(uint)pair.Value.Length
          };
        }).ToArray();
        IntPtr responseHeaders;
        uint responseCount;
        Check(BeginHandshake(handle,protocol,IntPtr.Zero,0,headers,
          (uint)headers.Length,out responseHeaders,out responseCount));
        if(responseCount>32)throw new IOException(
          "Native handshake headers exceeded their limit.");
        StringBuilder response=new StringBuilder(
          "HTTP/1.1 101 Switching Protocols\r\n");
        int headerSize=Marshal.SizeOf(typeof(Header));
        for(int index=0;index<responseCount;index++){
          var received=(Header)Marshal.PtrToStructure(IntPtr.Add(responseHeaders,
            index*headerSize),typeof(Header));
          if(received.NameLength>256||received.ValueLength>4096)
            throw new IOException(
              "Native handshake header exceeded its limit.");
          response.Append(Marshal.PtrToStringAnsi(received.Name,
            (int)received.NameLength)).Append(": ").Append(
            Marshal.PtrToStringAnsi(received.Value,
            (int)received.ValueLength)).Append("\r\n");
        }
        return response.Append("\r\n").ToString();
      } finally {
        foreach(IntPtr pointer in allocated) Marshal.FreeHGlobal(pointer);
      }
    }
    struct Header {
      public IntPtr Name;public uint NameLength;
      public IntPtr Value;public uint ValueLength;
    }
  }
}
