/*
 * Plain value structs made only of float vectors; with C#'s default sequential struct layout,
 * field order fixes each one's bytes.
 */
using System.Numerics;

namespace BrariVo;

/// <summary>
/// Five 16-byte vectors, 80 bytes.
/// </summary>
public struct GpuActivity
{
    public Vector4 Bounds;
    public Vector4 Shape;
    public Vector4 Color;
    public Vector4 Signal;
    public Vector4 Destination;
}

public struct GpuInstance
{
    public Vector4 Bounds;
    public Vector4 Shape;
    public Vector4 Color;
    public Vector4 Meta;
    public Vector4 Signal;
}

public struct SceneLine
{
    public Vector3 A;
    public Vector3 B;
    public Vector4 Color;
    public Vector4 Activity;
}
