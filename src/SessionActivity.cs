/*
 * Record pairing an optional origin and a root with optional activity.
 */
namespace BrariVo;

public sealed record SessionActivity(string? Origin, string Root, WorldActivity? Activity);
