using System.Globalization;

namespace BrariVo;

/// <summary>
/// A process key ("process:{pid}:{start ticks}") read back into its parts; a group key that
/// names one process ("process-group:process:…") reads as that process. Other keys are no
/// process key and read as null.
/// </summary>
public sealed record ProcessKey(int ProcessId, long? StartTicks)
{
    private const string Prefix = "process:";

    public static explicit operator ProcessKey?(string? key) => Parse(key);

    public static ProcessKey? Parse(string? key)
    {
        if (key is null) return null;
        int at = key.StartsWith(Prefix, StringComparison.Ordinal) ? 0
            : key.StartsWith("process-group:" + Prefix, StringComparison.Ordinal) ? "process-group:".Length : -1;
        if (at < 0) return null;
        string rest = key[(at + Prefix.Length)..];
        int colon = rest.IndexOf(':');
        string pid = colon < 0 ? rest : rest[..colon];
        if (!int.TryParse(pid, NumberStyles.None, CultureInfo.InvariantCulture, out int processId)) return null;
        return new ProcessKey(processId, colon >= 0 && long.TryParse(rest[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out long ticks)
            ? ticks : null);
    }

    /// <summary>
    /// The account the process runs under, as its token's user SID; null when the process is
    /// gone, its id now names another process, or its token cannot be read.
    /// </summary>
    public string? UserSid =>
        StartTicks is { } ticks && ProcessNative.ReadStartedUtc(ProcessId)?.Ticks != ticks ? null : ProcessNative.ReadUserSid(ProcessId);
}

/// <summary>Ties scene keys back to the processes they stand for.</summary>
public static class ProcessKeyIdentity
{
    /// <summary>
    /// Whether a process belongs to a process group: a group of one process names its key, and
    /// a program's group names the upper-cased executable path its processes run from.
    /// </summary>
    public static bool MatchProcess(string groupKey, string processKey)
    {
        if (!groupKey.StartsWith("process-group:", StringComparison.Ordinal) || (ProcessKey?)processKey is not { } process) return false;
        if ((ProcessKey?)groupKey is { } single)
            return single.ProcessId == process.ProcessId && (single.StartTicks is null || process.StartTicks is null || single.StartTicks == process.StartTicks);
        string executable = groupKey["process-group:".Length..];
        var read = ProcessNative.Read(process.ProcessId);
        return read.ExecutablePath is { } path && path.Equals(executable, StringComparison.OrdinalIgnoreCase)
            && (process.StartTicks is null || read.StartedUtc?.Ticks == process.StartTicks);
    }
}
