using System;
using System.Linq;

/* One thing a person may want to look at together: the processor, a drive, the network, the graphics card. A resource carries a few graphs — recent history — and a few facts. */

namespace BrariVo
{
/* One captured component of a resource. Label names the part, Bytes is its capacity, Tip is the part's own identity (a serial number, a model string). */
public sealed record MachinePart(string Label, long Bytes, string Tip);

/* One processor at the moment of a reading, with its percent and its recent history. Group and Processor locate the processor within its processor group; Core names the owning core only where the host provides it. */
public sealed record CpuReading(string Label, int Group, int? Processor, int? Core, float Percent, float[] History);

/* The full processor usage snapshot: the logical processors, plus the physical cores if the host reports them. LogicalCount and CoreCount record the counts reported by the host. */
public sealed record CpuUsage(CpuReading[] Logical, CpuReading[] Cores, int LogicalCount, int? CoreCount);

/* An observed thing. Name is the resource instance (an interface, a drive, a card by number), Model is its product name where known. Temperature and TemperatureWarning are degrees Celsius where a site reports them. Cores holds the processor's per-core loads where a site reports them. */
public sealed record MachineResource(string Id, MachineKind Kind, string Name, string Model,
                                     MachineGraph[] Graphs, MachineFact[] Facts,
                                     double? Temperature = null, double? TemperatureWarning = null,
                                     float[] Cores = null,
                                     MachinePart[] Parts = null,
                                     string Adapter = "", string Note = "")
{
	/// <summary>
	/// This is null unless a site fills it in. It is kept apart from Cores, which holds only plain
	/// per-core loads.
	/// </summary>
	public CpuUsage ProcessorUsage { get; init; }
}

/* One poll of the machine. EndUtc is when the poll ended; Error is set when the poll could not be made. */
public sealed record MachineSnapshot(DateTime EndUtc, int Seconds, MachineResource[] Resources, string Error = null)
{
	/// <summary>
	/// Empty stands in before any poll has finished. MinValue marks it as never taken, and its
	/// empty array with no error lets Find return null without throwing.
	/// </summary>
	public static MachineSnapshot Empty { get; } = new MachineSnapshot(DateTime.MinValue, 0, Array.Empty<MachineResource>(), null);

	public MachineResource Find(string id)
	{
		// Ids are compared with ordinal equality, so case matters. With duplicate ids the first
		// resource in array order wins, and an unknown id yields null. Resources must not be null
		// or this throws.
		return Resources.FirstOrDefault(r => r.Id == id);
	}
}
}
