using System.Text.Json;
using System.Text.Json.Nodes;
using Organizer;

namespace Organizer.Tests;

public class LegacyImportTests
{
    static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    [Theory]
    [InlineData("it-organizer-complete-backup", "legacy-web")]
    [InlineData("it-organizer-server-package", "legacy-db")]
    public async Task AgeEncryptedBackupIsPreviewedAndImported(string format, string name)
    {
        using var backend = new Backend();
        Assert.Contains("passphrase", await backend.Fails("preview-import", new { path = Data(format + ".age"), password = "wrong passphrase" }));
        var preview = await backend.Call("preview-import", new { path = Data(format + ".age"), password = "legacy passphrase" });
        Assert.Equal(name, preview.GetProperty("servers")[0].GetProperty("name").GetString());
        Assert.Equal((1, 1, 1), (preview.GetProperty("privateKeys").GetInt32(), preview.GetProperty("credentials").GetInt32(), preview.GetProperty("attachments").GetInt32()));
        await backend.Call("apply-import", new { id = preview.GetProperty("id").GetString(), mode = "copy" });
        var snapshot = await backend.Call("snapshot");
        var server = snapshot.GetProperty("servers")[0];
        Assert.Equal(name, server.GetProperty("name").GetString());
        Assert.Equal(snapshot.GetProperty("keys")[0].GetProperty("id").GetString(), server.GetProperty("keyId").GetString());
        Assert.Single(snapshot.GetProperty("privateKeyIds").EnumerateArray());
        Assert.Equal("legacy-secret", (await backend.Call("reveal-credential", new { id = snapshot.GetProperty("credentials")[0].GetProperty("id").GetString() })).GetString());
        var attachment = server.GetProperty("notes")[0].GetProperty("attachments")[0].GetProperty("id").GetString();
        await backend.Call("export-attachment", new { id = attachment, path = backend.File("runbook.txt") });
        Assert.Equal("legacy runbook\n", File.ReadAllText(backend.File("runbook.txt")));
    }

    [Fact]
    public void ArchiveRules()
    {
        var archive = JsonNode.Parse(File.ReadAllText(Data("it-organizer-complete-backup.json")))!;
        var data = LegacyImport.ConvertArchive(JsonSerializer.SerializeToElement(archive));
        Assert.Equal((1, 1, 20), (data.HostPins.Count, data.Audit.Count, data.Settings.IdleMinutes));
        string Refused(Action<JsonNode> change)
        {
            var copy = archive.DeepClone();
            change(copy);
            return Assert.ThrowsAny<Exception>(() => LegacyImport.ConvertArchive(JsonSerializer.SerializeToElement(copy))).Message;
        }
        Assert.Contains("Schlüsselzuordnung", Refused(a => a["catalog"]!["keys"]![0]!["fingerprint"] = archive["host_pins"]![0]!["key"]!["fingerprint"]!.GetValue<string>()));
        Assert.Contains("Anhanggröße", Refused(a => a["attachments"]!["a1"]!["size"] = 99));
        Assert.Contains("Hostschlüssel", Refused(a => a["host_pins"]![0]!["key"]!["fingerprint"] = archive["catalog"]!["keys"]![0]!["fingerprint"]!.GetValue<string>()));
        Assert.Contains("Keine unterstützte", Refused(a => a["version"] = 2));
    }
}
