/*
 * Holds the recycled-item records and the snapshot that groups them, and keeps one background STA
 * worker per source that a visible owner switches on and off through Show. Show, Refresh and
 * bin-change notifications all work the same way under the gate lock: they raise the request
 * counter, set the due time, cancel any running enumeration and signal the wake event. Dispose
 * ends that cycle and waits briefly for the worker. RecyclePaths stops ordinary file operations
 * from reaching the bin's internal storage.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

namespace BrariVo;

/// <summary>Stable identity of a recycled item.</summary>
public sealed record RecycleItemId(string Value);

public sealed record RecycleEntry(RecycleItemId Id, string Name,
	string OriginalPath,
	DateTime? DeletedUtc, long? Bytes, bool Directory)
{
	public string OriginalFolder => Paths.Parent(OriginalPath);
	/// <summary>
	/// Rough memory cost of one entry: 192 bytes plus two per character, so id 10, name 5 and path
	/// 20 give 192 + 70 = 262.
	/// </summary>
	internal long MetadataBytes => 192 + 2L * (Id.Value.Length + Name.Length + OriginalPath.Length);
}

public sealed record RecycleSnapshot(RecycleEntry[] Entries, long Revision,
	DateTime ListedUtc, bool Loading = false, bool Partial = false, string? Error = null, string? LiveUpdates = null)
{
	public static RecycleSnapshot Empty { get; } = new([], 0, DateTime.MinValue, false, false, null);
}

/// <summary>One persistent enumeration per visible owner: repeated UI frames cannot create
/// repeated walks, and Dispose() waits at most two seconds for the worker.</summary>
public sealed partial class RecycleBinSource : IDisposable
{
	public const int EntryLimit = 100000;
	public const long ByteLimit = 64L << 20;
	private readonly Func<CancellationToken, RecycleSnapshot> enumerate;
	private readonly object gate = new();
	private readonly AutoResetEvent wake = new(false);
	private Thread? worker;
	private CancellationTokenSource? current;
	private RecycleSnapshot snapshot = RecycleSnapshot.Empty;
	private bool wanted, disposed;
	private long request;
	private DateTime due = DateTime.MinValue;

	public RecycleBinSource() : this(RecycleShell.Enumerate) { }
	internal RecycleBinSource(Func<CancellationToken, RecycleSnapshot> enumerate) => this.enumerate = enumerate;

	public RecycleSnapshot Snapshot { get { lock (gate) return snapshot; } }

	public void Show(bool needed)
	{
		lock (gate)
		{
			// A repeated call with the same value changes nothing, so a UI that calls this every
			// frame neither restarts nor cancels the walk.
			if (disposed || wanted == needed) return;
			wanted = needed;
			request++;
			due = DateTime.MinValue;
			current?.Cancel();
			// The worker is created once, on the first Show(true), and is kept after Show(false).
			if (needed && worker is null)
			{
				worker = new Thread(Work) { IsBackground = true, Name = "BrariVo Recycle Bin" };
				worker.SetApartmentState(ApartmentState.STA);
				worker.Start();
			}
			wake.Set();
		}
	}

	public void Refresh() => Invalidate(false);

	private void Invalidate(bool coalesce)
	{
		lock (gate)
		{
			if (disposed) return;
			request++;
			// A coalesced call sets the due time 250 ms from now, so each call in a burst pushes
			// the due time further out.
			due = coalesce ? DateTime.UtcNow.AddMilliseconds(250) : DateTime.MinValue;
			current?.Cancel();
			wake.Set();
		}
	}

	public void Dispose()
	{
		Thread? finish;
		lock (gate)
		{
			if (disposed) return;
			disposed = true;
			current?.Cancel();
			finish = worker;
			wake.Set();
		}
		// The worker may still be stuck in a shell call; the wait handle is only released once it has finished.
		if (finish is null || finish.Join(TimeSpan.FromSeconds(2))) wake.Dispose();
	}

	private void OnBinChanged() => Invalidate(true);
}

/// <summary>Conservative, culture-insensitive internal-storage boundaries.</summary>
public static class RecyclePaths
{
	/// <summary>
	/// Matches whole segments split on either slash: "C:\$RECYCLE.BIN\x" is internal,
	/// "C:\a$Recycle.Bin" is not.
	/// </summary>
	public static bool IsInternal(string path) =>
		path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
			.Any(part => part.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase));

	public static void RequireOrdinary(string path)
	{
		if (IsInternal(path))
			throw new IOException("Use Recycle Bin recovery commands for this item.");
	}
}
