using System.Collections.Generic;
using UnityEngine;

namespace BraleMex
{
    /// <summary>
    /// The last move shown on the board: a ring on the target, markers along the route and, for a
    /// conquest, the owner colour blending over.
    /// </summary>
    public class MapFeedback
    {
        const float Duration = 1.6f;
        public int source, target, count, owner, previousOwner;
        public FeedbackKind kind;
        // Unscaled start time; negative while the feedback waits to be started.
        public float started = -1f;
        readonly int[] route;

        /// <summary>
        /// route is the owned path for a transfer; without one the move runs straight from
        /// source to target.
        /// </summary>
        public MapFeedback(int from, int to, int count, int owner, int previousOwner, FeedbackKind kind, int[] route)
        {
            source = from; target = to; this.count = count; this.owner = owner; this.previousOwner = previousOwner; this.kind = kind;
            this.route = route ?? new[] { from, to };
        }

        public IReadOnlyList<int> Route => route;

        public bool Active(float now) => started >= 0f && now < started + Duration;

        public float Progress(float now) => Mathf.Clamp01((now - started) / Duration);

        /// <summary>
        /// The point a marker has reached along the polyline at the given time. Markers stop one
        /// spacing short of the end, so they stay beside the target's badge.
        /// </summary>
        public Vector2 PositionOnPath(Vector2[] unwrappedPath, float time, float spacing)
        {
            float length = 0f;
            for (int i = 1; i < unwrappedPath.Length; i++) length += Vector2.Distance(unwrappedPath[i - 1], unwrappedPath[i]);
            float left = Mathf.Min(Progress(time) * length, Mathf.Max(0f, length - spacing));
            for (int i = 1; i < unwrappedPath.Length; i++)
            {
                float step = Vector2.Distance(unwrappedPath[i - 1], unwrappedPath[i]);
                if (left <= step && step > 0f) return Vector2.Lerp(unwrappedPath[i - 1], unwrappedPath[i], left / step);
                left -= step;
            }
            return unwrappedPath[unwrappedPath.Length - 1];
        }
    }
}
