// A's jobs on the host stand-ins of stubs/ (a port from make-port.sh, its build, xdg-open, nodtool, github.py), through
// MainWindow: build, cancel and Logs, disc import, updates and the nodtool download.
// The file and folder pickers are answered by a storage provider bound in Avalonia's locator, fed from Picks.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using WarioLauncher.Core;
using WarioLauncher.UI;
using static Launcher.Tests.H;

namespace Launcher.Tests;

/// <summary>
/// Tests run the real window against scripts under stubs/ found through PATH. The environment
/// variables set here are process-wide, which the disabled test parallelization in H relies on.
/// </summary>
public class Host
{
    /// <summary>
    /// stubs/ is expected five folders above the test assembly's folder, so a different output
    /// depth breaks every test here.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Host).Assembly.Location)!, "../../../../../stubs"));
    /// <summary>
    /// The path is handed to child processes as DESKTOP_LOG. The Logs test then looks for an
    /// "xdg-open: &lt;path&gt;" line in it.
    /// </summary>
    static readonly string Desktop = Path.Combine(Tmp(), "desktop.log");
    /// <summary>
    /// Picks are taken first in, first out. Import queues the image and then the destination, so
    /// the file picker must be opened before the folder picker.
    /// </summary>
    static readonly Queue<string> Picks = new();
    const StringSplitOptions NoEmpty = StringSplitOptions.RemoveEmptyEntries;

    /// <summary>
    /// The static constructor runs once, before Host is first used. Putting stubs/bin first on PATH
    /// makes programs started by name resolve there before the system copies.
    /// </summary>
    static Host()
    {
        Environment.SetEnvironmentVariable("PATH", Stubs + "/bin:" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("DESKTOP_LOG", Desktop);
    }

    /// <summary>Answers StorageProvider calls: each picker returns the next path of Picks.</summary>
    public class Fake : DispatchProxy
    {
        /// <summary>
        /// Only file and folder proxies get a path; the provider and factory proxies keep null.
        /// </summary>
        string _path;
        public static T Make<T>(string path) { var f = Create<T, Fake>(); ((Fake)(object)f!)._path = path; return f; }
        /// <summary>
        /// Calls are matched by member name alone, and anything not listed returns null.
        /// TryGetFolderFromPathAsync yields a null folder.
        /// </summary>
        protected override object Invoke(MethodInfo m, object[] a) => m.Name switch
        {
            "CreateProvider" => Make<IStorageProvider>(null),
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>([Make<IStorageFile>(Picks.Dequeue())]),
            "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>([Make<IStorageFolder>(Picks.Dequeue())]),
            "TryGetFolderFromPathAsync" => Task.FromResult<IStorageFolder>(null),
            "get_Path" => new Uri(_path),
            _ => null,
        };
    }

    /// <summary>
    /// Standard output is read before standard error. A nonzero exit fails the test, with the
    /// combined output as the message.
    /// </summary>
    static string Run(string exe, params string[] args)
    {
        var p = Process.Start(new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, o);
        return o;
    }

    /// <summary>A stand-in port (make-port.sh with these options) at Root, inside a temp folder of its own.</summary>
    static void Lay(params string[] opts) => Run(Path.Combine(Stubs, "make-port.sh"), [.. opts, Root = Path.Combine(Tmp(), "port")]);
    /// <summary>
    /// Both helpers return "" when the text is null, so Contains, Split and Equal work on a fresh
    /// window.
    /// </summary>
    static string Log(MainWindow w) => ((TextBox)Get(w, "_buildLog")).Text ?? "";
    static string State(MainWindow w) => ((TextBlock)Get(w, "_buildState")).Text ?? "";
    static List<string> Labels(ILogical r) => r.GetLogicalDescendants().OfType<Button>().Select(b => b.Content as string).ToList();
    /// <summary>
    /// The next build or update check reads the version from this file.
    /// </summary>
    static void Version(string v) => File.WriteAllText(Path.Combine(Root, "version.json"), "{ \"version\": \"" + v + "\" }");

    /// <summary>Clicks Rebuild everything with the stand-in build's seconds per step.</summary>
    static void Rebuild(MainWindow w, string delay)
    {
        // The build started by the click inherits the variable at start. Clearing it in finally
        // keeps later builds at their default delay.
        Environment.SetEnvironmentVariable("WARIO_BUILD_DELAY", delay);
        try { Click(w, "Rebuild everything"); }
        finally { Environment.SetEnvironmentVariable("WARIO_BUILD_DELAY", null); }
    }

    /// <summary>
    /// nb-linux is deleted so Quick rebuild starts out hidden. The build must create it again,
    /// which brings the button back by the last check.
    /// </summary>
    [AvaloniaFact]
    public async Task Rebuild_everything_shows_the_build_live_and_saves_the_code_version()
    {
        Lay("--built");
        Directory.Delete(Path.Combine(Root, "nb-linux"));
        var w = Show();
        Assert.DoesNotContain("Quick rebuild", Labels(w));
        Version("1.3.0");
        Rebuild(w, "1");
        Assert.False(((Button)Get(w, "_play")).IsEnabled);
        // The test waits at most 400 × 50 ms = 20 s, awaiting rather than blocking so the
        // dispatcher can run the timer that refreshes the log.
        for (int i = 0; i < 400 && !Log(w).Contains("Building the tools"); i++) await Task.Delay(50); // the dispatcher runs: its 1 s timer refreshes
        var last = Log(w).Split('\n', NoEmpty)[^1];
        // A "yyyy-MM-dd HH:mm:ss " stamp is 20 characters long. The state must be "⏳ Building… "
        // plus the last line from index 20, without its stamp.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d ", last);
        Assert.Equal("⏳ Building… " + last[20..], State(w));
        Assert.StartsWith("Done!", Answer(w, "OK"));
        // version.json's 1.3.0 is copied to built_version.txt only once the build has succeeded.
        Assert.Equal("1.3.0", File.ReadAllText(Play("built_version.txt")));
        Assert.Contains("Quick rebuild", Labels(w)); // the build made nb-linux/
    }

    [AvaloniaFact]
    public void A_failing_build_says_so_saves_nothing_and_Logs_opens_build_logs()
    {
        // With --fail, built_version.txt keeps the 1.2.0 it was laid out with, and the state ends
        // with the build's failure line.
        Lay("--built", "--fail");
        var w = Show();
        Version("1.3.0");
        Click(w, "Rebuild everything");
        Assert.StartsWith("The build did not finish.", Answer(w, "OK"));
        Assert.Equal("1.2.0", File.ReadAllText(Play("built_version.txt")));
        Assert.EndsWith("FAILED: told to fail (tools/fail exists)", State(w));
        Click(w, "Logs");
        // The Logs click runs xdg-open from stubs/bin, which appends to the desktop log. Until
        // keeps polling because that write may land after the click returns.
        Until(() => File.Exists(Desktop) && File.ReadAllText(Desktop).Contains("xdg-open: " + Root + "/build-logs\n"));
    }

    /// <summary>
    /// Recurses through /proc/&lt;pid&gt;/task/&lt;pid&gt;/children and lists the process and then
    /// its descendants. If a process has exited or its file can't be read, that branch returns
    /// empty.
    /// </summary>
    static int[] Tree(int pid)
    {
        try { return [pid, .. File.ReadAllText($"/proc/{pid}/task/{pid}/children").Split(' ', NoEmpty).SelectMany(c => Tree(int.Parse(c)))]; }
        catch { return []; }
    }
    static string Proc(int pid, string f) { try { return File.ReadAllText($"/proc/{pid}/{f}"); } catch { return ""; } }
    /// <summary>
    /// The state letter is the first character after ") " in /proc/&lt;pid&gt;/stat. A missing
    /// process gives "", which fails the pattern, and state Z counts as not alive.
    /// </summary>
    static bool Alive(int pid) => Proc(pid, "stat").Split(") ") is [_, var s] && s[0] != 'Z';

    [AvaloniaFact]
    public void Cancel_answered_yes_ends_the_builds_process_tree()
    {
        Lay("--built");
        var w = Show();
        Rebuild(w, "30");
        // The tree is captured once a sleep process shows up in it, so it holds the build and its
        // children. After Yes and the failure notice, none may be alive.
        var pid = ((Process)Get(w, "_build")).Id;
        int[] tree = [];
        Until(() => (tree = Tree(pid)).Any(p => Proc(p, "comm") == "sleep\n"));
        Click(w, "Cancel");
        Assert.StartsWith("Stop the build?", Answer(w, "Yes"));
        Assert.StartsWith("The build did not finish.", Answer(w, "OK"));
        Assert.NotEmpty(tree);
        Assert.DoesNotContain(tree, Alive);
    }

    /// <summary>
    /// Makes a sample image carrying the given id in a fresh temp folder and returns the .iso path.
    /// RWLE01 passes the id check; RMGE01 is refused.
    /// </summary>
    static string Disc(string id)
    {
        var d = Tmp();
        Run(Path.Combine(Stubs, "make-disc.py"), "--sample", d + "/game", d + "/game.iso", id);
        return d + "/game.iso";
    }
    /// <summary>
    /// Putting the tool at DiscTool.NodPath skips the download question in the import.
    /// </summary>
    static void Nod() => File.Copy(Path.Combine(Stubs, "nodtool"), DiscTool.NodPath(Play()));

    /// <summary>Runs the import with the image and destination as the pickers' answers.</summary>
    static Task<bool> Import(MainWindow w, string image, string dest)
    {
        // The factory is bound on every call; its CreateProvider returns a proxy, so every picker
        // the window opens answers from Picks.
        AvaloniaLocator.CurrentMutable.Bind<IStorageProviderFactory>().ToConstant(Fake.Make<IStorageProviderFactory>(null));
        Picks.Enqueue(image);
        Picks.Enqueue(dest);
        // The private ImportDiscInteractive is started by reflection. Its Task<bool> is awaited
        // later through Result.
        return (Task<bool>)Call(w, "ImportDiscInteractive");
    }
    /// <summary>
    /// The dispatcher runs inside Until, so the import's dialogs can open while the test waits.
    /// </summary>
    static bool Result(Task<bool> t) { Until(() => t.IsCompleted); return t.Result; }

    [AvaloniaFact]
    public void Import_downloads_nodtool_extracts_into_DATA_and_the_main_dol_check_refuses_it()
    {
        Lay();
        // The server starts before Show, so the window reads the addresses Serve wrote into
        // launcher.ini. The finally block stops it even when an assert fails.
        var srv = Serve(FreePort());
        try
        {
            var w = Show();
            // main.dol is refused after extraction, so dvd_root must keep /old. The extracted
            // files still stay under DATA.
            File.WriteAllText(Play("UserData", "Config.toml"), "[paths]\ndvd_root = \"/old\"\n");
            var dest = Tmp();
            var t = Import(w, Disc("RWLE01"), dest);
            Assert.StartsWith("Reading the disc needs nodtool", Answer(w, "Yes"));
            Assert.StartsWith("The disc was extracted, but its main.dol does not match", Answer(w, "OK"));
            Assert.False(Result(t));
            Assert.True(File.Exists(dest + "/DATA/files/Sound/readme.txt") && File.Exists(dest + "/DATA/sys/boot.bin"));
            Assert.Equal("/old", Cfg().GetString("paths", "dvd_root"));
        }
        finally { Stop(srv); }
    }

    [AvaloniaFact]
    public void Import_stops_on_No_and_refuses_another_disc_by_its_id_before_extracting()
    {
        Lay();
        var w = Show();
        // The first attempt answers No to the download, so it returns false and no tool appears.
        // The second, with the tool present, refuses the id before anything is extracted, so DATA
        // is never created.
        var (image, dest) = (Disc("RMGE01"), Tmp());
        var t = Import(w, image, dest);
        Answer(w, "No");
        Assert.False(Result(t));
        Assert.False(File.Exists(DiscTool.NodPath(Play())));
        Nod();
        t = Import(w, image, dest);
        Assert.Equal("This disc is RMGE01. The port is for US Wario Land: Shake It! (RWLE01).", Answer(w, "OK"));
        Assert.False(Result(t));
        Assert.False(Directory.Exists(dest + "/DATA"));
    }

    [AvaloniaFact]
    public void Import_refuses_a_DATA_with_other_files_and_reports_nodtools_message()
    {
        Lay();
        var w = Show();
        Nod();
        var dest = Tmp();
        // A DATA folder holding mine.txt is refused and left untouched. The bad image then fails
        // inside the tool, whose message is shown under a header line.
        File.WriteAllText(Directory.CreateDirectory(dest + "/DATA").FullName + "/mine.txt", "");
        Import(w, Disc("RWLE01"), dest);
        Assert.Equal($"The folder {dest}/DATA already has other files. Pick another destination.", Answer(w, "OK"));
        Assert.Equal(["mine.txt"], Directory.GetFileSystemEntries(dest + "/DATA").Select(Path.GetFileName));
        File.WriteAllText(dest + "/bad.iso", "not a disc");
        Import(w, dest + "/bad.iso", dest);
        Assert.Equal($"nodtool could not read the disc:\nnodtool: {dest}/bad.iso: not a disc image nodtool can read (unknown format)", Answer(w, "OK"));
        // GetRaw returns null here because neither failed import wrote dvd_root.
        Assert.Null(Cfg().GetRaw("paths", "dvd_root"));
    }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        // Port 0 lets the OS choose the port; the listener is stopped before the port is handed to
        // the server.
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }
    /// <summary>The stand-in GitHub on 127.0.0.1:port, its addresses written into Root's launcher.ini; returns its folder.</summary>
    static string Serve(int port, params string[] opts)
    {
        var dir = Tmp();
        // Root goes after --port, so the port must be laid out before Serve is called.
        Run("python3", [Path.Combine(Stubs, "github.py"), dir, port.ToString(), "--port", Root, .. opts]);
        return dir;
    }
    static void Stop(string dir) => Run("python3", Path.Combine(Stubs, "github.py"), "--stop", dir);

    [AvaloniaFact]
    public void Update_shows_the_notes_and_writes_only_changed_files_inside_the_port()
    {
        Lay("--built");
        var srv = Serve(FreePort());
        try
        {
            var w = Show();
            var same = Path.Combine(Root, "tools", "game-standin.sh");
            // This file's content is the same in the update, so keeping its 2020 write time proves
            // unchanged files are not rewritten. "Files updated: 4" counts only changed files.
            File.SetLastWriteTimeUtc(same, new DateTime(2020, 1, 1));
            Click(w, "Check for updates");
            Assert.Equal("New version: 1.3.0 (current 1.2.0)\n\nStand-in update 1.3.0: new build script.\n\nDownload and update?", Answer(w, "Yes"));
            Assert.Equal("Files updated: 4\nVersion: 1.3.0\n\nA quick rebuild is enough (a few minutes).\n\nRebuild now?", Answer(w, "No"));
            Assert.EndsWith("# stand-in update 1.3.0\n", File.ReadAllText(Path.Combine(Root, "tools", "build-wario.sh")));
            Assert.True(File.Exists(Path.Combine(Root, "UPDATED.txt")));
            Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(same));
            // protected folders, .git, .github and ../outside.txt: nothing of the zip's "must never reach the port" anywhere
            Assert.DoesNotContain(Directory.GetFiles(Path.GetDirectoryName(Root)!, "*", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains("must never reach"));
        }
        finally { Stop(srv); }
    }

    [AvaloniaFact]
    public void Update_check_without_the_server_is_offline_and_with_the_same_version_is_latest()
    {
        Lay();
        var port = FreePort();
        // Nothing listens on the port named in raw_url at first, so the check reports offline. The
        // server then starts on that same port with 1.2.0, the port's own version, and the check
        // reports latest.
        File.WriteAllText(Play("UserData", "launcher.ini"), $"raw_url=http://127.0.0.1:{port}/\n");
        var w = Show();
        Click(w, "Check for updates");
        Assert.Equal("Could not check for updates (offline?).", Answer(w, "OK"));
        var srv = Serve(port, "--version", "1.2.0");
        try
        {
            Click(w, "Check for updates");
            Assert.Equal("You have the latest version (1.2.0).", Answer(w, "OK"));
        }
        finally { Stop(srv); }
    }

    [AvaloniaFact]
    public void Launcher_update_refuses_a_small_or_headerless_asset_then_swaps_a_good_one_keeping_old()
    {
        // Updates.OwnExe is Environment.ProcessPath (here the dotnet host): its cache is pointed at a temp file meanwhile.
        var cache = typeof(Environment).GetField("s_processPath", BindingFlags.NonPublic | BindingFlags.Static)!;
        // real is put back in finally, so the rest of the process sees the true path again.
        var real = Environment.ProcessPath;
        Lay();
        var exe = Path.Combine(Directory.CreateDirectory(Path.Combine(Root, "launcher")).FullName, "WarioLauncher");
        var asset = Path.Combine(Tmp(), "asset");
        File.WriteAllText(exe, "old");
        // small has the ELF magic but only 5004 bytes. headless has 120 000 bytes without the
        // magic. good has both, and only good may replace the exe.
        byte[] small = [0x7F, .. "ELF"u8, .. new byte[5000]], headless = new byte[120_000], good = [0x7F, .. "ELF"u8, .. new byte[120_000]];
        var port = FreePort();
        var srv = Serve(port);
        cache.SetValue(null, exe);
        try
        {
            Assert.Equal(exe, Updates.OwnExe);
            var w = Show();
            // The rounds run in order, so the exe stays "old" through both refusals and .old
            // appears only after the third round.
            foreach (var (bytes, v) in new[] { (small, "1.3.0"), (headless, "1.4.0"), (good, "1.5.0") })
            {
                File.WriteAllBytes(asset, bytes);
                // Reconfigures the running server in srv to offer this asset under version v.
                Run("python3", Path.Combine(Stubs, "github.py"), srv, "--a", asset, "--version", v);
                Click(w, "Check for updates");
                Answer(w, "Yes");
                var note = Answer(w, "OK");
                Answer(w, "No"); // after the swap the window starts the new binary: here it can't, and stays
                Assert.Equal(bytes == good ? "The launcher was updated too, to version 1.1.0. It will close and open the new one when done."
                    : "Could not update the launcher (not an executable). You can download it from the 1.1.0 release on GitHub.", note);
                Assert.Equal(bytes == good ? good : "old"u8.ToArray(), File.ReadAllBytes(exe));
                Assert.Equal(bytes == good, File.Exists(exe + ".old"));
            }
            Assert.Equal("old", File.ReadAllText(exe + ".old"));
            // Exactly the new exe and the kept old one remain in launcher/; the downloaded asset
            // is not left beside them.
            Assert.Equal(["WarioLauncher", "WarioLauncher.old"], Directory.GetFiles(Path.Combine(Root, "launcher")).Select(Path.GetFileName).Order());
        }
        finally { cache.SetValue(null, real); Stop(srv); }
    }
}
