/*
 * Tracks whether the desktop session is locked or the machine is sleeping, and calls
 * workspace.Lock when either begins or when a working watcher drops, while Unlock is refused
 * during either state. Start picks a source per platform: on Linux two dbus-monitor child
 * processes are read line by line, on macOS a helper process beside the executable prints one word
 * per line, and on Windows a window created on a pool thread receives session and power messages.
 * Every source ends in SessionChanged and PowerChanged, which share the transition lock with
 * Unlock. The flags are volatile because watcher threads write them while callers read them;
 * Dispose cancels the shared token, kills child processes and waits for the platform watcher.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Organizer;

public sealed class SystemLock : IDisposable
{
    private Workspace workspace;
    /// <summary>
    /// Cancelled only by Dispose; it ends every watcher loop, pending read and retry delay.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Running dbus-monitor processes, guarded by locking the list itself so Dispose can kill them
    /// from another thread.
    /// </summary>
    private readonly List<Process> children = [];
    /// <summary>
    /// Serializes the flag updates with the workspace calls in Unlock, SessionChanged and
    /// PowerChanged, so a lock event cannot slip between Unlock's check and workspace.Unlock.
    /// </summary>
    private readonly object transition = new();
    /// <summary>
    /// Completed once, by the first PlatformReady or the first ended Windows or macOS attempt;
    /// later TrySetResult calls do nothing.
    /// </summary>
    private readonly TaskCompletionSource firstPlatformStatus = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task? platformWatcher;
    private volatile bool sessionConnected;
    private volatile bool systemConnected;
    /// <summary>
    /// True from Start until the Windows or macOS watcher is ready or fails; on Linux it stays
    /// false, so Unlock never waits there.
    /// </summary>
    private volatile bool platformStarting;
    private volatile bool desktopLocked;
    private volatile bool suspended;

    public SystemLock(Workspace workspace)
    {
        this.workspace = workspace;
    }

    /// <summary>
    /// supported reflects only the operating system, not whether any watcher is actually connected.
    /// </summary>
    public object Status() => new
    {
        supported = OperatingSystem.IsLinux() || OperatingSystem.IsWindows() || OperatingSystem.IsMacOS(),
        sessionConnected,
        systemConnected,
        desktopLocked
    };

    public void Unlock(string password, bool create)
    {
        // Gives a starting platform watcher up to two seconds to report the current lock state
        // before unlocking; on timeout the caller has to retry.
        if (platformStarting && !firstPlatformStatus.Task.Wait(TimeSpan.FromSeconds(2)))
        {
            throw new InvalidOperationException("Der Sperrstatus der Sitzung wird ermittelt. Bitte erneut entsperren.");
        }
        lock (transition)
        {
            if (desktopLocked || suspended)
            {
                throw new InvalidOperationException("Desktop ist gesperrt. Zuerst die Sitzung entsperren.");
            }
            workspace.Unlock(password, create);
        }
    }

    internal void SessionChanged(bool locked)
    {
        lock (transition)
        {
            desktopLocked = locked;
            // Only entering the locked state calls workspace.Lock; leaving it just clears the
            // flag, and the workspace stays locked until Unlock is called.
            if (locked) workspace.Lock();
        }
    }

    internal void PowerChanged(bool sleeping)
    {
        lock (transition)
        {
            suspended = sleeping;
            if (sleeping) workspace.Lock();
        }
    }

    public void Start()
    {
        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
        {
            // Set before the task starts so an Unlock racing with startup already waits.
            platformStarting = true;
            platformWatcher = Task.Run(WatchPlatform);
            return;
        }
        // Without a session bus address no watcher runs on Linux, so both connected flags stay
        // false.
        if (!OperatingSystem.IsLinux() || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS"))) return;
        // The session watcher feeds SessionChanged from screensaver ActiveChanged; the system
        // watcher feeds PowerChanged from PrepareForSleep. The returned tasks are discarded and
        // run until stop is cancelled.
        _ = Watch("--session", [
            "type='signal',interface='org.freedesktop.ScreenSaver',member='ActiveChanged'",
            "type='signal',interface='org.gnome.ScreenSaver',member='ActiveChanged'"
        ], true);
        _ = Watch("--system", [
            "type='signal',interface='org.freedesktop.login1.Manager',member='PrepareForSleep'",
            "type='signal',interface='org.freedesktop.login1.Session',member='Lock'"
        ], false);
    }

    /// <summary>
    /// Each pass starts one dbus-monitor, reads it until it ends, cleans up, and waits five seconds
    /// before starting another.
    /// </summary>
    private async Task Watch(string bus, string[] rules, bool session)
    {
        while (!stop.IsCancellationRequested)
        {
            Process? process = null;
            try
            {
                var info = new ProcessStartInfo("/usr/bin/dbus-monitor")
                {
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    UseShellExecute = false, CreateNoWindow = true
                };
                info.ArgumentList.Add(bus);
                foreach (var rule in rules) info.ArgumentList.Add(rule);
                process = Process.Start(info) ?? throw new IOException("D-Bus-Monitor fehlt.");
                lock (children) children.Add(process);
                // Standard error is drained in the background so a full pipe cannot block the
                // child.
                _ = process.StandardError.ReadToEndAsync(stop.Token);
                bool awaitingBoolean = false;
                while (await process.StandardOutput.ReadLineAsync(stop.Token) is { } line)
                {
                    // Any output line marks the bus connected; finally clears the flag again.
                    if (session) sessionConnected = true; else systemConnected = true;
                    if (line.StartsWith("signal "))
                    {
                        // dbus-monitor prints a header starting with "signal " and then argument
                        // lines; awaitingBoolean remembers whether the header belongs to a signal
                        // whose boolean argument is wanted, e.g. a PrepareForSleep header followed
                        // by "   boolean true" gives PowerChanged(true).
                        awaitingBoolean = line.Contains("member=ActiveChanged") || line.Contains("member=PrepareForSleep");
                        // The login1 Session Lock signal has no argument; it locks the workspace
                        // directly without setting desktopLocked.
                        if (line.Contains("member=Lock") && line.Contains("interface=org.freedesktop.login1.Session")) workspace.Lock();
                        continue;
                    }
                    if (!awaitingBoolean || !line.Trim().StartsWith("boolean ")) continue;
                    // Any boolean text other than exactly "boolean true" counts as false.
                    var value = line.Trim() == "boolean true";
                    if (session) SessionChanged(value); else PowerChanged(value);
                    // Only the first boolean after a header is used.
                    awaitingBoolean = false;
                }
            }
            catch (Exception) when (!stop.IsCancellationRequested)
            {
                // Systembus oder Bildschirmschoner fehlt; Entsperren bleibt moeglich.
            }
            finally
            {
                // Captured before clearing, so a watcher that had produced output and then ended
                // locks the workspace, while one that never printed anything only retries.
                var wasConnected = session ? sessionConnected : systemConnected;
                if (session) sessionConnected = false; else systemConnected = false;
                if (process is not null)
                {
                    lock (children) children.Remove(process);
                    // Kill(true) also ends the process's descendants.
                    if (!process.HasExited) process.Kill(true);
                    process.Dispose();
                }
                // Skipped during Dispose, where cancellation ends the watchers on purpose.
                if (!stop.IsCancellationRequested && wasConnected) workspace.Lock();
            }
            try { await Task.Delay(5000, stop.Token); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Repeats the Windows or macOS watcher until stop is cancelled; exception types other than
    /// those listed escape the loop and fault platformWatcher, which Dispose then rethrows.
    /// </summary>
    private async Task WatchPlatform()
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                if (OperatingSystem.IsWindows()) WatchWindowsSession();
                else await WatchMacSession();
            }
            catch (Exception exception) when (exception is IOException or Win32Exception or DllNotFoundException or EntryPointNotFoundException or OperationCanceledException)
            {
                // Der Folgenversuch raeumt alle Beobachter auf. Entsperren bleibt manuell moeglich.
            }
            finally
            {
                // Both flags are only true after PlatformReady, so a watcher that had become ready
                // locks the workspace when it ends, unless disposing.
                if (sessionConnected || systemConnected) { if (!stop.IsCancellationRequested) workspace.Lock(); }
                sessionConnected = systemConnected = platformStarting = false;
                // Completed even on failure, so Unlock stops waiting after a failed first attempt.
                firstPlatformStatus.TrySetResult();
            }
            if (!stop.IsCancellationRequested)
            {
                try { await Task.Delay(5000, stop.Token); } catch (OperationCanceledException) { break; }
            }
        }
    }

    private void PlatformReady()
    {
        (sessionConnected, systemConnected, platformStarting) = (true, true, false);
        firstPlatformStatus.TrySetResult();
    }

    public void Dispose()
    {
        // Cancelling first makes the watchers' finally blocks skip workspace.Lock and stops their
        // retry loops.
        stop.Cancel();
        lock (children)
            foreach (var child in children)
            {
                // The exception is caught so one child that can no longer be queried does not stop
                // the others from being killed.
                try { if (!child.HasExited) child.Kill(true); }
                catch (InvalidOperationException) { }
            }
        // Blocks until the platform loop ends; the Linux Watch tasks are not awaited.
        platformWatcher?.GetAwaiter().GetResult();
    }

    private async Task WatchMacSession()
    {
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "itop-session-watch"))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true,
            RedirectStandardError = true
        };
        using var observer = Process.Start(info) ?? throw new IOException("Sitzungsüberwachung konnte nicht starten.");
        try
        {
            // Standard error is drained so the helper cannot block on a full pipe.
            _ = observer.StandardError.ReadToEndAsync(stop.Token);
            while (await observer.StandardOutput.ReadLineAsync(stop.Token) is { } line)
            {
                switch (line)
                {
                    // Lines other than these five words are ignored.
                    case "locked": SessionChanged(true); break;
                    case "unlocked": SessionChanged(false); break;
                    case "sleep": PowerChanged(true); break;
                    case "wake": PowerChanged(false); break;
                    case "ready": PlatformReady(); break;
                }
            }
        }
        finally
        {
            // Input is closed before any kill, and the exit is awaited before the using disposes
            // the process.
            observer.StandardInput.Close();
            try { if (!observer.HasExited) observer.Kill(); } catch (InvalidOperationException) { }
            await observer.WaitForExitAsync();
        }
    }

    private void WatchWindowsSession()
    {
        // Runs synchronously on the Task.Run thread and blocks in its message loop there; the
        // window must be created and pumped on this same thread.
        var instance = Win32.GetModuleHandleW(null);
        // A fresh class name per attempt keeps a retry from colliding with an earlier
        // registration.
        var name = "ITOrganizerSessionMonitor-" + Guid.NewGuid().ToString("N");
        // The delegate is kept in a local and held by GC.KeepAlive until cleanup, because native
        // code calls it through the pointer marshalled from the class struct.
        Win32.WindowProc procedure = (window, message, reason, parameter) =>
            ProcessWindowMessage(window, message, reason, parameter);
        var cls = new Win32.WindowClass { Instance = instance, Name = name, Procedure = procedure };
        if (Win32.RegisterClassW(ref cls) == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        nint window = 0, suspend = 0;
        bool registered = false;
        try
        {
            window = Win32.CreateWindowExW(0, name, "", 0, 0, 0, 0, 0, 0, 0, instance, 0);
            if (window == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            // Both registrations must succeed; otherwise the throw leads to finally, which undoes
            // only the steps that the guards show were completed.
            registered = Win32.WTSRegisterSessionNotification(window, 0);
            suspend = Win32.RegisterSuspendResumeNotification(window, 0);
            if (!registered || suspend == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            // Seeds the state before reporting ready: the queried lock state if it is known, and
            // not suspended.
            if (Win32.SessionLocked() is { } current) SessionChanged(current);
            PowerChanged(false);
            PlatformReady();
            uint thread = Win32.GetCurrentThreadId();
            // On cancellation a message is posted to this thread; the loop ends once GetMessageW
            // returns zero or less.
            using var stopRegistration = stop.Token.Register(() =>
                Win32.PostThreadMessageW(thread, 0x0012, 0, 0));
            while (Win32.GetMessageW(out var message, 0, 0, 0) > 0) Win32.DispatchMessageW(ref message);
        }
        finally
        {
            if (suspend != 0) Win32.UnregisterSuspendResumeNotification(suspend);
            if (registered) Win32.WTSUnRegisterSessionNotification(window);
            if (window != 0) Win32.DestroyWindow(window);
            Win32.UnregisterClassW(name, instance);
            GC.KeepAlive(procedure);
        }
    }

    private nint ProcessWindowMessage(nint window, uint message, nuint reason, nint parameter)
    {
        // Session-change reasons 0x2, 0x4 and 0x7 lock and 0x8 unlocks; 0x1 and 0x3 re-query
        // SessionLocked and change nothing when it returns null; other reasons are ignored.
        if (message == 0x02B1)
        {
            if (reason == 0x2 || reason == 0x4 || reason == 0x7) SessionChanged(true);
            else if (reason == 0x8) SessionChanged(false);
            else if (reason == 0x1 || reason == 0x3) { if (Win32.SessionLocked() is { } locked) SessionChanged(locked); }
        }
        else if (message == 0x0218)
        {
            // Power reason 0x4 suspends and 0x6, 0x7 and 0x12 resume; power messages return 1
            // without reaching DefWindowProcW.
            if (reason == 0x4) PowerChanged(true);
            else if (reason == 0x6 || reason == 0x7 || reason == 0x12) PowerChanged(false);
            return 1;
        }
        return Win32.DefWindowProcW(window, message, reason, parameter);
    }

    // Verwaltet genau die benoetigten Win32-Symbole und deren C-ABI.
    private static class Win32
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct WindowClass
        {
            /// <summary>
            /// Field order and types must match the native class structure; Procedure is marshalled
            /// as a function pointer.
            /// </summary>
            public uint Style; public WindowProc Procedure; public int ClassBytes; public int WindowBytes;
            public nint Instance; public nint Icon, Cursor, Background, MenuName; public string Name;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct Message
        {
            /// <summary>
            /// Layout must match the native message structure that GetMessageW fills.
            /// </summary>
            public nint Window; public uint Id; public nuint WParam; public nint LParam;
            public uint Time; public int X, Y; public uint Private;
        }

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate nint WindowProc(nint window, uint message, nuint reason, nint parameter);

        [DllImport("kernel32", CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint = "GetModuleHandleW")]
        internal static extern nint GetModuleHandleW(string? module);
        [DllImport("kernel32", EntryPoint = "GetCurrentThreadId")] internal static extern uint GetCurrentThreadId();
        [DllImport("user32", ExactSpelling = true, SetLastError = true, EntryPoint = "RegisterClassW")]
        internal static extern ushort RegisterClassW(ref WindowClass cls);
        [DllImport("user32", CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint = "UnregisterClassW")]
        internal static extern bool UnregisterClassW(string name, nint instance);
        [DllImport("user32", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true, EntryPoint = "CreateWindowExW")]
        internal static extern nint CreateWindowExW(uint ex, string cls, string title, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint parameter);
        [DllImport("user32", EntryPoint = "DestroyWindow")] internal static extern bool DestroyWindow(nint window);
        [DllImport("user32", EntryPoint = "DefWindowProcW", ExactSpelling = true)] internal static extern nint DefWindowProcW(nint window, uint msg, nuint w, nint l);
        [DllImport("user32", EntryPoint = "GetMessageW", ExactSpelling = true)] internal static extern int GetMessageW(out Message msg, nint window, uint min, uint max);
        [DllImport("user32", EntryPoint = "DispatchMessageW", ExactSpelling = true)] internal static extern nint DispatchMessageW(ref Message msg);
        [DllImport("user32", EntryPoint = "PostThreadMessageW", ExactSpelling = true)] internal static extern bool PostThreadMessageW(uint thread, uint msg, nuint w, nint l);
        [DllImport("user32", SetLastError = true, EntryPoint = "RegisterSuspendResumeNotification")]
        internal static extern nint RegisterSuspendResumeNotification(nint window, uint flags);
        [DllImport("user32", EntryPoint = "UnregisterSuspendResumeNotification")] internal static extern bool UnregisterSuspendResumeNotification(nint token);
        [DllImport("wtsapi32", SetLastError = true, EntryPoint = "WTSRegisterSessionNotification")]
        internal static extern bool WTSRegisterSessionNotification(nint window, uint flags);
        [DllImport("wtsapi32", EntryPoint = "WTSUnRegisterSessionNotification")] internal static extern bool WTSUnRegisterSessionNotification(nint window);
        [DllImport("wtsapi32", ExactSpelling = true, EntryPoint = "WTSQuerySessionInformationW")]
        private static extern bool WTSQuerySessionInformationW(nint server, int session, int infoClass, out nint buffer, out uint length);
        [DllImport("wtsapi32", EntryPoint = "WTSFreeMemory")] private static extern void WTSFreeMemory(nint buffer);

        /// <summary>
        /// Returns null whenever the answer is unclear: a failed query, fewer than 20 bytes, or a
        /// first int other than 1. A 4 at offset 12 means locked; otherwise 0 at offset 16 gives
        /// true, 1 gives false, and anything else null.
        /// </summary>
        internal static bool? SessionLocked()
        {
            // The early return comes before the try, so WTSFreeMemory runs only for a query that
            // succeeded.
            if (!WTSQuerySessionInformationW(0, -1, 25, out var buffer, out var length)) return null;
            try
            {
                if (length < 20 || Marshal.ReadInt32(buffer) != 1) return null;
                if (Marshal.ReadInt32(buffer, 12) == 4) return true;
                return Marshal.ReadInt32(buffer, 16) switch
                {
                    0 => true,
                    1 => false,
                    _ => null
                };
            }
            finally { WTSFreeMemory(buffer); }
        }
    }
}
