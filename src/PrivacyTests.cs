/*
 * Runs the privacy checks against usage statistics and the data folder helper inside a throwaway
 * folder under the runtime, with a clock that the test moves forward by hand. Sessions and
 * observations are counted, previewed as JSON, and then finished days are posted through a fake
 * HTTP handler that records each request and answers with one fixed status. The same folder then
 * holds a fake runtime layout for measuring and for the guarded delete helper. Checks run in order
 * and share state on disk, so each step relies on what earlier steps left behind.
 */
using System.Net;
using System.Text.Json;

namespace BrariVo;

/// <summary>
/// Exercises usage statistics and the folder helper: counts stay local and bucketed, days are
/// sent once each to the report address, off means nothing is kept, and the data folder is only
/// deleted when it is the application's.
/// </summary>
public static class PrivacyTests
{
	/// <summary>Runs the checks, throwing on the first mismatch.</summary>
	public static void Run(string runtime)
	{
		// Counts passed checks for the closing PASS line; Check throws before counting a failure.
		int checks = 0;
		// A full GUID in the name keeps this run's folder apart from anything else under the
		// runtime.
		var folder = Path.Combine(runtime, "privacy-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);

		try
		{
			var now = new DateTime(2026, 10, 10, 9, 0, 0, DateTimeKind.Utc);
			// The lambda reads the captured now variable, so reassigning now later moves the
			// statistics' clock without waiting.
			var statistics = new UsageStatistics(folder, () => now);

			Check(statistics.Pending().Length == 0 && !Directory.Exists(statistics.Folder),
				"nothing is kept before a session is counted");

			statistics.BeginSession("0.9.2", "stable", 1.3f);
			// 75 minutes pass before Observe, which the check expects to fall in the "1-4h"
			// bucket; 54,000 is expected as "10k-100k" and a scale of 1.3 as "1.25".
			now = now.AddMinutes(75);
			statistics.Observe(
				new[] { "Process", "FolderMap", "NotAPanel" },
				new[] { "follow", "telemetry" },
				54_000L,
				1.3f);
			// The crash plus the second BeginSession are what make the preview show 2 sessions and
			// 1 crash.
			statistics.NoteCrash();
			statistics.BeginSession("0.9.2", "stable", 1.3f);

			var report = statistics.Preview("0.9.2", "stable", 1.3f);
			using (var document = JsonDocument.Parse(report))
			{
				var root = document.RootElement;
				Check(root.GetProperty("sessions").GetInt32() == 2
					&& root.GetProperty("crashes").GetInt32() == 1
					&& root.GetProperty("longestSession").GetString() == "1-4h"
					&& root.GetProperty("largestFolder").GetString() == "10k-100k"
					&& root.GetProperty("uiScale").GetString() == "1.25",
					"today's counts accumulate in coarse buckets");

				var panels = root.GetProperty("panels");
				// "NotAPanel" and "telemetry" must be dropped, and the panels come back as
				// FolderMap then Process, not in the order they were given.
				Check(panels.EnumerateArray().Select(p => p.GetString()).SequenceEqual(["FolderMap", "Process"])
					&& root.GetProperty("features").EnumerateArray().Single().GetString() == "follow",
					"only known panel kinds and features are kept");

				Check(root.EnumerateObject().Select(p => p.Name).OrderBy(n => n, StringComparer.Ordinal)
					.SequenceEqual(["channel", "crashes", "day", "features", "largestFolder", "longestSession",
						"os", "panels", "schema", "sessions", "uiScale", "version"]),
					"a report has exactly the documented fields and no identifier");
			}

			// Names under three characters are skipped, because they could turn up in the JSON by
			// chance.
			foreach (var name in new[] { Environment.UserName, Environment.MachineName, folder, runtime })
				Check(name.Length < 3 || !report.Contains(name, StringComparison.OrdinalIgnoreCase),
					"a report names no user, computer or path");

			Check(statistics.Pending().Length == 0, "today's report waits until the day is over");

			// Moving a day ahead finishes 2026-10-10, so its two sessions become the one pending
			// report.
			now = now.AddDays(1);
			statistics.BeginSession("0.9.2", "stable", 1f);
			var pending = statistics.Pending();
			Check(pending.Length == 1 && pending[0].Report.Day == "2026-10-10" && pending[0].Report.Sessions == 2,
				"a finished day becomes one pending report");

			var refused = new Server(HttpStatusCode.ServiceUnavailable);
			// The return value is the number of days sent; a 503 answer sends none and keeps the
			// day on disk.
			Check(statistics.SendPendingAsync("https://example.invalid", refused).GetAwaiter().GetResult() == 0
				&& statistics.Pending().Length == 1,
				"a day the server could not take stays for later");

			var accepted = new Server(HttpStatusCode.Accepted);
			Check(statistics.SendPendingAsync("https://example.invalid", accepted).GetAwaiter().GetResult() == 1
				&& statistics.Pending().Length == 0
				&& accepted.Bodies.Single().StartsWith("/v1/usage {", StringComparison.Ordinal),
				"a sent day is posted once to /v1/usage and deleted");

			// 2026-09-01 is more than 14 days before the clock's 2026-10-11, so reading pending
			// removes the file.
			File.WriteAllText(Path.Combine(statistics.Folder, "2026-09-01.json"), "{}");
			Check(statistics.Pending().Length == 0
				&& !File.Exists(Path.Combine(statistics.Folder, "2026-09-01.json")),
				"days older than 14 are dropped unsent");

			File.WriteAllText(Path.Combine(statistics.Folder, "2026-10-09.json"), "{not json");
			// Single also confirms that the day sent earlier is gone, leaving only this damaged
			// one.
			Check(statistics.Pending().Single().Report.Sessions == 0,
				"a damaged day file is read as empty rather than failing");

			statistics.Clear();
			Check(!Directory.Exists(statistics.Folder) && statistics.Pending().Length == 0,
				"turning statistics off deletes everything kept for them");

			// The arguments act as minutes here: 5 gives "<10m" and 300 gives ">4h".
			Check(UsageStatistics.SessionBucket(5) == "<10m"
				&& UsageStatistics.SessionBucket(300) == ">4h"
				&& UsageStatistics.FolderBucket(0) == "none"
				&& UsageStatistics.FolderBucket(2_000_000) == ">1M"
				&& UsageStatistics.Scale(1.10f) == "1.00"
				&& UsageStatistics.Scale(float.NaN) == "1.00",
				"buckets and scale rounding");

			// The data folder is measured and only deleted when it is ours.
			var runtimeFolder = Path.Combine(folder, "runtime");
			Directory.CreateDirectory(Path.Combine(runtimeFolder, "roots", "c"));
			File.WriteAllText(Path.Combine(runtimeFolder, "settings.json"), "{}");
			File.WriteAllBytes(Path.Combine(runtimeFolder, "roots", "c", "cache.sqlite"), new byte[4096]);
			File.WriteAllBytes(Path.Combine(runtimeFolder, "session-activity.sqlite"), new byte[1024]);

			var parts = DataFolder.Measure(runtimeFolder);
			// The 4096-byte cache must come first, ahead of the 1024-byte activity file and the
			// small settings file.
			Check(parts[0].Label == "Scan caches" && parts[0].Bytes == 4096
				&& parts.Any(p => p.Label == "Activity history")
				&& parts.Any(p => p.Label == "Settings and tabs"),
				"the folder is measured by kind, largest first");

			Check(DataFolder.SafeToDelete(runtimeFolder, out _),
				"a runtime folder with settings may be deleted");
			Check(!DataFolder.SafeToDelete(Path.GetPathRoot(runtimeFolder)!, out _)
					&& !DataFolder.SafeToDelete(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), out _)
					&& !DataFolder.SafeToDelete(Path.Combine(folder, "missing"), out _),
				"never a drive, a profile or a missing folder");

			var unrelated = Path.Combine(folder, "bare");
			Directory.CreateDirectory(unrelated);
			Check(!DataFolder.SafeToDelete(unrelated, out _),
				"never a folder without BrariVo's settings");

			// A packages folder makes the runtime look like a development checkout; it is removed
			// again so the helper's delete below can succeed.
			Directory.CreateDirectory(Path.Combine(runtimeFolder, "packages"));
			Check(!DataFolder.SafeToDelete(runtimeFolder, out var inUse)
					&& inUse.Contains("development", StringComparison.Ordinal),
				"never a development checkout's runtime, which holds the build's packages");
			Directory.Delete(Path.Combine(runtimeFolder, "packages"));

			// RunDelete returns 0 after deleting the folder and 1 when it refuses, as the next
			// check shows.
			var deleted = DataFolder.RunDelete(["--delete-data", runtimeFolder, "0", "--quiet"]);
			Check(deleted == 0 && !Directory.Exists(runtimeFolder),
				"the helper deletes the whole folder");

			var refusedDelete = DataFolder.RunDelete(["--delete-data", unrelated, "0", "--quiet"]);
			Check(refusedDelete == 1 && Directory.Exists(unrelated),
				"the helper checks again and refuses anything else");
		}
		finally
		{
			// Only IOException is swallowed, so a failed cleanup does not hide the result of the
			// checks; other errors still propagate.
			try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
		}

		Console.WriteLine($"PASS {checks} privacy checks.");

		void Check(bool value, string name)
		{
			if (!value)
				throw new InvalidOperationException("Privacy: " + name);
			checks++;
		}
	}

	/// <summary>An HTTP server that records what it receives and answers with one status.</summary>
	private sealed class Server : HttpMessageHandler
	{
		/// <summary>
		/// Every request gets this same status, which lets one instance stand for a refusing or an
		/// accepting server.
		/// </summary>
		private readonly HttpStatusCode status;

		/// <summary>The requests received, each as the path and body.</summary>
		public readonly List<string> Bodies;

		/// <summary>Creates a server that answers with one status.</summary>
		public Server(HttpStatusCode status)
		{
			this.status = status;
			Bodies = [];
		}

		protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
		{
			// Each entry is the path, a space, then the body, which is the form the "/v1/usage {"
			// check matches.
			Bodies.Add(request.RequestUri!.AbsolutePath + " " + await request.Content!.ReadAsStringAsync(token));
			return new HttpResponseMessage(status);
		}
	}
}
