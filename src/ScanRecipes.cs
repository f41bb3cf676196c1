/*
 * Runs recipe evaluations on two background workers fed by a bounded queue, shares one run among
 * concurrent equal requests, and keeps recent results. EvaluateAsync hashes the recipe, folder and
 * filter into a key. It answers from the cache while the covering scan's identity still matches;
 * otherwise it joins the pending run for that key or queues a new one, then awaits it. Worker runs
 * each queued item, drops it from the pending map, stores its result through Keep and completes
 * it. One lock guards the pending map, the cache, every run's waiter count and the disposed flag.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace BrariVo;

public sealed class ScanRecipes : IDisposable
{
    private readonly ScanCatalog catalog; private readonly Func<DateTime> clock; private readonly Task[] workers;
    /// <summary>
    /// Holds at most 64 queued runs, written by any caller and read by both workers.
    /// </summary>
    private readonly Channel<Work> queue = Channel.CreateBounded<Work>(new BoundedChannelOptions(64) { FullMode = BoundedChannelFullMode.Wait, SingleWriter = false, SingleReader = false });
    private readonly object gate = new(); private readonly Dictionary<string, Work> pending = new(StringComparer.Ordinal); private readonly Dictionary<string, Cached> cache = new(StringComparer.Ordinal);
    private bool disposed; internal long Executed;
    internal ScanRecipes(ScanCatalog catalog, Func<DateTime>? clock = null) { this.catalog = catalog; this.clock = clock ?? (() => DateTime.UtcNow); workers = [Task.Run(Worker), Task.Run(Worker)]; }
    internal int CachedCount { get { lock (gate) return cache.Count; } }
    internal int PendingCount { get { lock (gate) return pending.Count; } }
    public async Task<RecipeResult> EvaluateAsync(Recipe recipe, RecipeQueryContext context, string filter = "", CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Each step is serialized with its runtime type, so properties of derived step types
        // change the key.
        var recipe_key = recipe.Source + "|" + string.Join('|', recipe.Steps.Select(s => JsonSerializer.Serialize(s, s.GetType())));
        var folder = recipe.Scope is { Mode: "fixed" } f ? (f.Folder ?? context.Folder) : context.Folder;
        var normalized_folder = folder.Length == 0 ? "" : Paths.Normalize(folder);
        // The three parts are hashed as a JSON array, so separators inside them cannot merge two
        // different requests. After normalization, folders differing only in case share a key.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new[] { recipe_key, normalized_folder.ToUpperInvariant(), filter.Trim() }))));
        // A prepared result answers again while the covering scan is unchanged and, for a recipe
        // that reads the clock, for a minute.
        var covering = normalized_folder.Length == 0 ? null : catalog.Resolve(normalized_folder);
        // With no covering scan the identity stays default, and the cache check below is skipped.
        var identity = covering is null ? default : ScanRecipeEngine.Identity(covering);
        Work work;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (covering is not null && cache.TryGetValue(key, out var cached) && cached.Origin == identity.Origin && cached.Revision == identity.Revision && clock() < cached.Next)
            {
                // Refreshing Used keeps a hit from being the next one evicted.
                cache[key] = cached with { Used = clock() };
                return cached.Result;
            }
            // A pending run already cancelled because all its callers left is replaced by a fresh
            // one rather than joined.
            if (!pending.TryGetValue(key, out work!) || work.Cancel.IsCancellationRequested)
            {
                work = new Work(key, recipe, normalized_folder, filter);
                // TryWrite returns false once 64 runs are queued. The unused token source is
                // disposed, and a busy result is returned instead of an exception.
                if (!queue.Writer.TryWrite(work)) { work.Cancel.Dispose(); return Unavailable("busy", normalized_folder, "The scan-query queue is full (64 pending requests). Try again shortly."); }
                pending[key] = work;
            }
            // Counted under the same lock that queued the run, so the worker never reads a count
            // taken before this increment.
            work.Waiters++;
        }
        try
        {
            // Cancelling here only stops this caller's wait; the shared run goes on while others
            // still wait.
            var result = await work.Done.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            // A live result prepared for a scan generation that has since been replaced is refused.
            if (result.Coverage is { Availability: "live" } coverage && catalog.Resolve(normalized_folder) is { Live: true } now && now.Generation != coverage.Generation)
                throw new OperationCanceledException("The scan this result was prepared from has been replaced.");
            return result;
        }
        finally { lock (gate) { work.Waiters--; if (work.Waiters == 0 && !work.Done.Task.IsCompleted) work.Cancel.Cancel(); } }
    }
    private async Task Worker()
    {
        await foreach (var work in queue.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            RecipeResult result;
            // A run stays pending, and so shared, until it is done. Waiters is read under the lock,
            // after the request that queued the run has counted itself; a run whose callers all
            // left before it started is skipped.
            int waiters;
            lock (gate) waiters = work.Waiters;
            if (work.Cancel.IsCancellationRequested || waiters == 0) result = Unavailable("cancelled", work.Folder, "Cancelled before execution.");
            else if (catalog.Disposed) result = Unavailable("offline", work.Folder, "BrariVo does not have uninterrupted catalog access right now.");
            else try { result = ScanRecipeEngine.Evaluate(catalog, work.Recipe, new RecipeQueryContext(work.Folder), work.Filter, work.Cancel.Token, allow_cache: false); }
            catch (OperationCanceledException) { result = Unavailable("cancelled", work.Folder, "Cancelled before execution."); }
            catch (ObjectDisposedException) { result = Unavailable("offline", work.Folder, "BrariVo does not have uninterrupted catalog access right now."); }
            catch (Exception ex) { result = Unavailable("unavailable", work.Folder, ex.Message); }
            lock (gate)
            {
                if (pending.TryGetValue(work.Key, out var current) && current == work) pending.Remove(work.Key);
                // Counts every dequeued run, skipped ones included.
                Executed++;
                Keep(work, result);
                // Continuations run asynchronously, so awaiting callers do not resume inside the
                // lock.
                work.Done.TrySetResult(result);
            }
        }
    }
    /// <summary>
    /// Keeps a result read from a scan, under the scan's identity as it was read, so an equal
    /// request is answered without running again. At most sixteen are kept; the least recently
    /// used goes first.
    /// </summary>
    private void Keep(Work work, RecipeResult result)
    {
        // Results with any other state, such as cancelled, offline or busy, are never kept. The
        // disposed check stops a finishing run from refilling the cache after Dispose cleared it.
        if (disposed || result.Coverage is not { Availability: "live" or "saved" } coverage) return;
        var (origin, revision) = ScanRecipeEngine.Identity(coverage);
        var now = clock();
        // A clock-reading recipe kept at time t answers only while the clock is before t plus 60
        // seconds.
        cache[work.Key] = new Cached(origin, revision, result, RecipeText.UsesClock(work.Recipe) ? now.AddSeconds(60) : DateTime.MaxValue, now);
        while (cache.Count > 16) cache.Remove(cache.MinBy(c => c.Value.Used).Key);
    }
    private static RecipeResult Unavailable(string state, string folder, string note) => new(new RecipeTable([], [], [note]), null, [], new RecipeCoverage(state, folder, "", null, DateTime.UtcNow, false, false, 0, 0, "", 0));
    /// <summary>
    /// Waiting for the workers happens outside the lock, since each worker takes it to finish a
    /// run. Queued runs still drain and complete as cancelled.
    /// </summary>
    public void Dispose() { lock (gate) { if (disposed) return; disposed = true; foreach (var w in pending.Values) w.Cancel.Cancel(); queue.Writer.TryComplete(); cache.Clear(); } Task.WhenAll(workers).GetAwaiter().GetResult(); }
    private sealed class Work(string key, Recipe recipe, string folder, string filter) { public readonly string Key = key, Folder = folder, Filter = filter; public readonly Recipe Recipe = recipe; public readonly TaskCompletionSource<RecipeResult> Done = new(TaskCreationOptions.RunContinuationsAsynchronously); public readonly CancellationTokenSource Cancel = new(); public int Waiters; }
    /// <summary>
    /// Origin and Revision record the scan a result came from, Next is its expiry, and Used orders
    /// eviction.
    /// </summary>
    private sealed record Cached(string Origin, string Revision, RecipeResult Result, DateTime Next, DateTime Used);
}
