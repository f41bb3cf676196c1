/*
 * Adds and removes an "Open in BrariVo" verb under the current user's Software\Classes keys for
 * folders, drives and folder backgrounds, and can make it the default verb for folders and drives.
 * A journal key holds an identity (schema, executable path, random 32-character id) that marks
 * which copy owns the entries. Before a default is replaced, its previous value is backed up under
 * Previous so removal can put it back. Public operations run through Change, which takes a
 * per-user mutex, runs the action, flushes and notifies the shell. Registry state is checked
 * against expected values, and a mismatch stops with an IOException instead of overwriting another
 * program's entries.
 */
using Microsoft.Win32;

namespace BrariVo;
/// <summary>
/// Available is false when an unavailability message exists or reading failed; NeedsAttention flags
/// partial or foreign changes that Remove should finish.
/// </summary>
public sealed record WindowsIntegrationStatus(bool Available,bool MenuEnabled,bool DefaultEnabled,bool NeedsAttention,string Message);
public sealed class WindowsIntegration
{
    /// <summary>
    /// Verb is both the menu subkey name and the value written as a class's default verb; the
    /// marker must match a whole line of the cleanup script exactly.
    /// </summary>
    internal const string Journal=@"Software\BrariVo\ShellIntegration",Verb="BrariVo.OpenFolder",CleanupProtocolMarker="# BrariVo Windows integration cleanup protocol: 1",UninstallKey=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{6E1C2A8D-5B7F-4C3E-9A41-2F8D0B7C9E15}_is1";
    /// <summary>The layout of the journal this version writes and recognises as its own.</summary>
    internal const string SchemaVersion="1";
    /// <summary>
    /// Only Classes receive default-verb handling; Directory\Background gets the menu entry alone.
    /// </summary>
    internal static readonly string[] Classes={"Directory","Drive"},MenuClasses={"Directory","Drive","Directory\\Background"};
    private readonly IIntegrationRegistry registry;private readonly string executable,unavailable;private readonly Action notify;private readonly Func<IDisposable> acquire;private readonly bool allowRemoval;
    /// <summary>
    /// The executable is stored as a full path because ownership checks compare it with registry
    /// data through SamePath. Without notify and acquire, shell notification and locking become
    /// no-ops. allowRemoval false makes Remove and SetDefault refuse.
    /// </summary>
    internal WindowsIntegration(IIntegrationRegistry registry,string executable,string unavailable="",Action? notify=null,Func<IDisposable>? acquire=null,bool allowRemoval=true){this.registry=registry;this.executable=Path.GetFullPath(executable);this.unavailable=unavailable;this.notify=notify??(() => {});this.acquire=acquire??(() => new NoLock());this.allowRemoval=allowRemoval;}
    /// <summary>
    /// Removal is disallowed when the copy is isolated, in a development layout, or uses a runtime
    /// folder other than the one beside the executable; the last case also yields an unavailability
    /// message from InstalledProblem.
    /// </summary>
    public static WindowsIntegration ForCurrent(string runtime,bool isolated=false)
    {var store=new IntegrationRegistry();var exe=Environment.ProcessPath??Path.Combine(AppContext.BaseDirectory,"BrariVo.exe");var isolated2=isolated||Environment.GetEnvironmentVariable("BRARIVO_ISOLATED_APP")=="1"||Program.DevelopmentLayout||!SamePath(runtime,Path.Combine(Path.GetDirectoryName(exe)!,"runtime"));var why=InstalledProblem(store,exe,runtime,isolated||Environment.GetEnvironmentVariable("BRARIVO_ISOLATED_APP")=="1",CleanupBridgeSupported(exe),Program.DevelopmentLayout);return new WindowsIntegration(store,exe,why,NotifyShell,Acquire,!isolated2);}
    /// <summary>
    /// Returns an empty string when integration is usable, otherwise the first failed check:
    /// isolated or development copy, runtime folder not beside the executable, uninstall
    /// InstallLocation absent or different from the executable's folder, then the cleanup bridge.
    /// </summary>
    internal static string InstalledProblem(IIntegrationRegistry store,string executable,string runtime,bool isolated=false,bool cleanupBridge=true,bool development=false)
    {if(isolated||development)return "Windows integration is unavailable in an isolated or development copy.";var folder=Path.GetDirectoryName(Path.GetFullPath(executable))!;if(!SamePath(runtime,Path.Combine(folder,"runtime")))return "Windows integration requires this installation's ordinary data folder.";var root=store.Read(UninstallKey,"InstallLocation").Data as string;if(root==null||!SamePath(root,folder))return "Install BrariVo to enable Windows integration. Portable copies can still open folders from the command line.";return cleanupBridge?"":"This installation's Windows cleanup bridge is missing or out of date. Reinstall the current BrariVo version before enabling integration.";}
    /// <summary>
    /// The bridge counts only if StopResident.ps1 beside the executable is at most 64 KiB and one
    /// of its first 12 lines equals the marker; a missing or unreadable file reports false.
    /// </summary>
    private static bool CleanupBridgeSupported(string executable){try{var bridge=Path.Combine(Path.GetDirectoryName(executable)!,"StopResident.ps1");return new FileInfo(bridge).Length<=65536&&File.ReadLines(bridge).Take(12).Any(line=>line==CleanupProtocolMarker);}catch(Exception e)when(e is IOException or UnauthorizedAccessException){return false;}}
    internal static string Shell(string type)=>$@"Software\Classes\{type}\shell";internal static string Menu(string type)=>Shell(type)+@"\BrariVo.OpenFolder";internal static string Backup(string type)=>$@"Software\BrariVo\ShellIntegration\Previous\{type}";
    /// <summary>
    /// Case and trailing backslashes are ignored, so C:\App\ equals c:\app; paths that cannot be
    /// resolved compare unequal.
    /// </summary>
    private static bool SamePath(string a,string b){try{return Path.GetFullPath(a).TrimEnd('\\').Equals(Path.GetFullPath(b).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase);}catch(Exception e)when(e is ArgumentException or NotSupportedException){return false;}}
    /// <summary>
    /// Owner and OwnerId are read only when the Identity multi-string has exactly three entries.
    /// </summary>
    private string[]? Identity=>registry.Read(Journal,"Identity").Data as string[];private string? Owner=>Identity is {Length:3}raw?raw[1] : null;private string? OwnerId=>Identity is {Length:3}raw?raw[2] : null;
    /// <summary>
    /// The id must be 32 characters, the length of Guid.ToString("N") as written by EnsureMenu.
    /// </summary>
    private bool OurJournal=>Identity is {Length:3}raw&&raw[0]==SchemaVersion&&SamePath(raw[1],executable)&&raw[2].Length==32;
    /// <summary>
    /// A menu key is owned only when its owner path and id both match the journal this executable
    /// recognises.
    /// </summary>
    private bool Owns(string type)=>OurJournal && registry.Read(Menu(type),"BrariVoOwner").Data is string owner && SamePath(owner,executable) && registry.Read(Menu(type),"BrariVoOwnerId").Data as string==OwnerId;
    private bool DefaultIsOurs(string type)=>string.Equals(registry.Read(Shell(type),"").Data as string,Verb,StringComparison.OrdinalIgnoreCase);
    private Dictionary<string,IntegrationValue> Expected(string type)=>new(){[""]=IntegrationValue.String("Open in BrariVo"),["Icon"]=IntegrationValue.String($"\"{executable}\",0"),["MultiSelectModel"]=IntegrationValue.String("Document"),["BrariVoOwner"]=IntegrationValue.String(executable),["BrariVoOwnerId"]=IntegrationValue.String(OwnerId!)};
    /// <summary>
    /// For a folder this yields "exe" --open-folder "%1\."; the appended \. keeps a drive root such
    /// as C:\ from ending in a backslash right before the closing quote.
    /// </summary>
    private string Command(string type)=>$"\"{executable}\" --open-folder \"{(type.EndsWith("Background",StringComparison.Ordinal)?"%V":"%1")}\\.\"";
    private bool CompleteMenu(string type)=>Owns(type) && Expected(type).All(p=>registry.Read(Menu(type),p.Key).Equals(p.Value)) && registry.Read($@"{Menu(type)}\command","").Equals(IntegrationValue.String(Command(type)));
    /// <summary>
    /// Changed covers a present but incomplete menu, a BrariVo default without a ready backup, and
    /// a ready backup whose default is no longer BrariVo's. DefaultEnabled also requires our
    /// journal. A recoverable error is reported as unavailable, needing attention, with its
    /// message.
    /// </summary>
    public WindowsIntegrationStatus ReadStatus(){try{using var _=acquire();var menu=MenuClasses.Any(t=>registry.Exists(Menu(t)))||registry.Exists(Journal);var complete=OurJournal&&MenuClasses.All(CompleteMenu);var defaults=Classes.Any(DefaultIsOurs);var changed=menu&&(!complete||Classes.Any(t=>DefaultIsOurs(t)&&!BackupReady(t)))||OurJournal&&Classes.Any(t=>BackupReady(t)&&!DefaultIsOurs(t));var msg=unavailable.Length>0?unavailable:changed?"Windows integration changed or is incomplete. Remove it to finish cleanup; other programs' choices are preserved.":defaults?"BrariVo handles ordinary folder and drive opens that use Windows' default verb.":complete?"Open in BrariVo is available in folder, drive and folder-background menus.":"Windows integration is off.";return new(unavailable.Length==0,complete,defaults&&OurJournal,changed,msg);}catch(Exception e)when(Recoverable(e)){return new(false,false,false,true,e.Message);}}
    /// <summary>
    /// Disabling the menu removes everything, defaults included.
    /// </summary>
    public WindowsIntegrationResult SetMenu(bool enabled)=>enabled ? Change(()=>{RequireAvailable();EnsureMenu();}) : Remove();
    public WindowsIntegrationResult SetMenuOnly()=>Change(()=>{RequireAvailable();EnsureMenu();RestoreDefaults();});
    /// <summary>
    /// Only enabling asks Change to roll defaults back on failure.
    /// </summary>
    public WindowsIntegrationResult SetDefault(bool enabled)
    {if(!allowRemoval || (enabled&&unavailable.Length>0))return new(false,unavailable);return Change(()=>{if(!enabled){RestoreDefaults();return;}
            RequireAvailable();EnsureMenu();
            // All backups are captured before any default is written. A ready backup with a
            // foreign default, or our default with no backup, is refused rather than guessed.
            foreach(var type in Classes){var current=registry.Read(Shell(type),"");if(BackupReady(type)){if(!DefaultIsOurs(type))throw new IOException("Another program changed the folder default. Turn BrariVo's default handling off before choosing it again.");}else{if(DefaultIsOurs(type))throw new IOException("The previous folder default is missing. BrariVo will not replace it with a guess.");Capture(type,current);}}
            // Each write is guarded by a recheck that the default still equals the captured value,
            // then verified by reading it back.
            foreach(var type in Classes){if(!OurJournal || !CompleteMenu(type))throw new IOException("The folder command changed while Windows integration was being enabled.");var current=registry.Read(Shell(type),"");if(!DefaultIsOurs(type)&&!current.Equals(Previous(type)))throw new IOException("Another program changed the folder default. Nothing will overwrite its choice.");registry.Write(Shell(type),"",IntegrationValue.String(Verb));if(!DefaultIsOurs(type))throw new IOException("The folder default changed before BrariVo could verify it.");}
        },enabled);
    }
    public WindowsIntegrationResult Remove()
    {if(!allowRemoval)return new(false,unavailable);
        return Change(()=>{
        // Without a journal there is nothing to restore, but menu keys naming this executable are
        // kept because their ownership can no longer be proven.
        if(!registry.Exists(Journal)){if(MenuClasses.Any(t=>registry.Read(Menu(t),"BrariVoOwner").Data is string owner&&SamePath(owner,executable)))throw new IOException("Windows integration's recovery record is missing. Its commands have been kept for repair.");return;}
        // A journal owned by another path is left silently. An empty journal with no menus or
        // BrariVo defaults is pruned; anything else is treated as damaged.
        if(!OurJournal)
        {var owner=Owner;if(owner!=null && !SamePath(owner,executable))return;if(!registry.Read(Journal,"Identity").Exists&&!MenuClasses.Any(t=>registry.Exists(Menu(t)))&&!Classes.Any(DefaultIsOurs)){PruneJournal();return;}throw new IOException("Windows integration's recovery record is incomplete. No folder defaults were guessed.");}
        // Defaults must be restored first, because RestoreDefaults requires each complete menu
        // that RemoveMenu would delete.
        RestoreDefaults();
        foreach(var type in MenuClasses)RemoveMenu(type);
        // Menu removal is persisted before the backups and identity go, and the identity is
        // deleted last so ownership checks hold throughout.
        registry.Flush();
        foreach(var type in Classes)ClearBackup(type);
        registry.DeleteEmptyKey(@"Software\BrariVo\ShellIntegration\Previous");registry.DeleteValue(Journal,"Identity");registry.DeleteEmptyKey(Journal);
    });}
    /// <summary>
    /// The lock is released when the action throws and is taken again for the rollback. The shell
    /// is notified even on failure, ignoring notification errors; exceptions outside Recoverable
    /// propagate.
    /// </summary>
    private WindowsIntegrationResult Change(Action action,bool rollbackDefaults=false){try{using var _=acquire();action();registry.Flush();notify();return new(true,"Done.");}catch(Exception e)when(Recoverable(e)){var message=e.Message;if(rollbackDefaults)try{using var _=acquire();RestoreDefaults();registry.Flush();}catch(Exception re)when(Recoverable(re)){message+=" Cleanup is incomplete: "+re.Message;}
            try{notify();}catch(Exception ne)when(Recoverable(ne)){}
            return new(false,message);}}
    private static bool Recoverable(Exception e)=>e is IOException or UnauthorizedAccessException or System.Security.SecurityException or InvalidOperationException or ArgumentException;
    private void RequireAvailable(){if(unavailable.Length>0)throw new InvalidOperationException(unavailable);}
    /// <summary>
    /// A journal key left without an identity, menus or BrariVo defaults is pruned so a fresh
    /// identity can be written.
    /// </summary>
    private void EnsureMenu()
    {if(registry.Exists(Journal) && !registry.Read(Journal,"Identity").Exists && !MenuClasses.Any(t=>registry.Exists(Menu(t))) && !Classes.Any(DefaultIsOurs))PruneJournal();
        // The identity is flushed before any menu is written, so an interrupted run still leaves a
        // record that claims those menus.
        if(!registry.Exists(Journal)){if(MenuClasses.Any(t=>registry.Exists(Menu(t))))throw new IOException("Another BrariVo registration already uses these commands. Remove that registration first.");registry.Write(Journal,"Identity",new IntegrationValue(true,RegistryValueKind.MultiString,new[]{SchemaVersion,executable,Guid.NewGuid().ToString("N")}));registry.Flush();}
        if(!OurJournal)throw new IOException("Windows integration belongs to another copy or its recovery record is incomplete. Remove or repair it first.");
        // An existing menu key may hold only expected values with matching data, a single command
        // subkey, and nothing else beneath it. The owner values are written before the display
        // values and the command.
        foreach(var type in MenuClasses){var key=Menu(type);var expected=Expected(type);if(registry.Names(key).Any(n=>!expected.TryGetValue(n,out var value)||!registry.Read(key,n).Equals(value))||registry.Children(key).Any(n=>!n.Equals("command",StringComparison.OrdinalIgnoreCase))||registry.Names($@"{key}\command").Any(n=>n!=""||!registry.Read($@"{key}\command",n).Equals(IntegrationValue.String(Command(type))))||registry.Children($@"{key}\command").Length!=0)throw new IOException("A BrariVo folder command was changed by another program. It has been left intact.");foreach(var name in new[]{"BrariVoOwner","BrariVoOwnerId","","Icon","MultiSelectModel"})registry.Write(key,name,expected[name]);registry.Write($@"{key}\command","",IntegrationValue.String(Command(type)));}}
    /// <summary>
    /// Deletes only empty keys, so anything still holding values is kept.
    /// </summary>
    private void PruneJournal(){foreach(var type in Classes)ClearBackup(type);registry.DeleteEmptyKey(@"Software\BrariVo\ShellIntegration\Previous");registry.DeleteEmptyKey(Journal);}
    private bool BackupReady(string type)=>registry.Read(Backup(type),"Ready").Data is int ready&&ready==1;
    /// <summary>
    /// Ready is written last and then flushed, so Ready=1 implies Present, and when present Kind
    /// and Data, were written first.
    /// </summary>
    private void Capture(string type,IntegrationValue before){var key=Backup(type);registry.Write(key,"Present",IntegrationValue.Dword(before.Exists?1:0));if(before.Exists){registry.Write(key,"Kind",IntegrationValue.Dword((int)before.Kind));registry.Write(key,"Data",before);}registry.Write(key,"Ready",IntegrationValue.Dword(1));registry.Flush();}
    /// <summary>
    /// Present must be 0 or 1, Kind must match the stored data's kind, and a backup equal to
    /// BrariVo's own verb is refused; Present=0 restores an absent value.
    /// </summary>
    private IntegrationValue Previous(string type){var key=Backup(type);if(!BackupReady(type)||registry.Read(key,"Present").Data is not int present||present is not 0 and not 1)throw new IOException("The previous folder default is incomplete.");if(present==0)return IntegrationValue.Absent;var data=registry.Read(key,"Data");if(!data.Exists||registry.Read(key,"Kind").Data is not int kind||kind!=(int)data.Kind)throw new IOException("The previous folder default is damaged.");if(string.Equals(data.Data as string,Verb,StringComparison.OrdinalIgnoreCase))throw new IOException("The previous default points back to BrariVo. It cannot be restored safely.");return data;}
    /// <summary>
    /// Foreign journals are left alone; an unrecognised journal without another owner is treated as
    /// incomplete.
    /// </summary>
    private void RestoreDefaults()
    {if(!registry.Exists(Journal))return;if(!OurJournal){if(Owner!=null && !SamePath(Owner,executable))return;throw new IOException("Windows integration's recovery record is incomplete.");}
        // Only a default still set to BrariVo is restored, and only while its menu is complete.
        // The backup is cleared afterwards even when another program had already replaced the
        // default.
        foreach(var type in Classes){if(!OurJournal)throw new IOException("Windows integration ownership changed during cleanup.");if(DefaultIsOurs(type)){if(!CompleteMenu(type))throw new IOException("The active BrariVo folder command changed; its default was left intact for repair.");var previous=Previous(type);if(previous.Exists)registry.Write(Shell(type),"",previous);else registry.DeleteValue(Shell(type),"");if(!registry.Read(Shell(type),"").Equals(previous))throw new IOException("The restored folder default changed before it could be verified.");}registry.Flush();ClearBackup(type);}
    }
    private void ClearBackup(string type){var key=Backup(type);foreach(var name in new[]{"Ready","Present","Kind","Data"})registry.DeleteValue(key,name);registry.DeleteEmptyKey(key);}
    /// <summary>
    /// An unowned key is removed only if every value it holds matches what this executable writes.
    /// Only matching values are deleted, so any extra value keeps the key and triggers the final
    /// error.
    /// </summary>
    private void RemoveMenu(string type)
    {var key=Menu(type);if(!registry.Exists(key))return;var expected=Expected(type);if(!Owns(type)&&registry.Names(key).Any(n=>!expected.TryGetValue(n,out var value)||!registry.Read(key,n).Equals(value)))throw new IOException("The folder command belongs to another owner; it was preserved.");var command=$@"{key}\command";if(registry.Read(command,"").Equals(IntegrationValue.String(Command(type))))registry.DeleteValue(command,"");registry.DeleteEmptyKey(command);foreach(var item in expected)if(registry.Read(key,item.Key).Equals(item.Value))registry.DeleteValue(key,item.Key);registry.DeleteEmptyKey(key);if(registry.Exists(key))throw new IOException("A modified folder command was preserved. Windows integration cleanup is incomplete.");
    }
    /// <summary>
    /// Isolated and development copies report success without touching the registry.
    /// </summary>
    public static bool RemoveCurrent(out string why)
    {if(Environment.GetEnvironmentVariable("BRARIVO_ISOLATED_APP")=="1" || Program.DevelopmentLayout){why="";return true;}var result=new WindowsIntegration(new IntegrationRegistry(),Environment.ProcessPath!,"",NotifyShell,Acquire).Remove();why=result.Success?"":result.Message;return result.Success;}
    /// <summary>
    /// Acts only when the runtime folder is the one beside the application; any other folder
    /// succeeds without changes.
    /// </summary>
    internal static bool RemoveForDataFolder(string runtime,out string why)
    {if(!SamePath(runtime,Path.Combine(AppContext.BaseDirectory,"runtime"))){why="";return true;}return RemoveCurrent(out why);}
    /// <summary>
    /// Exit code 2 means wrong arguments, 1 a failure whose message goes to standard error, and 0
    /// success.
    /// </summary>
    public static int RunRemove(string[] args){if(args.Length!=1||args[0]!="--remove-windows-integration")return 2;var ok=RemoveCurrent(out var why);if(!ok)Console.Error.WriteLine(why);return ok?0:1;}
    /// <summary>
    /// The mutex name is scoped to the user's SID in the Local namespace. The wait lasts 10
    /// seconds, an abandoned mutex counts as acquired, and a timeout throws an IOException that
    /// Change treats as recoverable.
    /// </summary>
    private static IDisposable Acquire(){var sid=System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value??throw new InvalidOperationException("The Windows account is unknown.");var mutex=new Mutex(false,$@"Local\BrariVo.WindowsIntegration.{sid}");bool acquired;try{acquired=mutex.WaitOne(TimeSpan.FromSeconds(10));}catch(AbandonedMutexException){acquired=true;}if(!acquired){mutex.Dispose();throw new IOException("Another Windows integration change is still running.");}return new MutexLease(mutex);}
    private sealed class MutexLease : IDisposable{private Mutex? mutex;public MutexLease(Mutex mutex)=>this.mutex=mutex;public void Dispose(){mutex!.ReleaseMutex();mutex.Dispose();}}private sealed class NoLock : IDisposable{public void Dispose(){}}
    [System.Runtime.InteropServices.DllImport("shell32.dll")]private static extern void SHChangeNotify(uint events,uint flags,nint first,nint second);
    private static void NotifyShell()=>SHChangeNotify(0x08000000,0,0,0);
}
