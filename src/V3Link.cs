/*
 * Runs one leased voice session over a WebSocket. RunAsync connects, sends a hello with the
 * ticket, then runs a receive loop, a maintenance loop and an audio writer until one of them ends.
 * Text messages update the shared V3State and are acknowledged, and binary messages go to
 * V3State.Deliver. Outgoing audio goes from Enqueue through a bounded channel to WriteAudioAsync,
 * and every socket send holds the same one-slot semaphore. Audio is accepted and sent only while
 * the acknowledged state revision and the config revision match the current ones.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
namespace DalveRel;
internal sealed class V3Link : IAsyncDisposable {
    /// <summary>
    /// A sealed packet with the revision it was sealed under, the sender's permission and channel,
    /// and its enqueue tick, so the writer can recheck all of them just before sending.
    /// </summary>
    sealed record Frame(byte[] Packet,long Material,long Permission,VoiceChannel Channel,long Created);
    readonly VoiceState settings;
    readonly V3State material;
    readonly Func<uint,bool> muted;
    readonly V3AudioDelivery deliver;
    readonly Action<uint,string> online;
    readonly ClientWebSocket socket=new();
    readonly SemaphoreSlim send=new(1,1);
    readonly CancellationTokenSource life=new();
    /// <summary>
    /// Holds at most four frames and drops the oldest when full, so a stalled socket loses old
    /// audio instead of blocking Enqueue callers.
    /// </summary>
    readonly Channel<Frame> audio=System.Threading.Channels.Channel.CreateBounded<Frame>(new BoundedChannelOptions(4){ SingleReader=true, SingleWriter=false, FullMode=BoundedChannelFullMode.DropOldest });
    Task? run;
    /// <summary>
    /// configRevision counts the config messages sent, and ackMaterial is the state revision last
    /// acknowledged to the server, or -1 when there is none.
    /// </summary>
    long configRevision,ackMaterial=-1;
    /// <summary>
    /// A byte mask never equals -1, so the first ConfigureAsync always sends.
    /// </summary>
    int sentRx=-1,sentTx=-1;
    /// <summary>
    /// renew set to 1 marks the end of the link as a renewal, which RunCoreAsync treats as a clean
    /// end.
    /// </summary>
    int renew,disposed;
    readonly long deadline,renewAt;
    /// <summary>
    /// For example, a ttlMs of 30000 sets renewal at 15 s and the audio deadline at 30 s.
    /// </summary>
    public V3Link(VoiceState settings,string world,uint self,string boot,string session,int ttlMs,Func<uint,bool> muted,V3AudioDelivery deliver,Action<uint> forget,Action<uint,string> online) { if(ttlMs<1||ttlMs>60000)throw new InvalidDataException("voice lifetime");this.settings=settings;this.muted=muted;this.deliver=deliver;this.online=online;material=new(world,self,boot,session,forget);deadline=Environment.TickCount64+ttlMs;renewAt=Environment.TickCount64+ttlMs/2;socket.Options.KeepAliveInterval=TimeSpan.FromSeconds(10);}
    /// <summary>
    /// The flag is set before cancelling so that RunCoreAsync sees it when the loops fault, and
    /// swallows their exceptions.
    /// </summary>
    public void RequestRenewal(){Interlocked.Exchange(ref renew,1);life.Cancel();socket.Abort();}
    public Task RunAsync(Uri endpoint,string ticket,CancellationToken token){
        // A link runs only once, and the ticket must pass V3State.Hex with length 64.
        if(run is not null||!V3State.Hex(ticket,64)) throw new InvalidOperationException("voice lease already used");
        return run=RunCoreAsync(endpoint,ticket,token);
    }
    async Task RunCoreAsync(Uri endpoint,string ticket,CancellationToken token){
        using var bounded=CancellationTokenSource.CreateLinkedTokenSource(token,life.Token);
        var work=Array.Empty<Task>();
        Exception? failure=null;
        try{using var enroll=CancellationTokenSource.CreateLinkedTokenSource(bounded.Token);enroll.CancelAfter(TimeSpan.FromSeconds(5));await socket.ConnectAsync(endpoint,enroll.Token).ConfigureAwait(false);
        await TextAsync(new JsonObject{["t"]="hello",["v"]=3,["ticket"]=ticket,["caps"]=new JsonArray("gv3-aesgcm","gv3-ack","gv3-roster-delta")}.ToJsonString(),bounded.Token).ConfigureAwait(false);
        work=[ReceiveAsync(bounded.Token),MaintainAsync(bounded.Token),WriteAudioAsync(bounded.Token)];
        // Whichever loop finishes first decides the outcome, and awaiting it rethrows its fault.
        // MaintainAsync returning at renewAt is the normal end.
        await (await Task.WhenAny(work).ConfigureAwait(false)).ConfigureAwait(false);
        if(Volatile.Read(ref renew)==0&&!token.IsCancellationRequested)throw new IOException("voice connection ended");
        }catch(Exception)when(Volatile.Read(ref renew)!=0&&!token.IsCancellationRequested){}catch(Exception ex){failure=ex;}
        // Cancels the other loops and unblocks pending socket calls, then completes the channel so
        // the writer's enumeration can finish.
        bounded.Cancel();socket.Abort();audio.Writer.TryComplete();
        // Loop faults here are expected. Resetting ackMaterial makes Enqueue drop audio, and only
        // the first failure is rethrown, with its stack kept.
        try{await Task.WhenAll(work).ConfigureAwait(false);}catch(Exception){} Interlocked.Exchange(ref ackMaterial,-1);material.Dispose();if(failure is not null)System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }
    /// <summary>
    /// Waiting for the lock and sending share a single 1-second budget.
    /// </summary>
    async Task TextAsync(string text,CancellationToken token){ using var bounded=CancellationTokenSource.CreateLinkedTokenSource(token); bounded.CancelAfter(1000); await send.WaitAsync(bounded.Token).ConfigureAwait(false); try{ await socket.SendAsync(Encoding.UTF8.GetBytes(text).AsMemory(),WebSocketMessageType.Text,true,bounded.Token).ConfigureAwait(false); } finally{send.Release();} }
    /// <summary>
    /// Sends nothing before state arrives or when the masks are unchanged, so the 50 ms poll sends
    /// config only on a change. rx names each set bit from 0 to 3, while tx names only the lowest
    /// set bit. For example, rx 0b0101 gives Names[0] and Names[2], and tx 0b0110 gives Names[1].
    /// </summary>
    public async Task ConfigureAsync(CancellationToken token){ if(socket.State!=WebSocketState.Open||material.Expires==0||life.IsCancellationRequested)return; using var bounded=CancellationTokenSource.CreateLinkedTokenSource(token,life.Token); bounded.CancelAfter(1000); await send.WaitAsync(bounded.Token).ConfigureAwait(false); try{byte rx=settings.RxMask,tx=settings.TxMask; if(rx==sentRx&&tx==sentTx)return;long revision=++configRevision;sentRx=rx;sentTx=tx;var receive=new JsonArray();for(int i=0;i<4;i++)if((rx&(1<<i))!=0)receive.Add(V3State.Names[i]);string? transmit=tx==0?null:V3State.Names[System.Numerics.BitOperations.TrailingZeroCount((uint)tx)];string json=new JsonObject{["t"]="config",["revision"]=revision,["rx"]=receive,["tx"]=transmit}.ToJsonString(); await socket.SendAsync(Encoding.UTF8.GetBytes(json).AsMemory(),WebSocketMessageType.Text,true,bounded.Token).ConfigureAwait(false);return;}finally{send.Release();} }
    /// <summary>
    /// Allows 65 s for a message's first fragment and 1 s for each further one. A close, a change
    /// of type mid-message, a binary message over 472 bytes, or an unfinished fragment that fills
    /// the buffer or is empty fails the link. Text is applied and acknowledged before the ack
    /// revision, roster callback and config. Binary is delivered only if it was complete within 200
    /// ms and before the deadline.
    /// </summary>
    async Task ReceiveAsync(CancellationToken token){ var buffer=new byte[262144]; while(!token.IsCancellationRequested){ int count=0; WebSocketMessageType? type=null; long started=Environment.TickCount64; ValueWebSocketReceiveResult result; do{ using var bounded=CancellationTokenSource.CreateLinkedTokenSource(token); bounded.CancelAfter(count==0?65000:1000); result=await socket.ReceiveAsync(buffer.AsMemory(count),bounded.Token).ConfigureAwait(false); if(result.MessageType==WebSocketMessageType.Close||(type is not null&&result.MessageType!=type))throw new IOException("voice frame type"); if(type is null){type=result.MessageType;started=Environment.TickCount64;} count+=result.Count; if((result.MessageType==WebSocketMessageType.Binary&&count>472)||(!result.EndOfMessage&&(count==buffer.Length||result.Count==0)))throw new IOException("voice frame size"); }while(!result.EndOfMessage); if(type==WebSocketMessageType.Text){ string ack=material.Apply(buffer.AsMemory(0,count),settings.RxMask); await TextAsync(ack,token).ConfigureAwait(false); Interlocked.Exchange(ref ackMaterial,material.Revision); online(material.Self,material.RosterJson); await ConfigureAsync(token).ConfigureAwait(false); } else if(Environment.TickCount64-started<=200&&Environment.TickCount64<deadline) material.Deliver(buffer.AsSpan(0,count),settings,muted,deliver); } }
    async Task MaintainAsync(CancellationToken token){
        long started=Environment.TickCount64;
        // At renewAt it flags renewal and returns. It throws if no state arrives within 5 s or the
        // lease expires.
        while(!token.IsCancellationRequested){ long now=Environment.TickCount64; if(now>=renewAt){Interlocked.Exchange(ref renew,1);return;} if(material.Expires==0&&now-started>5000)throw new IOException("voice state timeout"); if(material.Expires!=0&&now>=material.Expires)throw new IOException("voice lease expired"); if(material.Expires!=0)await ConfigureAsync(token).ConfigureAwait(false);await Task.Delay(50,token).ConfigureAwait(false);} }
    /// <summary>
    /// A null result from sealing is dropped silently, while an InvalidDataException requests
    /// renewal.
    /// </summary>
    public void Enqueue(byte[] opus,long permission,VoiceChannel channel){ if(Volatile.Read(ref disposed)!=0||life.IsCancellationRequested||!settings.Allows(permission,channel)||material.Revision!=Interlocked.Read(ref ackMaterial)||material.ConfigRevision!=Interlocked.Read(ref configRevision))return; try{var encrypted=material.Seal(channel,opus); if(encrypted is { } frame)audio.Writer.TryWrite(new Frame(frame.Packet,frame.Revision,permission,channel,Environment.TickCount64)); }catch(InvalidDataException){ RequestRenewal(); } }
    /// <summary>
    /// Each frame gets 200 ms to take the lock and be sent. Stale, late, mismatched or
    /// no-longer-allowed frames are skipped, and continue still releases the lock. A timeout that
    /// is not outer cancellation fails the link.
    /// </summary>
    async Task WriteAudioAsync(CancellationToken token){await foreach(var frame in audio.Reader.ReadAllAsync(token).ConfigureAwait(false)){ using var bounded=CancellationTokenSource.CreateLinkedTokenSource(token); bounded.CancelAfter(200); try{await send.WaitAsync(bounded.Token).ConfigureAwait(false);try{long age=Environment.TickCount64-frame.Created;if(age<0||age>200||Environment.TickCount64>=deadline||frame.Material!=material.Revision||frame.Material!=Interlocked.Read(ref ackMaterial)||material.ConfigRevision!=configRevision||settings.RxMask!=sentRx||settings.TxMask!=sentTx||!settings.Allows(frame.Permission,frame.Channel))continue;await socket.SendAsync(frame.Packet.AsMemory(),WebSocketMessageType.Binary,true,bounded.Token).ConfigureAwait(false);}finally{send.Release();}}catch(OperationCanceledException) when(!token.IsCancellationRequested){throw new IOException("voice send timeout");}}}
    /// <summary>
    /// Only the first call acts, and it waits for RunCoreAsync's teardown before disposing.
    /// </summary>
    public async ValueTask DisposeAsync(){ if(Interlocked.Exchange(ref disposed,1)!=0)return; life.Cancel(); socket.Abort(); audio.Writer.TryComplete(); if(run is not null) { try { await run.ConfigureAwait(false); } catch(Exception){} } material.Dispose(); socket.Dispose(); life.Dispose(); }
}
