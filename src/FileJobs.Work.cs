using System.ComponentModel;
using System.Runtime.InteropServices;

namespace BrariVo;

public sealed partial class FileJobs
{
    /// <summary>
    /// The one worker: jobs run one at a time in the order they were queued. A job cancelled
    /// before its turn never runs; every job, run or cancelled, is marked Done and handed to
    /// TryTakeFinished exactly once. Completion ends once Dispose has let the queue drain.
    /// </summary>
    private void Work()
    {
        try
        {
            foreach (Job job in queue.GetConsumingEnumerable())
            {
                lock (gate)
                {
                    if (!job.Cancelled) job.Started = true;
                }
                if (job.Started)
                {
                    try { Run(job, owner()); }
                    catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException
                        or InvalidOperationException or COMException or Win32Exception or NotSupportedException
                        or DllNotFoundException or EntryPointNotFoundException)
                    {
                        job.Error = ex.Message;
                    }
                }
                else
                {
                    job.CancelledCount = Math.Max(1, job.Paths.Length + job.RecycledItems.Length);
                    job.Report = job.Label + " was cancelled.";
                }
                lock (gate)
                {
                    job.Done = true;
                    TrimJobMetadata();
                }
                finished.Enqueue(job);
            }
        }
        finally
        {
            completion.TrySetResult();
        }
    }
}
