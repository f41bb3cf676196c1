/*
 * Memory slot counts, speed in MT/s, and module kind and form factor.
 */
namespace BrariVo;

internal sealed record MemoryModules(
    int Slots,
    int Used,
    int SpeedMts,
    string Kind,
    string FormFactor
);
