
namespace BrariVo;

/// <summary>
/// Exercises the places watchlist: what counts as a first for a program, the tally of countries
/// each day, and that the history survives a restart with a damaged or missing file.
/// </summary>
public static class PlaceHistoryTests
{
	/// <summary>Runs the checks, throwing on the first mismatch.</summary>
	public static void Run(string runtime)
	{
		int checks = 0;

		// Days are cut at the UTC date, so start plus one day always lands on the next tally
		// whatever the hour.
		static DateTime Day(DateTime utc) => utc.Date;

		// A random suffix keeps runs apart; eight hex characters are enough for a scratch folder
		// deleted afterwards.
		var folder = Path.Combine(runtime, "places-history-" + Guid.NewGuid().ToString("N")[..8]);
		Directory.CreateDirectory(folder);

		try
		{
			// All observation times are offsets from this start, so the learning period and day
			// boundaries follow from the minutes added.
			var start = new DateTime(2026, 10, 11, 9, 0, 0, DateTimeKind.Utc);
			long revision = 0;

			var history = new PlaceHistory(folder, "LT", Day);
			Check(history.Home == "LT" && history.Snapshot.Home == "LT", "the home country is kept");

			// The first look remembers everything without calling anything new.
			history.Observe(
				NetworkFlow([
					Flow("browser", "8.8.8.8", "US"),
					Flow("browser", "1.1.1.1", "AU"),
					Flow("browser", "10.0.0.2", "", local: true),
					Flow("browser", "9.9.9.9", "")]),
				start);
			// The first Observe only remembers; four flows give two placed countries, because the
			// local and unplaced addresses drop out.
			var firstLook = history.Snapshot;
			Check(firstLook.Firsts.Length == 0 && firstLook.FirstsToday == 0,
				"a program seen for the first time learns quietly");
			Check(firstLook.Today.Length == 2
				&& firstLook.Today.Single(d => d.Country == "US") is { Addresses: 1 } day
				&& day.Programs is ["browser"],
				"today counts the placed countries; local and unplaced addresses are left out");

			// The same address later in the day does not count twice.
			history.Observe(
				NetworkFlow([Flow("browser", "8.8.8.8", "US"), Flow("browser", "8.8.4.4", "US")]),
				start.AddMinutes(2));
			Check(history.Snapshot.Today.Single(d => d.Country == "US").Addresses == 2,
				"each address counts once a day");

			// After its learning time, a country the program has not used before is a first contact.
			history.Observe(
				NetworkFlow([
					Flow("browser", "5.9.0.1", "DE"),
					Flow("browser", "5.9.0.2", "DE", state: "Time wait"),
					Flow("system", "3.3.3.3", "FR", state: "Established", pid: 0)]),
				start.AddMinutes(11));
			// Eleven minutes after the first look the browser is past its learning time, so DE is
			// new while US and AU are not.
			var afterWish = history.Snapshot;
			Check(afterWish.Firsts.Length == 1
				&& afterWish.Firsts[0] is { Program: "browser", Country: "DE", Address: "5.9.0.1" }
				&& afterWish.FirstsToday == 1,
				"after its learning time, a program's first connection to a new country is a first contact");
			// The FR flow is both established and PID 0, so it alone shows that PID 0 is left out;
			// the DE time-wait flow would only add an address.
			Check(afterWish.Today.All(d => d.Country != "FR"),
				"closing sockets and PID 0 are left out");

			// The same country again, and a later look, is nothing new.
			history.Observe(NetworkFlow([Flow("browser", "5.9.0.3", "DE")]), start.AddMinutes(12));
			Check(history.Snapshot.Firsts.Length == 1, "a country the program has used is not new again");

			// Tomorrow's connections are counted anew, and the list of first contacts stays.
			history.Observe(
				NetworkFlow([Flow("browser", "77.1.1.1", "SE")]),
				start.AddDays(1));
			var tomorrow = history.Snapshot;
			// SE is today's only country and today's only first; the DE first from yesterday
			// stays, giving two.
			Check(tomorrow.Today.Length == 1 && tomorrow.Today[0].Country == "SE" && tomorrow.FirstsToday == 1
				&& tomorrow.Firsts.Length == 2,
				"a new day starts a new tally; earlier first contacts stay listed");
			// Saving at the new day's time keeps the SE tally, so the restarted history still
			// lists it for today.
			history.Save(start.AddDays(1));

			// The history survives a restart, and what was learned before is remembered.
			var restarted = new PlaceHistory(folder, "LT", Day);
			// A known address on the same day adds nothing new, so any extra first here would come
			// from forgetting the saved history.
			restarted.Observe(
				NetworkFlow([Flow("browser", "8.8.8.8", "US")]), start.AddDays(1).AddMinutes(1));
			var afterRestart = restarted.Snapshot;
			Check(afterRestart.Firsts.Length == 2 && afterRestart.Today.Any(d => d.Country == "SE"),
				"the history survives a restart");

			// And a known program needs no new learning time.
			restarted.Observe(
				NetworkFlow([Flow("browser", "2.2.2.2", "JP")]), start.AddDays(1).AddMinutes(2));
			// JP only counts as a first if the browser's finished learning time was kept in the
			// file.
			Check(restarted.Snapshot.Firsts.Length == 3, "a known program needs no new learning time after a restart");

			// A fresh history ignores what is already open when it starts.
			var fresh = new PlaceHistory(null, "", Day);
			fresh.Observe(NetworkFlow([Flow("browser", "8.8.8.8", "US")]), start);
			fresh.Observe(
				NetworkFlow([Flow("browser", "8.8.8.8", "US"), Flow("installer", "8.8.4.4", "US")]),
				start.AddHours(2));
			// Both the program already open at start and the installer appearing two hours later
			// stay quiet, because everything on the history's first day is learned.
			Check(fresh.Snapshot.Firsts.Length == 0 && fresh.Snapshot.NewProgramsToday == 0,
				"during the history's first day no program is new on the internet");

			fresh.Observe(NetworkFlow([Flow("updater", "5.9.0.9", "DE")]), start.AddDays(1).AddMinutes(5));
			var newProgram = fresh.Snapshot;
			// A new program is flagged by NewProgram and counted in NewProgramsToday, not in
			// FirstsToday, which stays 0.
			Check(newProgram.Firsts.Length == 1
				&& newProgram.Firsts[0] is { Program: "updater", NewProgram: true, Country: "DE" }
				&& newProgram.NewProgramsToday == 1
				&& newProgram.FirstsToday == 0,
				"after it, a program's first connection ever is a first connection, apart from new countries");

			// A program new on the internet still learns its countries quietly.
			fresh.Observe(
				NetworkFlow([Flow("updater", "5.9.0.9", "DE"), Flow("updater", "3.3.3.4", "FR")]),
				start.AddDays(1).AddMinutes(8));
			// FR two minutes after updater's first contact falls inside its own learning time.
			Check(fresh.Snapshot.Firsts.Length == 1, "a program new on the internet still learns its countries quietly");

			// A file from before the history kept its start is counted from its earliest program.
			File.WriteAllText(
				Path.Combine(folder, "places.json"),
				"{\"Programs\":{\"C:\\\\APPS\\\\OLD\":{\"Name\":\"old\","
					+ "\"FirstSeenUtc\":\"2026-10-01T00:00:00Z\",\"LastSeenUtc\":\"2026-10-02T00:00:00Z\","
					+ "\"Countries\":[\"US\"]}}}");
			// The legacy file's only program was first seen on Oct 1, so start on Oct 11 is past
			// the first day and brand-new is reported.
			var legacy = new PlaceHistory(folder, "", Day);
			legacy.Observe(NetworkFlow([Flow("brand-new", "8.8.8.8", "US")]), start);
			Check(legacy.Snapshot.NewProgramsToday == 1,
				"a history from before it kept its start began with its earliest program");

			// A damaged file is set aside and the history begins again.
			File.WriteAllText(Path.Combine(folder, "places.json"), "{ not json");
			var damaged = new PlaceHistory(folder, "", Day);
			Check(damaged.Snapshot.Firsts.Length == 0, "a damaged file starts afresh");

			// The remembered programs stay bounded.
			var many = new PlaceHistory(null, "", Day);
			// 2050 programs over 250 addresses pass the bound of 2000; the later "late" flow
			// forces at least one eviction on top.
			var flows = Enumerable.Range(0, 2050).Select(i => Flow("p" + i, "8.8.8." + (i % 250), "US")).ToArray();
			many.Observe(NetworkFlow(flows), start);
			many.Observe(NetworkFlow([Flow("late", "8.8.8.8", "US")]), start.AddMinutes(1));
			// The bound must hold at exactly 2000, neither dropping nor keeping the overflow.
			Check(many.ProgramCount == 2000, $"the programs remembered are bounded ({many.ProgramCount})");

			// An address used by many programs leaves one row.
			Check(many.Snapshot.Today.Single().Addresses == 250, "an address used by many programs counts once");

			// ------------------------------------------------------------------ helpers

			NetworkSnapshot NetworkFlow(params NetworkFlow[] flows)
				=> NetworkSnapshot.Empty with
				{
					Revision = Interlocked.Increment(ref revision),
					Enabled = true,
					Flows = flows,
				};

			// The flow id joins program and address, so a shared address used by two programs is
			// still two flows.
			NetworkFlow Flow(string program, string address, string country, bool local = false,
				string state = "Established", int pid = 10)
				=> new(
					"flow:" + program + address, "process:" + program, pid, program,
					@"C:\Apps\" + program, "TCP", "192.168.1.5", 50000, address, 443,
					state, start, start, 0, 0, 0, 0, false, false,
					local ? PeerPlace.Local : country.Length == 0 ? null
						: new PeerPlace(country, country == "US" ? "Google LLC" : "", 1, false));
		}
		finally
		{
			// Cleanup ignores IOException so a locked file does not hide the check that failed.
			try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
		}

		Console.WriteLine($"PASS {checks} place history checks.");

		void Check(bool value, string name)
		{
			if (!value)
				throw new InvalidOperationException("Place history: " + name);
			checks++;
		}
	}
}
