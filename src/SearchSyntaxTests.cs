/*
 * Self-check routine for the search language, run through its single entry point. It moves in
 * stages: name and path matching on SearchPattern, parse errors and canonical text in
 * SearchSyntax, then SearchDefinition resolving into a SearchRequest against a fixed clock and
 * time zone. After that come the command-bar folder prefix and quoting helpers, and finally
 * IndexSearch over a small in-memory VolumeIndex. Every assertion goes through one local Check, so
 * the first false condition throws with its description and later stages never run. The folder set
 * used by the quoting helper is changed part-way through, so the quoting checks depend on their
 * order.
 */
using System.Text;

namespace BrariVo;

/// <summary>SearchPattern and SearchSyntax checks.</summary>
public static class SearchSyntaxTests
{
    public static void Run(string runtime)
    {
        // Counts passed checks only. Because a failure throws before the increment, the total
        // printed at the end is the number of assertions in the method.
        int checks = 0;
        void Check(bool value, string text)
        {
            if (!value) throw new InvalidOperationException("Search syntax: " + text);
            checks++;
        }

        // ---- matching ----------------------------------------------------------------------------
        Check(Matches("*.fbx", "Car.FBX") && !Matches("*.fbx", "car.fbx.meta")
            && Matches("car fbx", "my_car.fbx") && !Matches("car obj", "car.fbx"),
            "plain words and globs keep their meaning");
        // The spaced form proves that spaces around | do not split the alternatives into separate
        // AND words.
        Check(Matches("fbx|obj", "a.obj") && Matches("fbx | obj", "a.fbx") && !Matches("fbx|obj", "a.blend"),
            "| is OR, with or without spaces");
        // Grouping is "car AND (fbx OR obj)": bus.obj satisfies the OR but not "car", so it fails.
        Check(Matches("car fbx|obj", "car.obj") && !Matches("car fbx|obj", "bus.obj"),
            "OR binds tighter than AND");
        Check(Matches("*.fbx !temp", "car.fbx") && !Matches("*.fbx !temp", "temp_car.fbx") && Matches("!temp", "car.fbx"),
            "! excludes, also on its own");
        // The last case shows unquoted words may appear in any order in the name ("car_my" still
        // matches "my car").
        Check(Matches("\"my car\"", "My Car.fbx") && !Matches("\"my car\"", "my_car.fbx") && Matches("my car", "car_my"),
            "quotes keep spaces; unquoted words stay independent");
        Check(Matches("ext:fbx;obj", "a.FBX") && Matches("ext:.obj", "a.obj") && !Matches("ext:fbx", "fbx.txt")
            && Matches("!ext:tmp", "a.fbx"),
            "ext: lists extensions and can be excluded");
        Check(Matches("*.*", "README") && Matches("*", "folder"), "both match-all forms include extensionless names");

        // path words
        var path = new SearchPattern("work\\export *.fbx");
        // The name-only Matches call passes on "car.fbx" even though the name lacks "work\export".
        // The path word is left to MatchesPath, which compares against the full path regardless of
        // case.
        Check(path.NeedsPath && path.Matches(Encoding.UTF8.GetBytes("car.fbx"))
            && path.MatchesPath(@"C:\WORK\Export\car.fbx")
            && !path.MatchesPath(@"C:\Temp\car.fbx") && !path.MatchesPath(@"C:\WORK\Export\car.obj"),
            "words with \\ match the full path, after the name test");
        Check(new SearchPattern(@"*\fbx\*.fbx").MatchesPath(@"C:\a\fbx\b.fbx")
            && !new SearchPattern(@"*\fbx\*.fbx").MatchesPath(@"C:\a\obj\b.fbx"),
            "path globs match the whole path");
        Check(new SearchPattern(@"!\cache\ *.png").MatchesPath(@"C:\proj\icon.png")
            && !new SearchPattern(@"!\cache\ *.png").MatchesPath(@"C:\proj\cache\icon.png"),
            "excluded path words remove whole folders");
        // Anchor is the literal byte run every match must contain. "*.fbx" and "ext:fbx" both give
        // ".fbx", while an OR or a negated word gives none, because no single literal is required.
        Check(new SearchPattern("*.fbx").Anchor.SequenceEqual(".fbx"u8.ToArray())
            && new SearchPattern("ext:fbx").Anchor.SequenceEqual(".fbx"u8.ToArray())
            && new SearchPattern("fbx|obj").Anchor.Length == 0 && new SearchPattern("!temp").Anchor.Length == 0,
            "only required words steer the byte scan");

        // the per-row OR path allocates nothing
        var or = new SearchPattern("ext:fbx;obj");
        var row = "car.obj"u8.ToArray();
        // Warm-up call, so one-time first-call allocations fall outside the measured window.
        or.Matches(row);
        long before = GC.GetAllocatedBytesForCurrentThread();
        for (int i = 0; i < 10_000; i++) or.Matches(row);
        // The budget is 1024 bytes over 10,000 calls, under a tenth of a byte per call, so any
        // per-row allocation would exceed it.
        Check(GC.GetAllocatedBytesForCurrentThread() - before < 1024, "OR and extension matching allocate nothing per row");

        // ---- parsing -----------------------------------------------------------------------------
        Check(Invalid("ext:") && Invalid("ext:*.fbx") && Invalid("dm:") && Invalid("dm:someday")
            && Invalid("size:>1mb") && Invalid("file: folder:") && Invalid("dm:today dm:week")
            && Invalid("a|dm:today") && Invalid("!file:"),
            "invalid modifiers explain themselves");
        // Seventeen words ("w0".."w16") must be rejected and sixteen accepted, pinning the limit
        // exactly at 16.
        Check(Invalid(string.Join(' ', Enumerable.Range(0, 17).Select(i => "w" + i))) && !Invalid(string.Join(' ', Enumerable.Range(0, 16).Select(i => "w" + i))),
            "at most 16 words");
        // Advanced marks text using syntax beyond plain words and globs: OR, ext:, path words or
        // quotes. Plain "*.fbx car" is not flagged.
        Check(!SearchSyntax.Parse("*.fbx car").Advanced && SearchSyntax.Parse("a|b").Advanced
            && SearchSyntax.Parse("ext:fbx").Advanced && SearchSyntax.Parse(@"work\ x").Advanced
            && SearchSyntax.Parse("\"a b\"").Advanced,
            "older services are only refused what they would misread");
        // Surrounding spaces are trimmed, runs of spaces collapse, text is lowercased and "*.*"
        // becomes "*". So "  *.*   Car|OBJ " yields "* car|obj", and quotes are kept.
        Check(SearchPattern.Canonical("  *.*   Car|OBJ ") == "* car|obj"
            && SearchPattern.Canonical("\"My Car\"") == "\"my car\"",
            "canonical text is stable for caches");

        // ---- request composition -----------------------------------------------------------------
        var now = new DateTimeOffset(2026, 11, 6, 15, 30, 0, TimeSpan.Zero);
        // A fixed instant and named zone make every resolved UTC bound below reproducible. The
        // expected bounds show this zone two hours ahead of UTC at that instant, so local midnight
        // is 22:00 UTC the day before.
        var zone = TimeZoneInfo.FindSystemTimeZoneById("FLE Standard Time");
        // Resolves text on top of a definition. The with-expression swaps in only the query, so
        // folder, kind and date from the basis survive unless the text overrides them.
        SearchRequest Q(string text, SearchDefinition basis = null)
        {
            var d = basis ?? new SearchDefinition("", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true);
            return (d with { Query = text }).Resolve(now, zone);
        }

        var scoped = Q(@"C:\WORK *.png");
        Check(scoped.Folder == @"C:\WORK" && scoped.Recursive && scoped.Query == "*.png", "a leading folder scopes the search");
        // The split is at the last backslash, so a drive root keeps its trailing backslash ("C:\")
        // and still forms a valid folder.
        Check(Q(@"C:\WORK\*.fbx") is { Folder: @"C:\WORK" } a && a.Query == "*.fbx"
            && Q(@"C:\*.fbx") is { Folder: @"C:\" } b && b.Query == "*.fbx", "folder\\pattern splits at the last backslash");
        Check(Q(@"""C:\My Folder"" *.png") is { Folder: @"C:\My Folder" } c && c.Query == "*.png", "quoted folders keep their spaces");
        // With no pattern after the folder, the query defaults to "*".
        Check(Q(@"C:\WORK") is { Folder: @"C:\WORK", Query: "*" }, "a folder alone lists everything below it");
        // A search command that says nothing but a folder is that folder:
        // pasting one into Search lists its entire subtree.
        var pasted = new SearchDefinition(@"C:\Some\Folder", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true).Resolve(now, zone);
        Check(pasted is { Folder: @"C:\Some\Folder", Query: "*", Recursive: true, Kind: SearchKind.Both },
            "a pasted folder scopes an all-names search to the entire subtree");
        // Same as the previous case with one trailing space, which must not turn the folder into a
        // folder-plus-empty-query split.
        var pastedEdge = new SearchDefinition(@"C:\Some\Folder ", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true).Resolve(now, zone);
        Check(pastedEdge is { Folder: @"C:\Some\Folder", Query: "*", Recursive: true, Kind: SearchKind.Both },
            "a trailing space keeps the pasted folder's entire-subtree search");
        Check(Q("folder: export") is { Kind: SearchKind.Folders, Query: "export" }
            && Q("file:*.fbx") is { Kind: SearchKind.Files, Query: "*.fbx" }, "file: and folder: set the kind");

        var today = Q("*.fbx dm:today");
        // "Today" runs from local midnight to the next local midnight. In the two-hours-ahead zone
        // both bounds fall at 22:00 UTC, one day apart.
        Check(today.Query == "*.fbx" && today.ModifiedFromUtc == new DateTime(2026, 11, 5, 22, 0, 0, DateTimeKind.Utc)
            && today.ModifiedUntilUtc == new DateTime(2026, 11, 6, 22, 0, 0, DateTimeKind.Utc),
            "dm:today is the local calendar day");
        // Rolling windows start 24 hours or 7 days before the fixed instant, in UTC, with no
        // rounding to local days.
        Check(Q("dm:24h") is { } h24 && h24.ModifiedFromUtc == now.UtcDateTime.AddHours(-24)
            && Q("dm:week").ModifiedFromUtc == now.UtcDateTime.AddDays(-7), "rolling windows end now");
        // A month starts at local midnight on its first day (22:00 UTC the day before) and ends at
        // local midnight after its last day.
        Check(Q("dm:2026-11") is { ModifiedFromUtc: var f5, ModifiedUntilUtc: var u5 }
            && f5 == new DateTime(2026, 10, 31, 22, 0, 0, DateTimeKind.Utc) && u5 == new DateTime(2026, 11, 30, 22, 0, 0, DateTimeKind.Utc),
            "a month covers whole local days");
        // The upper bound of a closed range is the local midnight after its last day, so that
        // whole day is included. A ">=" range leaves the upper bound null.
        Check(Q("dm:2026-11-01..2026-11-05") is { ModifiedUntilUtc: var r }
            && r == new DateTime(2026, 11, 5, 22, 0, 0, DateTimeKind.Utc)
            && Q("dm:>=2026-11-05").ModifiedUntilUtc == null,
            "ranges include their last day; open ranges stay open");

        // typed text beats the popup, only where it speaks
        var fromPopup = new SearchDefinition("", @"D:\Assets", true, SearchKind.Folders, SearchDateMode.Past7Days, null, null, SearchSort.Modified, true);
        // The typed folder, "file:" and "dm:today" replace the popup's folder, Folders kind and
        // seven-day window. The date bound must equal the one from the earlier plain "dm:today"
        // request.
        var request = Q(@"C:\WORK file: dm:today x", fromPopup);
        Check(request is { Folder: @"C:\WORK", Kind: SearchKind.Files }
            && request.ModifiedFromUtc == today.ModifiedFromUtc, "typed modifiers win over the Filters popup");
        Check(Q("x", fromPopup) is { Folder: @"D:\Assets", Kind: SearchKind.Folders }, "the popup still applies when the text does not say otherwise");
        // Only a date typed in the text counts as relative here, so the request must be resolved
        // again whenever the clock moves.
        Check(new SearchDefinition("*.fbx dm:today", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true).IsRelativeDate
            && !new SearchDefinition("*.fbx", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true).IsRelativeDate,
            "typed dates re-resolve with the clock");
        // For text naming a folder and a kind but no date, the three flags are true, true, false.
        Check(new SearchDefinition(@"C:\WORK file: x", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true).TextOverrides
            is (true, true, false),
            "the Filters popup can say what the text overrides");

        // ---- the command bar: folder prefix + search ---------------------------------------------
        var folders = new HashSet<string>(new[] { @"C:\WORK", @"C:\WORK\My Project", @"C:\" }, StringComparer.OrdinalIgnoreCase);
        // "C:\WORK" and "C:\WORK\My Project" both exist. The longer one wins even though it
        // contains a space, and the rest after the separating space becomes the search.
        Check(SearchSyntax.SplitCommand(@"C:\WORK\My Project *.png", folders.Contains) is ({ } fp1, "*.png")
            && fp1 == @"C:\WORK\My Project", "the longest existing folder wins, spaces included");
        Check(SearchSyntax.SplitCommand(@"C:\WORK fbx export", folders.Contains) is (@"C:\WORK", "fbx export"),
            "the rest is the search");
        // "C:\Nope" is not in the set, so nothing is split off and the whole text stays the query
        // with no folder.
        Check(SearchSyntax.SplitCommand("*.fbx", folders.Contains) is (null, "*.fbx")
            && SearchSyntax.SplitCommand(@"C:\Nope *.fbx", folders.Contains) is (null, @"C:\Nope *.fbx"),
            "no folder prefix searches everywhere");
        Check(SearchSyntax.SplitCommand(@"""C:\WORK"" *.fbx", folders.Contains) is (@"C:\WORK", "*.fbx"),
            "quoted folders are accepted too");
        // This set is captured by the local QuoteFolderCommand below. The later Add changes what
        // every subsequent call sees.
        var existing = new HashSet<string>(new[] { @"C:\Program Files", @"C:\Program", @"C:\WORK" }, StringComparer.OrdinalIgnoreCase);
        string? QuoteFolderCommand(string text) => SearchSyntax.QuoteFolderCommand(text, existing.Contains);
        string? rewrite = QuoteFolderCommand(@"C:\Program Files");
        // Falling back to the unquoted text keeps the request non-null, so a missing rewrite fails
        // the check with a readable message instead of throwing.
        SearchRequest pasteRequest = Q(rewrite ?? @"C:\Program Files");
        Check(rewrite == @"""C:\Program Files""" && pasteRequest is
            { Folder: @"C:\Program Files", Query: "*", Recursive: true },
            $"a pasted folder with a space lists everything below the full folder (folder {pasteRequest.Folder}, names {pasteRequest.Query})");
        string? rewritePattern = QuoteFolderCommand(@"C:\Program Files *.dll");
        // "C:\Program" also exists, but the longer "C:\Program Files" is the one quoted, and the
        // "*.dll" after it is kept outside the quotes.
        Check(rewritePattern == @"""C:\Program Files"" *.dll"
            && Q(rewritePattern!) is { Folder: @"C:\Program Files", Query: "*.dll" },
            "the longest existing folder is quoted and the filename pattern is kept");
        Check(QuoteFolderCommand(@"C:\WORK") is null, "a path without spaces needs no rewrite");
        Check(QuoteFolderCommand(@"""C:\Program Files""") is null, "an already quoted path needs no rewrite");
        Check(QuoteFolderCommand(@"D:\Missing Folder *.dll") is null, "a missing folder leaves the query alone");
        Check(QuoteFolderCommand("Program Files") is null, "ordinary search words leave the query alone");

        // For returns the stored rewrite only when both the text and the number match those it was
        // built with. A different text or number yields null.
        var remembered = new CompactUi.QueryFolderRewrite(@"C:\Program Files", 1, @"""C:\Program Files""");
        Check(remembered.For(@"C:\Program Files", 1) == @"""C:\Program Files""" && remembered.For(@"C:\Program Files *.dll", 2) == null && remembered.For(@"C:\Program Files", 3) == null,
            "a completed classification applies only to the text that was classified");
        // Typing or deleting one character inside a folder name is never a whole-folder edit, so a folder met
        // on the way is not quoted under the caret: Documents falls out of "...\My Documents" as you type it.
        Check(!CompactUi.WholeFolderEdit(@"C:\Program File", @"C:\Program Files")
            && !CompactUi.WholeFolderEdit(@"C:\Program Files", @"C:\Program File"),
            "typing or deleting one character is not a whole path: a folder met on the way is not quoted under the caret");
        // Going from empty, or from an unrelated short path, to a full folder path adds many
        // characters in one edit and so counts as a paste.
        Check(CompactUi.WholeFolderEdit("", @"C:\Program Files") && CompactUi.WholeFolderEdit(@"C:\WORK", @"C:\Program Files"),
            "an edit that adds several characters at once is a paste, looked at straight away");
        // Replacing a long selection with a full path is a paste even though the text gets
        // shorter. Replacing it with one character is not.
        Check(CompactUi.WholeFolderEdit(@"C:\Users\me\Documents\Projects", @"C:\Program Files")
            && !CompactUi.WholeFolderEdit(@"C:\Users\me\Documents", "x"),
            "a paste over a longer selection is still a paste; one character typed over a selection is not");
        // Adds a nested folder so the next calls can merge a quoted folder with the path that
        // continues after its closing quote.
        existing!.Add(@"C:\Program Files\Common Files");
        string? rewriteDeep = QuoteFolderCommand(@"""C:\Program Files""\Common Files");
        SearchRequest rewriteDeepRequest = Q(rewriteDeep ?? "");
        Check(rewriteDeep == @"""C:\Program Files\Common Files""" && rewriteDeepRequest is
            { Folder: @"C:\Program Files\Common Files", Query: "*" },
            $"a quoted folder continued after its closing quote is one path again ({rewriteDeep}: folder {rewriteDeepRequest.Folder}, names {rewriteDeepRequest.Query})");
        // "C:\Program Files\Comm" is not in the set, so no merged quote is produced.
        Check(QuoteFolderCommand(@"""C:\Program Files""\Comm") is null,
            "a continued path that names no folder yet is left alone");
        // The backslash before the wildcard keeps the spaced folder and pattern as one path. The
        // whole thing is quoted, and resolving splits it at the last backslash.
        string? rewriteAfterWildcard = QuoteFolderCommand(@"C:\Program Files\*.dll");
        SearchRequest rewriteAfterWildcardRequest = Q(rewriteAfterWildcard ?? "");
        Check(rewriteAfterWildcard == @"""C:\Program Files\*.dll""" && rewriteAfterWildcardRequest is
            { Folder: @"C:\Program Files", Query: "*.dll" },
            $"a wildcard straight after a folder with a space keeps the folder whole ({rewriteAfterWildcard}: folder {rewriteAfterWildcardRequest.Folder}, names {rewriteAfterWildcardRequest.Query})");
        // Without a space in the folder there is nothing to quote, and a missing folder is never
        // quoted.
        Check(QuoteFolderCommand(@"C:\WORK\*.dll") is null && QuoteFolderCommand(@"D:\Missing Folder\*.dll") is null,
            "a wildcard after a folder without spaces, or after a missing folder, is left alone");

        // ---- the engine: OR lists, extensions, path words, folder:, dm: --------------------------
        long basis = new DateTime(2026, 11, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
        // Each entry's second argument is its parent's number. WORK's parent is 5, the number
        // given to the index, so WORK sits directly under X:\ and the other entries hang below it.
        var index = new VolumeIndex("X:\\", 5);
        index.Build(each =>
        {
            each(new UsnEntry(200, 5, "WORK", true, 0, 0, 0, basis));
            each(new UsnEntry(201, 200, "Export", true, 0, 0, 0, basis));
            each(new UsnEntry(202, 200, "Cache", true, 0, 0, 0, basis));
            // The last argument is a tick count after the basis instant: 864000000000 ticks is one
            // day. So notes.txt is one day after it, bus.obj three, Export's car.fbx four and
            // Cache's car.fbx five.
            each(new UsnEntry(100, 201, "car.fbx", false, 0, 0, 0, basis + 3456000000000));
            each(new UsnEntry(101, 201, "bus.obj", false, 0, 0, 0, basis + 2592000000000));
            each(new UsnEntry(102, 202, "car.fbx", false, 0, 0, 0, basis + 4320000000000));
            each(new UsnEntry(103, 200, "notes.txt", false, 0, 0, 0, basis + 864000000000));
        }, fallback: true);
        // Searches only this index with the fixed clock, using filter delegates that accept
        // everything.
        NameResults Find(string text) => IndexSearch.Find([index], Q(text), _ => true, "ready", CancellationToken.None, _ => true);

        // The expected order follows modification time: Cache's car.fbx (five days), then Export's
        // car.fbx (four), then bus.obj (three). The failure message repeats the search to show the
        // actual paths and state.
        Check(Find("ext:fbx;obj").Hits.Select(h => h.Path).SequenceEqual(
            [@"X:\WORK\Cache\car.fbx", @"X:\WORK\Export\car.fbx", @"X:\WORK\Export\bus.obj"]),
            "extension lists come newest first: " + string.Join(", ", Find("ext:fbx;obj").Hits.Select(h => h.Path)) + " / " + Find("ext:fbx;obj").State);
        Check(Find(@"export\ *.fbx").Hits.Single().Path == @"X:\WORK\Export\car.fbx"
            && Find(@"*.fbx !\cache\").Hits.Single().Path == @"X:\WORK\Export\car.fbx", "path words include and exclude folders");
        // The bare folder yields its two files, car.fbx and bus.obj, and no folders since Export
        // has no subfolders.
        Check(Find(@"X:\WORK\Export").Hits.Length == 2
            && Find(@"X:\WORK\Cache *.fbx").Hits.Single().Path == @"X:\WORK\Cache\car.fbx", "a typed folder scopes the engine");
        // WORK has no "e" in its name, so only Cache and Export are returned.
        Check(Find("folder: e").Hits.Select(h => h.Name).SequenceEqual(["Cache", "Export"]), "folder: returns folders only");
        // Export's car.fbx is four days after UTC midnight, which is 02:00 local time on the
        // requested day. Cache's copy, one day later, falls outside that day.
        Check(Find("dm:2026-11-05").Hits.Select(h => h.Path).SequenceEqual([@"X:\WORK\Export\car.fbx"]),
            "dm: dates filter in the engine, by local day");
        // "car" matches both car.fbx entries and "bus" matches bus.obj, which "!obj" then removes,
        // leaving two hits.
        Check(Find("car|bus !obj").Hits.All(h => h.Name == "car.fbx") && Find("car|bus !obj").Hits.Length == 2,
            "OR and NOT combine in the engine");

        Console.WriteLine($"Search syntax: {checks} checks passed.");
    }

    /// <summary>
    /// The name is lowercased before encoding, so mixed-case names such as "Car.FBX" reach the
    /// matcher as lowercase bytes.
    /// </summary>
    private static bool Matches(string pattern, string name) =>
        new SearchPattern(pattern).Matches(Encoding.UTF8.GetBytes(name.ToLowerInvariant()));

    /// <summary>
    /// Only InvalidOperationException counts as a rejection. Any other exception from Parse
    /// propagates and aborts the run.
    /// </summary>
    private static bool Invalid(string text)
    {
        try { SearchSyntax.Parse(text); return false; }
        catch (InvalidOperationException) { return true; }
    }
}
