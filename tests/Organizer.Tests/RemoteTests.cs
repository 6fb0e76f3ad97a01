/*
 * Exercises the backend's SSH and VNC commands against the shared sshd and Xvnc from Peers. Pinned
 * builds a backend whose server has an authorized login key and a confirmed host key pin; every
 * test starts from it and disposes the backend it receives. VncServer adds a VNC profile on top,
 * either direct or through SSH, and Frame polls until a desktop frame arrives. The tests check
 * returned values and the refusal messages that Backend.Fails yields.
 */
using System.Text.Json;

namespace Organizer.Tests;

/// <summary>
/// Uses the shared Peers servers; xUnit runs the tests of one collection one after another.
/// </summary>
[Collection("peers")]
public class RemoteTests(Peers peers)
{
    /// <summary>A vault with the local sshd as server, its key authorized and its host key pinned.</summary>
    async Task<(Backend Backend, string Server)> Pinned(string host = "127.0.0.1")
    {
        var backend = new Backend();
        var server = await backend.AddServer("local", host, peers.SshPort, Environment.UserName);
        // Ties the key to this server through serverId; its public half is exported to a file in
        // the backend's folder and then authorized in sshd.
        var key = (await backend.Call("generate-key", new { name = "login", serverId = server })).GetString();
        await backend.Call("export-public", new { id = key, path = backend.File("login.pub") });
        // Locks the shared Peers so appends from different tests cannot interleave.
        lock (peers) File.AppendAllText(peers.AuthorizedKeys, File.ReadAllText(backend.File("login.pub")));
        // Before any pin exists, the connection test is refused.
        Assert.Contains("Hostschlüssel zuerst", await backend.Fails("ssh-test", new { id = server }));
        var scan = await backend.Call("host-scan", new { id = server });
        var fingerprint = scan.GetProperty("fingerprint").GetString();
        // Confirming with a fingerprint other than the scanned one must be refused.
        Assert.Contains("Hostprüfung", await backend.Fails("host-confirm", new { scanId = scan.GetProperty("token").GetString(), fingerprint = "SHA256:wrong", confirmed = true }));
        // A fresh scan supplies the token for the confirmation that is expected to succeed.
        scan = await backend.Call("host-scan", new { id = server });
        await backend.Call("host-confirm", new { scanId = scan.GetProperty("token").GetString(), fingerprint, confirmed = true });
        // The pinned fingerprint in the snapshot must equal the one sshd presented in the scan.
        Assert.Equal(fingerprint, (await backend.Call("snapshot")).GetProperty("hostPins")[0].GetProperty("fingerprint").GetString());
        return (backend, server);
    }

    [Fact]
    public async Task ScanConfirmAndConnectionTest()
    {
        var (backend, server) = await Pinned();
        using var _ = backend;
        // With key and pin in place, the connection test succeeds and shows up as the first audit
        // entry.
        var result = await backend.Call("ssh-test", new { id = server });
        Assert.True(result.GetProperty("ok").GetBoolean());
        Assert.Equal("connection_test", (await backend.Call("snapshot")).GetProperty("audit")[0].GetProperty("action").GetString());
    }

    [Fact]
    public async Task TerminalEchoesResizesAndCloses()
    {
        var (backend, server) = await Pinned();
        using var _ = backend;
        var session = (await backend.Call("ssh-open", new { id = server, columns = 80, rows = 24 })).GetProperty("sessionId").GetString();
        // Writes the marker as shell arithmetic, so the terminal's echo of the input cannot match;
        // only the shell's output contains marker-42 (6*7 = 42).
        await backend.Call("ssh-io", new { sessionId = session, input = "echo marker-$((6*7))\n" });
        var output = "";
        // Output arrives in pieces and is appended, polling up to 100 times at 100 ms.
        for (var i = 0; i < 100 && !output.Contains("marker-42"); i++) { await Task.Delay(100); output += (await backend.Call("ssh-io", new { sessionId = session })).GetProperty("output").GetString(); }
        Assert.Contains("marker-42", output);
        Assert.True((await backend.Call("ssh-resize", new { sessionId = session, columns = 100, rows = 30 })).GetBoolean());
        // A width of 1 column is refused, while 100x30 was accepted just before.
        Assert.Contains("Terminalgröße", await backend.Fails("ssh-resize", new { sessionId = session, columns = 1, rows = 30 }));
        await backend.Call("remote-close", new { kind = "ssh", sessionId = session });
        // Once closed, the session id is refused as stale.
        Assert.Contains("Veraltete Verbindung", await backend.Fails("ssh-io", new { sessionId = session }));
    }

    /// <summary>
    /// Through SSH the server is its own gateway; it sits on 127.0.0.2, where only sshd listens, so
    /// the desktop is reached through the tunnel alone.
    /// </summary>
    async Task<string> VncServer(Backend backend, string server, string transport, string password = Peers.VncPassword)
    {
        // For ssh, the desktop is the pinned SSH server itself; for direct, a separate server
        // entry named desk is added.
        var desk = transport == "ssh" ? server : await backend.AddServer("desk", user: Environment.UserName);
        var credential = (await backend.Call("save-credential", new { credential = new { name = "vnc", serverId = desk, secret = password } })).GetString();
        // The profile points at the Xvnc port and the saved credential, whose secret defaults to
        // the real VNC password.
        await backend.Call("save-vnc-profile", new { id = desk, profile = new { transport, host = "127.0.0.1", port = peers.VncPort, credentialId = credential } });
        return desk;
    }

    async Task<JsonElement> Frame(Backend backend, string session)
    {
        for (var i = 0; i < 100; i++)
        {
            var frame = await backend.Call("vnc-io", new { sessionId = session });
            // A frame has arrived once the frame property is a JSON string rather than another
            // kind such as null.
            if (frame.GetProperty("frame").ValueKind == JsonValueKind.String) return frame;
            await Task.Delay(100);
        }
        throw new TimeoutException("No VNC frame.");
    }

    [Theory]
    [InlineData("direct")]
    [InlineData("ssh")]
    public async Task RemoteDesktopShowsFramesAndTakesInput(string transport)
    {
        var (backend, server) = await Pinned(transport == "ssh" ? "127.0.0.2" : "127.0.0.1");
        using var _ = backend;
        var desk = await VncServer(backend, server, transport);
        var opened = await backend.Call("vnc-open", new { id = desk });
        Assert.Equal(transport, opened.GetProperty("transport").GetString());
        var session = opened.GetProperty("sessionId").GetString()!;
        var frame = await Frame(backend, session);
        Assert.Equal(64, frame.GetProperty("width").GetInt32());
        // 64·48·4·2 = 24576 characters, tying the frame string to the 64x48 geometry Xvnc was
        // started with.
        Assert.Equal(64 * 48 * 4 * 2, frame.GetProperty("frame").GetString()!.Length);
        // The x coordinate differs per case, 16 for direct and 13 for ssh, so a pointer left by
        // the other case cannot pass the check.
        await backend.Call("vnc-io", new { sessionId = session, inputEvents = new object[] { new { type = "pointer", x = 10 + transport.Length, y = 20, buttons = 0 }, new { type = "key", code = 0x61, down = false } } });
        // Polls the X server's own pointer position up to 50 times at 100 ms until the event has
        // landed.
        for (var i = 0; i < 50 && peers.Pointer() != $"X={10 + transport.Length},Y=20"; i++) await Task.Delay(100);
        Assert.Equal($"X={10 + transport.Length},Y=20", peers.Pointer());
        // Closes by kind alone, without a session id; vnc-io then reports no connection.
        await backend.Call("remote-close", new { kind = "vnc" });
        Assert.False((await backend.Call("vnc-io")).GetProperty("connected").GetBoolean());
    }

    [Fact]
    public async Task WrongVncPasswordAndMissingProfileAreRefused()
    {
        var (backend, server) = await Pinned();
        using var _ = backend;
        // The SSH server has no VNC profile yet, so opening a desktop on it is refused.
        Assert.Contains("VNC-Verbindungsprofil", await backend.Fails("vnc-open", new { id = server }));
        var desk = await VncServer(backend, server, "direct", "wrongpw1");
        // With the wrong secret, the VncAuth login fails and the backend refuses to open the
        // desktop.
        Assert.Contains("Passwort prüfen", await backend.Fails("vnc-open", new { id = desk }));
    }

    [Fact]
    public async Task ChangedHostKeyIsRefused()
    {
        var (backend, server) = await Pinned();
        using var _ = backend;
        // Restarting sshd gives it a new host key, so the pin from Pinned no longer matches.
        lock (peers) peers.StartSsh();
        // Both the connection test and opening a terminal must refuse the mismatched key.
        Assert.Contains("Host key could not be verified", await backend.Fails("ssh-test", new { id = server }));
        Assert.Contains("Host key could not be verified", await backend.Fails("ssh-open", new { id = server }));
    }
}
