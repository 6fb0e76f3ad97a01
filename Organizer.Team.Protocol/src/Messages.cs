/*
 * Declares the team protocol's message records, the JSON options they are read and written with,
 * an exception carrying a status and error code, and the role enum. Clone deep-copies any value
 * through those options.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Organizer.Team;

public sealed record TeamError(string Code, string Message);
public sealed record WriteTeam(Guid OperationId, byte[] Ciphertext);
public sealed record InviteMember(Guid OperationId, Guid InvitationId, string Name, TeamRole Role, string Recipient, string TokenHash, long ExpiresAt, byte[] Ciphertext);
public sealed record AcceptInvitation(Guid MemberId, string TokenHash, string Recipient);
public sealed record MembershipChange(Guid OperationId, byte[] Ciphertext);

public static class TeamJson
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive names; unknown properties or nesting beyond 32
    /// levels throw, and false makes roles accept only names like "editor", not numbers.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 32,
        Converters = { new JsonStringEnumConverter<TeamRole>(JsonNamingPolicy.CamelCase, false) }
    };
    /// <summary>
    /// Round-trips through JSON, so the copy shares no references; a null input returns null
    /// despite the operator.
    /// </summary>
    public static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, Options), Options)!;
}

public sealed class TeamFailure : Exception
{
    public TeamFailure(int status, string code, string message) : base(message) { Status = status; Code = code; }
    public int Status { get; }
    public string Code { get; }
}

public enum TeamRole
{
    Reader = 0,
    Editor = 1,
    Admin = 2
}
