/*
 * Declares one immutable positional record that carries an index reply: hits, totals, drives,
 * version and state, plus optional paging, revision, timing and error fields.
 */
using System.Buffers;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;

namespace BrariVo;

/// <summary>
/// Only the first seven parameters are required; the rest default, leaving Features, Changes,
/// Cursor, Timings and Outcome null, and FiltersAvailable and ScopeAvailable true. Record equality
/// compares every member by value.
/// </summary>
public sealed record IndexReply(string Op, IndexHitWire[] Hits, int Total, bool Capped, IndexDrive[] Drives, string Version,
    string State, long MemoryBytes = 0, string[]? Features = null, IndexChange[]? Changes = null, string? Cursor = null, bool Gap = false,
    bool More = false, int Offset = 0, bool SortAvailable = false, string? DateMetadataState = null, bool SearchDates = false,
    string QueryToken = "", string IndexRevision = "", bool RevisionExpired = false, SearchTimings? Timings = null,
    bool FiltersAvailable = true, bool ScopeAvailable = true, bool Retryable = false, SearchOutcome? Outcome = null,
    string ErrorCode = "");
