// Stand-in for UnityEngine's UnityEngine.Color32: an RGBA colour with byte channels (texture pixels).
using System;

namespace UnityEngine
{
    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static implicit operator Color32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));

        private static byte ToByte(float value) => (byte)Math.Round(Mathf.Clamp01(value) * 255f);

        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }
}
