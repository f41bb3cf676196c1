namespace BrariVo;

public sealed partial class DockWorkspaceSettings {
    /// <summary>
    /// Repairs a restored document in place: the one version there is, a layout state that is
    /// plausible docking state or none, known panels only, and at most
    /// <see cref="MaximumArrangements"/> named arrangements, each held to the same rules.
    /// </summary>
    public void Normalize() {
        Version = 1;
        ActiveArrangement = (ActiveArrangement ?? "").Trim();
        if (ActiveArrangement.Length == 0) ActiveArrangement = "Overview";
        if (!ValidIni(LayoutIni)) LayoutIni = "";
        OpenPanels = Known(OpenPanels);
        // Unnamed arrangements are dropped; a repeated name keeps its first arrangement.
        Arrangements = (Arrangements ?? [])
            .Where(static a => a is not null && !string.IsNullOrWhiteSpace(a.Name))
            .DistinctBy(static a => a.Name.Trim(), StringComparer.Ordinal)
            .Take(MaximumArrangements)
            .Select(static a => new WorkspaceArrangement {
                Name = a.Name.Trim(),
                Ini = ValidIni(a.Ini) ? a.Ini : "",
                OpenPanels = Known(a.OpenPanels),
            })
            .ToList();
    }

    private static HashSet<string> Known(IEnumerable<string>? panels) =>
        new((panels ?? []).Where(static id => PanelIds.Contains(id, StringComparer.Ordinal)), StringComparer.Ordinal);
}
