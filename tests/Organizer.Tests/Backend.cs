using System.Diagnostics;
using System.Text.Json;
using Organizer;

namespace Organizer.Tests;

/// <summary>
/// The backend's classes joined as Program.cs joins them, in a data directory of its own.
/// </summary>
public sealed class Backend : IDisposable
{
    public const string Password = "correct horse battery";
    public readonly string Directory = Path.Combine(Path.GetTempPath(), "organizer-tests", Guid.NewGuid().ToString("N"));
    public readonly Workspace Workspace;
    public readonly Broker Broker;
    public readonly SystemLock Monitor;
    public readonly Api Api;
    public readonly List<string> Notifications = [];

    public Backend(bool create = true)
    {
        Workspace = new Workspace(Path.Combine(Directory, "data"));
        Broker = new Broker(Workspace);
        Monitor = new SystemLock(Workspace);
        Api = new Api(Workspace) { Broker = Broker, Monitor = Monitor };
        Workspace.Locked = () => { Broker.RevokeAll(); Api.ClearPreviews(); lock (Notifications) Notifications.Add("locked"); };
        Workspace.ContextChanged = () => { Broker.RevokeAll(); Api.ClearPreviews(); lock (Notifications) Notifications.Add("workspace-changed"); };
        Broker.Start();
        Monitor.Start();
        if (create) Call("unlock", new { password = Password, create = true }).Wait();
    }

    public string File(string name) => Path.Combine(Directory, name);

    public async Task<JsonElement> Call(string method, object? args = null)
        => JsonSerializer.SerializeToElement(await Api.Call(method, JsonSerializer.SerializeToElement(args ?? new { }, Json.Options)), Json.Options);

    public async Task<string> Fails(string method, object? args = null)
        => (await Assert.ThrowsAnyAsync<Exception>(() => Call(method, args))).Message;

    public async Task<string> AddServer(string name, string host = "127.0.0.1", int port = 22, string user = "root")
        => (await Call("save-server", new { server = new { name, host, port, user } })).GetString()!;

    /// <summary>The arguments with the current shared context and revision added, as a data change in a team needs them.</summary>
    public async Task<JsonElement> Shared(string method, object? args = null)
    {
        var context = (await Call("snapshot")).GetProperty("context");
        return await Call(method, With(args, new { contextId = context.GetProperty("id").GetString(), baseRevision = context.GetProperty("revision").GetInt64() }));
    }

    public async Task<JsonElement> Context() => (await Call("snapshot")).GetProperty("context");

    /// <summary>One argument object from the properties of both.</summary>
    public static Dictionary<string, JsonElement> With(object? args, object extra)
    {
        var merged = JsonSerializer.SerializeToElement(args ?? new { }, Json.Options).EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone());
        foreach (var p in JsonSerializer.SerializeToElement(extra, Json.Options).EnumerateObject()) merged[p.Name] = p.Value.Clone();
        return merged;
    }

    public async Task<JsonElement> Server(string id)
        => (await Call("snapshot")).GetProperty("servers").EnumerateArray().Single(s => s.GetProperty("id").GetString() == id);

    public void Dispose()
    {
        Broker.Dispose();
        Monitor.Dispose();
        Workspace.Dispose();
        try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
    }
}

/// <summary>
/// The backend as its own process, answering JSON lines on standard input.
/// </summary>
public sealed class BackendProcess : IDisposable
{
    public static readonly string Executable = Path.Combine(AppContext.BaseDirectory, "Organizer.Backend");
    public readonly Process Process;
    private readonly List<JsonElement> lines = [];
    private int next;

    public BackendProcess(string dataDirectory, IDictionary<string, string>? environment = null)
    {
        var start = new ProcessStartInfo(Executable, ["--data-dir", dataDirectory]) { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) start.Environment[name] = value;
        Process = Process.Start(start)!;
        _ = Task.Run(async () =>
        {
            while (await Process.StandardOutput.ReadLineAsync() is { } line)
                lock (lines) { lines.Add(JsonDocument.Parse(line).RootElement.Clone()); Monitor.PulseAll(lines); }
        });
    }

    public void Send(string method, object? args = null)
        => Process.StandardInput.WriteLine(Json.Write(new { id = ++next, method, args = args ?? new { } }));

    /// <summary>The first line that fits, waiting up to the timeout.</summary>
    public JsonElement Wait(Func<JsonElement, bool> match, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        lock (lines)
            while (true)
            {
                var found = lines.FirstOrDefault(match);
                if (found.ValueKind != JsonValueKind.Undefined) return found;
                var left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || !Monitor.Wait(lines, left)) Assert.Fail("No such line: " + string.Join("\n", lines));
            }
    }

    public JsonElement Call(string method, object? args = null, int seconds = 30)
    {
        Send(method, args);
        var id = next;
        var answer = Wait(line => line.TryGetProperty("id", out var value) && value.ValueKind == JsonValueKind.Number && value.GetInt32() == id, seconds);
        Assert.True(answer.GetProperty("ok").GetBoolean(), answer.ToString());
        return answer.GetProperty("result");
    }

    public void Dispose()
    {
        try { Process.StandardInput.Close(); if (!Process.WaitForExit(10000)) Process.Kill(true); } catch (InvalidOperationException) { }
        Process.Dispose();
    }
}
