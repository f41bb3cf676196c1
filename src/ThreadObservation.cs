/*
 * Holds one thread's IDs plus its own and its owner's start times.
 */
namespace BrariVo;
readonly record struct ThreadObservation(int Tid, int Pid, DateTime OwnerStartedUtc, DateTime StartedUtc);
