/*
 * Imports server metadata and public SSH keys in two steps. Preview merges a batch into a deep
 * copy of the workspace data and validates the result. It then stores a plan under a random id,
 * bound to the grant, its generation, a five-minute deadline and a SHA-256 revision of the current
 * servers and keys. Take hands out that plan once to the grant that made it. Apply runs the same
 * Merge on the live data inside the workspace.Change callback, but only if the grant is still
 * authorized and neither the generation nor the revision has moved, and then writes an audit
 * entry.
 */
namespace Organizer;

public sealed class CatalogBatch
{
    public List<CatalogServer> Servers { get; set; } = new();
    public List<CatalogKey> Keys { get; set; } = new();
}

public sealed class CatalogKey
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string PublicKey { get; set; } = "";
}

public sealed class CatalogServer
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int? Port { get; set; }
    public string? User { get; set; }
    public string? Protocol { get; set; }
    public string? Project { get; set; }
    public string? Environment { get; set; }
    public string? Os { get; set; }
    public string? Role { get; set; }
    public string? Purpose { get; set; }
    public string? Owner { get; set; }
    public string? Network { get; set; }
    public string? KeyId { get; set; }
    public List<string>? Services { get; set; }
    public List<CatalogNote> Notes { get; set; } = new();
}

public sealed class CatalogNote
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>
    /// Used when the imported JSON gives no source for a note.
    /// </summary>
    public string Source { get; set; } = "MCP-Bestandsimport";
}

/// <summary>
/// Expires is a deadline on the Environment.TickCount64 millisecond clock, and Display is the
/// indented JSON change list shown by Preview.
/// </summary>
public sealed record CatalogPlan(string GrantId,int Generation,long Expires,string Revision,CatalogBatch Batch,
    string Display);

/// <summary>Validated preview-then-commit catalog import for server metadata and public keys.</summary>
public sealed class CatalogImport
{
    /// <summary>
    /// Pending previews keyed by a 32-character hex GUID; Preview refuses a new one while 20
    /// unexpired previews are stored.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string,CatalogPlan> previews = new();
    private Workspace workspace;
    public CatalogImport(Workspace workspace) => this.workspace = workspace;
    public void Clear() => previews.Clear();
    /// <summary>
    /// Drops every pending preview of one grant; removing entries while enumerating a
    /// ConcurrentDictionary does not throw.
    /// </summary>
    public void Revoke(string grantId)
    {
        foreach(var p in previews.Where(p=>p.Value.GrantId==grantId))
            previews.TryRemove(p.Key,out _);
    }

    /// <summary>
    /// The hash covers only servers and keys, so audit entries or other workspace data do not
    /// invalidate a preview, while any difference in their serialized form does.
    /// </summary>
    public static string Revision(WorkspaceData d) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(Json.Write(new{d.Servers,d.Keys}))));

    /// <summary>
    /// The comparable view of a server, used by Get and for the before/after values that Merge
    /// reports.
    /// </summary>
    public static object Metadata(Server s) => new{s.Id,s.Name,s.Host,s.Port,s.User,s.Protocol,s.Project,
        s.Environment,s.Os,s.Role,s.Purpose,s.Owner,s.Network,s.KeyId,s.Services,s.Archived,s.Evidence,s.Source,
        Notes=s.Notes.Select(n=>new{n.Id,n.Title,n.Text,n.Source,n.Archived})};

    /// <summary>
    /// The same offset pages servers and keys independently: offset 100 returns items 100 to 199 of
    /// each list, and next is offset+100 even past the end.
    /// </summary>
    public object List(int offset)
    {
        if(offset<0) throw new InvalidDataException("Ungültiger Seitenbeginn.");
        return this.workspace.Read(d=>new{
            Servers=d.Servers.Skip(offset).Take(100)
                .Select(s=>new{s.Id,s.Name,s.Host,s.Port,s.User,s.Protocol,s.Project,s.KeyId,s.Archived}),
            Keys=d.Keys.Skip(offset).Take(100).Select(k=>new{k.Id,k.Name,k.Fingerprint,k.Type,k.Archived}),
            ServerCount=d.Servers.Count,KeyCount=d.Keys.Count,next=offset+100});
    }

    /// <summary>
    /// SingleOrDefault also throws if two servers share the id.
    /// </summary>
    public object Get(string id) => this.workspace.Read(d=>Metadata(d.Servers.SingleOrDefault(s=>s.Id==id)
        ?? throw new InvalidDataException("Server wurde nicht gefunden.")));

    public object Preview(GrantRecord grant,System.Text.Json.JsonElement args)
    {
        var rawBatch=args.GetProperty("batch");
        // Size is checked on the raw UTF-8 JSON before it is deserialized.
        if(System.Text.Encoding.UTF8.GetByteCount(rawBatch.GetRawText())>60_000)
            throw new InvalidDataException("Import höchstens 60 KB; Bestand in kleinere Pakete aufteilen.");
        var batch=Json.Read<CatalogBatch>(rawBatch.GetRawText());
        // Expired previews are pruned first so that they do not count toward the limit of 20.
        foreach(var p in previews.Where(p=>p.Value.Expires<=Environment.TickCount64))
            previews.TryRemove(p.Key,out _);
        if(previews.Count>=20) throw new InvalidOperationException("Zu viele Importvorschauen.");
        // Merge mutates its argument, so it works on a JSON deep copy and the live data stays
        // untouched; before is kept for the revision hash.
        var before=this.workspace.Clone();
        var candidate=Json.Clone(before);
        var display=Merge(candidate,batch);
        // A batch that merges but leaves the whole data set invalid is rejected here, before any
        // plan is stored.
        Validation.Check(candidate);
        var preview=System.Text.Json.JsonSerializer.Serialize(display,new System.Text.Json.JsonSerializerOptions(Json.Options){WriteIndented=true});
        if(System.Text.Encoding.UTF8.GetByteCount(preview)>80_000) throw new InvalidDataException("Vorschau zu groß; weniger Server oder Notizen auf einmal importieren.");
        string id=Guid.NewGuid().ToString("N");
        // The batch is stored instead of the merged copy, so Apply merges again against the data
        // current at commit time; 300_000 ms matches the 300 seconds returned to the caller.
        previews[id]=new CatalogPlan(grant.Id,grant.Generation,
            Environment.TickCount64+300_000,Revision(before),batch,preview);
        return new{previewId=id,expires=300,changes=display};
    }

    public CatalogPlan Take(GrantRecord grant,string id)
    {
        // Ownership is checked before removing, so a different grant cannot consume someone else's
        // preview.
        if(!previews.TryGetValue(id,out var p) || p.GrantId!=grant.Id) throw new InvalidOperationException("Importvorschau gehört nicht zu dieser Freigabe.");
        // TryRemove makes each plan single-use: a second Take with the same id fails, and a plan
        // whose generation or deadline is off is consumed anyway.
        if(!this.previews.TryRemove(id,out p) || p.Generation != grant.Generation || p.Expires <= Environment.TickCount64)
            throw new InvalidOperationException("Importvorschau ist abgelaufen oder bereits verwendet.");
        return p;
    }
    public object Apply(CatalogPlan plan,Func<bool> authorized)
    {
        return this.workspace.Change(d=>{
            // Authorization is checked again inside the change, so a revocation between Take and
            // Apply is still caught.
            if(!authorized()||this.workspace.Generation!=plan.Generation) throw new InvalidOperationException("Freigabe wurde widerrufen.");
            // Recomputed on the live data; any edit to servers or keys since the preview forces a
            // new preview.
            if(Revision(d)!=plan.Revision) throw new InvalidOperationException("Bestand wurde geändert. Neue Importvorschau erforderlich.");
            var result=Merge(d,plan.Batch);
            // The audit stores a SHA-256 hash of the shown preview text, not the text itself.
            d.Audit.Add(new AuditEntry(DateTimeOffset.UtcNow.ToUnixTimeSeconds(),"","MCP-Bestandsimport","catalog_apply_import","completed",Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(plan.Display)))));
            // Keeps the newest 20,000 entries by dropping the oldest from the front.
            if(d.Audit.Count>20_000) d.Audit.RemoveRange(0,d.Audit.Count-20_000);
            return new{ok=true,changes=result};
        });
    }
    private static object Merge(WorkspaceData d,CatalogBatch batch)
    {
        // Rejects blank ids, ids over 100 characters and ids that differ only in case, such as
        // "a1" and "A1".
        static void Unique(IEnumerable<string> ids)
        {
            var list=ids.ToList();
            if(list.Any(string.IsNullOrWhiteSpace)||list.Any(i=>i.Length>100)
                ||list.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=list.Count)
                throw new InvalidDataException("Eindeutige, stabile IDs sind für Importdaten erforderlich.");
        }
        if(batch.Servers==null||batch.Keys==null||batch.Servers.Count>100||batch.Keys.Count>100)
            throw new InvalidDataException("Höchstens 100 Server und 100 öffentliche Schlüssel pro Import.");
        Unique(batch.Keys.Select(k=>k.Id));Unique(batch.Servers.Select(s=>s.Id));
        var keyMap=new Dictionary<string,string>();
        var changes=new List<object>();
        foreach(var k in batch.Keys)
        {
            Validation.Text(k.Name,200,"Schlüsselname",true);
            Validation.Text(k.PublicKey,32768,"Öffentlicher Schlüssel",true);
            // Only the prefix is checked here; Keys.Public derives the stored key and fingerprint
            // from the text.
            if(!(k.PublicKey.StartsWith("ssh-",StringComparison.Ordinal)||k.PublicKey.StartsWith("ecdsa-",StringComparison.Ordinal)))
                throw new InvalidDataException("Nur öffentliche SSH-Schlüssel sind für den MCP-Import erlaubt.");
            var derived=Keys.Public(k.PublicKey,k.Name);
            var byId=d.Keys.SingleOrDefault(x=>x.Id==k.Id);
            var duplicates=d.Keys.Where(x=>x.Fingerprint==derived.Fingerprint).ToList();
            // A key matches by id or by fingerprint; an id whose stored fingerprint differs, or a
            // fingerprint stored twice, is rejected.
            if(duplicates.Count>1||(byId!=null && byId.Fingerprint!=derived.Fingerprint))
                throw new InvalidDataException("Schlüssel-ID oder Fingerprint ist mehrdeutig.");
            // A key that already exists is reused unchanged: its name is not updated and nothing
            // is reported for it.
            var existing=byId??duplicates.SingleOrDefault();
            if(existing?.Archived==true) throw new InvalidDataException("Archivierten Schlüssel zuerst in der App prüfen.");
            if(existing==null)
            {
                derived.Id=k.Id;
                d.Keys.Add(derived);
                existing=derived;
                changes.Add(new{action="add",key=new{existing.Id,existing.Name,existing.Fingerprint}});
            }
            // Maps batch ids to stored ids: batch key "k1" whose fingerprint matches stored key
            // "abc" maps k1 to abc, so servers naming k1 get abc.
            keyMap[k.Id]=existing.Id;
        }
        var applied=new List<object>();
        var touched=new HashSet<string>();
        foreach(var input in batch.Servers)
        {
            Validation.Text(input.Name,100,"Servername",true);Validation.Text(input.Host,255,"Adresse",true);
            if(input.Notes==null||input.Notes.Count>100) throw new InvalidDataException("Höchstens 100 Notizen pro Server.");
            Unique(input.Notes.Select(n=>n.Id));
            // A server matches by id, by case-insensitive name, or by the same host, port, user
            // and protocol, with 22, "" and "SSH" filling in omitted input values.
            var duplicates=d.Servers.Where(s=>s.Id==input.Id||s.Name.Equals(input.Name,StringComparison.OrdinalIgnoreCase)
                    ||(s.Host.Equals(input.Host,StringComparison.OrdinalIgnoreCase)&&s.Port==(input.Port??22)
                    &&s.User==(input.User??"")&&s.Protocol==(input.Protocol??"SSH"))).ToList();
            if(duplicates.Count>1) throw new InvalidDataException("Serverzuordnung mehrdeutig: "+input.Name);
            var existing=duplicates.SingleOrDefault();
            if(existing?.Archived==true) throw new InvalidDataException("Archivierten Server zuerst in der App prüfen: "+input.Name);
            bool create=existing==null;
            existing??=new Server{Id=input.Id};
            // Stops two batch entries from resolving to the same server; a new server is tracked
            // by its input id.
            if(!touched.Add(existing.Id)) throw new InvalidDataException("Mehrere Importeinträge betreffen denselben Server.");
            // Cloned so that the old view is not affected by the assignments below.
            var oldView=Metadata(Json.Clone(existing));
            existing.Name=input.Name;existing.Host=input.Host;
            // Null input fields keep the stored values; non-null values, including empty strings,
            // overwrite them.
            if(input.Port is int port)existing.Port=port;
            if(input.User is string user)existing.User=user;
            if(input.Protocol is string protocol)existing.Protocol=protocol;
            if(input.Project is string project)existing.Project=project;
            if(input.Environment is string environment)existing.Environment=environment;
            if(input.Os is string os)existing.Os=os;
            if(input.Role is string role)existing.Role=role;
            if(input.Purpose is string purpose)existing.Purpose=purpose;
            if(input.Owner is string owner)existing.Owner=owner;
            if(input.Network is string network)existing.Network=network;
            if(input.Services is{} service)
            {
                if(service.Count>200) throw new InvalidDataException("Höchstens 200 Dienste pro Server.");
                foreach(var s in service)Validation.Text(s,500,"Dienst",true);
                // Services are merged rather than replaced, and case-insensitive de-duplication
                // keeps the first spelling.
                existing.Services=existing.Services.Concat(service).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
            if(input.KeyId is string key)
            {
                // An empty KeyId is refused, while a null KeyId leaves the assignment as it is.
                if(key.Length==0) throw new InvalidDataException("Schlüsselzuordnungen werden per Import nicht gelöscht.");
                // Ids not in the batch pass through unchanged.
                existing.KeyId=keyMap.GetValueOrDefault(key,key);
            }
            foreach(var note in input.Notes)
            {
                Validation.Text(note.Title,200,"Notiztitel",true);
                Validation.Text(note.Text,50_000,"Notiz",false);Validation.Text(note.Source,500,"Notizquelle",true);
                // Notes are matched by id within this server only.
                var existingNote=existing.Notes.SingleOrDefault(n=>n.Id==note.Id);
                if(existingNote?.Archived==true) throw new InvalidDataException("Archivierte Notiz zuerst in der App prüfen.");
                if(existingNote==null)
                {
                    existingNote=new Note{Id=note.Id};
                    existing.Notes.Add(existingNote);
                }
                // The date changes only when title, text or source actually differ.
                if(!(existingNote.Title==note.Title&&existingNote.Text==note.Text&&existingNote.Source==note.Source))
                {
                    existingNote.Title=note.Title;existingNote.Text=note.Text;existingNote.Source=note.Source;
                    existingNote.Date=DateTime.Today.ToString("yyyy-MM-dd");
                }
            }
            // New servers are marked as suggested and point to their notes as evidence.
            if(create){existing.Evidence="suggested";existing.Source="MCP-Bestandsimport; technische Nachweise siehe Notizen";}
            var newView=Metadata(existing);
            // A history entry and a reported change are added only for new servers or when the
            // serialized view changed.
            if(create||Json.Write(oldView)!=Json.Write(newView))
            {
                existing.History.Add(new HistoryEntry("MCP-Bestandsimport: Metadaten und Dokumentation übernommen",DateTime.Today.ToString("yyyy-MM-dd")));
                applied.Add(new{action=create?"add":"update",
                    before=create?null:(object)oldView,after=newView});
            }
            // A new server is appended only after all of its fields and notes have passed
            // validation.
            if(create)d.Servers.Add(existing);
        }
        return new{keys=changes,servers=applied};
    }
}
