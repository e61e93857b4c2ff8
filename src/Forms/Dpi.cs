// Pixel sizes scaled by the screen's DPI (96 DPI = as written).
using System;
using System.Drawing;

namespace WarioLauncher
{
    public static class Dpi
    {
        private static readonly float Scale = ReadScale();

        private static float ReadScale()
        {
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX / 96f;
        }

        public static int S(int px) { return (int)Math.Round(px * Scale); }
    }
}
