using System;
using System.Collections.Generic;
using UnityEngine;

namespace BraleMex
{
    /// <summary>
    /// One drawable piece of a board route, in board pixels.
    /// </summary>
    public struct MapSegment
    {
        public Vector2 from, to;
    }

    /// <summary>
    /// The board wraps east-west at x = 0 / 2200: a link whose ends lie more than half the board
    /// apart (Alaska - Kamçatka) runs across the seam, not across the whole map.
    /// </summary>
    public static class MapTopology
    {
        public const float Width = 2200f;

        public static bool CrossesSeam(Vector2[] points)
        {
            for (int i = 1; i < points.Length; i++)
                if (MathF.Abs(points[i].x - points[i - 1].x) > Width / 2f) return true;
            return false;
        }

        /// <summary>
        /// Shifts each point by whole board widths so consecutive points are at most half a board
        /// apart; only drawn positions use this, never the regions' own coordinates.
        /// </summary>
        public static Vector2[] Unwrap(Vector2[] points)
        {
            var result = new Vector2[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                Vector2 p = points[i];
                if (i > 0)
                {
                    while (p.x - result[i - 1].x > Width / 2f) p.x -= Width;
                    while (result[i - 1].x - p.x > Width / 2f) p.x += Width;
                }
                result[i] = p;
            }
            return result;
        }

        public static Vector2 Wrap(Vector2 p) => new Vector2(Mathf.Repeat(p.x, Width), p.y);

        /// <summary>
        /// One segment per consecutive pair; a pair that crosses the seam becomes two pieces, one
        /// leaving at one edge and one re-entering at the other at the same height.
        /// </summary>
        public static MapSegment[] Segments(Vector2[] points)
        {
            var segments = new List<MapSegment>();
            for (int i = 1; i < points.Length; i++)
            {
                Vector2 a = points[i - 1], b = points[i];
                Vector2 shifted = Unwrap(new[] { a, b })[1];
                if (shifted.x == b.x)
                {
                    segments.Add(new MapSegment { from = a, to = b });
                    continue;
                }
                float edge = shifted.x > a.x ? Width : 0f;
                float y = a.y + (b.y - a.y) * (edge - a.x) / (shifted.x - a.x);
                segments.Add(new MapSegment { from = a, to = new Vector2(edge, y) });
                segments.Add(new MapSegment { from = new Vector2(Width - edge, y), to = b });
            }
            return segments.ToArray();
        }
    }
}
