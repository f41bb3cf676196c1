/*
 * Declares the records for index requests, index hits and per-drive status, and turns an incoming
 * request into a SearchRequest.
 */
using System.Text.Json;

namespace BrariVo;

public sealed record IndexRequest(
    string Op,
    string Query = "",
    int Limit = 300,
    string Channel = "stable",
    string Cursor = "",
    SearchSort Sort = SearchSort.Modified,
    bool Descending = true,
    int Offset = 0,
    bool? SearchDates = null,
    string ClientId = "",
    string RequestId = "",
    string QueryToken = "",
    string IndexRevision = "",
    long Sequence = 0,
    string? Folder = null,
    bool Recursive = true,
    SearchKind Kind = SearchKind.Both,
    DateTime? ModifiedFromUtc = null,
    DateTime? ModifiedUntilUtc = null)
{
    /// <summary>
    /// Query, paging, sort and filter fields are copied across. The cursor is kept only when Op is
    /// "search5"; any other Op gets an empty PageCursor. Channel, ClientId, Sequence and the other
    /// identifying fields are not carried over.
    /// </summary>
    internal SearchRequest ToSearchRequest() => new(Query, Sort, Descending, Offset, Limit)
    {
        Folder = Folder,
        Recursive = Recursive,
        Kind = Kind,
        ModifiedFromUtc = ModifiedFromUtc,
        ModifiedUntilUtc = ModifiedUntilUtc,
        PageCursor = Op == "search5" ? Cursor : ""
    };
}

public sealed record IndexHitWire(string Path, bool Directory, long Bytes, long ModifiedTicks);
/// <summary>
/// DateMetadataState is null unless the caller supplies it.
/// </summary>
public sealed record IndexDrive(string Root, int Files, int Changes, DateTime BuiltUtc, string State, string? DateMetadataState = null);
