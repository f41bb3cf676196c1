/*
 * Runs two self-checking suites that stop with an InvalidOperationException at the first failed
 * expectation and print a pass count when all succeed. Run calls WorkspaceDefinition directly. It
 * parses fixtures, round-trips exports through Parse with and without an existing tab, compares
 * Revision and Fingerprint values, and expects mutated copies of the Basic fixture to be refused.
 * HandlerChecks sends the same definitions through CompactUi.McpAnswer tool calls against a
 * started SessionController, changing session settings and tabs as it goes. Each suite counts its
 * expectations in a local variable shared by its Check closure.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrariVo;

/// <summary>
/// Tests the declarative workspace boundary at the level it has agents and humans use: strict JSON, preview, create or atomically
/// replace one exact definition, refuse security/resource/partial cases, and keep session-only viewing runtime state separate.
/// </summary>
public static class WorkspaceDefinitionTests
{
    /// <summary>
    /// Two panels under the local refs "programs" and "cpu", with a layout that lists each exactly
    /// once and shows "programs". The refusal checks below index into copies of this text, so panel
    /// 0 must stay the Programs list and panel 1 the performance panel with graphs.main.
    /// </summary>
    const string Basic =
        "{\"workspace\":1,\"name\":\"Programs\",\"panels\":[\r\n" +
        "  {\"ref\":\"programs\",\"kind\":\"list\",\"mode\":\"programs\",\"title\":\"Memory\",\"programs\":{\"sort\":\"memory\",\"descending\":true}},\r\n" +
        "  {\"ref\":\"cpu\",\"kind\":\"performance\",\"performance\":{\"resource\":\"cpu\"},\"graphs\":{\"main\":{\"span_seconds\":60,\"style\":\"line\",\"smooth_seconds\":5}}}\r\n" +
        "],\"layout\":{\"panels\":[\"programs\",\"cpu\"],\"shown\":\"programs\"}}";

    /// <summary>
    /// Its title is the name a definition takes when it has no explicit name, and the trailing
    /// space is only whitespace to the JSON parser.
    /// </summary>
    const string Recipe =
        "{\"recipe\":1,\"title\":\"Memory by program\",\"source\":\"programs\",\"steps\":[],\"view\":{\"table\":{}}} ";

    /// <summary>
    /// Turns raw text into a JsonElement as it arrives, so duplicate properties reach
    /// WorkspaceDefinition.Parse without passing through JsonNode.
    /// </summary>
    static JsonElement Element(string text)
    {
        using var document = JsonDocument.Parse(text);
        // Clone is needed because the document is disposed when the method returns, and an element
        // still tied to a disposed JsonDocument could not be read afterwards.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Produces a standalone element from an edited node, which is the form Parse and Fingerprint
    /// take.
    /// </summary>
    static JsonElement Element(JsonNode node) => JsonSerializer.SerializeToElement(node);

    public static void Run()
    {
        int checks = 0;
        void Check(bool pass, string name)
        {
            checks++;
            // The failing expectation's name goes into the message, so a run tells which rule
            // broke.
            if (!pass) throw new InvalidOperationException("Workspace definition: " + name);
        }
        bool Invalid(JsonElement value)
        {
            // True only for WorkspaceDefinition.Invalid. A definition that parses returns false,
            // and any other exception propagates and fails the run.
            try { WorkspaceDefinition.Parse(value); return false; }
            catch (WorkspaceDefinition.Invalid) { return true; }
        }
        JsonElement Change(Action<JsonNode> change)
        {
            // Parses Basic afresh on each call so edits never accumulate from one refusal check
            // into the next.
            var node = JsonNode.Parse(Basic)!;
            change(node);
            return Element(node);
        }

        // Calling Parse without an existing tab is the creation path.
        var candidate = WorkspaceDefinition.Parse(Element(Basic));
        var tab = candidate.Tab;
        Check(tab.Panels.Count == 2 && tab.Name == "Programs" && tab.Panels[0].Title == "Memory" &&
              tab.Panels[0].ProgramSort == FilterField.Memory, "panel options build as requested");
        // candidate.Panels maps local refs to the created panels, so the shown panel must be the
        // one registered under "programs".
        Check(tab.Layout.ActivePanel == candidate.Panels["programs"] && tab.Panels.Select(p => p.Id).Distinct().Count() == 2,
            "local references become distinct real identities");
        var exported = WorkspaceDefinition.Export(tab);
        // Passing tab as the second argument makes this an update of that tab, which is what lets
        // panel identities carry over.
        var same = WorkspaceDefinition.Parse(exported, tab).Tab;
        Check(WorkspaceDefinition.Revision(tab) == WorkspaceDefinition.Revision(same), "complete definition round-trips without a configuration change");
        Check(same.Panels.Select(p => p.Id).SequenceEqual(tab.Panels.Select(p => p.Id)), "same-kind panel identity survives update");
        // Creation ignores exported ids, so none of the new panels may be found in the source tab.
        Check(WorkspaceDefinition.Parse(exported).Tab.Panels.All(p => tab.Panel(p.Id) == null), "creation from an exported definition makes new panel identities");
        var changedKind = JsonNode.Parse(exported.GetRawText())!;
        // Panel 0 is replaced by a "world" panel that carries the old id as both ref and id. The
        // change of kind must still yield a new identity.
        changedKind["panels"]![0] = new JsonObject { ["ref"] = tab.Panels[0].Id, ["id"] = tab.Panels[0].Id, ["kind"] = "world" };
        Check(WorkspaceDefinition.Parse(Element(changedKind), tab).Tab.Panels[0].Id != tab.Panels[0].Id, "changing kind creates a new panel identity");

        // Session state is set before the baseline is taken, so the next check can show that
        // changing it leaves the revision alone.
        tab.Context.Focus = @"C:\selected"; tab.Context.SelectedKey = "unchanged"; tab.Context.Paused = true;
        tab.Camera = new[] { 1f, 2f, 3f, 4f, 5f, 6f };
        var baseline = WorkspaceDefinition.Revision(tab);
        tab.Context.SelectedKey = "different"; tab.Context.Focus = @"C:\another"; tab.Context.Paused = false;
        // Retry metadata is changed as well: a request id and a 64-character fingerprint.
        tab.Camera[0] = 99f; tab.McpRequestId = "retry"; tab.McpRequestFingerprint = new string('a', 64);
        Check(WorkspaceDefinition.Revision(tab) == baseline, "revision excludes camera, selection, navigation, pause and retry metadata");
        // Re-applying the tab's own export is expected to keep the session values just set.
        var updated = WorkspaceDefinition.Parse(WorkspaceDefinition.Export(tab), tab).Tab;
        Check(updated.Context.SelectedKey == "different" && updated.Context.Focus == @"C:\another" && updated.Camera[0] == 99f,
            "update preserves session selection and camera");
        updated.Panels[0].Title = "CPU";
        Check(WorkspaceDefinition.Revision(updated) != baseline, "title changes revision");
        // Starts again from an export of tab, so the shown-panel change is checked separately from
        // the title change.
        updated = WorkspaceDefinition.Parse(WorkspaceDefinition.Export(tab), tab).Tab;
        // Index 1 is "cpu" in the layout order programs, cpu, where the fixture showed "programs".
        updated.Layout.Active = 1;
        Check(WorkspaceDefinition.Revision(updated) != baseline, "shown tab changes revision");
        Check(WorkspaceDefinition.Fingerprint(Element("{\"a\":1,\"b\":2}")) == WorkspaceDefinition.Fingerprint(Element("{\"b\":2,\"a\":1}")),
            "retry digest ignores JSON object property order");
        // The second argument marks the request as activating, and the same definition must then
        // give a different digest, so a replay cannot switch activation.
        Check(WorkspaceDefinition.Fingerprint(Element(Basic)) != WorkspaceDefinition.Fingerprint(Element(Basic), true),
            "activation is part of retry identity");

        // Templates, every layout and both filesystem map spellings are retained exactly, with no migration or parameter fabrication.
        foreach (var template in WorkspaceLayout.Templates)
        {
            var made = WorkspaceLayout.CreateTab(template);
            // Normalize runs before the export so the revision comparison sees the tab in its
            // settled form.
            WorkspaceLayout.Normalize(made);
            var parsed = WorkspaceDefinition.Parse(WorkspaceDefinition.Export(made), made).Tab;
            Check(WorkspaceDefinition.Revision(made) == WorkspaceDefinition.Revision(parsed), $"{template} template configuration round-trips");
        }
        // Builds one map panel for each legacy mode spelling. @ref is needed because ref is a C#
        // keyword, and the mode property takes its name from the lambda variable.
        WorkspaceTab[] mapped = new[] { "nested_regions", "folder_bands" }.Select(mode =>
            WorkspaceDefinition.Parse(Element(JsonSerializer.Serialize(new
            {
                workspace = 1,
                panels = new[] { new { @ref = "map", kind = "map", mode } },
                layout = new { panels = new[] { "map" } }
            }))).Tab).ToArray();
        // A missing map panel fails through the null-conditional, and the export must use the
        // single current spelling.
        Check(mapped.All(t => t.MapPanel?.View == FilesystemViewMode.NestedCircles &&
            WorkspaceDefinition.Export(t).GetProperty("panels")[0].GetProperty("mode").GetString() == "nested_circles"),
            "both old map names parse and export as Nested circles");

        // A Files list remains a detached current location, preserving query authorisation while never becoming virtual Programs.
        var detachedFiles = WorkspaceDefinition.Parse(Element(
            "{\"workspace\":1,\"panels\":[{\"ref\":\"q\",\"kind\":\"files\",\"files\":{\"location\":{\"kind\":\"query\",\"name\":\"Archives\"," +
            "\"query\":{\"query\":\"*.zip\",\"folder\":\"C:\\\\archives\",\"recursive\":true,\"sort\":\"modified\",\"descending\":true}},\"view_step\":4}}],\"layout\":{\"panels\":[\"q\"]}}")).Tab;
        // An empty FavouriteId shows the query location is not tied to a saved favourite.
        Check(detachedFiles.Panels[0].FilesLocation.Name == "Archives" && detachedFiles.Panels[0].FilesLocation.FavouriteId == "" &&
              detachedFiles.Panels[0].FilesLocation.Query?.Folder == @"C:\archives", "detached Files query preserves name, scope and identity independence");
        var detachedUpdated = WorkspaceDefinition.Parse(WorkspaceDefinition.Export(detachedFiles), detachedFiles).Tab;
        Check(detachedUpdated.Panels[0].FilesLocation == detachedFiles.Panels[0].FilesLocation &&
              detachedUpdated.Panels[0].ItemViewStep == 4, "query and item view round-trip");
        // Moves the query to page offset 200 to check that paging state survives an update.
        detachedFiles.Panels[0].FilesLocation = detachedFiles.Panels[0].FilesLocation.WithOffset(200);
        Check(WorkspaceDefinition.Parse(WorkspaceDefinition.Export(detachedFiles), detachedFiles).Tab.Panels[0].FilesLocation.Offset == 200,
            "compatible query retains current page offset");

        // Final name precedence: explicit beats recipe title, omitted creation name derives it, omitted update retains identity.
        var recipeName = JsonNode.Parse("{\"workspace\":1,\"panels\":[{\"ref\":\"r\",\"kind\":\"custom\"}],\"layout\":{\"panels\":[\"r\"]}}")!;
        // The recipe is added as a nested node, so the custom panel carries the title that naming
        // falls back on.
        recipeName["panels"]![0]!["recipe"] = JsonNode.Parse(Recipe);
        var created = WorkspaceDefinition.Parse(Element(recipeName)).Tab;
        // AutoName records that the name was derived rather than given.
        Check(created.Name == "Memory by program" && created.AutoName, "unnamed creation takes first recipe title");
        recipeName["name"] = "Explicit";
        Check(WorkspaceDefinition.Parse(Element(recipeName)).Tab.Name == "Explicit", "explicit name wins over recipe title");
        // Removing the name again makes the following update an omitted-name case.
        recipeName.AsObject().Remove("name");
        // created now acts as the existing tab, holding a name the update must keep.
        created.Name = "Retained"; created.AutoName = false;
        Check(WorkspaceDefinition.Parse(Element(recipeName), created).Tab.Name == "Retained", "omitted update name keeps existing name");

        // Refusals are whole-definition and precede mutation. They cover schema, ranges, references, layout, dependencies, compatibility and secrets.
        Check(Invalid(Change(n => n["unknown"] = true)), "unknown root field refused");
        Check(Invalid(Change(n => n["file_io_programs"] = new JsonArray("C:\\Tools\\writer.exe"))), "a workspace definition cannot set traced programs");
        Check(Invalid(Change(n => n["workspace"] = 2)), "unknown version refused");
        // Kept as raw text because JsonDocument preserves both workspace properties, so the
        // duplicate check is actually reached.
        Check(Invalid(Element("{\"workspace\":1,\"workspace\":1,\"panels\":[],\"layout\":{\"panels\":[]}}")), "duplicate JSON field refused");
        Check(Invalid(Change(n => n["panels"]![0]!["bogus"] = 3)), "unknown panel field refused");
        Check(Invalid(Change(n => n["panels"]![0]!["ref"] = "cpu")), "duplicate local reference refused");
        Check(Invalid(Change(n => n["layout"]!["panels"] = new JsonArray("programs", "programs"))), "duplicate layout occurrence refused");
        Check(Invalid(Change(n => n["layout"]!["panels"] = new JsonArray("programs"))), "missing panel in layout refused");
        Check(Invalid(Change(n => n["layout"]!["shown"] = "missing")), "shown panel must belong to pane");
        // visible false would leave no pane shown at all.
        Check(Invalid(Change(n => n["layout"]!["visible"] = false)), "fully hidden layout refused");
        Check(Invalid(Change(n => n["panels"]![0]!["follows"] = "missing")), "unknown follow reference refused");
        // programs follows cpu and cpu follows programs, forming a two-panel cycle.
        Check(Invalid(Change(n => { n["panels"]![0]!["follows"] = "cpu"; n["panels"]![1]!["follows"] = "programs"; })), "follow cycle refused");
        // The target is the performance panel, which the check expects cannot be a filter source.
        Check(Invalid(Change(n => n["panels"]![0]!["filter_follows"] = "cpu")), "filter link to nonfilterable panel refused");
        Check(Invalid(Change(n => n["panels"]![0]!["programs"]!["sort"] = "root")), "unsupported Programs sort refused");
        Check(Invalid(Change(n => n["panels"]![1]!["graphs"]!["main"]!["span_seconds"] = 5000)), "out-of-range graph refused");
        Check(Invalid(Change(n => n["panels"]![1]!["graphs"]!["main"]!["unsupported"] = true)), "unknown nested graph field refused");
        Check(Invalid(Change(n => n["panels"]![0]!["filter"] = JsonNode.Parse("{\"is_active\":true}"))), "computed filter fields cannot be written");
        Check(Invalid(Change(n => n["panels"]![0]!["filter"] = JsonNode.Parse("{\"text\":null}"))), "null filter text refused");
        // Basic's name is accepted, but 49 characters must be refused rather than shortened.
        Check(Invalid(Change(n => n["name"] = new string('x', 49))), "name length enforced without truncation");
        Check(Invalid(Change(n => n["view"] = JsonNode.Parse("{\"indicator_spacing\":999}"))), "view range enforced without clamping");
        Check(Invalid(Change(n => n["view"] = JsonNode.Parse("{\"selected_key\":\"forbidden\"}"))), "definition cannot import selection state");
        Check(Invalid(Change(n => n["watch"] = JsonNode.Parse("{\"kind\":\"app\",\"identity\":\"relative.exe\"}"))), "relative watched-app path refused");
        Check(Invalid(Change(n => n["panels"]![0]!["files"] = new JsonObject())), "kind-inapplicable settings refused");
        // Starts from the exported query definition, so the device-prefixed folder is the only
        // change.
        var rootLike = JsonNode.Parse(WorkspaceDefinition.Export(detachedFiles).GetRawText())!;
        rootLike["panels"]![0]!["files"]!["location"]!["query"]!["folder"] = @"\\?\C:\archives";
        Check(Invalid(Element(rootLike)), "query device paths refused");
        var retiredItemView = JsonNode.Parse(WorkspaceDefinition.Export(detachedFiles).GetRawText())!;
        // view_step 4 round-tripped earlier, while 2 must be refused instead of mapped to some
        // other value.
        retiredItemView["panels"]![0]!["files"]!["view_step"] = 2;
        Check(Invalid(Element(retiredItemView)), "retired item view values refused without repair");
        // DeepClone keeps recipeName unchanged, and it has no name at this point, so the bad
        // source is the only fault.
        var badCustom = recipeName.DeepClone(); badCustom["panels"]![0]!["recipe"]!["source"] = "unknown";
        Check(Invalid(Element(badCustom)), "bad recipe refused before commit");

        // Programs refuses every configuration whose active sort is not an exposed, orderable column; no import can activate an invisible Name sort.
        var programsHidden = JsonNode.Parse(Basic)!;
        // Declares every Programs column at width 100 but hides memory, which is the fixture's
        // active sort.
        programsHidden["panels"]![0]!["programs"]!["columns"] = JsonSerializer.SerializeToNode(ProgramColumn.Keys
            .Select(k => new { key = k, width = 100, visible = k != "memory" }));
        Check(Invalid(Element(programsHidden)), "hidden active Programs sort refused");

        // The request bound deliberately fails before parsing an attacker-sized scalar string.
        var large = JsonNode.Parse(Basic)!;
        // 48 × 1024 gives a 49,152-character name, and the whole definition must be refused.
        large["name"] = new string('x', 48 * 1024);
        Check(Invalid(Element(large)), "request budget refused before parsing large payload");

        Console.WriteLine($"Workspace definitions: {checks} passed");
    }

    /// <summary>
    /// runtime is the folder for the session and the UI, and it is later used as the query folder
    /// that must be refused.
    /// </summary>
    internal static async Task HandlerChecks(string runtime)
    {
        int checks=0; void Check(bool pass,string name){checks++;if(!pass)throw new InvalidOperationException("Workspace handler: "+name);}
        // Sends args as a JSON element to the named tool and serializes the answer back, so its
        // properties can be read. The callback ignores what it receives.
        JsonElement Call(string tool,object args,CompactUi ui)=>JsonSerializer.SerializeToElement(ui.McpAnswer("workspace-tests",tool,JsonSerializer.SerializeToElement(args),_=>{}));
        // Only McpRefusal counts as a refusal, so any other exception still fails the run.
        bool Refused(string tool,object args,CompactUi ui){try{Call(tool,args,ui);return false;}catch(McpRefusal){return true;}}
        using var session=new SessionController(runtime);
        // The session is started before the UI is built on top of it.
        await session.StartAsync(false,true);
        using var jobs=new FileJobs(()=>IntPtr.Zero);
        using var ui=new CompactUi(session,()=>{},()=>{},()=>{},false){RuntimeFolder=runtime,Jobs=jobs};
        // Arrange is the level these apply calls run under, and it is lowered to See later to
        // prove that it is checked again.
        session.Settings.McpLevel=McpLevel.Arrange;
        // The original active tab and the tab count are baselines for showing that calls neither
        // activate nor add tabs unexpectedly.
        var active=ui.ActiveTab.Id; var was=ui.Tabs.Count;
        var definition=Element(Basic);
        var preview=Call("check_workspace",new{definition},ui);
        Check(preview.GetProperty("ok").GetBoolean() && ui.Tabs.Count==was && ui.ActiveTab.Id==active && preview.TryGetProperty("definition",out _),
            "check previews without mutation");
        // request_id is the retry key, and the same id with the same definition must return the
        // first result.
        var created=Call("apply_workspace",new{definition,request_id="workspace-proof"},ui);
        var createdId=created.GetProperty("tab").GetString();
        Check(ui.Tabs.Count==was+1 && ui.ActiveTab.Id==active && !created.GetProperty("active").GetBoolean(), "create does not activate by default");
        var retried=Call("apply_workspace",new{definition,request_id="workspace-proof"},ui);
        Check(retried.GetProperty("tab").GetString()==createdId && ui.Tabs.Count==was+1, "identical retry does not create another workspace");
        // Same id but activate=true gives a different fingerprint, matching the earlier
        // Fingerprint check.
        Check(Refused("apply_workspace",new{definition,request_id="workspace-proof",activate=true},ui), "different replay activation refused");

        var fetched=Call("get_workspace",new{tab=createdId},ui);
        var definitionValue=fetched.GetProperty("definition");
        // The revision read here becomes the if_revision guard for the next update.
        var revision=fetched.GetProperty("revision").GetString()!;
        Check(ui.ActiveTab.Id==active, "get reads a hidden workspace without activation");
        var updated=JsonNode.Parse(definitionValue.GetRawText())!;
        updated["name"]="Updated";
        var changed=Call("apply_workspace",new{tab=createdId,if_revision=revision,definition=Element(updated)},ui);
        Check(changed.GetProperty("name").GetString()=="Updated" && ui.ActiveTab.Id==active && changed.GetProperty("revision").GetString()!=revision,
            "hidden atomic update changes revision without activation");
        // Serializing all tabs gives a snapshot that is compared after each refusal to prove
        // nothing was partly applied.
        var beforeFailure=JsonSerializer.Serialize(ui.Tabs);
        // revision predates the successful rename, so it is stale here.
        Check(Refused("apply_workspace",new{tab=createdId,if_revision=revision,definition=definitionValue},ui)
            && JsonSerializer.Serialize(ui.Tabs)==beforeFailure, "stale revision has no partial mutation");
        // Only panel 1 is invalid, so a partial commit would show in the snapshot through changes
        // to the name or panel 0.
        updated["panels"]![1]!["graphs"]!["main"]!["span_seconds"]=9000;
        Check(Refused("apply_workspace",new{tab=createdId,if_revision=changed.GetProperty("revision").GetString()!,definition=Element(updated)},ui)
            && JsonSerializer.Serialize(ui.Tabs)==beforeFailure, "late invalid panel leaves whole workspace unchanged");
        // Lowered to See for one call, then restored so the later applies run under Arrange again.
        session.Settings.McpLevel=McpLevel.See;
        Check(Refused("apply_workspace",new{definition,request_id="denied"},ui) && ui.Tabs.Count==was+1,"Arrange rechecked immediately before commit");
        session.Settings.McpLevel=McpLevel.Arrange;
        // The capacity callback now always reports no room, so a new workspace must be refused
        // without adding a tab.
        ui.WorkspaceCapacity=()=>false;
        Check(Refused("apply_workspace",new{definition,request_id="over-capacity"},ui) && ui.Tabs.Count==was+1, "host capacity refusal is atomic");
        var privateQuery=JsonNode.Parse("{\"workspace\":1,\"panels\":[{\"ref\":\"q\",\"kind\":\"files\",\"files\":{\"location\":{\"kind\":\"query\",\"query\":{\"query\":\"*\",\"folder\":\"C:\\\\\"}}}}],\"layout\":{\"panels\":[\"q\"]}}")!;
        // Points the query at the runtime folder, which the check expects to be reported as
        // private.
        privateQuery["panels"]![0]!["files"]!["location"]!["query"]!["folder"]=runtime;
        var queryChecked=Call("check_workspace",new{definition=Element(privateQuery)},ui);
        // check_workspace reports problems in its answer rather than throwing, and the first
        // problem's where field must locate the query.
        Check(!queryChecked.GetProperty("ok").GetBoolean() && queryChecked.GetProperty("problems")[0].GetProperty("where").GetString()!.Contains("query"),
            "nested private query scope refused with structured location");
        // Fetches the current active tab's definition, so adding watch and view fields is the only
        // change.
        var current=Call("get_workspace",new{tab=active},ui);
        var currentDefinition=current.GetProperty("definition");
        var visibleWatch=JsonNode.Parse(currentDefinition.GetRawText())!;
        visibleWatch["watch"]=JsonNode.Parse("{\"kind\":\"app\",\"identity\":\"C:\\\\workspace-fixture\\\\app.exe\",\"label\":\"Fixture\"}");
        visibleWatch["view"]!["follow_files"]="written";
        // Applied to the active tab under its current revision, so the effects below must take
        // hold without switching tabs.
        Call("apply_workspace",new{tab=active,if_revision=current.GetProperty("revision").GetString(),definition=Element(visibleWatch)},ui);
        Check(ui.Context.Spectate?.Identity==@"C:\workspace-fixture\app.exe" && session.InvestigationRequest.Spectate==ui.Context.Spectate
              && session.InvestigationRequest.FollowFiles==FollowFileMode.Written,
            "active update publishes watch and file-follow mode without reactivation");
        // Watching a program through a workspace must leave the stored traced-program list empty.
        Check(session.Application.TracedPrograms.Count==0,"applying a workspace that watches a program leaves the stored tracing scope empty");

        // Reached only when no Check threw, so the count equals the number of expectations run.
        Console.WriteLine($"Workspace handlers: {checks} passed");
    }
}
