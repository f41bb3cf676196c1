using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrariVo;

/// <summary>
/// The whole "press update and it just works" story:
///
/// • The storefront is a JSON file per channel. Its description is verified against the release keys
///   built into this build, and it pins the archive by size and SHA-256.
/// • The archive unpacks into a per-version folder under the updates directory.
/// • The running executable is never touched. The staged build is launched to do the install into
///   this folder.
///
/// Failure reasons survive through a small file, so the relaunched app can say what happened.
/// </summary>
public sealed class UpdateService : IDisposable
{
    public const string DefaultServer = "https://updates.example";
    public static readonly string[] Channels = ["stable", "beta"];

    private readonly string runtime;
    private readonly string appDirectory;
    private readonly string server;
    private readonly string channel;
    private readonly IReadOnlyDictionary<string, string> keys;
    private readonly HttpClient http;
    private readonly CancellationTokenSource lifetime = new();
    private readonly SemaphoreSlim gate = new(1, 1);

    private UpdateStatus status = new(UpdatePhase.Idle, "", null);
    private string? stagedExecutable;
    private bool disposed;

    public UpdateService(
        string runtime,
        string appDirectory,
        string channel = "stable",
        string? server = null,
        IReadOnlyDictionary<string, string>? keys = null,
        HttpMessageHandler? handler = null,
        bool installable = true)
    {
        this.runtime = runtime;
        this.appDirectory = Path.GetFullPath(appDirectory);
        // An unknown channel name falls back to stable rather than failing, so a bad setting still
        // yields updates.
        this.channel = Channels.Contains(channel) ? channel : "stable";
        this.server = (server ?? Environment.GetEnvironmentVariable("BRARIVO_UPDATE_SERVER") ?? DefaultServer)
            .TrimEnd('/');
        this.keys = keys ?? ReleaseKeys.Public;
        http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // Each request instead gets its own cancellation limit: 20 seconds for the description and
        // 30 minutes for the archive.
        http.Timeout = Timeout.InfiniteTimeSpan; // the archive is larger than a default 100-second limit
        http.DefaultRequestHeaders.UserAgent.ParseAdd("BrariVo-Updater");
        Installable = installable && IsWritable(this.appDirectory);
        Directory.CreateDirectory(UpdatesDirectory);
    }

    public UpdateStatus Status => Volatile.Read(ref status);
    public string StagedExecutable => stagedExecutable!;
    public string UpdatesDirectory => Path.Combine(runtime, "updates");
    public bool Installable { get; }
    public string Channel => channel;
    public string ManifestUrl => server + "/v1/updates/" + channel + "/latest.json";

    /// <summary>The download location of a file named by the release description.</summary>
    public string FileUrl(string file) => server + "/v1/updates/files/" + file;

    /// <summary>The version the most recent attempt failed on, if the marker survived a rollback.</summary>
    public string? FailedVersion => ReadFailure(runtime)?.Version;

    private void Publish(UpdatePhase phase, string detail, ReleaseManifest? release,
        double progress = 0, bool finished = false) =>
        Volatile.Write(ref status, new UpdateStatus(phase, detail, release, progress,
            finished ? DateTime.UtcNow : Status.CheckedUtc,
            phase == UpdatePhase.Ready && Installable && stagedExecutable != null));

    /// <summary>
    /// Checks for, downloads and unpacks a newer version. A background check (<paramref name="userInitiated"/>
    /// false) does not retry the version that failed last time. Nothing happens while an update is
    /// already ready.
    /// </summary>
    public async Task CheckAsync(bool userInitiated = false,
        CancellationToken cancellation = default)
    {
        // WaitAsync with a zero timeout returns false at once when another check holds the gate,
        // so overlapping background and manual checks collapse into one instead of queueing.
        if (disposed || !await gate.WaitAsync(0, cancellation).ConfigureAwait(false))
        {
            return; // one download at a time; a second caller is harmless
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token);
        var token = linked.Token;
        ReleaseManifest? release = null;
        try
        {
            // An already-downloaded update stays on screen until it is installed.
            if (Status.Phase == UpdatePhase.Ready)
            {
                return;
            }
            Publish(UpdatePhase.Checking, "Checking for updates…", null);
            string json;
            using (var limit = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // Only the description fetch gets the 20-second cap; cancellation here surfaces as
                // OperationCanceledException and is reported as "the server did not answer in
                // time" unless the service is shutting down.
                limit.CancelAfter(TimeSpan.FromSeconds(20));
                using var response = await http.GetAsync(ManifestUrl,
                        HttpCompletionOption.ResponseHeadersRead, limit.Token)
                    .ConfigureAwait(false);
                // A 404 is treated as an empty channel rather than an error, so a channel with
                // nothing published shows up to date instead of failed.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    Publish(UpdatePhase.UpToDate, "No release has been published on this channel yet.",
                        null, finished: true);
                    return;
                }
                response.EnsureSuccessStatusCode();
                // A missing Content-Length compares as null, which is not greater than the limit,
                // so only the length check after reading applies then.
                if (response.Content.Headers.ContentLength > 65_536)
                {
                    throw new InvalidDataException("The update description is too large.");
                }
                json = await response.Content.ReadAsStringAsync(limit.Token).ConfigureAwait(false);
                // The check counts characters after decoding, so a body of multibyte text can
                // exceed 65,536 bytes while staying under the limit in characters.
                if (json.Length > 65_536) // the declared length can lie; the bytes cannot
                {
                    throw new InvalidDataException("The update description is too large.");
                }
            }

            // Version, file name, size and hash are all taken from the verified description;
            // nothing from the response is used until this returns non-null.
            release = ReleaseSigning.Verify(json, channel, keys, out var failure);
            if (release is null)
            {
                Publish(UpdatePhase.Failed, failure!, null, finished: true);
                return;
            }
            if (!ReleaseSigning.IsNewer(release.Version, AppVersion.Number))
            {
                Publish(UpdatePhase.UpToDate, "BrariVo " + AppVersion.Number + " is the latest version.",
                    release, finished: true);
                return;
            }
            // A manual check deliberately ignores the failure marker so the user can retry a
            // version that was rolled back.
            if (!userInitiated && release.Version == FailedVersion)
            {
                Publish(UpdatePhase.Failed,
                    $"BrariVo {release.Version} could not start here last time, so it is not installed again "
                    + "automatically. Use Check now to retry.", release, finished: true);
                return;
            }

            var zip = Path.Combine(UpdatesDirectory, release.File);
            // A leftover archive is reused only when both its length and its SHA-256 match the
            // description, so a truncated or altered file is downloaded again.
            var downloaded = File.Exists(zip)
                && new FileInfo(zip).Length == release.Size
                && ReleaseSigning.Sha256OfFile(zip) == release.Sha256;

            if (!downloaded && !await DownloadAsync(release, zip, token).ConfigureAwait(false))
            {
                return;
            }

            Publish(UpdatePhase.Downloading, "Unpacking BrariVo " + release.Version + "…",
                release, progress: 1);
            // Stage runs on the thread pool because extraction and hashing are synchronous disk
            // work; stagedExecutable must be set before Publish(Ready) so the ready status reports
            // it as installable.
            stagedExecutable = await Task.Run(() => Stage(zip, release.Version), token)
                .ConfigureAwait(false);
            Publish(UpdatePhase.Ready,
                Installable
                    ? "BrariVo " + release.Version + " is ready. Restart to install it now, or it installs "
                      + "when you close BrariVo."
                    : $"BrariVo {release.Version} is downloaded to {zip}. BrariVo's folder is not writable, "
                      + "so install it by hand.",
                release, progress: 1, finished: true);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // shutting down
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Network, disk and verification problems leave the running build untouched.
            var detail = exception is OperationCanceledException ? "the server did not answer in time"
                : exception.Message;
            Publish(UpdatePhase.Failed, "Could not check for updates: " + detail, release,
                finished: true);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Downloads and verifies the archive. False when the bytes disagree with the manifest.</summary>
    private async Task<bool> DownloadAsync(ReleaseManifest release, string zip, CancellationToken token)
    {
        var partial = zip + ".partial";
        Publish(UpdatePhase.Downloading, "Downloading BrariVo " + release.Version + "…",
            release, progress: 0);
        try
        {
            using (var limit = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                limit.CancelAfter(TimeSpan.FromMinutes(30));
                using var response = await http.GetAsync(FileUrl(release.File),
                        HttpCompletionOption.ResponseHeadersRead, limit.Token)
                    .ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long total = 0;
                using (var input = await response.Content.ReadAsStreamAsync(limit.Token)
                    .ConfigureAwait(false))
                using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write,
                    FileShare.None, 65_536, useAsync: true))
                {
                    var buffer = new byte[65_536];
                    double shown = 0;
                    for (int n; (n = await input.ReadAsync(buffer, limit.Token).ConfigureAwait(false)) > 0;)
                    {
                        total += n;
                        // Stops as soon as the stream passes the declared size, so an oversized
                        // response cannot fill the disk before the hash check.
                        if (total > release.Size)
                        {
                            throw new InvalidDataException("The download is larger than the release says.");
                        }
                        hash.AppendData(buffer, 0, n);
                        await output.WriteAsync(buffer.AsMemory(0, n), limit.Token).ConfigureAwait(false);
                        // Progress is published only when it has grown by at least one percent,
                        // e.g. about 100 updates for any archive size, which keeps status churn
                        // independent of chunk count.
                        if ((double)total / release.Size - shown >= 0.01)
                        {
                            shown = (double)total / release.Size;
                            Publish(UpdatePhase.Downloading, "Downloading BrariVo " + release.Version + "…",
                                release, progress: shown);
                        }
                    }
                }
                // Both size and hash must match; a short stream with a valid prefix fails on the
                // size test. The comparison is against lower-case hex, so the description must
                // carry the hash in lower case.
                if (total != release.Size || Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant()
                    != release.Sha256)
                {
                    // The checksum mismatch returns false instead of throwing, so the caller ends
                    // the check quietly with the status already set to Failed.
                    File.Delete(partial);
                    Publish(UpdatePhase.Failed,
                        "The download did not match the published checksum and was discarded.",
                        release, finished: true);
                    return false;
                }
            }
            // Only the complete, checked archive ever gets the real name.
            File.Move(partial, zip, overwrite: true);
            return true;
        }
        catch
        {
            // Cleanup errors are swallowed so the original exception is the one rethrown.
            try { File.Delete(partial); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>Unpacks a verified archive into its own folder and returns the executable inside.</summary>
    private string Stage(string zip, string version)
    {
        var folder = Path.Combine(UpdatesDirectory, "staging", version);
        var marker = folder + ".complete";
        // The .complete marker sits beside the folder and is written only after extraction
        // succeeded, so a folder without it may be half-extracted and is rebuilt.
        if (File.Exists(marker))
        {
            var staged = FindExecutable(folder);
            if (staged != null)
            {
                return staged;
            }
        }
        if (Directory.Exists(folder))
        {
            // ExtractToDirectory fails on files that already exist, so any earlier partial
            // extraction is removed first.
            Directory.Delete(folder, recursive: true);
        }
        ZipFile.ExtractToDirectory(zip, folder);
        var executable = FindExecutable(folder)
            ?? throw new InvalidDataException("The release does not contain BrariVo.exe.");
        File.WriteAllText(marker, version);
        return executable;
    }

    private static string? FindExecutable(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return null;
        }
        var direct = Path.Combine(folder, "BrariVo.exe");
        // Accepts the executable either at the top level or one folder down, for archives that
        // wrap their content in a single directory; the first matching subfolder wins.
        return File.Exists(direct) ? direct
            : Directory.GetDirectories(folder).Select(d => Path.Combine(d, "BrariVo.exe"))
                .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Starts the staged build to install what it was built with, telling it which process to wait
    /// for. Returns false (reason out) when there is nothing to install or the install cannot even start.
    /// </summary>
    public bool LaunchInstaller(bool relaunch, out string reason)
    {
        var current = Status;
        // All three are checked because Status and stagedExecutable are written separately and may
        // be read from another thread.
        if (current.Phase != UpdatePhase.Ready || stagedExecutable is null || current.Release is null)
        {
            reason = "No update is ready.";
            return false;
        }
        if (!Installable)
        {
            reason = "BrariVo's folder is not writable; install the downloaded version by hand.";
            return false;
        }
        var start = new ProcessStartInfo(stagedExecutable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(stagedExecutable)!,
        };
        foreach (var argument in new[]
        {
            "--apply-update",
            "--target", appDirectory,
            "--runtime", runtime,
            "--wait", Environment.ProcessId.ToString(),
            "--from", AppVersion.Number,
        })
        {
            start.ArgumentList.Add(argument);
        }
        if (relaunch)
        {
            start.ArgumentList.Add("--relaunch");
        }
        try
        {
            // The started process is not awaited; disposing the handle here does not stop it.
            using var process = Process.Start(start);
            reason = process is null ? "The installer did not start." : "";
            return process is not null;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException)
        {
            reason = "Could not start the installer: " + exception.Message;
            return false;
        }
    }

    /// <summary>Checks after a first delay and then once per interval, while the caller allows it.</summary>
    public void StartBackground(Func<bool> enabled, TimeSpan firstDelay, TimeSpan interval)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // Every delay uses the lifetime token so Dispose ends the loop promptly instead of
                // waiting out a long interval.
                await Task.Delay(firstDelay, lifetime.Token).ConfigureAwait(false);
                while (!lifetime.IsCancellationRequested)
                {
                    if (enabled())
                    {
                        // CheckAsync is called without userInitiated, so the background loop
                        // always respects the failed-version marker.
                        await CheckAsync().ConfigureAwait(false);
                    }
                    await Task.Delay(interval, lifetime.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // app is closing
            }
        });
    }

    /// <summary>
    /// Removes staged builds that are not newer than this one (unless another running BrariVo still
    /// uses them), stale and half-finished downloads, and all but the newest backup.
    /// </summary>
    public void CleanUp()
    {
        try
        {
            var staging = Path.Combine(UpdatesDirectory, "staging");
            if (Directory.Exists(staging))
            {
                var running = RunningFolders();
                // Only folders whose name is not newer than the running version are candidates, so
                // a staged but not yet installed update survives cleanup.
                foreach (var folder in Directory.GetDirectories(staging)
                    .Where(d => !ReleaseSigning.IsNewer(Path.GetFileName(d), AppVersion.Number)))
                {
                    // RunningFolders ends each path with a separator and the folder gets one here,
                    // so a staging folder such as 1.2 does not match a process running from 1.20.
                    if (running.Any(r => r.StartsWith(folder + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase)))
                    {
                        continue; // an older BrariVo window may still be running out of this folder
                    }
                    TryDelete(folder);
                    TryDelete(folder + ".complete");
                }
            }
            // Downloads for this or an older version, and any half-finished ones.
            foreach (var file in Directory.GetFiles(UpdatesDirectory, "BrariVo-*-win-x64.zip*"))
            {
                // The version is the second dash-separated part of the name, e.g.
                // BrariVo-1.4.0-win-x64.zip gives 1.4.0; a version containing a dash would be cut
                // short here.
                if (!ReleaseSigning.IsNewer(Path.GetFileName(file).Split('-')[1], AppVersion.Number)
                    || file.EndsWith(".partial", StringComparison.Ordinal))
                {
                    TryDelete(file);
                }
            }
            // Only the newest backup is kept.
            var backups = Path.Combine(UpdatesDirectory, "backup");
            if (Directory.Exists(backups))
            {
                // Backups are ordered by creation time, newest first, and all but the first are
                // removed.
                foreach (var backup in Directory.GetDirectories(backups).OrderByDescending(Directory.GetCreationTimeUtc).Skip(1))
                {
                    TryDelete(backup);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // best effort
        }
    }

    /// <summary>
    /// What the notes line says when this build starts after an install: either the confirmation that
    /// the update worked, or the reason the previous attempt was rolled back. Each is shown once.
    /// </summary>
    public static string? CompleteStart(string runtime)
    {
        var folder = Path.Combine(runtime, "updates");
        try
        {
            Directory.CreateDirectory(folder);
            // The started marker for this version is written before anything else, so it exists
            // even if reading the records below fails.
            File.WriteAllText(Path.Combine(folder, "started-" + AppVersion.Number + ".ok"),
                DateTime.UtcNow.ToString("O"));

            var applied = Path.Combine(folder, "applied.json");
            if (File.Exists(applied))
            {
                var record = JsonSerializer.Deserialize<AppliedRecord>(File.ReadAllText(applied),
                    ReleaseSigning.Json);
                // The applied record is deleted before its content is checked, so the confirmation
                // is shown at most once even if the versions differ.
                File.Delete(applied);
                if (record?.To == AppVersion.Number)
                {
                    return $"Updated from BrariVo {record.From} to {record.To}.";
                }
            }
            var failure = ReadFailure(runtime);
            if (failure is { Shown: false })
            {
                // The failure file is rewritten with Shown set rather than deleted, so
                // FailedVersion still blocks automatic retries of that version.
                File.WriteAllText(Path.Combine(folder, "failed.json"),
                    JsonSerializer.Serialize(failure with { Shown = true }, ReleaseSigning.Json));
                return $"The update to BrariVo {failure.Version} could not start and was undone: "
                    + failure.Reason;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException)
        {
            // purely cosmetic
        }
        return null;
    }

    public sealed record AppliedRecord(string From, string To, DateTime Utc);
    public sealed record FailureRecord(string Version, string Reason, DateTime Utc, bool Shown = false);

    private static FailureRecord? ReadFailure(string runtime)
    {
        try
        {
            var file = Path.Combine(runtime, "updates", "failed.json");
            return File.Exists(file)
                ? JsonSerializer.Deserialize<FailureRecord>(File.ReadAllText(file), ReleaseSigning.Json)
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Folders of every other running BrariVo, with a trailing separator.</summary>
    private static string[] RunningFolders()
    {
        var folders = new List<string>();
        foreach (var other in Process.GetProcessesByName("BrariVo"))
        {
            using (other)
            {
                try
                {
                    // The current process is excluded so its own staging folder does not protect
                    // itself from cleanup.
                    if (other.Id != Environment.ProcessId
                        && other.MainModule?.FileName is { } file)
                    {
                        folders.Add(Path.GetDirectoryName(file) + Path.DirectorySeparatorChar);
                    }
                }
                catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
                    or InvalidOperationException)
                {
                    // access denied or exited in the meantime — not ours to touch either way
                }
            }
        }
        return [.. folders];
    }

    private static bool IsWritable(string folder)
    {
        try
        {
            // Probed with a throwaway file — never by creating directories, which would litter and on a
            // locked-down box could fail even though the running build is perfectly usable.
            var probe = Path.Combine(folder, $".brarivo-write-{Environment.ProcessId}");
            // The probe name carries the process id so two instances starting together do not race
            // on the same file.
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
            else if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // best effort
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        // The flag is set before cancelling so a CheckAsync starting now returns early instead of
        // using the disposed client.
        disposed = true;
        lifetime.Cancel();
        http.Dispose();
        lifetime.Dispose();
    }
}
