using System.Text.Json;

namespace BrariVo;

// Windows' own menus through the out-of-process helper. Only what the helper and client keep for
// tests survives of these checks: a helper that dies hard is replaced, and a reply that never
// arrives is given up on. Dump prints a menu as Windows gives it and as BrariVo shows it.
public static class ShellMenuTests
{
    public static void Run(string runtime)
    {
        int checks = 0;
        var client = ShellMenuClient.Shared;
        string folder = Path.Combine(runtime, "shell-menu-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        bool failures = client.AllowFailureForTests;
        TimeSpan limit = client.MenuLimit;
        try
        {
            client.AllowFailureForTests = true;
            Wait(client.MisbehaveForTestsAsync("fail"), out Exception? died);
            int? gone = client.HelperProcessId;
            var view = Wait(client.MenuAsync([], folder), out Exception? after);
            Check(died is InvalidOperationException && after is null && view is not null && client.HelperProcessId is { } next && next != gone,
                "the client restarts after a hard pipeline death", ref checks);
            if (view is not null) client.Release(view);

            client.MenuLimit = TimeSpan.FromSeconds(2);
            Wait(client.MisbehaveForTestsAsync("hang"), out Exception? abandoned);
            client.MenuLimit = limit;
            view = Wait(client.MenuAsync([], folder), out after);
            Check(abandoned is TimeoutException && after is null && view is not null,
                "the client abandons a reply that never arrives", ref checks);
            if (view is not null) client.Release(view);
        }
        finally
        {
            client.AllowFailureForTests = failures;
            client.MenuLimit = limit;
            try { Directory.Delete(folder, true); }
            catch (IOException) { }
        }
        Console.WriteLine($"PASS {checks} shell menu checks.");
    }

    /// <summary>
    /// <c>--shell-menu-dump items|folder|new path...</c>: the menu Windows builds for the items,
    /// for a folder's background, or its New menu, first as Windows gives it and then as BrariVo
    /// arranges it, as JSON on standard output.
    /// </summary>
    public static int Dump(string kind, string[] paths)
    {
        Task<ShellMenuView>? asked = kind switch
        {
            "items" => ShellMenuClient.Shared.MenuAsync(paths, ""),
            "folder" when paths.Length == 1 => ShellMenuClient.Shared.MenuAsync([], paths[0]),
            "new" when paths.Length == 1 => ShellMenuClient.Shared.NewMenuAsync(paths[0]),
            _ => null,
        };
        if (asked is null)
        {
            Console.Error.WriteLine("Usage: --shell-menu-dump items <path>... | folder <folder> | new <folder>");
            return 2;
        }
        var view = Wait(asked, out Exception? error);
        if (view is null)
        {
            Console.Error.WriteLine(error?.Message);
            return 1;
        }
        try
        {
            var shown = kind == "new" ? view.Items : ShellMenuRules.Arrange(view.Items, ShellMenuRules.OwnVerbs, true);
            Console.WriteLine(JsonSerializer.Serialize(new { windows = view.Items, hidden = view.Hidden, shown },
                new JsonSerializerOptions(ShellMenuRules.Json) { WriteIndented = true }));
            return 0;
        }
        finally { ShellMenuClient.Shared.Release(view); }
    }

    // The task's result, or null with the exception it ended with.
    private static T? Wait<T>(Task<T> task, out Exception? error) where T : class
    {
        try { error = null; return task.GetAwaiter().GetResult(); }
        catch (Exception e) when (e is InvalidOperationException or TimeoutException or ArgumentException or IOException) { error = e; return null; }
    }

    private static void Wait(Task task, out Exception? error)
    {
        try { error = null; task.GetAwaiter().GetResult(); }
        catch (Exception e) when (e is InvalidOperationException or TimeoutException or ArgumentException or IOException) { error = e; }
    }

    private static void Check(bool value, string name, ref int checks)
    {
        if (!value) throw new InvalidOperationException("Shell menu: " + name);
        checks++;
    }
}
