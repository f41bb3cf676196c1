using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrariVo;

/// <summary>
/// Source defaults to a filesystem observation and Detail to an empty string, while Details and
/// Reference default to null, meaning absent.
/// </summary>
public sealed record WorldActivity(long Id, ActivityKind Kind, string Path, string OldPath, DateTime SourceUtc, DateTime ObservedUtc, string Source = "filesystem", string Detail = "", FileActivityDetails Details = null, ActivityReference Reference = null);

// ActivityReference is canonicalized when details are written and attached back to the live activity when details are read. The reference SPI is a row-level typed value, not a free-form JSON payload; raw payloads are owned by the detail plugins.
internal static class ActivityReferenceJson
{
    internal static ActivityReference Resolve(ActivityReference reference, FileActivityDetails details)
    {
        // Complete a missing top-level EntityKey from the details; never overwrite a present top-level reference.
        return details?.EntityKey != null && reference?.EntityKey == null ? (reference ?? new ActivityReference(null, null, null, null)) with { EntityKey = details.EntityKey } : reference;
    }

    internal static string Write(ActivityReference reference, FileActivityDetails details = null)
    {
        ActivityReference value = Resolve(reference, details);
        // Existing activities may already carry a durable reference without builder details. Preserve it when no synthesized value is available.
        return value is null ? null : JsonSerializer.Serialize(value);
    }

    internal static ActivityReference Read(string json, FileActivityDetails details = null)
    {
        ActivityReference result = null;
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                result = JsonSerializer.Deserialize<ActivityReference>(json);
            }
            catch (JsonException)
            {
                // A malformed optional column remains non-fatal: open the same row as a plain activity.
            }
        }
        // Resolve runs even after a failed or blank parse, so details with an EntityKey still
        // yield a reference for the row.
        return Resolve(result, details);
    }
}

// Details remain parseable across optional fields; a malformed value reads as no details.
internal static class ActivityDetailsJson
{
    /// <summary>
    /// Null details write a null column rather than the JSON text null, keeping absent and empty
    /// distinct.
    /// </summary>
    internal static string Write(FileActivityDetails details) => details is null ? null : JsonSerializer.Serialize(details);

    internal static FileActivityDetails Read(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Only JsonException is caught; a null result from a literal null payload also reads as no
        // details.
        try { return JsonSerializer.Deserialize<FileActivityDetails>(json); } catch (JsonException) { return null; }
    }
}
