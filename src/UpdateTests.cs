/*
 * Runs the update and error-report code end to end inside a throwaway folder under the runtime
 * directory, with fresh P-256 keys and a loopback HTTP server standing in for the distribution.
 * RunAsync goes through the scenarios in order. Between checks it reassigns the captured
 * servedZip, servedLatest and server.Respond, so the same UpdateService setup meets a good,
 * corrupt, oversized, older or forged release. Check counts each expectation that holds and throws
 * with its description on the first one that does not. LocalServer logs every request so later
 * checks can inspect paths, headers and bodies, and the folder is deleted at the end whether or
 * not a check threw.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrariVo;

/// <summary>
/// Update and error-report checks. They run against a copy of the program that nothing
/// reports back for and nothing else depends on, on freshly generated keys, through a local
/// server that serves files instead of the network.
///
/// Every failure mode of an update is forged here: a changed description, a key that is not
/// trusted, a key that signed something else, a download that does not match, one that is
/// longer than announced, a release that is older, a file that cannot be replaced — through
/// the same `UpdateService`, `ReleaseSigning`, `UpdateInstaller` and `ErrorReports` the
/// program runs.
/// </summary>
public static class UpdateTests
{
    /// <summary>
    /// Number of checks that held, shared by Check and RunAsync and printed on the final PASS line.
    /// </summary>
    static int checks;
    /// <summary>
    /// Per-run folder that every scenario writes under; the outer finally deletes it.
    /// </summary>
    static string owned = "";

    /// <summary>
    /// A failing check throws InvalidOperationException out of this method after the folder is
    /// removed, so the PASS line is printed only when every check held.
    /// </summary>
    public static async Task RunAsync(string runtimeDirectory)
    {
        // Reset because the counter is static and would otherwise carry over from an earlier run
        // in the same process.
        checks = 0;
        // Eight hex characters from a new Guid keep this run's folder apart from any other run or
        // leftover folder in the same runtime directory.
        owned = Path.Combine(runtimeDirectory, "update-tests-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(owned);
        try
        {
            // The key that the trust list below names "test".
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // Never added to the trust list; used to sign under the trusted name and show that the
            // name alone does not make a signature accepted.
            using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // The trust list maps a key name to its base64 SubjectPublicKeyInfo, and the same
            // dictionary is handed to Verify and to every UpdateService below.
            Dictionary<string, string> keys = new() { ["test"] = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()) };

            // The signed description, unchanged and changed.
            byte[] zip = Encoding.UTF8.GetBytes("zip bytes");
            // Signed manifest text for 99.0.0 on the default "stable" channel, whose size and hash
            // describe the small zip bytes above.
            string latest = ReleaseSigning.Sign(Manifest("99.0.0", zip), "test", key);
            ReleaseManifest? read = ReleaseSigning.Verify(latest, "stable", keys, out _);
            Check(read is not null && read.Version == "99.0.0", "a manifest signed with a trusted key verifies");
            // Parsed only to reach the base64 Payload, so it can be altered while the original
            // signature is kept.
            SignedManifest signed = JsonSerializer.Deserialize<SignedManifest>(latest, ReleaseSigning.Json)!;
            // Decodes the payload, bumps the version by one patch and re-encodes it; the signature
            // was made over the old payload and no longer matches.
            string tamperedJson = Encoding.UTF8.GetString(Convert.FromBase64String(signed.Payload))
                .Replace("99.0.0", "99.0.1");
            // The with expression keeps every other field of the signed record, including the
            // signature, and replaces only the payload.
            string tampered = JsonSerializer.Serialize(signed with { Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(tamperedJson)) }, ReleaseSigning.Json);
            // The refusal reason is checked too: it must name the signature, not some other
            // failure.
            Check(ReleaseSigning.Verify(tampered, "stable", keys, out string whyTampered) is null
                  && whyTampered.Contains("signature"), $"a changed manifest is refused: {whyTampered}");
            // Same key name "test", signed by the untrusted key.
            string otherKey = ReleaseSigning.Sign(Manifest("99.0.0", zip), "test", other);
            Check(ReleaseSigning.Verify(otherKey, "stable", keys, out _) is null,
                "a manifest signed by another key under a trusted name is refused");
            // A name missing from the trust list must be refused with a reason that says so.
            Check(ReleaseSigning.Verify(ReleaseSigning.Sign(Manifest("99.0.0", zip), "unknown", key), "stable", keys, out string whyKey) is null
                  && whyKey.Contains("unknown key"), "an unknown key name is refused");
            // The manifest was signed for "stable", so asking for "beta" must fail even though the
            // signature is valid.
            Check(ReleaseSigning.Verify(latest, "beta", keys, out _) is null,
                "a release for another channel is refused");
            // The file field is a relative path that climbs out of the folder rather than a bare
            // release file name.
            Check(ReleaseSigning.Verify(ReleaseSigning.Sign(Manifest("99.0.0", zip, file: @"..\..\BrariVo.exe"), "test", key), "stable", keys, out string whyFile) is null
                  && whyFile.Contains("file"), "a manifest naming a path instead of a release file is refused");
            // The file name is given explicitly so that only the version format differs from a
            // valid manifest.
            Check(ReleaseSigning.Verify(ReleaseSigning.Sign(Manifest("99.0", zip, file: "BrariVo-99.0-win-x64.zip"), "test", key), "stable", keys, out _) is null,
                "a two-part version is refused");
            // Both malformed JSON and empty text must give null rather than an exception.
            Check(ReleaseSigning.Verify("{not json", "stable", keys, out _) is null
                  && ReleaseSigning.Verify("", "stable", keys, out _) is null,
                "unreadable text is refused, not thrown");

            // Versions as numbers, each part on its own.
            Check(ReleaseSigning.IsNewer("0.9.1", "0.9.0") && ReleaseSigning.IsNewer("0.10.0", "0.9.9")
                  && ReleaseSigning.IsNewer("0.9.10", "0.9.9") && ReleaseSigning.IsNewer("1.0.0", "0.99.99")
                  && !ReleaseSigning.IsNewer("0.9.0", "0.9.0+abc") && !ReleaseSigning.IsNewer("0.8.9", "0.9.0")
                  && !ReleaseSigning.IsNewer("x", "0.9.0"),
                "versions compare numerically, part by part");
            // The running build's own version has to pass the same parser, or the newer-than
            // comparison against it could not work.
            Check(ReleaseSigning.TryParseVersion(AppVersion.Number, out _),
                $"this build has a three-part version ({AppVersion.Informational})");

            // Checking and downloading, over the local server.
            byte[] release = ReleaseZip(("BrariVo/BrariVo.exe", "new exe"), ("BrariVo/a.dll", "new a"));
            // A real zip with two entries under a BrariVo folder; its manifest records its exact
            // length and SHA-256.
            string releaseLatest = ReleaseSigning.Sign(Manifest("99.0.0", release), "test", key);
            using LocalServer server = new();
            // Captured by the Respond lambda and read at request time, so reassigning these locals
            // later changes what the server hands out without replacing Respond.
            byte[] servedZip = release;
            string servedLatest = releaseLatest;
            // Only the channel description and the one release file exist; every other path gets a
            // 404.
            server.Respond = (method, path, _) => path switch
            {
                "/v1/updates/stable/latest.json" => (200, "application/json", Encoding.UTF8.GetBytes(servedLatest)),
                "/v1/updates/files/BrariVo-99.0.0-win-x64.zip" => (200, "application/zip", servedZip),
                _ => (404, "text/plain", Encoding.UTF8.GetBytes("not found")),
            };
            string app = Path.Combine(owned, "app");
            Directory.CreateDirectory(app);
            // The installed program is a single old executable, so the release counts as newer.
            File.WriteAllText(Path.Combine(app, "BrariVo.exe"), "old exe");
            // Runtime folder for the first service; downloads and staging land under it.
            string first = Path.Combine(owned, "runtime-ready");
            using (UpdateService service = new(first, app, "stable", server.Url, keys, null))
            {
                // The false argument is the automatic kind of check; the failed-start scenario
                // further down expects true to behave like Check now.
                await service.CheckAsync(false);
                UpdateStatus? ready = service.Status;
                Check(ready is not null && ready.Phase == UpdatePhase.Ready && ready.CanInstall
                      && ready.Release?.Version == "99.0.0", $"a newer signed release is downloaded, verified and unpacked ({ready.Phase}: {ready.Detail})");
                Check(File.Exists(Path.Combine(first, "updates", "staging", "99.0.0", "BrariVo", "BrariVo.exe"))
                      && File.Exists(Path.Combine(first, "updates", "BrariVo-99.0.0-win-x64.zip")),
                    "the release is kept and unpacked under runtime\\updates");
                // A snapshot copied from the server's queue, not a live view.
                List<(string Method, string Path, string Headers, byte[] Body)> requests = server.Requests;
                // Order matters here: the description is fetched first, and the file only after it
                // verified.
                Check(requests.Select(r => r.Path).SequenceEqual(new[] { "/v1/updates/stable/latest.json", "/v1/updates/files/BrariVo-99.0.0-win-x64.zip" })
                      && requests.All(r => r.Method == "GET"),
                    "a check makes exactly two plain requests: the description and the file");
                // The raw header text of every request is searched, case-insensitively for user
                // and machine names and exactly for the version.
                Check(requests.All(r => !r.Headers.Contains(Environment.UserName, StringComparison.OrdinalIgnoreCase)
                                        && !r.Headers.Contains(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                                        && !r.Headers.Contains(AppVersion.Number, StringComparison.Ordinal)),
                    "requests carry no user name, computer name or version");
                // Counting requests before the second call shows whether that call touched the
                // network at all.
                int before = server.Requests.Count;
                await service.CheckAsync(false);
                Check(server.Requests.Count == before && service.Status.Phase == UpdatePhase.Ready,
                    "a ready update is not checked or downloaded again");
            }

            // Gives each scenario its own runtime folder by name, so no download, staging or
            // failure record from an earlier scenario carries over; the service is disposed before
            // the status is returned.
            async Task<UpdateStatus> CheckAsync(string name, bool installable = true)
            {
                using UpdateService service = new(Path.Combine(owned, name), app, "stable", server.Url, keys, null, installable);
                await service.CheckAsync(false);
                return service.Status;
            }

            // A download that does not match, and one longer than announced.
            servedZip = Corrupt(release);
            // Corrupt flips one byte without changing the length, so the size still matches and
            // only the checksum can catch it.
            UpdateStatus corrupt = await CheckAsync("runtime-corrupt");
            // Besides failing, the check expects no BrariVo-* file left behind in that runtime's
            // updates folder.
            Check(corrupt.Phase == UpdatePhase.Failed && corrupt.Detail.Contains("checksum")
                  && !Directory.EnumerateFiles(Path.Combine(owned, "runtime-corrupt", "updates"), "BrariVo-*").Any(),
                $"a download that does not match the checksum is discarded: {corrupt.Detail}");
            // Appends 100 zero bytes: the manifest still announces release.Length, so the download
            // runs past the announced size.
            servedZip = release.Concat(new byte[100]).ToArray();
            UpdateStatus larger = await CheckAsync("runtime-larger");
            Check(larger.Phase == UpdatePhase.Failed && larger.Detail.Contains("larger"),
                $"a download longer than announced is stopped: {larger.Detail}");

            // A release that is not newer, and a forged description.
            servedZip = release;
            // Validly signed by the trusted key; only the version, 0.0.1, makes it uninteresting.
            servedLatest = ReleaseSigning.Sign(Manifest("0.0.1", release), "test", key);
            UpdateStatus older = await CheckAsync("runtime-older");
            Check(older.Phase == UpdatePhase.UpToDate, "an older or equal release is not offered");
            // The tampered text from the start, whose signature no longer matches its payload.
            servedLatest = tampered;
            UpdateStatus forged = await CheckAsync("runtime-forged");
            Check(forged.Phase == UpdatePhase.Failed && forged.Detail.Contains("signature"),
                "a forged description is refused without downloading anything");
            // Restores the valid description that the following scenarios rely on.
            servedLatest = releaseLatest;

            // An installation that cannot be updated downloads and offers the file.
            UpdateStatus readOnly = await CheckAsync("runtime-readonly", installable: false);
            // With installable false the release is still fetched and reported Ready, but
            // CanInstall must be false and the detail must tell the user to install by hand.
            Check(readOnly is not null && readOnly.Phase == UpdatePhase.Ready && !readOnly.CanInstall
                  && readOnly.Detail.Contains("by hand"), "a copy that cannot install itself downloads and says so");

            // A release that failed to start is not offered again by itself.
            string failedRuntime = Path.Combine(owned, "runtime-failed");
            // Prepares a runtime that looks as if 99.0.0 had been installed before and failed to
            // start.
            Directory.CreateDirectory(Path.Combine(failedRuntime, "updates"));
            // The failure record is written with the same JSON options that ReleaseSigning uses.
            File.WriteAllText(Path.Combine(failedRuntime, "updates", "failed.json"), JsonSerializer.Serialize(
                new UpdateService.FailureRecord("99.0.0", "test", DateTime.UtcNow, false), ReleaseSigning.Json));
            using (UpdateService service = new(failedRuntime, app, "stable", server.Url, keys, null))
            {
                // An automatic check is expected to stop at the recorded failure rather than
                // download again.
                await service.CheckAsync(false);
                Check(service.Status.Phase == UpdatePhase.Failed && service.Status.Detail.Contains("could not start"),
                    $"automatic checks skip a version that failed to start: {service.Status.Detail}");
                // The explicit kind of check ignores the failure record and goes on to Ready.
                await service.CheckAsync(true);
                Check(service.Status.Phase == UpdatePhase.Ready, "Check now offers it again");
            }
            // CompleteStart is called twice: the first call must return a complaint naming 99.0.0
            // and the second must return null, and a started-<version>.ok marker must exist
            // afterwards.
            Check(UpdateService.CompleteStart(failedRuntime) is { } complaint && complaint.Contains("99.0.0")
                  && UpdateService.CompleteStart(failedRuntime) is null
                  && File.Exists(Path.Combine(failedRuntime, "updates", "started-" + AppVersion.Number + ".ok")),
                "the next start reports an undone update once and marks that it started");

            // Nothing published on a channel the client follows is not a failure.
            server.Respond = (_, _, _) => (404, "text/plain", Encoding.UTF8.GetBytes("not found"));
            // Every path now answers 404, including the channel description.
            UpdateStatus none = await CheckAsync("runtime-none");
            Check(none.Phase == UpdatePhase.UpToDate && none.Detail.Contains("No release"),
                "a channel without a release is not an error");

            // The release takes the program's place; what the user changed stays, and so does a backup.
            string installed = Path.Combine(owned, "installed"), extracted = Path.Combine(owned, "release", "BrariVo"), backup = Path.Combine(owned, "backup");
            foreach ((string folder, (string Relative, string Text)[] files) in new[]
            {
                (installed, new[] { ("BrariVo.exe", "old exe"), ("a.dll", "old a"), ("sub/b.txt", "old b"), ("notes.txt", "the user's own file"),
                                     ("runtime/settings.json", "settings") }),
                (extracted, new[] { ("BrariVo.exe", "new exe"), ("a.dll", "new a"), ("c.dll", "new c"), ("sub/b.txt", "new b"),
                                     ("runtime/settings.json", "must not be copied") }),
            })
                foreach ((string relative, string text) in files)
                    Write(folder, relative, text);

            // Worked example: of the release's five files, runtime/settings.json is skipped, three
            // replace existing files and c.dll is new, so Overwritten has three entries and Added
            // only c.dll.
            UpdateInstaller.ApplyRecord record = UpdateInstaller.Apply(extracted, installed, backup, "0.9.0", "0.9.1");
            Check(Read(installed, "BrariVo.exe") == "new exe" && Read(installed, "c.dll") == "new c"
                  && Read(installed, "sub/b.txt") == "new b", "the release's files replace and extend the program files");
            Check(Read(installed, "notes.txt") == "the user's own file"
                  && Read(installed, @"runtime/settings.json") == "settings", "other files and the runtime folder are untouched");
            // The backup holds the pre-update content of each overwritten file.
            Check(Read(backup, "BrariVo.exe") == "old exe"
                  && record.Added.SequenceEqual(new[] { "c.dll" }) && record.Overwritten.Length == 3,
                "replaced files are kept in the backup and the change is recorded");
            // Undoes the change using the record's Added and Overwritten lists and the backup
            // folder.
            UpdateInstaller.Rollback(installed, backup, record);
            Check(Read(installed, "BrariVo.exe") == "old exe" && Read(installed, "a.dll") == "old a"
                  && Read(installed, "sub/b.txt") == "old b" && !File.Exists(Path.Combine(installed, "c.dll"))
                  && Read(installed, "notes.txt") == "the user's own file",
                "rolling back restores every replaced file and removes added ones");

            // A file that cannot be replaced stops the update and undoes it.
            int attempts = UpdateInstaller.RetryAttempts;
            // RetryAttempts is static, so it is lowered to one attempt to fail fast on the locked
            // file and restored in the finally below for any later caller.
            UpdateInstaller.RetryAttempts = 1;
            try
            {
                // FileShare.None holds an exclusive handle on sub\b.txt until this block ends, so
                // replacing that file fails.
                using (FileStream locked = new(Path.Combine(installed, "sub", "b.txt"), FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    bool stopped = false;
                    // A fresh backup folder keeps this attempt apart from the earlier backup; only
                    // an IOException counts as the update stopping.
                    try { UpdateInstaller.Apply(extracted, installed, Path.Combine(owned, "backup-locked"), "0.9.0", "0.9.1"); }
                    catch (IOException) { stopped = true; }
                    // The earlier rollback left the old files in place, so after an undone failure
                    // they must still read old and c.dll must be absent.
                    Check(stopped && Read(installed, "BrariVo.exe") == "old exe" && Read(installed, "a.dll") == "old a"
                          && !File.Exists(Path.Combine(installed, "c.dll")),
                        "a file that cannot be replaced undoes the whole update");
                }
            }
            finally { UpdateInstaller.RetryAttempts = attempts; }

            // Error reports: scrubbed, kept until reviewed, sent over the same local server.
            string user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The message mixes the user profile path, the machine and user names, a drive path, a
            // UNC share and a stack frame that points into BrariVo's own source tree.
            string scrubbed = ErrorReports.Scrub($"Access to the path '{user}\\Documents\\secret plan.txt' is denied. " +
                $"Seen on {Environment.MachineName} by {Environment.UserName} " +
                @"at D:\Clients\Acme\report.xlsx and \\server\share\x." + "\r\n" +
                @"   at BrariVo.X.Y() in C:\WORK\brarivo\src\App\X.cs:line 12");
            // Stack frame paths are expected to be cut back so they start at src\, while every
            // other path and name is removed.
            Check(!scrubbed.Contains(Environment.UserName, StringComparison.OrdinalIgnoreCase)
                  && !scrubbed.Contains(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                  && !scrubbed.Contains("secret plan") && !scrubbed.Contains("Acme") && !scrubbed.Contains(@"\\server")
                  && scrubbed.Contains(@" in src\App\X.cs:line 12"),
                $"scrubbing removes names and paths and keeps BrariVo's own source locations: {scrubbed}");

            string reportRuntime = Path.Combine(owned, "reports");
            // Thrown and caught rather than just constructed, so the exception carries a real
            // stack trace.
            Exception thrown;
            try { throw new ArgumentException("'2750' cannot be greater than 2253."); }
            catch (ArgumentException exception) { thrown = exception; }
            // The kind "drawing" is what the preview check below expects to appear as "a panel
            // failed to draw"; the context supplies GPU, display and panel text.
            ErrorReport? recorded = ErrorReports.Record(reportRuntime, "drawing", thrown, "",
                new ErrorReports.Context("Test GPU", "1920x1080 at 100%", "FolderMap, Activity"));
            (string Path, ErrorReport Report)[] pending = ErrorReports.Pending(reportRuntime);
            // A recorded report waits on disk: Pending must list exactly that one, with the same
            // Id and the original message.
            Check(recorded is not null && pending.Length == 1 && pending[0].Report.Id == recorded.Id
                  && pending[0].Report.Error.Contains("2750"), "a recorded report waits for review");

            string preview = ErrorReports.Preview(pending[0].Report);
            // The preview must show the kind wording, the context, the message and the report Id,
            // which is what the user reviews before sending.
            Check(preview.Contains("a panel failed to draw") && preview.Contains("Test GPU") && preview.Contains("2750")
                  && preview.Contains(recorded.Id), "the preview shows what would be sent");

            // Only POST /v1/reports is accepted, answered 202 with a server id; anything else gets
            // a 404.
            server.Respond = (method, path, _) => method == "POST" && path == "/v1/reports"
                ? (202, "application/json", Encoding.UTF8.GetBytes("{\"id\":\"server-1\"}"))
                : (404, "text/plain", Encoding.UTF8.GetBytes("no"));
            ErrorReportInbox inbox = new(reportRuntime, server.Url);
            // Refresh loads the pending reports from the runtime folder into the inbox.
            inbox.Refresh();
            await inbox.SendAsync(pending[0].Path, pending[0].Report);
            (_, string path2, _, byte[] body2) = server.Requests.Last();
            // The body of the last logged request must be JSON carrying the recorded Id and GPU,
            // and must not contain the user name.
            using (JsonDocument document = JsonDocument.Parse(body2))
                Check(path2 == "/v1/reports" && document.RootElement.GetProperty("id").GetString() == recorded.Id
                      && document.RootElement.GetProperty("gpu").GetString() == "Test GPU"
                      && !Encoding.UTF8.GetString(body2).Contains(Environment.UserName, StringComparison.OrdinalIgnoreCase),
                    "Send posts the reviewed report and nothing more");
            // After a successful send the report is gone from both the inbox and the folder, and
            // the outcome text starts with the success wording.
            Check(inbox.Pending.Length == 0 && inbox.Outcome.StartsWith("Error report sent", StringComparison.Ordinal)
                  && ErrorReports.Pending(reportRuntime).Length == 0, "a sent report leaves this computer");

            // A second report, of kind "fatal" and without context, to test the failure path.
            ErrorReports.Record(reportRuntime, "fatal", thrown, "", null);
            inbox.Refresh();
            // Every request now fails with 500.
            server.Respond = (_, _, _) => (500, "text/plain", Encoding.UTF8.GetBytes("down"));
            await inbox.SendAsync(inbox.Pending[0].Path, inbox.Pending[0].Report);
            // A failed send keeps the report pending and the outcome starts with "Could not send".
            Check(inbox.Pending.Length == 1 && inbox.Outcome.StartsWith("Could not send", StringComparison.Ordinal),
                $"a report that could not be sent stays for later: {inbox.Outcome}");
            // Discard removes the file; the following Refresh must then find nothing.
            inbox.Discard(inbox.Pending[0].Path);
            inbox.Refresh();
            Check(inbox.Pending.Length == 0, "Don't send deletes the report");

            // A session ended from outside the process — Windows restarting the computer — is no
            // BrariVo error: the explanation goes into the record of closings, no report is offered.
            string sessions = Path.Combine(owned, "sessions");
            // Creates the reports folder under a separate runtime so session markers from this
            // scenario don't mix with the reports above.
            Directory.CreateDirectory(ErrorReports.Folder(sessions));
            // Plants a marker for process 999999, started five minutes ago, as if an earlier
            // session had never ended.
            File.WriteAllText(Path.Combine(ErrorReports.Folder(sessions), "session-999999.marker"), JsonSerializer.Serialize(
                new { pid = 999999, startedUtc = DateTime.UtcNow.AddMinutes(-5), version = "0.9.0" }));
            // The lookup answers with no crash record and a shutdown explanation; BeginSession
            // returns how many reports it raised, expected to be zero here.
            int raised = ErrorReports.BeginSession(sessions, (_, _) => new ErrorReports.SessionEnding(null,
                "Windows restarted without shutting down (2026-10-12 18:34) after a stop error, code 0x154"));
            // The explanation is expected in shutdown.log behind the "ended without closing"
            // wording, and no report is left pending.
            Check(raised == 0 && ErrorReports.Pending(sessions).Length == 0
                  && File.ReadAllText(Path.Combine(sessions, "shutdown.log")).Contains("ended without closing: Windows restarted",
                      StringComparison.Ordinal),
                "a session ended by Windows going down is no BrariVo error: shutdown.log says so and no report is offered");

            // A session that Windows recorded as crashed is one.
            ErrorReports.EndSession(sessions);
            // Plants the same stale marker again after ending the session, since the earlier
            // BeginSession dealt with the first one.
            File.WriteAllText(Path.Combine(ErrorReports.Folder(sessions), "session-999999.marker"), JsonSerializer.Serialize(
                new { pid = 999999, startedUtc = DateTime.UtcNow.AddMinutes(-5), version = "0.9.0" }));
            // The lookup returns a crash record only when asked about the stale session's process
            // id.
            raised = ErrorReports.BeginSession(sessions, (pid, _) => new ErrorReports.SessionEnding(pid == 999999
                ? "Windows recorded (Application Error, event 1000): Faulting process id: 0xf423f" : null, null));
            (string Path, ErrorReport Report)[] afterCrash = ErrorReports.Pending(sessions);
            // Exactly one report of kind "unclean" is raised, and it carries the crash text as
            // details.
            Check(raised == 1 && afterCrash.Length == 1 && afterCrash[0].Report.Kind == "unclean"
                  && afterCrash[0].Report.Details.Length > 0,
                "a session that crashed becomes a report on the next start");
            // OfProcess takes the record text, the process id read from the record (or null) and
            // the session's id; the last case has a different id and must not count.
            Check(ErrorReports.OfProcess("Faulting application name: BrariVo.exe Faulting process id: 0xf423f Faulting application path: x", null, 999999)
                  && ErrorReports.OfProcess("Application: BrariVo.exe Description: The process was terminated due to an unhandled exception.", 999999, 999999)
                  && !ErrorReports.OfProcess("Description: A .NET application failed. Message: The document is empty.", 1234, 999999),
                "a crash record counts only for the session's own process, not a copy that failed to start meanwhile");
            // BeginSession is expected to have written a marker named after the current process
            // id.
            string liveMarker = Path.Combine(ErrorReports.Folder(sessions), $"session-{Environment.ProcessId}.marker");
            Check(File.Exists(liveMarker), "this session is marked while it runs");

            // CrashOf must match a record only when the path it names is this installation's
            // executable; a copy at another path does not count.
            Check(ErrorReports.CrashOf(@"Application: BrariVo.exe Path: C:\Users\someone\AppData\Local\Programs\BrariVo\BrariVo.exe Message: x",
                    @"C:\Users\someone\AppData\Local\Programs\BrariVo\BrariVo.exe")
                  && !ErrorReports.CrashOf(@"Application: BrariVo.exe Path: C:\WORK\brarivo\bin\Release\BrariVo.exe Message: x",
                      @"C:\Users\someone\AppData\Local\Programs\BrariVo\BrariVo.exe"),
                "a Windows crash record counts only when it names this installation's BrariVo.exe, not another copy");

            // Ending the session removes the live marker, so the next BeginSession finds no stale
            // marker.
            ErrorReports.EndSession(sessions);
            // Even with a lookup that reports a crash, nothing should be raised, because the
            // previous session ended cleanly.
            ErrorReports.BeginSession(sessions, (_, _) => new ErrorReports.SessionEnding("crash", null));
            ErrorReports.EndSession(sessions);
            // The one pending report is the unclean one from earlier; no new report was added.
            Check(!File.Exists(liveMarker)
                  && ErrorReports.Pending(sessions).Length == 1,
                "a session that closes normally adds no report");

            // Only BrariVo's exact MCP helper role: --mcp as the one and whole argument.
            (string? CommandLine, bool Expected, string Why)[] roles =
            {
                (@"C:\BrariVo\BrariVo.exe --mcp", true, "an unquoted executable selects the exact MCP role"),
                (@"""C:\Program Files\BrariVo\BrariVo.exe"" --mcp", true, "a quoted executable path selects the exact MCP role"),
                (@"""C:\Program Files\BrariVo\BrariVo.exe"" ""--mcp""", true, "a quoted first argument selects the exact MCP role"),
                (@"C:\BrariVo\BrariVo.exe --mcp-exercise", false, "the native MCP exercise is a viewer, not a helper"),
                (@"C:\--mcp\BrariVo.exe --background", false, "an executable folder name cannot select the MCP role"),
                (@"C:\BrariVo\BrariVo.exe --background --mcp", false, "a later argument cannot select the MCP role"),
                (@"C:\BrariVo\BrariVo.exe --background ""C:\fixtures\--mcp""", false, "an argument path cannot select the MCP role"),
                (@"C:\BrariVo\BrariVo.exe --mcp=read", false, "a first-argument prefix cannot select the MCP role"),
                (@"C:\BrariVo\BrariVo.exe --MCP", false, "the MCP role has the same case-sensitive match as Program"),
                (@"C:\BrariVo\BrariVo.exe", false, "an executable without a role is not a helper"),
                ($@"C:\BrariVo\BrariVo.exe --mcp{'\0'} --background", false, "a truncated command line fails closed"),
                (null, false, "an unavailable command line fails closed"),
                (" ", false, "an empty command line fails closed"), };
            // Each case states its own reason; the first mismatch fails with that reason.
            foreach ((string? commandLine, bool expected, string why) in roles)
                Check(UpdateInstaller.IsMcpHelperCommandLine(commandLine) == expected, why);

            // Ending them only ever finds a BrariVo running from our folder, and not this program.
            string checksExe = Path.Combine(AppContext.BaseDirectory, "BrariVo.exe");
            // The helper process is started from the executable next to the checks, so that folder
            // is the one EndMcpHelpers must search.
            Check(File.Exists(checksExe), "BrariVo.exe is next to the checks, to start an MCP helper from");
            // Redirecting standard input keeps a pipe open to the helper, which the check below
            // treats as a connected client that keeps it alive.
            ProcessStartInfo started = new(checksExe, "--mcp")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };
            // Points the helper's runtime into the throwaway folder so its files are removed with
            // the rest.
            started.Environment["BRARIVO_RUNTIME"] = Path.Combine(owned, "mcp-runtime");
            using Process helper = Process.Start(started)!;
            try
            {
                // Gives the helper time to start before checking that it is still running.
                Thread.Sleep(1500);
                Check(!helper.HasExited, "an MCP helper keeps running while its client is connected");
                // A folder with nothing running from it must yield no ended processes and leave
                // the helper running.
                Check(UpdateInstaller.EndMcpHelpers(Path.Combine(owned, "elsewhere")).Count == 0 && !helper.HasExited,
                    "a helper running from another folder is left alone");
                // Returns the ids of the helpers it ended; the helper's id must be among them and
                // it must exit within five seconds.
                List<int> ended = UpdateInstaller.EndMcpHelpers(AppContext.BaseDirectory);
                Check(ended.Contains(helper.Id) && helper.WaitForExit(5000), "an update ends the MCP helper running from the folder it replaces");
                // The running checks also come from this folder, so their own id must not be on
                // the list.
                Check(!ended.Contains(Environment.ProcessId), "and not the BrariVo that asked");
            }
            finally
            {
                // Kills the helper if a failed check left it running; InvalidOperationException
                // covers a process that is already gone.
                try { if (!helper.HasExited) helper.Kill(); } catch (InvalidOperationException) { }
            }
        }
        finally
        {
            // Cleanup errors from locked or protected files are ignored so they don't hide the
            // outcome of the checks.
            try { Directory.Delete(owned, true); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        Console.WriteLine($"PASS {checks} update checks.");
    }

    /// <summary>
    /// Builds a zip in memory from entry names and text; each entry's writer is disposed before the
    /// archive, and the archive before the bytes are read.
    /// </summary>
    static byte[] ReleaseZip(params (string Entry, string Text)[] files)
    {
        using MemoryStream stream = new();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed and writes its
        // central directory, which ToArray needs.
        using (ZipArchive zip = new(stream, ZipArchiveMode.Create, leaveOpen: true))
            foreach ((string entry, string text) in files)
                using (StreamWriter writer = new(zip.CreateEntry(entry).Open()))
                    writer.Write(text);
        return stream.ToArray();
    }

    static byte[] Corrupt(byte[] bytes)
    {
        // Works on a copy so the original release bytes stay valid for later scenarios.
        byte[] copy = bytes.ToArray();
        // XOR with 0xFF inverts every bit of the middle byte; for a 200-byte input that is index
        // 100.
        copy[copy.Length / 2] ^= 0xFF;
        return copy;
    }

    static void Write(string folder, string relative, string text)
    {
        // Turns forward slashes into backslashes so test tables can list nested paths portably.
        string path = Path.Combine(folder, relative.Replace('/', '\\'));
        // Creates any missing parent folders, such as sub and runtime.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    static string Read(string folder, string relative) => File.ReadAllText(Path.Combine(folder, relative.Replace('/', '\\')));

    /// <summary>
    /// Size and lowercase hex SHA-256 describe the given bytes; the default file name,
    /// BrariVo-&lt;version&gt;-win-x64.zip, matches the path the local server answers for 99.0.0.
    /// </summary>
    internal static ReleaseManifest Manifest(string version, byte[] zip, string channel = "stable", string? file = null)
        => new(1, "BrariVo", channel, version, "abc1234", DateTime.UtcNow, "Notes for " + version,
            file ?? "BrariVo-" + version + "-win-x64.zip", zip.Length, Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant());

    static void Check(bool value, string text)
    {
        // The message is prefixed with "Updates: " so a failure names this group of checks.
        if (!value) throw new InvalidOperationException("Updates: " + text);
        // Counted only after the check held.
        checks++;
    }

    /// <summary>
    /// A server of the same shape as the distribution, one of its own for every run, answering
    /// with whatever `Respond` says and keeping everything it was sent. New on every run, so
    /// nothing outside this process can be reached.
    /// </summary>
    sealed class LocalServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free loopback port; Url reads the chosen one back from the
        /// listener.
        /// </summary>
        readonly TcpListener listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Cancelled by Dispose to end the accept loop.
        /// </summary>
        readonly CancellationTokenSource stop = new();
        /// <summary>
        /// A concurrent queue, because each connection is served on its own task and may log while
        /// another is logging.
        /// </summary>
        readonly ConcurrentQueue<(string Method, string Path, string Headers, byte[] Body)> log = new();

        /// <summary>
        /// Read for each request, so a scenario can swap it between requests; the default is an
        /// empty 404.
        /// </summary>
        public Func<string, string, byte[], (int Status, string Type, byte[] Body)> Respond =
            (_, _, _) => (404, "text/plain", Array.Empty<byte>());

        public LocalServer()
        {
            // Started before the accept loop so Url is valid as soon as the constructor returns.
            listener.Start();
            // The accept loop runs in the background and is not awaited.
            _ = AcceptAsync();
        }

        public string Url => $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        public List<(string Method, string Path, string Headers, byte[] Body)> Requests => log.ToList();

        async Task AcceptAsync()
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient client;
                // Cancellation or the stopped listener surfaces as one of these exceptions and
                // ends the loop.
                try { client = await listener.AcceptTcpClientAsync(stop.Token); }
                catch (Exception exception) when (exception is OperationCanceledException or SocketException or ObjectDisposedException) { break; }
                // Each connection is served without awaiting, so a slow client doesn't hold up the
                // next accept.
                _ = ServeAsync(client);
            }
        }

        async Task ServeAsync(TcpClient client)
        {
            // Disposing the client closes the connection after the one response.
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    List<byte> head = new();
                    byte[] one = new byte[1];
                    // Reads one byte at a time until the blank line after the headers, so no body
                    // bytes end up in the header buffer.
                    while (head.Count < 4 || head[^4] != '\r' || head[^3] != '\n' || head[^2] != '\r' || head[^1] != '\n')
                    {
                        // Gives up on end of stream or once the header passes 64 KiB.
                        if (await stream.ReadAsync(one) == 0 || head.Count > 65536) return;
                        head.Add(one[0]);
                    }
                    string headers = Encoding.ASCII.GetString(head.ToArray());
                    string[] lines = headers.Split("\r\n");
                    string[] request = lines[0].Split(' ');
                    // Takes the first Content-Length header, matched without regard to case; with
                    // none, FirstOrDefault gives 0 and no body is read.
                    int length = lines.Select(l => l.Split(':', 2)).Where(p => p.Length == 2 && p[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        .Select(p => int.Parse(p[1].Trim())).FirstOrDefault();
                    byte[] body = new byte[length];
                    int read = 0;
                    // Reads until the announced length or end of stream, whichever comes first.
                    while (read < length)
                    {
                        int got = await stream.ReadAsync(body.AsMemory(read));
                        if (got == 0) break;
                        read += got;
                    }
                    // Logged before the response is written, so by the time a client has its
                    // answer the request is already in Requests.
                    log.Enqueue((request[0], request[1], headers, body));
                    (int status, string type, byte[] content) = Respond(request[0], request[1], body);
                    // Connection: close tells the client to expect one request per connection; the
                    // reason text is OK below 400 and Error otherwise.
                    await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(status < 400 ? "OK" : "Error")}\r\nContent-Type: {type}\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n"));
                    await stream.WriteAsync(content);
                    await stream.FlushAsync();
                }
                catch (IOException) { }
            }
        }

        /// <summary>
        /// Cancelling and stopping the listener makes the pending accept throw, which ends the
        /// loop.
        /// </summary>
        public void Dispose()
        {
            stop.Cancel();
            listener.Stop();
            stop.Dispose();
        }
    }
}
