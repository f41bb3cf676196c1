/*
 * Draws file and folder previews from a texture cache, runs the Windows integration dialog and
 * shows Windows shell context menus. Previews live in visualTextures, keyed by FileVisualKey.
 * visualTextureBytes tracks their total size, and visualClock orders their use so the least
 * recently used texture is evicted first. Shell menus load asynchronously through Prepare, which
 * keeps one PreparedShellMenu per slot and starts over when its key changes; ForgetShellMenus
 * changes that key by bumping an epoch. WantsWindowsMenu notes a Shift+right-click, and
 * UpdateWindowsMenuRequest opens the full menu once the button is released.
 */
namespace BrariVo;
using System.Numerics;
using ImGuiNET;
public sealed partial class CompactUi:IDisposable
{
    /// <summary>
    /// Picks the best image it can for this slot: its own cached texture, else a recent texture of
    /// the same item at another size or state, else the full-size image standing in for a
    /// thumbnail. Otherwise it draws a plain folder or page glyph. Groups skip every lookup and
    /// always get the glyph.
    /// </summary>
    void DrawFileVisualAt(string path,bool directory,Vector2 at,Vector2 room,bool thumbnail,bool group=false,long modified=0,string? place=null)
    {
        if(!ImGui.IsRectVisible(at,at+room))return;
        // Counts draws and fallbacks for the path under watch, but only for thumbnail requests.
        bool watched=thumbnail&&visualWatchPath.Length>0&&path.Equals(visualWatchPath,StringComparison.OrdinalIgnoreCase);
        // The key's side is the larger room dimension rounded up, so a 63.2 by 40 slot asks for
        // side 64.
        var draw=ImGui.GetWindowDrawList();int side=(int)Math.Ceiling(Math.Max(room.X,room.Y));
        var key=place!=null?FileVisuals.PlaceKey(place,side):FileVisuals.Key(path,directory,thumbnail,side,modified);
        VisualRequest state=group?default:FileVisuals.RequestState(key,visualLifetime.Token);
        VisualPixels? pixels=state.Pixels;
        VisualTexture? image=null;if(!group)visualTextures.TryGetValue(key,out image);
        // An item that became unavailable drops its stale texture, so the glyph shows instead.
        if(state.Unavailable&&image!=null){ReleaseVisualTexture(key,image);image=null;}
        // While a new image is still pending, the most recently used texture for the same path,
        // kind and thumbnail flag is shown in its place, whatever its side or modified time, to
        // avoid a glyph flash.
        if(pixels==null&&image==null&&state.Pending&&!state.Unavailable)image=BorrowVisualTexture(visualTextures.Where(pair=>
pair.Key.Path.Equals(key.Path,StringComparison.OrdinalIgnoreCase)&&pair.Key.Directory==key.Directory&&pair.Key.Thumbnail==key.Thumbnail));
        // If no thumbnail is known yet, the full-size image at the same side is tried. When it
        // already has pixels, the key switches to it for the rest of the call.
        if(pixels==null&&image==null&&key.Thumbnail&&!group)
        {
            var large=FileVisuals.Key(path,directory,false,key.Side,modified);state=FileVisuals.RequestState(large,visualLifetime.Token);
            if(state.Pixels!=null){key=large;pixels=state.Pixels;
visualTextures.TryGetValue(key,out image);
}
        }
        // Fresh pixels that are still pending can reuse a texture uploaded for the same stamp
        // under another key, which saves an upload.
        if(image==null&&pixels!=null&&state.Pending&&!state.Unavailable)
            image=BorrowVisualTexture(
visualTextures.Where(pair=>
pair.Key.Path.Equals(key.Path,StringComparison.OrdinalIgnoreCase)
&&pair.Key.Directory==key.Directory
&&pair.Key.Thumbnail==key.Thumbnail
&&pair.Key.Side==key.Side
&&pair.Value.Stamp==state.Stamp));
        if(pixels!=null&&UploadImage!=null)
        {
            // A texture is uploaded again only when the stamp of the pixels differs from the stamp
            // of the one held.
            if(image==null||image.Stamp!=state.Stamp)
                {
                    if(image!=null)ReleaseVisualTexture(key,image);
                    // Evicts least recently used textures until the new bytes fit under
                    // VisualTextureLimit and fewer than 512 remain. With 512 cached, at least one
                    // is evicted. The loop stops once the cache is empty, even if the single image
                    // exceeds the limit.
                    while((visualTextureBytes+pixels.Rgba.Length>VisualTextureLimit||visualTextures.Count>=512)&&visualTextures.Count>0){var oldest=visualTextures.MinBy(pair=>pair.Value.Used);ReleaseVisualTexture(oldest.Key,oldest.Value);}
                    nint made=UploadImage(pixels.Width,pixels.Height,pixels.Rgba);
                    // A failed upload returns zero. The record is then kept only for this call, so
                    // the glyph is drawn and the upload is tried again next frame.
                    image=new(made,state.Stamp,pixels.Width,pixels.Height,pixels.Rgba.Length,++visualClock);if(made!=nint.Zero){visualTextures[key]=image;visualTextureBytes+=pixels.Rgba.Length;}
                }
        }
        if(image!=null)
        {nint texture=image.Id;
            if(texture!=nint.Zero)
            {
                // The use time is refreshed only when the entry stored under key is this very
                // texture, not one borrowed from another key.
                if(visualTextures.TryGetValue(key,out var current)&&current.Id==texture){var updated=image with{Used=++visualClock};visualTextures[key]=updated;}
                // Fits the image inside the room, keeping its aspect ratio. A 200 by 100 image in
                // a 64 by 48 room gets scale min(0.32, 0.48) = 0.32, size 64 by 32, and is
                // centered 8 pixels down.
                float scale=Math.Min(room.X/image.Width,room.Y/image.Height);
                Vector2 size=new Vector2(image.Width,image.Height)*scale;
                Vector2 spot=at+(room-size)/2;draw.AddImage(texture,spot,spot+size);
                // A full-size image drawn for a watched thumbnail counts as a fallback, and the
                // texture and stamp under watch are cleared.
                if(watched){visualWatchDraws++;if(!key.Thumbnail)visualWatchFallbacks++;visualWatchTexture=key.Thumbnail?texture:0;visualWatchStamp=key.Thumbnail?image.Stamp:null;}return;
            }
        }
        if(watched){visualWatchDraws++;visualWatchFallbacks++;visualWatchTexture=0;visualWatchStamp=null;}
        // The glyph is drawn in a centered square of the smaller room side, with strokes at least
        // one pixel wide.
        float min=Math.Min(room.X,room.Y);float grip=Math.Max(1,S(1f));
        Vector2 origin=at+(room-new Vector2(min))/2;uint ink=Palette.U(directory?Palette.Disk:Palette.Muted);
        if(directory)
        {draw.AddRectFilled(origin+new Vector2(min*0.08f,min*0.25f),origin+new Vector2(min*0.92f,min*0.85f),ink,S(1));
            draw.AddRectFilled(origin+new Vector2(min*0.08f,min*0.15f),origin+new Vector2(min*0.48f,min*0.4f),ink,S(1));
            // A group folder gets a bar across its body to tell it from a single folder.
            if(group)draw.AddLine(origin+new Vector2(min*0.25f,min*0.58f),origin+new Vector2(min*0.76f,min*0.58f),Palette.U(Palette.Body),grip*2);
        }
        else{draw.AddRect(origin+new Vector2(min*0.18f,min*0.08f),origin+new Vector2(min*0.82f,min*0.92f),ink,S(1),0,grip);
            draw.AddLine(origin+new Vector2(min*0.32f,min*0.4f),origin+new Vector2(min*0.68f,min*0.4f),ink,grip);}
    }
    /// <summary>
    /// Returns the most recently used candidate, or null if there is none. The one it picks gets a
    /// fresh use time written back to the cache, so eviction treats it as in use.
    /// </summary>
    VisualTexture? BorrowVisualTexture(IEnumerable<KeyValuePair<FileVisualKey,VisualTexture>> candidates)
    {
        if(!MostRecentlyUsed(candidates,texture=>texture.Used,out var found))return null;
        var borrowed=found.Value with{Used=++visualClock};visualTextures[found.Key]=borrowed;return borrowed;
    }
    internal static bool MostRecentlyUsed<TKey,TValue>(IEnumerable<KeyValuePair<TKey,TValue>> candidates,Func<TValue,long>used,out KeyValuePair<TKey,TValue>found)
    {
        found=default;var any=false;long latest=0;
        // The strict greater-than keeps the first of several candidates with equal use times.
        foreach(var pair in candidates){long at=used(pair.Value);if(!any||at>latest){found=pair;latest=at;any=true;}}
        return any;
    }
    /// <summary>
    /// The byte count must drop together with the entry, or eviction would keep seeing the cache as
    /// full.
    /// </summary>
    void ReleaseVisualTexture(FileVisualKey key,VisualTexture image){ReleaseImage?.Invoke(image.Id);visualTextures.Remove(key);visualTextureBytes-=image.Bytes;}
    /// <summary>
    /// Forgets every texture without calling ReleaseImage, for when their ids are already gone or
    /// have been released by the caller.
    /// </summary>
    void VisualImagesLost(){visualTextures.Clear();visualTextureBytes=0;}
    internal int VisualImagesReady=>visualTextures.Count;
    internal long VisualTextureMemory=>visualTextureBytes;
    internal bool VisualImageReady(string path,bool thumbnail)=>visualTextures.Any(pair=>pair.Key.Thumbnail==thumbnail&&pair.Key.Path.Equals(path,StringComparison.OrdinalIgnoreCase)&&pair.Value.Id!=0);
    void DisposeVisualAssets()
    {
        // Cancels pending visual requests before the images are released and the token source is
        // disposed.
        visualLifetime.Cancel();foreach(var image in visualTextures.Values)ReleaseImage?.Invoke(image.Id);VisualImagesLost();visualLifetime.Dispose();
        previewCancel?.Cancel();previewCancel?.Dispose();DropPreviewImage();
    }
    public bool WindowsIntegrationOpen{get;private set;}
    public void ShowWindowsIntegration()=>windowsIntegrationRequested=true;
    void ReadWindowsIntegration()
    {
        // Status reads are skipped while another read or change is running, and happen at most
        // once every two seconds.
        if(WindowsIntegration==null||windowsIntegrationBusy||DateTime.UtcNow-windowsIntegrationReadUtc<TimeSpan.FromSeconds(2))return;
        windowsIntegrationReadUtc=DateTime.UtcNow;windowsIntegrationBusy=true;
        Run(async()=>{try{windowsIntegrationStatus=await Task.Run(WindowsIntegration.ReadStatus);}finally{windowsIntegrationBusy=false;}});
    }
    void ChangeWindowsIntegration(Func<WindowsIntegrationResult> change)
    {
        // The old message is cleared first, so only the outcome of this change is shown.
        windowsIntegrationBusy=true;windowsIntegrationMessage="";
        // After the change, the status is read again so the highlighted mode matches what Windows
        // now holds.
        Run(async()=>{try{var result=await Task.Run(change);windowsIntegrationMessage=result.Message;var status=await Task.Run(WindowsIntegration!.ReadStatus);windowsIntegrationStatus=status;session.ReportMessage("Windows integration: "+result.Message);}
            finally{windowsIntegrationBusy=false;windowsIntegrationReadUtc=DateTime.UtcNow;}});
    }
    void DrawWindowsIntegration()
    {
        // WindowsIntegrationOpen stays true only for frames in which the modal actually draws. A
        // new request sets the read time to MinValue so the status is read at once.
        WindowsIntegrationOpen=false;if(windowsIntegrationRequested){windowsIntegrationRequested=false;windowsIntegrationReadUtc=DateTime.MinValue;windowsIntegrationMessage="";ImGui.OpenPopup("Windows integration###brarivo.windows-integration");}
        ImGui.SetNextWindowSize(new Vector2(MathF.Max(1,MathF.Min(viewport.X-S(32),S(610))),0),ImGuiCond.Always);
        ImGui.SetNextWindowPos(viewport/2,ImGuiCond.Always,new Vector2(.5f,.5f));
        bool open=true;if(!ImGui.BeginPopupModal("Windows integration###brarivo.windows-integration",ref open,ImGuiWindowFlags.AlwaysAutoResize|ImGuiWindowFlags.NoSavedSettings))return;
        WindowsIntegrationOpen=true;ReadWindowsIntegration();
        float width=MathF.Max(1,MathF.Min(viewport.X-S(56),S(586)));ImGui.PushTextWrapPos(ImGui.GetCursorPosX()+width);
        TextWrapped("Choose how this Windows account opens folders. Starts Off; you can restore the previous choice here.");
        Section("mode");
        // When the state needs attention, -1 highlights no mode. A MenuEnabled that is not false,
        // including a missing value, counts as Menu only.
        int choice=windowsIntegrationStatus.NeedsAttention?-1:windowsIntegrationStatus.DefaultEnabled?2:windowsIntegrationStatus.MenuEnabled!=false?1:0;
        string[] labels=["Off","Menu only","Menu + default"];
        for(int i=0;i<labels.Length;i++)
        {
            if(i>0)ImGui.SameLine();
            // Only Off stays usable when integration is reported unavailable, so it can still be
            // removed.
            ImGui.BeginDisabled(windowsIntegrationBusy||WindowsIntegration==null||(i>0&&!windowsIntegrationStatus.Available));
            // Three buttons share the width, less the two gaps between them.
            if(Button(labels[i],new Vector2(MathF.Max(1,(width-ImGui.GetStyle().ItemSpacing.X*2)/3),0)))
            {if(i==0)ChangeWindowsIntegration(WindowsIntegration!.Remove);else if(i==1)ChangeWindowsIntegration(WindowsIntegration!.SetMenuOnly);else ChangeWindowsIntegration(()=>WindowsIntegration!.SetDefault(true));}
            if(choice==i)ItemRelief(Relief.Sunken);ImGui.EndDisabled();
            Record("windows-integration."+(i==1?"menu":i==0?"off":"default"));
        }
        TextDisabled("Menu only adds Open in BrariVo for folders, drives and folder backgrounds. On Windows 11, use Show more options.");
        TextDisabled("Menu + default also handles ordinary folder opens using Windows' default command. Explicit Open commands and Explorer launches can bypass it.");
        TextDisabled("Turning it off restores defaults BrariVo still owns. A later choice made in another file manager is preserved.");
        Section("state");
        TextColored(windowsIntegrationStatus.NeedsAttention?Palette.Warn:Palette.Body,windowsIntegrationStatus.Message);
        if(windowsIntegrationMessage.Length>0)TextColored(windowsIntegrationMessage=="Done."?Palette.Ok:Palette.Warn,windowsIntegrationMessage);
        TextDisabled("Windows stores these commands and their restoration record in this account's registry. Remove integration, Delete everything and quit, and uninstall clean up commands still owned by this copy.");
        ImGui.Spacing();ImGui.BeginDisabled(windowsIntegrationBusy||WindowsIntegration==null);
        if(Button("Remove Windows integration"))ChangeWindowsIntegration(WindowsIntegration!.Remove);
        ImGui.EndDisabled();Record("windows-integration.remove");ImGui.SameLine();if(Button("Close"))ImGui.CloseCurrentPopup();Record("windows-integration.close");
        if(windowsIntegrationBusy){ImGui.SameLine();TextDisabled("Working…");}
        ImGui.PopTextWrapPos();EndPopup();
    }
    public Func<nint>? OwnerWindow{get;set;}
    void ForgetShellMenus()=>shellMenuEpoch++;
    bool WantsWindowsMenu(string[] paths,string folder)
    {
        var io=ImGui.GetIO();
        // Considers only a right button that is held or has just been released.
        if(!ImGui.IsMouseDown(ImGuiMouseButton.Right)&&!ImGui.IsMouseReleased(ImGuiMouseButton.Right))return false;
        // Requires Shift alone, with Ctrl, Alt, F10 and the Menu key all up, and the view not
        // frozen.
        if(!io.KeyShift||io.KeyCtrl||io.KeyAlt||ImGui.IsKeyDown(ImGuiKey.F10)||ImGui.IsKeyDown(ImGuiKey.Menu)||Frozen)return false;
        if(ShellMenuRules.PathsProblem(paths,folder)!=null)return false;
        // The request is only stored here. UpdateWindowsMenuRequest opens the menu later.
        nativeMenuWanted=(paths,folder);return true;
    }
    void UpdateWindowsMenuRequest()
{
    PopupOpenForExercise=ImGui.IsPopupOpen("",ImGuiPopupFlags.AnyPopup);
    // Waits until the right button is up, so the native menu does not open while the click is
    // still in progress.
    if(nativeMenuWanted is not (var paths,var folder)||ImGui.IsMouseDown(ImGuiMouseButton.Right))return;nativeMenuWanted=null;
    // This path always asks for the extended entries, as a Shift-click would.
    ShowFullWindowsMenu(paths,folder,true);
}
    void DrawWindowsMenu(string[] paths,string folder)
    {
        var problem=ShellMenuRules.PathsProblem(paths,folder);
        bool open=ImGui.BeginMenu("Windows menu",problem==null&&!Frozen);Record("context.windows");
        Tip(problem??"Windows' own menu for this, as Explorer shows it: what other programs add (7-Zip, Git, Visual Studio, antivirus), Send to, Share and more. Shift+right-click opens Windows' full menu straight away.");
        if(!open)return;
        // The key holds the epoch, the folder and every path, so any change of selection or a
        // ForgetShellMenus call starts a new request.
        var menu=Prepare(ref windowsMenu,"items\n"+shellMenuEpoch+"\n"+folder+"\n"+string.Join("\n",paths),()=>
        ShellMenus.MenuAsync(paths,folder),items=>ShellMenuRules.Arrange(items,ShellMenuRules.OwnVerbs,true));
        // Keeps the UI animating so the finished request is picked up on a later frame.
        if(!menu.Ready){TextDisabled("Asking Windows…");Animated=true;}
        else if(menu.Error.Length>0){ImGui.PushTextWrapPos(ImGui.GetFontSize()*24);TextColored(Palette.Warn,menu.Error);ImGui.PopTextWrapPos();}
        else if(menu.Items.Length==0)TextDisabled("Windows adds nothing more here.");
        else
        {
            // Labels the target: the folder name, else the single item's name, else a count such
            // as "3 items".
            string what=folder.Length>0?Paths.Name(folder):paths.Length==1?Paths.Name(paths[0]):$"{paths.Length:N0} items";
            DrawShellItems(menu.View!,menu.Items,"windows","",(item,name)=>RunWindowsCommand(menu.View!,item,name,what));
        }
        Separator();
        if(ImGui.MenuItem("Windows' full menu…","Shift+right-click"))
            ShowFullWindowsMenu(paths,folder,ImGui.GetIO().KeyShift);
        Record("context.windows.full");
        Tip("The menu as Windows draws it, at the pointer: every entry with its icon, Windows' own copies of BrariVo's commands too. Hold Shift for Windows' extended entries.");
        // Counts entries the arranged list leaves out that only the full menu shows.
        if(menu.View is {Hidden:>0}view)TextDisabled($"{view.Hidden:N0} more only in the full menu");
        EndMenu();
    }
    /// <summary>
    /// Polled every frame. A changed key releases the previous view and starts a new request, and a
    /// finished request fills View and the arranged Items or Error once.
    /// </summary>
    PreparedShellMenu Prepare(ref PreparedShellMenu? slot,string key,Func<Task<ShellMenuView>> start,Func<ShellMenuItem[],ShellMenuItem[]> arrange)
    {
        var menu=slot;
        if(menu==null||menu.Key!=key)
        {
            if(slot?.View is{}old)ShellMenus.Release(old);
            menu=slot=new(){Key=key,Request=start()};
        }
        if(!menu.Ready&&menu.Request.IsCompleted)
        {
            if(menu.Request.IsCompletedSuccessfully){menu.View=menu.Request.Result;menu.Items=arrange(menu.View.Items);}
            else menu.Error=Problem(menu.Request.Exception);
        }
        return menu;
    }
    // The part a person can act on, not Windows' ToString type name.
    static string Problem(Exception? error)
    {
        while(error is AggregateException wrapped&&wrapped.InnerException!=null)error=wrapped.InnerException;
        // A null error, as on a task that failed without an exception, gives a fixed fallback
        // text.
        return error?.Message??"Windows did not answer.";
    }
    /// <summary>
    /// Draws the items recursively. path builds a trail such as "Send to &gt; Desktop", which is
    /// passed to run as the command name.
    /// </summary>
    void DrawShellItems(ShellMenuView view,ShellMenuItem[] items,string record,string path,Action<ShellMenuItem,string> run)
    {
        for(int i=0;i<items.Length;i++)
        {
            // The index ID keeps identical labels at one level apart for ImGui.
            var item=items[i];ImGui.PushID(i);
            string full=path.Length==0?item.Text:path+" > "+item.Text;
            // "##" points an ImGui label at everything after it, which would
            // split a filename containing it; the separator is whitespace.
            string label=item.Text.Replace("##","# #",StringComparison.Ordinal);
            // Separator items draw a line only and never run a command.
            if(item.Separator){Separator();ImGui.PopID();continue;}
            if(item.Children is{} children)
            {
                bool open=ImGui.BeginMenu(label,!item.Disabled);Record(record+"."+item.Text);
                if(open){DrawShellItems(view,children,record+"."+item.Text,full,run);EndMenu();}
            }
            else
            {
                if(ImGui.MenuItem(label,"",item.Checked,!item.Disabled))run(item,full);
                // Record names use the raw item text, not the label with "##" escaped.
                Record(record+"."+item.Text);
            }
            ImGui.PopID();
        }
    }
    void RunWindowsCommand(ShellMenuView view,ShellMenuItem item,string name,string what)
    {
        var io=ImGui.GetIO();
        // Passes the pointer position, the Shift and Ctrl states and the owner window, or zero if
        // none is set.
        ShellMenus.InvokeAsync(view,item.Id,ShellMenuClient.Cursor(),io.KeyShift,io.KeyCtrl,OwnerWindow?.Invoke()??0)
        .ContinueWith(t=>session.ReportMessage(t.IsCompletedSuccessfully?"Windows menu: "+name+" · "+what:Problem(t.Exception)),TaskScheduler.Default);
    }
    void ShowFullWindowsMenu(string[] paths,string folder,bool extended)
    {
        string what=folder.Length>0?Paths.Name(folder):paths.Length==1?Paths.Name(paths[0]):$"{paths.Length:N0} items";
        // The task is kept so tests can await the popup through FullWindowsMenuForExercise.
        fullWindowsMenu=ShellMenus.PopupAsync(paths,folder,extended,ShellMenuClient.Cursor(),OwnerWindow?.Invoke()??0);
        fullWindowsMenu.ContinueWith(t=>
        {if(!t.IsCompletedSuccessfully){session.ReportMessage(Problem(t.Exception));return;}
            // A message is reported only when the popup returns a command name.
            if(t.Result is{} name)session.ReportMessage("Windows menu: "+name+" · "+what);},TaskScheduler.Default);
    }
    internal (bool Ready,string Error,(string Text,string Verb)[] Commands)
        WindowsMenuForExercise=>Describe(windowsMenu);
    internal (bool Ready,string Error,(string Text,string Verb)[] Commands)
        NewMenuForExercise=>Describe(newMenu);
    internal Task<string?>? FullWindowsMenuForExercise=>fullWindowsMenu;
    internal bool PopupOpenForExercise{get;private set;}
    /// <summary>
    /// Gives nothing until the menu is ready. After that it flattens the arranged items into text
    /// and verb pairs.
    /// </summary>
    static (bool Ready,string Error,(string Text,string Verb)[] Commands)
        Describe(PreparedShellMenu? menu)=>menu is({Ready:true}ready)
        ?(true,ready.Error,ShellMenuRules.Commands(ready.Items,"").Select(c=>(c.Item1,c.Item2.Verb!)).ToArray())
        :(false,"",[]);
    /// <summary>
    /// Shared across instances under a lock. Returns the latest catalog read, or null while the
    /// first read is pending or if it failed.
    /// </summary>
    static ShellNewEntry[]? ShellNewCatalog()
    {
        lock(shellNewGate)
        {
            // Starts a new read when there is none yet, or when the last one finished more than a
            // minute ago.
            if(shellNewCatalog==null||(shellNewCatalog.IsCompleted&&DateTime.UtcNow-shellNewCatalogUtc>TimeSpan.FromMinutes(1)))
            {var previous=shellNewCatalog;shellNewCatalogUtc=DateTime.UtcNow;shellNewCatalog=Task.Run(()=>{try{return ShellNew.Read(new ShellNew.WindowsRegistry());}
                catch(Exception error) when(error is System.IO.IOException or UnauthorizedAccessException or System.Security.SecurityException){return previous!=null&&previous.IsCompletedSuccessfully?previous.Result:[ShellNew.Folder];}});
                // While a refresh runs, the previous successful catalog is returned, so callers
                // are not left without entries.
                if(previous!=null&&previous.IsCompletedSuccessfully)return previous.Result;}
            return shellNewCatalog.IsCompletedSuccessfully?shellNewCatalog.Result:null;
        }
    }
}
