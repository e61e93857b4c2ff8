using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace WarioLauncher
{
  /// <summary>
  /// Full-bleed cover art for the hero area: the mod's cover image as a photographic backdrop (cover-fit +
  /// per-mod focal point so the subject never wears the scrim), with a drawn gold-on-violet title plate over a
  /// directional scrim. When a mod ships no art, falls back to the original procedural curtain-and-sunburst.
  /// </summary>
  public sealed class Banner : Control
  {
    private readonly Image _image;
    public string Subtitle = "";
    /// <summary>Vertical focal point 0 (top) - 1 (bottom) of the image's visible window.</summary>
    public float FocusY = 0.18f;

    public Banner(string imagePath)
    {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      // Use the configured image when present; otherwise fall back to a .jpg of the same name.
      string jpg = Path.ChangeExtension(imagePath, ".jpg");
      string chosen = File.Exists(imagePath) ? imagePath : File.Exists(jpg) ? jpg : null;
      try { if (chosen != null) using (Image img = Image.FromFile(chosen)) _image = new Bitmap(img); } catch { _image = null; }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      Graphics g = e.Graphics;
      g.SmoothingMode = SmoothingMode.AntiAlias;
      Rectangle r = ClientRectangle;

      if (_image != null)
      {
        // Photographic cover: scale up until the art covers the band, anchored by the mod's focal point.
        float s = Math.Max(r.Width / (float)_image.Width, r.Height / (float)_image.Height);
        float w = _image.Width * s, h = _image.Height * s;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.DrawImage(_image, (r.Width - w) / 2f, (r.Height - h) * FocusY, w, h);
        // Text-scrim: opaque-ish wine on the left where the title sits, fading right so faces stay legible.
        using (LinearGradientBrush lgb = new LinearGradientBrush(new Rectangle(0, 0, r.Width, r.Height),
               Color.FromArgb(210, 24, 14, 34), Color.FromArgb(0, 24, 14, 34), 0f))
        {
          ColorBlend cb = new ColorBlend(); cb.Positions = new float[] { 0f, 0.35f, 0.6f, 1f };
          cb.Colors = new Color[] { Color.FromArgb(200, 24, 14, 34), Color.FromArgb(120, 24, 14, 34), Color.FromArgb(0, 24, 14, 34), Color.FromArgb(0, 24, 14, 34) };
          lgb.InterpolationColors = cb;
          g.FillRectangle(lgb, r);
        }
        // And a soft fade so the title deck melds into the gold ribbon band below.
        using (LinearGradientBrush lgb = new LinearGradientBrush(
               new Rectangle(0, r.Height / 2, r.Width, r.Height / 2 + 1), Color.FromArgb(0, 24, 14, 34),
               Color.FromArgb(230, 24, 14, 34), 90f))
          g.FillRectangle(lgb, 0, r.Height / 2, r.Width, r.Height - r.Height / 2);
      }
      else
      {
        using (LinearGradientBrush bg = new LinearGradientBrush(r, Color.FromArgb(70, 26, 110), Color.FromArgb(20, 10, 32), 25f))
          g.FillRectangle(bg, r);
        using (Pen pen = new Pen(Color.FromArgb(60, Theme.Gold), 18f))
          for (int i = 0; i < 6; i++)
          {
            int x = (r.Width / 2) + i * 70;
            Point[] pts = { new Point(x, -10), new Point(x + 40, r.Height / 3), new Point(x - 10, r.Height / 2), new Point(x + 50, r.Height + 10) };
            g.DrawLines(pen, pts);
          }
        using (GraphicsPath starPath = new GraphicsPath())
        {
          starPath.AddEllipse(r.Width - 360, -120, 520, 420);
          using (PathGradientBrush glow = new PathGradientBrush(starPath))
          {
            glow.CenterColor = Color.FromArgb(110, Theme.Gold);
            glow.SurroundColors = new[] { Color.FromArgb(0, Theme.Gold) };
            g.FillPath(glow, starPath);
          }
        }
      }

      // Game logo: WARIO LAND + SHAKE IT! (the banner art itself is iconic; the type only frames it)
      DrawOutlined(g, "WARIO LAND", Theme.Title(34), Theme.Gold, Dpi.S(34), r.Height - Dpi.S(132));
      DrawOutlined(g, "SHAKE IT!", Theme.Title(22), Color.White, Dpi.S(38), r.Height - Dpi.S(80));
      TextRenderer.DrawText(g, Subtitle, Theme.UI(10, FontStyle.Bold), new Point(Dpi.S(40), r.Height - Dpi.S(36)), Theme.Gold);
    }

    private static void DrawOutlined(Graphics g, string text, Font font, Color fill, int x, int y)
    {
      using (GraphicsPath path = new GraphicsPath())
      {
        path.AddString(text, font.FontFamily, (int)font.Style, g.DpiY * font.SizeInPoints / 72f, new Point(x, y), StringFormat.GenericDefault);
        using (GraphicsPath shadow = (GraphicsPath)path.Clone())
        {
          using (Matrix m = new Matrix()) { m.Translate(4, 5); shadow.Transform(m); }
          using (SolidBrush sb = new SolidBrush(Color.FromArgb(150, 0, 0, 0))) g.FillPath(sb, shadow);
        }
        using (Pen outline = new Pen(Color.FromArgb(40, 16, 60), 7f) { LineJoin = LineJoin.Round })
          g.DrawPath(outline, path);
        using (SolidBrush sb = new SolidBrush(fill)) g.FillPath(sb, path);
      }
      font.Dispose();
    }
  }
}
