// Colors and fonts of the Windows Forms launcher: the palette of WarioTheme in src/UI/Page.cs.
using System.Drawing;

namespace WarioLauncher
{
    public static class Theme
    {
        /// <summary>
        /// Three-byte FromArgb gives fully opaque colors (alpha 255); the bytes are red, green,
        /// blue.
        /// </summary>
        public static readonly Color Back = Color.FromArgb(0x18, 0x0E, 0x22);
        public static readonly Color Side = Color.FromArgb(0x10, 0x09, 0x18);
        /// <summary>
        /// SideHover is both the hover color and the selected background in SideButton, so a
        /// selected button keeps its hovered look.
        /// </summary>
        public static readonly Color SideHover = Color.FromArgb(0x26, 0x16, 0x36);
        public static readonly Color Field = Color.FromArgb(0x2C, 0x1C, 0x3E);
        public static readonly Color FieldBorder = Color.FromArgb(0x54, 0x38, 0x70);
        /// <summary>
        /// Gold marks the current selection: SideButton uses it for the selected button's text and
        /// its left bar.
        /// </summary>
        public static readonly Color Gold = Color.FromArgb(0xF6, 0xC4, 0x26);
        public static readonly Color GoldDark = Color.FromArgb(0xC4, 0x92, 0x12);
        public static readonly Color Purple = Color.FromArgb(0x76, 0x34, 0xAA);
        public static readonly Color Text = Color.FromArgb(0xF0, 0xEA, 0xF8);
        public static readonly Color Muted = Color.FromArgb(0xA0, 0x92, 0xB6);
        public static readonly Color Bad = Color.FromArgb(0xF0, 0x60, 0x60);
        public static readonly Color Good = Color.FromArgb(0x78, 0xD6, 0x78);
        public static readonly Color DarkText = Color.FromArgb(0x28, 0x10, 0x3C);

        // A new font on every call: callers (Banner) dispose what they get.
        public static Font UI(float size, FontStyle style = FontStyle.Regular) { return new Font("Segoe UI", size, style); }
        /// <summary>
        /// Like UI, this builds a new Font on every call, so the caller owns it and must dispose
        /// it. It is always bold, whatever the size.
        /// </summary>
        public static Font Title(float size) { return new Font("Segoe UI Black", size, FontStyle.Bold); }
    }
}
