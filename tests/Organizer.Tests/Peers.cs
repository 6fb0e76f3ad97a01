/*
 * Starts an sshd and an Xvnc desktop on loopback ports for the remote tests, as one instance
 * shared through the "peers" xUnit collection. Field initializers pick the ports, the display
 * number and a fresh temporary folder. The constructor then writes sshd_config and the VNC
 * password file into that folder, starts both servers and blocks until each accepts TCP
 * connections. StartSsh can be called again later to restart sshd under a new host key, and
 * Dispose stops both processes and deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Organizer.Tests;

/// <summary>
/// Every class marked [Collection("peers")] receives this single Peers instance instead of one per
/// class.
/// </summary>
[CollectionDefinition("peers")]
public class PeersCollection : ICollectionFixture<Peers>;

/// <summary>
/// Debian's sshd and TigerVNC's Xvnc on free loopback ports, shared by the tests that need them.
/// </summary>
public sealed class Peers : IDisposable
{
    public const string VncPassword = "vncpass1";
    /// <summary>
    /// A new GUID per instance keeps host keys, config and authorized keys apart from any other
    /// run.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "organizer-peers", Guid.NewGuid().ToString("N"));
    public readonly int SshPort = FreePort();
    public readonly int VncPort = FreePort();
    /// <summary>
    /// Takes the first display from 40 to 89 that has no X lock file; First throws if all fifty are
    /// taken.
    /// </summary>
    public readonly int Display = Enumerable.Range(40, 50).First(n => !File.Exists($"/tmp/.X{n}-lock"));
    public string AuthorizedKeys => Path.Combine(Folder, "authorized_keys");
    private Process? sshd;
    private readonly Process xvnc;

    public Peers()
    {
        Directory.CreateDirectory(Folder);
        Directory.CreateDirectory("/run/sshd");
        // Starts empty; RemoteTests appends each generated public key to it under a lock on this
        // instance.
        File.WriteAllText(AuthorizedKeys, "");
        File.WriteAllText(Path.Combine(Folder, "sshd_config"), $"""
            Port {SshPort}
            ListenAddress 127.0.0.1
            ListenAddress 127.0.0.2
            HostKey {Folder}/host_key
            PidFile {Folder}/sshd.pid
            AuthorizedKeysFile {AuthorizedKeys}
            StrictModes no
            UsePAM no
            PasswordAuthentication no
            KbdInteractiveAuthentication no
            PermitRootLogin prohibit-password
            AllowTcpForwarding yes
            """);
        StartSsh();
        Run("sh", "-c", $"printf '%s\\n' '{VncPassword}' | vncpasswd -f > '{Folder}/vncpasswd'");
        xvnc = Process.Start(new ProcessStartInfo("Xvnc", [$":{Display}", "-rfbport", VncPort.ToString(), "-interface", "127.0.0.1", "-SecurityTypes", "VncAuth", "-PasswordFile", $"{Folder}/vncpasswd", "-geometry", "64x48", "-depth", "24"]) { RedirectStandardError = true, UseShellExecute = false })!;
        // Drains stderr in the background so a full pipe cannot stall the server.
        _ = xvnc.StandardError.ReadToEndAsync();
        WaitFor(VncPort);
    }

    /// <summary>Starts sshd with a new host key, so a pinned fingerprint no longer fits.</summary>
    public void StartSsh()
    {
        // Stops the previous sshd and waits for it, so the port is free before the new one binds
        // it.
        if (sshd is not null) { sshd.Kill(); sshd.WaitForExit(); }
        File.Delete(Path.Combine(Folder, "host_key"));
        // -N "" gives the host key no passphrase, so sshd can load it unattended.
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", Path.Combine(Folder, "host_key"));
        sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", ["-D", "-e", "-f", Path.Combine(Folder, "sshd_config")]) { RedirectStandardError = true, UseShellExecute = false })!;
        _ = sshd.StandardError.ReadToEndAsync();
        WaitFor(SshPort);
    }

    /// <summary>The pointer position on the VNC desktop, as X itself reports it.</summary>
    public string Pointer()
    {
        var info = new ProcessStartInfo("xdotool", ["getmouselocation", "--shell"]) { RedirectStandardOutput = true, UseShellExecute = false };
        info.Environment["DISPLAY"] = $":{Display}";
        using var process = Process.Start(info)!;
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Keeps only the lines starting with X or Y, giving for example "X=13,Y=20", the form
        // RemoteTests compares against.
        return string.Join(",", text.Split('\n').Where(line => line.StartsWith('X') || line.StartsWith('Y')));
    }

    static void Run(string file, params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false })!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    public static int FreePort()
    {
        // Port 0 lets the OS choose a free port; disposing the listener on return releases it for
        // the server started later.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    static void WaitFor(int port)
    {
        // Makes up to 100 attempts 100 ms apart, about ten seconds, before failing.
        for (var i = 0; i < 100; i++)
        {
            try { using var client = new TcpClient(); client.Connect(IPAddress.Loopback, port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        Assert.Fail("No server on port " + port);
    }

    public void Dispose()
    {
        // Xvnc ends on TERM and removes its display lock.
        Process.Start("kill", ["-TERM", xvnc.Id.ToString()])!.WaitForExit();
        // The property pattern also skips a null sshd; a process still running after five seconds
        // of grace is killed.
        foreach (var process in new[] { sshd, xvnc })
            if (process is { HasExited: false } && !process.WaitForExit(5000)) { process.Kill(); process.WaitForExit(); }
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
