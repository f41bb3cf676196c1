/*
 * Runs copy, move, rename, recycle, restore and permanent-delete requests through the Windows
 * shell file-operation COM object and returns one receipt per item. Each public method turns its
 * arguments into Input records and passes them to Run. Run checks every input, queues it on the
 * operation and then performs the whole batch at once. A Sink registered with Advise records each
 * item as the shell reports it before and after acting. Sink.Result then adds receipts for inputs
 * the shell never reported and attaches content identities that match the captured sources.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrariVo;

public static class ShellFileOperations
{
	private const int Cancelled = unchecked((int)0x800704C7);
	private const int Abort = unchecked((int)0x80004004);
	private const uint AddUndo = 0x20000000,
		RecycleOnly = 0x00080000;

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern int MessageBoxW(nint owner, string text, string title, uint flags);

	/// <summary>
	/// The path rules from ShellActions.TransferProblem are applied before any COM work, and a
	/// problem is thrown as an ArgumentException. Every source goes into the same folder under its
	/// own name.
	/// </summary>
	public static FileOperationResult Transfer(nint owner, string[] paths, string folder, bool move, bool quiet = false, bool keepBoth = false)
	{
		string? problem = ShellActions.TransferProblem(paths, folder, move);
		if (problem is not null)
			throw new ArgumentException(problem);
		return Run(owner, move ? FileOperationKind.Move : FileOperationKind.Copy,
			[.. paths.Select(p => new Input(p, folder))], quiet, keepBoth);
	}

	public static FileOperationResult MovePairs(nint owner, (string source, string destination)[] pairs, bool quiet = false)
	{
		// Each destination's parent folder is created up front, because the shell is handed only
		// the folder and new name for each pair. Folders inside the recycle bin are left alone,
		// and Run then rejects those pairs.
		foreach (var pair in pairs)
		{
			string? folder = Path.GetDirectoryName(pair.destination);
			if (folder is not null && !IsBinPath(folder)) Directory.CreateDirectory(folder);
		}
		return Run(owner, FileOperationKind.Move, [.. pairs.Select(p => new Input(p.source, Path.GetDirectoryName(p.destination), Path.GetFileName(p.destination)))], quiet);
	}

	public static FileOperationResult Rename(nint owner, string path, string name, bool quiet = false) =>
		Run(owner, FileOperationKind.Rename, [new(path, null, name)], quiet);

	public static FileOperationResult Recycle(nint owner, string[] paths, bool quiet = false) =>
		Run(owner, FileOperationKind.Recycle, [.. paths.Select(p => new Input(p))], quiet);

	public static FileOperationResult Restore(nint owner, RecycleEntry[] entries, string? destination = null, bool quiet = false) =>
		Run(owner, FileOperationKind.Restore, [.. entries.Select(e => new Input(e.OriginalPath, destination ?? Path.GetDirectoryName(e.OriginalPath), e.Name, e))], quiet);

	public static FileOperationResult DeleteBin(nint owner, RecycleEntry[] entries, bool quiet = false) =>
		Run(owner, FileOperationKind.DeletePermanently, [.. entries.Select(e => new Input(e.OriginalPath, Recycled: e))], quiet);

	private static FileOperationResult Run(nint owner, FileOperationKind kind, Input[] inputs, bool quiet, bool keepBoth = false)
	{
		ShellCom.IFileOperation? operation = null;
		List<object> retained = [];
		var sink = new Sink(kind, inputs);
		uint cookie = 0;
		int error = 0;
		bool aborted = false;
		// Permanent delete asks the user first unless the call is quiet. Any answer other than 6
		// returns at once with a Cancelled receipt per input, the aborted flag set and all four
		// counts at -1.
		if (kind == FileOperationKind.DeletePermanently && !quiet)
		{
			if (MessageBoxW(owner,
				$"Permanently delete {inputs.Length:N0} selected recycled items?\n\nThis cannot be undone.",
				"Delete permanently", 0x134) != 6)
				return new([.. inputs.Select(i => new FileOperationReceipt(kind, i.Source, "", FileOperationOutcome.Cancelled, Cancelled, false, null, null, i.Recycled?.Id))], true, Cancelled, false, -1, -1, -1, -1, false);
		}
		try
		{
			// The shell's file operation is a COM object of Windows; elsewhere (Mono) activating it
			// would bring the whole runtime down.
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
				throw new PlatformNotSupportedException("File operations need the Windows shell.");
			// The COM object is created from its class id and used only through the IFileOperation
			// interface.
			operation = (ShellCom.IFileOperation)Activator.CreateInstance(
				Type.GetTypeFromCLSID(new Guid("3AD05575-8857-4850-9277-11B85BDB8E09")))!;
			Marshal.ThrowExceptionForHR(operation.SetOwnerWindow(owner));
			// Permanent delete is the only kind that leaves out the undo flag. Recycle adds the
			// recycle-only bit, and quiet and keepBoth each add their own bits.
			uint flags = 0x200 | // FOF_NOCONFIRMMKDIR
				(kind == FileOperationKind.DeletePermanently ? 0 : AddUndo | 0x40);
			if (kind == FileOperationKind.Recycle) flags |= RecycleOnly | 0x10;
			if (kind == FileOperationKind.DeletePermanently) flags |= 0x10;
			if (quiet) flags |= 0x100414;
			if (keepBoth) flags |= 0x200008; // rename each item automatically
			Marshal.ThrowExceptionForHR(operation.SetOperationFlags(flags));
			// The cookie stays 0 until Advise succeeds, so the finally block calls Unadvise only
			// for a sink that was really registered.
			Marshal.ThrowExceptionForHR(operation.Advise(sink, out cookie));
			foreach (var input in inputs)
			{
				try
				{
					// A recycled entry is re-read by its id just before it is queued. A missing
					// entry, a changed original path or a changed directory flag fails only this
					// input, and the loop goes on.
					if (input.Recycled is not null)
					{
						var current = RecycleBin.ReadItem(input.Recycled.Id);
						if (current is null || !current.OriginalPath.Equals(input.Recycled.OriginalPath, StringComparison.OrdinalIgnoreCase) ||
							current.Directory != input.Recycled.Directory)
							throw new IOException("The selected recycled item is no longer available or its recovery metadata changed.");
					}
					// Bin contents are reachable only through Restore and DeleteBin, which carry a
					// RecycleEntry. A plain path inside the bin, or a target folder inside it, is
					// refused.
					if (input.Recycled is null && IsBinPath(input.Source) || input.Folder is not null && IsBinPath(input.Folder))
						throw new IOException("Recycle Bin contents require their recovery commands.");
					// Recycling requires a fully qualified path that does not start with two
					// backslashes and is not its own root. "D:\" fails the last test because
					// GetPathRoot returns the whole string.
					if (kind == FileOperationKind.Recycle &&
						(!Path.IsPathFullyQualified(input.Source) || input.Source.StartsWith("\\\\", StringComparison.Ordinal) ||
						Path.GetPathRoot(input.Source) == input.Source))
						throw new IOException("This item cannot be safely recycled. Nothing was deleted.");
					if (kind == FileOperationKind.Recycle && RecycleSafety.Problem(input.Source) is { } recycleProblem)
						throw new IOException(recycleProblem);
					var item = input.Recycled is null ? ShellCom.FromPath(input.Source) : ShellCom.FromId(input.Recycled.Id.Value);
					// Every item and folder created here is kept in this list so the finally block
					// can release it after PerformOperations has finished with it.
					retained.Add(item);
					// The bin item's physical path identity is stored under "bin:" plus its id, so
					// Result can compare it with the restored copy.
					if (input.Recycled is not null) sink.CaptureRecycledSource(input.Recycled.Id, ShellCom.Name(item, 0x80058000));
					ShellCom.IShellItem? folder = null;
					if (input.Folder is not null)
					{
						// The shell is given the restore folder as an existing item, so it has to
						// exist first.
						if (kind == FileOperationKind.Restore) Directory.CreateDirectory(input.Folder);
						folder = ShellCom.FromPath(input.Folder);
						retained.Add(folder);
					}
					int result = kind switch
					{
						FileOperationKind.Copy => operation.CopyItem(item, folder, input.Name, null),
						FileOperationKind.Move or FileOperationKind.Restore => operation.MoveItem(item, folder, input.Name, null),
						FileOperationKind.Rename => operation.RenameItem(item, input.Name!, null),
						_ => operation.DeleteItem(item, null),
					};
					// A negative HRESULT from queueing is recorded as this input's failure. The
					// loop keeps going and the other inputs still run.
					if (result < 0) sink.Failed(input, result, Marshal.GetExceptionForHR(result)?.Message);
				}
				catch (Exception exception) when (exception is COMException or IOException or UnauthorizedAccessException or ArgumentException or FormatException)
				{ sink.Failed(input, exception.HResult, exception.Message); }
			}
			// All queued items run here, and the Sink callbacks fire during this call. The error
			// is the batch HRESULT that Result reports.
			error = operation.PerformOperations();
			operation.GetAnyOperationsAborted(out aborted);
		}
		catch (COMException exception) { error = exception.HResult; }
		finally
		{
			if (operation is not null && cookie != 0) operation.Unadvise(cookie);
			foreach (var item in retained) ShellCom.Release(item);
			ShellCom.Release(operation);
		}
		return sink.Result(aborted, error);
	}

	/// <summary>
	/// Matches whole path segments only, ignoring case. "C:\$RECYCLE.BIN\x" matches, but
	/// "C:\a$Recycle.Bin2" does not.
	/// </summary>
	internal static bool IsBinPath(string path) =>
		path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries).Any(part => part.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase));
	private sealed record Input(string Source, string? Folder = null, string? Name = null, RecycleEntry? Recycled = null);

	[ComVisible(true), ClassInterface(ClassInterfaceType.None)]
	private sealed class Sink(FileOperationKind kind, Input[] inputs) : ShellCom.IFileOperationProgressSink
	{
		private readonly List<FileOperationReceipt> receipts = [];
		private readonly HashSet<string> receiptKeys = new(StringComparer.Ordinal);
		private readonly HashSet<string> completedInputs = new(StringComparer.Ordinal);
		/// <summary>
		/// Duplicate sources collapse to the first Input, compared without regard to case, so the
		/// shell's reported path finds an Input whatever its casing.
		/// </summary>
		private readonly Dictionary<string, Input> byPath = inputs.GroupBy(i => i.Source, StringComparer.OrdinalIgnoreCase)
			.ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Recycle ids must be distinct, because ToDictionary throws on a repeated key when the
		/// sink is built.
		/// </summary>
		private readonly Dictionary<string, Input> byId = inputs.Where(i => i.Recycled is not null).ToDictionary(i => i.Recycled!.Id.Value, StringComparer.Ordinal);
		/// <summary>
		/// These are target paths that already exist before anything runs. After treats a result at
		/// or under one of them as pre-existing.
		/// </summary>
		private readonly HashSet<string> initialExisting = inputs.Where(i => i.Folder is not null)
			.Select(i => Path.Combine(i.Folder!, i.Name ?? Path.GetFileName(i.Source)))
			.Where(p => File.Exists(p) || Directory.Exists(p)).ToHashSet(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, (string Source, string Destination, bool DestinationExistedBefore, long? Bytes, bool Directory)> pending =
			new(StringComparer.Ordinal);
		private long bytes;
		private bool truncated;
		private bool untrackedChanges;
		private readonly int[] totals = new int[4];
		/// <summary>
		/// Source identities are taken when the sink is built, before PerformOperations changes
		/// anything, so they describe the sources as they were.
		/// </summary>
		private readonly Dictionary<string, FileIdentity> sourceProofs = CaptureSources(inputs);

		/// <summary>
		/// A recycled input is keyed by its id and any other input by its upper-cased source path.
		/// Result uses the same key to find inputs that never got a receipt.
		/// </summary>
		private static string InputKey(string source, RecycleItemId? recycled) => recycled?.Value ?? source.ToUpperInvariant();
		internal void CaptureRecycledSource(RecycleItemId id, string physicalPath)
		{
			var identity = FileIdentity.Capture(physicalPath);
			if (identity is not null) sourceProofs["bin:" + id.Value] = identity;
		}

		private static Dictionary<string, FileIdentity> CaptureSources(Input[] values)
		{
			var result = new Dictionary<string, FileIdentity>(StringComparer.Ordinal);
			long captured = 0;
			foreach (var value in values.Where(v => v.Recycled is null))
			{
				// Metadata is capped at 16 MiB. An identity that would pass the cap is skipped,
				// but smaller ones after it are still tried: at 15 MiB, a 2 MiB identity is
				// dropped and a later 0.5 MiB one is kept.
				if (captured >= 16 << 20) break;
				var identity = FileIdentity.Capture(value.Source);
				if (identity is not null && captured + identity.MetadataBytes <= 16 << 20)
				{
					result[value.Source.ToUpperInvariant()] = identity;
					captured += identity.MetadataBytes;
				}
			}
			return result;
		}
		private Input? InputOf(ShellCom.IShellItem item) =>
			byId.GetValueOrDefault(ShellCom.Id(item)) ?? byPath.GetValueOrDefault(ShellCom.Name(item, 0x80058000));
		/// <summary>
		/// Pending plans are keyed by the shell item id, so the Pre and Post callbacks for one item
		/// find the same entry.
		/// </summary>
		private string Key(ShellCom.IShellItem item) =>
			ShellCom.Id(item);

		private int Before(ShellCom.IShellItem item, ShellCom.IShellItem? folder, string? name)
		{
			try
			{
				var input = InputOf(item);
				string current = input?.Source ?? ShellCom.Name(item, 0x80058000);
				string destination = folder is not null ? Path.Combine(ShellCom.Name(folder, 0x80058000), name ?? Path.GetFileName(current)) :
					kind == FileOperationKind.Rename ? Path.Combine(Paths.Parent(current), name!) : "";
				bool directory = input?.Recycled?.Directory ?? System.IO.Directory.Exists(current);
				long? length = input?.Recycled?.Bytes ?? (directory || !File.Exists(current) ? null : new FileInfo(current).Length);
				// Past 100,000 pending plans, recording stops and truncated is set. The shell
				// still gets 0, and After falls back to the input or shell path.
				if (pending.Count >= 100_000) { truncated = true; return 0; }
				pending[Key(item)] = (current, destination, File.Exists(destination) || Directory.Exists(destination), length, directory);
				return 0;
			}
			catch { return Abort; }
		}
		private void Add(FileOperationReceipt receipt)
		{
			// Identical reports are dropped by this composite key, so a repeated callback is
			// neither listed nor counted twice.
			string key = receipt.Kind + "\0" + receipt.Source + "\0" + receipt.Destination + "\0" +
				receipt.Outcome + "\0" + receipt.SourceRecycleId?.Value;
			if (receiptKeys.Contains(key)) return;
			// The outcome count goes up before the size checks below, so the totals still include
			// receipts that are later dropped for space.
			totals[(int)receipt.Outcome]++;
			if (receipt.SourceRecycleId is not null || byPath.ContainsKey(receipt.Source)) completedInputs.Add(InputKey(receipt.Source, receipt.SourceRecycleId));
			// Over the 32 MiB budget, the receipt's identity is dropped first. If it still does
			// not fit, or 100,000 receipts are already held, the receipt itself is dropped.
			if (bytes + receipt.MetadataBytes > 32L << 20)
			{ truncated = true; receipt = receipt with { Identity = null }; }
			if (receipts.Count >= 100_000 || bytes + receipt.MetadataBytes > 32L << 20) { truncated = true; return; }
			receiptKeys.Add(key);
			receipts.Add(receipt);
			bytes += receipt.MetadataBytes;
		}
		private int After(uint flags, ShellCom.IShellItem item, ShellCom.IShellItem? folder, string? name, int result, ShellCom.IShellItem? created)
		{
			try
			{
				var input = InputOf(item);
				// When Before kept no plan, planned is the default tuple. Its null Source sends
				// current to the input's path or the shell's path, and its destination flag reads
				// false.
				pending.Remove(Key(item), out var planned);
				string current = planned.Source ?? input?.Source ?? ShellCom.Name(item, 0x80058000);
				string result_path = ShellCom.Name(created, 0x80058000);
				const int UserIgnored = 0x00270005;
				// Success needs a non-negative result that is neither 1 nor UserIgnored, plus a
				// created item, except for permanent delete. A copy that returns 0 with no created
				// item is marked Skipped.
				bool complete = result >= 0 && result is not 1 and not UserIgnored && (created is not null || kind == FileOperationKind.DeletePermanently);
				var outcome = complete ? FileOperationOutcome.Completed :
					result is Abort or Cancelled ? FileOperationOutcome.Aborted :
					result >= 0 ? FileOperationOutcome.Skipped : FileOperationOutcome.Failed;
				string? problem = null;
				// A recycle that reports success, produces no created item and leaves the source
				// gone is marked Failed and flags untracked changes, since there is no bin id to
				// undo it with.
				if (kind == FileOperationKind.Recycle && created is null && result >= 0 && result is not 1 and not UserIgnored &&
					!File.Exists(current) && !Directory.Exists(current))
				{
					outcome = FileOperationOutcome.Failed;
					untrackedChanges = true;
					problem = "Windows removed an item without returning a recoverable Recycle Bin identity. Undo is unavailable.";
				}
				RecycleEntry? recycled = null;
				if (kind == FileOperationKind.Recycle && complete)
				{
					if (created is null) { outcome = FileOperationOutcome.Failed; result = Abort; }
					else recycled = new(new RecycleItemId(ShellCom.Id(created)), Path.GetFileName(current), current, DateTime.UtcNow, planned.Bytes, planned.Directory);
				}
				// A result counts as pre-existing when it was the planned destination and that
				// destination already existed, or when it or any ancestor was an initial target.
				// The ancestor walk stops at an empty or unchanged parent.
				bool pre = planned.DestinationExistedBefore && result_path.Equals(planned.Destination, StringComparison.OrdinalIgnoreCase) || initialExisting.Contains(result_path);
				for (string ancestor = Paths.Parent(result_path); !pre && ancestor.Length > 0; ancestor = Paths.Parent(ancestor))
				{
					if (initialExisting.Contains(ancestor)) { pre = true; break; }
					string next = Paths.Parent(ancestor);
					if (next == ancestor) break;
				}
				Add(new(kind, current, kind == FileOperationKind.Recycle ? "" : result_path, outcome, result, pre, null, recycled,
					input?.Recycled?.Id, flags, problem));
				return 0;
			}
			catch { return Abort; }
		}
		internal void Failed(Input input, int error, string? problem = null) => Add(new(kind, input.Source, "",
			FileOperationOutcome.Failed, error, false, null, null, input.Recycled?.Id, 0, problem));
		internal FileOperationResult Result(bool aborted, int error)
		{
			// Every input that never got a receipt gets one here, marked Aborted if the batch
			// aborted or was cancelled and Skipped otherwise.
			foreach (var input in inputs.Where(i => !completedInputs.Contains(InputKey(i.Source, i.Recycled?.Id))))
				Add(new(kind, input.Source, "", aborted || error == Cancelled ? FileOperationOutcome.Aborted : FileOperationOutcome.Skipped, error, false, null, null, input.Recycled?.Id));
			if (kind == FileOperationKind.Recycle)
			{
				// Recycle receipts swap their provisional entry for the one read back from the bin
				// by id. An id missing from the bin leaves Recycled null.
				var archived = RecycleBin.FromReceiptIds(receipts.Select(r => r.Recycled?.Id).OfType<RecycleItemId>());
				for (int i = 0; i < receipts.Count; i++)
					if (receipts[i].Recycled is { } recycled)
						receipts[i] = receipts[i] with { Recycled = archived.GetValueOrDefault(recycled.Id.Value) };
			}
			for (int i = 0; i < receipts.Count; i++)
			{
				var receipt = receipts[i];
				// An identity is attached only to new completed destinations whose metadata
				// matches the captured source, and only within the 32 MiB budget. If the budget is
				// exceeded, the receipt is flagged as truncated instead.
				if (receipt.Outcome == FileOperationOutcome.Completed && receipt.Destination.Length > 0 &&
					!receipt.DestinationExisted && kind != FileOperationKind.DeletePermanently)
				{
					var destination = FileIdentity.Capture(receipt.Destination);
					var key = receipt.SourceRecycleId is { } recycled ? "bin:" + recycled.Value : receipt.Source.ToUpperInvariant();
					if (!sourceProofs.TryGetValue(key, out var source) || destination is null || !SameContentsMetadata(source, destination)) destination = null;
					if (destination is not null && bytes + destination.MetadataBytes <= 32L << 20)
					{ receipts[i] = receipt with { Identity = destination }; bytes += destination.MetadataBytes; }
					else if (destination is not null) truncated = true;
				}
			}
			return new([.. receipts], aborted, error, truncated, totals[0], totals[1], totals[2], totals[3], untrackedChanges);
		}
		/// <summary>
		/// Members are compared in order: the same count, relative paths equal ignoring case, and
		/// the same 0x10 attribute bit. Where that bit is clear, the length and write time must
		/// also be equal.
		/// </summary>
		private static bool SameContentsMetadata(FileIdentity source, FileIdentity destination)
		{
			if (source.Members.Length != destination.Members.Length) return false;
			return source.Members.Zip(destination.Members).All(pair =>
				pair.First.Relative.Equals(pair.Second.Relative, StringComparison.OrdinalIgnoreCase) &&
				(pair.First.Attributes & 0x10) == (pair.Second.Attributes & 0x10) &&
				((pair.First.Attributes & 0x10) != 0 || (pair.First.Length == pair.Second.Length && pair.First.Written == pair.Second.Written)));
		}

		public int StartOperations() => 0;
		public int FinishOperations(int result) => 0;
		public int PreRenameItem(uint f, ShellCom.IShellItem i, string n) => Before(i, null, n);
		public int PostRenameItem(uint f, ShellCom.IShellItem i, string n, int h, ShellCom.IShellItem c) => After(f, i, null, n, h, c);
		public int PreMoveItem(uint f, ShellCom.IShellItem i, ShellCom.IShellItem d, string n) => Before(i, d, n);
		public int PostMoveItem(uint f, ShellCom.IShellItem i, ShellCom.IShellItem d, string n, int h, ShellCom.IShellItem c) => After(f, i, d, n, h, c);
		public int PreCopyItem(uint f, ShellCom.IShellItem i, ShellCom.IShellItem d, string n) => Before(i, d, n);
		public int PostCopyItem(uint f, ShellCom.IShellItem i, ShellCom.IShellItem d, string n, int h, ShellCom.IShellItem c) => After(f, i, d, n, h, c);
		/// <summary>
		/// During a recycle, each delete must carry flag 0x80 and pass RecycleSafety, or it is
		/// refused with Abort. Other kinds go straight to planning.
		/// </summary>
		public int PreDeleteItem(uint flags, ShellCom.IShellItem item) => kind != FileOperationKind.Recycle ||
			(flags & 0x80) != 0 && RecycleSafety.Problem(ShellCom.Name(item, 0x80058000)) is null ? Before(item, null, null) : Abort;
		public int PostDeleteItem(uint f, ShellCom.IShellItem i, int h, ShellCom.IShellItem c) => After(f, i, null, null, h, c);
		public int PreNewItem(uint f, ShellCom.IShellItem d, string n) => 0;
		public int PostNewItem(uint f, ShellCom.IShellItem d, string n, string t, uint a, int h, ShellCom.IShellItem c) => 0;
		public int UpdateProgress(uint total, uint done) => 0;
		public int ResetTimer() => 0;
		public int PauseTimer() => 0;
		public int ResumeTimer() => 0;
	}
}
