/*
 * Runs a self-checking suite against ScreenIndicatorPacking, feeding it synthetic candidate sets
 * and asserting properties of the returned placements, crowded keys and offscreen keys. Run builds
 * every scenario inline and routes each assertion through the local Check function, which throws
 * on the first failure and otherwise counts passes for the final console line. Some scenarios
 * reuse one packer across calls to exercise its result cache and history, while others compare
 * against a fresh packer to prove the output does not depend on earlier calls. The two static
 * helpers rebuild each placement's footprint through ScreenIndicatorPacking.Bounds and test it for
 * viewport containment or pairwise clearance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace BrariVo;

/// <summary>Parameterized regression checks for per-frame screen indicator packing.</summary>
public static class ScreenIndicatorPackingTests
{
    /// <summary>
    /// Executes every scenario in order and stops at the first failed check by throwing
    /// InvalidOperationException with that check's description.
    /// </summary>
    public static void Run()
    {
        // Incremented only by Check after a passing condition, so the printed total is the number
        // of assertions that ran.
        int checks = 0;
        var viewport = new Vector2(1000f, 700f);
        var anchor = viewport / 2f;
        // This packer is reused by several following scenarios and cleared at the end, so its
        // cached state carries from one scenario to the next.
        var packing = new ScreenIndicatorPacking();
        // Sixty single-count markers all at the viewport center; the zero-padded keys give them
        // distinct stable identities.
        var candidates = Enumerable.Range(0, 60).Select(i =>
            new ScreenIndicatorCandidate("process:" + i.ToString("D3"), anchor, 1, false, null, null)).ToArray();

        // Co-located overflow keeps every identity, uses the requested gap, and stays in bounds.
        var packed = packing.Pack(candidates, viewport, 1f, ScreenIndicatorLayout.Grid);
        // Every one of the sixty must be placed: none crowded out and none reported offscreen.
        Check(packed.Placements.Length == candidates.Length &&
            packed.CrowdedKeys.Length == 0 && packed.OffscreenKeys.Length == 0,
            "ordinary co-located indicators all remain represented");
        Check(PlacementsAreClear(packed, candidates, 1f), "co-located markers retain ten-pixel diameter and four-pixel clear gaps");
        Check(FootprintsAreInsideViewport(packed, candidates, viewport, 1f), "complete marker and badge bounds stay inside the map");
        // Packing identical input twice on the same instance must return the very same result
        // object, not just an equal one.
        Check(ReferenceEquals(packed, packing.Pack(candidates, viewport, 1f, ScreenIndicatorLayout.Grid)),
            "unchanged frames reuse the bounded packing result");

        // Candidate event order is intentionally irrelevant: stable keys lock the radial arrangement.
        Check(packed.Placements.SequenceEqual(packing.Pack(candidates.Reverse().ToArray(), viewport, 1f, ScreenIndicatorLayout.Grid).Placements),
            "source enumeration order cannot reshuffle marker identities");
        // A fresh packer with reversed input has no cache or history, so equality here shows the
        // layout is computed from positions and keys alone.
        var reversedResult = new ScreenIndicatorPacking().Pack(candidates.Reverse().ToArray(), viewport, 1f, ScreenIndicatorLayout.Grid);
        Check(reversedResult.Placements.SequenceEqual(packed.Placements),
            "allocation follows projected positions and stable keys rather than input order");

        // Real camera input supplies projected anchors, not canvas offsets. A common pan therefore
        // translates every marker exactly, without rediscovering the local formation.
        var panned = candidates.Select(c => { c.Anchor += new Vector2(21f, -14f); return c; }).ToArray();
        // Every anchor moved by (21, -14); the check below looks each key up in the unpanned
        // result and demands the identical offset, with exact float equality rather than a
        // tolerance.
        var pannedResult = packing.Pack(panned, viewport, 1f, ScreenIndicatorLayout.Grid);
        Check(pannedResult.Placements.All(p => p.Center == packed.Placements.Single(old => old.Key == p.Key).Center + new Vector2(21f, -14f)),
            "a common pan preserves every relative screen offset");

        // One extra marker placed at the panned anchor and prepended, so it joins the existing
        // formation at the front of the input.
        var gap = new[] { new ScreenIndicatorCandidate("process:000-before", anchor + new Vector2(21f, -14f), 1, false, null, null) };
        var reordered = gap.Concat(panned).ToArray();
        // The cached packer, which has just seen the panned set, must agree with a fresh packer
        // given the same input reversed.
        var shifted = packing.Pack(reordered, viewport, 1f, ScreenIndicatorLayout.Grid);
        Check(shifted.Placements.SequenceEqual(new ScreenIndicatorPacking().Pack(reordered.Reverse().ToArray(), viewport, 1f, ScreenIndicatorLayout.Grid).Placements),
            "insertion resolves identically regardless of history or source order");
        // Dropping the first panned marker must give the same layout as a fresh packer, so no slot
        // stays reserved for the removed key.
        var released = packing.Pack(panned.Skip(1).ToArray(), viewport, 1f, ScreenIndicatorLayout.Grid);
        Check(released.Placements.SequenceEqual(new ScreenIndicatorPacking().Pack(panned.Skip(1).ToArray(), viewport, 1f, ScreenIndicatorLayout.Grid).Placements),
            "removing identities releases old slots without history-dependent holes");

        // Mixed badge widths reserve their actual footprint; markers that cannot fit locally are reported.
        var bounded = Enumerable.Range(0, 90).Select(i =>
            new ScreenIndicatorCandidate("group:" + i.ToString("D3"), anchor, i % 3 == 0 ? 2 : i % 3 == 1 ? 120 : 50000)).ToArray();
        // Placed plus crowded must equal the input size exactly, so every identity is accounted
        // for whether or not it fits.
        var bountyResult = new ScreenIndicatorPacking().Pack(bounded, viewport, 1f, ScreenIndicatorLayout.Grid);
        Check(bountyResult.Placements.Length != 0 && bountyResult.Placements.Length + bountyResult.CrowdedKeys.Length == bounded.Length &&
            PlacementsAreClear(bountyResult, bounded, 1f),
            "badges reserve their actual width and report markers that cannot fit locally");

        // Marker footprint spans the unchanged ten-pixel diameter, then the badge is measured from
        // the icon center to its right edge instead of being treated as a second centered footprint.
        Check(ScreenIndicatorPacking.Size(1) == new Vector2(10f, 10f) &&
            ScreenIndicatorPacking.Size(12) == new Vector2(30f, 15f),
            "indicator size includes count text and its background padding");
        // A count of 12 gives a two-digit badge, 30 by 15 per the Size check above.
        var badgeOnly = new ScreenIndicatorCandidate("item", anchor, 12);
        // Worked numbers: with the icon center at the anchor, the box starts 5 left (half the
        // 10-pixel icon) and 7.5 up (half of 15), then runs 30 wide, so it ends 25 pixels right of
        // center.
        var badgeBounds = ScreenIndicatorPacking.Bounds(badgeOnly, anchor, 1f);
        Check(badgeBounds.X == anchor.X - 5f && badgeBounds.Y == anchor.Y - 7.5f &&
            badgeBounds.Width == 30f && badgeBounds.Height == 15f,
            "packed center remains the icon center while padded count text extends right");
        // Three digits measured at 21 by 13 pixels; 35 is 21 plus the same 14 that the 30-pixel
        // two-digit badge adds over two eight-pixel digits (16).
        var measured = new ScreenIndicatorCandidate("measured", anchor, 123, false, null, new Vector2(21f, 13f));
        Check(ScreenIndicatorPacking.Size(123, 1f, null, new Vector2(21f, 13f)) == new Vector2(35f, 15f) &&
            ScreenIndicatorPacking.Bounds(measured, anchor, 1f).Width == 35f,
            "measured seven-pixel digits reserve actual text width instead of the conservative eight-pixel estimate");

        // DPI or resolution changes multiply logical anchors, radii, gaps, and badge width coherently.
        foreach (float scale in new[] { 0.75f, 1.5f, 2f, 4f })
        {
            // Viewport, anchors and scale are multiplied together, so the checks below test the
            // same logical scene at a different pixel density.
            var scaledViewport = viewport * scale;
            var scaled = bounded.Select(c => { c.Anchor *= scale; return c; }).ToArray();
            var scaledResult = new ScreenIndicatorPacking().Pack(scaled, scaledViewport, scale, ScreenIndicatorLayout.Grid);
            Check(scaledResult.Placements.Length + scaledResult.CrowdedKeys.Length == bounded.Length &&
                PlacementsAreClear(scaledResult, scaled, scale) &&
                FootprintsAreInsideViewport(scaledResult, scaled, scaledViewport, scale),
                "diameter, gap, local cap and badge width scale together at " + scale);
        }

        // One packer is used for both calls, so the scale change must not let the cached 1x result
        // leak into the 2x result.
        var viewZero = new ScreenIndicatorPacking();
        var one = viewZero.Pack(candidates, viewport, 1f, ScreenIndicatorLayout.Grid);
        var twice = viewZero.Pack(candidates.Select(c => { c.Anchor *= 2f; return c; }).ToArray(),
            viewport * 2f, 2f, ScreenIndicatorLayout.Grid);
        // Each 2x placement must be its 1x position doubled, within 0.01 pixel.
        Check(twice.Placements.All(p => Vector2.Distance(p.Center, one.Placements.Single(old => old.Key == p.Key).Center * 2f) < 0.01f),
            "deterministic logical placement scales coherently across DPI changes");

        // Real outside/NaN anchors are reported without being clamped together or onto map edges.
        var edge = new[] {
            new ScreenIndicatorCandidate("inside", new Vector2(1f, 1f), 1),
            new ScreenIndicatorCandidate("left", new Vector2(-1f, 50f), 1),
            new ScreenIndicatorCandidate("right", new Vector2(1000f, 50f), 1),
            new ScreenIndicatorCandidate("bottom", new Vector2(50f, 700f), 1),
            new ScreenIndicatorCandidate("invalid", new Vector2(float.NaN, 10f), 1)
        };
        // Anchors at x = 1000 and y = 700 equal the viewport size and count as offscreen, so the
        // upper bound is exclusive; NaN is grouped with the outside anchors.
        var edgeResult = new ScreenIndicatorPacking().Pack(edge, viewport, 1f, ScreenIndicatorLayout.Grid);
        Check(edgeResult.OffscreenKeys.ToHashSet().SetEquals(new[] { "left", "right", "bottom", "invalid" }),
            "outside or invalid anchors are reported without being clamped to map edges");
        // The (1, 1) anchor would put a 10-pixel footprint past the top-left corner, so the
        // containment check shows it was moved to a slot fully inside the map.
        Check(edgeResult.Placements is { Length: 1 } visibleEdge && visibleEdge[0].Key == "inside" &&
            FootprintsAreInsideViewport(edgeResult, edge, viewport, 1f),
            "an actually visible edge anchor may find a nearby complete slot");

        // Very small maps intentionally have fewer usable pixels than the required indicator gap.
        var tinyViewport = new Vector2(4f, 4f);
        // A 4 by 4 map cannot hold a 10-pixel marker even though its anchor is inside, so the key
        // must come back as crowded and not offscreen.
        var tinyResult = new ScreenIndicatorPacking().Pack(
            new List<ScreenIndicatorCandidate> { new("tiny", new Vector2(2f, 2f), 1) }, tinyViewport, 1f, ScreenIndicatorLayout.Grid);
        Check(tinyResult.Placements.Length == 0 &&
            tinyResult.CrowdedKeys.SequenceEqual(new List<string> { "tiny" }) && tinyResult.OffscreenKeys.Length == 0,
            "insufficient canvas space is distinct from an offscreen object");

        // Crowded canvases return the successfully packed subset rather than returning nothing.
        var dense = Enumerable.Range(0, 80).Select(i =>
            new ScreenIndicatorCandidate("dense:" + i.ToString(), new Vector2(30f, 30f), 1)).ToArray();
        // This packer is kept so the priority scenario below repacks the same markers on the same
        // instance.
        var densePacker = new ScreenIndicatorPacking();
        // Eighty markers share one point on a 60 by 60 canvas, so some must fit and some must not.
        var denseResult = densePacker.Pack(dense, new Vector2(60f, 60f), 1f, ScreenIndicatorLayout.Grid);
        Check(denseResult.Placements.Length != 0 && denseResult.CrowdedKeys.Length != 0 &&
            PlacementsAreClear(denseResult, dense, 1f), "crowded canvases keep gaps and explicitly report every unplaced identity");
        // Sorting placed and crowded keys together and comparing with the sorted input shows no
        // key is duplicated, lost or invented.
        Check(denseResult.Placements.Select(p => p.Key).Concat(denseResult.CrowdedKeys).Order().SequenceEqual(
            dense.Select(c => c.Key).Order()), "crowding neither invents nor silently loses marker identities");

        // One selected (or crossed) marker reaches its screen position even on this crowded frame;
        // every smaller unselected marker still keeps the display gap.
        string priorityKey = denseResult.CrowdedKeys.Last();
        var prioritized = dense.Select(c => { c.Priority = c.Key == priorityKey; return c; }).ToArray();
        // Only the Priority flag differs from the previous call, so the cached packer must treat
        // it as a changed input.
        var priorityResult = densePacker.Pack(prioritized, new Vector2(60f, 60f), 1f, ScreenIndicatorLayout.Grid);
        Check(priorityResult.Placements.Any(p => p.Key == priorityKey) &&
            PlacementsAreClear(priorityResult, prioritized, 1f), "an explicitly selected crowded indicator receives a visible slot");

        // A coincident large crew/item set must not create an absurd canvas. The fixed 96-logical-
        // pixel cap moves only markers to deterministic local free slots and reports the excess.
        var bounded642 = Enumerable.Range(0, 642).Select(i =>
            new ScreenIndicatorCandidate("bounded:" + i.ToString("D4"), anchor, 1)).ToArray();
        // 642 coincident markers at the viewport center, far more than fit within the displacement
        // limit.
        var boundedResult = new ScreenIndicatorPacking().Pack(bounded642, viewport, 1f, ScreenIndicatorLayout.Grid);
        Check(boundedResult.Placements.Length != 0 && boundedResult.CrowdedKeys.Length != 0 &&
            boundedResult.Placements.Length + boundedResult.CrowdedKeys.Length == bounded642.Length &&
            PlacementsAreClear(boundedResult, bounded642, 1f),
            "coincident scene-budget markers report local crowding instead of spreading across the canvas");
        // 96.01 is the 96-logical-pixel cap plus a small tolerance, measured from the shared
        // anchor to each placed center.
        Check(boundedResult.Placements.All(p => Vector2.Distance(p.Center, anchor) <= 96.01f),
            "collision search has a fixed radial displacement limit from truthful anchors");
        // A 643rd marker constructed with its flag set to true must be placed even though the set
        // already exceeds what fits.
        var boundedToLimit = bounded642.Append(new ScreenIndicatorCandidate("selected-over-limit", anchor, 1, true)).ToArray();
        var boundedToLimitResult = new ScreenIndicatorPacking().Pack(boundedToLimit, viewport, 1f, ScreenIndicatorLayout.Grid);
        // Total placements stay at or below 642 while the extra key appears among them, and placed
        // plus crowded still covers all 643.
        Check(boundedToLimitResult.Placements.Length <= 642 &&
            boundedToLimitResult.Placements.Any(p => p.Key == "selected-over-limit") &&
            boundedToLimitResult.Placements.Length + boundedToLimitResult.CrowdedKeys.Length == boundedToLimit.Length,
            "oversized inputs respect the presentation bound without silently dropping counts");

        // Two candidates share the key "same"; they are never passed to PlacementsAreClear, whose
        // dictionary would reject duplicate keys.
        var duplicateKeys = new ScreenIndicatorPacking();
        var duplicateResult = duplicateKeys.Pack(new[] {
            new ScreenIndicatorCandidate("same", anchor, 1), new ScreenIndicatorCandidate("same", anchor, 1)
        }, viewport, 1f, ScreenIndicatorLayout.Grid);
        // Only one placement may come out for a repeated key.
        Check(duplicateResult.Placements.Length == 1, "the same stable identity cannot be emitted twice");
        // Same key at different anchors, one pixel apart on each axis; forward and reversed input
        // must pick the same outcome.
        var conflictingDuplicates = new[] {
            new ScreenIndicatorCandidate("same", anchor, 1), new ScreenIndicatorCandidate("same", anchor + Vector2.One, 1)
        };
        Check(new ScreenIndicatorPacking().Pack(conflictingDuplicates, viewport, 1f, ScreenIndicatorLayout.Grid).Placements.SequenceEqual(
            new ScreenIndicatorPacking().Pack(conflictingDuplicates.Reverse().ToArray(), viewport, 1f, ScreenIndicatorLayout.Grid).Placements),
            "conflicting duplicate poses are resolved independently of source order");

        // The solver itself is not a Grid-only path: repeated separation converges for every layout.
        foreach (ScreenIndicatorLayout layout in Enum.GetValues<ScreenIndicatorLayout>())
        {
            // Each layout gets a reusable packer that first sees the coincident sixty, so the next
            // call starts from a crowded history.
            var reusable = new ScreenIndicatorPacking();
            reusable.Pack(candidates, viewport, 1f, layout);
            // Twelve columns 30 pixels apart starting at (300, 240), five rows for sixty markers;
            // 30 pixels leaves room, so every center must equal its anchor exactly.
            var spread = candidates.Select((c, i) => { c.Anchor = new Vector2(300 + i % 12 * 30, 240 + i / 12 * 30); return c; }).ToArray();
            var spreadResult = reusable.Pack(spread, viewport, 1f, layout);
            Check(spreadResult.Placements.Length == spread.Length &&
                spreadResult.Placements.All(p => p.Center == spread.Single(c => c.Key == p.Key).Anchor),
                layout + " returns every marker to its exact anchor once zoom provides room");
            Check(spreadResult.Placements.SequenceEqual(new ScreenIndicatorPacking().Pack(spread.Reverse().ToArray(), viewport, 1f, layout).Placements),
                layout + " has no hidden history dependence after zoom or enumeration changes");
            // Repacking the crowded set and then only its last marker checks that the lone
            // survivor returns exactly to its anchor.
            reusable.Pack(candidates, viewport, 1f, layout);
            var remaining = reusable.Pack(new List<ScreenIndicatorCandidate> { candidates[^1] }, viewport, 1f, layout).Placements.Single();
            Check(remaining.Center == anchor, layout + " automatically releases collision offsets after other markers disappear");
            // Three markers share the anchor and a fourth sits 14 pixels right, which is a
            // 10-pixel diameter plus the default 4-pixel gap.
            var safeReusable = new ScreenIndicatorPacking();
            var safeCandidates = new[] {
                new ScreenIndicatorCandidate("a", anchor, 1), new ScreenIndicatorCandidate("b", anchor, 1),
                new ScreenIndicatorCandidate("c", anchor, 1), new ScreenIndicatorCandidate("isolated", anchor + new Vector2(14f, 0f), 1)
            };
            // The isolated marker must keep its exact anchor while the three coincident ones are
            // moved around it with clearance.
            var isolatedResult = safeReusable.Pack(safeCandidates, viewport, 1f, layout);
            var isolated = isolatedResult.Placements.Single(p => p.Key == "isolated");
            Check(isolated.Center == safeCandidates[^1].Anchor && PlacementsAreClear(isolatedResult, safeCandidates, 1f),
                layout + " reserves isolated exact anchors before placing crowded markers");

            // The requested gap is part of the invariant, while the cap only bounds the displacement.
            foreach (float required in new[] { 0f, 4f, 12f, 32f })
            {
                // The fifth argument is the required gap; PlacementsAreClear is called with the
                // same value so clearance is checked at that gap, while the 96-pixel cap stays
                // fixed.
                var withGap = safeReusable.Pack(bounded.Take(24).ToArray(), viewport, 1f, layout, required);
                Check(withGap.Placements.Length + withGap.CrowdedKeys.Length == 24 &&
                    PlacementsAreClear(withGap, bounded, 1f, required) &&
                    withGap.Placements.All(p => Vector2.Distance(p.Center, anchor) <= 96.01f),
                    layout + " reserves the requested gap without enlarging the local displacement cap at " + required);
            }
            // Same packer and candidates, differing only in gap; if the cache ignored the gap,
            // both maxima would be equal and the check would fail.
            var withoutGap = safeReusable.Pack(candidates, viewport, 1f, layout, 0f);
            var widerGap = safeReusable.Pack(candidates, viewport, 1f, layout, 32f);
            Check(widerGap.Placements.Max(p => Vector2.Distance(p.Center, anchor))
                > withoutGap.Placements.Max(p => Vector2.Distance(p.Center, anchor)),
                layout + " invalidates cached packing when spacing changes");

            // CrowdedKeys is an exact complement of Placements.
            var capped = safeReusable.Pack(boundedToLimit, viewport, 1f, layout);
            // Placed and crowded keys must together cover all 643, with placements still capped at
            // 642.
            Check(capped.Placements.Length + capped.CrowdedKeys.Length == boundedToLimit.Length &&
                capped.Placements.Length <= 642, layout + " keeps all over-cap identities explicitly accounted for");
        }

        // Grid keeps its slots on the original diamond direction so every visible anchor keeps a
        // stable direction cue.
        var diamond = Enumerable.Range(0, 4).SelectMany(row => Enumerable.Range(0, 4)
            .Select(column => new ScreenIndicatorCandidate("diamond:" + row + ":" + column,
                anchor + new Vector2((column - row) * 2f, (column + row - 3) * 1.2f), 1))).ToArray();
        // Sixteen anchors form a tilted 4 by 4 diamond with offsets ((column - row) * 2, (column +
        // row - 3) * 1.2) that average to zero, so the anchor is its centroid and the small
        // spacing forces overlap.
        var diamondResult = new ScreenIndicatorPacking().Pack(diamond, viewport, 1f, ScreenIndicatorLayout.Grid);
        var positions = diamondResult.Placements.ToDictionary(p => p.Key, p => p.Center);
        // The ratio of placed to anchor distance for the first two corners, (0, -3.6) and (2,
        // -2.4) about 2.33 apart, gives the expansion factor applied to the whole formation.
        float expansion = Vector2.Distance(positions[diamond[0].Key], positions[diamond[1].Key]) /
            Vector2.Distance(diamond[0].Anchor, diamond[1].Anchor);
        Check(diamondResult.Placements.Length == diamond.Length &&
            expansion > 1f && PlacementsAreClear(diamondResult, diamond, 1f), "Grid expands an overlapping projected diamond enough to provide clearance");
        // Every placed center must equal the anchor plus its original offset times that single
        // factor, so the shape is scaled uniformly about its centroid.
        Check(diamond.All(c => Vector2.Distance(positions[c.Key], anchor + (c.Anchor - anchor) * expansion) < 0.01f),
            "Grid preserves the original diamond vectors and ordering with one uniform expansion");
        Check(diamondResult.Placements.SequenceEqual(new ScreenIndicatorPacking().Pack(
            diamond.Reverse().ToArray(), viewport, 1f, ScreenIndicatorLayout.Grid).Placements),
            "Grid formation expansion is source-order independent");

        // Production HUDs combine short slab glyphs and tall sphere glyphs. Exact diameter-sized
        // finite slots would compress their projected heights, so Grid keeps both the original
        // anchor direction and one regular, uniform expansion centered at the anchor.
        var mixedDiamond = diamond.Select((c, i) => { c.Size = i % 2 == 0 ? new Vector2(10f, 7f) : new Vector2(10f, 10f); return c; }).ToArray();
        // Placement must still be one uniform expansion of the original offsets, now with mixed
        // heights.
        var mixedResult = new ScreenIndicatorPacking().Pack(mixedDiamond, viewport, 1f, ScreenIndicatorLayout.Grid);
        var mixedPositions = mixedResult.Placements.ToDictionary(p => p.Key, p => p.Center);
        float mixedExpansion = Vector2.Distance(mixedPositions[diamond[0].Key], mixedPositions[diamond[1].Key]) /
            Vector2.Distance(diamond[0].Anchor, diamond[1].Anchor);
        Check(mixedResult.Placements.Length == mixedDiamond.Length &&
            PlacementsAreClear(mixedResult, mixedDiamond, 1f) &&
            mixedDiamond.All(c => Vector2.Distance(mixedPositions[c.Key], anchor + (c.Anchor - anchor) * mixedExpansion) < 0.01f),
            "Grid preserves a regular alternating slab/sphere formation despite their different projected heights");

        // Every optional world glyph is measured by the same entry that is allocated and drawn.
        var glyphed = new[] {
            new ScreenIndicatorCandidate("wide", anchor, 12, false, new Vector2(20f, 6f)),
            new ScreenIndicatorCandidate("tall", anchor, 1, false, new Vector2(6f, 20f))
        };
        // One wide glyph with a two-digit badge and one tall glyph without, both at the anchor.
        var glyphResult = new ScreenIndicatorPacking().Pack(glyphed, viewport, 1f, ScreenIndicatorLayout.Grid);
        // 40 is the 20-pixel glyph width plus the same 20 that a two-digit badge adds over the
        // 10-pixel icon in Size(12); the height stays 15.
        Check(ScreenIndicatorPacking.Size(12, 1f, new Vector2(20f, 6f)) == new Vector2(40f, 15f) &&
            PlacementsAreClear(glyphResult, glyphed, 1f), "optional glyph footprints include badge padding without overlap");

        // Density review: a near-coincident outlier must not inflate a compact connected component.
        // Neighbors receive a small bounded contraction, each exact separation is validated, and
        // previously valid state is used as continuity evidence.
        var reviewAnchor = new Vector2(1000f, 500f);
        var reviewViewport = new Vector2(2000f, 1000f);
        // a and b are 0.2 pixel apart and c is 9 pixels away, so only the a/b pair truly
        // coincides.
        var irregular = new[] {
            new ScreenIndicatorCandidate("a", reviewAnchor, 1),
            new ScreenIndicatorCandidate("b", reviewAnchor + new Vector2(0.2f, 0), 1),
            new ScreenIndicatorCandidate("c", reviewAnchor + new Vector2(9f, 0), 1)
        };
        // Every scenario in this loop uses gap zero and one reusable packer per layout, so later
        // cases also see earlier history.
        foreach (ScreenIndicatorLayout layout in Enum.GetValues<ScreenIndicatorLayout>())
        {
            var reusable = new ScreenIndicatorPacking();
            // Each marker must stay within 15 pixels of its own anchor, so resolving a and b may
            // not push the whole group outward.
            var result = reusable.Pack(irregular, reviewViewport, 1f, layout, 0f);
            Check(result.Placements.Length == 3 && PlacementsAreClear(result, irregular, 1f, 0f) &&
                result.Placements.All(p => Vector2.Distance(p.Center, irregular.Single(c => c.Key == p.Key).Anchor) <= 15f),
                layout + " resolves a near-coincident outlier locally without inflating the entire component");

            // Five single-count markers and one with a ten-digit badge share an anchor; only item5
            // is excluded from the 15-pixel limit.
            var uniform = Enumerable.Range(0, 6).Select(i => new ScreenIndicatorCandidate(
                "item" + i, reviewAnchor, i == 5 ? 1_000_000_000 : 1)).ToArray();
            var uniformResult = reusable.Pack(uniform, reviewViewport, 1f, layout, 0f);
            Check(uniformResult.Placements.Length == uniform.Length && PlacementsAreClear(uniformResult, uniform, 1f, 0f) &&
                uniformResult.Placements.Where(p => p.Key != "item5")
                    .All(p => Vector2.Distance(p.Center, reviewAnchor) <= 15f),
                layout + " does not give every small marker the largest badge's spacing at gap zero");

            // Two 30 by 15 badges at one point with zero gap: a center distance of exactly 15 is
            // only possible with zero horizontal offset and a 15-pixel vertical one, so the boxes
            // stack with edges touching.
            var exactPair = new[] {
                new ScreenIndicatorCandidate("one", reviewAnchor, 12), new ScreenIndicatorCandidate("two", reviewAnchor, 12)
            };
            var exactResult = reusable.Pack(exactPair, reviewViewport, 1f, layout, 0f);
            Check(exactResult.Placements.Length == 2 && PlacementsAreClear(exactResult, exactPair, 1f, 0f) &&
                Math.Abs(Vector2.Distance(exactResult.Placements[0].Center, exactResult.Placements[1].Center) - 15f) < 0.01f,
                layout + " touches padded badge edges at gap zero without rounding height to a larger cell");

            // Glyphs 2.8 pixels tall must likewise stack at exactly 2.8 apart, so the packer uses
            // the glyph footprint and not a larger default cell.
            var glyphPair = new[] {
                new ScreenIndicatorCandidate("one", reviewAnchor, 1, false, new Vector2(10f, 2.8f)),
                new ScreenIndicatorCandidate("two", reviewAnchor, 1, false, new Vector2(10f, 2.8f))
            };
            var glyphExact = reusable.Pack(glyphPair, reviewViewport, 1f, layout, 0f);
            Check(glyphExact.Placements.Length == 2 &&
                Math.Abs(Vector2.Distance(glyphExact.Placements[0].Center, glyphExact.Placements[1].Center) - 2.8f) < 0.01f,
                layout + " uses actual narrow projected glyph footprints at gap zero");

            // Positions from the earlier irregular run seed the continuity check for the first
            // phase.
            var previous = result.Placements.ToDictionary(p => p.Key, p => p.Center);
            // b moves to 0.02, 0.002, 0 and then 0.2 pixels from a, passing through exact
            // coincidence and back.
            float[] separations = [0.02f, 0.002f, 0f, 0.2f];
            for (int phase = 0; phase < separations.Length; phase++)
            {
                float separation = separations[phase];
                // The with expression rebuilds only b with a new anchor; a and c keep their
                // positions.
                var rotated = irregular.Select(c => c.Key == "b"
                    ? c with { Anchor = reviewAnchor + new Vector2(separation, 0f) } : c).ToArray();
                var rotatedResult = reusable.Pack(rotated, reviewViewport, 1f, layout, 0f);
                // Each phase may move any marker at most 20 pixels from the previous phase and
                // must equal a fresh reversed-input pack, so continuity cannot come from hidden
                // history.
                Check(rotatedResult.Placements.Length == 3 && rotatedResult.Placements.All(p => Vector2.Distance(p.Center, previous[p.Key]) <= 20f) &&
                    rotatedResult.Placements.SequenceEqual(new ScreenIndicatorPacking().Pack(rotated.Reverse().ToArray(), reviewViewport, 1f, layout, 0f).Placements),
                    layout + " stays local and history independent across coincidence phase " + separation);
                // The next phase is compared against this phase's output, not the original.
                previous = rotatedResult.Placements.ToDictionary(p => p.Key, p => p.Center);
            }

            // The 96-logical-pixel cap is independent of DPI; spacing is an additional clear gap.
            foreach (float scale in new[] { 1f, 2f })
            {
                foreach (float required in new[] { 0f, 32f })
                {
                    // Anchors scale with DPI while the expected radius is 96 times scale, so the
                    // cap is fixed in logical pixels whatever the gap.
                    var scaledCands = bounded642.Select(c => c with { Anchor = c.Anchor * scale }).ToArray();
                    var scaledResult = reusable.Pack(scaledCands, viewport * scale, scale, layout, required);
                    // The 642 coincident markers must still leave some crowded at every scale and
                    // gap pairing.
                    Check(scaledResult.Placements.Length + scaledResult.CrowdedKeys.Length == bounded642.Length &&
                        scaledResult.CrowdedKeys.Length != 0 && scaledResult.Placements.All(p =>
                        Vector2.Distance(p.Center, anchor * scale) <= 96f * scale + 0.01f),
                        layout + " keeps its96-logical-pixel radial cap independent of DPI and gap " + scale + "/" + required);
                }
            }
        }

        // Clearing the shared packer's cache before a single-marker pack, which must land exactly
        // on its anchor.
        packing.Clear();
        Check(packing.Pack([candidates[0]], viewport, 1.0f, ScreenIndicatorLayout.Grid).Placements.Single().Center == anchor,
            "clearing the unchanged-input cache preserves exact anchor placement");
        // Reached only if no check threw, so the printed count is the full number of assertions.
        Console.WriteLine("Screen indicator packing checks: " + checks + " passed.");

        // Local function capturing the checks counter; failing checks carry their description in
        // the exception message.
        void Check(bool condition, string detail)
        {
            if (!condition) throw new InvalidOperationException("Screen indicator packing: " + detail);
            ++checks;
        }
    }

    /// <summary>
    /// Rebuilds each placement's full marker-and-badge box from the first source candidate with its
    /// key and requires it to lie within [0, viewport] on both axes, edges inclusive; a placement
    /// whose key is missing from the source makes First throw.
    /// </summary>
    internal static bool FootprintsAreInsideViewport(ScreenPackingResult result,
        ScreenIndicatorCandidate[] source, Vector2 viewport, float scale) => result.Placements.All(p =>
    {
        var bounds = ScreenIndicatorPacking.Bounds(source.First(c => c.Key == p.Key), p.Center, scale);
        return bounds.X >= 0f && bounds.Y >= 0f &&
            bounds.X + bounds.Width <= viewport.X && bounds.Y + bounds.Height <= viewport.Y;
    });

    /// <summary>
    /// Tests every pair of placement boxes for overlap after widening by the required gap,
    /// returning false at the first pair closer than the gap; cost grows with the square of the
    /// placement count.
    /// </summary>
    internal static bool PlacementsAreClear(ScreenPackingResult result, ScreenIndicatorCandidate[] source, float scale, float spacing = 4f)
    {
        // Ordinal dictionary built from the source, so the source must not contain duplicate keys,
        // and a placement whose key is absent makes the lookup throw.
        var candidates = source.ToDictionary(c => c.Key, c => c, StringComparer.Ordinal);
        var bounds = result.Placements.Select(p => ScreenIndicatorPacking.Bounds(candidates[p.Key], p.Center, scale)).ToArray();
        // The gap is given in logical pixels and converted to device pixels here, so 4 at scale 2
        // needs 8.
        float required = spacing * scale;
        for (int i = 0; i < bounds.Length; i++)
        for (int j = i + 1; j < bounds.Length; j++)
        {
            var a = bounds[i]; var b = bounds[j];
            // Worked numbers: two 10-pixel boxes at x = 0 and x = 14 with a gap of 4 give 0 + 10 +
            // 4 - 0.01 = 13.99, not above 14, so they pass; at x = 13 they fail if their rows also
            // overlap. The 0.01 slack lets boxes sit exactly at the gap despite float rounding.
            if (a.X + a.Width + required - 0.01f > b.X && a.X < b.X + b.Width + required - 0.01f &&
                a.Y + a.Height + required - 0.01f > b.Y && a.Y < b.Y + b.Height + required - 0.01f) return false;
        }
        return true;
    }
}
