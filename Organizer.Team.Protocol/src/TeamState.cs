namespace Organizer.Team;

/// <summary>Returned to any member: the encrypted blob plus the non-secret head/roster/invitation
/// metadata.</summary>
public sealed record TeamState(
    Guid Id,
    string Name,
    long Revision,
    byte[]? Ciphertext,
    PublicMember[] Members,
    PublicInvitation[] Invitations,
    long ServerTime);
