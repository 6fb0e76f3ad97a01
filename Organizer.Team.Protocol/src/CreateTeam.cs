namespace Organizer.Team;

/// <summary>Creates a team and enrolls its first member (always <see cref="TeamRole.Admin"/>) atomically.
/// The client supplies <paramref name="TokenHash"/> = SHA-256 of a token it derived locally — exactly like
/// invitation creation — so the creator can mint and share an invitation immediately, without
/// waiting to learn a token the server generated afterwards. The server never sees the seed and
/// cannot link this token to anything else. <paramref name="Ciphertext"/> is the client's encrypted
/// first document snapshot (<c>AgeCrypto</c>), committed as revision 1.</summary>
public sealed record CreateTeam(
    Guid Id,
    string Name,
    Guid MemberId,
    string MemberName,
    string Recipient,
    string TokenHash,
    byte[] Ciphertext);
