/*
 * Runs file operations (copy, move, recycle, rename, restore, permanent delete, empty bin, undo
 * and redo) as queued jobs for a background STA thread started in the constructor. Callers enqueue
 * jobs, which get ids and labels under a lock. Run dispatches each job by kind to shell operations
 * or in-process renames, and CompleteOperation turns the resulting receipts into counts, paths to
 * select and follow, and an undo step in FileHistory guarded by file identities. Undo and redo
 * replay a history step change by change through Apply, gather receipts in HistoryOutcomes, and
 * record back only the changes they could verify. TrimJobMetadata caps the memory that finished
 * jobs and history hold.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace BrariVo;

public sealed partial class FileJobs : IDisposable
{
    /// <summary>
    /// The operation a job performs, which Run switches on. Enqueue's label switch calls every kind
    /// other than Copy and Move "Recycling", so the other kinds are queued through their own
    /// Enqueue methods.
    /// </summary>
    public enum Kind
    {
        Copy,
        Move,
        Recycle,
        Rename,
        Undo,
        Redo,
        Restore,
        DeleteBin,
        EmptyBin
    }

    /// <summary>
    /// Mutable record of one queued operation, shared between callers and the thread running it.
    /// The status flags are volatile so changes are seen across threads, while results such as
    /// counts, Touched, Arrived and Report are filled in by Run and CompleteOperation.
    /// </summary>
    public sealed class Job
    {
        /// <summary>
        /// Set by Add under the lock, starting at 1, so the value given at construction is
        /// overwritten.
        /// </summary>
        public required int Id;
        public required Kind Kind;
        public required string[] Paths;
        public string? Folder;
        public required string Label;
        public string? OriginViewId;
        /// <summary>
        /// Handed to History.Take together with the redo flag when the job runs.
        /// </summary>
        public FileHistory.Step? ExpectedHistoryStep;
        /// <summary>
        /// Cancel sets Cancelled only while both Started and Done are still false.
        /// </summary>
        public volatile bool Started, Cancelled, Done, Succeeded;
        public string? Error, Report;
        public bool HasChanges;
        public int CompletedCount, SkippedCount, CancelledCount, FailedCount;
        public FileOperationResult? OperationResult;
        /// <summary>
        /// Old and new path pairs for Rename jobs; EnqueueRename puts only the old sides into
        /// Paths.
        /// </summary>
        public (string Old, string New)[] Pairs = [];
        public readonly DateTime QueuedUtc = DateTime.UtcNow;
        public string[] Touched = [], Arrived = []; // What to open and select differ for copy and move.
        /// <summary>
        /// Pairs whose old path views should replace with the new one, kept separate from Arrived
        /// because a failed rename can still have moved some items.
        /// </summary>
        public (string Old, string New)[] RewrittenPaths = [];
        /// <summary>
        /// Exact recycle-bin entries for Restore and DeleteBin jobs; the enqueue methods copy the
        /// caller's array into a new one.
        /// </summary>
        public RecycleEntry[] RecycledItems = [];
        /// <summary>
        /// Per-item results; CompleteOperation stores them with Identity stripped.
        /// </summary>
        public FileOperationReceipt[] Receipts = [];
    }

    /// <summary>
    /// Highest number of not-yet-Done jobs that Add accepts; at this count it returns null.
    /// </summary>
    public const int QueueLimit = 32;
    /// <summary>
    /// First-in, first-out queue of accepted jobs; Dispose calls CompleteAdding on it.
    /// </summary>
    private readonly BlockingCollection<Job> queue = new(new ConcurrentQueue<Job>());
    /// <summary>
    /// Jobs handed back to callers one at a time through TryTakeFinished.
    /// </summary>
    private readonly ConcurrentQueue<Job> finished = new();
    /// <summary>
    /// Every tracked job, for Cancel, Pending and trimming; reads and writes in Add, Cancel and
    /// Pending happen under gate.
    /// </summary>
    private readonly List<Job> all = [];
    private readonly Func<nint> owner;
    private readonly Thread thread;
    /// <summary>
    /// Lock for all, nextId and accepting. It also keeps Add's queue.Add from running after
    /// Dispose's CompleteAdding, which would make BlockingCollection throw.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// RunContinuationsAsynchronously stops awaiting code from running inline on the thread that
    /// completes the task.
    /// </summary>
    private readonly TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Cleared once by Dispose; after that Add returns null.
    /// </summary>
    private bool accepting = true;
    private int nextId;
    internal bool QuietForTests;
    /// <summary>
    /// Test hooks: when they are null, Run uses RecycleBin.EmptyNative and Apply uses
    /// FileRenames.Run.
    /// </summary>
    internal Func<nint, bool>? EmptyBinForTests;
    internal Action<IReadOnlyList<(string From, string To)>>? RenameHistoryForTests;

    public Task Completion => completion.Task;
    public FileHistory History { get; }

    /// <summary>
    /// The thread is set to STA before Start, because SetApartmentState must be called before a
    /// thread starts. It is a background thread, so it does not keep the process alive on exit.
    /// </summary>
    public FileJobs(Func<nint> owner, FileHistory? history = null)
    {
        this.owner = owner;
        History = history ?? new FileHistory();
        thread = new Thread(Work) { IsBackground = true, Name = "BrariVo file jobs" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Builds the label from one item's name or from a count, for example "Copying 3 items to
    /// Docs". Trailing backslashes are trimmed first so that a folder path yields its own name. Add
    /// returns null when the queue is full or disposed.
    /// </summary>
    public Job Enqueue(Kind kind, string[] paths, string? folder, string? originViewId = null)
    {
        string what = paths.Length == 1 ? Path.GetFileName(paths[0].TrimEnd('\\')) : $"{paths.Length:N0} items";
        string label = kind switch
        {
            Kind.Copy => "Copying " + what + " to " + Name(folder),
            Kind.Move => "Moving " + what + " to " + Name(folder),
            _ => "Recycling " + what
        };
        return Add(new Job { Id = 0, Kind = kind, Paths = paths, Folder = folder, Label = label, OriginViewId = originViewId });
    }

    /// <summary>
    /// Returns null when there are no pairs or when Add refuses the job; the label names the old
    /// file when there is a single pair.
    /// </summary>
    public Job? EnqueueRename((string Old, string New)[] pairs, string? originViewId = null)
    {
        if (pairs.Length == 0)
        {
            return null;
        }

        string label = pairs.Length == 1 ? "Renaming " + Path.GetFileName(pairs[0].Old) : $"Renaming {pairs.Length:N0} items";
        return Add(new Job { Id = 0, Kind = Kind.Rename, Paths = [.. pairs.Select(p => p.Old)], Pairs = pairs, Label = label, OriginViewId = originViewId });
    }

    /// <summary>
    /// Peeks at the next undo or redo step only to build the label and to return null when there is
    /// none. The step itself is taken later in Run through History.Take, not here.
    /// </summary>
    public Job? EnqueueHistory(bool redo, string? originViewId = null, FileHistory.Step? expectedStep = null)
    {
        FileHistory.Step? step = redo ? History.NextRedo : History.NextUndo;
        return step is null ? null : Add(new Job { Id = 0, Kind = redo ? Kind.Redo : Kind.Undo, Paths = [], Label = (redo ? "Redoing " : "Undoing ") + step.Label, OriginViewId = originViewId, ExpectedHistoryStep = expectedStep });
    }

    /// <summary>
    /// Records a folder created outside the queue as an undoable step, guarded by the identity
    /// captured now. If no identity can be captured, nothing is recorded.
    /// </summary>
    public void RecordFolder(string path)
    {
        FileIdentity? before = FileIdentity.Capture(path);
        if (before is not null)
        {
            History.Record(new FileHistory.Step("new folder " + Path.GetFileName(path), [new FileHistory.MadeFolder(path) { Guards = [before] }]));
        }
    }

    /// <summary>
    /// Folders are sent to RecordFolder. Anything else becomes an Appeared change, recorded only
    /// when its identity can be captured.
    /// </summary>
    public void RecordNew(string path)
    {
        if (Directory.Exists(path))
        {
            RecordFolder(path);
            return;
        }

        FileIdentity? before = FileIdentity.Capture(path);
        if (before is not null)
        {
            History.Record(new FileHistory.Step("new file " + Path.GetFileName(path), [new FileHistory.Appeared([path]) { Guards = [before] }]));
        }
    }

    /// <summary>
    /// Refuses the job when disposed or when QueueLimit jobs are not yet Done; cancelled jobs that
    /// are not Done still count toward that limit. Otherwise it numbers the job and adds it to both
    /// the tracking list and the blocking queue.
    /// </summary>
    private Job? Add(Job job)
    {
        lock (gate)
        {
            if (!accepting || all.Count(j => !j.Done) >= QueueLimit)
            {
                return null;
            }

            job.Id = ++nextId;
            all.Add(job);
            // Pruning starts only once more than 128 jobs are tracked. The job just added is
            // neither Done nor Cancelled, so it is never removed here.
            if (all.Count > 128) // Only finished and cancelled jobs may be reclaimed here.
            {
                all.RemoveAll(j => j.Done || j.Cancelled);
            }

            // Runs inside the lock so that it cannot race Dispose completing the collection.
            queue.Add(job);
            return job;
        }
    }

    /// <summary>
    /// Shows a folder by its last segment. For a root such as C:\ the trimmed name is empty, so the
    /// whole path is shown; null gives an empty string.
    /// </summary>
    private static string Name(string? folder)
    {
        string name = folder is null ? "" : Path.GetFileName(folder.TrimEnd('\\'));
        return name.Length > 0 ? name : folder ?? "";
    }

    /// <summary>
    /// Cancels only a job that has neither started nor finished. Unknown ids, including jobs
    /// already pruned from the list, return false. The job stays in the blocking queue with its
    /// Cancelled flag set.
    /// </summary>
    public bool Cancel(int id)
    {
        lock (gate)
        {
            Job? job = all.FirstOrDefault(j => j.Id == id);
            if (job is null || job.Started || job.Done)
            {
                return false;
            }

            job.Cancelled = true;
            return true;
        }
    }

    /// <summary>
    /// A copy taken under the lock, so callers can iterate it while jobs are added or pruned.
    /// </summary>
    public Job[] Pending
    {
        get
        {
            lock (gate)
            {
                return [.. all.Where(j => !j.Done && !j.Cancelled)];
            }
        }
    }

    public bool TryTakeFinished(out Job job) => finished.TryDequeue(out job!);

    /// <summary>
    /// Executes one job with the given window handle and fills in its result fields; it does not
    /// set Started or Done.
    /// </summary>
    private void Run(Job job, nint window)
    {
        string what = job.Paths.Length == 1 ? Path.GetFileName(job.Paths[0].TrimEnd('\\')) : $"{job.Paths.Length:N0} items";
        switch (job.Kind)
        {
            case Kind.Copy:
            case Kind.Move:
                string destination = job.Folder!;
                bool move = job.Kind == Kind.Move;
                // The move flag chooses between moving and copying in the same shell call.
                FileOperationResult transfer = ShellFileOperations.Transfer(window, job.Paths, destination, move, QuietForTests, false);
                CompleteOperation(job, transfer, $"{(move ? "move" : "copy")} {what} to {Name(destination)}");
                break;
            case Kind.Recycle:
                CompleteOperation(job, ShellFileOperations.Recycle(window, job.Paths, QuietForTests), "recycle " + what);
                break;
            case Kind.Restore:
                CompleteOperation(job, ShellFileOperations.Restore(window, job.RecycledItems, job.Folder, QuietForTests), $"restore {job.RecycledItems.Length:N0} items");
                break;
            case Kind.DeleteBin:
                // Passes reversible as false, so permanent deletion never records an undo step.
                CompleteOperation(job, ShellFileOperations.DeleteBin(window, job.RecycledItems, false), "permanently delete recycled items", false);
                break;
            case Kind.EmptyBin:
                // Emptying the bin yields only a success flag, with no receipts or counts.
                job.Succeeded = (EmptyBinForTests ?? RecycleBin.EmptyNative)(window);
                job.HasChanges = job.Succeeded;
                job.Report = job.Succeeded ? "Recycle Bin emptied." : "Recycle Bin was not emptied.";
                break;
            case Kind.Rename:
                // A single pair goes through the shell rename, which is given only the new file
                // name. Batches go through FileRenames.Run.
                if (job.Pairs.Length == 1)
                {
                    CompleteOperation(job, ShellFileOperations.Rename(window, job.Pairs[0].Old, Path.GetFileName(job.Pairs[0].New), QuietForTests), "rename " + what);
                    break;
                }

                // Identities are captured before renaming so each new path can be checked against
                // what stood at the old path. ToDictionary throws if two old paths are equal
                // ignoring case.
                Dictionary<string, FileIdentity?> originals = job.Pairs.ToDictionary(
                    pair => pair.Old, pair => FileIdentity.Capture(pair.Old), StringComparer.OrdinalIgnoreCase);
                try
                {
                    // Only IO and access failures are caught. A partial run can leave some pairs
                    // renamed, and the identity check below detects those.
                    FileRenames.Run(job.Pairs);
                    job.Succeeded = true;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    job.Error = ex.Message;
                }

                // Touched holds both sides of every pair, whether or not the rename happened.
                job.Touched = [.. job.Pairs.SelectMany(p => new[] { p.Old, p.New })];
                ((string Old, string New) pair, FileIdentity? now)[] verified = [.. job.Pairs
                    .Select(pair => (pair, now: FileIdentity.Capture(pair.New)))
                    .Where(item => item.now is not null &&
                        originals[item.pair.Old] is { } before && before.Members.SequenceEqual(item.now.Members))];
                (string Old, string New)[] verifiedRenames = [.. verified.Select(item => item.pair)];
                (string Old, string New)[] verifiedPairs = job.Succeeded ? job.Pairs : verifiedRenames;
                // On success every pair counts; after a failure, only pairs whose new path has the
                // same identity members as the old one count. For example, 5 pairs with a failure
                // after 3 give Arrived and RewrittenPaths 3 entries and FailedCount 5 - 3 = 2.
                job.Arrived = [.. verifiedPairs.Select(p => p.New)];
                job.RewrittenPaths = verifiedPairs; // Journeys can be rewritten even when no whole-file identity exists.
                job.HasChanges = verifiedPairs.Length > 0;
                // Only identity-verified pairs go into history, each guarded by its identity after
                // renaming. On success, unverified pairs are still reported as renamed, with a
                // note.
                if (verifiedRenames.Length > 0)
                {
                    job.HasChanges = true;
                    History.Record(new FileHistory.Step(verifiedRenames.Length == 1 ? "rename " + Path.GetFileName(verifiedRenames[0].Old) : $"rename {verifiedRenames.Length:N0} items",
                        [new FileHistory.Renamed(verifiedRenames)
                        {
                            Guards = [.. verified.Select(item => item.now!)]
                        }]));
                }

                job.Report = verifiedPairs.Length == 1 ? "Renamed to " + Path.GetFileName(verifiedPairs[0].New) + "." :
                    verifiedPairs.Length > 1 ? $"Renamed {verifiedPairs.Length:N0} items." : null;
                job.CompletedCount = verifiedPairs.Length;
                job.FailedCount = job.Error is null ? 0 : job.Pairs.Length - verifiedPairs.Length;
                if (job.Succeeded && verifiedRenames.Length < job.Pairs.Length)
                {
                    job.Report += " Some renamed items could not be verified for Undo.";
                }

                break;
            case Kind.Undo:
            case Kind.Redo:
                bool redo = job.Kind == Kind.Redo;
                // Take removes the step for replay; when it returns null, the job ends with only a
                // report.
                FileHistory.Step? step = History.Take(redo, job.ExpectedHistoryStep);
                if (step is null)
                {
                    job.Report = redo ? "Nothing to redo." : "Nothing to undo.";
                    break;
                }

                List<string> problems = [];
                var appliedChanges = new List<FileHistory.Change>();
                HistoryOutcomes outcomes = new();
                // Redo replays the changes in recorded order. Undo walks them backwards and
                // inverts each, so the latest change is reversed first.
                foreach (FileHistory.Change change in redo
                    ? step.Changes
                    : step.Changes.Reverse().Select(FileHistory.Inverse))
                {
                    try
                    {
                        // Each change stands alone: a refused or failed change adds a problem and
                        // the loop goes on to the next one.
                        FileHistory.Change? received = Apply(change, window, problems, outcomes.Observe);
                        if (received is not null)
                        {
                            appliedChanges.Add(received);
                        }
                    }
                    catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or InvalidOperationException
                        or System.ComponentModel.Win32Exception)
                    {
                        problems.Add(ex.Message);
                    }
                }

                // Undo's applied inverses are reversed and inverted again. This way the step
                // handed to History.Done holds forward changes in forward order, whichever
                // direction ran. It is handed over even when nothing was applied.
                FileHistory.Change[] backward = redo ? [.. appliedChanges] : [.. appliedChanges.AsEnumerable().Reverse().Select(FileHistory.Inverse)];
                History.Done(new FileHistory.Step(step.Label, backward), redo);
                FileOperationResult outcome = outcomes.Result();
                FileOperationReceipt[] completedOutcomes = [.. outcome.Receipts.Where(
                    receipt => receipt.Outcome == FileOperationOutcome.Completed)];
                // Paths from every change plus completed receipts. The fully-qualified filter
                // drops the empty source or destination that the folder receipts use.
                job.Touched = [.. step.Changes.SelectMany(FileHistory.Touched).Concat(
                        completedOutcomes.SelectMany(receipt => new[] { receipt.Source, receipt.Destination }))
                    .Where(Path.IsPathFullyQualified).Distinct(StringComparer.OrdinalIgnoreCase)];
                job.Arrived = [.. completedOutcomes.Where(receipt => receipt.Kind is
                        FileOperationKind.Move or FileOperationKind.Restore or FileOperationKind.Rename)
                    .Select(receipt => receipt.Destination)
                    .Where(Path.IsPathFullyQualified).Distinct(StringComparer.OrdinalIgnoreCase)];
                // Moves and renames whose source is gone, plus renames whose source and
                // destination differ only in case, for views to follow.
                job.RewrittenPaths = [.. completedOutcomes.Where(receipt => receipt.Kind is FileOperationKind.Move or FileOperationKind.Rename && receipt.Destination.Length > 0 && Path.IsPathFullyQualified(receipt.Source))
                    .Where(receipt => !Exists(receipt.Source) ||
                        receipt.Kind == FileOperationKind.Rename && receipt.Source.Equals(receipt.Destination, StringComparison.OrdinalIgnoreCase))
                    .Select(receipt => (receipt.Source, receipt.Destination))];
                job.Receipts = outcome.Receipts;
                job.OperationResult = outcome;
                job.CompletedCount = outcome.CompletedCount;
                job.SkippedCount = outcome.SkippedCount;
                job.CancelledCount = outcome.CancelledCount;
                job.FailedCount = outcome.FailedCount;
                job.HasChanges = outcome.HasChanges;
                // Success needs real changes, a successful outcome and no problems.
                job.Succeeded = outcome.HasChanges && outcome.Succeeded && problems.Count == 0;
                // This check runs after Succeeded is set, so it adds only to the report.
                if (outcomes.UnverifiedChanges(appliedChanges))
                {
                    problems.Add("The changed portion cannot be safely " + (redo ? "undone" : "redone") + "; it was not added to history.");
                }

                if (outcome.FailedCount > 0 || outcome.SkippedCount > 0 || outcome.CancelledCount > 0 || outcome.Truncated)
                {
                    problems.Add(outcome.Summary);
                }

                // At most three problems are appended. For example, five problems show three
                // followed by "(and 2 more)".
                job.Report = (outcome.UntrackedChanges && outcome.CompletedCount == 0
                    ? $"Windows could not fully verify {(redo ? "Redo" : "Undo")}: {step.Label}."
                    : job.HasChanges ? (redo ? "Redid: " : "Undid: ") + step.Label + "." :
                    (redo ? "Could not redo " : "Could not undo ") + step.Label + ".") + (problems.Count > 0
                    ? " " + string.Join(" ", problems.Take(3)) + (problems.Count > 3 ? $" (and {problems.Count - 3} more)" : "") : "");
                break;
        }
    }

    /// <summary>
    /// Performs one history change and returns a change describing what actually happened, with
    /// fresh guards, or null when nothing verifiable changed. Each operation it runs passes its
    /// result to observe, which counts it.
    /// </summary>
    private FileHistory.Change? Apply(FileHistory.Change change, nint window, List<string> problems, Action<FileOperationResult> observe)
    {
        // Checked before the guards so that a refilled folder gets this specific message instead
        // of a generic guard failure.
        if (change is FileHistory.RemovedFolder removed && Directory.Exists(removed.Path) && Directory.EnumerateFileSystemEntries(removed.Path).Any())
        {
            problems.Add(Path.GetFileName(removed.Path) + " is not empty any more, so it stays.");
            return null;
        }

        // A folder made by Undo may be refilled before Redo without becoming recreatable.
        if (change is not FileHistory.Restored and not FileHistory.MadeFolder &&
            change.Guards.Any(guard => !guard.Matches()))
        {
            // The message tells a guarded path that has vanished apart from one whose identity no
            // longer matches.
            problems.Add(change.Guards.Any(g => !Exists(g.Path)) ? "An item is no longer there, so it was left alone." : "An item changed since the operation, so it was left alone.");
            return null;
        }
        switch (change)
        {
            // ExistingMoves drops pairs whose source is gone or whose target is taken by something
            // outside the batch.
            case FileHistory.Renamed named:
                (string Old, string New)[] pairs = ExistingMoves(named.Pairs, problems);
                if (pairs.Length == 0) return null;
                Dictionary<string, FileIdentity?> before = pairs.ToDictionary(p => p.Old, p => FileIdentity.Capture(p.Old), StringComparer.OrdinalIgnoreCase);
                Exception? error = null;
                try
                {
                    (RenameHistoryForTests ?? FileRenames.Run)(pairs);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    error = ex;
                    problems.Add(ex.Message);
                }

                // Set when a failed batch leaves a pair neither verified at its new path nor
                // intact at its old path. It becomes the last argument of the observed result,
                // which HistoryOutcomes folds into its untracked flag.
                bool unknown = false;
                FileOperationReceipt[] receipts = [.. pairs.Select(pair =>
                {
                    FileIdentity? original = before[pair.Old];
                    FileIdentity? now = FileIdentity.Capture(pair.New);
                    bool verified = original is not null && now is not null && original.Members.SequenceEqual(now.Members);
                    if (error is not null && !verified && !(original is not null &&
                        FileIdentity.Capture(pair.Old) is { } old && original.Members.SequenceEqual(old.Members)))
                    {
                        unknown = true;
                    }

                    // Without an error, every pair is reported Completed at its new path even if
                    // unverified. Only verified receipts carry the identity that makes them
                    // eligible for history below.
                    return new FileOperationReceipt(FileOperationKind.Rename, pair.Old,
                        verified || error is null ? pair.New : "",
                        error is null || verified ? FileOperationOutcome.Completed : FileOperationOutcome.Failed,
                        error is null || verified ? 0 : error.HResult, false, verified ? now : null, null, null, 0, error is null || verified ? null : error.Message);
                })];
                observe(new FileOperationResult(receipts, false, error?.HResult ?? 0, false, -1, -1, -1, -1, unknown));
                // Unverified renames are counted but left out of the returned change.
                FileOperationReceipt[] verifiedRenames = [.. receipts.Where(receipt =>
                    receipt.Outcome == FileOperationOutcome.Completed && receipt.Identity is not null)];
                if (verifiedRenames.Length == 0)
                {
                    return null;
                }

                var changedRenames = new FileHistory.Renamed(verifiedRenames.Select(r => (r.Source, r.Destination)).ToArray())
                {
                    Guards = [.. verifiedRenames.Select(receipt => receipt.Identity!)]
                };
                return changedRenames;

            // Only completed moves that have an identity and landed on a destination that did not
            // exist before are kept, so they can be moved back exactly.
            case FileHistory.Moved moved:
                (string Old, string New)[] moves = ExistingMoves(moved.Pairs, problems);
                if (moves.Length == 0)
                {
                    return null;
                }

                FileOperationResult outcome = ShellFileOperations.MovePairs(window, moves, QuietForTests);
                observe(outcome);
                FileOperationReceipt[] completed = [.. outcome.Receipts.Where(receipt =>
                    receipt.Outcome == FileOperationOutcome.Completed && receipt.Identity is not null && !receipt.DestinationExisted)];
                // Each receipt that did not complete becomes a "was not moved" problem.
                problems.AddRange(outcome.Receipts.Where(receipt => receipt.Outcome != FileOperationOutcome.Completed).Select(receipt => Path.GetFileName(receipt.Source) + " was not moved."));
                if (completed.Length == 0) return null;
                var changedMoves = new FileHistory.Moved(completed.Select(receipt => (receipt.Source, receipt.Destination)).ToArray())
                {
                    Guards = [.. completed.Select(receipt => receipt.Identity!)]
                };
                return changedMoves;

            // Recycling again creates new bin entries, so the returned change carries those
            // entries rather than the old ones.
            case FileHistory.Recycled recycled:
                string[] sources = [.. recycled.Paths.Where(Exists)];
                foreach (string missing in recycled.Paths.Except(sources, StringComparer.OrdinalIgnoreCase))
                {
                    problems.Add(Path.GetFileName(missing) + " is no longer there.");
                }

                if (sources.Length == 0)
                {
                    return null;
                }

                FileOperationResult recycle = ShellFileOperations.Recycle(window, sources, QuietForTests);
                observe(recycle);
                RecycleEntry[] sent = [.. recycle.Receipts.Where(receipt =>
                    receipt.Outcome == FileOperationOutcome.Completed && receipt.Recycled is not null)
                    .Select(receipt => receipt.Recycled!)];
                if (sent.Length == 0) return null;
                var changedRecycle = new FileHistory.Recycled([.. sent.Select(r => r.OriginalPath)], DateTime.UtcNow) { RecycledItems = sent };
                return changedRecycle;

            // Restore needs the exact bin entries recorded earlier; it never falls back to another
            // item with the same name.
            case FileHistory.Restored restored:
                if (restored.RecycledItems.Length == 0)
                {
                    problems.Add("The exact recycled item is unavailable; no other version was restored.");
                    return null;
                }

                // An item whose original path is now taken is skipped and named as a problem.
                RecycleEntry[] wanted = [.. restored.RecycledItems.Where(i => !Exists(i.OriginalPath))];
                foreach (RecycleEntry blocked in restored.RecycledItems.Except(wanted))
                {
                    problems.Add("Something called \"" + blocked.Name + "\" is in the way.");
                }

                if (wanted.Length == 0)
                {
                    return null;
                }

                FileOperationResult restore = ShellFileOperations.Restore(window, wanted, null, QuietForTests);
                observe(restore);
                FileOperationReceipt[] changed = [.. restore.Receipts.Where(item => item.Outcome == FileOperationOutcome.Completed && item.Identity is not null)];
                if (changed.Length == 0) return null;
                var changedRestored = new FileHistory.Restored([.. changed.Select(item => item.Destination)], DateTime.UtcNow) { Guards = [.. changed.Select(item => item.Identity!)] };
                return changedRestored;

            // Recreates the folder only when nothing occupies its path. The receipt with an empty
            // source lets the outcome count it and makes the coverage check use its destination.
            case FileHistory.MadeFolder made:
                if (Exists(made.Path))
                {
                    problems.Add("Something called \"" + Path.GetFileName(made.Path) + "\" is there again.");
                    return null;
                }
                Directory.CreateDirectory(made.Path);
                observe(new FileOperationResult([new FileOperationReceipt(FileOperationKind.Move, "", made.Path, FileOperationOutcome.Completed, 0, false, null, null, null, 0, null)],
                    false, 0, false, -1, -1, -1, -1, false));
                FileIdentity? now = FileIdentity.Capture(made.Path);
                if (now is null)
                {
                    return null;
                }
                // The folder's identity is captured fresh and becomes the returned change's only
                // guard.
                var changedMade = made with { Guards = [now] };
                return changedMade;

            // Deletes the folder only when it is empty, since Directory.Delete is not recursive
            // here. The change is returned as it was, because no new identity exists.
            case FileHistory.RemovedFolder folder:
                if (!Directory.Exists(folder.Path))
                {
                    problems.Add(Path.GetFileName(folder.Path) + " is no longer there.");
                    return null;
                }
                if (Directory.EnumerateFileSystemEntries(folder.Path).Any())
                {
                    problems.Add(Path.GetFileName(folder.Path) + " is not empty any more, so it stays.");
                    return null;
                }
                Directory.Delete(folder.Path, false);
                observe(new FileOperationResult([new FileOperationReceipt(FileOperationKind.Move, folder.Path, "", FileOperationOutcome.Completed, 0, false, null, null, null, 0, null)],
                    false, 0, false, -1, -1, -1, -1, false));
                return folder;
        }
        // Any other change type does nothing and returns null.
        return null;
    }

    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    /// <summary>
    /// Stops accepting jobs and completes the queue's adding side; a second call returns at once.
    /// It does not wait for the thread here.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (!accepting)
            {
                return;
            }

            accepting = false;
            queue.CompleteAdding();
        }
    }

    /// <summary>
    /// Returns null for an empty selection or when Add refuses the job.
    /// </summary>
    public Job? EnqueueRestore(RecycleEntry[] items, string destination, string? originViewId = null)
    {
        return items.Length == 0 ? null : Add(new Job { Id = 0, Kind = Kind.Restore, Paths = [], RecycledItems = [.. items], Folder = destination, Label = $"Restoring {items.Length:N0} items", OriginViewId = originViewId });
    }

    public Job? EnqueueDeleteBin(RecycleEntry[] items, string? originViewId = null)
    {
        return items.Length == 0 ? null : Add(new Job { Id = 0, Kind = Kind.DeleteBin, Paths = [], RecycledItems = [.. items], Label = $"Permanently deleting {items.Length:N0} recycled items", OriginViewId = originViewId });
    }

    /// <summary>
    /// The result of Add is asserted non-null even though Add returns null when full or disposed.
    /// </summary>
    public Job EnqueueEmptyBin(string? originViewId = null) => Add(new Job { Id = 0, Kind = Kind.EmptyBin, Paths = [], Label = "Emptying Recycle Bin", OriginViewId = originViewId })!;

    /// <summary>
    /// Copies a shell result into the job's counts and paths. When reversible, it records an undo
    /// step from completed receipts that have identities and did not land on an existing
    /// destination.
    /// </summary>
    private void CompleteOperation(Job job, FileOperationResult result, string label, bool reversible = true)
    {
        job.Receipts = result.Receipts;
        job.Succeeded = result.Succeeded;
        job.HasChanges = result.HasChanges;
        job.CompletedCount = result.CompletedCount;
        job.SkippedCount = result.SkippedCount;
        job.CancelledCount = result.CancelledCount;
        job.FailedCount = result.FailedCount;
        FileOperationReceipt[] performed = [.. result.Receipts.Where(receipt => receipt.Outcome == FileOperationOutcome.Completed)];
        job.Touched = [.. performed.SelectMany(receipt => new[] { receipt.Source, receipt.Destination }).Where(Path.IsPathFullyQualified).Distinct(StringComparer.OrdinalIgnoreCase)];
        job.Arrived = [.. performed.Where(receipt => receipt.Kind is FileOperationKind.Copy or FileOperationKind.Move or FileOperationKind.Restore or FileOperationKind.Rename)
            .Select(receipt => receipt.Destination).Where(Path.IsPathFullyQualified).Distinct(StringComparer.OrdinalIgnoreCase)];
        // Moves and renames whose source no longer exists, or renames that change only case,
        // become path rewrites for views.
        job.RewrittenPaths = [.. performed.Where(receipt => receipt.Kind is FileOperationKind.Move or FileOperationKind.Rename && receipt.Destination.Length > 0 &&
                (!Exists(receipt.Source) || receipt.Kind == FileOperationKind.Rename && receipt.Source.Equals(receipt.Destination, StringComparison.OrdinalIgnoreCase)))
            .Select(receipt => (receipt.Source, receipt.Destination))];

        List<FileHistory.Change> changes = [];
        int unverified = 0;
        // Destinations of completed, newly created, identity-bearing items whose first identity
        // member has attribute bit 0x10 set. Items beneath these get no change of their own; only
        // the top folder does.
        HashSet<string> createdFolders = new(performed.Where(item => item.Identity is not null && !item.DestinationExisted &&
                ((item.Identity.Members.FirstOrDefault()?.Attributes ?? 0) & 0x10) != 0)
            .Select(item => item.Destination), StringComparer.OrdinalIgnoreCase);
        foreach (FileOperationReceipt item in performed)
        {
            // Non-reversible results record nothing: every item is skipped.
            if (!reversible) { continue; }
            // A recycled item needs its exact bin entry rather than an identity guard.
            if (item.Kind == FileOperationKind.Recycle && item.Recycled is RecycleEntry recycledItem)
            {
                changes.Add(new FileHistory.Recycled([item.Source], DateTime.UtcNow) { RecycledItems = [recycledItem] });
                continue;
            }

            if (item.Identity is null || item.DestinationExisted)
            {
                unverified++; // A merge or overwrite cannot be inverted exactly and safely.
                continue;
            }

            bool beneathCreatedFolder = false;
            // Walks up from the destination's parent and stops at an empty path or where
            // Paths.Parent returns its input.
            for (string parent = Paths.Parent(item.Destination); parent.Length > 0; parent = Paths.Parent(parent))
            {
                if (createdFolders.Contains(parent)) { beneathCreatedFolder = true; break; }
                string next = Paths.Parent(parent);
                if (next == parent) { break; }
            }
            if (beneathCreatedFolder)
            {
                continue;
            }

            FileHistory.Change? change = item.Kind switch
            {
                FileOperationKind.Copy => new FileHistory.Appeared([item.Destination]),
                FileOperationKind.Move => new FileHistory.Moved([(item.Source, item.Destination)]),
                FileOperationKind.Rename => new FileHistory.Renamed([(item.Source, item.Destination)]),
                FileOperationKind.Restore => new FileHistory.Restored([item.Destination], DateTime.UtcNow),
                _ => null
            };
            if (change is not null)
            {
                // Guarded by the identity observed after the operation.
                changes.Add(change with { Guards = [item.Identity] });
            }
        }

        var step = new FileHistory.Step(label, [.. changes]);
        // A step that FileHistory.Size puts above 32 MiB (32L << 20), or one built from a
        // truncated result, is dropped whole, and all its changes count as unverified.
        if (FileHistory.Size(step) is var stepSize && (stepSize > 32L << 20 || result.Truncated))
        {
            unverified += changes.Count;
            changes.Clear();
        }

        // When something changed but nothing could be recorded, redo is forgotten so it is not
        // replayed over state this operation altered.
        if (changes.Count > 0)
        {
            History.Record(step);
        }
        else if (job.HasChanges)
        {
            History.ForgetRedo();
        }

        job.Report = result.Summary + (unverified > 0 ? $" {unverified:N0} changed items cannot be safely undone (merge, overwrite or unavailable identity)." : "");
        // Up to three distinct per-item problems are added to the summary.
        string[] deniedReasons = [.. result.Receipts.Where(receipt => receipt.Problem is not null).Select(receipt => receipt.Problem!).Distinct().Take(3)];
        if (deniedReasons.Length > 0)
        {
            job.Report += " " + string.Join(" ", deniedReasons); // Name the actual reasons, not a bare count.
        }

        // Identities are removed once history has used them; OperationResult is given the same
        // stripped receipts.
        job.Receipts = [.. job.Receipts.Select(receipt => receipt with { Identity = null })];
        job.OperationResult = result with { Receipts = job.Receipts };
    }

    /// <summary>
    /// Trims history to 16 MiB, then walks jobs from newest to oldest with a running total that
    /// starts at history's metadata size. Each Done job keeps one Touched path per parent folder,
    /// and its path lists are clipped to 1 MiB of estimated size. Once the total would pass 32 MiB,
    /// older Done jobs lose their receipts and bin entries, and all but the last listed job lose
    /// their paths too.
    /// </summary>
    private void TrimJobMetadata()
    {
        if (History.TrimToBudget(16L << 20) && all.LastOrDefault() is { } trimmedUndo)
        {
            trimmedUndo.Report += " Older Undo history reached its memory limit.";
        }

        long total = History.MetadataBytes;
        foreach (Job job in all.OrderByDescending(job => job.Id))
        {
            if (job.Done)
            {
                // Keeps the first touched path in each parent folder.
                job.Touched = job.Touched.DistinctBy(Paths.Parent, StringComparer.OrdinalIgnoreCase).ToArray();
                long descriptors = 0;
                bool limited = false;
                // The descriptors counter is shared by every list of this job, so the 1 MiB budget
                // applies to the whole job rather than to each list. A 100-character path is
                // estimated at 32 + 200 = 232 bytes.
                string[] keep(string[] values) => values.TakeWhile(value =>
                {
                    long add = 32 + value.Length * 2L;
                    if (descriptors + add > 1L << 20) { limited = true; return false; }
                    descriptors += add;
                    return true;
                }).ToArray();
                (string Old, string New)[] keepPairs((string Old, string New)[] values) => values.TakeWhile(value =>
                {
                    long add = 64 + (value.Old.Length + value.New.Length) * 2L;
                    if (descriptors + add > 1L << 20) { limited = true; return false; }
                    descriptors += add;
                    return true;
                }).ToArray();
                job.Touched = keep(job.Touched);
                job.Arrived = keep(job.Arrived);
                job.Paths = keep(job.Paths);
                job.RewrittenPaths = keepPairs(job.RewrittenPaths);
                job.Pairs = keepPairs(job.Pairs);
                if (limited)
                {
                    job.Report += " Large-operation selection/path-following details reached their memory limit.";
                }
            }

            // Estimated size of the job, using the same per-path and per-pair costs as the
            // clipping above plus 128 bytes and 2 per character for each bin entry.
            long metadata = job.Receipts.Sum(r => r.MetadataBytes) + job.RecycledItems.Sum(r => 128L + (r.Id.Value.Length + r.Name.Length + r.OriginalPath.Length) * 2L) +
                job.Paths.Concat(job.Touched).Concat(job.Arrived).Sum(p => 32L + p.Length * 2) +
                job.Pairs.Concat(job.RewrittenPaths).Sum(p => 64L + (p.Old.Length + p.New.Length) * 2);
            if (total + metadata > 32L << 20 && job.Done)
            {
                job.Receipts = [];
                job.RecycledItems = [];
                if (job.OperationResult is not null)
                {
                    job.OperationResult = job.OperationResult with { Receipts = [], Truncated = true };
                }

                // The last job in the list keeps its paths even over budget.
                if (job != all.LastOrDefault())
                {
                    job.Paths = [];
                    job.Pairs = [];
                    job.Touched = [];
                    job.Arrived = [];
                    job.RewrittenPaths = [];
                }

                // Only the paths that remain are added to the total.
                total += job.Paths.Concat(job.Touched).Concat(job.Arrived).Sum(p => 32L + p.Length * 2) +
                    job.Pairs.Concat(job.RewrittenPaths).Sum(p => 64L + (p.Old.Length + p.New.Length) * 2);
            }
            else
            {
                total += metadata;
            }
        }
    }


    /// <summary>
    /// Keeps pairs whose source exists and whose target is free. A target that exists is still
    /// allowed when it is itself a source in the batch, as in swapping a and b.
    /// </summary>
    private static (string Old, string New)[] ExistingMoves((string Old, string New)[] pairs, List<string> problems)
    {
        HashSet<string> chosen = new(pairs.Select(p => p.Old), StringComparer.OrdinalIgnoreCase);
        List<(string Old, string New)> ready = [];
        foreach (var pair in pairs)
        {
            if (!Exists(pair.Old)) { problems.Add(Path.GetFileName(pair.Old) + " is no longer there."); continue; }
            if (Exists(pair.New) && !chosen.Contains(pair.New)) { problems.Add("Something called \"" + Path.GetFileName(pair.New) + "\" is in the way."); continue; }
            ready.Add(pair);
        }
        return [.. ready];
    }

    /// <summary>Captures receipts from every operation inside one history step.</summary>
    private sealed class HistoryOutcomes
    {
        /// <summary>
        /// Receipts are stored without identities and capped in count and size, while the counters
        /// keep accumulating past the cap.
        /// </summary>
        private readonly List<FileOperationReceipt> receipts = [];
        private int completed, skipped, cancelled, failed, error;
        private long bytes;
        private bool aborted, truncated, untracked;
        /// <summary>
        /// Saturating add: int.MaxValue - 1 plus 5 stays at int.MaxValue instead of wrapping.
        /// </summary>
        private static int Add(int current, int value) => (int)Math.Min(int.MaxValue, (long)current + value);
        internal void Observe(FileOperationResult result)
        {
            completed = Add(completed, result.CompletedCount);
            skipped = Add(skipped, result.SkippedCount);
            cancelled = Add(cancelled, result.CancelledCount);
            failed = Add(failed, result.FailedCount);
            aborted |= result.Aborted;
            truncated |= result.Truncated;
            untracked |= result.UntrackedChanges;
            // Keeps the first negative HResult seen across all the observed operations.
            if (result.HResult < 0 && error == 0)
            {
                error = result.HResult;
            }

            foreach (FileOperationReceipt item in result.Receipts)
            {
                FileOperationReceipt metadata = item with { Identity = null };
                // At 100,000 receipts or 16 MiB of metadata, further receipts are dropped and
                // truncated is set.
                if (receipts.Count >= 100_000 || bytes + metadata.MetadataBytes > 16L << 20)
                {
                    truncated = true;
                    continue;
                }

                receipts.Add(metadata);
                bytes += metadata.MetadataBytes;
            }
        }
        internal FileOperationResult Result() => new(receipts.ToArray(), aborted, error, truncated, completed, skipped, cancelled, failed, untracked);
        /// <summary>
        /// Returns true if the result is untracked or truncated, or if any completed receipt is not
        /// backed by a recorded change. For a recycle, the bin id must appear among the recorded
        /// entries; any other receipt needs its destination (or its source when the destination is
        /// empty), or an ancestor of it, to be a guarded path.
        /// </summary>
        internal bool UnverifiedChanges(IReadOnlyList<FileHistory.Change> changes)
        {
            if (untracked || truncated)
            {
                return true;
            }

            HashSet<string> guarded = new(changes.SelectMany(c => c.Guards).Select(g => g.Path), StringComparer.OrdinalIgnoreCase);
            // Recycle already refuses an item whose guard no longer matches; it must still verify by its own exact ID.
            HashSet<string> exactBinIds = new(changes.SelectMany(c => c.RecycledItems).Select(i => i.Id.Value), StringComparer.Ordinal);
            // Walks the path and its ancestors until Paths.Parent stops changing it; an empty path
            // is never covered.
            bool covered(string path)
            {
                if (path.Length == 0) { return false; }
                for (string value = path; value.Length > 0; value = Paths.Parent(value))
                {
                    if (guarded.Contains(value)) { return true; }
                    string parent = Paths.Parent(value);
                    if (parent == value) { break; }
                }
                return false;
            }
            return receipts.Any(r => r.Outcome == FileOperationOutcome.Completed && (r.Kind == FileOperationKind.Recycle
                ? r.Recycled is null || !exactBinIds.Contains(r.Recycled.Id.Value)
                : !covered(r.Destination.Length > 0 ? r.Destination : r.Source)));
        }
    }
}
