// A keyboard box of the Controls table. Click it and press a key: the key's SDL name (the name the port reads in
// Config.toml's [keyboard]) becomes its value, unless Validate refuses it. Right-click clears it, Escape cancels.
// The form hands every key to the box that waits for one (Active), through ProcessCmdKey.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace WarioLauncher
{
    public sealed class KeyCapture : Control
    {
        private static KeyCapture _active;
        private string _value;

        public event Action Changed;
        /// <summary>Null accepts the key name; any text refuses it and is sent to <see cref="Rejected"/>.</summary>
        public Func<string, string> Validate;
        public static event Action<string> Rejected;

        public KeyCapture(string value)
        {
            _value = value ?? "";
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
            Size = new Size(Dpi.S(110), Dpi.S(28));
            BackColor = Theme.Field;
            ForeColor = Theme.Text;
            Font = Theme.UI(9.75F);
            Cursor = Cursors.Hand;
        }

        public string Value { get { return _value; } }

        /// <summary>The box waiting for a key, or null.</summary>
        public static KeyCapture Active
        {
            get { return _active; }
            set { KeyCapture old = _active; _active = value; if (old != null) old.Invalidate(); if (value != null) value.Invalidate(); }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Right) { if (_active == this) Active = null; Set(""); }
            else { Focus(); Active = this; }
        }

        public void Deliver(Keys keys)
        {
            Keys k = keys & Keys.KeyCode;
            if (k == Keys.Escape) { Active = null; return; }
            string name = KeyName(k);
            if (name == null) return; // not a key the port knows: keep waiting
            Active = null;
            string refusal = Validate != null ? Validate(name) : null;
            if (refusal != null) { if (Rejected != null) Rejected(refusal); }
            else Set(name);
        }

        private void Set(string value)
        {
            if (value == _value) return;
            _value = value;
            Invalidate();
            if (Changed != null) Changed();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            bool waiting = _active == this;
            e.Graphics.Clear(BackColor);
            using (Pen pen = new Pen(waiting ? Theme.Gold : Theme.FieldBorder)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            TextRenderer.DrawText(e.Graphics, waiting ? Loc.T("Pulsa una tecla…", "Press a key…") : _value.Length > 0 ? _value : "—", Font, ClientRectangle,
                                  waiting ? Theme.Gold : ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        // A box thrown away with its page stops waiting.
        protected override void Dispose(bool disposing)
        {
            if (_active == this) _active = null;
            base.Dispose(disposing);
        }

        // SDL key names: letters, digits and F-keys by pattern, the rest from the table (no comma: it separates the list).
        private static string KeyName(Keys k)
        {
            if (k >= Keys.A && k <= Keys.Z) return k.ToString();
            if (k >= Keys.D0 && k <= Keys.D9) return ((int)(k - Keys.D0)).ToString();
            if (k >= Keys.NumPad0 && k <= Keys.NumPad9) return "Keypad " + (int)(k - Keys.NumPad0);
            if (k >= Keys.F1 && k <= Keys.F12) return k.ToString();
            string n;
            return Names.TryGetValue(k, out n) ? n : null;
        }

        // Windows reports Shift, Ctrl and Alt without their side (ShiftKey, ControlKey, Menu): they count as the left one.
        private static readonly Dictionary<Keys, string> Names = new Dictionary<Keys, string>
        {
            { Keys.Space, "Space" }, { Keys.Return, "Return" }, { Keys.Back, "Backspace" }, { Keys.Tab, "Tab" },
            { Keys.ShiftKey, "Left Shift" }, { Keys.LShiftKey, "Left Shift" }, { Keys.RShiftKey, "Right Shift" },
            { Keys.ControlKey, "Left Ctrl" }, { Keys.LControlKey, "Left Ctrl" }, { Keys.RControlKey, "Right Ctrl" },
            { Keys.Menu, "Left Alt" }, { Keys.LMenu, "Left Alt" }, { Keys.RMenu, "Right Alt" }, { Keys.CapsLock, "CapsLock" },
            { Keys.Up, "Up" }, { Keys.Down, "Down" }, { Keys.Left, "Left" }, { Keys.Right, "Right" },
            { Keys.Insert, "Insert" }, { Keys.Delete, "Delete" }, { Keys.Home, "Home" }, { Keys.End, "End" }, { Keys.PageUp, "PageUp" }, { Keys.PageDown, "PageDown" },
            { Keys.OemMinus, "-" }, { Keys.Oemplus, "=" }, { Keys.OemOpenBrackets, "[" }, { Keys.OemCloseBrackets, "]" }, { Keys.OemPipe, "\\" },
            { Keys.OemSemicolon, ";" }, { Keys.OemQuotes, "'" }, { Keys.Oemtilde, "`" }, { Keys.OemPeriod, "." }, { Keys.OemQuestion, "/" },
            { Keys.Add, "Keypad +" }, { Keys.Subtract, "Keypad -" }, { Keys.Multiply, "Keypad *" }, { Keys.Divide, "Keypad /" }, { Keys.Decimal, "Keypad ." },
        };
    }
}
