/*
 * Holds at most one live SSH shell and one VNC desktop for the backend, and each is opened against
 * a cloned snapshot of workspace data. The slow connect steps run outside any lock. A
 * Workspace.Write callback then re-checks the generation, the attempt counter and the target
 * fields under gate before it swaps the new connection in and issues a fresh session id. Later I/O
 * calls pass that id and re-validate the target on every call, closing the session when access
 * changed. VncSession speaks RFB over TCP, optionally through an SSH local port forward, and fills
 * a 4-byte-per-pixel buffer from a background receive loop.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Renci.SshNet;

namespace Organizer;

// One-at-a-time authenticated SSH shell and VNC desktop held in the backend.
public sealed class RemoteSessions : IDisposable{
  /// <summary>
  /// gate guards every session field below; each public method that reads or swaps them takes it.
  /// </summary>
  private readonly Workspace workspace;readonly object gate=new();
  private SshClient? ssh;private SshClient? tunnel;private ShellStream? shell;private ForwardedPortLocal? forward;private VncSession? vnc;
  private Server? sshTarget;private Server? vncTarget;private Server? gatewayTarget;private string sshSession="";private string vncSession="";
  /// <summary>
  /// Generation fields record workspace.Generation at commit. Attempt counters rise on every Begin
  /// and Close, so an open commits only if no newer Begin or Close ran while it was connecting.
  /// </summary>
  private int sshGeneration;private int vncGeneration;private long sshAttempt;private long vncAttempt;
  /// <summary>
  /// Maps "ssh" or "vnc" to the cancel source of the open still in progress for that kind.
  /// </summary>
  private readonly Dictionary<string,CancellationTokenSource> pending=[];
  public RemoteSessions(Workspace workspace)=>this.workspace=workspace;
  /// <summary>
  /// True only if the server still exists unarchived with identical host, port, user, key id and
  /// protocol, its key is unarchived, and the private key material is still stored.
  /// </summary>
  private static bool SameTarget(WorkspaceData d,Server server)=>d.Servers.Any(s=>s.Id==server.Id&&!s.Archived&&s.Host==server.Host&&s.Port==server.Port&&s.User==server.User&&s.KeyId==server.KeyId&&s.Protocol==server.Protocol)&&d.Keys.Any(k=>k.Id==server.KeyId&&!k.Archived)&&d.PrivateKeys.ContainsKey(server.KeyId);
  /// <summary>
  /// Builds an unconnected client whose HostKeyReceived handler trusts only a fingerprint equal to
  /// the confirmed pin for this exact host and port, so an unpinned or different host key makes the
  /// connect fail. The caller owns and disposes both the client and the key.
  /// </summary>
  private static (SshClient Client,PrivateKeyFile Key)Client(WorkspaceData d,Server server){Validation.Target(server,true);if(server.Archived||server.Protocol!="SSH")throw new InvalidOperationException("Aktiven SSH-Server auswählen.");var key=d.Keys.SingleOrDefault(k=>k.Id==server.KeyId&&!k.Archived)??throw new InvalidOperationException("Aktiven privaten SSH-Schlüssel zuordnen.");if(!d.PrivateKeys.TryGetValue(key.Id,out var material))throw new InvalidOperationException("Privaten Schlüssel zuerst importieren.");var pin=d.HostPins.SingleOrDefault(p=>p.Host==server.Host&&p.Port==server.Port)??throw new InvalidOperationException("Hostschlüssel zuerst unter Zugang prüfen und bestätigen.");using var source=new MemoryStream(Encoding.UTF8.GetBytes(material.Pem));var privateKey=new PrivateKeyFile(source,material.Passphrase);var client=new SshClient(server.Host,server.Port,server.User,privateKey){ConnectionInfo={Timeout=TimeSpan.FromSeconds(10)}};client.HostKeyReceived+=(_,e)=>e.CanTrust=pin.Fingerprint=="SHA256:"+e.FingerPrintSHA256;return(client,privateKey);}
  /// <summary>
  /// Cancels any earlier pending open of the same kind, so only the newest proceeds. The new source
  /// also cancels itself after 12 seconds, which cuts the 15-second connect timeouts short through
  /// their registrations.
  /// </summary>
  private (CancellationTokenSource Stop,long Attempt)Begin(string kind){lock(gate){if(pending.Remove(kind,out var old))old.Cancel();var stop=new CancellationTokenSource(TimeSpan.FromSeconds(12));pending[kind]=stop;var attempt=kind=="ssh"?++sshAttempt:++vncAttempt;return(stop,attempt);}}
  /// <summary>
  /// Removes the entry only while it is still this attempt's source, so a newer Begin's entry
  /// survives; the source is disposed either way.
  /// </summary>
  private void End(string kind,CancellationTokenSource stop){lock(gate)if(pending.GetValueOrDefault(kind)==stop)pending.Remove(kind);stop.Dispose();}
  /// <summary>
  /// A missing sessionId passes; a present one must equal the current id.
  /// </summary>
  private static void Session(JsonElement args,string expected){if(args.TryGetProperty("sessionId",out var value)&&value.GetString()!=expected)throw new InvalidOperationException("Veraltete Verbindung. Erneut verbinden.");}
  public async Task<object>OpenSsh(string id,int columns=120,int rows=36){
    // The size is checked before the reuse test, so a bad size fails even for an already open
    // shell. Reuse needs the same server id and the same generation.
    Api.ValidId(id);Size(columns,rows);if(ssh?.IsConnected==true&&sshTarget?.Id==id&&sshGeneration==workspace.Generation)return new{ok=true,serverId=id,sessionId=sshSession};
    // The clone lets the async connect work on stable data outside the workspace lock.
    var state=workspace.Read(d=>(Data:Json.Clone(d),Generation:workspace.Generation));
    var server=state.Data.Servers.SingleOrDefault(s=>s.Id==id)?? throw new InvalidOperationException("Enter an existing SSH server.");
    // Begin's cancellation or timeout is forwarded into the connect token. The shell buffer of
    // 65536 bytes matches the SshIo read cap.
    var (stop,attempt)=Begin("ssh");PrivateKeyFile? opened=null;SshClient? connecting=null;try{await Net.ReadyAsync();var (client,privateKey)=Client(state.Data,server);opened=privateKey;connecting=client;using var open=new CancellationTokenSource(TimeSpan.FromSeconds(15));using var reg=stop.Token.Register(()=>open.Cancel());await client.ConnectAsync(open.Token);var stream=client.CreateShellStream("xterm-256color",(uint)columns,(uint)rows,0,0,65536);
      // Fails with APP_LOCKED when the generation moved or a later Begin or Close bumped
      // sshAttempt. Only after the SameTarget check passes are the old shell and client disposed
      // and the new ones installed.
      return workspace.Write((WorkspaceData d)=>{lock(gate){stop.Token.ThrowIfCancellationRequested();if(workspace.Generation!=state.Generation||attempt!=sshAttempt)throw new InvalidOperationException("APP_LOCKED");if(!SameTarget(d,server))throw new InvalidOperationException("Serverzugang wurde geändert. Erneut verbinden.");shell?.Dispose();ssh?.Dispose();ssh=client;shell=stream;sshTarget=server;sshGeneration=state.Generation;sshSession=Guid.NewGuid().ToString("N");return new{ok=true,serverId=id,sessionId=sshSession};}});
    // A failed or rejected attempt disposes its own client, which also ends its shell.
    }catch{connecting?.Dispose();if(!stop.IsCancellationRequested)Close("ssh");throw;}finally{opened?.Dispose();End("ssh",stop);}
  }
  /// <summary>
  /// For example, 120×36 passes, while 1 column or 301 rows throws.
  /// </summary>
  private static void Size(int columns,int rows){if(columns is<2 or>500||rows is<2 or>300)throw new InvalidDataException("Ungültige Terminalgröße.");}
  /// <summary>
  /// Returns false instead of throwing when the shell cannot write or is disposed concurrently; a
  /// stale id or lost access still throws.
  /// </summary>
  public object Resize(JsonElement a)=>workspace.Read(d=>{
    lock(gate){Session(a,sshSession);RequireSsh(d);var columns=a.GetProperty("columns").GetInt32();var rows=a.GetProperty("rows").GetInt32();Size(columns,rows);if(shell?.CanWrite!=true)return(object)false;
      try{shell.ChangeWindowSize((uint)columns,(uint)rows,0,0);return(object)true;}catch(ObjectDisposedException){return(object)false;}
    }
  });
  /// <summary>
  /// Closes the session before throwing, so later calls see no shell.
  /// </summary>
  private void RequireSsh(WorkspaceData d){if(sshGeneration!=workspace.Generation||sshTarget is null||!SameTarget(d,sshTarget)){Close("ssh");throw new InvalidOperationException("SSH-Zugang ist nicht mehr verfügbar.");}}
  /// <summary>
  /// Each call is one poll: write the input, then drain only what is already buffered.
  /// </summary>
  public object SshIo(JsonElement a)=>workspace.Read(d=>{
    // Base64 input carries raw bytes; otherwise the text is UTF-8 encoded. Access is re-checked
    // only when a shell exists; without one, the call returns ok false and closes.
    lock(gate){Session(a,sshSession);if(shell is not null)RequireSsh(d);var input=a.TryGetProperty("inputBase64",out var encoded)?Convert.FromBase64String(encoded.GetString()??""):Encoding.UTF8.GetBytes(Api.S(a,"input",""));if(input.Length>65536)throw new InvalidDataException("Eingabe zu lang.");
      var output=new byte[65536];var n=0;var ok=false;try{if(shell is not null&&ssh?.IsConnected==true){if(input.Length>0&&shell.CanWrite){shell.Write(input,0,input.Length);shell.Flush();}
          // Stops at 65536 bytes; any further output stays buffered for the next call.
          while(shell.DataAvailable&&n<output.Length){var count=shell.Read(output,n,output.Length-n);if(count==0)break;n+=count;}
          // ok stays false with no shell, a dropped connection or a mid-call disposal, and a false
          // result closes the session below.
          ok=shell.CanWrite||shell.DataAvailable;}}catch(ObjectDisposedException){}
      // outputBase64 holds the exact bytes, including a multi-byte character cut at the 64 KiB
      // edge.
      var result=new{ok,output=Encoding.UTF8.GetString(output,0,n),outputBase64=Convert.ToBase64String(output,0,n),serverId=sshTarget?.Id??"",sessionId=sshSession};
      if(!ok)Close("ssh");
      return result;
    }
  });
  /// <summary>
  /// Reads a snapshot, connects outside the lock, optionally through a gateway tunnel, and commits
  /// only if nothing changed meanwhile.
  /// </summary>
  public async Task<object>OpenVnc(JsonElement a){
    var state=workspace.Read(d=>(Data:Json.Clone(d),Generation:workspace.Generation));
    var id=Api.S(a,"id","");var server=state.Data.Servers.SingleOrDefault(s=>s.Id==id)??throw new InvalidOperationException("Enter an existing VNC server.");var profile=server.Vnc??throw new InvalidOperationException("Save the VNC connection profile first.");
    // Only TlsAcknowledged profiles can reuse a live session; the generation is compared twice,
    // against the snapshot and against the stored vncGeneration.
    if(profile.TlsAcknowledged){lock(gate)if(workspace.Generation==state.Generation&&vnc?.IsConnected==true&&vncTarget?.Id==server.Id&&vncGeneration==workspace.Generation)return new{ok=true,serverId=server.Id,sessionId=vncSession,transport=profile.Transport};}
    // The credential must belong to this server and have kind "password"; its secret is stored
    // separately under the same id.
    var credential=state.Data.Credentials.SingleOrDefault(c=>c.Id==profile.CredentialId&&c.ServerId==server.Id&&c.Kind=="password")??throw new InvalidOperationException("Enter an existing VNC password.");if(!state.Data.Secrets.TryGetValue(credential.Id,out var secret))throw new InvalidOperationException("Enter the VNC password again.");
    var (stop,attempt)=Begin("vnc");PrivateKeyFile? gatewayKey=null;SshClient? sshTunnel=null;ForwardedPortLocal? port=null;VncSession? connection=null;
    try{await Net.ReadyAsync();var host=server.Host;var portNumber=server.Port;Server? gateway=null;
      // The forward binds loopback port 0 so the OS picks a free port, and targets profile.Host
      // and profile.Port rather than server.Host. VNC then connects to the bound loopback address.
      // Here and in the else branch a false TlsAcknowledged throws, so such a profile never
      // reaches Connect.
      if(profile.GatewayId.Length>0){if(!profile.TlsAcknowledged)throw new InvalidOperationException("An unencrypted VNC password cannot use an SSH gateway.");gateway=state.Data.Servers.SingleOrDefault(s=>s.Id==profile.GatewayId)??throw new InvalidOperationException("Enter an existing SSH gateway.");var key=Client(state.Data,gateway);gatewayKey=key.Key;sshTunnel=key.Client;using var tunnelTimeout=new CancellationTokenSource(TimeSpan.FromSeconds(15));using var stopTunnel=stop.Token.Register(()=>tunnelTimeout.Cancel());await sshTunnel.ConnectAsync(tunnelTimeout.Token);port=new ForwardedPortLocal("127.0.0.1",0,profile.Host,profile.Port);sshTunnel.AddForwardedPort(port);await Task.Run(()=>port.Start(),stop.Token);host=port.BoundHost;portNumber=(int)port.BoundPort;}
      else if(!profile.TlsAcknowledged)throw new InvalidOperationException("Use an SSH gateway before sending a VNC password unencrypted.");
      // The RFB handshake is bounded by its own 15-second timeout and by Begin's cancel.
      connection=new();using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(15));using var stopConnection=stop.Token.Register(()=>timeout.Cancel());await connection.Connect(host,portNumber,secret.Secret).WaitAsync(timeout.Token);
      // Any edit to the serialized Vnc profile, the host, the server's archived state or the
      // gateway access rejects the commit.
      return workspace.Write((WorkspaceData d)=>{lock(gate){stop.Token.ThrowIfCancellationRequested();if(workspace.Generation!=state.Generation||attempt!=vncAttempt)throw new InvalidOperationException("APP_LOCKED");var current=d.Servers.SingleOrDefault(s=>s.Id==server.Id&&!s.Archived);if(current is null||Json.Write(current.Vnc)!=Json.Write(server.Vnc)||current.Host!=server.Host||(gateway is not null&&!SameTarget(d,gateway)))throw new InvalidOperationException("Verbindungsprofil wurde geändert. Erneut verbinden.");
      // CloseVnc disposes the previous desktop, forward and tunnel first; vncAttempt is not bumped
      // here.
      CloseVnc();vnc=connection;tunnel=sshTunnel;forward=port;gatewayTarget=gateway;vncTarget=server;vncGeneration=state.Generation;vncSession=Guid.NewGuid().ToString("N");return new{ok=true,serverId=server.Id,sessionId=vncSession,transport=profile.Transport};}});
    }catch{connection?.Dispose();port?.Dispose();sshTunnel?.Dispose();if(!stop.IsCancellationRequested)Close("vnc");throw;}finally{gatewayKey?.Dispose();End("vnc",stop);}
  }
  /// <summary>
  /// One poll: validate access, forward pointer, scroll and key input, then return a snapshot.
  /// </summary>
  public object VncIo(JsonElement a)=>workspace.Read(d=>{
    // Without a session this returns ok false instead of throwing.
    lock(gate){Session(a,vncSession);if(vnc is null)return new{ok=false,serverId=vncTarget?.Id??"",sessionId=vncSession};
      // Closes and throws when the generation moved, the server is gone or archived, or the
      // gateway changed or its tunnel dropped.
      if(vncGeneration!=workspace.Generation||!d.Servers.Any(s=>s.Id==vncTarget!.Id&&!s.Archived)||(gatewayTarget is not null&&(!SameTarget(d,gatewayTarget)||tunnel?.IsConnected!=true))){Close("vnc");throw new InvalidOperationException("VNC-Zugang ist nicht mehr verfügbar.");}
      // A pointer event needs x, y and buttons together.
      if(a.TryGetProperty("x",out var x))vnc.Pointer(x.GetInt32(),a.GetProperty("y").GetInt32(),a.GetProperty("buttons").GetByte());
      // A non-zero delta sends a press with bit 8 (positive) or 16 (negative) added, then a
      // release. For example, buttons 0 and scroll 3 send masks 8, then 0.
      if(a.TryGetProperty("scroll",out var wheel)&&a.TryGetProperty("x",out var pointerX)){var delta=wheel.GetInt32();if(delta!=0){var pointerY=a.GetProperty("y").GetInt32();var buttons=a.GetProperty("buttons").GetByte();vnc.Pointer(pointerX.GetInt32(),pointerY,(byte)(buttons|(delta>0?8:16)));vnc.Pointer(pointerX.GetInt32(),pointerY,buttons);}}
      // At most 256 key events, sent in array order.
      if(a.TryGetProperty("keys",out var keys)){if(keys.GetArrayLength()>256)throw new InvalidDataException("Zu viele Tastatureingaben.");foreach(var item in keys.EnumerateArray())vnc.Key(item.GetProperty("code").GetUInt32(),item.GetProperty("down").GetBoolean());}
      // The snapshot is taken before the disconnect check, so a final error text still reaches the
      // caller.
      var result=vnc.Snapshot(vncTarget!.Id,vncSession);if(!vnc.IsConnected)CloseVnc();
      return result;
    }
  });
  /// <summary>
  /// Clears the targets and session id but leaves pending and vncAttempt untouched.
  /// </summary>
  private void CloseVnc(){vnc?.Dispose();vnc=null;forward?.Dispose();forward=null;tunnel?.Dispose();tunnel=null;vncTarget=null;gatewayTarget=null;vncSession="";}
  /// <summary>
  /// Closes only when the changed server is the current VNC target.
  /// </summary>
  public void ProfileChanged(string serverId){lock(gate)if(vncTarget?.Id==serverId)Close("vnc");}
  /// <summary>
  /// A non-null sessionId that is no longer current makes this a no-op, so a stale close cannot end
  /// a newer session. Cancelling pending and bumping the attempt counter makes any in-flight commit
  /// fail.
  /// </summary>
  public void Close(string kind,string? sessionId=null){lock(gate){if(sessionId is not null&&sessionId!=(kind=="ssh"?sshSession:vncSession))return;if(pending.Remove(kind,out var attempt))attempt.Cancel();if(kind=="ssh"){sshAttempt++;shell?.Dispose();shell=null;ssh?.Dispose();ssh=null;sshTarget=null;sshSession="";}if(kind=="vnc"){vncAttempt++;CloseVnc();}}}
  /// <summary>
  /// Closes both kinds.
  /// </summary>
  public void Dispose(){Close("ssh");Close("vnc");}
}

// Standard RFB 3.7/3.8 VNC client that requests raw frames only.
public sealed class VncSession : IDisposable{
  /// <summary>
  /// pixels holds width*height*4 bytes. revision counts applied updates, and delivered is the last
  /// revision Snapshot returned. Both start at -1, so frames stay null until the first update
  /// arrives.
  /// </summary>
  private readonly TcpClient client=new();private readonly CancellationTokenSource stop=new();private readonly object pixelsGate=new(),writeGate=new();private NetworkStream? stream;private byte[] pixels=[];private int width,height;private long revision=-1,delivered=-1;private bool connected;private string error="";
  public bool IsConnected{get{lock(pixelsGate)return connected;}}
  /// <summary>
  /// Caps one message at 32,000,000 bytes; each read has its own 15-second timeout linked to stop.
  /// </summary>
  private async Task<byte[]>Read(int count){if(count is<0 or>32_000_000)throw new IOException("VNC-Nachricht ist zu groß.");var bytes=new byte[count];using var timeout=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);timeout.CancelAfter(TimeSpan.FromSeconds(15));await stream!.ReadExactlyAsync(bytes,timeout.Token);return bytes;}
  private static int U16(byte[] b,int offset=0)=>System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(offset));
  /// <summary>
  /// The checked cast throws on values above int.MaxValue.
  /// </summary>
  private async Task<int>U32()=>checked((int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(await Read(4)));
  /// <summary>
  /// writeGate serializes the receive loop's requests with callers' pointer and key writes.
  /// </summary>
  private void Write(byte[] bytes){lock(writeGate)stream!.Write(bytes);}
  /// <summary>
  /// Echoes the server's version and prefers security type 2 over 1. For type 2, each of the first
  /// 8 Latin-1 password bytes is bit-reversed into the DES key, and both 8-byte challenge halves
  /// are encrypted. A result word is read for type 2 or version 3.8. Resolution is capped at
  /// 4,000,000 pixels: 1920×1080 passes, 2560×1600 fails. Then two fixed client messages are
  /// written, a full request is sent, and the receive loop starts.
  /// </summary>
  public async Task Connect(string host,int port,string password){using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(12));await client.ConnectAsync(host,port,timeout.Token);stream=client.GetStream();var ascii=Encoding.ASCII;var version=ascii.GetString(await Read(12));if(version is not ("RFB 003.008\n"or"RFB 003.007\n"))throw new IOException("VNC benötigt RFB 3.7 oder 3.8.");Write(Encoding.ASCII.GetBytes(version));var count=(await Read(1))[0];if(count==0)throw new IOException("VNC lehnt die Verbindung ab.");var types=await Read(count);byte security=types.Contains((byte)2)?(byte)2:types.Contains((byte)1)?(byte)1:throw new IOException("VNC-Sicherheitsverfahren nicht unterstützt. RFB mit VNC-Passwort über VPN oder SSH-Tunnel verwenden.");Write([security]);if(security==2){var challenge=await Read(16);var key=new byte[8];var bytes=Encoding.Latin1.GetBytes(password);for(var i=0;i<Math.Min(8,bytes.Length);i++)for(var bit=0;bit<8;bit++)key[i]|=(byte)(((bytes[i]>>bit)&1)<<7-bit);var cipher=new DesEngine();cipher.Init(true,new KeyParameter(key));var encoded=new byte[16];cipher.ProcessBlock(challenge,0,encoded,0);cipher.ProcessBlock(challenge,8,encoded,8);Write(encoded);Array.Clear(key);Array.Clear(bytes);}if((security==2||version=="RFB 003.008\n")&&await U32()!=0)throw new IOException("VNC-Anmeldung abgelehnt. Passwort prüfen.");Write([1]);var init=await Read(24);width=U16(init,0);height=U16(init,2);if(width<1||height<1||(long)width*height>4_000_000)throw new IOException("VNC-Auflösung überschreitet 4 Millionen Pixel.");var name=checked((int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(init.AsSpan(20)));if(name>65536)throw new IOException("Ungültiger VNC-Desktopname.");await Read(name);pixels=new byte[width*height*4];Write([0,0,0,0,32,24,0,1,0,255,0,255,0,255,0,8,16,0,0,0]);Write([2,0,0,1,0,0,0,0]);connected=true;Request(false);_=Task.Run(Receive);}
  /// <summary>
  /// Requests the whole screen from (0,0); incremental asks only for changes.
  /// </summary>
  private void Request(bool incremental){var b=new byte[10];b[0]=3;b[1]=incremental?(byte)1:(byte)0;System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(6),(ushort)width);System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(8),(ushort)height);Write(b);}
  /// <summary>
  /// Waits for the type byte without a timeout, so an idle desktop does not end the loop.
  /// </summary>
  private async Task Receive(){try{while(!stop.IsCancellationRequested){var typeBuffer=new byte[1];await stream!.ReadExactlyAsync(typeBuffer,stop.Token);var type=typeBuffer[0];
        // Each rectangle must use encoding 0 and fit the screen. Row r of a rectangle at x=10, y=2
        // on an 800-wide screen lands at ((2+r)*800+10)*4, so row 0 starts at byte 6440. Byte 3 of
        // each pixel is set to 255. An 80 ms pause throttles the next incremental request.
        if(type==0){var header=await Read(3);var rectangles=U16(header,1);for(var r=0;r<rectangles;r++){var info=await Read(12);var x=U16(info,0);var y=U16(info,2);var w=U16(info,4);var h=U16(info,6);if(System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(info.AsSpan(8))!=0||x+w>width||y+h>height)throw new IOException("Nicht unterstütztes VNC-Bildformat.");var source=await Read(checked(w*h*4));lock(pixelsGate){for(var row=0;row<h;row++)source.AsSpan(row*w*4,w*4).CopyTo(pixels.AsSpan(((y+row)*width+x)*4));for(var py=y;py<y+h;py++)for(var px=x;px<x+w;px++)pixels[(py*width+px)*4+3]=255;revision++;}}await Task.Delay(80,stop.Token);Request(true);}
          else if(type==2){}else if(type==3){await Read(3);var length=await U32();if(length>1_000_000)throw new IOException("VNC-Zwischenablage zu groß.");await Read(length);}else throw new IOException("Nicht unterstützte VNC-Nachricht.");}}catch(Exception ex){if(!stop.IsCancellationRequested)error=ex.Message;}finally{connected=false;}}
  /// <summary>
  /// Coordinates are clamped into the screen; input is dropped while disconnected.
  /// </summary>
  public void Pointer(int x,int y,byte buttons){if(!connected)return;var b=new byte[6];b[0]=5;b[1]=buttons;System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(2),(ushort)Math.Clamp(x,0,width-1));System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(4),(ushort)Math.Clamp(y,0,height-1));Write(b);}
  public void Key(uint key,bool down){if(!connected)return;var b=new byte[8];b[0]=4;b[1]=down?(byte)1:(byte)0;System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(4),key);Write(b);}
  /// <summary>
  /// frameHex is null when nothing changed since the last call. Hex doubles the size: 800×600 gives
  /// 1,920,000 bytes and 3,840,000 characters.
  /// </summary>
  public object Snapshot(string serverId,string sessionId){lock(pixelsGate){string? frame=delivered==revision?null:Convert.ToHexString(pixels);delivered=revision;return new{connected,serverId,sessionId,width,height,frameHex=frame,error};}}
  /// <summary>
  /// Cancelling first keeps the receive loop from recording the shutdown as an error.
  /// </summary>
  public void Dispose(){stop.Cancel();client.Dispose();connected=false;}
}
