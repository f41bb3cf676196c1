/*
 * Exercises the FileVisuals picture cache end to end against real PNG files in a throwaway
 * directory: it creates, overwrites, deletes, locks, permission-denies and corrupts them, then
 * asserts on the returned pixels, the Pending and Unavailable flags and the retry streak and due
 * time. Requests that pass an explicit time stand in for the clock having moved on, so rechecks
 * and retries fall due without real waiting. Two local helpers poll every 10 ms for up to 8
 * seconds until a request settles, and Ensure counts each passed check and throws on the first
 * failed one. Every request shares one cancellation source, which is cancelled near the end as a
 * check of its own, so neither polling helper can be used after that point. WritePng writes solid
 * 80x40 images, and WriteChunk frames one PNG chunk with its CRC.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace BrariVo;

public static partial class FileVisualTests
{
    /// <summary>
    /// Runs every check in order, and later checks depend on the files and cache state that earlier
    /// ones leave behind; it ends by printing how many checks passed, and the directory is removed
    /// even when a check throws.
    /// </summary>
    public static void Run(string runtime)
    {
        // Incremented by the local Ensure, which captures it, so the final message reports how
        // many checks passed.
        int checks = 0;
        // A fresh GUID in N format keeps each run's files apart from earlier runs and their cached
        // entries.
        var directory = Path.Combine(runtime, "visual-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        // One token for all requests; cancelling it at the end is what makes later Request calls
        // return null.
        using var owner = new CancellationTokenSource();
        try
        {
            var png = Path.Combine(directory, "red.png");
            using (var bitmap = new Bitmap(80, 40))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Red);
                bitmap.Save(png, ImageFormat.Png);
            }
            // 80x40 scaled to a 32-pixel side gives 32x16 (factor 0.4), and a red fill shows up as
            // R=255 in byte 0 and alpha=255 in byte 3.
            var pixels = Prepare(FileVisuals.Key(png));
            Ensure(pixels.Width == 32 && pixels.Height == 16 && pixels.Rgba[0] == 255 && pixels.Rgba[3] == 255,
                $"a visible local image is resized with aspect ratio and RGBA preserved ({pixels.Width}x{pixels.Height}, first={string.Join(',', pixels.Rgba.Take(4))})");
            // Asking a second time must return the very same instance, not an equal copy, so
            // several views share one decoded buffer.
            Ensure(ReferenceEquals(pixels, Prepare(FileVisuals.Key(png))), "windows share prepared pixels");
            var key = FileVisuals.Key(png);
            // A picture is not reread while it is seen: the size, the dates and the ability to read it are
            // all unchanged after a moment, so the pixels stay untouched.
            for (var i = 0; i < 6; i++)
            {
                // A time 90 seconds ahead is well past the 15-second recheck interval, so every
                // round counts as due while the file is unchanged.
                var ask = FileVisuals.RequestState(key, owner.Token, DateTime.UtcNow.AddSeconds(90));
                Ensure(ReferenceEquals(pixels, ask.Pixels) && ReferenceEquals(pixels, RequestState(key).Pixels),
                    "visible unchanged pixels survive elapsed revalidation without falling back or re-decoding");
            }
            // An overwriting save changes it once it is next rechecked, and the new pixels replace the old.
            using (var bitmap = new Bitmap(80, 40))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Blue);
                bitmap.Save(png, ImageFormat.Png);
            }
            // Pushing the write time one second ahead keeps the new stamp distinct even if both
            // saves land within the file system's timestamp resolution.
            File.SetLastWriteTimeUtc(png, DateTime.UtcNow.AddSeconds(1));
            // Straight after the due recheck the old instance must still be served; only the
            // settled request has to show blue in byte 2.
            var invalidated = FileVisuals.RequestState(key, owner.Token, DateTime.UtcNow.AddSeconds(90));
            var refreshed = RequestState(key);
            Ensure(ReferenceEquals(pixels, invalidated.Pixels) && refreshed.Pixels is { } replacement && replacement.Rgba[2] == 255
                && !ReferenceEquals(pixels, replacement),
                "a changed file retains old pixels during refresh and swaps to its prepared replacement");
            // A file that disappears clears immediately instead of being asked again.
            var deleted = Path.Combine(directory, "deleted.png");
            // A copy gives a second file that can be deleted and recreated without touching
            // red.png, which later checks still use.
            File.Copy(png, deleted);
            var deletedKey = FileVisuals.Key(deleted);
            Prepare(deletedKey);
            // The same file is also cached at side 64, so the checks below can see whether
            // clearing reaches every size.
            var smallerDeleted = deletedKey with { Side = 64 };
            Prepare(smallerDeleted);
            File.Delete(deleted);
            var deletedClear = deletedKey;
            // The recheck is only started here; RequestState then polls until it is no longer
            // pending before the result is inspected.
            FileVisuals.RequestState(deletedClear, owner.Token, DateTime.UtcNow.AddSeconds(90));
            var gone = RequestState(deletedKey);
            Ensure(gone.Pixels is null && gone.Unavailable, "a missing file promptly clears prepared content after asynchronous access validation");
            gone = FileVisuals.RequestState(smallerDeleted, owner.Token);
            Ensure(gone.Pixels is null && gone.Unavailable, "a missing source clears previously cached images at other zoom sizes");
            // A side never prepared before must not start a fresh decode of a file already known
            // to be missing.
            var largerDeleted = deletedKey with { Side = 128 };
            gone = FileVisuals.RequestState(largerDeleted, owner.Token);
            Ensure(gone.Pixels is null && gone.Unavailable, "zooming to a new size cannot resurrect a missing source");
            largerDeleted = deletedKey with { Side = 128 };
            // Waits until the 128 request settles so nothing from it is still pending when the
            // file comes back.
            RequestState(largerDeleted);
            // Recreating the file under the same name must bring the picture back through an
            // ordinary due recheck.
            File.Copy(png, deleted);
            var recreatedClear = deletedKey;
            FileVisuals.RequestState(recreatedClear, owner.Token, DateTime.UtcNow.AddSeconds(90));
            gone = RequestState(deletedKey);
            Ensure(gone.Pixels is not null && !gone.Unavailable,
                "a recreated target recovers without restarting the view");
            var deletedAtOtherSize = smallerDeleted;
            // Takes the 64 size through a recheck too after recreation, before permissions are
            // changed below.
            FileVisuals.RequestState(deletedAtOtherSize, owner.Token, DateTime.UtcNow.AddSeconds(90));
            RequestState(smallerDeleted);

            var deletedInfo = new FileInfo(deleted);
            // The original ACL is kept so the finally block can restore it; otherwise the file
            // could stay unreadable and the final recursive delete might fail.
            var originalAcl = deletedInfo.GetAccessControl();
            try
            {
                // ReadData denial does not change an existing parent's enumerated timestamp. The explicit
                // revalidation below must therefore notice the denied open without restarting the view,
                // rather than falsely reporting an ordinary file-not-found.
                var deniedAcl = deletedInfo.GetAccessControl();
                // For files, ListDirectory has the same flag value as ReadData, so this deny rule
                // blocks reading the content while the file stays listed and keeps its size and
                // dates.
                deniedAcl.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User!,
                    FileSystemRights.ListDirectory, AccessControlType.Deny));
                deletedInfo.SetAccessControl(deniedAcl);
                var deniedClear = deletedKey;
                FileVisuals.RequestState(deniedClear, owner.Token, DateTime.UtcNow.AddSeconds(90));
                gone = RequestState(deletedKey);
                Ensure(gone.Pixels is null && gone.Unavailable,
                    "revoked read permission clears the existing image even when metadata is unchanged");
                gone = FileVisuals.RequestState(smallerDeleted, owner.Token);
                Ensure(gone.Pixels is null && gone.Unavailable, "permission revocation clears cached images at every zoom size");
                // Unchanged name and size with a new listing timestamp cannot turn a previously inaccessible
                // source back into an empty image rectangle.
                var newTimestamp = deletedKey with { Modified = 123 };
                gone = FileVisuals.RequestState(newTimestamp, owner.Token);
                Ensure(gone.Pixels is null && gone.Unavailable,
                    "a new listing timestamp cannot resurrect content already known to be inaccessible");
                var largerAfterRevoke = deletedKey with { Side = 256 };
                gone = FileVisuals.RequestState(largerAfterRevoke, owner.Token);
                Ensure(gone.Pixels is null && gone.Unavailable,
                    "zooming to a new size cannot resurrect content already known to be inaccessible");
            }
            finally
            {
                // Restored in finally so a failed check in the block still leaves the file
                // readable and deletable.
                deletedInfo.SetAccessControl(originalAcl);
            }
            // A picture is checked by reading it again only at intervals, and an accurate recheck
            // confirms it, so the rolling rereads do not refresh a visible image or clear it.
            {
                var busyPath = Path.Combine(directory, "busy.png");
                using (var bitmap = new Bitmap(80, 40))
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.Red);
                    bitmap.Save(busyPath, ImageFormat.Png);
                }
                var busyKey = FileVisuals.Key(busyPath);
                var busySmaller = busyKey with { Side = 48 };
                // Both sizes are prepared before the file is locked, so each check below can
                // compare against these exact instances.
                var busyFirst = Prepare(busyKey);
                var busySmallerFirst = Prepare(busySmaller);
                Ensure(FileVisuals.RecheckInterval == TimeSpan.FromSeconds(15), "visible pictures are rechecked every 15 seconds");
                // Not due yet: asking again changes nothing and queues nothing.
                var tooSoon = FileVisuals.RequestState(busyKey, owner.Token, DateTime.UtcNow.AddSeconds(5));
                Ensure(!tooSoon.Pending, "a picture is not rechecked before the interval has passed");

                // An exclusive write open is busy, not inaccessible: the file still stats and opens for
                // sharing, so the picture is kept and retried after a delay that grows with the failures.
                Ensure(FileVisuals.RetryDelay(1) < FileVisuals.RetryDelay(2) && FileVisuals.RetryDelay(2) < FileVisuals.RetryDelay(3)
                    && FileVisuals.RetryDelay(5000) == FileVisuals.RetryCap && FileVisuals.RetryDelay(6) <= FileVisuals.RetryCap,
                    "the retry delay grows with each failure and stops at its cap");
                // FileShare.None makes every other open of the file fail with a sharing violation
                // for as long as this stream lives.
                using (new FileStream(busyPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    FileVisuals.RequestState(busyKey, owner.Token, DateTime.UtcNow.AddSeconds(90));
                    var busy = RequestState(busyKey);
                    Ensure(ReferenceEquals(busyFirst, busy.Pixels) && !busy.Unavailable,
                        "a sharing violation on recheck keeps the previous pixels");
                    // Streak counts consecutive failed rechecks and Due is the earliest time the
                    // next try may run.
                    var retry = FileVisuals.RetryState(busyKey);
                    Ensure(retry.Streak == 1, "the busy recheck is scheduled for another try");
                    // Not due yet either; and once due, it is retried even though the stamp has not changed.
                    var early = FileVisuals.RequestState(busyKey, owner.Token, retry.Due - TimeSpan.FromMilliseconds(1));
                    Ensure(!early.Pending && !early.Unavailable && ReferenceEquals(busyFirst, early.Pixels),
                        "the retry does not run before its delay has passed");
                    // Exactly at Due the retry must run even though the file's stamp is unchanged.
                    FileVisuals.RequestState(busyKey, owner.Token, retry.Due);
                    var again = RequestState(busyKey);
                    var retryAfter = FileVisuals.RetryState(busyKey);
                    Ensure(ReferenceEquals(busyFirst, again.Pixels) && retryAfter.Streak == 2
                        && FileVisuals.RetryDelay(2) > FileVisuals.RetryDelay(1),
                        "a repeated busy recheck keeps the pixels and waits longer");
                    // The other sizes of the same file are neither cleared nor rebuilt while it is busy.
                    var smallerPixels = busySmallerFirst;
                    // No time is passed, so the 48 size is asked at the present moment and must
                    // return its earlier instance both times.
                    var sameSmaller = FileVisuals.RequestState(busySmaller, owner.Token);
                    Ensure(!sameSmaller.Unavailable && sameSmaller.Pixels is not null
                        && ReferenceEquals(smallerPixels, FileVisuals.RequestState(busySmaller, owner.Token).Pixels),
                        "a busy file does not clear the pictures at other sizes");
                    // A new modified time means the file has been saved again; the previous picture stays
                    // in place until the new one is decoded.
                    var changed = busyKey with { Modified = 777 };
                    var stayed = FileVisuals.RequestState(changed, owner.Token);
                    Ensure(ReferenceEquals(busyFirst, stayed.Pixels) && !stayed.Unavailable,
                        "a new modified time keeps the previous picture while the file is busy");
                    var changedAgain = busyKey with { Modified = 777 };
                    // Waits out anything the changed-stamp request started, so the next ask sees
                    // the settled state.
                    RequestState(changedAgain);
                    var otherSizeStays = FileVisuals.RequestState(changedAgain, owner.Token);
                    Ensure(ReferenceEquals(busyFirst, otherSizeStays.Pixels),
                        "a busy file keeps the previous picture under the new modified time too");
                }
                // Once the file is accessible again and still unchanged, it is confirmed and the retries stop.
                FileVisuals.RequestState(busyKey, owner.Token, DateTime.UtcNow.AddSeconds(200));
                var confirmed = RequestState(busyKey);
                Ensure(ReferenceEquals(busyFirst, confirmed.Pixels) && FileVisuals.RetryState(busyKey).Streak == 0,
                    "once the file is free again the picture is confirmed and the retries reset");

                // A file that is not there any more still clears the way a file that is gone does.
                File.Delete(busyPath);
                // 400 seconds ahead makes the recheck due; the file is now absent, which clears it
                // instead of scheduling a busy retry.
                FileVisuals.RequestState(busyKey, owner.Token, DateTime.UtcNow.AddSeconds(400));
                var notFound = RequestState(busyKey);
                Ensure(notFound.Pixels is null && notFound.Unavailable, "a file that is not found clears its picture");
                var notFoundSmaller = FileVisuals.RequestState(busySmaller, owner.Token);
                Ensure(notFoundSmaller.Pixels is null && notFoundSmaller.Unavailable, "a file that is not found clears every size");
            }
            // A different modified time means the file has changed, and the picture decoded under the new
            // stamp replaces the old one.
            var swapPath = Path.Combine(directory, "swap.png");
            using (var bitmap = new Bitmap(80, 40))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Red);
                bitmap.Save(swapPath, ImageFormat.Png);
            }
            // The fourth argument is the side and the last one tells keys apart by stamp; red
            // means byte 0 is 255 and byte 2 is 0.
            var swapFirst = Prepare(FileVisuals.Key(swapPath, false, true, 32, 1));
            Ensure(swapFirst.Rgba[0] == 255 && swapFirst.Rgba[2] == 0, "the first picture is the red one");
            using (var bitmap = new Bitmap(80, 40))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Blue);
                bitmap.Save(swapPath, ImageFormat.Png);
            }
            // Three seconds ahead keeps this stamp distinct from the one the red save left.
            File.SetLastWriteTimeUtc(swapPath, DateTime.UtcNow.AddSeconds(3));
            var swapKey = FileVisuals.Key(swapPath, false, true, 32, 2);
            // Different timestamp: never placeholder or fallback, kept visible however long the retry takes.
            var midway = FileVisuals.RequestState(swapKey, owner.Token);
            Ensure(ReferenceEquals(swapFirst, midway.Pixels) && midway.Pending && !midway.Unavailable,
                "a different modified time shows the previous picture, not a placeholder, while the new one is made");
            var watch = Stopwatch.StartNew();
            VisualRequest swapped;
            // Polls until the replacement is decoded; each round also asserts the red picture is
            // still served and that 8 seconds have not passed.
            while ((swapped = FileVisuals.RequestState(swapKey, owner.Token)).Pending || swapped.Pixels is null)
            {
                Ensure(swapped.Pixels is not null && !swapped.Unavailable && watch.Elapsed < TimeSpan.FromSeconds(8),
                    "the previous picture is kept for the whole replacement");
                Thread.Sleep(5);
            }
            var swappedPixels = swapped.Pixels;
            Ensure(swappedPixels is not null && swappedPixels.Rgba[2] == 255 && swappedPixels.Rgba[0] == 0
                && !ReferenceEquals(swappedPixels, swapFirst), "the new picture replaces it once decoded");
            // A file that changes while it is also busy keeps the last picture.
            using (var bitmap = new Bitmap(80, 40))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Green);
                bitmap.Save(swapPath, ImageFormat.Png);
            }
            // Six seconds ahead is again a new stamp, and the exclusive lock that follows keeps
            // the green content unreadable for now.
            File.SetLastWriteTimeUtc(swapPath, DateTime.UtcNow.AddSeconds(6));
            using (new FileStream(swapPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                FileVisuals.RequestState(swapKey, owner.Token, DateTime.UtcNow.AddSeconds(90));
                var busy = RequestState(swapKey);
                // The last picture decoded is the blue one, so byte 2 must still be 255 while the
                // file is locked.
                Ensure(busy.Pixels is { } busyPixels && busyPixels.Rgba[2] == 255 && !busy.Unavailable,
                    "a changed file that is still busy keeps the last picture");
            }
            // After the lock is released a recheck far past the interval has to pick up green;
            // Color.Green has G=128, hence the > 100 test and B=0.
            FileVisuals.RequestState(swapKey, owner.Token, DateTime.UtcNow.AddSeconds(400));
            var freed = RequestState(swapKey);
            Ensure(freed.Pixels is { } freedPixels && freedPixels.Rgba[1] > 100 && freedPixels.Rgba[2] == 0,
                "the changed file is picked up once it is free");
            // A changed file that will not load yields the picture for the type icon, but not right away:
            // a damaged save can read incomplete for a moment, and a recheck that fails once must not blank
            // a sound picture.
            {
                var stalePath = Path.Combine(directory, "stale.png");
                WritePng(stalePath, Color.Red);
                var staleSize = FileVisuals.Key(stalePath);
                var staleSmaller = staleSize with { Side = 48 };
                var stalePixels = Prepare(staleSize);
                Prepare(staleSmaller);
                // Overwriting with text keeps the file present and readable but makes it fail to
                // decode.
                File.WriteAllText(stalePath, "this is no longer a picture");
                // Ten seconds ahead gives the text content a stamp distinct from the red save.
                File.SetLastWriteTimeUtc(stalePath, DateTime.UtcNow.AddSeconds(10));
                Ensure(FileVisuals.MaximumRetries == 3, "the number of failed loads that drops an old picture is a named constant of 3");
                // First failure: byte-for-byte the old instance must stay and the streak becomes
                // 1.
                FileVisuals.RequestState(staleSize, owner.Token, DateTime.UtcNow.AddSeconds(90));
                var firstFail = RequestState(staleSize);
                Ensure(!firstFail.Unavailable && ReferenceEquals(stalePixels, firstFail.Pixels)
                    && FileVisuals.RetryState(staleSize).Streak == 1,
                    "a changed file that fails to load once keeps the old picture");
                // The second failure still keeps it.
                FileVisuals.RequestState(staleSize, owner.Token, FileVisuals.RetryState(staleSize).Due);
                var retriedOnce = RequestState(staleSize);
                Ensure(!retriedOnce.Unavailable && ReferenceEquals(stalePixels, retriedOnce.Pixels)
                    && FileVisuals.RetryState(staleSize).Streak == 2,
                    "a changed file that fails to load twice still keeps the old picture");
                // Only after three failures the old picture is dropped.
                FileVisuals.RequestState(staleSize, owner.Token, FileVisuals.RetryState(staleSize).Due);
                var giveUp = RequestState(staleSize);
                Ensure(giveUp.Pixels is null && giveUp.Unavailable,
                    "after three failed loads of a changed file the old picture is dropped for the type icon");
                var staleOtherSize = FileVisuals.RequestState(staleSmaller, owner.Token);
                Ensure(staleOtherSize.Pixels is null && staleOtherSize.Unavailable,
                    "dropping the old picture clears the other sizes too");
                // Once it loads again, the picture comes back and the failures reset.
                var retryState = FileVisuals.RetryState(staleSize);
                WritePng(stalePath, Color.Blue);
                // Twenty seconds ahead keeps the blue save's stamp apart from the text one.
                File.SetLastWriteTimeUtc(stalePath, DateTime.UtcNow.AddSeconds(20));
                FileVisuals.RequestState(staleSize, owner.Token, retryState.Due);
                var reloaded = RequestState(staleSize);
                var reloadedPixels = reloaded.Pixels;
                Ensure(reloadedPixels is not null && !reloaded.Unavailable && reloadedPixels.Rgba[2] == 255
                    && FileVisuals.RetryState(staleSize).Streak == 0,
                    "the new picture appears once the file is readable and the retries reset");
            }
            // A changed file that is busy keeps its picture however many times it is tried: a write that is
            // open with sharing allowed, or a copy in progress, can stay like that far longer than a few
            // retries, and none of those attempts may blank or swap the picture while it is busy.
            {
                var heldPath = Path.Combine(directory, "held.png");
                WritePng(heldPath, Color.Red);
                var heldKey = FileVisuals.Key(heldPath);
                var heldPixels = Prepare(heldKey);
                using (new FileStream(heldPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    // The first round is a due recheck 90 seconds ahead; each later one runs at
                    // the Due from the previous failure, for five busy failures, more than
                    // MaximumRetries.
                    for (var retry = 0; retry < 5; retry++)
                    {
                        FileVisuals.RequestState(heldKey, owner.Token,
                            retry == 0 ? DateTime.UtcNow.AddSeconds(90) : FileVisuals.RetryState(heldKey).Due);
                        RequestState(heldKey);
                    }
                    var stillHeld = FileVisuals.RequestState(heldKey, owner.Token);
                    // Streak 5 with the picture still in place shows busy failures are not limited
                    // by the three-failure rule for undecodable content.
                    Ensure(!stillHeld.Unavailable && ReferenceEquals(heldPixels, stillHeld.Pixels)
                        && FileVisuals.RetryState(heldKey).Streak == 5,
                        "a busy file keeps its picture across many retries");
                }
            }
            // With no picture to keep there is nothing to hold on to: an unbuildable first load shows no picture.
            {
                var youngPath = Path.Combine(directory, "young.png");
                // Four bytes of text cannot decode, standing for a file still being written when
                // first seen.
                File.WriteAllText(youngPath, "half");
                var youngKey = FileVisuals.Key(youngPath);
                // No time is passed: with nothing cached yet, the first load starts without
                // waiting for any recheck.
                FileVisuals.RequestState(youngKey, owner.Token);
                var young = RequestState(youngKey);
                Ensure(young.Pixels is null && young.Unavailable && FileVisuals.RetryState(youngKey).Streak == 1,
                    "a first load that fails shows no picture and is counted as a failure");
                // The first-load retry is soon (a copy still extending the file finishes within that) and
                // grows when it fails again.
                var firstRetry = FileVisuals.RetryState(youngKey);
                // One millisecond before Due must neither start a load nor raise the streak.
                var notYet = FileVisuals.RequestState(youngKey, owner.Token, firstRetry.Due - TimeSpan.FromMilliseconds(1));
                Ensure(!notYet.Pending && FileVisuals.RetryState(youngKey).Streak == 1, "the first-load retry waits for its delay");
                // Measured from now, the first retry has to fall due within the 15-second recheck
                // interval.
                Ensure(firstRetry.Due - DateTime.UtcNow < FileVisuals.RecheckInterval,
                    "the first-load retry is due sooner than the ordinary recheck");
                FileVisuals.RequestState(youngKey, owner.Token, firstRetry.Due);
                RequestState(youngKey);
                var secondRetry = FileVisuals.RetryState(youngKey);
                Ensure(secondRetry.Streak == 2 && secondRetry.Due > firstRetry.Due, "a repeated first-load failure waits longer");
                // Once the file is there, the picture appears even though its size and dates were never
                // rechecked, because there was no picture to keep waiting on.
                WritePng(youngPath, Color.Red);
                FileVisuals.RequestState(youngKey, owner.Token, secondRetry.Due);
                var appeared = RequestState(youngKey);
                Ensure(appeared.Pixels is not null && !appeared.Unavailable && FileVisuals.RetryState(youngKey).Streak == 0,
                    "the picture appears once the file is readable, even though its size and dates were not rechecked sooner");
            }
            // A file that fails to load is tried about six times, and after that not again while it stays
            // unchanged: a damaged or unsupported image is not reopened over and over while it stays visible.
            {
                var brokenPath = Path.Combine(directory, "broken.png");
                File.WriteAllText(brokenPath, "never a picture");
                var brokenKey = FileVisuals.Key(brokenPath);
                // The counter is a 64-bit field, and Interlocked.Read gives an atomic read of it;
                // the difference counts loads made from here on.
                var before = Interlocked.Read(ref FileVisuals.LoadCalls);
                FileVisuals.RequestState(brokenKey, owner.Token);
                RequestState(brokenKey);
                // Each round runs the next retry at its Due and waits for it, until six failures
                // have been counted.
                while (FileVisuals.RetryState(brokenKey).Streak < 6)
                {
                    FileVisuals.RequestState(brokenKey, owner.Token, FileVisuals.RetryState(brokenKey).Due);
                    RequestState(brokenKey);
                }
                // Six failures must cost exactly six loads, and by streak 6 the delay has reached
                // the cap.
                Ensure(FileVisuals.RetryDelay(6) == FileVisuals.RetryCap
                    && Interlocked.Read(ref FileVisuals.LoadCalls) - before == 6,
                    "an undecodable file is loaded about six times while its delay grows to the cap");
                var reloads = Interlocked.Read(ref FileVisuals.LoadCalls);
                // Four more due times; each must be within 16 seconds of now, and no load may
                // happen in any of them.
                for (var later = 0; later < 4; later++)
                {
                    var state = FileVisuals.RetryState(brokenKey);
                    Ensure(state.Due - DateTime.UtcNow < FileVisuals.RecheckInterval + TimeSpan.FromSeconds(1),
                        "after the cap only the 15-second stamp recheck is scheduled");
                    FileVisuals.RequestState(brokenKey, owner.Token, state.Due);
                    var pending = RequestState(brokenKey);
                    Ensure(pending.Pixels is null, "an undecodable, unchanged file stays without a picture");
                }
                Ensure(Interlocked.Read(ref FileVisuals.LoadCalls) == reloads, "an unchanged undecodable file is no longer loaded after the cap");
                // Making it decodable changes its stamp; the next reload resets the failures and shows it.
                WritePng(brokenPath, Color.Red);
                FileVisuals.RequestState(brokenKey, owner.Token, FileVisuals.RetryState(brokenKey).Due);
                var fixedPng = RequestState(brokenKey);
                Ensure(fixedPng.Pixels is not null && !fixedPng.Unavailable
                    && FileVisuals.RetryState(brokenKey).Streak == 0
                    && Interlocked.Read(ref FileVisuals.LoadCalls) == reloads + 1,
                    "a changed stamp loads the file again and shows the picture once it decodes");
            }
            var largePath = Path.Combine(directory, "large.png");
            using (var bitmap = new Bitmap(1600, 800))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Green);
                bitmap.Save(largePath, ImageFormat.Png);
            }
            // 1600x800 at a 1024 side gives 1024x512 (factor 0.64); the Preview call with 640
            // gives 640 wide (factor 0.4).
            var large = Prepare(FileVisuals.Key(largePath, false, true, 1024, 0));
            Ensure(large is not null && large.Width == 1024 && large.Height == 512
                   && FileContents.Preview(largePath, default, 640).Width == 640,
                "large tiles receive 1024-pixel thumbnails while ordinary image Details retain their existing default");

            var oversizedPng = Path.Combine(directory, "oversized.png");
            WriteOversizedPng(oversizedPng);
            // The preview must refuse this file with an empty RGBA buffer and a note naming the
            // preview limit.
            var oversizedPreview = FileContents.Preview(oversizedPng, default, 640);
            Ensure(oversizedPreview is { Kind: PreviewKind.Problem, Rgba.Length: 0 }
                   && oversizedPreview.Note.Contains("preview limit", StringComparison.Ordinal),
                "a valid highly compressed image over the source pixel limit is refused before raster decoding");
            // 8192x8192 is 67,108,864 pixels and passes, while 32769x1 is only 32,769 pixels and
            // fails, so one side over a bound is refused regardless of area.
            Ensure(FileContents.ImageDimensionsProblem(8192, 8192) is null
                   && FileContents.ImageDimensionsProblem(32769, 1) is not null,
                "ordinary 8K-square textures fit while extreme dimensions are refused");
            // The path does not exist, so any non-zero pixel shows the icon came without opening a
            // target.
            var genericTxt = Prepare(FileVisuals.Key(Path.Combine(directory, "missing.txt"), false, false, 24, 0));
            Ensure(genericTxt.Rgba.Any(value => value != 0), "a generic file-type icon is available without accessing a target");
            // The running program's own executable path gives a file that surely exists and
            // carries an icon.
            var exeIcon = Prepare(FileVisuals.Key(Environment.ProcessPath!, false, false, 32, 0));
            Ensure(exeIcon.Width > 0 && exeIcon.Rgba.Any(value => value != 0), "a visible local executable supplies its real icon");
            // Two different names whose extensions differ only in case must produce equal keys, so
            // they share one cache entry.
            Ensure(FileVisuals.Key(Path.Combine(directory, "first.txt"), false, false, 24, 0) == FileVisuals.Key(Path.Combine(directory, "second.TXT"), false, false, 24, 0),
                "file-type icon cache is shared by extension");
            Ensure(FileVisuals.Key(png, false, true, 32, 1) != FileVisuals.Key(png, false, true, 32, 2), "modified identities invalidate thumbnail keys");
            // A UNC path and a path that was never created must both be refused before any content
            // read.
            Ensure(!FileVisuals.CanReadLocalImage(@"\\server\share\file.png") && !FileVisuals.CanReadLocalImage(Path.Combine(directory, "gone.png")),
                "remote and missing paths are not read for image content");
            // The Offline attribute is added on top of the existing ones; the earlier key for
            // red.png is reused below.
            File.SetAttributes(png, File.GetAttributes(png) | FileAttributes.Offline);
            Ensure(!FileVisuals.CanReadLocalImage(png), "offline placeholders are not opened for image content");
            var offlineClear = key;
            FileVisuals.RequestState(offlineClear, owner.Token, DateTime.UtcNow.AddSeconds(90));
            var offline = RequestState(key);
            Ensure(offline.Pixels is null && offline.Unavailable, "a newly offline target clears existing content without hydration");
            // Resetting to Normal removes the Offline flag so the file can be deleted with the
            // directory.
            File.SetAttributes(png, FileAttributes.Normal);
            // 3000 distinct missing paths are requested without waiting, to flood the cache and
            // its workers.
            for (var request = 0; request < 3000; request++)
                FileVisuals.Request(FileVisuals.Key(Path.Combine(directory, "missing-" + request + ".png"), false, true, 256, 0), owner.Token);
            var (entries, bytes, workers) = FileVisuals.CacheState;
            // The bounds checked are at most 2048 entries, 64 MiB of decoded pixels and 256
            // workers.
            Ensure(entries <= 2048 && bytes <= 64L * 1024 * 1024 && workers <= 256,
                "rapid navigation keeps pending work and decoded memory within their bounds");
            owner.Cancel();
            // After cancellation a Request must return null rather than queue work; the polling
            // helpers cannot be used from here on.
            Ensure(FileVisuals.Request(FileVisuals.Key(png, false, true, 24, 0), owner.Token) is null, "a closed consumer queues no image work");

            // The next size down lends the previously shown content while it is prepared, instead of
            // drawing a generic placeholder that then makes the window jump to full size.
            Ensure(!CompactUi.MostRecentlyUsed<FileVisualKey, long>(Array.Empty<KeyValuePair<FileVisualKey, long>>(),
                    used => used, out _),
                "no sibling picture to lend is an ordinary frame, not an error");
            // Candidates at sides 24, 48 and 96 were last used at 3, 9 and 5; the highest value,
            // 9, picks side 48.
            Ensure(CompactUi.MostRecentlyUsed(new[]
                    { KeyValuePair.Create(FileVisuals.Key(png, false, true, 24, 0), 3L), KeyValuePair.Create(FileVisuals.Key(png, false, true, 48, 0), 9L), KeyValuePair.Create(FileVisuals.Key(png, false, true, 96, 0), 5L) },
                    used => used, out var lent)
                && lent.Key.Side == 48 && lent.Value == 9,
                "the sibling picture used last is the one lent");

            Console.WriteLine($"File visuals checks passed ({checks}).");
        }
        finally
        {
            // Recursive delete removes every file the checks made; this relies on the ACL and
            // attributes having been restored.
            Directory.Delete(directory, true);
        }

        // Counts each passed check; the first failed one throws with its description, which ends
        // Run.
        void Ensure(bool value, string detail)
        {
            if (!value)
                throw new InvalidOperationException("File visuals: " + detail);
            checks++;
        }

        // Request returns null until the pixels are ready, so this polls every 10 ms and gives up
        // after 8 seconds.
        VisualPixels Prepare(FileVisualKey key)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(8))
            {
                if (FileVisuals.Request(key, owner.Token) is { } pixels)
                    return pixels;
                Thread.Sleep(10);
            }
            // Only the extension is named in the timeout message, not the full path.
            throw new TimeoutException("File visuals did not prepare " + Path.GetExtension(key.Path));
        }

        // Asks without a time, so it only waits for work already started; it returns the first
        // reply that is not pending.
        VisualRequest RequestState(FileVisualKey key)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(8))
            {
                var request = FileVisuals.RequestState(key, owner.Token);
                if (!request.Pending)
                    return request;
                Thread.Sleep(10);
            }
            throw new TimeoutException("File visuals did not finish rechecking " + Path.GetExtension(key.Path));
        }
    }

    /// <summary>
    /// Writes one PNG chunk: a big-endian length of the data alone, the four type bytes, the data,
    /// then a CRC over type and data.
    /// </summary>
    static void WriteChunk(Stream stream, ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(word, (uint)data.Length);
        stream.Write(word);
        stream.Write(type);
        stream.Write(data);
        // The CRC starts with all bits set, and its complement is written at the end, as the PNG
        // chunk format requires.
        var crc = uint.MaxValue;
        // Folds one byte into the running CRC one bit at a time, shifting right and applying the
        // reflected CRC-32 polynomial when the low bit is set.
        void Add(byte value)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 1) == 0 ? crc >> 1 : (crc >> 1) ^ 0xEDB88320u;
        }
        foreach (var value in type)
            Add(value);
        foreach (var value in data)
            Add(value);
        BinaryPrimitives.WriteUInt32BigEndian(word, ~crc);
        stream.Write(word);
    }

    /// <summary>
    /// Writes a solid 80x40 PNG; saving over an existing file gives it a new write time, which the
    /// stamp checks above rely on.
    /// </summary>
    static void WritePng(string file, Color color)
    {
        using (var bitmap = new Bitmap(80, 40))
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(color);
            bitmap.Save(file, ImageFormat.Png);
        }
    }
}
