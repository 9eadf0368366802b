using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BraleMex
{
    /// <summary>
    /// One finger as the input reports it this frame, in canvas coordinates.
    /// </summary>
    public struct MapContact
    {
        public int id;
        public Vector2 position;
        public bool began, ended, cancelled;
    }

    /// <summary>
    /// What a frame of touches does to the map; only consumed changes are applied.
    /// </summary>
    public struct MapGestureChange
    {
        public bool consumed;
        public float zoomFactor;
        public Vector2 zoomAnchor;
        public Vector2 panDelta;
        public bool tap;
        public Vector2 tapPosition;
    }

    /// <summary>
    /// Tells a tap from a one-finger pan and a two-finger pinch. Only fingers whose touch began
    /// where canStart allows are followed.
    /// </summary>
    public class MapTouchGesture
    {
        readonly Dictionary<int, Vector2> start = new Dictionary<int, Vector2>(), last = new Dictionary<int, Vector2>();
        bool panning, pinched;

        public void Cancel()
        {
            start.Clear(); last.Clear(); panning = pinched = false;
        }

        public MapGestureChange Step(MapContact[] contacts, Func<Vector2, bool> canStart, float tapSlopPx)
        {
            var change = new MapGestureChange { zoomFactor = 1f };
            foreach (MapContact c in contacts)
                if (c.began && !start.ContainsKey(c.id) && canStart(c.position)) start[c.id] = last[c.id] = c.position;
            MapContact[] down = contacts.Where(c => start.ContainsKey(c.id) && !c.ended && !c.cancelled).ToArray();
            if (down.Length >= 2)
            {
                pinched = change.consumed = true;
                MapContact a = down[0], b = down[1];
                float before = Vector2.Distance(last[a.id], last[b.id]);
                if (before > 0.01f) change.zoomFactor = Vector2.Distance(a.position, b.position) / before;
                change.zoomAnchor = (a.position + b.position) / 2f;
                change.panDelta = change.zoomAnchor - (last[a.id] + last[b.id]) / 2f;
            }
            else if (down.Length == 1 && !pinched)
            {
                MapContact c = down[0];
                // The pan starts once the finger leaves the slop, then follows it frame by frame.
                if (panning) { change.consumed = true; change.panDelta = c.position - last[c.id]; }
                else if (Vector2.Distance(c.position, start[c.id]) > tapSlopPx) { panning = change.consumed = true; change.panDelta = c.position - start[c.id]; }
            }
            foreach (MapContact c in contacts)
            {
                if (!start.ContainsKey(c.id)) continue;
                if (c.ended && !panning && !pinched && start.Count == 1 && Vector2.Distance(c.position, start[c.id]) <= tapSlopPx)
                {
                    change.consumed = change.tap = true;
                    change.tapPosition = c.position;
                }
                last[c.id] = c.position;
            }
            // Lifted or lost fingers are dropped; the gesture ends with the last one.
            foreach (int id in start.Keys.ToArray())
                if (!down.Any(c => c.id == id)) { start.Remove(id); last.Remove(id); }
            if (start.Count == 0) panning = pinched = false;
            return change;
        }
    }
}
