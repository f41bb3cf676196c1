/*
 * Turns launch arguments or a received text line into an activation request, checks it, and queues
 * folder requests. TryParse maps switches to intents and resolves paths through TryPath. Decode
 * accepts a bare intent word or JSON, and Validate re-checks the version, id, intent and paths of
 * a request. ActivationReply carries the outcome, and FolderActivationQueue holds folder requests
 * up to a limit, answering repeats as accepted without queueing them again.
 */
using System.Text.Json;

namespace BrariVo;

/// <summary>App-owned activation request.</summary>
internal sealed record ApplicationRequest (string Intent, string Path = "", string Selection = "", string Id = "", int Version = 1) {
    internal bool IsFolder => Intent == "folder";
    internal bool IsExit => Intent is "exit" or "maintenance-exit";
    /// <summary>
    /// The id is 32 hex digits with no dashes ("N" format), and FolderActivationQueue uses it to
    /// drop repeated deliveries.
    /// </summary>
    internal static ApplicationRequest New (string intent, string path = "", string selection = "") => new(intent, path, selection, Guid.NewGuid().ToString("N"));
    internal const int PathLimit = 32760, WireLimit = 400_000;
    internal static bool TryParse (string[] args, out ApplicationRequest request, out string error) {
        request = null; error = null;
        // With no arguments at all, the request is a plain open.
        if (args.Length == 0) { request = New("open"); return true; }
        var label = args[0] switch { "--background" => "background", "--find" => "find", "--quit" => "exit", "--quit-for-maintenance" => "maintenance-exit", _ => null };
        // Switches that take no path must be the only argument, so "--quit extra" is refused.
        if (label != null) { if (args.Length != 1) { error = "Use one BrariVo launch command at a time."; return false; } request = New(label); return true; }
        var open = args[0] == "--open-folder"; var select = args[0] == "--select";
        // An unrecognized first argument returns false, and error stays null unless a path switch
        // appears later in the list.
        if (!open && !select) { if (args.Any(a => a is "--open-folder" or "--select" or "--quit-for-maintenance")) error = "Put the BrariVo launch command first and give it one full path."; return false; }
        if (args.Length != 2) { error = open ? "Use --open-folder followed by one quoted full folder path." : "Use --select followed by one quoted full item path."; return false; }
        if (!TryPath(args[1], out var item, out error)) return false;
        // For --select C:\Docs\a.txt, the folder is C:\Docs and the selection is the full item
        // path.
        var folder = select ? Paths.Parent(item) : item;
        // Refuses a selected item when Parent yields an empty string or the item itself, as
        // happens at a root.
        if (folder.Length == 0 || (select && SamePath(folder, item))) { error = "Select an item below a drive or network share root."; return false; }
        request = New("folder", folder, select ? item : "");
        return true;
    }
    internal bool Validate (out ApplicationRequest normalized, out string error) {
        normalized = null; error = null;
        // Only version 1 is accepted, and the id may be empty but not null or longer than 64
        // characters.
        if (Version != 1 || Id == null || Id.Length > 64) { error = "Unsupported BrariVo activation request."; return false; }
        if (Intent is "open" or "find" or "background" or "exit" or "maintenance-exit") { if (!string.IsNullOrEmpty(Path) || !string.IsNullOrEmpty(Selection)) { error = "This command takes no path."; return false; } normalized = this; return true; }
        if (!IsFolder) { error = "Unknown BrariVo activation command."; return false; }
        if (!TryPath(Path, out var folder, out error)) return false;
        var selected = "";
        if (!string.IsNullOrEmpty(Selection)) {
            if (!TryPath(Selection, out selected, out error)) return false;
            // The selection must be a direct child of the folder, compared case-insensitively
            // after both paths are normalized.
            if (!SamePath(Paths.Parent(selected), folder)) { error = "The selected item must be directly inside the requested folder."; return false; }
        }
        // The record is copied with the normalized paths, and the incoming request is left
        // unchanged.
        normalized = this with { Path = folder, Selection = selected }; return true;
    }
    internal static bool TryPath (string input, out string path, out string error) {
        path = ""; error = "Use a full drive or network folder path. Shell places and device paths are not supported.";
        // Rejects control characters, quotes and wildcard characters before any further checks.
        if (string.IsNullOrWhiteSpace(input) || input.Length > PathLimit || input.Any(c => c < ' ' || c is '"' or '*' or '<' or '>' or '?' or '|')) return false;
        var value = input.Replace('/', '\\');
        // Device and NT namespace prefixes are rejected after forward slashes become backslashes.
        if (value.StartsWith(@"\\.\", StringComparison.Ordinal) || value.StartsWith(@"\\?\", StringComparison.Ordinal) || value.StartsWith(@"\??\", StringComparison.Ordinal)) return false;
        var local = value.Length >= 3 && char.IsAsciiLetter(value[0]) && value[1] == ':' && value[2] == '\\';
        var unc = value.StartsWith(@"\\", StringComparison.Ordinal) && value.Split('\\', StringSplitOptions.RemoveEmptyEntries) is { Length: >= 2 };
        // "\\server" alone fails the two-segment UNC test, while "\\server\share" passes. A colon
        // anywhere after the drive letter, such as a stream suffix, is refused.
        if (!local && !unc || value[(local ? 2 : 0)..].Contains(':')) return false;
        // Paths inside the Recycle Bin get their own message and an empty path.
        try { if (!System.IO.Path.IsPathFullyQualified(value)) return false; path = Paths.Normalize(value); if (RecyclePaths.IsInternal(path)) { error = "Open Recycle Bin in BrariVo to browse deleted items."; path = ""; return false; } error = null; return true; }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or System.IO.PathTooLongException) { return false; }
    }
    internal static bool SamePath (string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);
    internal static ApplicationRequest Decode (string line) {
        // The bare word "exit" becomes maintenance-exit. Any other text is read as JSON, and
        // malformed JSON yields null.
        if (line is "open" or "find" or "background" or "exit") return New(line == "exit" ? "maintenance-exit" : line);
        try { return JsonSerializer.Deserialize<ApplicationRequest>(line); } catch (JsonException) { return null; }
    }
}

/// <summary>Status of an activation request as reported by the receiving process.</summary>
internal sealed record ActivationReply (string Status, string Error = null) {
    internal static ActivationReply Ok { get; } = new("accepted");
    /// <summary>The answer when the running instance could not take the request in time.</summary>
    internal static ActivationReply Busy { get; } = new("busy", "BrariVo is busy and did not take this request in time. Try again in a moment.");
    internal bool Accepted => Status == "accepted";
    internal static ActivationReply Refused (string why) => new("refused", why);
}

/// <summary>Bounded, duplicate-resistant folder requests.</summary>
internal sealed class FolderActivationQueue {
    private readonly Queue<ApplicationRequest> pending = new();
    private readonly Queue<string> recent = new();
    internal const int Limit = 32;
    internal int Count => pending.Count;
    internal ActivationReply Add (ApplicationRequest request) {
        // An id seen recently is reported as accepted without being queued again. Empty ids skip
        // this check.
        if (request.Id.Length > 0 && recent.Contains(request.Id)) return ActivationReply.Ok;
        // A pending request with the same folder and selection also counts as already accepted.
        if (pending.Any(p => ApplicationRequest.SamePath(p.Path, request.Path) && ApplicationRequest.SamePath(p.Selection, request.Selection))) return ActivationReply.Ok;
        if (pending.Count >= Limit) return new("busy", "BrariVo has 32 folder requests waiting. Finish the welcome dialog or try again shortly.");
        pending.Enqueue(request);
        // Only the newest 128 ids are remembered, and the oldest are dropped first.
        if (request.Id.Length > 0) { recent.Enqueue(request.Id); while (recent.Count > 128) recent.Dequeue(); }
        return ActivationReply.Ok;
    }
    internal bool TryPeek (out ApplicationRequest request) => pending.TryPeek(out request);
    /// <summary>
    /// Dequeue throws on an empty queue, so call this only after TryPeek succeeds.
    /// </summary>
    internal void Remove () => pending.Dequeue();
    /// <summary>
    /// Recent ids are kept, so repeats are still recognized after clearing.
    /// </summary>
    internal void Clear () => pending.Clear();
}
