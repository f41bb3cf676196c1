using System.Numerics;
using ImGuiNET;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace BrariVo;

public sealed partial class ImGuiRenderer
{
    /// <summary>
    /// Each renderer owns its own ImGui context, so every window keeps its own fonts, style and
    /// frame state.
    /// </summary>
    public ImGuiRenderer(ID3D11Device device, ID3D11DeviceContext context)
    {
        this.device = device;
        this.context = context;
        imguiContext = ImGui.CreateContext();
        ImGui.SetCurrentContext(imguiContext);
        // Draw commands carry their own vertex offsets, so lists past 64K vertices still fit the
        // 16-bit indices.
        ImGui.GetIO().BackendFlags |= ImGuiBackendFlags.RendererHasVtxOffset;
        recoveryState = new UiRecoveryState();
        var vertexCode = GpuRenderer.Compile(Shader, "VS", "vs_5_0");
        vertexShader = device.CreateVertexShader(vertexCode);
        pixelShader = device.CreatePixelShader(GpuRenderer.Compile(Shader, "PS", "ps_5_0"));
        // One ImDrawVert: position at 0, UV at 8, packed RGBA colour at 16, 20 bytes in all.
        layout = device.CreateInputLayout(new[]
        {
            new InputElementDescription("POSITION", 0, Format.R32G32_Float, 0, 0),
            new InputElementDescription("TEXCOORD", 0, Format.R32G32_Float, 8, 0),
            new InputElementDescription("COLOR", 0, Format.R8G8B8A8_UNorm, 16, 0)
        }, vertexCode);
        projection = device.CreateBuffer(64, BindFlags.ConstantBuffer);
        blend = device.CreateBlendState(new BlendDescription(Blend.SourceAlpha, Blend.InverseSourceAlpha, Blend.One,
            Blend.InverseSourceAlpha));
        raster = device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid)
        { DepthClipEnable = true, ScissorEnable = true });
        // The GUI lies over the scene: no depth test and no depth writes.
        depth = device.CreateDepthStencilState(new DepthStencilDescription(false, DepthWriteMask.Zero,
            ComparisonFunction.Always));
        sampler = device.CreateSamplerState(SamplerDescription.LinearWrap);
        // The theme and font atlas are built at 1x here; SetScale skips a scale already built.
        var scale = uiScale;
        uiScale = 0;
        SetScale(scale);
    }

    /// <summary>
    /// Runs one ImGui frame to its draw data. The recovery checkpoint is taken right after
    /// NewFrame, so RecoverFrame can unwind whatever a failing callback left open.
    /// </summary>
    public void Prepare(int width, int height, float delta, Action draw)
    {
        ActivateContext();
        var io = ImGui.GetIO();
        io.DisplaySize = new Vector2(width, height);
        // ImGui requires a positive frame time.
        io.DeltaTime = Math.Max(delta, 1e-5f);
        ImGui.NewFrame();
        recoveryState.Store();
        draw();
        ImGui.Render();
    }

    /// <summary>
    /// Loads the faces of the current context at scale: the bundled JetBrains Mono from the fonts
    /// folder next to the app, else an installed copy, Cascadia Mono or Consolas. Body and Mono use
    /// the regular face at a 13 px em, Strong the bold one, Value the bold one larger. Without any
    /// of them the atlas falls back to ImGui's built-in font, scaled the same way.
    /// </summary>
    public static unsafe void BuildFonts(float scale)
    {
        var io = ImGui.GetIO();
        io.Fonts.Clear();
        var user = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var sources = new FontSources
        {
            io = io,
            scale = scale,
            folders = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "fonts"),
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                user.Length == 0 ? "" : Path.Combine(user, "Microsoft", "Windows", "Fonts")
            }.Where(folder => folder.Length > 0).ToArray()
        };
        (string Regular, string Bold)[] families =
        [
            ("JetBrainsMono-Regular.ttf", "JetBrainsMono-Bold.ttf"),
            ("CascadiaMono.ttf", "CascadiaMono.ttf"),
            ("consola.ttf", "consolab.ttf")
        ];
        var family = families.FirstOrDefault(f => sources.Find(f.Regular) != null);
        var regular = family.Regular is null ? null : sources.Find(family.Regular);
        if (regular is null)
        {
            var config = ImGuiNative.ImFontConfig_ImFontConfig();
            config->SizePixels = MathF.Max(1, MathF.Round(13 * scale));
            var builtIn = io.Fonts.AddFontDefault(config);
            ImGuiNative.ImFontConfig_destroy(config);
            UiFonts.Body = UiFonts.Strong = UiFonts.Value = UiFonts.Mono = builtIn;
            UiFonts.Description = "ProggyClean (built in)";
            return;
        }

        // The first face added is ImGui's default font.
        var bold = sources.Find(family.Bold) ?? regular;
        UiFonts.Body = UiFonts.Mono = sources.Load(regular, 13);
        UiFonts.Strong = sources.Load(bold, 13);
        UiFonts.Value = sources.Load(bold, 16);
        UiFonts.Description = Path.GetFileName(regular);
    }
}
