// Stands in for the Unity engine: textures, and GUI.DrawTexture, which keeps the texture last put on the screen.
using System.IO;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class Texture
    {
        public int width, height;
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    /// <summary>Pixels are kept with rows bottom-up, as in Unity.</summary>
    public sealed class Texture2D : Texture
    {
        readonly Color32[] px;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            px = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors) => colors.CopyTo(px, 0);
        public Color32[] GetPixels32() => (Color32[])px.Clone();
        public void Apply() { }

        public byte[] EncodeToPNG()
        {
            // PNG rows run top-down.
            var rgba = new byte[px.Length * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Color32 c = px[(height - 1 - y) * width + x];
                    int i = (y * width + x) * 4;
                    rgba[i] = c.r; rgba[i + 1] = c.g; rgba[i + 2] = c.b; rgba[i + 3] = c.a;
                }
            using (var s = new MemoryStream())
            {
                new ImageWriter().WritePng(rgba, width, height, ColorComponents.RedGreenBlueAlpha, s);
                return s.ToArray();
            }
        }
    }

    public static class GUI
    {
        /// <summary>The texture last drawn: what is on the screen now.</summary>
        public static Texture Shown { get; internal set; }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => Shown = image;
    }
}
