// The rules A's jobs rest on, through the Core classes.
using System.IO.Compression;
using WarioLauncher;
using WarioLauncher.Core;
using static Launcher.Tests.H;

namespace Launcher.Tests;

/// <summary>
/// These tests call the Core classes directly, with no window.
/// </summary>
public class Rules
{
    /// <summary>
    /// The parent folder is created first, and the path is returned so calls can be nested inside
    /// other calls.
    /// </summary>
    static string Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, text); return path; }

    [Fact]
    public void Toml_edits_keep_other_lines_and_comments()
    {
        var f = Write(Path.Combine(Tmp(), "Config.toml"), "# mine\n[video]\nvsync = true\nwidth = 5 # px\n\n[audio]\nvolume = 1.0\n");
        var t = new TomlFile(f);
        // vsync already exists, so it is changed in place.
        t.SetBool("video", "vsync", false);
        // A new key goes at the end of its section, before the blank line. The quote inside the
        // value is escaped as \".
        t.SetString("video", "mode", "a\"b");
        // Removing the section's only key leaves the [audio] header in place.
        t.Remove("audio", "volume");
        // A section that does not exist yet is added at the end of the file.
        t.SetInt("game", "x", 2);
        t.Save();
        // Line endings are changed to \n so the comparison gives the same result on any platform.
        Assert.Equal("# mine\n[video]\nvsync = false\nwidth = 5 # px\nmode = \"a\\\"b\"\n\n[audio]\n\n[game]\nx = 2\n", File.ReadAllText(f).Replace("\r\n", "\n"));
        // Reading the value back undoes the escaping.
        Assert.Equal("a\"b", new TomlFile(f).GetString("video", "mode"));
        // A value containing CR LF must survive a save and a reload unchanged.
        t.SetString("paths", "dvd_root", "a\r\nb");
        t.Save();
        Assert.Equal("a\r\nb", new TomlFile(f).GetString("paths", "dvd_root"));
    }

    [Fact]
    public void Game_folder_check_names_each_refusal()
    {
        // Sets the messages to English, so the comparisons below match.
        Loc.English = true;
        var d = Tmp();
        string Why(string dir) { Assert.False(Port.GameFolderOk(dir, out var why)); return why; }
        // A path made only of blanks counts as no folder at all.
        Assert.Equal("No game folder selected.", Why(" "));
        Assert.StartsWith("The game folder does not exist", Why(Path.Combine(d, "none")));
        Assert.StartsWith("That folder does not look like the extracted game", Why(d));
        Write(Path.Combine(d, "sys", "main.dol"), "not the game's");
        Directory.CreateDirectory(Path.Combine(d, "files"));
        Write(Path.Combine(d, "sys", "boot.bin"), "RMGE01");
        // The game id from boot.bin is checked before the content of main.dol.
        Assert.StartsWith("The game is RMGE01;", Why(d));
        Write(Path.Combine(d, "sys", "boot.bin"), "RWLE01");
        // Once the id is accepted, a main.dol whose content differs is the remaining refusal.
        Assert.StartsWith("That folder's main.dol is not the unmodified RWLE01", Why(d));
    }

    [Fact]
    public void Normalize_takes_the_DATA_folder_only_when_the_game_is_there()
    {
        var d = Tmp();
        Write(Path.Combine(d, "DATA", "sys", "main.dol"), "");
        // Only DATA holds sys/main.dol, so DATA is returned.
        Assert.Equal(Path.Combine(d, "DATA"), Port.NormalizeGameFolder(d));
        Write(Path.Combine(d, "sys", "main.dol"), "");
        // Once the folder itself holds sys/main.dol, the folder is returned instead of DATA.
        Assert.Equal(d, Port.NormalizeGameFolder(d));
    }

    [Fact]
    public void Backups_keep_ten_and_restore_keeps_the_restored_one()
    {
        var port = new Port(Tmp());
        // This creates ten backups, and their names rise by one second each.
        for (int i = 0; i < 10; i++) Write(Path.Combine(port.BackupDir, $"20200101_0000{i:00}", "save.bin"), "old" + i);
        Write(Path.Combine(port.SaveDir(), "save.bin"), "now");
        // A file where the safety copy's folder must go makes that copy fail: the restore stops and the saves stay.
        var blocks = Enumerable.Range(0, 5).Select(s => Write(Path.Combine(port.BackupDir, DateTime.Now.AddSeconds(s).ToString("yyyyMMdd_HHmmss")), "")).ToList();
        Assert.ThrowsAny<IOException>(() => port.RestoreBackup(port.ListBackups()[^1]));
        Assert.Equal("now", File.ReadAllText(Path.Combine(port.SaveDir(), "save.bin")));
        blocks.ForEach(File.Delete);
        var oldest = port.ListBackups()[^1];
        // The last entry of the list is the oldest backup, which restores the save "old0".
        port.RestoreBackup(oldest);
        Assert.Equal("old0", File.ReadAllText(Path.Combine(port.SaveDir(), "save.bin")));
        // The backup just restored is still listed right after the restore.
        Assert.Contains(oldest, port.ListBackups());
        port.BackupSaves();
        // The next backup trims the list back to ten, and the restored one is the backup that is
        // dropped.
        Assert.Equal(10, port.ListBackups().Count);
        Assert.DoesNotContain(oldest, port.ListBackups());
    }

    [Fact]
    public void ApplyZip_writes_only_changed_files_inside_the_root_and_outside_protected_folders()
    {
        var root = Path.Combine(Tmp(), "port");
        Write(Path.Combine(root, "same.txt"), "same");
        var zip = Path.Combine(Path.GetDirectoryName(root)!, "main.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var name in new[] { "new.txt", "same.txt", "tools/b.sh", "game/main.dol", "Play/x", ".git/config", ".github/ci", "../evil.txt" })
                using (var s = new StreamWriter(z.CreateEntry("repo-main/" + name).Open())) s.Write(name == "same.txt" ? "same" : "new");
        // Only new.txt and tools/b.sh count as written. same.txt is unchanged, and game/, Play/,
        // .git/ and .github/ are skipped. ../evil.txt would end up outside the root.
        Assert.Equal(2, Updates.ApplyZip(root, zip));
        Assert.Equal(["b.sh", "new.txt", "same.txt"], Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(Path.GetFileName).Order());
        // The extracted .sh file gets the owner's execute bit.
        Assert.True(File.GetUnixFileMode(Path.Combine(root, "tools", "b.sh")).HasFlag(UnixFileMode.UserExecute));
        Assert.False(File.Exists(Path.Combine(root, "..", "evil.txt")));
    }

    [Fact]
    public async Task DiscTool_reads_the_game_id_and_throws_nodtools_message()
    {
        var play = Tmp();
        // A shell script stands in for the tool at NodPath. For "info" on a non-empty file it
        // prints "Game ID: " followed by the file's first six bytes. Otherwise it writes to stderr
        // and exits with 1.
        Platform.MakeExecutable(Write(DiscTool.NodPath(play), "#!/bin/sh\n[ \"$1\" = info ] && [ -s \"$2\" ] && { echo \"Game ID: $(head -c 6 \"$2\")\"; exit 0; }\necho \"cannot read $2\" >&2; exit 1\n"));
        // Only the first six bytes are reported as the id.
        Assert.Equal("RWLE01", await DiscTool.ReadGameId(play, Write(Path.Combine(play, "a.iso"), "RWLE01....")));
        var e = await Assert.ThrowsAnyAsync<Exception>(() => DiscTool.ReadGameId(play, Write(Path.Combine(play, "b.iso"), "")));
        // The message of the thrown exception is the tool's stderr text.
        Assert.Equal("cannot read " + Path.Combine(play, "b.iso"), e.Message);
    }
}
