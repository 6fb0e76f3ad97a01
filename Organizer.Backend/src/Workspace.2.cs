using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Organizer.Team;
namespace Organizer;

/// <summary>
/// One instance per data directory: the constructor holds instance.lock open with FileShare.None
/// until Dispose, so another instance opening the same directory fails at that file.
/// </summary>
public sealed class Workspace : IDisposable
{
    /// <summary>
    /// Guards every mutable field below and is held only across synchronous sections. Nested calls
    /// re-enter it, such as Tick or Replace calling Lock, which Monitor allows.
    /// </summary>
    private readonly object gate=new();
    /// <summary>
    /// Count of one, held across awaits by each team-changing operation, so at most one fetch,
    /// encrypt, persist and send sequence runs at a time; PollTeam only tries it without waiting.
    /// </summary>
    private readonly SemaphoreSlim mutations=new(1);
    private readonly FileStream instance;
    /// <summary>
    /// Key derived by CryptoStore.Derive from the passphrase and salt; zeroed on Lock and replaced
    /// during ChangePassword, and both are null whenever the workspace is locked.
    /// </summary>
    private byte[]? key,salt;
    /// <summary>
    /// The data currently shown, where null means locked. With a team selected it is the decoded
    /// team content carrying this device's settings, host pins and audit, not store.Local.
    /// </summary>
    private WorkspaceData? data;
    /// <summary>
    /// The whole decrypted vault, Local data plus team profiles. Changes are made on a Json.Clone
    /// and only adopted through SaveStore after the file write succeeds.
    /// </summary>
    private WorkspaceStore? store;
    /// <summary>
    /// Bumped on unlock, lock, team selection and detected revocation. Work records compare against
    /// it to reject results that belong to an earlier context.
    /// </summary>
    private int generation;
    /// <summary>
    /// Set when the opened vault was migrated from version 1; the next save first copies the
    /// current file to a .pre-v2 fallback and then clears the flag.
    /// </summary>
    private bool needsUpgrade;
    /// <summary>
    /// Incremented after every visible change and reported by Status, which lets a client notice
    /// that its view is out of date.
    /// </summary>
    private long catalogRevision;
    /// <summary>
    /// Cancelled to abort in-flight work. Unlock and SelectTeam install a fresh source, while Lock
    /// only cancels it, and later BeginWork calls then fail in Require.
    /// </summary>
    private CancellationTokenSource workStop=new();
    /// <summary>
    /// Milliseconds from Environment.TickCount64, which is monotonic, so wall-clock changes do not
    /// move the idle timeout.
    /// </summary>
    private long lastActivity=Environment.TickCount64;
    /// <summary>
    /// At most one open merge preview; cleared whenever a pending draft is committed or the context
    /// changes.
    /// </summary>
    private ComparisonSession? comparisonSession;

    /// <summary>
    /// Snapshot taken by BeginWork and passed through async steps, so Current and RecordTeamFailure
    /// can tell whether the work still applies.
    /// </summary>
    private sealed record Work(int Generation,CancellationToken Cancel);
    /// <summary>
    /// Edit form reference: the context id ("local" or a profile id in N format), the revision the
    /// form showed, and an optional edit token from BeginTeamEdit.
    /// </summary>
    private sealed record EditExpectation(string ContextId,long Revision,string Token);
    /// <summary>
    /// Team state captured when an edit form opened, with its profile, generation and absolute
    /// expiry in TickCount64 milliseconds.
    /// </summary>
    private sealed record EditBase(Guid Profile,int Generation,long Expires,TeamState State);
    // A write uses the chaptered reference from when its edit form was opened.
    private readonly AsyncLocal<EditExpectation?> editExpectation=new();
    /// <summary>
    /// Open team edits keyed by random token. BeginTeamEdit prunes expired ones and allows at most
    /// four, and Lock, SelectTeam and revocation clear the whole map.
    /// </summary>
    private readonly Dictionary<string,EditBase> editBases=new();
    /// <summary>
    /// Invoked at the end of Lock while the gate lock is still held, so a handler runs inside it.
    /// </summary>
    public Action? Locked;
    /// <summary>
    /// Invoked outside the gate lock after the team selection changes or a revocation is recorded.
    /// </summary>
    public Action? ContextChanged;
    public string DirectoryPath{get;}
    public string FilePath=>Path.Combine(DirectoryPath,"workspace.itvault");

    /// <summary>
    /// Prepares and claims the data directory: creates it if missing, applies CryptoStore.Private,
    /// rejects a directory that is itself a link, and opens instance.lock exclusively. Nothing is
    /// unlocked here; data stays null until Unlock.
    /// </summary>
    public Workspace(string directory){
        DirectoryPath=Path.GetFullPath(directory);
        CryptoStore.SafePath(DirectoryPath);
        Directory.CreateDirectory(DirectoryPath);CryptoStore.Private(DirectoryPath,true);
        var handle=new DirectoryInfo(DirectoryPath);
        // LinkTarget is non-null for a symbolic link or junction, so the data directory must be a
        // real directory.
        if(handle.LinkTarget!=null)throw new IOException("Datenverzeichnis darf kein Dateiverweis sein.");
        CryptoStore.SafePath(Path.Combine(DirectoryPath,"instance.lock"));
        // OpenOrCreate keeps an existing lock file. FileShare.None makes a concurrent open of the
        // same file fail, which blocks a second instance on this directory.
        instance=new(Path.Combine(DirectoryPath,"instance.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        CryptoStore.Private(Path.Combine(DirectoryPath,"instance.lock"),false);
    }
    public int Generation{get{lock(gate)return generation;}}
    /// <summary>
    /// Reflects only whether data is loaded.
    /// </summary>
    public bool Unlocked{get{lock(gate)return data!=null;}}

    /// <summary>
    /// Null means the local vault is displayed. Otherwise it holds the selected team profile id,
    /// its last fetched state and its connection status.
    /// </summary>
    private TeamActive? selectedTeam;
    /// <summary>
    /// Override set by ConfigureTeamCrypto; when null, TeamCrypto falls back to the tool next to
    /// the application.
    /// </summary>
    private string? teamCryptoPath;
    /// <summary>
    /// Either 0 or 1, switched with Interlocked so that only one background poll runs at a time.
    /// </summary>
    private int refreshingTeam;
    /// <summary>
    /// TickCount64 deadline before which PollTeam does nothing.
    /// </summary>
    private long nextTeamRefresh;
    /// <summary>
    /// Connection takes the values "online", "offline", "revoked" or "conflict" in this code.
    /// Writes, new edits and administration require "online".
    /// </summary>
    private sealed class TeamActive(Guid profile,TeamState state,string connection)
    {
        public Guid Profile{get;}=profile;
        public TeamState State{get;set;}=state;
        public string Connection{get;set;}=connection;
        /// <summary>
        /// True when the team was selected from the cached state; PollTeam skips such a team until
        /// RefreshTeam succeeds.
        /// </summary>
        public bool OfflineOnly{get;set;}
    }

    /// <summary>
    /// Builds a status object for the UI. idleRemainingSeconds is IdleMinutes*60 minus the elapsed
    /// whole seconds, clamped at zero: with 15 minutes and 100 000 ms idle it reports 900 - 100 =
    /// 800. When locked, idle minutes default to 15, the remaining time is 0 and context is null.
    /// </summary>
    public object Status(){lock(gate)return new{hasWorkspace=File.Exists(FilePath),unlocked=data!=null,catalogRevision,idleMinutes=data?.Settings.IdleMinutes??15,idleRemainingSeconds=data==null?0:Math.Max(0,data.Settings.IdleMinutes*60-(Environment.TickCount64-lastActivity)/1000),updateCurrent=Updates.Current,runtime="C# / Rust",directory=DirectoryPath,context=data==null?null:Context()};}
    /// <summary>
    /// Opens or creates the vault under gate. Creating validates the password, makes a 32-byte
    /// random salt and writes the empty vault's Local data. Opening reads the envelope, reuses its
    /// salt and decrypts it. Only after success are key, salt, data and store assigned, the local
    /// view selected, workStop replaced, and generation and catalogRevision bumped. On any
    /// exception the derived key is zeroed and nothing is assigned. Calling it while unlocked, or
    /// creating over an existing file, throws.
    /// </summary>
    public void Unlock(string password,bool create){lock(gate){if(data!=null)throw new InvalidOperationException("Arbeitsbereich ist bereits entsperrt.");if(create&&File.Exists(FilePath))throw new InvalidOperationException("Arbeitsbereich existiert bereits.");Envelope? e=null;if(create)Validation.Password(password);else e=CryptoStore.Read(FilePath);var useSalt=e?.Salt??RandomNumberGenerator.GetBytes(32);var materialKey=CryptoStore.Derive(password,useSalt);try{var opened=e==null?new():CryptoStore.DecryptStore(e,materialKey);var local=opened.Local;if(create)CryptoStore.WriteAtomic(FilePath,CryptoStore.Encrypt(local,materialKey,useSalt),false);key=materialKey;salt=useSalt;data=local;store=opened;selectedTeam=null;var oldWork=workStop;workStop=new();oldWork.Dispose();needsUpgrade=local.MigratedFromV1;catalogRevision++;generation++;lastActivity=Environment.TickCount64;}catch{CryptographicOperations.ZeroMemory(materialKey);throw;}}}
    /// <summary>
    /// Resets the idle timer, and throws APP_LOCKED when the workspace is locked.
    /// </summary>
    public void Activity(){lock(gate){Require();lastActivity=Environment.TickCount64;}}
    /// <summary>
    /// Called periodically. It locks once idle time reaches IdleMinutes*60 000 ms (15 minutes is
    /// 900 000 ms), and Lock re-enters the gate already held here.
    /// </summary>
    public void Tick(){lock(gate){if(data!=null&&Environment.TickCount64-lastActivity>=data.Settings.IdleMinutes*60_000)Lock();}}
    /// <summary>
    /// Cancels workStop before taking the gate, so awaiting operations are told to stop even while
    /// the gate is busy. It cancels again inside in case workStop was replaced meanwhile. Key bytes
    /// are zeroed before the references are dropped, and generation is bumped so any Work already
    /// issued fails Current. Calling it while already locked still bumps generation and raises
    /// Locked.
    /// </summary>
    public void Lock(){
        workStop.Cancel();
        lock(gate)
        {
            workStop.Cancel();
            generation++;
            if(key!=null)CryptographicOperations.ZeroMemory(key);key=salt=null;data=null;store=null;selectedTeam=null;editBases.Clear();comparisonSession=null;
            Locked?.Invoke();
        }
    }
    /// <summary>
    /// Both data and key must be present. APP_LOCKED is the message callers receive for a locked
    /// workspace.
    /// </summary>
    private void Require(){if(data==null||key==null)throw new InvalidOperationException("APP_LOCKED");}
    /// <summary>
    /// The action receives the live object under gate, not a copy; Clone passes Json.Clone here to
    /// hand out a detached copy.
    /// </summary>
    public T Read<T>(Func<WorkspaceData,T> action){lock(gate){Require();return action(data!);}}
    public WorkspaceData Clone()=>Read(Json.Clone);
    /// <summary>
    /// Public entry for edits. ChangeCore decides whether the result is a personal save or a team
    /// write.
    /// </summary>
    public T Change<T>(Func<WorkspaceData,T> action)=>ChangeCore(action);
    /// <summary>
    /// The caller must hold gate. It writes next to disk and adopts it as store only after that
    /// write. The v3 format is chosen once the vault already is v3 or holds any team profile; the
    /// non-v3 path writes only Local.
    /// </summary>
    private void SaveStore(WorkspaceStore next)
    {
        Require();next.Check();
        // Example: a non-v3 vault with zero teams stays non-v3. Adding a first team profile
        // switches it to v3 permanently, because NativeV3 is set afterwards.
        bool v3=store?.NativeV3==true||next.Teams.Count>0;
        // Keeps the pre-migration file before the first save after a v1 migration; needsUpgrade is
        // cleared below, so this happens once per unlock.
        if(needsUpgrade)CryptoStore.WriteAtomic(FilePath+".pre-v2",File.ReadAllBytes(FilePath),false);
        // Only the first switch to v3 writes .pre-v3, and an existing copy is never overwritten
        // here.
        if(v3&&store?.NativeV3!=true&&!File.Exists(FilePath+".pre-v3"))CryptoStore.WriteAtomic(FilePath+".pre-v3",File.ReadAllBytes(FilePath),false);
        var bytes=v3?CryptoStore.EncryptStore(next,key!,salt!):CryptoStore.Encrypt(next.Local,key!,salt!);
        CryptoStore.WriteAtomic(FilePath,bytes,true);
        // store is replaced only after the atomic write returned, so a failed write leaves the
        // in-memory store as it was.
        next.NativeV3=v3;store=next;
        // A joined team replaces the local display; local personal data remains in the vault.
        if(selectedTeam==null)data=next.Local;needsUpgrade=false;
    }
    /// <summary>
    /// Overwrites the vault with next under a new passphrase and a fresh salt, then locks, so the
    /// caller must unlock again with that passphrase. Existing .pre-v2 and .pre-v3 copies are
    /// renamed with a random .restore- suffix first. The file is written with CryptoStore.Encrypt,
    /// which holds only WorkspaceData and no team profiles. It does not call Require, so it works
    /// while locked, and the derived key is zeroed in every case.
    /// </summary>
    public void Replace(WorkspaceData next,string password){lock(gate){Validation.Password(password);Validation.Check(next);
        var oldSalt=RandomNumberGenerator.GetBytes(32);var newKey=CryptoStore.Derive(password,oldSalt);try{
        // Preserve both fallback slots before destructive replacement.
        if(File.Exists(FilePath+".pre-v2"))File.Move(FilePath+".pre-v2",FilePath+".pre-v2.restore-"+Guid.NewGuid().ToString("N"));
        if(File.Exists(FilePath+".pre-v3"))File.Move(FilePath+".pre-v3",FilePath+".pre-v3.restore-"+Guid.NewGuid().ToString("N"));
        CryptoStore.WriteAtomic(FilePath,CryptoStore.Encrypt(next,newKey,oldSalt),true);Lock();}finally{CryptographicOperations.ZeroMemory(newKey);}}}
    /// <summary>
    /// Confirms the current passphrase by deriving a key with the stored salt and comparing it to
    /// the held key in constant time. It then re-encrypts the main file, a .previous copy and any
    /// .pre-v2 or .pre-v3 fallbacks under a new salt and key, so those copies stay readable with
    /// the new passphrase. If a write fails, the new key is zeroed and the old one stays active;
    /// the old key is zeroed only after all writes succeed.
    /// </summary>
    public void ChangePassword(string current,string next){lock(gate){Require();Validation.Password(next);
        var currentKey=CryptoStore.Derive(current,salt!);try{if(!CryptographicOperations.FixedTimeEquals(currentKey,key!))throw new InvalidDataException("Bisherige Passphrase stimmt nicht.");}finally{CryptographicOperations.ZeroMemory(currentKey);}
        var newSalt=RandomNumberGenerator.GetBytes(32);var newKey=CryptoStore.Derive(next,newSalt);
        try{
        // A pending v1 migration keeps the file, still under the old key, as .pre-v2; the step
        // below then re-encrypts that copy.
        if(needsUpgrade)CryptoStore.WriteAtomic(FilePath+".pre-v2",File.ReadAllBytes(FilePath),false);
        // Uses the same format as the current store: v3 stays v3, and otherwise only Local is
        // written.
        var bytes=store!.NativeV3?CryptoStore.EncryptStore(store,newKey,newSalt):CryptoStore.Encrypt(store.Local,newKey,newSalt);
        if(File.Exists(FilePath+".pre-v2")){var old=CryptoStore.Decrypt(CryptoStore.Read(FilePath+".pre-v2"),key!);CryptoStore.WriteAtomic(FilePath+".pre-v2",CryptoStore.Encrypt(old,newKey,newSalt),false);}
        // A .pre-v3 copy may be in either format. It is decrypted as a store and re-encrypted in
        // the format it had.
        if(File.Exists(FilePath+".pre-v3")){var old=CryptoStore.DecryptStore(CryptoStore.Read(FilePath+".pre-v3"),key!);CryptoStore.WriteAtomic(FilePath+".pre-v3",old.NativeV3?CryptoStore.EncryptStore(old,newKey,newSalt):CryptoStore.Encrypt(old.Local,newKey,newSalt),false);}
        CryptoStore.WriteAtomic(FilePath+".previous",bytes,false);CryptoStore.WriteAtomic(FilePath,bytes,false);
        }catch{CryptographicOperations.ZeroMemory(newKey);throw;}
        // The old key is zeroed and swapped only after every file was written with the new one.
        CryptographicOperations.ZeroMemory(key!);key=newKey;salt=newSalt;needsUpgrade=false;}}

    /// <summary>
    /// Adds an audit entry through Change, newest first at index 0. A command is stored only as the
    /// upper-case hex SHA-256 of its UTF-8 bytes, and an empty command stays empty.
    /// </summary>
    public void Audit(string server,string client,string action,string result,string command="") => Change(d =>
    {
        d.Audit.Insert(0,new(DateTimeOffset.UtcNow.ToUnixTimeSeconds(),server,client,action,result,command.Length==0?"":Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(command)))));
        // Caps the list at 20 000 entries: with 20 003 entries, the three at the end (the oldest)
        // are removed.
        if(d.Audit.Count>20_000)d.Audit.RemoveRange(20_000,d.Audit.Count-20_000);return true;
    });

    // Public catalog fields are safe to join; credential material and private keys stay in their vault records.
    public object Snapshot()=>Read(d=>new{context=Context(),servers=d.Servers,keys=d.Keys,templates=d.Templates,credentials=d.Credentials.Select(c=>new{c.Id,c.Name,c.Kind,c.ServerId,c.RepositoryId,c.Username,c.Url}),privateKeys=d.PrivateKeys.Keys,hostPins=d.HostPins,audit=d.Audit.Select(a=>new{a.Time,Date=DateTimeOffset.FromUnixTimeSeconds(a.Time).ToLocalTime().ToString("dd.MM.yyyy HH:mm"),a.ServerId,a.Client,a.Action,a.Result,a.CommandHash}),settings=new{d.Settings.IdleMinutes,d.Settings.BackupDirectory,d.Settings.BackupHours,d.Settings.BackupRetention,d.Settings.LastBackup,d.Settings.LastBackupPath}});

    /// <summary>
    /// Locks first, which zeroes key material and cancels work, then releases instance.lock so
    /// another instance can open the directory.
    /// </summary>
    public void Dispose()
    {
        Lock();instance.Dispose();
   }

    /// <summary>
    /// The caller holds gate. It requires a selected team that is online and not revoked, where
    /// this profile's member has the Admin role; Single throws if that member is missing from the
    /// state. It returns a clone of the profile but the live state object.
    /// </summary>
    private (TeamProfile Profile,TeamState Remote) Administration()
    {
        Require();if(selectedTeam==null)throw new InvalidOperationException("Gemeinsamen Arbeitsbereich auswählen.");
        var profile=Profile(selectedTeam.Profile);if(profile.Revoked||selectedTeam.Connection!="online")throw new InvalidOperationException("Vor der Mitgliederverwaltung den Dienststand aktualisieren.");
        if(selectedTeam.State.Members.Single(m=>m.Id==profile.MemberId).Role!=TeamRole.Admin)throw new TeamFailure(403,"ROLE_REQUIRED","Nur die Administration verwaltet Mitglieder.");
        return(Json.Clone(profile),selectedTeam.State);
    }

    /// <summary>
    /// Validates input and builds an invite operation. hours is limited to 1..168. ExpiresAt holds
    /// relative seconds here (24 hours gives 86 400), and ChangeMembers makes it absolute. The
    /// invitation token is 32 random bytes in lower-case hex and is kept locally, while the server
    /// receives only its SHA-256.
    /// </summary>
    public async Task<object> InviteTeam(string name,string recipient,string role,int hours,bool confirmed)
    {
        // Without explicit confirmation nothing is validated or sent.
        if(!confirmed)throw new InvalidOperationException("Die Freigabe sämtlicher Geheimnisse und privater Schlüssel ausdrücklich bestätigen.");
        Validation.Text(name,128,"Mitglied",true);
        if(name.Any(char.IsControl)||hours is<1 or>168)throw new InvalidDataException("Name oder Gültigkeit ist ungültig.");
        // Any role string other than reader, editor or admin is rejected.
        var r = role switch { "reader"=>TeamRole.Reader,"editor"=>TeamRole.Editor,"admin"=>TeamRole.Admin,_=>throw new InvalidDataException("Unbekannte Rolle.")};
        return await ChangeMembers(new(){Kind="invite",TargetId=Guid.NewGuid(),Name=name,Recipient=recipient,Role=r,InvitationToken=TeamStoreToken(),ExpiresAt=hours*3600});
    }
    /// <summary>
    /// Revocation carries only the target id; ValidateMemberChange later fills in the name from the
    /// current state.
    /// </summary>
    public Task<object> RevokeTeam(Guid member,bool confirmed)
    {
        if(!confirmed)throw new InvalidOperationException("Entzug des Teamzugangs ausdrücklich bestätigen.");
        return ChangeMembers(new(){Kind="revoke",TargetId=member});
    }
    /// <summary>
    /// Cancellation targets an invitation id, which must still be listed in the state when
    /// ValidateMemberChange runs.
    /// </summary>
    public Task<object> CancelTeamInvitation(Guid invitation,bool confirmed)
    {
        if(!confirmed)throw new InvalidOperationException("Abbrechen der Einladung ausdrücklich bestätigen.");
        return ChangeMembers(new(){Kind="cancel",TargetId=invitation});
    }
    /// <summary>
    /// Shared path for invite, revoke and cancel. Under gate it checks administration rights, any
    /// edit expectation and that nothing is pending, fixes the base revision and serializes the
    /// current shared payload. Outside the lock it re-encrypts the whole payload for the new
    /// recipient set, persists the outbox entry and then sends it. A send failure is recorded on
    /// the profile and rethrown.
    /// </summary>
    private async Task<object> ChangeMembers(TeamPending pending)
    {
        // BeginWork throws while locked, and the semaphore wait is cancelled if the context
        // changes before the semaphore is acquired.
        var work=BeginWork();await mutations.WaitAsync(work.Cancel);
        try{
        TeamProfile profile;TeamState remote;byte[] plain;lock(gate){Current(work);
        var administration=Administration();profile=administration.Profile;remote=administration.Remote;
        // Only context and revision are checked here, because membership changes pass no edit
        // token.
        if(editExpectation.Value is {} expected)RequireEditExpectation(expected.ContextId,expected.Revision,"");
        if(profile.Pending!=null)throw new InvalidOperationException("Zuerst den unbestätigten Teamvorgang prüfen.");
        // Converts the relative lifetime to the server's clock: 86 400 with ServerTime 1 000 000
        // gives 1 086 400.
        if(pending.Kind=="invite")pending.ExpiresAt+=remote.ServerTime;
        pending.BaseRevision=remote.Revision;
        ValidateMemberChange(profile,remote,pending);
        // Serialized under gate so the payload matches the data that the checks above saw.
        plain=JsonSerializer.SerializeToUtf8Bytes(SharedPayload.From(data!),Json.Options);
        }
        byte[] cipher;
        // The plaintext is zeroed even when encryption fails or is cancelled.
        try{cipher=await TeamCrypto.Encrypt(MemberRecipients(remote,pending),plain,work.Cancel);}finally{CryptographicOperations.ZeroMemory(plain);}
        // Written before the network call, so a failed or interrupted send leaves a draft that
        // RetryTeam can resend.
        lock(gate){Current(work);PersistPending(profile.Id,remote,pending,cipher);}
        try{return await SendMemberChange(profile,remote,pending,cipher,work);}catch(Exception e){RecordTeamFailure(profile.Id,work,e);throw;}
        }finally{mutations.Release();}
    }
    /// <summary>
    /// A member cannot revoke themselves. For revoke and cancel the target must exist in the given
    /// state, and its name is copied into pending for the conflict details that Context reports.
    /// </summary>
    private static void ValidateMemberChange(TeamProfile profile,TeamState state,TeamPending pending)
    {
        if(pending.Kind=="revoke"&&pending.TargetId==profile.MemberId)throw new InvalidOperationException("Eine andere Administration kann deinen Teamzugang entziehen. Den lokalen Zugang kannst du getrennt entfernen.");
        if(pending.Kind=="revoke")pending.Name=state.Members.SingleOrDefault(m=>m.Id==pending.TargetId)?.Name??throw new InvalidDataException("Mitglied wurde nicht gefunden.");
        if(pending.Kind=="cancel")pending.Name=state.Invitations.SingleOrDefault(i=>i.Id==pending.TargetId)?.Name??throw new InvalidDataException("Offene Einladung wurde nicht gefunden.");
    }
    /// <summary>
    /// Recipients after the change: every member except a revoked target, every invitation still
    /// open at server time except a cancelled one, and the new recipient for an invite, with
    /// duplicate strings removed. Example: with members A, B, C and one open invitation D, revoking
    /// B yields A, C, D.
    /// </summary>
    private static string[] MemberRecipients(TeamState state,TeamPending pending)
        =>state.Members.Where(m=>pending.Kind!="revoke"||m.Id!=pending.TargetId).Select(m=>m.Recipient)
            .Concat(state.Invitations.Where(i=>i.ExpiresAt>state.ServerTime&&(pending.Kind!="cancel"||i.Id!=pending.TargetId)).Select(i=>i.Recipient))
            .Concat(pending.Kind=="invite"?[pending.Recipient!]:[]).Distinct().ToArray();
    /// <summary>
    /// Order matters here. The base state and draft files are written before the store records
    /// Pending, so a saved Pending refers to files that exist. Files of a previous operation with a
    /// different id are dropped only after the save, and a retry with the same id overwrites the
    /// same paths.
    /// </summary>
    private void PersistPending(Guid id,TeamState remote,TeamPending pending,byte[] cipher)
    {
        var previous=Profile(id).Pending;WriteTeamFile(id,OutboxSuffix(pending,"base"),JsonSerializer.SerializeToUtf8Bytes(remote,TeamJson.Options));
        WriteTeamFile(id,OutboxSuffix(pending,"draft"),cipher);var next=Json.Clone(store!);next.Teams.Single(p=>p.Id==id).Pending=pending;SaveStore(next);catalogRevision++;
        if(previous?.OperationId!=pending.OperationId)DropDraftFiles(id,previous);
    }
    /// <summary>
    /// Sends one outbox entry by kind, including data writes, then fetches the full latest state,
    /// decodes it and commits it with clearPending, which removes the outbox entry. Create and join
    /// are not handled here and end in the default error.
    /// </summary>
    private async Task<object> SendMemberChange(TeamProfile profile,TeamState remote,TeamPending pending,byte[] cipher,Work work)
    {
        using var client=new TeamClient(profile.Address);
        switch(pending.Kind)
        {
        // The server receives the SHA-256 of the invitation token, not the token itself.
        case "invite":await client.Invite(profile.TeamId,profile.Token,pending.BaseRevision,new(pending.OperationId,pending.TargetId,pending.Name!,pending.Role,pending.Recipient!,TokenHash(pending.InvitationToken!),pending.ExpiresAt,cipher),work.Cancel);break;
        case "revoke":await client.Revoke(profile.TeamId,pending.TargetId,profile.Token,pending.BaseRevision,new(pending.OperationId,cipher),work.Cancel);break;
        case "cancel":await client.CancelInvitation(profile.TeamId,pending.TargetId,profile.Token,pending.BaseRevision,new(pending.OperationId,cipher),work.Cancel);break;
        case "write":await client.Write(profile.TeamId,profile.Token,pending.BaseRevision,new(pending.OperationId,cipher),work.Cancel);break;
        default:throw new InvalidOperationException("Diesen Einrichtungsvorgang mit den ursprünglichen Angaben erneut prüfen.");
        }
        // The committed state comes from a fresh GET, and Decode checks that it still includes
        // this member.
        var latest=await client.Get(profile.TeamId,profile.Token,work.Cancel);var content=await Decode(profile,latest,work);
        lock(gate){Current(work);CommitState(profile.Id,latest,content,true);return Snapshot();}
    }
    /// <summary>
    /// Resends the pending outbox entry. Without rebaseMembership it reads back the stored base and
    /// draft and sends them unchanged against the old base revision. With it, a membership change
    /// is revalidated against a freshly fetched state, re-encrypted for the current recipients and
    /// persisted under a new operation id and base revision. Data writes cannot be rebased and go
    /// through the comparison instead; create and join are rejected.
    /// </summary>
    public async Task<object> RetryTeam(bool rebaseMembership=false,bool confirmed=false)
    {
        var work=BeginWork();await mutations.WaitAsync(work.Cancel);
        try{
        TeamProfile profile;TeamState remote;byte[] cipher;
        lock(gate){Current(work);if(selectedTeam==null)throw new InvalidOperationException("Gemeinsamen Arbeitsbereich auswählen.");
        profile=Json.Clone(Profile(selectedTeam.Profile));var pending=profile.Pending??throw new InvalidOperationException("Kein unbestätigter Vorgang vorhanden.");
        if(pending.Kind is "create" or "join")throw new InvalidOperationException("Einrichtung oder Beitritt mit den ursprünglichen Angaben erneut prüfen.");
        // The stored base is read under gate, together with the profile snapshot it belongs to.
        remote=JsonSerializer.Deserialize<TeamState>(ReadTeamFile(profile.Id,OutboxSuffix(pending,"base")),TeamJson.Options)!;
        }
        // The draft is read outside the gate and capped at 41 000 000 bytes.
        cipher=ReadTeamFile(profile.Id,OutboxSuffix(profile.Pending,"draft"),41_000_000);
        if(rebaseMembership){
        if(!confirmed||profile.Pending.Kind=="write")throw new InvalidOperationException("Mitgliederänderung ausdrücklich erneut bestätigen; Datenentwürfe zuerst vergleichen.");
        using var client=new TeamClient(profile.Address);remote=await client.Get(profile.TeamId,profile.Token,work.Cancel);
        // Decode already checks that this member is still in the team; here the role must also
        // still be Admin.
        var content=await Decode(profile,remote,work);if(remote.Members.Single(m=>m.Id==profile.MemberId).Role!=TeamRole.Admin)throw new TeamFailure(403,"ROLE_REQUIRED","Administration erforderlich.");
        // An invite must have more than 60 seconds left: ExpiresAt 1 050 against ServerTime 1 000
        // is rejected, because 1 050 is not greater than 1 060.
        ValidateMemberChange(profile,remote,profile.Pending);if(profile.Pending.Kind=="invite"&&profile.Pending.ExpiresAt<=remote.ServerTime+60)throw new InvalidOperationException("Einladung ist abgelaufen. Vorgang verwerfen und neu einladen.");
        var plain=JsonSerializer.SerializeToUtf8Bytes(SharedPayload.From(content),Json.Options);try{cipher=await TeamCrypto.Encrypt(MemberRecipients(remote,profile.Pending),plain,work.Cancel);}finally{CryptographicOperations.ZeroMemory(plain);}
        // The new operation id makes PersistPending drop the previous base and draft files.
        // Conflict is reset because the entry now targets the latest revision.
        profile.Pending.OperationId=Guid.NewGuid();profile.Pending.BaseRevision=remote.Revision;profile.Pending.Conflict=false;
        lock(gate){Current(work);PersistPending(profile.Id,remote,profile.Pending,cipher);}
        }
        try{return await SendMemberChange(profile,remote,profile.Pending,cipher,work);}catch(Exception e){RecordTeamFailure(profile.Id,work,e);throw;}
        }finally{mutations.Release();}
    }
    /// <summary>
    /// Rebuilds the shareable invitation code as JSON. The invitation must still be open at the
    /// server time of the cached state. The token exists only in this profile's IssuedInvitations,
    /// which CommitState fills when an invite is committed on this device.
    /// </summary>
    public string TeamInvitationCode(Guid id)
    {
        lock(gate)
        {
            var (profile,remote)=Administration();
            if(!remote.Invitations.Any(i=>i.Id==id&&i.ExpiresAt>remote.ServerTime))throw new InvalidOperationException("Einladung ist nicht mehr offen.");
            var invitation=profile.IssuedInvitations.SingleOrDefault(i=>i.Id==id)??throw new InvalidOperationException("Der Einladungscode liegt nur auf dem Gerät, das die Einladung erstellt hat.");
            return Json.Write(new InvitationCode(profile.Address,profile.TeamId,id,invitation.Token));
        }
    }
    /// <summary>
    /// Discards the pending draft without sending it. It fetches the latest state and commits it
    /// with clearPending, which clears Pending and deletes the draft and base files. With nothing
    /// pending it just returns the snapshot.
    /// </summary>
    public async Task<object> DiscardTeamPending(bool confirmed)
    {
        if(!confirmed)throw new InvalidOperationException("Verwerfen des lokalen Entwurfs ausdrücklich bestätigen.");
        var work=BeginWork();await mutations.WaitAsync(work.Cancel);
        try{
        TeamProfile selected;
        lock(gate)
        {
            Current(work);if(selectedTeam==null)throw new InvalidOperationException("Gemeinsamen Arbeitsbereich auswählen.");
            selected=Json.Clone(Profile(selectedTeam.Profile));if(selected.Pending==null)return Snapshot();
        }
        using var client=new TeamClient(selected!.Address);var remote=await client.Get(selected!.TeamId,selected!.Token,work.Cancel);
        var content=await Decode(selected,remote,work);
        lock(gate){Current(work);CommitState(selected!.Id,remote,content,true);return Snapshot();}
        }finally{mutations.Release();}
    }
    /// <summary>
    /// Removes the local profile only, with no service call; an unknown id throws in Profile. A
    /// selected profile is first deselected through SelectTeam, which bumps generation, so
    /// BeginWork comes after that. Then all files named team-&lt;id&gt;.* are deleted, and IO and
    /// access errors are ignored so one stuck file does not stop the rest.
    /// </summary>
    public async Task<object> RemoveTeamProfile(Guid id,bool confirmed)
    {
        if(!confirmed)throw new InvalidOperationException("Lokalen Teamzugang und unbestätigte Entwürfe ausdrücklich entfernen. Dies entzieht keine Mitgliedschaft beim Dienst.");
        bool selected;lock(gate){Require();selected=selectedTeam?.Profile==id;}
        if(selected)await SelectTeam(null);
        var work=BeginWork();
        await mutations.WaitAsync(work.Cancel);
        try{lock(gate){Current(work);Profile(id);var next=Json.Clone(store!);next.Teams.RemoveAll(p=>p.Id==id);SaveStore(next);catalogRevision++;foreach(var path in Directory.EnumerateFiles(DirectoryPath,"team-"+id.ToString("N")+".*"))
        {
            CryptoStore.SafePath(path);try{if(File.Exists(path))File.Delete(path);}catch(IOException){}catch(UnauthorizedAccessException){}
        }return Snapshot();}}
        finally{mutations.Release();}
    }
    /// <summary>
    /// Creates a new AgeCrypto on each access. By default the tool sits in the application
    /// directory, with .exe appended on Windows.
    /// </summary>
    private AgeCrypto TeamCrypto=>new(teamCryptoPath??Path.Combine(AppContext.BaseDirectory,"itop-team-crypto"+(OperatingSystem.IsWindows()?".exe":"")));
    public void ConfigureTeamCrypto(string path)=>teamCryptoPath=Path.GetFullPath(path);

    /// <summary>
    /// Throws APP_LOCKED while locked; otherwise captures the generation and the current workStop
    /// token for later checks.
    /// </summary>
    private Work BeginWork()
    {
        lock(gate){Require();return new(generation,workStop.Token);}
    }
    /// <summary>
    /// Called after each await before touching state. It checks cancellation first, then lock
    /// status, then generation, so a lock, a team switch or a revocation each stops the caller.
    /// </summary>
    private void Current(Work work)
    {
        work.Cancel.ThrowIfCancellationRequested();Require();if(work.Generation!=generation)throw new InvalidOperationException("APP_CONTEXT_CHANGED");
    }
    /// <summary>
    /// Looks up the id in the current store; an unknown id throws InvalidDataException.
    /// </summary>
    private TeamProfile Profile(Guid id)=>store!.Teams.SingleOrDefault(p=>p.Id==id)??throw new InvalidDataException("Lokaler Teamzugang wurde nicht gefunden.");
    /// <summary>
    /// Example: suffix ".cache" gives team-&lt;32 hex digits&gt;.cache inside the data directory.
    /// </summary>
    private string TeamPath(Guid id,string suffix)=>Path.Combine(DirectoryPath,"team-"+id.ToString("N")+suffix);
    private void WriteTeamFile(Guid id,string suffix,byte[] bytes)=>CryptoStore.WriteAtomic(TeamPath(id,suffix),bytes,false);
    /// <summary>
    /// The size is checked before reading, with a default limit of 56 000 000 bytes; a missing file
    /// throws from FileInfo.Length.
    /// </summary>
    private byte[] ReadTeamFile(Guid id,string suffix,int limit=56_000_000)
    {
        var path=TeamPath(id,suffix);CryptoStore.SafePath(path);if(new FileInfo(path).Length>limit)throw new InvalidDataException("Lokale Teamdatei ist zu groß.");return File.ReadAllBytes(path);
    }
    /// <summary>
    /// Reads the last state saved by CommitState; offline selection uses it.
    /// </summary>
    private TeamState Cache(TeamProfile profile)=>JsonSerializer.Deserialize<TeamState>(ReadTeamFile(profile.Id,".cache"),TeamJson.Options)??throw new InvalidDataException("Lokaler Teamstand fehlt.");
    /// <summary>
    /// Example: kind "draft" gives ".draft-" followed by the operation id in 32 hex digits, so each
    /// operation has its own pair of files.
    /// </summary>
    private static string OutboxSuffix(TeamPending pending,string kind)=>"."+kind+"-"+pending.OperationId.ToString("N");
    /// <summary>
    /// Deletes the draft and base files of a finished or replaced operation. null does nothing, and
    /// IO or access errors are ignored.
    /// </summary>
    private void DropDraftFiles(Guid id,TeamPending? pending)
    {
        if(pending==null)return;foreach(var kind in new[]{".draft",".base"})
        {
            // kind[1..] drops the leading dot so the suffix matches what OutboxSuffix built when
            // the file was written.
            var path=TeamPath(id,OutboxSuffix(pending,kind[1..]));try{CryptoStore.SafePath(path);if(File.Exists(path))File.Delete(path);}catch(IOException){}catch(UnauthorizedAccessException){}
        }
    }

    /// <summary>
    /// Sets the edit expectation for the current async flow and returns a scope whose disposal
    /// restores the previous value, so nested scopes unwind in order. Because it is AsyncLocal,
    /// calls within this flow see it and other flows do not.
    /// </summary>
    public IDisposable ExpectEdit(string context,long revision,string token="")
    {
        var previous=editExpectation.Value;editExpectation.Value=new(context,revision,token);return new Scope(()=>editExpectation.Value=previous);
    }
    /// <summary>
    /// Rejects a write whose form no longer matches the active context, with 412 REVISION_CONFLICT.
    /// In local mode, any token or any context other than empty or "local" fails. With a team
    /// selected, the context must equal the profile id in N format. With a token, the revision must
    /// equal the edit's captured base; without one, it must equal the current team revision.
    /// </summary>
    public void RequireEditExpectation(string context,long revision,string token="")
    {
        lock(gate)
        {
            Require();
            if(selectedTeam==null&&(token.Length>0||(context.Length>0&&context!="local")))throw new TeamFailure(412,"REVISION_CONFLICT","Der Arbeitsbereich wurde gewechselt. Entwurf im ursprünglichen Arbeitsbereich öffnen.");
            if(selectedTeam!=null)
            {
                // A stale, expired or foreign token yields null, whose revision never equals the
                // given one, so the check below fails.
                var draftBase=token.Length>0?EditBaseFor(token):null;
                // Example: a form opened at revision 5 without a token, while the team is now at
                // 6, is a conflict.
                if(context!=selectedTeam.Profile.ToString("N")||(token.Length>0&&draftBase?.State.Revision!=revision)||(token.Length==0&&revision!=selectedTeam.State.Revision))
                throw new TeamFailure(412,"REVISION_CONFLICT","Der Ausgangsstand wurde geändert. Entwurf behalten und Änderungen vergleichen.");
            }
        }
    }
    /// <summary>
    /// An edit is valid only within the same generation and selected profile, and before its
    /// one-hour expiry.
    /// </summary>
    private EditBase? EditBaseFor(string token)=>editBases.TryGetValue(token,out var edit)&&edit.Generation==generation&&edit.Profile==selectedTeam?.Profile&&edit.Expires>Environment.TickCount64?edit:null;
    /// <summary>
    /// Opens an edit form reference. Local mode returns an empty ref with context "local" and
    /// revision 0. For a team it requires no pending operation and an online connection. It then
    /// prunes expired entries, allows at most four open edits, and stores the current state under a
    /// new token valid for 3 600 000 ms, one hour.
    /// </summary>
    public object BeginTeamEdit(string context,long revision,long requestId)
    {
        lock(gate)
        {
            RequireEditExpectation(context,revision);DemandWritableTeam();
            if(selectedTeam==null)return new{ref_=string.Empty,context="local",revision=0L,requestId};
            if(Profile(selectedTeam.Profile).Pending!=null||selectedTeam.Connection!="online")throw new InvalidOperationException("Vor einer neuen Bearbeitung den Teamvorgang prüfen und den Dienststand aktualisieren.");
            foreach(var expiredToken in editBases.Where(p=>p.Value.Expires<=Environment.TickCount64).Select(p=>p.Key).ToArray())editBases.Remove(expiredToken);
            if(editBases.Count>=4)throw new InvalidOperationException("Offene Bearbeitungen zuerst schließen.");
            var token=Guid.NewGuid().ToString("N");editBases.Add(token,new(selectedTeam.Profile,generation,Environment.TickCount64+3_600_000,selectedTeam.State));
            return new{ref_=token,context,revision,requestId};
        }
    }
    /// <summary>
    /// Removing an unknown token does nothing.
    /// </summary>
    public void EndTeamEdit(string token){lock(gate)editBases.Remove(token);}
    public bool Shared{get{lock(gate)return data!=null&&selectedTeam!=null;}}
    // Reader membership rejects content writes before anything is encrypted.
    public void DemandWritableTeam()
    {
        // Local mode always passes. The member lookup uses Single, so a member missing from the
        // state throws.
        lock(gate){Require();if(selectedTeam==null)return;var profile=Profile(selectedTeam.Profile);if(profile.Revoked)throw new TeamFailure(401,"ACCESS_DENIED","Teamzugang wurde entzogen.");var member=selectedTeam.State.Members.Single(m=>m.Id==profile.MemberId);if(member.Role==TeamRole.Reader)throw new TeamFailure(403,"ROLE_REQUIRED","Die Rolle Lesen darf den gemeinsamen Bestand nicht ändern.");}
    }
    /// <summary>
    /// The caller holds gate. It builds the context description for the UI. In local mode ref is
    /// "local", revision 0 and role "admin". A revoked profile reports connection "revoked"
    /// whatever the stored state. mustRefreshAdministration is set when the profile is revoked, has
    /// a pending entry, has the reader role, or is not online.
    /// </summary>
    private object Context()
    {
        // SingleOrDefault leaves role null when the member is missing, and the role then shows as
        // "admin".
        var active=selectedTeam;var profile=active==null?null:Profile(active.Profile);var role=active?.State.Members.SingleOrDefault(m=>m.Id==profile!.MemberId)?.Role;
        return new
        {
            ref_=active?.Profile.ToString("N")??"local",shared=active!=null,name=active?.State.Name??"Lokaler Bestand",revision=active?.State.Revision??0,memberId=profile?.MemberId,connection=profile?.Revoked==true?"revoked":active?.Connection??"local",role=role?.ToString().ToLowerInvariant()??"admin",pending=profile?.Pending?.Kind??"",conflict=profile?.Pending?.Conflict==true,conflictDetail=profile?.Pending is{} pending?new{kind=pending.Kind,targetId=pending.TargetId,name=pending.Name,role=pending.Role.ToString().ToLowerInvariant(),recipient=pending.Recipient,baseRevision=pending.BaseRevision,expiresAt=pending.ExpiresAt}:null,
            mustRefreshAdministration=profile?.Revoked==true||profile?.Pending!=null||role==TeamRole.Reader||(active!=null&&active.Connection!="online"),
            all=store!.Teams.Select(p=>new{ref_=p.Id.ToString("N"),teamId=p.TeamId,p.Name,p.MemberName,p.Address,recipient=p.Recipient,p.Joined,p.Revoked,pending=p.Pending?.Kind??"",hasCache=File.Exists(TeamPath(p.Id,".cache"))}).ToArray(),
            members=active?.State.Members.Select(m=>new{m.Id,m.Name,role=m.Role.ToString().ToLowerInvariant(),m.Recipient}).ToArray()??[],invitations=active?.State.Invitations.Select(i=>new{i.Id,i.Name,role=i.Role.ToString().ToLowerInvariant(),i.Recipient,i.ExpiresAt}).ToArray()??[]};
    }
    /// <summary>
    /// The caller holds gate. In local mode the whole draft becomes Local. With a team selected,
    /// only settings go to Local, while host pins and audit go to that team's profile, and team
    /// content is not written here. data then shows the draft.
    /// </summary>
    private void SavePersonal(WorkspaceData draft)
    {
        var next=Json.Clone(store!);if(selectedTeam==null)next.Local=draft;else
        {
            next.Local.Settings=Json.Clone(draft.Settings);var profile=next.Teams.Single(p=>p.Id==selectedTeam.Profile);profile.HostPins=Json.Clone(draft.HostPins);profile.Audit=Json.Clone(draft.Audit);
        }
        SaveStore(next);data=draft;catalogRevision++;
    }
    /// <summary>
    /// Synchronous edit path. It applies the action to a clone, then either saves personal changes
    /// or, if the shared payload changed, encrypts the payload and writes it to the team service,
    /// blocking on async calls. With an edit token, the draft is built from the content at the
    /// form's base revision and the write is based on that revision. Plaintext copies are zeroed on
    /// every exit.
    /// </summary>
    private T ChangeCore<T>(Func<WorkspaceData,T> action)
    {
        var work=BeginWork();mutations.Wait(work.Cancel);
        try
        {
        TeamProfile? profile;TeamState remote,savedRemote;WorkspaceData draft;T messages;
        TeamState? draftBase=null;WorkspaceData? original=null;byte[]? oldPlain=null,newPlain=null;
        try{
        // First pass: validates the edit expectation, resolves the token's captured state if there
        // is one, and snapshots the profile before decoding outside the lock.
        lock(gate){Current(work);var expectation=editExpectation.Value;if(expectation!=null){RequireEditExpectation(expectation.ContextId,expectation.Revision,expectation.Token);draftBase=expectation.Token.Length>0?EditBaseFor(expectation.Token)?.State:null;}profile=selectedTeam==null?null:Json.Clone(Profile(selectedTeam.Profile));}
        // Decrypt the expected revision without holding the synchronous store lock.
        if(draftBase!=null)original=Decode(profile!,draftBase,work).GetAwaiter().GetResult();
        // The lock was released during decoding, so context, profile and expectation are checked
        // again.
        lock(gate){
            Current(work);
            // remote is the base the write claims, either the token's captured state or the
            // current one. savedRemote is always the current state and supplies recipients and
            // invitation data.
            profile=selectedTeam==null?null:Json.Clone(Profile(selectedTeam.Profile));remote=(draftBase??selectedTeam?.State)!;savedRemote=selectedTeam?.State!;
            if(editExpectation.Value is {} expected)RequireEditExpectation(expected.ContextId,expected.Revision,expected.Token);
            draft=Json.Clone(original??data!);
            // Content comes from the base revision, but settings, host pins and audit come from
            // the current data so they are not rolled back.
            if(original!=null){draft.Settings=Json.Clone(data!.Settings);draft.HostPins=Json.Clone(data.HostPins);draft.Audit=Json.Clone(data.Audit);}
            // The action runs on the clone under gate. An exception from it or from
            // Validation.Check leaves everything unsaved.
            messages=action(draft);Validation.Check(draft);
        // Local mode has no team payload, so every edit is a personal save.
        if(profile==null){SavePersonal(draft);return messages;}
        oldPlain=JsonSerializer.SerializeToUtf8Bytes(SharedPayload.From(original??data!),Json.Options);
        newPlain=JsonSerializer.SerializeToUtf8Bytes(SharedPayload.From(draft),Json.Options);
        // Byte-for-byte comparison of the serialized shared payload before and after; equal bytes
        // mean only personal parts changed.
        if(oldPlain.AsSpan().SequenceEqual(newPlain))
        {
            // Personal bookmark/backup state must not masquerade as a team edit.
            var personal=Json.Clone(data!);personal.Settings=draft.Settings;personal.HostPins=draft.HostPins;personal.Audit=draft.Audit;SavePersonal(personal);return messages;
        }
        // Revocation, role, pending and connection checks come only after a shared change is
        // detected, so personal edits still go through for readers, offline copies and pending
        // drafts.
        if(profile.Revoked)throw new TeamFailure(401,"ACCESS_DENIED","Teamzugang wurde entzogen.");
        if(selectedTeam!.State.Members.Single(m=>m.Id==profile.MemberId).Role==TeamRole.Reader)throw new TeamFailure(403,"ROLE_REQUIRED","Die Rolle Lesen darf den gemeinsamen Bestand nicht ändern.");
        if(profile.Pending!=null)throw new InvalidOperationException("Zuerst den unbestätigten Teamvorgang vergleichen oder erneut prüfen.");
        if(selectedTeam!.Connection!="online")throw new InvalidOperationException("Offline-Kopie: vor Änderungen den Dienststand aktualisieren.");
        }
        // Encrypted for the current recipients outside the gate, blocking on the crypto tool.
        var cipher=TeamCrypto.Encrypt(Recipients(savedRemote),newPlain,work.Cancel).GetAwaiter().GetResult();
        var pending=new TeamPending{Kind="write",BaseRevision=remote.Revision};
        // The edit token is consumed here, so a second save from the same form fails the
        // expectation check.
        lock(gate){Current(work);PersistPending(profile.Id,remote,pending,cipher);var editBefore=editExpectation.Value;if(editBefore!=null)editBases.Remove(editBefore.Token);}
        try
        {
            using var client=new TeamClient(profile.Address);
            var receipt=client.Write(profile.TeamId,profile.Token,pending.BaseRevision,new(pending.OperationId,cipher),work.Cancel).GetAwaiter().GetResult();
            // The committed state is built locally from the receipt's revision and the ciphertext
            // just sent, with invitations and server time from the current state; no second fetch
            // is made.
            var next=remote with{Revision=receipt.Revision,Ciphertext=cipher,Invitations=savedRemote.Invitations,ServerTime=savedRemote.ServerTime};
            lock(gate){Current(work);CommitState(profile.Id,next,draft,true);}
            return messages;
        }
        catch(Exception ex)
        {
            // Keep the encrypted pending draft; do not roll back the undelivered UI action.
            RecordTeamFailure(profile.Id,work,ex);throw;
        }
        }finally
        {
            // Zeroed in this outer finally, so both serialized copies are cleared on personal
            // saves, team writes and exceptions alike.
            if(oldPlain!=null)CryptographicOperations.ZeroMemory(oldPlain);
            if(newPlain!=null)CryptographicOperations.ZeroMemory(newPlain);
        }
        }finally{mutations.Release();}
    }
    /// <summary>
    /// Current members plus invitations still open at the state's server time, without duplicates;
    /// used for data writes.
    /// </summary>
    private static string[] Recipients(TeamState state)=>[.. state.Members.Select(m=>m.Recipient).Concat(state.Invitations.Where(i=>i.ExpiresAt>state.ServerTime).Select(i=>i.Recipient)).Distinct()];

    private async Task<WorkspaceData> Decode(TeamProfile profile,TeamState state,Work work)
    {
        // Checks a fetched state against the profile before decrypting: same team, revision at
        // least 1, 1 to 64 members with distinct ids, at most 64 invitations, and this member
        // present with the recipient this profile holds.
        if(state.Id!=profile.TeamId||state.Revision<1||state.Members.Length is<1 or>64||state.Invitations.Length>64||state.Members.Select(m=>m.Id).Distinct().Count()!=state.Members.Length||!state.Members.Any(m=>m.Id==profile.MemberId&&m.Recipient==profile.Recipient))
            throw new InvalidDataException("Teamstand passt nicht zur bestätigten Mitgliedschaft.");
        // Decrypts with the profile's identity through the external tool.
        var plain=await TeamCrypto.Decrypt(profile.Identity,state.Ciphertext,work.Cancel);
        // The plaintext buffer is zeroed whether deserialization succeeds or throws.
        try{return(JsonSerializer.Deserialize<SharedPayload>(plain,Json.Options)??throw new InvalidDataException("Gemeinsamer Bestand fehlt.")).ToData();}
        finally{CryptographicOperations.ZeroMemory(plain);}
    }
    /// <summary>
    /// The caller holds gate. It applies a fetched state to a profile clone: refreshes names, marks
    /// it joined and not revoked, updates issued invitations, writes the .cache file and saves the
    /// store. For the selected team, the state and data are replaced, personal parts are carried
    /// over and the connection is set online. clearPending also drops the outbox entry and its
    /// files after the save.
    /// </summary>
    private void CommitState(Guid profileId,TeamState state,WorkspaceData content,bool clearPending)
    {
        var next=Json.Clone(store!);var profile=next.Teams.Single(p=>p.Id==profileId);var previous=profile.Pending;
        // Example: with the selected state at revision 7, a fetched revision 6 throws, while an
        // equal revision passes.
        if(selectedTeam?.Profile==profileId&&state.Revision<selectedTeam.State.Revision)throw new InvalidDataException("Der Dienst hat einen älteren Stand geliefert. Wiederherstellung ausdrücklich prüfen.");
        profile.Name=state.Name;profile.MemberName=state.Members.Single(m=>m.Id==profile.MemberId).Name;profile.Joined=true;profile.Revoked=false;
        if(clearPending&&profile.Pending is {Kind:"invite"} invitation)
        {
            // A committed invite keeps its token, so TeamInvitationCode can rebuild the code on
            // this device.
            profile.IssuedInvitations.RemoveAll(i=>i.Id==invitation.TargetId);profile.IssuedInvitations.Add(new IssuedInvitation{Id=invitation.TargetId,Token=invitation.InvitationToken});
        }
        // Tokens of invitations no longer listed in the fetched state are forgotten.
        profile.IssuedInvitations.RemoveAll(i=>!state.Invitations.Any(p=>p.Id==i.Id));
        if(clearPending){profile.Pending=null;comparisonSession=null;}
        // Written before SaveStore; this cache is what offline selection reads.
        WriteTeamFile(profileId,".cache",JsonSerializer.SerializeToUtf8Bytes(state,TeamJson.Options));
        SaveStore(next);
        if(selectedTeam?.Profile==profileId)
        {
            // Team content receives this device's host pins and audit from the profile, and its
            // settings from Local.
            content.HostPins=Json.Clone(profile.HostPins);content.Audit=Json.Clone(profile.Audit);content.Settings=Json.Clone(store!.Local.Settings);
            selectedTeam.State=state;selectedTeam.Connection="online";selectedTeam.OfflineOnly=false;data=content;
        }
        catalogRevision++;
        if(clearPending)DropDraftFiles(profileId,previous);
    }
    /// <summary>
    /// Records a failed team call unless the work is stale or the workspace is locked. A 412 with a
    /// pending entry marks that entry as a conflict. A 401 for a joined profile marks it revoked,
    /// bumps generation and clears edits and comparison, so other running work stops. The selected
    /// connection becomes "revoked", "conflict" or "offline". ContextChanged fires after leaving
    /// the lock.
    /// </summary>
    private void RecordTeamFailure(Guid id,Work work,Exception exception)
    {
        var revoked=false;
        lock(gate)
        {
            if(data==null||generation!=work.Generation||work.Cancel.IsCancellationRequested)return;
            var next=Json.Clone(store!);var profile=next.Teams.Single(p=>p.Id==id);
            if(exception is TeamFailure{Status:412}&&profile.Pending!=null)profile.Pending.Conflict=true;
            if(exception is TeamFailure{Status:401}&&profile.Joined){profile.Revoked=true;revoked=true;}
            SaveStore(next);
            if(selectedTeam?.Profile==id)selectedTeam.Connection=revoked?"revoked":exception is TeamFailure{Status:412}?"conflict":"offline";
            catalogRevision++;
            if(revoked){generation++;editBases.Clear();comparisonSession=null;}
        }
        if(revoked)ContextChanged?.Invoke();
    }

    /// <summary>
    /// Builds a three-way comparison of the stored draft: the base it was made from, the draft
    /// itself, and the latest server content. The first page is computed outside the lock. The
    /// latest state is then committed without clearing Pending, and the new session replaces any
    /// earlier one. Its RemoteRevision matches the committed state, which ComparisonFor requires
    /// later.
    /// </summary>
    public async Task<object> CompareTeamDraft()
    {
        var work=BeginWork();
        await mutations.WaitAsync(work.Cancel);
        try
        {
            var conflict=await ConflictData(work);
            var comparison=SharedMerge.Compare(conflict.Base,conflict.Mine,conflict.Latest);
            var session=new ComparisonSession(Guid.NewGuid(),conflict.Profile.Id,work.Generation,conflict.Profile.Pending!.OperationId,conflict.Original.Revision,conflict.Remote.Revision,new TeamComparisonView(comparison));
            var page=ComparisonPage(session,0,0);
            lock(gate)
            {
                Current(work);
                // Validation advanced the cached remote revision. Keep that
                // cache and the unsaved draft, but do not expose it as applied.
                CommitState(conflict.Profile.Id,conflict.Remote,conflict.Latest,false);
                // Set only after CommitState succeeded, so a failed commit leaves no session
                // pointing at an uncommitted revision.
                comparisonSession=session;
                return page;
            }
        }
        finally{mutations.Release();}
    }
    /// <summary>
    /// Resends a data draft after merging. With comparisonId, the pending id, revision and choices
    /// come from the stored session, and the passed values are ignored. It refetches the conflict
    /// data and requires that the draft and server revision are still the reviewed ones and that
    /// the member is not a reader. It then merges with the choices, encrypts for the current
    /// recipients and sends the result as a new write based on the latest revision.
    /// </summary>
    public async Task<object> ResolveTeamDraft(Guid pendingId,long remoteRevision,Dictionary<string,string> choices,bool confirmed,Guid? comparisonId=null)
    {
        if(!confirmed)throw new InvalidOperationException("Geprüfte Zusammenführung ausdrücklich übernehmen.");
        var work=BeginWork();await mutations.WaitAsync(work.Cancel);
        try
        {
            if(comparisonId is {} selectedComparison)
            {
                // The mutex and invalidation id prevent a newer sync from using
                // the preview, and the reviewed server revision remains required.
                lock(gate)
                {
                    Current(work);
                    var session=ComparisonFor(selectedComparison);
                    pendingId=session.PendingId;
                    remoteRevision=session.RemoteRevision;
                    choices=session.View.Choices();
                }
            }
            var conflict=await ConflictData(work);
            // Example: a draft reviewed at remote revision 9 while the server is now at 10 gets a
            // 412, and the draft is left untouched.
            if(conflict.Profile.Pending!.OperationId!=pendingId||conflict.Remote.Revision!=remoteRevision)throw new TeamFailure(412,"REVISION_CONFLICT","Der Dienststand wurde erneut geändert. Vergleich aktualisieren; der Entwurf bleibt erhalten.");
            if(conflict.Remote.Members.Single(m=>m.Id==conflict.Profile.MemberId).Role==TeamRole.Reader)throw new TeamFailure(403,"ROLE_REQUIRED","Die Rolle Lesen darf keinen Entwurf übernehmen.");
            var resolved=SharedMerge.Resolve(conflict.Base,conflict.Mine,conflict.Latest,choices);
            var plain=JsonSerializer.SerializeToUtf8Bytes(SharedPayload.From(resolved),Json.Options);byte[] cipher;
            try{cipher=await TeamCrypto.Encrypt(Recipients(conflict.Remote),plain,work.Cancel);}finally{CryptographicOperations.ZeroMemory(plain);}
            // A new write entry: PersistPending drops the old draft files because the operation id
            // differs, and the commit later drops this entry's files.
            var pending=new TeamPending{Kind="write",BaseRevision=conflict.Remote.Revision};
            lock(gate){Current(work);PersistPending(conflict.Profile.Id,conflict.Remote,pending,cipher);}
            try{return await SendMemberChange(conflict.Profile,conflict.Remote,pending,cipher,work);}
            catch(Exception ex){RecordTeamFailure(conflict.Profile.Id,work,ex);throw;}
        }
        finally{mutations.Release();}
    }
    /// <summary>
    /// Ties a preview to the profile, generation, pending operation and both revisions;
    /// ComparisonFor rejects it once any of these moves.
    /// </summary>
    private sealed record ComparisonSession(Guid Id,Guid Profile,int Generation,Guid PendingId,long BaseRevision,long RemoteRevision,TeamComparisonView View);
    /// <summary>
    /// Gathers the comparison inputs for a pending data write. The stored base must belong to this
    /// team and match the pending base revision.
    /// </summary>
    private async Task<(TeamProfile Profile,TeamState Original,WorkspaceData Base,WorkspaceData Mine,TeamState Remote,WorkspaceData Latest)> ConflictData(Work work)
    {
        TeamProfile profile;
        lock(gate){Current(work);if(selectedTeam==null)throw new InvalidOperationException("Gemeinsamen Arbeitsbereich auswählen.");profile=Json.Clone(Profile(selectedTeam.Profile));if(profile.Pending is not {Kind:"write"})throw new InvalidOperationException("Kein Datenentwurf zum Vergleichen vorhanden.");}
        var original=JsonSerializer.Deserialize<TeamState>(ReadTeamFile(profile.Id,OutboxSuffix(profile.Pending,"base")),TeamJson.Options)??throw new InvalidDataException("Ausgangsstand des Entwurfs fehlt.");
        if(original.Id!=profile.TeamId||original.Revision!=profile.Pending.BaseRevision)throw new InvalidDataException("Ausgangsstand passt nicht zum Entwurf.");
        var before=await Decode(profile,original,work);
        // Pairs the draft ciphertext with the base's metadata, so the same membership checks apply
        // when decoding Mine.
        var mine=await Decode(profile,original with{Ciphertext=ReadTeamFile(profile.Id,OutboxSuffix(profile.Pending,"draft"),41_000_000)},work);
        try
        {
            // Failures of the latest fetch and of its decode are recorded on the profile before
            // being rethrown.
            using var client=new TeamClient(profile.Address);var latest=await client.Get(profile.TeamId,profile.Token,work.Cancel);
            return(profile,original,before,mine,latest,await Decode(profile,latest,work));
        }
        catch(Exception e){RecordTeamFailure(profile.Id,work,e);throw;}
    }
    // Shared by the action and its immediately following details read.
    private ComparisonSession ComparisonFor(Guid id)
    {
        // The caller holds gate. DemandReadableTeam refuses a revoked profile.
        Require();DemandReadableTeam();var active=comparisonSession;
        // The session must be the current one, from this generation, for the selected profile, its
        // pending operation and the selected state's revision; any sync in between invalidates it.
        if(active==null||active.Id!=id||active.Generation!=generation||selectedTeam?.Profile!=active.Profile||Profile(active.Profile).Pending?.OperationId!=active.PendingId||selectedTeam.State.Revision!=active.RemoteRevision)
            throw new InvalidOperationException("Der Vergleich ist nicht mehr aktuell. Vergleich aktualisieren; der gespeicherte Entwurf bleibt erhalten.");
        return active;
    }
    /// <summary>
    /// Pages entries and conflicts by separate offsets; the returned offsets and totals are those
    /// the view reports.
    /// </summary>
    private object ComparisonPage(ComparisonSession session,int entryOffset,int conflictOffset)
    {
        var page=session.View.Page(entryOffset,conflictOffset);
        return new{session.Id,session.PendingId,session.BaseRevision,session.RemoteRevision,entryOffset=page.EntryOffset,entriesTotal=page.EntriesTotal,conflictOffset=page.ConflictOffset,conflictsTotal=page.ConflictsTotal,entries=page.Entries,conflicts=page.Conflicts};
    }
    /// <summary>
    /// Reads the view outside the gate, then checks the session again and returns the page only if
    /// it is still current and Current passes.
    /// </summary>
    public object TeamComparisonPage(Guid id,int entryOffset,int conflictOffset)
    {
        var work=BeginWork();ComparisonSession session;
        lock(gate)session=ComparisonFor(id);
        var page=ComparisonPage(session,entryOffset,conflictOffset);
        lock(gate){Current(work);ComparisonFor(id);return page;}
    }
    /// <summary>
    /// Same pattern for a single value, with kind, key, side and offset passed through to the view.
    /// </summary>
    public object TeamComparisonValue(Guid id,string kind,string key,string side,int offset)
    {
        var work=BeginWork();ComparisonSession session;
        lock(gate)session=ComparisonFor(id);
        var data=session.View.Value(kind,key,side,offset);
        lock(gate)
        {
            Current(work);ComparisonFor(id);
            return new{id,value=data};
        }
    }
    public object TeamComparisonChoices(Guid id,Dictionary<string,string> choices)
    {
        lock(gate)
        {
            // Stores the selections in the session's view under gate; ResolveTeamDraft reads them
            // back through Choices.
            var session=ComparisonFor(id);session.View.Select(choices);return new{id,selected=session.View.SelectedCount};
        }
    }
    /// <summary>
    /// Resolves using only the stored session; the empty id, zero revision and empty choices are
    /// replaced from it.
    /// </summary>
    public Task<object> ResolveTeamComparison(Guid id,bool confirmed)
        =>ResolveTeamDraft(Guid.Empty,0,[],confirmed,id);
    /// <summary>
    /// Refreshes the selected team, starting with a HEAD request. At the same revision, only
    /// invitations and server time are taken over in memory, and the connection is set online.
    /// Otherwise the full state is fetched, decoded and committed without clearing a pending entry.
    /// Failures are recorded and rethrown.
    /// </summary>
    private async Task RefreshCore(Work work)
    {
        TeamProfile profile;
        lock(gate){Current(work);if(selectedTeam==null)return;profile=Json.Clone(Profile(selectedTeam.Profile));}
        try
        {
            using var client=new TeamClient(profile.Address);
            var head=await client.Head(profile.TeamId,profile.Token,work.Cancel);
            lock(gate)
            {
                Current(work);
                // A Reader poll often observes only an expiry change. Updating
                // the records themselves is enough: no password, AGE ciphertext,
                // vault save, or visible configuration change belongs here.
                if(selectedTeam!=null&&head.Revision==selectedTeam.State.Revision)
                {
                    // At an unchanged revision the members must be identical; a difference throws
                    // and is recorded as a failure.
                    if(!head.Members.AsSpan().SequenceEqual(selectedTeam.State.Members))throw new InvalidDataException("Mitglieder wurden ohne neue Revision verändert.");
                    var changed=selectedTeam.Connection!="online"||!head.Invitations.AsSpan().SequenceEqual(selectedTeam.State.Invitations);
                    selectedTeam.State=selectedTeam.State with{Invitations=head.Invitations,ServerTime=head.ServerTime};selectedTeam.Connection="online";
                    // catalogRevision moves only if the connection status or the invitation list
                    // changed.
                    if(changed)catalogRevision++;
                    return;
                }
            }
            var remote=await client.Get(profile.TeamId,profile.Token,work.Cancel);
            var content=await Decode(profile,remote,work);
            lock(gate){Current(work);CommitState(profile.Id,remote,content,false);}
        }
        catch(Exception e){RecordTeamFailure(profile.Id,work,e);throw;}
    }

    /// <summary>
    /// Creates a new crypto identity with the external tool and saves an unjoined profile holding
    /// it and a random 64-hex token. CreateTeam or JoinTeam completes that profile later.
    /// </summary>
    public async Task<object> PrepareTeam()
    {
        var work=BeginWork();await mutations.WaitAsync(work.Cancel);
        try
        {
            var created=await TeamCrypto.Identity(work.Cancel);
            lock(gate)
            {
                Current(work);
                var profile=new TeamProfile{Identity=created.Identity,Recipient=created.Recipient,Token=TeamStoreToken()};
                var next=Json.Clone(store!);next.Teams.Add(profile);SaveStore(next);catalogRevision++;
                return new{ref_=profile.Id.ToString("N"),recipient=profile.Recipient};
            }
        }
        finally{mutations.Release();}
    }
    /// <summary>
    /// 32 random bytes as 64 lower-case hex characters, the shape that ReadInvitationCode checks.
    /// </summary>
    private static string TeamStoreToken()=>Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    /// <summary>
    /// Lower-case hex SHA-256 of the token's UTF-8 bytes.
    /// </summary>
    private static string TokenHash(string token)=>Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
    /// <summary>
    /// Creates a team on the service from a prepared profile. The first call encrypts the initial
    /// content for this profile alone, stores the draft and a create Pending with a new team id,
    /// then calls the service. A retry with the same address and names reuses the stored draft and
    /// team id, while different values are refused. On success the state is committed and the
    /// context returned.
    /// </summary>
    public async Task<object> CreateTeam(Guid profileId,string address,string name,string memberName,string bootstrap,bool shareLocal)
    {
        address=TeamClient.ValidateAddress(address).AbsoluteUri;Validation.Text(name,128,"Arbeitsbereich",true);Validation.Text(memberName,128,"Mitglied",true);
        if(name.Any(char.IsControl)||memberName.Any(char.IsControl))throw new InvalidDataException("Namen dürfen keine Steuerzeichen enthalten.");
        var work=BeginWork();await mutations.WaitAsync(work.Cancel);
        try
        {
        TeamProfile profile;
        // Joined profiles, and profiles pending another kind of operation, cannot be used.
        lock(gate){Current(work);profile=Json.Clone(Profile(profileId));if(profile.Joined||profile.Pending is not null and not{Kind:"create"})throw new InvalidOperationException("Einen neuen vorbereiteten Zugang wählen.");
        if(profile.Pending!=null&&(profile.Address!=address||profile.Name!=name||profile.MemberName!=memberName))throw new InvalidOperationException("Unbestätigte Einrichtung mit denselben Angaben erneut prüfen.");}
        byte[] cipher;
        if(profile.Pending==null)
        {
            // With shareLocal false the team starts with empty data.
            byte[] plain;lock(gate){Current(work);plain=JsonSerializer.SerializeToUtf8Bytes(SharedPayload.From(shareLocal?store!.Local:new()),Json.Options);}
            try{cipher=await TeamCrypto.Encrypt([profile.Recipient],plain,work.Cancel);}finally{CryptographicOperations.ZeroMemory(plain);}
            profile.Address=address;profile.Name=name;profile.MemberName=memberName;profile.TeamId=Guid.NewGuid();
            // The encrypted create draft is a v3-only pending state.
            profile.Pending=new(){Kind="create"};
            // The draft file is written first and then the store, so a saved create Pending has
            // its ciphertext on disk.
            lock(gate){Current(work);WriteTeamFile(profileId,OutboxSuffix(profile.Pending,"draft"),cipher);var next=Json.Clone(store!);next.Teams[next.Teams.FindIndex(p=>p.Id==profileId)]=profile;SaveStore(next);catalogRevision++;}
        }
        else cipher=ReadTeamFile(profileId,OutboxSuffix(profile.Pending,"draft"),41_000_000);
        using var client=new TeamClient(address);
        // The profile token is sent as its SHA-256, and bootstrap is passed to the service
        // unchanged.
        var remote=await client.Create(new(profile.TeamId,name,profile.MemberId,memberName,profile.Recipient,TokenHash(profile.Token),cipher),bootstrap,work.Cancel);
        var content=await Decode(profile,remote,work);
        lock(gate){Current(work);CommitState(profileId,remote,content,true);return Context();}
        }finally{mutations.Release();}
    }
    public sealed record InvitationCode(string Address,Guid TeamId,Guid InvitationId,string Token);
    /// <summary>
    /// Parses an invitation code, turning malformed JSON into InvalidDataException. The address
    /// must validate, the ids must be non-empty, and the token must be exactly 64 hex digits, the
    /// shape TeamStoreToken produces.
    /// </summary>
    private static InvitationCode ReadInvitationCode(string invitationCode)
    {
        InvitationCode code;
        try{code=Json.Read<InvitationCode>(invitationCode);}
        catch(JsonException){throw new InvalidDataException("Das Einladungsformat ist ungültig.");}
        TeamClient.ValidateAddress(code.Address);
        if(code.TeamId==Guid.Empty||code.InvitationId==Guid.Empty||code.Token is not {Length:64}||!code.Token.All(Uri.IsHexDigit))
            throw new InvalidDataException("Einladung ist unvollständig.");
        return code;
    }
    /// <summary>
    /// Reports where an invitation points without joining. marker is the lower-case hex SHA-256 of
    /// the full code text.
    /// </summary>
    public static object PreviewInvitation(string invitationCode,long requestId)
    {
        var code=ReadInvitationCode(invitationCode);
        return new{requestId,address=TeamClient.ValidateAddress(code.Address).AbsoluteUri,marker=Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(invitationCode)))};
    }
    /// <summary>
    /// Joins with an invitation code. The join is recorded as Pending before the network call, so a
    /// retry must present the same address, team, invitation and token. It then accepts the
    /// invitation with this profile's member id, token hash and recipient, fetches the state and
    /// commits it.
    /// </summary>
    public async Task<object> JoinTeam(Guid profileId,string invitationCode)
    {
        var code=ReadInvitationCode(invitationCode);var work=BeginWork();await mutations.WaitAsync(work.Cancel);
        try
        {
        TeamProfile profile;
        lock(gate){Current(work);profile=Json.Clone(Profile(profileId));
        if(profile.Joined||profile.Pending is not null and not{Kind:"join"})throw new InvalidOperationException("Einen neuen vorbereiteten Zugang wählen.");
        // A pending join can only be resumed with exactly the code that started it.
        if(profile.Pending!=null&&(profile.Address!=code.Address||profile.TeamId!=code.TeamId||profile.Pending.TargetId!=code.InvitationId||profile.Pending.InvitationToken!=code.Token))throw new InvalidOperationException("Unbestätigten Beitritt mit derselben Einladung erneut prüfen.");
        profile.Address=code.Address;profile.TeamId=code.TeamId;profile.Pending=new(){Kind="join",TargetId=code.InvitationId,InvitationToken=code.Token};
        var next=Json.Clone(store!);next.Teams[next.Teams.FindIndex(p=>p.Id==profileId)]=profile;SaveStore(next);catalogRevision++;
        }
        using var client=new TeamClient(code.Address);
        // Only the SHA-256 of the profile token goes into the acceptance request.
        await client.Accept(code.TeamId,code.InvitationId,code.Token,new(profile.MemberId,TokenHash(profile.Token),profile.Recipient),work.Cancel);
        var remote=await client.Get(code.TeamId,profile.Token,work.Cancel);
        var content=await Decode(profile,remote,work);
        lock(gate){Current(work);CommitState(profileId,remote,content,true);return Context();}
        }finally{mutations.Release();}
    }
    /// <summary>
    /// Switches the displayed context. It cancels and replaces workStop and bumps generation before
    /// taking the semaphore, so an operation holding the semaphore sees its work invalidated. null
    /// returns to the local vault. Otherwise the profile must be joined. Offline uses the cached
    /// state without committing it, and online fetches and commits without clearing a pending
    /// entry.
    /// </summary>
    public async Task<object> SelectTeam(Guid? id,bool offline=false)
    {
        workStop.Cancel();
        lock(gate){Require();workStop=new();generation++;editBases.Clear();comparisonSession=null;}
        ContextChanged?.Invoke();
        var work=BeginWork();await mutations.WaitAsync(work.Cancel);
        try {
        if(!id.HasValue){lock(gate){Current(work);selectedTeam=null;data=store!.Local;catalogRevision++;return Snapshot();}}
        TeamProfile profile;lock(gate){Current(work);profile=Json.Clone(Profile(id!.Value));}
        if(!profile.Joined)throw new InvalidOperationException("Einrichtung oder Beitritt zuerst abschließen.");
        TeamState remote;
        // Offline reads team-<id>.cache, which fails if no state was ever committed for this
        // profile.
        if(offline)remote=Cache(profile);
        else try{using var client=new TeamClient(profile.Address);remote=await client.Get(profile.TeamId,profile.Token,work.Cancel);}catch(Exception ex){RecordTeamFailure(profile.Id,work,ex);throw;}
        var content=await Decode(profile,remote,work);
        lock(gate){Current(work);selectedTeam=new(profile.Id,remote,offline?"offline":"online"){OfflineOnly=offline};
        // Offline membership changes remain a pending encrypted outbox entry,
        // not an applied shared snapshot.
        if(!offline)CommitState(profile.Id,remote,content,false);else{content.HostPins=Json.Clone(profile.HostPins);content.Audit=Json.Clone(profile.Audit);content.Settings=Json.Clone(store!.Local.Settings);data=content;catalogRevision++;}return Snapshot();}
        } finally {mutations.Release();}
    }
    /// <summary>
    /// Refreshes the team and clears OfflineOnly, so polling resumes for a team that was first
    /// opened offline.
    /// </summary>
    public async Task<object> RefreshTeam()
    {
        var work=BeginWork();await mutations.WaitAsync(work.Cancel);
        try{await RefreshCore(work);lock(gate){Current(work);if(selectedTeam!=null)selectedTeam.OfflineOnly=false;return Snapshot();}}finally{mutations.Release();}
    }
    /// <summary>
    /// Refreshes the selected team and then throws if the refresh left the profile marked revoked.
    /// Local mode returns at once.
    /// </summary>
    public async Task VerifyTeamAccess()
    {
        // Shared-vault unlock/restore paths must not proceed while a revoked
        // profile could be selected from the local catalog.
        lock(gate){Require();if(selectedTeam==null)return;}
        await RefreshTeam();
        lock(gate){Require();if(selectedTeam!=null&&Profile(selectedTeam.Profile).Revoked)throw new InvalidOperationException("Teamzugang wurde entzogen.");}
    }
    // Reference procedures may inspect the cached team chapter only while the
    // profile still belongs to this verified installation.
    public void DemandReadableTeam()
    {
        // Local mode always passes. Only the stored revoked flag is checked, with no network call.
        lock(gate){Require();if(selectedTeam!=null&&Profile(selectedTeam.Profile).Revoked)throw new InvalidOperationException("Teamzugang wurde entzogen. Lokalen Bestand wählen oder neu beitreten.");}
    }
    // Throttle and coalesce the server HEAD poll instead of refreshing on every click.
    public void PollTeam()
    {
        // Returns at once when locked, when no team is selected, when OfflineOnly is set, within 5
        // 000 ms of the last start, or while another poll is running. Otherwise it reserves the
        // flag and sets the next allowed time.
        lock(gate){if(data==null||selectedTeam==null||selectedTeam.OfflineOnly||Environment.TickCount64<nextTeamRefresh||Interlocked.CompareExchange(ref refreshingTeam,1,0)!=0)return;nextTeamRefresh=Environment.TickCount64+5000;}
        // Runs in the background. All exceptions, including APP_LOCKED from BeginWork, are
        // swallowed, and the flag is always reset.
        _=Task.Run(async()=>{try{
            var work=BeginWork();
            // A user action or validation may own the workspace. A routine
            // network presence check never waits behind it.
            if(!await mutations.WaitAsync(0,work.Cancel))return;
            // RefreshCore records failures on the profile before rethrowing them into the
            // swallowing handler.
            try{await RefreshCore(work);}finally{mutations.Release();}
        }catch(Exception){}finally{Interlocked.Exchange(ref refreshingTeam,0);}});
    }

/// <summary>
/// Runs the given action on Dispose; ExpectEdit uses it to restore the previous expectation.
/// </summary>
private sealed class Scope(Action dispose):IDisposable{public void Dispose()=>dispose();}
}
