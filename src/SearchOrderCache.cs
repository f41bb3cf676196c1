/*
 * Maintains a process-wide 256 MiB budget for cached data. Reserve accounts for new bytes,
 * evicting unpinned entries starting with the least recently used, and each Entry holds its data
 * together with its Reservation. Pin returns a Lease that blocks eviction until it is disposed,
 * and the shared counters are guarded by gate.
 */
using System.Runtime.CompilerServices; namespace BrariVo;
internal static class SearchOrderCache {
 internal const long Limit = 256L * 1024 * 1024; static readonly object gate = new();
 static long used, clock; static readonly List<WeakReference<IEntry>> entries = [];
 internal static long Bytes { get { lock (gate) return used; } }
 /// <summary>
 /// The unused budget plus the bytes held by live entries that have no readers.
 /// </summary>
 internal static long Obtainable { get { lock (gate) { long free = 0; foreach (WeakReference<IEntry> weak in entries) if (weak.TryGetTarget(out IEntry? entry)) free += entry.EvictableBytes; return Limit - used + free; } } }
 internal static Reservation? Reserve(long bytes) { lock (gate) { if (bytes < 0 || bytes > Limit) return null;
  // Entries are evicted in order of their last touch, oldest first; pinned entries refuse, and the
  // loop stops as soon as the request fits.
  if (used + bytes > Limit) foreach (IEntry old in entries.Select(w => w.TryGetTarget(out IEntry? entry) ? entry : null).OfType<IEntry>().OrderBy(e => e.Used).ToArray()) { old.Evict(); if (used + bytes <= Limit) break; }
  // Collected entries are pruned; null means the request is negative, larger than the whole
  // budget, or still does not fit.
  entries.RemoveAll(w => !w.TryGetTarget(out _)); if (used + bytes > Limit) return null; used += bytes; return new(bytes); } }
 /// <summary>
 /// Dispose zeroes bytes after subtracting it, so a second Dispose releases nothing.
 /// </summary>
 internal sealed class Reservation(long bytes) : IDisposable { internal long Bytes => Interlocked.Read(in bytes); public void Dispose() { lock (gate) { used -= bytes; bytes = 0; } } }
 internal sealed class Entry<T> : IEntry where T : class {
  readonly object own = new(); T? data; Reservation? allocation; int readers; long touched;
  internal Entry(T data, Reservation allocation) { this.data = data; this.allocation = allocation;
   lock (gate) { touched = ++clock; entries.Add(new WeakReference<IEntry>(this)); } }
  public long Used => Interlocked.Read(in touched); public long EvictableBytes { get { lock (own) return readers == 0 && data is not null ? allocation?.Bytes ?? 0 : 0; } }
  /// <summary>
  /// Returns null once the entry has been evicted; otherwise it adds a reader and stamps the entry
  /// with a fresh clock value.
  /// </summary>
  internal Lease<T>? Pin() { lock (own) { if (data is null) return null; readers++; Interlocked.Exchange(ref touched, Interlocked.Increment(ref clock));
   return new(data, () => { lock (own) readers--; }); } }
  public bool Evict() { Reservation? release; lock (own) { if (readers != 0 || data is null) return false; data = null; release = allocation; allocation = null; }
   release?.Dispose(); return true; }
  /// <summary>
  /// Returns the bytes of an entry that is collected without ever being evicted.
  /// </summary>
  ~Entry() { allocation?.Dispose(); }
 }
 /// <summary>
 /// Interlocked.Exchange makes the release run at most once, even if Dispose is called repeatedly.
 /// </summary>
 internal sealed class Lease<T> : IDisposable where T : class { Action? finish; internal T Value { get; } public Lease(T value, Action release) { finish = release; Value = value; } public void Dispose() => Interlocked.Exchange(ref finish, null)?.Invoke(); }
 interface IEntry { long Used { get; } long EvictableBytes { get; } bool Evict(); }
}
