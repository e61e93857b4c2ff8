// A settings page of the Windows Forms launcher: a scrolling panel to which callers add headers, sections, rows and
// the mapping grid in display order, laid out as src/UI/Page.cs lays them out (a label column of 328 so controls line
// up, a muted description under a row, text wrapped at 820). Rows start at Top0 (BuildHome puts its banner above).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace WarioLauncher
{
    public sealed class Page : Panel
    {
        private const int LabelWidth = 328, MaxText = 820, Left0 = 32;

        /// <summary>The y (unscaled) of the first row.</summary>
        public int Top0 = 24;
        private int _y = -1;

        public Page()
        {
            AutoScroll = true;
            BackColor = Theme.Back;
            ForeColor = Theme.Text;
            AutoScrollMargin = new Size(0, Dpi.S(24));
        }

        // The top of the next item, after `gap` more pixels (unscaled).
        private int Next(int gap)
        {
            if (_y < 0) _y = Dpi.S(Top0);
            return _y += Dpi.S(gap);
        }

        // A label as wide as its column, as high as its text wrapped there (at least a line: Mono does not wrap AutoSize labels).
        private static Label Lbl(string text, Color color, Font font, int width = MaxText)
        {
            Size size = TextRenderer.MeasureText(text.Length > 0 ? text : " ", font, new Size(Dpi.S(width), int.MaxValue), TextFormatFlags.WordBreak);
            return new Label { Text = text, ForeColor = color, Font = font, AutoSize = false, Size = new Size(Dpi.S(width), size.Height + Dpi.S(2)), BackColor = Color.Transparent };
        }

        private void Put(Control c, int gapBelow)
        {
            c.Location = new Point(Dpi.S(Left0), Next(0));
            Controls.Add(c);
            _y += c.Height + Dpi.S(gapBelow);
        }

        public void Header(string title, string subtitle)
        {
            Put(Lbl(title.ToUpperInvariant(), Theme.Text, Theme.Title(19F)), 6);
            Put(Lbl(subtitle, Theme.Muted, Theme.UI(10F)), 10);
        }

        public void Section(string name)
        {
            Next(18);
            Put(Lbl(name.ToUpperInvariant(), Theme.Gold, Theme.UI(11F, FontStyle.Bold)), 6);
            Put(new Panel { Height = 1, Width = Dpi.S(MaxText), BackColor = Theme.FieldBorder }, 10);
        }

        // One row: the label in its column, the controls after it, all centred on the row's height.
        private void Line(string label, params Control[] controls)
        {
            int y = Next(3), h = 0;
            Label l = Lbl(label, Theme.Text, Theme.UI(10F), LabelWidth - 12);
            foreach (Control c in controls) { if (c is ButtonBase && c.AutoSize) c.Size = c.PreferredSize; h = Math.Max(h, c.Height); }
            h = Math.Max(h, l.Height);
            l.Location = new Point(Dpi.S(Left0), y + (h - l.Height) / 2);
            Controls.Add(l);
            int x = Dpi.S(Left0 + LabelWidth);
            foreach (Control c in controls)
            {
                c.Location = new Point(x, y + (h - c.Height) / 2);
                Controls.Add(c);
                x += c.Width + Dpi.S(8);
            }
            _y = y + h + Dpi.S(3);
        }

        // Without a description a row only gets a little more room below.
        private void Desc(string desc)
        {
            if (string.IsNullOrEmpty(desc)) { Next(3); return; }
            Put(Lbl(desc, Theme.Muted, Theme.UI(9F)), 10);
        }

        public void Row(string label, Control control, string desc)
        {
            Line(label, control);
            Desc(desc);
        }

        public void Check(string label, bool value, Action<bool> onChange, string desc)
        {
            CheckBox cb = new CheckBox { Checked = value, AutoSize = true, BackColor = Theme.Back, Cursor = Cursors.Hand };
            cb.CheckedChanged += (s, e) => onChange(cb.Checked);
            Line(label, cb);
            Desc(desc);
        }

        /// <summary>0 to 100; onChange gets the value once the slider rests (300 ms), or when the page goes away.</summary>
        public void Slider(string label, int value, Action<int> onChange)
        {
            TrackBar bar = new TrackBar { Minimum = 0, Maximum = 100, Value = value, Width = Dpi.S(300), SmallChange = 5, LargeChange = 10, TickStyle = TickStyle.None, BackColor = Theme.Back };
            Label pct = Lbl("100%", Theme.Gold, Theme.UI(10F), 60);
            pct.Text = value + "%";
            bool pending = false;
            Timer timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) => { timer.Stop(); pending = false; onChange(bar.Value); };
            bar.ValueChanged += (s, e) => { pct.Text = bar.Value + "%"; pending = true; timer.Stop(); timer.Start(); };
            Disposed += (s, e) => { timer.Dispose(); if (pending) { pending = false; onChange(bar.Value); } };
            Line(label, bar, pct);
            Desc(null);
        }

        /// <summary>The typed path is saved (trimmed) when the box is left; empty only with allowEmpty. Browse picks one.</summary>
        public void Folder(string label, string value, Action<string> onSet, string desc = null, bool allowEmpty = false)
        {
            TextBox box = new TextBox { Text = value, Width = Dpi.S(300), BackColor = Theme.Field, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
            box.Leave += (s, e) => { string w = box.Text.Trim(); if (allowEmpty || w.Length > 0) onSet(w); };
            FlatBtn browse = new FlatBtn(Loc.T("Examinar…", "Browse…"), false), open = new FlatBtn(Loc.T("Abrir", "Open"), false);
            browse.Click += (s, e) =>
            {
                using (FolderPicker dlg = new FolderPicker { Description = label, SelectedPath = box.Text, ShowNewFolderButton = true })
                    if (dlg.ShowDialog(FindForm()) == DialogResult.OK && !string.IsNullOrEmpty(dlg.SelectedPath)) { box.Text = dlg.SelectedPath; onSet(dlg.SelectedPath); }
            };
            open.Click += (s, e) => { if (System.IO.Directory.Exists(box.Text)) MainForm.OpenFolder(box.Text); };
            Line(label, box, browse, open);
            Desc(desc);
        }

        public Label Info(string text, Color color)
        {
            Label l = Lbl(text, color, Theme.UI(10F));
            Next(2);
            Put(l, 8);
            return l;
        }

        public void Buttons(params KeyValuePair<string, Action>[] buttons)
        {
            FlowLayoutPanel wrap = new FlowLayoutPanel { BackColor = Theme.Back, Margin = Padding.Empty };
            foreach (KeyValuePair<string, Action> kv in buttons)
            {
                FlatBtn b = new FlatBtn(kv.Key, false) { Margin = new Padding(0, 0, Dpi.S(10), Dpi.S(6)) };
                Action act = kv.Value;
                b.Click += (s, e) => act();
                wrap.Controls.Add(b);
            }
            wrap.Size = wrap.GetPreferredSize(new Size(Dpi.S(MaxText), 0));
            Next(4);
            Put(wrap, 10);
        }

        public void Embed(Control c)
        {
            Next(4);
            Put(c, 10);
        }

        // ---- Mapping grid: action | key | key | pad | pad, the columns of src/UI/Page.cs (1.6*, *, *, 1.3*, 1.3*) ----

        private static readonly int[] GridX = { 0, 212, 344, 476, 648, MaxText };

        private Label Cell(string text, Color color, Font font, int col, int y)
        {
            Label l = Lbl(text, color, font, GridX[col + 1] - GridX[col] - 8);
            l.Location = new Point(Dpi.S(Left0 + GridX[col]), y);
            Controls.Add(l);
            return l;
        }

        public void ControlsHeader(string action, string kb, string pad)
        {
            int y = Next(2), h = 0;
            foreach (KeyValuePair<string, int> t in new[] { new KeyValuePair<string, int>(action, 0), new KeyValuePair<string, int>(kb, 1), new KeyValuePair<string, int>(pad, 3) })
                h = Math.Max(h, Cell(t.Key, Theme.Gold, Theme.UI(9.75F, FontStyle.Bold), t.Value, y).Height);
            _y = y + h + Dpi.S(6);
        }

        public void ControlsRow(string label, Control k1, Control k2, Control p1, Control p2)
        {
            Control[] cells = { k1, k2, p1, p2 };
            int y = Next(2);
            Label l = Cell(label, Theme.Text, Theme.UI(10F), 0, y);
            int h = l.Height;
            foreach (Control c in cells) h = Math.Max(h, c.Height);
            l.Top = y + (h - l.Height) / 2;
            for (int i = 0; i < cells.Length; i++)
            {
                cells[i].Width = Dpi.S(GridX[i + 2] - GridX[i + 1] - 6);
                cells[i].Location = new Point(Dpi.S(Left0 + GridX[i + 1]), y + (h - cells[i].Height) / 2);
                Controls.Add(cells[i]);
            }
            _y = y + h + Dpi.S(2);
        }
    }
}
