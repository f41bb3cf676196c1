/*
 * Maintains recent and favourite folder lists as arrays of normalized keys. Key filters and
 * normalizes a single path, and Normalize applies it to a whole list while keeping the first
 * occurrence of each path.
 */
namespace BrariVo;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Recent and favourite folder lists: fully qualified, normalized paths, deduplicated ignoring
/// case and bounded to <see cref="Limit"/>.
/// </summary>
public static class FolderPlaces
{
  /// <summary>The most entries a list keeps.</summary>
  public const int Limit = 64;

  internal static string? Key(string path)
  {
    // Blank, overlong or relative paths are rejected, and so is any path whose normalization
    // throws.
    if (string.IsNullOrWhiteSpace(path) || path.Length > 32767 || !Path.IsPathFullyQualified(path))
      return null;
    try { return Paths.Normalize(path); }
    catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
    { return null; }
  }

  /// <summary>
  /// Invalid entries are dropped, duplicates keep their earliest position, and at most Limit
  /// entries survive.
  /// </summary>
  public static string[] Normalize(IEnumerable<string> paths) =>
    (paths ?? [])
      .Select(Key)
      .OfType<string>()
      .Distinct(StringComparer.OrdinalIgnoreCase)
      .Take(Limit)
      .ToArray();

  public static string[] Remember(IEnumerable<string> paths, string path)
  {
    var key = Key(path);
    // The visited key goes first, so the list stays most recent first and the oldest entry falls
    // off past Limit.
    return key is null ? Normalize(paths) : Normalize([key, .. paths ?? []]);
  }

  public static string[] Forget(IEnumerable<string> paths, string path)
  {
    var wanted = TrimKey(path);
    // Matching ignores trailing separators and case, and the remaining entries are not normalized.
    return (paths ?? []).Where(p => !TrimKey(p).Equals(wanted, StringComparison.OrdinalIgnoreCase)).ToArray();
  }

  public static string[] ToggleFavourite(IEnumerable<string> paths, string path)
  {
    var favourites = Normalize(paths);
    var key = Key(path);
    if (key is null) return favourites;
    if (!favourites.Contains(key, StringComparer.OrdinalIgnoreCase))
      return favourites.Length < Limit ? [.. favourites, key] : favourites;
    return favourites.Where(p => !p.Equals(key, StringComparison.OrdinalIgnoreCase)).ToArray();
  }

  /// <summary>
  /// A visit is remembered only when the listing succeeded for the path that was requested.
  /// </summary>
  public static string[] ObserveVisit(string[] paths, string requested, FolderListing? listing) =>
    listing is not null && listing.Error is null
    && requested.Length > 0
    && listing.Path.Equals(requested, StringComparison.OrdinalIgnoreCase)
      ? Remember(paths, requested)
      : paths;

  internal static string TrimKey(string p) => (p ?? "").TrimEnd('\\', '/');
}
