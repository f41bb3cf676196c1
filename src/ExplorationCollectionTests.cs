/*
 * Runs an end-to-end check of lazy folder exploration in DiskSource against a real directory tree
 * built under the runtime folder. RunAsync builds the tree once, then drives four DiskSource
 * instances in turn: a main run covering expansion, caps, restart, invalidation, links,
 * replacement and moves; a run that restores cached exploration; a filtered run started with a
 * closure cause; and a run under a tight configured budget. Every assertion goes through the local
 * Check, which throws on the first failure and counts passes. Every wait goes through WaitFor,
 * which polls until a condition holds or times out. The blocks share the same tree on disk, so
 * later blocks see files that earlier ones created, moved or deleted.
 */
using System.Diagnostics;

namespace BrariVo;

public static class ExplorationCollectionTests {
    /// <summary>
    /// The paths are only computed here; nothing is created until the first block. The outside
    /// folder is never created by this method and serves only as the target of the symbolic link.
    /// </summary>
    public static async Task RunAsync( string runtime ) {
        var root = Path.Combine( runtime, "exploration-collection" );
        var outside = Path.Combine( runtime, "exploration-collection-outside" );
        var branch = Path.Combine( root, "branch" );
        var deep = Path.Combine( branch, "deep" );
        var empty = Path.Combine( root, "empty" );
        var large = Path.Combine( root, "large" );
        // The checks counter is captured by the Check closure and reported at the end, so it
        // counts only assertions that passed.
        var checks = 0;
        // This one scope object is passed to every Start call except the cache restore, which uses
        // its own scope.
        var scope = new DiskScanScope( "Exploration test", true );

        // Throws on the first false condition, which ends the whole run, so a passing count always
        // means every earlier check held.
        void Check( bool condition, string detail ) {
            if ( !condition ) throw new InvalidOperationException( "Exploration collection: " + detail );
            checks++;
        }

        {
            var depthLeaf = Path.Combine( deep, "terminal" );
            var budgetRoot = Path.Combine( root, "budget" );
            var folderRoot = Path.Combine( root, "folders" );
            Directory.CreateDirectory( depthLeaf );
            File.WriteAllText( Path.Combine( branch, "branch.txt" ), "x" );
            File.WriteAllText( Path.Combine( deep, "deep.txt" ), "GENERATION-ONE" );
            // The folder counts come from DiskSource limits: budgetRoot gets four more than half
            // the supplemental discovery limit, and folderRoot gets 24 more than the expensive
            // unit limit. Expanding them later only has to reach Live within the timeout, which
            // shows the work stays bounded.
            foreach ( var folder in Enumerable.Range( 0, DiskSource.SupplementalDiscoveryLimit / 2 + 4 ).Select( i => Path.Combine( budgetRoot, $"folder-{i:D2}" ) ) )
                Directory.CreateDirectory( folder );
            var folders = Enumerable.Range( 0, DiskSource.ExpensiveUnitLimit + 24 ).Select( i => Path.Combine( folderRoot, $"folder-{i:D3}" ) ).ToList();
            for ( var i = 0; i < folders.Count; i++ ) Directory.CreateDirectory( folders[ i ] );
            // Creates 24 more files than the 256 entries exploration lists of one folder, so
            // expanding the large folder must stop at that cap and leave it Partial.
            Directory.CreateDirectory( large );
            foreach ( var file in Enumerable.Range( 0, 256 + 24 ).Select( i => Path.Combine( large, $"file-{i:D3}.txt" ) ) )
                File.WriteAllText( file, "x" );
            var source = new DiskSource();
            try {
                // The first start must reach Live before any snapshot is read, or the frontier
                // checks could see a half-built state.
                source.Start( "BrariVo.Exploration.Plan", new[] { root }, scope );
                await WaitFor( () => source.Status.Phase == "Live", "initial scan" );
                // The second argument caps the entries returned, as the budget block shows with 2
                // giving Truncated. 100000 is far above this tree's size, so every check here sees
                // every entry.
                var snapshot = source.Snapshot( null, 100000 );
                Check( snapshot.Entries.Any( entry => entry.Path == root || entry.Parent == root ), "the root is not visible" );
                // Before any expansion, no directory other than the root may appear, so nested
                // folders are known only through the exploration frontier.
                Check( !snapshot.Entries.Any( entry => entry.IsDirectory && entry.Path != root ), "a child folder is precomputed before exploration" );
                Check( snapshot.Exploration?.Any( folder => folder.State == ExplorationLoadState.Unexplored ) ?? false, "the run has no exploration frontier" );
                Check( !source.RecentActivities( 120 ).Any( activity => activity.Kind == ActivityKind.Gap ), "the initial scan recorded a history gap" );
                await source.ExpandAsync( root );
                await WaitFor( () => source.Status.Phase == "Live", "direct expansion" );
                snapshot = source.Snapshot( null, 100000 );
                Check( snapshot.Entries.Any( entry => entry.Path == root ), "expansion hid the root" );
                // After expanding the root, its direct children must be present but flagged
                // unscanned, and nothing under branch or deep may show yet.
                Check( snapshot.Entries.Any( entry => entry.IsUnscanned ), "direct children are not marked unscanned" );
                Check( !snapshot.Entries.Any( entry => entry.Path == deep ), "direct expansion precomputed a nested folder" );
                Check( !snapshot.Entries.Any( entry => entry.Path == Path.Combine( deep, "deep.txt" ) ), "direct expansion precomputed a nested file" );
                await source.ExpandAsync( budgetRoot );
                await source.ExpandAsync( folderRoot );
                // Expanding the oversized budgetRoot and folderRoot back to back must still settle
                // into Live before the 20 second timeout.
                await WaitFor( () => source.Status.Phase == "Live", "expensive work was not bounded" );
                await source.ExpandAsync( branch );
                // Waiting on both the folder state and the phase avoids reading a snapshot while
                // the source is still applying the expansion.
                await WaitFor( () => StateOf( source, branch ) == ExplorationLoadState.Loaded && source.Status.Phase == "Live", "sibling expansion" );
                snapshot = source.Snapshot( null, 100000 );
                Check( snapshot.Entries.Any( entry => entry.Path == Path.Combine( branch, "branch.txt" ) ), "a completed expansion is missing its file" );
                await source.ExpandAsync( deep );
                await source.ExpandAsync( empty );
                // deep and empty are expanded without waiting in between, so both must reach
                // Loaded independently. An empty folder must load too, not stay pending.
                await WaitFor( () => StateOf( source, empty ) == ExplorationLoadState.Loaded && StateOf( source, deep ) == ExplorationLoadState.Loaded && source.Status.Phase == "Live", "nested expansion" );
                snapshot = source.Snapshot( null, 100000 );
                Check( snapshot.Entries.Any( entry => entry.Path == Path.Combine( deep, "deep.txt" ) ), "nested expansion is missing its file" );
                // depthLeaf is a folder inside deep, so it should appear only once deep itself has
                // been expanded.
                Check( snapshot.Entries.Any( entry => entry.Path == depthLeaf ), "deep terminal target missing" );
                Check( snapshot.Exploration?.Any( folder => folder.State == ExplorationLoadState.Loaded ) ?? false, "a completed expansion is not marked loaded" );
                await source.ExpandAsync( large );
                await WaitFor( () => StateOf( source, large ) == ExplorationLoadState.Partial && source.Status.Phase == "Live", "large cap" );
                snapshot = source.Snapshot( null, 100000 );
                // The number of entries under large at the cap is kept so the later check can show
                // that a new file did not grow the partial listing.
                var collected = snapshot.Entries.Count( entry => entry.Parent == large );
                Check( snapshot.Exploration?.Where( folder => folder.Path == large ).Any( folder => folder.State == ExplorationLoadState.Partial ) ?? false, "the capped folder is not partial" );
                // The await using block disposes the stream before waiting, so the new file is
                // complete on disk when history is polled.
                await using ( var stream = File.Create( Path.Combine( large, "new-after-cap.txt" ) ) ) stream.Write( "x"u8 );
                await WaitFor( () => source.RecentActivities( 120 ).Any( activity => activity.Path == Path.Combine( large, "new-after-cap.txt" ) ), "a later change did not appear in history" );
                // The 900 ms pause lets any follow-up work settle. The check then expects the new
                // file in history but not as an extra entry under the capped folder.
                await Task.Delay( 900 );
                Check( source.Snapshot( null, 100000 ).Entries.Count( entry => entry.Parent == large ) == collected, "materialization touched an unexplored sibling" );
                // The highest entry id before stopping is compared after restart. Ids must not
                // fall below it, so identities survive a stop and start on the same root.
                var highestId = source.Snapshot( null, 100000 ).Entries.Max( entry => entry.Id );
                source.Stop();
                // The test expects Stop to leave the phase as Cancelled rather than as a failure
                // state.
                await WaitFor( () => source.Status.Phase == "Cancelled", "stopping did not preserve shutdown cancellation" );
                source.Start( "BrariVo.Exploration.Resume", new[] { root }, scope );
                await WaitFor( () => source.Status.Phase == "Live", "resume" );
                Check( source.Snapshot( null, 100000 ).Entries.Max( entry => entry.Id ) >= highestId, "resuming lost retained identities" );
                Check( !source.RecentActivities( 120 ).Any( activity => activity.Kind == ActivityKind.Gap ), "resuming recorded a history gap" );
                // Invalidating the root should put its exploration state back to Loading. Only
                // that transition is awaited, not its completion.
                source.InvalidatePathState( root );
                await WaitFor( () => StateOf( source, root ) == ExplorationLoadState.Loading, "a refreshed root was not reloading" );
                {
                    var link = Path.Combine( root, "junction-link" );
                    var arriving = Path.Combine( root, "arriving-target" );
                    var replaced = Path.Combine( root, "replacement" );
                    var disappearing = Path.Combine( root, "disappearing-folder" );
                    var second = Path.Combine( runtime, "exploration-collection-second" );
                    try {
                        // The link points outside the scanned root. It may need elevated rights on
                        // some systems, and the finally block below removes it.
                        Directory.CreateSymbolicLink( link, outside );
                        Directory.CreateDirectory( arriving );
                        File.WriteAllText( Path.Combine( arriving, "child.txt" ), "x" );
                        Directory.CreateDirectory( replaced );
                        File.WriteAllText( Path.Combine( replaced, "child.txt" ), "x" );
                        source.InvalidatePathState( root );
                        await WaitFor( () => source.Snapshot( null, 100000 ).Entries.Any( entry => entry.Path == link ), "link discovery" );
                        await source.ExpandAsync( link );
                        // The test expects expanding a reparse point to end as Unavailable, with
                        // no children gathered through it.
                        await WaitFor( () => StateOf( source, link ) == ExplorationLoadState.Unavailable, "a crossed reparse child became expandable" );
                        snapshot = source.Snapshot( null, 100000 );
                        Check( !snapshot.Entries.Any( entry => entry.Parent == link ), "the background pass crossed the exploration boundary" );
                        Check( snapshot.Exploration?.Any( folder => folder.Path == link ) ?? false, "the crossed link has no exploration state" );
                        await WaitFor( () => source.Snapshot( null, 100000 ).Entries.Any( entry => entry.Path == arriving ), "arriving folder discovery" );
                        // arriving already holds child.txt when discovered, yet its children must
                        // stay absent until it is expanded explicitly.
                        Check( !source.Snapshot( null, 100000 ).Entries.Any( entry => entry.Parent == arriving ), "an unexplored arriving folder was materialized" );
                        await source.ExpandAsync( arriving );
                        await WaitFor( () => StateOf( source, arriving ) == ExplorationLoadState.Loaded, "a folder that arrived later was not discovered" );
                        Check( source.Snapshot( null, 100000 ).Entries.Any( entry => entry.Path == Path.Combine( arriving, "child.txt" ) ), "arriving subtree missing" );
                        await WaitFor( () => source.Snapshot( null, 100000 ).Entries.Any( entry => entry.Path == replaced ), "replacement discovery" );
                        await source.ExpandAsync( replaced );
                        await WaitFor( () => StateOf( source, replaced ) == ExplorationLoadState.Loaded, "replacement folder expansion" );
                        // The loaded folder is deleted and a file is written at the same path.
                        // Invalidating it must turn the entry into a non-directory and drop its
                        // old children.
                        Directory.Delete( replaced, true );
                        File.WriteAllText( replaced, "x" );
                        source.InvalidatePathState( replaced );
                        await WaitFor( () => source.Snapshot( null, 100000 ).Entries.Any( entry => entry.Path == replaced && !entry.IsDirectory ), "folder/file replacement kept the stale folder" );
                        Check( !source.Snapshot( null, 100000 ).Entries.Any( entry => entry.Parent == replaced ), "folder/file replacement kept stale children" );
                        // This folder is created, discovered and then deleted with an
                        // invalidation. No check follows; the later steps only have to run without
                        // error after it.
                        Directory.CreateDirectory( disappearing );
                        source.InvalidatePathState( root );
                        await WaitFor( () => source.Snapshot( null, 100000 ).Entries.Any( entry => entry.Path == disappearing ), "disappearing folder discovery" );
                        Directory.Delete( disappearing );
                        source.InvalidatePathState( disappearing );
                        // If deep is not in the snapshot, oldDeepId stays 0, and the check below
                        // then only asserts that no entry has id 0.
                        long oldDeepId = 0;
                        foreach ( var entry in source.Snapshot( null, 100000 ).Entries )
                            if ( entry.Path == deep ) oldDeepId = entry.Id;
                        Directory.Delete( deep, true );
                        Directory.CreateDirectory( deep );
                        File.WriteAllText( Path.Combine( deep, "deep.txt" ), "GENERATION-TWO" );
                        // Invalidating branch, the parent of deep, should make the source notice
                        // that deep was recreated. After 900 ms the old id must be gone, meaning
                        // the recreated folder got a new identity.
                        source.InvalidatePathState( branch );
                        await Task.Delay( 900 );
                        Check( !source.Snapshot( null, 100000 ).Entries.Any( entry => entry.Id == oldDeepId ), "deep location change did not receive a new identity" );
                        {
                            var linkedFile = Path.Combine( root, "linked-file.txt" );
                            var movedPath = Path.Combine( root, "linked-file-moved.txt" );
                            File.WriteAllText( linkedFile, "one" );
                            source.InvalidatePathState( root );
                            // The 200 ms pause gives the source a chance to record the file before
                            // the move, so the move can be recorded against an existing entry.
                            await Task.Delay( 200 );
                            File.Move( linkedFile, movedPath );
                            source.InvalidatePathState( root );
                            await WaitFor( () => source.RecentActivities( 120 ).Any( activity => activity.Details?.OriginalPath == linkedFile ), "immutable activity move" );
                            // The move must yield exactly one activity carrying the old path as
                            // OriginalPath, and the old path must no longer be in the snapshot.
                            Check( source.RecentActivities( 120 ).Count( activity => activity.Details?.OriginalPath == linkedFile ) == 1, "one resolved move produced more than one row" );
                            Check( !source.Snapshot( null, 100000 ).Entries.Any( entry => entry.Path == linkedFile ), "the moved file kept its old path" );
                        }
                        Directory.CreateDirectory( second );
                        source.Stop();
                        // Restarting the same instance on a different root must replace the old
                        // scope completely: Status.Root must change and every entry must lie under
                        // the new root.
                        source.Start( "BrariVo.Exploration.SecondGeneration", new[] { second }, scope );
                        await WaitFor( () => source.Status.Root == second && source.Status.Phase == "Live", "regeneration" );
                        Check( source.Snapshot( null, 100000 ).Entries.All( entry => Paths.Under( entry.Path, second ) ), "old scope survived regeneration" );
                    }
                    finally {
                        // Only a reparse point is deleted, and Directory.Delete without recursion
                        // removes the link itself, not the folder it targets.
                        if ( Directory.Exists( link ) && ( new DirectoryInfo( link ).Attributes & FileAttributes.ReparsePoint ) != 0 )
                            Directory.Delete( link );
                    }
                }
            }
            finally {
                // Stop then Dispose runs even when a check throws, so a failed run does not leave
                // a live source behind.
                source.Stop();
                source.Dispose();
            }
        }
        {
            var source = new DiskSource();
            try {
                // A fresh instance on the same root starts from a new scan, then restores cached
                // exploration. At least one folder must come back Loaded with a detail mentioning
                // Cached.
                source.Start( "BrariVo.Exploration.Cached", new[] { root }, scope );
                await WaitFor( () => source.Status.Phase == "Live", "cached restoration scan" );
                var cacheScope = new DiskScanScope( "Exploration cache", true );
                await source.RestoreCachedExplorationAsync( cacheScope );
                Check( source.Snapshot( null, 100000 ).Exploration?.Any( folder => folder.State == ExplorationLoadState.Loaded && ( folder.Detail?.Contains( "Cached" ) ?? false ) ) ?? false, "cached exploration is not restored" );
                // Expanding branch and empty after the restore must still reach Loaded, so cached
                // state does not block later expansion.
                foreach ( var folder in new[] { branch, empty } ) {
                    await source.ExpandAsync( folder );
                    await WaitFor( () => StateOf( source, folder ) == ExplorationLoadState.Loaded && source.Status.Phase == "Live", "restored folder expansion" );
                }
                Check( source.Snapshot( null, 100000 ).Exploration?.Any( folder => folder.State == ExplorationLoadState.Loaded ) ?? false, "a restored expansion is not marked loaded" );
            }
            finally {
                source.Stop();
                source.Dispose();
            }
        }
        {
            var source = new DiskSource();
            try {
                // hidden.txt is written into large before the filtered start, so the focused
                // refresh below has content it must not insert.
                File.WriteAllText( Path.Combine( large, "hidden.txt" ), "hidden" );
                var cause = source.BeginClosureCause();
                // Passing the closure cause to Start gives a filtered run, in which neither Status
                // nor Snapshot may expose exploration data.
                source.Start( "BrariVo.Exploration.Filtered", new[] { root }, scope, cause );
                await WaitFor( () => source.Status.Phase == "Live", "filter activation" );
                var status = source.Status;
                var snapshot = source.Snapshot( null, 100000 );
                Check( status.Exploration is null, "filtered status exposes exploration progress" );
                Check( !( snapshot.Exploration?.Any() ?? false ), "filtered view exposes exploration authority" );
                // InvalidatePathState returns a count, and a positive value is taken as the
                // refresh being admitted for the same cause.
                Check( source.InvalidatePathState( large, cause ) > 0, "a focused filtered refresh was not admitted" );
                await Task.Delay( 200 );
                snapshot = source.Snapshot( null, 100000 );
                Check( !snapshot.Entries.Any( entry => entry.Name == "hidden.txt" ), "a focused filtered refresh inserted hidden content" );
            }
            finally {
                source.Stop();
                source.Dispose();
            }
        }
        {
            var source = new DiskSource();
            try {
                // Configure's numeric arguments are used as given here; the only outcome checked
                // is that startup still reaches Live under them.
                source.Configure( 5000, 5000, 300, 1, 2, new BucketConfiguration() );
                source.Start( "BrariVo.Exploration.Budget", new[] { root }, scope );
                await WaitFor( () => source.Status.Phase == "Live", "bounded startup" );
                // Asking for at most 2 entries from a tree far larger must set Truncated, so the
                // snapshot reports the cut instead of silently dropping entries.
                Check( source.Snapshot( null, 2 ).Truncated, "the UI limit is not an explicit pagination state" );
            }
            finally { source.Stop(); source.Dispose(); }
        }
        Console.WriteLine( $"Exploration collection tests passed: {checks} checks" );
    }

    /// <summary>
    /// Polls every 25 ms and throws TimeoutException once more than 20 seconds have passed. The
    /// condition is checked before each delay, so a condition that already holds returns without
    /// waiting.
    /// </summary>
    static async Task WaitFor( Func<bool> condition, string detail ) {
        var timer = Stopwatch.StartNew();
        while ( !condition() ) {
            if ( timer.ElapsedMilliseconds > 20_000 ) throw new TimeoutException( "Exploration collection: " + detail );
            await Task.Delay( 25 );
        }
    }
    /// <summary>
    /// Returns null when the snapshot has no exploration list or the path is not in it. Null never
    /// equals a state, so a wait built on it keeps polling.
    /// </summary>
    static ExplorationLoadState? StateOf( DiskSource source, string path ) =>
        source.Snapshot( null, 100000 ).Exploration?.FirstOrDefault( folder => folder.Path == path )?.State;
}
