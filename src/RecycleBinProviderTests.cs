/*
 * Exercises the Recycle Bin provider in two modes. Run drives RecycleBinSource with fake
 * collection delegates and checks four things: enumeration starts only on visible demand, a
 * refresh with unchanged data keeps the revision and the published entries, and hiding or
 * disposing cancels a blocked collection. It also feeds malformed and ordinary filesystem
 * identities to the shell parsers. Native enumerates the real Bin and checks the entries whose
 * original path matches the given one. For each, it revalidates the identity, rejects a nested
 * child identity and converts a filesystem receipt back to its namespace entry. It then writes a
 * JSON summary into the runtime folder.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace BrariVo;

public static class RecycleBinProviderTests
{
    public static void Run(string runtime)
    {
        // Polls for up to eight seconds because the source loads off the test thread; a timeout
        // throws with the step name.
        void Wait(Func<bool> ready, string name)
        {
            if (!SpinWait.SpinUntil(ready, TimeSpan.FromSeconds(8)))
                throw new InvalidOperationException("Recycle Bin provider timed out: " + name);
        }

        // checks counts passed assertions for the final report; calls counts fake collector
        // invocations from worker threads, hence the Interlocked increment and Volatile read
        // below.
        int checks = 0;
        int calls = 0;
        RecycleEntry first = new(new("first-version"), "same.txt", Path.Combine(runtime, "same.txt"),
            DateTime.UtcNow, 12, false);
        // Same original path, different Id and a deletion time one minute later, so the two
        // entries differ only in identity.
        RecycleEntry second = first with { Id = new("second-version"), DeletedUtc = first.DeletedUtc!.Value.AddMinutes(1) };
        void Check(bool value, string name)
        {
            if (!value) throw new InvalidOperationException("Recycle Bin provider: " + name);
            checks++;
        }
        Check(first.Id != second.Id && first.OriginalPath == second.OriginalPath, "duplicate original paths retain separate identities");
        // Fake collector: it stops if the token is already cancelled, counts the call, then
        // returns both fixture entries.
        RecycleSnapshot FirstCollection(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            Interlocked.Increment(ref calls);
            return new([first, second], 0, DateTime.UtcNow);
        }

        using (var source = new RecycleBinSource(FirstCollection))
        {
            Check(source.Snapshot.Entries.Length == 0 && calls == 0, "construction does not enumerate the real or fake Bin");
            source.Show(true);
            Wait(() => source.Snapshot.Entries.Length == 2 && !source.Snapshot.Loading, "initial demand");
            Check(calls == 1, "visible demand performs one prepared enumeration");
            // Revision and the snapshot object are captured before the refresh so the checks below
            // compare against the pre-refresh state.
            long revision = source.Snapshot.Revision;
            var originalSnapshot = source.Snapshot;
            source.Refresh();
            // Waits on calls reaching 2 as well as on Loading, since Loading alone could already
            // be false before the refresh begins.
            Wait(() => Volatile.Read(ref calls) >= 2 && !source.Snapshot.Loading, "refresh");
            Check(source.Snapshot.Revision == revision, "unchanged metadata does not change the data revision");
            Check(originalSnapshot.Entries.SequenceEqual(source.Snapshot.Entries), "published snapshot remains valid through a refresh");
            source.Show(false);
            Wait(() => source.Snapshot.Entries.Length == 0, "release demand");
            // Call count after demand is released; a refresh while hidden must leave it unchanged.
            int expected = calls;
            source.Refresh();
            Check(calls == expected, "refresh does not start enumeration without a visible consumer");
            source.Show(true);
            Wait(() => source.Snapshot.Entries.Length == 2 && !source.Snapshot.Loading, "reopen");
            Check(calls > expected, "reopening gets fresh metadata");
        }

        // The mock is entered and holds at the real cancellation boundary,
        // then observes cancellation.
        using (var entered = new ManualResetEventSlim())
        using (var cancelled = new ManualResetEventSlim())
        {
            // Blocks until the source cancels its token, signalling on entry and again on
            // cancellation so Show(false) can be observed against a collection in progress.
            RecycleSnapshot CancelOnly(CancellationToken token)
            {
                entered.Set();
                token.WaitHandle.WaitOne();
                cancelled.Set();
                token.ThrowIfCancellationRequested();
                return RecycleSnapshot.Empty;
            }

            using var source = new RecycleBinSource(CancelOnly);
            source.Show(true);
            Wait(() => entered.IsSet, "cancel fixture starts");
            source.Show(false);
            Wait(() => cancelled.IsSet, "hiding cancels obsolete enumeration");
            Wait(() => !source.Snapshot.Loading && source.Snapshot.Entries.Length == 0,
                "cancelled generation cannot publish rows");
            Check(true, "cancelled generation discarded");
        }

        Check(!RecycleShell.TryPidl(new("not base64"), out _) && !RecycleShell.TryPidl(new(Convert.ToBase64String([0, 0, 0, 0])), out _),
            "malformed or empty namespace identities are refused");
        // Builds a real shell identity for the drive root of the runtime folder, an item outside
        // the Bin.
        nint realRoot = ILCreateFromPathW(Path.GetPathRoot(runtime)!);
        try
        {
            if (realRoot == 0) throw new InvalidOperationException("The native identity fixture could not be created.");
            // ILGetSize gives the byte length of the whole identity list including its terminator,
            // so the full list is copied before being base64-encoded like a RecycleItemId.
            byte[] realIdentity = new byte[(int)ILGetSize(realRoot)];
            Marshal.Copy(realRoot, realIdentity, 0, realIdentity.Length);
            Check(RecycleBin.ReadItem(new(Convert.ToBase64String(realIdentity))) is null,
                "an ordinary filesystem identity cannot acquire Recycle Bin commands");
        }
        finally { if (realRoot != 0) Marshal.FreeCoTaskMem(realRoot); }
        Check(RecycleShell.MaximumEntries > 0 && RecycleShell.MaximumMetadataQueries > 0, "listing has fixed entry and metadata bounds");

        using (var disposeStarted = new ManualResetEventSlim())
        using (var disposeCancelled = new ManualResetEventSlim())
        {
            // Same blocking pattern as CancelOnly, used here to show that Dispose cancels the
            // running collection.
            RecycleSnapshot BlockedRefresh(CancellationToken token)
            {
                disposeStarted.Set();
                token.WaitHandle.WaitOne();
                disposeCancelled.Set();
                token.ThrowIfCancellationRequested();
                return RecycleSnapshot.Empty;
            }

            // Not in a using block because the test disposes it explicitly and then uses it again
            // after disposal.
            var source = new RecycleBinSource(BlockedRefresh);
            source.Show(true);
            Wait(() => disposeStarted.IsSet, "dispose fixture starts");
            // Bounds how long Dispose waits for the blocked collector; three seconds or more fails
            // the check.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            source.Dispose();
            Check(disposeCancelled.IsSet && watch.Elapsed < TimeSpan.FromSeconds(3),
                "disposing cancels collection and joins without hanging shutdown");
            // Calls after disposal must not throw; the second Dispose covers repeated disposal.
            source.Show(true);
            source.Refresh();
            source.Dispose();
            Check(true, "late demand and repeated disposal are harmless");
        }

        Console.WriteLine($"Recycle Bin provider: {checks} checks passed.");
    }

    /// <summary>
    /// Uses the real Bin with no cancellation, and an error in the snapshot aborts the run. When
    /// ownedOriginal is null, no entry is checked and only the counts are reported.
    /// </summary>
    public static void Native(string runtime, string? ownedOriginal = null)
    {
        RecycleSnapshot snapshot = RecycleShell.Enumerate(CancellationToken.None);
        if (snapshot.Error is not null) throw new InvalidOperationException(snapshot.Error);

        // Original paths are matched case-insensitively. Several entries may share one path, and
        // each of them is checked.
        RecycleEntry[] owned = ownedOriginal is null ? [] :
            snapshot.Entries.Where(entry => entry.OriginalPath.Equals(ownedOriginal, StringComparison.OrdinalIgnoreCase))
                .ToArray();
        if (ownedOriginal is not null && owned.Length == 0) throw new InvalidOperationException("The owned recycled fixture was not enumerated.");

        foreach (RecycleEntry entry in owned)
        {
            RecycleEntry? read = RecycleBin.ReadItem(entry.Id);
            if (read is null || read.Id != entry.Id || read.OriginalPath != entry.OriginalPath)
                throw new InvalidOperationException("The exact recycled identity did not revalidate.");

            // Drops the two-byte terminator and adds two bytes, leaving four zero bytes. Writing 2
            // into the first of them makes a minimal two-byte child item followed by a fresh
            // terminator, so the identity names something one level below the entry.
            byte[] identity = Convert.FromBase64String(entry.Id.Value);
            byte[] nested = new byte[identity.Length + 2];
            identity.AsSpan(0, identity.Length - 2).CopyTo(nested);
            nested[^4] = 2;
            // Any pointer returned is freed before acceptance is tested, so the throw below does
            // not leak it.
            bool acceptedNested = RecycleShell.TryPidl(new(Convert.ToBase64String(nested)), out nint parsedNested);
            if (parsedNested != 0) Marshal.FreeCoTaskMem(parsedNested);
            if (acceptedNested) throw new InvalidOperationException("A nested deleted-folder child acquired top-level recovery actions.");

            // Bin commands reject the filesystem identity of the same item
            // until it has been converted to its namespace entry.
            ShellCom.IShellItem namespaceItem = ShellCom.FromId(entry.Id.Value);
            try
            {
                // SIGDN_FILESYSPATH
                ShellCom.IShellItem filesystemItem = ShellCom.FromPath(ShellCom.Name(namespaceItem, 0x80058000u));
                try
                {
                    // The filesystem item's identity must fail ReadItem but resolve through
                    // FromReceiptId to the enumerated entry's Id and original path.
                    var filesystemId = new RecycleItemId(ShellCom.Id(filesystemItem));
                    if (RecycleBin.ReadItem(filesystemId) is not null)
                        throw new InvalidOperationException("A filesystem receipt acquired Bin actions before namespace conversion.");
                    RecycleEntry? converted = RecycleBin.FromReceiptId(filesystemId);
                    if (converted?.Id != entry.Id || converted.OriginalPath != entry.OriginalPath)
                        throw new InvalidOperationException("An exact recycle receipt did not resolve to its namespace entry.");
                }
                finally { ShellCom.Release(filesystemItem); }
            }
            finally { ShellCom.Release(namespaceItem); }
        }

        // IdSize records only the base64 length of each identity, not the identity itself.
        var result = new
        {
            Native = true,
            MetadataEntries = snapshot.Entries.Length,
            snapshot.Partial,
            OwnedMatches = owned.Length,
            Checked = owned.Length,
            Entries = owned.Select(entry => new
            {
                entry.Name, entry.OriginalPath, entry.DeletedUtc, entry.Bytes,
                entry.Directory, IdSize = entry.Id.Value.Length
            }).ToArray()
        };
        // CreateDirectory has no effect when the folder already exists, so the result file can
        // also be written on a first run.
        Directory.CreateDirectory(runtime);
        File.WriteAllText(Path.Combine(runtime, "recycle-provider-result.json"), JsonSerializer.Serialize(result));
        Console.WriteLine($"Recycle Bin native provider: {snapshot.Entries.Length} metadata entries, {owned.Length} owned matches; exact identity checks passed.");
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint ILCreateFromPathW(string path);

    [DllImport("shell32.dll", EntryPoint = "ILGetSize")]
    private static extern uint ILGetSize(nint pidl);
}
