/*
 * Runs either as an MCP client or as a backend that answers JSON requests, one per line, over
 * standard input and output. Start arguments are checked first, then the workspace, broker,
 * system-lock monitor and API are built. Lock and context-change callbacks revoke broker grants,
 * clear previews and push an event line. Each parsed request gets an id/ok/result or id/ok/error
 * line; network, preview and team or shared-workspace methods run as background jobs bound to the
 * workspace generation, and ordered ones are chained. When input ends, the workspace is locked and
 * the one-second ticker is stopped.
 */
using System.Collections.Concurrent;
using System.Text.Json;

// UTF-8 without a byte-order mark, so no BOM bytes are written ahead of the first JSON line on
// output.
Console.InputEncoding = new System.Text.UTF8Encoding(false);
Console.OutputEncoding = new System.Text.UTF8Encoding(false);
if (args.Length == 2 && args[0] == "--mcp")
{
    await Organizer.Protocol.McpClient(args[1]);
    return;
}

// Only no arguments or exactly "--data-dir <path>" pass; for example a single argument or "--foo
// x" ends with exit code 1.
if (args.Length is not (0 or 2) || args.Length == 2 && args[0] != "--data-dir")
{
    await Console.Error.WriteLineAsync("Ungültige Startparameter.");
    Environment.ExitCode = 1;
    return;
}

string parent = args.Length == 2
    ? args[1]
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelvaDor", "ITOrganizerProNative");

try
{
    using var workspace = new Organizer.Workspace(parent);
    using var broker = new Organizer.Broker(workspace);
    using var monitor = new Organizer.SystemLock(workspace);
    var api = new Organizer.Api(workspace) { Broker = broker, Monitor = monitor };
    // Write failures are swallowed so that a closed stdout cannot stop the revoke and preview
    // cleanup.
    workspace.Locked = () =>
    {
        broker.RevokeAll();
        api.ClearPreviews();
        try { Console.Out.WriteLine(Organizer.Json.Write(new { type = "locked" })); } catch (IOException) { }
    };
    workspace.ContextChanged = () =>
    {
        broker.RevokeAll();
        api.ClearPreviews();
        try { Console.Out.WriteLine(Organizer.Json.Write(new { type = "workspace-changed" })); } catch (IOException) { }
    };
    broker.Start();
    monitor.Start();
    using var stop = new CancellationTokenSource();
    // Calls api.Tick about once a second; tick errors are ignored so the loop keeps running, and
    // only cancellation of stop ends it.
    var ticker = Task.Run(async () =>
    {
        while (!stop.IsCancellationRequested)
        {
            try { await Task.Delay(1000, stop.Token); api.Tick(); }
            catch (OperationCanceledException) { break; }
            catch (Exception) { /* Rücktick ist periodisch und braucht keinen Abbruch. */ }
        }
    });

    // Serializes response writes so that concurrent background jobs cannot interleave their JSON
    // lines.
    var writerGate = new SemaphoreSlim(1);
    async Task Answer(JsonElement root, int? expectedGeneration = null)
    {
        // The id is cloned so it outlives the request document; a missing id is answered as null.
        JsonElement id = root.TryGetProperty("id", out var idElement)
            ? idElement.Clone()
            : JsonSerializer.SerializeToElement<object?>(null);
        string response;
        try
        {
            // If a lock or workspace switch happened after the job was queued, the method is not
            // run, and the error reports whether the workspace is still unlocked.
            if (expectedGeneration is int generation && workspace.Generation != generation)
            {
                throw new InvalidOperationException(workspace.Unlocked
                    ? "APP_CONTEXT_CHANGED"
                    : "APP_LOCKED");
            }

            var args = root.TryGetProperty("args", out var argsElement)
                ? argsElement
                : JsonSerializer.SerializeToElement(new { });
            object? result = await api.Call(Organizer.Api.S(root, "method", ""), args);
            response = Organizer.Json.Write(new { id, ok = true, result });
        }
        catch (Exception ex)
        {
            // Cancellation maps to a timeout text; missing keys, null references and
            // InvalidOperationException messages containing "Sequence" map to a generic
            // missing-entry text; anything else passes its own message through.
            string message = ex is OperationCanceledException
                ? "Vorgang abgebrochen oder Zeitlimit erreicht."
                : ex is KeyNotFoundException or NullReferenceException || ex is InvalidOperationException && ex.Message.Contains("Sequence")
                ? "Eintrag fehlt oder ist ungültig."
                : ex.Message;
            response = Organizer.Json.Write(new { id, ok = false, error = message });
        }
        await writerGate.WaitAsync();
        try { await Console.Out.WriteLineAsync(response); }
        finally { writerGate.Release(); }
    }

    // Verschlüsselter Backup, Import-Analyse und Rückgängigmachung können bei
    // großen Daten oder KDF-Parametern länger dauern als eine einzelne UI-Zeile.
    // Nur diese wenigen "workspace-change"-Vorgänge werden in einer dauerhaft
    // überwachten Aufgabe ausgeführt, damit der Zustands-Lese-Pfad bedienbar
    // bleibt. Parallel behalten sie ihre Arbeitsbereichs-Generation. Nach einem
    // Sperren/Wechsel kann ein alter Vorgang keine Ergebnisse mehr ausgeben.
    var operations = new ConcurrentDictionary<Guid, Task>();

    // Lines are read up to the native frame limit, and the loop ends when Read returns null at end
    // of input.
    using var requests = new Organizer.BoundedLineReader(Console.In, Organizer.Protocol.NativeFrameLimit);
    // Tail of the chain of ordered jobs; each new ordered job waits for it before answering.
    Task ordered = Task.CompletedTask;
    while (await requests.Read(CancellationToken.None) is string line)
    {
        JsonElement root;
        try
        {
            using JsonDocument request = JsonDocument.Parse(line);
            // The clone outlives the disposal of `request` at the end of this block, which matters
            // because background jobs still read `root` afterwards.
            root = request.RootElement.Clone();
            if (root.ValueKind != JsonValueKind.Object) throw new JsonException();
        }
        catch (JsonException)
        {
            // A line that is not a JSON object is answered with id null; later requests go on.
            await Console.Out.WriteLineAsync(Organizer.Json.Write(new { id = (object?)null, ok = false, error = "Ungültige Anfrage." }));
            continue;
        }
        string? method = Organizer.Api.S(root, "method", "");
        // Team methods other than team-select are ordered, as is every method in a shared
        // workspace except the listed status, stream, approval and selection calls.
        bool orderedRequest = method?.StartsWith("team-", StringComparison.Ordinal) == true && method != "team-select"
            || workspace.Shared && method is not ("status" or "ssh-io" or "vnc-io" or "revoke" or "snapshot" or "activity" or "lock" or "ssh-resize" or "remote-close" or "approve" or "team-select");
        bool userAction = method is "team-select" or "approve";
        if (orderedRequest || userAction || method is "ssh-open" or "ssh-test" or "vnc-open" or "mcp-test" or "host-scan" or "check-update" or "download-update" or "preview-backup" or "preview-import" or "preview-previous")
        {
            // At most six jobs run at once; for example, a seventh host-scan is refused while
            // team-select or approve still starts.
            if (operations.Count >= 6 && !userAction)
            {
                await Console.Out.WriteLineAsync(Organizer.Json.Write(new { id = root.TryGetProperty("id", out var busyId) ? busyId : (JsonElement?)null, ok = false, error = "Zu viele laufende Netzwerkvorgänge." }));
                continue;
            }
            Guid job = Guid.NewGuid();
            // The generation is captured at read time, so the job is rejected if the workspace
            // changes before it answers.
            int generation = workspace.Generation;
            Task previous = ordered;
            Task started = Task.Run(async () =>
            {
                if (orderedRequest) await previous;
                await Answer(root, generation);
            });
            if (orderedRequest) ordered = started;
            operations[job] = started;
            // The entry is removed whatever the outcome, which frees a slot for the limit above.
            _ = started.ContinueWith(_ => operations.TryRemove(job, out _), TaskScheduler.Default);
            continue;
        }
        // Jedes hereinkommende JSON-Objekt antwortet unabhängig von ungültigen Methoden oder Parametern.
        await Answer(root);
    }

    // End of input locks the workspace, then the ticker is cancelled and awaited.
    workspace.Lock();
    stop.Cancel();
    await ticker;
}
catch (Exception ex)
{
    // Any exception from setup or the request loop is reported on stderr with exit code 1.
    await Console.Error.WriteLineAsync("Backend konnte nicht gestartet werden: " + ex.Message);
    Environment.ExitCode = 1;
}
