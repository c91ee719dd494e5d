using System;
using System.Collections.Generic;
using UnityEngine;

namespace Arcade3000
{
    /// <summary>
    /// A game's picture. Px holds its pixels with rows bottom-up, ready for Texture2D.SetPixels32. Every drawing
    /// call takes y downward from the top and skips what falls off the canvas.
    /// </summary>
    public sealed class Canvas
    {
        public readonly int W, H;
        public readonly Color32[] Px;

        public Canvas(int w, int h)
        {
            W = w;
            H = h;
            Px = new Color32[w * h];
        }

        public void Clear(Color32 c)
        {
            for (int i = 0; i < Px.Length; i++) Px[i] = c;
        }

        public void Set(int x, int y, Color32 c)
        {
            if (x < 0 || y < 0 || x >= W || y >= H) return;
            Px[(H - 1 - y) * W + x] = c;
        }

        public void Fill(int x, int y, int w, int h, Color32 c)
        {
            int x0 = Mathf.Max(x, 0), x1 = Mathf.Min(x + w, W), y1 = Mathf.Min(y + h, H);
            for (int yy = Mathf.Max(y, 0); yy < y1; yy++)
                for (int xx = x0; xx < x1; xx++) Px[(H - 1 - yy) * W + xx] = c;
        }

        // Both edges are rounded, so fills that meet in floats meet in pixels.
        public void FillF(float x, float y, float w, float h, Color32 c)
        {
            int x0 = Mathf.RoundToInt(x), y0 = Mathf.RoundToInt(y);
            Fill(x0, y0, Mathf.RoundToInt(x + w) - x0, Mathf.RoundToInt(y + h) - y0, c);
        }

        public void HLine(int x0, int x1, int y, Color32 c) => Fill(x0, y, x1 - x0 + 1, 1, c);
        public void VLine(int x, int y0, int y1, Color32 c) => Fill(x, y0, 1, y1 - y0 + 1, c);

        public void Line(int x0, int y0, int x1, int y1, Color32 c)
        {
            int dx = Mathf.Abs(x1 - x0), dy = -Mathf.Abs(y1 - y0), sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1;
            int err = dx + dy;
            while (true)
            {
                Set(x0, y0, c);
                if (x0 == x1 && y0 == y1) return;
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x0 += sx; }
                if (e2 <= dx) { err += dx; y0 += sy; }
            }
        }

        public void Frame(int x, int y, int w, int h, Color32 c)
        {
            HLine(x, x + w - 1, y, c);
            HLine(x, x + w - 1, y + h - 1, c);
            VLine(x, y, y + h - 1, c);
            VLine(x + w - 1, y, y + h - 1, c);
        }

        // A pixel is in the disc when its centre is within r of (cx, cy).
        public void Disc(float cx, float cy, float r, Color32 c)
        {
            for (int y = Mathf.FloorToInt(cy - r); y <= Mathf.CeilToInt(cy + r); y++)
            {
                float dy = y + 0.5f - cy;
                if (dy * dy > r * r) continue;
                float half = Mathf.Sqrt(r * r - dy * dy);
                HLine(Mathf.CeilToInt(cx - half - 0.5f), Mathf.FloorToInt(cx + half - 0.5f), y, c);
            }
        }

        /// <summary>
        /// The trapezoid from row y1, spanning xa1 to xb1, to row y2, spanning xa2 to xb2, with its edges
        /// interpolated between. Only rows above clip are drawn.
        /// </summary>
        public void Trap(float y1, float xa1, float xb1, float y2, float xa2, float xb2, Color32 c, int clip)
        {
            int top = Mathf.Max(Mathf.CeilToInt(Mathf.Min(y1, y2)), 0);
            int bottom = Mathf.Min(Mathf.CeilToInt(Mathf.Max(y1, y2)), Mathf.Min(clip, H));
            for (int y = top; y < bottom; y++)
            {
                float t = (y - y1) / (y2 - y1);
                int xa = Mathf.RoundToInt(Mathf.Lerp(xa1, xa2, t)), xb = Mathf.RoundToInt(Mathf.Lerp(xb1, xb2, t));
                Fill(xa, y, xb - xa, 1, c);
            }
        }

        // ---- Text -----------------------------------------------------
        // Each glyph is seven rows of five pixels, top row first, each row two hex digits with the
        // leftmost pixel in bit 4.
        static readonly string[] Font = {
            " 00000000000000", "!04040404040004", "\"0A0A0A00000000", "'04040800000000",
            ".00000000000C0C", "/00010204081000", "-0000001F000000", ":000C0C000C0C00",
            "00E11131519110E", "1040C040404040E", "20E11010204081F", "31F02040201110E",
            "402060A121F0202", "51F101E0101110E", "60608101E11110E", "71F010204080808",
            "80E11110E11110E", "90E11110F01020C",
            "A0E11111F111111", "B1E11111E11111E", "C0E11101010110E", "D1E11111111111E",
            "E1F10101E10101F", "F1F10101E101010", "G0E11101711110F", "H1111111F111111",
            "I0E04040404040E", "J0702020202120C", "K11121418141211", "L1010101010101F",
            "M111B1515111111", "N11111915131111", "O0E11111111110E", "P1E11111E101010",
            "Q0E11111115120D", "R1E11111E141211", "S0F10100E01011E", "T1F040404040404",
            "U1111111111110E", "V11111111110A04", "W1111111515150A", "X11110A040A1111",
            "Y11110A04040404", "Z1F01020408101F",
        };
        static readonly Dictionary<char, int[]> Glyphs = ReadFont();

        static Dictionary<char, int[]> ReadFont()
        {
            var glyphs = new Dictionary<char, int[]>();
            foreach (var g in Font)
            {
                var rows = new int[7];
                for (int row = 0; row < 7; row++) rows[row] = Convert.ToInt32(g.Substring(1 + row * 2, 2), 16);
                glyphs[g[0]] = rows;
            }
            return glyphs;
        }

        public static int TextWidth(string text, int scale) => text.Length == 0 ? 0 : (text.Length * 6 - 1) * scale;

        public void Text(int x, int y, string s, Color32 c, int scale = 1)
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (!Glyphs.TryGetValue(s[i], out int[] rows)) continue;
                for (int row = 0; row < 7; row++)
                    for (int col = 0; col < 5; col++)
                        if ((rows[row] & (0x10 >> col)) != 0) Fill(x + (i * 6 + col) * scale, y + row * scale, scale, scale, c);
            }
        }

        public void TextC(int x, int y, string s, Color32 c, int scale = 1) => Text(x - TextWidth(s, scale) / 2, y, s, c, scale);
        public void TextR(int x, int y, string s, Color32 c, int scale = 1) => Text(x - TextWidth(s, scale), y, s, c, scale);

        /// <summary>Centred on x, over a black copy one step down and right.</summary>
        public void TextShadow(int x, int y, string s, Color32 c, int scale = 1)
        {
            TextC(x + scale, y + scale, s, Pal.Black, scale);
            TextC(x, y, s, c, scale);
        }
    }
}
