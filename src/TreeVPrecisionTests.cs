/*
 * Builds a synthetic disk tree whose one deep chain of folders narrows at each level, lays it out
 * in TreeV mode and throws on the first failed expectation. A wide first view must summarize the
 * deep part rather than emit degenerate or overlapping geometry, and must keep the full
 * known-entry count. The camera then zooms onto the deepest drawn parent that has an omitted child
 * to check its label and status message. Focusing the snapshot on deep folders must bring back the
 * omitted platform and files with valid bounds, identities and byte counts. Passed checks are
 * counted and printed.
 */
using System.Numerics;

namespace BrariVo;

public static class TreeVPrecisionTests
{
    public static void Run()
    {
        int checks = 0;
        void Check(bool value, string detail)
        {
            if (!value) throw new InvalidOperationException("TreeV precision: " + detail);
            checks++;
        }

        // Post-incremented on every Entry call, so each entry gets a distinct id in creation
        // order, starting at 1.
        var ids = 1L;
        var entries = new List<DiskEntry> { Entry(ids++, @"C:\TreeVPrecision", "", true) };
        var spine = new List<string> { @"C:\TreeVPrecision" };
        // Each of the 8 levels adds 16 sibling directories under the current deepest folder, but
        // only branch00 continues the spine. Afterwards spine holds 9 paths: the root and eight
        // nested branch00 folders.
        for (int i = 0; i < 8; i++)
        {
            var parent = spine[^1];
            for (int j = 0; j < 16; j++) entries.Add(Entry(ids++, parent + @"\branch" + j.ToString("00"), parent, true));
            spine.Add(parent + @"\branch00");
        }
        // The only file under the deepest folder, which is the folder the first view must drop.
        var leaf = Entry(ids++, spine[^1] + @"\leaf.bin", spine[^1], false);
        entries.Add(leaf);
        // Sixteen files share spine[5], five folders below the root.
        var files = Enumerable.Range(0, 16).Select(i => Entry(ids++, spine[5] + @"\file" + i + ".bin", spine[5], false)).ToArray();
        entries.AddRange(files);
        // Every directory is marked Loaded, so layout has no folder left to discover; the check on
        // known entries and warnings relies on this.
        var disk = new DiskSnapshot(1, @"C:\TreeVPrecision", @"C:\TreeVPrecision", entries.ToArray(), Array.Empty<WorldActivity>(),
            new DiskStatus("Exploring", @"C:\TreeVPrecision", entries.Count, 0, 0, 0, 0, true, null, 0, false),
            entries.Where(e => e.IsDirectory).Select(e => new ExplorationFolder(e.Path, ExplorationLoadState.Loaded, null)).ToArray());
        // A fresh case-insensitive path map and flat list are made on every call, so results from
        // one draw never leak into the next. The viewport is fixed at 1600 by 1000, and the
        // warnings come back from Append.
        void Draw(ExplorationLayout l, DiskSnapshot s, CameraState g, out Dictionary<string, SceneItem> m,
            out List<SceneItem> flat, out string[] warn, string selected = null)
        {
            m = new(StringComparer.OrdinalIgnoreCase); flat = new();
            warn = l.Append(s, g, 1600, 1000, selected, new(), flat, new(), m, FilesystemViewMode.TreeV, new());
        }
        // Strictly greater on all three axes, so a zero-width or zero-height column fails as well
        // as a non-finite one.
        bool Positive(SceneItem item) => Finite(item.Minimum) && Finite(item.Maximum)
            && item.Maximum.X > item.Minimum.X && item.Maximum.Y > item.Minimum.Y && item.Maximum.Z > item.Minimum.Z;
        bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
        // Compares only X and Z footprints with strict inequalities, so boxes that merely share an
        // edge still count as separate.
        bool NonOverlapping(SceneItem[] items)
        {
            for (int i = 0; i < items.Length; i++)
            {
                for (int j = i + 1; j < items.Length; j++)
                    if (items[i].Minimum.X < items[j].Maximum.X && items[i].Maximum.X > items[j].Minimum.X
                        && items[i].Minimum.Z < items[j].Maximum.Z && items[i].Maximum.Z > items[j].Minimum.Z)
                        return false;
            }
            return true;
        }

        var layout = new ExplorationLayout();
        var camera = new CameraState { Scale = 2600, Azimuth = 0, Elevation = MathF.PI / 2 };
        Draw(layout, disk, camera, out var overview, out var _, out var warnings);
        // The deepest spine folder must be missing, and so must at least one other entry.
        Check(overview.Count < entries.Count && !overview.ContainsKey(spine[^1]), "narrow deep sectors are summarized before their coordinates lose precision");
        Check(overview.Values.All(Positive) && NonOverlapping(overview.Values.Where(i => i.IsDirectory).ToArray()), "every retained platform has finite positive bounds and avoids sibling overlap");
        Check(layout.Status.KnownEntries == entries.Count && warnings.Length == 0, "summarizing geometry preserves known metadata without rediscovering loaded folders");
        Check(files.All(e => !overview.ContainsKey(e.Path)), "unrepresentable file footprints are summarized instead of emitted as zero-width columns");
        // The longest path is the deepest drawn directory that has at least one undrawn child.
        // First throws if there is none, which also fails the run.
        var omittedParent = entries.Where(e => e.IsDirectory && overview.ContainsKey(e.Path) && entries.Any(c => c.Parent == e.Path && !overview.ContainsKey(c.Path))).OrderByDescending(e => e.Path.Length).First();
        var platform = overview[omittedParent.Path];
        // Centres the camera on that platform's box at close zoom and passes its key as the
        // selection, so its label shows up in the flat list.
        camera.Target = (platform.Minimum + platform.Maximum) / 2;
        camera.Scale = 10;
        Draw(layout, disk, camera, out var zoomed, out var flat, out _, platform.Key);
        Check(flat.Any(i => i.Key == platform.Key && i.Label.Contains("known") && i.Label.Contains("in summary")
            && !i.Label.EndsWith("empty")), "a retained parent reports omitted known children instead of claiming it is empty");
        Check(layout.Status.Message == "Zoom in or go into a folder for more detail", "precision summaries explain how to see more detail");

        camera.Target = Vector3.Zero;
        camera.Scale = 420;
        // The with expression copies the snapshot and changes only Focus. The focused folder must
        // then be 100 units wide and centred on X zero.
        Draw(layout, disk with { Focus = spine[^1] }, camera, out var focused, out _, out _);
        Check(focused.TryGetValue(spine[^1], out var deepPlatform) && deepPlatform.Maximum.X - deepPlatform.Minimum.X == 100 && (deepPlatform.Minimum.X + deepPlatform.Maximum.X) / 2 == 0 && focused.ContainsKey(leaf.Path), "explicit deep focus restores the omitted platform and its file at readable coordinates");
        Check(focused[leaf.Path].Key == EntityIdentity.Disk(@"C:\TreeVPrecision", false, leaf.Id).Value && focused.Values.All(Positive) && layout.Status.KnownEntries == entries.Count, "deep recovery preserves identities, valid geometry and the complete known count");
        // Same camera, now focused on the folder that holds the sixteen summarized files.
        Draw(layout, disk with { Focus = spine[5] }, camera, out var filesFocused, out _, out _);
        Check(files.All(e => filesFocused.TryGetValue(e.Path, out var file) && Positive(file) && file.FileBytes == e.Bytes)
            && NonOverlapping(files.Select(e => filesFocused[e.Path]).ToArray()), "focusing restores summarized file columns with exact metadata and separate footprints");

        Console.WriteLine($"PASS {checks} TreeV precision checks.");
    }

    /// <summary>
    /// Directories carry 0 bytes and files 4096, so the FileBytes check compares against 4096.
    /// </summary>
    private static DiskEntry Entry(long id, string path, string parent, bool directory) =>
        new(id, path, parent, Paths.Name(path), directory, directory ? 0 : 4096, null, directory ? 0 : 1, directory ? 0 : 4096, null, false);
}
