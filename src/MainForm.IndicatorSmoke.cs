/*
 * Runs a self-test of the screen-space indicator presenter against the native renderer, then
 * writes the results and closes the form. Each scenario builds a synthetic scene from an empty
 * fixture and, where needed, passes it through a ScreenSpaceIndicatorPresenter. It renders a frame
 * through Capture and compares the pixels with a reference capture that leaves the markers out.
 * The presenter's geometry and picking are checked as well. Every check throws on failure, so the
 * run stops at the first failed expectation. The finally block always writes the checks and
 * captures recorded up to that point to a JSON file.
 */
using System.Numerics;
using System.Text.Json;

namespace BrariVo;

public sealed partial class MainForm
{
    async Task IndicatorArchitectureSmoke()
    {
        var checks = new List<string>();
        var captures = new List<object>();
        var elapsed = System.Diagnostics.Stopwatch.StartNew();
        string? error = null;
        int frames = 0;
        // This path matches the file Capture writes for the packing run with the Grid layout, gap
        // 4 and UI scale 2, because Capture adds the "indicator-" prefix to the label
        // "packed-Grid-gap4-2x". The final check only confirms that the file exists.
        string output = Path.Combine(runtime, "indicator-packed-Grid-gap4-2x.png");
        // A failed condition throws at once, so the checks list only ever holds descriptions that
        // passed, in order, up to the first failure.
        void check(bool passed, string description)
        {
            if (!passed) throw new InvalidOperationException(description);
            checks.Add(description);
        }
        // One explicit frame with only the map drawn, captured to indicator-<label>.png and read back.
        async Task<Bitmap> Capture(string label)
        {
            // Each capture first honours form shutdown, so a cancelled lifetime ends the run
            // through the catch block rather than rendering again.
            lifetime.Token.ThrowIfCancellationRequested();
            if (renderer == null) throw new InvalidOperationException("Renderer was lost during native indicator verification.");
            string path = Path.Combine(runtime, "indicator-" + label + ".png");
            // The screenshot path is set before the explicit Render call, and the file is opened
            // only after the render and a one-millisecond yield. Callers dispose the returned
            // Bitmap with using.
            renderer.SaveScreenshot(path);
            renderer.Render(camera, Elapsed, 1f / 30f, 1f, 1f, () => { }, false,
                () => new CanvasRect(0f, 0f, ClientSize.Width, ClientSize.Height), false);
            frames++;
            await Task.Delay(1, lifetime.Token);
            return new Bitmap(path);
        }
        // The fixture pieces and pixel measures the indicator checks share.
        SceneItem Rect(string key, bool network, Vector3 center) => ItemFrom(key, network, center);
        GpuInstance Geometry(SceneItem item) => GpuInstanceFrom(item);
        SceneItem Box(string key, Vector3 center, Vector3 half) => DirectoryItem(key, center, half);
        (int horizontal, int vertical) Measure(Bitmap actual, Bitmap baseline, Vector2 center, int radius) =>
            ChangedExtent(actual, baseline, center, radius);
        double PixelDelta(Bitmap actual, Bitmap baseline, Vector2 point) => PixelDifference(actual, baseline, point);
        SceneSnapshot FormationScene() => FormationFixture();
        SceneSnapshot CoincidentCluster() => IndicatorFixture();
        float GridExtent(Vector2[] centers) => CenterSpread(centers);
        // Normal rendering is suspended and the timer is stopped, so the frames counter counts
        // only the explicit renders issued by Capture.
        renderingSuspended = true;
        timer.Stop();
        try
        {
            if (renderer == null) throw new InvalidOperationException("Native renderer was not initialized.");
            camera.Azimuth = .55f;
            camera.Elevation = .55f;
            camera.Target = Vector3.Zero;
            Vector2 viewport = new(ClientSize.Width, ClientSize.Height);
            // An empty scene that every scenario copies with a `with` expression, swapping in only
            // the items, instances and lines it needs.
            var fixture = new SceneSnapshot(0, [], [], [], "indicator-fixture", "indicator-fixture",
                0, 0, null, null, null, null, null, null, 1f, .08f, null, null);
            camera.Scale = 40;
            renderer.SetScene(fixture);
            // The empty-scene frame at zoom 40 is the reference image that the single-marker
            // measurements are compared against.
            using var baseline = await Capture("baseline");
            // The loops fill eight entries, one for each combination of zoom 40 or 400, UI scale 1
            // or 2 and process or network. The cross-checks after the loops read these entries
            // back.
            Dictionary<(float zoom, float uiScale, bool network), int> diameters = [];
            float[] scales = [40, 400];
            foreach (float scale in scales)
                    foreach (float uiScale in (float[])[1, 2])
                        foreach (bool network in (bool[])[false, true])
                        {
                            camera.Scale = scale;
                            renderer.SetUiScale(uiScale);
                            string endpoint = network ? "endpoint:single" : "process:single";
                            var item = Rect(endpoint, network, Vector3.Zero);
                            var scene = fixture with { Revision = 1, Items = [item], Instances = [Geometry(item)] };
                            var presenter = new ScreenSpaceIndicatorPresenter();
                            // A fresh presenter for each combination, so no packing state carries
                            // over between the eight runs.
                            presenter.Update(scene, camera, viewport, uiScale, true);
                            this.scene = presenter.Display;
                            var displayed = this.scene.Items.Single();
                            renderer.SetScene(this.scene);
                            string label = $"{(network ? "network" : "process")}-zoom{scale}-scale{uiScale}";
                            using var shot = await Capture(label);
                            // The presenter must report a diameter of 10 px per UI step: 10 at
                            // scale 1 and 20 at scale 2.
                            check(!displayed.IndicatorHidden && displayed.IndicatorCenter != null &&
                                Math.Abs(displayed.IndicatorSize - 10f * uiScale) < .001f,
                                $"{label} retains the expected on-screen indicator diameter");
                            // The search radius is the expected diameter plus 8 px, which is 18 px
                            // at scale 1 and 28 px at scale 2.
                            var reading = Measure(shot, baseline, displayed.IndicatorCenter!.Value,
                                (int)(10f * uiScale + 8));
                            diameters[(scale, uiScale, network)] = Math.Max(reading.horizontal, reading.vertical);
                            captures.Add(new { mode = network ? "network" : "process", zoom = scale,
                                uiScale, expected = 10f * uiScale, horizontal = reading.horizontal, vertical = reading.vertical });
                            // The longer measured extent must be within 2 px of the expected
                            // diameter. A network marker must also be round, with width and height
                            // no more than 2 px apart.
                            check(Math.Abs(Math.Max(reading.horizontal, reading.vertical) - 10f * uiScale) <= 2f &&
                                (!network || Math.Abs(reading.horizontal - reading.vertical) <= 2),
                                $"{label} retains its target footprint with the native 3D shape");
                            if (!network)
                            {
                                // The displayed bounds must be a uniform rescale of the world
                                // bounds. Both the Y/X and Z/X ratios must match the source within
                                // 0.0001.
                                Vector3 projected = displayed.Maximum - displayed.Minimum;
                                Vector3 source = item.Maximum - item.Minimum;
                                check(Math.Abs(projected.Y / projected.X - source.Y / source.X) < .0001f &&
                                    Math.Abs(projected.Z / projected.X - source.Z / source.X) < .0001f,
                                    $"{label} preserves process slab thickness and proportions");
                                // At scale 2 the slab is large enough for its oblique view to
                                // show. Its height must be at least 2 px less than its width.
                                if (uiScale == 2)
                                    check(reading.vertical <= reading.horizontal - 2,
                                        $"{label} exposes an oblique slab silhouette instead of a flat square");
                            }
                            // Picking at the displayed centre must return this item, so hit
                            // testing uses the same position the marker is drawn at.
                            check(SceneBuilder.Pick(this.scene, camera, displayed.IndicatorCenter!.Value, viewport)?.Key == displayed.Key,
                                $"{label} is picked at its canvas-local displayed center");
                        }
            // For each zoom and UI scale, the process slab and the network sphere must have pixel
            // footprints within 2 px of each other.
            foreach (float scale in scales)
                foreach (float uiScale in (float[])[1, 2])
                    check(Math.Abs(diameters[(scale, uiScale, false)] - diameters[(scale, uiScale, true)]) <= 2,
                        $"process slab and network sphere longest pixel footprints agree at zoom {scale} and UI scale {uiScale}");
            // For each UI scale and mode, the footprints at zoom 40 and zoom 400 must be within 2
            // px of each other. The marker size therefore does not follow the tenfold zoom.
            foreach (float uiScale in (float[])[1, 2])
                foreach (bool network in (bool[])[false, true])
                    check(Math.Abs(diameters[(40, uiScale, network)] - diameters[(400, uiScale, network)]) <= 2,
                        $"{(network ? "network" : "process")} native diameter stays fixed across tenfold zoom at UI scale {uiScale}");

            camera.Scale = 40;
            renderer.SetUiScale(2);
            var obliqueRect = Rect("process:shape", false, Vector3.Zero);
            var obliqueScene = fixture with { Items = [obliqueRect], Instances = [Geometry(obliqueRect)] };
            var obliquePresenter = new ScreenSpaceIndicatorPresenter();
            // The same presenter is updated again after the elevation change, so the second
            // capture uses a freshly projected display of the same slab.
            obliquePresenter.Update(obliqueScene, camera, viewport, 2, true);
            scene = obliquePresenter.Display;
            renderer.SetScene(scene);
            using var obliqueChromatic = await Capture("process-oblique-3d");
            var obliqueDimensions = Measure(obliqueChromatic, baseline,
                scene.Items[0].IndicatorCenter!.Value, 28);
            // Elevation pi/2 gives a top-down view. The slab's measured height must then grow by
            // at least 2 px over the oblique view.
            camera.Elevation = MathF.PI / 2;
            obliquePresenter.Update(obliqueScene, camera, viewport, 2, true);
            scene = obliquePresenter.Display;
            renderer.SetScene(scene);
            using var orthogonalChromatic = await Capture("process-top-3d");
            var rotatedDimensions = Measure(orthogonalChromatic, baseline,
                scene.Items[0].IndicatorCenter!.Value, 28);
            check(rotatedDimensions.vertical >= obliqueDimensions.vertical + 2,
                "orbiting reveals the process slab's real orientation and thickness");
            // Restores the default camera that the occlusion scenario depends on.
            camera.Azimuth = .55f;
            camera.Elevation = .55f;
            camera.Scale = 40;

            // The occluder is a box with half extents of 2, offset 3 units from the origin along
            // the camera's forward axis, and the marker sits at the origin.
            var occluderCenter = camera.Basis().Forward * 3;
            foreach (bool network in (bool[])[false, true])
            {
                string sourceKey = network ? "endpoint:occluded" : "process:occluded";
                var source = Rect(sourceKey, network, Vector3.Zero);
                var occluder = Box("occluder", occluderCenter, new Vector3(2));
                var scene2 = fixture with { Items = [occluder, source], Instances = [Geometry(occluder), Geometry(source)] };
                // The reference frame holds only the occluder, so any change found near the marker
                // centre comes from the marker itself.
                renderer.SetScene(scene2 with { Items = [occluder], Instances = [Geometry(occluder)] });
                using var cube = await Capture(network ? "network-occluder-baseline" : "process-occluder-baseline");
                var overlay = new ScreenSpaceIndicatorPresenter();
                overlay.Update(scene2, camera, viewport, 2, true);
                scene = overlay.Display;
                renderer.SetScene(scene);
                using var occludedScene = await Capture(network ? "network-occluded" : "process-occluded");
                // Index 1 is the source marker because the scene lists the occluder first and the
                // source second.
                var center = scene.Items[1].IndicatorCenter!.Value;
                // A horizontal extent above zero means some pixels within 25 px of the marker
                // centre differ from the occluder-only frame.
                check(Measure(occludedScene, cube, center, 25).horizontal > 0,
                    $"{(network ? "network sphere" : "process slab")} remains visible above a nearer map surface");
                check(SceneBuilder.Pick(scene, camera, center, viewport)?.Key == source.Key,
                    $"over-map {source.Key} is picked in the same layer it is drawn");
            }

            camera.Azimuth = 0;
            // The camera looks straight down at elevation pi/2. The sphere's screen radius
            // therefore follows from the displayed X extent alone.
            camera.Elevation = MathF.PI / 2;
            camera.Scale = 40;
            var endpointRect = Rect("endpoint:depth-sphere", true, Vector3.Zero);
            var depthPresenter = new ScreenSpaceIndicatorPresenter();
            depthPresenter.Update(fixture with { Items = [endpointRect], Instances = [Geometry(endpointRect)] },
                camera, viewport, 2, true);
            var depthDisplay = depthPresenter.Display;
            float proxyRadius = (depthDisplay.Items[0].Maximum.X - depthDisplay.Items[0].Minimum.X) * .5f;
            var depthCenter = depthDisplay.Items[0].IndicatorCenter!.Value;
            // The plane is very thin, with a half thickness of 0.001 of the proxy radius, and sits
            // at half the proxy radius along Y. It is marked as a process with a 40 px indicator
            // placed at the sphere's centre.
            var plane = Box("slice-plane", Vector3.UnitY * proxyRadius * .5f,
                new Vector3(proxyRadius * 2, proxyRadius * .001f, proxyRadius * 2)) with
            {
                IsDirectory = false,
                IsProcess = true,
                IndicatorCenter = depthCenter,
                IndicatorSize = 40
            };
            var planeInstance = Geometry(plane);
            // Sets Signal.Y on the plane's GPU instance only; the plane's SceneItem is left
            // unchanged.
            planeInstance.Signal.Y = 1;
            renderer.SetScene(fixture with
            {
                Items = [plane],
                Instances = [planeInstance]
            });
            using var planeOnly = await Capture("sphere-plane-baseline");
            scene = fixture with { Items = [plane, depthDisplay.Items[0]],
                Instances = [planeInstance, depthDisplay.Instances[0]] };
            renderer.SetScene(scene);
            using var proxyWithPlane = await Capture("sphere-depth-slice");
            // At scale 2 the sphere's diameter is 20 px, so its screen radius is 10 px, and this
            // point is 9 px out from the centre. There the sphere surface rises about sqrt(1 -
            // 0.81) ≈ 0.44 of the radius, below the plane at 0.5. At the centre it rises the full
            // radius, above the plane.
            var rimCenter = depthCenter + new Vector2(9, 0);
            // Pixels must change by more than 8 at the centre, where the sphere is in front, and
            // by less than 3 at the rim, where the plane hides it.
            check(PixelDelta(proxyWithPlane, planeOnly, depthCenter) > 8,
                "sphere front surface remains visible in front of a slicing plane");
            check(PixelDelta(proxyWithPlane, planeOnly, rimCenter) < 3,
                "sphere rim lies behind the same slicing plane");
            // Picking must agree with the rendered depth: the sphere is hit at its centre and the
            // plane at the 9 px rim point.
            check(SceneBuilder.Pick(scene, camera, depthCenter, viewport)?.Key == endpointRect.Key &&
                SceneBuilder.Pick(scene, camera, rimCenter, viewport)?.Key == plane.Key,
                "sphere picking follows the same curved depth surface as the GPU");

            // Formation readability uses projected 2D indicators, not just
            // unprojected bounds.
            camera.Azimuth = .65f;
            camera.Elevation = .55f;
            var formation = FormationScene();
            var formationPresenter = new ScreenSpaceIndicatorPresenter();
            // Zoom 400 comes first and zoom 40 second, and both passes reuse one presenter.
            foreach (float formationScale in (float[])[400, 40])
            {
                camera.Scale = formationScale;
                renderer.SetUiScale(1);
                // The reference frame keeps only the first formation item and drops all lines, so
                // the markers and stems are the only differences in the compared frame.
                renderer.SetScene(formation with { Items = [formation.Items[0]], Instances = [formation.Instances[0]], Lines = [], LineBindings = [] });
                using var formationFloor = await Capture($"formation-baseline-zoom{formationScale}");
                formationPresenter.Update(formation, camera, viewport, 1, true);
                scene = formationPresenter.Display;
                renderer.SetScene(scene);
                using var formationImage = await Capture($"formation-grid-zoom{formationScale}");
                SceneItem[] sources = formation.Items.Skip(1).ToArray();
                SceneItem[] shown = scene.Items.Skip(1).ToArray();
                // The fixture items already carry source indicator centres, and the presenter's
                // output is compared against these anchors.
                var anchors = sources.Select(i => i.IndicatorCenter!.Value).ToArray();
                // A missing centre becomes NaN, so it can never match an anchor or a distance
                // bound.
                var points = shown.Select(i => i.IndicatorCenter ?? new Vector2(float.NaN)).ToArray();
                check(shown.Length == 16 && shown.All(i => !i.IndicatorHidden && i.IndicatorCenter != null) &&
                    formationPresenter.CrowdedCount == 0,
                    $"oblique 4x4 projected formation retains all markers at zoom {formationScale}");
                Vector2 sourceExtent = anchors[^1] - anchors[0];
                Vector2 shownExtent = points[^1] - points[0];
                // The projection of the displayed first-to-last span onto the source span, divided
                // by the source span's squared length, gives a single scale factor. For example, a
                // source span of (30, 0) shown as (45, 0) gives 1.5.
                float expansion = Vector2.Dot(shownExtent, sourceExtent) / sourceExtent.LengthSquared();
                // Every marker must lie within 2 px of its anchor after the whole formation is
                // scaled about the first anchor by that factor.
                check(Enumerable.Range(0, points.Length).All(i =>
                    Vector2.Distance(points[i], anchors[0] + (anchors[i] - anchors[0]) * expansion) < 2),
                    $"grid packing preserves the projected world formation by uniform expansion at zoom {formationScale}");
                // When zoomed out, the formation must spread by more than 10%. At zoom 40 the
                // factor must be 1, with every marker back on its anchor within 0.001.
                if (formationScale == 400)
                    check(expansion > 1.1f, "zoomed-out projected formation expands enough to separate its indicators");
                else
                    check(Math.Abs(expansion - 1) < .001f && Enumerable.Range(0, points.Length).All(i =>
                        Vector2.Distance(points[i], anchors[i]) < .001f),
                        "zooming into the formation returns each indicator to its exact source center");
                var shownByKey = shown.ToDictionary(i => i.Key, StringComparer.Ordinal);
                // Stems are matched to their marker by displayed center, and the base of each stem
                // is compared with that marker's world center.
                check(scene.LineBindings.Length == 8 && scene.LineBindings.All(b =>
                    shownByKey.TryGetValue(b.AKey, out var marker) &&
                    Array.IndexOf(points, marker.IndicatorCenter ?? new Vector2(float.NaN)) is var index && index >= 0 &&
                    Vector3.Distance(scene.Lines[b.Index].A, ItemCenter(marker)) < .001f),
                    $"projected formation stems retain exact world bases at zoom {formationScale}");
                check(shown.All(i => SceneBuilder.Pick(scene, camera, i.IndicatorCenter!.Value, viewport)?.Key == i.Key),
                    $"each projected-formation marker is picked at its displayed center at zoom {formationScale}");
                // Every marker must change at least one pixel within 25 px of its centre compared
                // with the floor-only frame.
                check(shown.All(i => Measure(formationImage, formationFloor, i.IndicatorCenter!.Value, 25).horizontal > 0),
                    $"native pixels show all projected-formation markers at zoom {formationScale}");
                captures.Add(new { mode = "projected-formation", zoom = formationScale,
                    expansion, indicators = shown.Length, stems = scene.LineBindings.Length });
            }

            var cluster = CoincidentCluster();
            camera.Scale = 400;
            // Twelve runs: UI scale 1 or 2, Grid or Free layout, and gaps of 0, 4 and 12 px, all
            // at zoom 400.
            foreach (float scale in (float[])[1, 2])
                foreach (var layout in (ScreenIndicatorLayout[])[ScreenIndicatorLayout.Grid, ScreenIndicatorLayout.Free])
                    foreach (float gap in (float[])[0, 4, 12])
                    {
                        renderer.SetUiScale(scale);
                        // The reference frame keeps only the cluster's first item and no lines.
                        renderer.SetScene(cluster with { Items = [cluster.Items[0]], Instances = [cluster.Instances[0]], Lines = [], LineBindings = [] });
                        using var floor = await Capture($"packed-baseline-{layout}-gap{gap}-{scale}x");
                        var packer = new ScreenSpaceIndicatorPresenter();
                        // The trailing true keeps numeric badge space reserved, matching the first
                        // Update in the badge scenario below.
                        packer.Update(cluster, camera, viewport, scale, true, null, layout, gap, true);
                        scene = packer.Display;
                        renderer.SetScene(scene);
                        using var packed = await Capture($"packed-{layout}-gap{gap}-{scale}x");
                        // Only process and network items count as markers. The folder and other
                        // items are left out.
                        var shown = scene.Items.Where(i => i.IsProcess || i.IsNetwork).ToArray();
                        // All 24 markers must stay visible, and the presenter must report none as
                        // crowded.
                        check(shown.Length == 24 && shown.All(i => !i.IndicatorHidden && i.IndicatorCenter != null) &&
                            packer.CrowdedCount == 0,
                            $"all 24 coincident markers remain visible at UI scale {scale}");
                        // Every pair of distinct markers must be farther apart than the scaled
                        // gap. For example, gap 12 at scale 2 needs more than 23.99 px, and gap 0
                        // only needs distinct centres.
                        check(shown.All(i => shown.All(j => ReferenceEquals(i, j) ||
                            Vector2.Distance(i.IndicatorCenter!.Value, j.IndicatorCenter!.Value) > Math.Max(gap * scale - .01f, 0))),
                            $"{layout} packed glyphs preserve gap {gap}px without overlap at UI scale {scale}");
                        // Each marker must stay within MaximumRadialDisplacement times the UI
                        // scale of its grouping centre.
                        check(shown.All(i => i.GroupingCenter.HasValue &&
                            Vector2.Distance(i.IndicatorCenter!.Value, i.GroupingCenter.Value) <=
                                ScreenSpaceIndicatorPresenter.MaximumRadialDisplacement * scale + .01f),
                            $"{layout} coincident cluster stays within the local displacement budget at gap {gap} and UI scale {scale}");
                        if (gap == 0)
                        {
                            // With zero gap no marker may move 2.1 px per UI step or more from its
                            // grouping centre, which is under 4.2 px at scale 2.
                            float[] projectedRadii = shown.Select(i => Vector2.Distance(i.IndicatorCenter!.Value, i.GroupingCenter!.Value)).ToArray();
                            check(projectedRadii.Max() < 2.1f * scale,
                                $"{layout} zero gap leaves no artificial square-sized padding around slab surfaces at UI scale {scale}");
                        }
                        check(shown.All(i => SceneBuilder.Pick(scene, camera, i.IndicatorCenter!.Value, viewport)?.Key == i.Key),
                            $"each packed marker is independently picked at UI scale {scale}");
                        check(shown.All(i => Measure(packed, floor, i.IndicatorCenter!.Value, 20).horizontal > 0),
                            $"native pixels contain every packed marker at UI scale {scale}");
                        var items = scene.Items.ToDictionary(i => i.Key, StringComparer.Ordinal);
                        // The first 12 bindings end at the folder item; the stem must start at the
                        // displayed marker while its folder end stays where the cluster left it.
                        var folderBindings = scene.LineBindings.Where(b => b.BKey == "folder").ToArray();
                        check(folderBindings.Length == 12 && folderBindings.All(b =>
                            scene.Lines[b.Index].B == cluster.Lines[b.Index].B &&
                                Vector3.Distance(scene.Lines[b.Index].A, ItemCenter(items[b.AKey])) < .001f),
                            $"packing preserves real folder anchors while stems connect to displayed process markers at UI scale {scale}");
                        // Every other stem must have both ends on the displayed centres of the
                        // items it binds.
                        check(scene.LineBindings.Where(b => b.BKey != "folder").All(b =>
                            Vector3.Distance(scene.Lines[b.Index].A, ItemCenter(items[b.AKey])) < .001f &&
                                Vector3.Distance(scene.Lines[b.Index].B, ItemCenter(items[b.BKey])) < .001f),
                            $"packed process and network ends remain connected at UI scale {scale}");
                        // The first instance's bounds and the first item must compare equal to the
                        // cluster's originals.
                        check(scene.Instances[0].Bounds == cluster.Instances[0].Bounds && scene.Items[0] == cluster.Items[0],
                            $"packing leaves disk geometry unchanged at UI scale {scale}");
                        captures.Add(new { mode = "packed", uiScale = scale, layout = layout.ToString(), gap,
                            indicators = shown.Length, crowded = packer.CrowdedCount, stems = folderBindings.Length });
                        // Turning the presenter off must hand back the very same cluster object,
                        // with no indicator centres on any item.
                        packer.Update(cluster, camera, viewport, scale, false, null, ScreenIndicatorLayout.Grid, 4, true);
                        check(ReferenceEquals(packer.Display, cluster) && packer.Display.Items.All(i => i.IndicatorCenter == null),
                            $"disabling screenspace indicators restores original world geometry at UI scale {scale}");
                    }

            // Numeric badges reserve packing space; hiding them releases it
            // without changing the represented process counts.
            var counted = cluster.Items.Take(5).Select(i => i.IsProcess ? i with { IndicatorCount = 100 } : i).ToArray();
            var countedScene = cluster with
            {
                Items = counted,
                Instances = cluster.Instances.Take(5).ToArray(),
                Lines = cluster.Lines.Take(4).ToArray(),
                LineBindings = cluster.LineBindings.Take(4).ToArray()
            };
            var withBadges = new ScreenSpaceIndicatorPresenter();
            withBadges.Update(countedScene, camera, viewport, 1, true, null, ScreenIndicatorLayout.Grid, 0, true);
            // The centres are taken from the presenter's Indicators list rather than the Display
            // scene.
            Vector2[] badged = withBadges.Indicators.Select(i => i.IndicatorCenter!.Value).ToArray();
            float badgedSpan = GridExtent(badged);
            scene = withBadges.Display;
            renderer.SetScene(scene);
            using var badgedShot = await Capture("counts-reserved-gap0");
            // The same scene at zero gap with badges hidden must pack into a smaller spread than
            // with badges reserved.
            withBadges.Update(countedScene, camera, viewport, 1, true, null, ScreenIndicatorLayout.Grid, 0, false);
            Vector2[] rawLocal = withBadges.Indicators.Select(i => i.IndicatorCenter!.Value).ToArray();
            check(GridExtent(rawLocal) < badgedSpan,
                "hiding numeric badges releases their reserved packing space at zero gap");
            // Hiding badges must keep every count at 100 and every marker visible.
            check(withBadges.Indicators.All(i => i.IndicatorCount == 100 && !i.IndicatorHidden),
                "hiding badges preserves represented process counts and every marker");
            scene = withBadges.Display;
            renderer.SetScene(scene);
            using var hiddenShot = await Capture("counts-hidden-gap0");
            check(File.Exists(output), "native packed indicator screenshot captured");
        }
        catch (Exception e)
        {
            // The full exception text goes into the JSON result, and only its message goes into
            // the form's message field.
            error = e.ToString();
            message = e.Message;
        }
        finally
        {
            // Written in every case, so a failed run still records the checks passed, the
            // captures, the frame count and the elapsed time. The adapter entry is null when no
            // renderer exists.
            File.WriteAllText(Path.Combine(runtime, "indicator-native-result.json"), JsonSerializer.Serialize(new
            {
                ok = error == null,
                error,
                checks,
                captures,
                frames = frames,
                seconds = elapsed.Elapsed.TotalSeconds,
                adapter = renderer?.Stats.Adapter,
                output,
                note = "Bounded synthetic geometry and real D3D11 pixels; no collector attribution, external traffic or privileged tracing."
            }, new JsonSerializerOptions { WriteIndented = true }));
            // The form is closed through BeginInvoke unless it is already closing.
            if (!closing) BeginInvoke(Close);
        }
    }
}
