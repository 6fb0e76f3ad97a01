using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Organizer;

namespace Organizer.Tests;

public class UpdateTests
{
    sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) => Task.FromResult(answer(request));
    }

    /// <summary>A publisher with a key made here, signing in the format Updates verifies.</summary>
    sealed class Publisher
    {
        readonly Ed25519PrivateKeyParameters key = new(new SecureRandom());
        public readonly byte[] KeyId = RandomNumberGenerator.GetBytes(8);
        public string PublicKey => Convert.ToBase64String([0x45, 0x64, .. KeyId, .. key.GeneratePublicKey().GetEncoded()]);

        byte[] Sign(byte[] message) { var signer = new Ed25519Signer(); signer.Init(true, key); signer.BlockUpdate(message, 0, message.Length); return signer.GenerateSignature(); }

        public string Signature(byte[] package, string comment, byte[]? keyId = null)
        {
            var blake = new Blake2bDigest(512); blake.BlockUpdate(package, 0, package.Length); var digest = new byte[64]; blake.DoFinal(digest, 0);
            var signature = Sign(digest);
            var text = $"untrusted comment: test\n{Convert.ToBase64String([0x45, 0x44, .. keyId ?? KeyId, .. signature])}\ntrusted comment: {comment}\n{Convert.ToBase64String(Sign([.. signature, .. Encoding.UTF8.GetBytes(comment)]))}\n";
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }
    }

    /// <summary>An update channel offering a package: the offer, the catalogue and the download.</summary>
    static Func<HttpClient> Channel(string version, byte[] package, string signature, Func<HttpRequestMessage, HttpResponseMessage?>? before = null)
    {
        var url = $"https://download.vendor-site.example/it-organizer-pro/{version}/IT-Organizer-Pro-{version}-{Updates.Os}-{Updates.Arch}.zip";
        var handler = new Handler(request =>
        {
            if (before?.Invoke(request) is { } early) return early;
            var path = request.RequestUri!.AbsolutePath;
            object? body = path.Contains("/v1/tauri/") ? new { version, url, signature, notes = "Neu" }
                : path.Contains("/v1/apps/") ? new { schemaVersion = 1, appId = "it-organizer-pro", channel = "stable", platform = Updates.Os, arch = Updates.Arch, version, url, sha256 = Convert.ToHexString(SHA256.HashData(package)), size = package.Length }
                : null;
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = body is null ? new ByteArrayContent(package) : new StringContent(Json.Write(body)) };
        });
        return () => new HttpClient(handler, false);
    }

    static readonly byte[] Package = Encoding.UTF8.GetBytes("package 1.2.0");

    [Fact]
    public async Task NewerSignedOfferIsFoundAndDownloaded()
    {
        using var backend = new Backend();
        var publisher = new Publisher();
        var updates = new Updates(backend.Workspace, Channel("1.2.0", Package, publisher.Signature(Package, $"it-organizer-pro 1.2.0 {Updates.Os} {Updates.Arch}")), publisher.PublicKey, "1.1.2");
        var offer = JsonSerializer.SerializeToElement(await updates.Check(), Json.Options);
        Assert.True(offer.GetProperty("available").GetBoolean());
        Assert.Equal("1.2.0", offer.GetProperty("version").GetString());
        await updates.Download(backend.File("update.zip"));
        Assert.Equal(Package, File.ReadAllBytes(backend.File("update.zip")));
    }

    [Fact]
    public async Task MissingOffersAndBadPackagesAreRefused()
    {
        using var backend = new Backend();
        var publisher = new Publisher();
        var comment = $"it-organizer-pro 1.2.0 {Updates.Os} {Updates.Arch}";
        async Task<string> Refused(Func<HttpClient> channel, bool download = false, string installed = "1.1.2")
        {
            var updates = new Updates(backend.Workspace, channel, publisher.PublicKey, installed);
            if (!download) return (await Assert.ThrowsAnyAsync<Exception>(updates.Check)).Message;
            await updates.Check();
            return (await Assert.ThrowsAnyAsync<Exception>(() => updates.Download(backend.File("update.zip")))).Message;
        }
        async Task<bool> Available(HttpResponseMessage answer) => JsonSerializer.SerializeToElement(await new Updates(backend.Workspace, Channel("1.2.0", Package, "", _ => answer), publisher.PublicKey, "1.1.2").Check(), Json.Options).GetProperty("available").GetBoolean();

        Assert.False(await Available(new HttpResponseMessage(HttpStatusCode.NoContent)));
        Assert.False(await Available(new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("{\"error\":\"Kein passendes Tauri-Release gefunden.\"}") }));
        Assert.Contains("HTTP 404", await Refused(Channel("1.2.0", Package, "", _ => new HttpResponseMessage(HttpStatusCode.NotFound))));
        Assert.Contains("nicht neuer", await Refused(Channel("1.2.0", Package, publisher.Signature(Package, comment)), installed: "1.2.0"));
        Assert.Contains("Digitale Signatur", await Refused(Channel("1.2.0", Package, new Publisher().Signature(Package, comment, publisher.KeyId))));
        Assert.Contains("Paketidentität", await Refused(Channel("1.2.0", Package, publisher.Signature(Package, "it-organizer-pro 1.3.0 windows x86_64"))));
        // The catalogue describes the signed package, but other bytes arrive.
        Assert.Contains("verändert", await Refused(Channel("1.2.0", Package, publisher.Signature(Package, comment), request => request.RequestUri!.AbsolutePath.EndsWith(".zip") ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Encoding.UTF8.GetBytes("package 1.2.1")) } : null), download: true));
        // The vault is locked while the package downloads.
        Assert.Equal("APP_LOCKED", await Refused(Channel("1.2.0", Package, publisher.Signature(Package, comment), request => { if (request.RequestUri!.AbsolutePath.EndsWith(".zip")) backend.Workspace.Lock(); return null; }), download: true));
    }

    static readonly string[] Members =
    [
        "LICENSE", "LIESMICH.md", "licenses/LICENSE", "licenses/NotoEmoji-OFL.txt", "licenses/SourceCodePro-LICENSE.md",
        "licenses/THIRD-PARTY-NOTICES.txt", "licenses/UnicodeFallback-OFL.txt", "BUILD-INFO.json", "build-status.json",
        "IT-Organizer-Pro/itop-key-export.exe", "IT-Organizer-Pro/itop-legacy-import.exe", "IT-Organizer-Pro/itop-team-crypto.exe",
        "IT-Organizer-Pro/Organizer.Backend.exe", "IT-Organizer-Pro/IT-Organizer-Pro.exe"
    ];

    static byte[] Zip(string version, params string[] members)
    {
        using var output = new MemoryStream();
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
            foreach (var member in members)
                using (var writer = new StreamWriter(zip.CreateEntry("windows-x64/" + member).Open()))
                    writer.Write(member == "build-status.json" ? Json.Write(new { version, platform = "windows-x64" }) : member + " " + version);
        return output.ToArray();
    }

    [Fact]
    public void PackageIsStagedAppliedOrRolledBack()
    {
        var folder = Path.Combine(Path.GetTempPath(), "organizer-tests", Guid.NewGuid().ToString("N"), "IT-Organizer-Pro");
        Directory.CreateDirectory(folder);
        var frontend = Path.Combine(folder, "IT-Organizer-Pro.exe");
        File.WriteAllText(frontend, "old frontend");

        using (var package = new WindowsUpdatePackage(frontend, "1.1.2"))
        {
            Assert.Contains("unerwartete", Assert.Throws<InvalidDataException>(() => package.Stage(Zip("1.2.0", [.. Members, "IT-Organizer-Pro/extra.dll"]), "1.2.0")).Message);
        }
        using (var package = new WindowsUpdatePackage(frontend, "1.1.2"))
        {
            package.Stage(Zip("1.2.0", Members), "1.2.0");
            Assert.Throws<IOException>(() => package.Apply(() => throw new IOException("start failed")));
            Assert.True(package.RollbackComplete);
        }
        Assert.Equal("old frontend", File.ReadAllText(frontend));
        Assert.False(File.Exists(Path.Combine(folder, "Organizer.Backend.exe")));
        using (var package = new WindowsUpdatePackage(frontend, "1.1.2"))
        {
            package.Stage(Zip("1.2.0", Members), "1.2.0");
            var started = false;
            package.Apply(() => started = true);
            Assert.True(started);
        }
        Assert.Equal("IT-Organizer-Pro/IT-Organizer-Pro.exe 1.2.0", File.ReadAllText(frontend));
        Assert.Equal("IT-Organizer-Pro/Organizer.Backend.exe 1.2.0", File.ReadAllText(Path.Combine(folder, "Organizer.Backend.exe")));
        Assert.True(File.Exists(Path.Combine(folder, ".itop-release-info", "licenses", "LICENSE")));
        Assert.Empty(Directory.GetDirectories(folder, ".itop-update-*"));
    }
}
