namespace Organizer.Team;

/// <summary>A roster member as shown to other members: no wrapped key, never the
/// recipient key bytes (only their fingerprint and the chosen label).</summary>
public sealed record PublicMember(Guid Id, string Name, TeamRole Role, string Recipient);
