using System;
using System.Collections.Generic;
using UnityEngine;

namespace BraleMex
{
    /// <summary>
    /// The battle dice drawn into render targets, one per side and die slot. With no 3D renderer
    /// here, each queued die is painted as a face with pips and copied into its target.
    /// </summary>
    public class AtlasDiceStage : IDisposable
    {
        const int Size = 96;
        // Pips on a 3x3 grid (index = row * 3 + column) for faces 1..6.
        static readonly int[][] Pips = { new[] { 4 }, new[] { 0, 8 }, new[] { 0, 4, 8 }, new[] { 0, 2, 6, 8 }, new[] { 0, 2, 4, 6, 8 }, new[] { 0, 2, 3, 5, 6, 8 } };
        readonly Dictionary<int, RenderTexture> targets = new Dictionary<int, RenderTexture>();
        readonly Dictionary<int, int> queued = new Dictionary<int, int>();
        Texture2D canvas;

        public static bool Supported => true;

        /// <summary>
        /// Returns the die's target and queues its face for the next Tick. A rolling die cycles
        /// its faces 18 times a second, offset by 2 per slot, as the 2D dice do.
        /// </summary>
        public Texture Request(int slot, bool attacking, int face, bool animateFace, bool instant, float time)
        {
            int key = slot * 2 + (attacking ? 0 : 1);
            if (!targets.TryGetValue(key, out RenderTexture target)) targets[key] = target = new RenderTexture(Size, Size, 16);
            queued[key] = animateFace && !instant ? (Mathf.FloorToInt(time * 18f) + slot * 2) % 6 + 1 : Mathf.Clamp(face, 1, 6);
            return target;
        }

        public Texture Render(int slot, bool attacking, int face, bool animateFace, bool instant, float time)
        {
            Texture target = Request(slot, attacking, face, animateFace, instant, time);
            Tick(time);
            return target;
        }

        public void Tick(float time)
        {
            foreach (KeyValuePair<int, int> die in queued)
            {
                Paint(die.Value, die.Key % 2 == 0);
                Graphics.Blit(canvas, targets[die.Key]);
            }
            queued.Clear();
        }

        public void Dispose()
        {
            foreach (RenderTexture target in targets.Values) target.Release();
            targets.Clear();
            queued.Clear();
        }

        // A rounded ivory die with dark pips for the attacker, a deep teal one with ivory pips for
        // the defender, on a clear background.
        void Paint(int face, bool attacking)
        {
            canvas = canvas ?? new Texture2D(Size, Size);
            Color ivory = new Color(.96f, .93f, .86f), body = attacking ? ivory : new Color(.09f, .23f, .29f), pip = attacking ? new Color(.47f, .12f, .09f) : ivory;
            const float edge = 6f, corner = 14f;
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    float nearX = Mathf.Clamp(x, edge + corner, Size - 1 - edge - corner), nearY = Mathf.Clamp(y, edge + corner, Size - 1 - edge - corner);
                    Color c = Vector2.Distance(new Vector2(x, y), new Vector2(nearX, nearY)) <= corner ? body : new Color(0f, 0f, 0f, 0f);
                    if (c.a > 0f)
                        foreach (int p in Pips[face - 1])
                            if (Vector2.Distance(new Vector2(x, y), new Vector2(Size * (.25f + p % 3 * .25f), Size * (.25f + p / 3 * .25f))) <= Size * .09f) c = pip;
                    canvas.SetPixel(x, y, c);
                }
            }
            canvas.Apply();
        }
    }
}
