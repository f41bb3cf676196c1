/*
 * Exercises WindowsIntegration against an in-memory registry that counts every mutation and can
 * throw at a chosen one, checking menu and default registration, before-image journaling, exact
 * restoration, ownership between installations, isolation and installed-copy detection. Run builds
 * fresh seeded stores, drives SetMenu, SetDefault, Remove and ReadStatus, and stops at the first
 * failed check. Fault sweeps first count the mutations of an undisturbed operation, then replay it
 * interrupted at each index and require a later Remove to bring back the seeded state. Native runs
 * one action against the real registry, and only for a dedicated account. Parse splits the
 * registered command line the way the shell does.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;

namespace BrariVo;

public static class WindowsIntegrationTests
{
    /// <summary>
    /// Executable path of the "installed" copy; the competing installation below uses a different
    /// path so ownership can be told apart.
    /// </summary>
    private const string Exe = @"C:\Installed BrariVo\BrariVo.exe";

    public static void Run()
    {
        int checks = 0;
        // Throws on the first false check so Run stops there; checks counts only passed checks and
        // is printed at the end.
        void Assert(bool value, string name)
        {
            if (!value) throw new InvalidOperationException("Windows integration: " + name);
            checks++;
        }
        // The seeded store has a custom Directory shell default and no Drive default, so both
        // "restore a value" and "restore absence" get tested.
        MemoryRegistry store = Seed();
        // The isolated instance further down differs only in its third and last arguments; every
        // other instance uses this pattern.
        WindowsIntegration integration = new(store, Exe, "", null, null, true);
        WindowsIntegrationStatus status = integration.ReadStatus();
        Assert(!status.MenuEnabled, "fresh configuration is off");
        Assert(integration.SetMenu(true).Success && integration.ReadStatus().MenuEnabled, "menu registration is explicit");
        Assert(store.Read(WindowsIntegration.Shell("Directory"), "").Data as string == "XYplorer", "menu alone preserves custom folder default");
        Assert(!store.Exists(@"Software\Classes\Folder") && !store.Exists(@"Software\Classes\CLSID"), "virtual folders and COM registrations stay untouched");
        Assert(integration.SetDefault(true).Success && integration.ReadStatus().DefaultEnabled, "default registration enables both physical classes");
        // Captures the backup written by the first enable so the second enable can be shown not to
        // overwrite it with the now-owned value.
        IntegrationValue? directoryBefore = store.Read(WindowsIntegration.Backup("Directory"), "Data");
        Assert(integration.SetDefault(true).Success && directoryBefore!.Equals(store.Read(WindowsIntegration.Backup("Directory"), "Data")), "repeat enable retains original before-image");
        Assert(integration.SetDefault(false).Success && integration.ReadStatus().MenuEnabled && !integration.ReadStatus().DefaultEnabled, "turning default off retains menu");
        // Drive had no default before, so restoring means removing the value, not writing an empty
        // one.
        Assert(store.Read(WindowsIntegration.Shell("Directory"), "").Data as string == "XYplorer" && !store.Read(WindowsIntegration.Shell("Drive"), "").Exists, "restore exact prior value and inherited absence");
        Assert(integration.Remove().Success && !store.Exists(@"Software\BrariVo\ShellIntegration"), "remove clears owned journal and menu");
        Assert(integration.Remove().Success, "remove is idempotent");

        // Each prior covers one registry kind, plus Absent and an empty string, to check the
        // before-image keeps both kind and data through enable and Remove.
        foreach (IntegrationValue prior in new[] {
            IntegrationValue.Absent,
            IntegrationValue.String(""),
            new IntegrationValue(true, RegistryValueKind.ExpandString, "%prior%"),
            IntegrationValue.Dword(17),
            new IntegrationValue(true, RegistryValueKind.QWord, 12345678901234L),
            new IntegrationValue(true, RegistryValueKind.MultiString, new[] { "one", "two" }),
            new IntegrationValue(true, RegistryValueKind.Binary, new byte[] { 0, 255, 42 })
        })
        {
            MemoryRegistry typed = new();
            // An Absent prior is not written, so that store starts without the Directory key at
            // all.
            if (prior.Exists) typed.Write(WindowsIntegration.Shell("Directory"), "", prior);
            WindowsIntegration typedIntegration = new(typed, Exe, "", null, null, true);
            Assert(typedIntegration.SetDefault(true).Success && typedIntegration.Remove().Success && typed.Read(WindowsIntegration.Shell("Directory"), "").Equals(prior), "typed before-image survives " + prior.Kind);
        }

        store = Seed();
        integration = new(store, Exe, "", null, null, true);
        Assert(integration.SetDefault(true).Success, "takeover fixture enabled");
        // Another manager overwrites the default after enabling; status must flag it and Remove
        // must keep it rather than restore the before-image.
        store.Write(WindowsIntegration.Shell("Directory"), "", IntegrationValue.String("AnotherManager"));
        Assert(integration.ReadStatus().NeedsAttention, "external default change is shown");
        Assert(integration.Remove().Success && store.Read(WindowsIntegration.Shell("Directory"), "").Data as string == "AnotherManager", "removal preserves later manager choice");

        store = Seed();
        integration = new(store, Exe, "", null, null, true);
        Assert(integration.SetDefault(true).Success, "owner fixture enabled");
        // Shares the store but has another executable path, so it must be refused the menu, and
        // its Remove must succeed without touching the owner's registration.
        WindowsIntegration other = new(store, @"D:\Other BrariVo\BrariVo.exe", "", null, null, true);
        Assert(!other.SetMenu(true).Success && other.Remove().Success && integration.ReadStatus().DefaultEnabled, "another installation cannot claim or remove current owner");

        WindowsIntegration isolated = new(store, Exe, "isolated", null, null, false);
        // Operations counts only mutations, not reads, so zero afterwards proves the isolated
        // instance refused every call before writing anything.
        store.ResetCount();
        Assert(!isolated.SetDefault(true).Success && !isolated.SetDefault(false).Success && !isolated.SetMenu(true).Success && !isolated.Remove().Success && store.Operations == 0, "isolated same-path copies cannot enable, disable or roll back ordinary registration");
        // The isolated calls changed nothing, so the default is still enabled; without the Ready
        // marker the journal is incomplete, and Remove must fail and leave the owned default in
        // place.
        store.DeleteValue(WindowsIntegration.Backup("Directory"), "Ready");
        Assert(!integration.Remove().Success && store.Read(WindowsIntegration.Shell("Directory"), "").Data as string == "BrariVo.OpenFolder", "missing rollback record never guesses a previous manager");
        // The undisturbed run fixes how many fault positions the sweep must cover.
        MemoryRegistry counted = Seed();
        WindowsIntegration counter = new(counted, Exe, "", null, null, true);
        counted.ResetCount();
        counter.SetDefault(true);
        int totalOperations = counted.Operations;
        for (int operation = 1; operation <= totalOperations; operation++)
        {
            MemoryRegistry fault = Seed();
            WindowsIntegration failing = new(fault, Exe, "", null, null, true);
            // Sets FaultAt so the n-th mutation throws before it applies; for example, operation 1
            // blocks the very first write. SetDefault's result is not checked here.
            fault.ResetCount(operation);
            failing.SetDefault(true);
            // Operations is at least 1 after any mutation, so FaultAt 0 can never match and turns
            // injection off for the recovery call.
            fault.FaultAt = 0;
            Assert(failing.Remove().Success && PriorRestored(fault), "registration interruption recovers at mutation " + operation);
        }
        MemoryRegistry cleanupCounter = Seed();
        WindowsIntegration all = new(cleanupCounter, Exe, "", null, null, true);
        all.SetDefault(true);
        cleanupCounter.ResetCount();
        all.Remove();
        int cleanupOperations = cleanupCounter.Operations;
        for (int operation = 1; operation <= cleanupOperations; operation++)
        {
            MemoryRegistry fault = Seed();
            WindowsIntegration failing = new(fault, Exe, "", null, null, true);
            failing.SetDefault(true);
            // Resetting after SetDefault makes the fault index count only the mutations of the
            // first Remove.
            fault.ResetCount(operation);
            failing.Remove();
            fault.FaultAt = 0;
            Assert(failing.Remove().Success && PriorRestored(fault), "cleanup interruption retries at mutation " + operation);
        }

        MemoryRegistry repair = Seed();
        WindowsIntegration repairing = new(repair, Exe, "", null, null, true);
        repairing.SetDefault(true);
        // Throws for any mutation of the Directory shell key after Before has counted it, so
        // restoring that default keeps failing.
        repair.BeforeMutation = (key, _) => { if (key == WindowsIntegration.Shell("Directory")) throw new UnauthorizedAccessException("fixture denied"); };
        Assert(!repairing.Remove().Success && repair.Exists(@"Software\BrariVo\ShellIntegration") && repair.Exists(WindowsIntegration.Menu("Directory")), "failed cleanup retains recovery data and active command");
        repair.BeforeMutation = null;
        Assert(repairing.Remove().Success && PriorRestored(repair), "cleanup succeeds when access returns");

        MemoryRegistry changed = Seed();
        WindowsIntegration conflict = new(changed, Exe, "", null, null, true);
        bool raced = false;
        // Fires once, right after the Drive backup's Ready marker is written, and replaces the
        // Directory default between capture and write; the flag stops later Ready writes, such as
        // during Remove, from firing it again.
        void ChangeDefaultMidway(string key, string name)
        {
            if (!raced && key == WindowsIntegration.Backup("Drive") && name == "Ready") { raced = true; changed.Write(WindowsIntegration.Shell("Directory"), "", IntegrationValue.String("RaceManager")); }
        }
        changed.AfterMutation = ChangeDefaultMidway;
        // SetDefault must notice the change, fail and keep the value written during the race.
        Assert(!conflict.SetDefault(true).Success && changed.Read(WindowsIntegration.Shell("Directory"), "").Data as string == "RaceManager", "changed default between capture and write is preserved");
        Assert(conflict.Remove().Success, "registration conflict cleans up owned commands");

        MemoryRegistry ownerRace = Seed();
        WindowsIntegration conflictedOwner = new(ownerRace, Exe, "", null, null, true);
        bool ownerChanged = false;
        void ChangeOwnerMidway(string key, string name)
        {
            if (!ownerChanged && key == WindowsIntegration.Backup("Drive") && name == "Ready")
            {
                ownerChanged = true;
                // Rewrites the Identity value to name the other executable path, as if another
                // installation took ownership midway.
                ownerRace.Write(@"Software\BrariVo\ShellIntegration", "Identity", new IntegrationValue(true, RegistryValueKind.MultiString, new[] { "1", @"D:\Other BrariVo\BrariVo.exe", new string('A', 32) }));
            }
        }
        ownerRace.AfterMutation = ChangeOwnerMidway;
        Assert(!conflictedOwner.SetDefault(true).Success && ownerRace.Read(WindowsIntegration.Shell("Directory"), "").Data as string == "XYplorer" && !ownerRace.Read(WindowsIntegration.Shell("Drive"), "").Exists, "ownership change during registration cannot claim either default");
        // The journal key stays because it now belongs to the replacement owner, even though the
        // older owner's Remove succeeds.
        Assert(conflictedOwner.Remove().Success && ownerRace.Exists(@"Software\BrariVo\ShellIntegration"), "older owner preserves replacement owner's journal");

        MemoryRegistry portable = new();
        // An uninstall entry whose InstallLocation is the executable's folder makes the copy count
        // as installed; InstalledProblem returns an empty string when registration is allowed.
        portable.Write(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{6E1C2A8D-5B7F-4C3E-9A41-2F8D0B7C9E15}_is1", "InstallLocation", IntegrationValue.String(@"C:\Installed BrariVo"));
        Assert(WindowsIntegration.InstalledProblem(portable, Exe, @"C:\Installed BrariVo\runtime") == "", "installed ordinary runtime can register");
        // A runtime outside the install folder, or a true fourth argument, each yields a problem
        // message.
        Assert(WindowsIntegration.InstalledProblem(portable, Exe, @"C:\OtherRuntime") != "" && WindowsIntegration.InstalledProblem(portable, Exe, @"C:\Installed BrariVo\runtime", true) != "", "custom runtimes and isolation cannot register");
        Assert(WindowsIntegration.InstalledProblem(new MemoryRegistry(), Exe, @"C:\Installed BrariVo\runtime") != "", "portable copy cannot register");
        // A false fifth argument yields a problem even with a matching install entry and runtime.
        Assert(WindowsIntegration.InstalledProblem(portable, Exe, @"C:\Installed BrariVo\runtime", false, false) != "", "partial install without compatible cleanup bridge cannot register");

        MemoryRegistry paths = Seed();
        new WindowsIntegration(paths, Exe, "", null, null, true).SetMenu(true);
        // Covers a drive root, spaces, percent and ampersand, non-ASCII letters, and UNC share
        // roots and folders.
        foreach (string path in new[] { @"C:\", @"C:\space name\", @"C:\100% & folder", @"C:\ąžuolas", @"\\server\share\", @"\\server\share\folder" })
        {
            // Substitutes %1 in the registered command, then expects three arguments: executable,
            // --open-folder and the path. Full paths are compared with trailing backslashes
            // trimmed, so C:\ and a share root compare equal to their inputs.
            string line = ((string?)paths.Read(WindowsIntegration.Menu("Directory") + @"\command", "").Data)!.Replace("%1", path, StringComparison.Ordinal);
            string[] parsed = Parse(line);
            Assert(parsed.Length == 3 && parsed[1] == "--open-folder" && Path.GetFullPath(parsed[2]).TrimEnd('\\') == Path.GetFullPath(path).TrimEnd('\\'), "Windows command parsing preserves " + path);
        }

        Console.WriteLine("Windows integration: " + checks + " checks passed (in-memory registry).");
    }

    /// <summary>
    /// True only when the seeded Directory default is back, Drive has no default, the journal key
    /// is gone and no menu key is left for any class in MenuClasses.
    /// </summary>
    private static bool PriorRestored(MemoryRegistry store) => store.Read(WindowsIntegration.Shell("Directory"), "").Data as string == "XYplorer" && !store.Read(WindowsIntegration.Shell("Drive"), "").Exists && !store.Exists(@"Software\BrariVo\ShellIntegration") && WindowsIntegration.MenuClasses.All(t => !store.Exists(WindowsIntegration.Menu(t)));

    /// <summary>
    /// Keys map case-insensitively to value-name dictionaries. Each mutation passes through Before
    /// (count, fault, hook), then applies, then calls AfterMutation; reads do neither.
    /// </summary>
    internal sealed class MemoryRegistry : IIntegrationRegistry
    {
        private readonly Dictionary<string, Dictionary<string, IntegrationValue>> keys = new(StringComparer.OrdinalIgnoreCase);
        internal int Operations;
        internal int FaultAt;
        internal Action<string, string>? BeforeMutation;
        internal Action<string, string>? AfterMutation;
        internal void ResetCount(int faultAt = 0) { Operations = 0; FaultAt = faultAt; }
        /// <summary>
        /// The fault is thrown before the hook and before the change, so an interrupted mutation
        /// never applies.
        /// </summary>
        private void Before(string key, string name) { Operations++; if (Operations == FaultAt) throw new IOException("Injected interruption"); BeforeMutation?.Invoke(key, name); }
        public bool Exists(string key) => keys.ContainsKey(key);
        public IntegrationValue Read(string key, string name) => keys.TryGetValue(key, out var values) && values.TryGetValue(name, out var value) ? Clone(value) : IntegrationValue.Absent;
        /// <summary>
        /// Array data is copied on read and on write, so neither side can change stored values
        /// through a shared array.
        /// </summary>
        private static IntegrationValue Clone(IntegrationValue value) { IntegrationValue copy = value with { }; return copy with { Data = value.Data is byte[] bytes ? (object)bytes.ToArray() : value.Data is string[] text ? (object)text.ToArray() : value.Data }; }
        public string[] Names(string key) => keys.TryGetValue(key, out var values) ? values.Keys.ToArray() : Array.Empty<string>();
        /// <summary>
        /// Returns only the next path segment, for example key A with stored A\B\C gives B.
        /// </summary>
        public string[] Children(string key) => keys.Keys.Where(k => k.StartsWith(key + @"\", StringComparison.OrdinalIgnoreCase)).Select(k => k[(key.Length + 1)..].Split('\\')[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        /// <summary>
        /// Every ancestor key is created, for example A\B\C also adds A and A\B, so Exists and
        /// Children see parents that were never written directly.
        /// </summary>
        public void Write(string key, string name, IntegrationValue value) { Before(key, name); string[] parts = key.Split('\\'); for (int i = 1; i <= parts.Length; i++) keys.TryAdd(string.Join('\\', parts.Take(i)), new(StringComparer.OrdinalIgnoreCase)); keys[key][name] = Clone(value); AfterMutation?.Invoke(key, name); }
        public void DeleteValue(string key, string name) { Before(key, name); if (keys.TryGetValue(key, out var values)) values.Remove(name); AfterMutation?.Invoke(key, name); }
        /// <summary>
        /// Counts as a mutation even when the key keeps values or children and so stays.
        /// </summary>
        public void DeleteEmptyKey(string key) { Before(key, "<key>"); if (Names(key).Length == 0 && Children(key).Length == 0) keys.Remove(key); AfterMutation?.Invoke(key, "<key>"); }
        /// <summary>
        /// Flush is counted, so fault sweeps can interrupt at it too.
        /// </summary>
        public void Flush() => Before("<flush>", "");
    }

    private static MemoryRegistry Seed()
    {
        MemoryRegistry store = new();
        store.Write(WindowsIntegration.Shell("Directory"), "", IntegrationValue.String("XYplorer"));
        // Resetting here keeps the seeding write out of later operation counts.
        store.ResetCount();
        return store;
    }

    /// <summary>
    /// Returns 2 for the wrong account or an argument count other than two, 0 when the action in
    /// args[1] succeeds and 1 when it fails. The account check needs the user name prefix, a
    /// non-empty SID and an environment variable equal to that SID.
    /// </summary>
    public static int Native(string[] args)
    {
        string sid = WindowsIdentity.GetCurrent().User?.Value ?? "";
        if (!Environment.UserName.StartsWith("brarivo-it-", StringComparison.OrdinalIgnoreCase) || sid.Length == 0 || Environment.GetEnvironmentVariable("BRARIVO_INTEGRATION_TEST_SID") != sid)
        {
            Console.Error.WriteLine("Native Windows integration checks require the dedicated disposable account and its exact SID.");
            return 2;
        }
        if (args.Length != 2) return 2;
        WindowsIntegration integration = WindowsIntegration.ForCurrent(Path.Combine(AppContext.BaseDirectory, "runtime"));
        WindowsIntegrationResult result = args[1] switch
        {
            "menu" => integration.SetMenu(true),
            "default" => integration.SetDefault(true),
            "default-off" => integration.SetDefault(false),
            "remove" => integration.Remove(),
            "status" => new(true, "Read only."),
            _ => new(false, "Unknown native action.")
        };
        // Prints the result together with the status read after the action, the SID and the schema
        // version as one JSON line.
        Console.WriteLine(JsonSerializer.Serialize(new { result.Success, result.Message, Status = integration.ReadStatus(), Sid = sid, WindowsIntegration.SchemaVersion }));
        return result.Success ? 0 : 1;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr CommandLineToArgvW(string line, out int count);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr memory);
    /// <summary>
    /// CommandLineToArgvW returns one block of count string pointers, read pointer by pointer and
    /// released with LocalFree even if reading throws.
    /// </summary>
    private static string[] Parse(string line)
    {
        IntPtr argv = CommandLineToArgvW(line, out int count);
        if (argv == IntPtr.Zero) throw new InvalidOperationException("Could not parse command line.");
        try { return Enumerable.Range(0, count).Select(i => Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, i * IntPtr.Size))!).ToArray(); }
        finally { LocalFree(argv); }
    }
}
