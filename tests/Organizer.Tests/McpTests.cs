using System.Diagnostics;
using System.Text.Json;
using Organizer;

namespace Organizer.Tests;

/// <summary>The client an AI tool starts with the launch command that grant returned.</summary>
sealed class McpProcess : IDisposable
{
    readonly Process process;
    int next;

    public McpProcess(JsonElement grant)
    {
        var launch = grant.GetProperty("launch");
        process = Process.Start(new ProcessStartInfo(launch.GetProperty("command").GetString()!, launch.GetProperty("args").EnumerateArray().Select(a => a.GetString()!)) { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false })!;
    }

    public void Send(string method, object? parameters = null) => process.StandardInput.WriteLine(Json.Write(new { jsonrpc = "2.0", id = ++next, method, @params = parameters ?? new { } }));
    public void Line(string text) => process.StandardInput.WriteLine(text);
    public JsonElement Read() => JsonDocument.Parse(process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60)).Result!).RootElement;
    public JsonElement Call(string method, object? parameters = null) { Send(method, parameters); return Read(); }
    public JsonElement Tool(string name, object? arguments = null) => Call("tools/call", new { name, arguments = arguments ?? new { } });
    public static string Text(JsonElement answer) => answer.TryGetProperty("result", out var result) ? result.GetProperty("content")[0].GetProperty("text").GetString()! : throw new Xunit.Sdk.XunitException(answer.ToString());
    public static string Error(JsonElement answer) => answer.GetProperty("error").GetProperty("message").GetString()!;

    public void Dispose() { process.StandardInput.Close(); if (!process.WaitForExit(10000)) process.Kill(); process.Dispose(); }
}

[Collection("peers")]
public class McpTests(Peers peers)
{
    /// <summary>A backend process with the local sshd pinned, its key authorized and a git checkout documented.</summary>
    (BackendProcess Backend, string Server) Start()
    {
        var folder = Path.Combine(Path.GetTempPath(), "organizer-tests", Guid.NewGuid().ToString("N"));
        var backend = new BackendProcess(Path.Combine(folder, "data"));
        backend.Call("unlock", new { password = Backend.Password, create = true });
        var server = backend.Call("save-server", new { server = new { name = "local", host = "127.0.0.1", port = peers.SshPort, user = Environment.UserName } }).GetString()!;
        var key = backend.Call("generate-key", new { name = "login", serverId = server }).GetString();
        backend.Call("export-public", new { id = key, path = Path.Combine(folder, "login.pub") });
        lock (peers) File.AppendAllText(peers.AuthorizedKeys, File.ReadAllText(Path.Combine(folder, "login.pub")));
        var scan = backend.Call("host-scan", new { id = server });
        backend.Call("host-confirm", new { scanId = scan.GetProperty("token").GetString(), fingerprint = scan.GetProperty("fingerprint").GetString(), confirmed = true });
        var checkout = Path.Combine(folder, "checkout");
        Directory.CreateDirectory(checkout);
        Process.Start("git", ["-C", checkout, "init", "-q", "-b", "trunk"])!.WaitForExit();
        backend.Call("save-repository", new { serverId = server, repository = new { id = "repo1", name = "app", path = checkout } });
        return (backend, server);
    }

    static string Approval(BackendProcess backend, string kind)
    {
        for (var i = 0; i < 200; i++)
        {
            var approvals = backend.Call("status").GetProperty("broker").GetProperty("approvals");
            if (approvals.GetArrayLength() > 0) { Assert.Equal(kind, approvals[0].GetProperty("kind").GetString()); return approvals[0].GetProperty("id").GetString()!; }
            Thread.Sleep(50);
        }
        throw new TimeoutException("No approval is waiting.");
    }

    [Fact]
    public void ServerGrantRunsToolsOnTheLocalSshd()
    {
        var (backend, server) = Start();
        using var _ = backend;
        var grant = backend.Call("grant", new { serverId = server, label = "assistant", scopes = new[] { "diagnostics", "git", "write" } });
        Assert.Equal(["server_context", "diagnostics", "git_status", "request_change"], backend.Call("mcp-test", new { id = grant.GetProperty("id").GetString() }).GetProperty("tools").EnumerateArray().Select(t => t.GetString()));
        using var client = new McpProcess(grant);
        // A line that is not JSON gets a parse error, and the client goes on.
        client.Line("not json");
        Assert.Equal(-32700, client.Read().GetProperty("error").GetProperty("code").GetInt32());
        Assert.Equal("IT-Organizer Pro", client.Call("initialize").GetProperty("result").GetProperty("serverInfo").GetProperty("name").GetString());
        Assert.Equal(4, client.Call("tools/list").GetProperty("result").GetProperty("tools").GetArrayLength());
        Assert.Contains("\"name\":\"local\"", McpProcess.Text(client.Tool("server_context")));
        Assert.Contains("Linux", McpProcess.Text(client.Tool("diagnostics")));
        Assert.Contains("## No commits yet on trunk", McpProcess.Text(client.Tool("git_status", new { repositoryId = "repo1" })));

        client.Send("tools/call", new { name = "request_change", arguments = new { command = "echo approved-$((6*7))" } });
        backend.Call("approve", new { id = Approval(backend, "command"), allow = true });
        Assert.Contains("approved-42", McpProcess.Text(client.Read()));
        client.Send("tools/call", new { name = "request_change", arguments = new { command = "touch /tmp/never" } });
        backend.Call("approve", new { id = Approval(backend, "command"), allow = false });
        Assert.Equal("Befehl abgelehnt.", McpProcess.Error(client.Read()));

        backend.Call("revoke", new { id = grant.GetProperty("id").GetString() });
        Assert.Contains("ungültig oder abgelaufen", McpProcess.Error(client.Call("tools/list")));
    }

    [Fact]
    public void CatalogImportLandsAfterApproval()
    {
        var (backend, _) = Start();
        using var __ = backend;
        var grant = backend.Call("grant-catalog", new { label = "inventory bot" });
        using var client = new McpProcess(grant);
        Assert.Equal(["catalog_list", "catalog_get_server", "catalog_preview_import", "catalog_apply_import"], client.Call("tools/list").GetProperty("result").GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()));
        Assert.Equal(1, JsonDocument.Parse(McpProcess.Text(client.Tool("catalog_list"))).RootElement.GetProperty("serverCount").GetInt32());
        var batch = new { servers = new[] { new { id = "c1", name = "imported", host = "10.1.1.1", notes = new[] { new { id = "n1", title = "Origin", text = "CMDB" } } } }, keys = Array.Empty<object>() };
        var preview = JsonDocument.Parse(McpProcess.Text(client.Tool("catalog_preview_import", new { batch }))).RootElement.GetProperty("previewId").GetString();
        Assert.DoesNotContain("imported", backend.Call("snapshot").GetRawText());
        client.Send("tools/call", new { name = "catalog_apply_import", arguments = new { previewId = preview } });
        backend.Call("approve", new { id = Approval(backend, "catalog"), allow = true });
        Assert.Contains("\"action\":\"add\"", McpProcess.Text(client.Read()));
        var imported = backend.Call("snapshot").GetProperty("servers").EnumerateArray().Single(s => s.GetProperty("name").GetString() == "imported");
        Assert.Equal("suggested", imported.GetProperty("evidence").GetString());
        // A preview is used once.
        Assert.Contains("Importvorschau", McpProcess.Error(client.Tool("catalog_apply_import", new { previewId = preview })));
    }

    [Fact]
    public void EveryRequestOfABusyClientIsAnswered()
    {
        using var backend = new BackendProcess(Path.Combine(Path.GetTempPath(), "organizer-tests", Guid.NewGuid().ToString("N")));
        backend.Call("unlock", new { password = Backend.Password, create = true });
        using var client = new McpProcess(backend.Call("grant-catalog", new { label = "busy" }));
        for (var i = 0; i < 400; i++) client.Send("ping");
        for (var i = 0; i < 400; i++) Assert.True(client.Read().TryGetProperty("result", out _));
    }

    [Fact]
    public void AccessRules()
    {
        var (backend, server) = Start();
        using var _ = backend;
        var diagnostics = backend.Call("grant", new { serverId = server, label = "reader", scopes = new[] { "diagnostics" } });
        using (var client = new McpProcess(diagnostics))
        {
            Assert.Equal("Werkzeug ist nicht freigegeben.", McpProcess.Error(client.Tool("git_status", new { repositoryId = "repo1" })));
            Assert.Equal("Werkzeug ist nicht freigegeben.", McpProcess.Error(client.Tool("catalog_list")));
        }
        // A wrong token in the profile is refused.
        var profile = diagnostics.GetProperty("profile").GetString()!;
        File.WriteAllText(profile, File.ReadAllText(profile).Replace("\"token\":\"", "\"token\":\"0"));
        using (var client = new McpProcess(diagnostics))
            Assert.Contains("ungültig oder abgelaufen", McpProcess.Error(client.Call("tools/list")));
        // A catalog preview belongs to the grant that made it.
        using var first = new McpProcess(backend.Call("grant-catalog", new { label = "first" }));
        using var second = new McpProcess(backend.Call("grant-catalog", new { label = "second" }));
        var preview = JsonDocument.Parse(McpProcess.Text(first.Tool("catalog_preview_import", new { batch = new { servers = new[] { new { id = "c2", name = "other", host = "10.2.2.2" } }, keys = Array.Empty<object>() } }))).RootElement.GetProperty("previewId").GetString();
        Assert.Contains("gehört nicht zu dieser Freigabe", McpProcess.Error(second.Tool("catalog_apply_import", new { previewId = preview })));
        // Locking ends every grant.
        backend.Call("lock");
        Assert.Contains("ungültig oder abgelaufen", McpProcess.Error(first.Call("tools/list")));
    }
}
