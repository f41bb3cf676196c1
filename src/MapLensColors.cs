using System.Numerics;

namespace BrariVo;

/// <summary>
/// The two fixed colour schemes the map can re-tint by — kind = what a file IS (the extension
/// taxonomy below), age = its modified time.
/// </summary>
public static class MapLensColors
{
    /// <summary>The Kind tab's catch-all bucket.</summary>
    public const int Other = 10;
    // The age bucket of the oldest files.
    public const int OldAge = 5;
    // The age bucket of a file without a timestamp.
    public const int UnknownAge = 6;

    private static Dictionary<string, int> Build()
    {
        // Case-insensitive so "JPG" and "jpg" land in the same kind.
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        void Add(int kind, string extensions)
        {
            // Later Add calls overwrite earlier ones, so an extension listed twice ends in the
            // last kind; "ts" ends as Code (7), not Video.
            foreach (var e in extensions.Split(' ')) map[e] = kind;
        }
        Add(0, "mp4 mkv avi mov wmv webm m4v flv mpg mpeg ts m2ts vob 3gp");
        Add(1, "mp3 flac wav aac ogg m4a wma opus aiff alac mid midi");
        Add(2, "jpg jpeg png gif bmp tif tiff webp heic heif raw cr2 cr3 nef arw dng psd svg ico avif exr hdr tga dds");
        Add(3, "pdf doc docx xls xlsx xlsm ppt pptx odt ods odp txt rtf md rst tex csv tsv epub mobi pages numbers key");
        Add(4, "zip rar 7z tar gz tgz bz2 xz zst cab lz lzma lz4");
        Add(5, "iso img vhd vhdx vmdk qcow2 wim esd vdi");
        Add(6, "exe dll sys msi msix msp appx appxbundle so dylib jar com scr ocx drv");
        Add(7, "cs js mjs ts tsx jsx py java c cc cpp h hpp go rs rb php html htm css scss json xml yaml yml sql sh ps1 psm1 bat cmd vbs reg kt swift lua toml ini cfg conf config sln csproj vcxproj props targets uproject uplugin glsl hlsl usf ush vex");
        Add(8, "fbx obj blend usd usda usdc usdz abc gltf glb uasset umap hip hipnc hda otl max ma mb c4d stl ply 3ds dae vdb bgeo");
        Add(9, "bin dat db sqlite sqlite3 mdb accdb pak log tmp temp bak old dmp etl cache idx pdb blob ldf mdf");
        return map;
    }

    private static readonly Dictionary<string,int> kinds = Build();

    public static readonly string[] KindLabels =
        ["Video", "Audio", "Images", "Documents", "Archives", "Disk images", "Programs", "Code", "3D", "Data", "Other"];
    // Per-kind colours, in the same order as KindLabels.
    public static readonly Vector4[] KindColors = [
        Hex(0xE07AB0), Hex(0x6FC3F0), Hex(0xC58AE0), Hex(0xD8D0B8), Hex(0xE06C6C),
        Hex(0xB05A8C), Hex(0xE0BD7A), Hex(0xB4D86A), Hex(0xE89A5A), Hex(0x9AA4AC), Hex(0x55606A),
    ];

    private static Vector4 Hex(uint rgb) => new(((rgb >> 16) & 0xFF)/255f, ((rgb >> 8) & 0xFF)/255f, (rgb & 0xFF)/255f, 1f);

    // ---- file type by extension ------------------------------------------------------

    /// <summary>A file's KindLabels index by its extension — Other for an extensionless name,
    /// a dotfile like <c>.gitignore</c>, or anything not in the taxonomy.</summary>
    public static int KindOf(string name)
    {
        int dot = name.LastIndexOf('.');
        // dot > 0 sends dotfiles like ".gitignore" to Other, and the upper bound sends a trailing
        // dot like "a." to Other; e.g. "x.tar.gz" looks up only "gz", giving Archives (4).
        return dot > 0 && dot < name.Length - 1 && kinds.TryGetValue(name[(dot + 1)..], out int k) ? k : Other;
    }

    /// <summary>0 today / 1 this week / 2 this month / 3 this year / 4 1–3 years / 5 older /
    /// 6 unknown.</summary>
    public static int AgeOf(DateTime? modifiedUtc, DateTime now)
    {
        // Returns UnknownAge; keep in step with AgeLabels and AgeColors, where index 6 is
        // "Unknown".
        if (modifiedUtc is not { } t) return 6; // unknown
        var days = (now - t).TotalDays;
        // Upper bounds are exclusive; e.g. 6.9 days gives 1, exactly 7 gives 2, and 1095 days or
        // more gives OldAge (5). A future timestamp gives negative days and lands in 0.
        return days < 1 ? 0 : days < 7 ? 1 : days < 31 ? 2 : days < 365 ? 3 : days < 365 * 3 ? 4 : 5;
    }

    // Per-age colours, in the same order as AgeLabels; 6 is "unknown age".
    public static readonly string[] AgeLabels = ["Today", "This week", "This month", "This year", "1–3 years", "Older", "Unknown"];
    /// <summary>
    /// Must stay the same length as AgeLabels, since AgeOf results index both.
    /// </summary>
    public static readonly Vector4[] AgeColors = [
        Hex(0xFFE2C4), Hex(0xF0B44C), Hex(0xC9A06B), Hex(0x86A5C3), Hex(0x5B7FA3), Hex(0x3E5A75), Hex(0x4A4F55),
    ];
}
