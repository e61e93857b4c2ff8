// A drop-down list in the launcher's colors; it paints its items itself so ForeColor (red on a conflict) shows.
using System.Drawing;
using System.Windows.Forms;

namespace WarioLauncher
{
    public sealed class DarkCombo : ComboBox
    {
        public DarkCombo(int width)
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
            FlatStyle = FlatStyle.Flat;
            // Owner drawing makes WinForms call OnDrawItem for the closed box and for each list
            // item, which is how the ForeColor set on the control reaches the item text.
            DrawMode = DrawMode.OwnerDrawFixed;
            BackColor = Theme.Field;
            ForeColor = Theme.Text;
            Font = Theme.UI(9.75F);
            ItemHeight = Dpi.S(20);
            MaxDropDownItems = 16;
            Width = Dpi.S(width);
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // An index of -1 comes when the box has no selected item, so there is nothing to
            // paint.
            if (e.Index < 0) return;
            // Only a highlighted entry in the open list gets purple; the closed box's own text
            // (ComboBoxEdit) stays on the field color even though it is the selected item.
            bool hot = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
            using (SolidBrush b = new SolidBrush(hot ? Theme.Purple : Theme.Field)) e.Graphics.FillRectangle(b, e.Bounds);
            TextRenderer.DrawText(e.Graphics, Items[e.Index].ToString(), Font, e.Bounds, ForeColor,
                                  TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}
