// One test per job of B (start, language, the settings pages), then its rules: refusals in the Controls table,
// backups, the old TomlFile. Jobs on the host stand-ins (build, disc import, updates) are in Host.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WarioLauncher;
using Xunit;

/// <summary>
/// Each test checks one job through the window's private state, read by the field names _page, _nav
/// and _status, and through the files written to the config and settings paths. Later tests cover
/// the rules behind those jobs: refused bindings on the controls page, pruning and restoring save
/// backups, and how TomlFile edits keep the rest of a file.
/// </summary>
public class Jobs : H
{
    [Fact]
    public void Start_OpensOnInstall_WithCodeVersion()
    {
        Open();
        Assert.Contains("v1.2.3", F.Text);
        // Page index 7 must agree with the selected eighth navigation button and with the INSTALL
        // label below, so changing the start page means changing all three checks.
        Assert.Equal(7, Get<int>(F, "_page"));
        Assert.True(Get<List<SideButton>>(F, "_nav")[7].Selected);
        Assert.Contains(All(F).OfType<Label>(), l => l.Text == "INSTALL");
    }

    /// <summary>
    /// The language is switched from page 8, and the page index must still be 8 afterwards. The
    /// first navigation button showing Inicio proves the navigation texts were rebuilt in the new
    /// language, not just the setting written.
    /// </summary>
    [Fact]
    public void LanguageSwitch_SavesLang_SamePage()
    {
        Open();
        Get<List<SideButton>>(F, "_nav")[8].PerformClick();
        // The button is found by text that contains both language names, so renaming either
        // language breaks this lookup.
        All(F).OfType<FlatBtn>().First(b => b.Text.Contains("English  →  Español")).PerformClick();
        Pump();
        Assert.Contains("lang=es", Read(Ini));
        Assert.Equal(8, Get<int>(F, "_page"));
        Assert.Equal("Inicio", Get<List<SideButton>>(F, "_nav")[0].Text);
    }

    /// <summary>
    /// An empty executable is written into the Play folder before the page is built. Picking Short
    /// must then create short_intro.txt and end the status text with "short intro".
    /// </summary>
    [Fact]
    public void Home_Banner_IntroComboWritesFlag()
    {
        File.WriteAllText(Path.Combine(Play, "WarioRecomp.exe"), "");
        Control p = Page("BuildHome");
        Assert.Single(p.Controls.OfType<Banner>());
        Pick(Row<DarkCombo>(p, "Intro")[0], "Short");
        Assert.True(File.Exists(Path.Combine(Play, "short_intro.txt")));
        Assert.EndsWith("short intro", Get<Label>(F, "_status").Text);
    }

    /// <summary>
    /// A stored 1000 × 700 size must show as the combo text with a "(current)" suffix. Picking 1280
    /// × 720 must write width and height on adjacent lines with CRLF endings.
    /// </summary>
    [Fact]
    public void Display_StoredSizeShownAsCurrent_PickWritesBoth()
    {
        File.WriteAllText(Cfg, "[video]\nwindow_width = 1000\nwindow_height = 700\n");
        DarkCombo c = Row<DarkCombo>(Page("BuildDisplay"), "Window size")[0];
        Assert.Equal("1000 × 700 (current)", c.Text);
        Pick(c, "1280 × 720");
        Assert.Contains("window_width = 1280\r\nwindow_height = 720", Read(Cfg));
    }

    /// <summary>
    /// The checkbox is the inverse of disable_copy_filter. With no key stored it starts unchecked,
    /// and checking it writes the value false.
    /// </summary>
    [Fact]
    public void Graphics_CopyFilterStoredNegated()
    {
        CheckBox cb = Row<CheckBox>(Page("BuildGraphics"), "Original copy filter")[0];
        Assert.False(cb.Checked);
        cb.Checked = true;
        Assert.Contains("disable_copy_filter = false", Read(Cfg));
    }

    /// <summary>
    /// Setting the slider writes nothing at once. The key appears only after Pump(800), and 40 is
    /// stored as 0.4, a slider range of 0–100 scaled to 0–1.
    /// </summary>
    [Fact]
    public void Audio_SliderSavesWhenItRests()
    {
        Row<TrackBar>(Page("BuildAudio"), "Master volume")[0].Value = 40;
        Assert.DoesNotContain("volume", Read(Cfg));
        Pump(800);
        Assert.Contains("volume = 0.4", Read(Cfg));
    }

    /// <summary>
    /// Text made only of spaces counts as empty. Focus is moved to another box before the check,
    /// and the nand_root key must then be removed rather than written as blank.
    /// </summary>
    [Fact]
    public void Game_EmptySavesFolderRemovesNandRoot()
    {
        File.WriteAllText(Cfg, "[paths]\nnand_root = \"/x\"\n");
        Control p = Page("BuildGame");
        TextBox box = Row<TextBox>(p, "Saves folder")[0];
        F.ActiveControl = box;
        box.Text = "  ";
        F.ActiveControl = Row<TextBox>(p, "Game folder")[0];
        Pump();
        Assert.DoesNotContain("nand_root", Read(Cfg));
    }

    /// <summary>
    /// F1 goes through ProcessCmdKey while the Jump (2) capture box is active, and the stored list
    /// becomes "F1,Space". The same page must show the extra stick binding for Up.
    /// </summary>
    [Fact]
    public void Controls_KeyBoxWritesSdlName_ExtrasShown()
    {
        Control p = Page("BuildControls");
        KeyCapture.Active = Row<KeyCapture>(p, "Jump (2)")[0];
        Call("ProcessCmdKey", new Message(), Keys.F1);
        Assert.Contains("two = \"F1,Space\"", Read(Cfg));
        Assert.Contains(p.Controls.OfType<Label>(), l => l.Text == "Up  (+Right stick ↑)");
    }

    /// <summary>
    /// Each refusal puts the old value back (K for the key, a for the pad button) and shows a
    /// message naming the action that owns the input. The config file stays empty, so a refused
    /// pick writes nothing.
    /// </summary>
    [Fact]
    public void Controls_RefuseKeyAndPadButtonOfAnotherAction()
    {
        Control p = Page("BuildControls");
        KeyCapture k = Row<KeyCapture>(p, "Jump (2)")[0];
        k.Deliver(Keys.W);
        Assert.Equal("K", k.Value);
        Assert.Contains(p.Controls.OfType<Label>(), l => l.Text.StartsWith("The W key is already assigned to “Up”"));
        DarkCombo pad = Row<DarkCombo>(p, "Jump (2)")[0];
        Pick(pad, "□ Square");
        Assert.Equal("a", ((Choice)pad.SelectedItem).Value);
        Assert.Contains(p.Controls.OfType<Label>(), l => l.Text == "□ Square is already assigned to “Dash / attack (1)”. Remove it there first.");
        Assert.Equal("", Read(Cfg));
    }

    /// <summary>
    /// The setting must land in the launcher settings as close_on_start=1. The shortcut button must
    /// then show exactly one message, and it must not be the success text.
    /// </summary>
    [Fact]
    public void Advanced_CloseOnStart_ShortcutTellsWhyNot()
    {
        Control p = Page("BuildAdvanced");
        Row<CheckBox>(p, "Close the launcher when the game starts")[0].Checked = true;
        Assert.Contains("close_on_start=1", Read(Ini));
        List<string> said = Answer(() => Btn(p, "Desktop shortcut").PerformClick());
        Assert.Single(said);
        Assert.NotEqual("Shortcut created on the desktop.", said[0]);
    }

    /// <summary>
    /// The confirmation is answered Yes. Of the three files, a.db and a.db-wal are deleted and
    /// counted (2), and keep.txt remains.
    /// </summary>
    [Fact]
    public void Advanced_ClearShaderCache_AsksDeletesDbFilesCounts()
    {
        string cache = Path.Combine(UD, "Cache");
        Directory.CreateDirectory(cache);
        foreach (string f in new[] { "a.db", "a.db-wal", "keep.txt" }) File.WriteAllText(Path.Combine(cache, f), "");
        Control p = Page("BuildAdvanced");
        Assert.Equal(new[] { "Clear the shader cache? The next session will stutter a bit while it is rebuilt.", "Files deleted: 2" },
                     Answer(() => Btn(p, "Clear the shader cache").PerformClick(), DialogResult.Yes));
        Assert.Equal(new[] { "keep.txt" }, Directory.GetFiles(cache).Select(Path.GetFileName));
    }

    /// <summary>
    /// The old log's write time is set an hour back. Name order would put "old" after "new", so
    /// seeing "new log" proves the choice goes by last write time.
    /// </summary>
    [Fact]
    public void Log_ShowsNewestConsoleLog()
    {
        foreach (string d in new[] { "old", "new" })
        {
            Directory.CreateDirectory(Path.Combine(UD, "Logs", d));
            File.WriteAllText(Path.Combine(UD, "Logs", d, "console.log"), d + " log");
        }
        File.SetLastWriteTimeUtc(Path.Combine(UD, "Logs", "old", "console.log"), DateTime.UtcNow.AddHours(-1));
        Open();
        Get<List<SideButton>>(F, "_nav")[8].PerformClick();
        Assert.Equal("new log", All(F).OfType<RichTextBox>().Single().Text);
    }

    // Ten old backups and one save file; the newest backup name sorts last among "2020…" names.
    private string[] Backups()
    {
        // Every backup test reads and writes the save at this same nested path.
        string saves = Path.Combine(UD, "NAND", "title", "00010000", "52574c45", "data");
        Directory.CreateDirectory(saves);
        File.WriteAllText(Path.Combine(saves, "save.bin"), "now");
        for (int i = 0; i < 10; i++)
        {
            // i = 0..9 gives the names 20200110_120000 to 20200119_120000. Ordinal order is
            // therefore age order, and i = 0 holds "old0".
            string b = Path.Combine(UD, "SaveBackups", "202001" + (10 + i) + "_120000");
            Directory.CreateDirectory(b);
            File.WriteAllText(Path.Combine(b, "save.bin"), "old" + i);
        }
        return Directory.GetDirectories(Path.Combine(UD, "SaveBackups"));
    }

    /// <summary>
    /// The click adds one backup to ten, which makes eleven, so the oldest (20200110) is pruned.
    /// left[0] is then 20200111, and the new backup sorts last and holds "now".
    /// </summary>
    [Fact]
    public void Game_BackUpNow_KeepsTen()
    {
        Backups();
        Btn(Page("BuildGame"), "Back up now").PerformClick();
        string[] left = Directory.GetDirectories(Path.Combine(UD, "SaveBackups")).OrderBy(d => d).ToArray();
        Assert.Equal(10, left.Length);
        Assert.EndsWith("20200111_120000", left[0]);
        Assert.Equal("now", File.ReadAllText(Path.Combine(left[9], "save.bin")));
    }

    /// <summary>
    /// Restoring 20200110 first saves the current "now" into a new backup. The restored folder must
    /// still exist afterwards, even though that brings the count to eleven. Two messages appear:
    /// the question and the result.
    /// </summary>
    [Fact]
    public void Game_RestoreOldest_KeepsIt_BacksUpCurrent()
    {
        Backups();
        Control p = Page("BuildGame");
        Pick(Row<DarkCombo>(p, "Backups")[0], "2020-01-10  12:00:00");
        Assert.Equal(2, Answer(() => Btn(p, "Restore").PerformClick(), DialogResult.Yes).Count);
        Assert.Equal("old0", File.ReadAllText(Path.Combine(UD, "NAND", "title", "00010000", "52574c45", "data", "save.bin")));
        Assert.True(Directory.Exists(Path.Combine(UD, "SaveBackups", "20200110_120000")));
        Assert.Contains(Directory.GetDirectories(Path.Combine(UD, "SaveBackups")), d => File.ReadAllText(Path.Combine(d, "save.bin")) == "now");
    }

    [Fact]
    public void Game_Restore_StopsWhenTheSafetyCopyFails()
    {
        Backups();
        // A file where the safety copy's folder must go makes that copy fail.
        for (int s = 0; s < 5; s++) File.WriteAllText(Path.Combine(UD, "SaveBackups", DateTime.Now.AddSeconds(s).ToString("yyyyMMdd_HHmmss")), "");
        Control p = Page("BuildGame");
        Pick(Row<DarkCombo>(p, "Backups")[0], "2020-01-10  12:00:00");
        // Message [1] is the result. The save must still hold "now", so a failed safety copy
        // leaves the live save as it was.
        Assert.NotEqual("Saves restored.", Answer(() => Btn(p, "Restore").PerformClick(), DialogResult.Yes)[1]);
        Assert.Equal("now", File.ReadAllText(Path.Combine(UD, "NAND", "title", "00010000", "52574c45", "data", "save.bin")));
    }

    /// <summary>
    /// The expected text shows the edit rules. An edited value is replaced in its line and loses
    /// that line's trailing comment. A new key goes after the section's last key, before the blank
    /// line. A removed key leaves its section header. A # inside quotes stays part of the value.
    /// Output uses CRLF. A string holding CRLF must come back unchanged after Save.
    /// </summary>
    [Fact]
    public void TomlFile_EditKeepsOtherLinesAndComments()
    {
        File.WriteAllText(Cfg, "# top\n[video]\nvsync = true # on\n\n[mods]\nx = 'a # b'\n\n[audio]\nvolume = 0.5\n");
        TomlFile t = new TomlFile(Cfg);
        t.SetBool("video", "vsync", false);
        t.SetInt("video", "gpu_compat", 1);
        t.Remove("audio", "volume");
        t.Save();
        Assert.Equal("# top\r\n[video]\r\nvsync = false\r\ngpu_compat = 1\r\n\r\n[mods]\r\nx = 'a # b'\r\n\r\n[audio]\r\n", Read(Cfg));
        t.SetString("paths", "dvd_root", "a\r\nb");
        t.Save();
        Assert.Equal("a\r\nb", new TomlFile(Cfg).GetString("paths", "dvd_root"));
    }
}
