/*
 * Renders a scene with Direct3D 11 into a two-buffer flip swap chain, along with ImGui, GPU timing
 * and optional PNG captures. SetScene copies three snapshot arrays (instances, lines, overlay
 * activities) into structured GPU buffers, writing only the byte ranges that differ from the kept
 * "previous" copies. UpdateProcessGeometry later patches chosen indices of the first two. Those
 * previous arrays also set how many instances each pass draws. Render draws in a fixed order each
 * frame: prepare the GUI, set the canvas viewport, write the frame constants, begin a timestamp,
 * clear, draw opaque boxes, additive lines and alpha-blended overlays, draw the GUI, take any
 * pending capture, then present. Animating tells the caller whether time-driven effects still need
 * new frames.
 */
#region

using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using ImGuiNET;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

#endregion

namespace BrariVo;

/// <summary>
///     Renders network endpoints, program-network lines, measured count/byte flow,
///     input-driven highlights, on-demand ImGui diagnostics, and optional still
///     captures. Only changed instance and line ranges are uploaded; the structured
///     buffers are replaced when they must grow.
/// </summary>
public sealed class GpuRenderer : IDisposable
{
    /// <summary>
    /// Six HLSL entry points compiled separately in the constructor. The Frame cbuffer must match
    /// FrameConstants: one row-major matrix, then Time and View. The shader reads each t0 and t2
    /// element as five float4 (80 bytes) and each t1 element as two float3 plus two float4 (56
    /// bytes under structured-buffer packing), so the uploaded C# types need those strides. Every
    /// pass rewrites depth as .1w+.9z. After the divide, this puts ordinary geometry in [0.1,1] and
    /// leaves [0,0.1] for instances with Signal.y above .5. SV_ClipDistance keeps clipping tied to
    /// the unmodified z.
    /// </summary>
    private const string ShaderSource = """
                                        cbuffer Frame : register(b0) { row_major float4x4 ViewProjection; float4 Time; float4 View; };
                                        struct Instance { float4 Bounds; float4 Shape; float4 Color; float4 Meta; float4 Signal; };
                                        StructuredBuffer<Instance> Instances : register(t0);
                                        struct Line { float3 A; float3 B; float4 Color; float4 Activity; };
                                        StructuredBuffer<Line> Lines : register(t1);
                                        static const float3 Corners[8] = {
                                            float3(0,0,0),float3(1,0,0),float3(1,0,1),float3(0,0,1),
                                            float3(0,1,0),float3(1,1,0),float3(1,1,1),float3(0,1,1)};
                                        static const uint Indices[36] = { 4,5,6,4,6,7, 0,3,2,0,2,1, 0,1,5,0,5,4, 3,7,6,3,6,2, 0,4,7,0,7,3, 1,2,6,1,6,5 };
                                        static const float2 DiscCorners[6] = {
                                            float2(-.5,-.5),float2(.5,-.5),float2(.5,.5),
                                            float2(-.5,-.5),float2(.5,.5),float2(-.5,.5)};
                                        struct BoxOutput { noperspective centroid float4 Position:SV_POSITION; float2 Clip:SV_ClipDistance; float2 UV:TEXCOORD0; float4 Color:COLOR0; float Face:TEXCOORD2; float Selected:TEXCOORD3; float2 Meter:TEXCOORD4; float4 Signal:TEXCOORD5; float SphereDepth:TEXCOORD6; };
                                        BoxOutput BoxVS(uint vertex:SV_VertexID, uint id:SV_InstanceID) {
                                            Instance box=Instances[id]; float3 p=Corners[Indices[vertex]];
                                            float4 bounds=box.Bounds;float2 elevation=box.Shape.xy;
                                            float3 world=float3(bounds.x+p.x*bounds.z,elevation.x+p.y*elevation.y,bounds.y+p.z*bounds.w);
                                            BoxOutput o; o.Position=mul(float4(world,1),ViewProjection);o.Face=vertex/6;o.SphereDepth=0;
                                            o.UV=o.Face<2 ? p.xz : o.Face<4 ? p.xy : p.zy;
                                            if(box.Meta.w>2.5) {
                                                // Filesystem circles lie on the world's XZ plane. They are not
                                                // network billboards and do not enter the foreground indicator band.
                                                float2 corner=DiscCorners[min(vertex,5)];if(vertex>=6)corner=0;
                                                world=float3(bounds.x+(corner.x+.5)*bounds.z,elevation.x+elevation.y,bounds.y+(corner.y+.5)*bounds.w);
                                                o.Position=mul(float4(world,1),ViewProjection);o.UV=corner+.5;o.Face=0;
                                            }
                                            else if(box.Meta.w>1.5) {
                                                float3 center=float3(bounds.x+bounds.z*.5,elevation.x+elevation.y*.5,bounds.y+bounds.w*.5);
                                                float2 corner=DiscCorners[min(vertex,5)];if(vertex>=6)corner=0;
                                                o.Position=mul(float4(center,1),ViewProjection);
                                                o.Position.xy+=corner*bounds.z*View.zw;
                                                // Sphere impostors preserve circular silhouettes and actual surface depth.
                                                // Process indicators keep the original six world-oriented box faces.
                                                if(box.Signal.y>.5)o.SphereDepth=.1*bounds.z*.5*length(float3(ViewProjection[0][2],ViewProjection[1][2],ViewProjection[2][2]));
                                                o.UV=corner+.5;o.Face=0;
                                            }
                                            // Reserve a foreground depth band for readable indicators while preserving
                                            // their face and sphere-surface depths, including mutual occlusion.
                                            o.Clip=float2(o.Position.z,o.Position.w-o.Position.z);
                                            o.Position.z=box.Signal.y>.5?.1*o.Position.z:.1*o.Position.w+.9*o.Position.z;
                                            o.Color=box.Color;o.Selected=box.Meta.y;o.Meter=box.Meta.zw;o.Signal=box.Signal;return o;
                                        }
                                        float Edge(BoxOutput i) { float2 edge=min(i.UV,1-i.UV);float2 aa=max(fwidth(i.UV),.00001);return 1-saturate(min(edge.x/aa.x,edge.y/aa.y)); }
                                        float2 DiscEdge(BoxOutput i) {
                                            float radius=length(i.UV*2-1),aa=max(fwidth(radius),.0001);
                                            float coverage=1-smoothstep(1-aa,1,radius);clip(coverage-.01);
                                            float ring=smoothstep(1-aa*2.5,1-aa*1.1,radius)*coverage;
                                            return float2(coverage,ring);
                                        }
                                        float4 BoxPS(BoxOutput i,out float depth:SV_DepthLessEqual):SV_TARGET {
                                            depth=i.Position.z;
                                            if(i.Signal.y<-.5)discard;
                                            if(i.Meter.y>2.5) {
                                                float2 disc=DiscEdge(i);
                                                float intensity=.50*disc.x+.55*disc.y+i.Selected*(.80*disc.y+.05*disc.x);
                                                return float4(i.Color.rgb*intensity*i.Color.a,1);
                                            }
                                            if(i.Meter.y>1.5) {
                                                float2 disc=DiscEdge(i);
                                                float fill=i.Meter.x<0 ? .07 : .13+saturate(i.Meter.x)*.05;
                                                float intensity=fill*disc.x+disc.y*(.55+i.Selected*.45);
                                                if(i.Signal.y>.5) {
                                                    float2 xy=i.UV*2-1;float z=sqrt(saturate(1-dot(xy,xy)));
                                                    depth=max(0,i.Position.z-z*i.SphereDepth);
                                                    float light=.25+.75*saturate(dot(float3(xy,z),normalize(float3(-.5,.65,1))));
                                                    intensity=(fill+.17)*light*disc.x+disc.y*(.4+i.Selected*.45);
                                                }
                                                return float4(i.Color.rgb*intensity*i.Color.a,1);
                                            }
                                            float edge=Edge(i);float light=i.Face<.5?1:i.Face<3.5?.56:.73;
                                            if(i.Meter.y>.5) {
                                                float level=saturate(i.Meter.x);
                                                // Live pins keep a readable base even when measured activity settles at zero.
                                                // Only the lifecycle alpha retires an exited process.
                                                float measured=.50+.50*sqrt(level);
                                                float3 plain=i.Color.rgb*(light*.30*measured+edge*(.13+measured*.5));
                                                if(i.Meter.x<0)plain=i.Color.rgb*edge*.36;
                                                else if(i.Signal.z>.5)plain*=lerp(1,.70,edge);
                                                // Resource focus gets one functional fill strip. Overview stays a plain slab.
                                                if(i.Signal.w!=3 && i.Meter.x>=0 && i.Face<.5 && i.UV.y>.79 && i.UV.y<.93)
                                                    plain+=i.Color.rgb*step(i.UV.x,level)*.6;
                                                plain+=i.Color.rgb*i.Selected*(edge*.65+.035);
                                                return float4(plain*i.Color.a,1);
                                            }
                                            float3 color=i.Color.rgb*(light*.50+edge*.55);
                                            color+=i.Selected*i.Color.rgb*(edge*.8+.05);
                                            return float4(color*i.Color.a,1);
                                        }
                                        struct LineOutput {float4 Position:SV_POSITION;float2 Clip:SV_ClipDistance;float4 Color:COLOR0;float4 Activity:TEXCOORD0;float2 Dash:TEXCOORD1;};
                                        LineOutput LineVS(uint vertex:SV_VertexID,uint id:SV_InstanceID) {
                                            LineOutput o;Line l=Lines[id];float t=(vertex/2+(vertex&1))/24.0;
                                            float3 worldPosition=lerp(l.A,l.B,t);
                                            // How far along the drawn route from A, in world units, so dashes stay evenly spaced on every part of it.
                                            float along=t*length(l.B-l.A);
                                            if(l.Activity.w>.5 && l.Activity.w<1.5) {
                                                // A is the process, B the elevated network endpoint. From B, travel
                                                // horizontally toward A, turn through a circular quarter, then descend.
                                                float3 horizontal=float3(l.A.x-l.B.x,0,l.A.z-l.B.z);
                                                float distance=length(horizontal),drop=l.B.y-l.A.y;
                                                if(distance>.0001 && drop>.0001) {
                                                    float3 direction=horizontal/distance;
                                                    float radius=min(6,min(distance,drop));
                                                    float horizontalLength=distance-radius;
                                                    // Keep endpoints exact and spend 22 of the 24 segments on the bend.
                                                    uint routeVertex=24-(vertex/2+(vertex&1));
                                                    // From A: up the descent, around the quarter bend, then the horizontal run to B.
                                                    float descent=drop-radius;
                                                    if(routeVertex==0){worldPosition=l.B;along=descent+radius*1.57079632679+horizontalLength;}
                                                    else if(routeVertex==24){worldPosition=l.A;along=0;}
                                                    else {
                                                        float angle=(routeVertex-1)/22.0*1.57079632679;
                                                        float3 tangent=l.B+direction*horizontalLength;
                                                        worldPosition=tangent+direction*(radius*sin(angle))+float3(0,-radius*(1-cos(angle)),0);
                                                        along=descent+radius*(1.57079632679-angle);
                                                    }
                                                }
                                            }
                                            else if(l.Activity.w>2.5) {
                                                // An arch from A to B (a move, programs talking): lifted by a third of the span at its middle, so it reads
                                                // above the map instead of along its surface. Dashes are spaced along the lifted route.
                                                float span=length(float3(l.B.x-l.A.x,0,l.B.z-l.A.z)),lift=.33*span;
                                                worldPosition.y+=4*lift*t*(1-t);
                                                along=t*sqrt(span*span+(4*lift/3)*(4*lift/3))+t*abs(l.B.y-l.A.y);
                                            }
                                            // World units to screen pixels: the orthographic camera shows Scale world units across the canvas height.
                                            o.Dash=float2(along*View.y*View.w*.5,0);
                                            o.Position=mul(float4(worldPosition,1),ViewProjection);o.Clip=float2(o.Position.z,o.Position.w-o.Position.z);
                                            o.Position.z=.1*o.Position.w+.9*o.Position.z;
                                            o.Color=l.Color;o.Activity=l.Activity;return o;
                                        }
                                        // Dashes travel along a line in the direction data moves: every 18 px, 6 px lit. Faster for higher measured rates.
                                        static const float DashPeriod=18,DashLit=.34;
                                        float DashSpeed(float rate){return 24+56*saturate(log2(1+rate)/27);}
                                        float Dash(float distance,float offset){return step(frac(distance/DashPeriod+offset),DashLit);}
                                        float4 LinePS(LineOutput i):SV_TARGET{
                                            if(i.Activity.w>1.5) {
                                                // File I/O: A is where data comes from, B where it goes (read: file to program; write: program to file).
                                                float3 io=i.Color.rgb*i.Color.a*(.12+.45*(.7+saturate(log2(1+i.Activity.x)/30)));
                                                if(i.Activity.x>0)io+=i.Color.rgb*max(i.Color.a,.35)*.9*Dash(i.Dash.x-Time.x*DashSpeed(i.Activity.x),0);
                                                return float4(io,0);
                                            }
                                            float strength=1;float3 dashes=0;
                                            if(i.Activity.z>.5) {
                                                strength+=saturate(log2(1+i.Activity.x+i.Activity.y)/30)*.35;
                                                if(i.Activity.w>.5) {
                                                    // Network: A is the program, B the remote end. Received data (blue) runs toward the program,
                                                    // sent data (orange) away from it, interleaved so both stay visible. No measured rate, no dashes.
                                                    float glow=max(i.Color.a,.45)*.9;
                                                    if(i.Activity.x>64)dashes+=float3(.353,.655,1)*glow*Dash(i.Dash.x+Time.x*DashSpeed(i.Activity.x),0);
                                                    if(i.Activity.y>64)dashes+=float3(1,.604,.341)*glow*Dash(i.Dash.x-Time.x*DashSpeed(i.Activity.y),.5);
                                                }
                                            }
                                            return float4(i.Color.rgb*i.Color.a*strength+dashes,0);
                                        }
                                        struct Overlay {float4 Bounds;float4 Shape;float4 Color;float4 Signal;float4 Destination;};
                                        StructuredBuffer<Overlay> Overlays:register(t2);
                                        struct OverlayOutput {float4 Position:SV_POSITION;float2 Clip:SV_ClipDistance;float2 UV:TEXCOORD0;float4 Shape:TEXCOORD1;float4 Signal:TEXCOORD2;float4 Color:COLOR0;};
                                        OverlayOutput OverlayVS(uint vertex:SV_VertexID,uint id:SV_InstanceID) {
                                            Overlay a=Overlays[id];float2 corner=DiscCorners[vertex],uv=corner+.5;
                                            float3 world=float3(a.Bounds.x+uv.x*a.Bounds.z,a.Shape.x,a.Bounds.y+uv.y*a.Bounds.w);
                                            OverlayOutput o;o.Position=mul(float4(world,1),ViewProjection);
                                            o.Clip=float2(o.Position.z,o.Position.w-o.Position.z);
                                            // The CPU bounds the surface lift by region thickness. Do not add a
                                            // fixed depth bias here: it would put ancestor highlights above tiny children.
                                            o.Position.z=.1*o.Position.w+.9*o.Position.z;o.UV=uv;o.Shape=a.Shape;o.Signal=a.Signal;o.Color=a.Color;return o;
                                        }
                                        float4 OverlayPS(OverlayOutput i):SV_TARGET {
                                            float age=Time.x-i.Shape.y,life=i.Shape.w>0?i.Shape.w:Time.w;
                                            if(age<0 || age>=life)discard;
                                            // Clamp the peak before fading: bright settings cannot create a clipped plateau.
                                            float alpha=saturate(Time.z)*saturate(i.Signal.x)*(1-age/life);
                                            if(i.Signal.z>.5) {
                                                float radius=length(i.UV*2-1),aa=max(fwidth(radius),.0001);
                                                float coverage=1-smoothstep(1-aa,1,radius);clip(coverage-.01);
                                                alpha*=coverage;
                                            }
                                            return float4(i.Color.rgb,alpha);
                                        }
                                        """;

    private readonly ID3D11Device device;
    private readonly ID3D11DeviceContext context;
    private readonly IDXGISwapChain1 swapchain;
    private readonly ImGuiRenderer gui;
    /// <summary>
    /// One vertex/pixel shader pair per pass: boxes, lines and overlays, all fed only by vertex and
    /// instance IDs.
    /// </summary>
    private readonly ID3D11VertexShader boxesVs, linesVs, overlayVs;
    private readonly ID3D11PixelShader boxesPs, linesPs, overlayPs;
    private readonly ID3D11RasterizerState raster;
    /// <summary>
    /// Both states test LessEqual against the depth buffer; only the box pass writes depth, so
    /// lines and overlays are hidden behind boxes but never hide each other.
    /// </summary>
    private readonly ID3D11DepthStencilState depthWrite, depthRead;
    /// <summary>
    /// Opaque for boxes, One/One additive for lines, and source-alpha blending for the fading
    /// overlays.
    /// </summary>
    private readonly ID3D11BlendState opaque, additive, highlight;
    private readonly ID3D11Buffer constants;
    /// <summary>
    /// A ring of query slots so a frame's GPU time can be read several frames later without waiting
    /// on the GPU.
    /// </summary>
    private readonly TimestampSlot[] timestamps;
    /// <summary>
    /// What each GPU buffer currently holds, element for element; their lengths are also the
    /// instance counts passed to the draw calls.
    /// </summary>
    private GpuActivity[] previousOverlays;
    private GpuInstance[] previousInstances;
    private SceneLine[] previousLines;
    private ID3D11Texture2D? backbuffer, depth;
    private ID3D11RenderTargetView? target;
    private ID3D11DepthStencilView? depthView;
    /// <summary>
    /// Null until the first SetScene; replaced only when an upload needs more elements than the
    /// current capacity.
    /// </summary>
    private ID3D11Buffer instances, lines, overlays;
    private ID3D11ShaderResourceView instanceView, lineView, overlayView;
    /// <summary>
    /// True while any line shows scrolling dashes, which need a new frame every tick.
    /// </summary>
    private bool movingLines;
    /// <summary>
    /// End time of the latest overlay with its own lifetime, and start time of the latest overlay
    /// that uses the shared event duration instead; negative infinity means there are none.
    /// </summary>
    private float overlaysEnd = float.NegativeInfinity, latestUntimedOverlay = float.NegativeInfinity;
    /// <summary>
    /// Capacities count elements, not bytes; queryIndex selects the timestamp slot for the next
    /// frame.
    /// </summary>
    private int instanceCapacity, lineCapacity, overlayCapacity, width, height, queryIndex;
    /// <summary>
    /// Bytes sent to the GPU since the last Render, which reports it and resets it.
    /// </summary>
    private long uploadBytes;
    /// <summary>
    /// Full path for a capture that the next Render will take, or null.
    /// </summary>
    private string? screenshot;
    private bool disposed;

    public GpuRenderer(IntPtr hwnd, int width, int height)
    {
        previousOverlays = Array.Empty<GpuActivity>();
        previousInstances = Array.Empty<GpuInstance>();
        previousLines = Array.Empty<SceneLine>();
        Stats = new RenderStats();
        // Hardware device at feature level 11_0 with BGRA support; CheckError turns a failing
        // result into an exception.
        D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
            new[] { FeatureLevel.Level_11_0 }, out device, out context).CheckError();
        // The adapter behind the device supplies the name shown in the stats.
        using var dx = device.QueryInterface<IDXGIDevice>();
        using var adapter = dx.GetAdapter();
        Stats.Adapter = adapter.Description.Description;
        using var factory = DXGI.CreateDXGIFactory2<IDXGIFactory2>(false);
        IDXGIFactory2 realFactory = factory;
        ID3D11Device realDevice = device;
        IntPtr realHwnd = hwnd;
        // A zero-sized window would give an invalid description, so both sides are at least 1.
        // Resize at the end of the constructor sets the real size. If either side is below 1,
        // Resize skips the work, target stays null, and Render draws nothing until a later valid
        // Resize.
        SwapChainDescription1 realDescription = new()
        {
            Width = (uint)Math.Max(width, 1),
            Height = (uint)Math.Max(height, 1),
            Format = Format.R8G8B8A8_UNorm,
            BufferCount = 2,
            BufferUsage = Usage.RenderTargetOutput,
            SampleDescription = new SampleDescription(1, 0),
            SwapEffect = SwapEffect.FlipDiscard,
            Scaling = Scaling.Stretch,
            AlphaMode = AlphaMode.Ignore
        };
        swapchain = realFactory.CreateSwapChainForHwnd(realDevice, realHwnd, realDescription);
        // Stops DXGI from switching to exclusive fullscreen on Alt+Enter for this window.
        factory.MakeWindowAssociation(hwnd, WindowAssociationFlags.IgnoreAltEnter);
        // Every stage is compiled from the same source string, so the structs and constants the
        // entry points share stay in step.
        boxesVs = device.CreateVertexShader(Compile(ShaderSource, "BoxVS", "vs_5_0"));
        boxesPs = device.CreatePixelShader(Compile(ShaderSource, "BoxPS", "ps_5_0"));
        linesVs = device.CreateVertexShader(Compile(ShaderSource, "LineVS", "vs_5_0"));
        linesPs = device.CreatePixelShader(Compile(ShaderSource, "LinePS", "ps_5_0"));
        overlayVs = device.CreateVertexShader(Compile(ShaderSource, "OverlayVS", "vs_5_0"));
        overlayPs = device.CreatePixelShader(Compile(ShaderSource, "OverlayPS", "ps_5_0"));
        // With no culling, both windings draw, so triangle order in the shader's index tables and
        // disc corners does not matter. Scissor is enabled so each frame's canvas rectangle limits
        // the scene passes.
        raster = device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid)
        { DepthClipEnable = true, ScissorEnable = true });
        depthWrite = device.CreateDepthStencilState(new DepthStencilDescription(true,
            DepthWriteMask.All, ComparisonFunction.LessEqual));
        depthRead = device.CreateDepthStencilState(new DepthStencilDescription(true,
            DepthWriteMask.Zero, ComparisonFunction.LessEqual));
        opaque = device.CreateBlendState(BlendDescription.Opaque);
        additive = device.CreateBlendState(new BlendDescription(Blend.One, Blend.One));
        // Color uses standard alpha blending; the target's alpha keeps one times source plus the
        // remainder of the destination.
        highlight = device.CreateBlendState(
            new BlendDescription(Blend.SourceAlpha, Blend.InverseSourceAlpha, Blend.One,
                Blend.InverseSourceAlpha));
        // Constant buffers must be a multiple of 16 bytes. Addition binds tighter than &, so the
        // size is rounded up: 96 stays 96, and 100 would become 112.
        constants = device.CreateBuffer((uint)(Marshal.SizeOf<FrameConstants>() + 15 & ~15), BindFlags.ConstantBuffer,
            ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        // Five slots let timing continue while the GPU runs up to five frames behind; a sixth
        // pending frame simply goes untimed.
        timestamps = Enumerable.Range(0, 5).Select(_ => new TimestampSlot(device)).ToArray();
        gui = new ImGuiRenderer(device, context);
        // Creates the render target and depth buffer for the initial size.
        Resize(width, height);
    }

    public IntPtr RegisterImage(int width, int height, byte[] rgba) => gui.RegisterImage(width, height, rgba);
    public void ReleaseImage(IntPtr id) => gui.ReleaseImage(id);

    public RenderStats Stats { get; }
    public CanvasRect Canvas { get; private set; }

    public void SetUiScale(float scale) => gui.SetScale(scale);
    public void ActivateContext() => gui.ActivateContext();

    /// <summary>
    /// Compiles one entry point of the HLSL source for the given profile; the name argument labels
    /// the source in compiler messages.
    /// </summary>
    internal static byte[] Compile(string source, string entry, string profile) =>
        Vortice.D3DCompiler.Compiler.Compile(source, entry, "BrariVo", profile,
            Vortice.D3DCompiler.ShaderFlags.OptimizationLevel3, Vortice.D3DCompiler.EffectFlags.None).ToArray();

    public void Resize(int newWidth, int newHeight)
    {
        // Nonpositive sizes, such as from a minimized window, are ignored, so the existing targets
        // and size stay in use.
        if (newWidth < 1 || newHeight < 1) return;
        // The context's bindings keep the back buffer referenced, and ResizeBuffers fails while
        // any reference remains, so targets are unbound and released first.
        context.OMSetRenderTargets(null, null);
        context.PSSetShaderResource(0, null);
        ReleaseTargets();
        width = newWidth;
        height = newHeight;
        // Keeps two buffers and the creation format while changing only the size.
        swapchain.ResizeBuffers(2, (uint)width, (uint)height, Format.R8G8B8A8_UNorm,
            SwapChainFlags.None).CheckError();
        backbuffer = swapchain.GetBuffer<ID3D11Texture2D>(0);
        target = device.CreateRenderTargetView(backbuffer);
        // The depth buffer must match the back buffer's size to be bound with it; only its depth
        // part is ever cleared or used.
        Texture2DDescription depthDesc = new()
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.D24_UNorm_S8_UInt,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.DepthStencil
        };
        depth = device.CreateTexture2D(depthDesc);
        depthView = device.CreateDepthStencilView(depth);
    }

    public void SetScene(SceneSnapshot scene)
    {
        // Each Upload may replace the buffer, its view and the previous array through the ref
        // parameters.
        Upload(scene.Instances, ref previousInstances, ref instances, ref instanceView, ref instanceCapacity);
        Upload(scene.Lines, ref previousLines, ref lines, ref lineView, ref lineCapacity);
        Upload(scene.ActivityInstances ?? Array.Empty<GpuActivity>(),
            ref previousOverlays, ref overlays, ref overlayView, ref overlayCapacity);
        // Overlays are counted as visible instances alongside boxes.
        Stats.VisibleInstances = scene.Instances.Length + previousOverlays.Length;
        // Moving lines (count rate and byte throughput) keep redrawing for as long as they stay.
        movingLines = scene.Lines.Any(l => l.Activity.W > 1.5f ? l.Activity.X > 0 :
            l.Activity.Z > .5f && l.Activity.W > .5f && (l.Activity.X > 64 || l.Activity.Y > 64));
        // Recomputed from scratch so removed overlays stop extending the animation. An overlay
        // with Shape.Y 3 and Shape.W 2 ends at 5. One with no lifetime only records its start,
        // since its length comes from the event duration at render time.
        overlaysEnd = latestUntimedOverlay = float.NegativeInfinity;
        foreach (var o in previousOverlays)
        {
            if (o.Shape.W > 0) overlaysEnd = Math.Max(overlaysEnd, o.Shape.Y + o.Shape.W);
            else latestUntimedOverlay = Math.Max(latestUntimedOverlay, o.Shape.Y);
        }
    }

    /// <summary>
    /// An untimed overlay lasts the event duration, using the same .001 floor the shader uses. With
    /// overlaysEnd 9, latest untimed start 10 and duration 1.5, frames are needed until 11.5. With
    /// no overlays, both values are negative infinity, so only movingLines keeps this true.
    /// </summary>
    public bool Animating(float elapsedSeconds, float eventDurationSeconds) =>
        movingLines || elapsedSeconds < Math.Max(overlaysEnd, latestUntimedOverlay +
            Math.Max(.001f, eventDurationSeconds));

    /// <summary>
    /// Uploads only displayed process rows after decay updates. Persistent network infrastructure stays untouched.
    /// </summary>
    internal void UpdateProcessGeometry(SceneSnapshot displayed, IReadOnlyList<int> instanceIndices,
        IReadOnlyList<int> lineIndices)
    {
        // Only indices that already exist on the GPU are patched, so these calls cannot change
        // instance or line counts; growth still needs SetScene.
        UploadIndices(displayed.Instances, previousInstances, instances, instanceIndices);
        UploadIndices(displayed.Lines, previousLines, lines, lineIndices);
    }

    private void UploadIndices<T>(T[] data, T[] previous, ID3D11Buffer buffer, IReadOnlyList<int> indices)
        where T : unmanaged
    {
        // Before the first SetScene the buffer does not exist yet, so there is nothing to patch.
        if (buffer == null) return;
        int stride = Marshal.SizeOf<T>(), start = -1, end = -1;
        // Keep unrelated regions separate, but merge nearby changes into a few GPU copies.
        foreach (int index in indices)
        {
            // Indices beyond the previous array are beyond what the buffer was last filled with,
            // so they are skipped rather than written past the uploaded range.
            if (index < 0 || index >= data.Length || index >= previous.Length) continue;
            if (MemoryMarshal.AsBytes(data.AsSpan(index, 1)).SequenceEqual(MemoryMarshal.AsBytes(previous.AsSpan(index, 1)))) continue;
            // A run is flushed when indices go backwards or jump more than 12 past the last
            // change. Changed indices 3, 5 and 20 give one copy of 3..5 and one of 20. Descending
            // input such as 10 then 4 gives two copies. A repeated index neither flushes nor
            // splits.
            if (start >= 0 && (index < end || index - end > 12)) Flush();
            if (start < 0) start = index;
            end = index;
        }

        Flush();

        void Flush()
        {
            if (start < 0) return;
            int length = end - start + 1;
            // For buffers, the box's left and right are byte offsets, so the range is elements
            // start through end times the stride.
            context.UpdateSubresource<T>(data.AsSpan(start, length), buffer, 0, 0, 0,
                new Vortice.Mathematics.Box(start * stride, 0, 0, (end + 1) * stride, 1, 1));
            // The whole run, including unchanged or unlisted rows in its gaps, was written, so
            // previous takes the same rows and stays equal to the GPU contents.
            Array.Copy(data, start, previous, start, length);
            uploadBytes += length * stride;
            start = end = -1;
        }
    }

    private void Upload<T>(T[] data, ref T[] previous, ref ID3D11Buffer buffer,
        ref ID3D11ShaderResourceView view, ref int capacity) where T : unmanaged
    {
        int stride = Marshal.SizeOf<T>();
        // Buffers only grow; a smaller scene reuses the larger buffer and draws fewer instances.
        bool reallocated = data.Length > capacity;
        if (reallocated)
        {
            view?.Dispose();
            buffer?.Dispose();
            // Capacity grows geometrically from 256, so growing scenes reallocate rarely.
            capacity = Math.Max(256, (int)BitOperations.RoundUpToPowerOf2((uint)data.Length));
            buffer = device.CreateBuffer((uint)(capacity * stride), BindFlags.ShaderResource,
                ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.BufferStructured, (uint)stride);
            view = device.CreateShaderResourceView(buffer, new ShaderResourceViewDescription
            {
                ViewDimension = ShaderResourceViewDimension.Buffer,
                Format = Format.Unknown,
                Buffer = new BufferShaderResourceView { FirstElement = 0, NumElements = (uint)capacity }
            });
        }

        // An empty scene keeps the buffer but empties previous, so the matching draw call is
        // skipped.
        if (data.Length == 0)
        {
            previous = Array.Empty<T>();
            return;
        }

        ReadOnlySpan<byte> currentBytes = MemoryMarshal.AsBytes(data.AsSpan());
        ReadOnlySpan<byte> oldBytes = MemoryMarshal.AsBytes(previous.AsSpan());
        int start = -1, end = -1;
        for (int index = 0; index < data.Length; index++)
        {
            // After reallocation the new buffer holds nothing useful, so every element counts as
            // changed. Elements past the old length are always new.
            bool changed = reallocated || index >= previous.Length ||
                !currentBytes.Slice(index * stride, stride).SequenceEqual(oldBytes.Slice(index * stride, stride));
            if (changed)
            {
                if (start < 0) start = index;
                end = index;
            }

            // Merging a short unchanged gap trades a few duplicate writes for fewer GPU copies.
            if (start >= 0 && (index - end > 12 || index == data.Length - 1))
            {
                int length = end - start + 1;
                context.UpdateSubresource<T>(data.AsSpan(start, length), buffer, 0, 0, 0,
                    new Vortice.Mathematics.Box(start * stride, 0, 0, (end + 1) * stride, 1, 1));
                uploadBytes += length * stride;
                start = -1;
            }
        }

        // A copy, not the caller's array, so that later edits to that array, as compared in
        // UpdateProcessGeometry, register as differences instead of matching themselves.
        previous = (T[])data.Clone();
    }

    /// <summary>
    /// Set only after a GUI frame has fully prepared, so reuseGui cannot draw a half-built frame.
    /// </summary>
    public bool HasPreparedGui { get; private set; }

    public void Render(CameraState camera, float elapsedSeconds, float deltaSeconds,
        float activityStrength, float eventDurationSeconds, Action drawGui, bool synchronize = true,
        Func<CanvasRect>? getCanvas = null, bool reuseGui = false)
    {
        // No target means no successful Resize has happened yet, or the renderer is disposed.
        if (disposed || target == null) return;
        // The CPU time of each frame, including present.
        var frame = Stopwatch.StartNew();
        // A caller may reuse the GUI already prepared for this frame.
        if (!reuseGui || !HasPreparedGui)
        {
            HasPreparedGui = false;
            gui.Prepare(width, height, deltaSeconds, drawGui);
            HasPreparedGui = true;
        }

        // Without a callback, the scene fills the whole window; the clamp keeps the canvas inside
        // the current back buffer.
        CanvasRect requested = getCanvas != null ? getCanvas() : new CanvasRect(0, 0, width, height);
        CanvasRect canvas = requested.ClampTo(width, height);
        Canvas = canvas;
        // At least 1 so the aspect ratio and the View terms never divide by zero.
        float canvasWidth = Math.Max(1, canvas.Width), canvasHeight = Math.Max(1, canvas.Height);
        // The viewport keeps fractional edges, but the scissor rounds inward. A canvas at X 10.5
        // and width 100 scissors pixels 11 through 109, with width 99, so no pass draws outside
        // it.
        void SetCanvasViewport()
        {
            context.RSSetViewport(canvas.X, canvas.Y, canvasWidth, canvasHeight, 0, 1);
            int left = (int)MathF.Ceiling(canvas.X), top = (int)MathF.Ceiling(canvas.Y);
            context.RSSetScissorRect(left, top,
                Math.Max(0, (int)MathF.Floor(canvas.X + canvas.Width) - left),
                Math.Max(0, (int)MathF.Floor(canvas.Y + canvas.Height) - top));
        }

        Matrix4x4 viewProjection = camera.ViewProjection(canvasWidth / canvasHeight);
        // Time.x drives dash scrolling and overlay age, Time.z scales overlay peak alpha, and
        // Time.w is the default overlay life with a .001 floor that keeps age/life finite. View.zw
        // turns world size into clip-space offsets for billboard discs. View.y*View.w*.5 is pixels
        // per world unit: at height 800 and Scale 40 that is 20, so an 18-pixel dash period spans
        // 0.9 units.
        FrameConstants frameConstants = new()
        {
            ViewProjection = viewProjection,
            Time = new Vector4(elapsedSeconds, 0, activityStrength,
                Math.Max(.001f, eventDurationSeconds)),
            View = new Vector4(canvasWidth, canvasHeight, 2 / (camera.Scale * (canvasWidth / canvasHeight)),
                2 / camera.Scale)
        };
        // Written once per frame, before any draw reads it.
        context.UpdateSubresource(ref frameConstants, constants);
        // Reports what SetScene and UpdateProcessGeometry sent since the previous frame.
        Stats.UploadBytes = uploadBytes;
        Stats.TotalUploadBytes += uploadBytes;
        uploadBytes = 0;
        // Polling first can free this frame's slot if its earlier results have arrived.
        PollTimestamps();
        TimestampSlot timestamp = timestamps[queryIndex];
        // A slot still waiting for results cannot be reissued, so that frame goes untimed.
        bool canTimestamp = !timestamp.Pending;
        if (canTimestamp)
        {
            context.Begin(timestamp.Disjoint);
            context.End(timestamp.Begin);
        }

        SetCanvasViewport();
        context.RSSetState(raster);
        // No input layout or vertex buffers: every shader builds vertices from SV_VertexID and
        // reads its instance from a structured buffer.
        context.IASetInputLayout(null);
        // Vertex and pixel stages both read the frame constants from slot b0.
        context.VSSetConstantBuffer(0, constants);
        context.PSSetConstantBuffer(0, constants);
        context.OMSetBlendState(opaque);
        context.OMSetDepthStencilState(depthWrite);
        context.OMSetRenderTargets(target, depthView);
        // Clears ignore the scissor, so the whole window is cleared, and depth is reset to the
        // farthest value 1.
        context.ClearRenderTargetView(target, new Vortice.Mathematics.Color4(0, 0, 0, 1));
        context.ClearDepthStencilView(depthView, DepthStencilClearFlags.Depth, 1, 0);
        if (canvas.IsVisible)
        {
            DrawBoxes();
            if (previousLines.Length != 0)
            {
                // Lines come after boxes so the depth test hides them behind boxes. The line pixel
                // shader outputs alpha 0 and the blend is One/One, so line colors add onto what is
                // already there.
                context.OMSetBlendState(additive);
                context.OMSetDepthStencilState(depthRead);
                context.IASetPrimitiveTopology(PrimitiveTopology.LineList);
                context.VSSetShader(linesVs);
                context.PSSetShader(linesPs);
                context.VSSetShaderResource(1, lineView);
                // 48 vertices form 24 segments as a line list. Vertex v sits at t=(v/2+(v&1))/24,
                // so vertices 1 and 2 share t=1/24, and vertex 3 starts the next segment at 2/24.
                context.DrawInstanced(48, (uint)previousLines.Length, 0, 0);
            }

            // Overlays come last among scene passes, blended over both boxes and lines.
            DrawOverlays();
        }

        // The GUI covers the full window and is drawn after the scene, on top of it.
        gui.RenderPrepared(width, height);
        // The end timestamp follows the GUI, so the measured GPU time includes it.
        if (canTimestamp)
        {
            context.End(timestamp.End);
            context.End(timestamp.Disjoint);
            timestamp.Pending = true;
            queryIndex = (queryIndex + 1) % timestamps.Length;
        }

        // The capture must precede Present, because flip-discard leaves the back buffer contents
        // undefined afterwards.
        string? requested_screenshot = screenshot;
        if (requested_screenshot != null)
        {
            screenshot = null;
            Capture(requested_screenshot);
        }

        // An interval of 1 waits for vertical blank; 0 presents at once.
        swapchain.Present(synchronize ? 1u : 0u).CheckError();
        // Measured after Present, so waiting for vertical blank counts toward frame time.
        Stats.FrameMilliseconds = frame.Elapsed.TotalMilliseconds;
        Stats.Frames++;
    }

    private void DrawBoxes()
    {
        if (previousInstances.Length == 0) return;
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.VSSetShader(boxesVs);
        context.PSSetShader(boxesPs);
        context.VSSetShaderResource(0, instanceView);
        // Disc instances use only the first six vertices; the others collapse onto one point and
        // draw nothing. Sphere impostors move their written depth nearer through
        // SV_DepthLessEqual, which still lets later passes test against it.
        context.DrawInstanced(36, (uint)previousInstances.Length, 0, 0); // 36 = 6 prism faces × 6 corners, from a constant table.
    }

    private void DrawOverlays()
    {
        if (previousOverlays.Length == 0) return;
        context.OMSetBlendState(highlight);
        context.OMSetDepthStencilState(depthRead);
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.VSSetShader(overlayVs);
        context.PSSetShader(overlayPs);
        context.VSSetShaderResource(2, overlayView);
        // Six vertices make one quad per overlay. The pixel shader shows it only while 0 <= age <
        // life, fades alpha linearly to zero, and clips it to a circle when Signal.z is above .5.
        context.DrawInstanced(6, (uint)previousOverlays.Length, 0, 0);
    }


    private void PollTimestamps()
    {
        // DoNotFlush keeps polling from forcing GPU work to be submitted. A slot is freed only
        // once all three results are available.
        foreach (TimestampSlot p in timestamps)
            if (p.Pending &&
                context.GetData(p.Disjoint, AsyncGetDataFlags.DoNotFlush, out QueryDataTimestampDisjoint disjoint) &&
                context.GetData(p.Begin, AsyncGetDataFlags.DoNotFlush, out ulong begin) &&
                context.GetData(p.End, AsyncGetDataFlags.DoNotFlush, out ulong end))
            {
                // A disjoint interval or zero frequency makes the ticks unreliable. The sample is
                // dropped, but the slot is still freed.
                if (!disjoint.Disjoint && disjoint.Frequency > 0 && end >= begin)
                {
                    // Measured workload time, never an estimate clamped to the refresh interval.
                    Stats.GpuMilliseconds = (end - begin) * 1000.0 / disjoint.Frequency;
                    Stats.GpuSampleCount++;
                }

                p.Pending = false;
            }
    }

    public void ClearHistory()
    {
    }

    /// <summary>Recover if a frame callback fails between ImGui NewFrame and EndFrame.</summary>
    public void RecoverGuiFrame() => gui.RecoverFrame();

    /// <summary>
    /// Resolved against the current directory now; the capture itself happens during the next
    /// Render.
    /// </summary>
    public void SaveScreenshot(string path) => screenshot = Path.GetFullPath(path);
    public void CancelScreenshot() => screenshot = null;

    private void Capture(string path)
    {
        // A staging copy with CPU read access is the only way to read the back buffer on the CPU.
        Texture2DDescription description = backbuffer!.Description;
        description.Usage = ResourceUsage.Staging;
        description.BindFlags = BindFlags.None;
        description.CPUAccessFlags = CpuAccessFlags.Read;
        description.MiscFlags = ResourceOptionFlags.None;
        using ID3D11Texture2D staging = device.CreateTexture2D(description);
        context.CopyResource(staging, backbuffer);
        // Mapping for read waits until the GPU has finished the copy.
        var mapped = context.Map(staging, 0, MapMode.Read);
        try
        {
            using var image = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData data = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly,
                PixelFormat.Format32bppArgb);
            try
            {
                unsafe
                {
                    for (var y = 0; y < height; y++)
                    {
                        // RowPitch can exceed width times 4, so each row is found from its own
                        // pitch rather than assumed packed.
                        var source = (byte*)mapped.DataPointer + (long)y * mapped.RowPitch;
                        var destination = (byte*)data.Scan0 + y * data.Stride;
                        for (var x = 0; x < width; x++)
                        {
                            // The back buffer is RGBA in memory, while 32bpp ARGB bitmaps store
                            // BGRA, so red and blue swap. Alpha is forced opaque because the swap
                            // chain ignores alpha.
                            destination[x * 4] = source[x * 4 + 2];
                            destination[x * 4 + 1] = source[x * 4 + 1];
                            destination[x * 4 + 2] = source[x * 4];
                            destination[x * 4 + 3] = 255;
                        }
                    }
                }
            }
            finally
            {
                image.UnlockBits(data);
            }

            // Creates any missing folders in the path before saving.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            image.Save(path, ImageFormat.Png);
        }
        finally
        {
            // Unmap runs even if building or saving the bitmap fails, so the staging texture is
            // never left mapped.
            context.Unmap(staging, 0);
        }
    }

    private void ReleaseTargets()
    {
        // Fields are nulled as well, so Render's target check stops drawing until Resize succeeds.
        target?.Dispose();
        target = null;
        backbuffer?.Dispose();
        backbuffer = null;
        depthView?.Dispose();
        depthView = null;
        depth?.Dispose();
        depth = null;
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (disposed) return;
        disposed = true;
        // ClearState unbinds every resource and Flush submits queued commands before the objects
        // they use are released.
        context.ClearState();
        context.Flush();
        gui.Dispose();
        ReleaseTargets();
        instanceView?.Dispose();
        lineView?.Dispose();
        overlayView?.Dispose();
        instances?.Dispose();
        lines?.Dispose();
        overlays?.Dispose();
        foreach (TimestampSlot t in timestamps) t.Dispose();
        boxesVs.Dispose();
        boxesPs.Dispose();
        linesVs.Dispose();
        linesPs.Dispose();
        overlayVs.Dispose();
        overlayPs.Dispose();
        raster.Dispose();
        depthWrite.Dispose();
        depthRead.Dispose();
        opaque.Dispose();
        additive.Dispose();
        highlight.Dispose();
        constants.Dispose();
        // The swap chain, context and device go last, after everything created from them.
        swapchain.Dispose();
        context.Dispose();
        device.Dispose();
    }

    /// <summary>Disjoint and begin/end timestamp queries for one frame slot.</summary>
    private sealed class TimestampSlot : IDisposable
    {
        public readonly ID3D11Query Disjoint, Begin, End;
        /// <summary>
        /// Set once a frame's queries are issued, and cleared by PollTimestamps when their results
        /// have been read.
        /// </summary>
        public bool Pending;

        public TimestampSlot(ID3D11Device device)
        {
            Disjoint = device.CreateQuery(new QueryDescription(QueryType.TimestampDisjoint));
            Begin = device.CreateQuery(new QueryDescription(QueryType.Timestamp));
            End = device.CreateQuery(new QueryDescription(QueryType.Timestamp));
        }

        public void Dispose()
        {
            Disjoint.Dispose();
            Begin.Dispose();
            End.Dispose();
        }
    }

    /// <summary>
    /// Field order and sizes must match the shader's Frame cbuffer: a 64-byte matrix, then Time and
    /// View, 96 bytes in all. System.Numerics uses row vectors, which matches the shader's
    /// row_major mul(float4, matrix).
    /// </summary>
    private struct FrameConstants
    {
        public Matrix4x4 ViewProjection;
        public Vector4 Time, View;
    }
}
