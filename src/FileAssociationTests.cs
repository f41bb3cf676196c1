/*
 * Checks, by throwing on the first false condition, how a Files panel filters by extension, kind
 * and program association, from the plain helpers up to a live session's read-back. Run builds
 * filters over the Fake resolver and resolves synchronously with ResolveNow so results are fixed;
 * one background Request is the exception, and it is polled against a deadline. It then edits
 * serialized settings JSON in a scratch folder to test loading, saving and copying. Last, it hands
 * its local Check to WindowAndReadback, which drives a CompactUi on a real folder. Every passing
 * check adds to one shared counter, which is printed at the end.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrariVo;

/// <summary>
/// Filtering a Files panel by file kind and by the program that opens an extension: the
/// extension of a path, the kind table, narrowing across both filters, the association
/// cache, the Opens with rows and their file counts, the chip and footer text, the MCP
/// Files read-back, and settings persistence of PanelState.FilesKinds and
/// PanelState.FilesOpensWith for old and new saves.
/// </summary>
public static class FileAssociationTests
{
    /// <summary>
    /// Fixed programs that Fake hands out; later checks compare returned programs and keys against
    /// these fields, so the same instances are used throughout.
    /// </summary>
    private static readonly FileProgram Blender = new("C:\\Apps\\Blender\\blender.exe", "Blender");
    private static readonly FileProgram Gimp = new("C:\\Apps\\Gimp\\gimp.exe", "GIMP");
    private static readonly FileProgram Winamp = new("C:\\Apps\\Winamp\\winamp.exe", "Winamp");
    private static readonly FileProgram Autodesk = new("C:\\Apps\\Autodesk\\fbxreview.exe", "FBX Review");

    /// <summary>
    /// Resolver for the caches. Known extensions map to fixed programs. .obj maps to Blender's path
    /// in another case with its own label, so rows and filters must treat program keys
    /// case-insensitively. .boom throws, so a failing lookup is covered, and anything else has no
    /// program (null).
    /// </summary>
    private static FileProgram? Fake(string extension) => extension switch
    {
        ".blend" => Blender,
        ".fbx" => Autodesk,
        ".png" => Gimp,
        ".mp3" or ".wav" or ".flac" => Winamp,
        ".obj" => new FileProgram("c:\\apps\\blender\\BLENDER.EXE", "Blender (obj)"),
        ".boom" => throw new InvalidOperationException("a resolver may fail"),
        _ => null
    };

    /// <param name="runtime">A scratch folder of the test's own.</param>
    public static void Run(string runtime)
    {
        // Builds a directory entry under C:\x. The true flag and zero size set it apart from the
        // file rows that Jobs makes, and folders must survive every narrowing.
        static BrowseEntry Folder(string name) =>
            new("C:\\x\\" + name, name, true, 0, null, false);

        // Counts passed checks. Both Check and the delegate passed to WindowAndReadback add to it.
        var checks = 0;

        void Check(bool value, string name)
        {
            // Any false condition ends the whole run with the check's description, so no later
            // check runs after a failure.
            if (!value) throw new InvalidOperationException("File associations: " + name);
            checks++;
        }

        // The extension is the last dot of the last path piece, lower case; a file with no dot,
        // or a dot-file, has none.
        Check(FileAssociations.ExtensionOf("a.PNG") == ".png" &&
            FileAssociations.ExtensionOf("archive.tar.gz") == ".gz" &&
            FileAssociations.ExtensionOf(".gitignore") == "" &&
            FileAssociations.ExtensionOf("noext") == "" &&
            FileAssociations.ExtensionOf("trail.") == "" &&
            FileAssociations.ExtensionOf("dir.v2\\file") == "",
            "an extension is the last dot's tail in lower case; a leading dot, none, a trailing dot or a path piece have none");

        // A resolver that never finds a program, so associations cannot affect the kind checks.
        var none = new FileAssociations(_ => null);
        FilesNarrowing Kinds(params string[] kinds) => new(kinds, "", none);
        Check(Kinds("Images").PassesFile("a.png") && Kinds("Audio").PassesFile("a.wav") && Kinds("Video").PassesFile("a.mp4") && Kinds("Documents").PassesFile("a.pdf") && Kinds("3D").PassesFile("a.blend") && Kinds("3D").PassesFile("a.fbx") && Kinds("Archives").PassesFile("a.zip"),
            "png is Images, wav Audio, mp4 Video, pdf Documents, blend and fbx 3D, zip Archives, as the kind table says");
        Check(!Kinds("Images").PassesFile("a.wav") && !Kinds("Audio").PassesFile("a.png") && !Kinds("3D").PassesFile("a.zip") && !Kinds("Images").PassesFile("noext") && !Kinds("Images").PassesFile("a.zzz"),
            "a file of another kind, no extension or an unknown one does not pass a kind");
        var tree = Kinds("Images", "Audio", "Archives");
        Check(tree.PassesFile("a.png") && tree.PassesFile("a.wav") && tree.PassesFile("a.zip") && !tree.PassesFile("a.mp4") && !tree.PassesFile("a.blend"),
            "several kinds union: a file passes when it is any of them");
        // KindNames must keep this order, and each name must appear in MapLensColors.KindLabels,
        // so the menu cannot offer a kind the map's table lacks.
        Check(FilesNarrowing.KindNames.SequenceEqual(["Images", "Audio", "Video", "Documents", "3D", "Archives"]) &&
            FilesNarrowing.KindNames.All(k => Array.IndexOf(MapLensColors.KindLabels, k) >= 0),
            "the menu's six kinds are names of the map's kind table");
        // Worked example: "audio" matches Audio regardless of case, "Nope" and null are dropped,
        // the repeated Images is kept once, and the result follows menu order, giving Images then
        // Audio. Null input gives an empty array.
        Check(FilesNarrowing.NormalizeKinds(["audio", "Images", "Nope", "Images", null]).SequenceEqual(["Images", "Audio"]) &&
            FilesNarrowing.NormalizeKinds(null).Length == 0,
            "kind names are tidied: known ones, once, in the menu's order");
        // A folder named pictures.png passes Images because it is a folder, not because of its
        // extension. With no kinds the filter is inactive and a text file passes.
        Check(Kinds("Images").Passes(Folder("pictures")) && Kinds("Images").Passes(Folder("pictures.png")) && !Kinds("Images").Passes(Jobs("note.txt")) && Kinds().Passes(Jobs("note.txt")) && !Kinds().IsActive && Kinds("Audio").IsActive,
            "a folder stays listed under a kind, and no kind lets every file through");

        // Program by extension, through a manual-advance cache.
        var cache = new FileAssociations(Fake);
        // The filter named gimp chooses Blender's key in upper case, so the checks below prove
        // that program keys match whatever their case. Nothing is resolved yet, so Generation is
        // still 0.
        FilesNarrowing gimp = new([], Blender.Key.ToUpperInvariant(), cache);
        Check(!gimp.PassesFile("a.blend") && !cache.TryGet(".blend", out _) && cache.Generation == 0,
            "an extension not resolved yet does not match a chosen program");
        // Resolves synchronously on this thread, including .txt (no program) and .boom (resolver
        // throws), so the cache is settled before the next checks. This single landing takes
        // Generation to 1.
        cache.ResolveNow([".blend", ".obj", ".fbx", ".png", ".mp3", ".txt", ".boom"]);
        // SCENE.BLEND passes because the extension is lowered. a.obj passes because its program
        // key differs from Blender's only in case.
        Check(gimp.PassesFile("scene.blend") && gimp.PassesFile("SCENE.BLEND") && gimp.PassesFile("a.obj"),
            "files whose extension maps to the chosen program pass, whatever the case of the path or the extension");
        Check(!gimp.PassesFile("a.fbx") && !gimp.PassesFile("a.png") && !gimp.PassesFile("a.mp3") && !gimp.PassesFile("a.txt") && !gimp.PassesFile("a.boom") && !gimp.PassesFile("noext"),
            "files of another program, with no program, whose resolver failed, or with no extension do not pass");
        // .txt, resolved to null, is present in the cache, while .zip was never requested and is
        // absent. Both fail the program filter.
        Check(!gimp.PassesFile("a.zip") && cache.TryGet(".txt", out var noProgram) && noProgram is null && !cache.TryGet(".zip", out _),
            "an extension still unresolved does not pass, and one with no program is known to have none");
        Check(gimp.Passes(Folder("assets")) && gimp.Passes(Folder("assets.blend")),
            "a folder stays listed under Opens with");

        var pict = new FilesNarrowing(["Images"], Blender.Key, cache);
        // Kind and program combine as an intersection. Images with Blender rejects a .blend (wrong
        // kind) and a .png (wrong program). 3D with Blender passes .blend but not .fbx, which
        // belongs to FBX Review.
        Check(!pict.PassesFile("a.blend") && !pict.PassesFile("a.png") && new FilesNarrowing(["3D"], Blender.Key, cache).PassesFile("a.blend") && !new FilesNarrowing(["3D"], Blender.Key, cache).PassesFile("a.fbx"),
            "a kind and a program must both hold");
        // The Opens with key ends with the cache generation (|1 here), so anything keyed on it is
        // recomputed when associations land. A kind-only key is Images followed by an empty
        // program part, and an inactive filter's key is empty.
        Check(cache.Generation == 1 && gimp.Key.EndsWith("|1", StringComparison.Ordinal) && Kinds("Images").Key == "Images|" && !Kinds().IsActive && Kinds().Key == "",
            "landing associations changes the key of an Opens with filter, and a kind's key does not move with them");
        // A 600-character key is discarded outright, not cut short.
        Check(FilesNarrowing.NormalizeProgramKey("  C:\\a\\b.exe ") == "C:\\a\\b.exe" &&
            FilesNarrowing.NormalizeProgramKey(null) == "" &&
            FilesNarrowing.NormalizeProgramKey(new string('x', 600)) == "",
            "a program key is trimmed, and one too long to be a path is dropped");
        // With no cached label, the label is made from the key: the executable's file name without
        // extension, or the text after app:.
        Check(cache.LabelOf(Blender.Key) == "Blender" && cache.LabelOf("C:\\Tools\\foo.exe") == "foo" && cache.LabelOf("app:Photos") == "Photos",
            "a program's label is resolved from the cache, or made from its key; the label is never the key");

        // The Opens with menu: the programs of a folder's extensions with counts, biggest first.
        var rows = FilesNarrowing.OpensWithRows(
            new Dictionary<string, int> { [".blend"] = 12, [".obj"] = 3, [".fbx"] = 3, [".png"] = 20, [".mp3"] = 5, [".txt"] = 50, [".zip"] = 7, [".boom"] = 9 },
            cache, "", 12);
        // Trace: GIMP has 20 from .png. Blender has 12 (.blend) plus 3 (.obj, same key in another
        // case), making 15. Winamp has 5 from .mp3, and FBX Review has 3. .txt (50, no program),
        // .zip (7, unresolved) and .boom (9, failed) are left out.
        Check(rows.Select(r => (r.Program.Label, r.Count)).SequenceEqual([("GIMP", 20), ("Blender", 15), ("Winamp", 5), ("FBX Review", 3)]),
            "the rows are the programs of resolved extensions, the one with most files first, each with its count; none, failed and unresolved extensions are left out");
        // Each extension .pN gets its own program C:\apps\pN.exe, labelled PN, since e[2..] drops
        // the leading .p. Counts run from 100 for .p0 down to 81 for .p19.
        var slots = new FileAssociations(e => new FileProgram("C:\\apps\\p" + e[2..] + ".exe", "P" + e[2..]));
        var counts = Enumerable.Range(0, 20).ToDictionary(i => ".p" + i, i => 100 - i);
        slots.ResolveNow(counts.Keys);
        var many = FilesNarrowing.OpensWithRows(counts, slots, "", 12);
        // Twenty programs against a limit of 12: the rows are .p0 to .p11, with counts from 100
        // down to 89 in descending order.
        Check(many.Length == 12 && many[0].Count == 100 && many[^1].Count == 89 && many.Select(r => r.Count).SequenceEqual(many.Select(r => r.Count).OrderDescending()),
            "the menu offers at most 12 programs");
        // p15 has 85 files and ranks sixteenth, so it would be cut; the check requires it to take
        // the last of the 12 rows. gone.exe has no files here, so its row has count 0 and a label
        // made from its key.
        var chosenIn = FilesNarrowing.OpensWithRows(counts, slots, "C:\\apps\\p15.exe", 12);
        var away = FilesNarrowing.OpensWithRows(counts, slots, "C:\\apps\\gone.exe", 12);
        Check(chosenIn.Length == 12 && chosenIn[^1].Program.Key == "C:\\apps\\p15.exe" && chosenIn[^1].Count == 85 &&
            away.Length == 12 && away[^1].Count == 0 && away[^1].Program.Label == "gone",
            "a chosen program outside the first twelve, or not in this folder, still has a row (the last), so it can be turned off");
        Check(FilesNarrowing.OpensWithRows(new Dictionary<string, int>(), cache, "", 12).Length == 0,
            "a folder with no files has no programs");

        // The extensions of a listing: files only, hidden ones when they show.
        var listing = new FolderListing("C:\\x", [Jobs("a.png"), Jobs("b.PNG"), Jobs("c.png", true),
            Jobs("d.blend"), Jobs("noext"), Folder("e.png")], DateTime.UtcNow, false, null);
        // Listing trace: a.png and b.PNG are visible, c.png is hidden, then d.blend, noext with no
        // extension, and folder e.png. Without hidden files .png counts 2 and .blend 1, with only
        // two keys. With hidden files .png counts 3, and the folder never counts.
        var visible = FilesNarrowing.ExtensionCounts(listing, false);
        var all = FilesNarrowing.ExtensionCounts(listing, true);
        Check(visible[".png"] == 2 && all[".png"] == 3 && visible[".blend"] == 1 && visible.Count == 2,
            "a listing's extensions are counted for files only, hidden ones when they show");

        // The cache keeps 1,024 extensions and drops the oldest first.
        var wide = new FileAssociations(_ => null);
        // Fills the cache to exactly 1,024 entries, then adds ten more. These must push out .x0 to
        // .x9, the first ten inserted, while .x10 stays.
        wide.ResolveNow(Enumerable.Range(0, 1024).Select(i => ".x" + i));
        wide.ResolveNow(Enumerable.Range(1024, 10).Select(i => ".x" + i));
        Check(!wide.TryGet(".x0", out _) && !wide.TryGet(".x9", out _) && wide.TryGet(".x10", out _) && wide.TryGet(".x1033", out _),
            "the association cache keeps 1,024 extensions and drops the oldest first");

        // Off the UI thread, each extension once, then read from the cache.
        var threads = new List<int>();
        var threadGate = new object();
        // The resolver records each call's thread id. The lock is needed because calls happen on a
        // background task while this thread reads the list after waiting.
        var work = new FileAssociations(e => { lock (threadGate) { threads.Add(Environment.CurrentManagedThreadId); } return Fake(e); });
        // The duplicate .blend must be resolved once, so there are three resolver calls in all:
        // .blend, .png and .zip.
        work.Request([".blend", ".png", ".blend", ".zip"]);
        // Polls Busy every 10 ms and gives up after 15 seconds, so a stuck task fails the check
        // instead of hanging the run.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (work.Busy && DateTime.UtcNow < deadline) Thread.Sleep(10);
        Check(!work.Busy && work.TryGet(".blend", out var workBlend) && workBlend == Blender &&
            work.TryGet(".zip", out var workZip) && workZip is null && work.Generation > 0 &&
            threads.Count == 3 && threads.All(t => t != Environment.CurrentManagedThreadId),
            "requested extensions are resolved once each on a background task and then read from the cache");
        // The requested extension is already cached, so no work starts and Busy is false at once.
        work.Request([".blend"]);
        Check(!work.Busy, "an extension that is known is not asked for again");
        // Releases the background cache once its checks are done.
        work.Dispose();

        // Chip text: none at all when nothing is on; a name is in quotes; Opens with is shown.
        Check(FilesNarrowing.ChipText("", 0, [], null) is null && FilesNarrowing.ChipText("   ", 0, [], null) is null,
            "nothing on: no chip");
        // Joined names are kept while they fit in 24 characters. "Images, Audio, Video" is 20
        // characters; adding Documents makes 31, so four kinds become "4 kinds".
        Check(FilesNarrowing.ChipText("", 0, ["Images"], null) == "Images" &&
            FilesNarrowing.ChipText("", 0, ["Images", "Audio"], null) == "Images, Audio" &&
            FilesNarrowing.ChipText("", 0, ["Images", "Audio", "Video"], null) == "Images, Audio, Video" &&
            FilesNarrowing.ChipText("", 0, ["Images", "Audio", "Video", "Documents"], null) == "4 kinds" &&
            FilesNarrowing.ChipText("", 0, FilesNarrowing.KindNames, null) == "6 kinds",
            "one kind is named, several while they fit in 24 characters, else counted");
        // The name text is trimmed before it is quoted. The second argument is a count of
        // conditions, shown alone as N conditions.
        Check(FilesNarrowing.ChipText("", 0, [], "Blender") == "Opens with Blender" &&
            FilesNarrowing.ChipText(" rig ", 0, [], null) == "\"rig\"" &&
            FilesNarrowing.ChipText("", 2, [], null) == "2 conditions",
            "Opens with alone and the name alone have their own words");
        // Each active part counts as one filter: the name, the kinds as a whole, the program, and
        // each condition. rig with one condition, Images and Blender makes 4.
        Check(FilesNarrowing.ChipText("rig", 0, ["Images"], null) == "2 filters" &&
            FilesNarrowing.ChipText("rig", 0, ["Images"], "Blender") == "3 filters" &&
            FilesNarrowing.ChipText("", 0, ["Audio"], "Winamp") == "2 filters" &&
            FilesNarrowing.ChipText("rig", 1, ["Images"], "Blender") == "4 filters",
            "more than one kind of filter says how many");

        // The count of the set the footer reports.
        Check(CompactUi.FilesFilteredCount(3, 10, false, false, false) == "3 of 10 shown" &&
            CompactUi.FilesFilteredCount(1234, 5000, false, false, false) == $"{1234:N0} of {5000:N0} shown" &&
            CompactUi.FilesFilteredCount(3, 10, true, true, false) == "looking below…" &&
            CompactUi.FilesFilteredCount(3, 10, true, false, false) == "3 found below" &&
            CompactUi.FilesFilteredCount(2000, 10, true, false, true) == $"{2000:N0} found below (the first 2,000)",
            "the footer says N of M shown, or what the look below found");

        // MCP Arrange Files read-back: the rows of a listing, narrowed by the same filter.
        var panel = WorkspaceLayout.Create(PanelKind.Files)!;
        // Gives the panel a location matching the C:\x paths that Folder and Jobs build.
        panel.FilesLocation = FilesLocation.ForFolder("C:\\x");
        // A synthetic listing with one folder and four files of different kinds, passed straight
        // to the read-back preparation without touching the disk.
        var readListing = new FolderListing("C:\\x", [Folder("Dir"), Jobs("a.png"), Jobs("b.wav"), Jobs("c.blend"), Jobs("d.txt")],
            DateTime.UtcNow, false, null);

        // Sorts names case-insensitively so the expected arrays do not depend on the read-back's
        // own order; this places Dir after a.png and b.wav.
        string[] Names(FilesNarrowing? narrowing) =>
            CompactUi.PrepareMcpBrowseRows(panel, readListing, null, new FilterQuery(), false, false,
                    FolderUse.Under([], "C:\\x", DateTime.UtcNow), CancellationToken.None, narrowing)
                .Select(e => e.Name)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToArray();

        // gimp keeps only c.blend here because it selects Blender and the cache resolved .blend
        // earlier. A null narrowing lets all five rows through.
        Check(Names(null).Length == 5 &&
            Names(Kinds("Images")).SequenceEqual(["a.png", "Dir"]) &&
            Names(Kinds("Images", "Audio")).SequenceEqual(["a.png", "b.wav", "Dir"]) &&
            Names(gimp).SequenceEqual(["c.blend", "Dir"]),
            "the MCP Files rows keep only what the kinds and the program allow, folders included");

        // Settings: kinds and the Opens with program round-trip, in order and tidied.
        var dir = Path.Combine(runtime, "file-assoc-settings-" + Guid.NewGuid().ToString("N")[..8]);
        // A fresh scratch folder with a random suffix, so this run's settings file stays apart
        // from other runs.
        Directory.CreateDirectory(dir);
        var tab = TestTabs.Own(WorkspaceLayout.CreateTab("Files"), "My files");
        var filesPanel = tab.Panels.First(p => p.Kind == PanelKind.Files);
        // Version 26 marks this as an old save. Removing the new properties below makes it look
        // like one written before they existed.
        var settings = new UserSettings { Version = 26, FirstRunVersion = 1, Workspaces = [tab] };
        // Serializing to a JsonNode lets the panel's properties be removed or overwritten by hand
        // before the file is written.
        var savedJson = JsonSerializer.SerializeToNode(settings)!.AsObject();
        var savedPanel = savedJson["Workspaces"]![0]!["Panels"]!.AsArray()
            .Single(node => node!["Id"]!.GetValue<string>() == filesPanel.Id)!.AsObject();

        // A version 26 file has no such properties, and they come back as none.
        savedPanel.Remove("FilesKinds");
        savedPanel.Remove("FilesOpensWith");
        File.WriteAllText(Path.Combine(dir, "settings.json"), savedJson.ToJsonString());
        var reloaded = UserSettings.Load(dir);
        // Loading raises the version to 30 and fills the missing properties with an empty kind
        // list and an empty program key.
        Check(reloaded.Version == 30 &&
            reloaded.Workspaces.Single(t => t.Id == tab.Id).Panel(filesPanel.Id) is { FilesKinds.Length: 0, FilesOpensWith: "" },
            "a version 26 file loads with no kind and no program");

        // Kinds come back known, once, in the menu's order, and the program key whole.
        savedPanel["FilesKinds"] = new JsonArray("audio", "Nope", "Images", "Images", null);
        // The key has surrounding spaces that loading must trim. The kinds list mixes case, an
        // unknown name, a duplicate and a null.
        savedPanel["FilesOpensWith"] = "  C:\\Apps\\blender.exe  ";
        File.WriteAllText(Path.Combine(dir, "settings.json"), savedJson.ToJsonString());
        // Load then Save rewrites the file from the tidied settings, so the second Load checks
        // what a save really keeps.
        UserSettings.Load(dir).Save(dir);
        var deserialized = UserSettings.Load(dir);
        // Copy is checked too, so duplicated settings must keep both kinds.
        Check(deserialized.Workspaces.Single(t => t.Id == tab.Id).Panel(filesPanel.Id) is { FilesKinds: ["Images", "Audio"], FilesOpensWith: "C:\\Apps\\blender.exe" } &&
            deserialized.Copy().Workspaces.Single(t => t.Id == tab.Id).Panel(filesPanel.Id) is { FilesKinds.Length: 2 },
            "kinds and program are tidied on load and survive a save and a copy");

        // A hand-edited null list is just none, not a crash.
        savedPanel["FilesKinds"] = null;
        // These are explicit JSON nulls, not missing properties, and they must load as empty
        // values.
        savedPanel["FilesOpensWith"] = null;
        File.WriteAllText(Path.Combine(dir, "settings.json"), savedJson.ToJsonString());
        Check(UserSettings.Load(dir).Workspaces.Single(t => t.Id == tab.Id).Panel(filesPanel.Id) is { FilesKinds.Length: 0, FilesOpensWith: "" },
            "a hand-edited null kind list or program is read as none");

        // Passes the local Check so the window checks share the counter and the stop on failure.
        WindowAndReadback(runtime, Check);
        Console.WriteLine($"PASS {checks} file association checks.");
    }

    /// <summary>The window and Arrange Files read-back against a real session on a real folder.</summary>
    private static void WindowAndReadback(string runtime, Action<bool, string> check)
    {
        // Separate scratch folders for the session cache and the test folder, each with a random
        // suffix. The test folder holds a Dir folder and four empty files.
        var cacheFolder = Path.Combine(runtime, "file-assoc-cache-" + Guid.NewGuid().ToString("N")[..8]);
        var folder = Path.Combine(runtime, "file-assoc-fixture-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(cacheFolder);
        Directory.CreateDirectory(Path.Combine(folder, "Dir"));
        foreach (var name in new[] { "model.blend", "other.fbx", "pic.png", "note.txt" })
            File.WriteAllText(Path.Combine(folder, name), "");
        // The session and the UI below are disposed by using when the method ends.
        using var session = new SessionController(cacheFolder);
        // Two tabs, the second with a Files panel on the fixture folder.
        var settings = session.Settings;
        var first = WorkspaceLayout.CreateTab("Blank");
        var second = WorkspaceLayout.CreateTab("Blank");
        var panel = WorkspaceLayout.Create(PanelKind.Files)!;
        panel.FilesLocation = FilesLocation.ForFolder(folder);
        // The Files panel sits only on the second tab, while the first tab is the active one.
        WorkspaceLayout.Place(second, panel, null, DockZone.Center, 0.5f);
        settings.Workspaces = [first, second];
        settings.ActiveWorkspace = 0;
        // The MCP level is set to Arrange for the get_panel read-back below.
        settings.McpLevel = McpLevel.Arrange;
        // The three callbacks do nothing, and RuntimeFolder points at the scratch cache folder.
        using var ui = new CompactUi(session, () => { }, () => { }, () => { }, false) { RuntimeFolder = cacheFolder };

        // Arrange Files's answer for the panel: the names of the rows it lists, sorted here by name.
        string[] Names()
        {
            // Asks get_panel for this panel's id through the MCP entry point.
            var answer = ui.McpAnswer("file-association-tests", "get_panel",
                JsonSerializer.SerializeToElement(new { panel = panel.Id }), _ => { }, CancellationToken.None);
            // The answer may be a Task<object>; it is waited on synchronously so Names stays a
            // plain function.
            var payload = answer is Task<object> pending ? pending.GetAwaiter().GetResult() : answer;
            // Serialized by its runtime type so the rows property can be read back as JSON.
            var reply = JsonSerializer.SerializeToElement(payload, payload.GetType());
            var rows = reply.GetProperty("rows");
            // The first cell of each row is taken as the name.
            return rows.EnumerateArray().Select(row => row[0].GetString()!)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        // Gives the UI a cache built on Fake and resolves the test folder's extensions
        // synchronously, so the chip and read-back see Blender for .blend without waiting.
        var associations = new FileAssociations(Fake);
        ui.Associations = associations;
        associations.ResolveNow([".blend", ".fbx", ".png", ".txt"]);

        // The chip: a name is in quotes, a kind is its name, the program is its app's name.
        check(!ui.FilesFilterActive(panel) && ui.FilesFilterChip(panel) is null, "a Files panel with no filter has no chip");
        // Filter text alone makes the panel filtered, and the chip shows it in quotes.
        panel.Filter = new FilterQuery { Text = "rig" };
        check(ui.FilesFilterActive(panel) && ui.FilesFilterChip(panel) == "\"rig\"", "the name filter alone is the chip, in quotes");
        panel.FilesKinds = ["Images"];
        check(ui.FilesFilterChip(panel) == "2 filters", "a name and a kind are two filters");
        // Clearing sets Filter to null and empties the kinds and the program together.
        ui.ClearFilesFilters(panel);
        check(!ui.FilesFilterActive(panel) && ui.FilesFilterChip(panel) is null && panel.Filter is null &&
            panel.FilesKinds.Length == 0 && panel.FilesOpensWith.Length == 0,
            "Clear filters turns the name, the kinds and the program off");
        panel.FilesKinds = ["Images", "Audio"];
        check(ui.FilesFilterActive(panel) && ui.FilesFilterChip(panel) == "Images, Audio", "two kinds are named in the chip");
        panel.FilesKinds = [];
        // The chip uses the label resolved from the UI's cache, Blender, not the key.
        panel.FilesOpensWith = Blender.Key;
        check(ui.FilesFilterActive(panel) && ui.FilesFilterChip(panel) == "Opens with Blender", "a program alone is the chip, by its resolved name");
        panel.FilesKinds = ["Images"];
        ui.ClearFilesFilters(panel);
        check(!ui.FilesFilterActive(panel) && panel.FilesKinds.Length == 0 && panel.FilesOpensWith.Length == 0, "Clear filters works with no name filter on");

        // The read-back lists what the window lists under each filter.
        check(Names().SequenceEqual(["Dir", "model.blend", "note.txt", "other.fbx", "pic.png"]),
            "the Files readback with no filter lists every row");
        // Dir stays in every filtered read-back, as it does in the window.
        panel.FilesKinds = ["Images"];
        check(Names().SequenceEqual(["Dir", "pic.png"]),
            "the Files readback with a kind filter on returns only the rows the window lists");
        // 3D covers model.blend and other.fbx, and Documents covers note.txt, per the expected
        // names; pic.png is left out.
        panel.FilesKinds = ["3D", "Documents"];
        check(Names().SequenceEqual(["Dir", "model.blend", "note.txt", "other.fbx"]),
            "several kinds union in the readback, and folders stay");
        panel.FilesKinds = [];
        panel.FilesOpensWith = Blender.Key;
        // other.fbx belongs to FBX Review in the cache and note.txt has no program, so only
        // model.blend and Dir remain.
        check(Names().SequenceEqual(["Dir", "model.blend"]),
            "the Files readback with a program on returns only that program's files, from the same cache");
        // Resets the program so the panel is left unfiltered.
        panel.FilesOpensWith = "";
    }

    /// <summary>A file row in the test folder, for the narrowing and listing checks.</summary>
    internal static BrowseEntry Jobs(string name, bool hidden = false) =>
        new("C:\\x\\" + name, name, false, 1, null, hidden);
}
