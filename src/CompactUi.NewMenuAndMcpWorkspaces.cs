/*
 * Builds the New submenu for a folder and carries out each choice one of three ways: BrariVo
 * writes the item itself, Windows' own shell menu makes it, or a registered program is started.
 * The made item is then selected in the panel showing the folder, or raised as a rename on its
 * own. It also holds the titlebar word buttons and menu-row helpers, and the MCP tools that read,
 * check and apply workspace definitions. Applying validates the arguments, replays a repeated
 * create by request_id, checks revision, paths, permission and capacity, then inserts a new tab or
 * merges into the existing one. Before saving the layout, the merge clears each changed panel's
 * cached state.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Numerics;
using System.Text.Json;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
	/// <summary>The folder New composes into, with the panel viewing it (if any) that holds the changes: the momentary
	/// request both the command bar and a panel's right-click name.</summary>
	private void DrawNewMenu(string folder, PanelState? panel)
	{
		// The submenu is drawn disabled unless the folder is a fully qualified path outside the
		// internal recycle area and the UI is not Frozen.
		bool composes = Path.IsPathFullyQualified(folder) && !RecyclePaths.IsInternal(folder) && !Frozen;
		bool opened = ImGui.BeginMenu("New",
			composes);
		// Record and Tip run before the early return, so the New row itself gets them whether or
		// not its submenu is open.
		Record("context.new");
		Tip("A new item in this folder, of the kinds Explorer's New menu offers on this PC. It is selected for its name; Undo takes it away while it is unchanged.");
		if (!opened)
			return;
		// The F7 hint appears only when the panel shows this very folder, which is the same test
		// NewFolderIn uses to pick the panel's own new-folder path.
		if (ImGui.MenuItem("Folder", panel != null && ShowsFolder(panel, folder) ? "F7" : ""))
			this.NewFolderIn(folder, panel);
		Record("context.new.folder");
		ShellNewEntry[]? catalog = ShellNewCatalog();
		// The key joins shellMenuEpoch and the folder, so a different folder or a new epoch asks
		// Windows again instead of reusing a prepared menu.
		var menu = Prepare(ref newMenu, "new\n" + shellMenuEpoch + "\n" + folder,
			() => ShellMenus.NewMenuAsync(folder), items => items);
		// Both the prepared menu and the catalog must be ready. Until then a placeholder is shown
		// and Animated is set, and the menu is still closed, because BeginMenu returned true.
		if (!menu.Ready || catalog == null)
		{
			TextDisabled("Asking Windows…");
			this.Animated = true;
			EndMenu();
			return;
		}
		// Choices marked First are drawn above the separator and the rest below it. When the list
		// came from the registry, menu.View is null here, and DrawNewChoice's view check then
		// skips the Windows route.
		NewChoice[] choices = NewChoices(menu, catalog);
		foreach (var choice in choices.Where(c => c.First))
			DrawNewChoice(choice, folder, panel, menu.View!);
		Separator();
		foreach (var choice in choices.Where(c => !c.First))
			DrawNewChoice(choice, folder, panel, menu.View!);
		// A non-empty Error means NewChoices built the rows from the catalog, and the reason is
		// shown under them.
		if (menu.Error.Length > 0)
		{
			ImGui.PushTextWrapPos(ImGui.GetFontSize() * 24f);
			TextDisabled("Windows' own list is unavailable, so these come from the registry: " + menu.Error);
			ImGui.PopTextWrapPos();
		}
		EndMenu();
	}

	private void DrawNewChoice(NewChoice choice, string folder, PanelState? panel, ShellMenuView view)
	{
		// ImGui treats text after "##" as a hidden ID suffix, so it is broken apart to keep the
		// whole label visible.
		if (ImGui.MenuItem(choice.Label.Replace("##", "# #", StringComparison.Ordinal)))
		{
			// The routes are tried in order: an entry BrariVo makes, then a Windows item (only
			// with a view), then a catalogued Command. A choice that matches none does nothing
			// when clicked.
			if (choice.Entry is { BrariVoMakes: true } entry)
				NewByBrariVo(folder, panel, entry with { Name = choice.Label });
			else if (choice.Windows is { } windows && view != null)
				NewByWindows(folder, panel, view, windows, choice.Rename);
			else if (choice.Entry is { Kind: ShellNewKind.Command } command)
				NewByCommand(folder, command);
		}
		Record("context.new." + choice.Label);
	}

	/// <summary>Windows' own items first (in group order), then, when its menu lacks one, a plain text document filed
	/// in extension order.</summary>
	private static NewChoice[] NewChoices(PreparedShellMenu menu, ShellNewEntry[] catalog)
	{
		// Catalog entries without an extension are dropped. For each extension, compared ignoring
		// case, only the first entry is kept.
		var byExtension = catalog.Where(e => e.Extension.Length > 0).GroupBy(e => e.Extension, StringComparer.OrdinalIgnoreCase)
			.ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
		var choices = new List<NewChoice>();
		if (menu.View is { } view)
		{
			// NewFolder is skipped because the Folder row is already drawn above. Disabled Windows
			// items are left out.
			foreach (var (_, item) in ShellMenuRules.Commands(view.Items, ""))
				if (!item.Verb.Equals("NewFolder", StringComparison.OrdinalIgnoreCase) && !item.Disabled)
				{
					// A link is always placed before the separator and never renamed. A catalog
					// entry is attached only when BrariVo makes that kind, and Rename defaults to
					// true with no entry. For example, ".docx" with an entry of Rename true and
					// BeforeSeparator false gives Rename true and First false.
					bool link = item.Verb.Equals("NewLink", StringComparison.OrdinalIgnoreCase);
					var entry = item.Verb.StartsWith('.') ? byExtension.GetValueOrDefault(item.Verb) : null;
					choices.Add(new(item.Text, entry is { BrariVoMakes: true } ? entry : null, item, Rename: !link && (entry?.Rename ?? true),
						First: link || (entry?.BeforeSeparator ?? false)));
				}
		}
		else
			// Without Windows' own list, the catalogued kinds are offered.
			foreach (var entry in catalog.Where(e => e.Kind is not (ShellNewKind.Folder or ShellNewKind.Handler)))
				choices.Add(new(entry.Name, entry, null, entry.Rename, entry.BeforeSeparator));
		// A plain text document is added only when no choice, from either source, already has the
		// ".txt" verb or extension.
		if (!choices.Any(c => c.Windows?.Verb.Equals(".txt", StringComparison.OrdinalIgnoreCase) == true
			|| c.Entry?.Extension.Equals(".txt", StringComparison.OrdinalIgnoreCase) == true))
		{
			// The insertion point is the first non-First choice whose verb or extension sorts
			// after ".txt". For [.lnk (First), .bmp, .zip], .bmp sorts before and .zip after, so
			// the document goes in at index 2. A choice with neither value compares as null, which
			// sorts first.
			int alphabetical = choices.FindIndex(c => !c.First && string.Compare(c.Windows?.Verb ?? c.Entry?.Extension, ".txt", StringComparison.OrdinalIgnoreCase) > 0);
			var plain = new NewChoice(ShellNew.TextDocument.Name, ShellNew.TextDocument, null, true, false);
			if (alphabetical < 0)
				choices.Add(plain);
			else
				choices.Insert(alphabetical, plain);
		}
		return [.. choices];
	}

	/// <summary>
	/// Only a Files panel on a file-system location whose normalized folder equals this one,
	/// ignoring case, counts as showing it.
	/// </summary>
	private bool ShowsFolder(PanelState panel, string folder) => panel.Kind == PanelKind.Files && panel.FilesLocation.IsFileSystem
		&& Paths.Normalize(panel.Folder).Equals(Paths.Normalize(folder), StringComparison.OrdinalIgnoreCase);

	/// <summary>New ▸ Folder, from either source: in Files this is Create new (F7's edit also); elsewhere it is
	/// made through the shell and recorded in FileJobs for undo.</summary>
	private void NewFolderIn(string folder, PanelState? panel)
	{
		// When a panel shows the folder, the panel's own new-folder flow handles it.
		if (panel != null && this.ShowsFolder(panel, folder))
		{
			FilesNewFolder(panel);
			return;
		}
		// Otherwise the shell makes the folder, which is recorded in Jobs when present, reported,
		// refreshed in the browser and then landed with rename on.
		Shell(_ =>
		{
			string made = ShellActions.NewFolder(folder);
			this.Jobs?.RecordFolder(made);
			session.ReportMessage($"Made {Paths.Name(made)} in {Paths.Name(folder)}.");
			session.Browser.Refresh(folder);
			this.LandNewItem(made, folder, panel, rename: true);
		});
	}

	/// <summary>A catalogued item BrariVo makes itself: off the UI thread, reported when made, refreshed so it is
	/// already there.</summary>
	private void NewByBrariVo(string folder, PanelState? panel, ShellNewEntry entry)
	{
		// Jobs is read on the calling thread before going async, and the background work uses that
		// captured value.
		FileJobs? jobs = this.Jobs;
		this.Run(async () =>
		{
			string made;
			try
			{
				// Creating and recording run on the thread pool. Only IO, access,
				// invalid-operation and argument errors become a message, and other exceptions
				// propagate out of the delegate.
				made = await Task.Run(() =>
				{
					string result = ShellNew.Create(entry, folder);
					jobs?.RecordNew(result);
					return result;
				});
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
			{
				session.ReportMessage(exception.Message);
				return;
			}
			// After the await the UI may have been disposed, and then nothing further is touched.
			if (this.disposed)
				return;
			session.ReportMessage($"Made {Paths.Name(made)} in {Paths.Name(folder)}.");
			session.Browser.Refresh(folder);
			this.LandNewItem(made, folder, panel, entry.Rename);
		});
	}

	/// <summary>A kind Windows makes itself through its own New menu, asked at the cursor on behalf of the owner
	/// window; the extension tells the new item apart when it lands.</summary>
	private void NewByWindows(string folder, PanelState? panel, ShellMenuView view, ShellMenuItem item, bool rename)
	{
		// The cursor and owner window are captured at click time. The extension is the verb itself
		// when it starts with '.', ".lnk" for NewLink, and otherwise empty, which NewArrival
		// treats as any extension.
		var request = new NewByWindowsRequest
		{
			ui = this,
			folder = folder,
			view = view,
			item = item,
			panel = panel,
			rename = rename,
			at = ShellMenuClient.Cursor(),
			owner = this.OwnerWindow?.Invoke() ?? nint.Zero,
			extension = item.Verb.StartsWith('.') ? item.Verb : item.Verb.Equals("NewLink", StringComparison.OrdinalIgnoreCase) ? ".lnk" : "",
		};
		this.Run(request.Invoke);
	}

	private void NewByCommand(string folder, ShellNewEntry entry)
	{
		Shell(_ =>
		{
			// The path comes from the entry's stem and extension in this folder. If no start info
			// can be built from the command, this throws.
			string made = ShellNew.FreePath(folder, entry.Stem, entry.Extension);
			var start = ShellNew.CommandStart(entry.Command, made) ?? throw new InvalidOperationException("That kind of item names no program to make it.");
			start.WorkingDirectory = folder;
			try
			{
				// The process is started and its handle released at once, without waiting, so the
				// item may not exist yet when the message is reported. Nothing is selected or
				// landed here.
				Process.Start(start)?.Dispose();
			}
			catch (Win32Exception exception)
			{
				// A start failure is rewrapped as InvalidOperationException, keeping Windows'
				// message and the original as inner exception.
				throw new InvalidOperationException("Windows could not start the program that makes it: " + exception.Message, exception);
			}
			session.ReportMessage($"Asked {Path.GetFileNameWithoutExtension(start.FileName)} to make {Paths.Name(made)}.");
		});
	}

	/// <summary>The folder's own names, read once before a new item is requested, or null when they cannot be read
	/// (read failure, or a folder of more names than the landing scan would walk).</summary>
	private static HashSet<string>? FolderNames(string folder)
	{
		try
		{
			// Names are compared ignoring case, so a later listing's names match regardless of
			// case.
			var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (string path in Directory.EnumerateFileSystemEntries(folder))
			{
				names.Add(Path.GetFileName(path));
				// The set gives up at McpPanelRowLimit + 1 names, the same bound NewArrival scans,
				// so the before and after views cover comparable entries.
				if (names.Count > McpPanelRowLimit)
					return null;
			}
			return names;
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			return null;
		}
	}

	/// <summary>The item just made, whatever Windows named it: the newest item in the folder of the requested
	/// extension that was NOT there before the request — so an item of a kind made before cannot be mistaken for the
	/// new one, and nothing is returned when nothing new arrived.</summary>
	private static string? NewArrival(string folder, HashSet<string> before, string extension)
	{
		try
		{
			// Only the first McpPanelRowLimit + 1 entries are scanned. Names seen before are
			// excluded, along with, when an extension is given, names without that suffix. The
			// newest by creation time wins, and null means nothing new matched.
			return new DirectoryInfo(folder).EnumerateFileSystemInfos().Take(McpPanelRowLimit + 1)
				.Where(entry => !before.Contains(entry.Name) && (extension.Length == 0 || entry.Name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)))
				.OrderByDescending(entry => entry.CreationTimeUtc).FirstOrDefault()?.FullName;
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			return null;
		}
	}

	/// <summary>Where a new item goes next: selected in the panel showing its folder, and edited there when it is to
	/// be renamed; otherwise the rename request is raised on its own.</summary>
	private void LandNewItem(string made, string folder, PanelState? panel, bool rename)
	{
		// The new item replaces the selection and becomes anchor and cursor. SelectWhenListed and
		// EditWhenListed hold it for 5 seconds so it can still be selected or edited once it
		// appears in the listing, and the panel takes focus.
		if (panel != null && this.ShowsFolder(panel, folder))
		{
			var files = this.FilesOf(panel);
			files.Selected.Clear();
			files.Selected.Add(made);
			files.Anchor = files.Cursor = made;
			files.ScrollToCursor = true;
			files.SelectWhenListed = new[] { made };
			files.SelectUntilUtc = DateTime.UtcNow.AddSeconds(5);
			if (rename)
			{
				files.EditWhenListed = made;
				files.EditUntilUtc = DateTime.UtcNow.AddSeconds(5);
			}
			this.focusedPanel = panel.Id;
			return;
		}
		// With no panel showing the folder, a standalone rename request is raised with the current
		// name and whether it is a directory, and any earlier action error is cleared.
		if (rename)
		{
			this.renameRequest = new RenameRequest(made, Paths.Name(made), Directory.Exists(made));
			this.renameInput = this.renameRequest.Name;
			this.actionError = "";
			this.actionRequested = true;
		}
	}

	/// <summary>The shared width of a titlebar word slot: wide enough for every text it draws, so Show/Hide flips
	/// states without the slot—and its neighbours—changing size.</summary>
	private float WordSlot(params string[] texts) => texts.Max(t => ImGui.CalcTextSize(t).X) + S(8);

	/// <summary>One titlebar word: a slot laid out from the right edge inward (each word abuts the last), near words
	/// outlined, far ones dimmed but live. Returns whether it was clicked, and for a draggable word its drag delta and
	/// wheel steps.</summary>
	private WordResult WordButton(string id, string text, float slot, ref Vector2 right,
		bool near, bool on, bool draggable, string tip)
	{
		var draw = ImGui.GetWindowDrawList();
		float lineHeight = ImGui.GetTextLineHeight() + S(2f);
		// The slot's left edge is rounded to a whole pixel. right then moves left by the slot plus
		// S(2), ready for the next word.
		var min = new Vector2(MathF.Round(right.X - slot), right.Y);
		var max = min + new Vector2(slot, lineHeight);
		right = new Vector2(min.X - S(2f), right.Y);
		ImGui.SetCursorScreenPos(min);
		ImGui.InvisibleButton(id, new Vector2(slot, lineHeight));
		bool hovered = ImGui.IsItemHovered();
		bool active = ImGui.IsItemActive();
		Record(id);
		if (tip.Length > 0)
			Tip(tip);
		ImGuiIOPtr io = ImGui.GetIO();
		int deltaSum = 0;
		int wheelSum = 0;
		if (hovered || active)
			ImGui.SetMouseCursor(draggable ? ImGuiMouseCursor.ResizeNS : ImGuiMouseCursor.Hand);
		// A fresh press on the word that last dragged clears the mark, so this press can end as a
		// click.
		if (ImGui.IsItemActivated() && this.draggedWord == id)
			this.draggedWord = "";
		// Only the pressed word claims a drag, so a neighbour passing under the cursor while the button is held is
		// not retuned too.
		if (draggable && active && ImGui.IsMouseDragging(ImGuiMouseButton.Left, 3f))
		{
			// Rightward and upward motion both add. A mouse delta of (3, -2) gives 5.
			deltaSum = (int)MathF.Round(io.MouseDelta.X - io.MouseDelta.Y);
			this.draggedWord = id;
		}
		if (draggable && hovered && io.MouseWheel != 0f)
		{
			// Each wheel event counts at least one step: 0.5 gives 1 and -2.4 gives -2. Claiming
			// MouseWheelY for the item keeps the wheel from also scrolling the window.
			wheelSum = Math.Sign(io.MouseWheel) * Math.Max(1, (int)MathF.Round(Math.Abs(io.MouseWheel)));
			ImGui.SetItemKeyOwner(ImGuiKey.MouseWheelY);
		}
		// A click needs release while still hovered, and must not end a drag of this same word.
		bool clicked = ImGui.IsItemDeactivated() && hovered && this.draggedWord != id;
		if (near || hovered || active)
			draw.AddRect(min, max, Palette.U(Palette.BevelLight, active ? 0.9f : hovered ? 0.6f : 0.18f));
		float textWidth = ImGui.CalcTextSize(text).X;
		// The text is centred in the slot. It is drawn at full alpha for near words and 0.45 for
		// far ones.
		ShadowText(draw, new Vector2(MathF.Round(min.X + (slot - textWidth) / 2f), min.Y + S(1f)),
			Palette.U(hovered || active ? Palette.Primary : on ? Palette.Body : Palette.Muted, near ? 1f : 0.45f), text);
		return new WordResult(clicked, deltaSum, wheelSum);
	}

	/// <summary>A menu row standing for a boolean: choosing it flips the value and reports that it changed.</summary>
	private static bool MenuToggle(string label, ref bool value, string shortcut = "", bool enabled = true)
	{
		// MenuItem returns true only on the frame the row is chosen, and only then is the value
		// flipped.
		if (!ImGui.MenuItem(label, shortcut, value, enabled))
			return false;
		value = !value;
		return true;
	}

	/// <summary>A menu row for one choice among several, checked when it is the current one.</summary>
	private static bool MenuChoice(string label, bool selected, bool enabled = true) => ImGui.MenuItem(label, "", selected, enabled);

	private WorkspaceTab McpExactWorkspace(JsonElement arguments)
	{
		string id = arguments.GetProperty("tab").GetString()!;
		// Only an exact tab id matches. A missing one becomes a refusal instead of a null.
		return Settings.Workspaces.FirstOrDefault(t => t.Id == id)
			?? throw new McpRefusal("That workspace is no longer open in this window. Use its exact tab id from get_view.");
	}

	private (object Result, string Summary) McpGetWorkspace(JsonElement arguments)
	{
		WorkspaceTab tab = this.McpExactWorkspace(arguments);
		this.RequireWorkspacePaths(tab);
		return (this.WorkspaceReply(tab), $"read workspace \"{tab.Name}\"");
	}

	private (object Result, string Summary) McpCheckWorkspace(JsonElement arguments)
	{
		try
		{
			// Checking parses with no existing tab and changes nothing. An Invalid is returned as
			// ok=false with its location, not thrown.
			var candidate = WorkspaceDefinition.Parse(arguments.GetProperty("definition"));
			this.CheckWorkspacePaths(candidate.Tab);
			return (new
				{
					ok = true,
					version = 1,
					name = candidate.Tab.Name,
					panel_count = candidate.Tab.Panels.Count,
					definition = WorkspaceDefinition.Export(candidate.Tab),
					panels = candidate.Panels.Select(p => new { panel = p.Key, id = p.Value }).ToArray(),
					problems = Array.Empty<object>(),
				},
				"checked a workspace definition");
		}
		catch (WorkspaceDefinition.Invalid invalid)
		{
			return (new
				{
					ok = false,
					problems = new[] { new { where = invalid.Where, message = invalid.Message } },
				},
				"checked a workspace definition: it has problems");
		}
	}

	private (object Result, string Summary) McpApplyWorkspace(JsonElement arguments)
	{
		// Exactly one of tab (update) and request_id (create) must be present, and if_revision
		// must accompany tab and only tab.
		bool replace = arguments.TryGetProperty("tab", out _), create = arguments.TryGetProperty("request_id", out _);
		if (replace == create)
			throw new McpRefusal("Create with request_id, or update with tab and if_revision.");
		if (replace != arguments.TryGetProperty("if_revision", out _))
			throw new McpRefusal("An update needs tab and if_revision; a create uses request_id.");
		bool activate = arguments.TryGetProperty("activate", out JsonElement activateElement) && activateElement.GetBoolean();
		var definition = arguments.GetProperty("definition");
		// The fingerprint covers both the definition and activate, so a repeated create is
		// recognised only when both match.
		string fingerprint = WorkspaceDefinition.Fingerprint(definition, activate);
		string requestId = replace
			? "" : arguments.GetProperty("request_id").GetString()!;
		if (!replace)
		{
			// A create's request_id must be non-blank and no longer than McpPathLimit.
			if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > McpPathLimit)
				throw new McpRefusal("request_id must contain 1–64 characters.");
		}
		if (!replace)
		{
			// A request_id already on a tab either replays that tab, when the fingerprint matches,
			// after permission and path checks, or is refused. No second tab is created.
			var existingRequest = this.Settings.Workspaces.FirstOrDefault(t => t.McpRequestId == requestId);
			if (existingRequest != null)
			{
				if (existingRequest.McpRequestFingerprint != fingerprint)
					throw new McpRefusal("This request_id already belongs to a different workspace request.");
				this.RequireWorkspacePermission();
				this.RequireWorkspacePaths(existingRequest);
				// A recovered create may have crashed after the complete window write but before its response.
				return (this.WorkspaceReply(existingRequest, replayed: true), "replayed workspace creation");
			}
		}
		WorkspaceTab? existing = replace ? this.McpExactWorkspace(arguments) : null;
		// This revision check runs before parsing, so a stale update is refused early.
		if (existing != null && WorkspaceDefinition.Revision(existing)
			!= arguments.GetProperty("if_revision").GetString())
			throw new McpRefusal("The workspace changed. Read get_workspace again and apply against its current revision.");
		if (existing?.Context?.Paused == true)
			throw new McpRefusal("The workspace is frozen. Return it to Live before applying a definition.");
		WorkspaceDefinition.Candidate candidate;
		try
		{
			// Parsing against the existing tab lets the definition be merged onto it, and parse
			// errors come back as refusals.
			candidate = WorkspaceDefinition.Parse(definition, existing);
		}
		catch (WorkspaceDefinition.Invalid invalid)
		{
			throw new McpRefusal(invalid.Message);
		}
		this.RequireWorkspacePaths(candidate.Tab);
		this.RequireWorkspacePermission();
		if (existing == null)
		{
			// A new tab is refused when the capacity callback says no, at 12 open workspaces, or
			// beyond one without the Tabs feature.
			if (this.WorkspaceCapacity?.Invoke() == false || this.Settings.Workspaces.Count >= 12)
				throw new McpRefusal("The open-workspace limit has been reached across windows, including saved windows awaiting restoration.");
			if (!this.Allows(ProFeature.Tabs) && this.Settings.Workspaces.Count >= 1)
				throw new McpRefusal("Additional workspaces require BrariVo Pro.");
		}
		// The revision is compared again after the permission, path and capacity checks, just
		// before anything is changed.
		if (existing != null && WorkspaceDefinition.Revision(existing)
			!= arguments.GetProperty("if_revision").GetString())
			throw new McpRefusal("The workspace changed before application; read it again.");
		WorkspaceTab next = candidate.Tab;
		if (existing == null)
		{
			next.McpRequestId = requestId;
			next.McpRequestFingerprint = fingerprint;
			// The new tab is placed just after the active one.
			int newIndex = this.Settings.ActiveWorkspace + 1;
			this.Settings.Workspaces.Insert(newIndex, next);
			if (activate)
			{
				// Record the outgoing tab before the selection moves, then use the ordinary switch path.
				var outgoing = this.ActiveTab;
				this.Settings.ActiveWorkspace = newIndex;
				this.Activate(outgoing, next, preloadInactivePanels: false, restoreSelection: false);
			}
		}
		else
		{
			// Old panels are kept by id so each updated panel can be compared with its previous
			// form.
			var previous = existing.Panels.ToDictionary(p => p.Id, p => p, StringComparer.Ordinal);
			var previousMap = existing.MapPanel;
			var nextMap = next.MapPanel;
			// Any change in the map panel's id, folder, scan mode or view means the map must be
			// reactivated later.
			bool mapFollowChanged = previousMap?.Id != nextMap?.Id || previousMap?.Folder != nextMap?.Folder
				|| previousMap?.ScanMode != nextMap?.ScanMode || previousMap?.View != nextMap?.View;
			// The fields are copied into the existing object, so references held to that tab stay
			// valid, and next then points at it.
			existing.Name = next.Name; existing.AutoName = next.AutoName; existing.Panels = next.Panels;
			existing.Layout = next.Layout; existing.Context = next.Context;
			next = existing;
			foreach (var updated in next.Panels)
			{
				if (!previous.TryGetValue(updated.Id, out var old))
					continue;	// a genuine create gets a fresh local input/table/follow slot when reconciled
				// Serialising both panels detects any definition change, even in fields not
				// compared individually.
				bool definitionChanged = JsonSerializer.Serialize(old) != JsonSerializer.Serialize(updated);
				if (old.Recipe != updated.Recipe)
					this.ForgetRecipe(updated.Id);
				if (FilterKey(old.Filter ?? new()) != FilterKey(updated.Filter ?? new())
					|| old.FilterFollows != updated.FilterFollows)
				{
					this.filterInputs.Remove(updated.Id);
					this.panelFilters.Remove(updated.Id);
				}
				if (old.Follows != updated.Follows)
					this.followSeen.Remove(updated.Id);
				if (old.FilesLocation != updated.FilesLocation && updated.Kind == PanelKind.Files)
				{
					// The old location is put back, and Navigate then moves to the new one, so the
					// change goes through navigation instead of a bare assignment.
					var restore = updated.FilesLocation;
					updated.FilesLocation = old.FilesLocation;
					this.Navigate(updated, restore, Going.To, false);
				}
				if (definitionChanged)
				{
					this.panelTables.Remove(updated.Id);
					this.panelNotes.Remove(updated.Id);
					this.panelDrawnUtc.Remove(updated.Id);
				}
			}
			// The prune calls run after the panel list has been replaced.
			this.PruneFilesStates();
			this.PruneRecipeStates();
			this.PruneSearches();
			// Only the active tab drives the session. Its investigation request is rewritten only
			// when the filter, spectate target or file following differs, and then the map is
			// reactivated if its follow changed.
			if (ReferenceEquals(next, this.ActiveTab))
			{
				var context = next.Context;
				var filter = next.MapPanel is { } panel ? WorkspaceLayout.EffectiveFilter(next, panel) : new FilterQuery();
				var request = this.session.InvestigationRequest;
				if (FilterKey(request.Query) != FilterKey(filter) || request.Spectate != context.Spectate
					|| request.FollowFiles != context.FollowFiles)
					this.session.SetInvestigation(request with {
						Query = filter, Spectate = context.Spectate, FollowFiles = context.FollowFiles,
					});
				this.syncedMapApp = context.Spectate == null ? "" : InstrumentProjector.WatchKey(context.Spectate);
				this.ApplyFilters(next);
				if (mapFollowChanged)
					this.Run(() => this.session.ActivateMapAsync(next, true, null, false, false));
			}
			else if (activate)
				this.SwitchTab(this.Settings.Workspaces.IndexOf(next), restoreSelection: false);
		}
		// Both create and update save the layout and mark the scene dirty before replying with the
		// definition's panel references.
		this.SaveLayout();
		this.session.MarkSceneDirty();
		var reply = this.WorkspaceReply(next, candidate.Panels);
		return (reply, (replace ? "updated" : "created") + $" workspace \"{next.Name}\"");
	}

	private void RequireWorkspacePermission()
	{
		// Applying needs McpLevel Arrange or higher.
		if (this.Settings.McpLevel < McpLevel.Arrange)
			throw new McpRefusal("Applying a workspace needs Arrange permission in BrariVo.");
	}

	private object WorkspaceReply(WorkspaceTab tab, IReadOnlyDictionary<string, string>? references = null,
		bool replayed = false) =>
		new
		{
			tab = tab.Id,
			name = tab.Name,
			revision = WorkspaceDefinition.Revision(tab),
			active = ReferenceEquals(tab, this.ActiveTab),
			replayed,
			panels = (references ?? tab.Panels.ToDictionary(p => p.Id, p => p.Id)).Select(pair =>
				new { panel = pair.Key, id = pair.Value, kind = McpKindName(tab.Panel(pair.Value).Kind) }).ToArray(),
			definition = WorkspaceDefinition.Export(tab),
		};

	private void CheckWorkspacePaths(WorkspaceTab tab)
	{
		// The spectate target, every panel folder and target, Files paths and group, and custom
		// recipe scope folders are all checked, after the replayability check.
		WorkspaceDefinition.EnsureReplayable(tab);
		this.McpTarget(tab.Context?.Spectate);
		foreach (var panel in tab.Panels)
		{
			this.McpPath(panel.Folder, "panel folder");
			this.McpTarget(panel.Target);
			if (panel.Kind == PanelKind.Files)
			{
				var location = panel.FilesLocation;
				this.McpPath(location.Path, "Files location");
				this.McpPath(location.Draft?.Folder, "Files query folder");
				this.McpPath(location.BaseDefinition?.Folder, "saved-search baseline folder");
				if (location.Kind == FilesLocationKind.FavouriteGroup && !this.Settings.Favourites.IsGroup(location.GroupId))
					throw new WorkspaceDefinition.Invalid("Files location.group", "That favourite group no longer exists. Use an existing group or a detached query.");
			}
			if (panel.Kind == PanelKind.Custom && RecipeParser.Cached(panel.Recipe).Recipe?.Scope?.Folder is { } scope)
				this.McpPath(scope, "recipe scope folder");
		}
	}

	private void RequireWorkspacePaths(WorkspaceTab tab)
	{
		// Callers of the MCP tools receive an Invalid as a refusal carrying the same message.
		try { this.CheckWorkspacePaths(tab); }
		catch (WorkspaceDefinition.Invalid invalid) { throw new McpRefusal(invalid.Message); }
	}

	/// <summary>
	/// The result is the drawn table's headers and at most limit rows, or null when the panel has
	/// drawn no table.
	/// </summary>
	internal JsonElement? WorkspaceMcpDrawnTable(string panel, int limit = 200)
		=> this.panelTables.TryGetValue(panel, out var table)
		? JsonSerializer.SerializeToElement(new
		{
			headers = table.Headers,
			rows = table.Rows().Take(limit).Select(row => row.Select(McpCell).ToArray()).ToArray(),
		})
		: null;

	private WorldView WorldOf(PanelState p)
	{
		// A WorldView is created and stored on first request for a panel id. Later calls return
		// that same instance.
		if (!this.worldViews.TryGetValue(p.Id, out var world))
			return this.worldViews[p.Id] = new WorldView();
		return world;
	}
}
