// A flat button in the launcher's colors; the primary one (PLAY, Rebuild now) is gold.
using System.Drawing;
using System.Windows.Forms;

namespace WarioLauncher
{
    public sealed class FlatBtn : Button
    {
        public FlatBtn(string text, bool primary)
        {
            Text = text;
            AutoSize = true;
            FlatStyle = FlatStyle.Flat;
            // Without this the visual style paints the button and BackColor is ignored.
            UseVisualStyleBackColor = false;
            Cursor = Cursors.Hand;
            BackColor = primary ? Theme.Gold : Theme.Field;
            ForeColor = primary ? Theme.DarkText : Theme.Text;
            FlatAppearance.BorderColor = primary ? Theme.Gold : Theme.FieldBorder;
            // The primary button darkens to GoldDark for both hover and press; the others go to
            // SideHover on hover and Purple when pressed.
            FlatAppearance.MouseOverBackColor = primary ? Theme.GoldDark : Theme.SideHover;
            FlatAppearance.MouseDownBackColor = primary ? Theme.GoldDark : Theme.Purple;
            Font = primary ? Theme.UI(13F, FontStyle.Bold) : Theme.UI(9.75F);
            // The padding widens the AutoSize width past the text on each side.
            Padding = new Padding(Dpi.S(8), Dpi.S(2), Dpi.S(8), Dpi.S(2));
        }
    }
}
