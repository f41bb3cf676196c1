using System.Text.Json;

namespace BrariVo;

/// <summary>
/// Folder use: which folders the Files panel counts as visited, how their scores fade, the
/// warmth their parent's list shows, and what survives in the settings file.
/// </summary>
public static class FolderUseTests
{
    public static void Run(string runtime)
    {
        int checks = 0;
        void Check(bool condition, string description)
        {
            if (!condition) throw new InvalidOperationException("Folder use: " + description);
            checks++;
        }

        string root = Path.Combine(runtime, "folder-use");
        string work = Path.Combine(root, "Work");
        string report = Path.Combine(work, "Projects", "Report");
        string other = Path.Combine(root, "Other");
        var at = new DateTime(2026, 10, 8, 12, 0, 0, DateTimeKind.Utc);

        // A folder counts once it has been shown for two seconds, and going back to the folder
        // counted last counts nothing.
        var visit = new FolderUse.Visit();
        visit.Ask(work);
        Check(visit.Due(work, true, at) is null && visit.Due(work, true, at.AddSeconds(1)) is null
            && visit.Due(work, true, at.AddSeconds(2)) == work,
            "a listed folder becomes a visit after it has been shown for two seconds");
        visit.Ask(work);
        visit.Due(work, true, at.AddSeconds(3));
        Check(visit.Due(work, true, at.AddSeconds(6)) is null, "the same folder is not counted twice in a row");

        // Each visit adds one to a score that halves every thirty days; two spellings of a folder
        // are one folder.
        var store = new List<FolderUseEntry>();
        FolderUse.Observe(store, work, at);
        FolderUse.Observe(store, work.ToUpperInvariant(), at.AddDays(30));
        Check(store is [{ Opens: 2 } entry] && Math.Abs(entry.Score - 1.5) < 1e-9,
            "a second visit thirty days later adds one to half the first");

        // A parent's list shows each child warmed by everything under it; a folder seen once
        // stays plain.
        FolderUse.Observe(store, report, at.AddDays(30));
        FolderUse.Observe(store, other, at.AddDays(30));
        var heat = FolderUse.Under(store, root, at.AddDays(30));
        Check(heat.Count == 2 && heat[work] is { Opens: 3, Warmth: > 0f } warm && Math.Abs(warm.Score - 2.5) < 1e-9
                && heat[other].Warmth is null,
            "a child folder carries the use of the folders below it");

        // What the settings file remembers comes back without damaged, doubled or scoreless
        // folders, and no visit lies in the future.
        string saved = Path.Combine(root, "settings");
        Directory.CreateDirectory(saved);
        var now = DateTime.UtcNow;
        File.WriteAllText(Path.Combine(saved, "settings.json"), JsonSerializer.Serialize(new UserSettings
        {
            FolderUse =
            [
                new FolderUseEntry { Folder = work, Score = 3, Opens = 4, LastUtc = now.AddDays(2) },
                new FolderUseEntry { Folder = work.ToUpperInvariant(), Score = 9, Opens = 9, LastUtc = now },
                new FolderUseEntry { Folder = "", Score = 5, Opens = 1, LastUtc = now },
                new FolderUseEntry { Folder = other, Score = 0, Opens = 1, LastUtc = now },
            ]
        }));
        var loaded = UserSettings.Load(saved).FolderUse;
        Check(loaded is [{ Score: 3, Opens: 4 } kept] && kept.Folder == work && kept.LastUtc <= DateTime.UtcNow,
            "a damaged folder-use memory loads without its damaged entries");

        Console.WriteLine($"PASS {checks} folder use checks.");
    }

    /// <summary>
    /// A Files panel read over MCP carries the Opens column: each listed folder with the visits
    /// counted in it and below it, and nothing for a file or a folder never opened.
    /// </summary>
    public static async Task McpFilesAsync(string runtime, Action<bool, string> check)
    {
        string cache = Path.Combine(runtime, "folder-use-mcp-cache"), folder = Path.Combine(runtime, "folder-use-mcp");
        Directory.CreateDirectory(cache);
        Directory.CreateDirectory(Path.Combine(folder, "Often", "Inner"));
        Directory.CreateDirectory(Path.Combine(folder, "Never"));
        File.WriteAllText(Path.Combine(folder, "note.txt"), "");
        using var session = new SessionController(cache);
        // The Files panel sits on a tab that is not shown, so the rows come from the MCP read.
        var settings = session.Settings;
        var shown = WorkspaceLayout.CreateTab("Blank");
        var files = WorkspaceLayout.CreateTab("Blank");
        var panel = WorkspaceLayout.Create(PanelKind.Files)!;
        panel.FilesLocation = FilesLocation.ForFolder(folder);
        WorkspaceLayout.Place(files, panel, null, DockZone.Center, 0.5f);
        settings.Workspaces = [shown, files];
        settings.ActiveWorkspace = 0;
        settings.McpLevel = McpLevel.Arrange;
        settings.FolderUse =
        [
            new FolderUseEntry { Folder = Path.Combine(folder, "Often"), Score = 2, Opens = 2, LastUtc = DateTime.UtcNow },
            new FolderUseEntry { Folder = Path.Combine(folder, "Often", "Inner"), Score = 1, Opens = 1, LastUtc = DateTime.UtcNow },
        ];
        using var ui = new CompactUi(session, () => { }, () => { }, () => { }, false) { RuntimeFolder = cache };

        var answer = ui.McpAnswer("folder-use-tests", "get_panel",
            JsonSerializer.SerializeToElement(new { panel = panel.Id }), _ => { }, CancellationToken.None);
        var payload = answer is Task<object> pending ? await pending : answer;
        var reply = JsonSerializer.SerializeToElement(payload, payload.GetType());
        // Opens is the column after the five every Files read carries; the first cell is the name.
        var opens = reply.GetProperty("rows").EnumerateArray().ToDictionary(row => row[0].GetString()!, row => row[5]);
        check(reply.GetProperty("columns")[5].GetString() == "Opens" && opens["Often"].GetInt32() == 3
                && opens["Never"].ValueKind == JsonValueKind.Null && opens["note.txt"].ValueKind == JsonValueKind.Null,
            "a Files panel read over MCP gives each folder its opens, with those below it, and a file none");
    }
}
