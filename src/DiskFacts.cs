namespace BrariVo;


/// <summary>Physical-disk description (number, model, kind, rotational, size).</summary>
internal sealed record DiskFacts(int Number, string Model, string Kind, bool? Rotational, long Size);
