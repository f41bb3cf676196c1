/*
 * Runs PanelShelf.Arrange over several viewports and scales and throws on the first broken layout
 * rule. Every case must return all panels, keep them on screen without overlap, and give the same
 * result when repeated. The run also checks column spill and hit testing at 1920 by 1080,
 * expanding each panel in turn at 4x on a small viewport, and collapse-all. It ends by checking
 * that CompactUi.Literal doubles every percent sign.
 */
using System.Numerics;

namespace BrariVo;

public static class UiTests
{
    public static void Run()
    {
        int checks = 0;
        void Must(bool value, string name)
        {
            if (!value) throw new InvalidOperationException("UI: " + name);
            checks++;
        }

        // Six panels; only the performance panel is passed true as its third argument.
        var panels = new[]
        {
            new ShelfPanel("disk", 206, false), new ShelfPanel("processes", 220, false),
            new ShelfPanel("network", 222, false), new ShelfPanel("inspector", 248, false),
            new ShelfPanel("activity", 150, false), new ShelfPanel("performance", 174, true),
        };
        var viewports = new[]
        {
            new Vector2(960, 640), new Vector2(1600, 960), new Vector2(1920, 1080)
        };
        // Three viewports times five scales gives 15 layouts checked.
        foreach (var viewport in viewports)
        foreach (float scale in new[] { 1f, 1.5f, 2f, 3f, 4f })
        {
            var layout = PanelShelf.Arrange(viewport, scale, panels, "inspector");
            Must(layout.Length == panels.Length, "all menu headers remain available");
            Must(layout.All(r => r.Position.X >= 0 && r.Position.Y >= 0 && r.Position.X + r.Size.X <= viewport.X
                && r.Position.Y + r.Size.Y <= viewport.Y), "menus fit viewport at DPI scale");
            // Pairs each panel with every later one, so every unordered pair is tested once.
            Must(layout.SelectMany((a, i) => layout.Skip(i + 1).Select(b => (a, b))).All(pair => !pair.a.Intersects(pair.b.Position, pair.b.Size)), "panels never overlap");
            // A second Arrange with identical inputs must produce an element-wise equal sequence.
            Must(layout.SequenceEqual(PanelShelf.Arrange(viewport, scale, panels, "inspector")), "packing is stable across frames");
        }

        // No preferred id is passed here, unlike the loop above.
        var packed = PanelShelf.Arrange(new(1920, 1080), 1, panels);
        // Exactly two distinct X positions means the panels sit in two columns.
        Must(packed.Select(p => p.Position.X).Distinct().Count() == 2, "shelf spills left rather than exceeding height");
        Must(packed[0].Contains(packed[0].Position + new Vector2(5)), "pointer capture includes panel interior");
        // The point (100, 100) must fall inside no panel.
        Must(!packed.Any(p => p.Contains(new Vector2(100, 100))), "unoccupied map remains interactive");
        Must(packed.All(p => p.Size.X == 272), "ordinary layouts preserve standard panel width");

        const float menu4x = 4f;
        // Each panel in turn is forced open and preferred on a 960 by 640 viewport at scale 4.
        foreach (var preferred in panels)
        {
            var expanded = panels.Select(p => p.Id == preferred.Id ? p with { Collapsed = false } : p).ToArray();
            var small = PanelShelf.Arrange(new(960, 640), menu4x, expanded, preferred.Id);
            var result = small.Single(p => p.Id == preferred.Id);
            Must(!result.Collapsed && result.Size.Y >= 252, "each header can expand to a usable scrolling body at combined 4x scale");
            // Every panel must stay at or below Y 120 and inside the viewport.
            Must(small.All(p => p.Position.X >= 0 && p.Position.Y >= 120
                && p.Position.X + p.Size.X <= 960 && p.Position.Y + p.Size.Y <= 640), "all headers remain reachable while a preferred panel is expanded at 4x");
            Must(small.All(p => p.Size.X >= 440), "emergency columns retain readable header width");
            Must(small.SelectMany((a, i) => small.Skip(i + 1).Select(b => (a, b))).All(pair => !pair.a.Intersects(pair.b.Position, pair.b.Size)), "capped expanded panel never overlaps other headers");
        }
        Must(PanelShelf.Arrange(new(960, 640), menu4x, panels.Select(p => p with { Collapsed = true }).ToArray())
            .All(p => p.Collapsed && p.Position.X >= 0 && p.Position.Y >= 120), "explicit collapse-all keeps every header on screen at 4x");
        // For example, "100% · %s" becomes "100%% · %%s", and text with no percent sign is
        // returned unchanged.
        Must(CompactUi.Literal("100% · %s %n.txt") == "100%% · %%s %%n.txt" && CompactUi.Literal("plain") == "plain", "text shown through ImGui's formatting calls has every % doubled, so names and searches with % never act as formats");
        Console.WriteLine($"PASS {checks} compact UI checks.");
    }
}
