/*
 * Draws Dear ImGui output with Direct3D 11 and owns every GPU object that this needs. SetScale
 * rebuilds the fonts at a clamped scale and uploads the atlas as a texture whose view pointer
 * becomes ImGui's font texture ID. RegisterImage uploads other RGBA images and hands back their
 * view pointers as IDs. Render runs Prepare and then RenderPrepared, which packs all command lists
 * into one shared vertex buffer and one shared index buffer, then issues one indexed draw per
 * visible command. Dispose frees everything and restores the previously current ImGui context.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using ImGuiNET;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace BrariVo;

public sealed partial class ImGuiRenderer : IDisposable
{
    private readonly ID3D11Device device;
    private readonly ID3D11DeviceContext context;
    /// <summary>
    /// The ImGui context owned by this renderer; it is made current before ImGui calls and
    /// destroyed in Dispose.
    /// </summary>
    private readonly IntPtr imguiContext;
    private bool disposed;
    /// <summary>
    /// Pairs of inclusive first and last code points ended by a zero, copied once into unmanaged
    /// memory so the pointer passed to AddFontFromFileTTF stays valid whenever an atlas is built.
    /// </summary>
    private static readonly IntPtr GlyphRanges = AllocateRanges(new ushort[]
    {
        0x0020, 0x024F,
        0x0370, 0x052F,
        0x2000, 0x23FF,
        0x2500, 0x25FF,
        0
    });

    public void ActivateContext()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ImGui.SetCurrentContext(imguiContext);
    }

    /// <summary>
    /// Uploads a tightly packed RGBA image as an immutable texture and returns its view pointer,
    /// which RenderPrepared maps back to the view when a draw command uses it as its texture ID. It
    /// returns zero for a non-positive size or too few bytes; a 2×2 image needs at least 16 bytes.
    /// </summary>
    public IntPtr RegisterImage(int width, int height, byte[] rgba)
    {
        if (width <= 0 || height <= 0 || rgba.Length < width * height * 4) return IntPtr.Zero;
        ID3D11Texture2D texture;
        unsafe
        {
            // Pinning keeps the array in place while Direct3D copies the initial data, using a row
            // pitch of width × 4 bytes.
            fixed (byte* pixels = rgba)
                texture = device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)width,
                    Height = (uint)height,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = Format.R8G8B8A8_UNorm,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Immutable,
                    BindFlags = BindFlags.ShaderResource
                }, new SubresourceData((IntPtr)pixels, (uint)(width * 4)));
        }
        var view = device.CreateShaderResourceView(texture);
        // The entry keeps the texture and view alive until ReleaseImage or Dispose frees them.
        images[view.NativePointer] = (texture, view);
        return view.NativePointer;
    }

    /// <summary>
    /// Unknown or already released IDs are ignored; the view is disposed before its texture.
    /// </summary>
    public void ReleaseImage(IntPtr id) { if (images.Remove(id, out var r)) { r.Item2.Dispose(); r.Item1.Dispose(); } }

    private readonly Dictionary<IntPtr, (ID3D11Texture2D, ID3D11ShaderResourceView)> images = [];

    /// <summary>
    /// Copies the array into unmanaged memory and returns its address; nothing here frees it.
    /// </summary>
    private static unsafe IntPtr AllocateRanges(ushort[] ranges)
    {
        var pointer = Marshal.AllocHGlobal(ranges.Length * sizeof(ushort));
        ranges.AsSpan().CopyTo(new Span<ushort>((void*)pointer, ranges.Length));
        return pointer;
    }

    /// <summary>
    /// Reads the font's head and hhea tables to scale em by (ascender − descender) / unitsPerEm.
    /// For unitsPerEm 2048, ascender 1900 and descender −500, the ratio is 2400/2048 ≈ 1.17, so em
    /// 16 gives about 18.75. It returns em unchanged when a table is missing, the ratio is outside
    /// 0.8–2.5, or the file cannot be opened or is too short, since EndOfStreamException is an
    /// IOException.
    /// </summary>
    public static float FontHeightForEm(string path, float em)
    {
        try
        {
            using var stream = File.OpenRead(path);
            Span<byte> header = stackalloc byte[12];
            Span<byte> value = stackalloc byte[4];
            stream.ReadExactly(header);
            // Byte 4 of the header holds the table count, and each table record is 16 bytes.
            var records = new byte[System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(header[4..]) * 16];
            stream.ReadExactly(records);
            long head = -1, hhea = -1;
            for (var i = 0; i < records.Length; i += 16)
            {
                // A record starts with its tag, and its table offset sits at byte 8.
                var tag = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(records.AsSpan(i));
                var offset = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(records.AsSpan(i + 8));
                if (tag == 0x68656164) head = offset;
                else if (tag == 0x68686561) hhea = offset;
            }
            if (head < 0 || hhea < 0) return em;
            // unitsPerEm is at byte 18 of the head table.
            stream.Position = head + 18;
            stream.ReadExactly(value[..2]);
            var units = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(value);
            // Ascender and descender are consecutive signed 16-bit values starting at byte 4 of
            // hhea.
            stream.Position = hhea + 4;
            stream.ReadExactly(value);
            var line = units > 0 ? (float)(System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(value) - System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(value[2..])) / units : 0;
            return line is > 0.8f and < 2.5f ? em * line : em;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return em; }
    }

    public void SetScale(float scale)
    {
        ActivateContext();
        // Values are clamped, so 5 becomes 4 and 0.5 becomes 0.75. A change under 0.001 returns
        // before any rebuild.
        scale = Math.Clamp(scale, 0.75f, 4);
        if (Math.Abs(scale - uiScale) < .001f) return;
        uiScale = scale;
        ImGui.SetCurrentContext(imguiContext);
        UiTheme.Apply(scale);
        BuildFonts(scale);
        var io = ImGui.GetIO();
        // This builds the atlas from the fonts that BuildFonts just added.
        io.Fonts.GetTexDataAsRGBA32(out IntPtr pixels, out var width, out var height, out _);
        var font = UiFonts.Mono;
        UiTheme.FitControls(font.FontSize, scale);
        // The old atlas view and texture are released before they are replaced.
        fontView?.Dispose(); this.font?.Dispose();
        this.font = device.CreateTexture2D(new Texture2DDescription { Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1, Format = Format.R8G8B8A8_UNorm, SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Immutable, BindFlags = BindFlags.ShaderResource }, new SubresourceData((IntPtr)pixels, (uint)(width * 4)));
        fontView = device.CreateShaderResourceView(this.font);
        io.Fonts.SetTexID(fontView.NativePointer);
        // Once the pixels are uploaded, the CPU copy is dropped. A new copy exists only after the
        // next rebuild.
        io.Fonts.ClearTexData();
    }
    public void Render(int width, int height, float delta, Action draw)
    {
        Prepare(width, height, delta, draw);
        RenderPrepared(width, height);
    }

    public void RecoverFrame()
    {
        ActivateContext();
        recoveryState.Recover();
    }

    /// <summary>
    /// Draws the draw data ImGui currently holds. Width and height are the target size in pixels
    /// and are used for the viewport and for clamping scissors.
    /// </summary>
    public void RenderPrepared(int width, int height)
    {
        ImGui.SetCurrentContext(imguiContext);
        var data = ImGui.GetDrawData();
        if (data.TotalVtxCount == 0) return;
        // Buffers grow with slack and never shrink. For example, 5000 vertices give a capacity of
        // 9096, which is 181,920 bytes at 20 bytes each.
        if (data.TotalVtxCount > vertexCapacity)
        {
            vertices?.Dispose();
            vertexCapacity = data.TotalVtxCount + 4096;
            vertices = device.CreateBuffer((uint)(vertexCapacity * 20), BindFlags.VertexBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write);
        }
        if (data.TotalIdxCount > indexCapacity)
        {
            indices?.Dispose();
            indexCapacity = data.TotalIdxCount + 8192;
            indices = device.CreateBuffer((uint)(indexCapacity * 2), BindFlags.IndexBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write);
        }

        // WriteDiscard hands out fresh memory, so the previous frame's data is not overwritten
        // while the GPU may still read it. The finally block unmaps both buffers even if copying
        // fails.
        var vb = context.Map(vertices, MapMode.WriteDiscard);
        var ib = context.Map(indices, MapMode.WriteDiscard);
        try
        {
            unsafe
            {
                var vertex = (byte*)vb.DataPointer;
                var index = (byte*)ib.DataPointer;
                for (var i = 0; i < data.CmdListsCount; i++)
                {
                    var list = data.CmdListsRange[i];
                    // Each vertex is 20 bytes (position, UV and packed color), and each index is 2
                    // bytes to match R16_UInt.
                    var bytes = (long)list.VtxBuffer.Size * 20;
                    var indexBytes = (long)list.IdxBuffer.Size * 2;
                    Buffer.MemoryCopy((void*)list.VtxBuffer.Data, vertex, bytes, bytes);
                    Buffer.MemoryCopy((void*)list.IdxBuffer.Data, index, indexBytes, indexBytes);
                    vertex += bytes;
                    index += indexBytes;
                }
            }
        }
        finally
        {
            context.Unmap(vertices, 0);
            context.Unmap(indices, 0);
        }

        var left = data.DisplayPos.X;
        var right = left + data.DisplaySize.X;
        var top = data.DisplayPos.Y;
        var bottom = top + data.DisplaySize.Y;
        // This orthographic matrix maps the display rectangle to clip space. For position (0,0)
        // and size 800×600, x = 0 maps to −1 and x = 800 to 1, y = 0 maps to 1 and y = 600 to −1,
        // and z is fixed at 0.5.
        var matrix = new Matrix4x4(2 / (right - left), 0, 0, 0, 0, 2 / (top - bottom), 0, 0, 0, 0, .5f, 0, (right + left) / (left - right), (top + bottom) / (bottom - top), .5f, 1);
        context.UpdateSubresource(matrix, projection);
        context.RSSetViewport(0, 0, width, height, 0, 1);
        context.RSSetState(raster);
        context.OMSetBlendState(blend);
        context.OMSetDepthStencilState(depth);
        context.IASetInputLayout(layout);
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.IASetVertexBuffer(0, vertices, 20, 0);
        context.IASetIndexBuffer(indices, Format.R16_UInt, 0);
        context.VSSetShader(vertexShader);
        context.VSSetConstantBuffer(0, projection);
        context.PSSetShader(pixelShader);
        context.PSSetSampler(0, sampler);

        // Because all lists share one buffer pair, each list's command offsets are shifted by the
        // counts of the lists before it.
        var vtxOffset = 0;
        var idxOffset = 0u;
        for (var list = 0; list < data.CmdListsCount; list++)
        {
            var draws = data.CmdListsRange[list];
            for (var index = 0; index < draws.CmdBuffer.Size; index++)
            {
                var cmd = draws.CmdBuffer[index];
                // Commands with user callbacks are skipped instead of run.
                if (cmd.UserCallback != IntPtr.Zero) continue;
                var scissor = Scissor(cmd.ClipRect, new(left, top), width, height);
                // Commands clipped to nothing are skipped.
                if (scissor is null) continue;
                var clip = scissor.Value;
                context.RSSetScissorRect(clip.X, clip.Y, clip.Width, clip.Height);
                // IDs not registered through RegisterImage fall back to the font atlas view.
                context.PSSetShaderResource(0, cmd.TextureId != IntPtr.Zero && images.TryGetValue(cmd.TextureId, out var image) ? image.Item2 : fontView!);
                context.DrawIndexed(cmd.ElemCount, cmd.IdxOffset + idxOffset, (int)cmd.VtxOffset + vtxOffset);
            }
            idxOffset += (uint)draws.IdxBuffer.Size;
            vtxOffset += draws.VtxBuffer.Size;
        }
        // Unbinding the view leaves no texture bound to slot 0 after drawing.
        context.PSSetShaderResource(0, null!);
    }

    private readonly UiRecoveryState recoveryState;
    private readonly ID3D11Buffer projection;
    private ID3D11Buffer? vertices, indices;
    private readonly ID3D11VertexShader vertexShader;
    private readonly ID3D11PixelShader pixelShader;
    private readonly ID3D11InputLayout layout;
    private readonly ID3D11BlendState blend;
    private readonly ID3D11RasterizerState raster;
    private readonly ID3D11DepthStencilState depth;
    private readonly ID3D11SamplerState sampler;
    private ID3D11Texture2D? font;
    private ID3D11ShaderResourceView? fontView;
    private int vertexCapacity, indexCapacity;
    private float uiScale = 1;
    /// <summary>
    /// The row_major matrix multiplied as mul(position, Matrix) matches System.Numerics' row-vector
    /// layout. The pixel color is the sampled texel times the vertex color.
    /// </summary>
    private const string Shader = """
        cbuffer Projection:register(b0){row_major float4x4 Matrix;};
        struct Input{float2 Position:POSITION;float2 UV:TEXCOORD0;float4 Color:COLOR0;};
        struct Output{float4 Position:SV_POSITION;float2 UV:TEXCOORD0;float4 Color:COLOR0;};
        Output VS(Input i){Output o;o.Position=mul(float4(i.Position,0,1),Matrix);o.UV=i.UV;o.Color=i.Color;return o;}
        Texture2D Font:register(t0);SamplerState Sampler:register(s0);
        float4 PS(Output i):SV_TARGET{return Font.Sample(Sampler,i.UV)*i.Color;}
        """;

    private sealed class FontSources { public string[] folders; public ImGuiIOPtr io;

    public float scale;

        /// <summary>
        /// Tries each file in every folder, with file order taking precedence, and returns the
        /// first path that exists or null.
        /// </summary>
        internal string Find(params string[] files)
            => files.SelectMany(file => folders.Select(folder => Path.Combine(folder, file))).FirstOrDefault(File.Exists);

        /// <summary>
        /// A null path yields a default font. Otherwise the size is the em-corrected height times
        /// scale, rounded and at least 1 pixel.
        /// </summary>
        internal ImFontPtr Load(string path, float em)
            => path is null ? default : io.Fonts.AddFontFromFileTTF(path, MathF.Max(1, MathF.Round(ImGuiRenderer.FontHeightForEm(path, em) * scale)), default, GlyphRanges); }

    /// <summary>
    /// Converts a clip rectangle to target-relative pixels clamped to the target, or returns null
    /// when it is empty. For clip (10,20,110,70) at origin (0,0) on a 100×50 target, the result is
    /// (10,20,90,30).
    /// </summary>
    internal static (int X, int Y, int Width, int Height)? Scissor(Vector4 clip, Vector2 origin, int width, int height)
    {
        var x = Math.Max(0, (int)(clip.X - origin.X));
        var y = Math.Max(0, (int)(clip.Y - origin.Y));
        var right = Math.Min(width, (int)(clip.Z - origin.X));
        var bottom = Math.Min(height, (int)(clip.W - origin.Y));
        return right <= x || bottom <= y ? null : (x, y, right - x, bottom - y);
    }

    public void Dispose()
    {
        if (disposed) return;
        // The current context is saved because the disposal steps switch to this renderer's
        // context.
        var previousContext = ImGui.GetCurrentContext();
        ActivateContext();
        vertices?.Dispose();
        indices?.Dispose();
        projection.Dispose();
        fontView?.Dispose();
        font?.Dispose();
        foreach (var image in images.Values) { image.Item2.Dispose(); image.Item1.Dispose(); }
        images.Clear();
        sampler.Dispose();
        depth.Dispose();
        raster.Dispose();
        blend.Dispose();
        layout.Dispose();
        pixelShader.Dispose();
        vertexShader.Dispose();
        recoveryState.Dispose();
        // Once the context is destroyed, the helpers drop their per-context state for it.
        ImGui.DestroyContext(imguiContext);
        UiFonts.ForgetContext(imguiContext);
        UiTheme.ForgetContext(imguiContext);
        Bevel.ForgetContext(imguiContext);
        disposed = true;
        // If this renderer's context was current, no context is left current, so nothing points at
        // the destroyed one.
        ImGui.SetCurrentContext(previousContext == imguiContext ? IntPtr.Zero : previousContext);
    }
}
