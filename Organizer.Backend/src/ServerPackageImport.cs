/*
 * Merges servers from an imported package into a local workspace and changes both objects in
 * place. Match pairs each package server with a local one by id or by case-insensitive name.
 * ReplaceImpact turns those pairs into counts for a preview, and Apply performs the import in mode
 * "skip", "replace" or "copy". Apply gives imported servers, repositories, keys, attachments and
 * credentials fresh ids, or reuses local ids where it replaces or deduplicates. It then rewrites
 * references through maps from old to new ids, and a reference it cannot map becomes "" or
 * "unresolved".
 */
namespace Organizer;

static class ServerPackageImport
{
  internal static MatchResult[] Match(WorkspaceData local, WorkspaceData package)
  {
    // ToDictionary throws if two local servers share an id.
    var byId = local.Servers.ToDictionary(s => s.Id);
    var byName = local.Servers.ToLookup(s => s.Name, StringComparer.OrdinalIgnoreCase);
    return [.. package.Servers.Select(server =>
    {
      // The candidates are the local servers with the same name plus the one with the same id. An
      // id match wins over a name match, and more than one candidate marks the match ambiguous,
      // for example when the id points at "db" but the name is "web".
      var sameName = byName[server.Name].ToHashSet();
      if (byId.TryGetValue(server.Id, out var sameId)) sameName.Add(sameId);
      return new MatchResult(server, sameId ?? sameName.FirstOrDefault(), sameName.Count > 1);
    })];
  }

  internal static object[] ReplaceImpact(WorkspaceData local, WorkspaceData package)
  {
    var existingCredentials = local.Credentials.ToLookup(c => c.ServerId);
    var incomingCredentials = package.Credentials.ToLookup(c => c.ServerId);
    // Only package servers that would replace a local server are reported.
    return Match(local, package).Where(item => item.Existing is not null).Select(item =>
    {
      var existing = item.Existing!;
      var localCredentials = existingCredentials[existing.Id].ToArray();
      var retainedIds = localCredentials.Select(c => c.Id).ToHashSet();
      var incoming = incomingCredentials[item.Source.Id].ToArray();
      var repositories = item.Source.Repositories.Select(r => r.Id).ToHashSet();
      // additionalCredentials counts incoming credentials whose id no local credential of that
      // server has. detachedCredentials counts local credentials linked to a repository the
      // package lacks, which lose that link when they are kept.
      return new
      {
        name = existing.Name,
        localNotes = existing.Notes.Count,
        packageNotes = item.Source.Notes.Count,
        localRepositories = existing.Repositories.Count,
        packageRepositories = item.Source.Repositories.Count,
        localCredentials = localCredentials.Length,
        packageCredentials = incoming.Length,
        additionalCredentials = incoming.Count(c => !retainedIds.Contains(c.Id)),
        detachedCredentials = localCredentials.Count(c => c.RepositoryId.Length > 0 && !repositories.Contains(c.RepositoryId))
      };
    }).ToArray();
  }

  internal static Result Apply(WorkspaceData local, WorkspaceData package, string mode, bool keepCredentials)
  {
    var matches = Match(local, package);
    var usedNames = local.Servers.Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
    // Skip takes only servers with no local match. usedNames.Add also drops a later package server
    // whose name repeats an earlier or local one, and the collection expression runs this filter
    // exactly once.
    var selections = mode == "skip"
      ? [.. matches.Where(m => m.Existing is null && usedNames.Add(m.Source.Name))]
      : matches;
    // Replace rejects ambiguous matches, two package servers aimed at the same local server, and
    // two package servers whose names differ only in case.
    if (mode == "replace" && (selections.Any(m => m.Ambiguous)
      || selections.Where(m => m.Existing is not null).GroupBy(m => m.Existing!.Id).Any(g => g.Count() > 1)
      || selections.GroupBy(m => m.Source.Name, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1)))
      throw new InvalidDataException("Mehrdeutige Serverzuordnung. Vor dem Ersetzen die Namen und Kennungen prüfen.");
    var referencedKeys = selections.SelectMany(m => m.Source.Repositories.Select(r => r.KeyId).Append(m.Source.KeyId)).ToHashSet();
    // A package with no servers brings all its keys; otherwise only keys named by a selected
    // server or its repositories are imported.
    var keys = package.Servers.Count == 0 ? package.Keys : package.Keys.Where(k => referencedKeys.Contains(k.Id));
    var keyMap = ImportKeys(local, package, keys);
    // Only in replace mode does a matched server keep its local id; the other modes assign fresh
    // ids.
    var replacedIds = mode == "replace";
    var serverMap = new Dictionary<string, string>();
    // A server skipped for its local match stands in for that match, so a gateway naming it stays
    // resolved.
    if (mode == "skip") foreach (var match in matches.Where(m => m.Existing is not null)) serverMap.Add(match.Source.Id, match.Existing!.Id);
    var attachmentMap = new Dictionary<string, string>();
    var replacedAttachments = new HashSet<string>();
    var credentialsByServer = package.Credentials.ToLookup(c => c.ServerId);
    var replaced = 0;
    foreach (var match in selections)
    {
      var source = match.Source;
      var existing = replacedIds ? match.Existing : null;
      var oldId = source.Id;
      source.Id = existing?.Id ?? Guid.NewGuid().ToString("N");
      serverMap.Add(oldId, source.Id);
      if (existing is not null)
      {
        // The old server's attachment ids are collected so that files no longer used can be
        // deleted after the loop.
        local.Servers.Remove(existing);
        replacedAttachments.UnionWith(existing.Notes.SelectMany(n => n.Attachments).Select(f => f.Id));
        replaced++;
      }
      else if (mode == "copy")
        source.Name = CopyName(source.Name, usedNames);
      // A key id missing from keyMap becomes "", which clears a reference to a key the package
      // does not carry.
      source.KeyId = keyMap.GetValueOrDefault(source.KeyId, "");
      var existingRepositories = existing?.Repositories.Select(r => r.Id).ToHashSet() ?? [];
      var repositoryMap = new Dictionary<string, string>();
      foreach (var repository in source.Repositories)
      {
        var oldRepositoryId = repository.Id;
        // Repository ids the replaced server already had are kept so that kept local credentials
        // stay linked; all others get fresh ids.
        if (!existingRepositories.Contains(oldRepositoryId)) repository.Id = Guid.NewGuid().ToString("N");
        repositoryMap.Add(oldRepositoryId, repository.Id);
        repository.KeyId = keyMap.GetValueOrDefault(repository.KeyId, "");
      }
      foreach (var note in source.Notes)
        for (var i = 0; i < note.Attachments.Count; i++)
        {
          var file = note.Attachments[i];
          // attachmentMap spans all servers, so an attachment used by several notes is added to
          // local.Attachments once and every note shares the new id.
          if (!attachmentMap.TryGetValue(file.Id, out var newId))
          {
            newId = Guid.NewGuid().ToString("N");
            attachmentMap.Add(file.Id, newId);
            local.Attachments.Add(newId, package.Attachments[file.Id]);
          }
          note.Attachments[i] = file with { Id = newId };
        }
      // Local credentials can be kept only when a server is replaced. Incoming credentials are
      // looked up by the package id, which oldId still holds.
      ImportCredentials(local, source, credentialsByServer[oldId], repositoryMap, keepCredentials && existing is not null);
      source.History.Add(new HistoryEntry("Serverpaket importiert", DateTime.Today.ToString("yyyy-MM-dd")));
      local.Servers.Add(source);
    }
    // Gateways are resolved in a second pass because a gateway may be a server imported later in
    // the first loop; ids missing from serverMap become "unresolved".
    foreach (var match in selections)
    {
      var gateway = match.Source.Vnc?.GatewayId;
      if (match.Source.Vnc is not null && gateway is not null && gateway.Length > 0) match.Source.Vnc.GatewayId = serverMap.GetValueOrDefault(match.Source.Vnc.GatewayId, "unresolved");
    }
    if (replacedAttachments.Count > 0)
    {
      // A file from a replaced server is deleted only if no remaining note still points at it.
      replacedAttachments.ExceptWith(local.Servers.SelectMany(s => s.Notes).SelectMany(n => n.Attachments).Select(f => f.Id));
      foreach (var id in replacedAttachments) local.Attachments.Remove(id);
    }
    // Skipped is nonzero only in skip mode, because the other modes select every match.
    return new Result(selections.Length - replaced, replaced, matches.Length - selections.Length);
  }

  static string CopyName(string name, HashSet<string> used)
  {
    var candidate = name;
    // If "db" is taken, the loop tries "db (2)", then "db (3)", and used.Add records the winner so
    // that later copies avoid it. The base is cut so the candidate stays within 100 chars, e.g. a
    // 100-char name with " (2)" keeps 96 chars, and the surrogate check keeps a pair whole.
    for (var number = 2; !used.Add(candidate); number++)
    {
      var suffix = $" ({number})";
      var prefixLength = Math.Min(name.Length, 100 - suffix.Length);
      if (char.IsHighSurrogate(name[prefixLength - 1])) prefixLength--;
      candidate = name[..prefixLength] + suffix;
    }
    return candidate;
  }

  static Dictionary<string, string> ImportKeys(WorkspaceData local, WorkspaceData package, IEnumerable<KeyRecord> keys)
  {
    // Keeps the first local key for each non-empty fingerprint. A package key with an empty
    // fingerprint never matches, so it is always added.
    var byFingerprint = local.Keys.Where(k => k.Fingerprint.Length > 0).ToLookup(k => k.Fingerprint).ToDictionary(g => g.Key, g => g.First());
    var map = new Dictionary<string, string>();
    foreach (var key in keys)
    {
      var oldId = key.Id;
      if (!byFingerprint.TryGetValue(key.Fingerprint, out var target))
      {
        target = key;
        target.Id = Guid.NewGuid().ToString("N");
        local.Keys.Add(target);
        if (key.Fingerprint.Length > 0) byFingerprint.Add(key.Fingerprint, target);
      }
      map.Add(oldId, target.Id);
      // The material is stored under the target id and replaces any material a fingerprint-matched
      // local key already had.
      if (package.PrivateKeys.TryGetValue(oldId, out var material)) local.PrivateKeys[target.Id] = material;
    }
    return map;
  }

  static void ImportCredentials(WorkspaceData local, Server server, IEnumerable<Credential> incoming, Dictionary<string, string> repositories, bool keep)
  {
    var map = new Dictionary<string, string>();
    // Kept local credentials map to their own ids. Their repository link goes through the
    // repository map, and a repository the package lacks becomes "".
    if (keep)
    {
      foreach (var credential in local.Credentials.Where(c => c.ServerId == server.Id))
      {
        map.Add(credential.Id, credential.Id);
        credential.RepositoryId = repositories.GetValueOrDefault(credential.RepositoryId, "");
      }
    }
    else local.Credentials.RemoveAll(c => c.ServerId == server.Id);
    foreach (var credential in incoming)
    {
      // An incoming credential with the id of a kept one is dropped, and the local one wins.
      if (map.ContainsKey(credential.Id)) continue;
      var newId = Guid.NewGuid().ToString("N");
      map.Add(credential.Id, newId);
      credential.Id = newId;
      credential.ServerId = server.Id;
      credential.RepositoryId = repositories.GetValueOrDefault(credential.RepositoryId, "");
      local.Credentials.Add(credential);
    }
    // The VNC credential can resolve to a kept or an imported credential; any other id becomes
    // "unresolved".
    if (server.Vnc?.CredentialId is { Length: > 0 } credentialId)
      server.Vnc.CredentialId = map.GetValueOrDefault(credentialId, "unresolved");
  }

  internal sealed record MatchResult(Server Source, Server? Existing, bool Ambiguous);

  internal sealed record Result(int Added, int Replaced, int Skipped);
}
