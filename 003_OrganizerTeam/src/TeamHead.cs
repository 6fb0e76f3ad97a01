namespace Organizer.Team;

/// <summary>Returned to a member at <see cref="TeamRole.Inviting"/> exactly: the head/roster payload,
/// but no ciphertext — a member at this level deliberately holds no blob half, so the server
/// does not give them one.</summary>
public sealed record TeamHead(
    Guid Id,
    string Name,
    long Revision,
    PublicMember[] Members,
    PublicInvitation[] Invitations,
    long ServerTime);
