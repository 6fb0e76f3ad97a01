/*
 * Runs a backend that reads one JSON request per line from standard input and answers with one
 * JSON line on standard output, after checking the arguments for the special start modes (update
 * worker, MCP client). Requests go to Api.Call. Network, update, preview and team or
 * shared-workspace requests run as background tasks, and the ones classed as ordered are chained
 * so that each waits for the one before it. A workspace generation captured when a request is
 * dispatched makes a queued request fail if the workspace was locked or changed before it ran. A
 * ticker calls Api.Tick about once a second until standard input closes.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Organizer;

// Compatibility must stay dormant until the legacy component is explicitly requested.
if (OperatingSystem.IsWindows() && LegacyUpdateLauncher.IsRequested(args))
{ Environment.ExitCode = await LegacyUpdateLauncher.Run(); return; }
// UTF-8 without a byte order mark, so the first frame in either direction carries no leading BOM
// bytes.
Console.InputEncoding = new UTF8Encoding(false);
Console.OutputEncoding = new UTF8Encoding(false);
// The list pattern matches only when this flag is the sole argument.
if (args is ["--update-worker"])
{ Environment.ExitCode = await WindowsUpdateInstaller.RunWorker(); return; }
if (args.Length == 2 && args[0] == "--mcp")
{ await Protocol.McpClient(args[1]); return; }
// Only a data directory may be passed; reject other arguments.
if (args.Length != 0 && !(args.Length == 2 && args[0] == "--data-dir"))
{ Console.Error.WriteLine("Ungültige Startparameter."); Environment.ExitCode = 1; return; }
// With "--data-dir X" the path X is used; with no arguments the folder under local application
// data is used.
var dataDir = args.Length == 2
    ? args[1]
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZenrimexLabs", "ITOrganizerProNative");
try
{
    using var workspace = new Workspace(dataDir);
    using var broker = new Broker(workspace);
    using var monitor = new SystemLock(workspace);
    var api = new Api(workspace) { Broker = broker, Monitor = monitor };
    // Locking and a context change both revoke broker sessions and drop previews, then push an
    // unsolicited notification line; an IOException from the closed output stream is swallowed.
    workspace.Locked = () =>
    {
        broker.RevokeAll();
        api.ClearPreviews();
        try { Console.Out.WriteLine(Json.Write(new { notification = "locked" })); } catch (IOException) { }
    };
    workspace.ContextChanged = () =>
    {
        broker.RevokeAll();
        api.ClearPreviews();
        try { Console.Out.WriteLine(Json.Write(new { notification = "workspace-changed" })); } catch (IOException) { }
    };
    broker.Start();
    monitor.Start();
    using var stop = new CancellationTokenSource();
    var ticker = Task.Run(async () =>
    {
        while (!stop.IsCancellationRequested)
        {
            // The delay comes first, so the first tick runs about one second after start;
            // cancellation during the delay ends the loop.
            try { await Task.Delay(1000, stop.Token); api.Tick(); }
            catch (OperationCanceledException) { break; }
            catch (Exception) { /* a failed job must not stop the worker */ }
        }
    });
    // Background tasks and the read loop share standard output, so this gate serializes whole-line
    // writes.
    var writerGate = new SemaphoreSlim(1);
    var operations = new ConcurrentDictionary<Guid, Task>();
    // Tail of the chain of ordered requests; each new ordered task waits on it and then replaces
    // it.
    Task ordered = Task.CompletedTask;
    using var requests = new BoundedLineReader(Console.In, Protocol.NativeFrameLimit);
    while (true)
    {
        var line = await requests.Read(CancellationToken.None);
        if (line is null) break;
        JsonElement root;
        try
        {
            using var requestDocument = JsonDocument.Parse(line);
            // Clone lets the element outlive the document, which is disposed at the end of this
            // block while the task still reads it.
            root = requestDocument.RootElement.Clone();
            if (root.ValueKind != JsonValueKind.Object) throw new JsonException();
        }
        catch (JsonException)
        {
            // A line that is not a JSON object is answered with id null; later requests go on.
            await Console.Out.WriteLineAsync(Json.Write(new { id = (object?)null, ok = false, error = "Ungültige Anfrage." }));
            continue;
        }
        var method = Api.S(root, "method");
        // && binds tighter than ||: any "team-" method except team-select is ordered, and in a
        // shared workspace every method outside the listed ones is ordered as well.
        var orderedRequest = method.StartsWith("team-", StringComparison.Ordinal) && method != "team-select" || workspace.Shared
            && method is not ("status" or "ssh-io" or "vnc-io" or "revoke" or "snapshot"
                or "activity" or "lock" or "ssh-resize" or "remote-close" or "approve" or "team-select");
        bool approval = method == "team-select" || method == "approve";
        if (orderedRequest || approval || method is "ssh-open" or "ssh-test" or "vnc-open"
                or "mcp-test" or "host-scan" or "check-update" or "download-update" or "install-update"
                or "preview-backup" or "preview-import" or "preview-previous")
        {
            // Independent sessions may have their own I/O.
            if (operations.Count >= 6 && !approval)
            {
                // Once six background tasks are running, new ones are refused with the request's
                // id echoed back, but approval requests skip this limit.
                await Console.Out.WriteLineAsync(Json.Write(
                    new { id = root.TryGetProperty("id", out var busyId) ? busyId : (JsonElement?)null, ok = false, error = "Zu viele laufende Netzwerkvorgänge." }));
                continue;
            }
            var job = Guid.NewGuid();
            // Captured now, so a request that waits in the chain is checked against the state it
            // was sent under.
            var generation = workspace.Generation;
            var previous = ordered;
            var task = Task.Run(async () =>
            {
                if (orderedRequest) await previous;
                await WriteResponse(root, generation);
            });
            if (orderedRequest) ordered = task;
            operations[job] = task;
            // The entry is removed when the task finishes, whether it succeeded or failed.
            _ = task.ContinueWith(_ => operations.TryRemove(job, out _));
        }
        else await WriteResponse(root);
    }
    // Closing stdin ends the session: lock the workspace and stop the ticker.
    workspace.Lock();
    stop.Cancel();
    await ticker;
    async Task WriteResponse(JsonElement root, int? expectedGeneration = null)
    {
        // A missing id is answered as JSON null; cloning keeps the value valid after the request
        // document is gone.
        var id = root.TryGetProperty("id", out var idValue) ? idValue.Clone() : JsonSerializer.SerializeToElement((object?)null);
        bool healthCheck = false;
        string response;
        try
        {
            // Only background requests pass a generation; if it moved, the error says whether the
            // workspace is now locked or was switched.
            if (expectedGeneration is { } expected && workspace.Generation != expected)
                throw new InvalidOperationException(workspace.Unlocked ? "APP_CONTEXT_CHANGED" : "APP_LOCKED");
            // Missing args are passed as an empty object.
            var args = root.TryGetProperty("args", out var argsValue) ? argsValue : JsonSerializer.SerializeToElement(new { });
            var output = await api.Call(Api.S(root, "method"), args);
            healthCheck = Api.S(root, "method") == "status";
            response = Json.Write(new { id, ok = true, result = output });
        }
        catch (Exception exception)
        {
            // Cancellation, missing keys, nulls and "Sequence" errors (such as LINQ First on an
            // empty sequence) become generic German messages; other exception messages pass
            // through unchanged.
            var message = exception is OperationCanceledException ? "Vorgang abgebrochen oder Zeitlimit erreicht."
                : exception is KeyNotFoundException or NullReferenceException
                    || exception is InvalidOperationException && exception.Message.Contains("Sequence")
                ? "Eintrag fehlt oder ist ungültig." : exception.Message;
            response = Json.Write(new { id, ok = false, error = message });
        }
        // One writer at a time preserves exact line framing.
        await writerGate.WaitAsync();
        try
        {
            await Console.Out.WriteLineAsync(response);
            // Startup is confirmed only after a successful status response has been written.
            if (healthCheck) WindowsUpdateInstaller.ConfirmStartup();
        }
        finally { writerGate.Release(); }
    }
}
catch (Exception exception)
{
    // Any failure outside the per-request handling ends the process with exit code 1.
    Console.Error.WriteLine("Backend konnte nicht gestartet werden: " + exception.Message);
    Environment.ExitCode = 1;
}
