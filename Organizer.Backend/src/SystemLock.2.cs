/*
 * Watches D-Bus screensaver, login and sleep signals on Linux by running dbus-monitor child
 * processes, and locks the workspace when they report a lock. Start launches one background watch
 * loop per bus, and each loop restarts its monitor five seconds after it ends. The loops share the
 * volatile connection and desktop-locked flags that Status reports and RequireUnlockedDesktop
 * checks. Dispose cancels the shared token and kills any monitors still listed in children.
 */
using System.Diagnostics;

namespace Organizer;

public sealed class SystemLock : IDisposable
{
    private readonly Workspace workspace;
    private readonly CancellationTokenSource stop = new();
    private readonly List<Process> children = [];
    /// <summary>
    /// Set by the first output line from the matching monitor and cleared when it ends; volatile
    /// because the watch loops write these while Status and RequireUnlockedDesktop read them.
    /// </summary>
    private volatile bool sessionConnected;
    private volatile bool systemConnected;
    /// <summary>
    /// Only the session bus ActiveChanged boolean updates this; system sleep and login1 Lock
    /// signals lock the workspace but leave this flag unchanged.
    /// </summary>
    private volatile bool desktopLocked;

    public SystemLock(Workspace workspace) { this.workspace = workspace; }
    public object Status() => new { lockCommand = OperatingSystem.IsLinux(), sessionConnected, systemConnected, desktopLocked };
    public void RequireUnlockedDesktop()
    {
        if (desktopLocked) throw new InvalidOperationException("Desktop ist gesperrt. Zuerst die Sitzung entsperren.");
    }

    public void Start()
    {
        // Without Linux or a session bus address no monitor is started, so both connected flags
        // stay false and desktopLocked never becomes true.
        if (!OperatingSystem.IsLinux() || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS"))) return;
        _ = Watch("--session",
            ["type='signal',interface='org.freedesktop.ScreenSaver',member='ActiveChanged'",
             "type='signal',interface='org.gnome.ScreenSaver',member='ActiveChanged'"], session: true);
        _ = Watch("--system",
            ["type='signal',interface='org.freedesktop.login1.Manager',member='PrepareForSleep'",
             "type='signal',interface='org.freedesktop.login1.Session',member='Lock'"], session: false);
    }

    private async Task Watch(string bus, string[] rules, bool session)
    {
        while (!stop.IsCancellationRequested)
        {
            Process? process = null;
            try
            {
                ProcessStartInfo start = new("/usr/bin/dbus-monitor")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                start.ArgumentList.Add(bus);
                foreach (string rule in rules) start.ArgumentList.Add(rule);
                process = Process.Start(start) ?? throw new IOException("D-Bus-Monitor fehlt.");
                lock (children) children.Add(process);
                // Standard error is drained in the background so a full pipe cannot stall the
                // monitor; its content is ignored.
                _ = process.StandardError.ReadToEndAsync(stop.Token);
                // dbus-monitor prints a signal header line followed by its argument lines; this
                // remembers whether the last header was one whose boolean argument carries the
                // state.
                bool awaitingBoolean = false;
                while (await process.StandardOutput.ReadLineAsync(stop.Token) is { } line)
                {
                    if (session) sessionConnected = true; else systemConnected = true;
                    if (line.StartsWith("signal "))
                    {
                        awaitingBoolean = line.Contains("member=ActiveChanged") || line.Contains("member=PrepareForSleep");
                        if (line.Contains("member=Lock") && line.Contains("interface=org.freedesktop.login1.Session")) workspace.Lock();
                    }
                    else if (awaitingBoolean && line.Trim().StartsWith("boolean "))
                    {
                        // Any boolean other than exactly true counts as unlocked; for
                        // PrepareForSleep, true means the system is about to sleep, which also
                        // locks the workspace.
                        bool locked = line.Trim() == "boolean true";
                        if (session) desktopLocked = locked;
                        if (locked) workspace.Lock();
                        awaitingBoolean = false;
                    }
                }
            }
            catch (Exception) when (!stop.IsCancellationRequested) { }
            finally
            {
                // A monitor that had produced output and then ended while not stopping locks the
                // workspace, so losing the signal source ends in the locked state; one that never
                // connected just retries.
                bool connected = session ? sessionConnected : systemConnected;
                if (session) sessionConnected = false; else systemConnected = false;
                if (process != null)
                {
                    lock (children) children.Remove(process);
                    if (!process.HasExited) process.Kill(entireProcessTree: true);
                    process.Dispose();
                }
                if (!stop.IsCancellationRequested && connected) workspace.Lock();
            }
            // Restart delay; cancellation during it ends the loop. Exceptions raised after stop is
            // cancelled are not swallowed by the catch above and also leave the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(5), stop.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    public void Dispose()
    {
        // Cancelling first stops the loops from restarting monitors; the kill pass covers
        // processes still listed and ignores ones that are already gone.
        stop.Cancel();
        lock (children)
            foreach (var process in children)
                try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
    }
}
