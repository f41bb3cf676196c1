namespace BrariVo;
/// <summary>One search step: where it worked, how long it took, and its outcome.</summary>
public sealed record SearchStep(string Path, double Ms, string Outcome);
