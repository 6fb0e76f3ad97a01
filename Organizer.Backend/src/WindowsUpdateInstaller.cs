/*
 * Installs a downloaded Windows release in three processes. The running backend copies its own
 * executable to a per-user folder and starts that copy as a helper, talking to it over redirected
 * stdin and stdout: a JSON request, then READY, then INSTALL or CANCEL. The helper waits for the
 * front end and the backend to exit, then drives Install. Install uses WindowsUpdatePackage to
 * take a lock file, unpack and check every archive member into a stage folder, and swap the files
 * into place. It then launches the new front end and waits for a named event as proof of startup.
 * Any failure restores the old files in reverse order.
 */
using System.Security.Cryptography;
using System.Globalization;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;

namespace Organizer;

internal static class WindowsUpdateInstaller
{
    /// <summary>
    /// Expected file name of the front end; CheckVersion and CheckPair compare it ordinally and
    /// ignore case.
    /// </summary>
    internal const string Frontend = "IT-Organizer-Pro.exe";
    private const string Backend = "Organizer.Backend.exe";
    private const string HealthVariable = "ITOP_UPDATE_STARTUP";
    /// <summary>
    /// Limit for three waits: the INSTALL reply, both old processes exiting, and the startup signal
    /// from the new front end.
    /// </summary>
    private static readonly TimeSpan ExitTimeout = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Sent as one JSON line from StartWorker to RunWorker; the two process ids let the helper
    /// verify and wait on the exact processes that asked for the update.
    /// </summary>
    private sealed record Request(int FrontendPid, int BackendPid, string Version, string Hash);

    /// <summary>
    /// Throws unless the path names the front end executable and its version resource reports the
    /// expected product name and exactly the given product version.
    /// </summary>
    internal static void CheckVersion(string frontend, string version)
    {
        CryptoStore.SafePath(frontend);
        if (!Path.GetFileName(frontend).Equals(Frontend, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Bitte die installierte IT-Organizer-Pro.exe auswählen.");
        var info = FileVersionInfo.GetVersionInfo(frontend);
        if (info.ProductName != "IT-Organizer Pro" || info.ProductVersion != version)
            throw new InvalidDataException("Die gewählte Installation muss IT-Organizer Pro " + version + " sein.");
    }

    private static string Image(Process process)
    {
        // Reading Handle makes the Process object open a handle to the process first, so the
        // module path below is read through that handle.
        _ = process.Handle;
        return process.MainModule?.FileName ?? throw new IOException("Prozesspfad ist nicht lesbar.");
    }
    /// <summary>
    /// Accepts the pair only if the backend image lies in the same folder as the front end image,
    /// for example C:\App\IT-Organizer-Pro.exe with C:\App\Organizer.Backend.exe. Returns the front
    /// end path.
    /// </summary>
    private static string CheckPair(Process gui, Process backend)
    {
        var guiPath = Image(gui); var backendPath = Image(backend);
        if (!Path.GetFileName(guiPath).Equals(Frontend, StringComparison.OrdinalIgnoreCase) ||
            !Path.Combine(Path.GetDirectoryName(guiPath)!, Backend).Equals(backendPath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Oberfläche und Backend müssen aus demselben Programmordner laufen.");
        return guiPath;
    }

    /// <summary>Copies the authenticated helper to private LocalAppData so the old installation can be replaced.</summary>
    public static async Task StartWorker(int frontendPid, string version, string hash, string workspace, Func<bool> stillUnlocked)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        using var gui = Process.GetProcessById(frontendPid);
        using var backend = Process.GetCurrentProcess();
        // Runs in the running backend. The front end that asked must be paired with this process
        // and must match the current version before anything is copied.
        CheckVersion(CheckPair(gui, backend), Updates.Current);
        var source = Image(backend);
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TelvaDor", "ITOrganizerProUpdater");
        CryptoStore.SafePath(dir); Directory.CreateDirectory(dir);
        using var input = File.OpenRead(source);
        // The digest comes from the same open stream that is copied below, so the helper on disk
        // is compared against the bytes that were hashed.
        var digest = SHA256.HashData(input);
        var helper = Path.Combine(dir, Backend);
        CryptoStore.SafePath(helper);
        // A helper left from an earlier run is reused only if its SHA-256 matches; otherwise it is
        // rebuilt.
        if (!File.Exists(helper) || !SameFileHash(helper, digest))
        {
            // The new copy goes to a unique temporary name and is then moved over the helper with
            // overwrite. The finally block removes the temporary file if the move did not happen
            // and does nothing if it did.
            var temporaryHelper = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                input.Position = 0;
                using (var output = new FileStream(temporaryHelper, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    input.CopyTo(output);
                File.Move(temporaryHelper, helper, true);
            }
            finally { File.Delete(temporaryHelper); }
        }
        // The helper is kept open for reading while it is hashed and started, so other writers
        // cannot change it between the check and the launch.
        using var pinnedHelper = File.OpenRead(helper);
        if (!SHA256.HashData(pinnedHelper).SequenceEqual(digest)) throw new InvalidDataException("Die Kopie des Update-Helfers ist beschädigt.");
        var start = new ProcessStartInfo(helper)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardInputEncoding = new System.Text.UTF8Encoding(false),
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            WorkingDirectory = dir
        };
        start.ArgumentList.Add("--update-worker");
        // The workspace path reaches the helper only through this environment variable.
        start.Environment["ITOP_DATA_DIR"] = workspace;
        using var child = Process.Start(start) ?? throw new IOException("Update-Helfer konnte nicht starten.");
        await child.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new Request(frontendPid, backend.Id, version, hash)));
        using var limit = new CancellationTokenSource(TimeSpan.FromMinutes(7));
        // The helper has up to seven minutes to answer. Any other first line is its error text,
        // because RunWorker writes failures before approval to stdout; a null line means the
        // helper ended.
        var readyMessage = await child.StandardOutput.ReadLineAsync(limit.Token);
        if (readyMessage != "READY")
            throw new IOException(readyMessage ?? "Update-Helfer wurde unerwartet beendet.");
        // The lock state is checked only after the helper is ready. CANCEL makes the helper's
        // INSTALL check fail, so it exits with code 1.
        if (!stillUnlocked()) { await child.StandardInput.WriteLineAsync("CANCEL"); throw new InvalidOperationException("APP_LOCKED"); }
        // Closing stdin after INSTALL ends the conversation; the helper only waits for both
        // processes to exit from here on.
        await child.StandardInput.WriteLineAsync("INSTALL"); child.StandardInput.Close();
    }

    private static bool SameFileHash(string path, byte[] digest)
    {
        using var existing = File.OpenRead(path);
        return SHA256.HashData(existing).SequenceEqual(digest);
    }

    /// <summary>
    /// Entry point of the helper, started with --update-worker. It returns 0 after a finished
    /// install and 1 on any failure.
    /// </summary>
    public static async Task<int> RunWorker()
    {
        bool approved = false;
        try
        {
            // Redirected input and output are required so that only a parent using the StartWorker
            // protocol can drive it.
            if (!OperatingSystem.IsWindows() || !Console.IsInputRedirected || !Console.IsOutputRedirected)
                throw new InvalidOperationException("Bitte das Update in der App starten.");
            var request = JsonSerializer.Deserialize<Request>(await Console.In.ReadLineAsync() ?? "")
                ?? throw new InvalidDataException("Ungültiger Update-Auftrag.");
            using var gui = Process.GetProcessById(request.FrontendPid);
            using var backend = Process.GetProcessById(request.BackendPid);
            await Updates.InstallFromChannel(CheckPair(gui, backend), Updates.Current,
                request.Version, request.Hash, async () =>
                {
                    await Console.Out.WriteLineAsync("READY"); await Console.Out.FlushAsync();
                    // WaitAsync throws a TimeoutException if no line arrives within 45 seconds.
                    // Any line other than INSTALL, CANCEL included, aborts before the old app is
                    // touched.
                    if (await Console.In.ReadLineAsync().WaitAsync(ExitTimeout) != "INSTALL")
                        throw new OperationCanceledException();
                    // Setting approved before the wait changes how errors are reported. From this
                    // point the parent no longer reads stdout, so later failures are shown in a
                    // message box.
                    approved = true; await Task.WhenAll(gui.WaitForExitAsync(), backend.WaitForExitAsync()).WaitAsync(ExitTimeout);
                });
            return 0;
        }
        catch (Exception ex) {
            if (approved && OperatingSystem.IsWindows())
                MessageBoxW(0, ex.Message, "IT-Organizer Pro – Update", 0x10);
            else
                try { await Console.Out.WriteLineAsync(ex.Message.ReplaceLineEndings(" ")); } catch (IOException) { }
            return 1;
        }
    }

    /// <summary>
    /// Starts the front end from its own folder. The removed variables are not inherited from this
    /// helper, and the health variable is set only for the checked launch.
    /// </summary>
    private static Process Launch(string frontend, string? healthToken = null)
    {
        var start = new ProcessStartInfo(frontend) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(frontend)! };
        start.Environment.Remove("ITOP_BACKEND"); start.Environment.Remove(HealthVariable);
        if (healthToken != null) start.Environment[HealthVariable] = healthToken;
        return Process.Start(start) ?? throw new IOException("Die Anwendung konnte nicht gestartet werden.");
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "MessageBoxW", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int MessageBoxW(nint window, string text, string title, uint flags);

    /// <summary>Called by the upgraded GUI after its renderer is actually visible.</summary>
    internal static void ConfirmStartup()
    {
        if (!OperatingSystem.IsWindows()) return;
        var token = Environment.GetEnvironmentVariable(HealthVariable);
        if (!Guid.TryParseExact(token, "N", out _)) return;
        Environment.SetEnvironmentVariable(HealthVariable, null);
        try { using var signal = EventWaitHandle.OpenExisting("Local\\ITOrganizerPro-" + token); signal.Set(); }
        catch (WaitHandleCannotBeOpenedException) { }
    }

    private static void LaunchAndCheck(string frontend)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var token = Guid.NewGuid().ToString("N");
        // The manual-reset event is created before the launch so a confirmation sent right away
        // cannot be lost. The random token ties it to this single launch.
        using var signal = new EventWaitHandle(false, EventResetMode.ManualReset, "Local\\ITOrganizerPro-" + token);
        using var process = Launch(frontend, token);
        var started = Stopwatch.StartNew();
        // Polls in 200 ms steps until the event is set, the process exits or 45 seconds pass. Only
        // a set event counts as success.
        while (!process.HasExited && started.Elapsed < ExitTimeout)
            if (signal.WaitOne(TimeSpan.FromMilliseconds(200))) return;
        if (!process.HasExited)
        {
            // The visible renderer did not acknowledge startup in time. Closing it is safer than
            // trusting a health check that could not actually be answered by the originally unlocked app.
            process.CloseMainWindow();
            if (!process.WaitForExit(15000))
                throw new IOException("Die gestartete App antwortet nicht. Bitte vollständig schließen und die Update-Sicherung im Programmordner aufbewahren.");
        }
        // Reached on every path without a signal. The exception makes Apply roll back the new
        // files.
        throw new IOException("Die neue Version konnte ihren Arbeitsbereich beim Start nicht öffnen.");
    }

    /// <summary>
    /// Order matters: staging is done while the old app still runs, then the old app is closed,
    /// then the installed version is checked again before anything is replaced.
    /// </summary>
    internal static async Task Install(string frontend, byte[] zip, string from, string to, Func<Task> closeOldApp)
    {
        using var transaction = new WindowsUpdatePackage(frontend, from);
        transaction.Stage(zip, to);
        await closeOldApp();
        CheckVersion(frontend, from);
        // The old version is relaunched without a health token only after a full rollback. If the
        // restore was incomplete, the app is not started.
        try { transaction.Apply(() => LaunchAndCheck(frontend)); }
        catch when (transaction.RollbackComplete) { using var restored = Launch(frontend); throw; }
    }
}

/// <summary>Transactional Windows update that inherits Organizer.Backend path safety where useful.</summary>
internal sealed class WindowsUpdatePackage : IDisposable
{
    /// <summary>
    /// Archive members with this prefix go into the program folder with the prefix removed; all
    /// other members go into docsDir.
    /// </summary>
    private const string Programs = "IT-Organizer-Pro/";
    /// <summary>
    /// The exact set of 14 files a package must contain, each under the windows-x64/ prefix in the
    /// archive.
    /// </summary>
    private static readonly string[] Members =
    {
        "LICENSE", "LIESMICH.md", "licenses/LICENSE", "licenses/NotoEmoji-OFL.txt", "licenses/SourceCodePro-LICENSE.md",
        "licenses/THIRD-PARTY-NOTICES.txt", "licenses/UnicodeFallback-OFL.txt", "BUILD-INFO.json", "build-status.json",
        "IT-Organizer-Pro/itop-key-export.exe", "IT-Organizer-Pro/itop-legacy-import.exe", "IT-Organizer-Pro/itop-team-crypto.exe",
        "IT-Organizer-Pro/Organizer.Backend.exe", "IT-Organizer-Pro/IT-Organizer-Pro.exe"
    };
    private readonly string programDir;
    private readonly string docsDir;
    private readonly string stage;
    /// <summary>
    /// Created with CreateNew and DeleteOnClose, so a second update in the same folder fails while
    /// this one holds it, and the file disappears on Dispose.
    /// </summary>
    private readonly FileStream installLock;
    private bool keepBackup;
    /// <summary>
    /// One entry per staged member: the unpacked file, its destination, the stage path for the
    /// replaced original, and the SHA-256 taken at staging.
    /// </summary>
    private readonly List<(string Temporary, string Target, string Old, byte[] Digest)> files = new();

    internal WindowsUpdatePackage(string frontend, string installedVersion)
    {
        programDir = Path.GetDirectoryName(Path.GetFullPath(frontend))!;
        CryptoStore.SafePath(programDir);
        // Documents go to the parent folder only if the program folder has the expected name and
        // the parent holds matching build-status.json metadata. Otherwise they go to a
        // .itop-release-info subfolder, which must be absent or already hold matching metadata.
        var packageDir = Directory.GetParent(programDir)?.FullName;
        // Legacy keeps release documents in one package directory; current releases are contained.
        docsDir = packageDir != null && Path.GetFileName(programDir).Equals("IT-Organizer-Pro", StringComparison.OrdinalIgnoreCase) && HasMetadata(packageDir, installedVersion)
            ? packageDir : Path.Combine(programDir, ".itop-release-info");
        if (docsDir != packageDir && Directory.Exists(docsDir) && !HasMetadata(docsDir, installedVersion))
            throw new IOException("Der Zielordner für die Paketinformationen ist bereits anderweitig belegt.");
        var lockFile = Path.Combine(programDir, ".itop-update.lock");
        CryptoStore.SafePath(lockFile);
        installLock = new FileStream(lockFile, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
        // The stage folder sits inside the program folder, so the later Replace and Move calls
        // stay on one volume.
        stage = Path.Combine(programDir, ".itop-update-" + Guid.NewGuid().ToString("N"));
        // Disposes the lock here, because a constructor that throws never reaches Dispose.
        try { Directory.CreateDirectory(stage); } catch { installLock.Dispose(); throw; }
    }

    private static bool HasMetadata(string dir, string version)
    {
        var meta = Path.Combine(dir, "build-status.json"); CryptoStore.SafePath(meta);
        // Metadata larger than 16 KiB, or JSON that is not an object with matching platform and
        // version, counts as absent.
        if (!File.Exists(meta) || new FileInfo(meta).Length > 16 * 1024) return false;
        try { using var doc = JsonDocument.Parse(File.ReadAllBytes(meta)); return doc.RootElement.ValueKind == JsonValueKind.Object && Api.S(doc.RootElement, "platform", "") == "windows-x64" && Api.S(doc.RootElement, "version", "") == version; }
        catch (JsonException) { return false; }
    }

    public bool RollbackComplete { get; private set; }

    public void Stage(byte[] zip, string version)
    {
        using var archive = new System.IO.Compression.ZipArchive(new MemoryStream(zip, false), System.IO.Compression.ZipArchiveMode.Read);
        // Equal counts plus set equality reject extra, missing and duplicate entries. For example,
        // 14 entries with one name repeated give only 13 distinct names and fail.
        if (archive.Entries.Count != Members.Length
            || !Members.Select(m => "windows-x64/" + m).ToHashSet(StringComparer.Ordinal).SetEquals(archive.Entries.Select(e => e.FullName)))
            throw new InvalidDataException("Das Update enthält unerwartete oder fehlende Paketdateien.");
        long total = 0;
        foreach (var member in Members)
        {
            var entry = archive.GetEntry("windows-x64/" + member)!;
            // The upper 16 bits of the external attributes hold a Unix mode; its file type must be
            // unset or a regular file. DOS attribute 0x400 (reparse point) is rejected too.
            var mode = entry.ExternalAttributes >> 16 & 0xF000;
            // Each file must hold 1 byte to 512 MiB, and the running total may not exceed 1 GiB.
            if ((mode != 0 && mode != 0x8000) || (entry.ExternalAttributes & 0x400) != 0 || entry.Length <= 0 || entry.Length > 512L * 1024 * 1024 || (total += entry.Length) > 1024L * 1024 * 1024)
                throw new InvalidDataException("Ungültiger Dateityp oder unzulässige Paketgröße.");
            var isApp = member.StartsWith(Programs, StringComparison.Ordinal);
            var target = isApp ? Path.Combine(programDir, member[Programs.Length..]) : Path.Combine(docsDir, member);
            CryptoStore.SafePath(target);
            if (Directory.Exists(target)) throw new IOException("Ein Verzeichnis belegt die Paketdatei " + member + ".");
            var index = files.Count.ToString(CultureInfo.InvariantCulture);
            var temporary = Path.Combine(stage, "new-" + index);
            using var source = entry.Open();
            using var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
            var buffer = new byte[81920]; var remaining = entry.Length;
            // Copies exactly the declared length. A short stream throws, and the ReadByte check
            // below rejects any extra bytes.
            while (remaining > 0) { int read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining)); if (read == 0) throw new InvalidDataException("Unvollständige Paketdatei."); output.Write(buffer, 0, read); remaining -= read; }
            if (source.ReadByte() != -1) throw new InvalidDataException("Paketdatei überschreitet ihre deklarierte Größe.");
            // The data is flushed to disk and then hashed from the staged file, so Apply can
            // detect any change made between staging and swapping.
            output.Flush(true); output.Position = 0;
            var digest = SHA256.HashData(output);
            output.Close();
            if (isApp && OperatingSystem.IsWindows())
            {
                var info = FileVersionInfo.GetVersionInfo(temporary);
                if (info.ProductName != "IT-Organizer Pro" || info.ProductVersion != version)
                    throw new InvalidDataException("Falsche Produktversion in " + member + ".");
            }
            if (member == "build-status.json")
            {
                using var meta = JsonDocument.Parse(File.ReadAllBytes(temporary));
                if (Api.S(meta.RootElement, "version", "") != version ||
                    Api.S(meta.RootElement, "platform", "") != "windows-x64")
                    throw new InvalidDataException("Die Paketinformationen passen nicht zur erwarteten Ausgabe.");
            }
            // The numeric index keeps temporary and backup names unique within the stage folder,
            // for example new-3 and old-3.
            files.Add((temporary, target, Path.Combine(stage, "old-" + index), digest));
        }
    }

    public void Apply(Action startNew)
    {
        var applied = new List<(string Target, string Old, bool HadOldFile)>();
        var createdDirectories = new List<string>();
        var verified = new List<FileStream>();
        try
        {
            foreach (var (temporary, target, oldCopy, digest) in files)
            {
                CryptoStore.SafePath(temporary); CryptoStore.SafePath(target);
                var directory = Path.GetDirectoryName(target)!;
                if (!Directory.Exists(directory)) { Directory.CreateDirectory(directory); createdDirectories.Add(directory); }
                bool hadOldFile = File.Exists(target);
                // File.Replace moves the current target to the stage backup in the same step; a
                // new member without a predecessor is simply moved in.
                if (hadOldFile) File.Replace(temporary, target, oldCopy); else File.Move(temporary, target);
                // The file is recorded before it is verified, so a hash mismatch still gets rolled
                // back.
                applied.Add((target, oldCopy, hadOldFile));
                // Verified files stay open for reading until startNew finishes, so they cannot be
                // rewritten before the new app has started.
                var opened = File.OpenRead(target); verified.Add(opened);
                if (!SHA256.HashData(opened).SequenceEqual(digest))
                    throw new InvalidDataException("Eine vorbereitete Paketdatei wurde verändert.");
            }
            startNew();
        }
        catch (Exception ex)
        {
            // Handles are closed before the restore, because the files below are replaced or
            // deleted.
            foreach (var opened in verified) opened.Dispose();
            var restoreFailures = new List<Exception>();
            // Restores in reverse order and tries every file even after an error, collecting
            // failures instead of stopping.
            foreach (var previous in applied.AsEnumerable().Reverse())
                try { if (previous.HadOldFile) File.Replace(previous.Old, previous.Target, null); else File.Delete(previous.Target); } catch (Exception rollback) { restoreFailures.Add(rollback); }
            // Folders created during Apply are removed only if they are empty.
            foreach (var directory in createdDirectories.AsEnumerable().Reverse())
                try { if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory); } catch (IOException) { }
            if (restoreFailures.Count != 0)
            {
                // If the restore was partial, the stage folder, which still holds the old-N
                // copies, is kept and its path is put in the error.
                keepBackup = true;
                throw new IOException("Die vorherige Version konnte nicht vollständig wiederhergestellt werden. Sicherung: "
                    + stage + ". " + ex.Message + " " + restoreFailures[0].Message, ex);
            }
            RollbackComplete = true; throw;
        }
        finally { foreach (var opened in verified) opened.Dispose(); }
    }

    public void Dispose()
    {
        // Lock release runs in finally, so the lock file is removed even if deleting the stage
        // folder fails.
        try { if (!keepBackup) Directory.Delete(stage, true); }
        catch (IOException) { }
        finally { installLock.Dispose(); }
    }
}
