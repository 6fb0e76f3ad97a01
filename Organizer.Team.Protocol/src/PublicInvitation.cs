namespace Organizer.Team;

/// <summary>A pending invitation as shown to other members: no token, no token hash.</summary>
public sealed record PublicInvitation(Guid Id, string Name, TeamRole Role, string Recipient, long ExpiresAt);
