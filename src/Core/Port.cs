using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace WarioLauncher.Core;

/// <summary>Everything the launcher knows about the port it is installed in: where the game is, where its configuration
/// and saves live, and which version of the code it was built from.</summary>
public sealed class Port
{
    public const string GameId = "RWLE01";

    /// <summary>RWLE01 <c>sys/main.dol</c> as hex SHA256; checked when validating a game folder.</summary>
    public const string MainDolSha256 =
        "053BE60DDE84C8042F45ED2F4BA80C17EFB2D20FEDF95A414C2C7E37D336912A";

    public readonly string BaseDir;

    /// <summary>The root with <c>Play/</c>. Null when the launcher is on its own.</summary>
    public readonly string? Root;

    public readonly TomlFile Config;
    public readonly LauncherSettings Settings;

    public Port(string baseDir)
    {
        BaseDir = baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        Root = FindRoot(BaseDir);
        Config = new TomlFile(ConfigPath);
        Settings = new LauncherSettings(Path.Combine(UserData, "launcher.ini"));
    }

    /// <summary>Walk up a few levels looking for tools/<b>the this-OS build script</b> — a launcher built for another
    /// system is left alone.</summary>
    static string? FindRoot(string dir)
    {
        for (var d = dir; !string.IsNullOrEmpty(d) && dir.Length - d.Length < 400; d = Path.GetDirectoryName(d))
        {
            if (File.Exists(Path.Combine(d, "tools", Platform.BuildScriptName))) return d;
            if (dir.Split(Path.DirectorySeparatorChar).Length - d.Split(Path.DirectorySeparatorChar).Length >= 5) break;
        }
        return null;
    }

    /// <summary>Where the game lives: <c>Play/</c> when part of a port, the launcher's own folder otherwise.</summary>
    public string PlayDir => Root is null ? BaseDir : Path.Combine(Root, "Play");
    public string GameExe => Path.Combine(PlayDir, Platform.GameExeName);
    public string UserData => Path.Combine(PlayDir, "UserData");
    public string ConfigPath => Path.Combine(UserData, "Config.toml");
    public string ShortIntroFlag => Path.Combine(PlayDir, "short_intro.txt");
    public string BackupDir => Path.Combine(UserData, "SaveBackups");

    /// <summary>The save location inside the emulated NAND, unless nand_root says otherwise.</summary>
    static readonly string SaveSubPath = Path.Combine("title", "00010000", "52574c45", "data");

    /// <summary>Where the built game's logs go — the launcher reads the newest one to show the crash reason.</summary>
    public string LogsDir => Path.Combine(UserData, "Logs");

    public string? StatusFile => Root is null ? null : Path.Combine(Root, "build-logs", "status.txt");
    public string? BuildLogsDir => Root is null ? null : Path.Combine(Root, "build-logs");

    /// <summary>The installed code's version manifest. Null when running standalone.</summary>
    public string? LocalManifest => Root is null ? null : Path.Combine(Root, "version.json");

    /// <summary>What version of the code the last build in Play/ was built from. Separate from version.json because
    /// version.json gets replaced by code updates while the game in Play/ may still be the previous build. Created the
    /// first time the game is detected as built, so a fresh install never offers an "update" to the version it just got.</summary>
    public string BuiltFile => Path.Combine(PlayDir, "built_version.txt");

    public string UpdateRepo => Settings.Get("update_repo", "bririlor/Wario-Land-Shake-It-Native-PC");

    /// <summary>Base addresses of the raw files and of the site with archives and releases.</summary>
    public string RawUrl => Settings.Get("raw_url", "https://raw.githubusercontent.com/");
    public string WebUrl => Settings.Get("web_url", "https://github.com/");

    /// <summary>The game executable exists in Play/.</summary>
    public bool GameBuilt => File.Exists(GameExe);
    public bool IsInstalled()
    {
        if (!GameBuilt) return false;
        Config.Reload();
        return GameFolderOk(Config.GetString("paths", "dvd_root", ""), out _);
    }

    public static bool GameFolderOk(string dir, out string why)
    {
        why = "";
        if (string.IsNullOrWhiteSpace(dir)) { why = Loc.T("No has elegido la carpeta del juego.", "No game folder selected."); return false; }
        if (!Directory.Exists(dir)) { why = Loc.T("La carpeta del juego no existe: ", "The game folder does not exist: ") + dir; return false; }
        if (!File.Exists(Path.Combine(dir, "sys", "main.dol")) || !Directory.Exists(Path.Combine(dir, "files")))
        {
            why = Loc.T("Esa carpeta no parece el juego extraído (falta sys/main.dol o files/).", "That folder does not look like the extracted game (no sys/main.dol or files/).");
            return false;
        }

        var boot = Path.Combine(dir, "sys", "boot.bin");
        if (File.Exists(boot))
        {
            try
            {
                var head = new byte[6];
                using (var f = File.OpenRead(boot)) f.ReadExactly(head, 0, 6);
                var id = Encoding.ASCII.GetString(head);
                if (id != GameId)
                {
                    why = Loc.T("El juego es ", "The game is ") + id + Loc.T("; este port es para RWLE01 (EE. UU.).", "; this port is for RWLE01 (US).");
                    return false;
                }
            }
            catch { }
        }

        if (!MainDolMatches(dir))
        {
            why = Loc.T("El main.dol de esa carpeta no es el de RWLE01 sin modificar que usa el port.", "That folder's main.dol is not the unmodified RWLE01 one the port uses.");
            return false;
        }

        return true;
    }

    public static bool MainDolMatches(string data)
    {
        var dol = Path.Combine(data, "sys", "main.dol");
        if (!File.Exists(dol)) return false;
        try
        {
            using var stream = File.OpenRead(dol);
            return Convert.ToHexString(SHA256.HashData(stream)) == MainDolSha256;
        }
        catch { return false; }
    }

    /// <summary>Some copies keep <c>sys/</c> and <c>files/</c> inside a folder named <c>DATA/</c>; point to that layout.</summary>
    public static string NormalizeGameFolder(string dir)
    {
        if (!File.Exists(Path.Combine(dir, "sys", "main.dol"))
            && File.Exists(Path.Combine(dir, "DATA", "sys", "main.dol")))
            return Path.Combine(dir, "DATA");
        return dir;
    }

    public string SaveDir()
    {
        var nand = Config.GetString("paths", "nand_root", "");
        return Path.Combine(string.IsNullOrWhiteSpace(nand) ? Path.Combine(UserData, "NAND") : nand, SaveSubPath);
    }

    public List<string> ListBackups()
    {
        if (!Directory.Exists(BackupDir)) return [];
        return Directory.GetDirectories(BackupDir).OrderByDescending(d => d).ToList();
    }

    public static string BackupLabel(string dir)
    {
        var name = Path.GetFileName(dir);
        return DateTime.TryParseExact(name, "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
            ? dt.ToString("yyyy-MM-dd  HH:mm:ss")
            : name;
    }

    public void BackupSaves(string? keep = null)
    {
        try
        {
            var src = SaveDir();
            if (!Directory.Exists(src) || Directory.GetFiles(src).Length == 0) return;
            var dst = Path.Combine(BackupDir, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            CopyDir(src, dst);

            foreach (var old in ListBackups().Skip(10).Where(d => d != keep))
                try { Directory.Delete(old, true); } catch { }
        }
        catch { if (keep != null) throw; } // a restore does not go on without its copy of the current saves
    }

    public void RestoreBackup(string backup)
    {
        BackupSaves(backup);
        var dst = SaveDir();
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.GetFiles(dst)) File.Delete(f);
        CopyDir(backup, dst);
    }

    static void CopyDir(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.GetFiles(src))
            File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), overwrite: true);
        foreach (var d in Directory.GetDirectories(src))
            CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
    }

    /// <summary>The newest game log, or null if there are no logs.</summary>
    public string? LatestLog()
    {
        if (!Directory.Exists(LogsDir)) return null;
        return Directory.EnumerateFiles(LogsDir, "console.log", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    /// <summary>Open a log another process may be writing to, reading what is there now.</summary>
    public static string ReadShared(string file, int maxChars = 0)
    {
        try
        {
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sr = new StreamReader(fs);
            var text = sr.ReadToEnd();
            if (maxChars > 0 && text.Length > maxChars) text = "…\n" + text[^maxChars..];
            return text;
        }
        catch { return ""; }
    }

    public static string? JsonField(string json, string name)
    {
        var m = Regex.Match(json ?? "", "\"" + name + "\"\\s*:\\s*\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : null;
    }

    public static Version Ver(string? s) => Version.TryParse(s ?? "", out var v) ? v : new Version(0, 0, 0);

    /// <summary>Compare three-part versions the same way everywhere—a missing part is zero.</summary>
    public static Version Norm(Version v) => new(Math.Max(0, v.Major), Math.Max(0, v.Minor), Math.Max(0, v.Build));

    public string? LocalField(string name)
    {
        try { return LocalManifest is not null && File.Exists(LocalManifest) ? JsonField(File.ReadAllText(LocalManifest), name) : null; }
        catch { return null; }
    }

    public Version CodeVersion => Ver(LocalField("version"));
    public Version BuiltVersion
    {
        get
        {
            try
            {
                if (File.Exists(BuiltFile)) return Ver(File.ReadAllText(BuiltFile).Trim());
                // first time we see a built game: it was built from whatever code is installed now
                if (GameBuilt) { SaveBuiltVersion(); return CodeVersion; }
            }
            catch { }
            return new Version(0, 0, 0);
        }
    }

    public void SaveBuiltVersion()
    {
        try { Directory.CreateDirectory(PlayDir); File.WriteAllText(BuiltFile, CodeVersion.ToString()); } catch { }
    }

    /// <summary>The game in Play/ is older than the installed code (a code update arrived but the game wasn't rebuilt).</summary>
    public bool NeedsRebuild => GameBuilt && BuiltVersion < CodeVersion;

    public bool CanQuickRebuild => Root is not null
        && Directory.Exists(Path.Combine(Root, Platform.NativeBuildDirName))
        && Directory.Exists(Path.Combine(Root, "generated"));

    /// <summary>The installed manifest's <c>quick_from</c> names the oldest build a quick rebuild can start from; true when
    /// the game was built from that version or later and the build trees are still there.</summary>
    public bool QuickRebuildOk()
    {
        var from = LocalField("quick_from");
        return from is not null && BuiltVersion >= Ver(from) && CanQuickRebuild;
    }
}
