using UnityEngine;

namespace BraleMex
{
    /// <summary>
    /// The phone gameplay screen: a 96 px top bar, the player column on the left (x 14..116), the
    /// board ending 16 px from the right edge, its map controls in the board's top-right corner
    /// and the action panel along the bottom (from h - 184).
    /// </summary>
    public static class AtlasMobileLayout
    {
        public static Rect Board(float w, float h) => new Rect(132f, 112f, w - 148f, h - 312f);

        public static Rect Fit(float w) => new Rect(w - 248f, 128f, 216f, 60f);
        public static Rect ZoomOut(float w) => new Rect(w - 248f, 196f, 104f, 72f);
        public static Rect ZoomIn(float w) => new Rect(w - 136f, 196f, 104f, 72f);

        public static bool MapControlContains(float screenWidth, Vector2 p) =>
            Fit(screenWidth).Contains(p) || ZoomOut(screenWidth).Contains(p) || ZoomIn(screenWidth).Contains(p);

        // The amount stepper fills x 152..612, the place of "Seçimi temizle" in other phases.
        public static Rect Minus(float h) => new Rect(152f, h - 112f, 92f, 92f);
        public static Rect Amount(float h) => new Rect(252f, h - 112f, 140f, 92f);
        public static Rect Plus(float h) => new Rect(400f, h - 112f, 92f, 92f);
        public static Rect All(float h) => new Rect(500f, h - 112f, 112f, 92f);

        public static Rect Action(float w, float h) => new Rect(w - 584f, h - 112f, 300f, 92f);
        public static Rect Next(float w, float h) => new Rect(w - 276f, h - 112f, 256f, 92f);
    }
}
