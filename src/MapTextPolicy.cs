namespace BrariVo;

internal static class MapTextPolicy
{
	public static SceneItem[] Candidates(SceneSnapshot scene,
		string selectedKey, string? hoveredKey = null, Func<SceneItem, bool>? include = null)
	{
		// The footprint is measured on X and Z only; height is ignored.
		float Area(SceneItem item) =>
			(item.Maximum.X - item.Minimum.X) * (item.Maximum.Z - item.Minimum.Z);
		if (scene is null) {
			return [];
		}
		// Depth is measured from the chosen focus, or from the root when there is none.
		string focus = Focus(scene);
		// Up to 160 visible folders and 160 visible files compete for names, each closest first
		// with larger footprints winning ties; together they are then ordered closest first so
		// the spatial grid's first registration is also the closest.
		var everythingVisible = scene.Items.Where(
			i => !i.IsProcess && !i.IsNetwork && (include is null || include(i))).ToArray();
		// Folders and files each have their own cap, so a large number of files cannot crowd out
		// every folder name.
		var directories = everythingVisible.Where(i => i.IsDirectory)
			.OrderBy(i => Depth(i.Path, focus)).ThenByDescending(Area).Take(160);
		var files = everythingVisible.Where(i => !i.IsDirectory)
			.OrderBy(i => Depth(i.Path, focus)).ThenByDescending(Area).Take(160);

		var reserved = directories.Concat(files).OrderBy(i => Depth(i.Path, focus))
			.ThenByDescending(Area);
		// Processes, network rows and the selected and hovered items always follow.
		return reserved.Concat(scene.Items.Where(i =>
			i.IsProcess || i.IsNetwork || i.Key == selectedKey || i.Key == hoveredKey))
			.DistinctBy(i => i.Key).ToArray();
	}

	public static bool DeeperNameAllowed(string path, int depth,
		ISet<string> shownFolders, Func<string, bool> nameSpotVisible)
	{
		// Items at depth 0 or 1 are named without conditions.
		if (depth <= 1) {
			return true;
		}
		string parent = Paths.Parent(path);
		// A deeper name is shown only when its parent folder's name is shown, or when the parent's
		// name spot is off screen.
		return shownFolders.Contains(parent) || !nameSpotVisible(parent);
	}

	public static string Focus(SceneSnapshot scene) =>
		scene.Focus.Length > 0 ? scene.Focus : scene.Root;

	public static int Depth(string path, string focus)
	{
		// Counts separators below the focus; the focus itself and paths outside it are depth 0.
		if (focus.Length == 0 || path.Length <= focus.Length || !Paths.Under(path, focus)) {
			return 0;
		}
		int depth = 0;
		// The scan starts at the focus length with trailing separators removed, so C:\a\ and C:\a
		// give the same depth, e.g. C:\a\b\c has depth 2.
		for (int separator = focus.TrimEnd('\\', Path.DirectorySeparatorChar).Length; separator < path.Length; separator++) {
			if (path[separator] == '\\' || path[separator] == Path.DirectorySeparatorChar) {
				depth++;
			}
		}
		return depth;
	}

	public static bool CountsVisible(TabContext settings) =>
		settings.ShowMapText && settings.ShowIndicatorCounts;
	public static bool TooltipsVisible(TabContext settings) =>
		settings.ShowMapText && settings.ShowMapTooltips;

	public static bool LabelVisible(TabContext settings, SceneItem item, bool important, float projected, float scale,
		FilesystemViewMode view = FilesystemViewMode.DiskMap)
	{
		if (!settings.ShowMapText || item.IndicatorHidden) {
			return false;
		}
		bool category = item.IsProcess
			? settings.ShowProcessLabels
			: item.IsNetwork ? settings.ShowNetworkLabels
				: item.IsDirectory ? settings.ShowFolderLabels
					: settings.ShowFileLabels;
		if (!category) {
			return false;
		}
		// In this mode, size never earns a label.
		if (settings.MapLabelMode == MapLabelMode.HoveredOrSelected) {
			return important;
		}
		if (settings.MapLabelMode == MapLabelMode.Always || important) {
			return true;
		}
		// Network rows are labelled only when important or always shown; processes and
		// exploration views need less projected room than disk-map entries.
		return item.IsNetwork ? false : projected >= (item.IsProcess ? 28 :
			FilesystemViews.IsExploration(view) ? 24 : 70) * scale;
	}
}
