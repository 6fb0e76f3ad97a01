/*
 * Wraps an HttpClient for a versioned team service: callers pass an access token and, for changes,
 * the revision they last saw. Every public call goes through Send, which adds bearer and If-Match
 * headers, buffers the reply under a size cap, maps failure codes to German messages and checks
 * that a strong ETag matches the revision in the body. Head and Get additionally verify that the
 * returned id matches and that required collections are present.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Organizer.Team;

public sealed record TeamIdentity(string Recipient, string Identity)
{
    /// <summary>
    /// Prints only Recipient, keeping Identity out of the record's string form.
    /// </summary>
    public override string ToString() => $"TeamIdentity {{ Recipient = {Recipient} }}";
}

/// <summary>Strict, credential-safe Team transport. HTTP is accepted only for loopback test services.</summary>
public sealed class TeamClient : IDisposable
{
    const int MaxResponse = 56000000;
    readonly HttpClient http;

    public Uri Address { get; }

    public TeamClient(string address)
    {
        Address = ValidateAddress(address);
        // No redirects, cookies or proxy; relative request paths resolve against Address, whose
        // path is always "/".
        http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false }) { BaseAddress = Address, Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>
    /// Accepts only an absolute http or https address with path "/" and no user info, query or
    /// fragment; plain http also needs a loopback IP literal, so the host localhost fails because
    /// it doesn't parse as an IP, while [::1] passes after its brackets are trimmed.
    /// </summary>
    public static Uri ValidateAddress(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || uri.AbsolutePath != "/" || (uri.Scheme == "http" && (!IPAddress.TryParse(uri.Host.Trim('[', ']'), out var ip) || !IPAddress.IsLoopback(ip))))
            throw new ArgumentException("Dienstadresse erfordert HTTPS; HTTP ist nur für eine Loopback-IP erlaubt.");
        return uri;
    }

    /// <summary>
    /// Authorized with the bootstrap value, which Send holds to the same 64-hex-digit format as
    /// access tokens.
    /// </summary>
    public Task<TeamState> Create(CreateTeam request, string bootstrap, CancellationToken cancel = default)
        => Send<TeamState>(HttpMethod.Post, "v1/teams", bootstrap, request, null, cancel);

    public async Task<TeamHead> Head(Guid id, string token, CancellationToken cancel = default)
    {
        var head = await Send<TeamHead>(HttpMethod.Get, $"v1/teams/{id:D}/head", token, null, null, cancel);
        // A head for a different id or with null member or invitation lists is reported as 502
        // INVALID_RESPONSE.
        if (head.Id != id || head.Members is null || head.Invitations is null) throw new TeamFailure(502, "INVALID_RESPONSE", "Ungültige Arbeitsbereichsübersicht.");
        return head;
    }

    public async Task<TeamState> Get(Guid id, string token, CancellationToken cancel = default)
    {
        var state = await Send<TeamState>(HttpMethod.Get, $"v1/teams/{id:D}", token, null, null, cancel);
        // Get also rejects revisions below 1 and a null ciphertext.
        if (state.Id != id || state.Revision < 1 || state.Ciphertext is null || state.Members is null || state.Invitations is null) throw new TeamFailure(502, "INVALID_RESPONSE", "Dienst hat einen ungültigen Arbeitsbereich geliefert.");
        return state;
    }

    /// <summary>
    /// revision is sent as If-Match, so the service can turn down a write based on a stale state.
    /// </summary>
    public Task<CommitReceipt> Write(Guid id, string token, long revision, WriteTeam request, CancellationToken cancel = default)
        => Send<CommitReceipt>(HttpMethod.Put, $"v1/teams/{id:D}", token, request, revision, cancel);

    public Task<CommitReceipt> Invite(Guid id, string token, long revision, InviteMember request, CancellationToken cancel = default)
        => Send<CommitReceipt>(HttpMethod.Post, $"v1/teams/{id:D}/invitations", token, request, revision, cancel);

    public Task<CommitReceipt> Accept(Guid id, Guid invitation, string token, AcceptInvitation request, CancellationToken cancel = default)
        => Send<CommitReceipt>(HttpMethod.Post, $"v1/teams/{id:D}/invitations/{invitation:D}/accept", token, request, null, cancel);

    public Task<CommitReceipt> Revoke(Guid id, Guid member, string token, long revision, MembershipChange request, CancellationToken cancel = default)
        => Send<CommitReceipt>(HttpMethod.Post, $"v1/teams/{id:D}/members/{member:D}/revoke", token, request, revision, cancel);

    public Task<CommitReceipt> CancelInvitation(Guid id, Guid invitation, string token, long revision, MembershipChange request, CancellationToken cancel = default)
        => Send<CommitReceipt>(HttpMethod.Post, $"v1/teams/{id:D}/invitations/{invitation:D}/cancel", token, request, revision, cancel);

    async Task<T> Send<T>(HttpMethod method, string path, string token, object? body, long? revision, CancellationToken cancel)
    {
        // The linked 20-second token replaces cancel, so it bounds the whole exchange including
        // reading the body.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        cancel = timeout.Token;
        if (token.Length != 64 || token.Any(x => !Uri.IsHexDigit(x))) throw new ArgumentException("Ungültiger Zugriffsschlüssel.");
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Revision 7 becomes the quoted entity tag "7".
        if (revision is not null) request.Headers.IfMatch.Add(new EntityTagHeaderValue($"\"{revision}\""));
        if (body is not null)
        {
            var encoded = JsonSerializer.SerializeToUtf8Bytes(body, TeamJson.Options);
            request.Content = new ByteArrayContent(encoded);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
        // Content-Length is checked up front and the streamed total again, because the header may
        // be absent.
        if (response.Content.Headers.ContentLength > MaxResponse) throw new TeamFailure(502, "INVALID_RESPONSE", "Dienstantwort ist zu groß.");
        using var buffer = new MemoryStream();
        await using (var stream = await response.Content.ReadAsStreamAsync(cancel))
        {
            var chunk = new byte[64 * 1024];
            for (int read; (read = await stream.ReadAsync(chunk, cancel)) > 0;) { if (buffer.Length + read > MaxResponse) throw new TeamFailure(502, "INVALID_RESPONSE", "Dienstantwort ist zu groß."); buffer.Write(chunk, 0, read); }
        }
        // Failure bodies are parsed as TeamError; a known code is kept alongside the response
        // status, while an unknown or unparseable one becomes SERVICE_ERROR with the generic
        // message.
        if (!response.IsSuccessStatusCode)
        {
            var error = Read<TeamError>(buffer);
            var message = error?.Code switch
            {
                "REVISION_CONFLICT" => "Der Arbeitsbereich wurde geändert. Entwurf behalten und Änderungen vergleichen.",
                "ROLE_REQUIRED" => "Deine Rolle erlaubt diese Änderung nicht.",
                "ACCESS_DENIED" => "Zugang fehlt oder wurde entzogen.",
                "INVITATION_EXPIRED" => "Die Einladung ist abgelaufen.",
                "INVITATION_USED" => "Die Einladung wurde bereits verwendet.",
                "INVITATION_INVALID" => "Die Einladung ist ungültig oder für einen anderen Empfänger bestimmt.",
                "LAST_ADMIN" => "Die letzte Administration kann nicht entfernt werden.",
                "NOT_FOUND" => "Der gemeinsame Arbeitsbereich wurde nicht gefunden.",
                "BUSY" => "Der Teamdienst ist ausgelastet. Später erneut versuchen.",
                "REVISION_REQUIRED" or "INVALID_REQUEST" or "INVALID_REVISION" => "Die Anfrage wurde abgewiesen.",
                _ => "Der Teamdienst konnte die Anfrage nicht ausführen."
            };
            throw new TeamFailure((int)response.StatusCode, error?.Code is { } code && message != "Der Teamdienst konnte die Anfrage nicht ausführen." ? code : "SERVICE_ERROR", message);
        }
        var value = Read<T>(buffer) ?? throw new TeamFailure(502, "INVALID_RESPONSE", "Dienstantwort ist ungültig.");
        // The body's revision must equal a strong ETag: Revision 12 needs ETag "12"; a weak or
        // missing tag fails, and any type other than the three listed yields 0 and always fails.
        var expected = value switch { TeamState x => x.Revision, TeamHead x => x.Revision, CommitReceipt x => x.Revision, _ => 0L };
        if (expected < 1 || response.Headers.ETag is not { IsWeak: false } tag || tag.Tag != $"\"{expected}\"") throw new TeamFailure(502, "INVALID_RESPONSE", "Die Versionsbestätigung des Dienstes ist ungültig.");
        return value;
    }

    static T? Read<T>(MemoryStream buffer)
    {
        // Deserializes only the written part of the buffer without copying; malformed JSON yields
        // default instead of throwing.
        try { return JsonSerializer.Deserialize<T>(buffer.GetBuffer().AsSpan(0, (int)buffer.Length), TeamJson.Options); }
        catch (JsonException) { return default; }
    }

    public void Dispose() => http.Dispose();
}
