using System;
using UnityEngine;

namespace BraleMex
{
    /// <summary>
    /// Zoom and pan of the 2200x1110 board inside a board area. Zoom 1 fits the whole board,
    /// centred; pan is in area pixels.
    /// </summary>
    public static class MapNavigation
    {
        public const float MinZoom = 0.5f, MaxZoom = 4f;
        const float BoardHeight = 1110f;

        static float Fit(Rect area) => Mathf.Min(area.width / MapTopology.Width, area.height / BoardHeight);

        /// <summary>
        /// The whole board's rect in area-local coordinates.
        /// </summary>
        public static Rect View(Rect area, float zoom, Vector2 pan)
        {
            float w = MapTopology.Width * Fit(area) * zoom, h = BoardHeight * Fit(area) * zoom;
            return new Rect((area.width - w) / 2f + pan.x, (area.height - h) / 2f + pan.y, w, h);
        }

        /// <summary>
        /// A board larger than the area keeps covering it; a smaller one stays centred.
        /// </summary>
        public static Vector2 ClampPan(Rect area, float zoom, Vector2 pan)
        {
            Rect view = View(area, zoom, Vector2.zero);
            float limitX = Mathf.Max(0f, (view.width - area.width) / 2f), limitY = Mathf.Max(0f, (view.height - area.height) / 2f);
            return new Vector2(Mathf.Clamp(pan.x, -limitX, limitX), Mathf.Clamp(pan.y, -limitY, limitY));
        }

        /// <summary>
        /// Zooms so the board point under anchorLocal stays under it, then clamps the pan.
        /// </summary>
        public static void ZoomAt(Rect area, Vector2 anchorLocal, float newZoom, ref float zoom, ref Vector2 pan)
        {
            Rect before = View(area, zoom, pan);
            float z = Mathf.Clamp(newZoom, MinZoom, MaxZoom);
            Rect after = View(area, z, Vector2.zero);
            float fx = (anchorLocal.x - before.x) / before.width, fy = (anchorLocal.y - before.y) / before.height;
            pan = new Vector2(anchorLocal.x - fx * after.width - after.x, anchorLocal.y - fy * after.height - after.y);
            zoom = z;
            pan = ClampPan(area, zoom, pan);
        }

        /// <summary>
        /// Frames the given board points with a margin, never zooming out past the fitted board.
        /// </summary>
        public static void Focus(Rect area, Vector2[] points, ref float zoom, ref Vector2 pan)
        {
            if (points == null || points.Length == 0) return;
            const float margin = 220f;
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (Vector2 p in points)
            {
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minY = Mathf.Min(minY, p.y); maxY = Mathf.Max(maxY, p.y);
            }
            float fit = Fit(area);
            zoom = Mathf.Clamp(Mathf.Min(area.width / ((maxX - minX + margin * 2f) * fit), area.height / ((maxY - minY + margin * 2f) * fit)), 1f, MaxZoom);
            float scale = fit * zoom;
            pan = ClampPan(area, zoom, new Vector2((MapTopology.Width / 2f - (minX + maxX) / 2f) * scale, (BoardHeight / 2f - (minY + maxY) / 2f) * scale));
        }
    }

    public static class MapCoordinates
    {
        /// <summary>
        /// An outer pointer position in board pixels.
        /// </summary>
        public static Vector2 Pixel(Rect area, Rect view, Vector2 pointer) =>
            (pointer - area.position - view.position) * (MapTopology.Width / view.width);

        /// <summary>
        /// Clips the segment to bounds (Liang-Barsky); false when no part of it lies inside.
        /// </summary>
        public static bool ClipLine(ref Vector2 a, ref Vector2 b, Rect bounds)
        {
            float t0 = 0f, t1 = 1f, dx = b.x - a.x, dy = b.y - a.y;
            float[] p = { -dx, dx, -dy, dy };
            float[] q = { a.x - bounds.xMin, bounds.xMax - a.x, a.y - bounds.yMin, bounds.yMax - a.y };
            for (int i = 0; i < 4; i++)
            {
                if (p[i] == 0f)
                {
                    if (q[i] < 0f) return false;
                    continue;
                }
                float t = q[i] / p[i];
                if (p[i] < 0f) t0 = Mathf.Max(t0, t);
                else t1 = Mathf.Min(t1, t);
                if (t0 > t1) return false;
            }
            Vector2 start = a;
            a = start + new Vector2(dx, dy) * t0;
            b = start + new Vector2(dx, dy) * t1;
            return true;
        }
    }

    public static class MapPicking
    {
        /// <summary>
        /// The region whose troop badge lies under localPoint (area-local), nearest centre first,
        /// or -1. Badges match the desktop size drawn on the board (32 px at zoom 1, grown with
        /// the square root of zoom, 28..54); those centred in the 16 px edge frame are ignored.
        /// A lenient search, for touch, accepts points up to 1.5 badge radii away.
        /// </summary>
        public static int Counter(WorldMap map, Rect view, Vector2 areaSize, float zoom, Vector2 localPoint, bool lenient = false)
        {
            float radius = Mathf.Clamp(32f * Mathf.Sqrt(zoom), 28f, 54f) * (lenient ? .75f : .5f);
            float scale = view.width / MapTopology.Width, best = radius * radius;
            Rect inner = new Rect(16f, 16f, areaSize.x - 32f, areaSize.y - 32f);
            int hit = -1;
            foreach (Region r in map.regions)
            {
                Vector2 center = view.position + new Vector2(r.cx, r.cy) * scale;
                float distance = (localPoint - center).sqrMagnitude;
                if (inner.Contains(center) && distance <= best) { best = distance; hit = r.id; }
            }
            return hit;
        }
    }
}
