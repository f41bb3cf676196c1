/*
 * Checks that emptying the Recycle Bin goes through the FileJobs queue via a replaceable emptier.
 * Each check queues a job, polls until the worker marks it Done, then compares its outcome and
 * report; the first failure throws with the check's name, and passing checks are counted.
 */
namespace BrariVo;

// The file-job checks that survive only as the queue's test seam: emptying the Recycle Bin runs
// through a stand-in emptier, so the job's outcome can be seen without touching the real Bin.
public static class FileOperationTests
{
    public static void Run(string runtime)
    {
        int checks = 0;
        // The owner callback returns this value, and each emptier records the window it gets, so
        // the first check can match them.
        nint owner = 0x1234;
        var handed = new List<nint>();
        using (var jobs = new FileJobs(() => owner) { QuietForTests = true })
        {
            jobs.EmptyBinForTests = window => { handed.Add(window); return true; };
            var emptied = Wait(jobs.EnqueueEmptyBin());
            Check(emptied.Succeeded && emptied.HasChanges && emptied.Report == "Recycle Bin emptied." && handed.SequenceEqual([owner]),
                "emptying the Bin runs on the job's owner window and says it is empty", ref checks);
            jobs.EmptyBinForTests = window => { handed.Add(window); return false; };
            var refused = Wait(jobs.EnqueueEmptyBin());
            Check(!refused.Succeeded && !refused.HasChanges && refused.Report == "Recycle Bin was not emptied.",
                "an emptying Windows did not carry out changes nothing and says so", ref checks);
        }
        Console.WriteLine($"PASS {checks} file operation checks.");
    }

    private static FileJobs.Job Wait(FileJobs.Job job)
    {
        // Polls every 20 ms for up to 20 seconds; a job still not Done then throws.
        DateTime deadline = DateTime.UtcNow.AddSeconds(20);
        while (!job.Done && DateTime.UtcNow < deadline) Thread.Sleep(20);
        if (!job.Done) throw new InvalidOperationException("File operations: a job did not finish: " + job.Label);
        return job;
    }

    private static void Check(bool value, string name, ref int checks)
    {
        if (!value) throw new InvalidOperationException("File operations: " + name);
        checks++;
    }
}
