// Stand-in for Unity's UnityEngine.ScreenCapture: without a renderer the screen is a blank black frame of the screen size.
using System.IO;

namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
            var frame = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            File.WriteAllBytes(filename, frame.EncodeToPNG());
        }
    }
}
