// Stand-in for Vortice.Direct3D11. Direct3D 11 doesn't exist here, so this is not a renderer:
// creating the device succeeds, every resource, view, shader and state is a plain object holding
// its description, and draws go nowhere. Buffers and textures keep their bytes in managed memory
// (made on first use) so updates, copies and CPU mapping behave; nothing ever draws into a back
// buffer, so a captured screenshot is a blank image of the right size. Timestamp queries complete
// at once with no GPU clock (frequency 0), which the renderer drops as an unusable sample.
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct3D11;

[Flags]
public enum DeviceCreationFlags
{
    None = 0,
    SingleThreaded = 1,
    Debug = 2,
    BgraSupport = 0x20
}

[Flags]
public enum BindFlags
{
    None = 0,
    VertexBuffer = 1,
    IndexBuffer = 2,
    ConstantBuffer = 4,
    ShaderResource = 8,
    RenderTarget = 0x20,
    DepthStencil = 0x40
}

public enum ResourceUsage
{
    Default = 0,
    Immutable = 1,
    Dynamic = 2,
    Staging = 3
}

[Flags]
public enum CpuAccessFlags
{
    None = 0,
    Write = 0x10000,
    Read = 0x20000
}

[Flags]
public enum ResourceOptionFlags
{
    None = 0,
    BufferStructured = 0x40
}

public enum MapMode
{
    Read = 1,
    Write = 2,
    ReadWrite = 3,
    WriteDiscard = 4,
    WriteNoOverwrite = 5
}

public enum CullMode
{
    None = 1,
    Front = 2,
    Back = 3
}

public enum FillMode
{
    Wireframe = 2,
    Solid = 3
}

public enum DepthWriteMask
{
    Zero = 0,
    All = 1
}

public enum ComparisonFunction
{
    Never = 1,
    Less = 2,
    Equal = 3,
    LessEqual = 4,
    Greater = 5,
    NotEqual = 6,
    GreaterEqual = 7,
    Always = 8
}

public enum Blend
{
    Zero = 1,
    One = 2,
    SourceColor = 3,
    InverseSourceColor = 4,
    SourceAlpha = 5,
    InverseSourceAlpha = 6
}

public enum Filter
{
    MinMagMipLinear = 0x15
}

public enum TextureAddressMode
{
    Wrap = 1,
    Clamp = 3
}

public enum QueryType
{
    Event = 0,
    Occlusion = 1,
    Timestamp = 2,
    TimestampDisjoint = 3
}

[Flags]
public enum AsyncGetDataFlags
{
    None = 0,
    DoNotFlush = 1
}

[Flags]
public enum DepthStencilClearFlags
{
    Depth = 1,
    Stencil = 2
}

public enum ShaderResourceViewDimension
{
    Unknown = 0,
    Buffer = 1,
    Texture2D = 4
}

public enum InputClassification
{
    PerVertexData = 0,
    PerInstanceData = 1
}

public struct Texture2DDescription
{
    public uint Width;
    public uint Height;
    public uint MipLevels;
    public uint ArraySize;
    public Format Format;
    public SampleDescription SampleDescription;
    public ResourceUsage Usage;
    public BindFlags BindFlags;
    public CpuAccessFlags CPUAccessFlags;
    public ResourceOptionFlags MiscFlags;
}

public readonly struct SubresourceData(IntPtr dataPointer, uint rowPitch = 0, uint slicePitch = 0)
{
    public IntPtr DataPointer { get; } = dataPointer;
    public uint RowPitch { get; } = rowPitch;
    public uint SlicePitch { get; } = slicePitch;
}

public readonly struct MappedSubresource(IntPtr dataPointer, uint rowPitch, uint depthPitch)
{
    public IntPtr DataPointer { get; } = dataPointer;
    public uint RowPitch { get; } = rowPitch;
    public uint DepthPitch { get; } = depthPitch;
}

public struct BufferShaderResourceView
{
    public uint FirstElement;
    public uint NumElements;
}

public struct ShaderResourceViewDescription
{
    public Format Format;
    public ShaderResourceViewDimension ViewDimension;
    public BufferShaderResourceView Buffer;
}

public struct RasterizerDescription(CullMode cullMode, FillMode fillMode)
{
    public CullMode CullMode = cullMode;
    public FillMode FillMode = fillMode;
    public bool DepthClipEnable { get; set; }
    public bool ScissorEnable { get; set; }
}

public struct DepthStencilDescription(bool depthEnable, DepthWriteMask depthWriteMask, ComparisonFunction depthFunc)
{
    public bool DepthEnable = depthEnable;
    public DepthWriteMask DepthWriteMask = depthWriteMask;
    public ComparisonFunction DepthFunc = depthFunc;
}

public struct BlendDescription(Blend sourceBlend, Blend destinationBlend, Blend sourceBlendAlpha, Blend destinationBlendAlpha)
{
    /// <summary>Blending off: the source replaces what is there.</summary>
    public static readonly BlendDescription Opaque = new(Blend.One, Blend.Zero);

    public Blend SourceBlend = sourceBlend;
    public Blend DestinationBlend = destinationBlend;
    public Blend SourceBlendAlpha = sourceBlendAlpha;
    public Blend DestinationBlendAlpha = destinationBlendAlpha;

    public BlendDescription(Blend sourceBlend, Blend destinationBlend)
        : this(sourceBlend, destinationBlend, sourceBlend, destinationBlend)
    {
    }

    public readonly bool BlendEnable => SourceBlend != Blend.One || DestinationBlend != Blend.Zero ||
        SourceBlendAlpha != Blend.One || DestinationBlendAlpha != Blend.Zero;
}

public struct SamplerDescription(Filter filter, TextureAddressMode address)
{
    public static readonly SamplerDescription LinearWrap = new(Filter.MinMagMipLinear, TextureAddressMode.Wrap);

    public Filter Filter = filter;
    public TextureAddressMode AddressU = address, AddressV = address, AddressW = address;
}

public readonly struct QueryDescription(QueryType queryType)
{
    public QueryType QueryType { get; } = queryType;
}

public struct QueryDataTimestampDisjoint
{
    public ulong Frequency;
    public bool Disjoint;
}

public readonly struct InputElementDescription(string semanticName, uint semanticIndex, Format format, uint offset,
    uint slot, InputClassification slotClass = InputClassification.PerVertexData, uint stepRate = 0)
{
    public string SemanticName { get; } = semanticName;
    public uint SemanticIndex { get; } = semanticIndex;
    public Format Format { get; } = format;
    public uint AlignedByteOffset { get; } = offset;
    public uint Slot { get; } = slot;
    public InputClassification Classification { get; } = slotClass;
    public uint InstanceDataStepRate { get; } = stepRate;
}

public static class D3D11
{
    /// <summary>Always succeeds, at the first feature level asked for.</summary>
    public static Result D3D11CreateDevice(IDXGIAdapter? adapter, DriverType driverType, DeviceCreationFlags flags,
        FeatureLevel[] featureLevels, out ID3D11Device device, out ID3D11DeviceContext immediateContext)
    {
        // The adapter, driver type and flags are ignored, and an empty list gives Level_11_0;
        // Direct3D 11 instead takes the first listed level the hardware supports and fails when
        // there is none.
        device = new ID3D11Device(featureLevels.Length > 0 ? featureLevels[0] : FeatureLevel.Level_11_0);
        immediateContext = new ID3D11DeviceContext();
        return Result.Ok;
    }
}

public abstract class ID3D11DeviceChild : ComObject
{
}

/// <summary>A buffer or texture. Its bytes live in managed memory, made zeroed on first use.</summary>
public abstract class ID3D11Resource : ID3D11DeviceChild
{
    private byte[]? contents;
    private GCHandle pin;

    internal abstract int ByteSize { get; }
    internal abstract uint RowPitch { get; }
    internal byte[] Contents => contents ??= new byte[ByteSize];

    internal IntPtr Pin()
    {
        if (!pin.IsAllocated) pin = GCHandle.Alloc(Contents, GCHandleType.Pinned);
        return pin.AddrOfPinnedObject();
    }

    internal void Unpin()
    {
        if (pin.IsAllocated) pin.Free();
    }

    public override void Dispose()
    {
        Unpin();
        contents = null;
    }
}

public sealed class ID3D11Buffer(uint sizeInBytes, BindFlags bindFlags, ResourceUsage usage, CpuAccessFlags accessFlags,
    ResourceOptionFlags miscFlags, uint structureByteStride) : ID3D11Resource
{
    public uint SizeInBytes { get; } = sizeInBytes;
    public BindFlags BindFlags { get; } = bindFlags;
    public ResourceUsage Usage { get; } = usage;
    public CpuAccessFlags CPUAccessFlags { get; } = accessFlags;
    public ResourceOptionFlags MiscFlags { get; } = miscFlags;
    public uint StructureByteStride { get; } = structureByteStride;
    internal override int ByteSize => checked((int)SizeInBytes);
    internal override uint RowPitch => SizeInBytes;
}

public sealed class ID3D11Texture2D(Texture2DDescription description) : ID3D11Resource
{
    public Texture2DDescription Description { get; } = description;
    // Every texture format the program makes (R8G8B8A8_UNorm, D24_UNorm_S8_UInt) is four bytes a texel.
    internal override uint RowPitch => Description.Width * 4;
    /// <summary>
    /// Holds only the first mip level of the first array slice, with rows packed without padding,
    /// whereas a mapped Direct3D 11 texture can report a larger RowPitch than its width needs.
    /// </summary>
    internal override int ByteSize => checked((int)(RowPitch * Description.Height));
}

public abstract class ID3D11View(ID3D11Resource resource) : ID3D11DeviceChild
{
    public ID3D11Resource Resource { get; } = resource;
}

public sealed class ID3D11ShaderResourceView(ID3D11Resource resource, ShaderResourceViewDescription? description)
    : ID3D11View(resource)
{
    public ShaderResourceViewDescription? Description { get; } = description;
}

public sealed class ID3D11RenderTargetView(ID3D11Resource resource) : ID3D11View(resource);

public sealed class ID3D11DepthStencilView(ID3D11Resource resource) : ID3D11View(resource);

public sealed class ID3D11VertexShader(byte[] bytecode) : ID3D11DeviceChild
{
    public byte[] Bytecode { get; } = bytecode;
}

public sealed class ID3D11PixelShader(byte[] bytecode) : ID3D11DeviceChild
{
    public byte[] Bytecode { get; } = bytecode;
}

public sealed class ID3D11InputLayout(InputElementDescription[] elements) : ID3D11DeviceChild
{
    public InputElementDescription[] Elements { get; } = elements;
}

public sealed class ID3D11BlendState(BlendDescription description) : ID3D11DeviceChild
{
    public BlendDescription Description { get; } = description;
}

public sealed class ID3D11RasterizerState(RasterizerDescription description) : ID3D11DeviceChild
{
    public RasterizerDescription Description { get; } = description;
}

public sealed class ID3D11DepthStencilState(DepthStencilDescription description) : ID3D11DeviceChild
{
    public DepthStencilDescription Description { get; } = description;
}

public sealed class ID3D11SamplerState(SamplerDescription description) : ID3D11DeviceChild
{
    public SamplerDescription Description { get; } = description;
}

public sealed class ID3D11Query(QueryDescription description) : ID3D11DeviceChild
{
    public QueryDescription Description { get; } = description;
}

public sealed class ID3D11Device : ComObject
{
    internal ID3D11Device(FeatureLevel featureLevel) => FeatureLevel = featureLevel;

    public FeatureLevel FeatureLevel { get; }

    public T QueryInterface<T>() where T : ComObject =>
        typeof(T) == typeof(IDXGIDevice)
            ? (T)(ComObject)new IDXGIDevice()
            : throw new InvalidCastException($"No such interface: {typeof(T).Name}");

    /// <summary>
    /// No argument is checked here; Direct3D 11 rejects, for example, a constant buffer whose size
    /// is not a multiple of 16.
    /// </summary>
    public ID3D11Buffer CreateBuffer(uint sizeInBytes, BindFlags bindFlags, ResourceUsage usage = ResourceUsage.Default,
        CpuAccessFlags accessFlags = CpuAccessFlags.None, ResourceOptionFlags miscFlags = ResourceOptionFlags.None,
        uint structureByteStride = 0) =>
        new(sizeInBytes, bindFlags, usage, accessFlags, miscFlags, structureByteStride);

    public ID3D11Texture2D CreateTexture2D(Texture2DDescription description, SubresourceData? initialData = null)
    {
        var texture = new ID3D11Texture2D(description);
        if (initialData is { DataPointer: var source } data && source != IntPtr.Zero)
        {
            uint pitch = data.RowPitch == 0 ? texture.RowPitch : data.RowPitch;
            for (var y = 0; y < description.Height; y++)
                Marshal.Copy(source + (int)(y * pitch), texture.Contents, (int)(y * texture.RowPitch), (int)Math.Min(pitch, texture.RowPitch));
        }

        return texture;
    }

    public ID3D11ShaderResourceView CreateShaderResourceView(ID3D11Resource resource,
        ShaderResourceViewDescription? description = null) => new(resource, description);

    public ID3D11RenderTargetView CreateRenderTargetView(ID3D11Resource resource) => new(resource);
    public ID3D11DepthStencilView CreateDepthStencilView(ID3D11Resource resource) => new(resource);
    public ID3D11VertexShader CreateVertexShader(byte[] shaderBytecode) => new(shaderBytecode);
    public ID3D11PixelShader CreatePixelShader(byte[] shaderBytecode) => new(shaderBytecode);

    /// <summary>
    /// The elements are not checked against the shader's input signature, whereas Direct3D 11
    /// checks them and fails on a mismatch.
    /// </summary>
    public ID3D11InputLayout CreateInputLayout(InputElementDescription[] inputElements, byte[] shaderBytecode) =>
        new(inputElements);

    public ID3D11BlendState CreateBlendState(BlendDescription description) => new(description);
    public ID3D11RasterizerState CreateRasterizerState(RasterizerDescription description) => new(description);
    public ID3D11DepthStencilState CreateDepthStencilState(DepthStencilDescription description) => new(description);
    public ID3D11SamplerState CreateSamplerState(SamplerDescription description) => new(description);
    public ID3D11Query CreateQuery(QueryDescription description) => new(description);
}

/// <summary>The immediate context. State setters and draws go nowhere; data calls act on the resources' bytes.</summary>
public sealed class ID3D11DeviceContext : ComObject
{
    /// <summary>
    /// Copies the bytes straight in at byte offset region.Left and ignores the other box edges,
    /// rowPitch and subresource; Direct3D 11 reads Left as a byte offset only for buffers, and it
    /// lays texture rows out by rowPitch.
    /// </summary>
    public void UpdateSubresource<T>(ReadOnlySpan<T> source, ID3D11Resource resource, uint subresource = 0,
        uint rowPitch = 0, uint depthPitch = 0, Box? region = null) where T : unmanaged =>
        MemoryMarshal.AsBytes(source).CopyTo(resource.Contents.AsSpan(region?.Left ?? 0));

    public void UpdateSubresource<T>(ref T value, ID3D11Resource resource, uint subresource = 0, uint rowPitch = 0,
        uint depthPitch = 0, Box? region = null) where T : unmanaged =>
        UpdateSubresource<T>(new[] { value }, resource, subresource, rowPitch, depthPitch, region);

    public void UpdateSubresource<T>(T value, ID3D11Resource resource, uint subresource = 0, uint rowPitch = 0,
        uint depthPitch = 0, Box? region = null) where T : unmanaged =>
        UpdateSubresource(ref value, resource, subresource, rowPitch, depthPitch, region);

    public MappedSubresource Map(ID3D11Resource resource, uint subresource, MapMode mode)
    {
        // Every resource maps in every mode here, and WriteDiscard keeps the old bytes; Direct3D
        // 11 fails unless the resource's usage and CPU access allow the mode, and it leaves the
        // contents undefined after a discard.
        IntPtr data = resource.Pin();
        return new MappedSubresource(data, resource.RowPitch, (uint)resource.ByteSize);
    }

    public MappedSubresource Map(ID3D11Buffer buffer, MapMode mode) => Map(buffer, 0, mode);

    public void Unmap(ID3D11Resource resource, uint subresource) => resource.Unpin();

    /// <summary>
    /// Copies as many bytes as the smaller resource holds, whereas Direct3D 11 needs both resources
    /// to match in type and dimensions and to have compatible formats.
    /// </summary>
    public void CopyResource(ID3D11Resource destination, ID3D11Resource source) =>
        source.Contents.AsSpan(0, Math.Min(source.ByteSize, destination.ByteSize)).CopyTo(destination.Contents);

    /// <summary>No GPU clock: a query completes at once, with a zero frequency for a disjoint query.</summary>
    public bool GetData<T>(ID3D11Query query, AsyncGetDataFlags flags, out T result) where T : unmanaged
    {
        result = default;
        return true;
    }

    public void Begin(ID3D11Query query)
    {
    }

    public void End(ID3D11Query query)
    {
    }

    public void RSSetViewport(float x, float y, float width, float height, float minDepth = 0, float maxDepth = 1)
    {
    }

    public void RSSetScissorRect(int x, int y, int width, int height)
    {
    }

    public void RSSetState(ID3D11RasterizerState? state)
    {
    }

    public void IASetInputLayout(ID3D11InputLayout? layout)
    {
    }

    public void IASetPrimitiveTopology(PrimitiveTopology topology)
    {
    }

    public void IASetVertexBuffer(uint slot, ID3D11Buffer? buffer, uint stride, uint offset = 0)
    {
    }

    public void IASetIndexBuffer(ID3D11Buffer? buffer, Format format, uint offset)
    {
    }

    public void VSSetShader(ID3D11VertexShader? shader)
    {
    }

    public void PSSetShader(ID3D11PixelShader? shader)
    {
    }

    public void VSSetConstantBuffer(uint slot, ID3D11Buffer? buffer)
    {
    }

    public void PSSetConstantBuffer(uint slot, ID3D11Buffer? buffer)
    {
    }

    public void VSSetShaderResource(uint slot, ID3D11ShaderResourceView? view)
    {
    }

    public void PSSetShaderResource(uint slot, ID3D11ShaderResourceView? view)
    {
    }

    public void PSSetSampler(uint slot, ID3D11SamplerState? sampler)
    {
    }

    public void OMSetBlendState(ID3D11BlendState? state)
    {
    }

    public void OMSetDepthStencilState(ID3D11DepthStencilState? state, uint stencilReference = 0)
    {
    }

    public void OMSetRenderTargets(ID3D11RenderTargetView? renderTargetView, ID3D11DepthStencilView? depthStencilView = null)
    {
    }

    /// <summary>
    /// The color is never written into the view's resource, so a later copy or Map of it still
    /// reads the old bytes, which are zero unless something updated them.
    /// </summary>
    public void ClearRenderTargetView(ID3D11RenderTargetView view, Color4 color)
    {
    }

    public void ClearDepthStencilView(ID3D11DepthStencilView view, DepthStencilClearFlags flags, float depth, byte stencil)
    {
    }

    public void DrawInstanced(uint vertexCountPerInstance, uint instanceCount, uint startVertexLocation,
        uint startInstanceLocation)
    {
    }

    public void DrawIndexed(uint indexCount, uint startIndexLocation, int baseVertexLocation)
    {
    }

    public void ClearState()
    {
    }

    public void Flush()
    {
    }
}
