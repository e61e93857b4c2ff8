/*
 * A keyboard box of the Controls table. Click it and press a key: the key's SDL name (the name the port reads in
 * Config.toml's [keyboard]) becomes its value, unless Validate refuses it. Right-click clears it, Escape cancels.
 * The window hands the key press to the box that waits for one (Active).
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace WarioLauncher.UI;

public sealed class KeyCapture : Border
{
    static KeyCapture _active;
    readonly TextBlock _text = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

    public string Value { get; private set; }
    public event Action Changed;
    /// <summary>Null accepts the key name; any text refuses it and is sent to <see cref="Rejected"/>.</summary>
    public Func<string, string> Validate;
    public static event Action<string> Rejected;

    /// <summary>The box waiting for a key, or null.</summary>
    public static KeyCapture Active
    {
        get => _active;
        set { var old = _active; _active = value; old?.Show(); value?.Show(); }
    }

    public IBrush TextColor { get => _text.Foreground; set => _text.Foreground = value; }

    public KeyCapture(string value)
    {
        Value = value;
        Height = 32;
        MinWidth = 90;
        Background = WarioTheme.Field;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(4);
        Cursor = new Cursor(StandardCursorType.Hand);
        _text.Foreground = WarioTheme.Text;
        Child = _text;
        Show();
    }

    void Show()
    {
        bool waiting = _active == this;
        BorderBrush = waiting ? WarioTheme.Gold : WarioTheme.FieldBorder;
        _text.Text = waiting ? Loc.T("Pulsa una tecla…", "Press a key…") : Value.Length > 0 ? Value : "—";
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        e.Handled = true;
        if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
        {
            if (_active == this) Active = null;
            Set("");
        }
        else Active = this;
    }

    public void Deliver(Key key)
    {
        if (key == Key.Escape) { Active = null; return; }
        string name = KeyName(key);
        if (name == null) return; // not a key the port knows: keep waiting
        Active = null;
        string refusal = Validate?.Invoke(name);
        if (refusal != null) Rejected?.Invoke(refusal);
        else Set(name);
    }

    void Set(string value)
    {
        if (value == Value) return;
        Value = value;
        Show();
        Changed?.Invoke();
    }

    // SDL key names: letters, digits and F-keys by pattern, the rest from the table (no comma: it separates the list).
    static string KeyName(Key k)
    {
        if (k >= Key.A && k <= Key.Z) return k.ToString();
        if (k >= Key.D0 && k <= Key.D9) return ((int)(k - Key.D0)).ToString();
        if (k >= Key.NumPad0 && k <= Key.NumPad9) return "Keypad " + (int)(k - Key.NumPad0);
        if (k >= Key.F1 && k <= Key.F12) return k.ToString();
        return Names.TryGetValue(k, out var n) ? n : null;
    }

    static readonly Dictionary<Key, string> Names = new()
    {
        [Key.Space] = "Space", [Key.Return] = "Return", [Key.Back] = "Backspace", [Key.Tab] = "Tab",
        [Key.LeftShift] = "Left Shift", [Key.RightShift] = "Right Shift", [Key.LeftCtrl] = "Left Ctrl", [Key.RightCtrl] = "Right Ctrl",
        [Key.LeftAlt] = "Left Alt", [Key.RightAlt] = "Right Alt", [Key.CapsLock] = "CapsLock",
        [Key.Up] = "Up", [Key.Down] = "Down", [Key.Left] = "Left", [Key.Right] = "Right",
        [Key.Insert] = "Insert", [Key.Delete] = "Delete", [Key.Home] = "Home", [Key.End] = "End", [Key.PageUp] = "PageUp", [Key.PageDown] = "PageDown",
        [Key.OemMinus] = "-", [Key.OemPlus] = "=", [Key.OemOpenBrackets] = "[", [Key.OemCloseBrackets] = "]", [Key.OemPipe] = "\\",
        [Key.OemSemicolon] = ";", [Key.OemQuotes] = "'", [Key.OemTilde] = "`", [Key.OemPeriod] = ".", [Key.OemQuestion] = "/",
        [Key.Add] = "Keypad +", [Key.Subtract] = "Keypad -", [Key.Multiply] = "Keypad *", [Key.Divide] = "Keypad /", [Key.Decimal] = "Keypad .",
    };
}
