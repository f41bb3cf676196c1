/*
 * Draws a custom-drawn button and the status chips over the map, the MCP window where the user
 * sets what clients may do and copies client setup, and the ask-first flow for client requests
 * that recycle files or end programs. McpFileHistory and McpEndProgram check a request and build
 * an McpAsk, and McpAskFor either runs it at once or queues it in mcpAsks. Queued asks are shared
 * with timer and cancellation callbacks. Those callbacks only flip the ask's State from 0 to 2
 * with a compare-exchange, while McpAnswerAsk flips it from 0 to 1, so only the first of the two
 * takes effect. DrawMcpAsk, on the window thread, then drops withdrawn asks, records them and
 * shows the first waiting one in a modal.
 */
using System.Numerics;
using System.Text.Json;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    /// <summary>
    /// The invisible button takes the click and hover, and the look is painted over the same
    /// rectangle on the window's draw list. The return value is only the click.
    /// </summary>
    bool HudButton(string id, string text, float width)
    {
        // Rounded so the rectangle, bevel and text offset all use a whole-number height.
        float height = MathF.Round(S(22));
        float line = ImGui.GetTextLineHeight();
        Vector2 min = ImGui.GetCursorScreenPos();
        bool clicked = ImGui.InvisibleButton(id, new Vector2(width, height));
        bool hovered = ImGui.IsItemHovered();
        bool pressed = Pressed;
        ImDrawListPtr draw = ImGui.GetWindowDrawList();
        Vector2 max = min + new Vector2(width, height);
        // The fill is Card while pressed, Hover while hovered, and Raised otherwise. It is
        // slightly see-through only when idle.
        draw.AddRectFilled(min, max, Palette.U(pressed ? Palette.Card : hovered ? Palette.Hover : Palette.Raised,
            pressed || hovered ? 1f : 0.92f));
        Bevel.Draw(draw, min, max, pressed ? Relief.Pressed : Relief.Flat);
        // A pressed button's text sinks with its bevel.
        Vector2 shift = pressed ? new Vector2(Bevel.Line) : Vector2.Zero;
        // Centres the text vertically: a 22-high button with a 16-high text line puts the text 3
        // below the top, plus the bevel shift while pressed.
        draw.AddText(new Vector2(min.X + S(8), min.Y + (height - line) / 2) + shift,
            Palette.U(hovered ? Palette.Primary : Palette.Body, 1f), text);
        return clicked;
    }

    /// <summary>
    /// Stacks chips downward from at, so each later chip starts below the last. When the map is not
    /// opened, only the start button is drawn and the method returns.
    /// </summary>
    void DrawMapStatus(Vector2 at)
    {
        // The workspace opened without starting its map: offer to scan its
        // saved folder.
        if (session.Status.Phase == "Map not opened" && !Frozen)
        {
            ImGui.SetCursorScreenPos(at);
            if (SmallButton("Start this map"))
                Run(session.RescanAsync);
            Record("map.start-existing");
            Tip("Files opened this workspace without starting its map. Scan this map's saved folder when you need it.");
            return;
        }
        // Reached only when the start button was not shown. The setting hides every chip below,
        // including the Reveal target button.
        if (!Context.ShowMapText) return;
        ImDrawListPtr draw = ImGui.GetWindowDrawList();
        // Each chip is fitted to the map's width and drawn below the one
        // before it; the map keeps clear of them (occluders).
        void Chip(string text, Vector4 color)
        {
            // The chip text is fitted to the map width minus a margin, but never narrower than the
            // minimum, so a very small map still gets a short chip.
            text = Fit(text, Math.Max(S(40), mapRect.Width - S(40)));
            Vector2 size = ImGui.CalcTextSize(text) + new Vector2(S(12), S(6));
            draw.AddRectFilled(at, at + size, Palette.U(Palette.Ground, 0.85f));
            draw.AddText(at + new Vector2(S(6), S(3)), Palette.U(color, 1f), text);
            // Added every frame this chip is drawn, so the map can keep clear of exactly the chips
            // shown now.
            occluders.Add(new CanvasRect(at.X, at.Y, size.X, size.Y));
            at.Y += size.Y + S(3);
        }
        if (FilesystemViews.IsExploration(FilesystemView))
            Chip(ExplorationStatusText, Palette.Muted);
        // Frozen and spotlight are exclusive here: while frozen, the spotlight chip is not shown
        // even if a target is set.
        if (Frozen)
        {
            // If FrozenUtc is null, the time part is empty, since concatenating a null string adds
            // nothing.
            Chip("frozen " + FrozenUtc?.ToLocalTime().ToString("HH:mm:ss")
                + " · collectors continue", Palette.WatchText);
        }
        else if (view.Spectate is { } target)
        {
            Chip("spotlight on " + target.Target.Label + " · "
                + target.State, Palette.Watched);
        }
        if (view.FollowFiles is { } files)
        {
            string faint = files.Mode == FollowFileMode.Written
                ? "write requests · "
                : "files touched · ";
            Chip(faint + files.State, Palette.Muted);
        }
        // Shown only when no root folder is set and none is being opened, so the chip does not
        // flash during an open.
        if (session.Status.Root.Length == 0 && !session.Opening)
        {
            Chip("no folder open · processes and network still work",
                Palette.Muted);
        }
        if (view.Spectate?.HiddenByFilters == true)
        {
            // Placed where the next chip would go, after any chips drawn above.
            ImGui.SetCursorScreenPos(at);
            // Replacing the query with a new, empty FilterQuery clears every active filter at
            // once.
            if (SmallButton("Reveal target")) SetQuery(new FilterQuery());
            Tip("The program this tab is about is hidden by the active filters. Clear them to show it.");
            // This is a widget rather than a chip, so its rectangle is read back from the last
            // item to keep the map clear of it.
            occluders.Add(new CanvasRect(ImGui.GetItemRectMin().X,
                ImGui.GetItemRectMin().Y, ImGui.GetItemRectSize().X, ImGui.GetItemRectSize().Y));
        }
    }

    // The window that lists what MCP clients are allowed to do on this PC,
    // with client setup below. It shows exactly what Settings.McpLevel lets
    // through; the buttons at the top of it are the only thing that can
    // change that, and no MCP client can ask for them.
    public bool McpWindowOpen { get; private set; }

    /// <summary>Open the MCP window.</summary>
    public void ShowMcp() => mcpRequested = true;

    /// <summary>
    /// McpWindowOpen is reset at the start of every call and set again only once the modal begins,
    /// so it tells whether the window was drawn this time.
    /// </summary>
    void DrawMcpWindow()
    {
        McpWindowOpen = false;
        if (mcpRequested)
        {
            // The snippets are rebuilt on each open, from the running executable's path.
            mcpRequested = false;
            // ProcessPath can be null, so the fallback assumes BrariVo.exe in the app's folder for
            // the snippets.
            string exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "BrariVo.exe");
            // The order here must match the Combo items below, since mcpClient indexes this array
            // directly.
            mcpSnippets =
            [
                McpConfiguration.ClaudeDesktop(exe),
                McpConfiguration.ClaudeCode(exe),
                McpConfiguration.Codex(exe)
            ];
            // Text after ### is the ImGui ID, so the popup is found by the same ID whatever title
            // is shown.
            ImGui.OpenPopup("MCP###brarivo.mcp");
        }

        // Fit the window.
        ImGui.SetNextWindowSize(new Vector2(
            MathF.Max(1, MathF.Min(viewport.X - S(32), S(700))),
            MathF.Max(1, MathF.Min(viewport.Y - S(32), S(610)))),
            ImGuiCond.Appearing);
        // A pivot of 0.5, 0.5 centres the window on the viewport's middle when it appears.
        ImGui.SetNextWindowPos(viewport / 2,
            ImGuiCond.Appearing, new Vector2(0.5f, 0.5f));
        bool open = true;
        // When the popup is not open, Begin returns false and nothing is pushed. Returning here
        // keeps EndPopup paired only with a successful Begin.
        if (!ImGui.BeginPopupModal("MCP###brarivo.mcp", ref open,
            ImGuiWindowFlags.NoSavedSettings))
        {
            return;
        }
        McpWindowOpen = true;
        UiFonts.Push(UiFonts.Body);
        ImGui.PushTextWrapPos(0);
        TextColored(Palette.Primary, "What MCP clients may do");
        McpLevel level = Settings.McpLevel;
        // One button per offered level, in a row; the current level is drawn pressed.
        for (int i = 0; i < McpLevels.Offered.Length; i++)
        {
            McpLevel offered = McpLevels.Offered[i];
            if (i > 0) ImGui.SameLine(0, S(2));
            bool picked = offered == level;
            bool shown = ImGui.Button(offered.ToString());
            ItemRelief(picked || Pressed ? Relief.Pressed : Relief.Flat);
            // Clicking the level already chosen changes nothing and does not call Changed.
            if (shown && !picked)
            {
                Settings.McpLevel = offered;
                // Enabled follows the level, so choosing Nothing also turns MCP off and any other
                // level turns it on.
                Settings.McpEnabled = offered > McpLevel.Nothing;
                Changed();
            }
            Record("mcp.level." + offered);
            Tip(McpLevels.What(offered));
        }
        // level was read before the buttons, so a level picked during this call shows in the list
        // below only from the next call.
        if (level == McpLevel.Nothing)
        {
            TextColored(Palette.Muted, McpLevels.What(McpLevel.Nothing));
        }
        else
        {
            foreach (McpLevel granted in McpLevels.Offered)
            {
                // Relies on the enum order: with level at Act, every offered level above Nothing
                // is listed, and Act is highlighted as the current one.
                if (granted == McpLevel.Nothing || granted > level) continue;
                TextColored(granted == level ? Palette.Ok : Palette.Body,
                    $"{granted}: {McpLevels.What(granted)}");
            }
        }
        // The Ask first checkbox exists only at Act, because only Act requests go through
        // McpAskFor.
        if (level == McpLevel.Act)
        {
            bool asks = Settings.McpAsks;
            if (Checkbox("Ask first: opening a file, the Recycle Bin, ending a program", ref asks))
            {
                Settings.McpAsks = asks;
                Changed();
            }
            Record("mcp.asks");
            Tip("On, each waits for your Allow or Deny here. Off, they run at once, "
              + "for every client: the list below and the Log still show them, "
              + "the Recycle Bin can restore what went there, and nothing is ever "
              + "deleted permanently.");
        }
        TextColored(Palette.Muted,
            "Only you can change this, here; no MCP client can. See, Arrange and Act "
          + "work only while BrariVo is open. Every request to the "
          + "window shows below, and every change also in the Log.");
        Section("this session's requests");
        DrawMcpRecords();
        Section("what a client never gets");
        TextWrapped("File contents, license keys, settings files, error reports "
          + "and BrariVo's own folders. A client never deletes anything "
          + "permanently, and never changes your settings other than the window's "
          + "tabs and panels and what BrariVo monitors. Below Act, it cannot "
          + "change files, end programs or start any program but BrariVo. At Act, "
          + "opening a file, the Recycle Bin and ending a program ask you here "
          + "first, unless you turn Ask first off.");
        Section("privacy");
        TextColored(Palette.Warn,
            "Whatever a client receives goes wherever that client sends it, "
          + "often to its maker's servers. BrariVo itself sends nothing through MCP: "
          + "it answers the client on this PC.");
        Section("connect a client");
        ImGui.SetNextItemWidth(MathF.Min(ImGui.GetContentRegionAvail().X, S(210)));
        // Items are separated by null characters. Index 0, 1 or 2 goes into mcpClient and picks
        // the matching snippet.
        Combo("Client", ref mcpClient, "Claude Desktop\0Claude Code\0Codex\0");
        Record("mcp.client");
        Tip("Choose a client to see a ready-to-copy setup using this running copy of BrariVo.");
        switch (mcpClient)
        {
            // Each case gives the setup steps that go with the snippet at the same index.
            case 0:
                TextWrapped("In Claude Desktop: Settings → Developer → Edit Config. "
                    + "Add the brarivo entry under mcpServers in claude_desktop_config.json, "
                    + "preserving other entries, then restart Claude Desktop.");
                break;
            case 1:
                TextWrapped("Run this command in PowerShell in the project where you use Claude Code, "
                    + "then reconnect or restart the client.");
                break;
            default:
                TextWrapped("Add this section to ~/.codex/config.toml, preserving other settings, "
                    + "then reconnect or restart Codex.");
                break;
        }
        // A local copy is passed by ref to the read-only box, so the stored snippet cannot be
        // changed through it.
        string snippet = mcpSnippets[mcpClient];
        UiFonts.Push(UiFonts.Mono);
        // The buffer size is the UTF-8 byte count plus one for the terminating zero. The command
        // snippet at index 1 gets its own height.
        InputTextMultiline("##mcp-config", ref snippet,
            (uint)(System.Text.Encoding.UTF8.GetByteCount(snippet) + 1),
            new Vector2(-1, S(mcpClient == 1 ? McpPathLimit : 155)), ImGuiInputTextFlags.ReadOnly);
        UiFonts.Pop();
        Record("mcp.config");
        Tip("This snippet starts BrariVo with --mcp over local standard input and output. The client starts the process; no BrariVo window opens.");
        if (Button("Copy configuration"))
            ImGui.SetClipboardText(mcpSnippets[mcpClient]);
        Record("mcp.copy"); Tip("Copies the shown snippet to the clipboard. It does not edit the client's configuration or start it.");
        ImGui.SameLine();
        if (Button("Close"))
            ImGui.CloseCurrentPopup();
        Record("mcp.close");
        // Pops the wrap position and body font pushed after Begin, in reverse order, before
        // EndPopup.
        ImGui.PopTextWrapPos();
        UiFonts.Pop();
        EndPopup();
    }

    /// <summary>
    /// Lists at most the 12 newest records, then a count of the rest.
    /// </summary>
    void DrawMcpRecords()
    {
        if (mcpRecords.Count == 0)
        {
            TextDisabled("None yet. Requests from MCP clients to this window appear here.");
            return;
        }
        // Newest first.
        foreach (McpRecord record in Enumerable.Reverse(mcpRecords).Take(12))
        {
            TextColored(Palette.Muted,
                record.Utc.ToLocalTime().ToString("HH:mm:ss"));
            ImGui.SameLine();
            TextColored(Palette.Primary, Fit(record.Client, S(140)));
            ImGui.SameLine();
            // A refused request shows only the tool name; the reason is in its tooltip.
            if (record.Refusal is { } refusal)
            {
                TextColored(Palette.Warn, "refused " + record.Tool);
                Tip(refusal);
            }
            else
            {
                TextColored(Palette.Body, record.Summary);
            }
        }
        // For example, 15 records show the newest 12 and then "and 3 earlier this session."
        if (mcpRecords.Count > 12)
            TextDisabled($"and {mcpRecords.Count - 12:N0} earlier this session.");
    }

    /// <summary>
    /// Called when a client's request starts waiting for the user's answer.
    /// </summary>
    public Action? Attention { get; set; }

    /// <summary>
    /// Set by DrawMcpAsk only when the request modal was drawn in that call. McpAskLabel and
    /// CancelMcpRequests read or clear it.
    /// </summary>
    public bool McpAskOpen { get; private set; }

    // What each client may do without asking until BrariVo closes, as
    // client and kind joined by a line break.
    HashSet<string> mcpAllowed => McpSession.Allowed;

    (object, string?) McpFileHistory(string client, bool redo, CancellationToken token)
    {
        // The tuple holds the work, a task in these paths, and a summary for the record. The
        // summary is null while the user is still to answer.
        FileJobs jobs = Jobs ?? throw new McpRefusal("File actions are not available in this window.");
        // NextRedo or NextUndo is null when the history has nothing in that direction, and the
        // request is refused.
        FileHistory.Step step = (redo ? jobs.History.NextRedo : jobs.History.NextUndo)
            ?? throw new McpRefusal(redo ? "Nothing to redo." : "Nothing to undo.");
        string summary = (redo ? "redid " : "undid ") + step.Label;
        // Undoing runs each change backwards, so what it moves to the Recycle
        // Bin is in the inverse changes.
        IEnumerable<FileHistory.Change> changes = redo
            ? step.Changes
            : step.Changes.Select(FileHistory.Inverse);
        // If no change in the chosen direction recycles anything, the step runs at once with no
        // question, even at Act with Ask first on.
        string[] recycled = changes.OfType<FileHistory.Recycled>().SelectMany(r => r.Paths).ToArray();
        if (recycled.Length == 0) return (Perform(), summary);
        // One item is named; several are counted, for example "3 items".
        string what = recycled.Length == 1 ? Paths.Name(recycled[0]) : $"{recycled.Length:N0} items";
        McpAsk ask = new()
        {
            Client = client,
            Tool = redo ? "redo" : "undo",
            Kind = "recycle",
            Title = $"{(redo ? "redo" : "undo")} \"{step.Label}\", which moves {what} to the Recycle Bin",
            Summary = summary,
            Lines = McpItemLines(recycled),
            Note = recycled.Length == 1
                ? "You can restore it from the Recycle Bin."
                : "You can restore them from the Recycle Bin.",
            Allowed = Perform
        };
        // The recycle kind is shared by undo and redo, so allowing one for the session also allows
        // the other for that client.
        return McpAskFor(ask, token);

        // Perform is only a delegate until called, so the history step runs when the answer allows
        // it, or at once when no question is needed.
        Task<object> Perform() => McpHistoryStep(jobs, step, redo, token);
    }

    (object, string?) McpEndProgram(string client, JsonElement arguments, CancellationToken token)
    {
        // ProcessListMissing gives a reason string when the process list cannot be used; that
        // reason is the refusal.
        if (ProcessListMissing() is { } missing)
            throw new McpRefusal(missing);
        // GetProperty throws if pid is missing, and GetInt32 throws if it is not a 32-bit number.
        int pid = arguments.GetProperty("pid").GetInt32();
        // tree is optional and defaults to false; a value that is present but not a JSON boolean
        // makes GetBoolean throw.
        bool tree = arguments.TryGetProperty("tree", out JsonElement treeValue) && treeValue.GetBoolean();
        // Only processes BrariVo has not seen exit can be matched, so a PID reused by a later
        // program is the one found.
        ProcessEntity[] running = session.ProcessSnapshot.Processes.Where(p => p.ExitedUtc is null).ToArray();
        // The first running entry with the PID wins.
        ProcessEntity process = running.FirstOrDefault(p => p.Pid == pid)
            ?? throw new McpRefusal($"No running program with PID {pid} in BrariVo's process list.");
        // EndProblem also receives BrariVo's own process ID, and any problem it reports refuses
        // the request.
        if (ShellActions.EndProblem(process.Name, process.Pid, Environment.ProcessId) is { } problem)
            throw new McpRefusal(problem);
        List<string> lines = [$"{process.Name} · PID {pid}"];
        if (process.ExecutablePath is { } path) lines.Add(path);
        if (tree)
        {
            // Descendants are taken only from the running entries, as the snapshot last saw them.
            ProcessEntity[] descendants = DescendantsOf([process], running);
            if (TreeProblemOf(descendants, Environment.ProcessId) is { } treeProblem)
                throw new McpRefusal(treeProblem + WithoutTree);
            int count = descendants.Length;
            // The wording follows the count: one gives "program", three gives "programs", and zero
            // gives its own line.
            lines.Add(count != 0
                ? $"Also ends the {count:N0} program{(count == 1 ? "" : "s")} it started, as BrariVo last saw them."
                : "BrariVo saw no programs it started.");
        }
        McpAsk ask = new()
        {
            Client = client,
            Tool = "end_program",
            Kind = "end",
            Title = tree ? "end " + process.Name + " and the programs it started" : "end " + process.Name,
            Summary = $"ended {process.Name} ({pid}){(tree ? " and the programs it started" : "")}",
            Lines = [.. lines],
            Note = "Unsaved work in it is lost. Programs running with administrator rights may refuse.",
            Allowed = Perform
        };
        return McpAskFor(ask, token);

        // McpEndTask is called only when Perform is, that is, after an allow or when no question
        // is needed.
        Task<object> Perform() => McpEndTask(process, tree);
    }

    // Runs the request at once when the user does not want to be asked, or
    // allowed it for this session; otherwise it waits here for an answer, at
    // most two minutes, and the client gets the reply's task.
    (object, string?) McpAskFor(McpAsk ask, CancellationToken token)
    {
        // These checks run in order: Ask first off skips everything else, then a session allow for
        // this client and kind, then the cap.
        if (!Settings.McpAsks)
            return (ask.Allowed(), ask.Summary + " (Ask first is off)");
        // The key is client, a line break and kind, so allowing "end" for one client does not
        // cover its recycle requests or other clients.
        if (mcpAllowed.Contains(ask.Client + "\n" + ask.Kind))
            return (ask.Allowed(), ask.Summary + " (allowed for this session)");
        // Refuses a new question once 8 are pending, without queuing it.
        if (McpSession.Pending >= 8)
            throw new McpRefusal("BrariVo is already asking the user 8 things; wait for their answers.");
        mcpAsks.Add(ask);
        McpSession.Pending++;
        // The flag asks DrawMcpAsk to open the modal once no other popup is in the way.
        mcpAskRequested = true;
        Attention?.Invoke();
        // If the token is already cancelled, Register runs the withdrawal at once. Both this and
        // the timer can fire, but McpWithdraw acts only on the first.
        token.Register(() => McpWithdraw(ask, "the client stopped waiting"));
        Task.Delay(TimeSpan.FromSeconds(120)).ContinueWith(
            _ => McpWithdraw(ask, "no answer within two minutes"), TaskScheduler.Default);
        // The client gets the reply task, which completes when the user answers or faults when the
        // request is withdrawn or denied.
        return (ask.Reply.Task, null);
    }

    // Called off the window thread: only marks the request, which the window
    // then removes and records (DrawMcpAsk).
    static void McpWithdraw(McpAsk ask, string why)
    {
        // Only a waiting ask (0) becomes withdrawn (2). An ask already answered (1) or withdrawn
        // is left alone, so a late timer after an answer does nothing.
        if (Interlocked.CompareExchange(ref ask.State, 2, 0) != 0) return;
        // Gone is set here and read on the window thread for the record.
        ask.Gone = why;
        ask.Reply.TrySetException(new McpRefusal(
            "The user did not answer in BrariVo within 2 minutes; nothing was done. Ask them to look at BrariVo, then try again."));
    }

    /// <summary>
    /// Ends every queued ask, for example when the window goes away.
    /// </summary>
    internal void CancelMcpRequests(string reason)
    {
        // A snapshot is taken because McpNote may run while the list is being walked.
        foreach (McpAsk ask in mcpAsks.ToArray())
        {
            // Only asks still waiting are refused and recorded here; ones already withdrawn are
            // just dropped with the list.
            if (Interlocked.CompareExchange(ref ask.State, 2, 0) == 0)
            {
                ask.Gone = reason;
                ask.Reply.TrySetException(new McpRefusal(reason));
                McpNote(new McpRecord(DateTime.UtcNow, ask.Client, ask.Tool, McpLevel.Act, ask.Summary, reason, null));
            }
        }
        // Pending goes down by the whole queue length, including withdrawn asks, and never below
        // zero.
        McpSession.Pending = Math.Max(0, McpSession.Pending - mcpAsks.Count);
        mcpAsks.Clear();
        McpAskOpen = false;
    }

    void McpAnswerAsk(McpAsk ask, bool allow, bool forSession)
    {
        // Only a waiting ask can be answered; once a withdrawal has won, the answer is ignored.
        if (Interlocked.CompareExchange(ref ask.State, 1, 0) != 0) return;
        mcpAsks.Remove(ask);
        // Pending is clamped so it never goes negative.
        McpSession.Pending = Math.Max(0, McpSession.Pending - 1);
        if (!allow)
        {
            McpNote(new McpRecord(DateTime.UtcNow, ask.Client, ask.Tool, McpLevel.Act, ask.Summary,
                "You denied it.", null));
            ask.Reply.TrySetException(new McpRefusal("The user denied this in BrariVo; nothing was done."));
            return;
        }
        // Later requests of the same kind from this client then skip the question in McpAskFor.
        if (forSession) mcpAllowed.Add(ask.Client + "\n" + ask.Kind);
        McpNote(new McpRecord(DateTime.UtcNow, ask.Client, ask.Tool, McpLevel.Act,
            ask.Summary + (forSession ? " (allowed for this session)" : " (allowed once)"), null, null));
        // ask.Allowed can refuse before any task exists, and that refusal goes to the client's
        // reply. Other exceptions are not caught here.
        try
        {
            // The forwarding task is discarded on purpose; McpPassOn completes the reply itself.
            _ = McpPassOn(ask.Allowed(), ask.Reply);
        }
        catch (McpRefusal refusal)
        {
            ask.Reply.TrySetException(refusal);
        }
    }

    /// <summary>
    /// Completes the client's reply with the work's result or its exception, so no failure is lost.
    /// </summary>
    static async Task McpPassOn(Task<object> work, TaskCompletionSource<object> reply)
    {
        try
        {
            // ConfigureAwait(false) lets the rest run without returning to the window thread.
            reply.TrySetResult(await work.ConfigureAwait(false));
        }
        catch (Exception error)
        {
            reply.TrySetException(error);
        }
    }

    void DrawMcpAsk()
    {
        // The client stopped waiting, or two minutes went by with no answer:
        // nothing is done, and the record says what became of it.
        foreach (McpAsk gone in mcpAsks.ToArray())
        {
            // State 2 means withdrawn by a callback; those are removed here on the window thread.
            if (Volatile.Read(in gone.State) != 2) continue;
            mcpAsks.Remove(gone);
            McpSession.Pending = Math.Max(0, McpSession.Pending - 1);
            McpNote(new McpRecord(DateTime.UtcNow, gone.Client, gone.Tool, McpLevel.Act, gone.Summary,
                "Not answered: " + (gone.Gone.Length > 0 ? gone.Gone : "the client stopped waiting") + ".", null));
        }
        McpAskOpen = false;
        // With nothing waiting, the modal is not begun and McpAskOpen stays false.
        if (mcpAsks.Count == 0) return;

        // A new request waits while another popup is open, but not behind
        // itself; the reader's own Answer opens it at once.
        bool othersOpen = ImGui.IsPopupOpen("", ImGuiPopupFlags.AnyPopupId)
            && !ImGui.IsPopupOpen("MCP request###brarivo.mcp-ask");
        // A forced open from ShowMcpAsk ignores other popups; a requested one waits until none are
        // open.
        if (mcpAskForced || (mcpAskRequested && !othersOpen))
        {
            mcpAskForced = mcpAskRequested = false;
            ImGui.OpenPopup("MCP request###brarivo.mcp-ask");
        }
        // A height of 0 with AlwaysAutoResize lets the window size itself to its content.
        ImGui.SetNextWindowSize(new Vector2(MathF.Min(viewport.X - S(32), S(560)), 0f),
            ImGuiCond.Always);
        ImGui.SetNextWindowPos(viewport / 2, ImGuiCond.Always, new Vector2(0.5f, 0.5f));
        bool open = true;
        // When the modal is not open, open stays true and nothing is answered. Only the close
        // button sets it to false.
        if (!ImGui.BeginPopupModal("MCP request###brarivo.mcp-ask", ref open,
            ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.AlwaysAutoResize))
        {
            // The close button on the window is not an answer: it counts as a
            // no, and the client hears the user denied it.
            if (!open) McpAnswerAsk(mcpAsks[0], false, false);
            return;
        }
        McpAskOpen = true;
        // Requests are answered strictly in the order they were queued.
        McpAsk next = mcpAsks[0];
        // Keeps a margin of S(56) on small viewports and caps the wrap at S(536) otherwise.
        float wrap = MathF.Min(viewport.X - S(56), S(536));
        // Measured from the cursor, inside the padding, or the wrap is too
        // narrow by that padding.
        ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + wrap);
        // The question itself in the strong font.
        UiFonts.Push(UiFonts.Strong);
        TextWrapped(next.Client + " asks to " + next.Title);
        // Restores the font pushed for the question before the detail lines.
        ImGui.PopFont();
        for (int i = 0; i < next.Lines.Length; i++)
        {
            // The first line, the item or program, is emphasised; the rest are muted.
            TextColored(i == 0 ? Palette.Primary : Palette.Muted, next.Lines[i]);
        }
        if (next.Warning.Length > 0) TextColored(Palette.Warn, next.Warning);
        if (next.Note.Length > 0) TextColored(Palette.Muted, next.Note);
        ImGui.Spacing();
        bool once = Button("Allow once");
        Record("mcp.ask.once"); Tip("Lets it do this, this time.");
        ImGui.SameLine();
        bool session = Button("Allow for this session");
        Record("mcp.ask.session"); Tip("Until BrariVo closes, " + next.Client + " may do this without asking. Other clients still ask.");
        ImGui.SameLine();
        bool deny = Button("Deny");
        Record("mcp.ask.deny"); Tip("Nothing is done, and the client is told you denied it.");
        TextColored(Palette.Muted,
            "The MCP window lists every request, and the Log shows what was done."
          + (mcpAsks.Count > 1 ? $" {mcpAsks.Count - 1:N0} more waiting." : ""));
        ImGui.PopTextWrapPos();
        if (once || session || deny)
        {
            // Allow once passes allow with no session rule, Allow for this session passes both,
            // and Deny passes neither.
            McpAnswerAsk(next, !deny, session);
            ImGui.CloseCurrentPopup();
            // After ours, one may be waiting behind this window; it opens when
            // this popup stops being the open one.
            if (mcpAsks.Count > 0) mcpAskRequested = true;
        }
        EndPopup();
    }

    /// <summary>For tests: how many requests wait, and answering the first as a user would.</summary>
    internal int McpAsksWaiting => mcpAsks.Count(ask => Volatile.Read(in ask.State) == 0);

    /// <summary>
    /// Answers the first still-waiting ask through the same path as the buttons, or throws if there
    /// is none.
    /// </summary>
    internal void TestAnswerMcpAsk(bool allow, bool forSession = false)
    {
        McpAsk ask = mcpAsks.FirstOrDefault(pending => Volatile.Read(in pending.State) == 0)
            ?? throw new InvalidOperationException("No MCP request is waiting.");
        McpAnswerAsk(ask, allow, forSession);
    }

    /// <summary>
    /// Empty while nothing waits or the modal is showing. Otherwise it names the one client, or
    /// gives a count, for example "3 MCP requests · Answer".
    /// </summary>
    string McpAskLabel => mcpAsks.Count is 0 || McpAskOpen ? ""
        : mcpAsks.Count == 1
            ? Fit(mcpAsks[0].Client, S(140)) + " asks · Answer"
            : mcpAsks.Count + " MCP requests · Answer";

    /// <summary>
    /// DrawMcpAsk opens the modal next time even if another popup is open.
    /// </summary>
    void ShowMcpAsk() => mcpAskForced = true;

    // The paths a client names, each checked and kept once; one that is not
    // there refuses the whole request before anything is done.
    string[] McpItems(JsonElement list)
    {
        List<string> kept = new();
        foreach (JsonElement value in list.EnumerateArray())
        {
            // Any non-string entry refuses the whole list.
            if (value.ValueKind is not JsonValueKind.String)
                throw new McpRefusal("paths must be strings.");
            string path = McpActPath(value.GetString(), "Each path");
            // Drive roots are refused before the existence check.
            if (IsDriveRoot(path))
                throw new McpRefusal(path + " is a drive; only files and folders below a drive's root can be acted on.");
            // A missing path refuses the whole request, so nothing runs on a partial list.
            if (!McpExists(path))
                throw new McpRefusal("Nothing is at " + path + ".");
            // Duplicates are compared ignoring case; the first spelling is kept, so "C:\a.txt" and
            // "c:\A.TXT" leave one entry.
            if (!kept.Contains(path, StringComparer.OrdinalIgnoreCase)) kept.Add(path);
        }
        return [.. kept];
    }

    // A path a client may act on: not inside the Recycle Bin, and not BrariVo's
    // own program, data or release keys, nor a folder that holds them.
    string McpActPath(string? value, string what)
    {
        // Whatever McpFolder returns is what the checks below compare.
        string path = McpFolder(value, what);
        // Refuses if any path segment is $Recycle.Bin, whatever its case.
        if (path.Split('\\', '/').Any(part => part.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase)))
            throw new McpRefusal("Recycle Bin contents use recovery commands and are not available as filesystem actions through MCP.");
        string mine = Paths.Normalize(AppContext.BaseDirectory);
        string keys = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".brarivo", "release-keys");
        // Both directions are checked: a path inside BrariVo's folder, and a folder that contains
        // it, such as a drive's parent folders above it.
        if (Paths.Under(path, mine) || Paths.Under(mine, path) ||
            (RuntimeFolder.Length > 0 && Paths.Under(Paths.Normalize(RuntimeFolder), path)) ||
            Paths.Under(keys, path))
        {
            throw new McpRefusal("BrariVo's own program, data and release keys are not available through MCP, nor a folder that holds them.");
        }
        return path;
    }

    /// <summary>
    /// Builds the detail lines shown under a question about one or more paths.
    /// </summary>
    static string[] McpItemLines(string[] paths)
    {
        if (paths.Length is 1)
        {
            // One path gives its name, marked if it is a folder, followed by its full path.
            return [Paths.Name(paths[0]) + (Directory.Exists(paths[0]) ? " (folder)" : ""), paths[0]];
        }
        // Several paths list at most six names. For example, 8 paths in one folder give six names,
        // "and 2 more" and "in" that folder.
        List<string> lines = [.. paths.Take(6).Select(p =>
            Paths.Name(p) + (Directory.Exists(p) ? " (folder)" : ""))];
        if (paths.Length > 6) lines.Add($"and {paths.Length - 6:N0} more");
        // The folder line uses the first path's parent and adds "and other folders" when any other
        // parent differs, ignoring case.
        lines.Add("in " + Paths.Parent(paths[0]) + (paths.Skip(1).Any(p =>
            !Paths.Parent(p).Equals(Paths.Parent(paths[0]), StringComparison.OrdinalIgnoreCase)) ? " and other folders" : ""));
        return [.. lines];
    }

    /// <summary>
    /// True for a file or a folder, so either kind can be acted on.
    /// </summary>
    static bool McpExists(string path) => File.Exists(path) || Directory.Exists(path);
}
