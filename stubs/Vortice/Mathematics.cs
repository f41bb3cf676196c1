// Stand-in for Vortice.Mathematics: the two value types the renderer passes to Direct3D 11.
namespace Vortice.Mathematics;

/// <summary>A region of a resource: left, top and front are inclusive, right, bottom and back exclusive.</summary>
public readonly struct Box(int left, int top, int front, int right, int bottom, int back)
{
    public int Left { get; } = left;
    public int Top { get; } = top;
    public int Front { get; } = front;
    public int Right { get; } = right;
    public int Bottom { get; } = bottom;
    public int Back { get; } = back;
}

public readonly struct Color4(float r, float g, float b, float a)
{
    public float R { get; } = r;
    public float G { get; } = g;
    public float B { get; } = b;
    public float A { get; } = a;
}
