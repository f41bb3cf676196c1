using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Microsoft.Win32;

namespace BrariVo;

/// <summary>
/// One way of making a file, listed in the context menu's New submenu.
/// </summary>
/// <param name="Extension">
/// The file's extension, including the '.'; empty makes a folder.
/// </param>
/// <param name="Name">The kind's name as it appears in Explorer.</param>
/// <param name="Kind">How the item is made, not the extension.</param>
public sealed record ShellNewEntry(string Extension, string Name,
    ShellNewKind Kind)
{
    private string? stem;

    /// <summary>
    /// The name a new item is offered under, without its extension;
    /// "New " + Name where none was set.
    /// </summary>
    public string Stem
    {
        get => stem ?? "New " + Name;
        init => stem = value;
    }

    /// <summary>For Kind Data: the bytes to write.</summary>
    public byte[] Data { get; init; } = [];

    /// <summary>For Kind Template: a full, existing path to copy.</summary>
    public string Template { get; init; } = "";

    /// <summary>For Kind Command or Handler: what the registry names.</summary>
    public string Command { get; init; } = "";

    /// <summary>Whether Explorer asks for a name first.</summary>
    public bool Rename { get; init; } = true;

    /// <summary>Whether it is listed above the separator.</summary>
    public bool BeforeSeparator { get; init; }

    /// <summary>
    /// Whether BrariVo can make this one itself: nothing it would have to
    /// run as code or hand to a handler.
    /// </summary>
    public bool BrariVoMakes => Kind is ShellNewKind.Empty or ShellNewKind.Data
        or ShellNewKind.Template;
}

/// <summary>
/// Reads "Create New Document" for every file type there is, and creates
/// them. The registry is an argument, so this can be tested against a fake
/// one as well as this machine's real one.
/// </summary>
public static class ShellNew
{
    public const int MaxEntries = 64;

    public const int MaxData = 1_048_576;

    /// <summary>
    /// The largest template BrariVo will copy.
    /// </summary>
    public const long MaxTemplate = 67_108_864;

    /// <summary>
    /// The shortcut wizard's handler GUID, as the registry names it.
    /// </summary>
    public const string ShortcutWizard = "{ceefea1b-3e29-4ef1-b34c-fec79c4f70af}";

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int SHLoadIndirectString(string source,
        StringBuilder output, int size, nint reserved);

    /// <summary>The one entry that names no extension.</summary>
    public static readonly ShellNewEntry Folder = new(
        "", "Folder", ShellNewKind.Folder) { BeforeSeparator = true,
            Stem = "New folder" };

    /// <summary>A plain, empty text document.</summary>
    public static readonly ShellNewEntry TextDocument = new(
        ".txt", "Text Document", ShellNewKind.Empty);

    /// <summary>
    /// Everything the context menu should offer, Folder first and the
    /// entries marked BeforeSeparator above the rest. Reading stops once
    /// more than MaxEntries are listed; an extension whose entry cannot be
    /// read contributes nothing.
    /// </summary>
    /// <remarks>
    /// Two extensions can name the same kind; both are listed.
    /// </remarks>
    public static ShellNewEntry[] Read(IShellNewRegistry registry)
    {
        List<ShellNewEntry> all = [Folder];
        // Only names like ".txt" count; a bare "." and ProgId keys are skipped. Duplicates
        // differing only in case are read once, in case-blind order, so the list is the same on
        // every read.
        var classes = registry.Classes()
            .Where(c => c.Length > 1 && c[0] == '.')
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase);
        foreach (var extension in classes)
        {
            // The check runs before each add, so the list can reach MaxEntries + 1 with Folder
            // counted; an extension past that is never read.
            if (all.Count > MaxEntries)
                break;
            try
            {
                if (Entry(registry, extension) is { } entry)
                    all.Add(entry);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or SecurityException or ArgumentException)
            {
            }
        }
        // A stable split: each group keeps its read order, so Folder stays first among the
        // BeforeSeparator entries.
        return all.Where(e => e.BeforeSeparator)
            .Concat(all.Where(e => !e.BeforeSeparator)).ToArray();
    }

    /// <summary>
    /// One extension's entry, or null when it has none or asks not to be
    /// offered.
    /// </summary>
    public static ShellNewEntry? Entry(IShellNewRegistry registry, string ext)
    {
        // The default program's own key first, then the extension's own,
        // then the rest.
        var progId = registry.Value(ext, null) as string;
        List<(string Key, string? ProgId)> keys = [];
        // An extension with no default program skips its ProgId key; its own ShellNew key is still
        // tried, with a null ProgId for naming.
        if (!string.IsNullOrWhiteSpace(progId))
            keys.Add(($@"{ext}\{progId}\ShellNew", progId));
        keys.Add(($@"{ext}\ShellNew", progId));
        foreach (var other in registry.SubKeys(ext).Take(32))
        {
            // Well-known subkeys under an extension are not ProgIds, and the default ProgId is
            // already first, so neither is tried twice. Only the first 32 subkeys are looked at.
            if (!NotProgIds.Contains(other) &&
                !other.Equals(progId, StringComparison.OrdinalIgnoreCase))
                keys.Add(($@"{ext}\{other}\ShellNew", other));
        }
        foreach (var (key, id) in keys)
        {
            if (!registry.Exists(key))
                continue;
            // IsOptIn or WebDirOnly under the Config subkey: the kind asks
            // not to be offered.
            var config = $@"{key}\Config";
            // An opt-out on the first existing key ends the search; later keys are not consulted.
            if (Exists("IsOptIn") || Exists("WebDirOnly"))
                return null;
            // A key with nothing usable, or whose Command program is gone, falls through to the
            // next candidate key.
            if (Recipe(registry, key, ext) is not { } recipe)
                continue;
            // "New <the type>": "New Text Document.txt".
            var name = Text("MenuText") ?? Clean(TypeName(registry, id, ext));
            return recipe with
            {
                Name = name,
                Stem = Text("ItemName") ?? "New " + name,
                Rename = recipe.Rename && !Exists("DontRename"),
                BeforeSeparator = Exists("BeforeSeparator") || recipe.Kind ==
                    ShellNewKind.Handler && recipe.Command.Equals(ShortcutWizard,
                    StringComparison.OrdinalIgnoreCase),
                // NoExtension makes the item without an extension.
                Extension = Exists("NoExtension") ? "" : ext,
            };

            // A local function, so config and key refer to the key being tried in this pass of the
            // loop.
            bool Exists(string name) =>
                registry.Exists(config) && registry.Value(config, name) != null;

            string? Text(string name) =>
                registry.Value(key, name) is string value &&
                registry.Text(value) is { Length: > 0 } text
                    ? Clean(text)
                    : null;
        }
        return null;
    }

    /// <summary>
    /// A key's recipe, in this order: a Handler, then a Command (only when
    /// the executable it names is there), then Data, then a FileName, then
    /// a NullFile.
    /// </summary>
    private static ShellNewEntry? Recipe(IShellNewRegistry registry,
        string key, string ext)
    {
        // A shell-extension Handler is code of the kind's own maker; it is
        // kept, not run, so the kind still shows. Only the shortcut wizard
        // goes without asking for a name first.
        if (registry.Value(key, "Handler") is string handler &&
            handler.Trim().Length > 0)
        {
            // Name is left empty here; Entry fills it in with the kind's own name.
            return new ShellNewEntry(ext, "", ShellNewKind.Handler)
            {
                Command = handler.Trim(),
                Rename = !handler.Trim().Equals(ShortcutWizard,
                    StringComparison.OrdinalIgnoreCase),
            };
        }
        if (registry.Value(key, "Command") is string command &&
            command.Trim().Length > 0)
        {
            // Only a full path can be checked; a bare program name is left
            // to the search path.
            var probe = CommandStart(command, "x");
            if (probe == null || (Path.IsPathFullyQualified(probe.FileName) &&
                !registry.FileExists(probe.FileName)))
                return null;
            return new ShellNewEntry(ext, "", ShellNewKind.Command)
            {
                Command = command.Trim(),
            };
        }
        // Data over MaxData is passed over, not cut short, so a key with FileName or NullFile as
        // well falls back to those.
        if (registry.Value(key, "Data") is byte[] bytes &&
            bytes.Length <= MaxData)
            return new ShellNewEntry(ext, "", ShellNewKind.Data) { Data = bytes };
        if (registry.Value(key, "Data") is string text &&
            text.Length <= MaxData)
            return new ShellNewEntry(ext, "", ShellNewKind.Data)
            {
                // ASCII where it can be said in ASCII, UTF-8 otherwise.
                Data = text.All(c => c < 128)
                    ? Encoding.ASCII.GetBytes(text)
                    : Encoding.UTF8.GetBytes(text),
            };
        if (registry.Value(key, "FileName") is string name &&
            name.Trim().Length > 0)
        {
            // A template is looked up in Templates, then the common
            // Templates, then ...\Windows\ShellNew, unless the name is a
            // full path.
            var template = registry.FindTemplate(
                Environment.ExpandEnvironmentVariables(name.Trim()));
            // A template that cannot be found gives null, so this key is dropped even if it also
            // has a NullFile value.
            return template == null ? null : new ShellNewEntry(ext, "",
                ShellNewKind.Template) { Template = template };
        }
        if (registry.Value(key, "NullFile") != null)
            return new ShellNewEntry(ext, "", ShellNewKind.Empty);
        return null;
    }

    /// <summary>
    /// The kind's name in its own words: the ProgId's FriendlyTypeName, then
    /// its description, then "EXT File".
    /// </summary>
    private static string TypeName(IShellNewRegistry registry,
        string? progId, string ext)
    {
        if (!string.IsNullOrWhiteSpace(progId))
        {
            if (registry.Value(progId, "FriendlyTypeName") is string indirect &&
                registry.Text(indirect) is { Length: > 0 } friendly)
                return friendly;
            if (registry.Value(progId, null) is string described &&
                described.Trim().Length > 0)
                return described.Trim();
        }
        // With no ProgId name, ".md" gives "MD File".
        return ext.TrimStart('.').ToUpperInvariant() + " File";
    }

    /// <summary>
    /// The menu's words for a kind's name, or the name itself when the
    /// menu's rules leave nothing of it.
    /// </summary>
    private static string Clean(string name)
    {
        var core = ShellMenuRules.Label(name).Text;
        // Falls back to the raw name so a menu rule never leaves a kind nameless.
        return core is { Length: > 0 } ? core : name.Trim();
    }

    /// <summary>
    /// The first of folder\stem + extension, stem (2), stem (3), ..., that
    /// names nothing. Throws when none of the first 999 is free.
    /// </summary>
    public static string FreePath(string folder, string stem, string ext)
    {
        for (var i = 1; i < 1000; i++)
        {
            // The first try has no number: "New Text Document.txt", then "New Text Document
            // (2).txt".
            var path = Path.Combine(folder, stem + (i == 1 ? "" : $" ({i})") + ext);
            // A folder of the same name blocks the path too, so a file never shadows a directory.
            if (!File.Exists(path) && !Directory.Exists(path))
                return path;
        }
        throw new IOException(
            "There are too many new items with that name here already.");
    }

    /// <summary>
    /// Creates the entry's file without overwriting anything, retrying later
    /// names until one is free. The caller handles a rename separately.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// The folder or name is one Windows will not take.
    /// </exception>
    public static string Create(ShellNewEntry entry, string folder)
    {
        // Runs before the existence check, so a folder RecyclePaths rejects fails with its own
        // error first.
        RecyclePaths.RequireOrdinary(folder);
        if (!entry.BrariVoMakes)
            throw new InvalidOperationException(
                "Windows makes this kind of item.");
        if (!Path.IsPathFullyQualified(folder) || !Directory.Exists(folder))
            throw new ArgumentException("That folder does not exist.");
        // Checked on the first name only; a numbered suffix like " (2)" adds only characters
        // Windows accepts.
        var invalid = ShellActions.RenameProblem(entry.Stem + entry.Extension);
        if (invalid != null)
            throw new ArgumentException(invalid);
        if (entry.Kind == ShellNewKind.Template)
        {
            var template = new FileInfo(entry.Template);
            if (!template.Exists)
                throw new FileNotFoundException(
                    "The template for this kind of file is gone: " +
                    entry.Template);
            // Checked once up front; a template that grows after this is still copied whole.
            if (template.Length > MaxTemplate)
                throw new IOException(
                    "The template for this kind of file is too large to copy.");
        }
        for (var tryCount = 0; tryCount < 8; tryCount++)
        {
            var path = FreePath(folder, entry.Stem, entry.Extension);
            var created = false;
            try
            {
                if (entry.Kind == ShellNewKind.Template)
                {
                    using var input = new FileStream(entry.Template, FileMode.Open,
                        FileAccess.Read, FileShare.Read);
                    // CreateNew fails rather than overwrite when another process made the same
                    // name after FreePath.
                    using var output = new FileStream(path, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None);
                    created = true;
                    input.CopyTo(output);
                }
                else
                {
                    using var output = new FileStream(path, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None);
                    created = true;
                    output.Write(entry.Kind == ShellNewKind.Data
                        ? entry.Data : []);
                }
                return path;
            }
            catch (IOException) when (!created &&
                (File.Exists(path) || Directory.Exists(path)))
            {
                // Something else took the name between the test and the
                // create; try the next free one.
            }
            catch when (created)
            {
                // The file was made here but not filled; remove it before
                // passing the error on.
                try
                {
                    File.Delete(path);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                }
                throw;
            }
        }
        throw new IOException("Could not find a free name for the new item.");
    }

    /// <summary>
    /// What a key's Command line would run over the given path, or null when
    /// there is no program there to run.
    /// </summary>
    public static ProcessStartInfo? CommandStart(string command, string path)
    {
        var line = Environment.ExpandEnvironmentVariables(command.Trim());
        // The program, and where the arguments begin.
        var executable = new StringBuilder();
        string program;
        int rest;
        if (line.StartsWith('"'))
        {
            // An opening quote with no closing one gives null, not a guess at the program.
            var close = line.IndexOf('"', 1);
            if (close < 0)
                return null;
            program = line[1..close];
            rest = close + 1;
        }
        else
        {
            var space = line.IndexOf(' ');
            program = space < 0 ? line : line[..space];
            rest = space < 0 ? line.Length : space;
        }
        if (program.Trim().Length == 0)
            return null;
        var arguments = line[rest..];
        var start = new ProcessStartInfo(program, "") { UseShellExecute = false };
        // %1, %L and %l stand for the path, which is quoted when it holds a
        // space and the placeholder is not quoted already.
        for (var i = 0; i < arguments.Length; i++)
        {
            if (arguments[i] == '%' && i + 1 < arguments.Length &&
                (arguments[i + 1] is '1' or 'L' or 'l'))
            {
                // Only the character just before the placeholder is checked, so "%1" inside quotes
                // keeps the path unquoted.
                var quoted = i > 0 && arguments[i - 1] == '"';
                executable.Append(!quoted && path.Contains(' ') ?
                    "\"" + path + "\"" : path);
                // Skips the placeholder's letter so it is not copied after the path.
                i++;
            }
            else
                executable.Append(arguments[i]);
        }
        start.Arguments = executable.ToString().Trim();
        return start;
    }

    /// <summary>
    /// A "@dll,-id" indirect string, resolved; the value itself when it is
    /// not one, and "" when it cannot be resolved.
    /// </summary>
    public static string IndirectText(string value)
    {
        if (!value.StartsWith('@'))
            return value;
        var output = new StringBuilder(512);
        // A negative HRESULT means the resource could not be loaded; the caller then sees "" and
        // treats the text as absent.
        if (SHLoadIndirectString(Environment.ExpandEnvironmentVariables(value),
            output, output.Capacity, 0) < 0)
            return "";
        return output.ToString();
    }

    /// <summary>The Windows registry behind ClassesRoot.</summary>
    public sealed class WindowsRegistry : IShellNewRegistry
    {
        public IEnumerable<string> Classes() =>
            Registry.ClassesRoot.GetSubKeyNames();

        public string[] SubKeys(string key)
        {
            using var open = Registry.ClassesRoot.OpenSubKey(key);
            return open?.GetSubKeyNames() ?? [];
        }

        public bool Exists(string key)
        {
            using var open = Registry.ClassesRoot.OpenSubKey(key);
            return open != null;
        }

        public object? Value(string key, string? name)
        {
            using var open = Registry.ClassesRoot.OpenSubKey(key);
            if (open == null)
                return null;
            // A value is named without regard to its case.
            var value = name == null ? null : open.GetValueNames().FirstOrDefault(
                n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (name != null && value == null)
                return null;
            return open.GetValue(value) switch
            {
                string s => s,
                byte[] b => b,
                { } other => other.ToString()!,
                _ => null,
            };
        }

        public string? Text(string value) => IndirectText(value);

        public bool FileExists(string path) => File.Exists(path);

        public string? FindTemplate(string name)
        {
            if (Path.IsPathFullyQualified(name))
                return File.Exists(name) ? name : null;
            foreach (var folder in new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Templates),
                Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonTemplates),
                Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.Windows), "ShellNew"),
            })
            {
                // A special folder that is not defined comes back as "", and is skipped rather
                // than combined into a relative path.
                if (folder.Length > 0 && File.Exists(Path.Combine(folder, name)))
                    return Path.Combine(folder, name);
            }
            return null;
        }
    }

    private static readonly HashSet<string> NotProgIds = new(
        StringComparer.OrdinalIgnoreCase)
    {
        "ShellNew", "OpenWithProgids", "OpenWithList", "PersistentHandler",
        "shellex", "DefaultIcon", "shell",
    };
}
