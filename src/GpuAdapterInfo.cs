namespace BrariVo;


// ========= GPU adapters =========
// One graphics adapter: key, name, dedicated and shared memory, and the low/high parts of its LUID.
internal sealed record GpuAdapterInfo(string Key, string Name, long Dedicated, long Shared,
                                      uint Low, int High);
