namespace BrariVo;


/// <summary>Live memory figures plus the process/thread/handle counts.</summary>
internal readonly record struct MemoryNow(long Total, long Available, long Committed, long CommitLimit,
                                          long Cached, long Paged, long NonPaged, long Installed,
                                          int Processes, int Threads, int Handles)
{
}
