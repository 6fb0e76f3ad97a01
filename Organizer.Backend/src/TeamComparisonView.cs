/*
 * Serves a merge comparison to a client in bounded pieces and records which side the user picks
 * for each conflict. Page returns fixed-size slices of entry and conflict rows whose values are
 * cut to short previews. Value returns a longer text window of one full value. Select collects
 * choices, and Choices hands them back as a copy. Every cut point is moved so it never splits a
 * UTF-16 surrogate pair.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Organizer;

public sealed class TeamComparisonView(SharedMerge.Comparison comparison)
{
    private readonly Dictionary<string, string> choices = new(StringComparer.Ordinal);
    /// <summary>
    /// Lookups by key for Value and Select; duplicate keys in the comparison make ToDictionary
    /// throw when the view is built.
    /// </summary>
    private readonly Dictionary<string, SharedMerge.Entry> entries = comparison.Entries.ToDictionary(e => e.Key, StringComparer.Ordinal);
    private readonly Dictionary<string, SharedMerge.Conflict> conflicts = comparison.Conflicts.ToDictionary(c => c.Key, StringComparer.Ordinal);
    public const int EntryPageSize = 24;
    public const int ConflictPageSize = 16;
    public const int TextPageSize = 8192;
    private const int PreviewSize = 1600;
    private static readonly JsonSerializerOptions DisplayJson = new(Json.Options) { WriteIndented = true };
    public int SelectedCount => choices.Count;
    public Dictionary<string, string> Choices() => new(choices, StringComparer.Ordinal);
    /// <summary>
    /// String scalars are shown raw, other nodes as indented JSON and a null node as the
    /// placeholder text, so numbers and objects are measured by their JSON length.
    /// </summary>
    private static string Text(JsonNode? value)
        => value is JsonValue scalar && scalar.TryGetValue(out string? text) ? text : value?.ToJsonString(DisplayJson) ?? "Nicht vorhanden";
    /// <summary>
    /// Values whose text fits in 1600 chars are returned unchanged. Longer ones become a string
    /// node of the first 1600 chars, or 1599 if chars 1599 and 1600 form a surrogate pair.
    /// Truncated tells the client to fetch the rest through Value.
    /// </summary>
    private static (JsonNode? Value, bool Truncated) Preview(JsonNode? value)
    {
        string text = Text(value);
        if (text.Length <= PreviewSize) return (value, false);
        int end = PreviewSize;
        if (char.IsHighSurrogate(text[end - 1]) && char.IsLowSurrogate(text[end])) end--;
        return (JsonValue.Create(text[..end]), true);
    }
    private static object Row(string key, string collection, string title, JsonNode? before, JsonNode? mine, JsonNode? theirs,
        bool localChanged = false, bool remoteChanged = false, string field = "", bool hidden = false)
    {
        var left = Preview(before); var right = Preview(mine); var incoming = Preview(theirs);
        return new { key, collection, title, localChanged, remoteChanged, field, hidden, before = left.Value, mine = right.Value, theirs = incoming.Value,
            truncated = new { before = left.Truncated, mine = right.Truncated, theirs = incoming.Truncated } };
    }
    /// <summary>
    /// Offset 0 is accepted even when count is 0, so empty lists and empty text still have a first
    /// page; any other offset must be below count. With 30 entries, 24 passes and 30 throws.
    /// </summary>
    private static void Offset(int offset, int count)
    {
        if (offset < 0 || (offset > 0 && offset >= count)) throw new InvalidDataException("Ungültige Vergleichsseite.");
    }
    public PageResult Page(int entryOffset, int conflictOffset)
    {
        Offset(entryOffset, comparison.Entries.Length); Offset(conflictOffset, comparison.Conflicts.Length);
        return new(
            entryOffset, comparison.Entries.Length, conflictOffset, comparison.Conflicts.Length,
            [.. comparison.Entries.Skip(entryOffset).Take(EntryPageSize).Select(e => Row(e.Key, e.Collection, e.Title, e.Before, e.Mine, e.Theirs, e.LocalChanged, e.RemoteChanged))],
            [.. comparison.Conflicts.Skip(conflictOffset).Take(ConflictPageSize).Select(c => Row(c.Key, c.Collection, c.Title, c.Before, c.Mine, c.Theirs, false, false, c.Field, c.Hidden))]);
    }
    public object Value(string kind, string key, string side, int offset)
    {
        JsonNode? value;
        if (kind == "entry" && entries.TryGetValue(key, out SharedMerge.Entry? entry)) value = side switch { "before" => entry.Before, "mine" => entry.Mine, "theirs" => entry.Theirs, _ => throw new InvalidDataException("Unbekannte Vergleichsspalte.") };
        else if (kind == "conflict" && conflicts.TryGetValue(key, out SharedMerge.Conflict? conflict)) value = side switch { "before" => conflict.Before, "mine" => conflict.Mine, "theirs" => conflict.Theirs, _ => throw new InvalidDataException("Unbekannte Vergleichsspalte.") };
        else throw new InvalidDataException("Vergleichswert wurde nicht gefunden.");
        string text = Text(value); Offset(offset, text.Length);
        // An offset that lands on the second half of a pair is moved back one so the window starts
        // on a whole character. The returned offset and end let the client ask for the next window
        // starting at end. Example: for a 20000-char text, offset 16384 gives end 20000.
        if (offset > 0 && char.IsLowSurrogate(text[offset]) && char.IsHighSurrogate(text[offset - 1])) offset--;
        int end = Math.Min(text.Length, offset + TextPageSize);
        if (end < text.Length && char.IsHighSurrogate(text[end - 1]) && char.IsLowSurrogate(text[end])) end--;
        return new { kind, key, side, offset, end, total = text.Length, text = text[offset..end] };
    }
    public void Select(Dictionary<string, string> batch)
    {
        // The whole batch is checked before any choice is stored, so an invalid batch changes
        // nothing; a later choice for the same conflict replaces the earlier one.
        if (batch.Count > 128 || batch.Any(p => !conflicts.ContainsKey(p.Key) || p.Value is not ("mine" or "theirs")))
            throw new InvalidDataException("Ungültige Konfliktauswahl.");
        foreach ((string key, string value) in batch) choices[key] = value;
    }

    public sealed record PageResult(
        int EntryOffset, int EntriesTotal, int ConflictOffset, int ConflictsTotal,
        object[] Entries, object[] Conflicts);
}
