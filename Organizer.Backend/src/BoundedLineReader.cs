/*
 * Reads newline-terminated messages from a text reader through a reused 8192-character buffer and
 * rejects any message longer than the configured limit. Consumed characters are wiped from the
 * buffer. After any failure or disposal, the reader stays closed.
 */
namespace Organizer;
public sealed class BoundedLineReader(TextReader reader, int maximumCharacters) : IDisposable
{
    private readonly char[] buffer = new char[8192];
    private int position;
    private int available;
    private bool failed;

    public async Task<string?> Read(CancellationToken token)
    {
        if (failed) throw new InvalidOperationException("Nachrichteneingang ist geschlossen.");
        var result = new System.Text.StringBuilder();
        try
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // The buffer is refilled only once every buffered character has been consumed; a
                // zero-length read means end of input, where an unterminated final message is
                // still returned.
                if (position == available)
                {
                    position = 0;
                    available = await reader.ReadAsync(buffer.AsMemory(), token);
                    if (available == 0) return result.Length == 0 ? null : result.ToString();
                }
                var newline = Array.IndexOf(buffer, '\n', position, available - position);
                var frameEnd = newline < 0 ? available : newline;
                var length = frameEnd - position;
                // The limit counts a trailing carriage return before it is stripped: with a limit
                // of 4, "abcd\r\n" throws because the segment length is 5.
                if (length > maximumCharacters - result.Length) throw new InvalidDataException("Nachricht ist zu groß.");
                result.Append(buffer, position, length);
                Array.Clear(buffer, position, length);
                position = frameEnd;
                if (newline >= 0)
                {
                    buffer[position++] = '\0';
                    if (result.Length > 0 && result[^1] == '\r') result.Length--;
                    return result.ToString();
                }
            }
        }
        catch
        {
            // Any exception, cancellation included, closes the reader permanently and wipes the
            // buffered text.
            failed = true;
            Array.Clear(buffer);
            throw;
        }
        finally
        {
            result.Clear();
        }
    }

    public void Dispose()
    {
        failed = true;
        Array.Clear(buffer);
    }
}
