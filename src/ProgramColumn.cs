using System;
using System.Collections.Generic;
using System.Linq;

namespace BrariVo;

/// One Programs column: what it shows, how wide, and whether it is shown.
public sealed record ProgramColumn(string Key, float Width, bool Visible = true)
{
    // Bundles persist column keys; existing keys never change meaning.
    internal static readonly string[] Keys =
        ["name", "pid", "cpu", "memory", "io", "gpu", "status", "path"];
    // The Keys row of the same index.
    internal static readonly FilterField[] Fields =
    [
        FilterField.Name, FilterField.Pid, FilterField.Cpu, FilterField.Memory,
        FilterField.IoRate, FilterField.Gpu, FilterField.Status, FilterField.Path,
    ];

    /// Shape only: six (before Input/Output) or eight columns, known keys with
    /// finite plausible widths, no duplicates, at least one visible.
    internal static bool Valid(ProgramColumn[]? columns)
        => columns is { Length: 6 or 8 }
            && columns.All(c => c is not null && Array.IndexOf(Keys, c.Key) >= 0
                && float.IsFinite(c.Width) && c.Width is >= 24 and <= 4096)
            && columns.Select(c => c.Key).Distinct(StringComparer.Ordinal).Count() == columns.Length
            // column sets predating I/O have exactly the six keys; their width
            // and visibility positions never change meaning
            && (columns.Length is 8 || columns.All(c => c.Key is not ("io" or "gpu")))
            && columns.Any(c => c.Visible);

    /// The effective bundle: 24.1 column settings complete themselves with the
    /// additions (Input/Output, GPU) at their defaults. The shape test alone
    /// runs first, so a valid eight-key bundle is never re-sniffed.
    public static ProgramColumn[] Complete(ProgramColumn[]? columns)
    {
        // Anything other than a valid six-column set is returned unchanged, including null and
        // invalid sets, so callers must cope with those.
        if (columns is not { Length: 6 } || !Valid(columns)) return columns!;
        // This is the position just after memory, where io and gpu are inserted. With memory
        // third, the result is name, pid, cpu, memory, io, gpu, status, path.
        var memory = Array.FindIndex(columns, c => c.Key is "memory") + 1;
        var wide = new List<ProgramColumn>(columns[..memory])
        {
            new("io", 100), new("gpu", 58),
        };
        wide.AddRange(columns[memory..]);
        return [.. wide];
    }

    internal static ProgramColumn[] Defaults(FilterField sort)
    {
        // Pid, status and path start hidden unless the table is sorted by that field, so sorting
        // by PID shows the PID column.
        bool Hidden(string key, FilterField field) =>
            key is "pid" or "status" or "path" && sort != field;
        return
        [
            new("name", 240),
            new("pid", 50, !Hidden("pid", FilterField.Pid)),
            new("cpu", 58),
            new("memory", 80),
            new("io", 100),
            new("gpu", 58),
            new("status", 68, !Hidden("status", FilterField.Status)),
            new("path", 240, !Hidden("path", FilterField.Path)),
        ];
    }

    /// A valid but empty column set (as decoded from an empty arrangement) falls
    /// back to the defaults, so the table always has a header row.
    internal static ProgramColumn[] Effective(ProgramColumn[] stored, FilterField sort)
        => stored.Length == 0 ? Defaults(sort) : stored;

    /// Natural always headers; sparse columns (PID, Status, Path) otherwise show
    /// only when sorting by their field, so the default view needs no new state.
    internal static bool ShowsColumn(ProgramColumn[] stored, FilterField sort, int index)
    {
        var key = Keys[index];
        // A stored entry for the key decides visibility; the sort-based rule applies only when the
        // key is absent.
        foreach (var column in stored) if (column.Key == key) return column.Visible;
        return key is not ("pid" or "status" or "path") || Fields[index] == sort;
    }

    internal static bool Shows(ProgramColumn[] columns, FilterField sort)
    {
        // A sort field with no column reports false.
        var index = Array.IndexOf(Fields, sort);
        return index >= 0 && ShowsColumn(columns, sort, index);
    }
}
