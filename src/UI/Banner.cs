/*
 * The Home page's cover band, drawn as src/Banner.cs draws it: the banner image cover-fit around a focal point
 * under a left-to-right and a bottom scrim, or without an image the procedural curtain and sunburst; then the
 * outlined "WARIO LAND" / "SHAKE IT!" title and the subtitle.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace WarioLauncher.UI;

public sealed class Banner : Control
{
    readonly Bitmap _image;
    readonly string _subtitle;
    /// <summary>Vertical focal point 0 (top) - 1 (bottom) of the image's visible window.</summary>
    const double FocusY = 0.18;

    static Color Wine(byte a) => Color.FromArgb(a, 24, 14, 34);
    static Color Gold(byte a) => Color.FromArgb(a, WarioTheme.GoldC.R, WarioTheme.GoldC.G, WarioTheme.GoldC.B);

    public Banner(string imagePath, string subtitle)
    {
        _subtitle = subtitle;
        Height = 330;
        ClipToBounds = true;
        try { if (File.Exists(imagePath)) _image = new Bitmap(imagePath); } catch { _image = null; }
    }

    public override void Render(DrawingContext g)
    {
        var r = new Rect(Bounds.Size);
        if (_image != null)
        {
            // Cover: scale up until the art fills the band, anchored by the focal point.
            double s = Math.Max(r.Width / _image.Size.Width, r.Height / _image.Size.Height);
            double w = _image.Size.Width * s, h = _image.Size.Height * s;
            g.DrawImage(_image, new Rect((r.Width - w) / 2, (r.Height - h) * FocusY, w, h));
            // Text scrim on the left where the title sits, fading to the right.
            g.FillRectangle(new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Wine(200), 0), new GradientStop(Wine(120), 0.35), new GradientStop(Wine(0), 0.6), new GradientStop(Wine(0), 1) },
            }, r);
            // And a fade over the lower half.
            g.FillRectangle(new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Wine(0), 0), new GradientStop(Wine(230), 1) },
            }, new Rect(0, r.Height / 2, r.Width, r.Height - r.Height / 2));
        }
        else
        {
            g.FillRectangle(new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.FromRgb(70, 26, 110), 0), new GradientStop(Color.FromRgb(20, 10, 32), 1) },
            }, r);
            // Curtain folds.
            var pen = new Pen(new SolidColorBrush(Gold(60)), 18);
            for (int i = 0; i < 6; i++)
            {
                double x = r.Width / 2 + i * 70;
                g.DrawGeometry(null, pen, new PolylineGeometry(new[] { new Point(x, -10), new Point(x + 40, r.Height / 3), new Point(x - 10, r.Height / 2), new Point(x + 50, r.Height + 10) }, false));
            }
            // Sunburst glow in the top right.
            g.DrawEllipse(new RadialGradientBrush { GradientStops = { new GradientStop(Gold(110), 0), new GradientStop(Gold(0), 1) } },
                null, new Rect(r.Width - 360, -120, 520, 420));
        }

        // Sizes in points as the Windows Forms banner gives them (1 pt = 4/3 px).
        DrawOutlined(g, "WARIO LAND", 34 * 4 / 3.0, WarioTheme.Gold, new Point(34, r.Height - 132));
        DrawOutlined(g, "SHAKE IT!", 22 * 4 / 3.0, Brushes.White, new Point(38, r.Height - 80));
        g.DrawText(Text(_subtitle, 10 * 4 / 3.0, FontWeight.Bold, WarioTheme.Gold), new Point(40, r.Height - 36));
    }

    static FormattedText Text(string text, double size, FontWeight weight, IBrush brush) =>
        new(text ?? "", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(FontFamily.Default, FontStyle.Normal, weight), size, brush);

    // Drop shadow, dark violet outline, then the fill.
    static void DrawOutlined(DrawingContext g, string text, double size, IBrush fill, Point at)
    {
        var path = Text(text, size, FontWeight.Black, fill).BuildGeometry(at);
        if (path == null) return;
        using (g.PushTransform(Matrix.CreateTranslation(4, 5)))
            g.DrawGeometry(new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), null, path);
        g.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromRgb(40, 16, 60)), 7) { LineJoin = PenLineJoin.Round }, path);
        g.DrawGeometry(fill, null, path);
    }
}
