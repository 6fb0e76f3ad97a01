/*
 * Checks for and downloads signed updates of the native app. Check fetches the JSON feed and its
 * minisign signature, verifies them, and picks this platform's artifact, which it stores in
 * pending. Download needs that stored artifact: it fetches the package, compares size and SHA-256
 * with the signed values, and writes the file only if the workspace is still unlocked in the same
 * generation. Both share one gate, so they never overlap.
 */
namespace Organizer;

using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

/// <summary>Signierte Updates aus dem Server-Katalog; nur das Paket wird gespeichert.</summary>
public sealed class Updates(Workspace workspace) {
    /// <summary>
    /// One slot shared by Check and Download; WaitAsync(0) makes a second caller fail at once
    /// instead of waiting.
    /// </summary>
    readonly SemaphoreSlim gate = new(1);
    readonly Workspace app = workspace;
    /// <summary>
    /// Holds the version and artifact from the last successful Check; null until then and cleared
    /// when a new Check starts.
    /// </summary>
    JsonElement? pending;
    public const string Feed = "https://zenrimex.com/updates/it-organizer-pro/native.json";
    public const string PublicKey = "RWSbjDZ6jskBvBmclv/BfBliaeYlXm2ViIplpmVO3lNQVMfSMEs7gZSg";
    public static readonly string Current = typeof(Updates).Assembly.GetName().Version!.ToString(3);

    /// <summary>
    /// Redirects are not followed, so a 3xx reply is not a success status and Get throws.
    /// </summary>
    static HttpClient Client() => new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// Enforces max twice: once from the declared Content-Length, then while streaming, for servers
    /// that omit or understate it. With max 262144, the read that pushes the total past 262144
    /// throws.
    /// </summary>
    static async Task<byte[]> Get(HttpClient client, string url, int max, CancellationToken token) {
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > max) throw new InvalidDataException("Download ist zu groß.");
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        using var result = new MemoryStream();
        var buffer = new byte[65536];
        while (await stream.ReadAsync(buffer, token) is > 0 and var read) {
            if (result.Length + read > max) throw new InvalidDataException("Download überschreitet das Größenlimit.");
            result.Write(buffer, 0, read);
        }
        return result.ToArray();
    }
    /// <summary>
    /// Accepts only plain https URLs on the default port under the download path, with no user
    /// info, query, fragment or percent sign in the path.
    /// </summary>
    public static bool TrustedUrl(string url) {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.Host == "zenrimex.com" &&
               uri.Port == 443 && uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0 &&
               uri.AbsolutePath.StartsWith("/downloads/it-organizer-pro/") && !uri.AbsolutePath.Contains('%');
    }
    /// <summary>
    /// Expects four lines: untrusted comment, key id plus file signature, trusted comment, global
    /// signature. The key is 2 + 8 + 32 = 42 bytes and the file signature 2 + 8 + 64 = 74 bytes.
    /// The 8-byte key ids must match.
    /// </summary>
    public static void Verify(byte[] bytes, string signature, string publicKey = PublicKey) {
        var lines = signature.Replace("\r", "").TrimEnd('\n').Split('\n');
        if (lines.Length != 4 || !lines[0].StartsWith("untrusted comment: ") || !lines[2].StartsWith("trusted comment: ")) throw new InvalidDataException("Ungültiges Signaturformat.");
        var key = Convert.FromBase64String(publicKey);
        var file = Convert.FromBase64String(lines[1]);
        var sig = Convert.FromBase64String(lines[3]);
        if (key.Length != 42 || key[0] != 0x45 || key[1] != 0x64 || file.Length != 74 || file[0] != 0x45 || file[1] != 0x44 || !file.AsSpan(2, 8).SequenceEqual(key.AsSpan(2, 8)) || sig.Length != 64) throw new InvalidDataException("Signaturschlüssel oder Algorithmus stimmt nicht.");
        var digest = new Blake2bDigest(512);
        digest.BlockUpdate(bytes, 0, bytes.Length);
        var hash = new byte[64];
        digest.DoFinal(hash, 0);
        bool Check(byte[] message, byte[] signed) {
            var verifier = new Ed25519Signer();
            // The Ed25519 key starts after the 2-byte prefix and 8-byte id.
            verifier.Init(false, new Ed25519PublicKeyParameters(key, 10));
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signed);
        }
        var payload = file[10..];
        // First the file signature over the BLAKE2b-512 hash is checked. Then the global signature
        // is checked over that signature plus the trusted comment text; [17..] drops the
        // 17-character "trusted comment: " prefix.
        if (!Check(hash, payload) || !Check([.. payload, .. System.Text.Encoding.UTF8.GetBytes(lines[2][17..])], sig)) throw new InvalidDataException("Digitale Signatur ist ungültig.");
    }
    /// <summary>
    /// For example "linux-x64"; every system that is neither Linux nor Windows is labeled macos.
    /// </summary>
    public static string Platform => (OperatingSystem.IsLinux() ? "linux" : OperatingSystem.IsWindows() ? "windows" : "macos") + "-" + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
    public async Task<object> Check() {
        if (!await gate.WaitAsync(0)) throw new InvalidOperationException("Update-Prüfung läuft bereits.");
        try {
            pending = null;
            using var client = Client();
            // One 25-second budget covers both the feed and the signature request.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            byte[] bytes;
            // A missing feed (404) means nothing has been published yet, not an error.
            try { bytes = await Get(client, Feed, 262144, timeout.Token); } catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound) {
                return new { available = false, message = "Für die native Ausgabe wurde noch kein Update veröffentlicht.", current = Current };
            }
            var signature = System.Text.Encoding.UTF8.GetString(await Get(client, Feed + ".minisig", 16000, timeout.Token));
            Verify(bytes, signature, PublicKey);
            using var document = JsonDocument.Parse(bytes);
            var release = document.RootElement;
            if (Api.S(release, "format") != "it-organizer-native-update-v1") throw new InvalidDataException("Update gehört nicht zur nativen App.");
            var version = Api.S(release, "version");
            // A version that does not parse, or is not newer, counts as up to date; e.g. 1.4.10 >
            // 1.4.9 compares numerically.
            if (!Version.TryParse(version, out var parsed) || parsed <= Version.Parse(Current)) return new { available = false, message = "Die installierte Ausgabe ist aktuell.", current = Current };
            if (!release.GetProperty("platforms").TryGetProperty(Platform, out var artifact)) return new { available = false, message = "Für dieses System liegt noch kein passendes Paket vor.", current = Current };
            if (!TrustedUrl(Api.S(artifact, "url")) || !System.Text.RegularExpressions.Regex.IsMatch(Api.S(artifact, "sha256"), "^[a-fA-F0-9]{64}$") || artifact.GetProperty("size").GetInt64() is < 1 or > 512L * 1024 * 1024) throw new InvalidDataException("Update-Paket ist ungültig.");
            // Serializing copies the values out of the document, which the using statement
            // disposes when Check returns.
            pending = JsonSerializer.SerializeToElement(new { version, artifact });
            return new { available = true, file = Path.GetFileName(new Uri(Api.S(artifact, "url")).AbsolutePath), version, notes = Api.S(release, "notes"), current = Current };
        } finally { gate.Release(); }
    }
    public async Task<object> Download(string path) {
        if (!await gate.WaitAsync(0)) throw new InvalidOperationException("Update-Vorgang läuft bereits.");
        try {
            if (pending is not { } release) throw new InvalidOperationException("Zuerst nach Updates suchen.");
            var artifact = release.GetProperty("artifact");
            // Taken before the long download so a lock or generation change during it can be
            // detected afterward.
            var generation = app.Generation;
            using var client = Client();
            var bytes = await Get(client, Api.S(artifact, "url"), 512 * 1024 * 1024, CancellationToken.None);
            // Size and hash come from the signed manifest; ToHexString yields uppercase, hence the
            // case-insensitive compare.
            if (bytes.Length != artifact.GetProperty("size").GetInt64() || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(Api.S(artifact, "sha256"), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update wurde verändert oder unvollständig geladen.");
            if (!app.Unlocked || app.Generation != generation) throw new InvalidOperationException("APP_LOCKED");
            CryptoStore.WriteAtomic(path, bytes);
            // Applied on non-Windows systems, except for .tar.gz packages.
            if (!OperatingSystem.IsWindows() && !path.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase)) CryptoStore.Private(path);
            return new { file = path, saved = true, version = Api.S(release, "version"), message = "Paket wurde anhand des signierten Manifests geprüft. App schließen und heruntergeladenes Paket installieren." };
        } finally { gate.Release(); }
    }
}
