/*
 * Immutable record pairing a revision number with an already-applied flag.
 */
namespace Organizer.Team;

/// <summary>
/// AlreadyApplied is false unless a caller sets it.
/// </summary>
public sealed record CommitReceipt(long Revision, bool AlreadyApplied = false);
