using System.Numerics;

namespace BrariVo;

/// <summary>
/// A lens tells you what a file *is* rather than how it is made: the extension
/// decides the type and the newest change decides the age. These check both that
/// the colours are what the legend says they are and that a folder takes the
/// colour most of what is inside it has.
/// </summary>
public static class LensTests
{
    public static void Run()
    {
        var checks = 0;
        void Ok(bool value, string name)
        {
            if (!value) throw new InvalidOperationException("Lens: " + name);
            checks++;
        }

        // The colours of what the lens says: brightness is what a person sees,
        // hue is what they group by.
        static float Bright(Vector4 i) => new Vector3(i.X, i.Y, i.Z).Length();
        // Hue compares only the red-to-blue ratio, so a dimmed or brightened colour still matches
        // its reference. The 0.001 floor keeps a zero blue channel from dividing by zero, but the
        // reference's own blue must be non-zero.
        static bool Hue(Vector4 color, Vector4 reference) => Math.Abs(color.X / Math.Max(0.001f, color.Z) - reference.X / reference.Z) < 0.02f;

        // ---- The mapping -------------------------------------------------------

        Ok(MapLensColors.KindOf("clip.MP4") == Index("Video")
           && MapLensColors.KindOf("a.tar.gz") == Index("Archives")
           && MapLensColors.KindOf("setup.exe") == Index("Programs"),
           "types come from the extension, any case");
        Ok(FileKinds.Of("photo.JPG", false) == MapLensColors.KindColors[Index("Images")]
           && FileKinds.Of("level.uasset", false) == MapLensColors.KindColors[Index("3D")]
           && FileKinds.Of("Tools", true) == FileKinds.Folder
           && FileKinds.Of("x.zzq", false) == FileKinds.Of("y.ZZQ", false)
           && FileKinds.Of("x.zzq", false) != MapLensColors.KindColors[10],
           "a list tints a name in its type's colour on the map; folders brown; an unknown extension gets the same colour of its own every time");
        Ok(MapLensColors.KindOf("README") == 10 && MapLensColors.KindOf(".gitignore") == 10
           && MapLensColors.KindOf("trailing.") == 10,
           "no extension, a dot file or a trailing dot is Other");

        // A fixed clock keeps the age buckets stable across runs. The same value is passed to
        // Build as the scene time.
        var now = new DateTime(2026, 10, 11, 12, 0, 0, DateTimeKind.Utc);
        Ok(MapLensColors.AgeOf(now.AddHours(-1), now) == 0
           && MapLensColors.AgeOf(now.AddDays(-3), now) == 1
           && MapLensColors.AgeOf(now.AddDays(-20), now) == 2
           && MapLensColors.AgeOf(now.AddDays(-100), now) == 3
           && MapLensColors.AgeOf(now.AddYears(-2), now) == 4
           && MapLensColors.AgeOf(now.AddYears(-5), now) == 5
           && MapLensColors.AgeOf(null, now) == 6,
           "ages fall in today, week, month, year, 1–3 years, older or unknown");

        // ---- The fixture: a video and pictures, one newer than the other ------

        var five_years_ago = now.AddYears(-5);
        // Directory sizes must add up: media 9000 = 6000 + 2000 + 1000, and root 10000 = media +
        // notes.txt. The legend and findings checks rely on these totals.
        var disk = new DiskSnapshot(1, @"C:\LensFixture", @"C:\LensFixture", new[]
        {
            new DiskEntry(1, @"C:\LensFixture", "", "root", true, 0, now, 4, 10000L, null, false),
            new DiskEntry(2, @"C:\LensFixture\media", @"C:\LensFixture", "media", true, 0, now, 3, 9000L, null, false),
            new DiskEntry(3, @"C:\LensFixture\media\a.mp4", @"C:\LensFixture\media", "a.mp4", false, 6000, now, 1, 6000L, null, false),
            new DiskEntry(4, @"C:\LensFixture\media\b.jpg", @"C:\LensFixture\media", "b.jpg", false, 2000, five_years_ago, 1, 2000L, null, false),
            new DiskEntry(5, @"C:\LensFixture\media\c.jpg", @"C:\LensFixture\media", "c.jpg", false, 1000, five_years_ago, 1, 1000L, null, false),
            new DiskEntry(6, @"C:\LensFixture\notes.txt", @"C:\LensFixture", "notes.txt", false, 1000, five_years_ago, 1, 1000L, null, false),
        }, Array.Empty<WorldActivity>(), new DiskStatus("Live", @"C:\LensFixture", 6, 4, 10000L, 0, 0, false, null));
        var builder = new SceneBuilder();
        var camera = new CameraState();

        SceneSnapshot Snapshot(SceneOptions options) => builder.Build(disk,
            new ProcessSnapshot(1, Array.Empty<ProcessEntity>(), Array.Empty<WorldActivity>(), "Test"),
            AreaMetric.Bytes, false, camera, 1920, 1080, (float)(now - DateTime.UnixEpoch).TotalSeconds,
            DateTime.UnixEpoch, null, options);

        // A file takes the colour of what it is; a folder takes the colour most of
        // what is inside it is.
        static Vector4 Color(SceneSnapshot s, string path)
        {
            // A path missing from Items gives -1 here, and the Instances lookup then throws, which
            // fails the run.
            var index = Array.FindIndex(s.Items, i => i.Path == path);
            return s.Instances[index].Color;
        }

        // ---- Off means off ----------------------------------------------------

        Ok(Snapshot(new SceneOptions()).Legend == null, "the usual look has no legend");

        // ---- Type -------------------------------------------------------------

        var type = Snapshot(new SceneOptions { Lens = MapLens.Type });
        var legend = type.Legend!;
        // Entries[0] is Video because 6000 bytes is the largest type in the fixture. Images sums
        // b.jpg and c.jpg.
        Ok(legend.Lens == MapLens.Type
           && legend.Entries[0].Label == "Video" && legend.Entries[0].Bytes == 6000
           && legend.Entries.Single(e => e.Label == "Images").Files == 2
           && legend.Entries.Single(e => e.Label == "Documents").Bytes == 1000,
           "the legend lists each type with its bytes and files, largest first");
        Ok(Hue(Color(type, @"C:\LensFixture\media\a.mp4"), MapLensColors.KindColors[Index("Video")])
           && Hue(Color(type, @"C:\LensFixture\media\b.jpg"), MapLensColors.KindColors[Index("Images")]),
           "files take their type's colour");
        // The media folder holds 6000 bytes of video against 3000 of images, so video wins by
        // bytes, not by file count, where images lead two to one.
        Ok(Hue(Color(type, @"C:\LensFixture\media"), MapLensColors.KindColors[Index("Video")]),
           "a folder takes the colour of what fills it most");

        // Isolation dims every other colour and leaves the chosen one alone.
        var isolated = Snapshot(new SceneOptions { Lens = MapLens.Type, LensIsolate = Index("Video") });
        // Isolation is checked against the same file in the unisolated type snapshot. The other
        // colour must fall below half its brightness, while the chosen colour must come through
        // bit for bit unchanged.
        Ok(Bright(Color(isolated, @"C:\LensFixture\media\b.jpg")) < Bright(Color(type, @"C:\LensFixture\media\b.jpg")) * 0.5f
           && Color(isolated, @"C:\LensFixture\media\a.mp4") == Color(type, @"C:\LensFixture\media\a.mp4"),
           "isolating a colour dims every other one");

        // ---- Age --------------------------------------------------------------

        var age = Snapshot(new SceneOptions { Lens = MapLens.Age });
        // Older holds the same three five-year-old files, so it agrees with the findings count
        // below.
        Ok(age.Legend!.Entries.Single(e => e.Label == "Today").Bytes == 6000
           && age.Legend.Entries.Single(e => e.Label == "Older").Files == 3,
           "the age legend sums bytes and files per age");
        // Two of the three files in media are five years old, yet the folder shows Today, because
        // its age follows its newest change (a.mp4), not the majority.
        Ok(Hue(Color(age, @"C:\LensFixture\media"), MapLensColors.AgeColors[0]),
           "a folder's age is its newest change");

        // The findings say where old files are: the same Older bucket an age
        // lens isolates, in any colouring.
        var findings = Snapshot(new SceneOptions()).Findings;
        // Old bytes are b.jpg 2000 + c.jpg 1000 + notes.txt 1000 = 4000 across 3 files. They are
        // read from a snapshot with no lens, so the count must not depend on the colouring.
        Ok(findings.OldBytes == 4000 && findings.OldFiles == 3 && !findings.Partial,
           "the old-files lamp counts what has not changed for over three years, in any colouring");
        Ok(MapLensColors.AgeLabels[5] == "Older", "the lamp isolates the Older bucket");

        // The count proves every check ran. Any failure throws before this point.
        Console.WriteLine($"PASS {checks} lens checks.");
    }

    internal static int Index(string label) => Array.IndexOf(MapLensColors.KindLabels, label);
}
