using UnityEngine;

namespace Arcade3000
{
    /// <summary>The colours that the games share.</summary>
    public static class Pal
    {
        public static readonly Color32 Black = C(0x000000), White = C(0xFFFFFF), Red = C(0xFF3030),
            Yellow = C(0xFFE040), Cyan = C(0x40E8FF), Orange = C(0xFF9A2E), Grey = C(0x9A9AA8),
            DarkGrey = C(0x4A4A54), Green = C(0x3AC84A);

        /// <summary>An opaque colour from 0xRRGGBB.</summary>
        public static Color32 C(int rgb) => new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);

        /// <summary>From a to b channel by channel, with t held to 0..1.</summary>
        public static Color32 Lerp(Color32 a, Color32 b, float t)
        {
            return new Color32(Mix(a.r, b.r, t), Mix(a.g, b.g, t), Mix(a.b, b.b, t), Mix(a.a, b.a, t));
        }

        static byte Mix(byte a, byte b, float t) => (byte)Mathf.RoundToInt(Mathf.Lerp(a, b, t));

        /// <summary>A colour from hue, saturation and value, all 0..1.</summary>
        public static Color32 Hue(float h, float s, float v)
        {
            return new Color32(HueChannel(5, h, s, v), HueChannel(3, h, s, v), HueChannel(1, h, s, v), 255);
        }

        // Each channel is v, less v * s over the part of the colour wheel where it fades out.
        static byte HueChannel(int n, float h, float s, float v)
        {
            float k = (n + h * 6f) % 6f;
            return (byte)Mathf.RoundToInt(255f * (v - v * s * Mathf.Clamp01(Mathf.Min(k, 4f - k))));
        }
    }
}
