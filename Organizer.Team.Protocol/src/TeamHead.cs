namespace Organizer.Team;

/// <summary>Returned for a revision check: the head/roster payload, but no ciphertext.</summary>
public sealed record TeamHead(
    Guid Id,
    string Name,
    long Revision,
    PublicMember[] Members,
    PublicInvitation[] Invitations,
    long ServerTime);
