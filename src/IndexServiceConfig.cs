using System.Text.Json;

namespace BrariVo;

/// <summary>
/// The installed service's configuration, service.json: the accounts (by SID) that may use its pipe,
/// the viewer each of them registered for the tray to open, and whether the service keeps last-write
/// dates. A configuration without SearchDates keeps dates off.
/// </summary>
public sealed record IndexServiceConfig(string[] Users, Dictionary<string, string> Viewers, bool SearchDates = false)
{
    public const string FileName = "service.json";

    /// <summary>Where the installed service keeps it: beside its copy in Program Files, where only administrators write.</summary>
    public static string InstalledFolder => Path.Combine(IndexServiceSetup.Folder, "configuration");

    /// <summary>The configuration in <paramref name="folder"/>; an empty one where none was written yet.</summary>
    public static IndexServiceConfig Load(string folder)
    {
        IndexServiceConfig? config;
        try { config = JsonSerializer.Deserialize<IndexServiceConfig>(File.ReadAllText(Path.Combine(folder, FileName))); }
        catch (Exception missing) when (missing is FileNotFoundException or DirectoryNotFoundException) { config = null; }
        return config is null ? new([], new())
            : config with { Users = config.Users ?? [], Viewers = config.Viewers ?? new() };
    }

    public static IndexServiceConfig LoadInstalled() => Load(InstalledFolder);

    /// <summary>Writes it beside the installed copy; a reader never sees half a file.</summary>
    public void SaveInstalled()
    {
        Directory.CreateDirectory(InstalledFolder);
        var file = Path.Combine(InstalledFolder, FileName);
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(this));
        File.Move(file + ".tmp", file, overwrite: true);
    }
}
