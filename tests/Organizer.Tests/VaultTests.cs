using System.Text.Json;
using Organizer;

namespace Organizer.Tests;

public class VaultTests
{
    [Fact]
    public void ReadmeSessionRunsInTheBackendProcess()
    {
        var directory = Path.Combine(Path.GetTempPath(), "organizer-tests", Guid.NewGuid().ToString("N"));
        using (var backend = new BackendProcess(directory))
        {
            Assert.False(backend.Call("status").GetProperty("workspace").GetProperty("exists").GetBoolean());
            backend.Call("unlock", new { password = Backend.Password, create = true });
            // A line that is not JSON is answered with an error, and the next request still is.
            backend.Process.StandardInput.WriteLine("not json");
            var id = backend.Call("save-server", new { server = new { name = "web1", host = "127.0.0.1", user = "root" } }).GetString();
            backend.Call("activity");
            Assert.Equal(id, backend.Call("snapshot").GetProperty("servers")[0].GetProperty("id").GetString());
            backend.Call("lock");
            backend.Wait(line => line.TryGetProperty("notification", out var n) && n.GetString() == "locked");
            Assert.False(backend.Call("status").GetProperty("workspace").GetProperty("unlocked").GetBoolean());
            backend.Call("unlock", new { password = Backend.Password });
        }
        // End of input locked the vault and ended the program; the vault opens again.
        using var again = new BackendProcess(directory);
        Assert.Single(again.Call("unlock", new { password = Backend.Password }).GetProperty("servers").EnumerateArray());
    }

    [Fact]
    public async Task CreateOpenAndPassphraseRules()
    {
        using var backend = new Backend(create: false);
        Assert.Contains("12 bis", await backend.Fails("unlock", new { password = "short", create = true }));
        await backend.Call("unlock", new { password = Backend.Password, create = true });
        Assert.Contains("bereits entsperrt", await backend.Fails("unlock", new { password = Backend.Password }));
        await backend.Call("lock");
        Assert.Equal("APP_LOCKED", await backend.Fails("snapshot"));
        Assert.Contains("Passphrase ist falsch", await backend.Fails("unlock", new { password = "wrong passphrase!" }));
        Assert.Contains("existiert bereits", await backend.Fails("unlock", new { password = Backend.Password, create = true }));
        await backend.Call("unlock", new { password = Backend.Password });
        Assert.True((await backend.Call("status")).GetProperty("workspace").GetProperty("unlocked").GetBoolean());
    }

    [Fact]
    public async Task ChangePasswordKeepsThePreviousFile()
    {
        using var backend = new Backend();
        Assert.Contains("Bisherige", await backend.Fails("change-password", new { current = "wrong passphrase!", password = "new passphrase 2026" }));
        await backend.Call("change-password", new { current = Backend.Password, password = "new passphrase 2026" });
        await backend.Call("lock");
        Assert.Contains("Passphrase ist falsch", await backend.Fails("unlock", new { password = Backend.Password }));
        await backend.Call("unlock", new { password = "new passphrase 2026" });
        Assert.True(File.Exists(backend.Workspace.FilePath + ".previous"));
    }

    [Fact]
    public async Task ServersTemplatesAndNameClash()
    {
        using var backend = new Backend();
        var id = await backend.AddServer("web1");
        Assert.Contains("bereits vergeben", await backend.Fails("save-server", new { server = new { name = "WEB1", host = "10.0.0.2" } }));
        await backend.Call("archive-server", new { id });
        await backend.Call("favorite", new { id });
        var server = await backend.Server(id);
        Assert.True(server.GetProperty("archived").GetBoolean());
        Assert.True(server.GetProperty("favorite").GetBoolean());
        Assert.Equal(["Server angelegt", "Server archiviert"], server.GetProperty("history").EnumerateArray().Select(h => h.GetProperty("text").GetString()));
        var template = (await backend.Call("save-template", new { id, name = "Linux" })).GetString();
        var saved = (await backend.Call("snapshot")).GetProperty("templates")[0];
        Assert.Equal("", saved.GetProperty("host").GetString());
        Assert.Equal(1, (await backend.Call("delete-template", new { id = template })).GetInt32());
    }

    [Fact]
    public async Task NotesAndAttachments()
    {
        using var backend = new Backend();
        var server = await backend.AddServer("web1");
        var note = (await backend.Call("save-note", new { serverId = server, note = new { title = "Setup", text = "apt" } })).GetString();
        File.WriteAllText(backend.File("readme.txt"), "attached");
        var attachment = (await backend.Call("attach", new { serverId = server, noteId = note, path = backend.File("readme.txt") })).GetString();
        await backend.Call("export-attachment", new { id = attachment, path = backend.File("out.txt") });
        Assert.Equal("attached", File.ReadAllText(backend.File("out.txt")));
        await backend.Call("archive-note", new { serverId = server, id = note });
        await backend.Call("remove-attachment", new { id = attachment });
        var saved = (await backend.Server(server)).GetProperty("notes")[0];
        Assert.True(saved.GetProperty("archived").GetBoolean());
        Assert.Empty(saved.GetProperty("attachments").EnumerateArray());
        Assert.Contains("Exportziel", await backend.Fails("export-audit", new { path = Path.Combine(backend.Workspace.DirectoryPath, "x") }));
    }

    [Fact]
    public async Task RepositoriesAndCredentials()
    {
        using var backend = new Backend();
        var server = await backend.AddServer("web1");
        var repository = (await backend.Call("save-repository", new { serverId = server, repository = new { name = "app", remote = "git@example.org:team/app.git", path = "/srv/app" } })).GetString();
        Assert.Contains("Git-Remote", await backend.Fails("save-repository", new { serverId = server, repository = new { name = "bad", remote = "ftp://x" } }));
        var credential = (await backend.Call("save-credential", new { credential = new { name = "deploy", serverId = server, repositoryId = repository, secret = "s3cret" } })).GetString();
        // An empty secret on an existing credential keeps the stored one.
        await backend.Call("save-credential", new { credential = new { id = credential, name = "deploy token", serverId = server, repositoryId = repository, secret = "" } });
        Assert.Equal("s3cret", (await backend.Call("reveal-credential", new { id = credential })).GetString());
        Assert.DoesNotContain("s3cret", (await backend.Call("snapshot")).GetRawText());
        await backend.Call("remove-repository", new { serverId = server, id = repository });
        Assert.Equal("", (await backend.Call("snapshot")).GetProperty("credentials")[0].GetProperty("repositoryId").GetString());
        Assert.Equal(1, (await backend.Call("delete-credential", new { id = credential })).GetInt32());
        var password = (await backend.Call("generate-password", new { length = 30, symbols = false, requestId = 7 }));
        Assert.Equal(30, password.GetProperty("password").GetString()!.Length);
        Assert.All(password.GetProperty("password").GetString()!, c => Assert.True(char.IsLetterOrDigit(c)));
        Assert.Equal(8, (await backend.Call("generate-password", new { vnc = true })).GetProperty("password").GetString()!.Length);
    }

    [Fact]
    public async Task RemindersRepeat()
    {
        using var backend = new Backend();
        var server = await backend.AddServer("web1");
        var once = (await backend.Call("save-reminder", new { serverId = server, reminder = new { title = "Patch", kind = "maintenance", due = "2026-01-01" } })).GetString();
        var weekly = (await backend.Call("save-reminder", new { serverId = server, reminder = new { title = "Rotate", kind = "rotation", due = "2026-01-01", repeatDays = 7 } })).GetString();
        Assert.Contains("Terminart", await backend.Fails("save-reminder", new { serverId = server, reminder = new { title = "X", kind = "party", due = "2026-01-01" } }));
        await backend.Call("complete-reminder", new { serverId = server, id = once });
        await backend.Call("complete-reminder", new { serverId = server, id = weekly });
        var reminders = (await backend.Server(server)).GetProperty("reminders");
        Assert.True(reminders[0].GetProperty("done").GetBoolean());
        Assert.False(reminders[1].GetProperty("done").GetBoolean());
        Assert.Equal(DateOnly.FromDateTime(DateTime.Today).AddDays(7).ToString("yyyy-MM-dd"), reminders[1].GetProperty("due").GetString());
        Assert.Equal(1, (await backend.Call("delete-reminder", new { serverId = server, id = once })).GetInt32());
    }

    [Fact]
    public async Task VncProfileNeedsThisServersPasswordAndAGateway()
    {
        using var backend = new Backend();
        var server = await backend.AddServer("desk");
        var credential = (await backend.Call("save-credential", new { credential = new { name = "vnc", serverId = server, secret = "vncpass1" } })).GetString();
        Assert.Contains("Passwort dieses Servers", await backend.Fails("save-vnc-profile", new { id = server, profile = new { transport = "direct", host = "127.0.0.1", port = 5901, credentialId = "other" } }));
        Assert.Contains("VNC-Transport", await backend.Fails("save-vnc-profile", new { id = server, profile = new { transport = "telnet", host = "127.0.0.1", port = 5901, credentialId = credential } }));
        Assert.Contains("SSH-Gateway", await backend.Fails("save-vnc-profile", new { id = server, profile = new { transport = "ssh", host = "127.0.0.1", port = 5901, gatewayId = "missing", credentialId = credential } }));
        await backend.Call("save-vnc-profile", new { id = server, profile = new { transport = "ssh", host = "127.0.0.1", port = 5901, credentialId = credential } });
        Assert.Equal("ssh", (await backend.Server(server)).GetProperty("vnc").GetProperty("transport").GetString());
    }

    [Fact]
    public async Task SshKeys()
    {
        using var backend = new Backend();
        var server = await backend.AddServer("web1");
        var key = (await backend.Call("generate-key", new { name = "deploy", serverId = server })).GetString();
        Assert.Equal(key, (await backend.Server(server)).GetProperty("keyId").GetString());
        await backend.Call("export-public", new { id = key, path = backend.File("deploy.pub") });
        // Importing the same public key again finds the record by its fingerprint.
        Assert.Equal(key, (await backend.Call("import-key", new { path = backend.File("deploy.pub"), name = "again" })).GetString());
        Assert.Contains("Schlüsselzuordnung", await backend.Fails("assign-key", new { keyId = key, serverId = server, expectedKeyId = "stale" }));
        await backend.Call("save-key", new { id = key, name = "deploy-2026", purpose = "CI" });
        var rotated = (await backend.Call("rotate-key", new { id = key })).GetString();
        var snapshot = await backend.Call("snapshot");
        Assert.Equal(rotated, (await backend.Server(server)).GetProperty("keyId").GetString());
        Assert.True(snapshot.GetProperty("keys")[0].GetProperty("archived").GetBoolean());
        Assert.Equal("deploy-2026-neu", snapshot.GetProperty("keys")[1].GetProperty("name").GetString());
        await backend.Call("archive-key", new { id = key });
        await backend.Call("assign-key", new { keyId = rotated, serverId = server, remove = true });
        Assert.Equal("", (await backend.Server(server)).GetProperty("keyId").GetString());
        Assert.Contains("bestätigen", await backend.Fails("delete-key", new { id = rotated }));
        await backend.Call("delete-key", new { id = rotated, confirmed = true });
        Assert.DoesNotContain(rotated, (await backend.Call("snapshot")).GetProperty("privateKeyIds").EnumerateArray().Select(x => x.GetString()));
    }

    [Fact]
    public async Task KeyExports()
    {
        using var backend = new Backend();
        var key = (await backend.Call("generate-key", new { name = "deploy" })).GetString();
        await backend.Call("export-private-key", new { id = key, path = backend.File("id_deploy"), password = "export passphrase" });
        var file = File.ReadAllText(backend.File("id_deploy"));
        Assert.StartsWith("-----BEGIN OPENSSH PRIVATE KEY-----", file);
        // The file is protected by the export password and still holds the same key.
        Assert.ThrowsAny<Exception>(() => Keys.Parse(file, "", "x"));
        var fingerprint = (await backend.Call("snapshot")).GetProperty("keys")[0].GetProperty("fingerprint").GetString();
        Assert.Equal(fingerprint, Keys.Parse(file, "export passphrase", "x").Fingerprint);
        await backend.Call("export-key", new { id = key, path = backend.File("key.itbackup"), password = "export passphrase", @private = true });
        var preview = await backend.Call("preview-import", new { path = backend.File("key.itbackup"), password = "export passphrase" });
        Assert.Equal(1, preview.GetProperty("privateKeys").GetInt32());
    }

    [Fact]
    public async Task ServerPackagesCopyReplaceAndSkip()
    {
        using var source = new Backend();
        var server = await source.AddServer("web1");
        await source.Call("generate-key", new { name = "deploy", serverId = server });
        await source.Call("save-credential", new { credential = new { name = "pw", serverId = server, secret = "packaged" } });
        await source.Call("export-server", new { id = server, path = source.File("web1.itpkg"), password = "package passphrase", @private = true });

        using var target = new Backend();
        var local = await target.AddServer("web1", "10.0.0.9");
        await target.Call("save-credential", new { credential = new { name = "local pw", serverId = local, secret = "kept" } });
        async Task<JsonElement> Import(string mode, object? extra = null)
        {
            var preview = await target.Call("preview-import", new { path = source.File("web1.itpkg"), password = "package passphrase" });
            Assert.Equal(["web1"], preview.GetProperty("conflicts").EnumerateArray().Select(x => x.GetString()));
            return await target.Call("apply-import", Backend.With(extra, new { id = preview.GetProperty("id").GetString(), mode }));
        }
        Assert.Equal(1, (await Import("skip")).GetProperty("skipped").GetInt32());
        Assert.Equal(1, (await Import("copy")).GetProperty("added").GetInt32());
        Assert.Contains("web1 (2)", (await target.Call("snapshot")).GetProperty("servers").EnumerateArray().Select(s => s.GetProperty("name").GetString()));
        Assert.Contains("bestätigen", await target.Fails("apply-import", new { id = (await target.Call("preview-import", new { path = source.File("web1.itpkg"), password = "package passphrase" })).GetProperty("id").GetString(), mode = "replace" }));
        var replaced = await Import("replace", new { confirmed = true, credentialMode = "keep" });
        Assert.Equal((1, 0), (replaced.GetProperty("replaced").GetInt32(), replaced.GetProperty("added").GetInt32()));
        var snapshot = await target.Call("snapshot");
        Assert.Equal("127.0.0.1", (await target.Server(local)).GetProperty("host").GetString());
        Assert.Equal(["local pw", "pw"], snapshot.GetProperty("credentials").EnumerateArray().Where(c => c.GetProperty("serverId").GetString() == local).Select(c => c.GetProperty("name").GetString()).Order());
        await Import("replace", new { confirmed = true, credentialMode = "replace" });
        Assert.Equal(["pw"], (await target.Call("snapshot")).GetProperty("credentials").EnumerateArray().Where(c => c.GetProperty("serverId").GetString() == local).Select(c => c.GetProperty("name").GetString()));
        Assert.Contains("Importoption", await target.Fails("apply-import", new { id = (await target.Call("preview-import", new { path = source.File("web1.itpkg"), password = "package passphrase" })).GetProperty("id").GetString(), mode = "merge" }));

        // Skip keeps a desktop's gateway that was skipped for its local match pointing at that match.
        var gateway = await source.AddServer("gw");
        var desk = await source.AddServer("desk");
        var vnc = (await source.Call("save-credential", new { credential = new { name = "vnc", serverId = desk, secret = "vncpass1" } })).GetString();
        await source.Call("save-vnc-profile", new { id = desk, profile = new { transport = "ssh", host = "127.0.0.1", port = 5901, gatewayId = gateway, credentialId = vnc } });
        await source.Call("backup", new { path = source.File("all.itbackup"), password = "backup passphrase" });
        var localGateway = await target.AddServer("gw");
        var all = await target.Call("preview-import", new { path = source.File("all.itbackup"), password = "backup passphrase" });
        Assert.Equal(1, (await target.Call("apply-import", new { id = all.GetProperty("id").GetString(), mode = "skip" })).GetProperty("added").GetInt32());
        var imported = (await target.Call("snapshot")).GetProperty("servers").EnumerateArray().Single(s => s.GetProperty("name").GetString() == "desk");
        Assert.Equal(localGateway, imported.GetProperty("vnc").GetProperty("gatewayId").GetString());
    }

    [Fact]
    public async Task StalePreviewIsRefused()
    {
        using var backend = new Backend();
        await backend.AddServer("web1");
        await backend.Call("backup", new { path = backend.File("b.itbackup"), password = "backup passphrase" });
        var preview = (await backend.Call("preview-import", new { path = backend.File("b.itbackup"), password = "backup passphrase" })).GetProperty("id").GetString();
        // The catalogue changed since the preview.
        await backend.AddServer("web2");
        Assert.Contains("seit der Vorschau", await backend.Fails("apply-import", new { id = preview, mode = "copy" }));
        // A newer preview replaces the older one, and a lock ends them all.
        var first = (await backend.Call("preview-import", new { path = backend.File("b.itbackup"), password = "backup passphrase" })).GetProperty("id").GetString();
        await backend.Call("preview-import", new { path = backend.File("b.itbackup"), password = "backup passphrase" });
        Assert.Contains("abgelaufen", await backend.Fails("apply-import", new { id = first, mode = "copy" }));
        Assert.Contains("Passphrase ist falsch", await backend.Fails("preview-import", new { path = backend.File("b.itbackup"), password = "wrong passphrase!" }));
    }

    [Fact]
    public async Task SshConfigImportPreviewsUnlessConfirmed()
    {
        using var backend = new Backend();
        var text = "Host web1\n  HostName 10.0.0.5\n  User deploy\n  Port 2222\nHost *.internal\n  User nobody\nHost db1\n  HostName 10.0.0.6\n";
        var preview = await backend.Call("import-ssh", new { text });
        Assert.Equal(["web1", "db1"], preview.GetProperty("servers").EnumerateArray().Select(s => s.GetProperty("name").GetString()));
        Assert.Equal(2222, preview.GetProperty("servers")[0].GetProperty("port").GetInt32());
        Assert.Empty((await backend.Call("snapshot")).GetProperty("servers").EnumerateArray());
        Assert.Equal(2, (await backend.Call("import-ssh", new { text, confirmed = true })).GetProperty("added").GetInt32());
        Assert.Equal(0, (await backend.Call("import-ssh", new { text, confirmed = true })).GetProperty("added").GetInt32());
    }

    [Fact]
    public async Task InventoryAndAuditExports()
    {
        using var backend = new Backend();
        var server = await backend.AddServer("web1");
        await backend.Call("save-credential", new { credential = new { name = "pw", serverId = server, secret = "never exported" } });
        backend.Workspace.Audit(server, "Benutzer", "connection_test", "completed", "true");
        await backend.Call("export-inventory", new { path = backend.File("inventory.json") });
        var inventory = File.ReadAllText(backend.File("inventory.json"));
        Assert.Contains("web1", inventory);
        Assert.DoesNotContain("never exported", inventory);
        await backend.Call("export-audit", new { id = server, path = backend.File("audit.json") });
        Assert.Equal("connection_test", JsonDocument.Parse(File.ReadAllText(backend.File("audit.json"))).RootElement[0].GetProperty("action").GetString());
    }

    [Fact]
    public async Task BackupsManualAutomaticAndFailed()
    {
        using var backend = new Backend();
        await backend.AddServer("web1");
        await backend.Call("backup", new { path = backend.File("manual.itbackup"), password = "backup passphrase" });
        Assert.Equal(backend.File("manual.itbackup"), (await backend.Call("snapshot")).GetProperty("settings").GetProperty("lastBackupPath").GetString());
        Assert.Contains("12 bis", await backend.Fails("save-settings", new { settings = new { backupDirectory = backend.File("auto"), backupPassphrase = "short" } }));
        await backend.Call("save-settings", new { settings = new { backupDirectory = backend.File("auto"), backupPassphrase = "auto passphrase 1", backupRetention = 2, idleMinutes = 30 } });
        backend.Api.Tick();
        Assert.Single(Directory.GetFiles(backend.File("auto"), "*.itbackup"));
        Assert.NotEqual("", (await backend.Call("snapshot")).GetProperty("settings").GetProperty("nextBackupAt").GetString());
        // The folder is replaced by a file: the automatic backup fails and status shows it.
        Directory.Delete(backend.File("auto"), true);
        File.WriteAllText(backend.File("auto"), "");
        await backend.Call("save-settings", new { settings = new { backupHours = 1 } });
        backend.Api.Tick();
        Assert.NotEqual("", (await backend.Call("status")).GetProperty("backupError").GetString());
        File.Delete(backend.File("auto"));
        await backend.Call("retry-backup");
        Assert.Equal("", (await backend.Call("status")).GetProperty("backupError").GetString());
        Assert.Single(Directory.GetFiles(backend.File("auto"), "*.itbackup"));
    }

    [Fact]
    public async Task RestoreFromBackupAndPreviousFile()
    {
        using var backend = new Backend();
        await backend.AddServer("web1");
        await backend.Call("backup", new { path = backend.File("b.itbackup"), password = "backup passphrase" });
        await backend.AddServer("web2");
        var preview = await backend.Call("preview-backup", new { path = backend.File("b.itbackup"), password = "backup passphrase" });
        Assert.Equal(1, preview.GetProperty("restoreImpact").GetProperty("removedServers").GetInt32());
        Assert.Contains("bestätigen", await backend.Fails("restore-backup", new { id = preview.GetProperty("id").GetString(), password = "restored passphrase" }));
        await backend.Call("restore-backup", new { id = preview.GetProperty("id").GetString(), password = "restored passphrase", confirmed = true });
        Assert.False(backend.Workspace.Unlocked);
        Assert.Equal(["web1"], (await backend.Call("unlock", new { password = "restored passphrase" })).GetProperty("servers").EnumerateArray().Select(s => s.GetProperty("name").GetString()));
        // The file before the last save is offered as the previous state, while locked too.
        await backend.AddServer("web3");
        await backend.Call("lock");
        var previous = await backend.Call("preview-previous", new { password = "restored passphrase" });
        Assert.Equal(["web1"], previous.GetProperty("servers").EnumerateArray().Select(s => s.GetProperty("name").GetString()));
        await backend.Call("restore-backup", new { id = previous.GetProperty("id").GetString(), password = Backend.Password, confirmed = true });
        Assert.Single((await backend.Call("unlock", new { password = Backend.Password })).GetProperty("servers").EnumerateArray());
    }
}
