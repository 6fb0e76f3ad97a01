/*
 * Defines the locally stored workspace: local data plus up to 16 team access profiles, each with
 * keys, a token, invitations and an optional unconfirmed team operation, along with the payload
 * shape shared with a team. The Check methods throw InvalidDataException for a store or profile
 * that breaks the format rules. WorkspaceStore.Check runs Validation.Check on the local data and
 * then each profile's Check in turn. SharedPayload converts between workspace data and the shared
 * subset.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Renci.SshNet;
using Organizer.Team;

namespace Organizer;

public sealed class WorkspaceStore
{
    /// <summary>
    /// JsonIgnore keeps the serializer from writing or reading this flag, so it exists only in
    /// memory.
    /// </summary>
    [JsonIgnore] public bool NativeV3 { get; set; }
    public int Version { get; set; } = 3;
    public WorkspaceData Local { get; set; } = new();
    public List<TeamProfile> Teams { get; set; } = [];
    public void Check()
    {
        // Teams must be non-null with non-empty Ids, and the Distinct count equals Teams.Count
        // only when no Id repeats.
        if (Version != 3 || Local is null || Teams is null || Teams.Count > 16 || Teams.Any(t => t is null || t.Id == Guid.Empty) || Teams.Select(t => t.Id).Distinct().Count() != Teams.Count)
            throw new InvalidDataException("Unbekannter oder unvollständiger lokaler Arbeitsbereichsspeicher.");
        Validation.Check(Local);
        foreach (TeamProfile team in Teams) team.Check();
    }
}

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
    public bool Joined { get; set; }
    public bool Revoked { get; set; }
    public List<HostPin> HostPins { get; set; } = [];
    public List<AuditEntry> Audit { get; set; } = [];
    public List<IssuedInvitation> IssuedInvitations { get; set; } = [];
    public TeamPending? Pending { get; set; }
    public void Check()
    {
        Validation.Text(Name, 128, "Arbeitsbereich", true); Validation.Text(MemberName, 128, "Mitglied", false);
        // Token must be 64 hex chars, Identity 20 to 200 chars with the secret-key prefix, and
        // Recipient exactly 62 chars with the age1 prefix. Address is null-checked before the last
        // clause, which reads Address.Length. That clause allows either a profile that is not
        // joined and has no pending operation, or one with a TeamId and a non-empty Address; a
        // joined profile with an empty Address fails.
        if (MemberId == Guid.Empty || Token is not { Length: 64 } || !Token.All(Uri.IsHexDigit) || Identity is not { Length: >= 20 and <= 200 }
            || !Identity.StartsWith("AGE-SECRET-KEY-1", StringComparison.Ordinal) || Recipient is not { Length: 62 } || !Recipient.StartsWith("age1", StringComparison.Ordinal)
            || HostPins is null || Audit is null || IssuedInvitations is null || IssuedInvitations.Count > 64 || Address is null
            || !(!Joined && Pending is null || TeamId != Guid.Empty && Address.Length > 0))
            throw new InvalidDataException("Lokaler Teamzugang ist unvollständig.");
        if (Address.Length > 0) TeamClient.ValidateAddress(Address);
        if (IssuedInvitations.Any(i => i.Id == Guid.Empty || i.Token is not { Length: 64 } || !i.Token.All(Uri.IsHexDigit))
            || IssuedInvitations.Select(i => i.Id).Distinct().Count() != IssuedInvitations.Count)
            throw new InvalidDataException("Lokale Einladungscodes sind ungültig.");
        // Kind must be one of the six listed operations; a BaseRevision of 0 is allowed.
        if (Pending is { } p && (p.OperationId == Guid.Empty || p.BaseRevision < 0 || p.Kind is not ("create" or "join" or "write" or "invite" or "revoke" or "cancel")))
            throw new InvalidDataException("Unbestätigter Teamvorgang ist ungültig.");
        // Host pins and audit entries are validated by placing them in a temporary WorkspaceData,
        // so the same rules as for local data apply.
        Validation.Check(new WorkspaceData { HostPins = HostPins, Audit = Audit });
    }
}

/// <summary>
/// Invitation codes issued from this profile; Check caps them at 64, with unique non-empty Ids and
/// 64-hex-char tokens.
/// </summary>
public sealed class IssuedInvitation { public Guid Id { get; set; } public string Token { get; set; } = ""; }

/// <summary>
/// Describes a team operation not yet confirmed; TeamProfile.Check validates its OperationId,
/// BaseRevision and Kind.
/// </summary>
public sealed class TeamPending
{
    public Guid OperationId { get; set; } = Guid.NewGuid();
    public string Kind { get; set; } = "write";
    public long BaseRevision { get; set; }
    public Guid TargetId { get; set; }
    public string Name { get; set; } = "";
    public string Recipient { get; set; } = "";
    public TeamRole Role { get; set; }
    public string InvitationToken { get; set; } = "";
    public long ExpiresAt { get; set; }
    public bool Conflict { get; set; }
}

public sealed class SharedPayload
{
    /// <summary>
    /// ToData accepts only version 1.
    /// </summary>
    public int Version { get; set; } = 1;
    public List<Server> Servers { get; set; } = [];
    public List<KeyRecord> Keys { get; set; } = [];
    public List<Credential> Credentials { get; set; } = [];
    public List<Server> Templates { get; set; } = [];
    public Dictionary<string, KeyMaterial> PrivateKeys { get; set; } = [];
    public Dictionary<string, Attachment> Attachments { get; set; } = [];
    /// <summary>
    /// Copies only servers, keys, credentials, templates, private keys and attachments, so host
    /// pins and audit stay out of the shared payload; the result is the object Json.Clone returns.
    /// </summary>
    public static SharedPayload From(WorkspaceData source) => Json.Clone<SharedPayload>(new SharedPayload
    { Servers = source.Servers, Keys = source.Keys, Credentials = source.Credentials, Templates = source.Templates,
      PrivateKeys = source.PrivateKeys, Attachments = source.Attachments });
    public WorkspaceData ToData()
    {
        // The version is checked first, and the assembled data must then pass Validation.Check
        // before the clone is returned, so an invalid payload throws instead of reaching the
        // caller.
        if (Version != 1) throw new InvalidDataException("Unbekanntes gemeinsames Bestandsformat.");
        var data = new WorkspaceData { Servers = Servers, Keys = Keys, Credentials = Credentials, Templates = Templates, PrivateKeys = PrivateKeys, Attachments = Attachments };
        Validation.Check(data);
        return Json.Clone(data);
    }
}
