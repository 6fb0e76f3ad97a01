/*
 * Runs a one-time update from version 1.1.1 when the process is started with no arguments under a
 * recognised updater file name. Run first finds exactly one open 1.1.1 app in the current session,
 * then uses WMI to find its backend child process and reads that backend's workspace from its
 * command line. After the user confirms, Run passes the workspace through environment variables
 * and hands Updates.InstallTransition a callback that closes the app and waits for both processes
 * to exit. Every failure reaches the user as an error dialog and exit code 1.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Organizer;

[SupportedOSPlatform("windows")]
internal static class LegacyUpdateLauncher
{
    private const string Title = "IT-Organizer Pro – Update auf 1.1.2";
    private const string SourceVersion = "1.1.1";

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the name matches either exactly or as the prefix
    /// followed by " (N)" with N an unsigned integer. For "IT-Organizer-Update-1.1.2 (3)" the
    /// prefix has 25 characters, so the slice starts at 27 and has length 29 - 25 - 3 = 1, which is
    /// "3".
    /// </summary>
    public static bool IsRequested(string[] args)
    {
        if (args.Length != 0) return false;
        var executable = Path.GetFileNameWithoutExtension(Environment.ProcessPath);
        return executable != null
            && (executable.Equals("IT-Organizer-Update-1.1.2", StringComparison.OrdinalIgnoreCase)
            || executable.StartsWith("IT-Organizer-Update-1.1.2 (", StringComparison.OrdinalIgnoreCase)
            && executable.EndsWith(')')
            && uint.TryParse(executable.AsSpan("IT-Organizer-Update-1.1.2".Length + 2,
                executable.Length - "IT-Organizer-Update-1.1.2".Length - 3), out _));
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "MessageBoxW", ExactSpelling = true)]
    private static extern int MessageBoxW(nint window, string text, string title, uint flags);

    /// <summary>
    /// 0x10000 is MB_SETFOREGROUND, so every dialog comes to the front.
    /// </summary>
    private static int Dialog(string text, uint flags) => MessageBoxW(0, text, Title, flags | 0x10000);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "CommandLineToArgvW", ExactSpelling = true)]
    private static extern nint CommandLineToArgvW(string commandLine, out int count);

    [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
    private static extern nint LocalFree(nint allocated);

    /// <summary>
    /// Returns a match only when exactly one qualifying process exists, and the caller then owns
    /// and disposes it. Null means zero or several matches, and all other process objects are
    /// disposed here.
    /// </summary>
    private static System.Diagnostics.Process? FindOpenApp()
    {
        using var current = System.Diagnostics.Process.GetCurrentProcess();
        var matches = new List<System.Diagnostics.Process>();
        foreach (var process in System.Diagnostics.Process.GetProcessesByName("IT-Organizer-Pro"))
        {
            try
            {
                // Reading MainModule of a process owned by another user or already exited throws,
                // so such a process is skipped rather than failing the search.
                if (process.SessionId == current.SessionId
                    && process.MainModule?.FileVersionInfo is { ProductName: "IT-Organizer Pro" } appInfo
                    && appInfo.ProductVersion == SourceVersion)
                {
                    matches.Add(process);
                    continue;
                }
            }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
                or InvalidOperationException)
            {
            }
            process.Dispose();
        }
        if (matches.Count == 1) return matches[0];
        foreach (var process in matches) process.Dispose();
        return null;
    }

    /// <summary>
    /// Element 0 is the executable, so a count of 1 means the backend got no arguments and null is
    /// returned. Any other form except exactly "--data-dir &lt;existing absolute dir&gt;" is
    /// treated as ambiguous and throws.
    /// </summary>
    private static string? WorkspaceFromCommandLine(string commandLine)
    {
        var arguments = CommandLineToArgvW(commandLine, out var count);
        if (arguments == 0) throw new IOException("Windows konnte den Arbeitsbereich der laufenden App nicht ermitteln.");
        try
        {
            if (count == 1) return null;
            if (count == 3 && Argument(1) == "--data-dir"
                && Argument(2) is { Length: > 0 } dataDir
                && Path.IsPathFullyQualified(dataDir) && Directory.Exists(dataDir))
                return dataDir;
            throw new IOException("Der Arbeitsbereich der laufenden App konnte nicht eindeutig zugeordnet werden.");
        }
        finally
        {
            // The argument array belongs to the caller and must be freed with LocalFree. Argument
            // reads from it, so every read stays inside the try.
            LocalFree(arguments);
        }

        string? Argument(int index)
            => Marshal.PtrToStringUni(Marshal.ReadIntPtr(arguments, index * IntPtr.Size));
    }

    /// <summary>
    /// Accepts only children of the frontend whose executable is Organizer.Backend.exe in the
    /// frontend's own folder.
    /// </summary>
    private static (System.Diagnostics.Process Process, string DataDir) LocateBackend(
        System.Diagnostics.Process frontend, string frontendPath)
    {
        var locatorType = Type.GetTypeFromProgID("WbemScripting.SWbemLocator", true)!;
        dynamic locator = Activator.CreateInstance(locatorType)!;
        dynamic services = locator.ConnectServer(".", @"root\cimv2");
        var expectedBackend = Path.Combine(Path.GetDirectoryName(frontendPath)!, "Organizer.Backend.exe");
        var query = "SELECT ProcessId, ExecutablePath, CommandLine FROM Win32_Process"
            + $" WHERE ParentProcessId={frontend.Id} AND Name='Organizer.Backend.exe'";
        foreach (dynamic candidate in (System.Collections.IEnumerable)services.ExecQuery(query))
        {
            var executable = (string)candidate.Properties_.Item("ExecutablePath").Value;
            var commandLine = (string)candidate.Properties_.Item("CommandLine").Value;
            if (!string.Equals(executable, expectedBackend, StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrEmpty(commandLine)) continue;
            var dataDir = WorkspaceFromCommandLine(commandLine)!;
            var process = System.Diagnostics.Process.GetProcessById(
                Convert.ToInt32(candidate.Properties_.Item("ProcessId").Value));
            // The id from the WMI query may no longer name the same process when it is opened, so
            // the module path is checked again on the opened process.
            if (string.Equals(process.MainModule?.FileName, expectedBackend, StringComparison.OrdinalIgnoreCase))
                return (process, dataDir);
            process.Dispose();
        }
        throw new IOException("Das Backend der laufenden Version 1.1.1 wurde nicht gefunden. Bitte die App erneut öffnen.");
    }

    public static async Task<int> Run()
    {
        try
        {
            System.Diagnostics.Process frontend;
            // Retries while zero or several instances are open. MessageBox result 4 is Retry, and
            // Cancel ends quietly with 0.
            while ((frontend = FindOpenApp()!) is null)
            {
                if (Dialog("Bitte öffne genau eine Instanz von IT-Organizer Pro 1.1.1. Klicke anschließend auf Wiederholen.",
                    0x00000035) != 4) return 0;
            }
            using (frontend)
            {
                var frontendPath = frontend.MainModule!.FileName;
                var (backend, dataDir) = LocateBackend(frontend, frontendPath);
                using (backend)
                {
                    var answer = Dialog("Version 1.1.2 von callevik-dev.de laden, prüfen und installieren?\n\n"
                        + frontendPath + "\n\nDie App wird geschlossen und mit demselben Arbeitsbereich neu gestartet. "
                        + "Speichere vorher offene Änderungen.", 0x00000004 | 0x00000020 | 0x00000100);
                    // 6 is the Yes result. The default button is the second one (No), so Enter
                    // alone does not start the update.
                    if (answer != 6) return 0;
                    // A null workspace from a backend started without arguments deletes
                    // ITOP_DATA_DIR instead of setting it.
                    Environment.SetEnvironmentVariable("ITOP_DATA_DIR", dataDir);
                    Environment.SetEnvironmentVariable("ITOP_BACKEND", null);
                    Console.WriteLine("IT-Organizer Pro 1.1.2 wird heruntergeladen und geprüft. Dieses Fenster bitte geöffnet lassen.");
                    await Updates.InstallTransition(frontendPath, async () =>
                    {
                        // CloseMainWindow only posts a close request, and it returns false when
                        // the app has no main window to receive it.
                        if (!frontend.HasExited && !frontend.CloseMainWindow())
                            throw new IOException("Die App konnte nicht geordnet geschlossen werden. Bitte offene Dialoge schließen und erneut versuchen.");
                        // Both the frontend and its backend must exit within a shared 60-second
                        // limit. On timeout the cancellation becomes an IOException, so the outer
                        // handler reports it.
                        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                        try
                        {
                            await Task.WhenAll(frontend.WaitForExitAsync(timeout.Token),
                                backend.WaitForExitAsync(timeout.Token));
                        }
                        catch (OperationCanceledException)
                        {
                            throw new IOException("Die laufende App hat sich nicht rechtzeitig geschlossen.");
                        }
                    });
                }
            }
            return 0;
        }
        catch (Exception exception)
        {
            // Any error from the search, WMI, the install or the close callback ends up here and
            // returns 1. Declining returns 0.
            Dialog("Update abgebrochen.\n\n" + exception.Message, 0x00000010);
            return 1;
        }
    }
}
