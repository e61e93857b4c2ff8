// Shared setup of A's tests: the headless app (the launcher's own App), a temp port folder that the launcher finds
// as its own (its base directory is pointed at <port>/launcher/), and helpers to reach pages and answer dialogs.
using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using WarioLauncher.Core;
using WarioLauncher.UI;

[assembly: AvaloniaTestApplication(typeof(Launcher.Tests.H))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests;

public static class H
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public static string Root = "";
    public static string Play(params string[] p) => Path.Combine([Root, "Play", .. p]);
    public static TomlFile Cfg() => new(Play("UserData", "Config.toml"));
    public static LauncherSettings Ini() => new(Play("UserData", "launcher.ini"));

    /// <summary>A temp folder, removed when the tests end.</summary>
    public static string Tmp()
    {
        var d = Directory.CreateTempSubdirectory("wl-").FullName;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(d, true); } catch { } };
        return d;
    }

    /// <summary>A fresh port (tools/build-wario.sh, version.json 1.2.3; with the game exe when built) and its window.</summary>
    public static MainWindow Open(bool built = false)
    {
        Root = Tmp();
        Directory.CreateDirectory(Path.Combine(Root, "tools"));
        File.WriteAllText(Path.Combine(Root, "tools", "build-wario.sh"), "cd \"$(dirname \"$0\")/..\"; mkdir -p build-logs; echo \"$*\" > args.txt\n"
            + "echo '2025-01-01 00:00:00  Build done' >> build-logs/status.txt; touch Play/WarioRecomp\n");
        File.WriteAllText(Path.Combine(Root, "version.json"), "{ \"version\": \"1.2.3\" }");
        Directory.CreateDirectory(Play("UserData"));
        if (built) File.WriteAllText(Play("WarioRecomp"), "");
        return Show();
    }

    /// <summary>The window of the port at Root.</summary>
    public static MainWindow Show()
    {
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", Path.Combine(Root, "launcher") + "/");
        var w = new MainWindow();
        w.Show();
        Dispatcher.UIThread.RunJobs();
        return w;
    }

    public static object Get(object o, string field) => o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;
    public static object Call(MainWindow w, string method, params object[] args) =>
        typeof(MainWindow).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(w, args)!;

    /// <summary>Builds a page with its private builder and shows it in the window's page area.</summary>
    public static Control Page(MainWindow w, string builder)
    {
        var page = (Control)Call(w, builder);
        ((Border)Get(w, "_content")).Child = page;
        Dispatcher.UIThread.RunJobs();
        return page;
    }

    /// <summary>The first T in the page row labelled so.</summary>
    public static T Row<T>(Control page, string label) => page.GetLogicalDescendants().OfType<Grid>()
        .First(g => g.Children.OfType<TextBlock>().FirstOrDefault()?.Text == label).GetLogicalDescendants().OfType<T>().First();

    public static void Click(ILogical root, string text)
    {
        root.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == text).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Waits for the window's dialog with that button (not a Progress one), presses it and returns its text.</summary>
    public static string Answer(Window w, string button)
    {
        Window d = null;
        Until(() => (d = w.OwnedWindows.LastOrDefault(o => o.GetLogicalDescendants().OfType<Button>().Any(b => b.Content as string == button))) != null);
        var text = d.GetLogicalDescendants().OfType<TextBlock>().First().Text!;
        Click(d, button);
        Until(() => !w.OwnedWindows.Contains(d));
        return text;
    }

    public static void Until(Func<bool> done)
    {
        var t = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(t.Elapsed.TotalSeconds < 30, "timed out");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }
}
