/*
 * Draws several ImGui pieces of the compact UI: a per-program breakdown of one machine resource at
 * a chosen moment, pinned-window sizing helpers, IP place cells with their credit line, and the
 * view-settings popup. The breakdown reads one usage bucket from shownUsage and matches each entry
 * to a live process. A matched row can select that process or open its context menu. The pinned
 * helpers run in order across frames: SetNextPinnedWindowSize before the window begins,
 * BeginPinnedBody inside it, and EndPinnedBody after the body content. EndPinnedBody stores the
 * body height in pinnedBodyHeights, and the next frame's calls read it back. Each settings control
 * writes its new value into Context and then calls Changed().
 */
using ImGuiNET;
using System.Numerics;

namespace BrariVo;
public sealed partial class CompactUi:IDisposable
{
    void WhoUsedIt(MachineResource r,DateTime? pointedAt,bool compact=false)
    {
        var usage=shownUsage;var kind=UsageOf(r.Kind);
        // With no pointed moment, this samples half a second before the end of the shown usage
        // range.
        var u=usage.At(pointedAt??usage.EndUtc.AddSeconds(-0.5));
        // Only for the live view: when that bucket is missing or has nothing for this kind and
        // adapter, this falls back to the second-to-last bucket, for example index 3 of 5. If that
        // slot is null, u stays as it was. A single bucket never falls back.
        if(pointedAt is null&&(u is null||u.Of(kind,r.Adapter).Length==0)&&usage.Buckets.Length>1)
            u=usage.Buckets[^2]??u;
        // With no bucket at all, uses is empty, and the empty-state messages below handle it.
        var uses=u?.Of(kind,r.Adapter)??[];
        if(!compact)
        {
            ImGui.Spacing();Separator();
        }
        // The suffix tells the reader that disk and network figures cover every drive or adapter,
        // whatever resource row was chosen.
        var scope=kind switch{UsageKind.Network=>" · all adapters",UsageKind.Disk=>" · all drives",_=>""};
        // The age of a pointed moment is measured from shownMachine.EndUtc, not from the usage
        // range's end.
        var caption="Who used it · "+(pointedAt is{} at?Ago((shownMachine.EndUtc-at).TotalSeconds):"now")+scope;
        TextColored(pointedAt is null?Palette.Body:Palette.Watched,caption);
        var meaning=kind switch
        {
            UsageKind.Disk=>"Each program's file and device I/O, on every drive: Windows counts it per program, not per disk.",
            UsageKind.Network=>usage.NetworkRates
                ?"Each program's traffic on every adapter."
                :"Connections each program held. Transfer rates need network monitoring with rates (the Network field in the status bar).",
            UsageKind.Gpu=>"Each program's busiest engine on this GPU.",
            UsageKind.Memory=>"Each program's working set: memory in use, its processes added up.",
            _=>"Each program's share of the whole machine, its processes added up."
        };
        ImGui.SameLine();TextDisabled("(?)");Tip(meaning+
            "\nAveraged over 5 seconds. Point at a graph to see another moment; click a program to select it everywhere.");
        // The paused-network note appears only when nothing was recorded. Entries gathered before
        // the pause still list normally.
        if(kind==UsageKind.Network&&!session.NetworkSnapshot.Enabled&&uses.Length==0)
        {
            TextDisabled("Network monitoring is paused. Resume it in the Monitoring menu, in the status bar, to see which programs used it.");
            return;
        }
        // The checks go in this order: paused network, then paused process monitoring, then a
        // plain empty result. That last case separates a missing bucket from a bucket with no
        // notable users.
        if(uses.Length==0&&!session.ProcessEnabled){ProcessesPausedNote(true);return;}
        if(uses.Length==0){TextDisabled(u is null?"Nothing was recorded then.":"No program used it noticeably.");return;}
        var drawing=ImGui.GetWindowDrawList();
        var w=ImGui.GetContentRegionAvail().X;
        var lineHeight=ImGui.GetTextLineHeight();
        // uses is non-empty here, so Max has a value. top scales the bars for kinds that are not
        // percentages.
        var top=uses.Max(value=>value.Value);
        var (liveProcesses,liveApps)=LiveProcesses();
        for(int i=0;i<uses.Length;i++)
        {
            var use=uses[i];
            // A row matches a live process by its exact ProcessKey first and by AppKey second. A
            // row with no match is treated as an exited program.
            var process=use.ProcessKey is not null&&liveProcesses.TryGetValue(use.ProcessKey,out var live)?live:liveApps.GetValueOrDefault(use.AppKey);
            // Exited programs still get a link by executable path, so hover and marking work for
            // them too.
            var link=process!=null?new LinkRef(process.Key,ProcessSceneLayout.GroupKey(process),Exe:process.ExecutablePath??use.ExecutablePath):ExecutableRef(use.ExecutablePath);
            var origin=ImGui.GetCursorScreenPos();
            var rowMax=origin+new Vector2(w,lineHeight+S(2));
            // The per-row ID scope keeps every row's "row" button distinct.
            ImGui.PushID("who"+i);
            // The width is kept at least 1 so a collapsed region still gives the invisible button
            // a usable size.
            var hit=ImGui.InvisibleButton("row",new Vector2(Math.Max(1,w),lineHeight+S(2)));
            ImGui.PopID();Record("performance.who."+i);
            HoverIf(link);MarkRow(origin,rowMax,link);
            // The context menu is offered only for running processes, since ProcessItem needs a
            // live process.
            if(process!=null&&ImGui.IsItemClicked(ImGuiMouseButton.Right))OpenContext(ProcessItem(process));
            Tip((use.ExecutablePath??use.Name)+(process==null?"\nNo longer running.":
                "\nClick to select it everywhere; right-click for its commands."));
            // Clicks do nothing while Frozen. An exited program only produces a status message.
            if(hit&&!Frozen)
                if(process!=null)SelectProcess(process);else session.ReportMessage(use.Name+" is no longer running.");
            // The Network kind shows a connection count instead of a rate when the entry records
            // connections rather than traffic.
            var value=kind switch
            {
                UsageKind.Memory=>Bytes(use.Value),
                UsageKind.Disk=>Bytes(use.Value)+"/s",
                UsageKind.Network=>use.Connections?$"{use.Value:0.#} conn.":Bytes(use.Value)+"/s",
                _=>MachineText(MachineUnit.Percent,use.Value),
            };
            // The muted column shows read and write rates for disk. Otherwise it shows the
            // instance count, or the PID for a single live process.
            var count=kind==UsageKind.Disk?$"R {Bytes(use.Read)}/s · W {Bytes(use.Write)}/s"
                :use.Instances>1?$"{use.Instances} processes":process!=null?$"PID {process.Pid}":"";
            // Column layout: the name takes 38% of the width, then the bar starts 6 px later and
            // is 22% wide, then 78 px of figures follow. For example, w=500 gives a 190 px name, a
            // bar at +196 and a 110 px bar.
            var left=w*0.38f;var tail=S(78);var bar=origin.X+left+S(6);
            var right=Math.Max(0,w*0.22f);
            drawing.AddText(new Vector2(origin.X+S(4),origin.Y+S(1)),Palette.U(process!=null?Palette.Primary:Palette.Muted),Fit(use.Name,left-S(6)));
            // CPU and GPU values are percentages, so 50 fills half the bar. Other kinds are
            // relative to the largest entry: memory values of 200 MB and 50 MB fill 1.0 and 0.25.
            var share=(float)(kind is UsageKind.Cpu or UsageKind.Gpu?Math.Clamp(use.Value/100,0,1):top>0?use.Value/top:0);
            var y0=origin.Y+lineHeight*.3f;var y1=origin.Y+lineHeight*.8f;
            drawing.AddRectFilled(new Vector2(bar,y0),new Vector2(bar+right,y1),Palette.U(Palette.Track));
            // Any non-zero share draws at least 1 px, so small users stay visible.
            if(share>0)drawing.AddRectFilled(new Vector2(bar,y0),new Vector2(bar+Math.Max(1,right*share),y1),Palette.U(Accent(r.Kind)));
            Bevel.Draw(drawing,new Vector2(bar,y0),new Vector2(bar+right,y1),Relief.SoftSunken);
            var figures=bar+right+S(8);
            drawing.AddText(new Vector2(figures,origin.Y+S(1)),Palette.U(Palette.Body),Fit(value,tail));
            var info=figures+tail+S(6);
            // The count text is drawn only when at least 20 px remain before the row's right edge.
            if(info<rowMax.X-S(20))drawing.AddText(new Vector2(info,origin.Y+S(1)),Palette.U(Palette.Muted),Fit(count,rowMax.X-info-S(4)));
        }
    }
    /// <summary>
    /// The footer height is three item spacings plus one pixel, plus the footer rows and the gaps
    /// between them. With spacing 4, frame 20 and rows=2, that gives 12+1+40+4=57.
    /// </summary>
    static float PinnedFooterHeight(int rows)
    {
        var style=ImGui.GetStyle();
        return style.ItemSpacing.Y*3+1+rows*ImGui.GetFrameHeight()+(rows-1)*style.ItemSpacing.Y;
    }

    /// <summary>
    /// Sizes the next pinned window from the body height measured on the previous frame. Until a
    /// height is known, the window opens at maxHeight. The height is always clamped between 1 and
    /// maxHeight, and the width is fixed.
    /// </summary>
    void SetNextPinnedWindowSize(string key,float width,float maxHeight,int rows=1)
    {
        var style=ImGui.GetStyle();
        var chrome=ImGui.GetFrameHeight()+style.WindowPadding.Y*2;
        // The desired height adds the title frame, the vertical padding, the measured body, the
        // footer and two item spacings.
        var desired=pinnedBodyHeights.GetValueOrDefault(key)is{} body&&body>0
            ?chrome+body+PinnedFooterHeight(rows)+style.ItemSpacing.Y*2:maxHeight;
        ImGui.SetNextWindowSize(new Vector2(width,Math.Max(1,Math.Min(maxHeight,desired))),ImGuiCond.Always);
        ImGui.SetNextWindowSizeConstraints(Vector2.One,new Vector2(width,Math.Max(1,maxHeight)));
    }

    /// <summary>
    /// Opens a child region that fills the window above the footer and returns the width available
    /// to content. It must be paired with EndPinnedBody, which closes the child.
    /// </summary>
    float BeginPinnedBody(string key,int rows=1)
    {
        var style=ImGui.GetStyle();
        var available=ImGui.GetContentRegionAvail();
        var footer=PinnedFooterHeight(rows);
        var measured=pinnedBodyHeights.GetValueOrDefault(key);
        // Scrolling is predicted from last frame's measurement. An unmeasured body counts as
        // scrolling, so the returned width leaves room for a scrollbar until the height is known.
        var scrolling=measured<=0||measured+style.ItemSpacing.Y*2>available.Y-footer;
        ImGui.BeginChild(key+"-body",new Vector2(0,Math.Max(1,available.Y-footer)),ImGuiChildFlags.None,ImGuiWindowFlags.HorizontalScrollbar);
        return Math.Max(1,available.X-(scrolling?style.ScrollbarSize:0));
    }

    void EndPinnedBody(string key)
    {
        // The cursor Y at the end of the child is the content height. The next frame's
        // SetNextPinnedWindowSize and BeginPinnedBody read it.
        pinnedBodyHeights[key]=ImGui.GetCursorPosY();
        ImGui.EndChild();ImGui.Spacing();Separator();ImGui.Spacing();
    }

    static string CountryName(string code)=>IpPlaces.CountryName(code);

    void PlaceCountry(NetworkFlow f)
    {
        // Flows with no remote address draw nothing, which leaves the table cell empty.
        if(f.RemoteAddress.Length==0)return;
        // When no place is attached, the tooltip says whether the IP data failed to load and
        // includes the load error if there is one.
        if(f.Place is not{}p){TextDisabled("—");Tip(IpPlaces.Shared==null
            ?"Unknown: the IP data is not loaded."+(IpPlaces.LoadError is null?"":"\n"+IpPlaces.LoadError)
            :"Unknown.");return;}
        if(p.IsLocal){TextDisabled("local");Tip("This PC or the local network: no place on the map.");return;}
        // An empty country code shows a dash instead of a blank cell.
        if(p.Country?.Length==0){TextDisabled("—");Tip("Unknown: the IP data does not place this address.");return;}
        Text(p.Country);
        Tip(CountryName(p.Country)+"\nWhere the address is registered, which is not always where the server stands.\n"+PlacesCreditText);
    }

    void PlaceOwner(NetworkFlow f)
    {
        if(f.RemoteAddress.Length==0)return;
        // Local or missing places show only a dash, without a tooltip.
        if(f.Place is not{IsLocal:false}p){TextDisabled("—");return;}
        if(p.Owner.Length==0){TextDisabled("—");Tip("Unknown: the IP data names no network for this address.");return;}
        Text(p.Owner);
        Tip($"AS{p.Asn} · {p.Owner}\nThe network the address belongs to, often a cloud or content network rather than the site itself.\n{PlacesCreditText}");
    }

    /// <summary>
    /// Returns an empty string for unknown or local places. The short form uses the country code
    /// and cuts owners longer than 28 characters to 27 plus an ellipsis, so a 30-character owner
    /// becomes 28 characters. The full form spells out the country name and adds the AS number.
    /// </summary>
    string PlaceText(NetworkFlow f,bool full=false)
    {
        if(f.Place is not{IsLocal:false,Known:true}p)return"";
        var country=p.Country.Length==0?"":full?CountryName(p.Country):p.Country;
        var owner=p.Owner.Length==0?"":full?$"{p.Owner} (AS{p.Asn})":
            (p.Owner.Length>28?p.Owner[..27]+"…":p.Owner);
        // The separator is used only when both parts exist. Otherwise whichever part is non-empty
        // is returned alone.
        return country.Length>0&&owner.Length>0?country+" · "+owner:country+owner;
    }

    /// <summary>
    /// Draws the data-source credit right-aligned as a clickable link, but only while IP data is
    /// loaded.
    /// </summary>
    void PlacesCredit(bool sameLine)
    {
        if(IpPlaces.Shared is not{} p)return;
        var width=ImGui.CalcTextSize(PlacesCreditText).X;
        // The right edge is taken before SameLine moves the cursor, so it is the full line's edge.
        // Math.Max then keeps the credit from overlapping text earlier on the line.
        var windowRight=ImGui.GetCursorScreenPos().X+ImGui.GetContentRegionAvail().X;
        if(sameLine)ImGui.SameLine();
        var start=ImGui.GetCursorScreenPos();
        ImGui.SetCursorScreenPos(new Vector2(Math.Max(start.X,windowRight-width),start.Y));
        TextDisabled(PlacesCreditText);
        if(ImGui.IsItemHovered())ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);
        if(ImGui.IsItemClicked())OpenLink(PlacesCreditUrl);
        Record("places.credit");
        Tip("Countries and owners come from DB-IP's free data ("+p.Source+
            "), licensed CC BY 4.0, shipped with BrariVo and looked up on this PC; no address is sent anywhere. Click to visit db-ip.com.");
    }

    /// <summary>
    /// The popup sits 34 scaled pixels below the body top and may grow down to 6 pixels above the
    /// work area's bottom. Its width stays between 260 and 420 scaled pixels, never wider than the
    /// viewport minus 16.
    /// </summary>
    void DrawViewSettings(CanvasRect body)
    {
        if(!viewSettingsOpen)return;
        var top=body.Y+34*scale;
        var bottom=workArea.Y+workArea.Height-6*scale;
        ImGui.SetNextWindowSizeConstraints(new Vector2(Math.Min(260*scale,viewport.X-16*scale),80*scale),
            new Vector2(Math.Max(1,Math.Min(420*scale,viewport.X-16*scale)),Math.Max(80*scale,bottom-top)));
        const ImGuiWindowFlags flags=ImGuiWindowFlags.NoTitleBar|ImGuiWindowFlags.NoMove|ImGuiWindowFlags.NoResize|
            ImGuiWindowFlags.NoCollapse|ImGuiWindowFlags.NoDocking|ImGuiWindowFlags.NoSavedSettings|
            ImGuiWindowFlags.AlwaysAutoResize;
        // The color and border are popped right after Begin, so only this window's frame uses
        // them. The font stays pushed until the finally block.
        ImGui.PushStyleColor(ImGuiCol.WindowBg,Palette.Raised);ImGui.PushStyleVar(ImGuiStyleVar.WindowBorderSize,0);
        UiFonts.Push(UiFonts.Body);
        var open=ImGui.Begin("###brarivo.view-settings",flags);
        ImGui.PopStyleVar();
        ImGui.PopStyleColor();
        try
        {
            // The popup's rectangle is registered every frame before the open check, so other code
            // sees its area even when its contents are skipped.
            var position=ImGui.GetWindowPos();var size=ImGui.GetWindowSize();
            viewSettingsWidth=size.X;
            // A popup pushed past the left margin is moved back to 8 scaled pixels from the edge.
            if(position.X<8*scale){position.X=8*scale;ImGui.SetWindowPos(position);}
            floating.Add(new CanvasRect(position.X,position.Y,size.X,size.Y));
            panels.Add(new PanelRectangle("view-settings",position,size,false,false));
            controls["settings.popup-min"]=position;controls["settings.popup-max"]=position+size;
            if(!open)return;
            TextDisabled("this map");RightAligned(S(22));
            // Escape closes the popup only while it or one of its children has focus, and a held
            // key does not repeat.
            if(IconButton("close-view-settings",Icon.Close,"Close [Esc]",enabled:true)||
                (ImGui.IsWindowFocused(ImGuiFocusedFlags.RootAndChildWindows)&&ImGui.IsKeyPressed(ImGuiKey.Escape,false)))
                viewSettingsOpen=false;
            Record("settings.close");
            DrawContextSettings("settings.");
            Separator();
            TextDisabled("camera");
            if(ImGui.MenuItem("Fit","F"))fit();
            if(ImGui.MenuItem("Frame selection","Shift+F",false,Selected!=null))FrameSelection();
            // The overhead camera is offered only in the TreeV view.
            if(FilesystemView==FilesystemViewMode.TreeV&&ImGui.MenuItem("Overhead"))OverheadRequested?.Invoke();
            if(FilesystemView==FilesystemViewMode.TreeV)Record("view.overhead");
            if(FilesystemView==FilesystemViewMode.TreeV)Tip("Look straight down while keeping the current position and zoom. Fit returns to the usual angled view.");
        }
        finally{ImGui.PopFont();EndRaised();}
    }

    /// <summary>
    /// Draws the map, marker and highlight controls bound to Context. The prefix namespaces the
    /// keys written to controls and passed to Record. While Frozen, most controls are disabled.
    /// </summary>
    void DrawContextSettings(string prefix)
    {
        var c=Context;
        TextDisabled("map");
        ImGui.BeginDisabled(Frozen||FilesystemViews.IsExploration(FilesystemView));
        // Any metric other than Bytes maps to combo index 1, "File count".
        var area=c.Metric!=AreaMetric.Bytes?1:0;
        ImGui.SetNextItemWidth(160*scale);
        if(Combo("Area",ref area,"Size\0File count\0")){c.Metric=area==0?AreaMetric.Bytes:AreaMetric.Files;Changed();}
        Tip("Region area represents logical bytes or descendant file count. Not allocated disk space. Browsing layouts ignore it.");
        ImGui.EndDisabled();
        ImGui.BeginDisabled(Frozen);
        var labels=new[]{ProcessMetric.Overview,ProcessMetric.Cpu,ProcessMetric.Gpu,ProcessMetric.Memory,
            ProcessMetric.Io,ProcessMetric.Network};
        var names=new[]{"Overview","CPU","GPU","RAM","I/O","Network"};
        // Stale item positions are removed first, so only the items recorded while the combo is
        // open remain. The "settings." prefix maps to unprefixed keys.
        foreach(var m in labels)controls.Remove(prefix=="settings."?"process.metric."+m:prefix+"process.metric."+m);
        ImGui.SetNextItemWidth(160*scale);var metricAt=ImGui.GetCursorScreenPos();
        // An unknown metric gives IndexOf -1, and the clamp shows "Overview" instead.
        if(BeginCombo("Pins show",names[Math.Max(0,Array.IndexOf(labels,c.ProcessMetric))]))
        {
            for(int i=0;i<labels.Length;i++)
            {
                if(ImGui.Selectable(names[i],labels[i]==c.ProcessMetric)){c.ProcessMetric=labels[i];Changed();}
                Record(prefix=="settings."?"process.metric."+labels[i]:prefix+"process.metric."+labels[i]);
            }
            EndCombo();
        }
        // The stored point is 80 scaled pixels into the combo, at half the frame height.
        controls[prefix=="settings."?"process.metric":prefix+"process.metric"]=metricAt+new Vector2(80*scale,ImGui.GetFrameHeight()*.5f);
        Tip("Process pin signal. Overview is observed work; RAM is occupancy, not work. Idle processes keep visible markers.");
        var processes=c.ShowProcesses;if(Checkbox("Process pins",ref processes)){c.ShowProcesses=processes;Changed();}
        Tip("Draw process pins on the map. Panels keep working when they are hidden.");
        var all=c.AllProcesses;if(Checkbox("Pins for processes outside the folder",ref all)){c.AllProcesses=all;Changed();}
        // The combo index is cast straight to and from the enum, so the item order must match the
        // enum's values.
        var mode=(int)c.NetworkMode;
        ImGui.SetNextItemWidth(160*scale);
        if(Combo("Endpoints",ref mode,"Busiest + selected\0Selected / the tab's program\0All grouped\0"))
        {c.NetworkMode=(NetworkDisplayMode)mode;Changed();}
        Tip("Which network endpoints appear on the map. The Connections panel lists every match.");
        ImGui.EndDisabled();
        Separator();
        TextDisabled("markers");
        ImGui.BeginDisabled(Frozen);
        var screenSpace=c.ScreenSpaceIndicators;
        if(Checkbox("Screenspace indicators",ref screenSpace)){c.ScreenSpaceIndicators=screenSpace;Changed();}
        Record(prefix+"screenspace-indicators");
        Tip("Keeps 3D process markers and network indicators at a fixed screen footprint while you zoom. Crowded markers move locally and return to their source anchors when there is room. Stems stay connected to the true map anchors. Counts represent process instances or endpoints; display caps still apply. Markers that cannot fit nearby contribute to the crowded count. Off: markers use world sizes and change apparent size with zoom.");
        ImGui.EndDisabled();

        // Layout and spacing matter only for screen-space indicators, so they are disabled when
        // those are off.
        ImGui.BeginDisabled(Frozen||!c.ScreenSpaceIndicators);
        controls.Remove(prefix+"indicator-layout.Grid");
        controls.Remove(prefix+"indicator-layout.Free");
        ImGui.SetNextItemWidth(160*scale);
        var layoutAt=ImGui.GetCursorScreenPos()+new Vector2(80*scale,ImGui.GetFrameHeight()*.5f);
        var layoutOpen=BeginCombo("Indicator layout",c.IndicatorLayout==ScreenIndicatorLayout.Grid?"Grid":"Free packing");
        controls[prefix+"indicator-layout"]=layoutAt;
        Tip("Grid preserves regular formations where they fit and uses local grid positions for irregular crowds. Free packing searches nearby open positions independently. Both restore true anchor positions when there is room and keep stems connected to the map. Displacement is limited to 96 logical pixels; remaining crowded markers are counted in the status bar.");
        if(layoutOpen)
        {
            foreach(var choice in Enum.GetValues<ScreenIndicatorLayout>())
            {
                if(ImGui.Selectable(choice==ScreenIndicatorLayout.Grid?"Grid":"Free packing",c.IndicatorLayout==choice))
                {c.IndicatorLayout=choice;Changed();}
                Record(prefix+"indicator-layout."+choice);
            }
            EndCombo();
        }
        var spacing=c.IndicatorSpacing;
        ImGui.SetNextItemWidth(160*scale);
        var spacingAt=ImGui.GetCursorScreenPos()+new Vector2(80*scale,ImGui.GetFrameHeight()*.5f);
        // The spacing is edited between 0 and 32 px. The 4 passed here matches the default named
        // in the tooltip.
        if(ValueField(prefix+"indicator-spacing",ref spacing,0,32,4,Decimal("0.0"," px",.5),160*scale)){c.IndicatorSpacing=spacing;Changed();}
        controls[prefix+"indicator-spacing"]=spacingAt;
        ImGui.SameLine();TextDisabled("Indicator spacing");
        Tip("Minimum extra clearance between projected marker footprints, including visible count text, in logical UI pixels. At 2x UI scale, 4 px becomes 8 screen pixels. Zero permits touching footprints; it does not pull naturally separated anchors together. Hide Indicator counts under MAP TEXT to release their text space. Applies to both layouts. Default: 4 px.");
        ImGui.EndDisabled();
        ImGui.BeginDisabled(Frozen);
        var grouping=(int)c.ProcessGrouping;
        ImGui.SetNextItemWidth(160*scale);
        if(Combo("Process grouping",ref grouping,"Automatic\0Always group\0Individual processes\0"))
        {c.ProcessGrouping=(ProcessGroupingMode)grouping;Changed();}
        Record(prefix+"process-grouping");
        Tip("Automatic groups matching executable paths and lets you expand them; selected or watched lifetimes can appear separately. Always group keeps one marker per executable, even for one process. Individual processes shows each lifetime separately. Display caps still apply; panels retain individual process details.");
        ImGui.EndDisabled();
        DrawMapTextSettings(prefix);
        Separator();
        TextDisabled("highlights");
        // The stored strength is clamped to 0..1 before editing. This control sits outside the
        // Frozen-disabled blocks.
        var strength=Math.Clamp(c.ActivityStrength,0,1);
        ImGui.SetNextItemWidth(160*scale);
        if(ValueField(prefix+"intensity",ref strength,0f,1f,1f,Decimal("0.00","",.01),160*scale)){c.ActivityStrength=strength;Changed();}
        ImGui.SameLine();TextDisabled("Intensity");
        Tip("Peak event highlight strength. Zero hides highlights; live resource values and selection remain visible.");
        ImGui.BeginDisabled(Frozen);
        var duration=c.EventDurationSeconds;
        ImGui.SetNextItemWidth(160*scale);
        if(ValueField(prefix+"event-duration",ref duration,.1f,5,1,Decimal("0.00"," s",.05),160*scale)){c.EventDurationSeconds=duration;Changed();}
        Record(prefix+"event-duration");
        ImGui.SameLine();TextDisabled("Event duration");
        Tip("Shared lifetime for one-shot event highlights and exited-process markers. The highlight starts at full strength and fades linearly to zero, with no hold or ease-in. Timing changes apply to new observations. Very short values can expire between source updates. Default: 1 second.");
        // The delay is shown in milliseconds but stored in seconds, so 80 ms is stored as 0.08.
        var ancestorDelay=c.AncestorDelaySeconds*1000;
        ImGui.SetNextItemWidth(160*scale);
        if(ValueField(prefix+"ancestor-delay",ref ancestorDelay,0f,500f,80f,Decimal("0"," ms / level",1),160*scale)){c.AncestorDelaySeconds=ancestorDelay/1000f;Changed();}
        Record(prefix+"ancestor-delay");
        ImGui.SameLine();TextDisabled("Ancestor delay");
        Tip("Delay before each containing folder receives the event highlight. Zero highlights ancestors simultaneously. Every step is weaker and uses the same event duration. Default: 80 ms per level.");
        ImGui.EndDisabled();
        // These rows are a read-only color legend, one entry per visual activity kind.
        foreach(var kind in new[]{VisualActivityKind.Read,VisualActivityKind.Write,VisualActivityKind.Deleted,
            VisualActivityKind.Added,VisualActivityKind.Moved,VisualActivityKind.Modified})
        {
            var label=kind switch{VisualActivityKind.Read=>"Read request",VisualActivityKind.Write=>"Write request",
                VisualActivityKind.Deleted=>"Deleted",VisualActivityKind.Added=>"Created",
                VisualActivityKind.Moved=>"Renamed / moved",_=>"Other metadata / open / close / flush"};
            TextColored(EventHighlightColors.For(kind),label);
            Tip("Color describes the observed event. A folder inherits descendant event colors; a red ancestor means a descendant was deleted, not that the folder itself was deleted. Read/write colors require attributed file-I/O observations; watcher changes do not identify writes.");
        }
    }
}
