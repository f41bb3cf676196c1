using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
// Checks for the shared file index service, queried over a pipe: the journal records, the
// drive index and its change layer, the setup copy, who may use the service and the pipe's
// messages, all against temporary data.
namespace BrariVo;

public static class IndexServiceTests
{
	public static void Run(string runtime)
	{
		var checks = 0;
		// The drive index the searches below look in.
		VolumeIndex index = null!;
		// The reply the test pipe answers its client with.
		IndexReply reply = null!;
		// Every check either throws with its description or adds to the count printed at the end.
		void Check(bool ok, string what)
		{
			if (!ok) throw new InvalidOperationException($"Index service: {what}");
			checks++;
		}
		UsnEntry Entry(ulong file, ulong parent, string name, bool folder = false, uint reason = 0)
			=> new(file, parent, name, folder, reason, 0, 0, 0);

		(List<(string path, bool dir, int rank)> matches, int total) Find(string query)
		{
			// The query is split once into its terms and the scratch space the search reuses.
			var (terms, words) = VolumeIndex.Terms(query);
			// Allows up to 100 matches and a total counted up to 100000, so every search here sees
			// all of its matches.
			return index.Find(terms, words, 100, 100_000, default);
		}

		// Accepts the pipe's client once, answers a status ping, and hands back the reply to
		// that ping; null when the account was refused access.
		IndexReply? AnswerPipe(string[] users)
		{
			// A random suffix keeps separate test runs from colliding on the same pipe name.
			var name = @"BrariVo.Index.test-" + Guid.NewGuid().ToString("N")[..8];
			using var server = NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
				PipeOptions.Asynchronous, 4096, 4096, IndexEngine.PipeSecurityFor(users));
			_ = Task.Run(async () =>
			{
				// The wait is bounded so the server task does not hang when the client is refused
				// and never connects.
				await server.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(5));
				using var reader = new StreamReader(server, Encoding.UTF8, false, 4096, leaveOpen: true);
				// Answers only a well-formed status request. Any other line gets no reply, and the
				// client's exchange times out.
				if (await reader.ReadLineAsync() is { } ping && JsonSerializer.Deserialize<IndexRequest>(ping) is { Op: "status" })
					await server.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply) + '\n'));
			});
			using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.None);
			try
			{
				// A refused account fails here, at connect, before any message is sent.
				client.Connect(2000);
			}
			catch (UnauthorizedAccessException)
			{
				// Null tells the caller that access was refused, as opposed to a failed reply.
				return null;
			}
			// The same limit of 2000 milliseconds applies to the exchange, so a missing answer
			// cannot stall the test run.
			return IndexClient.Exchange(client, new IndexRequest("status", "", 300, "stable"), 2000);
		}

		// Version 2 and 3 journal records: every field at its fixed offset, the name UTF-16.
		byte[] Record(int major, ulong file, ulong parent, string name, uint attributes, uint reason)
		{
			// Version 2 records carry the name at byte 60 and version 3 records at byte 76,
			// because version 3 file references are 16 bytes wide instead of 8.
			var nameAt = major == 2 ? 60 : 76;
			var nameBytes = name.Length * 2;
			// Rounds the record length up to a multiple of 8. For example, "Report.pdf" in version
			// 2 is 60 + 20 = 80 bytes, and "Ünïcode folder" in version 3 is 76 + 28 = 104 bytes.
			var length = (nameAt + nameBytes + 7) & ~7;
			var bytes = new byte[length];
			// The first field is the record's full length; the parser steps from one record to the
			// next by it.
			BitConverter.TryWriteBytes(bytes.AsSpan(0), length);
			BitConverter.TryWriteBytes(bytes.AsSpan(4), (ushort)major);
			BitConverter.TryWriteBytes(bytes.AsSpan(8), file);
			BitConverter.TryWriteBytes(bytes.AsSpan(major == 2 ? 16 : 24), parent);
			// The fields after the parent follow in the same order in both versions, only shifted.
			// This is where the USN, timestamp, reason, attributes, name length and name offset
			// start.
			var at = major == 2 ? 24 : 40;
			BitConverter.TryWriteBytes(bytes.AsSpan(at), 77L);
			BitConverter.TryWriteBytes(bytes.AsSpan(at + 8), 132000000000000000L);
			BitConverter.TryWriteBytes(bytes.AsSpan(at + 16), reason);
			BitConverter.TryWriteBytes(bytes.AsSpan(at + 28), attributes);
			BitConverter.TryWriteBytes(bytes.AsSpan(at + 32), (ushort)nameBytes);
			BitConverter.TryWriteBytes(bytes.AsSpan(at + 34), (ushort)nameAt);
			Encoding.Unicode.GetBytes(name).CopyTo(bytes, nameAt);
			return bytes;
		}
		var parsed = new List<UsnEntry>();
		NtfsVolume.Parse(
			Record(2, 0x0001000000000040, 0x0005000000000005, "Report.pdf", 0x20, 0x80000100).Concat(
			Record(3, 0x0002000000000041, 0x0001000000000040, "Ünïcode folder", 0x10, 0x2000)).ToArray(),
			parsed.Add);
		Check(parsed.Count == 2
			&& parsed[0] is { File: 0x0001000000000040, Parent: 0x0005000000000005, Name: "Report.pdf", Directory: false, Usn: 77 }
			&& parsed[1] is { Name: "Ünïcode folder", Directory: true, Reason: 0x2000 },
			"version 2 and 3 journal records are read field by field");
		parsed.Clear();
		// An 8-byte buffer whose length field claims 200 bytes. The parser has to stop here
		// instead of reading past the end.
		NtfsVolume.Parse([200, 0, 0, 0, 2, 0, 0, 0], parsed.Add); // a record longer than the buffer
		Check(parsed.Count == 0, "a record longer than the buffer is ignored, not read past");

		// The system drive's root folder, where that drive is NTFS.
		var systemDrive = Path.GetPathRoot(Environment.SystemDirectory)!;
		// The root record check applies only to NTFS; on any other format it is skipped.
		if (new DriveInfo(systemDrive).DriveFormat == "NTFS")
			Check((NtfsVolume.RootFileOf(systemDrive) & 0x0000FFFFFFFFFFFFUL) == 5, "the system drive's root folder is file record 5, as its entries name their parent");

		// A drive built from journal entries: names resolve to full paths, and searches find any
		// name in any case.
		index = new VolumeIndex(@"C:\", 0x0005000000000005);
		// Entries are fed in one pass. "orphan report.txt" names a parent that is never added, so
		// its path cannot be built.
		index.Build(each => { foreach (var entry in new[]
		{
			Entry(0x0001000000000000, 0x0005000000000005, "$MFT"),               // NTFS's own file: inside the drive's root folder
			Entry(0x0001000000000100, 0x0005000000000005, "Users", true),
			Entry(0x0001000000000101, 0x0001000000000100, "me", true),
			Entry(0x0001000000000102, 0x0001000000000101, "Documents", true),
			Entry(0x0001000000000103, 0x0001000000000102, "Annual Report.pdf"),
			Entry(0x0001000000000104, 0x0001000000000101, "notes.txt"),
			Entry(0x0001000000000106, 0x0001000000000101, "Résumé ÄÖ.docx"),
			Entry(0x0001000000000200, 0x0009000000000999, "orphan report.txt"),  // its folder is gone
		}) each(entry); });
		// "$MFT" also contains no "report", so only the one file matches even though the orphan's
		// name does.
		Check(Find("REPORT").matches
			.Select(h => h.path).SequenceEqual([@"C:\Users\me\Documents\Annual Report.pdf"]),
			"a search finds a name in any case and builds its full path from folder links");
		Check(Find("résumé äö").matches.SingleOrDefault().path
			== @"C:\Users\me\Résumé ÄÖ.docx"
			&& Find("ANNUAL").matches.Single().path.EndsWith(@"\Documents\Annual Report.pdf", StringComparison.Ordinal),
			"names keep their capitals and accents however the query is written");
		Check(NameRank.Of("report.pdf", "report") == 0
			&& NameRank.Of("Report 2026.pdf", "report") == 1
			&& NameRank.Of("annual-report.pdf", "report") == 2
			&& NameRank.Of("myreport.pdf", "report") == 3
			&& NameRank.Of("report.final.pdf", "report") == 1,
			"a name that is the word ranks before one that starts with it, then a word inside it, then anywhere");
		var search = new VolumeIndex(@"D:\", 0x0005000000000005);
		search.Build(each => { foreach (var entry in new[]
		{
			Entry(0x0001000000000100, 0x0005000000000005, "my reports", true),   // the word inside the name
			Entry(0x0001000000000101, 0x0001000000000100, "myreport.pdf"),       // the word inside a longer one
			Entry(0x0001000000000102, 0x0005000000000005, "reportage.txt"),      // starts with the word
		}) each(entry); });
		var (term, scratch) = VolumeIndex.Terms("report");
		Check(
			search.Find(term, scratch, 10, 100, default).matches.Select(h => h.rank).SequenceEqual([1, 2, 3])
			&& search.Find(term, scratch, 1, 100, default) is (var unlimited, 3)
			&& unlimited is [{ path: @"D:\reportage.txt" }],
			"a drive's matches come best first, also when only the best few are asked for");
		// Neither the NTFS file "$MFT" nor the orphaned entry may count toward the total, not just
		// be left out of the matches.
		Check(Find("$mft").total == 0
			&& Find("orphan").matches.Count == 0,
			"NTFS's own files and entries whose folder is missing are never shown");
		// "annual xls" matches no name, so the words are combined with AND, not OR.
		Check(Find("annual pdf").total == 1
			&& Find("annual xls").total == 0
			&& Find("documents").matches.Single().dir,
			"every word must match; folders are found too");

		// The change layer: writes that move or rename nothing change nothing, renames and
		// moves are read from the journal, and a deletion hides the entry.
		index.Apply(Entry(0x0001000000000103, 0x0001000000000102, "Annual Report.pdf", reason: 0x2));      // written to
		index.Apply(Entry(0x0001000000000100, 0x0005000000000005, "Users", true, 0x80000000));            // closed
		// Only the written-to and closed records have been applied so far; neither may add an
		// entry.
		Check(index.Changes == 0, "writes to files whose name and folder stay the same add nothing to the change layer");
		index.Apply(Entry(0x0001000000000103, 0x0001000000000102, "Annual Report.pdf", reason: 0x1000));  // renamed
		index.Apply(Entry(0x0001000000000103, 0x0001000000000101, "Budget 2026.pdf", reason: 0x2000));    // moved up one folder
		Check(Find("report").total == 0
			&& Find("budget").matches.Single().path
				== @"C:\Users\me\Budget 2026.pdf",
			"a rename and move from the journal replaces the old name and place");
		index.Apply(Entry(0x0001000000000102, 0x0001000000000101, "Papers", true, 0x2000));               // renamed folder
		index.Apply(Entry(0x0001000000000105, 0x0001000000000102, "receipt.png", reason: 0x100));         // created after the rename
		Check(Find("receipt").matches.Single().path
			== @"C:\Users\me\Papers\receipt.png",
			"a renamed folder changes the paths of what is in it, new files included");
		index.Apply(Entry(0x0001000000000104, 0x0001000000000101, "notes.txt", reason: 0x80000200));     // deleted
		// Expects four although five changes were applied. File 103 is both renamed and moved, so
		// the count is per changed entry, not per journal record.
		Check(Find("notes").total == 0
			&& index.Changes == 4,
			"a deletion hides the entry; the change layer counts what changed");
		// The rebuild lists only "Users". Everything else, including the entries from the change
		// layer, must disappear.
		index.Build(each => each(Entry(0x0001000000000100, 0x0005000000000005, "Users", true)));          // rebuilt from the file table
		Check(index.Changes == 0
			&& Find("budget").total == 0
			&& Find("users").total == 1,
			"a rebuild from the file table replaces the base and empties the change layer");

		// Recycle Bin entries have paths, but searches leave them out.
		var bin = new VolumeIndex(@"E:\", 0x0005000000000005);
		bin.Build(each => { foreach (var entry in new[]
		{
			Entry(0x0001000000000300, 0x0005000000000005, "$Recycle.Bin", true),
			Entry(0x0001000000000301, 0x0001000000000300, "S-1-5-21-1", true),
			Entry(0x0001000000000302, 0x0001000000000301, "$RABC123.txt"),
			Entry(0x0001000000000303, 0x0005000000000005, "visible.txt"),
		}) each(entry); });
		bin.Apply(Entry(0x0001000000000304, 0x0001000000000301, "$RXYZ.docx", reason: 0x100));
		// The root's own reference must resolve to the bare drive root.
		Check(bin.PathOfFile(0x0001000000000302) == @"E:\$Recycle.Bin\S-1-5-21-1\$RABC123.txt"
			&& bin.PathOfFile(0x0001000000000304) == @"E:\$Recycle.Bin\S-1-5-21-1\$RXYZ.docx"
			&& bin.PathOfFile(0x0005000000000005) == @"E:\",
			"names in $ folders at the root have paths, new ones too, so changes in them can be told");
		// Both the base entry and the one applied afterwards are left out of searches, as is the
		// $Recycle.Bin folder itself, while a normal name at the root is still found.
		Check(FindBoth(bin, "rabc").total == 0 && FindBoth(bin, "rxyz").total == 0
			&& FindBoth(bin, "recycle").total == 0
			&& FindBoth(bin, "visible").total == 1,
			"but searches leave them out");

		// The service's setup copy: the program and its folders, and none of the user's data,
		// updates or old releases.
		var folder = Path.Combine(runtime, "index-setup-" + Guid.NewGuid().ToString("N")[..8]);
		// The set mixes wanted files with a data folder, an update archive and an old release
		// folder, so the expected list tests the exclusions as well as the inclusions.
		foreach (var file in new[] { "BrariVo.exe", "BrariVo.dll",
			@"fonts\a.ttf", @"runtime\settings.json", @"release-0.9.3\BrariVo.exe", @"updates\x.zip", @"de\BrariVo.resources.dll" })
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file))!);
			File.WriteAllText(Path.Combine(folder, file), "x");
		}
		try
		{
			// Both sides are sorted, so the check does not depend on the order the folder is
			// walked in.
			Check(IndexServiceSetup.FilesToCopy(folder).OrderBy(f => f)
				.SequenceEqual(new[] { @"de\BrariVo.resources.dll", @"fonts\a.ttf", "BrariVo.dll",
					"BrariVo.exe" }.OrderBy(f => f)),
				"the service's copy takes the program and its folders, never the data folder, updates or old releases");
		}
		finally
		{
			// Removes the temporary folder even when the check throws.
			Directory.Delete(folder, recursive: true);
		}
		Check(IndexServiceSetup.Folder.EndsWith(@"\BrariVo Service", StringComparison.Ordinal)
			&& IndexServiceSetup.Folder.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), StringComparison.OrdinalIgnoreCase),
			"the service runs from Program Files, where only administrators can write");

		// Who may use the service: the account that installed it is added to the service's
		// security once, with the rights to see, start and stop it.
		var baseSddl = new RawSecurityDescriptor("D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCLCSWLOCRRC;;;IU)");
		var bases = new byte[baseSddl.BinaryLength];
		baseSddl.GetBinaryForm(bases, 0);
		// Adds the same account twice. The check below expects three entries, so the second call
		// must not add a duplicate.
		var withUser = IndexServiceSetup.WithUsers(IndexServiceSetup.WithUsers(bases, ["S-1-5-21-1-2-3-1001"]), ["S-1-5-21-1-2-3-1001"]);
		var acl = new RawSecurityDescriptor(withUser, 0).DiscretionaryAcl.OfType<CommonAce>().ToArray();
		Check(acl.Length == 3 && acl[2].SecurityIdentifier.Value == "S-1-5-21-1-2-3-1001"
			&& acl[2].AccessMask == 0xB4 && (acl[2].AccessMask & 0xF0000 & ~0x20000) == 0,
			"the installing account may see, start and stop the service, nothing more, and is added once");

		// The pipe's messages survive a round trip.
		reply = new IndexReply("find", [new IndexHitWire(@"C:\a.txt", false, 5, 638_000_000_000_000_000)],
			1, false, [new IndexDrive(@"C:\", 10, 0, DateTime.UnixEpoch, "live", null)], "0.9.15", "live", 0);
		var echoed = JsonSerializer.Deserialize<IndexReply>(JsonSerializer.Serialize(reply));
		Check(echoed is { Hits: [{ Path: @"C:\a.txt", Bytes: 5 }], Drives: [{ Files: 10 }] }, "the pipe's messages survive a round trip");

		// Access: the installing account reaches its pipe, others do not.
		var sid = WindowsIdentity.GetCurrent().User!.Value;
		var answer = AnswerPipe([sid]);
		Check(answer is { Version: "0.9.15" } && answer.Hits is { Length: 1 },
			"the account that installed the service can open its pipe and talk to it");
		Check(AnswerPipe(["S-1-5-21-1-2-3-1001"]) is null,
			"an account not on the service's list cannot open its pipe");

		// A newer service's timings, and those of one that knows nothing of them, still read.
		Check(IndexClient.State(out _) <= IndexServiceState.NotInstalled,
			"the service's state can be read without administrator rights");
		var timings = new SearchTimings(12.5, 3.25, 7, 301, false, MaxDirectoryMs: 1.5, MaxItemMs: 0.5,
			HandlerMs: 4012.3, Steps:
			[
				new SearchStep("prepared", 0.4, "declined"),
				new SearchStep("ordered", 3500, "expired, started again"),
				new SearchStep("streamed", 210, "answered"),
			], OrderBuilds: 2, OrderBuildMs: 3400, OrderBuildsRefused: 1, Streamed: true, OrderCacheBytes: 123_456_789);
		// The timings are attached with "with", because the constructor used here does not take
		// them.
		var sent = JsonSerializer.Serialize(new IndexReply("search5", [], 0, false, [], "0.34.0", "live", 0) with { Timings = timings });
		// Reading with the 0.33.0 shape proves that the extra fields a newer service sends are
		// skipped rather than rejected.
		var old = JsonSerializer.Deserialize<IndexReply033>(sent);
		Check(old?.Timings is { PrepareMs: 12.5, AccessMs: 3.25, Directories: 7, Items: 301, Reused: false, MaxDirectoryMs: 1.5, MaxItemMs: 0.5 },
			"a 0.33.0 client reads a newer service's timings and skips the fields it does not know");
		var replyOld = JsonSerializer.Deserialize<IndexReply>(JsonSerializer.Serialize(new IndexReply033("search5",
			new SearchTimings033(12.5, 3.25, 7, 301, true, MaxDirectoryMs: 1.5, MaxItemMs: 0.5))));
		// Fields missing from an older reply must come back as null, not as zero, so "unknown" can
		// be told apart from a real zero.
		Check(replyOld?.Timings is { PrepareMs: 12.5, AccessMs: 3.25, Directories: 7, Items: 301, Reused: true }
			&& replyOld.Timings.HandlerMs is null && replyOld.Timings.Steps is null
			&& replyOld.Timings.OrderBuilds is null && replyOld.Timings.LockWaitMs is null && replyOld.Timings.Streamed is null
			&& replyOld.Timings.OrderCacheBytes is null,
			"a newer client reads a 0.33.0 service's timings, the new fields as unknown");
		var live = JsonSerializer.Deserialize<IndexReply>(sent)?.Timings;
		// The step list is matched by position, so the order of the steps survives the round trip.
		Check(live is { HandlerMs: 4012.3, OrderBuilds: 2, OrderBuildsRefused: 1, Streamed: true, OrderCacheBytes: 123_456_789,
				Steps: [_, var ordered, _] }
			&& ordered == new SearchStep("ordered", 3500, "expired, started again"),
			"a newer client reads every field a newer service sends");
		Console.WriteLine($"PASS {checks} index service checks.");

		// The fast search checks run next, with the same runtime folder.
		FastSearchTests.Run(runtime);
	}

	// The reply and its timings as version 0.33.0 knew them; a newer service's reply still
	// reads in this form, and a newer client reads this older form.
	private sealed record IndexReply033(string Op, SearchTimings033? Timings = null);

	private sealed record SearchTimings033(double PrepareMs, double AccessMs, int Directories, int Items,
		bool Reused, double MaxDirectoryMs = 0, double MaxItemMs = 0);

	// Searches another drive index with the same limits as the main one.
	private static (List<(string path, bool dir, int rank)> matches, int total) FindBoth(VolumeIndex at, string query)
		=> VolumeIndex.Terms(query) is var (t, s) ? at.Find(t, s, 100, 100_000, default) : default;
}
