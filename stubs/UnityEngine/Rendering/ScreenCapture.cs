// Stand-in for the game engine: ScreenCapture, writing the screen as a PNG file; nothing is drawn, so the picture is black.
using System.IO;
using StbImageWriteSharp;

namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename, int superSize = 1)
        {
            int scale = Mathf.Max(1, superSize), width = Mathf.Max(1, Screen.width * scale), height = Mathf.Max(1, Screen.height * scale);
            var rgba = new byte[width * height * 4];
            for (int i = 3; i < rgba.Length; i += 4) rgba[i] = 255;
            using var stream = File.Create(filename);
            new ImageWriter().WritePng(rgba, width, height, ColorComponents.RedGreenBlueAlpha, stream);
        }
    }
}
