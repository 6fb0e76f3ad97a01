/*
 * Keeps one encrypted vault per data directory and exposes it through an unlock/lock lifecycle.
 * The same vault holds a personal local data set and any number of team profiles, whose shared
 * data is synchronised through TeamClient and encrypted through AgeCrypto. `data` is the view
 * currently shown: the local set, or a decoded team state merged with that profile's personal
 * settings. `store` is the full persisted structure, and every save clones it, edits the clone and
 * hands it to SaveStore. Each mutable field is guarded by the `gate` lock, and the `mutations`
 * semaphore serialises whole change flows across their awaits. The `generation` counter and the
 * `workStop` token invalidate in-flight work when the vault is locked, the context switches or
 * access is revoked.
 */
using Organizer.Team;

namespace Organizer;

/// <summary>
/// Only one process can hold a given directory, because the constructor opens instance.lock with
/// FileShare.None and keeps that stream until Dispose.
/// </summary>
public sealed class Workspace : IDisposable
{
    /// <summary>
    /// Serialises backup writes. ManualBackup waits on it, while AutomaticBackups uses TryEnter and
    /// skips its run when another backup holds it. Both take it before `gate`, never the other way
    /// round.
    /// </summary>
    private readonly object backupWriter = new();
    /// <summary>
    /// Guards every mutable field below. C# forbids await inside lock, so async flows release it
    /// around crypto and network calls and call Current again after each await.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Count of one, held from the start to the end of a change flow, network round-trips included.
    /// SemaphoreSlim is not reentrant, so a method holding it must not call another method that
    /// waits on it.
    /// </summary>
    private readonly SemaphoreSlim mutations = new(1);
    /// <summary>
    /// Lock and SelectTeam cancel this source, and Unlock and SelectTeam replace it. Each Work
    /// captures the token that is current when BeginWork runs.
    /// </summary>
    private CancellationTokenSource workStop = new();
    /// <summary>
    /// Environment.TickCount64 in milliseconds. Activity and Unlock set it, and Tick and Status
    /// measure idle time from it.
    /// </summary>
    private long lastActivity = Environment.TickCount64;

    /// <summary>
    /// Resolves the path, ensures the directory exists with private permissions, refuses a
    /// directory that is itself a link, and then takes the exclusive lock file. If another handle
    /// already holds the lock file, the FileStream constructor throws and no Workspace is created.
    /// </summary>
    public Workspace(string directory)
    {
        DirectoryPath = Path.GetFullPath(directory);
        CryptoStore.SafePath(DirectoryPath);
        Directory.CreateDirectory(DirectoryPath);
        CryptoStore.Private(DirectoryPath, true);
        var info = new DirectoryInfo(DirectoryPath);
        // The check runs after CreateDirectory, so it also covers a directory that already existed
        // as a link.
        if (info.LinkTarget is not null) throw new IOException("Datenverzeichnis darf kein Dateiverweis sein.");
        CryptoStore.SafePath(Path.Combine(DirectoryPath, "instance.lock"));
        // FileShare.None makes any later open of this file fail until `instance` is disposed.
        instance = new FileStream(Path.Combine(DirectoryPath, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        CryptoStore.Private(Path.Combine(DirectoryPath, "instance.lock"));
    }

    /// <summary>
    /// Open for the whole lifetime of the object. Lock does not release it; only Dispose does.
    /// </summary>
    private readonly FileStream instance;
    /// <summary>
    /// Derived vault key, zeroed in place by Lock and by ChangePassword before it is replaced.
    /// </summary>
    private byte[]? key;
    /// <summary>
    /// Salt stored with the current file, needed to derive the key again when ChangePassword checks
    /// the old passphrase.
    /// </summary>
    private byte[]? salt;
    /// <summary>
    /// Null exactly while the vault is locked, which is what Unlocked and Status report.
    /// </summary>
    private WorkspaceData? data;
    /// <summary>
    /// The whole persisted store. Team-context saves write the profile parts and Local through
    /// this, not through `data`.
    /// </summary>
    private WorkspaceStore? store;
    /// <summary>
    /// Bumped by Unlock, Lock, SelectTeam and a revocation in RecordTeamFailure. Work, edit leases
    /// and comparison sessions created under an older value are rejected.
    /// </summary>
    private int generation;
    /// <summary>
    /// Taken from MigratedFromV1 on unlock. While it is set, the next SaveStore or ChangePassword
    /// first copies the current file to .pre-v2.
    /// </summary>
    private bool needsUpgrade;
    /// <summary>
    /// Incremented on every change a client would need to re-read. Status exposes it, and
    /// ReplaceStore uses it as an optimistic check.
    /// </summary>
    private long catalogRevision;
    /// <summary>
    /// Invoked inside `gate` at the end of Lock.
    /// </summary>
    public Action? Locked;
    /// <summary>
    /// Invoked outside `gate` after SelectTeam and after a revocation.
    /// </summary>
    public Action? ContextChanged;
    /// <summary>
    /// Null means the local data set is active; otherwise it holds the chosen profile id, its last
    /// known TeamState and its connection status.
    /// </summary>
    private TeamActive? selectedTeam;
    public int Generation { get { lock (gate) return generation; } }
    public bool Unlocked { get { lock (gate) return data is not null; } }
    public long CatalogRevision { get { lock (gate) return catalogRevision; } }
    public string DirectoryPath { get; }
    public string FilePath => Path.Combine(DirectoryPath, "workspace.itvault");

    /// <summary>
    /// Works while locked and then reports only existence, version and directory. Example for
    /// remainingSeconds: IdleMinutes 15 and 100500 ms since the last activity give 900 - 100 = 800,
    /// because elapsed milliseconds are divided by 1000 with truncation and the result is clamped
    /// at 0.
    /// </summary>
    public object Status()
    {
        lock (gate) return new
        {
            exists = File.Exists(FilePath),
            unlocked = data is not null,
            catalogRevision,
            idleMinutes = data?.Settings.IdleMinutes ?? 15,
            remainingSeconds = data is null ? 0 : Math.Max(0, (data.Settings.IdleMinutes * 60L) - (Environment.TickCount64 - lastActivity) / 1000),
            version = Updates.Current,
            architecture = "C# / Rust",
            directory = DirectoryPath,
            context = data is null ? null : Context()
        };
    }

    /// <summary>
    /// With create, the passphrase is validated, a new 32-byte salt is drawn and a fresh store is
    /// written. Otherwise the envelope is read and its stored salt is used to derive the key that
    /// must decrypt it. Every field assignment comes after the steps that can fail, so a wrong
    /// passphrase or bad file leaves the workspace locked, and the catch zeroes the derived key
    /// before rethrowing.
    /// </summary>
    public void Unlock(string password, bool create)
    {
        lock (gate)
        {
            // A second unlock is refused instead of replacing the live key and data.
            if (data is not null) throw new InvalidOperationException("Arbeitsbereich ist bereits entsperrt.");
            if (create && File.Exists(FilePath)) throw new InvalidOperationException("Arbeitsbereich existiert bereits.");
            Envelope? envelope = null;
            // Only a new vault runs the passphrase rules. An existing vault is judged solely by
            // whether decryption succeeds.
            if (create) Validation.Password(password); else envelope = CryptoStore.Read(FilePath);
            var saltBytes = envelope?.Salt ?? System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
            var k = CryptoStore.Derive(password, saltBytes);
            try
            {
                var loaded = envelope is null ? new WorkspaceStore() : CryptoStore.DecryptStore(envelope, k);
                // Runs on every unlock, before Local is taken, so `data` always sees the migrated
                // settings.
                loaded.MigrateBackupSettings();
                var local = loaded.Local;
                // A new vault is written with Encrypt over Local alone. SaveStore moves it to the
                // store format once it has teams.
                if (create) CryptoStore.WriteAtomic(FilePath, CryptoStore.Encrypt(local, k, saltBytes));
                key = k; salt = saltBytes; data = local; store = loaded; selectedTeam = null;
                // The new source is installed before the old one is disposed, so Work begun after
                // this unlock never carries a token from the previous session.
                var previousStop = workStop; workStop = new CancellationTokenSource(); previousStop.Dispose();
                // Bumping generation and catalogRevision signals clients that a different data set
                // is now loaded.
                needsUpgrade = local.MigratedFromV1; catalogRevision++; generation++; lastActivity = Environment.TickCount64;
            }
            catch { System.Security.Cryptography.CryptographicOperations.ZeroMemory(k); throw; }
        }
    }
    /// <summary>
    /// Throws APP_LOCKED when the vault is locked, so a caller refreshing the idle timer also
    /// learns that the vault has locked.
    /// </summary>
    public void Activity() { lock (gate) { Require(); lastActivity = Environment.TickCount64; } }
    /// <summary>
    /// Example: IdleMinutes 15 locks after 900000 ms without Activity. Lock runs while `gate` is
    /// already held, which works because Monitor locks are reentrant on the same thread.
    /// </summary>
    public void Tick() { lock (gate) { if (data is not null && Environment.TickCount64 - lastActivity >= data.Settings.IdleMinutes * 60000) Lock(); } }
    /// <summary>
    /// The token is cancelled before `gate` is taken, so network and crypto awaits of running flows
    /// are aborted even while another thread holds `gate`. It is cancelled again inside. After
    /// this, Require throws APP_LOCKED for all work until the next Unlock. The instance lock file
    /// stays held.
    /// </summary>
    public void Lock()
    {
        workStop.Cancel();
        lock (gate)
        {
            workStop.Cancel();
            generation++;
            if (key is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
            key = null; salt = null; data = null; store = null; selectedTeam = null; backupFailures.Clear(); editBases.Clear(); comparisonSession = null; Locked?.Invoke();
        }
    }
    /// <summary>
    /// Key and data are set and cleared together. Checking both stops any path from reaching the
    /// null-forgiving uses of `key` after Lock.
    /// </summary>
    private void Require()
    {
        if (data is null || key is null) throw new InvalidOperationException("APP_LOCKED");
    }
    /// <summary>
    /// The delegate runs under `gate` and receives the live object. Anything it returns that refers
    /// into `data` is shared with later changes. Clone below instead returns what Json.Clone
    /// produces from the live data.
    /// </summary>
    public T Read<T>(Func<WorkspaceData, T> action)
    {
        lock (gate) { Require(); return action(data!); }
    }
    public WorkspaceData Clone() => Read(Json.Clone);
    /// <summary>
    /// All edits to the current context go through ChangeCore, which handles leases, shared writes
    /// and personal-only saves.
    /// </summary>
    public T Change<T>(Func<WorkspaceData, T> action) => ChangeCore(action);
    /// <summary>
    /// Callers hold `gate`. The file uses the store format once the loaded store was already native
    /// v3 or the new one has a team; otherwise only Local is encrypted. Example: a local-only vault
    /// gaining its first team writes the store format, and before that it copies the old file to
    /// .pre-v3 once. After the atomic write the store is swapped. Backup failures whose plan
    /// changed are dropped, and team sidecar files referenced by neither the new nor the previous
    /// store are deleted.
    /// </summary>
    private void SaveStore(WorkspaceStore next)
    {
        Require();
        // Check runs before any file is touched, so a store it rejects never reaches the disk.
        next.Check();
        bool persisted = store?.NativeV3 == true || next.Teams.Count > 0;
        if (needsUpgrade) CryptoStore.WriteAtomic(FilePath + ".pre-v2", File.ReadAllBytes(FilePath));
        // The .pre-v3 copy is made only if none exists yet, so later saves never overwrite it with
        // an already-upgraded file.
        if (persisted && store?.NativeV3 != true && !File.Exists(FilePath + ".pre-v3")) CryptoStore.WriteAtomic(FilePath + ".pre-v3", File.ReadAllBytes(FilePath));
        var encrypted = persisted ? CryptoStore.EncryptStore(next, key!, salt!) : CryptoStore.Encrypt(next.Local, key!, salt!);
        CryptoStore.WriteAtomic(FilePath, encrypted, true); next.NativeV3 = persisted;
        // In a team context `data` holds decoded team content and is left alone. Callers such as
        // SavePersonal and CommitState set it themselves.
        var previous = store; store = next; ClearObsoleteBackupFailures(next); if (selectedTeam is null) data = next.Local; needsUpgrade = false; CleanTeamFiles(next, previous);
    }
    /// <summary>
    /// Wraps a bare data set as a store without teams.
    /// </summary>
    public void Replace(WorkspaceData next, string password) => ReplaceStore(new WorkspaceStore { Local = next }, password);
    /// <summary>
    /// Writes a restored store encrypted under a new passphrase with a fresh salt, then locks, so
    /// the user must unlock again with that passphrase. When a revision is given, the restore is
    /// refused if the catalog or generation moved since the restore was checked. The restore key is
    /// zeroed in every case.
    /// </summary>
    internal void ReplaceStore(WorkspaceStore next, string password, long? revision = null, int? expectedGeneration = null)
    {
        lock (gate)
        {
            if (revision is not null && (catalogRevision != revision || generation != expectedGeneration)) throw new InvalidOperationException("Der Zielbestand hat sich geändert. Wiederherstellung erneut prüfen.");
            Validation.Password(password); next.Check();
            byte[] restoreSalt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
            byte[] restoreKey = CryptoStore.Derive(password, restoreSalt);
            try
            {
                // Same format rule as SaveStore: the store format when the incoming store was
                // native v3 or has teams, otherwise Local alone.
                var encrypted = next.NativeV3 || next.Teams.Count > 0 ? CryptoStore.EncryptStore(next, restoreKey, restoreSalt) : CryptoStore.Encrypt(next.Local, restoreKey, restoreSalt);
                // The old pre-upgrade copies are encrypted under the previous key. They are
                // renamed with a random suffix, so the restored file never gains a .pre-v2 or
                // .pre-v3 copy it cannot open.
                if (File.Exists(FilePath + ".pre-v2")) File.Move(FilePath + ".pre-v2", FilePath + ".pre-v2.restore-" + Guid.NewGuid().ToString("N"));
                if (File.Exists(FilePath + ".pre-v3")) File.Move(FilePath + ".pre-v3", FilePath + ".pre-v3.restore-" + Guid.NewGuid().ToString("N"));
                // Lock follows the write because the in-memory key, salt and data still describe
                // the replaced file.
                CryptoStore.WriteAtomic(FilePath, encrypted, true); Lock();
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(restoreKey); }
        }
    }
    /// <summary>
    /// Derives a key from the supplied current passphrase with the stored salt and compares it in
    /// constant time with the live key. It then re-encrypts the store and any .pre-v2 and .pre-v3
    /// copies under a new salt and key. If any write fails, the new key is zeroed and the old key,
    /// salt and flags stay in effect.
    /// </summary>
    public void ChangePassword(string current, string next)
    {
        lock (gate)
        {
            Require(); Validation.Password(next);
            // The comparison works because Derive is deterministic for the same passphrase and
            // salt. The temporary key is zeroed whether or not it matched.
            var currentKey = CryptoStore.Derive(current, salt!);
            try { if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(currentKey, key!)) throw new InvalidDataException("Bisherige Passphrase stimmt nicht."); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(currentKey); }
            var newSalt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
            var newKey = CryptoStore.Derive(next, newSalt);
            try
            {
                if (needsUpgrade) CryptoStore.WriteAtomic(FilePath + ".pre-v2", File.ReadAllBytes(FilePath));
                // The format follows store.NativeV3 alone, so a loaded store keeps the format it
                // was read in.
                var encrypted = store!.NativeV3 ? CryptoStore.EncryptStore(store, newKey, newSalt) : CryptoStore.Encrypt(store.Local, newKey, newSalt);
                // The .pre-v2 copy holds the local-only format and goes through Decrypt and
                // Encrypt. The .pre-v3 copy is a store and is re-encrypted in whichever format it
                // had. Both are opened with the old key, so they must be done before the key is
                // swapped.
                if (File.Exists(FilePath + ".pre-v2")) { var original = CryptoStore.Decrypt(CryptoStore.Read(FilePath + ".pre-v2"), key!); CryptoStore.WriteAtomic(FilePath + ".pre-v2", CryptoStore.Encrypt(original, newKey, newSalt)); }
                if (File.Exists(FilePath + ".pre-v3")) { var original = CryptoStore.DecryptStore(CryptoStore.Read(FilePath + ".pre-v3"), key!); CryptoStore.WriteAtomic(FilePath + ".pre-v3", original.NativeV3 ? CryptoStore.EncryptStore(original, newKey, newSalt) : CryptoStore.Encrypt(original.Local, newKey, newSalt)); }
                // The .previous file receives the same new ciphertext before the main file is
                // replaced.
                CryptoStore.WriteAtomic(FilePath + ".previous", encrypted); CryptoStore.WriteAtomic(FilePath, encrypted);
            }
            catch { System.Security.Cryptography.CryptographicOperations.ZeroMemory(newKey); throw; }
            // The old key is zeroed only after every file is under the new key. catalogRevision
            // moves because the stored file changed.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key!); key = newKey; salt = newSalt; needsUpgrade = false; catalogRevision++;
        }
    }
    /// <summary>
    /// New entries go to index 0, so the list is newest first. The command text is never stored,
    /// only its uppercase hex SHA-256 over UTF-8, and an empty command stays empty. Because it runs
    /// through Change, it fails with APP_LOCKED when locked.
    /// </summary>
    public void Audit(string server, string client, string action, string result, string command = "") => Change(d =>
    {
        d.Audit.Insert(0, new AuditEntry(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), server, client, action, result, command.Length == 0 ? "" : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(command)))));
        // Caps the log at 20000 entries by cutting the oldest tail. Example: 20001 entries remove
        // one item at index 20000.
        if (d.Audit.Count > 20000) d.Audit.RemoveRange(20000, d.Audit.Count - 20000);
        return true;
    });
    /// <summary>
    /// Credentials are reduced to the listed descriptive fields, and private keys to their ids, so
    /// those record bodies do not appear in this result. nextBackupAt is LastAutomaticBackup plus
    /// BackupHours × 3600. Example: 24 hours after a run at t gives t + 86400. It stays empty until
    /// a first automatic backup has run.
    /// </summary>
    public object Snapshot()
    {
        return Read(d => new { context = Context(), servers = d.Servers, keys = d.Keys, templates = d.Templates, credentials = d.Credentials.Select(c => new { c.Id, c.Name, c.Kind, c.ServerId, c.RepositoryId, c.Username, c.Url }), privateKeyIds = d.PrivateKeys.Keys, hostPins = d.HostPins, audit = d.Audit.Select(a => new { a.Time, at = DateTimeOffset.FromUnixTimeSeconds(a.Time).ToLocalTime().ToString("dd.MM.yyyy HH:mm"), a.ServerId, a.Client, a.Action, a.Result, a.CommandHash }), settings = new { d.Settings.IdleMinutes, d.Settings.BackupDirectory, d.Settings.BackupHours, d.Settings.BackupRetention, d.Settings.LastBackup, d.Settings.LastBackupPath, lastBackupAt = BackupDate(d.Settings.LastBackup), nextBackupAt = d.Settings.LastAutomaticBackup > 0 ? BackupDate(d.Settings.LastAutomaticBackup + d.Settings.BackupHours * 3600L) : "" } });
    }

    /// <summary>
    /// Locks first so the key is zeroed, then releases the lock file so another instance may open
    /// the directory.
    /// </summary>
    public void Dispose()
    {
        Lock();
        instance.Dispose();
    }

    /// <summary>
    /// Callers hold `gate`. Builds a shared payload from chosen local servers for a new team. Only
    /// the fields named in the selection are copied, the others are blanked, and Project falls back
    /// to "Inventar". Notes are copied only when their ids are listed for that server. Credentials,
    /// keys and the rest of the local data are not part of the result.
    /// </summary>
    private SharedPayload ProjectInventory(Guid profileId, InventorySelection selection)
    {
        Require();
        var profile = Profile(profileId);
        // Only a profile not yet joined and with no operation in flight may receive an inventory,
        // and only while the local data set is active.
        if (selectedTeam is not null || profile.Joined || profile.Pending is not null) throw new InvalidOperationException("Das Inventar im lokalen Bestand mit einem neuen Teamzugang vorbereiten.");
        // Between 1 and 10000 server ids are accepted, and the field list and note map must both
        // be present.
        if (selection.Servers is null or { Length: 0 or > 10000 } || selection.Fields is null || selection.Notes is null) throw new InvalidDataException("Mindestens einen lokalen Server für das Inventar auswählen.");
        var selectedIds = selection.Servers.ToHashSet();
        var fields = selection.Fields.ToHashSet(StringComparer.Ordinal);
        // Fields must come from InventoryFields, and notes may only be attached to servers that
        // are also selected.
        if (!fields.IsSubsetOf(InventoryFields) || selection.Notes.Keys.Any(id => !selectedIds.Contains(id))) throw new InvalidDataException("Ungültige Felder oder Notizzuordnung für das Inventar.");
        var result = new SharedPayload();
        foreach (var source in store!.Local.Servers.Where(s => selectedIds.Contains(s.Id)))
        {
            var server = new Server { Id = source.Id, Name = source.Name, Host = source.Host, Port = source.Port, Protocol = source.Protocol, Project = fields.Contains("project") ? source.Project : "Inventar", Environment = fields.Contains("environment") ? source.Environment : "", Os = fields.Contains("os") ? source.Os : "", Role = fields.Contains("role") ? source.Role : "", Purpose = fields.Contains("purpose") ? source.Purpose : "", Owner = fields.Contains("owner") ? source.Owner : "", Network = fields.Contains("network") ? source.Network : "", Services = fields.Contains("services") ? source.Services.ToList() : [], Source = "Inventarfreigabe" };
            if (selection.Notes.TryGetValue(source.Id, out var requestedNotes))
            {
                // A listed server with a null note list is rejected, not treated as having no
                // notes.
                if (requestedNotes is null) throw new InvalidDataException("Ungültige Notizauswahl.");
                var notes = requestedNotes.ToHashSet();
                foreach (var note in source.Notes.Where(n => notes.Contains(n.Id))) server.Notes.Add(new Note { Id = note.Id, Title = note.Title, Text = note.Text, Date = note.Date, Archived = note.Archived, Source = "Inventarfreigabe" });
                // Duplicate note ids collapse in the HashSet, so the count only drops when a
                // requested note does not exist on that server. Example: asking for notes {a, b}
                // when only a exists gives 1 ≠ 2, and the call throws.
                if (server.Notes.Count != notes.Count) throw new InvalidDataException("Ausgewählte Notiz fehlt. Inventar erneut prüfen.");
            }
            result.Servers.Add(server);
        }
        // Same check for servers. Example: three ids selected but only two found locally gives 2 ≠
        // 3.
        if (result.Servers.Count != selectedIds.Count) throw new InvalidDataException("Ausgewählter Server fehlt. Inventar erneut prüfen.");
        return result;
    }
    /// <summary>
    /// Returns the lowercase hex SHA-256 of the exact serialized payload. CreateTeam serializes
    /// again and compares against this digest, so any local change between preview and creation is
    /// detected. The serialized bytes are zeroed after hashing.
    /// </summary>
    public object PreviewInventory(Guid profileId, InventorySelection selection)
    {
        lock (gate)
        {
            var payload = ProjectInventory(profileId, selection);
            var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(payload, Json.Options);
            try { return new { digest = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)), selection, payload.Servers }; }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
        }
    }

    /// <summary>
    /// Callers hold `gate`. Requires a selected team that is online and not revoked, and that the
    /// own member has the Admin role. Returns a clone of the profile but the live state object.
    /// </summary>
    private (TeamProfile Profile, TeamState State) Administration()
    {
        Require();
        if (selectedTeam is null) throw new InvalidOperationException("Gemeinsamen Arbeitsbereich auswählen.");
        var profile = Profile(selectedTeam.Profile);
        if (profile.Revoked || selectedTeam.Connection != "online") throw new InvalidOperationException("Vor der Mitgliederverwaltung den Dienststand aktualisieren.");
        // Single throws when the own member id is absent or appears twice in the state.
        if (selectedTeam.State.Members.Single(m => m.Id == profile.MemberId).Role != TeamRole.Admin) throw new TeamFailure(403, "ROLE_REQUIRED", "Nur die Administration verwaltet Mitglieder.");
        return (Json.Clone(profile), selectedTeam.State);
    }

    /// <summary>
    /// Creates an invite pending operation with a new member id and a 64-character random token.
    /// ExpiresAt starts as a duration: hours 2 gives 7200, and ChangeMembers adds the server time
    /// to make it absolute.
    /// </summary>
    public async Task<object> InviteTeam(string name, string recipient, string role, int hours, bool confirmed)
    {
        if (!confirmed) throw new InvalidOperationException("Die Freigabe sämtlicher Geheimnisse und privater Schlüssel ausdrücklich bestätigen.");
        Validation.Text(name, 128, "Mitglied", true);
        // Validity is limited to 1 through 168 hours, and control characters in the name are
        // refused.
        if (name.Any(char.IsControl) || hours is < 1 or > 168) throw new InvalidDataException("Name oder Gültigkeit ist ungültig.");
        var normalized = role switch { "reader" => TeamRole.Reader, "editor" => TeamRole.Editor, "admin" => TeamRole.Admin, _ => throw new InvalidDataException("Unbekannte Rolle.") };
        return await ChangeMembers(new TeamPending { Kind = "invite", TargetId = Guid.NewGuid(), Name = name, Recipient = recipient, Role = normalized, InvitationToken = TeamStoreToken(), ExpiresAt = hours * 3600L });
    }
    /// <summary>
    /// The explicit confirmation is checked before any work or lock is taken.
    /// </summary>
    public Task<object> RevokeTeam(Guid member, bool confirmed) => confirmed ? ChangeMembers(new TeamPending { Kind = "revoke", TargetId = member }) : throw new InvalidOperationException("Entzug des Teamzugangs ausdrücklich bestätigen.");
    public Task<object> CancelTeamInvitation(Guid invitation, bool confirmed) => confirmed ? ChangeMembers(new TeamPending { Kind = "cancel", TargetId = invitation }) : throw new InvalidOperationException("Abbrechen der Einladung ausdrücklich bestätigen.");
    /// <summary>
    /// Under `gate` it checks admin rights, the edit expectation and the absence of a pending
    /// operation, then serializes the current shared data. Outside `gate` it encrypts that data for
    /// the new recipient set. Under `gate` again it persists base, draft and pending marker before
    /// anything is sent. A failure after that point leaves a pending operation that RetryTeam can
    /// send again or DiscardTeamPending can drop.
    /// </summary>
    private async Task<object> ChangeMembers(TeamPending pending)
    {
        var work = BeginWork();
        await mutations.WaitAsync(work.Cancel);
        try
        {
            TeamProfile profile;
            TeamState state;
            byte[] plain;
            lock (gate)
            {
                Current(work);
                (profile, state) = Administration();
                // Set only when the caller is inside an ExpectEdit scope. The member change is
                // then refused if the context or revision the user saw has moved.
                var expected = editExpectation.Value;
                if (expected is not null) RequireEditExpectation(expected.ContextId, expected.Revision);
                if (profile.Pending is not null) throw new InvalidOperationException("Zuerst den unbestätigten Teamvorgang prüfen.");
                // Turns the relative duration into absolute server time, using the cached state's
                // clock.
                if (pending.Kind == "invite") pending.ExpiresAt += state.ServerTime;
                pending.BaseRevision = state.Revision;
                ValidateMemberChange(profile, state, pending);
                // The whole current shared payload is re-encrypted, because a member change alters
                // who can decrypt the data.
                plain = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(SharedPayload.From(data!), Json.Options);
            }
            byte[] cipher;
            // The plaintext is zeroed even when encryption fails or is cancelled.
            try { cipher = await TeamCrypto.Encrypt(MemberRecipients(state, pending), plain, work.Cancel); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
            // Current runs again because `gate` was released during encryption. A lock or context
            // switch in between aborts before anything is persisted.
            lock (gate) { Current(work); PersistPending(profile.Id, state, pending, cipher); }
            try { return await SendMemberChange(profile, state, pending, cipher, work); }
            catch (Exception exception) { RecordTeamFailure(profile.Id, work, exception); throw; }
        }
        finally { mutations.Release(); }
    }
    /// <summary>
    /// For revoke and cancel, finds the target in the state and copies its name into the pending
    /// record. Revoking one's own membership is refused. Invite needs no lookup and passes through
    /// unchanged.
    /// </summary>
    private static void ValidateMemberChange(TeamProfile profile, TeamState state, TeamPending pending)
    {
        if (pending.Kind == "revoke")
        {
            if (pending.TargetId == profile.MemberId) throw new InvalidOperationException("Eine andere Administration kann deinen Teamzugang entziehen. Den lokalen Zugang kannst du getrennt entfernen.");
            var member = state.Members.SingleOrDefault(m => m.Id == pending.TargetId) ?? throw new InvalidDataException("Mitglied wurde nicht gefunden.");
            pending.Name = member.Name;
        }
        if (pending.Kind == "cancel")
        {
            var invitation = state.Invitations.SingleOrDefault(i => i.Id == pending.TargetId) ?? throw new InvalidDataException("Offene Einladung wurde nicht gefunden.");
            pending.Name = invitation.Name;
        }
    }
    /// <summary>
    /// Example: three members, revoking one, with one unexpired invitation, gives two members plus
    /// one invitee as recipients. For invite the new recipient is added, and Distinct removes
    /// duplicates.
    /// </summary>
    private static string[] MemberRecipients(TeamState state, TeamPending pending) => state.Members.Where(m => pending.Kind != "revoke" || m.Id != pending.TargetId).Select(m => m.Recipient).Concat(state.Invitations.Where(i => i.ExpiresAt > state.ServerTime && (pending.Kind != "cancel" || i.Id != pending.TargetId)).Select(i => i.Recipient)).Concat(pending.Kind == "invite" ? [pending.Recipient] : []).Distinct().ToArray();
    /// <summary>
    /// Writes the base state and encrypted draft under the operation id, then saves the pending
    /// marker in the store. If that save fails, the two files are referenced by no profile, and a
    /// later SaveStore's cleanup deletes them.
    /// </summary>
    private void PersistPending(Guid id, TeamState state, TeamPending pending, byte[] cipher)
    {
        WriteTeamFile(id, OutboxSuffix(pending, "base"), System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(state, TeamJson.Options));
        WriteTeamFile(id, OutboxSuffix(pending, "draft"), cipher);
        var next = Json.Clone(store!); next.Teams.Single(p => p.Id == id).Pending = pending; SaveStore(next); catalogRevision++;
    }

    /// <summary>
    /// Sends the pending operation and then fetches the full state with Get instead of trusting a
    /// receipt. It decodes and commits that state with the pending marker cleared, and returns a
    /// new snapshot. The write case lets ResolveTeamDraft send merged drafts through the same path.
    /// An unknown kind throws before any request is made.
    /// </summary>
    private async Task<object> SendMemberChange(TeamProfile profile, TeamState state, TeamPending pending, byte[] cipher, Work work)
    {
        using var client = new TeamClient(profile.Address);
        switch (pending.Kind)
        {
            case "invite": await client.Invite(profile.TeamId, profile.Token, pending.BaseRevision, new InviteMember(pending.OperationId, pending.TargetId, pending.Name, pending.Role, pending.Recipient, TokenHash(pending.InvitationToken), pending.ExpiresAt, cipher), work.Cancel); break;
            case "revoke": await client.Revoke(profile.TeamId, pending.TargetId, profile.Token, pending.BaseRevision, new MembershipChange(pending.OperationId, cipher), work.Cancel); break;
            case "cancel": await client.CancelInvitation(profile.TeamId, pending.TargetId, profile.Token, pending.BaseRevision, new MembershipChange(pending.OperationId, cipher), work.Cancel); break;
            case "write": await client.Write(profile.TeamId, profile.Token, pending.BaseRevision, new WriteTeam(pending.OperationId, cipher), work.Cancel); break;
            default: throw new InvalidOperationException("Diesen Einrichtungsvorgang mit den ursprünglichen Angaben erneut prüfen.");
        }
        // The commit uses whatever the service now returns. CommitState still refuses a revision
        // older than the one held.
        var latest = await client.Get(profile.TeamId, profile.Token, work.Cancel);
        var content = await Decode(profile, latest, work);
        lock (gate) { Current(work); CommitState(profile.Id, latest, content, true); return Snapshot(); }
    }

    /// <summary>
    /// Sends the stored draft of a member or write operation again. With rebaseMembership, only
    /// member changes are rebuilt: it fetches the current state, checks Admin again, re-encrypts
    /// the current shared data for the new recipients and stores the operation under a new id and
    /// base revision. Create and join are refused here and are retried through CreateTeam and
    /// JoinTeam.
    /// </summary>
    public async Task<object> RetryTeam(bool rebaseMembership = false, bool confirmed = false)
    {
        var work = BeginWork();
        await mutations.WaitAsync(work.Cancel);
        try
        {
            TeamProfile profile;
            TeamPending pending;
            TeamState original;
            lock (gate)
            {
                Current(work);
                if (selectedTeam is null) throw new InvalidOperationException("Gemeinsamen Arbeitsbereich auswählen.");
                profile = Json.Clone(Profile(selectedTeam.Profile));
                pending = profile.Pending ?? throw new InvalidOperationException("Kein unbestätigter Vorgang vorhanden.");
                if (pending.Kind is "create" or "join") throw new InvalidOperationException("Einrichtung oder Beitritt mit den ursprünglichen Angaben erneut prüfen.");
                // The base state is read from the outbox file that PersistPending wrote for this
                // operation id.
                original = System.Text.Json.JsonSerializer.Deserialize<TeamState>(ReadTeamFile(profile.Id, OutboxSuffix(pending, "base")), TeamJson.Options)!;
            }
            // Drafts are read with a 41,000,000-byte limit, below the 56,000,000 default used for
            // base and cache files.
            var cipher = ReadTeamFile(profile.Id, OutboxSuffix(pending, "draft"), 41_000_000);
            if (rebaseMembership)
            {
                // Write drafts are never rebased here. They go through CompareTeamDraft and
                // ResolveTeamDraft so that conflicting edits are merged explicitly.
                if (!confirmed || pending.Kind == "write") throw new InvalidOperationException("Mitgliederänderung ausdrücklich erneut bestätigen; Datenentwürfe zuerst vergleichen.");
                using var client = new TeamClient(profile.Address);
                original = await client.Get(profile.TeamId, profile.Token, work.Cancel);
                var content = await Decode(profile, original, work);
                if (original.Members.Single(m => m.Id == profile.MemberId).Role != TeamRole.Admin) throw new TeamFailure(403, "ROLE_REQUIRED", "Administration erforderlich.");
                ValidateMemberChange(profile, original, pending);
                // An invitation with 60 seconds or less left at the service's current time is
                // refused instead of being sent again.
                if (pending.Kind == "invite" && pending.ExpiresAt <= original.ServerTime + 60) throw new InvalidOperationException("Einladung ist abgelaufen. Vorgang verwerfen und neu einladen.");
                byte[] plain = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(SharedPayload.From(content), Json.Options);
                try { cipher = await TeamCrypto.Encrypt(MemberRecipients(original, pending), plain, work.Cancel); }
                finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
                // A new OperationId gives new outbox file names. The old files stay in use while
                // the previous store still names them, and a later SaveStore deletes them.
                pending.OperationId = Guid.NewGuid(); pending.BaseRevision = original.Revision; pending.Conflict = false;
                lock (gate) { Current(work); PersistPending(profile.Id, original, pending, cipher); }
            }
            try { return await SendMemberChange(profile, original, pending, cipher, work); }
            catch (Exception exception) { RecordTeamFailure(profile.Id, work, exception); throw; }
        }
        finally { mutations.Release(); }
    }

    /// <summary>
    /// Rebuilds the code an invitee needs. The invitation must still be open by the cached server
    /// time. The token is only known on the device that committed the invite, because CommitState
    /// records it in IssuedInvitations there.
    /// </summary>
    public string TeamInvitationCode(Guid id)
    {
        lock (gate)
        {
            var (profile, state) = Administration();
            if (!state.Invitations.Any(i => i.Id == id && i.ExpiresAt > state.ServerTime)) throw new InvalidOperationException("Einladung ist nicht mehr offen.");
            var issued = profile.IssuedInvitations.SingleOrDefault(i => i.Id == id) ?? throw new InvalidOperationException("Der Einladungscode liegt nur auf dem Gerät, das die Einladung erstellt hat.");
            return Json.Write(new InvitationCode(profile.Address, profile.TeamId, id, issued.Token));
        }
    }

    /// <summary>
    /// Never sends the draft. It fetches the service state and commits it with the pending marker
    /// cleared, and a later SaveStore removes the draft files. With nothing pending it returns the
    /// snapshot at once, and the finally block still releases the semaphore.
    /// </summary>
    public async Task<object> DiscardTeamPending(bool confirmed)
    {
        if (!confirmed) throw new InvalidOperationException("Verwerfen des lokalen Entwurfs ausdrücklich bestätigen.");
        var work = BeginWork();
        await mutations.WaitAsync(work.Cancel);
        try
        {
            TeamProfile profile;
            lock (gate)
            {
                Current(work);
                if (selectedTeam is null) throw new InvalidOperationException("Gemeinsamen Arbeitsbereich auswählen.");
                profile = Json.Clone(Profile(selectedTeam.Profile));
                if (profile.Pending is null) return Snapshot();
            }
            using var client = new TeamClient(profile.Address);
            var state = await client.Get(profile.TeamId, profile.Token, work.Cancel);
            var content = await Decode(profile, state, work);
            lock (gate) { Current(work); CommitState(profile.Id, state, content, true); return Snapshot(); }
        }
        finally { mutations.Release(); }
    }

    /// <summary>
    /// Removes the local profile and its files without contacting the service, so the membership
    /// itself stays in place.
    /// </summary>
    public async Task<object> RemoveTeamProfile(Guid id, bool confirmed)
    {
        if (!confirmed) throw new InvalidOperationException("Lokalen Teamzugang und unbestätigte Entwürfe ausdrücklich entfernen. Dies entzieht keine Mitgliedschaft beim Dienst.");
        bool active;
        lock (gate) { Require(); active = selectedTeam?.Profile == id; }
        // Switching to local must happen before this method waits on `mutations`, because
        // SelectTeam waits on the same non-reentrant semaphore.
        if (active) await SelectTeam(null);
        var work = BeginWork();
        await mutations.WaitAsync(work.Cancel);
        try
        {
            lock (gate)
            {
                Current(work);
                // Called only to throw when the id is unknown.
                Profile(id);
                var next = Json.Clone(store!);
                next.Teams.RemoveAll(p => p.Id == id);
                SaveStore(next); catalogRevision++; return Snapshot();
            }
        }
        finally { mutations.Release(); }
    }
    /// <summary>
    /// Lists the sidecar suffixes a profile still needs: the cache once joined, the base for
    /// operations other than create and join, and the draft for every operation except join.
    /// </summary>
    private static IEnumerable<string> TeamFileSuffixes(TeamProfile profile)
    {
        if (profile.Joined) yield return CacheSuffix(profile);
        var pending = profile.Pending;
        if (pending is null or { Kind: "join" }) yield break;
        if (pending.Kind != "create") yield return OutboxSuffix(pending, "base");
        yield return OutboxSuffix(pending, "draft");
    }
    /// <summary>
    /// Recognises only names this class generates, so unrelated team-* files are never deleted. The
    /// prefix "team-" (5) plus 32 hex digits ends at index 37, and the shortest suffix, ".cache",
    /// makes 43.
    /// </summary>
    private static bool IsTeamSidecar(string file)
    {
        if (!file.StartsWith("team-", StringComparison.Ordinal) || file.Length < 43 || !Guid.TryParseExact(file.AsSpan(5, 32), "N", out _)) return false;
        var suffix = file[37..];
        if (suffix == ".cache") return true;
        // A hashed cache name is ".cache-" (7) followed by a 64-digit SHA-256 hex string, 71 in
        // total.
        if (suffix.StartsWith(".cache-", StringComparison.Ordinal)) return suffix.Length == 71 && suffix[7..].All(Uri.IsHexDigit);
        // Base and draft names end in the 32-digit operation id from OutboxSuffix.
        return (suffix.StartsWith(".base-", StringComparison.Ordinal) || suffix.StartsWith(".draft-", StringComparison.Ordinal)) && Guid.TryParseExact(suffix[(suffix.IndexOf('-') + 1)..], "N", out _);
    }
    /// <summary>
    /// Files referenced by either store are kept, which covers the moment a save replaces one
    /// operation or cache file with another. IO and permission errors are swallowed, so cleanup
    /// never makes a completed save fail.
    /// </summary>
    private void CleanTeamFiles(WorkspaceStore current, WorkspaceStore? previous)
    {
        // Both sides are full paths built from DirectoryPath and compared ordinally.
        var keep = current.Teams.Concat(previous?.Teams ?? []).SelectMany(profile => TeamFileSuffixes(profile).Select(suffix => TeamPath(profile.Id, suffix))).ToHashSet(StringComparer.Ordinal);
        try
        {
            foreach (var file in Directory.EnumerateFiles(DirectoryPath, "team-*"))
            {
                if (keep.Contains(file) || !IsTeamSidecar(Path.GetFileName(file))) continue;
                CryptoStore.SafePath(file); File.Delete(file);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Describes what a restore would change compared with the loaded store. It counts local
    /// servers and credentials whose ids are missing from the incoming data, lists incoming
    /// profiles with their pending kind and whether a joined profile's cache file is absent, and
    /// names profiles that would be removed. replacedDrafts names current profiles whose pending
    /// operation id is not carried over. When locked, the counts are null and the name lists are
    /// empty.
    /// </summary>
    internal object RestoreImpact(WorkspaceStore? incoming, WorkspaceData local)
    {
        lock (gate)
        {
            var profiles = incoming?.Teams ?? [];
            var servers = local.Servers.Select(server => server.Id).ToHashSet();
            var credentials = local.Credentials.Select(credential => credential.Id).ToHashSet();
            return new
            {
                targetKnown = store is not null,
                removedServers = store?.Local.Servers.Count(server => !servers.Contains(server.Id)),
                removedCredentials = store?.Local.Credentials.Count(credential => !credentials.Contains(credential.Id)),
                profiles = profiles.Select(profile => new
                {
                    profile.Name,
                    pending = profile.Pending?.Kind ?? "",
                    cacheMissing = profile.Joined && !File.Exists(TeamPath(profile.Id, CacheSuffix(profile)))
                }).ToArray(),
                removedProfiles = store?.Teams.Where(profile => profiles.All(incomingProfile => incomingProfile.Id != profile.Id)).Select(profile => profile.Name).ToArray() ?? [],
                replacedDrafts = store?.Teams.Where(profile => profile.Pending is not null && profiles.All(incomingProfile => incomingProfile.Id != profile.Id || incomingProfile.Pending?.OperationId != profile.Pending!.OperationId)).Select(profile => profile.Name).ToArray() ?? []
            };
        }
    }
    /// <summary>
    /// Checks that each profile's files on disk are complete and readable before a recovery. A
    /// joined profile's cache must match its recorded hash and decrypt, a base file must match the
    /// pending revision, and every draft must decrypt. Any failure is rethrown as one
    /// InvalidDataException that names the profile.
    /// </summary>
    internal void ValidateRecoveryFiles(WorkspaceStore device)
    {
        foreach (var profile in device.Teams)
        {
            try
            {
                if (profile.Joined)
                {
                    var suffix = CacheSuffix(profile);
                    // A recorded hash with no file makes ReadTeamFile throw an IOException, which
                    // the catch turns into the profile error.
                    if (profile.CacheHash.Length > 0 || File.Exists(TeamPath(profile.Id, suffix)))
                    {
                        var bytes = ReadTeamFile(profile.Id, suffix);
                        if (profile.CacheHash.Length > 0 && Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)) != profile.CacheHash) throw new InvalidDataException("Die Offline-Kopie wurde verändert.");
                        var state = System.Text.Json.JsonSerializer.Deserialize<TeamState>(bytes, TeamJson.Options) ?? throw new InvalidDataException("Die Offline-Kopie fehlt.");
                        ValidateTeamState(profile, state);
                        CheckDraft(profile, state.Ciphertext);
                    }
                }
                var pending = profile.Pending;
                // Join operations have no outbox files, and create has a draft but no base.
                if (pending is null or { Kind: "join" }) continue;
                if (pending.Kind != "create")
                {
                    var state = System.Text.Json.JsonSerializer.Deserialize<TeamState>(ReadTeamFile(profile.Id, OutboxSuffix(pending, "base")), TeamJson.Options);
                    if (state is null || state.Revision != pending.BaseRevision) throw new InvalidDataException("Der Ausgangsstand passt nicht zum offenen Vorgang.");
                    ValidateTeamState(profile, state); CheckDraft(profile, state.Ciphertext);
                }
                CheckDraft(profile, ReadTeamFile(profile.Id, OutboxSuffix(pending, "draft"), 41_000_000));
            }
            catch (Exception error) when (error is IOException or InvalidDataException or System.Text.Json.JsonException or InvalidOperationException or UnauthorizedAccessException) { throw new InvalidDataException($"Teamprofil „{profile.Name}“: Die lokale Teamkopie oder der offene Vorgang ist unvollständig. {error.Message}", error); }
        }
    }
    /// <summary>
    /// Blocks on decryption and deserialization only to prove the draft is readable; the decoded
    /// data is discarded.
    /// </summary>
    private void CheckDraft(TeamProfile profile, byte[] cipher) => DecodePayload(profile, cipher, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Each access builds a new AgeCrypto. Without configuration the helper is expected next to the
    /// application, with .exe added on Windows.
    /// </summary>
    private AgeCrypto TeamCrypto => new(teamCryptoPath ?? Path.Combine(AppContext.BaseDirectory, "itop-team-crypto" + (OperatingSystem.IsWindows() ? ".exe" : "")));
    private string? teamCryptoPath;
    public void ConfigureTeamCrypto(string path) => teamCryptoPath = Path.GetFullPath(path);

    /// <summary>
    /// Fails with APP_LOCKED when locked. The returned Work pairs the current generation with the
    /// current cancellation token.
    /// </summary>
    private Work BeginWork()
    {
        lock (gate) { Require(); return new Work(generation, workStop.Token); }
    }
    /// <summary>
    /// Must run under `gate` after every await, before shared state is touched. It rejects
    /// cancellation first, then a locked vault, then a context switch since BeginWork.
    /// </summary>
    private void Current(Work work)
    {
        work.Cancel.ThrowIfCancellationRequested();
        Require();
        if (work.Generation != generation) throw new InvalidOperationException("APP_CONTEXT_CHANGED");
    }
    /// <summary>
    /// SingleOrDefault also throws when two profiles share an id.
    /// </summary>
    private TeamProfile Profile(Guid id) => store!.Teams.SingleOrDefault(p => p.Id == id) ?? throw new InvalidDataException("Lokaler Teamzugang wurde nicht gefunden.");
    /// <summary>
    /// Example: profile id ab…(32 hex) and suffix ".cache" give DirectoryPath/team-ab….cache.
    /// </summary>
    private string TeamPath(Guid id, string suffix) => Path.Combine(DirectoryPath, "team-" + id.ToString("N") + suffix);
    private void WriteTeamFile(Guid id, string suffix, byte[] bytes) => CryptoStore.WriteAtomic(TeamPath(id, suffix), bytes);
    /// <summary>
    /// The size check runs before reading, so an oversized file is rejected without being loaded.
    /// The default limit is 56,000,000 bytes.
    /// </summary>
    private byte[] ReadTeamFile(Guid id, string suffix, int limit = 56_000_000) { var path = TeamPath(id, suffix); CryptoStore.SafePath(path); if (new FileInfo(path).Length > limit) throw new InvalidDataException("Lokale Teamdatei ist zu groß."); return File.ReadAllBytes(path); }
    /// <summary>
    /// Once a hash is recorded, every committed state gets its own file name, and SaveStore deletes
    /// the superseded one later.
    /// </summary>
    private static string CacheSuffix(TeamProfile profile) => profile.CacheHash.Length == 0 ? ".cache" : ".cache-" + profile.CacheHash;
    private TeamState Cache(TeamProfile profile) => System.Text.Json.JsonSerializer.Deserialize<TeamState>(ReadTeamFile(profile.Id, CacheSuffix(profile), 56_000_000), TeamJson.Options) ?? throw new InvalidDataException("Lokaler Teamstand fehlt.");
    /// <summary>
    /// Example: kind "draft" gives ".draft-" plus the 32-digit operation id, the pattern
    /// IsTeamSidecar accepts.
    /// </summary>
    private static string OutboxSuffix(TeamPending pending, string kind) => "." + kind + "-" + pending.OperationId.ToString("N");

    /// <summary>
    /// Context id, base revision and optional lease token that a client was editing against,
    /// carried by ExpectEdit.
    /// </summary>
    private sealed record EditExpectation(string ContextId, long Revision, string Token);
    /// <summary>
    /// Notes maps a server id to the ids of the notes to include for that server.
    /// </summary>
    public sealed record InventorySelection(string[] Servers, string[] Fields, Dictionary<string, string[]> Notes);
    /// <summary>
    /// The only server fields ProjectInventory copies on request. All others are always blanked or
    /// replaced.
    /// </summary>
    private static readonly HashSet<string> InventoryFields = new(StringComparer.Ordinal) { "project", "environment", "os", "role", "purpose", "owner", "network", "services" };
    /// <summary>
    /// AsyncLocal, so only code running in the async flow that entered an ExpectEdit scope sees the
    /// value.
    /// </summary>
    private readonly AsyncLocal<EditExpectation?> editExpectation = new();
    /// <summary>
    /// A lease on the team state seen when an edit began. It stays valid only for the same profile
    /// and generation and until Expires, measured in TickCount64 milliseconds.
    /// </summary>
    private sealed record EditBase(Guid Profile, int Generation, long Expires, TeamState State);
    /// <summary>
    /// Keyed by lease token. Lock, SelectTeam and revocation clear it, and BeginTeamEdit prunes
    /// expired entries.
    /// </summary>
    private readonly Dictionary<string, EditBase> editBases = [];
    /// <summary>
    /// Disposing the returned scope restores the previous value, so nested scopes unwind in order.
    /// Being AsyncLocal, a value set inside an awaited async method does not flow back to its
    /// caller.
    /// </summary>
    public IDisposable ExpectEdit(string context, long revision, string token = "")
    {
        var previous = editExpectation.Value;
        editExpectation.Value = new EditExpectation(context, revision, token);
        return new Scope(() => editExpectation.Value = previous);
    }
    /// <summary>
    /// In the local context a lease token or a context other than "local" or empty is a 412
    /// conflict. In a team context the context id must be the profile id in N format. With a token,
    /// the lease's base revision must equal the given revision; a missing or expired lease gives
    /// null, which never matches. Without a token, the live state revision must match. Example:
    /// lease at revision 7, caller says 7, service now at 8: the check passes and the edit applies
    /// to the lease state.
    /// </summary>
    public void RequireEditExpectation(string context, long revision, string token = "")
    {
        lock (gate)
        {
            Require();
            if (selectedTeam is null) { if (token.Length > 0 || context is not "local" and not "") throw new TeamFailure(412, "REVISION_CONFLICT", "Der Arbeitsbereich wurde gewechselt. Entwurf im ursprünglichen Arbeitsbereich öffnen."); }
            if (selectedTeam is not null && (context != selectedTeam.Profile.ToString("N") || (token.Length > 0 ? EditBaseFor(token)?.State.Revision != revision : revision != selectedTeam.State.Revision))) throw new TeamFailure(412, "REVISION_CONFLICT", "Der Ausgangsstand wurde geändert. Entwurf behalten und Änderungen vergleichen.");
        }
    }

    /// <summary>
    /// Returns null instead of throwing when the token is unknown, from another generation or
    /// profile, or past its expiry.
    /// </summary>
    private EditBase? EditBaseFor(string token) => !editBases.TryGetValue(token, out var lease) || lease.Generation != generation || lease.Profile != selectedTeam?.Profile || lease.Expires <= Environment.TickCount64 ? null : lease;
    /// <summary>
    /// In the local context it returns an empty token. In a team context it requires a writable,
    /// online profile with nothing pending. It prunes expired leases, allows at most four open
    /// ones, and issues a lease valid for 3,600,000 ms, one hour, on the current state.
    /// </summary>
    public object BeginTeamEdit(string context, long revision, long requestId)
    {
        lock (gate)
        {
            RequireEditExpectation(context, revision);
            DemandWritableTeam();
            if (selectedTeam is null) return new { editToken = "", contextId = "local", baseRevision = 0L, requestId };
            if (Profile(selectedTeam.Profile).Pending is not null || selectedTeam.Connection != "online") throw new InvalidOperationException("Vor einer neuen Bearbeitung den Teamvorgang prüfen und den Dienststand aktualisieren.");
            foreach (var stale in editBases.Where(pair => pair.Value.Expires <= Environment.TickCount64).Select(pair => pair.Key).ToArray()) editBases.Remove(stale);
            if (editBases.Count >= 4) throw new InvalidOperationException("Offene Bearbeitungen zuerst schließen.");
            var token = Guid.NewGuid().ToString("N");
            editBases.Add(token, new EditBase(selectedTeam.Profile, generation, Environment.TickCount64 + 3_600_000, selectedTeam.State));
            return new { editToken = token, contextId = context, baseRevision = revision, requestId };
        }
    }
    /// <summary>
    /// Removing an unknown token does nothing.
    /// </summary>
    public void EndTeamEdit(string token) { lock (gate) editBases.Remove(token); }
    public bool Shared { get { lock (gate) return data is not null && selectedTeam is not null; } }
    /// <summary>
    /// The local context is always writable. In a team, a revoked profile gives 401 and the Reader
    /// role gives 403.
    /// </summary>
    public void DemandWritableTeam()
    {
        lock (gate)
        {
            Require();
            if (selectedTeam is null) return;
            var profile = Profile(selectedTeam.Profile);
            if (profile.Revoked) throw new TeamFailure(401, "ACCESS_DENIED", "Teamzugang wurde entzogen.");
            if (selectedTeam.State.Members.Single(m => m.Id == profile.MemberId).Role == TeamRole.Reader) throw new TeamFailure(403, "ROLE_REQUIRED", "Die Rolle Lesen darf den gemeinsamen Bestand nicht ändern.");
        }
    }
    /// <summary>
    /// Callers hold `gate` with the vault unlocked, since `store` is dereferenced. In the local
    /// context role reports "admin" and revision 0. readOnly is true when the profile is revoked,
    /// has a pending operation, is a reader, or is not online. The cached flag tests whether the
    /// profile's current cache file exists.
    /// </summary>
    private object Context()
    {
        var active = selectedTeam; var profile = active is null ? null : Profile(active.Profile);
        var role = active?.State.Members.SingleOrDefault(m => m.Id == profile!.MemberId)?.Role;
        return new
        {
            id = active?.Profile.ToString("N") ?? "local",
            shared = active is not null,
            name = active?.State.Name ?? "Lokaler Bestand",
            revision = active?.State.Revision ?? 0L,
            memberId = profile?.MemberId,
            connection = profile?.Revoked == true ? "revoked" : active?.Connection ?? "local",
            role = role?.ToString().ToLowerInvariant() ?? "admin",
            pending = profile?.Pending?.Kind ?? "",
            conflict = profile?.Pending?.Conflict == true,
            pendingDetails = profile?.Pending is { } pending ? new { pending.Kind, pending.TargetId, pending.Name, role = pending.Role.ToString().ToLowerInvariant(), pending.Recipient, pending.BaseRevision, pending.ExpiresAt } : null,
            readOnly = profile?.Revoked == true || profile?.Pending is not null || role == TeamRole.Reader || (active is not null && active.Connection != "online"),
            profiles = store!.Teams.Select(p => new { id = p.Id.ToString("N"), teamId = p.TeamId, p.Name, p.MemberName, p.Address, p.Recipient, p.Joined, p.Revoked, pending = p.Pending?.Kind ?? "", pendingInventory = p.Pending?.InventoryDigest is { Length: > 0 }, cached = File.Exists(TeamPath(p.Id, CacheSuffix(p))) }).ToArray(),
            members = active?.State.Members.Select(m => new { m.Id, m.Name, role = m.Role.ToString().ToLowerInvariant(), m.Recipient }).ToArray() ?? [],
            invitations = active?.State.Invitations.Select(i => new { i.Id, i.Name, role = i.Role.ToString().ToLowerInvariant(), i.Recipient, i.ExpiresAt }).ToArray() ?? []
        };
    }
    /// <summary>
    /// In the local context the whole draft becomes Local. In a team context only personal parts
    /// are saved: idle minutes go to Local, and backup settings, host pins and audit go to the
    /// profile. The shared team data is not written here. A changed backup directory or passphrase
    /// clears the recorded backup failure for the context.
    /// </summary>
    private void SavePersonal(WorkspaceData draft)
    {
        var next = Json.Clone(store!);
        bool backupTargetChanged = draft.Settings.BackupDirectory != data!.Settings.BackupDirectory || draft.Settings.BackupPassphrase != data.Settings.BackupPassphrase;
        if (selectedTeam is null) next.Local = draft;
        else
        {
            next.Local.Settings.IdleMinutes = draft.Settings.IdleMinutes;
            var profile = next.Teams.Single(p => p.Id == selectedTeam.Profile);
            profile.BackupSettings = Json.Clone(draft.Settings);
            profile.HostPins = Json.Clone(draft.HostPins);
            profile.Audit = Json.Clone(draft.Audit);
        }
        SaveStore(next);
        data = draft;
        catalogRevision++;
        if (backupTargetChanged) backupFailures.Remove(BackupId(selectedTeam?.Profile));
    }
    /// <summary>
    /// Runs one edit of the current context. Under `gate` it resolves the edit lease. Outside
    /// `gate` it decodes the lease state. Under `gate` again it runs the action on a copy and
    /// validates it. A local context, or a team edit that leaves the serialized shared payload
    /// byte-identical, is saved as personal data only. Otherwise the shared payload is encrypted,
    /// persisted as a pending write against the base state and sent to the service.
    /// </summary>
    private T ChangeCore<T>(Func<WorkspaceData, T> action)
    {
        var work = BeginWork();
        // Waits synchronously on the semaphore and later blocks on async calls, so the calling
        // thread is held for the whole flow, network write included.
        mutations.Wait(work.Cancel);
        try
        {
            TeamProfile? profile;
            TeamState? targetState = null;
            TeamState state;
            TeamState serverState;
            WorkspaceData? draft = null;
            WorkspaceData content;
            T result;
            byte[]? before = null;
            byte[]? after = null;
            try
            {
                lock (gate)
                {
                    Current(work);
                    var expected = editExpectation.Value;
                    if (expected is not null)
                    {
                        RequireEditExpectation(expected.ContextId, expected.Revision, expected.Token);
                        // Only a lease token selects an older base. Without one, the edit applies
                        // to the live team state.
                        targetState = expected.Token.Length > 0 ? EditBaseFor(expected.Token)?.State : null;
                    }
                    profile = selectedTeam is null ? null : Json.Clone(Profile(selectedTeam.Profile));
                }
                // The user's edit is applied to the data they saw when the lease was issued, not
                // to whatever the service holds now.
                if (targetState is not null) draft = Decode(profile!, targetState, work).GetAwaiter().GetResult();
                lock (gate)
                {
                    Current(work);
                    profile = selectedTeam is null ? null : Json.Clone(Profile(selectedTeam.Profile));
                    // `state` is the base the write claims to extend. `serverState` supplies the
                    // current recipients, invitations and server time.
                    state = targetState ?? selectedTeam?.State!;
                    serverState = selectedTeam?.State!;
                    var expectedAfterDraft = editExpectation.Value;
                    // Checked again because `gate` was released while decoding.
                    if (expectedAfterDraft is not null) RequireEditExpectation(expectedAfterDraft.ContextId, expectedAfterDraft.Revision, expectedAfterDraft.Token);
                    content = Json.Clone(draft ?? data!);
                    // Personal parts always come from current data, because the lease state
                    // carries only shared content.
                    if (draft is not null) { content.Settings = Json.Clone(data!.Settings); content.HostPins = Json.Clone(data.HostPins); content.Audit = Json.Clone(data.Audit); }
                    // The action runs under `gate` on a copy. If it or the validation throws,
                    // nothing has been saved.
                    result = action(content); Validation.Check(content);
                    if (profile is null) { SavePersonal(content); return result; }
                    // `before` uses the same base the action started from, so the comparison shows
                    // only the action's own effect.
                    before = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(SharedPayload.From(draft ?? data!), Json.Options);
                    after = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(SharedPayload.From(content), Json.Options);
                    if (before.AsSpan().SequenceEqual(after))
                    {
                        // Starts from current data, so shared content from an older lease never
                        // replaces what `data` shows.
                        var personal = Json.Clone(data!);
                        personal.Settings = content.Settings; personal.HostPins = content.HostPins; personal.Audit = content.Audit;
                        SavePersonal(personal); return result;
                    }
                    // Permission, pending and connection checks come only after a shared change is
                    // confirmed, so readers and offline profiles can still change personal
                    // settings.
                    if (profile.Revoked) throw new TeamFailure(401, "ACCESS_DENIED", "Teamzugang wurde entzogen.");
                    if (selectedTeam!.State.Members.Single(m => m.Id == profile.MemberId).Role == TeamRole.Reader) throw new TeamFailure(403, "ROLE_REQUIRED", "Die Rolle Lesen darf den gemeinsamen Bestand nicht ändern.");
                    if (profile.Pending is not null) throw new InvalidOperationException("Zuerst den unbestätigten Teamvorgang vergleichen oder erneut prüfen.");
                    if (selectedTeam.Connection != "online") throw new InvalidOperationException("Offline-Kopie: vor Änderungen den Dienststand aktualisieren.");
                }
                // Encrypted for the current member and invitation set, even when the base state is
                // older.
                var cipher = TeamCrypto.Encrypt(Recipients(serverState), after!, work.Cancel).GetAwaiter().GetResult();
                var pending = new TeamPending { Kind = "write", BaseRevision = state.Revision };
                lock (gate)
                {
                    Current(work); PersistPending(profile!.Id, state, pending, cipher);
                    var expectedEdit = editExpectation.Value;
                    // A lease is used up once its write is persisted as pending.
                    if (expectedEdit is not null) editBases.Remove(expectedEdit.Token);
                }
                try
                {
                    using var client = new TeamClient(profile!.Address);
                    // A 412 from the service here reaches RecordTeamFailure and marks the pending
                    // write as a conflict for comparison.
                    var receipt = client.Write(profile.TeamId, profile.Token, pending.BaseRevision, new WriteTeam(pending.OperationId, cipher), work.Cancel).GetAwaiter().GetResult();
                    // The committed state is assembled locally from the base, the receipt revision
                    // and our own ciphertext, with invitations and server time taken from the
                    // current state, so no extra Get is needed.
                    var latest = state with { Revision = receipt.Revision, Ciphertext = cipher, Invitations = serverState.Invitations, ServerTime = serverState.ServerTime };
                    lock (gate) { Current(work); CommitState(profile.Id, latest, content, true); }
                    return result;
                }
                catch (Exception exception) { RecordTeamFailure(profile!.Id, work, exception); throw; }
            }
            finally
            {
                // Both serialized payloads are zeroed whichever path left the try block.
                if (before is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(before);
                if (after is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(after);
            }
        }
        finally { mutations.Release(); }
    }

    /// <summary>
    /// Every member plus each invitation still open by the state's server time, without duplicates.
    /// </summary>
    private static string[] Recipients(TeamState state) => state.Members.Select(m => m.Recipient).Concat(state.Invitations.Where(i => i.ExpiresAt > state.ServerTime).Select(i => i.Recipient)).Distinct().ToArray();

    /// <summary>
    /// Accepts a state only if it belongs to this team, has revision 1 or more, has 1 to 64 members
    /// with distinct ids and at most 64 invitations, has ciphertext, and lists our own member with
    /// our own recipient. Example: 65 members, or a state without our recipient, is rejected.
    /// </summary>
    private static void ValidateTeamState(TeamProfile profile, TeamState state)
    {
        if (state.Id != profile.TeamId || state.Revision < 1 || state.Members is null or { Length: < 1 or > 64 } || state.Ciphertext is null || state.Invitations is null or { Length: > 64 } || state.Members.Select(m => m.Id).Distinct().Count() != state.Members.Length || !state.Members.Any(m => m.Id == profile.MemberId && m.Recipient == profile.Recipient))
            throw new InvalidDataException("Teamstand passt nicht zur bestätigten Mitgliedschaft.");
    }
    /// <summary>
    /// Validation comes before decryption, so a state for another team or membership is never
    /// decrypted.
    /// </summary>
    private Task<WorkspaceData> Decode(TeamProfile profile, TeamState state, Work work) { ValidateTeamState(profile, state); return DecodePayload(profile, state.Ciphertext, work.Cancel); }
    /// <summary>
    /// Decrypts with the profile's own identity and zeroes the plaintext once the payload is turned
    /// into data.
    /// </summary>
    private async Task<WorkspaceData> DecodePayload(TeamProfile profile, byte[] cipher, CancellationToken cancel)
    {
        byte[] plain = await TeamCrypto.Decrypt(profile.Identity, cipher, cancel);
        try
        {
            var payload = System.Text.Json.JsonSerializer.Deserialize<SharedPayload>(plain, Json.Options) ?? throw new InvalidDataException("Gemeinsamer Bestand fehlt."); return payload.ToData();
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
    }
    /// <summary>
    /// Callers hold `gate`. Refuses a state older than the active one, refreshes the profile's
    /// names and flags, and updates the list of issued invitations. It writes the state to a cache
    /// file named by its hash and saves the store. For the active profile it rebuilds `data` from
    /// the decoded content plus that profile's personal parts and marks the connection online.
    /// </summary>
    private void CommitState(Guid profileId, TeamState state, WorkspaceData content, bool clearPending)
    {
        var next = Json.Clone(store!); var profile = next.Teams.Single(p => p.Id == profileId);
        // Example: active revision 10 and incoming revision 9 throw, leaving store and files
        // unchanged.
        if (selectedTeam?.Profile == profileId && state.Revision < selectedTeam.State.Revision) throw new InvalidDataException("Der Dienst hat einen älteren Stand geliefert. Wiederherstellung ausdrücklich prüfen.");
        profile.Name = state.Name; profile.MemberName = state.Members.Single(m => m.Id == profile.MemberId).Name; profile.Joined = true; profile.Revoked = false;
        // Keeps the token of a committed invite on this device, which is the only place
        // TeamInvitationCode can later find it.
        if (clearPending && profile.Pending is { Kind: "invite" } invitation)
        {
            profile.IssuedInvitations.RemoveAll(i => i.Id == invitation.TargetId);
            profile.IssuedInvitations.Add(new IssuedInvitation { Id = invitation.TargetId, Token = invitation.InvitationToken });
        }
        // Tokens of invitations the service no longer lists as open are dropped.
        profile.IssuedInvitations.RemoveAll(i => !state.Invitations.Any(p => p.Id == i.Id));
        if (clearPending) { profile.Pending = null; comparisonSession = null; }
        byte[] bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(state, TeamJson.Options);
        // The hash covers exactly the bytes written, so ValidateRecoveryFiles can detect a changed
        // cache file.
        profile.CacheHash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
        WriteTeamFile(profileId, CacheSuffix(profile), bytes); SaveStore(next);
        if (selectedTeam?.Profile == profileId) { content.HostPins = Json.Clone(profile.HostPins); content.Audit = Json.Clone(profile.Audit); content.Settings = TeamSettings(profile); selectedTeam.State = state; selectedTeam.Connection = "online"; selectedTeam.OfflineOnly = false; data = content; }
        catalogRevision++;
    }
    /// <summary>
    /// Ignored when the vault is locked, the generation changed or the work was cancelled. Those
    /// failures belong to a context that is no longer shown. A 412 marks the pending operation as a
    /// conflict, a 401 on a joined profile marks it revoked, and any other exception marks the
    /// active connection offline.
    /// </summary>
    private void RecordTeamFailure(Guid id, Work work, Exception exception)
    {
        var revoked = false;
        lock (gate)
        {
            if (data is null || generation != work.Generation || work.Cancel.IsCancellationRequested) return;
            var next = Json.Clone(store!); var profile = next.Teams.Single(p => p.Id == id);
            if (exception is TeamFailure { Status: 412 } && profile.Pending is not null) profile.Pending.Conflict = true;
            if (exception is TeamFailure { Status: 401 } && profile.Joined) { profile.Revoked = true; revoked = true; }
            SaveStore(next);
            if (selectedTeam?.Profile == id) selectedTeam.Connection = revoked ? "revoked" : exception is TeamFailure { Status: 412 } ? "conflict" : "offline";
            catalogRevision++;
            // Revocation bumps the generation so every other in-flight Work fails its next
            // Current, and it drops leases and the comparison session.
            if (revoked) { generation++; editBases.Clear(); comparisonSession = null; }
        }
        // Invoked after `gate` is released, so a handler can call back into this class.
        if (revoked) ContextChanged?.Invoke();
    }

    /// <summary>
    /// Creates a new identity outside `gate` and adds a profile with a random token that is neither
    /// joined nor pending. CreateTeam or JoinTeam completes it. The returned recipient is the
    /// public half, which invitations address.
    /// </summary>
    public async Task<object> PrepareTeam()
    {
        var work = BeginWork();
        await mutations.WaitAsync(work.Cancel);
        try
        {
            var identity = await TeamCrypto.Identity(work.Cancel);
            lock (gate)
            {
                Current(work);
                var profile = new TeamProfile { Identity = identity.Identity, Recipient = identity.Recipient, Token = TeamStoreToken(), BackupSettings = new() };
                var next = Json.Clone(store!); next.Teams.Add(profile); SaveStore(next); catalogRevision++;
                return new { id = profile.Id.ToString("N"), profile.Recipient };
            }
        }
        finally { mutations.Release(); }
    }
    /// <summary>
    /// 32 random bytes as 64 lowercase hex characters, the exact form ReadInvitationCode requires
    /// of invitation tokens.
    /// </summary>
    private static string TeamStoreToken() => Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
    /// <summary>
    /// Create, Accept and Invite send this hash, while Get and the other calls pass profile.Token
    /// itself.
    /// </summary>
    private static string TokenHash(string token) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)));

    /// <summary>
    /// On the first call it builds the payload: an empty set, the whole local set, or a previewed
    /// inventory. It checks the inventory digest, encrypts for our own recipient only, and stores
    /// the draft with a create pending marker. A retry reuses that draft and must repeat the same
    /// address, names and digest. Either way it then creates the team at the service, decodes the
    /// returned state and commits it.
    /// </summary>
    public async Task<object> CreateTeam(Guid profileId, string address, string name, string memberName, string bootstrap, bool shareLocal, InventorySelection? inventory = null, string inventoryDigest = "", bool confirmed = false)
    {
        // The normalised absolute URI is used both for comparing against a pending create and for
        // storing.
        address = TeamClient.ValidateAddress(address).AbsoluteUri;
        Validation.Text(name, 128, "Arbeitsbereich", true); Validation.Text(memberName, 128, "Mitglied", true);
        if (name.Any(char.IsControl) || memberName.Any(char.IsControl)) throw new InvalidDataException("Namen dürfen keine Steuerzeichen enthalten.");
        var work = BeginWork();
        await mutations.WaitAsync(work.Cancel);
        try
        {
            byte[] cipher;
            WorkspaceData content;
            TeamProfile profile;
            lock (gate)
            {
                Current(work); profile = Json.Clone(Profile(profileId));
                if (profile.Joined || profile.Pending is not null and not { Kind: "create" }) throw new InvalidOperationException("Einen neuen vorbereiteten Zugang wählen.");
                // An inventory, new or pending, needs explicit confirmation and cannot be combined
                // with sharing the whole local set.
                if ((inventory is not null || profile.Pending?.InventoryDigest is { Length: > 0 }) && ((!confirmed) || shareLocal)) throw new InvalidOperationException("Die geprüfte Inventarfreigabe separat und ausdrücklich bestätigen.");
                // On a retry, the inventory must carry the digest stored with the pending create.
                if (inventory is not null && profile.Pending is not null && (profile.Pending.InventoryDigest.Length == 0 || profile.Pending.InventoryDigest != inventoryDigest)) throw new InvalidOperationException("Die vorbereitete Freigabe gehört zu einer anderen Auswahl.");
                if (profile.Pending is not null && (profile.Address != address || profile.Name != name || profile.MemberName != memberName)) throw new InvalidOperationException("Unbestätigte Einrichtung mit denselben Angaben erneut prüfen.");
            }
            if (profile.Pending is null)
            {
                byte[] plain;
                lock (gate)
                {
                    Current(work);
                    var payload = inventory is null ? SharedPayload.From(shareLocal ? store!.Local : new WorkspaceData()) : ProjectInventory(profileId, inventory);
                    plain = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(payload, Json.Options);
                }
                // A digest mismatch means local data changed after the preview, and the create is
                // refused before anything is encrypted.
                try { if (inventory is not null && Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(plain)) != inventoryDigest) throw new InvalidOperationException("Die Inventarvorschau passt nicht mehr zur Auswahl. Vorschau erneut prüfen."); cipher = await TeamCrypto.Encrypt([profile.Recipient], plain, work.Cancel); }
                finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
                // The team id is generated on this device and sent with the create request.
                profile.Address = address; profile.Name = name; profile.MemberName = memberName; profile.TeamId = Guid.NewGuid(); profile.Pending = new TeamPending { Kind = "create", InventoryDigest = inventory is null ? "" : inventoryDigest };
                lock (gate)
                {
                    Current(work); WriteTeamFile(profileId, OutboxSuffix(profile.Pending, "draft"), cipher);
                    var next = Json.Clone(store!); next.Teams[next.Teams.FindIndex(p => p.Id == profileId)] = profile; SaveStore(next); catalogRevision++;
                }
            }
            else cipher = ReadTeamFile(profileId, OutboxSuffix(profile.Pending, "draft"), 41_000_000);
            using var client = new TeamClient(address);
            var state = await client.Create(new CreateTeam(profile.TeamId, name, profile.MemberId, memberName, profile.Recipient, TokenHash(profile.Token), cipher), bootstrap, work.Cancel);
            content = await Decode(profile, state, work);
            // Returns the context description instead of a full snapshot.
            lock (gate) { Current(work); CommitState(profileId, state, content, true); return Context(); }
        }
        finally { mutations.Release(); }
    }
    /// <summary>
    /// Parses an invitation code, validates its address, and requires non-empty ids and a token of
    /// exactly 64 hex digits.
    /// </summary>
    private static InvitationCode ReadInvitationCode(string invitationCode)
    {
        InvitationCode code;
        try { code = Json.Read<InvitationCode>(invitationCode); } catch (System.Text.Json.JsonException) { throw new InvalidDataException("Das Einladungsformat ist ungültig."); }
        TeamClient.ValidateAddress(code.Address);
        if (code.TeamId == Guid.Empty || code.InvitationId == Guid.Empty || code.Token is not { Length: 64 } || !code.Token.All(Uri.IsHexDigit)) throw new InvalidDataException("Einladung ist unvollständig.");
        return code;
    }
    /// <summary>
    /// Static, so it works before unlocking. The fingerprint is the lowercase SHA-256 of the raw
    /// code text, letting two parties compare a code without showing it.
    /// </summary>
    public static object PreviewInvitation(string invitationCode, long requestId)
    {
        var code = ReadInvitationCode(invitationCode);
        return new { requestId, address = TeamClient.ValidateAddress(code.Address).AbsoluteUri, fingerprint = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(invitationCode))) };
    }
    /// <summary>
    /// Stores a join pending marker before contacting the service, so an interrupted join can only
    /// be repeated with the same invitation. It then accepts the invitation, fetches the state with
    /// our own token, decodes it and commits it.
    /// </summary>
    public async Task<object> JoinTeam(Guid profileId, string invitationCode)
    {
        var code = ReadInvitationCode(invitationCode);
        var work = BeginWork();
        await mutations.WaitAsync(work.Cancel);
        try
        {
            WorkspaceData content;
            TeamProfile profile;
            lock (gate)
            {
                Current(work); profile = Json.Clone(Profile(profileId));
                if (profile.Joined || profile.Pending is not null and not { Kind: "join" }) throw new InvalidOperationException("Einen neuen vorbereiteten Zugang wählen.");
                // A retry must match the stored address, team, invitation id and token.
                if (profile.Pending is not null && (profile.Address != code.Address || profile.TeamId != code.TeamId || profile.Pending.TargetId != code.InvitationId || profile.Pending.InvitationToken != code.Token)) throw new InvalidOperationException("Unbestätigten Beitritt mit derselben Einladung erneut prüfen.");
                profile.Address = code.Address; profile.TeamId = code.TeamId; profile.Pending = new TeamPending { Kind = "join", TargetId = code.InvitationId, InvitationToken = code.Token };
                var next = Json.Clone(store!); next.Teams[next.Teams.FindIndex(p => p.Id == profileId)] = profile; SaveStore(next); catalogRevision++;
            }
            using var client = new TeamClient(code.Address);
            await client.Accept(code.TeamId, code.InvitationId, code.Token, new AcceptInvitation(profile.MemberId, TokenHash(profile.Token), profile.Recipient), work.Cancel);
            var state = await client.Get(code.TeamId, profile.Token, work.Cancel);
            content = await Decode(profile, state, work);
            lock (gate) { Current(work); CommitState(profileId, state, content, true); return Context(); }
        }
        finally { mutations.Release(); }
    }
    /// <summary>
    /// Cancels in-flight work and bumps the generation before waiting on `mutations`, so a long
    /// flow in another context gives up the semaphore instead of finishing there. Null returns to
    /// the local set. A team id must be joined. Offline mode decodes the cached state without a
    /// network call, and online mode fetches, commits and records any failure.
    /// </summary>
    public async Task<object> SelectTeam(Guid? id, bool offline = false)
    {
        // Cancelled outside `gate`, as in Lock, so awaits already running stop even while `gate`
        // is contended.
        workStop.Cancel();
        lock (gate) { Require(); workStop = new CancellationTokenSource(); generation++; editBases.Clear(); comparisonSession = null; }
        ContextChanged?.Invoke();
        var work = BeginWork();
        await mutations.WaitAsync(work.Cancel);
        try
        {
            // Returning to local needs no decryption, because Local is already in the store.
            if (id is null) { lock (gate) { Current(work); selectedTeam = null; data = store!.Local; catalogRevision++; return Snapshot(); } }
            TeamProfile profile; lock (gate) { Current(work); profile = Json.Clone(Profile(id.Value)); }
            if (!profile.Joined) throw new InvalidOperationException("Einrichtung oder Beitritt zuerst abschließen.");
            TeamState state;
            if (offline) state = Cache(profile);
            else
                try { using var client = new TeamClient(profile.Address); state = await client.Get(profile.TeamId, profile.Token, work.Cancel); }
                catch (Exception exception) { RecordTeamFailure(profile.Id, work, exception); throw; }
            var content = await Decode(profile, state, work);
            lock (gate)
            {
                Current(work);
                // `selectedTeam` is set before CommitState, so CommitState's active-profile branch
                // builds `data` and marks the connection.
                selectedTeam = new TeamActive(profile.Id, state, offline ? "offline" : "online") { OfflineOnly = offline };
                // Online selection commits without clearing a pending operation. Offline selection
                // writes nothing and only builds `data` in memory.
                if (!offline) CommitState(profile.Id, state, content, false);
                else { content.HostPins = Json.Clone(profile.HostPins); content.Audit = Json.Clone(profile.Audit); content.Settings = TeamSettings(profile); data = content; catalogRevision++; }
                return Snapshot();
            }
        }
        finally { mutations.Release(); }
    }
    /// <summary>
    /// After a successful refresh, OfflineOnly is cleared so PollTeam resumes automatic refreshes.
    /// </summary>
    public async Task<object> RefreshTeam()
    {
        var work = BeginWork();
        await mutations.WaitAsync(work.Cancel);
        try { await RefreshCore(work); lock (gate) { Current(work); if (selectedTeam is not null) selectedTeam.OfflineOnly = false; return Snapshot(); } }
        finally { mutations.Release(); }
    }
    /// <summary>
    /// Does nothing in the local context. It asks Head first. At an unchanged revision it only
    /// takes the invitations and server time and marks the connection online, without downloading.
    /// Otherwise it fetches, decodes and commits the full state without clearing a pending
    /// operation. Every failure is recorded before being rethrown.
    /// </summary>
    private async Task RefreshCore(Work work)
    {
        TeamProfile profile;
        lock (gate)
        {
            Current(work);
            if (selectedTeam is null) return;
            profile = Json.Clone(Profile(selectedTeam.Profile));
        }
        try
        {
            using var client = new TeamClient(profile.Address);
            var head = await client.Head(profile.TeamId, profile.Token, work.Cancel);
            lock (gate)
            {
                Current(work);
                var active = selectedTeam;
                if (active is not null && head.Revision == active.State.Revision)
                {
                    // Members must be identical at an unchanged revision, and a difference is
                    // raised as an error and recorded as a connection failure.
                    if (!head.Members.AsSpan().SequenceEqual(active.State.Members)) throw new InvalidDataException("Mitglieder wurden ohne neue Revision verändert.");
                    bool indicatorChanged = active.Connection != "online" || !head.Invitations.AsSpan().SequenceEqual(active.State.Invitations);
                    active.State = active.State with { Invitations = head.Invitations, ServerTime = head.ServerTime };
                    active.Connection = "online";
                    // catalogRevision moves only when the connection or invitations visibly
                    // changed, so quiet polls do not trigger re-reads.
                    if (indicatorChanged) catalogRevision++;
                    return;
                }
            }
            var latest = await client.Get(profile.TeamId, profile.Token, work.Cancel);
            var content = await Decode(profile, latest, work);
            lock (gate) { Current(work); CommitState(profile.Id, latest, content, false); }
        }
        catch (Exception exception) { RecordTeamFailure(profile.Id, work, exception); throw; }
    }
    /// <summary>
    /// Refreshes a selected team and then throws if that refresh left the profile revoked.
    /// </summary>
    public async Task VerifyTeamAccess()
    {
        lock (gate) { Require(); if (selectedTeam is null) return; }
        await RefreshTeam();
        lock (gate) { Require(); if (selectedTeam is not null && Profile(selectedTeam.Profile).Revoked) throw new InvalidOperationException("Teamzugang wurde entzogen."); }
    }
    /// <summary>
    /// Allows any non-revoked context, including a reader or an offline copy.
    /// </summary>
    public void DemandReadableTeam()
    {
        lock (gate) { Require(); if (selectedTeam is not null && Profile(selectedTeam.Profile).Revoked) throw new InvalidOperationException("Teamzugang wurde entzogen. Lokalen Bestand wählen oder neu beitreten."); }
    }
    /// <summary>
    /// 0 or 1, switched with Interlocked so at most one background refresh runs at a time.
    /// </summary>
    private int refreshingTeam;
    /// <summary>
    /// TickCount64 milliseconds before which PollTeam does nothing.
    /// </summary>
    private long nextTeamRefresh;
    /// <summary>
    /// Starts at most one background refresh every 5000 ms, and only while unlocked, in an online
    /// team and with no refresh running. The task takes `mutations` with a zero timeout, so it
    /// skips a cycle instead of queueing behind a user change. Its exceptions are swallowed because
    /// RefreshCore has already recorded them, and the flag is reset in the finally block.
    /// </summary>
    public void PollTeam()
    {
        lock (gate) { if (data is null || selectedTeam is null || selectedTeam.OfflineOnly || Environment.TickCount64 < nextTeamRefresh || Interlocked.CompareExchange(ref refreshingTeam, 1, 0) != 0) return; nextTeamRefresh = Environment.TickCount64 + 5000; }
        Task.Run(async () =>
        {
            try
            {
                var work = BeginWork();
                if (!await mutations.WaitAsync(0, work.Cancel)) return;
                try { await RefreshCore(work); }
                finally { mutations.Release(); }
            }
            catch (Exception) { }
            finally { Interlocked.Exchange(ref refreshingTeam, 0); }
        });
    }
    /// <summary>
    /// RetryAt is in TickCount64 milliseconds. Plan holds the settings at failure time, which
    /// ClearObsoleteBackupFailures and TryAutomaticBackup compare against.
    /// </summary>
    private sealed record BackupFailure(long RetryAt, string Error, Settings Plan);
    /// <summary>
    /// Keyed by BackupId: "local" or a profile id in N format.
    /// </summary>
    private readonly Dictionary<string, BackupFailure> backupFailures = [];
    /// <summary>
    /// Returns an empty string for 0, negative values and values above 253402300799, so bad stored
    /// timestamps do not make formatting throw.
    /// </summary>
    private static string BackupDate(long seconds) => seconds > 0 && seconds <= 253402300799 ? DateTimeOffset.FromUnixTimeSeconds(seconds).ToLocalTime().ToString("dd.MM.yyyy HH:mm") : "";
    /// <summary>
    /// A profile's backup settings, with the idle timeout always taken from the local settings,
    /// which are shared across contexts.
    /// </summary>
    private Settings TeamSettings(TeamProfile profile) { var settings = Json.Clone(profile.BackupSettings ?? new()); settings.IdleMinutes = store!.Local.Settings.IdleMinutes; return settings; }
    private static string BackupId(Guid? profile) => profile?.ToString("N") ?? "local";
    /// <summary>
    /// Compares only directory, passphrase, retention and interval. Recording a completed backup's
    /// time or path therefore never makes the plan look different.
    /// </summary>
    internal static bool SameBackupPlan(Settings left, Settings right) => left.BackupDirectory == right.BackupDirectory && left.BackupPassphrase == right.BackupPassphrase && left.BackupRetention == right.BackupRetention && left.BackupHours == right.BackupHours;
    /// <summary>
    /// Drops failures for removed profiles and for plans that changed since the failure, so a
    /// corrected setting is tried on the next automatic run.
    /// </summary>
    private void ClearObsoleteBackupFailures(WorkspaceStore next)
    {
        if (backupFailures.Count == 0) return;
        foreach (var (id, failure) in backupFailures.ToArray())
        {
            var settings = id == "local" ? next.Local.Settings : next.Teams.FirstOrDefault(profile => BackupId(profile.Id) == id)?.BackupSettings;
            if (settings is null || !SameBackupPlan(failure.Plan, settings)) backupFailures.Remove(id);
        }
    }
    /// <summary>
    /// The active context's failure is preferred, and the local failure is shown when the active
    /// context has none.
    /// </summary>
    public string BackupError { get { lock (gate) return data is null ? "" : backupFailures.TryGetValue(BackupId(selectedTeam?.Profile), out var failure) ? failure.Error : backupFailures.TryGetValue("local", out failure) ? failure.Error : ""; } }
    /// <summary>
    /// An empty expected value skips the check.
    /// </summary>
    public void RequireBackupContext(string expected) { lock (gate) { Require(); if (expected.Length > 0 && expected != BackupId(selectedTeam?.Profile)) throw new InvalidOperationException("Der Arbeitsbereich wurde gewechselt. Sicherungsdialog erneut öffnen."); } }
    /// <summary>
    /// Case-insensitive prefix comparison. Example: with data in C:\data, both C:\data and
    /// C:\data\sub are refused, while C:\database passes because the separator is part of the
    /// prefix.
    /// </summary>
    public void CheckExportPath(string path)
    {
        var full = Path.GetFullPath(path);
        if (full.Equals(DirectoryPath, StringComparison.OrdinalIgnoreCase) || full.StartsWith(DirectoryPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Exportziel außerhalb des internen Datenverzeichnisses wählen.");
    }
    /// <summary>
    /// Takes `backupWriter` before `gate`, the same order as AutomaticBackups, and records the
    /// context and generation so WriteBackup can tell whether they change during the export.
    /// </summary>
    public void ManualBackup(string path, string password, string expectedContext)
    {
        lock (backupWriter)
        {
            Guid? profile;
            int started;
            lock (gate) { RequireBackupContext(expectedContext); profile = selectedTeam?.Profile; started = generation; }
            WriteBackup(profile, started, path, password);
        }
    }
    /// <summary>
    /// Sets RetryAt to 0 for the local and active entries, so the following run treats both as due.
    /// In the local context both ids are "local".
    /// </summary>
    public void RetryAutomaticBackups()
    {
        lock (gate)
        {
            Require();
            foreach (var id in new[] { "local", BackupId(selectedTeam?.Profile) })
                if (backupFailures.TryGetValue(id, out var failure)) backupFailures[id] = failure with { RetryAt = 0 };
        }
        AutomaticBackups();
    }
    /// <summary>
    /// Skips instead of waiting when another backup holds `backupWriter`. The local set is always
    /// attempted, and the active team after it, both against the generation captured once at the
    /// start.
    /// </summary>
    public void AutomaticBackups()
    {
        if (!Monitor.TryEnter(backupWriter)) return;
        try
        {
            Guid? profile;
            int started;
            lock (gate) { if (data is null) return; started = generation; profile = selectedTeam?.Profile; }
            TryAutomaticBackup(null, started);
            if (profile.HasValue) TryAutomaticBackup(profile, started);
        }
        finally { Monitor.Exit(backupWriter); }
    }
    /// <summary>
    /// Captures the backup plan before writing. A failure is recorded with a retry 300,000 ms, five
    /// minutes, later, unless the vault was locked, the context switched or the plan changed
    /// meanwhile. A changed plan deserves a fresh attempt instead of the old error.
    /// </summary>
    private void TryAutomaticBackup(Guid? profile, int expectedGeneration)
    {
        Settings settings;
        lock (gate)
        {
            if (generation != expectedGeneration || data is null) return;
            settings = (profile is null ? store!.Local : data).Settings;
        }
        try { WriteBackup(profile, expectedGeneration, null, null); }
        catch (Exception exception)
        {
            lock (gate)
            {
                if (generation != expectedGeneration || data is null) return;
                if (!SameBackupPlan(settings, (profile is null ? store!.Local : data).Settings)) return;
                string sourceName = profile is null ? "Lokaler Bestand" : Profile(profile.Value).Name;
                backupFailures[BackupId(profile)] = new(Environment.TickCount64 + 300_000, sourceName + " · " + exception.Message, settings);
            }
        }
    }
    /// <summary>
    /// With a null path this is an automatic backup that quietly returns whenever it does not
    /// apply. A manual backup throws instead. The data is copied under `gate`, exported outside it,
    /// and the result recorded under `gate` only if the context is unchanged. Automatic runs then
    /// apply retention.
    /// </summary>
    private void WriteBackup(Guid? profile, int expectedGeneration, string? path, string? password)
    {
        bool automatic = path is null;
        string failureId = BackupId(profile);
        Settings settings; WorkspaceData snapshot;
        lock (gate)
        {
            if (generation != expectedGeneration || data is null)
            {
                if (automatic) return;
                throw new InvalidOperationException("Der Arbeitsbereich wurde gewechselt oder gesperrt.");
            }
            if (profile is not null)
            {
                if (selectedTeam?.Profile != profile) throw new InvalidOperationException("Der Arbeitsbereich wurde gewechselt.");
                // An automatic backup skips a revoked team, while a manual one is refused by
                // DemandReadableTeam.
                if (automatic && Profile(profile.Value).Revoked) return;
                DemandReadableTeam();
            }
            var source = profile is null ? store!.Local : data;
            var currentSettings = source.Settings;
            if (automatic)
            {
                // Without a directory there is no automatic backup, and an older failure for this
                // context is cleared.
                if (currentSettings.BackupDirectory.Length == 0) { backupFailures.Remove(failureId); return; }
                // Without a failure, the backup is due once BackupHours × 3600 seconds have passed
                // since the last automatic run. Example: 24 hours and 86399 seconds elapsed is not
                // yet due. With a failure, it is due once RetryAt has passed.
                bool retryDue = !backupFailures.TryGetValue(failureId, out var failure) ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() - currentSettings.LastAutomaticBackup >= currentSettings.BackupHours * 3600L : failure.RetryAt <= Environment.TickCount64;
                if (!retryDue) return;
            }
            settings = Json.Clone(currentSettings); snapshot = Json.Clone(source);
        }
        // The exported copy keeps only the idle timeout from its settings, so the backup directory
        // and passphrase are not written into the backup. All other settings take their defaults.
        snapshot.Settings = new Settings { IdleMinutes = settings.IdleMinutes };
        string prefix = "";
        if (automatic)
        {
            CheckExportPath(settings.BackupDirectory);
            CryptoStore.SafePath(settings.BackupDirectory);
            Directory.CreateDirectory(settings.BackupDirectory);
            // First 16 hex characters of the SHA-256 of the data directory path. Vaults in
            // different directories can share a backup folder, and each prunes only its own files.
            string directoryId = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(DirectoryPath))).Substring(0, 16);
            prefix = profile is null ? "itop-auto-lokal-" + directoryId + "-" : $"itop-auto-team-{directoryId}-{failureId}-";
            // The UTC timestamp with seven fraction digits sorts correctly as text, which the
            // ordinal descending order used for retention relies on. The GUID keeps names distinct
            // within the same tick.
            path = Path.Combine(settings.BackupDirectory, prefix + DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfffffff") + "-" + Guid.NewGuid().ToString("N") + ".itbackup");
            password = settings.BackupPassphrase;
        }
        CryptoStore.Export(snapshot, path!, password);
        lock (gate)
        {
            if (generation != expectedGeneration || data is null)
            {
                if (automatic) return;
                throw new InvalidOperationException("Sicherung geschrieben. Der Arbeitsbereich wurde vor der Statusaktualisierung gewechselt oder gesperrt.");
            }
            var next = Json.Clone(store!);
            var targetSettings = profile is null ? next.Local.Settings : next.Teams.Single(team => team.Id == profile.Value).BackupSettings!;
            // An automatic backup whose plan changed during the export is not recorded, so the new
            // plan schedules its own run.
            if (automatic && !SameBackupPlan(settings, targetSettings)) return;
            targetSettings.LastBackupPath = path!; targetSettings.LastBackup = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (automatic) targetSettings.LastAutomaticBackup = targetSettings.LastBackup;
            SaveStore(next);
            // A team's settings are copied into the shown `data`, because SaveStore does not
            // replace `data` in a team context.
            if (profile is not null && selectedTeam?.Profile == profile) data!.Settings = TeamSettings(Profile(profile.Value));
            catalogRevision++;
            if (automatic) backupFailures.Remove(failureId);
        }
        // Keeps the new file plus the BackupRetention - 1 newest older files with the same prefix.
        // Example: retention 5 keeps four older files and deletes the rest. With retention 1 or
        // less, Skip removes nothing from the list, so every older file is deleted.
        if (automatic)
            foreach (var file in Directory.GetFiles(settings.BackupDirectory, prefix + "*.itbackup").Where(file => file != path).OrderDescending(StringComparer.Ordinal).Skip(settings.BackupRetention - 1))
            { CryptoStore.SafePath(file); File.Delete(file); }
    }
    /// <summary>
    /// A three-way comparison pinned to a generation, profile, pending operation id and service
    /// revision. Any change to those makes it stale.
    /// </summary>
    private sealed record ComparisonSession(Guid Id, Guid Profile, int Generation, Guid PendingId, long BaseRevision, long RemoteRevision, TeamComparisonView View);
    /// <summary>
    /// One session at a time. It is replaced by CompareTeamDraft and cleared by Lock, SelectTeam,
    /// revocation and any commit that clears the pending operation.
    /// </summary>
    private ComparisonSession? comparisonSession;

    /// <summary>
    /// Callers hold `gate`. The session is still valid only while the id, generation, active
    /// profile, pending operation id and active state revision all still match.
    /// </summary>
    private ComparisonSession ComparisonFor(Guid id)
    {
        Require(); DemandReadableTeam();
        var session = comparisonSession;
        if (session is null || session.Id != id || session.Generation != generation || selectedTeam?.Profile != session.Profile || Profile(session.Profile).Pending?.OperationId != session.PendingId || selectedTeam.State.Revision != session.RemoteRevision)
            throw new InvalidOperationException("Der Vergleich ist nicht mehr aktuell. Vergleich aktualisieren; der gespeicherte Entwurf bleibt erhalten.");
        return session;
    }
    private object ComparisonPage(ComparisonSession session, int entryOffset, int conflictOffset)
    {
        var page = session.View.Page(entryOffset, conflictOffset);
        // Echoes the pending id and both revisions, so the client can pass them back to
        // ResolveTeamDraft.
        return new { comparisonId = session.Id, pendingId = session.PendingId, baseRevision = session.BaseRevision, currentRevision = session.RemoteRevision, page.EntryOffset, page.EntriesTotal, page.ConflictOffset, page.ConflictsTotal, page.Entries, page.Conflicts };
    }
    /// <summary>
    /// Paging runs outside `gate`. The session is validated before and again after, so a page is
    /// returned only if it is still current.
    /// </summary>
    public object TeamComparisonPage(Guid id, int entryOffset, int conflictOffset)
    {
        var work = BeginWork();
        ComparisonSession session;
        lock (gate) session = ComparisonFor(id);
        var page = ComparisonPage(session, entryOffset, conflictOffset);
        lock (gate) { Current(work); ComparisonFor(id); return page; }
    }
    /// <summary>
    /// The value is read outside `gate`, then returned only if the session is still current.
    /// </summary>
    public object TeamComparisonValue(Guid id, string kind, string key, string side, int offset)
    {
        var work = BeginWork();
        ComparisonSession session;
        lock (gate) session = ComparisonFor(id);
        var value = session.View.Value(kind, key, side, offset);
        lock (gate) { Current(work); ComparisonFor(id); return new { comparisonId = id, value }; }
    }
    /// <summary>
    /// The choices are stored in the view under `gate`. Only the selected count is returned.
    /// </summary>
    public object TeamComparisonChoices(Guid id, Dictionary<string, string> choices)
    {
        lock (gate) { var session = ComparisonFor(id); session.View.Select(choices); return new { comparisonId = id, selectedCount = session.View.SelectedCount }; }
    }
    /// <summary>
    /// A zero revision and empty choices act as placeholders; ResolveTeamDraft replaces them with
    /// the session's values when an id is passed.
    /// </summary>
    public Task<object> ResolveTeamComparison(Guid id, bool confirmed) => ResolveTeamDraft(default, 0, [], confirmed, id);
    /// <summary>
    /// Reads the pending write's base and draft files and checks that the base matches the team and
    /// the pending revision. It decodes the base ("before") and the draft ("mine"), then fetches
    /// and decodes the service's latest state ("other"). Failures in the service phase are recorded
    /// against the profile.
    /// </summary>
    private async Task<(TeamProfile Profile, TeamState Original, WorkspaceData Before, WorkspaceData Mine, TeamState Latest, WorkspaceData Other)> ConflictData(Work work)
    {
        TeamProfile profile;
        lock (gate) { Current(work); if (selectedTeam is null) throw new InvalidOperationException("Gemeinsamen Arbeitsbereich auswählen."); profile = Json.Clone(Profile(selectedTeam.Profile)); if (profile.Pending is not { Kind: "write" }) throw new InvalidOperationException("Kein Datenentwurf zum Vergleichen vorhanden."); }
        var original = System.Text.Json.JsonSerializer.Deserialize<TeamState>(ReadTeamFile(profile.Id, OutboxSuffix(profile.Pending, "base")), TeamJson.Options) ?? throw new InvalidDataException("Ausgangsstand des Entwurfs fehlt."); if (original.Id != profile.TeamId || original.Revision != profile.Pending.BaseRevision) throw new InvalidDataException("Ausgangsstand passt nicht zum Entwurf.");
        // The draft ciphertext is placed inside the base state so Decode validates it against the
        // membership that existed when it was written.
        var before = await Decode(profile, original, work); var mine = await Decode(profile, original with { Ciphertext = ReadTeamFile(profile.Id, OutboxSuffix(profile.Pending, "draft"), 41_000_000) }, work);
        try { using var client = new TeamClient(profile.Address); var latest = await client.Get(profile.TeamId, profile.Token, work.Cancel); var other = await Decode(profile, latest, work); return (profile, original, before, mine, latest, other); }
        catch (Exception exception) { RecordTeamFailure(profile.Id, work, exception); throw; }
    }
    /// <summary>
    /// Builds the three-way comparison and opens a session. It commits the latest service state
    /// without clearing the draft, so the active revision equals the session's RemoteRevision and
    /// ComparisonFor accepts it.
    /// </summary>
    public async Task<object> CompareTeamDraft()
    {
        var work = BeginWork();
        await mutations.WaitAsync(work.Cancel);
        try
        {
            var conflict = await ConflictData(work);
            var comparison = SharedMerge.Compare(conflict.Before, conflict.Mine, conflict.Other);
            var session = new ComparisonSession(Guid.NewGuid(), conflict.Profile.Id, work.Generation, conflict.Profile.Pending!.OperationId, conflict.Original.Revision, conflict.Latest.Revision, new TeamComparisonView(comparison));
            var first = ComparisonPage(session, 0, 0);
            lock (gate) { Current(work); CommitState(conflict.Profile.Id, conflict.Latest, conflict.Other, false); comparisonSession = session; return first; }
        }
        finally { mutations.Release(); }
    }
    /// <summary>
    /// Takes the pending id, revision and choices from a stored session when an id is given. It
    /// refetches, requires that neither the draft nor the service revision has moved, and refuses
    /// readers. It then merges, encrypts for the current recipients and sends the result as a new
    /// write based on the latest revision.
    /// </summary>
    public async Task<object> ResolveTeamDraft(Guid pendingId, long remoteRevision, Dictionary<string, string> choices, bool confirmed, Guid? comparisonId = null)
    {
        if (!confirmed) throw new InvalidOperationException("Geprüfte Zusammenführung ausdrücklich übernehmen.");
        var work = BeginWork();
        await mutations.WaitAsync(work.Cancel);
        try
        {
            if (comparisonId is not null) { lock (gate) { Current(work); var session = ComparisonFor(comparisonId.Value); pendingId = session.PendingId; remoteRevision = session.RemoteRevision; choices = session.View.Choices(); } }
            var conflict = await ConflictData(work);
            // A move is raised as a 412, which RecordTeamFailure marks as a conflict while the
            // draft stays stored.
            if (conflict.Profile.Pending!.OperationId != pendingId || conflict.Latest.Revision != remoteRevision) throw new TeamFailure(412, "REVISION_CONFLICT", "Der Dienststand wurde erneut geändert. Vergleich aktualisieren; der Entwurf bleibt erhalten.");
            if (conflict.Latest.Members.Single(m => m.Id == conflict.Profile.MemberId).Role == TeamRole.Reader) throw new TeamFailure(403, "ROLE_REQUIRED", "Die Rolle Lesen darf keinen Entwurf übernehmen.");
            var merged = SharedMerge.Resolve(conflict.Before, conflict.Mine, conflict.Other, choices);
            byte[] plain = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(SharedPayload.From(merged), Json.Options);
            byte[] cipher; try { cipher = await TeamCrypto.Encrypt(Recipients(conflict.Latest), plain, work.Cancel); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
            var pending = new TeamPending { Kind = "write", BaseRevision = conflict.Latest.Revision };
            // The new operation replaces the old pending write, whose files a later SaveStore
            // deletes.
            lock (gate) { Current(work); PersistPending(conflict.Profile.Id, conflict.Latest, pending, cipher); }
            try { return await SendMemberChange(conflict.Profile, conflict.Latest, pending, cipher, work); }
            catch (Exception exception) { RecordTeamFailure(conflict.Profile.Id, work, exception); throw; }
        }
        finally { mutations.Release(); }
    }

    /// <summary>
    /// Mutable, because refreshes replace State and failures change Connection without creating a
    /// new selection.
    /// </summary>
    private sealed class TeamActive(Guid profile, TeamState state, string connection)
    {
        public Guid Profile { get; } = profile;
        public TeamState State { get; set; } = state;
        public string Connection { get; set; } = connection;
        /// <summary>
        /// Set for offline selections; PollTeam stays idle until RefreshTeam clears it.
        /// </summary>
        public bool OfflineOnly { get; set; }
    }
    /// <summary>
    /// Generation and token captured by BeginWork and checked by Current after each await.
    /// </summary>
    private sealed record Work(int Generation, CancellationToken Cancel);
    /// <summary>
    /// Runs its action on Dispose; ExpectEdit uses it to restore the previous expectation.
    /// </summary>
    private sealed class Scope(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
    /// <summary>
    /// TeamInvitationCode writes it as JSON, and ReadInvitationCode parses and checks it.
    /// </summary>
    public sealed record InvitationCode(string Address, Guid TeamId, Guid InvitationId, string Token);
}
