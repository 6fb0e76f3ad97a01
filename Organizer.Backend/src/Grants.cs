/*
 * Immutable data records for grants and pending approvals; an approval's completion source carries
 * its yes-or-no decision.
 */
namespace Organizer;
public sealed record GrantRecord(string Id, string ServerId, string Label, string[] Scopes, long Expires, string Token, int Generation, string Profile);
public sealed record Approval(string Id, string ServerId, string Label, string Command, long Expires, TaskCompletionSource<bool> Decision, string Kind = "command");
