using System.Numerics;

namespace BrariVo;

/// <summary>Projects one canonical scene through the current exploration viewpoint. The scene, source path,
/// investigation, layout, and topology are untouched; only display instances and bindings to retained anchors
/// are replaced. This single view transform cannot drift from picking or the authored graph.</summary>
public static class SceneDisplayFilter
{
    private const float DimStrength = 0.18f;
    private const float ContextStrength = 0.45f;
    private const float SpotlightStrength = 0.24f;

    public static SceneSnapshot Apply(SceneSnapshot scene, InvestigationSnapshot investigation, DiskSnapshot disk, DateTime epoch)
    {
        FilterQuery query = investigation.Request.Query;
        FollowFileLens? fileLens = investigation.FollowFiles;
        bool followingFiles = fileLens is not null;
        bool filtering = query.IsActive, spectating = investigation.Spectate is not null;
        // With nothing active, the same scene instance is returned unmodified.
        if (!filtering && !spectating && !followingFiles) return scene;
        // Process-model queries only define actors. They must not erase the disk or socket evidence
        // a selected process touches. Any file/network/product-specific term keeps those resources in scope.
        bool actorConstraint = query.Domain == FilterDomain.Processes || query.Clauses.Any(c =>
            c.Field is FilterField.Pid or FilterField.Cpu or FilterField.Gpu or FilterField.Memory or FilterField.IoRate or FilterField.NetworkRate
                or FilterField.ExecutablePath or FilterField.Directory or FilterField.PreviousName or FilterField.PreviousPath
                or FilterField.LocalAddress or FilterField.LocalPort or FilterField.RemoteAddress or FilterField.RemotePort);
        bool hide = filtering && query.DisplayMode == FilterDisplayMode.Hide;
        // These are copies, so adding keys here never alters the investigation snapshot.
        var matches = new HashSet<string>(investigation.MatchingKeys, StringComparer.Ordinal);
        var context = new HashSet<string>(investigation.ContextKeys, StringComparer.Ordinal);
        var spotlight = new HashSet<string>(investigation.SpectateKeys, StringComparer.Ordinal);
        HashSet<string> watchedProcesses = investigation.Spectate?.Instances.Select(p => p.Key)
            .ToHashSet(StringComparer.Ordinal) ?? new();
        // Lens processes count as watched and spotlighted even without a spectate session.
        if (fileLens is not null) { watchedProcesses.UnionWith(fileLens.ProcessKeys); spotlight.UnionWith(fileLens.ProcessKeys); }
        HashSet<string> watchedConcreteItems = scene.Items.Where(i => i.IsProcess &&
            // Old captures may not have member keys. Require an exact representative key in that case;
            // never infer a merged group's member from its arbitrary representative Pid.
            (watchedProcesses.Contains(i.Key) || (i.MemberKeys is { Length: > 0 } members && members.All(watchedProcesses.Contains))))
            .Select(i => i.Key).ToHashSet(StringComparer.Ordinal);

        // Map stable disk keys to the current full scene. A merged folder group may not be reconstructible
        // from a filtered scene's members, so its frozen snapshot key is the durable retained anchor.
        string prefix = disk.Root.Length == 0 ? "" : "disk:" + DiskCacheIdentity.For(disk.Root, disk.Status.ProcessPathsOnly) + ":";
        // Entries with a negative Id are excluded. When paths differ only by case, the first entry
        // wins, so ToDictionary cannot throw on duplicates.
        var diskByPath = disk.Entries.Where(e => e.Id >= 0).DistinctBy(e => e.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(e => e.Path, StringComparer.OrdinalIgnoreCase);
        // Folder keys use the same prefix as the matches, so folder lookups and match lookups
        // agree. An empty root leaves keys as bare ids.
        var foldersByKey = diskByPath.Values.Where(e => e.IsDirectory).ToDictionary(e => prefix + e.Id, StringComparer.Ordinal);
        HashSet<string> filesystemKeys = diskByPath.Values.Select(entry => prefix + entry.Id)
            .Concat(scene.Items.Where(item => !item.IsProcess && !item.IsNetwork).Select(item => item.Key))
            .ToHashSet(StringComparer.Ordinal);
        if (fileLens is not null) { context.UnionWith(fileLens.ContextKeys); spotlight.UnionWith(fileLens.FileKeys); spotlight.UnionWith(fileLens.ContextKeys); }
        // Mark actual entities and touched resources first. Ancestor/context disks are added only after the
        // exact entry match and concrete accesses are known, so Follow Files is a lens, not wholesale projection.
        foreach (DiskEntry entry in diskByPath.Values)
            if (filtering && InvestigationFilter.Matches(query, entry, disk.Status.Provisional))
            {
                matches.Add(prefix + entry.Id);
                AddDiskAncestors(entry.Parent, context);
            }
        foreach (WorldActivity activity in disk.Activities)
            if (ActivityReferenceJson.Resolve(activity.Reference, activity.Details)?.EntityKey is { } key)
            {
                DiskEntry? related = activity.Details?.After ?? activity.Details?.Before;
                if (filtering && (InvestigationFilter.Matches(query, new SessionActivity("disk", disk.Root, activity)) ||
                    (related is not null && InvestigationFilter.Matches(query, related, disk.Status.Provisional))))
                {
                    matches.Add(key);
                    if (related is not null) AddDiskAncestors(related.Parent, context);
                }
            }
        foreach (SceneItem concrete in scene.Items)
        {
            // A group item is promoted into a set when any of its member keys is already there, so
            // later key lookups hit the group itself.
            if (Has(matches, concrete)) matches.Add(concrete.Key);
            if (Has(context, concrete)) context.Add(concrete.Key);
            if (Has(spotlight, concrete)) spotlight.Add(concrete.Key);
            if (matches.Contains(concrete.Key) && !concrete.IsProcess && !concrete.IsNetwork)
                AddDiskAncestors(Paths.Parent(concrete.Path), context);
        }
        foreach (EntityRelationship relationship in scene.Relationships ?? Array.Empty<EntityRelationship>())
            // Graph facts name complete scene keys, not legacy process instances. Include process/socket
            // peers here; the spectate lens below then suppresses everything not touched by that process.
            if (relationship.Kind != RelationshipKind.RunsFrom)
            {
                // Matches spread one hop in both directions as context. Context does not spread
                // further through relationships.
                if (matches.Contains(relationship.From.Value)) context.Add(relationship.To.Value);
                if (matches.Contains(relationship.To.Value)) context.Add(relationship.From.Value);
                // Spotlight spreads only from a watched source to its target, never backwards.
                if (watchedConcreteItems.Contains(relationship.From.Value)) spotlight.Add(relationship.To.Value);
            }

        HashSet<string> processItemKeys = scene.Items.Where(i => i.IsProcess).Select(i => i.Key).ToHashSet(StringComparer.Ordinal);
        foreach (SceneLineBinding binding in scene.LineBindings ?? Array.Empty<SceneLineBinding>())
            if (binding.Index >= 0 && binding.Index < scene.Lines.Length && scene.Lines[binding.Index].Activity.W == 0 &&
                processItemKeys.Contains(binding.AKey) && foldersByKey.TryGetValue(binding.BKey, out DiskEntry? owner))
            {
                // A tree edge is not independent evidence. When a matched child makes its parent folder context,
                // the edge to its one matched process becomes supporting context rather than stripping devices/drivers.
                if (matches.Contains(binding.AKey)) { context.Add(binding.BKey); AddDiskAncestors(owner.Parent, context); }
                // A watched process lights its bound folder and adds the folder's ancestors as
                // context.
                if (watchedConcreteItems.Contains(binding.AKey)) { spotlight.Add(binding.BKey); AddDiskAncestors(owner.Parent, context); }
            }

        // Retained derived folders only. Files remain query-driven terminals, never transitive context.
        foreach (SceneItem folder in scene.Items)
            if (!folder.IsProcess && !folder.IsNetwork && (context.Contains(folder.Key) || spotlight.Contains(folder.Key)))
                AddDiskAncestors(Paths.Parent(folder.Path), context);

        // Preserve contributing members only when the retained instance is a group; lone entities keep identity.
        var items = new List<SceneItem>(); var instances = new List<GpuInstance>();
        var kept = new HashSet<string>(StringComparer.Ordinal);
        // Anchors are keyed by exact float position, so a line end matches only if it equals one
        // of the three points recorded per item.
        var anchors = new Dictionary<Vector3, float>();
        var identityStrengths = new Dictionary<string, float>(StringComparer.Ordinal);
        for (int item = 0; item < scene.Items.Length; item++)
        {
            SceneItem sourceItem = scene.Items[item];
            float strength = KeyStrength(sourceItem.Key);
            identityStrengths[sourceItem.Key] = strength;
            var center = (sourceItem.Minimum + sourceItem.Maximum) * 0.5f;
            RememberAnchor(center, strength);
            RememberAnchor(new Vector3(center.X, sourceItem.Minimum.Y, center.Z), strength);
            // Scene identity and activity markers remain visible at the bottom of taller boxes.
            RememberAnchor(center + new Vector3(0, 0.12f, 0), strength);
            // Anchors are recorded before this skip, so lines to culled items still resolve, at
            // strength 0, and can be dropped rather than dimmed.
            if (strength <= 0) continue;
            GpuInstance instance = scene.Instances[item];
            instance.Color = ThemeColors.Intensity(instance.Color, strength);
            items.Add(sourceItem); instances.Add(instance); kept.Add(sourceItem.Key);
        }
        var lines = new List<SceneLine>(); var bindings = new List<SceneLineBinding>();
        // When several bindings target the same line index, only the first is used. Indices
        // outside Lines are ignored.
        var attachmentOwner = (scene.LineBindings ?? Array.Empty<SceneLineBinding>())
            .Where(b => b.Index >= 0 && b.Index < scene.Lines.Length)
            .GroupBy(b => b.Index).ToDictionary(g => g.Key, g => g.First());
        for (int line = 0; line < scene.Lines.Length; line++)
        {
            SceneLine sourceLine = scene.Lines[line];
            bool hasAttachment = attachmentOwner.TryGetValue(line, out SceneLineBinding attachment);
            // Stable endpoint identity survives layout rekeying.
            bool resolvedA = hasAttachment ? TryAttachmentStrength(attachment.AKey, out float aStrength) : anchors.TryGetValue(sourceLine.A, out aStrength);
            bool resolvedB = hasAttachment ? TryAttachmentStrength(attachment.BKey, out float bStrength) : anchors.TryGetValue(sourceLine.B, out bStrength);
            // In Hide or Follow Files mode, a line survives only when both endpoints resolve to a
            // positive strength. Otherwise it is always kept, and an unresolved end counts as
            // DimStrength.
            if ((hide || followingFiles) && !(resolvedA && resolvedB && aStrength > 0 && bStrength > 0)) continue;
            SceneLine drawn = sourceLine;
            // A line is never brighter than its weaker endpoint. With ends at 1 and 0.45, the line
            // is drawn at 0.45.
            drawn.Color = ThemeColors.Intensity(drawn.Color, Math.Min(resolvedA ? aStrength : DimStrength, resolvedB ? bStrength : DimStrength));
            // The binding is re-pointed at the line's position in the filtered list, because
            // dropped lines shift every later index.
            if (hasAttachment) bindings.Add(attachment with { Index = lines.Count });
            lines.Add(drawn);
        }
        // A material Event lifetime can transiently reach zero; retain markers with only positive visual level.
        SceneActivity[] activities = (scene.ActivityObservations ?? Array.Empty<SceneActivity>())
            .Select(a => (Utilized: a, Attenuation: ActivityAttenuation(a))).Where(a => a.Attenuation > 0)
            .Select(a => a.Utilized with
            {
                Intensity = a.Utilized.Intensity * a.Attenuation,
                // Keep source facts for inspection, but never point a retained marker at a culled endpoint.
                Destination = (hide || followingFiles) && a.Utilized.Destination is { } destination &&
                    (!anchors.TryGetValue(destination, out float destinationStrength) || destinationStrength <= 0)
                        ? null : a.Utilized.Destination
            }).ToArray();
        var filtered = scene with {
            Items = items.ToArray(), Instances = instances.ToArray(), Lines = lines.ToArray() };
        // A null LineBindings stays null instead of becoming an empty array.
        filtered.LineBindings = scene.LineBindings is null ? null : bindings.ToArray();
        // A group survives when its key or any of its members was kept.
        filtered.Groups = scene.Groups?.Where(g => kept.Contains(g.Key) || g.MemberKeys.Any(kept.Contains)).ToArray();
        // A relationship is kept only when both of its ends were kept.
        filtered.Relationships = scene.Relationships?.Where(r => kept.Contains(r.From.Value) && kept.Contains(r.To.Value)).ToArray();
        filtered.Measurements = scene.Measurements?.Where(m => kept.Contains(m.Entity.Value)).ToArray();
        filtered.Changes = scene.Changes?.Where(c => kept.Contains(c.Entity.Value)).ToArray();
        filtered.ActivityObservations = activities;
        // Derive only the visible instance stream from retained observations at the current live clock;
        // the frozen snapshot is reused and its instrument instances are never mutated.
        filtered.ActivityInstances = new InstrumentActivityStyle().Encode(activities, epoch, scene.EventDurationSeconds, scene.EventVisualUtc);
        return filtered;

        static bool Has(IReadOnlySet<string> keys, SceneItem item) =>
            keys.Contains(item.Key) || (item.MemberKeys?.Any(keys.Contains) == true);
        void AddDiskAncestors(string path, HashSet<string> destination)
        {
            // The walk stops at an empty path or after 64 levels, which bounds it even if Parent
            // never reaches empty.
            for (int depth = 0; path.Length > 0 && depth < 64; depth++, path = Paths.Parent(path))
                if (diskByPath.TryGetValue(path, out DiskEntry? folder)) destination.Add(prefix + folder.Id);
        }
        void RememberAnchor(Vector3 position, float strength)
        {
            // When items share an anchor position, the strongest claim wins, so a hidden item
            // cannot cull a line that a visible neighbour owns.
            if (!anchors.TryGetValue(position, out float old) || strength > old) anchors[position] = strength;
        }
        // Current identities keep their own Lens role. Disk anchors retain the same identity strength; heat remains
        // only the colour intensity for observed process and file/folder activity.
        bool TryAttachmentStrength(string key, out float strength)
        {
            if (identityStrengths.TryGetValue(key, out strength)) return true;
            if (!foldersByKey.ContainsKey(key)) return false;
            strength = KeyStrength(key);
            return true;
        }
        float ActivityAttenuation(SceneActivity activity)
        {
            // File Lens enumerates concrete state and explicit file observations, but never peer activity from
            // unrelated filesystem areas cached by the same Disk instance.
            if (fileLens is not null)
            {
                if (filesystemKeys.Contains(activity.Entity.Value) || activity.Entity.Value.StartsWith("disk:", StringComparison.Ordinal))
                {
                    // Under a file lens, filesystem activity is kept only when its actor is one of
                    // the lens processes.
                    if (activity.Reference?.ProcessKey is not { } actorKey || !fileLens.ProcessKeys.Contains(actorKey)) return 0;
                    // Written mode further restricts filesystem activity to writes.
                    if (fileLens.Mode == FollowFileMode.Written && activity.Kind != VisualActivityKind.Write) return 0;
                    // Only an entity already established as reachable from a retained process/file may surface,
                    // never a newly touched leaf.
                    if (!fileLens.FileKeys.Contains(activity.Entity.Value) && !fileLens.ContextKeys.Contains(activity.Entity.Value)) return 0;
                }
            }
            float strength = KeyStrength(activity.Entity.Value);
            // Activity with no process key skips both actor checks and keeps the resource's own
            // strength.
            if (activity.Reference?.ProcessKey is not { } processKey) return strength;
            // An actor-only query dims activity from non-matching processes to at most 0.18, or
            // removes it in Hide mode, even when the touched resource itself matched.
            if (filtering && actorConstraint && !matches.Contains(processKey)) strength = hide ? 0 : Math.Min(strength, DimStrength);
            // A non-watched actor caps the marker at 0.24 rather than multiplying it, so an
            // already dimmer level is kept.
            if (spectating && !watchedProcesses.Contains(processKey)) strength = Math.Min(strength, SpotlightStrength);
            return strength;
        }
        float KeyStrength(string key)
        {
            // Under a file lens, any filesystem key the lens did not reach returns 0, whatever the
            // query says, so unrelated disk areas are hidden outright.
            if (fileLens is not null && filesystemKeys.Contains(key) && !fileLens.FileKeys.Contains(key) && !fileLens.ContextKeys.Contains(key)) return 0;
            // Base level by role: 1 for a match or when no query is active, 0.45 for context, then
            // 0 in Hide mode or 0.18 otherwise. For example, a context key outside the spectate
            // spotlight ends at 0.45 × 0.24 = 0.108.
            float s = !filtering || matches.Contains(key) ? 1 : context.Contains(key) ? ContextStrength : hide ? 0 : DimStrength;
            // Lens context that is not itself a followed file is attenuated a second time, so 0.45
            // becomes 0.45 × 0.45 ≈ 0.20 and stays below the followed files.
            if (fileLens is not null && fileLens.ContextKeys.Contains(key) && !fileLens.FileKeys.Contains(key)) s *= ContextStrength;
            if (spectating && !spotlight.Contains(key)) s *= SpotlightStrength;
            return s;
        }
    }
}
