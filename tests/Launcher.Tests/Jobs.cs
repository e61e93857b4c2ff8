// A's jobs through MainWindow, behind the main.dol check: pages are built by their own builders.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using WarioLauncher.UI;
using static Launcher.Tests.H;

namespace Launcher.Tests;

/// <summary>
/// Each test opens a MainWindow, acts through its controls the way a user would, and then checks
/// the state the window shows or the files it wrote.
/// </summary>
public class Jobs
{
    /// <summary>
    /// Reads the private "_nav" field through Get. The tests index this list by page number, so
    /// Nav(w)[8] is the button they check on page 8.
    /// </summary>
    static List<Button> Nav(MainWindow w) => (List<Button>)Get(w, "_nav");
    /// <summary>
    /// A null Text reads as "", so a test can expect an empty status line on a page that shows
    /// none.
    /// </summary>
    static string Status(MainWindow w) => ((TextBlock)Get(w, "_status")).Text ?? "";

    [AvaloniaFact]
    public void Start_opens_Install_with_the_locked_pages_disabled()
    {
        var w = Open();
        Assert.Contains("v1.2.3", w.Title);
        // Page 7 is the page shown on open.
        Assert.Equal(7, Get(w, "_page"));
        // This checks the first nine buttons and keeps the indexes of the enabled ones. [7, 8]
        // means those two pages are reachable and every other page is locked.
        Assert.Equal([7, 8], Enumerable.Range(0, 9).Where(i => Nav(w)[i].IsEnabled));
    }

    [AvaloniaFact]
    public void Language_switch_saves_lang_and_rebuilds_on_the_same_page()
    {
        var w = Open();
        // The test moves off the start page first. That way the last assert shows the rebuild
        // stays on page 8 and does not fall back to page 7.
        Call(w, "ShowPage", 8);
        Click(w, "🌐  English  →  Español");
        // The choice is stored in the ini file under "lang" and takes effect right away: the nav
        // labels come back in Spanish.
        Assert.Equal("es", Ini().Get("lang", ""));
        Assert.Equal("Registro", Nav(w)[8].Content);
        Assert.Equal(8, Get(w, "_page"));
    }

    [AvaloniaFact]
    public void Home_intro_combo_writes_the_flag_and_the_banner_draws()
    {
        var w = Open(built: true);
        var home = Page(w, "BuildHome");
        // Setting the index is enough to fire the change handler. Choice 1 creates short_intro.txt
        // and reports it on the status line.
        Row<ComboBox>(home, "Intro").SelectedIndex = 1;
        Assert.True(File.Exists(Play("short_intro.txt")));
        Assert.EndsWith("short intro", Status(w));
        w.CaptureRenderedFrame(); // one tick may still show the frame before the page change: the second shows it
        using var fb = w.CaptureRenderedFrame()!.Lock(); // no banner image: the drawn curtain, violet at its top left
        // A pixel takes four bytes, so the pixel at row 4, column 224 starts at 4 * RowBytes + 224
        // * 4.
        var px = BitConverter.GetBytes(System.Runtime.InteropServices.Marshal.ReadInt32(fb.Address + 4 * fb.RowBytes + 224 * 4));
        // After sorting, index 0 is the smallest byte and index 3 the largest. The checks test
        // only the two middle bytes, which for the expected colour are 70 and 110.
        Array.Sort(px); // (70, 26, 110) in either byte order
        Assert.InRange(px[1], 55, 80);
        Assert.InRange(px[2], 95, 120);
    }

    [AvaloniaFact]
    public void Display_aspect_ratio_writes_aspect_mode_and_widescreen()
    {
        var w = Open();
        Row<ComboBox>(Page(w, "BuildDisplay"), "Aspect ratio").SelectedIndex = 0;
        // The fallback -1 differs from the expected 0, so this passes only if aspect_mode was
        // really written.
        Assert.Equal(0, Cfg().GetInt("video", "aspect_mode", -1));
        // The fallback is true, so a false result proves the key was written.
        Assert.False(Cfg().GetBool("video", "widescreen", true));
    }

    [AvaloniaFact]
    public void Graphics_copy_filter_is_stored_negated()
    {
        var w = Open();
        Row<CheckBox>(Page(w, "BuildGraphics"), "Original copy filter").IsChecked = true;
        // Checking the box stores the opposite value. The fallback true rules out a key that was
        // never written.
        Assert.False(Cfg().GetBool("video", "disable_copy_filter", true));
    }

    [AvaloniaFact]
    public void Audio_volume_is_saved_as_a_fraction_on_page_switch()
    {
        var w = Open();
        // The slider shows a percentage, and nothing is saved while the page stays open.
        Row<Slider>(Page(w, "BuildAudio"), "Master volume").Value = 40;
        // Leaving the page is what saves the volume, and 40 is stored as 0.4.
        Page(w, "BuildLog");
        Assert.Equal(0.4, Cfg().GetDouble("audio", "volume", 1));
    }

    [AvaloniaFact]
    public void Game_empty_saves_folder_removes_nand_root_and_restore_asks()
    {
        var w = Open();
        // A backup folder holding a save.bin gives Restore something to copy back.
        Directory.CreateDirectory(Play("UserData", "SaveBackups", "20200101_000000"));
        File.WriteAllText(Play("UserData", "SaveBackups", "20200101_000000", "save.bin"), "old");
        // nand_root starts out set, so the assert below shows that the empty box removed it.
        File.WriteAllText(Play("UserData", "Config.toml"), "[paths]\nnand_root = \"/x\"\n");
        var game = Page(w, "BuildGame");
        var box = Row<TextBox>(game, "Saves folder");
        box.Text = "";
        // The box saves on LostFocus, not on each change of Text, so the test raises that event
        // itself.
        box.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(InputElement.LostFocusEvent));
        // An empty folder removes the key rather than writing an empty path.
        Assert.Null(Cfg().GetRaw("paths", "nand_root"));
        Click(game, "Restore");
        // Answer clicks the named dialog button and returns the dialog's text: first the
        // confirmation, then the result.
        Assert.StartsWith("Restore this backup?", Answer(w, "Yes"));
        Assert.Equal("Saves restored.", Answer(w, "OK"));
        // With nand_root removed, the restored save lands under the default UserData/NAND tree.
        Assert.Equal("old", File.ReadAllText(Play("UserData", "NAND", "title", "00010000", "52574c45", "data", "save.bin")));
    }

    [AvaloniaFact]
    public void Controls_key_box_refuses_a_key_of_another_action_and_takes_a_free_one()
    {
        var w = Open();
        var page = Page(w, "BuildControls");
        // The third KeyCapture on the page is the one for the Down action.
        var down = page.GetLogicalDescendants().OfType<KeyCapture>().ElementAt(2);
        void Press(Key k)
        {
            // The box must be on screen and laid out before TranslatePoint can give a point inside
            // it. RunJobs handles the pending layout.
            down.BringIntoView();
            Dispatcher.UIThread.RunJobs();
            var at = down.TranslatePoint(new Point(5, 5), w)!.Value;
            // The click arms the box, so the key press that follows is captured.
            w.MouseDown(at, MouseButton.Left);
            w.MouseUp(at, MouseButton.Left);
            w.KeyPress(k, RawInputModifiers.None, PhysicalKey.None, null);
        }
        Press(Key.W);
        // W belongs to Up, so the box refuses it and keeps its shown value.
        Assert.Equal("Down", down.Value);
        Assert.Contains(page.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "The W key is already assigned to “Up”. Clear it there first (right-click).");
        Press(Key.X);
        // X is free, and the stored binding becomes "X,S".
        Assert.Equal("X,S", Cfg().GetString("keyboard", "down"));
    }

    [AvaloniaFact]
    public void Controls_pad_combo_refuses_a_button_of_another_action_and_reverts()
    {
        var w = Open();
        var page = Page(w, "BuildControls");
        // The fifth ComboBox on the page is Down's gamepad choice.
        var downPad = page.GetLogicalDescendants().OfType<ComboBox>().ElementAt(4);
        downPad.SelectedItem = ((IEnumerable<Choice>)downPad.ItemsSource!).First(c => (string)c.Value == "dpup");
        // Picking Up's button makes the combo switch back to its previous choice, "dpdown".
        Assert.Equal("dpdown", ((Choice)downPad.SelectedItem!).Value);
        // Nothing is written for the refused choice.
        Assert.Null(Cfg().GetRaw("gamepad", "playstation_down"));
        Assert.Contains(page.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text!.Contains("is already assigned to “Up”"));
    }

    [AvaloniaFact]
    public void Advanced_close_on_start_and_clear_shader_cache()
    {
        var w = Open();
        Directory.CreateDirectory(Play("UserData", "Cache"));
        // Two of these files are deleted and keep.txt stays, which is where the count of 2 comes
        // from.
        foreach (var f in new[] { "a.db", "b.db-wal", "keep.txt" }) File.WriteAllText(Play("UserData", "Cache", f), "");
        var adv = Page(w, "BuildAdvanced");
        Row<CheckBox>(adv, "Close the launcher when the game starts").IsChecked = true;
        // This option is stored in the ini file, not in Config.toml.
        Assert.True(Ini().GetBool("close_on_start", false));
        Click(adv, "Clear the shader cache");
        Answer(w, "Yes");
        Assert.Equal("Files deleted: 2", Answer(w, "OK"));
        Assert.Equal(["keep.txt"], Directory.GetFiles(Play("UserData", "Cache")).Select(Path.GetFileName));
    }

    [AvaloniaFact]
    public void Log_page_shows_the_newest_console_log()
    {
        var w = Open();
        // "a" is written now and "b" five minutes earlier. Although "b" sorts after "a", the page
        // has to pick by write time and show "a".
        foreach (var (dir, age) in new[] { ("a", 0), ("b", 5) })
        {
            Directory.CreateDirectory(Play("UserData", "Logs", dir));
            File.WriteAllText(Play("UserData", "Logs", dir, "console.log"), dir);
            File.SetLastWriteTimeUtc(Play("UserData", "Logs", dir, "console.log"), DateTime.UtcNow.AddMinutes(-age));
        }
        Click(w, "Log");
        Assert.Equal("a", w.GetLogicalDescendants().OfType<TextBox>().Single().Text);
    }

    [AvaloniaFact]
    public void Status_line_sums_up_the_settings_and_is_empty_until_built()
    {
        var w = Open(built: true);
        // This file makes the status line read 720p for a 1.5 resolution multiplier, 16:9 for
        // aspect_mode 1, and Windowed for "windowed".
        File.WriteAllText(Play("UserData", "Config.toml"), "[video]\nresolution_multiplier = 1.5\naspect_mode = 1\ndisplay_mode = \"windowed\"\n");
        Call(w, "ShowPage", 8);
        Assert.Equal("720p  ·  16:9  ·  Windowed  ·  skippable intro", Status(w));
        // Once this file is gone, showing the page again clears the status line.
        File.Delete(Play("WarioRecomp"));
        Call(w, "ShowPage", 8);
        Assert.Equal("", Status(w));
    }

    [AvaloniaFact]
    public void Quick_rebuild_runs_the_build_script_and_saves_the_built_version()
    {
        var w = Open(built: true);
        // The game folder starts with a main.dol from an earlier build already in it.
        foreach (var d in new[] { "game", "nb-linux", "generated" }) Directory.CreateDirectory(Path.Combine(Root, d));
        File.WriteAllText(Path.Combine(Root, "game", "main.dol"), "a previous build's copy");
        Call(w, "ShowPage", 7);
        Click(w, "Quick rebuild");
        Assert.StartsWith("Done!", Answer(w, "OK"));
        // args.txt under Root records the arguments the quick rebuild passed to the build script.
        Assert.Equal("--skip-run --lang en --skip-tools --skip-translate", File.ReadAllText(Path.Combine(Root, "args.txt")).Trim());
        // The saved version is the same 1.2.3 that appears in the window title.
        Assert.Equal("1.2.3", File.ReadAllText(Play("built_version.txt")));
        Assert.Contains("Build done", ((TextBox)Get(w, "_buildLog")).Text);
    }
}
