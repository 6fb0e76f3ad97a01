using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Utilities;
using Org.BouncyCastle.Security;
using Renci.SshNet;
using Renci.SshNet.Security;

namespace Organizer;

/// <summary>
/// SSH key records: the fingerprint is "SHA256:" and the unpadded base64 of the SHA-256 of the
/// public key blob, the form host pins use.
/// </summary>
public static class Keys
{
    public static KeyRecord Public(string text, string name)
    {
        // "type base64 [comment]"; the blob must start with the same type name.
        var parts = text.Trim().Split((char[]?)null, 3, StringSplitOptions.RemoveEmptyEntries);
        byte[] blob;
        try { blob = parts.Length >= 2 ? Convert.FromBase64String(parts[1]) : []; }
        catch (FormatException) { blob = []; }
        var type = Encoding.ASCII.GetBytes(parts.Length >= 2 ? parts[0] : "");
        if (blob.Length < 4 + type.Length || System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(blob) != type.Length || !blob.AsSpan(4, type.Length).SequenceEqual(type))
            throw new InvalidDataException("Ungültiger öffentlicher SSH-Schlüssel.");
        return Record(parts[0], blob, name);
    }

    private static KeyRecord Record(string type, byte[] blob, string name) => new()
    {
        Name = name, Type = type, PublicKey = type + " " + Convert.ToBase64String(blob),
        Fingerprint = "SHA256:" + Convert.ToBase64String(SHA256.HashData(blob)).TrimEnd('=')
    };

    public static KeyRecord Parse(string pem, string passphrase, string name)
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(pem));
        using var file = new PrivateKeyFile(stream, passphrase.Length == 0 ? null : passphrase);
        var type = file.Key.ToString()!;
        return Record(type, new KeyHostAlgorithm(type, file.Key).Data, name);
    }

    public static (KeyRecord Key, KeyMaterial Material) Generate(string name)
    {
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        var body = Convert.ToBase64String(OpenSshPrivateKeyUtilities.EncodePrivateKey(pair.Private));
        var pem = "-----BEGIN OPENSSH PRIVATE KEY-----\n" + string.Join("\n", body.Chunk(70).Select(line => new string(line))) + "\n-----END OPENSSH PRIVATE KEY-----\n";
        return (Record("ssh-ed25519", OpenSshPublicKeyUtilities.EncodePublicKey(pair.Public), name), new KeyMaterial(pem, ""));
    }

    /// <summary>
    /// The bundled helper next to the backend rewrites the key as an OpenSSH private key file
    /// protected by the password: {"pem","passphrase","password"} on standard input, the file on
    /// standard output, the reason on standard error.
    /// </summary>
    public static async Task<byte[]> ExportOpenSsh(KeyMaterial material, string password)
    {
        Validation.Password(password);
        var helper = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "itop-key-export.exe" : "itop-key-export");
        if (!File.Exists(helper)) throw new InvalidOperationException("Der mitgelieferte Schlüsselexport fehlt.");
        using var process = Process.Start(new ProcessStartInfo(helper) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true })
            ?? throw new IOException("Schlüsselexport konnte nicht gestartet werden.");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            using var output = new MemoryStream();
            var read = process.StandardOutput.BaseStream.CopyToAsync(output, timeout.Token);
            var errors = Protocol.ReadBounded(process.StandardError, 4096, timeout.Token);
            await process.StandardInput.WriteAsync(Json.Write(new { pem = material.Pem, passphrase = material.Passphrase, password }));
            process.StandardInput.Close();
            await Task.WhenAll(read, errors, process.WaitForExitAsync(timeout.Token));
            if (process.ExitCode != 0) throw new InvalidOperationException("Schlüsselexport fehlgeschlagen: " + await errors);
            return output.ToArray();
        }
        finally { if (!process.HasExited) process.Kill(true); }
    }
}
