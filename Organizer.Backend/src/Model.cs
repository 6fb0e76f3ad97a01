using System.Text.Json.Serialization;

namespace Organizer;

/// <summary>
/// The vault's contents. Defaults pass Validation.Check, so objects created bare by imports stay
/// valid.
/// </summary>
public sealed class WorkspaceData
{
    public int Version { get; set; } = 2;
    public List<Server> Servers { get; set; } = [];
    public List<KeyRecord> Keys { get; set; } = [];
    public List<Credential> Credentials { get; set; } = [];
    public List<Server> Templates { get; set; } = [];
    public Dictionary<string, KeyMaterial> PrivateKeys { get; set; } = [];
    public Dictionary<string, Attachment> Attachments { get; set; } = [];
    public List<HostPin> HostPins { get; set; } = [];
    public List<AuditEntry> Audit { get; set; } = [];
    public Settings Settings { get; set; } = new();
    /// <summary>
    /// Set when a version 1 payload was read and upgraded; not stored.
    /// </summary>
    [JsonIgnore] public bool MigratedFromV1 { get; set; }
}

public sealed class Server
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 22;
    public string User { get; set; } = "";
    public string Protocol { get; set; } = "SSH";
    public string Project { get; set; } = "Allgemein";
    public string Environment { get; set; } = "";
    public string Os { get; set; } = "";
    public string Role { get; set; } = "";
    public string Purpose { get; set; } = "";
    public string Owner { get; set; } = "";
    public string Network { get; set; } = "";
    public List<string> Services { get; set; } = [];
    public string KeyId { get; set; } = "";
    public VncProfile? Vnc { get; set; }
    public List<Note> Notes { get; set; } = [];
    public List<Repository> Repositories { get; set; } = [];
    public List<Reminder> Reminders { get; set; } = [];
    public List<HistoryEntry> History { get; set; } = [];
    public bool Favorite { get; set; }
    public bool Archived { get; set; }
    public string Evidence { get; set; } = "";
    public string Source { get; set; } = "";
}

/// <summary>
/// Transport "direct" connects to the server; "ssh" tunnels through the gateway, or through the
/// server itself when GatewayId is empty.
/// </summary>
public sealed class VncProfile
{
    public string Transport { get; set; } = "direct";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 5900;
    public string GatewayId { get; set; } = "";
    public string CredentialId { get; set; } = "";
}

public sealed class Note
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public string Date { get; set; } = "";
    public bool Archived { get; set; }
    public string Source { get; set; } = "";
    public List<AttachmentRef> Attachments { get; set; } = [];
}

public sealed record AttachmentRef(string Id, string Name, int Size);
public sealed record Attachment(string Name, byte[] Content);

public sealed class Repository
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Remote { get; set; } = "";
    public string Path { get; set; } = "";
    public string Branch { get; set; } = "";
    public string KeyId { get; set; } = "";
}

public sealed class Reminder
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    public string Owner { get; set; } = "";
    public string Kind { get; set; } = "maintenance";
    public string Due { get; set; } = "";
    public int RepeatDays { get; set; }
    public bool Done { get; set; }
}

public sealed record HistoryEntry(string Text, string Date);

public sealed class KeyRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public string Type { get; set; } = "";
    public string Purpose { get; set; } = "";
    public bool Archived { get; set; }
}

public sealed record KeyMaterial(string Pem, string Passphrase);

public sealed class Credential
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "password";
    public string ServerId { get; set; } = "";
    public string RepositoryId { get; set; } = "";
    public string Username { get; set; } = "";
    public string Url { get; set; } = "";
    public string Secret { get; set; } = "";
}

public sealed record HostPin(string Host, int Port, string Fingerprint, long ConfirmedAt);
