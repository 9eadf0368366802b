/*
 * Checks the map presentation helpers against the shipped map and a fixed 1168 by 636 board area:
 * badge picking, anchored zoom with clamping, links that cross the horizontal seam, timed feedback
 * markers, touch gesture classification, inspection precedence and dice face rendering. Map and
 * Area are read-only statics shared by every test, and each test builds any other state it needs
 * itself. Board coordinates are treated as 2200 units wide, so screen positions come from scaling
 * by view width over 2200.
 */
using System;
using System.IO;
using System.Linq;
using BraleMex;
using UnityEngine;
using Xunit;

namespace BraleMex.Tests
{
    public class PresentationMapTests
    {
        /// <summary>
        /// Read from Resources/World/Map.json beside the test binaries; if the file is absent or
        /// unreadable the static initializer throws and every test in the class fails.
        /// </summary>
        private static readonly WorldMap Map = JsonUtility.FromJson<WorldMap>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "World", "Map.json")));
        private static readonly Rect Area = new Rect(0f, 0f, 1168f, 636f);

        private static Vector2 Centre(int id)
        {
            // First throws when no region has the id, so a map without 1, 22, 27 or 37 breaks the
            // tests that look them up.
            Region r = Map.regions.First(x => x.id == id);
            return new Vector2(r.cx, r.cy);
        }

        private static MapContact Touch(int id, float x, float y, bool began = false, bool ended = false) =>
            new MapContact { id = id, position = new Vector2(x, y), began = began, ended = ended };

        [Fact]
        public void PickingFindsTheBadgeUnderThePointAndNothingOffTheBoardOrInTheEdgeFrame()
        {
            Rect view = MapNavigation.View(Area, 1f, Vector2.zero);
            // At zoom 1 with no pan the badge's screen point is the view origin plus the region
            // centre scaled by view.width / 2200.
            Vector2 badge = view.position + Centre(27) * (view.width / 2200f);
            // The probe sits 6 px right and 6 px up of the badge centre, so picking must accept
            // points near a badge, not only its exact centre.
            Assert.Equal(27, MapPicking.Counter(Map, view, Area.size, 1f, badge + new Vector2(6f, -6f)));
            // Any non-positive result counts as nothing picked for a point far outside the board.
            Assert.True(MapPicking.Counter(Map, view, Area.size, 1f, new Vector2(-200f, -200f)) <= 0);
            // Panned so that 27's badge sits 8 px from the left edge: it no longer counts.
            Rect edge = new Rect(view.x - badge.x + 8f, view.y, view.width, view.height);
            // With the view shifted by 8 - badge.x, the badge lands at x = 8, and a probe there
            // must not return 27.
            Assert.True(MapPicking.Counter(Map, edge, Area.size, 1f, new Vector2(8f, badge.y)) != 27);
        }

        [Fact]
        public void ZoomKeepsTheAnchoredBoardPointFixedAndClamps()
        {
            float zoom = 1f;
            Vector2 pan = Vector2.zero, anchor = new Vector2(300f, 200f);
            // The same anchor is mapped to a pixel before and after the zoom; staying within 0.01
            // px shows ZoomAt adjusts pan to compensate.
            Vector2 before = MapCoordinates.Pixel(Area, MapNavigation.View(Area, zoom, pan), anchor);
            MapNavigation.ZoomAt(Area, anchor, 2f, ref zoom, ref pan);
            Vector2 after = MapCoordinates.Pixel(Area, MapNavigation.View(Area, zoom, pan), anchor);
            Assert.Equal(2f, zoom);
            Assert.True(Vector2.Distance(before, after) < 0.01f);

            // A factor of 99 from zoom 2 would give 198, but zoom is held at 4 and the view still
            // covers the whole area.
            MapNavigation.ZoomAt(Area, new Vector2(5f, 5f), 99f, ref zoom, ref pan);
            Rect view = MapNavigation.View(Area, zoom, pan);
            Assert.Equal(4f, zoom);
            Assert.True(view.x <= 0f && view.y <= 0f && view.xMax >= Area.width && view.yMax >= Area.height);

            // A factor of 0.01 from zoom 4 gives 0.04, which is raised to the 0.5 minimum, and pan
            // comes back as exactly zero.
            MapNavigation.ZoomAt(Area, anchor, 0.01f, ref zoom, ref pan);
            Assert.Equal(0.5f, zoom);
            Assert.True(pan.sqrMagnitude == 0f);
        }

        [Fact]
        public void TheAlaskaKamchatkaLinkCrossesTheSeamAndIsDrawnInTwoPieces()
        {
            Vector2[] link = { Centre(1), Centre(37) };
            Assert.True(MapTopology.CrossesSeam(link));
            Vector2[] unwrapped = MapTopology.Unwrap(link);
            // After unwrapping, the two ends lie at most 1100 apart, half the 2200 board width,
            // and wrapping the second end recovers its original position.
            Assert.True(Math.Abs(unwrapped[1].x - unwrapped[0].x) <= 1100f);
            Assert.True(Vector2.Distance(MapTopology.Wrap(unwrapped[1]), link[1]) < 0.01f);

            // The link splits at the seam: the first piece ends on an edge (0 or 2200), and the
            // second starts at the mirrored edge 2200 - x at the same height.
            MapSegment[] pieces = MapTopology.Segments(link);
            Assert.Equal(2, pieces.Length);
            Assert.Equal(link[0].x, pieces[0].from.x);
            Assert.Equal(link[1].x, pieces[1].to.x);
            Assert.Contains(pieces[0].to.x, new[] { 0f, 2200f });
            Assert.Equal(2200f - pieces[0].to.x, pieces[1].from.x);
            Assert.Equal(pieces[0].to.y, pieces[1].from.y);

            // A pair of regions whose link stays on the board gives one unsplit segment.
            Assert.False(MapTopology.CrossesSeam(new[] { Centre(27), Centre(22) }));
            Assert.Single(MapTopology.Segments(new[] { Centre(27), Centre(22) }));
        }

        [Fact]
        public void FeedbackWithoutARouteRunsFromSourceToTargetOnceStarted()
        {
            // With a null route the route defaults to source then target, and the feedback is
            // inactive until started is set.
            var feedback = new MapFeedback(27, 22, 3, 0, 1, FeedbackKind.Conquest, null);
            Assert.Equal(new[] { 27, 22 }, feedback.Route);
            Assert.False(feedback.Active(0f));

            // Starting at 10 s, it is active at 10.5 and over by 20, where Progress is capped at
            // 1.
            feedback.started = 10f;
            Assert.True(feedback.Active(10.5f));
            Assert.False(feedback.Active(20f));
            Assert.Equal(1f, feedback.Progress(20f));
            Vector2[] path = { new Vector2(0f, 0f), new Vector2(100f, 0f), new Vector2(100f, 100f) };
            // Halfway in time is halfway along the polyline; at the end a marker stops one spacing short.
            Assert.True(Vector2.Distance(new Vector2(100f, 0f), feedback.PositionOnPath(path, 10.8f, 0f)) < 0.01f);
            // At the end, with a spacing of 50, the marker stops at 150 along the path, which is
            // (100, 50).
            Assert.True(Vector2.Distance(new Vector2(100f, 50f), feedback.PositionOnPath(path, 20f, 50f)) < 0.01f);
        }

        [Fact]
        public void TouchGestureTellsTapFromPanAndPinch()
        {
            var gesture = new MapTouchGesture();
            // Only points with x below 500 count as on the board; each step also gets 7 as its
            // last argument.
            Func<Vector2, bool> board = p => p.x < 500f;

            gesture.Step(new[] { Touch(1, 100f, 100f, began: true) }, board, 7f);
            // The finger drifts (4, 3), a 5 px move, and is still read as a tap, reported at its
            // end position.
            MapGestureChange tap = gesture.Step(new[] { Touch(1, 104f, 103f, ended: true) }, board, 7f);
            Assert.True(tap.consumed && tap.tap);
            Assert.Equal(104f, tap.tapPosition.x);

            gesture.Step(new[] { Touch(2, 100f, 100f, began: true) }, board, 7f);
            // A 20 px move is read as a pan with that delta, and lifting afterwards does not count
            // as a tap.
            MapGestureChange pan = gesture.Step(new[] { Touch(2, 120f, 100f) }, board, 7f);
            Assert.True(pan.consumed && !pan.tap);
            Assert.Equal(20f, pan.panDelta.x);
            Assert.False(gesture.Step(new[] { Touch(2, 121f, 100f, ended: true) }, board, 7f).tap);

            gesture.Step(new[] { Touch(3, 100f, 100f, began: true), Touch(4, 200f, 100f, began: true) }, board, 7f);
            // The fingers go from 100 apart to 140 apart, a factor of 1.4, anchored at their
            // midpoint x = 150.
            MapGestureChange pinch = gesture.Step(new[] { Touch(3, 80f, 100f), Touch(4, 220f, 100f) }, board, 7f);
            Assert.True(pinch.consumed);
            Assert.Equal(1.4f, pinch.zoomFactor, 3);
            Assert.Equal(150f, pinch.zoomAnchor.x);
            gesture.Step(new[] { Touch(3, 80f, 100f, ended: true), Touch(4, 220f, 100f, ended: true) }, board, 7f);

            // A touch that starts off the board is not followed.
            gesture.Step(new[] { Touch(5, 600f, 100f, began: true) }, board, 7f);
            // Touch 5 began at x = 600, off the board, so its release is left unconsumed.
            Assert.False(gesture.Step(new[] { Touch(5, 600f, 100f, ended: true) }, board, 7f).consumed);
        }

        [Fact]
        public void InspectionPrefersTheTouchedRegionAndIgnoresHoverUnderAModal()
        {
            // A touched region wins even under a modal; hover counts only with no touch and no
            // modal; and with 42 passed last, 43 yields -1.
            Assert.Equal(5, GameplayLayout.GetEffectiveInspection(5, 9, true, 42));
            Assert.Equal(9, GameplayLayout.GetEffectiveInspection(-1, 9, false, 42));
            Assert.Equal(-1, GameplayLayout.GetEffectiveInspection(-1, 9, true, 42));
            Assert.Equal(-1, GameplayLayout.GetEffectiveInspection(43, 0, false, 42));
        }

        [Fact]
        public void DiceStagePaintsTheRequestedFaceIntoItsRenderTarget()
        {
            // The stage is disposed when the test ends.
            using var stage = new AtlasDiceStage();
            // As the -qaAtlas run does: Request, Tick, then read back the target of a second Request.
            stage.Request(0, true, 4, false, true, 0f);
            stage.Tick(0f);
            // The target is read back only after the Request and Tick cycle, and more than 100
            // strongly opaque pixels show that a face was painted.
            Color32[] four = ReadBack(stage.Request(0, true, 4, false, true, 0f) as RenderTexture);
            Assert.True(four.Count(p => p.a > 200) > 100);

            Color32[] six = ReadBack(stage.Render(0, true, 6, false, true, 0f) as RenderTexture);
            // Faces four and six must differ in their count of pixels with red below 200, so the
            // requested face changes the image.
            Assert.NotEqual(four.Count(p => p.r < 200), six.Count(p => p.r < 200));
        }

        /// <summary>
        /// ReadPixels copies from RenderTexture.active, so the target is made active for the copy
        /// and cleared afterwards.
        /// </summary>
        private static Color32[] ReadBack(RenderTexture target)
        {
            var readback = new Texture2D(target.width, target.height, TextureFormat.RGBA32, false);
            RenderTexture.active = target;
            readback.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0);
            RenderTexture.active = null;
            return readback.GetPixels32();
        }
    }
}
