/*
 * Maps the view-mode enum to the three offered views, their API strings and display labels. Saved
 * and parsed values fold retired modes into current ones: NormalizeSaved maps those to nested
 * circles or disk map, ApiName normalises first so every mode yields one of three names, and
 * ParseApiName inverts ApiName over Offered, plus two legacy names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrariVo;

/// <summary>Offered filesystem views, with their saved-value normalisation, API names and
/// display names.</summary>
public static class FilesystemViews
{
    /// <summary>
    /// This order sets both the order of OfferedApiNames and the order in which ParseApiName tries
    /// matches.
    /// </summary>
    public static IReadOnlyList<FilesystemViewMode> Offered { get; } =
        Array.AsReadOnly(new[] { FilesystemViewMode.DiskMap, FilesystemViewMode.NestedCircles, FilesystemViewMode.TreeV });

    /// <summary>
    /// For example, Exploration becomes NestedCircles, while DiskMap and any unlisted value fall to
    /// DiskMap.
    /// </summary>
    internal static FilesystemViewMode NormalizeSaved(this FilesystemViewMode mode) => mode switch
    {
        FilesystemViewMode.NestedCircles or FilesystemViewMode.FolderBands or FilesystemViewMode.Exploration => FilesystemViewMode.NestedCircles,
        FilesystemViewMode.TreeV => FilesystemViewMode.TreeV,
        _ => FilesystemViewMode.DiskMap
    };

    internal static string ApiName(this FilesystemViewMode mode) => mode.NormalizeSaved() switch
    {
        FilesystemViewMode.NestedCircles => "nested_circles",
        FilesystemViewMode.TreeV => "treev",
        _ => "disk_map"
    };

    internal static FilesystemViewMode? ParseApiName(string? name)
    {
        // Legacy names of retired views still resolve to nested circles.
        if (name == "nested_regions" || name == "folder_bands") return FilesystemViewMode.NestedCircles;
        // Matching is exact and case-sensitive, so "TreeV" or a null name finds nothing and
        // returns null.
        foreach (var mode in Offered)
            if (name == mode.ApiName()) return mode;
        return null;
    }

    /// <summary>True for the nested, banded and hierarchy views.</summary>
    public static bool IsExploration(this FilesystemViewMode mode) => mode is
        FilesystemViewMode.NestedCircles or FilesystemViewMode.FolderBands or FilesystemViewMode.Exploration or FilesystemViewMode.TreeV;

    /// <summary>
    /// Unlike ApiName this does not normalise, so retired modes keep their own labels.
    /// </summary>
    public static string DisplayName(this FilesystemViewMode mode) => mode switch
    {
        FilesystemViewMode.Exploration => "Nested regions",
        FilesystemViewMode.NestedCircles => "Nested circles",
        FilesystemViewMode.FolderBands => "Folder bands",
        FilesystemViewMode.TreeV => "TreeV hierarchy",
        _ => "Disk map"
    };

    // Comma-separated API names of the offered views.
    internal static string OfferedApiNames { get; } =
        string.Join(", ", Offered.Select(mode => mode.ApiName()));
}
