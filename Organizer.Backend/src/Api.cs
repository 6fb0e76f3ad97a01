/*
 * Dispatches named actions from a JSON request to a workspace and its team functions, to updates,
 * to a broker and to remote sessions, and returns an object result. Call first handles status,
 * unlock, lock and the backup preview and restore actions, which run even while locked. Every
 * other action needs an unlocked workspace and then passes edit-expectation, team-access and
 * export-path checks, chosen by action name, before the switch runs it. Edits run in
 * Workspace.Change lambdas, and reads run through Workspace.Read or Workspace.Clone. Import and
 * restore take two steps: Preview decrypts a file and parks it in the previews dictionary under a
 * random id for five minutes, and the later apply or restore call takes it back by id and kind.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Organizer;

public sealed class Api
{
    /// <summary>
    /// Built from the same workspace in the constructor and used by the check-update,
    /// install-update and download-update actions.
    /// </summary>
    private readonly Updates updates;
    /// <summary>
    /// Pending decrypted previews, keyed by a 32-character hex id. PreviewCore clears the
    /// dictionary before adding, and every other path only removes entries, so at most one preview
    /// is held at a time. Entries leave on restore, on apply-import, on lock and on expiry in Tick.
    /// </summary>
    private readonly ConcurrentDictionary<string, PreviewEntry> previews;
    /// <summary>
    /// Serializes Preview calls, so the read, decrypt and clear-then-insert in PreviewCore run one
    /// at a time.
    /// </summary>
    private readonly object previewGate;

    /// <summary>
    /// Remote and updates are built on the passed workspace. Broker and Monitor stay null until
    /// they are assigned through their setters.
    /// </summary>
    public Api(Workspace workspace)
    {
        Workspace = workspace;
        updates = new Updates(workspace);
        Remote = new RemoteSessions(workspace);
        previews = new ConcurrentDictionary<string, PreviewEntry>();
        previewGate = new object();
    }

    public Workspace Workspace { get; }
    public RemoteSessions Remote { get; }

    /// <summary>
    /// Runs on lock. It drops every pending preview and disposes the remote sessions object.
    /// </summary>
    public void ClearPreviews()
    {
        previews.Clear();
        Remote.Dispose();
    }

    public Broker? Broker { get; set; }
    /// <summary>
    /// When set, unlock is delegated to it and status reports its state; otherwise systemLock in
    /// the status answer is null.
    /// </summary>
    public SystemLock? Monitor { get; set; }
    /// <summary>
    /// Returns fallback when the property is missing, is not a JSON string, or is JSON null. For
    /// example, a number 5 gives fallback, not "5".
    /// </summary>
    public static string S(JsonElement a, string name, string fallback = "") => a.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : fallback;
    /// <summary>
    /// True only for a JSON true literal. A missing property, false, the string "true" and the
    /// number 1 all read as false.
    /// </summary>
    public static bool B(JsonElement a, string name) => a.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Unlike S and B, this throws KeyNotFoundException from GetProperty when the property is
    /// missing. The value is deserialized by passing its raw JSON text to Json.Read.
    /// </summary>
    public static T D<T>(JsonElement a, string name) => Json.Read<T>(a.GetProperty(name).GetRawText());
    /// <summary>
    /// SingleOrDefault throws InvalidOperationException when two servers share the id, so a
    /// duplicate id surfaces as that exception and not as the not-found message.
    /// </summary>
    private static Server Find(WorkspaceData d, string id) => d.Servers.SingleOrDefault(s => s.Id == id) ?? throw new InvalidDataException("Server wurde nicht gefunden.");
    /// <summary>
    /// Appends an entry dated with today's local date in yyyy-MM-dd form.
    /// </summary>
    private static void History(Server s, string text) => s.History.Add(new HistoryEntry(text, DateTime.Today.ToString("yyyy-MM-dd")));

    /// <summary>
    /// Order matters. The lock-free actions return first. Then the unlock check, the optional edit
    /// expectation, the mutation checks, the team-read check and the export-path check run, in that
    /// order, before the switch.
    /// </summary>
    public async Task<object?> Call(string method, JsonElement a)
    {
        // Answers even while locked. The date string uses the invariant culture, so it always has
        // ISO digits whatever the process locale is.
        if (method == "status") return new { workspace = Workspace.Status(), today = DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), broker = Broker!.State(), systemLock = Monitor?.Status(), backupError = Workspace.BackupError };
        if (method == "unlock")
        {
            // With a SystemLock monitor present, unlocking goes through it instead of
            // Workspace.Unlock. Either way, the fresh snapshot is returned.
            var password = S(a, "password");
            var create = B(a, "create");
            if (Monitor is null)
                Workspace.Unlock(password, create);
            else
                Monitor.Unlock(password, create);
            return Workspace.Snapshot();
        }
        // Previews are cleared together with the lock, so no decrypted package outlives it.
        // TakePreview also rejects any entry whose generation no longer matches.
        if (method == "lock") { Workspace.Lock(); ClearPreviews(); return true; }
        // Builds new arguments that pin the path to the workspace file plus ".previous", so any
        // path the caller sent is ignored. PreviewCore stores the result under kind backup, so
        // restore-backup is the call that consumes it.
        if (method == "preview-previous") return Preview(JsonSerializer.SerializeToElement(new { path = Workspace.FilePath + ".previous", password = S(a, "password") }), "previous");
        if (method == "preview-backup") return Preview(a, "backup");
        if (method == "restore-backup")
        {
            // Requires confirmed=true and a password accepted by Validation.Password before the
            // preview is even looked up. The same password is then passed to ReplaceStore.
            if (!B(a, "confirmed")) throw new InvalidOperationException("Ersetzen ausdrücklich bestätigen.");
            Validation.Password(S(a, "password"));
            var preview = TakePreview(S(a, "id"), "backup");
            var device = preview.Device;
            // A normal backup preview carries no Device, so a new store is built around a copy of
            // its data. A .previous preview already holds a full store, and its recovery files are
            // validated instead.
            if (device is null)
            {
                // Cloning leaves the parked preview data untouched while the copy has its backup
                // directory and passphrase blanked, its last-backup path emptied and both backup
                // times set to 0.
                device = new WorkspaceStore { Local = Json.Clone(preview.Data) };
                device.Local.Settings.BackupDirectory = "";
                device.Local.Settings.BackupPassphrase = "";
                device.Local.Settings.LastBackup = 0;
                device.Local.Settings.LastBackupPath = "";
                device.Local.Settings.LastAutomaticBackup = 0;
            }
            else
            {
                Workspace.ValidateRecoveryFiles(device);
            }
            // Passes the catalog revision and generation recorded when the preview was made.
            Workspace.ReplaceStore(device, S(a, "password"), preview.Revision, preview.Generation);
            // Previews are dropped only after ReplaceStore returns. If it throws, the entry stays
            // and the restore can be retried until the entry expires.
            previews.Clear();
            return true;
        }
        // From here on, the workspace must be unlocked. This is the same APP_LOCKED message that
        // the preview and export paths throw when the generation changes.
        if (!Workspace.Unlocked) throw new InvalidOperationException("APP_LOCKED");
        var contextId = S(a, "contextId");
        // A missing baseRevision becomes -1. A JSON number that is not a whole Int64, such as 3.5,
        // also gives -1, because TryGetInt64 returns false for it.
        var baseRevision = a.TryGetProperty("baseRevision", out var revisionElement) && revisionElement.TryGetInt64(out var revision) ? revision : -1L;
        var editToken = S(a, "editToken");
        // An edit expectation is opened only when a contextId is sent. The using disposes it when
        // Call returns or throws, which for awaited actions is after they finish.
        using var expectation = contextId.Length > 0 ? Workspace.ExpectEdit(contextId, baseRevision, editToken) : null;
        // Mutating actions need a matching edit expectation and a writable team whenever the
        // workspace is shared or a contextId is present. In a local workspace without contextId,
        // both checks are skipped.
        if (DataMutations.Contains(method) && (Workspace.Shared || contextId.Length > 0))
        {
            Workspace.RequireEditExpectation(contextId, baseRevision, editToken);
            Workspace.DemandWritableTeam();
        }
        // Every action outside this list needs read access to the current team. The list covers
        // team selection and profile handling, activity, snapshot, password and settings changes,
        // and revoke.
        if (method is not ("activity" or "snapshot" or "team-select" or "team-create" or "team-remove" or "team-refresh" or "team-prepare" or "remote-close" or "team-join" or "change-password" or "save-settings" or "revoke"))
            Workspace.DemandReadableTeam();
        // Actions that write to a caller-given path have that path vetted here. Attach, import-key
        // and the preview paths instead call CryptoStore.SafePath on the file they read.
        if (method is "backup" or "export-key" or "export-private-key" or "export-server" or "export-public" or "export-attachment" or "export-audit" or "export-inventory" or "download-update")
            Workspace.CheckExportPath(S(a, "path"));
        switch (method)
        {
            case "team-prepare": return await Workspace.PrepareTeam();
            case "team-edit-begin": return Workspace.BeginTeamEdit(contextId, baseRevision, a.GetProperty("requestId").GetInt64());
            case "team-edit-end": Workspace.EndTeamEdit(editToken); return true;
            case "team-create":
                // Sharing the local inventory with its secrets needs confirmed=true. The braced
                // block below is an ordinary block that runs after this check; it is not the body
                // of the if.
                if (B(a, "shareLocal") && !B(a, "confirmed")) throw new InvalidOperationException("Freigabe des lokalen Bestands einschließlich aller Geheimnisse ausdrücklich bestätigen.");
                {
                    // The inventory selection is optional. Without the property, null is passed to
                    // CreateTeam.
                    var inventory = a.TryGetProperty("inventory", out _) ? D<Workspace.InventorySelection>(a, "inventory") : null;
                    return await Workspace.CreateTeam(Guid.Parse(S(a, "profileId")), S(a, "address"), S(a, "name"), S(a, "memberName"), S(a, "bootstrap"), B(a, "shareLocal"), inventory, S(a, "inventoryDigest"), B(a, "confirmed"));
                }
            case "team-preview-inventory": return Workspace.PreviewInventory(Guid.Parse(S(a, "profileId")), D<Workspace.InventorySelection>(a, "inventory"));
            case "team-join": return await Workspace.JoinTeam(Guid.Parse(S(a, "profileId")), S(a, "invitation"));
            case "team-preview-invitation": return Workspace.PreviewInvitation(S(a, "invitation"), a.GetProperty("requestId").GetInt64());
            // The id "local" selects no team (null). Any other id must parse as a Guid, or
            // Guid.Parse throws.
            case "team-select": return await Workspace.SelectTeam(S(a, "id") == "local" ? null : Guid.Parse(S(a, "id")), B(a, "offline"));
            case "team-refresh": return await Workspace.RefreshTeam();
            case "team-invite": return await Workspace.InviteTeam(S(a, "name"), S(a, "recipient"), S(a, "role"), a.GetProperty("hours").GetInt32(), B(a, "confirmed"));
            case "team-revoke-member": return await Workspace.RevokeTeam(Guid.Parse(S(a, "id")), B(a, "confirmed"));
            case "team-cancel-invitation": return await Workspace.CancelTeamInvitation(Guid.Parse(S(a, "id")), B(a, "confirmed"));
            case "team-invitation-code": return Workspace.TeamInvitationCode(Guid.Parse(S(a, "id")));
            case "team-retry": return await Workspace.RetryTeam(B(a, "rebaseMembership"), B(a, "confirmed"));
            case "team-compare": return await Workspace.CompareTeamDraft();
            case "team-comparison-page": return Workspace.TeamComparisonPage(Guid.Parse(S(a, "comparisonId")), a.GetProperty("entryOffset").GetInt32(), a.GetProperty("conflictOffset").GetInt32());
            case "team-comparison-value": return Workspace.TeamComparisonValue(Guid.Parse(S(a, "comparisonId")), S(a, "kind"), S(a, "key"), S(a, "side"), a.GetProperty("offset").GetInt32());
            case "team-comparison-choices": return Workspace.TeamComparisonChoices(Guid.Parse(S(a, "comparisonId")), D<Dictionary<string, string>>(a, "choices"));
            case "team-resolve":
                // When comparisonId is present, the stored comparison is resolved. Otherwise
                // pendingId, remoteRevision and choices are all required, and a missing one
                // throws.
                if (a.TryGetProperty("comparisonId", out _)) return await Workspace.ResolveTeamComparison(Guid.Parse(S(a, "comparisonId")), B(a, "confirmed"));
                else return await Workspace.ResolveTeamDraft(Guid.Parse(S(a, "pendingId")), a.GetProperty("remoteRevision").GetInt64(), D<Dictionary<string, string>>(a, "choices"), B(a, "confirmed"));
            case "team-discard": return await Workspace.DiscardTeamPending(B(a, "confirmed"));
            case "team-remove": return await Workspace.RemoveTeamProfile(Guid.Parse(S(a, "id")), B(a, "confirmed"));
            case "check-update": return await updates.Check();
            case "install-update": return await updates.Install(a.GetProperty("frontendPid").GetInt32());
            case "download-update": return await updates.Download(S(a, "path"));
            case "activity": Workspace.Activity(); return true;
            case "snapshot": return Workspace.Snapshot();
            case "change-password": Workspace.ChangePassword(S(a, "current"), S(a, "password")); return true;
            // The incoming server replaces the one with the same id or is appended. Names must
            // stay unique ignoring case; for example, saving "Web" fails while another id holds
            // "web".
            case "save-server": return Workspace.Change(d =>
            {
                var s = D<Server>(a, "server");
                var old = d.Servers.FindIndex(x => x.Id == s.Id);
                if (d.Servers.Any(x => x.Id != s.Id && x.Name.Equals(s.Name, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Servername ist bereits vergeben.");
                // The history entry is appended to the incoming object before it is stored, so the
                // history list sent by the client is the one that grows.
                History(s, old < 0 ? "Server angelegt" : "Server bearbeitet");
                if (old < 0) 
                    d.Servers.Add(s);
                else
                    d.Servers[old] = s;
                // Broker state for the server is revoked after every save, whether new or edited.
                Broker!.RevokeServer(s.Id);
                return s.Id;
            });
            case "archive-server": return Workspace.Change(d =>
            {
                var s = Find(d, S(a, "id"));
                // Toggles the flag, so a second call restores the server with the matching history
                // text.
                s.Archived = !s.Archived;
                History(s, s.Archived ? "Server archiviert" : "Server wiederhergestellt");
                Broker!.RevokeServer(s.Id);
                return true;
            });
            // Toggles the favorite flag. No history entry is written for this.
            case "favorite": return Workspace.Change(d => { Find(d, S(a, "id")).Favorite = !Find(d, S(a, "id")).Favorite; return true; });
            case "save-note": return Workspace.Change(d =>
            {
                // The note's Date is always overwritten with today, whatever the client sent.
                // Notes are matched by id within this server only.
                var s = Find(d, S(a, "serverId")); var n = D<Note>(a, "note"); n.Date = DateTime.Today.ToString("yyyy-MM-dd");
                var i = s.Notes.FindIndex(x => x.Id == n.Id);
                if (i < 0) 
                    s.Notes.Add(n);
                else
                    s.Notes[i] = n;
                History(s, "Notiz gespeichert: " + n.Title); return n.Id;
            });
            // Toggles archiving. Single throws if the note id is absent or repeated on this
            // server.
            case "archive-note": return Workspace.Change(d => { var s = Find(d, S(a, "serverId")); var n = s.Notes.Single(n => n.Id == S(a, "id")); n.Archived = !n.Archived; History(s, "Notizarchiv geändert: " + n.Title); return true; });
            case "attach": return Workspace.Change(d =>
            {
                // The path is vetted before FileInfo reads the size. Sizes from 1 to 5,000,000
                // bytes pass, so an empty file or a 5,000,001-byte file is rejected.
                var path = S(a, "path"); CryptoStore.SafePath(path);
                var info = new FileInfo(path);
                if (info.Length <= 0 || info.Length > 5_000_000) throw new InvalidDataException("Anhang darf höchstens 5 MB groß sein.");
                // The note is looked up before the file is read, so a missing note throws without
                // reading the content.
                var n = Find(d, S(a, "serverId")).Notes.Single(n => n.Id == S(a, "noteId")); var id = Guid.NewGuid().ToString("N");
                var bytes = File.ReadAllBytes(path);
                // The bytes are stored once in d.Attachments under a new id. The note keeps only
                // that id, the file name and the byte length.
                d.Attachments[id] = new Attachment(Path.GetFileName(path), bytes);
                n.Attachments.Add(new AttachmentRef(id, Path.GetFileName(path), bytes.Length));
                return id;
            });
            // The path was already checked before the switch. An unknown attachment id throws
            // KeyNotFoundException from the dictionary indexer.
            case "export-attachment": CryptoStore.WriteAtomic(S(a, "path"), Workspace.Read(d => d.Attachments[S(a, "id")].Content)); return true;
            case "remove-attachment": return Workspace.Change(d =>
            {
                var id = S(a, "id");
                // References are removed from every note of every server before the blob itself,
                // so no note still lists the removed id.
                foreach (var s in d.Servers)
                foreach (var n in s.Notes) 
                    n.Attachments.RemoveAll(x => x.Id == id);
                d.Attachments.Remove(id);
                return true;
            });
            case "save-repository": return Workspace.Change(d =>
            {
                // Repositories are matched by id within this server, then broker state for the
                // server is revoked.
                var s = Find(d, S(a, "serverId")); var r = D<Repository>(a, "repository");
                var i = s.Repositories.FindIndex(x => x.Id == r.Id);
                if (i < 0) 
                    s.Repositories.Add(r);
                else
                    s.Repositories[i] = r;
                History(s, "Git-Zuordnung gespeichert: " + r.Name); Broker!.RevokeServer(s.Id);return r.Id;
            });
            case "remove-repository": return Workspace.Change(d =>
            {
                var s = Find(d, S(a, "serverId"));
                s.Repositories.RemoveAll(r => r.Id == S(a, "id"));
                // Credentials that pointed at the removed repository are kept but lose the link,
                // so they stay attached to the server alone.
                foreach (var c in d.Credentials.Where(c => c.ServerId == s.Id && c.RepositoryId == S(a, "id")))
                    c.RepositoryId = "";
                Broker!.RevokeServer(s.Id); History(s, "Git-Zuordnung entfernt"); return true;
            });
            // requestId is returned unchanged, or 0 when it is absent. GetUInt64 throws for a
            // negative or non-integer value.
            case "generate-password": return new { password = PasswordGenerator.Generate(a), requestId = a.TryGetProperty("requestId", out var r) ? r.GetUInt64() : 0UL };
            // The change result is kept so that Remote.ProfileChanged runs only after the profile
            // is stored. A validation throw skips it.
            case "save-vnc-profile": var ok=Workspace.Change(d => 
            {
                var server = Find(d, S(a, "id"));
                var profile = D<VncProfile>(a, "profile");
                // A linked credential must be a password credential belonging to this same server.
                if (profile.CredentialId.Length > 0 && !d.Credentials.Any(c => c.Id == profile.CredentialId && c.ServerId == server.Id && c.Kind == "password"))
                    throw new InvalidDataException("Ein Passwort dieses Servers auswählen.");
                // For SSH transport, the gateway is GatewayId or, when that is empty, the server
                // itself, and it must be an unarchived SSH server. For example, an empty GatewayId
                // on an archived SSH server fails.
                if (profile.Transport == "ssh" && !d.Servers.Any(s => s.Id == (profile.GatewayId.Length == 0 ? server.Id : profile.GatewayId) && s.Protocol == "SSH" && !s.Archived))
                    throw new InvalidDataException("Aktiven SSH-Gateway auswählen.");
                server.Vnc = profile;
                return true;
            });
            Remote.ProfileChanged(S(a, "id"));
            return ok;
            case "save-credential": return Workspace.Change(d =>
            {
                var c = D<Credential>(a, "credential");
                var existing = d.Credentials.FindIndex(x => x.Id == c.Id);
                // An existing credential saved with an empty secret keeps its stored secret, so
                // other fields can be edited without resending it. A new credential stores an
                // empty secret as is.
                if (existing >= 0 && c.Secret.Length == 0) c.Secret = d.Credentials[existing].Secret;
                if (c.ServerId.Length > 0)
                {
                    var server = Find(d, c.ServerId);
                    // The repository link is checked only when the credential names a server.
                    if (c.RepositoryId.Length > 0 && !server.Repositories.Any(r => r.Id == c.RepositoryId)) throw new InvalidDataException("Repository gehört nicht zum ausgewählten Server.");
                }
                if (existing < 0) 
                    d.Credentials.Add(c);
                else
                    d.Credentials[existing] = c;
                return c.Id; });
            case "reveal-credential": return Workspace.Read(d => d.Credentials.Single(c => c.Id == S(a, "id")).Secret);
            // Returns the count from RemoveAll, which is 0 for an unknown id.
            case "delete-credential": return Workspace.Change(d => d.Credentials.RemoveAll(c => c.Id == S(a, "id")));
            case "assign-key":
            {
                return Workspace.Change(d =>
                {
                    var k = d.Keys.Single(k => k.Id == S(a, "keyId"));
                    var s = Find(d, S(a, "serverId"));
                    var remove = B(a, "remove");
                    // Assigning needs both the key and the server to be active. Removing is
                    // allowed on archived ones.
                    if (!remove && (k.Archived || s.Archived)) throw new InvalidDataException("Aktiven Server und Schlüssel auswählen.");
                    var repositoryId = S(a, "repositoryId");
                    if (repositoryId.Length == 0)
                    {
                        // An optional expectedKeyId must equal the current assignment before
                        // anything changes.
                        CheckExpectedKey(a, s.KeyId);
                        // Removing clears the slot only when it holds this key. For example,
                        // removing key A while the server uses B keeps B, though the broker is
                        // still revoked and history is still written.
                        if (!remove || s.KeyId == k.Id) s.KeyId = remove ? "" : k.Id;
                    }
                    else
                    {
                        var repository = s.Repositories.Single(r => r.Id == repositoryId);
                        CheckExpectedKey(a, repository.KeyId);
                        if (!remove || repository.KeyId == k.Id) 
                            repository.KeyId = remove ? "" : k.Id;
                    }
                    Broker!.RevokeServer(s.Id);
                    History(s, remove ? "Schlüsselzuordnung gelöst" : "SSH-Schlüssel zugeordnet: " + k.Name);
                    return true;
                });
            }
            case "generate-key": { var(k, m) = Keys.Generate(S(a, "name")); return SaveKey(k, m, a); }
            case "import-key":
            {
                var path = S(a, "path"); CryptoStore.SafePath(path);
                var info = new FileInfo(path);
                // Key files must be 1 to 1,000,000 bytes.
                if (info.Length <= 0 || info.Length > 1_000_000) throw new InvalidDataException("Schlüsseldatei ist zu groß.");
                var text = File.ReadAllText(path);
                // Text containing "PRIVATE KEY" is parsed as a private key with the given
                // passphrase. Anything else is imported as a public key only, with no material.
                var material = text.Contains("PRIVATE KEY") ? new KeyMaterial(text, S(a, "password")) : null;
                // The name defaults to the file name when none is sent.
                var k = material is null ? Keys.Public(text, S(a, "name", Path.GetFileName(path))) : Keys.Parse(text, material.Passphrase, S(a, "name", Path.GetFileName(path)));
                return SaveKey(k, material, a);
            }
            case "save-key": return Workspace.Change(d => {var k = d.Keys.Single(k => k.Id == S(a, "id")); k.Name = S(a, "name"); k.Purpose = S(a, "purpose"); return k.Id; });
            // Archiving revokes all broker state, because any server or repository may reference
            // the key.
            case "archive-key": return Workspace.Change(d => { var k = d.Keys.Single(k => k.Id == S(a, "id")); k.Archived = !k.Archived; Broker!.RevokeAll(); return true; });
            case "delete-key": return Workspace.Change(d =>
            {
                // The confirmation check runs inside the change lambda, so an unconfirmed call
                // throws before any edit.
                if (!B(a, "confirmed")) throw new InvalidOperationException("Entfernen ausdrücklich bestätigen.");
                // The key record and its private material are removed together. Every server and
                // repository slot that named the key is then cleared.
                var id = S(a, "id"); d.Keys.RemoveAll(k => k.Id == id); d.PrivateKeys.Remove(id);
                foreach (var s in d.Servers)
                {
                    if (s.KeyId == id) s.KeyId = "";
                    foreach (var r in s.Repositories)
                        if (r.KeyId == id) r.KeyId = "";
                }
                Broker!.RevokeAll(); return true;
            });
            case "rotate-key": return Workspace.Change(d =>
            {
                // The new key is named after the old one with a "-neu" suffix unless a name is
                // sent. Every reference moves to it, and the old key is archived, not deleted,
                // keeping its private material.
                var old = d.Keys.Single(k => k.Id == S(a, "id")); var(k, m) = Keys.Generate(S(a, "name", old.Name + "-neu")); d.Keys.Add(k); d.PrivateKeys[k.Id] = m;
                foreach (var s in d.Servers)
                {
                    if (s.KeyId == old.Id) s.KeyId = k.Id;
                    foreach (var r in s.Repositories)
                        if (r.KeyId == old.Id) r.KeyId = k.Id;
                }
                old.Archived = true; Broker!.RevokeAll(); return k.Id;
            });
            // The public key text is written as UTF-8 with a trailing newline.
            case "export-public": CryptoStore.WriteAtomic(S(a, "path"), Encoding.UTF8.GetBytes(Workspace.Read(d => d.Keys.Single(k => k.Id == S(a, "id")).PublicKey) + "\n")); return true;
            case "export-private-key":
            {
                // The material is fetched under a read, then encrypted outside it by the awaited
                // export.
                var material = Workspace.Read(d =>
                {
                    if (!d.PrivateKeys.TryGetValue(S(a, "id"), out var m)) throw new InvalidOperationException("Kein privater Schlüssel vorhanden.");
                    return m;
                });
                // The generation is captured before the await. If it differs when writing, the
                // write is refused with APP_LOCKED.
                var expected = Workspace.Generation;
                var bytes = await Keys.ExportOpenSsh(material, S(a, "password"));
                try
                {
                    return Workspace.Read(_ =>
                    {
                        if (Workspace.Generation != expected) throw new InvalidOperationException("APP_LOCKED");
                        CryptoStore.WriteAtomic(S(a, "path"), bytes);
                        return true;
                    });
                }
                finally
                {
                    // The exported bytes are zeroed whether the write succeeds or throws.
                    CryptographicOperations.ZeroMemory(bytes);
                }
            }
            case "export-key":
            {
                // Works on a cloned snapshot. The selection holds just the chosen key record, plus
                // its private material only when private=true and the material exists.
                var snapshot = Workspace.Clone(); var id = S(a, "id");
                var selected = new WorkspaceData { Keys = snapshot.Keys.Where(k => k.Id == id).ToList() };
                if (B(a, "private") && snapshot.PrivateKeys.TryGetValue(id, out var m)) selected.PrivateKeys[id] = m;
                CryptoStore.Export(selected, S(a, "path"), S(a, "password")); return true;
            }
            case "export-server":
            {
                var snapshot = Workspace.Clone(); var s = Find(snapshot, S(a, "id"));
                // Key ids from the server and all its repositories are gathered into a set, so a
                // key used twice is exported once.
                var ids = s.Repositories.Select(r => r.KeyId).Append(s.KeyId).ToHashSet();
                var attachmentIds = s.Notes.SelectMany(n => n.Attachments).Select(x => x.Id).ToHashSet();
                var selected = new WorkspaceData
                {
                    Servers = [s],
                    Keys = snapshot.Keys.Where(k => ids.Contains(k.Id)).ToList(),
                    Attachments = snapshot.Attachments.Where(x => attachmentIds.Contains(x.Key)).ToDictionary()
                };
                // Private material and this server's credentials are added only when private=true.
                // The attachments of its notes are always included.
                if (B(a, "private"))
                {
                    selected.PrivateKeys = snapshot.PrivateKeys.Where(x => ids.Contains(x.Key)).ToDictionary();
                    selected.Credentials = snapshot.Credentials.Where(c => c.ServerId == s.Id).ToList();
                }
                CryptoStore.Export(selected, S(a, "path"), S(a, "password"));
                return true;
            }
            case "preview-import":
                return Preview(a, "import");
            case "apply-import":
            {
                var id = S(a, "id");
                var preview = TakePreview(id, "import");
                // The preview data is cloned, so a failed import leaves the parked copy intact.
                // The mode defaults to copy and the credential mode to keep.
                var result = Import(Json.Clone(preview.Data), preview.Revision, S(a, "mode", "copy"), B(a, "confirmed"), S(a, "credentialMode", "keep"));
                // The preview is removed only after Import returns. On an exception it stays for a
                // retry until it expires.
                previews.TryRemove(id, out _);
                return result;
            }
            case "import-ssh": return ImportSsh(S(a, "text"), B(a, "confirmed"));
            case "save-reminder": return Workspace.Change(d =>
            {
                // Reminders are matched by id within this server and either replace the old one or
                // are appended.
                var s = Find(d, S(a, "serverId")); var r = D<Reminder>(a, "reminder");
                var i = s.Reminders.FindIndex(x => x.Id == r.Id);
                if (i < 0) 
                    s.Reminders.Add(r);
                else
                    s.Reminders[i] = r;
                History(s, "Termin gespeichert: " + r.Title); return r.Id;
            });
            case "complete-reminder": return Workspace.Change(d =>
            {
                var s = Find(d, S(a, "serverId")); var r = s.Reminders.Single(r => r.Id == S(a, "id")); r.Done = true;
                // A repeating reminder is rescheduled from today, not from its old due date, and
                // stays open. For example, RepeatDays 7 completed on the 10th becomes due on the
                // 17th. A non-repeating one stays done.
                if (r.RepeatDays > 0) { r.Due = DateOnly.FromDateTime(DateTime.Today).AddDays(r.RepeatDays).ToString("yyyy-MM-dd"); r.Done = false; }
                History(s, "Termin erledigt: " + r.Title); return true;
            });
            case "delete-reminder": return Workspace.Change(d =>
            {
                var s = Find(d, S(a, "serverId"));
                // Returns the removed count. No history entry is written.
                return s.Reminders.RemoveAll(r => r.Id == S(a, "id"));
            });
            case "save-template": return Workspace.Change(d =>
            {
                // A template is a deep copy of the server with a new id and name, with the host,
                // VNC profile, key and all per-server lists cleared. Fields not reset here carry
                // over.
                var template = Json.Clone(Find(d, S(a, "id")));
                template.Id = Guid.NewGuid().ToString("N"); template.Name = S(a, "name");
                template.Host = ""; template.Vnc = null; template.KeyId = "";
                template.Notes = []; template.Repositories = []; template.Reminders = [];
                template.History = []; template.Favorite = false; template.Archived = false;
                d.Templates.Add(template); return template.Id;
            });
            case "delete-template":
                return Workspace.Change(d => d.Templates.RemoveAll(s => s.Id == S(a, "id")));
            case "backup":
                Workspace.ManualBackup(S(a, "path"), S(a, "password"), S(a, "backupContext"));
                return true;
            case "retry-backup":
                Workspace.RetryAutomaticBackups();
                return true;
            case "save-settings": return Workspace.Change(d =>
            {
                // The backup context must match before any setting is read.
                Workspace.RequireBackupContext(S(a, "backupContext"));
                // Edits go to a copy of the settings, so an unknown name or a bad value throws
                // before d.Settings is replaced.
                var next = Json.Clone(d.Settings);
                // Names compare case-insensitively; for example, BackupHours and backuphours set
                // the same field.
                foreach (var x in a.GetProperty("settings").EnumerateObject())
                    switch (x.Name.ToLowerInvariant())
                    {
                        case "idleminutes": next.IdleMinutes = JsonSerializer.Deserialize<int>(x.Value, Json.Options); break;
                        case "backuphours": next.BackupHours = JsonSerializer.Deserialize<int>(x.Value, Json.Options); break;
                        case "backupretention": next.BackupRetention = JsonSerializer.Deserialize<int>(x.Value, Json.Options); break;
                        case "backupdirectory": next.BackupDirectory = x.Value.GetString() ?? throw new InvalidDataException("Sicherungsverzeichnis muss Text sein."); break;
                        case "backuppassphrase":
                            var passphrase = x.Value.GetString() ?? throw new InvalidDataException("Sicherungs-Passphrase muss Text sein.");
                            // An empty passphrase keeps the stored one, so the stored passphrase
                            // need not be resent.
                            if (passphrase.Length > 0) next.BackupPassphrase = passphrase;
                            break;
                        // Status fields echoed back by the client are accepted and ignored.
                        case "lastbackup": case "lastbackuppath": case "lastautomaticbackup":
                        case "lastbackupat": case "nextbackupat": break;
                        default: throw new InvalidDataException("Unbekannte Einstellung.");
                    }
                // When the backup plan differs and a directory is set, the passphrase rules, an
                // absolute path and the export-path rules are enforced.
                var scheduleChanged = !Workspace.SameBackupPlan(next,d.Settings);
                if (scheduleChanged && next.BackupDirectory.Length > 0)
                {
                    Validation.Password(next.BackupPassphrase);
                    if (!Path.IsPathFullyQualified(next.BackupDirectory)) throw new InvalidDataException("Absolutes Sicherungsverzeichnis wählen.");
                    Workspace.CheckExportPath(next.BackupDirectory);
                }
                // A changed plan resets LastAutomaticBackup to 0.
                if (scheduleChanged) 
                    next.LastAutomaticBackup = 0;
                d.Settings = next; 
                return true;
            });
            case "host-scan": return await Broker!.Scan(S(a, "id"));
            case "host-confirm": return Broker!.Confirm(S(a, "scanId"), S(a, "fingerprint"), B(a, "confirmed"));
            // The terminal size defaults to 120 columns by 36 rows when it is not sent.
            case "ssh-open": return await Remote.OpenSsh(S(a,"id"),a.TryGetProperty("columns",out var columns)?columns.GetInt32():120,a.TryGetProperty("rows",out var rows)?rows.GetInt32():36);
            case "ssh-resize": return Remote.Resize(a);
            case "ssh-io": return Remote.SshIo(a);
            case "vnc-open": return await Remote.OpenVnc(a);
            case "vnc-io": return Remote.VncIo(a);
            // sessionId is optional and is passed as null when absent.
            case "remote-close": Remote.Close(S(a,"kind"),a.TryGetProperty("sessionId",out _)?S(a,"sessionId"):null); return true;
            case "ssh-test": return await Broker!.Test(S(a, "id"));
            case "mcp-test": return await Broker!.CheckClient(S(a, "id"));
            case "grant": return Broker!.Grant(a);
            case "grant-catalog": return Broker!.GrantCatalog(a);
            case "revoke": Broker!.Revoke(S(a, "id")); return true;
            case "approve": Broker!.Decide(S(a, "id"), B(a, "allow")); return true;
            case "export-inventory":
            {
                var snapshot = Workspace.Clone();
                // Only names, hosts, ports, users, key ids, fingerprints and credential names are
                // listed, with no secret values. The created stamp is in UTC.
                var inventory = new { format = "it-organizer-recovery-inventory", version = 1, created = DateTimeOffset.UtcNow, servers = snapshot.Servers.Select(s => new { s.Name, s.Host, s.Port, s.User, s.Project, s.Owner, s.Network, s.KeyId }), keys = snapshot.Keys.Select(k => new { k.Id, k.Name, k.Fingerprint }), credentialNames = snapshot.Credentials.Select(c => new { c.Name, c.ServerId, c.Kind }), note = "Enthält keine Geheimnisse und ersetzt keine verschlüsselte Komplettsicherung." };
                CryptoStore.WriteAtomic(S(a, "path"), Encoding.UTF8.GetBytes(Json.Write(inventory))); return true;
            }
            // An empty or missing id exports the whole audit list; otherwise only that server's
            // entries are exported.
            case "export-audit": CryptoStore.WriteAtomic(S(a, "path"), Encoding.UTF8.GetBytes(Json.Write(Workspace.Read(d => d.Audit.Where(x => S(a, "id") == "" || x.ServerId == S(a, "id")).ToList())))); return true;
            default: throw new InvalidOperationException("Unbekannte Aktion: " + method);
        }
    }

    /// <summary>
    /// Actions listed here get the edit-expectation and writable-team checks in Call when the
    /// workspace is shared or a contextId is sent. Unlisted actions skip them.
    /// </summary>
    private static readonly HashSet<string> DataMutations = new(StringComparer.Ordinal)
    {
        "save-server", "archive-server", "favorite", "save-note", "archive-note", "attach",
        "remove-attachment", "save-repository", "remove-repository", "save-vnc-profile",
        "save-credential", "delete-credential", "assign-key", "generate-key", "import-key",
        "save-key", "archive-key", "delete-key", "rotate-key", "apply-import", "import-ssh",
        "save-reminder", "complete-reminder", "delete-reminder", "save-template",
        "delete-template", "team-invite", "team-revoke-member", "team-cancel-invitation"
    };

    /// <summary>
    /// Device is set only for previews of the .previous file. Revision and Generation are the
    /// catalog revision and generation seen before decryption, and Expires is a TickCount64
    /// deadline.
    /// </summary>
    private sealed record PreviewEntry(
        WorkspaceData Data,
        WorkspaceStore? Device,
        long Revision,
        int Generation,
        long Expires,
        string Kind);
    /// <summary>
    /// Passes when expectedKeyId is absent. When present, it must be a string equal to the current
    /// key id, so null or 5 throws even when the slot is empty.
    /// </summary>
    private static void CheckExpectedKey(JsonElement args, string currentKeyId)
    {
        if (args.TryGetProperty("expectedKeyId", out var expected) &&
            (expected.ValueKind != JsonValueKind.String || expected.GetString() != currentKeyId))
            throw new InvalidOperationException("Die Schlüsselzuordnung hat sich geändert. Bitte die aktuelle Zuordnung prüfen.");
    }

    /// <summary>
    /// Stores keys once per fingerprint. When a matching key exists, that record is kept and the
    /// new one is dropped, but non-null private material still overwrites the entry under the
    /// existing id. With serverId set, the key is assigned to that server after the expected-key
    /// check.
    /// </summary>
    private object? SaveKey(KeyRecord key, KeyMaterial? material, JsonElement a)
        => Workspace.Change(d =>
        {
            var s = S(a, "serverId") is { Length: > 0 } id ? Find(d, id) : null;
            if (s is not null) CheckExpectedKey(a, s.KeyId);
            var existing = d.Keys.FirstOrDefault(k => k.Fingerprint == key.Fingerprint);
            if (existing is not null) 
                key = existing;
            else
                d.Keys.Add(key);
            if (material is not null) d.PrivateKeys[key.Id] = material;
            if (s is not null)
            {
                s.KeyId = key.Id;
                History(s, "SSH-Schlüssel zugeordnet: " + key.Name);
                Broker!.RevokeServer(s.Id);
            }
            return key.Id;
        });

    private object? Preview(JsonElement a, string kind)
    {
        // Serializes previews on previewGate.
        lock (previewGate) 
            return PreviewCore(a,kind);
    }

    private object? PreviewCore(JsonElement a, string kind)
    {
        // The generation and catalog revision are captured before the slow decrypt and compared
        // after it. A change of generation throws APP_LOCKED, and a catalog edit asks for the
        // preview to be reopened.
        var generation = Workspace.Generation;
        var catalogRevision = Workspace.CatalogRevision;
        var path = S(a, "path");
        CryptoStore.SafePath(path);
        WorkspaceStore? device = null;
        var info = new FileInfo(path);
        // Files must be 1 to 64,000,000 bytes.
        if (info.Length <= 0 || info.Length > 64_000_000) throw new InvalidDataException("Datei ist leer oder zu groß.");
        WorkspaceData data;
        using (var stream = File.OpenRead(path))
        {
            // Up to the first 22 bytes are checked for the age-encryption.org/ prefix; matching
            // files go to LegacyImport. The .previous file always takes the CryptoStore path.
            var header = new byte[22];
            var read = stream.Read(header);
            if (kind != "previous" && Encoding.ASCII.GetString(header, 0, read).StartsWith("age-encryption.org/"))
                data = LegacyImport.Read(path, S(a, "password"));
            else
            {
                var env = CryptoStore.Read(path);
                // The derived key is zeroed in finally, even when decryption throws.
                var key = CryptoStore.Derive(S(a, "password"), env.Salt);
                try
                {
                    // The .previous file decrypts to a full store whose recovery files are
                    // validated and whose Local data is previewed. Other files decrypt to data
                    // alone.
                    if (kind == "previous")
                    {
                        device = CryptoStore.DecryptStore(env, key);
                        Workspace.ValidateRecoveryFiles(device);
                        data = device.Local;
                    }
                    else
                    {
                        data = CryptoStore.Decrypt(env, key);
                    }
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(key);
                }
            }
        }
        if (generation != Workspace.Generation) throw new InvalidOperationException("APP_LOCKED");
        if (catalogRevision != Workspace.CatalogRevision) throw new InvalidOperationException("Der Zielbestand hat sich geändert. Vorschau erneut öffnen.");
        // Storing clears all older previews, so a newer preview invalidates any id handed out
        // before it.
        previews.Clear();
        var id = Guid.NewGuid().ToString("N");
        // Expires 300,000 ms, which is five minutes, from now on the TickCount64 clock.
        previews[id] = new PreviewEntry(data, device, catalogRevision, generation,
            Environment.TickCount64 + 300_000, kind == "previous" ? "backup" : kind);
        // Returns counts and server names only. The restore impact is computed for non-import
        // kinds; the replace impact (imports only) and the name conflicts are computed only while
        // unlocked.
        return new { id,
            servers = data.Servers.Select(s => new { s.Id, s.Name }),
            keys = data.Keys.Count, privateKeys = data.PrivateKeys.Count, credentials = data.Credentials.Count, notes = data.Servers.Sum(s => s.Notes.Count),
            attachments = data.Attachments.Count,
            restoreImpact = kind == "import" ? null : Workspace.RestoreImpact(device, data),
            replaceImpact = kind == "import" && Workspace.Unlocked
                ? Workspace.Read(local => ServerPackageImport.ReplaceImpact(local, data))
                : Array.Empty<object>(),
            conflicts = Workspace.Unlocked
                ? Workspace.Read(local => ServerPackageImport.Match(local, data)
                    .Where(item => item.Existing is not null).Select(item => item.Source.Name).ToArray())
                : Array.Empty<string>()
        };
    }

    /// <summary>
    /// The entry must exist, match the kind, share the current generation and be within its
    /// deadline, and every failure gives the same expiry message. The entry is not removed here;
    /// callers do that.
    /// </summary>
    private PreviewEntry TakePreview(string id, string kind)
    {
        if (!previews.TryGetValue(id, out var preview) ||
            preview.Kind != kind ||
            preview.Generation != Workspace.Generation ||
            preview.Expires < Environment.TickCount64)
            throw new InvalidOperationException("Vorschau ist abgelaufen. Datei erneut öffnen.");
        return preview;
    }

    /// <summary>
    /// Validates the options, then, inside Read and Change, re-checks that the catalog revision
    /// still equals the one recorded at preview.
    /// </summary>
    private object? Import(WorkspaceData incoming, long revision, string mode, bool confirmed, string credentialMode)
    {
        if (mode is not ("copy" or "replace" or "skip") || credentialMode is not ("keep" or "replace"))
            throw new InvalidDataException("Unbekannte Importoption.");
        if (mode == "replace" && !confirmed) throw new InvalidOperationException("Ersetzen ausdrücklich bestätigen.");
        void checkRevision()
        {
            if (revision != Workspace.CatalogRevision)
                throw new InvalidOperationException("Der Bestand wurde seit der Vorschau geändert. Paket erneut prüfen.");
        }
        // Skip mode with every incoming server already matched returns without calling Change or
        // revoking broker state. For example, 3 incoming servers that all match give Result(0, 0,
        // 3).
        if (mode == "skip" && incoming.Servers.Count > 0 && Workspace.Read(d =>
        {
            checkRevision();
            return ServerPackageImport.Match(d, incoming).All(item => item.Existing is not null);
        })) return new ServerPackageImport.Result(0, 0, incoming.Servers.Count);
        var result = Workspace.Change(d =>
        {
            checkRevision();
            return ServerPackageImport.Apply(d, incoming, mode, credentialMode == "keep");
        });
        // After an applied import, all broker state is revoked.
        Broker!.RevokeAll();
        return result;
    }

    private object? ImportSsh(string text, bool confirmed)
    {
        Validation.Text(text, 500_000, "SSH-Konfiguration", true);
        var parsed = new List<Server>();
        Server? current = null;
        // Lines split on \n only, and Trim also strips the \r of CRLF files.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim(); if (line.StartsWith('#') || line.Length == 0) continue;
            // The keyword ends at the first space, tab or equals sign, so "Port=2222" and "Port
            // 2222" both give port and 2222.
            var parts = line.Split([' ', '\t', '='], 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) continue;
            var key = parts[0].ToLowerInvariant(); var value = parts[1].Trim().Trim('"');
            switch (key)
            {
                case "host":
                    // Patterns, negations and multi-name Host lines create no server, and the
                    // keywords after them are ignored until the next plain Host. For example,
                    // "Host web db" adds nothing.
                    if (value.IndexOfAny(['*', '?', '!', ' ']) >= 0) 
                        current = null;
                    else 
                        parsed.Add(current = new Server { Name = value, Host = value, Source = "SSH-Konfiguration" });
                    break;
                case "hostname": if (current is not null) current.Host = value; break;
                case "user": if (current is not null) current.User = value; break;
                case "port": if (current is not null && int.TryParse(value, out var port)) current.Port = port; break;
                // IdentityFile is kept only as text in Network, and repeated entries are appended
                // with no separator.
                case "identityfile": if (current is not null) current.Network += "Schlüsseldatei aus Import: " + value; break;
                // A Match block ends the current host, so its options do not land on it.
                case "match": current = null; break;
            }
        }
        // Without confirmation, the parsed servers are returned as a preview and nothing is
        // stored.
        if (!confirmed) return new { servers = parsed, warnings = "Includes, Muster und ausführbare Direktiven werden nicht ausgeführt. Schlüsseldateien werden nicht importiert." };
        return Workspace.Change(d =>
        {
            var count = 0;
            foreach (var s in parsed)
            {
                // Validation runs inside the change, so an invalid entry throws out of the loop
                // and the import ends with that error.
                Validation.Target(s);
                // Names compare ignoring case, as in save-server. A server with the same host,
                // port and user also counts as present. Entries added earlier in this loop count as
                // present for later ones.
                if (d.Servers.Any(x => x.Name.Equals(s.Name, StringComparison.OrdinalIgnoreCase) || (x.Host == s.Host && x.Port == s.Port && x.User == s.User))) continue;
                d.Servers.Add(s); count++;
            }
            return new { added = count };
        });
    }

    /// <summary>
    /// Expired previews are removed from a copied array, then workspace ticking, team polling,
    /// broker expiry and automatic backups run in that order.
    /// </summary>
    public void Tick()
    {
        foreach (var item in previews.ToArray()) if (item.Value.Expires <= Environment.TickCount64) previews.TryRemove(item.Key, out _);
        Workspace.Tick();
        Workspace.PollTeam();
        Broker!.Expire();
        Workspace.AutomaticBackups();
    }
}
