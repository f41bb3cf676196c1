using System.Numerics;

namespace BrariVo;

///<summary>The space one placed entity occupies in a scene: its axis-aligned box.</summary>
public readonly record struct SceneBounds(Vector3 Minimum, Vector3 Maximum);
