/*
 * Performs a three-way merge of workspace data. The base, local (mine) and shared (theirs) copies
 * are serialized to JSON, each collection is split into items by object key or array id, and
 * MergeNode merges each item recursively. Build drives both public entry points: it records a
 * change entry for each item touched on either side, and a conflict for each node changed
 * differently on both sides, masking secret content in what it reports. Compare only reports,
 * while Resolve applies a mine-or-theirs choice per conflict path and converts the merged JSON
 * back into WorkspaceData.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Organizer;

public static class SharedMerge {
    private static readonly string[] Collections = ["servers", "keys", "credentials", "templates", "privateKeys", "attachments"];
    /// <summary>
    /// Builds JSON-pointer path segments: "~" must be replaced before "/", or the "~" introduced by
    /// "~1" would be escaped again; "a/b~c" becomes "a~1b~0c".
    /// </summary>
    private static string Escape(string value) => value.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal);
    private static JsonObject Node(WorkspaceData data) => JsonSerializer.SerializeToNode(SharedPayload.From(data), Json.Options)!.AsObject();
    /// <summary>
    /// Array elements each need a string "id" that is unique within the array, since ToDictionary
    /// throws on a duplicate key.
    /// </summary>
    private static Dictionary<string, JsonNode?> Items(JsonNode node) => node switch {
        JsonObject obj => obj.ToDictionary(pair => pair.Key, pair => pair.Value),
        JsonArray array => array.ToDictionary(n => n!["id"]!.GetValue<string>(), n => n),
        _ => throw new InvalidDataException("Unbekannte gemeinsame Sammlung.")
    };
    /// <summary>
    /// Takes the first non-empty "name" in the order given (theirs, mine, before) and otherwise
    /// falls back to "collection · id".
    /// </summary>
    private static string Title(string collection, string id, params JsonNode?[] nodes) => nodes.Select(n => n?["name"]?.GetValue<string>()).FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? $"{collection} · {id}";
    private static JsonNode? Public(string collection, JsonNode? node) {
        if (node == null) return null;
        if (collection == "privateKeys") return JsonValue.Create("Privates Schlüsselmaterial vorhanden (verborgen)");
        var clone = node.DeepClone();
        if (collection == "credentials") clone.AsObject().Remove("secret");
        if (collection == "attachments") {
            var content = clone["content"]?.GetValue<string>(); clone.AsObject().Remove("content");
            // Decodes nothing: it derives the decoded size from the base64 length minus padding,
            // so 8 characters ending in "==" give 8/4*3-2 = 4 bytes.
            clone["bytes"] = content == null ? 0 : content.Length / 4 * 3 - (content.EndsWith("==", StringComparison.Ordinal) ? 2 : content.EndsWith('=') ? 1 : 0);
        }
        return clone;
    }
    /// <summary>
    /// Arrays are merged by id only if every element of all three arrays is an object with an id
    /// and no array repeats an id; otherwise they are treated as single values.
    /// </summary>
    private static bool Keyed(params JsonArray[] arrays) => arrays.All(a => a.All(n => n is JsonObject obj && obj["id"] is JsonValue)) && arrays.All(a => a.Select(n => n["id"]!.GetValue<string>()).Distinct().Count() == a.Count);

    private static JsonNode? MergeNode(JsonNode? before, JsonNode? mine, JsonNode? theirs, string path, string collection, string title, string field, List<Conflict> conflicts, IReadOnlyDictionary<string, string>? choices) {
        // Unchanged locally means the shared value wins, including a shared deletion (null); a
        // change on only one side, or the same change on both sides, needs no conflict.
        if (JsonNode.DeepEquals(mine, before)) return theirs?.DeepClone();
        if (JsonNode.DeepEquals(theirs, before) || JsonNode.DeepEquals(mine, theirs)) return mine?.DeepClone();
        if (before is JsonObject b && mine is JsonObject m && theirs is JsonObject t) {
            var result = new JsonObject();
            // Keys are visited in theirs, then mine, then base order, so the result keeps the
            // shared key order and appends locally added keys.
            foreach (var key in t.Select(p => p.Key).Concat(m.Select(p => p.Key)).Concat(b.Select(p => p.Key)).Distinct()) {
                var value = MergeNode(b[key], m[key], t[key], $"{path}/{Escape(key)}", collection, title, field.Length == 0 ? key : $"{field}.{key}", conflicts, choices);
                // A key that both sides removed merges to null and is dropped, while an explicit
                // null still present on either side is kept.
                if (value != null || t.ContainsKey(key) || m.ContainsKey(key)) result[key] = value;
            }
            return result;
        }
        if (before is JsonArray ba && mine is JsonArray ma && theirs is JsonArray ta && Keyed(ba, ma, ta)) {
            var beforeItems = Items(ba); var mineItems = Items(ma); var theirsItems = Items(ta);
            var array = new JsonArray();
            foreach (var key in theirsItems.Keys.Concat(mineItems.Keys).Concat(beforeItems.Keys).Distinct()) {
                var description = title;
                // Array items under a server's notes, repositories or reminders get their own
                // title or name appended, so conflicts can be told apart.
                if (collection == "servers" && field is "notes" or "repositories" or "reminders") {
                    var name = new[] { theirsItems.GetValueOrDefault(key), mineItems.GetValueOrDefault(key), beforeItems.GetValueOrDefault(key) }.Select(n => (n?["title"] ?? n?["name"])?.GetValue<string>()).FirstOrDefault(s => !string.IsNullOrEmpty(s));
                    if (name != null) description += " · " + name;
                }
                var value = MergeNode(beforeItems.GetValueOrDefault(key), mineItems.GetValueOrDefault(key), theirsItems.GetValueOrDefault(key), $"{path}/{Escape(key)}", collection, description, $"{field}[{key}]", conflicts, choices);
                if (value != null) array.Add(value);
            }
            return array;
        }
        // Private keys are always masked, and credential secrets and attachment content are masked
        // when the conflict is the whole entry or exactly that field.
        bool hidden = collection == "privateKeys" || collection == "credentials" && (field.Length == 0 || field == "secret") || collection == "attachments" && (field.Length == 0 || field == "content");
        conflicts.Add(new(path, collection, title, field.Length == 0 ? "Ganzer Eintrag" : field, Shown(before), Shown(mine), Shown(theirs), hidden));
        // Without a "mine" choice for this path the shared value wins, so Compare (no choices)
        // yields theirs for every conflict.
        return choices != null && choices.TryGetValue(path, out var choice) && choice == "mine" ? mine?.DeepClone() : theirs?.DeepClone();
        // A masked value stays null when absent, so the report still shows whether a side has
        // content.
        JsonNode? Shown(JsonNode? value) => !hidden ? field.Length == 0 ? Public(collection, value) : value?.DeepClone() : value == null ? null : JsonValue.Create("Gespeicherter Inhalt (verborgen)");
    }

    private static (JsonObject Merged, Comparison Comparison) Build(WorkspaceData before, WorkspaceData mine, WorkspaceData theirs, IReadOnlyDictionary<string, string>? choices) {
        var b = Node(before); var m = Node(mine); var t = Node(theirs);
        // The output shape of each collection follows the shared copy: an array if theirs is an
        // array, otherwise an object keyed like the input.
        var merged = new JsonObject { ["version"] = 1 };
        var entries = new List<Entry>(); var conflicts = new List<Conflict>();
        foreach (var collection in Collections) {
            var beforeItems = Items(b[collection]!); var mineItems = Items(m[collection]!); var theirsItems = Items(t[collection]!);
            var array = new JsonArray(); var objectResult = new JsonObject();
            foreach (var key in theirsItems.Keys.Concat(mineItems.Keys).Concat(beforeItems.Keys).Distinct()) {
                var beforeValue = beforeItems.GetValueOrDefault(key); var mineValue = mineItems.GetValueOrDefault(key); var theirsValue = theirsItems.GetValueOrDefault(key);
                var path = $"/{collection}/{Escape(key)}"; var title = Title(collection, key, theirsValue, mineValue, beforeValue);
                bool localChanged = !JsonNode.DeepEquals(beforeValue, mineValue), remoteChanged = !JsonNode.DeepEquals(beforeValue, theirsValue);
                if (localChanged || remoteChanged) entries.Add(new(path, collection, title, localChanged, remoteChanged, Public(collection, beforeValue), Public(collection, mineValue), Public(collection, theirsValue)));
                var value = MergeNode(beforeValue, mineValue, theirsValue, path, collection, title, "", conflicts, choices);
                if (value != null) { if (t[collection] is JsonArray) array.Add(value); else objectResult[key] = value; }
            }
            merged[collection] = t[collection] is JsonArray ? array : objectResult;
        }
        return (merged, new Comparison([.. entries], [.. conflicts]));
    }

    public static Comparison Compare(WorkspaceData before, WorkspaceData mine, WorkspaceData theirs) => Build(before, mine, theirs, null).Comparison;
    public static WorkspaceData Resolve(WorkspaceData before, WorkspaceData mine, WorkspaceData theirs, IReadOnlyDictionary<string, string> choices) {
        var (merged, comparison) = Build(before, mine, theirs, choices);
        // The choices must match the conflicts exactly: one "mine" or "theirs" per conflict path
        // and no extra keys. They can only be checked after Build, because the conflicts come from
        // the merge itself.
        if (choices.Count != comparison.Conflicts.Length || comparison.Conflicts.Any(c => !choices.TryGetValue(c.Key, out var value) || value is not ("mine" or "theirs")))
            throw new InvalidDataException("Jeden Konflikt ausdrücklich mit eigenem oder gemeinsamem Wert auflösen.");
        return (JsonSerializer.Deserialize<SharedPayload>(merged, Json.Options) ?? throw new InvalidDataException("Zusammengeführter Bestand fehlt.")).ToData();
    }
    /// <summary>
    /// Key is the escaped path, such as "/servers/x/notes/y", that Resolve looks up in its choices.
    /// </summary>
    public sealed record Conflict(string Key, string Collection, string Title, string Field, JsonNode? Before, JsonNode? Mine, JsonNode? Theirs, bool Hidden);
    public sealed record Entry(string Key, string Collection, string Title, bool LocalChanged, bool RemoteChanged, JsonNode? Before, JsonNode? Mine, JsonNode? Theirs);
    public sealed record Comparison(Entry[] Entries, Conflict[] Conflicts);
}
