/*
 * Exercises the address-line classifier against an in-memory set of folders and one file. It then
 * checks how a search view is written back to the address line, how the shown scope is picked, and
 * how an address search becomes a location. Every probe of the fake disk is logged in asked, so a
 * case can prove it never touched the disk. Each check throws on its first failed condition and
 * otherwise bumps a counter printed at the end.
 */
using System;
using System.Collections.Generic;

namespace BrariVo;

public static class AddressSearchTests
{
    public static void Run(string runtime)
    {
        int checks = 0;
        // Both sets compare case-insensitively and hold normalized forms, so a probe such as
        // c:\work\ matches C:\WORK only after Paths.Normalize has run on it.
        var folders = new HashSet<string>(
            new[] { @"C:\", @"C:\WORK", @"C:\WORK\Export", @"C:\WORK\My Project", @"C:\Users\lorravik" },
            StringComparer.OrdinalIgnoreCase);
        var files = new HashSet<string>(new[] { @"C:\WORK\car.fbx" }, StringComparer.OrdinalIgnoreCase);
        var asked = new List<string>();
        // Logs the probed path before answering. A Normalize failure on malformed text becomes
        // false, so odd input reads as not a folder instead of aborting the classifier.
        bool folder(string path)
        {
            asked.Add(path);
            try { return folders.Contains(Paths.Normalize(path)); }
            catch (Exception error) when (error is ArgumentException or NotSupportedException) { return false; }
        }

        // Same contract as folder, answered against the single file entry.
        bool file(string path)
        {
            asked.Add(path);
            try { return files.Contains(Paths.Normalize(path)); }
            catch (Exception error) when (error is ArgumentException or NotSupportedException) { return false; }
        }

        // Every case shares one home folder, which is what ~ expands to in the ~ *.blend case
        // below.
        CompactUi.AddressIntent classify(string text, string current = "") =>
            CompactUi.ClassifyAddress(text, current, @"C:\Users\lorravik", folder, file);

        void check(bool value, string text)
        {
            // The message names the failed case, and throwing stops the run there, so later cases
            // only run once earlier ones pass.
            if (!value) throw new InvalidOperationException("Address search: " + text);
            checks++;
        }

        // An empty expected path stands for This PC, whose intent carries an empty Path. Otherwise
        // the intent's path is normalized before a case-insensitive compare, so casing or a
        // trailing separator in the result does not matter.
        static bool opens(CompactUi.AddressIntent intent, string path) =>
            intent.Kind == CompactUi.AddressKind.Open && (path.Length == 0
                ? intent.Path.Length == 0
                : Paths.Normalize(intent.Path).Equals(path, StringComparison.OrdinalIgnoreCase));

        // Folder and query are compared exactly with ==, so a null folder means an unscoped
        // search, and any case or separator difference fails.
        static bool searches(CompactUi.AddressIntent intent, string? folder, string query) =>
            intent.Kind == CompactUi.AddressKind.Search && intent.Folder == folder && intent.Query == query;

        // ---- the address alone opens a place ------------------------------------------------
        check(opens(classify(""), "") && opens(classify("This PC"), ""),
            "empty text and This PC open This PC");
        check(opens(classify(@"C:\WORK"), @"C:\WORK") &&
              opens(classify(@"c:\work\"), @"C:\WORK") &&
              opens(classify(@"""C:\WORK\My Project"""), @"C:\WORK\My Project"),
            "an existing folder opens, quoted or not");
        // A file does not become an Open of a place: it yields the File kind carrying the full
        // file path.
        var intent = classify(@"C:\WORK\car.fbx");
        check(intent.Kind == CompactUi.AddressKind.File && intent.Path == @"C:\WORK\car.fbx",
            "an existing file opens its folder");
        // A name or ".." resolves against the folder being shown.
        check(opens(classify("Export", @"C:\WORK"), @"C:\WORK\Export") &&
              opens(classify("..", @"C:\WORK\Export"), @"C:\WORK"),
            "names and .. go from the current folder");
        // A pattern means "search everywhere" — the popup's default scope, per drive.
        check(searches(classify("*.fbx"), null, "*.fbx") && searches(classify("*.fbx", @"C:\WORK"), null, "*.fbx"),
            "a pattern searches every drive");
        // A bare word that is no folder here is a query.
        check(searches(classify("fbx", @"C:\WORK"), null, "fbx"),
            "a word that is no folder here searches");
        // From This PC there is no scope, and the word is never asked about as a path: the app's
        // own directory is not exploration state (B-ABS-05).
        asked.Clear();
        // asked was cleared just before, so a count of zero proves classify never called folder or
        // file for this text.
        check(searches(classify("runtime"), null, "runtime") && asked.Count == 0,
            "from This PC a bare word is a search, never a folder of the app's own directory");
        // ---- a folder first, then the search ------------------------------------------------
        check(searches(classify(@"C:\WORK *.png"), @"C:\WORK", "*.png") &&
              searches(classify(@"C:\ *.fbx"), @"C:\", "*.fbx"),
            "a folder first scopes the search");
        check(searches(classify(@"C:\WORK\My Project *.png"), @"C:\WORK\My Project", "*.png"),
            "folders with spaces need no quotes");
        check(searches(classify(@"""C:\WORK\My Project"" *.png"), @"C:\WORK\My Project", "*.png"),
            "quoted folders work too");
        // Once the leading folder is found, the rest, spaces included, is the query, so fbx export
        // stays one string.
        check(searches(classify(@"C:\WORK fbx export"), @"C:\WORK", "fbx export"),
            "everything after the folder is the search");
        check(searches(classify("~ *.blend"), @"C:\Users\lorravik", "*.blend"),
            "~ is your folder in a search too");
        // Filter tokens, ; lists, | and ! reach the query unchanged, because no leading part of
        // the text is a known folder.
        check(searches(classify("ext:fbx;obj dm:today"), null, "ext:fbx;obj dm:today") &&
              searches(classify("car|bus !obj"), null, "car|bus !obj"),
            "the search syntax passes through whole");
        // ---- folder\pattern is one of the same two shapes -----------------------------------
        intent = classify(@"C:\WORK\*.fbx");
        // The classifier keeps C:\WORK\*.fbx whole as an unscoped query. SearchDefinition.Resolve
        // is what splits it into folder C:\WORK and pattern *.fbx, and the resolved request must
        // show both.
        check(searches(intent, null, @"C:\WORK\*.fbx") &&
              new SearchDefinition(intent.Query, intent.Folder, true, SearchKind.Both, SearchDateMode.Any, null, null,
                  SearchSort.Modified, true).Resolve(DateTimeOffset.Now) is { } request &&
              request.Folder == @"C:\WORK" && request.Query == "*.fbx",
            "folder\\pattern resolves to that folder");
        // ---- a place that is not there is named, never turned into a search -----------------
        intent = classify(@"C:\Nope");
        // C:\Nope is in neither set, so both probes answer false and the result must be Missing
        // rather than a search.
        check(intent.Kind == CompactUi.AddressKind.Missing && intent.Path == @"C:\Nope",
            "a path that names nothing is reported");
        intent = classify(@"C:\Nope *.fbx");
        // Even with a query after it, an unknown leading folder is reported as Missing with just
        // the folder part as its path.
        check(intent.Kind == CompactUi.AddressKind.Missing && intent.Path == @"C:\Nope",
            "a missing folder before a search is reported");
        // ---- the popup ⇄ address line ⇄ popup round trip ------------------------------------
        check(CompactUi.QueryCommand(Query("*.png", @"C:\WORK")) == @"C:\WORK *.png" &&
              CompactUi.QueryCommand(Query("*.fbx", null)) == "*.fbx" &&
              CompactUi.QueryCommand(Query("", @"C:\WORK")) == @"C:\WORK",
            "the folder leads the line");
        // The text already starts with a folder, so the view's own folder C:\WORK is left out
        // instead of being prefixed.
        check(CompactUi.QueryCommand(Query(@"D:\ *.png", @"C:\WORK")) == @"D:\ *.png",
            "a folder typed in the text is not doubled");
        // The view writes C:\WORK\My Project *.png, and classify must split it after the existing
        // folder, not at the space inside its name.
        intent = classify(CompactUi.QueryCommand(Query("*.png", @"C:\WORK\My Project")));
        check(searches(intent, @"C:\WORK\My Project", "*.png"),
            "the line reads back to the same search");
        // ---- the bar shows the scope that will run ------------------------------------------
        check(CompactUi.ScopeOf(new SearchDefinition(@"C:\WORK\*.fbx", null, true, SearchKind.Both,
                    SearchDateMode.Any, null, null, SearchSort.Modified, true)) is (@"C:\WORK", true) &&
              CompactUi.ScopeOf(new SearchDefinition("x", @"D:\Assets", true, SearchKind.Both, SearchDateMode.Any,
                    null, null, SearchSort.Modified, true)) is (@"D:\Assets", false) &&
              CompactUi.ScopeOf(new SearchDefinition("ext:", null, true, SearchKind.Both, SearchDateMode.Any,
                    null, null, SearchSort.Modified, true)) is (null, false),
            "the scope shown is the typed folder, else the popup's");
        // ---- a detached search never touches the exploration -------------------------------
        var location = FilesLocation.ForQuery(new SearchDefinition("*.fbx", null, true, SearchKind.Both,
            SearchDateMode.Any, null, null, SearchSort.Modified, true)).Normalize();
        // ForQuery builds the location from a definition with no folder. After Normalize it must
        // still be a query with no favourite attached and keep the Modified sort, descending.
        check(location.IsQuery && location.FavouriteId.Length == 0 &&
              location.Query is { Query: "*.fbx", Sort: SearchSort.Modified, Descending: true },
            "an address search is a detached query, newest first");
        // Reached only when no check threw, so the count equals the number of check calls made.
        Console.WriteLine($"Address search: {checks} checks passed.");
    }

    /// <summary>
    /// Builds a popup search view whose definition uses the same fixed options as the other
    /// definitions here, varying only the query text and folder.
    /// </summary>
    internal static CompactUi.SearchView Query(string query, string? folder = null)
    {
        var view = new CompactUi.SearchView();
        view.Definition = new SearchDefinition(query, folder, true, SearchKind.Both, SearchDateMode.Any, null, null,
            SearchSort.Modified, true);
        return view;
    }
}
