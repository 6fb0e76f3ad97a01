/*
 * Runs an external helper executable once per operation, writing one JSON request to its standard
 * input and parsing one JSON reply from its standard output. Identity deserializes the reply
 * directly, while Encrypt and Decrypt go through Bytes to pull out a single base64 property. Every
 * call funnels into Invoke, which bounds the run at 20 seconds, kills the helper on every exit
 * path and zeroes request and reply buffers once they are no longer needed.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace Organizer.Team;

/// <summary>Drives the bundled encryption helper without shell interpolation or argument quoting pitfalls.</summary>
public sealed class AgeCrypto(string executable)
{
    /// <summary>
    /// Cap on helper stdout bytes; Encrypt's 40,000,000-byte plaintext limit alone is 53,333,336
    /// base64 characters, leaving headroom for ciphertext overhead and JSON framing.
    /// </summary>
    const int MaxOutput = 56000000;

    public async Task<TeamIdentity> Identity(CancellationToken cancel = default)
    {
        var bytes = await Invoke(new { operation = "identity" }, cancel);
        // The reply is zeroed whether or not deserialization succeeds; a null result counts as an
        // invalid reply.
        try { return JsonSerializer.Deserialize<TeamIdentity>(bytes, TeamJson.Options) ?? throw new InvalidOperationException("Verschlüsselungsantwort ist ungültig."); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public async Task<byte[]> Encrypt(string[] recipients, byte[] plaintext, CancellationToken cancel = default)
    {
        if (plaintext.Length > 40000000) throw new ArgumentException("Gemeinsamer Datenbestand ist zu groß.");
        return await Bytes(new { operation = "encrypt", recipients, plaintext = Convert.ToBase64String(plaintext) }, "ciphertext", cancel);
    }

    public Task<byte[]> Decrypt(string identity, byte[] ciphertext, CancellationToken cancel = default)
        => ciphertext.Length <= 41000000
            ? Bytes(new { operation = "decrypt", identity, ciphertext = Convert.ToBase64String(ciphertext) }, "plaintext", cancel)
            : throw new ArgumentException("Verschlüsselter Datenbestand ist zu groß.");

    async Task<byte[]> Bytes(object request, string property, CancellationToken cancel)
    {
        var response = await Invoke(request, cancel);
        try
        {
            using var document = JsonDocument.Parse(response);
            // Malformed JSON, a missing property or bad base64 all become the same
            // InvalidOperationException; the decoded array is a separate copy, so zeroing the
            // reply leaves it intact.
            return document.RootElement.GetProperty(property).GetBytesFromBase64();
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException)
        {
            throw new InvalidOperationException("Verschlüsselungsantwort ist ungültig.");
        }
        finally { CryptographicOperations.ZeroMemory(response); }
    }

    async Task<byte[]> Invoke(object request, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        if (!Path.IsPathFullyQualified(executable) || !File.Exists(executable)) throw new InvalidOperationException("Der mitgelieferte Verschlüsselungshelfer fehlt.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using var process = new Process { StartInfo = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true } };
        var input = JsonSerializer.SerializeToUtf8Bytes(request, TeamJson.Options);
        Task<byte[]>? read = null;
        Task<byte[]>? errors = null;
        var transferred = false;
        // Once the linked token has fired, any failure in this block is rethrown as
        // OperationCanceledException carrying the caller's token if the caller cancelled, else the
        // timeout token.
        try
        {
            if (!process.Start()) throw new InvalidOperationException("Verschlüsselungshelfer konnte nicht gestartet werden.");
            // Cancellation or timeout kills the helper, closing its pipes so the pending reads and
            // the exit wait finish.
            using var registration = timeout.Token.Register(KillProcess);
            var writer = WriteInputAsync();
            read = Read(process.StandardOutput.BaseStream, MaxOutput, timeout.Token);
            // Standard error is drained concurrently so the helper can't stall on a full pipe; its
            // contents are only zeroed.
            errors = Read(process.StandardError.BaseStream, 4096, timeout.Token);
            Task[] transfers = [writer, read, errors, process.WaitForExitAsync(timeout.Token)];
            await Task.WhenAll(transfers);
            if (process.ExitCode != 0) throw new InvalidOperationException("Verschlüsselung fehlgeschlagen: Identität, Freigabe und Datenbestand prüfen.");
            transferred = true;
            return await read;
        }
        catch (Exception) when (timeout.IsCancellationRequested) { throw new OperationCanceledException("Verschlüsselung abgebrochen oder Zeitlimit erreicht.", cancel.IsCancellationRequested ? cancel : timeout.Token); }
        finally
        {
            KillProcess();
            CryptographicOperations.ZeroMemory(input);
            // Stdout is zeroed unless it was returned, which includes the nonzero-exit case; a
            // returned array belongs to the caller.
            if (!transferred && read is { IsCompletedSuccessfully: true }) CryptographicOperations.ZeroMemory(read.Result);
            if (errors is { IsCompletedSuccessfully: true }) CryptographicOperations.ZeroMemory(errors.Result);
        }

        void KillProcess()
        {
            // Errors from a process that never started or has already exited are ignored, so this
            // can run from both the registration and the finally block.
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
        }

        async Task WriteInputAsync()
        {
            // Closing stdin in finally gives the helper end of input even when the write fails.
            try
            {
                await process.StandardInput.BaseStream.WriteAsync(input, timeout.Token);
            }
            finally { process.StandardInput.Close(); }
        }
    }

    /// <summary>
    /// Copies in 64 KiB chunks and throws IOException once the total would pass limit, e.g. 4,050
    /// buffered bytes plus a 64-byte read exceeds 4096; both buffers are zeroed afterwards.
    /// </summary>
    static async Task<byte[]> Read(Stream stream, int limit, CancellationToken cancel)
    {
        using var output = new MemoryStream();
        var bytes = new byte[64 * 1024];
        try
        {
            for (int read; (read = await stream.ReadAsync(bytes, cancel)) > 0;)
            {
                if (output.Length + read > limit) throw new IOException("Verschlüsselungsantwort überschreitet das Größenlimit.");
                output.Write(bytes, 0, read);
            }
            return output.ToArray();
        }
        finally { CryptographicOperations.ZeroMemory(bytes); CryptographicOperations.ZeroMemory(output.GetBuffer()); }
    }
}
