// A page button of the sidebar: docked under the previous one; the selected page's is gold with a gold bar.
using System.Drawing;
using System.Windows.Forms;

namespace WarioLauncher
{
    public sealed class SideButton : Button
    {
        private bool _selected;

        public SideButton(string text)
        {
            Text = text;
            Dock = DockStyle.Top;
            // The height and the left padding below both go through Dpi.S, so they scale together
            // with the 4-pixel gold bar drawn in OnPaint.
            Height = Dpi.S(44);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            FlatAppearance.MouseOverBackColor = Theme.SideHover;
            // With visual-style back color off, the BackColor that Selected assigns is the one
            // that shows instead of the system button face.
            UseVisualStyleBackColor = false;
            TextAlign = ContentAlignment.MiddleLeft;
            Padding = new Padding(Dpi.S(20), 0, 0, 0);
            Font = Theme.UI(10.5F);
            Cursor = Cursors.Hand;
            // This goes through the property rather than the field so the unselected colors (Side
            // background, Text foreground) are applied from the start.
            Selected = false;
        }

        public bool Selected
        {
            get { return _selected; }
            set { _selected = value; BackColor = value ? Theme.SideHover : Theme.Side; ForeColor = value ? Theme.Gold : Theme.Text; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The bar is drawn after base.OnPaint so it sits on top of the flat background, at the
            // left edge and as tall as the button.
            if (_selected) using (SolidBrush b = new SolidBrush(Theme.Gold)) e.Graphics.FillRectangle(b, 0, 0, Dpi.S(4), Height);
        }
    }
}
