/*
 * Checks LauncherModel, which holds the launcher rows together with a current selection. Arrow
 * moves wrap around the rows, Enter returns the selected row, and ForKey finds a row by its key in
 * either case. One model has an empty catalogue and a second has two saved workspaces.
 */
namespace BrariVo;

internal static class LauncherModelTests
{
    internal static void Run()
    {
        int checks = 0;
        var model = new LauncherModel([], null);
        Check(model.Rows.Count == 7 && model.Rows.Take(6).All(row => row.Kind == LauncherRowKind.BuiltIn)
            && model.Rows[^1].Kind == LauncherRowKind.Customize, "an empty saved catalogue still has the built-ins and Customize", ref checks);
        Check(model.Selection is { Kind: LauncherRowKind.BuiltIn, Label: "Search", Key: 'S' }
            && model.Enter() == model.Selection, "Search is selected when the launcher opens and is the first Enter destination", ref checks);
        // With seven rows, moving up from the first row wraps to the last one, Customize.
        model.Move(-1);
        Check(model.Enter().Kind == LauncherRowKind.Customize, "Up wraps from Search to Customize", ref checks);
        model.Move(1);
        Check(model.Enter().Label == "Search", "Down wraps from Customize to Search", ref checks);

        WorkspaceTab work = new() { Id = "saved-work", Name = "Work" };
        // "a!" gets no key, because the Activity built-in holds A and ! is not a letter or digit.
        WorkspaceTab keyless = new() { Id = "saved-keyless", Name = "a!" };
        var saved = new LauncherModel([work, keyless], null);
        LauncherRow search = saved.Rows[0];
        Check(search.BuiltIn is { Template: "Search" } && saved.ForKey('S') == search
            && saved.ForKey('s') == search, "either case of S opens the Search template", ref checks);
        Check(saved.ForKey('w') is { Kind: LauncherRowKind.Saved, WorkspaceId: "saved-work" },
            "a saved letter returns its saved identity", ref checks);
        // ForKey returns null for an unused key and leaves the selection where it was.
        Check(saved.ForKey('Z') == null && saved.Selection == search, "an unknown letter leaves selection alone", ref checks);
        saved.Move(1);
        Check(saved.Enter() is { Kind: LauncherRowKind.BuiltIn, BuiltIn.Template: "Files" },
            "Enter follows the arrow selection", ref checks);
        // Rows[^2] is the last saved row, just before Customize, which here is the keyless one.
        saved.Select(saved.Rows[^2]);
        Check(saved.Enter() is { Kind: LauncherRowKind.Saved, WorkspaceId: "saved-keyless", Key: null },
            "Enter opens a selected saved row without a key", ref checks);
        Console.WriteLine($"Launcher model checks: {checks} passed.");
    }

    private static void Check(bool value, string text, ref int checks)
    {
        if (!value) throw new InvalidOperationException("Launcher model: " + text);
        checks++;
    }
}
