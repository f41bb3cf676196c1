using System.Text.Json;

namespace BrariVo;

// Real-Windows proof that the permanent Undo/Redo factory yields only to mutations that
// finished and proved safe.
//
// Runtime objects are removed after verification.
public static class FileHistoryOutcomeTests {
	public static void Run(string runtime) {
		int checks = 0;
		// A unique root per run keeps repeated or concurrent runs from sharing fixtures, and the
		// finally block deletes only this folder.
		var root = Path.Combine(runtime, "history-outcome-" + Guid.NewGuid().ToString("N"));
		var original = Path.Combine(root, "original");
		var destination = Path.Combine(root, "moved");
		// Only the destination is created, so the history step starts from the state after its own
		// move: source absent, destination present.
		Directory.CreateDirectory(destination);
		try {
			// Directory identity capture is linear per node and deliberately bounded before
			// creating proof objects for every item. Ten thousand and one separate items
			// exceed that budget; a true Windows move of the directory then leaves the
			// failed inverse incomplete rather than assuming one.
			for (var index = 0; index < 10001; index++) {
				using var _ = File.Create(Path.Combine(destination, index + ".txt"));
			}
			// Null here is the precondition for everything below; if the budget were raised above
			// this count, the move would gain a proven inverse and the Redo checks would fail.
			Assert(FileIdentity.Capture(destination) is null,
				"large owned tree exceeds the inverse-proof budget", ref checks);

			var factory = new FileHistory();
			factory.Record(new FileHistory.Step("move large owned tree", new FileHistory.Change[] {
				new FileHistory.Moved(new[] { (original, destination) })
			}));
			// QuietForTests keeps the jobs from showing anything to the user, and the zero window
			// handle means no owner window.
			using var jobs = new FileJobs(() => nint.Zero, factory) { QuietForTests = true };

			// False selects Undo; EnqueueHistory(true) further down selects Redo.
			var undoJob = jobs.EnqueueHistory(false);
			// The polling loop ends at the deadline without failing; the Done check in the next
			// assertion is what turns a timeout into a failure.
			var deadline = DateTime.UtcNow.AddSeconds(30);
			while (!undoJob.Done && DateTime.UtcNow < deadline) Thread.Sleep(10);
			// Traversal of ten thousand entries can outlast the protected-item ceiling even
			// though Windows performs a normal parent-folder move. Undo still completes, but
			// the inverse proof cannot be generated within its bounded rule and must remain
			// an uncertain, non-reversible history step.
			Assert(undoJob.Done && Directory.Exists(original) && !Directory.Exists(destination),
				"Windows completes the Undo move even when its inverse cannot be proved", ref checks);
			Assert(undoJob.HasChanges && undoJob.Succeeded && undoJob.CompletedCount > 0
				&& undoJob.OperationResult?.HasChanges == true,
				"actual completion and counts remain independent of reverse-history availability",
				ref checks);
			Assert(undoJob.Arrived.Contains(original, StringComparer.OrdinalIgnoreCase)
				&& undoJob.Touched.Contains(original, StringComparer.OrdinalIgnoreCase)
				&& undoJob.RewrittenPaths.Contains((destination, original)),
				"selection, refresh and path rewrites follow actual destinations without an inverse proof",
				ref checks);
			Assert(factory.NextRedo is null && undoJob.Report?.Contains(
				"cannot be safely redone", StringComparison.Ordinal) == true,
				"unverified inverse is absent from Redo and its limitation is reported", ref checks);

			var redoTarget = Path.Combine(root, "redo-target");
			// Done with false pushes this step straight onto the Redo side, because the Undo above
			// left nothing there to redo.
			factory.Done(new FileHistory.Step("redo large owned tree", new FileHistory.Change[] {
				new FileHistory.Moved(new[] { (original, redoTarget) })
			}), false);
			var redoJob = jobs.EnqueueHistory(true);
			deadline = DateTime.UtcNow.AddSeconds(30);
			while (!redoJob.Done && DateTime.UtcNow < deadline) Thread.Sleep(10);
			Assert(redoJob.Done && redoJob.HasChanges && redoJob.Succeeded
				&& Directory.Exists(redoTarget) && !Directory.Exists(original),
				"Redo also reports its actual completed move without a new inverse proof",
				ref checks);
			Assert(factory.NextUndo is null && redoJob.Report?.Contains(
				"cannot be safely undone", StringComparison.Ordinal) == true,
				"Redo never introduces an unverified Undo step", ref checks);

			var a = Path.Combine(root, "renamed-a.txt"); var b = Path.Combine(root, "renamed-b.txt");
			var oldA = Path.Combine(root, "old-a.txt"); var oldB = Path.Combine(root, "old-b.txt");
			File.WriteAllText(a, "A"); File.WriteAllText(b, "B");
			factory.Record(new FileHistory.Step("partial history rename", new FileHistory.Change[] {
				new FileHistory.Renamed(new[] { (oldA, a), (oldB, b) }) {
					// The guards capture the files under their current names, so the reversed move
					// can check it is acting on these same files.
					Guards = new[] { FileIdentity.Capture(a)!, FileIdentity.Capture(b)! }
				}
			}));
			jobs.RenameHistoryForTests = pairs =>
			{
				File.Move(pairs[0].From, pairs[0].To);
				throw new IOException("Owned fixture simulates a rollback failure after one rename.");
			};
			var renameJob = jobs.EnqueueHistory(false);
			deadline = DateTime.UtcNow.AddSeconds(15);
			while (!renameJob.Done && DateTime.UtcNow < deadline) Thread.Sleep(10);
			// The injected delegate moves only the first pair and then throws, so exactly one
			// rename completes and one fails; a real rollback would be bypassed entirely.
			Assert(renameJob.Done && renameJob.HasChanges && !renameJob.Succeeded
				&& renameJob.CompletedCount == 1 && renameJob.FailedCount == 1
				&& File.Exists(oldA) && File.Exists(b),
				"partial rollback failure preserves the exact completed rename and failed item outcomes",
				ref checks);
			// The Redo step must hold just the single pair whose move really happened; keeping the
			// second pair would ask Redo to reverse a rename that never occurred.
			Assert(renameJob.Arrived.Contains(oldA, StringComparer.OrdinalIgnoreCase)
				&& renameJob.RewrittenPaths.Contains((a, oldA))
				&& factory.NextRedo is not null
				&& factory.NextRedo.Changes.OfType<FileHistory.Renamed>().Single().Pairs.Length == 1,
				"partial rename refresh and inverse history contain only the identity-verified completed item",
				ref checks);

			var untracked = Path.Combine(root, "untracked.txt");
			var wanted = Path.Combine(root, "wanted.txt");
			var stuck = Path.Combine(root, "stuck-temporary.txt");
			File.WriteAllText(untracked, "stuck own fixture"); var rollbackSource = FileIdentity.Capture(untracked)!;
			// Include an exact rollback guard so an unreadable post-failure state still means
			// this workflow did not prove its own completion rather than using a weaker path bridge.
			factory.Record(new FileHistory.Step("unverified rollback", new FileHistory.Change[] {
				new FileHistory.Renamed(new[] { (wanted, untracked) }) { Guards = new[] { rollbackSource } }
			}));
			jobs.RenameHistoryForTests = pairs =>
			{
				// The file goes to a name that belongs to neither the recorded source nor the
				// target, so afterwards no path in the step can describe the state on disk.
				File.Move(pairs[0].From, stuck);
				throw new IOException("Owned fixture could not restore its temporary name.");
			};
			var stuckJob = jobs.EnqueueHistory(false);
			deadline = DateTime.UtcNow.AddSeconds(15);
			while (!stuckJob.Done && DateTime.UtcNow < deadline) Thread.Sleep(10);
			// UntrackedChanges must be set even on failure, because a file really moved and the
			// view still has to refresh.
			Assert(stuckJob.Done && stuckJob.HasChanges && !stuckJob.Succeeded
				&& stuckJob.OperationResult?.UntrackedChanges == true && File.Exists(stuck),
				"an unverified rollback still schedules refresh and reports uncertain actual changes",
				ref checks);
			Assert(factory.NextRedo is null && stuckJob.Report?.Contains(
				"could not fully verify", StringComparison.Ordinal) == true,
				"uncertain temporary-name changes never create a guessed inverse or a false success report",
				ref checks);

			File.WriteAllText(Path.Combine(runtime, "file-history-outcome-result.json"),
				JsonSerializer.Serialize(new { ok = true, checks, utc = DateTime.UtcNow }));
		} finally {
			// Failed assertions and the injected temporary-name state all live exclusively
			// under this root, so removing it cannot touch user or preexisting data.
			if (Directory.Exists(root)) Directory.Delete(root, true);
		}
	}

	/// <summary>
	/// The first false assertion throws, so the result file is written only when every check
	/// passes, and checks counts passes in order.
	/// </summary>
	static void Assert(bool value, string message, ref int checks) {
		if (!value) throw new InvalidOperationException("History outcomes: " + message);
		checks++;
		Console.WriteLine("  PASS " + message);
	}
}
