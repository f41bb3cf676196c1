// Stand-in for Vortice.Direct3D: the shared Direct3D enums the renderer names.
namespace Vortice.Direct3D;

public enum DriverType
{
    Unknown,
    Hardware,
    Reference,
    Null,
    Software,
    Warp
}

public enum FeatureLevel
{
    Level_10_0 = 0xa000,
    Level_10_1 = 0xa100,
    Level_11_0 = 0xb000,
    Level_11_1 = 0xb100
}

public enum PrimitiveTopology
{
    Undefined = 0,
    PointList = 1,
    LineList = 2,
    LineStrip = 3,
    TriangleList = 4,
    TriangleStrip = 5
}
