using System.Text.Json.Serialization;

namespace BrariVo;

/// <summary>
/// A saved, replayable hunt: ordered steps the recipe runner applies in sequence
/// (query/select/group/derive/marks/sort/chart), plus a destination view. Identity is the recipe
/// itself so a hunt can be serialized, shared, bookmarked and promoted without site changes.
/// </summary>
public sealed record Recipe(
    int Version,
    string Title,
    string Source,
    RecipeStep[] Steps,
    RecipeView View,
    RecipeScope? Scope = null);

/// <summary>Scope a tab author saved: which folder the recipe is bound to ("folder mode"). A
/// single-tab query is a restricted variant of the same machinery reading mode, never a second
/// implementation. Null Scope / "global" (or no folder) runs unrestricted — the legacy behavior.</summary>
public sealed record RecipeScope(string Mode = "tab", string? Folder = null);

/// <summary>The call-time scope a caller passes into the recipe read path, independent of what the
/// recipe saved. Empty Folder = unrestricted (the previously-global behavior).</summary>
public sealed record RecipeQueryContext(string Folder);

/// <summary>A stable scan identity: two contexts with the same identity read the same cached scan.
/// Root is the scan root (a tab's search root for folder mode, else "(all)"); Generation ticks on
/// every cache replacement, so a rescan naturally invalidates dependent reads.</summary>
public readonly record struct RecipeScanIdentity(string Root, long Generation);

/// <summary>Honest distance-from-live for recipe-backed surfaces (plan section 4.5).
/// Availability: live exact; cached exact (sealed snapshot found); indexed/closed/historical exact
/// (durable historical read); partial exact-prefix (hard limit reached — rows usable but AUTHORITATIVE
/// warn-stop fields must refuse; maps force manual); unavailable (no current/sealed scan and no
/// closed history — empty state names the next action). Folder = the saved folder scope that
/// produced the read ("" = All). Root = the scan root used.</summary>
public sealed record RecipeCoverage(
    string Availability,
    string Folder,
    string Root,
    DateTime? AsOfUtc,
    DateTime PreparedUtc,
    bool Partial = false,
    bool Stale = false,
    long Generation = 0,
    long Revision = 0,
    string Phase = "",
    double QueryMilliseconds = 0);

/// <summary>
/// Entry is nullable, so an item can carry only a root and the ProcessPathsOnly flag with no disk
/// entry behind it; readers must handle a null Entry.
/// </summary>
public sealed record RecipeDiskItem(
    string Root,
    bool ProcessPathsOnly,
    DiskEntry? Entry);

/// <summary>
/// Columns and Values are separate arrays and nothing here makes their lengths match. Record
/// equality compares arrays by reference, so two keys with identical column names and values are
/// not equal and will not match as dictionary or set keys unless a custom comparer is used.
/// Truncated defaults to false.
/// </summary>
public sealed record RecipeGroupKey(
    string[] Columns,
    object[] Values,
    bool Truncated = false);
