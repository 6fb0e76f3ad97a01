/*
 * Dispatches named JSON commands from the front end to the workspace, the remote session layer,
 * the broker and the update checker, and returns one result object per command. Call first serves
 * the commands allowed while locked (status, unlock, lock, and backup preview and restore). It
 * then requires an unlocked workspace, opens an optional edit scope from contextId, baseRevision
 * and editToken, checks team read and write access, and refuses output paths inside the workspace
 * directory before the main switch. Data changes run as lambdas passed to Workspace.Change, and
 * reads go through Workspace.Read or Workspace.Clone. Imports and restores take two steps: a
 * decrypted file is held under a random id for five minutes and must be taken back with the same
 * kind, while Tick expires those previews, drives workspace, team and broker housekeeping, and
 * writes scheduled encrypted backups.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace Organizer;

/// <summary>
/// Broker and Monitor are assigned after construction; Broker is dereferenced directly by many
/// commands and by Tick, so it must be set before either runs, while Monitor is only reached
/// through ?. and may stay null.
/// </summary>
public sealed class Api
{
    private readonly Updates updates;
    /// <summary>
    /// Decrypted backup or import candidates keyed by a random 32-character hex id; the tuple holds
    /// the data, an expiry in Environment.TickCount64 milliseconds and the kind ("backup" or
    /// "import") that TakePreview must match. PreviewCore clears the map before inserting, so after
    /// each preview it holds one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, (WorkspaceData Data, long Expiry, string Kind)> previews = new();
    /// <summary>
    /// Serializes Preview so that the generation check, the clear and the insert of two concurrent
    /// previews cannot interleave.
    /// </summary>
    private readonly object previewGate = new();
    /// <summary>
    /// Commands that modify stored data. When the workspace is shared or a contextId is sent, Call
    /// demands a matching edit expectation and a writable team before running them. The comparison
    /// is ordinal, so names must match exactly.
    /// </summary>
    private static readonly HashSet<string> DataMutations = new(StringComparer.Ordinal)
    {
        "save-server","archive-server","favorite","save-note","archive-note","attach","remove-attachment",
        "save-repository","remove-repository","save-vnc-profile","save-credential","delete-credential","assign-key",
        "generate-key","import-key","save-key","archive-key","delete-key","rotate-key","apply-import","import-ssh",
        "save-reminder","complete-reminder","delete-reminder","save-template","delete-template",
        "team-invite","team-revoke-member","team-cancel-invitation"
    };
    /// <summary>
    /// TickCount64 deadline before which Tick skips automatic backup after a failure; the initial
    /// zero lets the first attempt run at once.
    /// </summary>
    private long backupRetryAfter;
    /// <summary>
    /// Message of the last failed automatic backup, reported by status and emptied after a
    /// successful run.
    /// </summary>
    private string backupError = "";
    public Api(Workspace workspace)
    {
        Workspace = workspace;
        // Updates and RemoteSessions receive the same workspace instance this class works on.
        updates = new Updates(workspace);
        Remote = new RemoteSessions(workspace);
    }
    public Workspace Workspace { get; }
    public RemoteSessions Remote { get; }
    /// <summary>
    /// Runs on lock: drops every decrypted preview and disposes the remote session layer.
    /// </summary>
    public void ClearPreviews() { previews.Clear(); Remote.Dispose(); }
    public Broker Broker { get; set; } = null!;
    public SystemLock Monitor { get; set; } = null!;

    /// <summary>
    /// Returns the property only when it is a JSON string, and fallback when it is missing, null or
    /// of another type; for example {"id":5} gives "" for S(a,"id").
    /// </summary>
    public static string S(JsonElement a, string name, string fallback = "") => a.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : fallback;
    /// <summary>
    /// True only for a literal JSON true; a missing property, false, the string "true" or 1 all
    /// give false, so confirmation flags must be sent as booleans.
    /// </summary>
    public static bool B(JsonElement a, string name) => a.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Deserializes the property from its raw JSON text; GetProperty throws KeyNotFoundException
    /// when the property is absent.
    /// </summary>
    public static T D<T>(JsonElement a, string name) => Json.Read<T>(a.GetProperty(name).GetRawText());
    /// <summary>
    /// Looks up by exact id; SingleOrDefault throws if two servers share the id, and a missing id
    /// becomes an InvalidDataException.
    /// </summary>
    private static Server Find(WorkspaceData d, string id) => d.Servers.SingleOrDefault(s => s.Id == id) ?? throw new InvalidDataException("Server wurde nicht gefunden.");
    /// <summary>
    /// Appends an entry stamped with the local date as yyyy-MM-dd.
    /// </summary>
    private static void History(Server s, string text) => s.History.Add(new HistoryEntry(text, DateTime.Today.ToString("yyyy-MM-dd")));

    /// <summary>
    /// Each command reads its arguments from a; unknown names reach the default branch and throw.
    /// </summary>
    public async Task<object?> Call(string method, JsonElement a)
    {
        // This switch runs before the lock check, so its commands work while the workspace is
        // locked.
        switch(method)
        {
            // Monitor may be null, in which case its status is reported as null.
            case "status": return new { Workspace = Workspace.Status(), Broker = Broker.State(), Monitor = Monitor?.Status(), BackupError = backupError };
            case "unlock":
                // With a monitor attached, the desktop must be unlocked before the password is
                // even tried.
                Monitor?.RequireUnlockedDesktop();
                Workspace.Unlock(S(a,"password"), B(a,"create"));
                return Workspace.Snapshot();
            // Previews are dropped on lock so decrypted data from other files does not outlive the
            // session.
            case "lock": Workspace.Lock(); ClearPreviews(); return true;
            case "preview-previous":
                // Builds a synthetic argument object so the file beside the workspace with a
                // .previous suffix takes the same preview path as a user-chosen backup.
                return Preview(JsonSerializer.SerializeToElement(new { path = Workspace.FilePath + ".previous", password = S(a,"password") }), "backup");
            case "preview-backup": return Preview(a, "backup");
            case "restore-backup":
                // Restore needs a boolean confirmation and a password accepted by
                // Validation.Password; that password is handed to Workspace.Replace.
                if(!B(a,"confirmed")) throw new InvalidOperationException("Ersetzen ausdrücklich bestätigen.");
                Validation.Password(S(a,"password"));
                // TakePreview returns a clone, so the edits below do not touch the held preview.
                var restored=TakePreview(S(a,"id"),"backup");
                // Clearing the backup directory and passphrase stops the restored workspace from
                // resuming automatic backups with the settings stored inside the backup.
                restored.Settings.BackupDirectory="";
                restored.Settings.BackupPassphrase="";
                Workspace.Replace(restored,S(a,"password"));
                previews.Clear();
                return true;
        }
        // Everything below needs an unlocked workspace; APP_LOCKED is a fixed marker text the
        // caller can match on.
        if(!Workspace.Unlocked) throw new InvalidOperationException("APP_LOCKED");
        var expected=S(a,"contextId");
        // requestId is the client's base revision, or -1 when baseRevision is absent or not an
        // integer.
        var requestId=a.TryGetProperty("baseRevision",out var reqElement)&&reqElement.TryGetInt64(out var parsedRequest)?parsedRequest:-1;
        var editToken=S(a,"editToken");
        // With a contextId, ExpectEdit returns a disposable scope that lasts until Call returns,
        // across awaits; without one, using on null does nothing.
        using var edit=expected.Length>0?Workspace.ExpectEdit(expected,requestId,editToken):null;
        // In a shared workspace data mutations need the edit expectation even when no contextId
        // was sent, and the team must allow writing.
        if(DataMutations.Contains(method)&&(Workspace.Shared||expected.Length>0)){Workspace.RequireEditExpectation(expected,requestId,editToken);Workspace.DemandWritableTeam();}
        // All other commands need read access to the current team; the listed ones are exempt, so
        // they still work when that access is refused.
        if(method is not ("activity" or "snapshot" or "team-select" or "team-create" or "team-remove" or "team-refresh" or "team-prepare" or "remote-close" or "revoke" or "team-join" or "change-password" or "save-settings"))Workspace.DemandReadableTeam();
        // Commands that write to a path chosen by the caller.
        if(method is "backup" or "export-key" or "export-private-key" or "export-server" or "export-public" or "export-audit" or "export-inventory" or "export-attachment" or "download-update"){
            // External artifacts may live anywhere, but never inside the active encrypted workspace directory.
            var artifact = Path.GetFullPath(S(a, "path"));
            // Compares full paths case-insensitively; the separator suffix keeps a sibling from
            // matching, so with workspace C:\w the target C:\w\x.bin is refused while C:\w2\x.bin
            // is allowed.
            if (artifact.Equals(Workspace.DirectoryPath, StringComparison.OrdinalIgnoreCase) || artifact.StartsWith(Workspace.DirectoryPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Exportziel außerhalb des internen Datenverzeichnisses wählen.");
        }
        // Mutating cases edit the data object d in place inside Workspace.Change lambdas.
        switch(method)
        {
            case "activity": Workspace.Activity(); return true;
            case "snapshot": return Workspace.Snapshot();
            case "revoke":
                Broker.Revoke(S(a,"id"));
                return true;
            case "change-password": Workspace.ChangePassword(S(a,"current"),S(a,"password")); return true;
            case "save-server": return Workspace.Change(d =>
            {
                var server = D<Server>(a, "server");
                // -1 means a new server; otherwise the stored entry is replaced whole by the
                // incoming object.
                var existing = d.Servers.FindIndex(x => x.Id == server.Id);
                // Names must be unique ignoring case, except against the server's own entry.
                if (d.Servers.Any(x => x.Id != server.Id && x.Name.Equals(server.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException("Servername ist bereits vergeben.");
                // History is added to the incoming object, so the list the client sent is what
                // gets extended.
                History(server, existing < 0 ? "Server angelegt" : "Server bearbeitet");
                if (existing < 0) d.Servers.Add(server); else d.Servers[existing] = server;
                // RevokeServer is called after every change to a server's connection data, here
                // and in the repository, key and archive commands.
                Broker.RevokeServer(server.Id);
                return server.Id;
            });
            case "archive-server": return Workspace.Change(d =>
            {
                // Toggles the archived flag; calling twice restores the previous state.
                var s = Find(d, S(a,"id")); s.Archived = !s.Archived; History(s, s.Archived ? "Server archiviert" : "Server wiederhergestellt"); Broker.RevokeServer(s.Id); return true;
            });
            // Toggles the flag without a history entry or broker revocation.
            case "favorite": return Workspace.Change(d => { var f = Find(d, S(a,"id")); f.Favorite = !f.Favorite; return true; });
            case "save-note": return Workspace.Change(d =>
            {
                // A note takes today's date on every save; its server must exist.
                var s = Find(d, S(a,"serverId")); var n = D<Note>(a, "note"); n.Date = DateTime.Today.ToString("yyyy-MM-dd");
                var i = s.Notes.FindIndex(x => x.Id == n.Id); if (i < 0) s.Notes.Add(n); else s.Notes[i] = n; History(s, "Notiz gespeichert: " + n.Title); return n.Id;
            });
            // Single throws InvalidOperationException when no note has the given id.
            case "archive-note": return Workspace.Change(d => { var srv = Find(d,S(a,"serverId")); var note=srv.Notes.Single(n=>n.Id==S(a,"id")); note.Archived=!note.Archived; History(srv,"Notizarchiv geändert: "+note.Title); return true; });
            case "attach": return Workspace.Change(d =>
            {
                // The path passes CryptoStore.SafePath before it is opened; the size must be
                // between 1 and 5,000,000 bytes, so empty files are refused as well.
                var path = S(a,"path"); CryptoStore.SafePath(path); var info = new FileInfo(path); if (info.Length is <= 0 or > 5_000_000) throw new InvalidDataException("Anhang darf höchstens 5 MB groß sein.");
                // Content is stored once in d.Attachments under a fresh id, and the note keeps
                // only a reference carrying the name and length.
                var s = Find(d, S(a,"serverId")); var n = s.Notes.Single(n => n.Id == S(a,"noteId")); var id = Guid.NewGuid().ToString("N");
                var content = File.ReadAllBytes(path); d.Attachments[id] = new Attachment(Path.GetFileName(path), content); n.Attachments.Add(new AttachmentRef(id, Path.GetFileName(path), content.LongLength)); return id;
            });
            // The content is fetched inside Workspace.Read and written after it returns; an
            // unknown id throws KeyNotFoundException from the dictionary indexer.
            case "export-attachment": CryptoStore.WriteAtomic(S(a, "path"), Workspace.Read(d => d.Attachments[S(a,"id")].Content), false); return true;
            case "remove-attachment": return Workspace.Change(d =>
            {
                // References are stripped from every note of every server before the content is
                // deleted, so no note points at a missing attachment.
                var rid=S(a,"id");foreach(var s in d.Servers)foreach(var n in s.Notes)n.Attachments.RemoveAll(x=>x.Id==rid);
                d.Attachments.Remove(rid);return true;
            });
            case "save-repository": return Workspace.Change(d =>
            {
                // A repository with an unknown id is appended; an existing one is replaced whole.
                var s = Find(d, S(a,"serverId")); var r = D<Repository>(a, "repository"); var i = s.Repositories.FindIndex(x => x.Id == r.Id);
                if (i < 0) s.Repositories.Add(r); else s.Repositories[i] = r; History(s, "Git-Zuordnung gespeichert: " + r.Name); Broker.RevokeServer(s.Id); return r.Id;
            });
            case "remove-repository": return Workspace.Change(d =>
            {
                var rs=Find(d,S(a,"serverId"));rs.Repositories.RemoveAll(r=>r.Id==S(a,"id"));
                // Credentials bound to the removed repository are kept but lose the binding.
                foreach(var c in d.Credentials.Where(c=>c.RepositoryId==S(a,"id")))c.RepositoryId="";
                Broker.RevokeServer(rs.Id);History(rs,"Git-Zuordnung entfernt");return true;
            });
            case "generate-password":
                // Echoes the optional requestId so the client can pair answers with requests;
                // GetUInt64 throws if it is not a non-negative integer.
                return new{Password=PasswordGenerator.Generate(a),RequestId=a.TryGetProperty("requestId",out var passwordRequest)?passwordRequest.GetUInt64():0UL};
            case "save-vnc-profile":
            {
                var saved=Workspace.Change(d=>
                {
                    var server=Find(d,S(a,"id"));var profile=D<VncProfile>(a,"profile");
                    // A chosen credential must be a password credential of this same server.
                    if(profile.CredentialId.Length>0&&!d.Credentials.Any(c=>c.Id==profile.CredentialId&&c.ServerId==server.Id&&c.Kind=="password"))throw new InvalidDataException("Ein Passwort dieses Servers auswählen.");
                    // For SSH transport the gateway is GatewayId, or the server itself when empty;
                    // it must be an unarchived server whose protocol is SSH.
                    if(profile.Transport=="ssh"&&!d.Servers.Any(s=>s.Id==(profile.GatewayId.Length==0?server.Id:profile.GatewayId)&&s.Protocol=="SSH"&&!s.Archived))throw new InvalidDataException("Aktiven SSH-Gateway auswählen.");
                    server.Vnc=profile;return true;
                });
                // Runs only after Change succeeded, since any exception above skips it.
                Remote.ProfileChanged(S(a,"id"));
                return saved;
            }
            case "save-credential": return Workspace.Change(d =>
            {
                var c = D<Credential>(a, "credential"); var i = d.Credentials.FindIndex(x => x.Id == c.Id);
                // On update an empty secret keeps the stored one, so a client can edit a
                // credential without resending the secret.
                if (i >= 0 && c.Secret.Length == 0) c.Secret = d.Credentials[i].Secret;
                // A credential without a server skips the repository check entirely.
                if (c.ServerId.Length > 0)
                {
                    var server = Find(d, c.ServerId); if (c.RepositoryId.Length > 0 && !server.Repositories.Any(r => r.Id == c.RepositoryId)) throw new InvalidDataException("Repository gehört nicht zum ausgewählten Server.");
                }
                if (i < 0) d.Credentials.Add(c); else d.Credentials[i] = c; return c.Id;
            });
            // Returns the plain secret; Single throws when the id is unknown.
            case "reveal-credential": return Workspace.Read(d => d.Credentials.Single(c => c.Id == S(a,"id")).Secret);
            // Returns the RemoveAll count, zero for an unknown id.
            case "delete-credential": return Workspace.Change(d => d.Credentials.RemoveAll(c => c.Id == S(a,"id")));
            case "assign-key": return Workspace.Change(d =>
            {
                var key = d.Keys.Single(k => k.Id == S(a,"keyId")); var s = Find(d, S(a,"serverId"));
                // Assigning sets the server's or repository's KeyId to this key. Removing clears
                // it only if it currently points at this key, so removing k1 from a server holding
                // k2 leaves k2 in place. Archived keys or servers block only assigning.
                var remove = B(a, "remove");
                if (!remove && (key.Archived || s.Archived)) throw new InvalidDataException("Aktiven Server und Schlüssel auswählen.");
                var repositoryId = S(a,"repositoryId");
                if (repositoryId.Length == 0) { if (!remove || s.KeyId == key.Id) s.KeyId = remove ? "" : key.Id; }
                else { var repository = s.Repositories.Single(r => r.Id == repositoryId); if (!remove || repository.KeyId == key.Id) repository.KeyId = remove ? "" : key.Id; }
                // The history entry is written even when the removal changed nothing.
                Broker.RevokeServer(s.Id); History(s, remove ? "Schlüsselzuordnung gelöst" : "SSH-Schlüssel zugeordnet: " + key.Name); return true;
            });
            case "generate-key": var kp = Keys.Generate(S(a,"name")); return SaveKey(kp.Key, kp.Material, S(a,"serverId"));
            case "import-key":
            {
                // The path passes SafePath; key files must be between 1 and 1,000,000 bytes.
                var path = S(a, "path"); CryptoStore.SafePath(path); var info = new FileInfo(path); if (info.Length is <= 0 or > 1_000_000) throw new InvalidDataException("Schlüsseldatei ist zu groß."); var text = File.ReadAllText(path);
                // Text containing PRIVATE KEY is treated as private material with the given
                // passphrase; anything else is parsed as a public key.
                var material = text.Contains("PRIVATE KEY") ? new KeyMaterial(text, S(a, "password")) : null;
                // The name defaults to the file name.
                var key = material is null ? Keys.Public(text, S(a, "name", Path.GetFileName(path))) : Keys.Parse(text, material.Passphrase, S(a, "name", Path.GetFileName(path)));
                return SaveKey(key, material, S(a, "serverId"));
            }
            case "save-key": return Workspace.Change(d =>
            {
                var k = d.Keys.Single(k => k.Id == S(a,"id")); k.Name = S(a,"name"); k.Purpose = S(a,"purpose"); return k.Id;
            });
            // Any server may use the key, so all broker grants are revoked.
            case "archive-key": return Workspace.Change(d => { var arch = d.Keys.Single(k=>k.Id==S(a,"id")); arch.Archived=!arch.Archived; Broker.RevokeAll(); return true; });
            case "delete-key": return Workspace.Change(d =>
            {
                // The confirmation is checked inside the lambda, before anything is removed.
                if(!B(a,"confirmed"))throw new InvalidOperationException("Entfernen ausdrücklich bestätigen.");
                var id=S(a,"id");d.Keys.RemoveAll(k=>k.Id==id);d.PrivateKeys.Remove(id);
                // Every server and repository reference to the deleted key is cleared.
                foreach(var s in d.Servers){if(s.KeyId==id)s.KeyId="";foreach(var r in s.Repositories)if(r.KeyId==id)r.KeyId="";}Broker.RevokeAll();return true;
            });
            case "rotate-key": return Workspace.Change(d =>
            {
                // The new key is named by the name argument, or the old name plus "-neu"; its
                // private material is stored under the new id.
                var old = d.Keys.Single(k=>k.Id==S(a,"id")); var next = Keys.Generate(S(a,"name",old.Name+"-neu")); d.Keys.Add(next.Key); d.PrivateKeys[next.Key.Id]=next.Material;
                // All server and repository references move to the new key; the old one is kept
                // but archived.
                foreach(var s in d.Servers) { if (s.KeyId == old.Id) s.KeyId = next.Key.Id; foreach (var r in s.Repositories) if (r.KeyId == old.Id) r.KeyId = next.Key.Id; }
                old.Archived=true; Broker.RevokeAll(); return next.Key.Id;
            });
            case "export-key":
            {
                // Works on a detached copy, so the export file is built outside Workspace.Read and
                // Change.
                var snapshot=Workspace.Clone();var id=S(a,"id");
                var export=new WorkspaceData{Keys=snapshot.Keys.Where(k=>k.Id==id).ToList()};
                // Private material is included only with the private flag and when it exists.
                if(B(a,"private")&&snapshot.PrivateKeys.TryGetValue(id,out var material))export.PrivateKeys[id]=material;
                CryptoStore.Export(export,S(a,"path"),S(a,"password"));return true;
            }
            case "export-private-key":
            {
                // The material is taken inside Read; the slow asynchronous export then runs
                // outside it.
                var key=Workspace.Read(d=>d.PrivateKeys.TryGetValue(S(a,"id"),out var m)?m:throw new InvalidOperationException("Kein privater Schlüssel vorhanden."));
                // Generation is captured so the write below can detect a lock or reopen during the
                // export.
                var generation=Workspace.Generation;
                var bytes=await Keys.ExportOpenSsh(key,S(a,"password"));
                // If the generation changed, nothing is written and APP_LOCKED is reported; the
                // exported bytes are zeroed whether the write succeeded or not.
                try{return Workspace.Read(d=>{if(Workspace.Generation!=generation)throw new InvalidOperationException("APP_LOCKED");CryptoStore.WriteAtomic(S(a,"path"),bytes,false);return true;});}
                finally{CryptographicOperations.ZeroMemory(bytes);}
            }
            // Writes the public key followed by one newline.
            case "export-public": CryptoStore.WriteAtomic(S(a,"path"), Encoding.UTF8.GetBytes(Workspace.Read(d => d.Keys.Single(k=>k.Id==S(a,"id")).PublicKey) + "\n"), false); return true;
            case "export-server": case "export-inventory": case "export-audit": {
                if (method == "export-server")
                {
                    var snapshot = Workspace.Clone();
                    var server = Find(snapshot, S(a, "id"));
                    // Key ids used by the server and its repositories; unassigned entries add
                    // empty strings to the set.
                    var ids = server.Repositories.Select(r => r.KeyId).Append(server.KeyId).ToHashSet();
                    var attachmentIds = server.Notes.SelectMany(n => n.Attachments).Select(x => x.Id).ToHashSet();
                    var export = new WorkspaceData
                    {
                        Servers = new() { server },
                        Keys = snapshot.Keys.Where(k => ids.Contains(k.Id)).ToList(),
                        Attachments = snapshot.Attachments.Where(x => attachmentIds.Contains(x.Key)).ToDictionary()
                    };
                    // Private keys and the server's credentials go out only with the private flag;
                    // otherwise the package holds the server, its public keys and its attachments.
                    if (B(a, "private"))
                    {
                        export.PrivateKeys = snapshot.PrivateKeys.Where(x => ids.Contains(x.Key)).ToDictionary();
                        export.Credentials = snapshot.Credentials.Where(c => c.ServerId == server.Id).ToList();
                    }
                    CryptoStore.Export(export, S(a, "path"), S(a, "password")); return true;
                }
                if (method == "export-inventory")
                {
                    var snapshot = Workspace.Clone();
                    // Lists names, hosts and fingerprints but no secrets, written as plain JSON
                    // without encryption.
                    var inventory = new {
                        Format = "it-organizer-recovery-inventory", Version = 1, CreatedUtc = DateTimeOffset.UtcNow,
                        Servers = snapshot.Servers.Select(s => new { s.Name, s.Host, s.Port, s.User, s.Project, s.Owner, s.Network, s.KeyId }),
                        Keys = snapshot.Keys.Select(k => new { k.Id, k.Name, k.Fingerprint }),
                        Credentials = snapshot.Credentials.Select(c => new { c.Name, c.ServerId, c.Kind }),
                        Note = "Enthält keine Geheimnisse und ersetzt keine verschlüsselte Komplettsicherung."
                    };
                    CryptoStore.WriteAtomic(S(a, "path"), Encoding.UTF8.GetBytes(Json.Write(inventory)), false); return true;
                }
                // An empty id exports every audit entry; otherwise only those of that server.
                CryptoStore.WriteAtomic(S(a, "path"), Encoding.UTF8.GetBytes(Json.Write(Workspace.Read(d => d.Audit.Where(x => S(a, "id").Length == 0 || x.ServerId == S(a, "id")).ToList()))), false); return true;
            }
            case "preview-import": return Preview(a, "import");
            case "apply-import":
            {
                var imported = TakePreview(S(a,"id"),"import");
                var result=Import(imported, S(a, "mode", "copy"), B(a, "confirmed"));
                // The preview is dropped only after a successful import; if Import throws, it
                // stays until it expires.
                previews.Clear();
                return result;
            }
            case "import-ssh":
                // Without confirmed this only parses and returns the hosts; nothing is stored.
                return ImportSsh(S(a,"text"), B(a,"confirmed"));
            case "save-reminder": return Workspace.Change(d =>
            {
                // A reminder with an unknown id is appended, otherwise replaced.
                var s = Find(d, S(a,"serverId")); var r = D<Reminder>(a, "reminder"); var index = s.Reminders.FindIndex(x => x.Id == r.Id);
                if (index < 0) s.Reminders.Add(r); else s.Reminders[index] = r; History(s, "Termin gespeichert: " + r.Title); return r.Id;
            });
            case "complete-reminder": return Workspace.Change(d =>
            {
                var server = Find(d, S(a,"serverId")); var reminder = server.Reminders.Single(r => r.Id == S(a,"id"));
                reminder.Done = true;
                // A repeating reminder is reopened: with RepeatDays 7, Due becomes one week after
                // today and Done returns to false.
                if (reminder.RepeatDays > 0) { reminder.Due = DateOnly.FromDateTime(DateTime.Today).AddDays(reminder.RepeatDays).ToString("yyyy-MM-dd"); reminder.Done = false; }
                History(server, "Termin erledigt: " + reminder.Title); return true;
            });
            // Returns the number of removed reminders.
            case "delete-reminder": return Workspace.Change(d => Find(d,S(a,"serverId")).Reminders.RemoveAll(r=>r.Id==S(a,"id")));
            case "save-template": return Workspace.Change(d =>
            {
                // The template is a deep copy via Json.Clone with identity, host, VNC profile, key
                // and all per-server lists reset; fields such as port, user or protocol remain.
                var source = Json.Clone(Find(d,S(a,"id")));
                source.Id=Guid.NewGuid().ToString("N"); source.Name=S(a,"name"); source.Host="";source.Vnc=null;source.KeyId="";
                source.Notes=[];source.Repositories=[];source.Reminders=[];source.History=[];source.Favorite=false;source.Archived=false;
                d.Templates.Add(source);return source.Id;
            });
            case "delete-template": return Workspace.Change(d => d.Templates.RemoveAll(s=>s.Id==S(a,"id")));
            case "backup": {
                    // The backup copy omits the backup passphrase and directory so the file does
                    // not carry the automatic-backup settings.
                    var snapshot = Workspace.Clone(); snapshot.Settings.BackupPassphrase = ""; snapshot.Settings.BackupDirectory = "";
                    // LastBackup is recorded only after Export returns without throwing.
                    CryptoStore.Export(snapshot, S(a, "path"), S(a, "password")); Workspace.Change(d => { d.Settings.LastBackup = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); d.Settings.LastBackupPath = S(a, "path"); return true; }); return true;
            }
            case "save-settings": return Workspace.Change(d =>
            {
                var next = D<Settings>(a, "settings");
                // An empty passphrase keeps the stored one.
                if (next.BackupPassphrase.Length == 0) next.BackupPassphrase = d.Settings.BackupPassphrase;
                // Setting a backup directory needs a passphrase accepted by Validation.Password
                // and a fully qualified path.
                if (next.BackupDirectory.Length > 0)
                {
                    Validation.Password(next.BackupPassphrase);
                    if (!Path.IsPathFullyQualified(next.BackupDirectory)) throw new InvalidDataException("Absolutes Sicherungsverzeichnis wählen.");
                }
                // Backup bookkeeping is kept from the stored settings, never taken from the
                // client.
                next.LastBackup = d.Settings.LastBackup;
                next.LastBackupPath = d.Settings.LastBackupPath;
                d.Settings = next;
                return true;
            });
            case "host-scan": return await Broker.Scan(S(a,"id"));
            case "host-confirm": return Broker.Confirm(S(a,"scanId"),S(a,"fingerprint"),B(a,"confirmed"));
            // The terminal defaults to 120 columns and 36 rows when sizes are not sent.
            case "ssh-open": return await Remote.OpenSsh(S(a,"id"),a.TryGetProperty("columns",out var columns)?columns.GetInt32():120,a.TryGetProperty("rows",out var rows)?rows.GetInt32():36);
            case "ssh-resize": return Remote.Resize(a);
            case "ssh-io": return Remote.SshIo(a);
            case "ssh-test": return await Broker.Test(S(a,"id"));
            case "vnc-open": return await Remote.OpenVnc(a);
            case "vnc-io": return Remote.VncIo(a);
            // A sessionId property that is present but not a string is passed on as "", while an
            // absent one is passed as null.
            case "remote-close": Remote.Close(S(a,"kind"),a.TryGetProperty("sessionId",out _)?S(a,"sessionId"):null); return true;
            case "mcp-test":
                return await Broker.CheckClient(S(a,"id"));
            case "team-edit-begin":
                // Here requestId is mandatory; GetProperty throws when it is missing.
                return Workspace.BeginTeamEdit(expected,requestId,a.GetProperty("requestId").GetInt64());
            case "team-edit-end":
                Workspace.EndTeamEdit(editToken);
                return true;
            case "team-prepare":
                return await Workspace.PrepareTeam();
            case "team-create":
                // Sharing the local data needs explicit confirmation before anything is created.
                if(B(a,"shareLocal")&&!B(a,"confirmed"))throw new InvalidOperationException("Freigabe des lokalen Bestands einschließlich aller Geheimnisse ausdrücklich bestätigen.");
                // Guid.Parse throws FormatException for a malformed profileId.
                return await Workspace.CreateTeam(Guid.Parse(S(a,"profileId")),S(a,"address"),S(a,"name"),S(a,"memberName"),S(a,"bootstrap"),B(a,"shareLocal"));
            case "team-join":
                return await Workspace.JoinTeam(Guid.Parse(S(a,"profileId")),S(a,"invitation"));
            case "team-preview-invitation":
                return Workspace.PreviewInvitation(S(a,"invitation"),a.GetProperty("requestId").GetInt64());
            case "team-select":
                // The id "local" selects the local workspace as a null team; any other id must
                // parse as a Guid.
                return await Workspace.SelectTeam(S(a,"id")=="local"?null:Guid.Parse(S(a,"id")),B(a,"offline"));
            case "team-refresh": return await Workspace.RefreshTeam();
            case "team-invite":
                return await Workspace.InviteTeam(S(a,"name"),S(a,"recipient"),S(a,"role"),a.GetProperty("hours").GetInt32(),B(a,"confirmed"));
            case "team-remove":
                return await Workspace.RemoveTeamProfile(Guid.Parse(S(a,"id")),B(a,"confirmed"));
            case "team-revoke-member":
                return await Workspace.RevokeTeam(Guid.Parse(S(a,"id")),B(a,"confirmed"));
            case "team-cancel-invitation":
                return await Workspace.CancelTeamInvitation(Guid.Parse(S(a,"id")),B(a,"confirmed"));
            case "team-invitation-code":
                return Workspace.TeamInvitationCode(Guid.Parse(S(a,"id")));
            case "team-retry":
                return await Workspace.RetryTeam(B(a,"rebaseMembership"),B(a,"confirmed"));
            case "team-compare":
                return await Workspace.CompareTeamDraft();
            case "team-comparison-page":
                return Workspace.TeamComparisonPage(Guid.Parse(S(a,"comparisonId")),a.GetProperty("entryOffset").GetInt32(),a.GetProperty("conflictOffset").GetInt32());
            case "team-comparison-value":
                return Workspace.TeamComparisonValue(Guid.Parse(S(a,"comparisonId")),S(a,"kind"),S(a,"key"),S(a,"side"),a.GetProperty("offset").GetInt32());
            case "team-comparison-choices":
                return Workspace.TeamComparisonChoices(Guid.Parse(S(a,"comparisonId")),D<Dictionary<string,string>>(a,"choices"));
            case "team-resolve":
                // With a comparisonId this resolves a comparison; otherwise a pending draft named
                // by pendingId and remoteRevision, using per-entry choices.
                if(a.TryGetProperty("comparisonId",out _))return await Workspace.ResolveTeamComparison(Guid.Parse(S(a,"comparisonId")),B(a,"confirmed"));
                return await Workspace.ResolveTeamDraft(Guid.Parse(S(a,"pendingId")),a.GetProperty("remoteRevision").GetInt64(),D<Dictionary<string,string>>(a,"choices"),B(a,"confirmed"));
            case "team-discard": return await Workspace.DiscardTeamPending(B(a,"confirmed"));
            case "check-update": return await updates.Check();
            // The target path has already passed the workspace-directory guard above.
            case "download-update": return await updates.Download(S(a,"path"));
            case "grant": return Broker.Grant(a);
            case "grant-catalog": return Broker.GrantCatalog(a);
            case "approve": Broker.Decide(S(a,"id"),B(a,"allow")); return true;
            default: throw new InvalidOperationException("Unbekannte Aktion: " + method);
        }
    }
    /// <summary>
    /// Deduplicates by fingerprint: a key with the same fingerprint is reused with its id and name,
    /// and the new record is dropped. Material overwrites whatever was stored under that id, and a
    /// given serverId gets the key assigned.
    /// </summary>
    private object SaveKey(KeyRecord key, KeyMaterial? material, string serverId) => Workspace.Change(d =>
    {
        var existing=d.Keys.FirstOrDefault(k=>k.Fingerprint==key.Fingerprint);
        if(existing is not null)key=existing;
        else d.Keys.Add(key);
        if (material is not null) d.PrivateKeys[key.Id] = material;
        if (serverId.Length > 0) { var s = Find(d, serverId); s.KeyId = key.Id; History(s, "SSH-Schlüssel zugeordnet: " + key.Name); Broker.RevokeServer(s.Id); }
        return key.Id;
    });
    private object Preview(JsonElement a,string kind)
    {
        lock(previewGate)return PreviewCore(a,kind);
    }
    private object PreviewCore(JsonElement a,string kind)
    {
        // The generation is captured before the slow read and decryption.
        var expected=Workspace.Generation;
        var path=S(a,"path");CryptoStore.SafePath(path);
        // Files must be between 1 and 64,000,000 bytes.
        var size=new FileInfo(path).Length;if(size is <=0 or >64_000_000)throw new InvalidDataException("Datei ist leer oder zu groß.");
        WorkspaceData data;
        using(var input=File.OpenRead(path))
        {
            // Reads up to 22 header bytes. A file whose header begins with the ASCII text
            // "age-encryption.org/" goes to LegacyImport; any other file is read as a CryptoStore
            // envelope.
            var signature=new byte[22];var read=input.Read(signature,0,signature.Length);
            if(Encoding.ASCII.GetString(signature,0,read).StartsWith("age-encryption.org/"))data=LegacyImport.Read(path,S(a,"password"));
            else{
                var envelope=CryptoStore.Read(path);
                var key=CryptoStore.Derive(S(a,"password"),envelope.Salt);
                // The derived key is zeroed after decryption, also when decryption throws.
                try{data=CryptoStore.Decrypt(envelope,key);}finally{CryptographicOperations.ZeroMemory(key);}
            }
        }
        // If the workspace was locked or reopened meanwhile, the decrypted result is discarded.
        if(expected!=Workspace.Generation)throw new InvalidOperationException("APP_LOCKED");
        previews.Clear();
        var id=Guid.NewGuid().ToString("N");
        // Expires 300,000 ms, five minutes, from now.
        previews[id]=(data,Environment.TickCount64+300_000,kind);
        // Returns counts only, plus the names of incoming servers that match a local server by id
        // or exact name; without an unlocked workspace that list is empty.
        return new{PreviewId=id,Servers=data.Servers.Select(s=>new{s.Id,s.Name}),Keys=data.Keys.Count,PrivateKeys=data.PrivateKeys.Count,Credentials=data.Credentials.Count,Notes=data.Servers.Sum(s=>s.Notes.Count),Attachments=data.Attachments.Count,
            Conflicts=Workspace.Unlocked?Workspace.Read(local=>data.Servers.Where(s=>local.Servers.Any(x=>x.Id==s.Id||x.Name==s.Name)).Select(s=>s.Name).ToArray()):Array.Empty<string>()};
    }
    private WorkspaceData TakePreview(string id,string kind)
    {
        // A missing entry, the wrong kind or an expired entry all give the same error. The strict
        // < still accepts an entry exactly at its expiry tick, which Tick removes with <=.
        if(!previews.TryGetValue(id,out var preview)||preview.Kind!=kind||preview.Expiry<Environment.TickCount64)throw new InvalidOperationException("Vorschau ist abgelaufen. Datei erneut öffnen.");
        // Returns a clone so Import can rewrite ids freely while the held data stays unchanged.
        return Json.Clone(preview.Data);
    }
    private object Import(WorkspaceData incoming,string mode,bool confirmed)=>Workspace.Change(d=>
    {
        // The mode is checked inside the Change lambda, before any data is touched.
        if(mode is not("copy"or"replace"or"skip")) throw new InvalidDataException("Unbekannte Importart.");
        if(mode=="replace"&&!confirmed)throw new InvalidOperationException("Ersetzen ausdrücklich bestätigen.");
        // Maps each incoming key id to the local id it becomes.
        var keyMap=new Dictionary<string,string>();
        foreach(var key in incoming.Keys)
        {
            var id=key.Id;
            // A fingerprint match reuses the local key; otherwise the key gets a fresh id and is
            // added.
            var existing=d.Keys.FirstOrDefault(x=>x.Fingerprint==key.Fingerprint);
            if(existing is not null)keyMap[id]=existing.Id;
            else{key.Id=Guid.NewGuid().ToString("N");keyMap[id]=key.Id;d.Keys.Add(key);}
            // Private material is stored under the mapped id, overwriting local material of a
            // matched key.
            if(incoming.PrivateKeys.TryGetValue(id,out var material))d.PrivateKeys[keyMap[id]]=material;
        }
        var fileMap=new Dictionary<string,string>();
        // Every incoming attachment gets a fresh id, including those of servers later skipped.
        foreach(var file in incoming.Attachments){var id=Guid.NewGuid().ToString("N");fileMap[file.Key]=id;d.Attachments[id]=file.Value;}
        // vncRef maps incoming server ids to local ids for gateway rewriting; credentialRef maps
        // incoming credential ids to new ids.
        var vncRef=new Dictionary<string,string>();var credentialRef=new Dictionary<string,string>();var imported=new List<Server>();var count=0;
        foreach(var server in incoming.Servers)
        {
            var source=server.Id;
            // Matches by id or exact, case-sensitive name. A skipped server stands in for its local
            // match, so a gateway naming it stays resolved.
            var existing=d.Servers.FirstOrDefault(s=>s.Id==server.Id||s.Name==server.Name);
            if(existing is not null && mode=="skip"){vncRef[source]=existing.Id;continue;}
            // Replace keeps the local id; copy, or no match at all, gets a fresh id.
            server.Id=existing is null||mode!="replace"?Guid.NewGuid().ToString("N"):existing.Id;
            if(existing is not null &&mode=="replace")
            {
                d.Servers.Remove(existing);
                // Replace drops the local server together with all its credentials.
                d.Credentials.RemoveAll(c=>c.ServerId==existing.Id);
            }
            else
            {
                // Renames until no name clashes ignoring case, so "web" with "web" and "web (2)"
                // present becomes "web (3)". This also covers a name that differs only in case,
                // which the match above does not catch.
                var name=server.Name;var n=2;
                while(d.Servers.Any(s=>s.Name.Equals(server.Name,StringComparison.OrdinalIgnoreCase)))server.Name=name+" ("+n+++")";
            }
            // Key ids missing from keyMap are left as they are.
            if(keyMap.TryGetValue(server.KeyId,out var mappedServerKey))server.KeyId=mappedServerKey;
            foreach(var repository in server.Repositories) if(keyMap.TryGetValue(repository.KeyId,out var mappedKey))repository.KeyId=mappedKey;
            // The indexer throws KeyNotFoundException if a note references an attachment missing
            // from the package.
            foreach(var note in server.Notes)note.Attachments=note.Attachments.Select(f=>f with{Id=fileMap[f.Id]}).ToList();
            d.Servers.Add(server);
            // Only credentials bound to this incoming server are added, each under a fresh id and
            // the server's new id.
            foreach(var credential in incoming.Credentials.Where(c=>c.ServerId==source))
            {var oldCredential=credential.Id;credential.Id=Guid.NewGuid().ToString("N");credentialRef[oldCredential]=credential.Id;credential.ServerId=server.Id;d.Credentials.Add(credential);}
            vncRef[source]=server.Id;imported.Add(server);History(server,"Serverpaket importiert");count++;
        }
        // Runs after all servers are mapped, so a gateway listed later in the package still
        // resolves; an id with no mapping becomes the literal "unresolved".
        foreach(var server in imported)if(server.Vnc is var profile and not null)
        {
            if(profile.GatewayId.Length>0)profile.GatewayId=vncRef.GetValueOrDefault(profile.GatewayId,"unresolved");
            if(profile.CredentialId.Length>0)profile.CredentialId=credentialRef.GetValueOrDefault(profile.CredentialId,"unresolved");
        }
        // All broker grants are revoked after every import.
        Broker.RevokeAll();
        return new{Imported=count};
    });
    private object ImportSsh(string text, bool confirmed)
    {
        // Input is limited by Validation.Text to 500,000 characters.
        Validation.Text(text, 500_000, "SSH-Konfiguration", true);
        var hosts = new List<Server>(); Server? current = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim(); if (line.StartsWith('#') || line.Length == 0) continue;
            var parts = line.Split(new[]{' ', '\t', '='}, 2, StringSplitOptions.RemoveEmptyEntries); if (parts.Length != 2) continue;
            var value = parts[1].Trim().Trim('"');
            // Keywords match ignoring case.
            switch (parts[0].ToLowerInvariant())
            {
                case "host":
                    // Host lines with wildcards, negation or several names end the current block
                    // and are not imported; later directives are ignored until the next usable
                    // Host.
                    if (value.IndexOfAny(new[]{'*','?','!',' '}) >= 0) { current = null; break; }
                    current = new Server{Name=value,Host=value,Source="SSH-Konfiguration"}; hosts.Add(current); break;
                // Match blocks are ignored the same way.
                case "match": current = null; break;
                case "hostname": if (current is not null) current.Host = value; break;
                case "user": if (current is not null) current.User = value; break;
                // Ports that do not parse as integers are ignored.
                case "port": if (current is not null && int.TryParse(value, out var port)) current.Port = port; break;
                // Only the IdentityFile path is recorded as text; the file itself is not read.
                case "identityfile": if (current is not null) current.Network += "Schlüsseldatei aus Import: " + value; break;
            }
        }
        if (!confirmed) return new{Servers=hosts, Warning="Includes, Muster und ausführbare Direktiven werden nicht ausgeführt. Schlüsseldateien werden nicht importiert."};
        return Workspace.Change(d => { var count=0;
            foreach(var server in hosts)
            {
                // Each host is checked by Validation.Target; a failing host throws out of the
                // Change lambda.
                Validation.Target(server,false);
                // Skips hosts whose name matches, ignoring case, or whose host, port and user all
                // match an existing server.
                if(d.Servers.Any(s=>s.Name.Equals(server.Name,StringComparison.OrdinalIgnoreCase)||(s.Host==server.Host&&s.Port==server.Port&&s.User==server.User)))continue;
                d.Servers.Add(server);
                count++;
            }
            return new{Imported=count}; });
    }
    /// <summary>
    /// Periodic housekeeping in a fixed order: expire previews, workspace tick, team poll, broker
    /// expiry, then the automatic backup.
    /// </summary>
    public void Tick()
    {
        // Removing while enumerating is permitted on ConcurrentDictionary.
        foreach(var item in previews)if(item.Value.Expiry<=Environment.TickCount64)previews.TryRemove(item.Key,out _);
        Workspace.Tick();
        Workspace.PollTeam();
        Broker.Expire();
        // The backup runs only while unlocked and after any retry delay has passed.
        if(!Workspace.Unlocked||Environment.TickCount64<backupRetryAfter)return;
        // Any failure below stores the message for status and postpones the next attempt by
        // 300,000 ms.
        try{
            var settings=Workspace.Read(d=>Json.Clone(d.Settings));
            if(settings.BackupDirectory.Length==0)return;
            // Due once BackupHours*3600 seconds have passed since LastBackup; with BackupHours 24,
            // a backup 90,000 seconds old is redone because 86,400 is reached.
            if(DateTimeOffset.UtcNow.ToUnixTimeSeconds()-settings.LastBackup<settings.BackupHours*3600)return;
            CryptoStore.SafePath(settings.BackupDirectory);
            Directory.CreateDirectory(settings.BackupDirectory);
            // The prefix carries the first 16 hex characters of a SHA-256 of the workspace
            // directory path, so several workspaces can share one backup directory and retention
            // touches only this workspace's files.
            var prefix="drasatro-auto-"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Workspace.DirectoryPath)))[..16]+"-";
            // A fixed-width UTC timestamp plus a GUID keeps names unique and sortable by time.
            var path=Path.Combine(settings.BackupDirectory,prefix+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")+".itbackup");
            var snapshot=Workspace.Clone();snapshot.Settings.BackupPassphrase="";snapshot.Settings.BackupDirectory="";
            CryptoStore.Export(snapshot,path,settings.BackupPassphrase);
            Workspace.Change(d=>{d.Settings.LastBackup=DateTimeOffset.UtcNow.ToUnixTimeSeconds();d.Settings.LastBackupPath=path;return true;});
            // With the fixed-width timestamp, descending order is newest first; the first
            // BackupRetention files are kept and the rest deleted, so retention 3 with five files
            // deletes the two oldest.
            foreach(var old in Directory.GetFiles(settings.BackupDirectory,prefix+"*.itbackup").OrderDescending().Skip(settings.BackupRetention))
            {CryptoStore.SafePath(old);File.Delete(old);}
            // A successful run clears the error that status reports.
            backupError="";
        }catch(Exception ex){backupError=ex.Message;backupRetryAfter=Environment.TickCount64+300_000;}
    }
}
