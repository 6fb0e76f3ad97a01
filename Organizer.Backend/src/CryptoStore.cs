using System.Security.Cryptography;
using System.Text.Json;

namespace Organizer;

/// <summary>
/// An encrypted file: the salt its key was derived with, and AES-GCM's nonce, tag and ciphertext.
/// </summary>
public sealed record Envelope(string Format, byte[] Salt, byte[] Nonce, byte[] Tag, byte[] Ciphertext);

/// <summary>
/// Vault files, backups and exports: PBKDF2-SHA256 derives the key from the passphrase, AES-GCM
/// encrypts the JSON payload. A payload of version 3 is a whole WorkspaceStore; version 2 (and the
/// older version 1) is the local WorkspaceData alone.
/// </summary>
public static class CryptoStore
{
    private const string Format = "it-organizer-vault";
    private const int Iterations = 600_000;

    public static void SafePath(string path)
    {
        // A link is refused, so no read or write follows it somewhere else.
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\0') || new FileInfo(path).LinkTarget is not null)
            throw new InvalidDataException("Ungültiger oder verlinkter Dateipfad.");
    }

    public static void Private(string path, bool directory = false)
    {
        if (OperatingSystem.IsWindows()) return;
        File.SetUnixFileMode(path, directory ? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute : UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    public static Envelope Read(string path)
    {
        SafePath(path);
        if (new FileInfo(path).Length > 64_000_000) throw new InvalidDataException("Datei ist zu groß.");
        try
        {
            var envelope = JsonSerializer.Deserialize<Envelope>(File.ReadAllBytes(path), Json.Options);
            if (envelope is { Format: Format, Salt.Length: 32, Nonce.Length: 12, Tag.Length: 16, Ciphertext: not null }) return envelope;
        }
        catch (JsonException) { }
        throw new InvalidDataException("Keine verschlüsselte Arbeitsbereichsdatei.");
    }

    public static byte[] Derive(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);

    public static byte[] Encrypt(WorkspaceData data, byte[] key, byte[] salt) => Seal(JsonSerializer.SerializeToUtf8Bytes(data, Json.Options), key, salt);
    public static byte[] EncryptStore(WorkspaceStore store, byte[] key, byte[] salt) => Seal(JsonSerializer.SerializeToUtf8Bytes(store, Json.Options), key, salt);

    private static byte[] Seal(byte[] plain, byte[] key, byte[] salt)
    {
        try
        {
            var nonce = RandomNumberGenerator.GetBytes(12);
            var cipher = new byte[plain.Length];
            var tag = new byte[16];
            using (var aes = new AesGcm(key, 16)) aes.Encrypt(nonce, plain, cipher, tag);
            return JsonSerializer.SerializeToUtf8Bytes(new Envelope(Format, salt, nonce, tag, cipher), Json.Options);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public static WorkspaceData Decrypt(Envelope envelope, byte[] key) => DecryptStore(envelope, key).Local;

    public static WorkspaceStore DecryptStore(Envelope envelope, byte[] key)
    {
        var plain = new byte[envelope.Ciphertext.Length];
        try
        {
            try { using var aes = new AesGcm(key, 16); aes.Decrypt(envelope.Nonce, envelope.Ciphertext, envelope.Tag, plain); }
            catch (CryptographicException) { throw new InvalidDataException("Passphrase ist falsch oder die Datei ist beschädigt."); }
            using var document = JsonDocument.Parse(plain);
            var version = document.RootElement.GetProperty("version").GetInt32();
            if (version == 3) { var store = document.RootElement.Deserialize<WorkspaceStore>(Json.Options)!; store.NativeV3 = true; return store; }
            if (version is not (1 or 2)) throw new InvalidDataException("Unbekanntes Format.");
            var data = document.RootElement.Deserialize<WorkspaceData>(Json.Options)!;
            // The older single-record format is upgraded in memory; the first save keeps a copy.
            if (version == 1) { data.Version = 2; data.MigratedFromV1 = true; }
            return new WorkspaceStore { Local = data };
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public static void WriteAtomic(string path, byte[] bytes, bool keepPrevious = false)
    {
        SafePath(path);
        var temporary = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(temporary, options)) { stream.Write(bytes); stream.Flush(true); }
            // The replaced file stays as path + ".previous" when asked for.
            if (keepPrevious && File.Exists(path)) File.Replace(temporary, path, path + ".previous");
            else File.Move(temporary, path, true);
        }
        finally { File.Delete(temporary); }
    }

    public static void Export(WorkspaceData data, string path, string password)
    {
        Validation.Password(password);
        var salt = RandomNumberGenerator.GetBytes(32);
        var key = Derive(password, salt);
        try { WriteAtomic(path, Encrypt(data, key, salt)); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
}
