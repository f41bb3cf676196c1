/*
 * Runs self-checks of the Programs tab. It checks the tab's preset and saved template, how
 * processes are grouped into programs and which ones a selection names. It then checks the End
 * task dialog, its confirm step and a client's request, the advice shown when the program list is
 * not current, and the start-time check that keeps a reused process ID from being ended. Every
 * assertion goes through the local Check, which counts it and records its message on failure. At
 * the end Run throws with all failure messages or prints a pass line. The fixtures a, b and c are
 * built once and reused by most later checks. A last block ends nothing but calls into Windows for
 * the current process, and it runs only when every earlier check has passed.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace BrariVo;

/// <summary>
/// The Programs tab: its preset, its selection of processes, and what ending a task is allowed to touch.
/// </summary>
internal static class ProgramsTabTests
{
    /// <summary>
    /// Runs every check in order and throws InvalidOperationException if any failed, so a caller
    /// treats a normal return as a pass.
    /// </summary>
    public static void Run()
    {
        // Counts every Check call, passing or not, so the failure message can report how many of
        // the total failed.
        int checks = 0;
        List<string> failures = [];
        // Collects the message instead of throwing, so one failure does not hide the checks after
        // it.
        void Check(bool value, string message) { checks++; if (!value) failures.Add(message); }

        // -- Programs tab.

        WorkspaceTab created = WorkspaceLayout.CreateTab("Programs");
        // The preset must have exactly three panels and no map panel. Its list shows Programs
        // sorted by CPU descending, next to a Performance panel and a Details panel bound to the
        // selection.
        Check(created.Template == "Programs" && created.Name == "Programs"
              && created.Panels.Count == 3 && created.MapPanel == null
              && created.Panels.Any(p => p is { Kind: PanelKind.List, ListOf: ListMode.Programs }
                  && p.ProgramSort == FilterField.Cpu && p.ProgramSortDescending)
              && created.Panels.Any(p => p.Kind == PanelKind.Performance)
              && created.Panels.Any(p => p is { Kind: PanelKind.Details, DetailsOf: DetailsMode.Selection }),
              "the preset has a CPU-sorted Programs list, Performance and selection Details");

        // The check compares only each panel's kind, list mode and details mode, so panel Ids and
        // other fields of the two tabs are not compared.
        WorkspaceTab process = WorkspaceLayout.CreateTab("Processes");
        Check(process.Template == "Programs"
              && process.Panels.Select(p => (p.Kind, p.ListOf, p.DetailsOf))
                  .SequenceEqual(created.Panels.Select(p => (p.Kind, p.ListOf, p.DetailsOf))),
              "Processes creates the Programs preset");

        // The two choosers do not diverge: one template list, and the client tools offer it too.
        Check(WorkspaceLayout.Templates.Contains("Programs") && WorkspaceLayout.Templates.Contains("Process")
              && !WorkspaceLayout.Templates.Contains("Processes")
              && McpTools.Templates.SequenceEqual(WorkspaceLayout.Templates),
              "the two template lists offer Programs and Process");

        // The defaults must have exactly these four templates in this order, so Programs is third.
        Check(WorkspaceLayout.Defaults().Select(t => t.Template)
              .SequenceEqual(["Activity", "Disk", "Programs", "Network"]),
              "Programs is the third default tab");

        // Changing one tab's template changes nothing else in it.
        WorkspaceTab tab = Tab();
        // The panel list is copied before Normalize, so the comparison afterwards sees any
        // replaced, added or reordered panel.
        PanelState[] before = tab.Panels.ToArray();
        // Tab() saves the template as "Processes"; Normalize must rename it to "Programs" and
        // leave its panels and layout alone.
        WorkspaceLayout.Normalize(tab, null);
        // The layout from Tab() must still be a horizontal split at 0.63 whose leaves hold the
        // map's Id and then the list's Id.
        Check(tab.Template == "Programs" && tab.Panels.SequenceEqual(before)
              && tab.Layout is { Split: "h", Ratio: 0.63f }
              && tab.Layout.Leaves().SelectMany(l => l.Panels).SequenceEqual(before.Select(p => p.Id)),
              "the saved template changes without replacing the map, list or layout");

        // All three places the settings live hold the name, and each normalizes it.
        UserSettings settings = new() { Version = 30, Workspaces = [Tab()], Windows = [new() { Workspaces = [Tab()] }], LastMainWindow = new() { Main = true, Workspaces = [Tab()] } };
        // Each of the three tabs was saved as "Processes". One Normalize call on the settings must
        // reach the top-level list, every window and the last main window.
        settings.Normalize();
        Check(settings.Workspaces.Single().Template == "Programs"
              && settings.Windows.Single().Workspaces.Single().Template == "Programs"
              && settings.LastMainWindow?.Workspaces.Single().Template == "Programs",
              "all three settings locations normalize the saved template");

        // A fixed UTC instant keeps every start time and exit time below deterministic.
        DateTime now = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // a is the root of a chain: b's parent is a and c's parent is b, each started one second
        // after its parent. All three share a's file path, so they form one program.
        ProcessEntity a = new("a", 20, 0, "x.exe", @"C:\test\x.exe", now, null, 0f, 0L, now, false, true, true, null, null, null, null);
        ProcessEntity b = a with { Key = "b", Pid = 21, ParentPid = a.Pid, StartedUtc = now.AddSeconds(1) };
        ProcessEntity c = a with { Key = "c", Pid = 22, ParentPid = b.Pid, StartedUtc = now.AddSeconds(2) };
        ProcessEntity[] tree = [a, b, c];

        // Records each member the end action sees, so the checks can compare both which members
        // were ended and in what order.
        List<ProcessEntity> called = [];
        string done = CompactUi.EndMembers("x.exe", tree, called.Add);
        Check(called.SequenceEqual(tree) && done == "Ended x.exe (3 processes).", "the stand-in ends every member once in order");

        called.Clear();
        // An ArgumentException from the action is taken as the member having already gone. It
        // still counts as ended, and c is still tried.
        done = CompactUi.EndMembers("x.exe", tree, m => { called.Add(m); if (m == b) throw new ArgumentException(); });
        Check(called.SequenceEqual(tree) && done == "Ended x.exe (3 processes).",
            "a member that has gone counts as ended and the next still runs");

        called.Clear();
        // An InvalidOperationException is a refusal: it is left out of the count (2 of 3), and its
        // message is appended to the result.
        done = CompactUi.EndMembers("x.exe", tree, m => { called.Add(m); if (m == b) throw new InvalidOperationException("Windows refused: test."); });
        Check(called.SequenceEqual(tree) && done == "Ended 2 of 3 processes of x.exe. Windows refused: test.",
            "a refusal is reported without skipping the next member");

        // The own process ID passed here is 100. Giving one member Pid 4 or Pid 100 refuses the
        // whole request with the matching sentence, even though a and c are harmless.
        Check(CompactUi.EndProblemOf(tree, 100) == null
              && CompactUi.EndProblemOf([a, b with { Pid = 4 }, c], 100) == "That is part of Windows itself."
              && CompactUi.EndProblemOf([a, b with { Pid = 100 }, c], 100) == "That is BrariVo itself. Close it from its window instead.",
            "one protected member refuses the whole request");

        // d continues the chain under c. earlier names b as parent but started before b (now
        // against now+1s), so it cannot be b's child. It belongs to an earlier process that held
        // the same ID. Descendants of a and b are therefore c and d, which gives 2.
        ProcessEntity d = a with { Key = "d", Pid = 23, ParentPid = c.Pid, StartedUtc = now.AddSeconds(3) };
        ProcessEntity earlier = a with { Key = "earlier", Pid = 24, ParentPid = b.Pid };
        Check(CompactUi.Descendants([a, b], [a, b, c, d, earlier]) == 2,
            "descendants exclude the selected roots and a child from an earlier PID lifetime");

        // other differs in name and file path, so [a, other] spans two programs.
        ProcessEntity other = a with { Key = "other", Pid = 30, Name = "y.exe", ExecutablePath = @"C:\test\y.exe" };
        ProcessEntity[] mixed = [a, other];
        Check(CompactUi.EndProblemOf(mixed, 100) != null && CompactUi.EndProblemOf([a], 100) == null,
            "a request that holds several programs is refused, as one from the map's marker for hidden pins would be");

        called.Clear();
        // A request that spans two programs calls the action for none of its members.
        done = CompactUi.EndMembers("x.exe", mixed, called.Add);
        Check(called.Count == 0 && done.StartsWith("Nothing was ended", StringComparison.Ordinal),
            "nothing ends several programs under one name, even if such a request were confirmed");

        // bare1 and bare2 have no file path, so nothing ties them together and each is a program
        // of its own. The same path in a different letter case still joins a process to x.exe's
        // program.
        ProcessEntity bare1 = a with { Key = "bare-1", Pid = 31, ExecutablePath = null };
        ProcessEntity bare2 = a with { Key = "bare-2", Pid = 32, ExecutablePath = null };
        Check(CompactUi.OneProgram(tree) && CompactUi.OneProgram([other]) && CompactUi.OneProgram([bare1])
              && CompactUi.OneProgram([a, a with { Key = "upper", Pid = 33, ExecutablePath = @"C:\TEST\X.EXE" }])
              && !CompactUi.OneProgram(mixed) && !CompactUi.OneProgram([bare1, bare2]) && !CompactUi.OneProgram([])
              && ProcessSceneLayout.GroupKey(a) != "process-overflow"
              && ProcessSceneLayout.GroupKey(bare1) != "process-overflow",
            "processes are one program when they share its file, whatever the case; processes with no known file are each their own; the map's marker is no program's key");

        called.Clear();
        // When a's tree fails in part, b and c are still ended. a is not counted because it may or
        // may not have gone, so the result says "at least 2 of 3".
        done = CompactUi.EndMembers("x.exe", tree, m => { called.Add(m); if (m == a) throw new AggregateException("Windows left part of its tree running."); });
        Check(called.SequenceEqual(tree) && done == "Ended at least 2 of 3 processes of x.exe. Windows did not end all of x.exe and what it started. Windows left part of its tree running.",
            "a tree that Windows refused in part does not stop the other members, and the count is a floor: that member may itself have ended");

        called.Clear();
        // A tree refusal on a and a plain refusal on b leave only c surely ended. The result
        // carries the tree's inner count and inner message, and b's own message does not appear in
        // it.
        done = CompactUi.EndMembers("x.exe", tree, m =>
        {
            called.Add(m);
            if (m == a) throw new AggregateException("Not all.", new InvalidOperationException("Access is denied."));
            if (m == b) throw new InvalidOperationException("Windows refused: test.");
        });
        Check(called.SequenceEqual(tree) && done == "Ended at least 1 of 3 processes of x.exe. Windows refused to end 1 process of x.exe and what it started. Programs with higher rights than BrariVo keep running. Access is denied.",
            "with a refused tree and a plain refusal among several members, only the members that surely ended are counted");

        // Fold groups the three processes of x.exe into one ProgramFold. bareFold holds a single
        // process with no path.
        ProgramFold fold = ProgramFolds.Fold(tree, FilterField.Name, false, now).Single();
        ProgramFold bareFold = ProgramFolds.Fold([bare1], FilterField.Name, false, now).Single();
        // A fold's path comes from its processes and is preferred over the label. Without a fold
        // the label is used only when it is a path, so the unavailable text, an empty string and
        // null all give null.
        Check(CompactUi.ProgramPathOf(fold, "Executable path unavailable") == @"C:\test\x.exe"
              && CompactUi.ProgramPathOf(null, @"C:\test\x.exe") == @"C:\test\x.exe"
              && CompactUi.ProgramPathOf(bareFold, "Executable path unavailable") == null
              && CompactUi.ProgramPathOf(null, "Executable path unavailable") == null
              && CompactUi.ProgramPathOf(null, "") == null
              && CompactUi.ProgramPathOf(null, null) == null,
            "Details takes a program's file from its processes, and the label that stands in for an unknown file is no path");

        // marker stands for the map's overflow pin. It is a group keyed "process-overflow" whose
        // members come from two programs.
        SceneItem marker = Item("process-overflow", true, ["a", "other"]);
        SceneItem program = Item(ProcessSceneLayout.GroupKey(a), true, ["a", "b", "c"]);
        SceneItem single = Item("a", false);
        ProcessEntity gone = a with { Key = "gone", Pid = 25, ExitedUtc = now };
        // End task is offered for a real program group and for a single process that has not
        // exited, never for the overflow marker.
        Check(!CompactUi.EndOffered(marker, null) && CompactUi.EndOffered(program, null)
              && CompactUi.EndOffered(single, a) && !CompactUi.EndOffered(single, gone),
            "the menu offers End task for a program and a running process, not for the map's marker or a process that has exited");

        // A group with no member keys gives an empty array rather than null.
        Check(CompactUi.EndKeysOf(program, null).SequenceEqual(["a", "b", "c"])
              && CompactUi.EndKeysOf(single, a).SequenceEqual(["a"])
              && CompactUi.EndKeysOf(Item("empty", true), null).Length == 0,
            "End task names a group's members, or the one process");

        // The last case copies program with IsProcess cleared, so only a process group counts as a
        // selected program.
        Check(CompactUi.ProgramSelected(program) && !CompactUi.ProgramSelected(marker)
              && !CompactUi.ProgramSelected(single) && !CompactUi.ProgramSelected(program with { IsProcess = false }),
            "Details draws its program block for a program, not for the map's marker or one process");

        // Members are matched by the program's group key: other is left out as another program,
        // and gone because it exited. The marker's key matches nothing.
        Check(CompactUi.ProgramMemberKeys([a, gone, other, b], ProcessSceneLayout.GroupKey(a)).SequenceEqual(["a", "b"])
              && CompactUi.ProgramMemberKeys([a, other], "process-overflow").Length == 0,
            "Details' End task names the living processes of the selected program and no others");

        // -- The End task dialog.

        ProcessEntity[] listed = [a, b, c, other];
        (CompactUi.EndRequest? request, string? problem) = CompactUi.PrepareEnd("x.exe", ["a", "b", "c"], false, listed, null, 100);
        // Asking for all three keys of the program, without the tree, leaves no children, no other
        // members and no problem, and EndScope describes the whole program.
        Check(problem == null && request is not null && !request.Tree && request.Children == 0 && request.Problem == null
              && request.Others == 0 && request.Members.SequenceEqual(tree)
              && CompactUi.EndScope(request) == "Ends all 3 processes of this program.",
            "a program's keys open the dialog for all of its living processes");

        (request, problem) = CompactUi.PrepareEnd("+2 process pins", ["a", "other"], false, listed, null, 100);
        // The marker's keys cover two programs, so no request is made and the problem text is
        // returned instead.
        Check(request == null && problem == "That marker holds several programs. Select one of them to end it.",
            "the keys of the map's marker for hidden pins open no dialog");

        (request, problem) = CompactUi.PrepareEnd("x.exe", ["gone", "missing"], false, [.. listed, gone], null, 100);
        // "gone" has exited and "missing" is not in the list at all. With no living member, the
        // title is used in the exited message.
        Check(request == null && problem == "x.exe has already exited.", "keys of processes that have gone open no dialog");

        (request, problem) = CompactUi.PrepareEnd("x.exe", ["a", "b", "c"], false, listed, "The list is old.", 100);
        // A list problem is passed back unchanged and stops the request before any key is looked
        // up.
        Check(request == null && problem == "The list is old.", "without a current program list there is no dialog");

        request = CompactUi.PrepareEnd("x.exe", ["a", "b"], false, listed, null, 100).Item1;
        // Others counts the program's living members outside the request. Asking for a and b
        // leaves c, so Others is 1.
        Check(request is not null && request.Others == 1 && request.Members.SequenceEqual([a, b])
              && CompactUi.EndScope(request) == "Ends these 2 processes. 1 more of this program keeps running.",
            "a request for some of a program's processes ends those and says how many stay");

        request = CompactUi.PrepareEnd("x.exe", ["a"], false, listed, null, 100).Item1;
        // With one process asked for and two left, EndScope uses "this one process" and the plural
        // "keep".
        Check(request is not null && request.Others == 2
              && CompactUi.EndScope(request) == "Ends this one process. 2 more of this program keep running.",
            "one process of several says that the others stay");

        request = CompactUi.PrepareEnd("x.exe", ["a"], true, listed, null, 100).Item1;
        // With the tree, b and c are gathered as a's children (Children 2), and Others drops to 0
        // because nothing of the program stays. EndScope then has nothing to add and returns null.
        Check(request is not null && request.Tree && request.Children == 2 && request.Others == 0
              && request.Problem == null && CompactUi.EndScope(request) == null,
            "processes that go as children are not counted as staying");

        // other alone is its whole program, with no children and no others, so no scope sentence
        // is needed.
        request = CompactUi.PrepareEnd("y.exe", ["other"], false, listed, null, 100).Item1;
        Check(request is not null && request.Others == 0 && request.Children == 0 && CompactUi.EndScope(request) == null,
            "one process that is the whole program needs no sentence");

        // self carries the own process ID 100 and hangs under c. core hangs under b, and the
        // expected messages treat it as part of Windows.
        ProcessEntity self = a with { Key = "self", Pid = 100, Name = "BrariVo.exe", ExecutablePath = @"C:\test\BrariVo.exe", ParentPid = c.Pid, StartedUtc = now.AddSeconds(3) };
        ProcessEntity core = a with { Key = "core", Pid = 40, Name = "svchost.exe", ExecutablePath = @"C:\Windows\System32\svchost.exe", ParentPid = b.Pid, StartedUtc = now.AddSeconds(3) };

        (request, problem) = CompactUi.PrepareEnd("x.exe", ["a"], true, [.. listed, self], null, 100);
        // The dialog still opens (problem is null), but the request carries a Problem that keeps
        // confirm off. Children counts b, c and self as 3.
        Check(problem == null && request is not null && request.Children == 3
              && request.Problem == "That would also end BrariVo itself. Choose End task without its children instead.",
            "a tree that holds BrariVo itself keeps the confirm button off");

        // Without the tree option, descendants are not gathered and BrariVo's own process is not
        // involved.
        request = CompactUi.PrepareEnd("x.exe", ["a"], false, [.. listed, self], null, 100).Item1;
        // Without the tree, self is never gathered, so Children stays 0 and no Problem is set.
        Check(request is not null && request.Problem == null && request.Children == 0,
            "the same program without its children may be ended");

        request = CompactUi.PrepareEnd("x.exe", ["a", "b", "c"], true, [.. listed, core], null, 100).Item1;
        // core is a descendant of b, so the tree over a, b and c is refused, and the message names
        // core's process name.
        Check(request?.Problem == "That would also end svchost.exe, which is part of Windows. Choose End task without its children instead.",
            "a tree that holds a part of Windows keeps the confirm button off");

        // An empty tree has no problem. DescendantsOf returns b, c and self in order for root a,
        // which is the same set PrepareEnd counted above.
        Check(CompactUi.TreeProblemOf([b, c], 100) == null && CompactUi.TreeProblemOf([], 100) == null
              && CompactUi.TreeProblemOf([b, self], 100) == "That would also end BrariVo itself."
              && CompactUi.TreeProblemOf([core], 100) == "That would also end svchost.exe, which is part of Windows."
              && CompactUi.DescendantsOf([a], [.. listed, self]).SequenceEqual([b, c, self]),
            "what a program started is refused when BrariVo or a part of Windows is among it");

        // -- The confirm.

        List<(ProcessEntity, bool)> ended = [];
        // Records each member with its tree flag, so the checks can see whether a tree was asked
        // for.
        void Ended(ProcessEntity member, bool withTree) => ended.Add((member, withTree));

        // The earlier checks showed both requests are non-null, so the null-forgiving operator
        // only quiets the compiler.
        CompactUi.EndRequest whole = CompactUi.PrepareEnd("x.exe", ["a", "b", "c"], false, listed, null, 100).Item1!;
        CompactUi.EndRequest one = CompactUi.PrepareEnd("x.exe", ["a"], true, listed, null, 100).Item1!;

        // With every member still listed, each is ended once, in order and without the tree.
        done = CompactUi.EndConfirmed(whole, listed, null, 100, Ended);
        Check(ended.SequenceEqual([(a, false), (b, false), (c, false)]) && done == "Ended x.exe (3 processes).",
            "the confirm ends every process the dialog named that still runs");

        // reused has b's ID under a different key. Members are matched by key, so b is skipped and
        // the reused ID is never ended.
        ProcessEntity reused = other with { Key = "reused", Pid = b.Pid };
        ended.Clear();
        done = CompactUi.EndConfirmed(whole, [a, c, other, reused], null, 100, Ended);
        Check(ended.SequenceEqual([(a, false), (c, false)]) && done == "Ended x.exe (3 processes).",
            "a process that left the list while the dialog stood open is never touched, whatever has its ID now");

        ended.Clear();
        // A member the list marks as exited is skipped, while the others are still ended.
        done = CompactUi.EndConfirmed(whole, [a, b with { ExitedUtc = now }, c, other], null, 100, Ended);
        Check(ended.SequenceEqual([(a, false), (c, false)]) && done == "Ended x.exe (3 processes).",
            "a process the list has as exited is never touched");

        ended.Clear();
        // When no named member is still listed, the result is the exited message and the end
        // action is never called.
        done = CompactUi.EndConfirmed(whole, [other, reused], null, 100, Ended);
        Check(ended.Count == 0 && done == "x.exe has already exited.", "when every named process has gone, nothing is touched");

        ended.Clear();
        // A list problem at confirm time ends nothing and is prefixed with "Nothing was ended."
        done = CompactUi.EndConfirmed(whole, listed, "The list is old.", 100, Ended);
        Check(ended.Count == 0 && done == "Nothing was ended. The list is old.", "without a current program list the confirm ends nothing");

        ended.Clear();
        // A single-member request reports without a count and passes its tree flag through to the
        // end action.
        done = CompactUi.EndConfirmed(one, listed, null, 100, Ended);
        Check(ended.SequenceEqual([(a, true)]) && done == "Ended x.exe.", "one process is ended once, with its children when the dialog said so");

        ended.Clear();
        // "again" has a's ID but a different key, so a counts as gone and nothing is ended.
        done = CompactUi.EndConfirmed(one, [b, c, other, a with { Key = "again" }], null, 100, Ended);
        Check(ended.Count == 0 && done == "x.exe has already exited.", "one process that left the list is not touched, whatever has its ID now");

        ended.Clear();
        // The tree is checked again at confirm time, because BrariVo may have become a descendant
        // after the dialog opened.
        done = CompactUi.EndConfirmed(one, [.. listed, self], null, 100, Ended);
        // self joins the tree only after the request was built. The confirm gathers the tree again
        // and refuses, which Children alone would not catch.
        Check(ended.Count == 0 && done == "Nothing was ended. That would also end BrariVo itself. Choose End task without its children instead.",
            "a tree that has come to hold BrariVo since the dialog opened is not ended");

        // For one process the confirm returns the message that EndOne would give for the same
        // exception.
        Check(CompactUi.EndConfirmed(one, listed, null, 100, (_, _) => throw new AggregateException("Windows left part of its tree running."))
                  == "Windows did not end all of x.exe and what it started. Windows left part of its tree running."
              && CompactUi.EndConfirmed(one, listed, null, 100, (_, _) => throw new InvalidOperationException("Windows refused: test."))
                  == "Windows refused: test."
              && CompactUi.EndConfirmed(one, listed, null, 100, (_, _) => throw new ArgumentException())
                  == "x.exe has already exited.",
            "what Windows answers for one process is the message, also for a tree it refused in part");

        // -- A client's request.

        const string WithoutTree = " Call end_program without tree to end only this program.";
        (ProcessEntity[] ending, string? refusal) = CompactUi.EndNow([a], true, listed, null, 100, WithoutTree);
        // A client's request returns the processes to end rather than ending them. Here a still
        // runs, so it is returned.
        Check(ending.SequenceEqual([a]) && refusal == null, "a program that still runs may be ended when the user allows it");

        (ending, refusal) = CompactUi.EndNow([a], false, [b, c, a with { Key = "again" }], null, 100, WithoutTree);
        // When a has left the list, nothing is returned and there is no refusal, so a caller must
        // check for an empty result as well as for a refusal.
        Check(ending.Length == 0 && refusal == null, "a program that left the list before the user answered is not ended");

        (ending, refusal) = CompactUi.EndNow([a], true, [.. listed, self], null, 100, WithoutTree);
        // The tree problem sentence gets the caller's suffix appended in place of the dialog's
        // advice.
        Check(ending.Length == 0 && refusal == "That would also end BrariVo itself. Call end_program without tree to end only this program.",
            "a client's tree that holds BrariVo itself is refused");

        (ending, refusal) = CompactUi.EndNow([a], false, listed, "The list is starting.", 100, WithoutTree);
        // A list problem becomes the refusal text unchanged.
        Check(ending.Length == 0 && refusal == "The list is starting.", "without a current program list a client's request ends nothing");

        // ArgumentException and InvalidOperationException both end as Nothing: the first gives the
        // exited message, the second passes its own message through. An AggregateException gives
        // NotAll. Its inner InvalidOperationExceptions are counted (one gives "1 process", two
        // give "2 processes"), and only the first inner message is appended.
        Check(CompactUi.EndOne(a, true, (_, _) => { }) is (CompactUi.EndOutcome.Ended, "Ended x.exe.")
              && CompactUi.EndOne(a, true, (_, _) => throw new ArgumentException())
                  is (CompactUi.EndOutcome.Nothing, "x.exe has already exited.")
              && CompactUi.EndOne(a, true, (_, _) => throw new InvalidOperationException("Windows refused: test."))
                  is (CompactUi.EndOutcome.Nothing, "Windows refused: test.")
              && CompactUi.EndOne(a, true, (_, _) => throw new AggregateException("Not all of the tree."))
                  is (CompactUi.EndOutcome.NotAll, "Windows did not end all of x.exe and what it started. Not all of the tree.")
              && CompactUi.EndOne(a, true, (_, _) => throw new AggregateException("Not all.", new InvalidOperationException("Access is denied.")))
                  is (CompactUi.EndOutcome.NotAll, "Windows refused to end 1 process of x.exe and what it started. Programs with higher rights than BrariVo keep running. Access is denied.")
              && CompactUi.EndOne(a, true, (_, _) => throw new AggregateException("Not all.", new InvalidOperationException("Access is denied."), new InvalidOperationException("Other.")))
                  is (CompactUi.EndOutcome.NotAll, "Windows refused to end 2 processes of x.exe and what it started. Programs with higher rights than BrariVo keep running. Access is denied."),
            "ending one process answers whether anything changed: it ended, nothing did, or Windows refused part of its tree, which says how many it refused and not that anything ended");

        // -- Whether the program list is current.

        Check(CompactUi.EndListProblemOf(true, false, true, true, false) == null
              && CompactUi.EndListProblemOf(true, false, true, true, true) == "BrariVo's program list is still starting. Try again in a moment."
              && CompactUi.EndListProblemOf(false, false, false, true, false) == "Process monitoring is paused, so BrariVo's program list may be out of date. Resume it in Monitoring, in the status bar, then end the task."
              && CompactUi.EndListProblemOf(false, true, true, true, false) == "Everything is paused, so BrariVo's program list may be out of date. Choose Resume all in Monitoring, in the status bar, then end the task."
              && CompactUi.EndListProblemOf(false, false, true, false, false) == "No open panel shows programs, so BrariVo's program list may be out of date. Open a Programs tab and end the task from there."
              && CompactUi.EndListProblemOf(false, true, false, false, true) == CompactUi.EndListProblemOf(false, false, false, true, false),
            "each reason the program list is not current has the advice that fits it");

        // With the first flag false, the second false and the third and fourth true, the starting
        // advice comes back whatever the fifth flag.
        Check(CompactUi.EndListProblemOf(false, false, true, true, false) == "BrariVo's program list is still starting. Try again in a moment."
              && CompactUi.EndListProblemOf(false, false, true, true, true) == "BrariVo's program list is still starting. Try again in a moment.",
            "with a panel that shows programs open and collection only just starting, the advice is to try again, not to open a Programs tab");

        // -- The identity of what is ended.

        const string Reused = "That program has already exited; another program now has its ID. Nothing was ended.";
        // With the flag clear, a Windows start time up to 1.5 s either side of the stored one
        // matches. At 3 s either side the ID counts as reused.
        Check(ShellActions.IdentityProblem(now, false, now) == null
              && ShellActions.IdentityProblem(now, false, now.AddSeconds(1.5)) == null
              && ShellActions.IdentityProblem(now, false, now.AddSeconds(-1.5)) == null
              && ShellActions.IdentityProblem(now, false, now.AddSeconds(3)) == Reused
              && ShellActions.IdentityProblem(now, false, now.AddSeconds(-3)) == Reused,
            "a program with a known start time is ended only when Windows has that start time for its ID");

        // With the flag set, the stored time is only when BrariVo first saw the process. Any real
        // start before it is accepted, even five hours earlier, and up to one second after it.
        // Three seconds after, or later, means the ID was reused.
        Check(ShellActions.IdentityProblem(now, true, now.AddHours(-5)) == null
              && ShellActions.IdentityProblem(now, true, now.AddSeconds(1)) == null
              && ShellActions.IdentityProblem(now, true, now.AddSeconds(3)) == Reused
              && ShellActions.IdentityProblem(now, true, now.AddHours(2)) == Reused,
            "a program BrariVo only first saw is not ended when what has its ID started later than that");

        // A null start time means Windows would not answer, and the process is left running
        // whatever the flag.
        Check(ShellActions.IdentityProblem(now, false, null) == "Windows does not let BrariVo check this program, so it was left running."
              && ShellActions.IdentityProblem(now, true, null) == "Windows does not let BrariVo check this program, so it was left running.",
            "a program Windows does not let BrariVo check is left running, whether its start time is known or only first seen");

        // A local-kind time checks that StartTimeOf converts to UTC instead of returning it
        // unchanged.
        DateTime local = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Local);
        bool exited = false;
        try
        {
            // An InvalidOperationException from the getter must come out as ArgumentException, the
            // same exception the end paths treat as gone.
            ShellActions.StartTimeOf(() => throw new InvalidOperationException("Process has exited."));
        }
        catch (ArgumentException)
        {
            exited = true;
        }
        // A Win32Exception from the getter gives null, which is the unknown start time handled
        // above.
        Check((ShellActions.StartTimeOf(() => local) == local.ToUniversalTime()
               && ShellActions.StartTimeOf(() => throw new Win32Exception(5)) is null) & exited,
            "Windows' start time is read in UTC; one Windows does not let BrariVo read is unknown, and a program that has just exited answers as gone");

        // Pid -1 is a made-up ID. MadeUpOnly must be false for an empty list, for a list mixing
        // made-up and real IDs, and for Pid 0.
        ProcessEntity madeUp = a with { Key = "made-up", Pid = -1 };
        Check(CompactUi.MadeUpOnly(new CompactUi.EndRequest([madeUp], false, 0, null, 0))
              && !CompactUi.MadeUpOnly(new CompactUi.EndRequest([madeUp, a], false, 0, null, 0))
              && !CompactUi.MadeUpOnly(new CompactUi.EndRequest([a with { Pid = 0 }], false, 0, null, 0))
              && !CompactUi.MadeUpOnly(new CompactUi.EndRequest([], false, 0, null, 0)),
            "the exercise's way to show the dialog takes only processes with IDs no process can have");

        // This block reaches ShellActions.End on a real process, so it runs only after every
        // fixture check above has passed.
        if (failures.Count == 0)
        {
            using Process current = Process.GetCurrentProcess();
            // The real start time is read in UTC to match what IdentityProblem compares against.
            DateTime started = current.StartTime.ToUniversalTime();
            string? refused = null, refusedTree = null;
            try
            {
                // The stored time is one hour before the real start and the flag is clear, so the
                // identity check refuses with the reused message before the process is ended.
                ShellActions.End(current.Id, started.AddHours(-1), false, false);
            }
            catch (InvalidOperationException ex)
            {
                refused = ex.Message;
            }
            try
            {
                // The same refusal must come with the tree flag set, so the identity check also
                // runs before a tree is ended.
                ShellActions.End(current.Id, started.AddHours(-1), true, false);
            }
            catch (InvalidOperationException ex)
            {
                refusedTree = ex.Message;
            }
            bool noSuch = false;
            try
            {
                // An ID this test expects no process to have must surface as ArgumentException,
                // the exception treated as gone.
                ShellActions.End(2147483644, now, false, false);
            }
            catch (ArgumentException)
            {
                noSuch = true;
            }
            Check((refused == Reused && refusedTree == Reused) & noSuch,
                "a real process whose start time is not the one BrariVo saw is refused before anything is ended, and an ID no process has answers as gone");
        }

        // Every recorded failure message goes on its own indented line under one count header.
        if (failures.Count > 0)
            throw new InvalidOperationException($"Programs tab: {failures.Count} of {checks} checks failed:\n  " + string.Join("\n  ", failures));
        Console.WriteLine($"PASS {checks} programs tab checks.");
    }

    /// <summary>
    /// Builds a tab in the form older settings saved: the template "Processes", a folder map and a
    /// BusyPrograms list, split horizontally at 0.63. Each call creates its own panels.
    /// </summary>
    internal static WorkspaceTab Tab()
    {
        PanelState map = WorkspaceLayout.Create(PanelKind.FolderMap);
        PanelState list = WorkspaceLayout.CreateList(ListMode.BusyPrograms);
        return new WorkspaceTab
        {
            Template = "Processes",
            Panels = [map, list],
            Layout = LayoutNode.H(0.63f, LayoutNode.Leaf([map.Id]), LayoutNode.Leaf([list.Id])),
        };
    }

    /// <summary>
    /// Builds a SceneItem for x.exe from a key, a group flag and optional member keys. Every other
    /// field is fixed, so the End checks differ only in these three.
    /// </summary>
    internal static SceneItem Item(string key, bool group, string[]? keys = null) =>
        new(0L, key, "x.exe", @"C:\test\x.exe", false, default, default, true, group, false, null, keys, false, 0f, null, null, 1, null, 0f, false, null, SceneRegionShape.Rectangle, null, null);
}
