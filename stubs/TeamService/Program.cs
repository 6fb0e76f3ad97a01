// Stand-in for the team service that TeamClient talks to: the real service runs elsewhere and
// cannot be had here. It keeps its state in memory, uses the messages of Organizer.Team.Protocol and
// TeamJson's rules, answers each success with the strong ETag of the revision in the body and each
// failure with a TeamError. Start: TeamService --urls http://127.0.0.1:PORT --bootstrap <64 hex>.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Organizer.Team;

var app = WebApplication.CreateSlimBuilder(args).Build();
var bootstrap = app.Configuration["bootstrap"] ?? throw new InvalidOperationException("--bootstrap fehlt.");
var teams = new Dictionary<Guid, Team>();

app.Use(async (http, next) =>
{
    try { await next(http); }
    catch (Refusal refusal) { http.Response.StatusCode = refusal.Status; await http.Response.WriteAsJsonAsync(new TeamError(refusal.Code, refusal.Message), TeamJson.Options); }
});

app.MapPost("/v1/teams", async (HttpContext http) =>
{
    var create = await Body<CreateTeam>(http);
    lock (teams)
    {
        if (Token(http) != bootstrap) throw new Refusal(401, "ACCESS_DENIED");
        if (teams.TryGetValue(create.Id, out var existing))
            // Repeating the same create answers the current state.
            return existing.Members.Any(m => m.Id == create.MemberId && m.TokenHash == create.TokenHash) ? Answer(http, existing.Revision, existing.State(true)) : throw new Refusal(409, "TEAM_EXISTS");
        var team = new Team(create.Id, create.Name, create.Ciphertext);
        team.Members.Add(new Member(create.MemberId, create.MemberName, TeamRole.Admin, create.Recipient, create.TokenHash));
        teams[team.Id] = team;
        return Answer(http, team.Revision, team.State(true));
    }
});
app.MapGet("/v1/teams/{id:guid}", (HttpContext http, Guid id) => { lock (teams) { var (team, _) = Caller(http, id); return Answer(http, team.Revision, team.State(true)); } });
app.MapGet("/v1/teams/{id:guid}/head", (HttpContext http, Guid id) =>
{
    lock (teams) { var (team, _) = Caller(http, id); var state = team.State(false); return Answer(http, team.Revision, new TeamHead(state.Id, state.Name, state.Revision, state.Members, state.Invitations, state.ServerTime)); }
});
app.MapPut("/v1/teams/{id:guid}", async (HttpContext http, Guid id) =>
{
    var write = await Body<WriteTeam>(http);
    lock (teams) return Commit(http, id, write.OperationId, write.Ciphertext, TeamRole.Editor, _ => { });
});
app.MapPost("/v1/teams/{id:guid}/invitations", async (HttpContext http, Guid id) =>
{
    var invite = await Body<InviteMember>(http);
    lock (teams) return Commit(http, id, invite.OperationId, invite.Ciphertext, TeamRole.Admin,
        team => team.Invitations.Add(new Invitation { Id = invite.InvitationId, Name = invite.Name, Role = invite.Role, Recipient = invite.Recipient, TokenHash = invite.TokenHash, ExpiresAt = invite.ExpiresAt }));
});
app.MapPost("/v1/teams/{id:guid}/members/{member:guid}/revoke", async (HttpContext http, Guid id, Guid member) =>
{
    var change = await Body<MembershipChange>(http);
    lock (teams) return Commit(http, id, change.OperationId, change.Ciphertext, TeamRole.Admin, team =>
    {
        var target = team.Members.SingleOrDefault(m => m.Id == member) ?? throw new Refusal(404, "NOT_FOUND");
        if (target.Role == TeamRole.Admin && team.Members.Count(m => m.Role == TeamRole.Admin) == 1) throw new Refusal(409, "LAST_ADMIN");
        team.Members.Remove(target);
    });
});
app.MapPost("/v1/teams/{id:guid}/invitations/{invitation:guid}/cancel", async (HttpContext http, Guid id, Guid invitation) =>
{
    var change = await Body<MembershipChange>(http);
    lock (teams) return Commit(http, id, change.OperationId, change.Ciphertext, TeamRole.Admin,
        team => (team.Invitations.SingleOrDefault(i => i.Id == invitation && i.Open) ?? throw new Refusal(404, "NOT_FOUND")).Status = "cancelled");
});
app.MapPost("/v1/teams/{id:guid}/invitations/{invitation:guid}/accept", async (HttpContext http, Guid id, Guid invitation) =>
{
    var accept = await Body<AcceptInvitation>(http);
    lock (teams)
    {
        var team = teams.GetValueOrDefault(id) ?? throw new Refusal(404, "NOT_FOUND");
        var open = team.Invitations.SingleOrDefault(i => i.Id == invitation);
        if (open is null || open.TokenHash != Hash(Token(http)) || open.Recipient != accept.Recipient || open.Status == "cancelled") throw new Refusal(403, "INVITATION_INVALID");
        if (open.Status == "used") throw new Refusal(409, "INVITATION_USED");
        if (open.ExpiresAt <= Now()) throw new Refusal(410, "INVITATION_EXPIRED");
        open.Status = "used";
        team.Members.Add(new Member(accept.MemberId, open.Name, open.Role, open.Recipient, accept.TokenHash));
        team.Revision++;
        return Answer(http, team.Revision, new CommitReceipt(team.Revision));
    }
});
app.Run();

IResult Commit(HttpContext http, Guid id, Guid operation, byte[] ciphertext, TeamRole needed, Action<Team> change)
{
    var (team, member) = Caller(http, id);
    if (member.Role < needed) throw new Refusal(403, "ROLE_REQUIRED");
    // A repeated operation answers its first receipt.
    if (team.Operations.TryGetValue(operation, out var applied)) return Answer(http, applied, new CommitReceipt(applied, true));
    var expected = http.Request.Headers.IfMatch.ToString();
    if (expected.Length == 0) throw new Refusal(428, "REVISION_REQUIRED");
    if (expected != $"\"{team.Revision}\"") throw new Refusal(412, "REVISION_CONFLICT");
    change(team);
    team.Ciphertext = ciphertext;
    team.Operations[operation] = ++team.Revision;
    return Answer(http, team.Revision, new CommitReceipt(team.Revision));
}

(Team, Member) Caller(HttpContext http, Guid id)
{
    var team = teams.GetValueOrDefault(id) ?? throw new Refusal(404, "NOT_FOUND");
    var hash = Hash(Token(http));
    return (team, team.Members.SingleOrDefault(m => m.TokenHash == hash) ?? throw new Refusal(401, "ACCESS_DENIED"));
}

static IResult Answer(HttpContext http, long revision, object body)
{
    http.Response.Headers.ETag = $"\"{revision}\"";
    return Results.Json(body, TeamJson.Options);
}

static async Task<T> Body<T>(HttpContext http)
{
    try { return await JsonSerializer.DeserializeAsync<T>(http.Request.Body, TeamJson.Options) ?? throw new JsonException(); }
    catch (JsonException) { throw new Refusal(400, "INVALID_REQUEST"); }
}

static string Token(HttpContext http) => http.Request.Headers.Authorization.ToString() is { } value && value.StartsWith("Bearer ") ? value[7..] : "";
static string Hash(string token) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

sealed class Refusal(int status, string code) : Exception(code)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

sealed record Member(Guid Id, string Name, TeamRole Role, string Recipient, string TokenHash);

sealed class Invitation
{
    public Guid Id; public string Name = ""; public TeamRole Role; public string Recipient = ""; public string TokenHash = ""; public long ExpiresAt;
    public string Status = "open";
    public bool Open => Status == "open" && ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}

sealed class Team(Guid id, string name, byte[] ciphertext)
{
    public Guid Id { get; } = id;
    public string Name { get; } = name;
    public long Revision { get; set; } = 1;
    public byte[] Ciphertext { get; set; } = ciphertext;
    public List<Member> Members { get; } = [];
    public List<Invitation> Invitations { get; } = [];
    public Dictionary<Guid, long> Operations { get; } = [];

    /// <summary>Only open invitations are shown; the head carries no ciphertext.</summary>
    public TeamState State(bool withCiphertext) => new(Id, Name, Revision, withCiphertext ? Ciphertext : null,
        [.. Members.Select(m => new PublicMember(m.Id, m.Name, m.Role, m.Recipient))],
        [.. Invitations.Where(i => i.Open).Select(i => new PublicInvitation(i.Id, i.Name, i.Role, i.Recipient, i.ExpiresAt))], DateTimeOffset.UtcNow.ToUnixTimeSeconds());
}
