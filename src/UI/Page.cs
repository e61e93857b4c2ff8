/*
 * Builds settings pages as a ScrollViewer wrapping one vertical StackPanel, to which callers
 * append headers, sections, rows and grids in display order; a Page converts implicitly to that
 * ScrollViewer for hosting. The spacing under each row depends on call order, because Desc adjusts
 * the margin of whichever child was added last. WarioTheme holds shared colors and brushes, and
 * its Apply pins Fluent to dark and overrides its button, combo and text-box resources. App
 * applies the theme in Initialize, then installs a UI-thread error handler that logs and shows a
 * dialog, and opens the main window. Choice pairs a display label with a value for combo items.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using WarioLauncher.Core;

namespace WarioLauncher.UI;

/// <summary>
/// Scrollable settings page with aligned label|control rows: one two-column grid per
/// Row/Check/Slider/Folder so every control and its description line up,
/// independent of label length.
/// </summary>
public sealed class Page
{
    /// <summary>
    /// Fixed width of the label column in every RowGrid, so controls on separate rows start at the
    /// same x even though each row is its own Grid. A 10-character label and a 40-character label
    /// both leave the control at 328.
    /// </summary>
    private const double LabelWidth = 328;
    /// <summary>
    /// Wrap limit for labels, descriptions and the section divider, kept below the panel's 900
    /// MaxWidth.
    /// </summary>
    private const double MaxText = 820;

    private readonly StackPanel _panel = new()
    {
        Margin = new Thickness(32, 24, 32, 24),
        MaxWidth = 900,
        HorizontalAlignment = HorizontalAlignment.Stretch
    };

    /// <summary>
    /// This is the object a Page hands out, and its detach event is what Slider uses to flush
    /// unsaved values.
    /// </summary>
    private readonly ScrollViewer _scroll;

    public Page()
    {
        _scroll = new ScrollViewer
        {
            Background = WarioTheme.Back,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            AllowAutoHide = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Content = _panel
        };
    }

    /// <summary>
    /// Returns the ScrollViewer rather than the inner panel, so hosting a Page places the whole
    /// scrollable surface. Slider's flush only runs when this same ScrollViewer leaves the visual
    /// tree.
    /// </summary>
    public static implicit operator Control(Page p) => p._scroll;

    public void Add(Control c) => _panel.Children.Add(c);

    /// <summary>
    /// A null color falls back to the Text brush. Wrapping together with MaxWidth makes long text
    /// break at 820 instead of widening the row.
    /// </summary>
    public static TextBlock Label(string text, IBrush? color = null, double size = 13.5,
        FontWeight weight = FontWeight.Normal) =>
        new() { Text = text, Foreground = color ?? WarioTheme.Text, FontSize = size,
            FontWeight = weight, TextWrapping = TextWrapping.Wrap, MaxWidth = MaxText };

    /// <summary>
    /// The title is uppercased with the invariant culture, so the result does not depend on the
    /// user's locale.
    /// </summary>
    public void Header(string title, string subtitle)
    {
        Add(Label(title.ToUpperInvariant(), WarioTheme.Text, 26, FontWeight.Black));
        var sub = Label(subtitle, WarioTheme.Muted);
        sub.Margin = new Thickness(0, 6, 0, 10);
        Add(sub);
    }

    public void Section(string name)
    {
        var title = Label(name.ToUpperInvariant(), WarioTheme.Gold, 15, FontWeight.Bold);
        title.Margin = new Thickness(0, 18, 0, 6);
        Add(title);
        // A 1-pixel-high Border acts as the horizontal rule under the section title.
        Add(new Border
        {
            Height = 1, Background = WarioTheme.FieldBorder,
            Margin = new Thickness(0, 0, 0, 10), MaxWidth = MaxText,
            HorizontalAlignment = HorizontalAlignment.Stretch
        });
    }

    /// <summary>
    /// Left-aligning the control keeps it at its natural width instead of stretching across the
    /// star column.
    /// </summary>
    private Grid RowGrid(string label, Control control)
    {
        var g = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions($"{LabelWidth},*"),
            Margin = new Thickness(0, 3, 0, 3)
        };
        var l = Label(label);
        l.VerticalAlignment = VerticalAlignment.Center;
        l.Margin = new Thickness(0, 0, 12, 0);
        Grid.SetColumn(l, 0);
        g.Children.Add(l);
        control.HorizontalAlignment = HorizontalAlignment.Left;
        control.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1);
        g.Children.Add(control);
        return g;
    }

    /// <summary>
    /// A null or empty desc adds no text and only tightens the row's margin.
    /// </summary>
    public void Row(string label, Control control, string? desc = null)
    {
        Add(RowGrid(label, control));
        Desc(desc);
    }

    /// <summary>
    /// Only IsChecked changes reach onChange, and a null (indeterminate) state is reported as
    /// false. IsChecked is set in the initializer before the handler is attached, so the starting
    /// value never fires onChange.
    /// </summary>
    public CheckBox Check(string label, bool value, Action<bool> onChange, string? desc = null)
    {
        var cb = new CheckBox { IsChecked = value };
        cb.PropertyChanged += (_, e) =>
        {
            if (e.Property == ToggleButton.IsCheckedProperty) onChange(cb.IsChecked == true);
        };
        Add(RowGrid(label, cb));
        Desc(desc);
        return cb;
    }

    /// <summary>
    /// Values run from 0 to 100 with whole-number ticks. onChange receives the rounded value once
    /// movement stops, not on every step.
    /// </summary>
    public void Slider(string label, int value, Action<int> onChange)
    {
        var sl = new Slider
        {
            Minimum = 0, Maximum = 100, Value = value, Width = 300,
            SmallChange = 5, LargeChange = 10, IsSnapToTickEnabled = true, TickFrequency = 1
        };
        // The first label shows the value as passed in; after that the Value handler rewrites it.
        var pct = Label($"{value}%", WarioTheme.Gold);
        pct.VerticalAlignment = VerticalAlignment.Center;
        pct.Margin = new Thickness(12, 0, 0, 0);
        var inner = new StackPanel { Orientation = Orientation.Horizontal };
        inner.Children.Add(sl);
        inner.Children.Add(pct);

        // Trailing-only debounce (100 Hz mouse polling would spray saves/dispatches).
        bool pending = false;
        // Every Value change restarts this 300 ms timer, so only the last change in a burst saves.
        // For example, changes at 0, 50 and 100 ms produce a single onChange at about 400 ms.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        timer.Tick += (_, _) =>
        {
            // Stopping in Tick makes the timer fire once per burst instead of repeating.
            timer.Stop();
            pending = false;
            onChange((int)Math.Round(sl.Value));
        };
        sl.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty) return;
            // The percentage text updates on every change, so the display stays live while the
            // save waits.
            pct.Text = $"{(int)Math.Round(sl.Value)}%";
            pending = true;
            timer.Stop();
            timer.Start();
        };
        // Page switch fires no slider events: flush the pending save, then halt the timer.
        _scroll.DetachedFromVisualTree += (_, _) =>
        {
            timer.Stop();
            if (pending) { pending = false; onChange((int)Math.Round(sl.Value)); }
        };
        Add(RowGrid(label, inner));
        // No description is passed, so this only sets the row's margin.
        Desc(null);
    }

    /// <summary>
    /// Typed text commits when the box loses focus. It is trimmed, and an empty result is dropped
    /// unless allowEmpty is set. Browse passes the current text to pick; a null or empty return
    /// counts as a cancel and changes nothing.
    /// </summary>
    public void Folder(string label, string value, Action<string> onSet,
                       Func<string, Task<string?>> pick, string desc,
                       bool allowEmpty = false)
    {
        var box = new TextBox { Text = value, Width = 300 };
        box.LostFocus += (_, _) =>
        {
            // For example, "  saves  " commits as "saves", and a box holding only spaces commits
            // nothing when allowEmpty is false.
            string w = (box.Text ?? "").Trim();
            if (allowEmpty || w.Length > 0) onSet(w);
        };
        var browse = new Button
        {
            Content = Loc.T("Examinar…", "Browse…"), Margin = new Thickness(8, 0, 0, 0)
        };
        browse.Click += async (_, _) =>
        {
            string? p = await pick(box.Text!);
            // After a pick, the box text and onSet both receive the same path, so the box matches
            // what was saved.
            if (!string.IsNullOrEmpty(p)) { box.Text = p; onSet(p); }
        };
        var open = new Button
        {
            Content = Loc.T("Abrir", "Open"), Margin = new Thickness(8, 0, 0, 0)
        };
        // Open does nothing when the text does not name an existing directory.
        open.Click += (_, _) => { if (Directory.Exists(box.Text)) Platform.OpenFolder(box.Text); };

        var inner = new StackPanel { Orientation = Orientation.Horizontal };
        inner.Children.Add(box);
        inner.Children.Add(browse);
        inner.Children.Add(open);
        Add(RowGrid(label, inner));
        Desc(desc);
    }

    /// <summary>
    /// Returns the TextBlock so the caller can later change its text or brush, for example to
    /// report a status.
    /// </summary>
    public TextBlock Info(string text, IBrush color)
    {
        var t = Label(text, color);
        t.Margin = new Thickness(0, 2, 0, 8);
        Add(t);
        return t;
    }

    /// <summary>
    /// The WrapPanel moves buttons to a new line when the page is too narrow. Each button runs its
    /// own Action on click.
    /// </summary>
    public void Buttons(params (string Text, Action Act)[] buttons)
    {
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 4, 0, 10) };
        foreach (var (text, act) in buttons)
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 10, 6) };
            b.Click += (_, _) => act();
            wrap.Children.Add(b);
        }
        Add(wrap);
    }

    // ── Mapping grid: action | keyboard | pad ──
    // Columns mirror [label | KB | K2 | Pad | P2]; slots without a column are
    // left empty.
    private static Grid ControlsGrid() => new()
    {
        ColumnDefinitions = new ColumnDefinitions("1.6*,*,*,1.3*,1.3*"),
        Margin = new Thickness(0, 2, 0, 2)
    };

    /// <summary>
    /// Header cells go only in columns 0, 1 and 3. The keyboard heading sits over the first key
    /// column and the pad heading over the first pad column, leaving columns 2 and 4 blank.
    /// </summary>
    public void ControlsHeader(string action, string kb, string pad)
    {
        var g = ControlsGrid();
        void Put(string t, int col)
        {
            // The header text uses gold, 13 pt and bold, unlike the row labels below it.
            var h = Label(t, WarioTheme.Gold, 13, FontWeight.Bold);
            Grid.SetColumn(h, col);
            g.Children.Add(h);
        }
        Put(action, 0);
        Put(kb, 1);
        Put(pad, 3);
        g.Margin = new Thickness(0, 0, 0, 6);
        Add(g);
    }

    /// <summary>
    /// k1, k2, p1 and p2 go into columns 1 to 4 in that order. Each control's margin, width,
    /// minimum width and alignment are overwritten so that it fills its column.
    /// </summary>
    public void ControlsRow(string label, Control k1, Control k2, Control p1, Control p2)
    {
        var g = ControlsGrid();
        var l = Label(label);
        l.VerticalAlignment = VerticalAlignment.Center;
        l.Margin = new Thickness(0, 0, 8, 0);
        Grid.SetColumn(l, 0);
        g.Children.Add(l);
        int col = 1;
        foreach (Control c in new[] { k1, k2, p1, p2 })
        {
            c.Margin = new Thickness(0, 0, 6, 0);
            c.Width = double.NaN; // fill the starred GridLength column
            // A zero MinWidth lets the control shrink with its star column when the window
            // narrows.
            c.MinWidth = 0;
            c.HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid.SetColumn(c, col++);
            g.Children.Add(c);
        }
        Add(g);
    }

    /// <summary>
    /// Works on the last child of the panel, so it must be called right after a row is added; every
    /// caller does this.
    /// </summary>
    private void Desc(string? desc)
    {
        if (string.IsNullOrEmpty(desc))
        {
            var kids = _panel.Children;
            // Replaces the grid's 3/3 margin with 3/6 so that rows without a description still get
            // a little extra space below.
            kids[kids.Count - 1].Margin = new Thickness(0, 3, 0, 6);
            return;
        }
        // With a description, a muted 12 pt line follows the row, and its 10-pixel bottom margin
        // separates it from the next row.
        var d = Label(desc, WarioTheme.Muted, 12);
        d.Margin = new Thickness(0, 0, 0, 10);
        Add(d);
    }
}

/// <summary>
/// Ultra Dark Purple theme: #180e22 base, #100918 sidebar,
/// #2c1c3e fields, #543870 borders, #f6c426 gold accent, #7634aa primary,
/// #f0eaf8 text, #a092b6 labels.
/// </summary>
public static class WarioTheme
{
    public static readonly Color BackC = Color.FromRgb(0x18, 0x0E, 0x22);
    public static readonly Color SideC = Color.FromRgb(0x10, 0x09, 0x18);
    public static readonly Color SideHoverC = Color.FromRgb(0x26, 0x16, 0x36);
    public static readonly Color FieldC = Color.FromRgb(0x2C, 0x1C, 0x3E);
    public static readonly Color FieldBorderC = Color.FromRgb(0x54, 0x38, 0x70);
    public static readonly Color GoldC = Color.FromRgb(0xF6, 0xC4, 0x26);
    public static readonly Color GoldDarkC = Color.FromRgb(0xC4, 0x92, 0x12);
    public static readonly Color PurpleC = Color.FromRgb(0x76, 0x34, 0xAA);
    public static readonly Color TextC = Color.FromRgb(0xF0, 0xEA, 0xF8);
    public static readonly Color MutedC = Color.FromRgb(0xA0, 0x92, 0xB6);

    /// <summary>
    /// Each brush is created once and shared by every control that uses it.
    /// </summary>
    public static readonly IBrush Back = new SolidColorBrush(BackC);
    public static readonly IBrush Side = new SolidColorBrush(SideC);
    public static readonly IBrush SideHover = new SolidColorBrush(SideHoverC);
    public static readonly IBrush Field = new SolidColorBrush(FieldC);
    public static readonly IBrush FieldBorder = new SolidColorBrush(FieldBorderC);
    public static readonly IBrush Gold = new SolidColorBrush(GoldC);
    public static readonly IBrush Purple = new SolidColorBrush(PurpleC);
    public static readonly IBrush Text = new SolidColorBrush(TextC);
    public static readonly IBrush Muted = new SolidColorBrush(MutedC);
    public static readonly IBrush Bad = new SolidColorBrush(Color.FromRgb(0xF0, 0x60, 0x60));
    public static readonly IBrush Good = new SolidColorBrush(Color.FromRgb(0x78, 0xD6, 0x78));
    public static readonly IBrush DarkText = new SolidColorBrush(Color.FromRgb(0x28, 0x10, 0x3C));
    public static readonly IBrush LogBack = new SolidColorBrush(Color.FromRgb(0x0C, 0x08, 0x12));
    public static readonly IBrush Disabled = new SolidColorBrush(Color.FromRgb(0x5A, 0x4E, 0x6C));

    /// <summary>
    /// Avalonia tries these families in order and uses the first one installed.
    /// </summary>
    public static readonly FontFamily Mono =
        new("Consolas, DejaVu Sans Mono, Liberation Mono, monospace");

    /// <summary>
    /// App-level resource overrides: retemplating these theme resources flows to every
    /// control that references the key.
    /// </summary>
    public static void Apply(Application app)
    {
        // The launcher has no light mode: pin Fluent to its dark variant so the uncustomized
        // pieces (menu popups, tooltips, pickers) match the purple surfaces.
        app.RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;

        // Fluent supplies the control templates. The assignments below replace the values of
        // resource keys those templates read.
        app.Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());

        // Accent, Button and ComboBox resources.
        var res = app.Resources;
        // Keys are assigned by indexer, so an existing value is overwritten rather than causing an
        // error.
        res["SystemAccentColor"] = GoldC;
        res["SystemAccentColorLight1"] = GoldC;
        res["SystemAccentColorDark1"] = GoldDarkC;
        res["ButtonBackground"] = Field;
        res["ButtonBackgroundPointerOver"] = SideHover;
        res["ButtonBackgroundPressed"] = Purple;
        res["ButtonForeground"] = Text;
        res["ButtonForegroundPointerOver"] = Text;
        res["ButtonForegroundPressed"] = Text;
        res["ButtonBorderBrush"] = FieldBorder;
        res["ButtonBorderBrushPointerOver"] = Gold;

        res["ComboBoxBackground"] = Field;
        res["ComboBoxBackgroundPointerOver"] = SideHover;
        res["ComboBoxBorderBrush"] = FieldBorder;
        res["ComboBoxDropDownBackground"] = Field;

        // TextControlBackground* is what TextBox actually consumes —
        // there is no TextBoxBackground resource.
        res["TextControlBackground"] = Field;
        res["TextControlBackgroundPointerOver"] = Field;
        res["TextControlBackgroundFocused"] = Field;
        res["TextControlBorderBrush"] = FieldBorder;
        res["TextControlForeground"] = Text;
        res["TextControlForegroundFocused"] = Text;
        res["TextControlForegroundPointerOver"] = Text;
    }
}

public sealed class App : Application
{
    /// <summary>
    /// The theme is applied here, before any window is built, so the first window already uses it.
    /// </summary>
    public override void Initialize() => WarioTheme.Apply(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // UI-thread exceptions: log them, surface a dialog, keep the app alive.
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            // Marking the exception handled stops the dispatcher from ending the app.
            e.Handled = true;
            // The log is written next to the executable and appended to, so earlier entries are
            // kept; each entry ends with a blank line.
            string log = Path.Combine(AppContext.BaseDirectory, "launcher-error.log");
            try
            {
                File.AppendAllText(log,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {e.Exception}"
                    + Environment.NewLine + Environment.NewLine);
            }
            catch { }
            // The dialog appears only under the classic desktop lifetime and once a main window
            // exists; otherwise the error is only logged.
            if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes
                    .IClassicDesktopStyleApplicationLifetime d && d.MainWindow is not null)
                Dialogs.Info(d.MainWindow,
                    Loc.T("Error inesperado (anotado en ", "Unexpected error (written to ")
                    + $"{log}):\n\n{e.Exception.Message}");
        };

        // MainWindow is only created when running under the classic desktop lifetime.
        if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes
                .IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();

        // The base call comes after MainWindow is set.
        base.OnFrameworkInitializationCompleted();
    }
}

/// <summary>Combo entry with a free-form display label.</summary>
public sealed class Choice
{
    public readonly string Label;
    /// <summary>
    /// Value can be of any type; callers get it back from the selected Choice.
    /// </summary>
    public readonly object Value;

    public Choice(string label, object value)
    {
        Label = label;
        Value = value;
    }

    /// <summary>
    /// Items controls without a data template show ToString, so the combo displays Label while the
    /// selected item still carries Value.
    /// </summary>
    public override string ToString() => Label;
}
