using System.Diagnostics;

namespace Organizer.Tests;

public class IdleLockTests
{
    [Fact]
    public void TickLocksAfterTheIdleMinutes()
    {
        using var backend = new BackendProcess(Path.Combine(Path.GetTempPath(), "organizer-tests", Guid.NewGuid().ToString("N")));
        backend.Call("unlock", new { password = Backend.Password, create = true });
        backend.Call("save-settings", new { settings = new { idleMinutes = 1 } });
        Thread.Sleep(3000);
        Assert.InRange(backend.Call("status").GetProperty("workspace").GetProperty("remainingSeconds").GetInt64(), 50, 58);
        // Activity starts the minute again.
        backend.Call("activity");
        Assert.InRange(backend.Call("status").GetProperty("workspace").GetProperty("remainingSeconds").GetInt64(), 57, 60);
        var started = Stopwatch.StartNew();
        backend.Wait(line => line.TryGetProperty("notification", out var n) && n.GetString() == "locked", 90);
        Assert.InRange(started.Elapsed.TotalSeconds, 55, 70);
        Assert.False(backend.Call("status").GetProperty("workspace").GetProperty("unlocked").GetBoolean());
    }
}

public class SystemLockTests
{
    [Fact]
    public void ScreenSaverOnTheSessionBusLocksAndRefusesUnlock()
    {
        using var bus = Process.Start(new ProcessStartInfo("dbus-daemon", ["--session", "--nofork", "--print-address"]) { RedirectStandardOutput = true, UseShellExecute = false })!;
        try
        {
            var address = bus.StandardOutput.ReadLine()!;
            using var backend = new BackendProcess(Path.Combine(Path.GetTempPath(), "organizer-tests", Guid.NewGuid().ToString("N")), new Dictionary<string, string> { ["DBUS_SESSION_BUS_ADDRESS"] = address });
            backend.Call("unlock", new { password = Backend.Password, create = true });
            for (var i = 0; i < 100 && !backend.Call("status").GetProperty("systemLock").GetProperty("sessionConnected").GetBoolean(); i++) Thread.Sleep(100);
            void ScreenSaver(bool active)
            {
                var send = new ProcessStartInfo("dbus-send", ["--session", "--type=signal", "/org/freedesktop/ScreenSaver", "org.freedesktop.ScreenSaver.ActiveChanged", $"boolean:{(active ? "true" : "false")}"]) { UseShellExecute = false };
                send.Environment["DBUS_SESSION_BUS_ADDRESS"] = address;
                using var process = Process.Start(send)!;
                process.WaitForExit();
            }
            ScreenSaver(true);
            backend.Wait(line => line.TryGetProperty("notification", out var n) && n.GetString() == "locked");
            for (var i = 0; i < 100 && !backend.Call("status").GetProperty("systemLock").GetProperty("desktopLocked").GetBoolean(); i++) Thread.Sleep(100);
            backend.Send("unlock", new { password = Backend.Password });
            Assert.Contains("Desktop ist gesperrt", backend.Wait(line => line.TryGetProperty("error", out _)).GetProperty("error").GetString());
            ScreenSaver(false);
            for (var i = 0; i < 100 && backend.Call("status").GetProperty("systemLock").GetProperty("desktopLocked").GetBoolean(); i++) Thread.Sleep(100);
            Assert.Equal("local", backend.Call("unlock", new { password = Backend.Password }).GetProperty("context").GetProperty("id").GetString());
        }
        finally { bus.Kill(); }
    }
}
