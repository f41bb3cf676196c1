/*
 * Runs the Details panel's file preview, the on-demand content comparison of duplicate groups, the
 * app menu with its recent-folder submenus, the error report modal, the usage statistics switch
 * and the Map text settings. For a preview, PreviewControls decides whether to read the selected
 * path and RequestPreview starts a cancellable PreviewLoad through Run. PreviewBody then turns the
 * result into a texture through the host's UploadImage, only when it first draws it. The preview
 * fields previewPath, preview, previewLoading, previewImage, previewCancel and previewShowing are
 * shared across frames, and ImagesLost and ClearSelectedPreview reset them together. Content
 * comparisons are stored in contentChecks under ContentKey, and ContentVerdict reads them back for
 * display.
 */
using System.Diagnostics;
using System.Numerics;
using ImGuiNET;
using static ImGuiNET.ImGui;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    /// <summary>Turns RGBA pixels into a texture the UI can draw; zero when it could not.</summary>
    public Func<int, int, byte[], nint>? UploadImage { get; set; }
    /// <summary>
    /// Called by DropPreviewImage with a non-zero handle that UploadImage returned, when the
    /// preview lets go of its texture.
    /// </summary>
    public Action<nint>? ReleaseImage { get; set; }
    /// <summary>
    /// Raised only by the Quit item in the app menu.
    /// </summary>
    public event Action? QuitRequested;
    public event Action? DeleteAllDataRequested;
    /// <summary>
    /// Raised after the setting is saved, and only when the value actually changed.
    /// </summary>
    public event Action<bool>? UsageStatisticsChanged;

    /// <summary>Call when the textures were lost: images are read and uploaded again.</summary>
    public void ImagesLost()
    {
        previewCancel?.Cancel();
        // The handle is zeroed without calling ReleaseImage, because the texture it named is
        // already gone.
        previewImage = 0;
        preview = null;
        previewPath = "";            // next shown selection reads and uploads again
        previewLoading = false;
        VisualImagesLost();
    }

    /// <summary>Reads the selected file for the preview, once per selection, off the UI thread.</summary>
    private void RequestPreview(string path)
    {
        // Skips when frozen, or when this same path already has a result or a read running. A read
        // that ended with no result and was not cancelled leaves both false, so the same path is
        // read again.
        if (Frozen || (path == previewPath && (preview is not null || previewLoading)))
        {
            return;
        }

        // Each request gets its own token source. Cancelling the previous one tells that read it
        // was superseded.
        previewCancel?.Cancel();
        previewCancel = new();
        var token = previewCancel.Token;
        // The old texture is released before the path changes, because PreviewBody uploads only
        // while previewImage is zero.
        DropPreviewImage();
        previewPath = path;
        preview = null;
        previewLoading = true;
        Run(async () =>
        {
            await new PreviewLoad { path = path, token = token, ui = this }.LoadAsync();
            if (!token.IsCancellationRequested)
            {
                previewLoading = false;
            }
        });
    }

    /// <summary>
    /// A handle is released at most once, because it is zeroed right after release; zero means
    /// there is no texture.
    /// </summary>
    private void DropPreviewImage()
    {
        if (previewImage != 0)
        {
            ReleaseImage?.Invoke(previewImage);
            previewImage = 0;
        }
    }

    /// <summary>
    /// Full reset used when the selection moves to another path or automatic previews are switched
    /// off. Clearing previewShowing stops PreviewBody from drawing the old result.
    /// </summary>
    private void ClearSelectedPreview()
    {
        previewCancel?.Cancel();
        DropPreviewImage();
        preview = null;
        previewPath = "";
        previewLoading = false;
        previewShowing = false;
    }

    /// <summary>The selected file's preview, under its details.</summary>
    private void DrawPreview(string path)
    {
        Separator();
        PreviewControls(path);
        PreviewBody();
    }

    /// <summary>
    /// With afterActions set, the controls sit on the row of the item action buttons, and
    /// PreviewActionGap decides whether they stay on that row.
    /// </summary>
    private void PreviewControls(string path, bool afterActions = false)
    {
        // A different selection drops the old preview first, so the state below is judged only for
        // the new path.
        if (path != previewPath && previewPath.Length > 0)
        {
            ClearSelectedPreview();
        }

        // "On" means this path already has a result or a read under way.
        var on = path == previewPath && (preview is not null || previewLoading);
        // With automatic image previews enabled, an image path is requested right away and counts
        // as on in this frame, without waiting for a click.
        if (!on && Settings.PreviewSelectedImages && FileContents.IsImage(path))
        {
            RequestPreview(path);
            on = true;
        }

        var label = "Preview";
        if (on)
        {
            // While on, the label shows "Reading…" until a result exists, and the result's Note
            // after that.
            label = previewLoading || preview is null ? "Reading…" : preview.Note;
        }

        if (afterActions)
        {
            // Beside the action commands: a divider when the preview fits on their row, a separator when it wraps.
            PreviewActionGap(on ? CalcTextSize(label).X : ButtonWidth(label));
        }

        // PreviewBody reads this flag later in the same frame, after the controls are drawn.
        previewShowing = on;
        if (!on)
        {
            if (SmallButton(label))
            {
                RequestPreview(path);
            }

            Record("preview.show");
            Tip("Reads the start of this file to show it here: its text, the picture, or its first bytes in hex. Only when you ask; nothing is kept or sent.");
        }
        else
        {
            AlignTextToFramePadding();
            TextDisabled(label);
        }

        // The width given to Flow covers the checkbox square, the inner spacing and the label text
        // of the switch that follows.
        Flow(PreviewPickedLabel, GetFrameHeight() + GetStyle().ItemInnerSpacing.X + CalcTextSize(PreviewPickedLabel).X);
        PreviewPickedSwitch();
    }

    /// <summary>A small bevelled divider before the preview controls when they fit beside the actions; a separator when they wrap.</summary>
    private void PreviewActionGap(float nextWidth)
    {
        // The cursor Y is taken before Flow. After the action buttons, the cursor has already
        // moved below their row. When Flow keeps the next item on that row, the Y goes back up,
        // above rowTop. A Y at or below rowTop means the controls wrapped to a new line, so a
        // separator replaces the divider.
        var gap = S(8);
        var height = GetFrameHeight();
        var rowTop = GetCursorScreenPos().Y;
        Flow("", gap + GetStyle().ItemSpacing.X + nextWidth);
        var afterFlow = GetCursorScreenPos();
        if (afterFlow.Y >= rowTop)
        {
            Separator();
            return;
        }

        // Reserves the gap's width on the row so the divider has room and the next item starts
        // after it.
        Dummy(new Vector2(gap, height));
        var line = Bevel.Line;
        // Two stripes, each Bevel.Line wide, a dark one then a light one, are centred in the gap
        // and inset S(3) at top and bottom. Coordinates are rounded to whole pixels so the edges
        // stay sharp.
        var lineX = MathF.Round(afterFlow.X + gap / 2f - line);
        var top = MathF.Round(afterFlow.Y + S(3));
        var bottom = MathF.Round(afterFlow.Y + height - S(3));
        var drawList = GetWindowDrawList();
        drawList.AddRectFilled(new(lineX, top), new(lineX + line, bottom), Palette.U(Palette.BevelDark, 1f));
        drawList.AddRectFilled(new(lineX + line, top), new(lineX + line * 2f, bottom), Palette.U(Palette.BevelLight, 1f));
        // Puts the preview controls on the same row, after the divider.
        SameLine();
    }

    private void PreviewBody()
    {
        // Draws nothing until the controls have switched the preview on and the read has produced
        // a result.
        if (!previewShowing || previewLoading || preview is null)
        {
            return;
        }

        var available = GetContentRegionAvail();
        // Uses the remaining height minus a small margin, held between S(60) and S(420). For
        // example, a tall panel is capped at S(420) and a cramped one still gets S(60).
        var height = Math.Clamp(available.Y - S(4), S(60), S(420));
        switch (preview.Kind)
        {
            case PreviewKind.Image:
                // The texture is uploaded on the first draw and then kept. While the upload
                // returns zero, it is attempted again on each frame that draws it.
                if (previewImage == 0 && UploadImage is not null)
                {
                    previewImage = UploadImage(preview.Width, preview.Height, preview.Rgba);
                }

                if (previewImage == 0)
                {
                    TextDisabled("The picture could not be shown.");
                }
                else
                {
                    // Only shrinks, never enlarges. For example, a 2000×1000 picture with 500 of
                    // width and 420 of height available gives min(1, 0.25, 0.42) = 0.25, so it is
                    // drawn at 500×250. The 0.05 floor stops the image from shrinking to nothing.
                    var fit = MathF.Min(1f, MathF.Min(available.X / preview.Width, height / preview.Height));
                    var size = new Vector2(preview.Width, preview.Height) * MathF.Max(0.05f, fit);
                    var topLeft = GetCursorScreenPos();
                    Image(previewImage, size);
                    // The sunken bevel is drawn one Bevel.Line outside the image on every side, so
                    // it frames the picture without covering any of it.
                    Bevel.Draw(GetWindowDrawList(), topLeft - new Vector2(Bevel.Line),
                        topLeft + size + new Vector2(Bevel.Line), Relief.SoftSunken);
                    Record("preview.image");
                }

                break;

            case PreviewKind.Text:
            case PreviewKind.Binary:
                // Text and Binary results both show preview.Text in a bordered child of the same
                // height, which scrolls horizontally for long lines.
                BeginChild("preview-text", new Vector2(0, height), ImGuiChildFlags.Borders, ImGuiWindowFlags.HorizontalScrollbar);
                TextUnformatted(preview.Text);
                EndChild();
                Record("preview.text");
                break;

            // Any other kind shows only its Note, in the warning colour.
            default:
                TextColored(Palette.Warn, preview.Note);
                break;
        }
    }

    /// <summary>Whether selecting an image previews it in Details; remembered across restarts.</summary>
    private void PreviewPickedSwitch()
    {
        // Copied to a local because Checkbox writes through a ref. Turning the switch off also
        // clears a preview that was asked for by hand.
        var picked = Settings.PreviewSelectedImages;
        if (Checkbox("Preview selected images##preview-picked", ref picked))
        {
            Settings.PreviewSelectedImages = picked;
            if (!picked)
            {
                ClearSelectedPreview();
            }

            SaveLayout();
        }

        Record("preview.picked");
        Tip("Shows selected local images in Details. This choice is remembered across restart. Images are read only while selected; nothing is sent or saved.");
    }

    /// <summary>Which preview the Details panel shows right now.</summary>
    internal PreviewKind? PreviewShown => previewLoading ? null : preview?.Kind;

    /// <summary>A picture was turned into a texture for the Details panel; its pixels alone do not reach the screen.</summary>
    internal bool PreviewImageUploaded => previewImage != 0;
    /// <summary>The content comparison for one duplicate group, or null when it was not compared.</summary>
    internal ContentGroup? ContentResult(string folder, string name, long bytes) => contentChecks.GetValueOrDefault(ContentKey(folder, name, bytes));
    /// <summary>
    /// Joins folder, name and size with "|". For example, "C:\A", "x.png" and 10 give
    /// "C:\A|x.png|10". Groups with the same name and size in one folder share an entry.
    /// </summary>
    private static string ContentKey(string folder, string name, long bytes) => folder + "|" + name + "|" + bytes;

    /// <summary>One button under the groups; when the copies were compared, the groups show what was found and where it is.</summary>
    private void DrawContentCheck(string folder, DuplicateGroup[] groups)
    {
        // An empty group list shows no button at all.
        if (groups.Length == 0)
        {
            return;
        }

        // contentChecking holds the folder being compared and is empty when idle, so only one
        // comparison runs at a time. The folder match ignores case. Every folder shows progress
        // and Stop instead of the button while a comparison runs.
        if (contentChecking.Length > 0)
        {
            AlignTextToFramePadding();
            TextDisabled(contentChecking.Equals(folder, StringComparison.OrdinalIgnoreCase)
                ? "Reading the copies to compare them…" : "Comparing another folder's copies…");
            Flow("Stop");
            if (SmallButton("Stop##content"))
            {
                contentCancel?.Cancel();
            }

            return;
        }

        // When every listed group already has a stored result, the button offers to check again.
        var done = groups.All(g => contentChecks.ContainsKey(ContentKey(folder, g.Name, g.Bytes)));
        // Frozen is tested after the click, so the button is still drawn and recorded while frozen
        // but starts nothing.
        if (SmallButton(done ? "Check again##content" : "Check contents##content") && !Frozen)
        {
            contentCancel = new();
            var token = contentCancel.Token;
            // Only the first six groups are sent for comparison.
            var shown = groups.Take(6).ToArray();
            // Set before Run, so the busy state shows on the next frame even before the comparison
            // begins.
            contentChecking = folder;
            Run(async () =>
            {
                try
                {
                    var outcome = await session.CheckDuplicatesAsync(folder, shown, token);
                    foreach (var checkedGroup in outcome)
                    {
                        // Each new result replaces any earlier one for the same key, and all
                        // results stay in place for ContentVerdict.
                        contentChecks[ContentKey(folder, checkedGroup.Name, checkedGroup.Bytes)] = checkedGroup;
                    }

                    // A group counts as identical only when it has no problem and exactly one
                    // distinct content.
                    var identical = outcome.Count(r => r.Problem == null && r.Kinds == 1);
                    session.ReportMessage($"Compared {outcome.Length} group{(outcome.Length == 1 ? "" : "s")}: {identical} identical.");
                }
                catch (OperationCanceledException)
                {
                    session.ReportMessage("Duplicate check stopped.");
                }
                finally
                {
                    // Clears the busy state whether the comparison completes or is stopped, which
                    // brings the button back.
                    contentChecking = "";
                }
            });
        }

        Record("composition.check");
        Tip("Reads every copy in the groups shown, in full, and compares them, so you know which are really identical. Only when you ask; at most 8 GiB; nothing is kept or sent.");
    }

    /// <summary>The verdict for a group, once it was compared: how many different contents there are, and where each identical set lies.</summary>
    private (string Text, Vector4 Color, string Detail)? ContentVerdict(string folder, DuplicateGroup group)
    {
        // Null means the group was never compared, so the caller shows no verdict.
        if (!contentChecks.TryGetValue(ContentKey(folder, group.Name, group.Bytes), out var result))
        {
            return null;
        }

        // A result with no identical sets is shown as not checked, with its problem text as the
        // detail.
        if (result.Identical.Length == 0)
        {
            return ("not checked", Palette.Muted, result.Problem ?? "");
        }

        // Each identical set becomes one line listing the Paths.Parent of its members. For
        // example, with Kinds 2 and sets [C:\a\x, C:\b\x] and [C:\c\x], the lines read "Content 1:
        // C:\a, C:\b" and "Content 2: C:\c"; a single kind is labelled "Identical".
        var reuse = string.Join("\n", result.Identical.Select((set, i) =>
            (result.Kinds == 1 ? "Identical" : $"Content {i + 1}") + ": " +
            string.Join(", ", set.Select(Paths.Parent))));
        // More than one kind is shown in the warning colour and a single kind in the OK colour. In
        // both cases any problem is appended on its own line.
        return result.Kinds != 1
            ? ($"{result.Kinds} different", Palette.Warn, reuse + (result.Problem is null ? "" : "\n" + result.Problem))
            : ("identical", Palette.Ok, reuse + (result.Problem is null ? "" : "\n" + result.Problem));
    }

    /// <summary>The app menu: folders, scale, frame limit, updates, reports, privacy, integrations, shortcuts and quitting.</summary>
    private void DrawAppMenu()
    {
        // The font is pushed outside BeginPopup and popped at the end, so the push and pop pair up
        // whether or not the menu is open this frame.
        UiFonts.Push(UiFonts.Body);
        if (BeginPopup("app-menu"))
        {
            // While frozen, only the folder-opening items are disabled; Operations and everything
            // below stay usable.
            BeginDisabled(Frozen);
            if (MenuItem("Open folder…", "Ctrl+O"))
            {
                chooseFolder();
            }

            Tip("Opens a folder in this tab's map.");
            if (BeginMenu("Recent folders", Settings.RecentFolders.Length > 0))
            {
                // A non-null return is the list after entries were removed from it. It is stored
                // and marked changed only in that case.
                if (RecentFolderRows(Settings.RecentFolders, OpenRoot, null, "app.recent-clear") is { } pruned)
                {
                    Settings.RecentFolders = pruned;
                    Changed();
                }

                EndMenu();
            }

            if (BeginMenu("Recent folder in new tab", Settings.RecentFolders.Length > 0))
            {
                DrawRecentFolderTabs();
                EndMenu();
            }

            EndDisabled();
            if (MenuItem("Operations…", "Ctrl+T"))
            {
                RequestNewTab();
            }

            Separator();
            var uiScale = Settings.UiScale;
            if (ValueField("ui-scale", ref uiScale, 0.75f, 2f, 1f, Decimal("0.00", "x", 0.05), 160f * scale, ""))
            {
                Settings.UiScale = uiScale;
                Changed();
            }

            Record("settings.ui-scale");
            SameLine();
            TextDisabled("UI scale");
            SetNextItemWidth(160f * scale);
            // Zero stands for no limit. The current value is highlighted among the fixed presets.
            if (BeginCombo("Frame limit", Settings.FrameRateLimit == 0 ? "Unlimited" : Settings.FrameRateLimit + " FPS"))
            {
                foreach (var limit in new[] { 0, 15, 30, 60, 90, 120, 144, 165, 240 })
                {
                    if (Selectable(limit == 0 ? "Unlimited" : limit + " FPS", Settings.FrameRateLimit == limit))
                    {
                        Settings.FrameRateLimit = limit;
                        Changed();
                    }
                }

                EndCombo();
            }

            Tip("Rendered frame limit. Collectors keep their own sampling intervals.");
            var controlsOnHover = Settings.GraphControlsOnHover;
            if (MenuToggle("Graph controls on hover", ref controlsOnHover))
            {
                Settings.GraphControlsOnHover = controlsOnHover;
                Changed();
            }

            Record("settings.graph-hover");
            Tip("On: a graph shows its span, style, smoothing, fill and tint as words while you point at it; click one to change it, drag a number. Off: they are only in the graph's right-click menu.");

            Separator();
            TextDisabled("BrariVo " + AppVersion.Display);
            // The whole update section appears only when an updater was supplied.
            if (Updates is { } updater)
            {
                var update = updater.Status;
                // While a check or download runs, the check item is disabled and its label says
                // so.
                var busy = update.Phase is UpdatePhase.Checking or UpdatePhase.Downloading;
                // The install item appears only when the status says it can install and names a
                // release.
                if (update.CanInstall && update.Release is { } available)
                {
                    if (MenuItem("Restart to install " + available.Version))
                    {
                        RestartToUpdateRequested?.Invoke();
                    }

                    Record("menu.update.install");
                    Tip("Closes BrariVo, installs the downloaded version and opens it again. Settings and scan caches stay; if it cannot start, the previous version comes back.");
                }

                if (MenuItem(busy ? "Checking for updates…" : "Check for updates now", "", false, !busy))
                {
                    updateAskedUtc = DateTime.UtcNow;
                    Run(() => updater.CheckAsync(true));
                }

                Record("menu.update.check");
                Tip($"Asks {updater.ManifestUrl} which version is current. The request carries nothing about you or this computer.{(updater.Installable ? "" : "\n\nThis copy only downloads updates: it is a development build or its folder is read-only.")}");
                var automatic = Settings.CheckForUpdates;
                if (MenuToggle("Check for updates automatically", ref automatic))
                {
                    Settings.CheckForUpdates = automatic;
                    Changed();
                }

                Record("menu.update.automatic");
                Tip("Checks shortly after BrariVo starts and every 6 hours. A newer version downloads in the background and its signature is checked; it installs only when you restart or close BrariVo.");
                if (update.Detail.Length > 0)
                {
                    // Wraps the status detail at 320 scaled pixels so a long message does not
                    // widen the menu.
                    PushTextWrapPos(GetCursorPosX() + 320f * scale);
                    TextDisabled(update.Detail);
                    PopTextWrapPos();
                }
            }

            // The review item appears only while reports are pending, with a plural and a count.
            // For example, three pending reports read "Review error reports (3)…".
            if (Reports is { } inbox && inbox.Pending.Length > 0)
            {
                if (MenuItem($"Review error report{(inbox.Pending.Length > 1 ? "s" : "")} ({inbox.Pending.Length})…"))
                {
                    ReviewReports();
                }

                Record("menu.reports");
            }

            var usage = Settings.UsageStatistics;
            if (MenuToggle("Send anonymous usage statistics", ref usage))
            {
                // Goes through SetUsageStatistics, so the setting is saved and listeners are told
                // only on a real change.
                SetUsageStatistics(usage);
            }

            Record("menu.usage");
            Tip("At most once a day: versions, which panels and features were used, session length ranges and crashes. No names, paths or ID that could tell this PC apart. Off deletes what was kept for it.");
            if (MenuItem("Show what is sent…"))
            {
                ShowUsagePreview();
            }

            Record("menu.usage-preview");
            // When no license object exists, the plain label is used.
            if (MenuItem(License?.IsPro ?? false ? "License: BrariVo Pro…" : "License…"))
            {
                ShowLicense();
            }

            Record("menu.license");
            Tip("Enter or check a BrariVo Pro key. During the beta every feature is unlocked.");
            if (MenuItem("Background service…"))
            {
                ShowService();
            }

            Record("menu.service");
            Tip("An optional Windows service that keeps every NTFS drive's file names in memory, so Search everywhere covers whole drives and stays current. Installing asks for administrator rights once.");
            if (MenuItem("Windows integration…"))
            {
                ShowWindowsIntegration();
            }

            Record("menu.windows-integration");
            Tip("Add Open in BrariVo to Windows folder menus, and optionally use BrariVo for ordinary folder opens. Both are reversible and off initially.");
            if (MenuItem("MCP…"))
            {
                ShowMcp();
            }

            Record("menu.mcp");
            Tip("Choose what MCP clients may do: nothing, read what BrariVo shows, see its window, arrange it and what it monitors, or act on files as you can, asking you first before opening a file, recycling or ending a program (you can turn the asking off). Copy the setup for Claude Desktop, Claude Code or Codex. Nothing by default.");
            if (MenuItem("Your data…"))
            {
                ShowData();
            }

            Record("menu.data");
            Tip("Where BrariVo keeps its settings, scan caches and history, how much space they use, and deleting all of it.");
            Separator();
            if (BeginMenu("Keyboard shortcuts"))
            {
                Text("Ctrl+T  Operations\nCtrl+1…9  Switch tab\nCtrl+O  Open folder\nCtrl+L  Folder path; in Files also a search (*.fbx, C:\\WORK *.png)\nCtrl+E  In Files: search this folder\nCtrl+F / Ctrl+K  Find\nCtrl+Shift+F  Filters\nF  Fit map · Shift+F  Frame selection\nShift+F10  Item commands\nEsc  Close drawer, then clear selection\nAlt+Left / Right  History\nRight drag  Orbit around the pointer (Maya tumble) · Shift  Snap 45°\nWheel  Zoom · Middle drag  Pan\nDrag a panel title to move it; drag a seam to resize.");
                EndMenu();
            }

            Separator();
            if (MenuItem("Quit BrariVo"))
            {
                QuitRequested?.Invoke();
            }

            Record("menu.quit");
            Tip("Saves your windows, finishes accepted file work and exits BrariVo. The optional background index keeps running, so search is ready when BrariVo opens; Background service stops or removes it. Closing a window keeps the workspace launcher near the clock.");
            EndPopup();
        }

        ImGui.PopFont();
    }

    /// <summary>Remembered folders, each opened in a new tab; a middle click opens a new window. Right-click forgets one folder.</summary>
    private void DrawRecentFolderTabs()
    {
        // A removal is only noted during the loop and applied afterwards, so the array being
        // enumerated is not replaced while it is being read.
        var recent = Settings.RecentFolders;
        string? removed = null;
        foreach (var folder in recent)
        {
            // The folder is pushed as the ID, so each row's item and its "recent-entry" context
            // popup get their own IDs.
            PushID(folder);
            var selected = MenuItem(folder);
            var newWindow = NewWindowClick(true);
            if (selected || newWindow)
            {
                OpenRootInNewTab(folder, newWindow);
            }

            Tip(folder + "\nRight-click to remove it from this list.\nMiddle-click: new window");
            if (BeginPopupContextItem("recent-entry"))
            {
                if (MenuItem("Remove from list"))
                {
                    removed = folder;
                    CloseCurrentPopup();
                }

                ImGui.EndPopup();
            }

            PopID();
        }

        Separator();
        var cleared = MenuItem("Clear list");
        Record("app.recent-tab-clear");
        Tip("Forgets every folder in this list. Nothing on disk changes.");
        if (cleared || removed is not null)
        {
            // Clearing takes precedence over a single removal made in the same frame.
            Settings.RecentFolders = cleared ? [] : FolderPlaces.Forget(recent, removed!);
            Changed();
        }
    }

    /// <summary>Each pending <see cref="ErrorReport"/> one at a time, full text and all: never a silent upload.</summary>
    private void DrawReportReview()
    {
        // The MCP window is drawn from here on every frame, before the report modal.
        DrawMcpWindow();
        // A review request is used once: it starts at the first report, clears the last outcome
        // and opens the modal.
        if (reportReviewRequested)
        {
            reportReviewRequested = false;
            reportIndex = 0;
            Reports?.ClearOutcome();
            OpenPopup("Error report###brarivo.report");
        }

        // Reset every frame and set true only while the modal is actually open.
        ReportReviewOpen = false;
        if (Reports is not { } inbox)
        {
            return;
        }

        // Sized to at most 760×520 scaled, but never closer than S(32) to the viewport's size. It
        // is applied only when the modal appears, so later user resizing is kept.
        SetNextWindowSize(new(MathF.Min(viewport.X - S(32), S(760)), MathF.Min(viewport.Y - S(32), S(520))), ImGuiCond.Appearing);
        var open = true;
        // The open flag lets the title bar's close button dismiss the modal.
        if (!BeginPopupModal("Error report###brarivo.report", ref open, ImGuiWindowFlags.NoSavedSettings))
        {
            return;
        }

        ReportReviewOpen = true;

        var pending = inbox.Pending;
        // Once no report is waiting, the modal shows the outcome of the last send or discard, or a
        // default line, with just a Close button.
        if (pending.Length == 0)
        {
            TextWrapped(inbox.Outcome.Length > 0 ? inbox.Outcome : "No error reports are waiting.");
            if (Button("Close"))
            {
                CloseCurrentPopup();
            }

            Record("report.close");
            EndPopup();
            return;
        }

        // The list can shrink between frames after a send or discard. For example, with index 2
        // and two reports left, the clamp brings it back to 1.
        reportIndex = Math.Clamp(reportIndex, 0, pending.Length - 1);
        var (file, report) = pending[reportIndex];
        TextWrapped($"BrariVo recorded this: {ErrorReports.Describe(report.Kind)}. Nothing is sent unless you choose Send. This is exactly what would be sent to {inbox.Server}:");
        var preview = ErrorReports.Preview(report);
        UiFonts.Push(UiFonts.Mono);
        // The box is read-only, with a buffer of the text length plus one for the terminator. The
        // negative height leaves S(64) free for the buttons below.
        InputTextMultiline("##report", ref preview, (uint)preview.Length + 1, new(-1, -S(64)), ImGuiInputTextFlags.ReadOnly);
        UiFonts.Pop();
        Record("report.text");
        // Send and Don't send are disabled while a send is in progress.
        BeginDisabled(inbox.Sending);
        if (Button("Send report"))
        {
            // The send is not awaited; the modal closes at once.
            inbox.SendAsync(file, report);
            CloseCurrentPopup();
        }

        Record("report.send");
        Tip("Sends this report, as shown, over an encrypted connection. It contains no user, computer or install ID.");
        SameLine();
        if (Button("Don't send"))
        {
            inbox.Discard(file);
            CloseCurrentPopup();
        }

        Record("report.discard");
        Tip("Deletes this report from this computer without sending it.");
        EndDisabled();
        if (pending.Length > 1)
        {
            SameLine();
            AlignTextToFramePadding();
            TextDisabled($"{reportIndex + 1} of {pending.Length}");
            SameLine();
            if (SmallButton("Next"))
            {
                // Next wraps around, so after "3 of 3" it shows the first report again.
                reportIndex = (reportIndex + 1) % pending.Length;
            }
        }

        SameLine();
        if (Button("Close"))
        {
            CloseCurrentPopup();
        }

        Record("report.close");
        Tip("Keeps the report for later; it stays listed in the status bar and the app menu.");
        if (inbox.Outcome.Length > 0)
        {
            TextWrapped(inbox.Outcome);
        }

        EndPopup();
    }

    public bool FirstRunOpen { get; private set; }
    public bool DataWindowOpen { get; private set; }
    public bool FirstRunPending { get; set; }
    public UsageStatistics? Usage { get; set; }
    public bool DataDeletionAllowed { get; set; }

    /// <summary>
    /// Hands the URL to the shell so the default handler opens it, and disposes the returned
    /// process object at once. Only Win32Exception and InvalidOperationException are swallowed.
    /// </summary>
    private static void OpenLink(string url)
    {
        try
        {
            using var opened = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No handler for the scheme.
        }
    }

    /// <summary>
    /// Gives an empty preview when no usage statistics object was supplied.
    /// </summary>
    private string UsagePreview() => Usage?.Preview(AppVersion.Number, Settings.UpdateChannel, scale) ?? "";

    private void SetUsageStatistics(bool on)
    {
        // Setting the current value again is ignored, so there is no save and no event.
        if (Settings.UsageStatistics == on)
        {
            return;
        }

        Settings.UsageStatistics = on;
        // The setting is saved before listeners hear of the change.
        session.SaveSettings();
        UsageStatisticsChanged?.Invoke(on);
    }


    /// <summary>The Map text section: which names, counts and hover details the map draws.</summary>
    private void DrawMapTextSettings(string prefix)
    {
        // The prefix keeps the recorded control names and the controls keys apart for each place
        // that draws this section.
        var context = Context;
        Separator();
        var open = CollapsingHeader("Map text");
        Record(prefix + "map-text-section");
        // Stores the header's open state under the prefixed key as (1, 0) when open and (0, 0)
        // when closed.
        controls[prefix + "map-text-section-open"] = new(open ? 1 : 0, 0);
        Tip("Choose which names, counts and hover details appear on the map. These choices do not change collected data or panel values.");
        if (!open)
        {
            return;
        }

        var showText = context.ShowMapText;
        if (Checkbox("Show map text", ref showText))
        {
            context.ShowMapText = showText;
            Changed();
        }

        Record(prefix + "map-text");
        Tip("Master switch for text on the map: names, indicator counts and map hover details. Off also hides selected and hovered labels. Category choices are remembered, and panel values and control tooltips stay available.");

        // With the master switch off, every category control is disabled but keeps its stored
        // value.
        BeginDisabled(!context.ShowMapText);
        // The combo index is cast straight to and from MapLabelMode. The items in the
        // zero-separated list therefore map by position to the enum's numeric values 0, 1 and 2.
        var mode = (int)context.MapLabelMode;
        SetNextItemWidth(160f * scale);
        // The centre of the 160-wide combo is taken before the combo is drawn and stored under the
        // prefixed key, in place of a Record call.
        var comboCenter = GetCursorScreenPos() + new Vector2(80f * scale, GetFrameHeight() * .5f);
        if (Combo("Label visibility", ref mode, "Auto\0Hover or selection\0Always when space\0"))
        {
            context.MapLabelMode = (MapLabelMode)mode;
            Changed();
        }

        controls[prefix + "map-label-mode"] = comboCenter;
        Tip("Auto uses the existing zoom thresholds plus hovered and selected names. Hover or selection shows only those names. Always when space ignores zoom thresholds but still avoids overlap and respects the label budget. Disabled name categories never appear, including on hover or selection.");

        var folderLabels = context.ShowFolderLabels;
        if (Checkbox("Folder names", ref folderLabels))
        {
            context.ShowFolderLabels = folderLabels;
            Changed();
        }

        Record(prefix + "folder-labels");
        Tip("Folder names drawn on the map, including selected and hovered folders. The visibility mode and available space still apply.");

        var fileLabels = context.ShowFileLabels;
        if (Checkbox("File names", ref fileLabels))
        {
            context.ShowFileLabels = fileLabels;
            Changed();
        }

        Record(prefix + "file-labels");
        Tip("File names drawn on the map, including selected and hovered files. The visibility mode and available space still apply.");

        var processLabels = context.ShowProcessLabels;
        if (Checkbox("Process names", ref processLabels))
        {
            context.ShowProcessLabels = processLabels;
            Changed();
        }

        Record(prefix + "process-labels");
        Tip("Process and program names drawn on the map, including selected and hovered processes. Use Always when space to keep names visible without a zoom threshold; panels remain available in every mode.");

        var networkLabels = context.ShowNetworkLabels;
        if (Checkbox("Network names", ref networkLabels))
        {
            context.ShowNetworkLabels = networkLabels;
            Changed();
        }

        Record(prefix + "network-labels");
        Tip("Network endpoint names drawn on the map, including selected and hovered endpoints. The visibility mode and available space still apply.");

        var indicatorCounts = context.ShowIndicatorCounts;
        if (Checkbox("Indicator counts", ref indicatorCounts))
        {
            context.ShowIndicatorCounts = indicatorCounts;
            Changed();
        }

        Record(prefix + "indicator-counts");
        Tip("Numeric badges beside process and network indicators. Off also releases the badges' reserved packing space. Group membership and counts stay available in Details.");

        var hoverDetails = context.ShowMapTooltips;
        if (Checkbox("Hover details", ref hoverDetails))
        {
            context.ShowMapTooltips = hoverDetails;
            Changed();
        }

        Record(prefix + "map-tooltips");
        Tip("Detailed tooltips when hovering map items. This is independent of name categories, so names can be hidden while hover details remain available. The Show map text master switch turns these off too; tooltips on controls stay available.");
        EndDisabled();
    }
}
