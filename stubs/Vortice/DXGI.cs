// Stand-in for Vortice.DXGI. There is no DXGI here: the factory, adapter and swap chain are plain
// objects; Present shows nothing and the back buffer is a plain texture of the swap chain's size.
using SharpGen.Runtime;
using Vortice.Direct3D11;

namespace Vortice.DXGI;

public enum Format
{
    Unknown = 0,
    R32G32_Float = 16,
    R8G8B8A8_UNorm = 28,
    D24_UNorm_S8_UInt = 45,
    R16_UInt = 57
}

[Flags]
public enum Usage
{
    None = 0,
    ShaderInput = 0x10,
    RenderTargetOutput = 0x20
}

public enum SwapEffect
{
    Discard = 0,
    Sequential = 1,
    FlipSequential = 3,
    FlipDiscard = 4
}

public enum Scaling
{
    Stretch = 0,
    None = 1,
    AspectRatioStretch = 2
}

public enum AlphaMode
{
    Unspecified = 0,
    Premultiplied = 1,
    Straight = 2,
    Ignore = 3
}

[Flags]
public enum WindowAssociationFlags
{
    None = 0,
    IgnoreAll = 1,
    IgnoreAltEnter = 2,
    IgnorePrintScreen = 4
}

[Flags]
public enum SwapChainFlags
{
    None = 0,
    AllowTearing = 0x800
}

public struct SampleDescription(uint count, uint quality)
{
    public uint Count = count;
    public uint Quality = quality;
}

public struct SwapChainDescription1
{
    public uint Width;
    public uint Height;
    public Format Format;
    public SampleDescription SampleDescription;
    public Usage BufferUsage;
    public uint BufferCount;
    public Scaling Scaling;
    public SwapEffect SwapEffect;
    public AlphaMode AlphaMode;
    public SwapChainFlags Flags;
}

public struct AdapterDescription
{
    public string Description;
}

public static class DXGI
{
    public static T CreateDXGIFactory2<T>(bool debug) where T : IDXGIFactory2, new() => new();
}

public sealed class IDXGIDevice : ComObject
{
    public IDXGIAdapter GetAdapter() => new();
}

public sealed class IDXGIAdapter : ComObject
{
    public AdapterDescription Description { get; } = new() { Description = "No GPU (Direct3D 11 stand-in)" };
}

public class IDXGIFactory2 : ComObject
{
    public IDXGISwapChain1 CreateSwapChainForHwnd(ID3D11Device device, IntPtr hwnd, SwapChainDescription1 description) =>
        new(description);

    public Result MakeWindowAssociation(IntPtr windowHandle, WindowAssociationFlags flags) => Result.Ok;
}

public sealed class IDXGISwapChain1 : ComObject
{
    private SwapChainDescription1 description;

    internal IDXGISwapChain1(SwapChainDescription1 description) => this.description = description;

    /// <summary>
    /// Stores each argument as given, whereas DXGI keeps the current buffer count for 0 and the
    /// current format for Unknown, and uses the window's client size for a width or height of 0.
    /// </summary>
    public Result ResizeBuffers(uint bufferCount, uint width, uint height, Format newFormat, SwapChainFlags swapChainFlags)
    {
        description.BufferCount = bufferCount;
        description.Width = width;
        description.Height = height;
        description.Format = newFormat;
        description.Flags = swapChainFlags;
        return Result.Ok;
    }

    /// <summary>The back buffer: a render target texture of the swap chain's current size.</summary>
    public T GetBuffer<T>(uint index) where T : ComObject =>
        (T)(ComObject)new ID3D11Texture2D(new Texture2DDescription
        {
            Width = description.Width,
            Height = description.Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = description.Format,
            SampleDescription = description.SampleDescription,
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget
        });

    /// <summary>
    /// Returns at once whatever syncInterval is, whereas DXGI synchronizes the presentation with
    /// vertical blanks when it is above 0.
    /// </summary>
    public Result Present(uint syncInterval) => Result.Ok;
}
