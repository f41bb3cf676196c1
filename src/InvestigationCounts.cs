/*
 * Positional record holding four 64-bit totals: processes, files, connections and activity.
 */
namespace BrariVo;

public sealed record InvestigationCounts(long Processes, long Files, long Connections, long Activity);
