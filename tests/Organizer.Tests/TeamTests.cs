/*
 * Runs the team stub service for the team-sharing tests and drives two or more Backend instances,
 * named Alice, Bob and others, against it. TeamService starts the service executable with a random
 * bootstrap secret and exposes it only through a loopback relay. The relay's Offline flag refuses
 * new connections, so a test can simulate an outage while the service keeps its state. Create and
 * Joined build teams through team-prepare, team-create, team-invite and team-join. The tests then
 * cover sharing, edit leases and revisions, polling, offline copies, revocation, retrying and
 * discarding pending changes, conflict resolution and refusals.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Organizer.Tests;

/// <summary>
/// The team service stand-in on 127.0.0.1, reached through a relay that can be cut to take the
/// service offline without losing its state.
/// </summary>
public sealed class TeamService : IDisposable
{
    /// <summary>
    /// Holds 32 random bytes as 64 lowercase hex characters; it goes to the service on its command
    /// line and is sent again with every team-create.
    /// </summary>
    public readonly string Bootstrap = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    /// <summary>
    /// Points at the relay's port, not the service's, so every client request passes the Offline
    /// check.
    /// </summary>
    public readonly string Address;
    /// <summary>
    /// Marked volatile because the relay loop reads it on another thread while tests set and clear
    /// it.
    /// </summary>
    public volatile bool Offline;
    readonly Process process;
    /// <summary>
    /// Port 0 lets the OS pick the relay port, which is read back after Start.
    /// </summary>
    readonly TcpListener relay = new(IPAddress.Loopback, 0);

    public TeamService()
    {
        // The service's own port; only the relay and the startup probe connect to it directly.
        var port = Peers.FreePort();
        // The service runs from its own build output, beside this one.
        var executable = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "Organizer.Tests"), Path.Combine("stubs", "TeamService")), "TeamService");
        process = Process.Start(new ProcessStartInfo(executable, ["--urls", $"http://127.0.0.1:{port}", "--bootstrap", Bootstrap]) { RedirectStandardOutput = true, UseShellExecute = false })!;
        // Drains standard output in the background so the service cannot block on a full pipe.
        _ = process.StandardOutput.ReadToEndAsync();
        relay.Start();
        Address = $"http://127.0.0.1:{((IPEndPoint)relay.LocalEndpoint).Port}/";
        // Runs the accept loop for the fixture's lifetime; stopping the listener in Dispose makes
        // the pending accept throw, which ends the loop.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await relay.AcceptTcpClientAsync();
                // While Offline is set, each new client is closed straight away, so its request
                // fails as in an outage; connections accepted earlier keep running.
                if (Offline) { client.Client.Close(0); continue; }
                _ = Task.Run(async () =>
                {
                    using var _ = client;
                    using var upstream = new TcpClient();
                    await upstream.ConnectAsync(IPAddress.Loopback, port);
                    // Copies in both directions and stops as soon as either direction ends, then
                    // disposes both sockets, which closes the other side too.
                    await Task.WhenAny(client.GetStream().CopyToAsync(upstream.GetStream()), upstream.GetStream().CopyToAsync(client.GetStream()));
                });
            }
        });
        // Holds up construction until the service port accepts connections, trying up to 100 times
        // at 100 ms.
        for (var i = 0; i < 100; i++)
        {
            try { using var probe = new TcpClient(); probe.Connect(IPAddress.Loopback, port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Stops the relay first, cutting client traffic before the service process is killed.
    /// </summary>
    public void Dispose() { relay.Stop(); process.Kill(); process.Dispose(); }
}

/// <summary>
/// xUnit creates one TeamService for this class, so teams from all its tests live on the same
/// service.
/// </summary>
public class TeamTests(TeamService service) : IClassFixture<TeamService>
{
    /// <summary>
    /// Prepares a new team profile in the backend and returns its id.
    /// </summary>
    static async Task<string> Prepare(Backend backend) => (await backend.Call("team-prepare")).GetProperty("id").GetString()!;

    async Task<string> Create(Backend backend, object? extra = null, string name = "Ops")
    {
        var profile = await Prepare(backend);
        // Sends the relay address, the team name, Alice as member name and the bootstrap secret;
        // extra fields such as shareLocal and confirmed are added through Backend.With.
        await backend.Call("team-create", Backend.With(extra, new { profileId = profile, address = service.Address, name, memberName = "Alice", bootstrap = service.Bootstrap }));
        return profile;
    }

    /// <summary>
    /// Lists server names in snapshot order, for compact array comparisons.
    /// </summary>
    static string[] Names(JsonElement snapshot) => snapshot.GetProperty("servers").EnumerateArray().Select(s => s.GetProperty("name").GetString()!).ToArray();

    /// <summary>Alice's team with Bob joined in the given role; both have it selected.</summary>
    async Task<(Backend Alice, Backend Bob, string AliceProfile, string BobProfile)> Joined(string role = "editor", object? create = null)
    {
        var alice = new Backend();
        var bob = new Backend();
        // Only when create options are given does Alice first get a local server web1, for
        // shareLocal to bring into the team.
        if (create is not null) await alice.AddServer("web1");
        var aliceProfile = await Create(alice, create);
        await alice.Call("team-select", new { id = aliceProfile });
        var bobProfile = (await bob.Call("team-prepare")).GetProperty("id").GetString()!;
        // Bob's freshly prepared profile is the first in his context; Alice addresses the
        // invitation to its recipient.
        var recipient = (await bob.Call("snapshot")).GetProperty("context").GetProperty("profiles")[0].GetProperty("recipient").GetString();
        await alice.Shared("team-invite", new { name = "Bob", recipient, role, hours = 24, confirmed = true });
        var invitation = (await alice.Context()).GetProperty("invitations")[0].GetProperty("id").GetString();
        var code = (await alice.Call("team-invitation-code", new { id = invitation })).GetString();
        // Previewing the code must show the relay address of Alice's team before Bob joins.
        Assert.Equal(service.Address, (await bob.Call("team-preview-invitation", new { invitation = code, requestId = 3 })).GetProperty("address").GetString());
        await bob.Call("team-join", new { profileId = bobProfile, invitation = code });
        await bob.Call("team-select", new { id = bobProfile });
        // Bob's joining raised the revision; Alice takes it before her next change.
        await alice.Call("team-refresh");
        return (alice, bob, aliceProfile, bobProfile);
    }

    [Fact]
    public async Task CreateEmptySharedAndFromInventory()
    {
        using var alice = new Backend();
        var web1 = await alice.AddServer("web1");
        await alice.Call("save-note", new { serverId = web1, note = new { id = "n1", title = "Runbook", text = "restart" } });
        // Creates a team with no servers, since no sharing option is given.
        var empty = await Create(alice);
        // Sharing the local inventory without confirmed is refused; the profile prepared for this
        // attempt remains and is counted below.
        Assert.Contains("ausdrücklich bestätigen", await alice.Fails("team-create", new { profileId = await Prepare(alice), address = service.Address, name = "All", memberName = "Alice", bootstrap = service.Bootstrap, shareLocal = true }));
        var all = await Create(alice, new { shareLocal = true, confirmed = true }, "All");
        var inventory = await Prepare(alice);
        // Selects web1, its project field and its note n1; the preview returns a digest that
        // team-create must receive back together with the same selection.
        var selection = new { servers = new[] { web1 }, fields = new[] { "project" }, notes = new Dictionary<string, string[]> { [web1] = ["n1"] } };
        var digest = (await alice.Call("team-preview-inventory", new { profileId = inventory, inventory = selection })).GetProperty("digest").GetString();
        await alice.Call("team-create", new { profileId = inventory, address = service.Address, name = "Inventory", memberName = "Alice", bootstrap = service.Bootstrap, inventory = selection, inventoryDigest = digest, confirmed = true });

        // team-select returns the selected workspace's snapshot, so each team's servers are
        // checked in turn.
        Assert.Empty(Names(await alice.Call("team-select", new { id = empty })));
        Assert.Equal(["web1"], Names(await alice.Call("team-select", new { id = all })));
        var shared = await alice.Call("team-select", new { id = inventory });
        Assert.Equal("Inventarfreigabe", shared.GetProperty("servers")[0].GetProperty("source").GetString());
        Assert.Equal("Runbook", shared.GetProperty("servers")[0].GetProperty("notes")[0].GetProperty("title").GetString());
        Assert.Equal("admin", shared.GetProperty("context").GetProperty("role").GetString());
        // Four profiles: empty, the one from the refused create, all and inventory.
        Assert.Equal(4, shared.GetProperty("context").GetProperty("profiles").GetArrayLength());
        // Back in local, web1 is still present; sharing did not remove it.
        Assert.Equal(["web1"], Names(await alice.Call("team-select", new { id = "local" })));
    }

    [Fact]
    public async Task InviteJoinEditRefreshPollAndOffline()
    {
        var (alice, bob, aliceProfile, _) = await Joined();
        using var _a = alice; using var _b = bob;
        // Bob's context lists both members, Alice first.
        Assert.Equal(["Alice", "Bob"], (await bob.Context()).GetProperty("members").EnumerateArray().Select(m => m.GetProperty("name").GetString()));
        // An edit in Bob's shared workspace, seen by Alice after a refresh.
        var lease = await bob.Shared("team-edit-begin", new { requestId = 1 });
        // The lease's contextId, baseRevision and editToken tie Bob's save to the revision his
        // edit began from.
        await bob.Call("save-server", new { server = new { name = "db1", host = "10.0.0.7" }, contextId = lease.GetProperty("contextId").GetString(), baseRevision = lease.GetProperty("baseRevision").GetInt64(), editToken = lease.GetProperty("editToken").GetString() });
        // The same token ends the edit.
        await bob.Call("team-edit-end", new { editToken = lease.GetProperty("editToken").GetString() });
        Assert.Equal(["db1"], Names(await alice.Call("team-refresh")));
        // Alice's edit reaches Bob by polling on the tick.
        await alice.Shared("save-server", new { server = new { name = "db2", host = "10.0.0.8" } });
        // Bob's polling happens on Api.Tick, so the loop ticks up to 100 times, 100 ms apart,
        // until he sees both servers.
        for (var i = 0; i < 100 && Names(await bob.Call("snapshot")).Length < 2; i++) { bob.Api.Tick(); await Task.Delay(100); }
        Assert.Equal(["db1", "db2"], Names(await bob.Call("snapshot")));
        // The offline copy is read-only until a refresh.
        var offline = (await alice.Call("team-select", new { id = aliceProfile, offline = true })).GetProperty("context");
        Assert.Equal("offline", offline.GetProperty("connection").GetString());
        // A save against the offline copy is refused even though it carries the copy's current
        // revision.
        Assert.Contains("Offline-Kopie", await alice.Fails("save-server", new { server = new { name = "db3", host = "10.0.0.9" }, contextId = aliceProfile, baseRevision = offline.GetProperty("revision").GetInt64() }));
        // A refresh connects again and reports online.
        Assert.Equal("online", (await alice.Call("team-refresh")).GetProperty("context").GetProperty("connection").GetString());
    }

    [Fact]
    public async Task RevokeMemberAndCancelInvitation()
    {
        var (alice, bob, aliceProfile, _) = await Joined();
        using var _a = alice; using var _b = bob;
        // Carol's profile is prepared in Bob's backend, so his context now holds two profiles and
        // hers is found by id.
        var carol = (await bob.Call("team-prepare")).GetProperty("id").GetString();
        var recipient = (await bob.Context()).GetProperty("profiles").EnumerateArray().Single(p => p.GetProperty("id").GetString() == carol).GetProperty("recipient").GetString();
        // Carol is invited as reader for one hour, and the invitation is then cancelled.
        await alice.Shared("team-invite", new { name = "Carol", recipient, role = "reader", hours = 1, confirmed = true });
        var invitation = (await alice.Context()).GetProperty("invitations")[0].GetProperty("id").GetString();
        await alice.Shared("team-cancel-invitation", new { id = invitation, confirmed = true });
        Assert.Empty((await alice.Context()).GetProperty("invitations").EnumerateArray());
        var members = (await alice.Context()).GetProperty("members");
        // members[0] is Alice, the admin; revoking her is refused.
        Assert.Contains("andere Administration", await alice.Fails("team-revoke-member", Backend.With(new { id = members[0].GetProperty("id").GetString(), confirmed = true }, new { contextId = aliceProfile, baseRevision = (await alice.Context()).GetProperty("revision").GetInt64() })));
        // Revoking members[1], Bob, leaves Alice as the single member.
        await alice.Shared("team-revoke-member", new { id = members[1].GetProperty("id").GetString(), confirmed = true });
        Assert.Single((await alice.Context()).GetProperty("members").EnumerateArray());
        // Bob's next refresh shows him revoked.
        Assert.Contains("entzogen", await bob.Fails("team-refresh"));
        // After the failed refresh, Bob's context is marked revoked and a workspace-changed
        // notification has been raised.
        Assert.Equal("revoked", (await bob.Context()).GetProperty("connection").GetString());
        Assert.Contains("workspace-changed", bob.Notifications);
    }

    [Fact]
    public async Task RetryDiscardAndRemove()
    {
        using var alice = new Backend();
        var profile = await Create(alice);
        await alice.Call("team-select", new { id = profile });
        // Cuts the relay; the finally block restores it, so a failing assertion cannot leave the
        // shared service unreachable for later tests.
        service.Offline = true;
        try { await Assert.ThrowsAnyAsync<Exception>(() => alice.Shared("save-server", new { server = new { name = "kept", host = "10.0.0.1" } })); }
        finally { service.Offline = false; }
        // The failed save is kept as a pending change of kind write.
        Assert.Equal("write", (await alice.Context()).GetProperty("pending").GetString());
        // team-retry sends it once the service is back and returns the snapshot containing kept.
        Assert.Equal(["kept"], Names(await alice.Call("team-retry")));
        Assert.Equal("", (await alice.Context()).GetProperty("pending").GetString());

        var recipient = (await alice.Context()).GetProperty("profiles")[0].GetProperty("recipient").GetString();
        service.Offline = true;
        // An invitation sent during the outage leaves a pending invite instead.
        try { await Assert.ThrowsAnyAsync<Exception>(() => alice.Shared("team-invite", new { name = "Dan", recipient, role = "editor", hours = 2, confirmed = true })); }
        finally { service.Offline = false; }
        Assert.Equal("invite", (await alice.Context()).GetProperty("pending").GetString());
        // Retrying it with rebaseMembership requires confirmation.
        Assert.Contains("bestätigen", await alice.Fails("team-retry", new { rebaseMembership = true }));
        await alice.Call("team-retry", new { rebaseMembership = true, confirmed = true });
        Assert.Single((await alice.Context()).GetProperty("invitations").EnumerateArray());

        service.Offline = true;
        // A third failed save, this time to be discarded.
        try { await Assert.ThrowsAnyAsync<Exception>(() => alice.Shared("save-server", new { server = new { name = "dropped", host = "10.0.0.2" } })); }
        finally { service.Offline = false; }
        // Discarding throws away the pending server dropped and returns a snapshot with only kept.
        Assert.Equal(["kept"], Names(await alice.Call("team-discard", new { confirmed = true })));
        Assert.Equal("", (await alice.Context()).GetProperty("pending").GetString());

        // Removing the only team profile switches back to local with no profiles left.
        var context = (await alice.Call("team-remove", new { id = profile, confirmed = true })).GetProperty("context");
        Assert.Equal("local", context.GetProperty("id").GetString());
        Assert.Empty(context.GetProperty("profiles").EnumerateArray());
    }

    [Fact]
    public async Task ConflictingEditIsComparedChosenAndResolved()
    {
        // Sharing the local inventory gives both members web1 to edit.
        var (alice, bob, _, _) = await Joined(create: new { shareLocal = true, confirmed = true });
        using var _a = alice; using var _b = bob;
        var server = (await bob.Call("snapshot")).GetProperty("servers")[0];
        var id = server.GetProperty("id").GetString();
        var aliceLease = await alice.Shared("team-edit-begin", new { requestId = 1 });
        // Both leases start from the same base revision before either member saves.
        var bobLease = await bob.Shared("team-edit-begin", new { requestId = 2 });
        object Edit(JsonElement lease, string host) => new { server = new { id, name = "web1", host }, contextId = lease.GetProperty("contextId").GetString(), baseRevision = lease.GetProperty("baseRevision").GetInt64(), editToken = lease.GetProperty("editToken").GetString() };
        await alice.Call("save-server", Edit(aliceLease, "10.0.0.1"));
        // Alice saved first, so Bob's save against the old base is refused and his context is
        // flagged with a conflict.
        Assert.Contains("geändert", await bob.Fails("save-server", Edit(bobLease, "10.0.0.2")));
        Assert.True((await bob.Context()).GetProperty("conflict").GetBoolean());

        var comparison = await bob.Call("team-compare");
        var comparisonId = comparison.GetProperty("comparisonId").GetString();
        // Reads the first page of the comparison, with both offsets at 0; each conflict carries a
        // field name and a key.
        var conflicts = (await bob.Call("team-comparison-page", new { comparisonId, entryOffset = 0, conflictOffset = 0 })).GetProperty("conflicts");
        var host = conflicts.EnumerateArray().Single(c => c.GetProperty("field").GetString() == "host").GetProperty("key").GetString()!;
        // The mine side of the host conflict is Bob's refused value, 10.0.0.2.
        Assert.Equal("10.0.0.2", (await bob.Call("team-comparison-value", new { comparisonId, kind = "conflict", key = host, side = "mine", offset = 0 })).GetProperty("value").GetProperty("text").GetString());
        // Resolving is refused until every conflict has a choice.
        Assert.Contains("Jeden Konflikt", await bob.Fails("team-resolve", new { comparisonId, confirmed = true }));
        // Picks mine for every conflict key; selectedCount must equal the number of choices sent.
        var choices = conflicts.EnumerateArray().ToDictionary(c => c.GetProperty("key").GetString()!, _ => "mine");
        Assert.Equal(choices.Count, (await bob.Call("team-comparison-choices", new { comparisonId, choices })).GetProperty("selectedCount").GetInt32());
        await bob.Call("team-resolve", new { comparisonId, confirmed = true });
        Assert.False((await bob.Context()).GetProperty("conflict").GetBoolean());
        Assert.Equal("10.0.0.2", (await alice.Call("team-refresh")).GetProperty("servers")[0].GetProperty("host").GetString());
    }

    [Fact]
    public async Task ReaderStaleRevisionAndForeignInvitationAreRefused()
    {
        var (alice, bob, aliceProfile, _) = await Joined("reader");
        using var _a = alice; using var _b = bob;
        // Bob joined as reader, so his save is refused even with his context's current id and
        // revision.
        Assert.Contains("Rolle Lesen", await bob.Fails("save-server", Backend.With(new { server = new { name = "x", host = "10.0.0.3" } }, new { contextId = (await bob.Context()).GetProperty("id").GetString(), baseRevision = (await bob.Context()).GetProperty("revision").GetInt64() })));
        // By now the team has moved past baseRevision 1, so Alice's save against it is refused.
        Assert.Contains("Ausgangsstand wurde geändert", await alice.Fails("save-server", new { server = new { name = "x", host = "10.0.0.3" }, contextId = aliceProfile, baseRevision = 1 }));
        // An invitation for another recipient is refused by the service.
        var other = new Backend();
        using var _o = other;
        // other prepares a profile but is never invited.
        var otherProfile = await Prepare(other);
        // Addresses the invitation to Bob's recipient, not to other's.
        await alice.Shared("team-invite", new { name = "Eve", recipient = (await bob.Context()).GetProperty("profiles")[0].GetProperty("recipient").GetString(), role = "editor", hours = 1, confirmed = true });
        var code = (await alice.Call("team-invitation-code", new { id = (await alice.Context()).GetProperty("invitations")[0].GetProperty("id").GetString() })).GetString();
        Assert.Contains("anderen Empfänger", await other.Fails("team-join", new { profileId = otherProfile, invitation = code }));
    }
}
