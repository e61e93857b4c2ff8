/*
 * The launcher's message boxes: Info (OK), Ask (Yes / No) and Progress (no buttons, closes itself when its work
 * ends). Each is a small modal window owned by the given window, in the launcher's colors.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace WarioLauncher.UI;

public static class Dialogs
{
    public static Task Info(Window owner, string text) =>
        Make(owner, text, (Loc.T("Aceptar", "OK"), true)).ShowDialog<bool>(owner);

    public static Task<bool> Ask(Window owner, string text) =>
        Make(owner, text, (Loc.T("Sí", "Yes"), true), (Loc.T("No", "No"), false)).ShowDialog<bool>(owner);

    /// <summary>Shows the text while <paramref name="work"/> runs and returns its result.</summary>
    public static async Task<T> Progress<T>(Window owner, string text, Func<Task<T>> work)
    {
        var w = Make(owner, text);
        ((StackPanel)w.Content!).Children.Add(new ProgressBar { IsIndeterminate = true, Width = 360, Margin = new Thickness(0, 16, 0, 0) });
        var shown = w.ShowDialog(owner);
        try { return await work(); }
        finally { w.Close(); await shown; }
    }

    static Window Make(Window owner, string text, params (string Text, bool Result)[] buttons)
    {
        var w = new Window
        {
            Title = owner.Title, SizeToContent = SizeToContent.WidthAndHeight, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = WarioTheme.Back,
        };
        var panel = new StackPanel { Margin = new Thickness(24), MinWidth = 320 };
        panel.Children.Add(new TextBlock { Text = text, Foreground = WarioTheme.Text, FontSize = 14, TextWrapping = TextWrapping.Wrap, MaxWidth = 520 });
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10 };
        foreach (var (label, result) in buttons)
        {
            var b = new Button { Content = label, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
            b.Click += (_, _) => w.Close(result);
            row.Children.Add(b);
        }
        if (buttons.Length > 0) { row.Margin = new Thickness(0, 20, 0, 0); panel.Children.Add(row); }
        w.Content = panel;
        return w;
    }
}
