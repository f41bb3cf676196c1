using System.Numerics;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    private void RequestRecycle(string[] paths, bool? folder = null)
    {
        if (paths.Length == 0) return;
        // Several are reported by the count: a long string is unreadable and does not fit the dialog.
        RecycleRequest request = new(paths,
            paths.Length == 1 ? Paths.Name(paths[0]) : $"{paths.Length:N0} items",
            folder ?? (paths.Length == 1 && Directory.Exists(paths[0])));
        recycleRequest = request;
        actionError = "";
        actionRequested = true;
        // Several paths show no size at all, so no background work is started for them.
        if (paths.Length != 1) return;
        // Only one item says what it is, what size and how many files, before anything asks for confirmation.
        int generation = session.Generation;
        Run(() => Task.Run(() =>
        {
            // Size and file count are read off the UI thread and may fail or be null; Retry wraps
            // each read by path.
            long? bytes = Retry.Run(paths[0], () => Paths.Bytes(paths[0]));
            int? files = request.Folder ? Retry.Run(paths[0], () => Paths.Files(paths[0])) : null;
            Post(() =>
            {
                // A result is kept only if the session is the same and this request is still the
                // one shown. A newer request or a closed dialog makes a late result be discarded.
                if (generation == session.Generation && ReferenceEquals(recycleRequest, request))
                    recycleRequest = request with { Bytes = bytes, Files = files };
            });
        }));
    }

    private void RequestEnd(string name, IReadOnlyList<string> keys, bool tree = false)
    {
        (EndRequest? request, var problem) = PrepareEnd(name, keys, tree, session.ProcessSnapshot.Processes, EndListProblem(), Environment.ProcessId);
        // A refused request opens no dialog; the reason goes to the status message instead.
        if (request is null) { session.ReportMessage(problem ?? ""); return; }
        endRequest = request;
        actionError = "";
        actionRequested = true;
    }

    /// <summary>Why no target may be chosen from the right-click list — empty when it may. The check is separate from the capture switch.</summary>
    private string? EndListProblem() =>
        EndListProblemOf(session.ProcessEnabled, session.PausedAll, session.Workspace.ProcessMonitoring, session.Demand.Processes, ProcessListMissing() is not null);

    /// <summary>What the pause states mean for ending a task; pulled out so the cases are testable without a running capture.</summary>
    internal static string? EndListProblemOf(bool watching, bool pausedAll, bool monitoring, bool needed, bool starting)
    {
        // While capture runs, the only obstacle is a list that has not arrived yet.
        if (watching) return starting ? "BrariVo's program list is still starting. Try again in a moment." : null;
        // Nothing is watching, so the list is a frozen copy. Ending one of those means ending a program that closed and whose ID was reused.
        if (monitoring)
        {
            if (pausedAll) return "Everything is paused, so BrariVo's program list may be out of date. Choose Resume all in Monitoring, in the status bar, then end the task.";
            return needed ? "BrariVo's program list is still starting. Try again in a moment." :
                "No open panel shows programs, so BrariVo's program list may be out of date. Open a Programs tab and end the task from there.";
        }
        // Reached only when monitoring is off for this tab, whatever the pause-all state.
        return "Process monitoring is paused, so BrariVo's program list may be out of date. Resume it in Monitoring, in the status bar, then end the task.";
    }

    /// <summary>Whether Task can be chosen in the right-click menu: an aggregate marker never, a real entry only while its program still runs.</summary>
    internal static bool EndOffered(SceneItem item, ProcessEntity? process)
    {
        if (item.Key == "process-overflow") return false;
        // A group is always offered, since its members are checked when it is pressed; a single
        // entry is hidden only once its exit is recorded. An unknown process still counts as
        // running.
        return !item.IsGroup ? process is not { ExitedUtc: not null } : true;
    }

    /// <summary>The identities the menu end of an item refers to, for ending at press time without the scene; never empty for an item that may exist.</summary>
    internal static string[] EndKeysOf(SceneItem item, ProcessEntity? process) =>
        item.IsGroup ? item.MemberKeys ?? [] : [process?.Key ?? item.Key];

    /// <summary>Turns a chosen target into what the confirmation dialog shows; nothing to end yields the literal wording used everywhere else. Pure, so it is tested without a screen.</summary>
    internal static (EndRequest?, string?) PrepareEnd(string name, IReadOnlyList<string> keys, bool tree, IReadOnlyList<ProcessEntity> processes, string? listProblem, int currentPid)
    {
        if (listProblem is not null) return (null, listProblem);
        HashSet<string> keySet = keys.ToHashSet(StringComparer.Ordinal);
        ProcessEntity[] live = [.. processes.Where(p => !p.ExitedUtc.HasValue)];
        ProcessEntity[] members = [.. live.Where(p => keySet.Contains(p.Key))];
        if (members.Length == 0) return (null, name + " has already exited.");
        // A marker covers one bucket machine-wide: only its own members are here; the rest of the same program are said plainly, not listed.
        if (!OneProgram(members)) return (null, "That marker holds several programs. Select one of them to end it.");
        ProcessEntity[] children = tree ? DescendantsOf(members, live) : [];
        string? problem = EndProblemOf(members, currentPid);
        if (problem is null)
        {
            string? childProblem = TreeProblemOf(children, currentPid);
            // A blocked child only disables the dialog when the members themselves may be ended; a
            // member problem always wins, since it is checked first.
            problem = childProblem is null ? null : childProblem + WithoutChildren;
        }
        string program = ProcessSceneLayout.GroupKey(members[0]);
        HashSet<string> taken = members.Concat(children).Select(p => p.Key).ToHashSet(StringComparer.Ordinal);
        // Others counts live processes of the same program that are neither the chosen members nor
        // their tree. For example, 5 live of one program, 2 chosen and 1 of them reached as a
        // child leaves 2 others.
        int others = live.Count(p => !taken.Contains(p.Key) && string.Equals(ProcessSceneLayout.GroupKey(p), program, StringComparison.Ordinal));
        return (new EndRequest(members, tree, children.Length, problem, others), null);
    }

    /// <summary>Whether every process shares one identity — the rule deciding whether an aggregate marker may be ended at all.</summary>
    internal static bool OneProgram(IReadOnlyList<ProcessEntity> members)
    {
        if (members.Count == 0) return false;
        string program = ProcessSceneLayout.GroupKey(members[0]);
        for (int i = 1; i < members.Count; i++)
            if (!string.Equals(ProcessSceneLayout.GroupKey(members[i]), program, StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>Why one of these processes may not be ended, chosen before any of it is: several programs are never ended together, and nothing protected is.</summary>
    internal static string? EndProblemOf(IReadOnlyList<ProcessEntity> members, int currentPid)
    {
        if (members.Count > 1 && !OneProgram(members)) return SeveralPrograms;
        foreach (ProcessEntity member in members)
        {
            string? problem = ShellActions.EndProblem(member.Name, member.Pid, currentPid);
            if (problem is not null) return problem;
        }
        return null;
    }

    /// <summary>What the tree could reach what may not be ended: BrariVo itself, or a named Windows component.</summary>
    internal static string? TreeProblemOf(IReadOnlyList<ProcessEntity> started, int currentPid)
    {
        foreach (ProcessEntity process in started)
        {
            if (process.Pid == currentPid) return "That would also end BrariVo itself.";
            if (ShellActions.EndProblem(process.Name, process.Pid, currentPid) is not null)
                return "That would also end " + process.Name + ", which is part of Windows.";
        }
        return null;
    }

    /// <summary>What every process the tree reaches now, by walking down from a target through the live snapshot; bounded against a cycle.</summary>
    internal static ProcessEntity[] DescendantsOf(IReadOnlyList<ProcessEntity> roots, IReadOnlyList<ProcessEntity> live)
    {
        List<ProcessEntity> reached = [];
        Queue<ProcessEntity> frontier = new(roots);
        HashSet<string> seen = roots.Select(p => p.Key).ToHashSet(StringComparer.Ordinal);
        // The walk stops once 4096 distinct keys have been seen, counting the roots, so a
        // parent-ID cycle or a very large tree cannot loop forever; past that limit the children
        // list is silently incomplete.
        while (frontier.Count > 0 && seen.Count < 4096)
        {
            ProcessEntity parent = frontier.Dequeue();
            // A real child ran inside the parent's lifetime; one started later may have reused the number. Bounded against a cycle.
            foreach (ProcessEntity child in live.Where(p => p.ParentPid == parent.Pid && p.StartedUtc >= parent.StartedUtc && seen.Add(p.Key)))
            {
                reached.Add(child);
                frontier.Enqueue(child);
            }
        }
        return [.. reached];
    }

    /// <summary>How many processes the tree would reach right now; the dialog computes the full list.</summary>
    internal static int Descendants(IReadOnlyList<ProcessEntity> roots, ProcessEntity[] live) => DescendantsOf(roots, live).Length;

    /// <summary>Ends the one program behind a marker; a marker is not destroyed until every member has gone.</summary>
    internal static string EndMembers(string name, IReadOnlyList<ProcessEntity> members, Action<ProcessEntity> end)
    {
        // A marker covers one bucket machine-wide: a bucket open elsewhere shows other programs too, ended behind the back of the one being watched here.
        if (members.Count > 1 && !OneProgram(members)) return "Nothing was ended. These are several programs. BrariVo ends one program at a time.";
        int remaining = members.Count;
        int others = 0;
        string? first = null;
        foreach (ProcessEntity member in members)
        {
            // An ArgumentException counts as ended, because the process is already gone; only a
            // refusal lowers the count of what ended.
            try { end(member); }
            catch (ArgumentException) { }
            catch (InvalidOperationException error) { remaining--; first ??= error.Message; }
            // A tree is not one indivisible thing: name what is left over, so the rest can be told apart.
            catch (AggregateException error) { remaining--; others++; first ??= TreeRefusal(name, error); }
        }
        // First stays null only when no member threw a refusal, so the full count is then
        // reported.
        if (first is null) return $"Ended {name} ({members.Count} processes).";
        // A tree refusal may still have ended part of the tree, so the count is given as "at
        // least". For example, 3 members with one refusal reads "at least 2 of 3".
        return $"Ended {(others > 0 ? "at least " : "")}{remaining} of {members.Count} processes of {name}. {first}";
    }

    /// <summary>What the dialog states plainly: a marker hides several programs, and ending it does not end the others.</summary>
    internal static string? EndScope(EndRequest end)
    {
        int members = end.Members.Length;
        // Only an aggregate marker holds several processes. A lone entry that merely shares a program name with others says nothing.
        string others = end.Others == 1 ? "1 more of this program keeps running." : $"{end.Others:N0} more of this program keep running.";
        if (members == 1) return end.Others == 0 ? null : "Ends this one process. " + others;
        return end.Others == 0
            ? $"Ends all {members:N0} processes of this program."
            : $"Ends these {members:N0} processes. {others}";
    }

    /// <summary>Ends a target as it is at press time: its identity, and the tree again if one was chosen, so nothing older or outside this program is touched.</summary>
    internal static (ProcessEntity[] Ended, string? Problem) EndNow(
        IReadOnlyList<ProcessEntity> members, bool tree, IReadOnlyList<ProcessEntity> processes, string? listProblem, int currentPid, string withoutChildren)
    {
        if (listProblem is not null) return ([], listProblem);
        ProcessEntity[] live = [.. processes.Where(p => !p.ExitedUtc.HasValue)];
        HashSet<string> liveKeys = live.Select(p => p.Key).ToHashSet(StringComparer.Ordinal);
        // Only members that still exist. One of this program will not come back: its identity is not in a fresh list.
        ProcessEntity[] targets = [.. members.Where(member => liveKeys.Contains(member.Key))];
        // No survivors is not a problem; the caller reports that the program has already exited.
        if (targets.Length == 0) return ([], null);
        string? problem = EndProblemOf(targets, currentPid);
        if (problem is null && tree)
        {
            string? child = TreeProblemOf(DescendantsOf(targets, live), currentPid);
            problem = child is null ? null : child + withoutChildren;
        }
        // Any problem refuses the whole set: nothing is ended in part when one member or one child
        // may not be ended.
        return problem is not null ? ([], problem) : (targets, null);
    }

    /// <summary>What the confirmed button ends, and the words a press reports: the targets as the dialog showed them, each one again only if it still exists.</summary>
    internal static string? EndConfirmed(
        EndRequest request, IReadOnlyList<ProcessEntity> processes, string? listProblem, int currentPid,
        Action<ProcessEntity, bool> end)
    {
        string program = request.Members[0].Name;
        (ProcessEntity[] ended, string? problem) = EndNow(request.Members, request.Tree, processes, listProblem, currentPid, WithoutChildren);
        if (problem is not null) return "Nothing was ended. " + problem;
        if (ended.Length == 0) return program + " has already exited.";
        // Several members go through EndMembers, which skips every member no longer live; a single
        // one is ended directly, so its outcome can be told more precisely.
        if (request.Members.Length > 1)
        {
            HashSet<string> stillKeys = ended.Select(member => member.Key).ToHashSet(StringComparer.Ordinal);
            return EndMembers(program, request.Members, member => { if (stillKeys.Contains(member.Key)) end(member, request.Tree); });
        }
        return EndOne(ended[0], request.Tree, end).Message;
    }

    /// <summary>Ends one program and says plainly how the attempt ended; the tree's refusal may still end its other parts.</summary>
    internal static (EndOutcome Outcome, string Message) EndOne(ProcessEntity process, bool tree, Action<ProcessEntity, bool> end)
    {
        try { end(process, tree); return (EndOutcome.Ended, "Ended " + process.Name + "."); }
        catch (ArgumentException) { return (EndOutcome.Nothing, process.Name + " has already exited."); }
        catch (InvalidOperationException error) { return (EndOutcome.Nothing, error.Message); }
        catch (AggregateException error) { return (EndOutcome.NotAll, TreeRefusal(process.Name, error)); }
    }

    /// <summary>Why a tree end stopped: ending with its children is not atomic, and Windows refuses what it did not start.</summary>
    internal static string TreeRefusal(string name, AggregateException error)
    {
        int count = error.InnerExceptions.Count;
        // An AggregateException with no inner exceptions still counts as a refusal; its own
        // message is reported instead of a count.
        if (count == 0) return "Windows did not end all of " + name + " and what it started. " + error.Message;
        string children = count == 1 ? "1 process" : $"{count:N0} processes";
        return $"Windows refused to end {children} of {name} and what it started. Programs with higher rights than BrariVo keep running. {error.InnerExceptions[0].Message}";
    }

    private void DrawActionDialogs()
    {
        // This is cleared each frame and set again only while the modal is actually drawn.
        ActionDialogOpen = false;
        // The popup is opened once per request, on the first frame after it is set; later frames
        // only draw it.
        if (recycleRequest is null && renameRequest is null && endRequest is null) return;
        if (actionRequested)
        {
            actionRequested = false;
            ImGui.OpenPopup("Confirm###brarivo.action");
        }
        ImGui.SetNextWindowSize(new Vector2(MathF.Min(viewport.X - S(32), S(520)), 0), ImGuiCond.Always);
        ImGui.SetNextWindowPos(viewport / 2, ImGuiCond.Always, new Vector2(0.5f, 0.5f));
        bool open = true;
        if (!ImGui.BeginPopupModal("Confirm###brarivo.action", ref open, ImGuiWindowFlags.AlwaysAutoResize | ImGuiWindowFlags.NoSavedSettings))
        {
            // Closing with the title-bar button drops the request, just as Cancel does.
            if (!open) CloseAction();
            return;
        }
        ActionDialogOpen = true;
        float width = MathF.Min(viewport.X - S(56), S(496));
        ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + width);
        bool close = false;
        if (recycleRequest is { } recycle)
        {
            UiFonts.Push(UiFonts.Strong);
            ImGui.TextUnformatted("Move to Recycle Bin?");
            ImGui.PopFont();
            TextColored(Palette.Primary, recycle.Name);
            // What it is, how big and how many files, when BrariVo knows without one. Nothing claimed it is in any other case.
            if (recycle.Paths.Length == 1)
            {
                TextColored(Palette.Muted, recycle.Paths[0]);
                TextColored(Palette.Body, recycle.Bytes is { } size ? (recycle.Folder ? $"Folder · {Bytes(size)} in {recycle.Files:N0} files" : "File · " + Bytes(size)) : recycle.Folder ? "Folder · size not indexed" : "File");
            }
            else
            {
                // Several, not one: naming none, or the first only, is the whole selection else, and there is no tab to review it in.
                foreach (string item in recycle.Paths.Take(6)) TextColored(Palette.Muted, Paths.Name(item));
                // Only six names are listed; the rest are given as a count.
                if (recycle.Paths.Length > 6) TextColored(Palette.Muted, $"and {recycle.Paths.Length - 6:N0} more");
                // The folder shown is taken from the first path only.
                TextColored(Palette.Body, "in " + Paths.Parent(recycle.Paths[0]));
            }
            TextColored(Palette.Muted, "You can restore it from the Recycle Bin. If Windows cannot recycle it, the item stays where it is.");
            ImGui.Spacing();
            if (Button("Move to Recycle Bin")) { QueueJob(FileJobs.Kind.Recycle, recycle.Paths, null); close = true; }
            Record("action.recycle.confirm");
            ImGui.SameLine();
            if (Button("Cancel")) close = true;
            Record("action.cancel");
        }
        else if (renameRequest is { } rename)
        {
            UiFonts.Push(UiFonts.Strong);
            ImGui.TextUnformatted(rename.Folder ? "Rename folder" : "Rename file");
            ImGui.PopFont();
            TextColored(Palette.Muted, rename.Path);
            // Keyboard entry must not depend on a mouse click in the field after the menu closes.
            if (ImGui.IsWindowAppearing()) ImGui.SetKeyboardFocusHere();
            ImGui.SetNextItemWidth(width);
            bool enter = InputText("##rename", ref renameInput, 260, ImGuiInputTextFlags.EnterReturnsTrue | ImGuiInputTextFlags.AutoSelectAll);
            // The test hook overrides typed text after input, so a test sees the same checks as
            // typing.
            if (testRenameText is not null) renameInput = testRenameText;
            Record("action.rename.name");
            // An unchanged name shows no warning, but it keeps Rename disabled so that nothing is
            // queued.
            string? problem = renameInput == rename.Name ? null : ShellActions.RenameProblem(renameInput);
            if (problem is not null) TextColored(Palette.Warn, problem);
            ImGui.Spacing();
            ImGui.BeginDisabled(problem is not null || renameInput == rename.Name);
            // Enter confirms only when the name has no problem, because BeginDisabled does not
            // block the keyboard path.
            if (Button("Rename") || (enter && problem is null))
            {
                if (renameInput != rename.Name)
                {
                    string original = rename.Path;
                    string renamedEntry = renameInput;
                    // A name never says where the item was: each chosen file is renamed in the folder it already had.
                    QueueRename([(original, Path.Combine(Paths.Parent(original), renamedEntry))]);
                    close = true;
                }
            }
            ImGui.EndDisabled();
            Record("action.rename.confirm");
            ImGui.SameLine();
            if (Button("Cancel")) close = true;
            Record("action.cancel");
        }
        else if (endRequest is { } end)
        {
            ProcessEntity first = end.Members[0];
            int members = end.Members.Length;
            // One identity can be one program or several; a name and a PID alone do not say which.
            bool several = members > 1;
            UiFonts.Push(UiFonts.Strong);
            Text(end.Tree ? "End task and its children?" : "End task?", false);
            ImGui.PopFont();
            TextColored(Palette.Primary, several ? $"{first.Name} · {members} processes" : $"{first.Name} · PID {first.Pid}");
            if (first.ExecutablePath is not null) TextColored(Palette.Muted, first.ExecutablePath);
            if (EndScope(end) is { } scope) TextColored(Palette.Body, scope);
            // A tree can be many: say how many again, not only that some were found — that is the decision being confirmed.
            if (end.Tree) TextColored(Palette.Body, end.Children != 0
                ? $"Also ends the {end.Children:N0} program{(end.Children == 1 ? "" : "s")} {(several ? "they" : "it")} started, as BrariVo last saw them."
                : several ? "BrariVo saw no other programs they started." : "BrariVo saw no programs it started.");
            if (end.Problem is not null) TextColored(Palette.Warn, end.Problem);
            else TextColored(Palette.Muted, "Unsaved work in it is lost. Programs running with administrator rights may refuse.");
            ImGui.Spacing();
            ImGui.BeginDisabled(end.Problem is not null);
            if (Button(end.Tree || several ? "End all" : "End task"))
            {
                EndRequest request = end;
                // The snapshot and the list check are taken on the UI thread before the background
                // task starts, so the ending works from one consistent view.
                ProcessEntity[] live = session.ProcessSnapshot.Processes;
                string? listProblem = EndListProblem();
                Run(() => Task.Run(() => session.ReportMessage(
                    EndConfirmed(request, live, listProblem, Environment.ProcessId, (member, tree) => ShellActions.End(member.Pid, member.StartedUtc, member.StartTimeEstimated, tree)))));
                close = true;
            }
            ImGui.EndDisabled();
            Record("action.end.confirm");
            ImGui.SameLine();
            if (Button("Cancel")) close = true;
            Record("action.cancel");
        }
        if (actionError.Length > 0) TextColored(Palette.Warn, actionError);
        ImGui.PopTextWrapPos();
        if (close)
        {
            CloseAction();
            ImGui.CloseCurrentPopup();
        }
        EndPopup();
    }

    private void CloseAction()
    {
        recycleRequest = null;
        renameRequest = null;
        endRequest = null;
        actionError = "";
        testRenameText = null;
    }

    /// <summary>Whether a request holds only processes BrariVo made up: every member with an unused ID. Destructive tests only.</summary>
    internal static bool MadeUpOnly(EndRequest request) => request.Members.Length > 0 && request.Members.All(member => member.Pid < 0);

    internal void ShowEndDialogForTest(EndRequest request)
    {
        // Confirming can end the selection for real, so no other path reaches this: only made-up processes, never the BrariVo listing itself.
        if (!MadeUpOnly(request)) throw new ArgumentException("Made-up processes only.", nameof(request));
        endRequest = request;
        actionError = "";
        actionRequested = true;
    }

    internal void TestSetActionText(string text) => testRenameText = text;

    private void MapFirstRunFolder()
    {
        // One allowed first action: a later recovery only restores one already recorded by BrariVo.
        string folder = FirstRunFolder;
        // Nothing is mapped when any tab already has a folder, so this only acts on a true first
        // run.
        if (folder.Length == 0 || !Directory.Exists(folder) ||
            Settings.Workspaces.Any(t => (t.MapPanel?.Folder?.Length ?? 0) > 0)) return;
        // "Apply to all tabs" writes every tab that was left empty, so a fresh first run put the same folder into Tab 1, 2 and 3.
        foreach (WorkspaceTab other in Settings.Workspaces)
            if (other.MapPanel is { Folder.Length: 0 } panel && other != ActiveTab)
                panel.Folder = Paths.Normalize(folder);
        OpenRoot(folder);
    }

    private void DrawActivity()
    {
        // Turning follow off captures the current list; turning it on drops the held copy.
        if (Checkbox("Follow live", ref followActivity)) heldActivity = followActivity ? null : view.Activity;
        Tip("Turn off to hold the current bounded list while monitoring continues. Pausing the view (Live) also holds all visible values.");
        // The live list is used as given, but a held list is filtered again here, so a changed
        // query still applies to it.
        SessionActivity[] rows = followActivity ? view.Activity : (heldActivity ?? view.Activity).Where(a => InvestigationFilter.Matches(view.Request.Query, a)).ToArray();
        ImGui.SameLine();
        TextDisabled($"{rows.Length:N0} matches / {(followActivity ? "live" : "held")} history");
        if (rows.Length == 0) { EmptyResults("observations"); return; }
        ImGui.BeginChild("activity-rows", Vector2.Zero);
        foreach (SessionActivity item in rows) DrawActivityRow(item);
        ImGui.EndChild();
    }

    private void DrawLinkedActivity(SessionActivity[] rows)
    {
        if (rows.Length == 0) return;
        Separator();
        TextDisabled("RELATED OBSERVATIONS");
        // Only the first 24 related rows are drawn, which keeps a detail view short.
        foreach (SessionActivity item in rows.Take(24)) DrawActivityRow(item);
    }

    private void DrawActivityRow(SessionActivity item)
    {
        WorldActivity activity = item.Activity;
        string name = activity.Path.Length > 0 ? Paths.Name(activity.Path) : activity.Detail;
        // The ID joins the origin with the activity ID, because the same activity ID can come from
        // different origins.
        ImGui.PushID(item.Origin + ":" + activity.Id);
        ImGui.PushStyleColor(ImGuiCol.Text, ActivityColor(activity));
        if (ImGui.Selectable($"{activity.ObservedUtc.ToLocalTime():HH:mm:ss}  {activity.Kind}  {name}"))
            NavigateActivity(item);
        ImGui.PopStyleColor();
        Tip(activity.Detail + "\n" + activity.Path + "\nSource " + activity.SourceUtc.ToString("O") + "\nObserved " + activity.ObservedUtc.ToString("O") + "\nRoot " + (item.Root ?? "session") + "\n" + (activity.Reference is null ? "No attributed identity; retained observation only." : "Attributed source identity available."));
        if (ImGui.BeginPopupContextItem("event-menu"))
        {
            if (ImGui.MenuItem("Show the attributed item", "", false, activity.Reference is not null)) NavigateActivity(item);
            if (ImGui.MenuItem("Copy observation")) Copy($"{activity.Kind}\t{activity.Path}\t{activity.SourceUtc:O}\t{activity.ObservedUtc:O}\t{activity.Detail}");
            if (ImGui.MenuItem("Filter this source")) SetQuery(new FilterQuery { Domain = FilterDomain.Activity, Clauses = [new FilterClause(FilterField.Source, FilterOperator.Equals, [activity.Source])] });
            EndPopup();
        }
        ImGui.PopID();
    }

    private static Vector4 ActivityColor(WorldActivity activity)
    {
        VisualActivityKind? visual = activity.Kind switch
        {
            ActivityKind.FileRead => VisualActivityKind.Read,
            ActivityKind.FileWrite => VisualActivityKind.Write,
            ActivityKind.Deleted or ActivityKind.FileDeleted => VisualActivityKind.Deleted,
            ActivityKind.Added => VisualActivityKind.Added,
            ActivityKind.Renamed or ActivityKind.FileRenamed => VisualActivityKind.Moved,
            ActivityKind.Modified or ActivityKind.FileOpened or ActivityKind.FileClosed or ActivityKind.FileFlushed => VisualActivityKind.Modified,
            _ => null,
        };
        // Kinds without a highlight colour fall back to a colour by source prefix, and anything
        // not process or network counts as disk.
        return visual is { } kind ? EventHighlightColors.For(kind) : TypeColor(activity.Source.StartsWith("process") ? "processes" : activity.Source.StartsWith("network") ? "network" : "disk");
    }
}
