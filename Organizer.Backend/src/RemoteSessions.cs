/*
 * Keeps at most one live SSH shell and one live VNC desktop connection for the workspace, and
 * speaks the VNC wire protocol itself. An open method copies the workspace data and connects
 * outside the lock. It then commits under the lock only if no newer attempt, close or workspace
 * generation change happened meanwhile, and hands out a fresh session id. The resize and I/O
 * methods recheck that id and that the stored server, key and profile still match current data,
 * closing the session when they don't. VncSession does the RFB handshake, keeps an RGBA
 * framebuffer filled by a background receive loop, and sends pointer and key events.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Renci.SshNet;
using Renci.SshNet.Common;
using static Organizer.Api;

namespace Organizer;

public sealed class RemoteSessions : IDisposable
{
    private readonly Workspace workspace;
    /// <summary>
    /// Guards every session field and the pending map, including commits done inside workspace.Read
    /// callbacks.
    /// </summary>
    private readonly object gate = new();
    private SshClient? ssh;
    private SshClient? tunnel;
    private ShellStream? shell;
    private ForwardedPortLocal? forward;
    private VncSession? vnc;
    private Server? sshTarget, vncTarget, gatewayTarget;
    private string sshSession = "", vncSession = "";
    /// <summary>
    /// Workspace generation at commit time; any later difference means the workspace changed under
    /// the session and it is dropped.
    /// </summary>
    private int sshGeneration, vncGeneration;
    /// <summary>
    /// Bumped by each Begin and each Close; an open commits only if its number is still the latest,
    /// so a close or newer open during the connect makes it fail.
    /// </summary>
    private long sshAttempt, vncAttempt;
    /// <summary>
    /// One timeout source per kind ("ssh" or "vnc") for the connect in flight, so a newer attempt
    /// or Close can cancel it.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> pending = new();

    public RemoteSessions(Workspace workspace) { this.workspace = workspace; }

    /// <summary>
    /// True only while the server is unarchived with unchanged host, port, user, key and protocol,
    /// and its key is unarchived with imported private material.
    /// </summary>
    private static bool SameTarget(WorkspaceData d, Server server) => d.Servers.Any(s => s.Id == server.Id
        && !s.Archived && s.Host == server.Host && s.Port == server.Port && s.User == server.User
        && s.KeyId == server.KeyId && s.Protocol == server.Protocol)
        && d.Keys.Any(k => k.Id == server.KeyId && !k.Archived) && d.PrivateKeys.ContainsKey(server.KeyId);

    /// <summary>
    /// Builds an unconnected client for an active SSH server; the returned key file must be
    /// disposed by the caller once connecting is done.
    /// </summary>
    private static (SshClient Client, PrivateKeyFile Key) Client(WorkspaceData d, Server server)
    {
        Validation.Target(server, true);
        if (server.Archived || server.Protocol != "SSH") throw new InvalidOperationException("Aktiven SSH-Server auswählen.");
        var key = d.Keys.SingleOrDefault(k => k.Id == server.KeyId && !k.Archived)
            ?? throw new InvalidOperationException("Aktiven privaten SSH-Schlüssel zuordnen.");
        if (!d.PrivateKeys.TryGetValue(key.Id, out var material)) throw new InvalidOperationException("Privaten Schlüssel zuerst importieren.");
        var pin = d.HostPins.SingleOrDefault(p => p.Host == server.Host && p.Port == server.Port)
            ?? throw new InvalidOperationException("Hostschlüssel zuerst unter Zugang prüfen und bestätigen.");
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(material.Pem));
        var file = new PrivateKeyFile(stream, material.Passphrase);
        var client = new SshClient(server.Host, server.Port, server.User, file) { ConnectionInfo = { Timeout = TimeSpan.FromSeconds(10) } };
        client.HostKeyReceived += (_, e) => e.CanTrust = pin.Fingerprint == "SHA256:" + e.FingerPrintSHA256;
        return (client, file);
    }

    /// <summary>
    /// Example: two quick OpenSsh calls; the second cancels the first's source and takes attempt 2,
    /// so the first fails its attempt check even if it connects.
    /// </summary>
    private (CancellationTokenSource Stop, long Attempt) Begin(string kind)
    {
        lock (gate)
        {
            if (pending.Remove(kind, out var previous)) previous.Cancel();
            var stop = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            pending[kind] = stop;
            var attempt = kind == "ssh" ? ++sshAttempt : ++vncAttempt;
            return (stop, attempt);
        }
    }

    private void End(string kind, CancellationTokenSource stop)
    {
        lock (gate)
        {
            // A newer Begin may already have stored its own source here, so only this call's
            // source is removed.
            if (pending.GetValueOrDefault(kind) == stop) pending.Remove(kind);
        }
        stop.Dispose();
    }

    private static void Session(JsonElement args, string expected)
    {
        // A request without sessionId is not checked; one with a different id is treated as stale.
        if (args.TryGetProperty("sessionId", out var value) && value.GetString() != expected)
            throw new InvalidOperationException("Veraltete Verbindung. Erneut verbinden.");
    }

    public async Task<object> OpenSsh(string id, int columns = 120, int rows = 36)
    {
        var (stop, attempt) = Begin("ssh");
        try
        {
            // The cloned snapshot lets the slow connect run outside the lock on data that cannot
            // change under it.
            var state = workspace.Read(d => (Data: Json.Clone(d), Generation: workspace.Generation));
            var server = state.Data.Servers.Single(s => s.Id == id);
            var (client, key) = Client(state.Data, server);
            using var disposeKey = key;
            try
            {
                // Cancellation or the 12 second timeout disconnects the client, which ends
                // ConnectAsync.
                using var register = stop.Token.Register(client.Disconnect);
                await client.ConnectAsync(stop.Token);
                var opened = client.CreateShellStream("xterm-256color", (uint)columns, (uint)rows, 0, 0, 65536);
                return workspace.Read(d =>
                {
                    lock (gate)
                    {
                        stop.Token.ThrowIfCancellationRequested();
                        // Fails if the workspace changed or a Close or newer OpenSsh bumped
                        // sshAttempt while connecting.
                        if (workspace.Generation != state.Generation || attempt != sshAttempt) throw new InvalidOperationException("APP_LOCKED");
                        if (!SameTarget(d, server)) throw new InvalidOperationException("Serverzugang wurde geändert. Erneut verbinden.");
                        // The new shell replaces any previous session, whose shell and client are
                        // disposed first.
                        shell?.Dispose();
                        ssh?.Dispose();
                        ssh = client;
                        shell = opened; sshTarget = server; sshGeneration = state.Generation;
                        sshSession = Guid.NewGuid().ToString("N");
                        return new { connected = true, serverId = id, sessionId = sshSession };
                    }
                });
            }
            catch
            {
                // Any failure after Client succeeded disposes the client before rethrowing.
                client.Dispose();
                throw;
            }
        }
        finally
        {
            End("ssh", stop);
        }
    }

    private static void Size(int columns, int rows)
    {
        // Allowed ranges are 2 to 500 columns and 2 to 300 rows; e.g. 120x36 passes, 1x36 throws.
        if (columns is < 2 or > 500 || rows is < 2 or > 300) throw new InvalidDataException("Ungültige Terminalgröße.");
    }

    public object Resize(JsonElement a) => workspace.Read(d =>
    {
        lock (gate)
        {
            Session(a, sshSession);
            RequireSsh(d);
            var columns = a.GetProperty("columns").GetInt32(); var rows = a.GetProperty("rows").GetInt32(); Size(columns, rows);
            // Returns false instead of throwing when the shell is gone or closed between checks.
            if (shell?.CanWrite != true) return false;
            try { shell.ChangeWindowSize((uint)columns, (uint)rows, 0, 0); return true; }
            catch (ObjectDisposedException) { return false; }
        }
    });

    private void RequireSsh(WorkspaceData d)
    {
        // Closes the SSH session and throws when the workspace generation moved or the server or
        // key no longer match.
        if (sshGeneration != workspace.Generation || sshTarget == null || !SameTarget(d, sshTarget))
        {
            Close("ssh");
            throw new InvalidOperationException("SSH-Zugang ist nicht mehr verfügbar.");
        }
    }

    public object SshIo(JsonElement a) => workspace.Read(d =>
    {
        lock (gate)
        {
            // Access is only rechecked while a shell exists; without one the call falls through
            // and reports connected false.
            Session(a, sshSession); if (shell != null) RequireSsh(d);
            // Input comes either as base64 bytes in inputBase64 or as text in input encoded to
            // UTF-8.
            var input = a.TryGetProperty("inputBase64", out var encoded) ? Convert.FromBase64String(encoded.GetString() ?? "") : Encoding.UTF8.GetBytes(S(a, "input"));
            if (input.Length > 65536) throw new InvalidDataException("Eingabe zu lang.");
            var bytes = new byte[65536]; var count = 0; var alive = false;
            try
            {
                if (shell != null && (ssh?.IsConnected == true))
                {
                    if (input.Length > 0 && shell.CanWrite) { shell.Write(input, 0, input.Length); shell.Flush(); }
                    // Drains at most 64 KiB of already buffered output; the rest is left for the
                    // next poll.
                    while (shell.DataAvailable && count < bytes.Length) { var n = shell.Read(bytes, count, bytes.Length - count); if (n == 0) break; count += n; }
                    // The session counts as alive while the stream is writable or still holds
                    // unread output.
                    alive = shell.CanWrite || shell.DataAvailable;
                }
            }
            catch (ObjectDisposedException) { }
            // Output goes out as text and as base64; the base64 keeps the exact bytes even when a
            // UTF-8 character is split at the chunk end.
            var result = new { connected = alive, output = Encoding.UTF8.GetString(bytes, 0, count), outputBase64 = Convert.ToBase64String(bytes, 0, count), serverId = sshTarget?.Id ?? "", sessionId = sshSession };
            // The result is built before closing, so the caller still receives the old sessionId
            // with connected false.
            if (!alive) Close("ssh");
            return result;
        }
    });

    public async Task<object> OpenVnc(JsonElement a)
    {
        var (stop, attempt) = Begin("vnc");
        try
        {
            var state = workspace.Read(d => (Data: Json.Clone(d), Generation: workspace.Generation));
            // The profile is cloned and validated on the snapshot so later edits do not affect
            // this attempt.
            var server = state.Data.Servers.Single(s => s.Id == S(a, "id")); var profile = Json.Clone(server.Vnc); Validation.Vnc(profile);
            // The password must come from a password credential that belongs to this server and is
            // named by the profile.
            var password = state.Data.Credentials.Single(c => c.Id == profile.CredentialId && c.ServerId == server.Id && c.Kind == "password").Secret;
            Server? gateway = null; SshClient? sshTunnel = null; ForwardedPortLocal? port = null; VncSession? connection = null;
            try
            {
                connection = new VncSession();
                // Cancellation or timeout disposes the VNC session, which aborts its socket reads.
                using var registerConnection = stop.Token.Register(connection.Dispose);
                if (profile.Transport == "ssh")
                {
                    // An empty GatewayId means tunnelling through the target server itself.
                    gateway = state.Data.Servers.Single(s => s.Id == (profile.GatewayId.Length == 0 ? server.Id : profile.GatewayId));
                    var (tunnelClient, key) = Client(state.Data, gateway);
                    sshTunnel = tunnelClient;
                    using var disposeKey = key;
                    using var registerTunnel = stop.Token.Register(sshTunnel.Disconnect);
                    await sshTunnel.ConnectAsync(stop.Token);
                    port = new ForwardedPortLocal("127.0.0.1", 0, gateway.Id == server.Id ? "127.0.0.1" : server.Host, (uint)profile.Port);
                    sshTunnel.AddForwardedPort(port); port.Start();
                    await connection.Connect("127.0.0.1", (int)port.BoundPort, password);
                }
                else
                {
                    await connection.Connect(server.Host, profile.Port, password);
                }
                return workspace.Read(current =>
                {
                    lock (gate)
                    {
                        stop.Token.ThrowIfCancellationRequested();
                        // Same stale-attempt check as for SSH, against vncAttempt.
                        if (workspace.Generation != state.Generation || attempt != vncAttempt) throw new InvalidOperationException("APP_LOCKED");
                        var currentServer = current.Servers.SingleOrDefault(s => s.Id == server.Id && !s.Archived);
                        // The commit is refused when the server was archived, its VNC profile or
                        // host changed, or the gateway no longer matches.
                        if (currentServer == null || Json.Write(currentServer.Vnc) != Json.Write(server.Vnc) || currentServer.Host != server.Host || (gateway != null && !SameTarget(current, gateway))) throw new InvalidOperationException("Verbindungsprofil wurde geändert. Erneut verbinden.");
                        // Any previous VNC session and its tunnel are torn down before the new one
                        // is stored.
                        CloseVnc();
                        vnc = connection; tunnel = sshTunnel; forward = port; gatewayTarget = gateway; vncTarget = server; vncGeneration = state.Generation;
                        vncSession = Guid.NewGuid().ToString("N");
                        return new { connected = true, serverId = server.Id, sessionId = vncSession, transport = profile.Transport };
                    }
                });
            }
            catch
            {
                // On failure, all objects created so far are disposed, innermost first.
                connection?.Dispose();
                port?.Dispose();
                sshTunnel?.Dispose();
                throw;
            }
        }
        finally
        {
            End("vnc", stop);
        }
    }

    /// <summary>
    /// Turns one JSON event into a deferred action so the whole batch can be parsed before anything
    /// is sent.
    /// </summary>
    private static Action<VncSession> VncInputEvent(JsonElement input)
    {
        switch (input.GetProperty("type").GetString())
        {
            case "pointer":
                var x = input.GetProperty("x").GetInt32();
                var y = input.GetProperty("y").GetInt32();
                var buttons = input.GetProperty("buttons").GetByte();
                return session => session.Pointer(x, y, buttons);
            case "key":
                var code = input.GetProperty("code").GetUInt32();
                var down = input.GetProperty("down").GetBoolean();
                return session => session.Key(code, down);
            default:
                throw new InvalidDataException("Unbekanntes VNC-Eingabeereignis.");
        }
    }

    /// <summary>
    /// Each call applies queued input, then returns a frame snapshot; the frame is null when
    /// nothing changed since the last snapshot.
    /// </summary>
    public object VncIo(JsonElement a) => workspace.Read(d =>
    {
        lock (gate)
        {
            Session(a, vncSession);
            // Without a live connection, this reports disconnected rather than throwing.
            if (vnc == null) return new { connected = false, serverId = vncTarget?.Id ?? "", sessionId = vncSession };
            // Closes and throws when the workspace changed, the target was archived, or a gateway
            // changed or its tunnel dropped.
            if (vncGeneration != workspace.Generation || !d.Servers.Any(s => s.Id == vncTarget!.Id && !s.Archived)
                || (gatewayTarget != null && (!SameTarget(d, gatewayTarget) || tunnel?.IsConnected != true)))
            {
                Close("vnc");
                throw new InvalidOperationException("VNC-Zugang ist nicht mehr verfügbar.");
            }
            if (a.TryGetProperty("inputEvents", out var batch))
            {
                if (batch.GetArrayLength() > 256) throw new InvalidDataException("Zu viele VNC-Eingabeereignisse.");
                // The batch format and the older x/keys/scroll fields are mutually exclusive.
                if (a.TryGetProperty("keys", out _) || a.TryGetProperty("x", out _) || a.TryGetProperty("scroll", out _))
                    throw new InvalidDataException("VNC-Eingabeformate nicht mischen.");
                // ToArray parses every event first, so one malformed event throws before any event
                // is sent.
                foreach (var action in batch.EnumerateArray().Select(VncInputEvent).ToArray()) action(vnc);
            }
            if (a.TryGetProperty("x", out var px)) vnc.Pointer(px.GetInt32(), a.GetProperty("y").GetInt32(), a.GetProperty("buttons").GetByte());
            if (a.TryGetProperty("scroll", out var scroll) && a.TryGetProperty("x", out var sx))
            {
                var delta = scroll.GetInt32();
                if (delta != 0)
                {
                    var sy = a.GetProperty("y").GetInt32();
                    var buttons = a.GetProperty("buttons").GetByte();
                    // Positive delta adds mask bit 8, negative adds bit 16.
                    vnc.Pointer(sx.GetInt32(), sy, (byte)(buttons | (delta > 0 ? 8 : 16)));
                    vnc.Pointer(sx.GetInt32(), sy, buttons);
                }
            }
            if (a.TryGetProperty("keys", out var keys))
            {
                if (keys.GetArrayLength() > 256) throw new InvalidDataException("Zu viele Tastatureingaben.");
                // Keys are sent in array order, each with its own down flag.
                foreach (var key in keys.EnumerateArray()) vnc.Key(key.GetProperty("code").GetUInt32(), key.GetProperty("down").GetBoolean());
            }
            var result = vnc.Snapshot(vncTarget!.Id, vncSession);
            // The snapshot is taken first, so the receive loop's error still reaches the caller
            // before the session is cleared.
            if (!vnc.IsConnected) CloseVnc();
            return result;
        }
    });

    /// <summary>
    /// Tears down the VNC state without bumping vncAttempt; callers outside an open go through
    /// Close, which does.
    /// </summary>
    private void CloseVnc()
    {
        vnc?.Dispose(); vnc = null;
        forward?.Dispose(); forward = null; tunnel?.Dispose(); tunnel = null; vncTarget = null; gatewayTarget = null; vncSession = "";
    }

    /// <summary>
    /// Drops the VNC session when the profile of the server it shows was edited.
    /// </summary>
    public void ProfileChanged(string serverId) { lock (gate) { if (vncTarget?.Id == serverId) Close("vnc"); } }

    public void Close(string kind, string? sessionId = null)
    {
        lock (gate)
        {
            // A close carrying an outdated session id is ignored, so a late close from an old view
            // cannot end a newer session.
            if (sessionId != null && sessionId != (kind == "ssh" ? sshSession : vncSession)) return;
            // Cancelling the pending source aborts a connect still in flight, and the attempt bump
            // makes its commit fail.
            if (pending.Remove(kind, out var load)) load.Cancel();
            if (kind == "ssh") { sshAttempt++; shell?.Dispose(); shell = null; ssh?.Dispose(); ssh = null; sshTarget = null; sshSession = ""; }
            if (kind == "vnc") { vncAttempt++; CloseVnc(); }
        }
    }

    public void Dispose() { Close("ssh"); Close("vnc"); }
}

/// <summary>
/// RFB 3.7/3.8 client using only raw encoding; the framebuffer keeps 4 bytes per pixel and is
/// updated by a background loop.
/// </summary>
public sealed class VncSession : IDisposable
{
    private readonly TcpClient client = new();
    private readonly CancellationTokenSource stop = new();
    private readonly object pixelsGate = new(), writeGate = new();
    private byte[] pixels = Array.Empty<byte>();
    private NetworkStream stream = null!;
    private int width, height;
    /// <summary>
    /// revision counts applied rectangles; delivered is the revision last returned by Snapshot,
    /// starting at -1 so the first snapshot always carries a frame.
    /// </summary>
    private long revision, delivered = -1;
    private string error = "";
    private bool connected;
    public bool IsConnected { get { lock (pixelsGate) return connected; } }

    private async Task<byte[]> Read(int count)
    {
        // Sizes outside 0 to 32,000,000 bytes are rejected before allocating.
        if (count is < 0 or > 32_000_000) throw new IOException("VNC-Nachricht ist zu groß.");
        var bytes = new byte[count];
        // Each read gives up after 15 seconds or when the session is disposed.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        await stream.ReadExactlyAsync(bytes, timeout.Token);
        return bytes;
    }

    private static int U16(byte[] b, int offset = 0) => BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(offset));
    /// <summary>
    /// The checked cast throws for values above int.MaxValue instead of turning them negative.
    /// </summary>
    private async Task<int> U32() => checked((int)BinaryPrimitives.ReadUInt32BigEndian(await Read(4)));
    /// <summary>
    /// The receive loop and the input calls write from different threads; the lock keeps their
    /// messages from interleaving.
    /// </summary>
    private void Write(byte[] bytes) { lock (writeGate) { stream.Write(bytes); } }

    public async Task Connect(string host, int port, string password)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        await client.ConnectAsync(host, port, timeout.Token);
        stream = client.GetStream();
        var version = Encoding.ASCII.GetString(await Read(12));
        // The server's 12-byte version string is accepted only for 3.7 or 3.8 and echoed back
        // unchanged.
        if (version != "RFB 003.008\n" && version != "RFB 003.007\n") throw new IOException("VNC benötigt RFB 3.7 oder 3.8.");
        Write(Encoding.ASCII.GetBytes(version));
        var securityCount = (await Read(1))[0];
        if (securityCount == 0) throw new IOException("VNC lehnt die Verbindung ab.");
        var security = await Read(securityCount);
        // VNC password authentication (type 2) is preferred over none (type 1); any other offer
        // fails.
        var chosen = security.Contains((byte)2) ? (byte)2 : security.Contains((byte)1) ? (byte)1 : throw new IOException("VNC-Sicherheitsverfahren nicht unterstützt. RFB mit VNC-Passwort über VPN oder SSH-Tunnel verwenden.");
        Write([chosen]);
        if (chosen == 2)
        {
            var challenge = await Read(16);
            var key = new byte[8];
            var raw = Encoding.Latin1.GetBytes(password);
            // The DES key is the first 8 Latin-1 password bytes, each with its bit order reversed
            // and zero padded; e.g. 'a' 0x61 becomes 0x86.
            for (var i = 0; i < Math.Min(8, raw.Length); i++) for (var bit = 0; bit < 8; bit++) key[i] |= (byte)(((raw[i] >> bit) & 1) << (7 - bit));
            var des = new DesEngine(); des.Init(true, new KeyParameter(key));
            var answer = new byte[16]; des.ProcessBlock(challenge, 0, answer, 0); des.ProcessBlock(challenge, 8, answer, 8);
            Write(answer); Array.Clear(key); Array.Clear(raw);
        }
        // Version 3.7 sends no security result after type None, while 3.8 does, and VNC
        // authentication always does; a nonzero result is a rejection.
        var rejected = chosen == 2 || version == "RFB 003.008\n";
        if (rejected) rejected = await U32() != 0;
        if (rejected) throw new IOException("VNC-Anmeldung abgelehnt. Passwort prüfen.");
        // ClientInit with the shared flag set.
        Write([1]);
        var header = await Read(24);
        // ServerInit is width, height, a 16-byte pixel format and a 4-byte name length; e.g.
        // 1920x1080 needs an 8,294,400-byte buffer, under the 4 million pixel limit.
        width = U16(header, 0); height = U16(header, 2);
        if (width < 1 || height < 1 || (long)width * height > 4_000_000) throw new IOException("VNC-Auflösung überschreitet 4 Millionen Pixel.");
        var nameLength = checked((int)BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(20)));
        if (nameLength > 65536) throw new IOException("Ungültiger VNC-Desktopname.");
        await Read(nameLength);
        pixels = new byte[width * height * 4];
        // SetPixelFormat: 32 bpp, depth 24, little endian, true colour, 255 maxima, red/green/blue
        // shifts 0/8/16, so each pixel arrives as R, G, B, unused byte.
        Write([0, 0, 0, 0, 32, 24, 0, 1, 0, 255, 0, 255, 0, 255, 0, 8, 16, 0, 0, 0]);
        // SetEncodings offering only raw (0), which Receive relies on.
        Write([2, 0, 0, 1, 0, 0, 0, 0]);
        connected = true;
        Request(false);
        // connected is set before the first full request, and the loop then runs on its own for
        // the session's life.
        _ = Task.Run(Receive);
    }

    private void Request(bool incremental)
    {
        // FramebufferUpdateRequest for the whole screen starting at 0,0.
        var message = new byte[10]; message[0] = 3; message[1] = incremental ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(6), (ushort)width);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(8), (ushort)height);
        Write(message);
    }

    private async Task Receive()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var type = new byte[1]; await stream.ReadExactlyAsync(type, stop.Token);
                switch (type[0])
                {
                    case 0:
                        var header = await Read(3);
                        var rectangles = U16(header, 1);
                        for (var i = 0; i < rectangles; i++)
                        {
                            var rect = await Read(12);
                            var x = U16(rect, 0); var y = U16(rect, 2); var w = U16(rect, 4); var h = U16(rect, 6);
                            // Each rectangle must be raw and lie inside the framebuffer, which
                            // keeps the copies below in bounds.
                            if (BinaryPrimitives.ReadInt32BigEndian(rect.AsSpan(8)) != 0 || x + w > width || y + h > height) throw new IOException("Nicht unterstütztes VNC-Bildformat.");
                            var data = await Read(checked(w * h * 4));
                            lock (pixelsGate)
                            {
                                // Copies each source row into its place; the row start is
                                // ((y+row)*width+x)*4.
                                for (var row = 0; row < h; row++) data.AsSpan(row * w * 4, w * 4).CopyTo(pixels.AsSpan(((y + row) * width + x) * 4));
                                // Sets the unused fourth byte to 255, making the buffer opaque
                                // RGBA.
                                for (var row = y; row < y + h; row++) for (var col = x; col < x + w; col++) pixels[(row * width + col) * 4 + 3] = 255;
                                revision++;
                            }
                        }
                        // Waits 80 ms before the next incremental request, so there are at most
                        // about 12 updates per second.
                        await Task.Delay(80, stop.Token);
                        Request(true);
                        break;
                    // Bell carries no payload and is ignored.
                    case 2:
                        break;
                    // Server clipboard text: padding, then a length of up to 1,000,000 bytes,
                    // which is read and discarded.
                    case 3:
                        await Read(3); var length = await U32(); if (length > 1_000_000) throw new IOException("VNC-Zwischenablage zu groß."); await Read(length);
                        break;
                    default: throw new IOException("Nicht unterstützte VNC-Nachricht.");
                }
            }
        }
        catch (Exception error) { if (!stop.IsCancellationRequested) this.error = error.Message; }
        finally { connected = false; }
    }

    public void Pointer(int x, int y, byte buttons)
    {
        if (!connected) return;
        // PointerEvent; coordinates are clamped into the framebuffer before the 16-bit cast.
        var m = new byte[6]; m[0] = 5; m[1] = buttons; BinaryPrimitives.WriteUInt16BigEndian(m.AsSpan(2), (ushort)Math.Clamp(x, 0, width - 1)); BinaryPrimitives.WriteUInt16BigEndian(m.AsSpan(4), (ushort)Math.Clamp(y, 0, height - 1)); Write(m);
    }

    public void Key(uint key, bool down)
    {
        if (!connected) return;
        // KeyEvent: down flag, two padding bytes, then the 32-bit keysym.
        var m = new byte[8]; m[0] = 4; m[1] = down ? (byte)1 : (byte)0; BinaryPrimitives.WriteUInt32BigEndian(m.AsSpan(4), key); Write(m);
    }

    public object Snapshot(string serverId, string sessionId)
    {
        lock (pixelsGate)
        {
            // The full frame is sent as hex only when it changed, doubling its size; e.g.
            // 8,294,400 bytes become 16,588,800 characters.
            var data = delivered == revision ? null : Convert.ToHexString(pixels);
            delivered = revision;
            return new { connected, serverId, sessionId, width, height, frame = data, error };
        }
    }

    /// <summary>
    /// Cancelling first makes the receive loop stop without recording the resulting socket error.
    /// </summary>
    public void Dispose() { stop.Cancel(); client.Dispose(); connected = false; }
}
