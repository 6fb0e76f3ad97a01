/*
 * Stores, validates and compares team data. TeamProfile is the locally saved team access record,
 * together with its issued invitations and at most one unconfirmed operation (TeamPending); Check
 * enforces format and consistency rules and throws InvalidDataException at the first rule that
 * fails. SharedPayload moves the shared inventory lists between WorkspaceData and a versioned
 * payload, with a Json.Clone call in both directions. TeamComparisonView indexes a merge
 * comparison by key, serves pages of capped previews and full values in chunks that never split a
 * surrogate pair, and collects the user's mine/theirs choice for each conflict.
 */
using System.IO;
using System.Linq;
using Organizer.Team;

namespace Organizer;

public sealed class TeamProfile
{
	public Guid Id { get; set; } = Guid.NewGuid();
	public Guid TeamId { get; set; }
	public Guid MemberId { get; set; } = Guid.NewGuid();
	public string Address { get; set; } = "";
	public string Name { get; set; } = "Vorbereiteter Zugang";
	public string MemberName { get; set; } = "";
	public string Recipient { get; set; } = "";
	public string Identity { get; set; } = "";
	public string Token { get; set; } = "";
	public string CacheHash { get; set; } = "";
	public bool Joined { get; set; }
	public bool Revoked { get; set; }
	public List<HostPin> HostPins { get; set; } = [];
	public List<AuditEntry> Audit { get; set; } = [];
	public List<IssuedInvitation> IssuedInvitations { get; set; } = [];
	public Settings? BackupSettings { get; set; }
	public TeamPending? Pending { get; set; }

	public void Check()
	{
		Validation.Text(Name,128,"Arbeitsbereich",true);Validation.Text(MemberName,128,"Mitglied",false);
		// CacheHash must be either empty or exactly 64 hex characters.
		if(CacheHash is null||(CacheHash.Length is not (0 or 64))||!CacheHash.All(Uri.IsHexDigit))throw new InvalidDataException("Ungültiger Verweis auf die lokale Teamkopie.");
		// Token must be 64 hex characters, Identity 20 to 200 characters with the secret-key
		// prefix, and Recipient exactly 62 characters starting with "age1". The last clause allows
		// two states: not joined with no pending operation, or a non-empty TeamId with an address.
		// A joined profile, or any profile with a pending operation, therefore needs both a team
		// id and an address.
		if(MemberId==Guid.Empty||HostPins is null||Audit is null||IssuedInvitations is null||IssuedInvitations.Count>64||Token is not { Length: 64 }||!Token.All(Uri.IsHexDigit)||Identity is not { Length:>=20 and <=200 }||!Identity.StartsWith("AGE-SECRET-KEY-1",StringComparison.Ordinal)||Recipient is not { Length:62 }||!Recipient.StartsWith("age1",StringComparison.Ordinal)||Address is null||!((!Joined&&Pending is null)||(TeamId!=Guid.Empty&&Address.Length>0)))throw new InvalidDataException("Lokaler Teamzugang ist unvollständig.");
		// An empty address is allowed here only because the previous rule has already tied it to
		// the not-joined, nothing-pending state.
		if(Address.Length>0)TeamClient.ValidateAddress(Address);
		// The invitation count was capped at 64 above; each invitation also needs a non-empty id
		// and a 64-hex token, and no two may share an id.
		if(IssuedInvitations.Any(i=>i.Id==Guid.Empty||i.Token is not { Length: 64 }||!i.Token.All(Uri.IsHexDigit))||IssuedInvitations.Select(i=>i.Id).Distinct().Count()!=IssuedInvitations.Count)throw new InvalidDataException("Lokale Einladungscodes sind ungültig.");
		if(Pending is not null&&(Pending.OperationId==Guid.Empty||Pending.BaseRevision<0||Pending.Kind is not ("create" or "join" or "write" or "invite" or "revoke" or "cancel")))throw new InvalidDataException("Unbestätigter Teamvorgang ist ungültig.");
		// Pins, audit and settings are wrapped in a temporary WorkspaceData so the shared
		// workspace rules validate them; empty Settings stand in when BackupSettings is null.
		Validation.Check(new WorkspaceData{HostPins=HostPins,Audit=Audit,Settings=BackupSettings??new()});
	}
}

public sealed class IssuedInvitation
{
	public Guid Id { get; set; }
	public string Token { get; set; } = "";
}

public sealed class TeamPending
{
	public Guid OperationId { get; set; } = Guid.NewGuid();
	public long BaseRevision { get; set; }
	public string Kind { get; set; } = "write";
	public string InventoryDigest { get; set; } = "";
	public Guid TargetId { get; set; }
	public string Name { get; set; } = "";
	public string Recipient { get; set; } = "";
	public string InvitationToken { get; set; } = "";
	public TeamRole Role { get; set; }
	public long ExpiresAt { get; set; }
	public bool Conflict { get; set; }
}

public sealed class SharedPayload
{
	public int Version { get; set; } = 1;
	public List<Server> Servers { get; set; } = [];
	public List<KeyRecord> Keys { get; set; } = [];
	public List<Credential> Credentials { get; set; } = [];
	public List<Server> Templates { get; set; } = [];
	public Dictionary<string, KeyMaterial> PrivateKeys { get; set; } = [];
	public Dictionary<string, Attachment> Attachments { get; set; } = [];

	public static SharedPayload From(WorkspaceData source)=>Json.Clone(new SharedPayload{Servers=source.Servers,Keys=source.Keys,Credentials=source.Credentials,Templates=source.Templates,PrivateKeys=source.PrivateKeys,Attachments=source.Attachments});
	public WorkspaceData ToData()
	{
		// Only payload format 1 is accepted.
		if(Version!=1)throw new InvalidDataException("Unbekanntes gemeinsames Bestandsformat.");
		var data=new WorkspaceData{Servers=Servers,Keys=Keys,Credentials=Credentials,Templates=Templates,PrivateKeys=PrivateKeys,Attachments=Attachments};
		// Validation runs on the payload's own lists before the Json.Clone call.
		Validation.Check(data);return Json.Clone(data);
	}
}

public sealed class TeamComparisonView
{
	/// <summary>
	/// Same options as Json.Options, but indented; Text uses it for values that are not plain JSON
	/// strings.
	/// </summary>
	private static readonly System.Text.Json.JsonSerializerOptions DisplayJson=new(Json.Options){WriteIndented=true};
	public const int EntryPageSize=24,ConflictPageSize=16,TextPageSize=8192;
	/// <summary>
	/// Character cap for each before/mine/theirs cell in a Page row; longer values are read through
	/// Value.
	/// </summary>
	const int PreviewSize=1600;
	readonly SharedMerge.Comparison comparison;
	readonly Dictionary<string,string> choices=new(StringComparer.Ordinal);
	readonly Dictionary<string,SharedMerge.Entry> entries;
	readonly Dictionary<string,SharedMerge.Conflict> conflicts;

	public sealed record PageResult(int EntryOffset,int EntriesTotal,int ConflictOffset,int ConflictsTotal,object[] Entries,object[] Conflicts);

	public TeamComparisonView(SharedMerge.Comparison comparison)
	{
		this.comparison=comparison;
		entries=comparison.Entries.ToDictionary(e=>e.Key,StringComparer.Ordinal);
		conflicts=comparison.Conflicts.ToDictionary(c=>c.Key,StringComparer.Ordinal);
	}

	public int SelectedCount=>choices.Count;
	/// <summary>
	/// Returns a new dictionary, so callers cannot change the stored choices.
	/// </summary>
	public Dictionary<string,string> Choices()=>new(choices,StringComparer.Ordinal);
	/// <summary>
	/// Missing values show a placeholder, JSON strings show their raw text, and any other node
	/// shows indented JSON.
	/// </summary>
	static string Text(System.Text.Json.Nodes.JsonNode?value)=>value is null?"Nicht vorhanden":value is System.Text.Json.Nodes.JsonValue jsonValue&&jsonValue.TryGetValue<string>(out var text)?text:value.ToJsonString(DisplayJson);
	static (System.Text.Json.Nodes.JsonNode?Value,bool Truncated)Preview(System.Text.Json.Nodes.JsonNode?value)
	{
		var text=Text(value);
		if(text.Length<=PreviewSize)return(value,false);
		// If characters 1599 and 1600 form a surrogate pair, the cut moves to 1599 so the pair
		// stays whole. A 2000-character value therefore yields 1600 or 1599 characters, returned
		// as a string node with Truncated set.
		var length=PreviewSize;if(char.IsHighSurrogate(text[length-1])&&char.IsLowSurrogate(text[length]))length--;
		return(System.Text.Json.Nodes.JsonValue.Create(text[..length]),true);
	}
	static object Row(string key,string collection,string title,System.Text.Json.Nodes.JsonNode?before,System.Text.Json.Nodes.JsonNode?mine,System.Text.Json.Nodes.JsonNode?theirs,bool localChanged=false,bool remoteChanged=false,string field="",bool hidden=false)
	{var b=Preview(before);var m=Preview(mine);var t=Preview(theirs);return new{key,collection,title,localChanged,remoteChanged,field,hidden,before=b.Value,mine=m.Value,theirs=t.Value,valueInfo=new{before=new{truncated=b.Truncated},mine=new{truncated=m.Truncated},theirs=new{truncated=t.Truncated}}};}
	/// <summary>
	/// Offset 0 is always accepted, even when the count is zero, so empty lists and empty texts
	/// still page. Any other offset must be below count: with count 24, offset 23 passes and 24
	/// throws.
	/// </summary>
	static void Offset(int offset,int count){if(offset<0||(offset>0&&offset>=count))throw new InvalidDataException("Ungültige Vergleichsseite.");}
	public PageResult Page(int entryOffset,int conflictOffset)
	{
		Offset(entryOffset,comparison.Entries.Length);Offset(conflictOffset,comparison.Conflicts.Length);
		// Entries carry change flags but no field or hidden marker; conflicts carry field and
		// hidden with both change flags false.
		return new(entryOffset,comparison.Entries.Length,conflictOffset,comparison.Conflicts.Length,
			comparison.Entries.Skip(entryOffset).Take(EntryPageSize).Select(e=>Row(e.Key,e.Collection,e.Title,e.Before,e.Mine,e.Theirs,e.LocalChanged,e.RemoteChanged)).ToArray(),
			comparison.Conflicts.Skip(conflictOffset).Take(ConflictPageSize).Select(c=>Row(c.Key,c.Collection,c.Title,c.Before,c.Mine,c.Theirs,false,false,c.Field,c.Hidden)).ToArray());
	}
	public object Value(string kind,string key,string side,int offset)
	{
		System.Text.Json.Nodes.JsonNode?value;
		// The kind must be "entry" or "conflict" with a known key, and the side must be before,
		// mine or theirs; anything else throws.
		if(kind=="entry"&&entries.TryGetValue(key,out var entry))value=side switch{"before"=>entry.Before,"mine"=>entry.Mine,"theirs"=>entry.Theirs,_=>throw new InvalidDataException("Unbekannte Vergleichsspalte.")};
		else if(kind=="conflict"&&conflicts.TryGetValue(key,out var conflict))value=side switch{"before"=>conflict.Before,"mine"=>conflict.Mine,"theirs"=>conflict.Theirs,_=>throw new InvalidDataException("Unbekannte Vergleichsspalte.")};
		else throw new InvalidDataException("Vergleichswert wurde nicht gefunden.");
		var text=Text(value);Offset(offset,text.Length);
		// If the offset lands on the low half of a surrogate pair, it moves back one so the chunk
		// starts at the pair.
		if(offset>0&&char.IsLowSurrogate(text[offset])&&char.IsHighSurrogate(text[offset-1]))offset--;
		// A chunk holds at most 8192 characters, one fewer if the end would split a pair. For a
		// 20000-character text, offset 0 returns up to 8192 and nextOffset tells the caller where
		// to continue; the last chunk ends at totalLength.
		var end=Math.Min(text.Length,offset+TextPageSize);if(end<text.Length&&char.IsHighSurrogate(text[end-1])&&char.IsLowSurrogate(text[end]))end--;
		return new{kind,key,side,offset,nextOffset=end,totalLength=text.Length,text=text[offset..end]};
	}
	public void Select(Dictionary<string,string> batch)
	{
		// The whole batch is checked before anything is applied: at most 128 pairs, every key must
		// be a known conflict, and every value must be mine or theirs. Later batches overwrite
		// earlier choices for the same key.
		if(batch.Count>128||batch.Any(p=>!conflicts.ContainsKey(p.Key)||p.Value is not ("mine"or"theirs")))throw new InvalidDataException("Ungültige Konfliktauswahl.");
		foreach(var p in batch)choices[p.Key]=p.Value;
	}
}
