// B's jobs on the host stand-ins of stubs/: the build through the PowerShell stand-in (build, cancel, logs, folders),
// disc import through stubs/nodtool and images of stubs/make-disc.py, updates and the nodtool download from the
// GitHub stand-in stubs/github.py. stubs/bin (explorer.exe, taskkill) goes first on PATH.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using WarioLauncher;
using Xunit;

/// <summary>
/// The tests read /proc and start bash, cp and python3, so they need a Linux host. Each one starts
/// from the emptied output folder that the base constructor prepares.
/// </summary>
public class Host : H
{
    /// <summary>
    /// Stubs is found by climbing from Root. Tmp is scratch space wiped for every test. Desk is the
    /// file the stub explorer writes to. Old is the backup path an update test leaves next to the
    /// exe.
    /// </summary>
    static readonly string Stubs = Path.Combine(Up(Root), "stubs"), Tmp = Path.Combine(Path.GetTempPath(), "forms-tests-host"),
        Desk = Path.Combine(Path.GetTempPath(), "forms-tests-desktop.log"), Exe = typeof(MainForm).Assembly.Location,
        Old = Path.Combine(Path.GetDirectoryName(Exe), "WarioLauncher.old.exe"), Built = Path.Combine(Play, "built_version.txt");
    /// <summary>
    /// _data starts non-null so that Assert.Null after an import proves DiscImport.Run returned
    /// null.
    /// </summary>
    string _data = "x";

    /// <summary>
    /// The TrimEnd matters because Root ends with '/', and GetDirectoryName of "a/b/" is "a/b", so
    /// without it the climb would not move. If no stubs/make-port.sh exists anywhere above, the
    /// climb reaches the filesystem root and ends in an exception.
    /// </summary>
    static string Up(string d) { return File.Exists(Path.Combine(d, "stubs", "make-port.sh")) ? d : Up(Path.GetDirectoryName(d.TrimEnd('/'))); }

    static Host()
    {
        // The stub bin folder is prepended with the Unix ':' separator so its explorer.exe and
        // taskkill shadow any real ones for the processes the launcher starts.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("DESKTOP_LOG", Desk);
    }

    public Host()
    {
        if (Directory.Exists(Tmp)) Directory.Delete(Tmp, true);
        Directory.CreateDirectory(Tmp);
        // File.Delete does not throw when the file is missing, so a test that never opened a
        // folder is fine here.
        File.Delete(Desk);
    }

    public override void Dispose()
    {
        Run("python3", Stubs + "/github.py --stop " + Tmp + "/gh");
        // This kills any launcher the update test reopened as a child of the test process; it is
        // recognised by its /proc command line.
        foreach (int k in Kids(Process.GetCurrentProcess().Id)) if (Read("/proc/" + k + "/cmdline").Contains("WarioLauncher.exe")) Process.GetProcessById(k).Kill();
        base.Dispose();
        // If an update replaced the exe, the original is moved back so later tests load the same
        // assembly file.
        if (File.Exists(Old)) { File.Delete(Exe); File.Move(Old, Exe); }
        Environment.SetEnvironmentVariable("WARIO_BUILD_DELAY", null);
    }

    static string Run(string file, string args)
    {
        Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        // Standard output is read to the end before WaitForExit, so the child cannot block on a
        // full output pipe.
        string o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return o;
    }

    // The stand-in port (make-port.sh) copied over the test output folder, PowerShell stand-in in the current directory.
    static void Port(string opts)
    {
        Run("bash", Stubs + "/make-port.sh " + opts + " --ps " + Tmp + "/port " + Tmp + "/port");
        Run("cp", "-a " + Tmp + "/port/. " + Root);
        // Setting the built version to 1.0.0 lets tests tell a successful build (which writes
        // 1.2.0) from one that left it alone.
        File.WriteAllText(Built, "1.0.0");
        Environment.CurrentDirectory = Root;
    }

    static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // The GitHub stand-in on 127.0.0.1:port, its address written as raw_url/web_url into launcher.ini.
    static void Serve(string args, int port = 0)
    {
        Assert.Contains("serving", Run("python3", Stubs + "/github.py " + Tmp + "/gh " + (port > 0 ? port : FreePort()) + " --port " + Root + " " + args));
    }

    static IEnumerable<int> Kids(int pid)
    {
        // This reads the children of every thread of pid. A process that is gone raises
        // DirectoryNotFoundException, which is an IOException, and yields no children.
        try { return Directory.GetDirectories("/proc/" + pid + "/task").SelectMany(t => Read(t + "/children").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Select(int.Parse).ToList(); }
        catch (IOException) { return new int[0]; }
    }

    /// <summary>
    /// The pid comes first, then its descendants depth-first: for a build shell with two children
    /// the list has at least three ids.
    /// </summary>
    static IEnumerable<int> Tree(int pid) { return new[] { pid }.Concat(Kids(pid).SelectMany(Tree)); }

    static bool Alive(int pid)
    {
        // A stat line reads "pid (name) state …". The state letter sits two characters after the
        // last ')', so a name containing ')' still parses. A zombie ('Z') or a missing file counts
        // as dead.
        try { string s = File.ReadAllText("/proc/" + pid + "/stat"); return s[s.LastIndexOf(')') + 2] != 'Z'; }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// The page in the content panel right after opening is the one these tests use as the Install
    /// page.
    /// </summary>
    Control Install() { if (F == null) Open(); return Get<Panel>(F, "_content").Controls[0]; }

    bool Building { get { return (bool)typeof(MainForm).GetProperty("Building", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(F); } }

    List<string> Check(params DialogResult[] a) { return Answer(() => Btn(Install(), "Check for updates").PerformClick(), a); }

    /// <summary>
    /// With no id the image passes the name check (see Disc_Rwle01_…), while "RMGE01" makes it
    /// another game.
    /// </summary>
    static string Disc(string id = "") { Run("python3", Stubs + "/make-disc.py --sample " + Tmp + "/game " + Tmp + "/disc.iso " + id); return Tmp + "/disc.iso"; }

    /// <summary>
    /// Putting nodtool in Play ahead of time keeps the import from offering a download.
    /// </summary>
    static void Nod() { Run("cp", Stubs + "/nodtool " + Play); }

    List<string> Import(string image, params DialogResult[] a) { if (F == null) Open(); return Answer(() => _data = DiscImport.Run(F, Play, image, Tmp), a); }

    // ---- build, cancel, logs ----

    [Fact]
    public void Rebuild_ShowsLinesLive_SavesBuiltVersion()
    {
        // A 1.5 s delay keeps the build running long enough to see the live state.
        Environment.SetEnvironmentVariable("WARIO_BUILD_DELAY", "1.5");
        Port("--built");
        Btn(Install(), "Rebuild everything").PerformClick();
        Assert.False(Get<FlatBtn>(F, "_play").Enabled);
        RichTextBox log = Get<RichTextBox>(F, "_buildLog");
        Until(() => log.Text.Contains("Building the tools"));
        Assert.True(Building);
        // The first 20 characters of every log line are a fixed prefix, skipped before the text is
        // compared.
        Assert.StartsWith("Build started: full mode, language en", log.Lines[0].Substring(20));
        Assert.Equal("⏳ Building… " + log.Lines.Last(l => l.Length > 0).Substring(20), Get<Label>(F, "_buildState").Text);
        // An empty action just waits for the box shown when the build ends.
        Assert.Equal(new[] { "Done! WarioRecomp.exe is built. You can play now." }, Answer(() => { }, DialogResult.OK));
        Assert.Equal("1.2.0", Read(Built));
    }

    [Fact]
    public void FailingBuild_SaysSo_SavesNothing()
    {
        Port("--built --fail");
        Assert.Equal(new[] { "The build did not finish. Check the log on the Install page (build-logs)." },
                     Answer(() => Btn(Install(), "Rebuild everything").PerformClick(), DialogResult.OK));
        Assert.Equal("1.0.0", Read(Built));
        Assert.True(Get<FlatBtn>(F, "_play").Enabled);
    }

    [Fact]
    public void Cancel_Yes_EndsBuildProcessTree()
    {
        // A 60 s delay keeps the build running until Cancel is pressed.
        Environment.SetEnvironmentVariable("WARIO_BUILD_DELAY", "60");
        Port("--built");
        Btn(Install(), "Rebuild everything").PerformClick();
        List<int> tree = null;
        // The wait lasts until the build tree has at least three processes and status.txt has
        // text, so the whole tree exists before it is cancelled.
        Until(() => (tree = Tree(Get<Process>(F, "_build").Id).ToList()).Count >= 3 && Read(Path.Combine(Root, "build-logs", "status.txt")) != "");
        Assert.Equal(new[] { "Stop the build? It can be resumed later.", "The build did not finish. Check the log on the Install page (build-logs)." },
                     Answer(() => Btn(Install(), "Cancel").PerformClick(), DialogResult.Yes, DialogResult.OK));
        // Alive is the predicate here: each process of the captured tree must have ended or be a
        // zombie.
        Assert.DoesNotContain(tree, Alive);
        Assert.Equal("1.0.0", Read(Built));
    }

    [Fact]
    public void QuickRebuild_PassesQuickSwitches_OfferedOnlyWithBuildTrees()
    {
        Environment.SetEnvironmentVariable("WARIO_BUILD_DELAY", "0.1");
        Port("--built");
        Answer(() => Btn(Install(), "Quick rebuild").PerformClick(), DialogResult.OK);
        Assert.Contains("Build started: quick mode (reusing tools and translation), language en", Read(Path.Combine(Root, "build-logs", "status.txt")));
        // Removing generated takes away the build trees, and showing the page again rebuilds its
        // buttons without Quick rebuild.
        Directory.Delete(Path.Combine(Root, "generated"), true);
        Call("ShowPage", 7);
        Assert.DoesNotContain(All(Install()).OfType<Button>(), b => b.Text == "Quick rebuild");
    }

    [Fact]
    public void Logs_OpensBuildLogsInExplorer()
    {
        Btn(Install(), "Logs").PerformClick();
        Until(() => Read(Desk) != "");
        Assert.Contains("explorer.exe: " + Path.Combine(Root, "build-logs") + "\n", Read(Desk));
    }

    // ---- disc import through stubs/nodtool ----

    [Fact]
    public void Disc_Rwle01_ExtractedIntoData_ThenRefusedByMainDolCheck()
    {
        Nod();
        // A prior dvd_root lets the test check that a refused import leaves Config.toml unchanged.
        File.WriteAllText(Cfg, "[paths]\ndvd_root = \"/old\"\n");
        Assert.Equal(new[] { "The disc was extracted, but its main.dol does not match the version the port uses (unmodified RWLE01, revision 0)." }, Import(Disc()));
        Assert.Null(_data);
        Assert.True(File.Exists(Tmp + "/DATA/sys/main.dol") && File.Exists(Tmp + "/DATA/files/Sound/readme.txt"));
        Assert.Equal("[paths]\ndvd_root = \"/old\"\n", Read(Cfg));
    }

    [Fact]
    public void Disc_NodtoolDownloaded_OtherGameRefusedByName()
    {
        Serve("");
        List<string> said = Import(Disc("RMGE01"), DialogResult.Yes);
        Assert.StartsWith("Reading the disc needs nodtool", said[0]);
        Assert.Equal("This disc is RMGE01. The port is for US Wario Land: Shake It! (RWLE01).", said[1]);
        Assert.True(File.Exists(Path.Combine(Play, "nodtool")));
        // The name check refuses the disc before extraction, so no DATA folder is made.
        Assert.False(Directory.Exists(Tmp + "/DATA"));
    }

    [Fact]
    public void Disc_NonEmptyDataWithOtherFiles_Refused()
    {
        Nod();
        Directory.CreateDirectory(Tmp + "/DATA");
        File.WriteAllText(Tmp + "/DATA/mine.txt", "");
        Assert.Equal(new[] { "The folder " + Tmp + "/DATA already has other files. Pick another destination." }, Import(Disc()));
        Assert.Equal(new[] { "mine.txt" }, Directory.GetFileSystemEntries(Tmp + "/DATA").Select(Path.GetFileName));
    }

    [Fact]
    public void Disc_Unreadable_TellsNodtoolsMessage()
    {
        Nod();
        File.WriteAllText(Tmp + "/bad.iso", "not a disc");
        // Single() also asserts that only one box was shown.
        Assert.StartsWith("nodtool could not read the disc:\nnodtool: " + Tmp + "/bad.iso: ", Import(Tmp + "/bad.iso").Single());
        Assert.Null(_data);
    }

    // ---- updates from the GitHub stand-in ----

    [Fact]
    public void Update_Newer_NotesAsked_WritesOnlyChangedFiles_OffersRebuild()
    {
        Port("--built");
        Serve("");
        string same = Path.Combine(Root, "tools", "game-standin.sh");
        // The old timestamp proves an unchanged file is not rewritten by the update.
        File.SetLastWriteTimeUtc(same, new DateTime(2020, 1, 1));
        // Yes accepts the download and No declines the offered rebuild.
        List<string> said = Check(DialogResult.Yes, DialogResult.No);
        Assert.Equal("New version: 1.3.0 (current 1.2.0)\n\nStand-in update 1.3.0: new build script.\n\nDownload and update?", said[0]);
        Assert.Contains("Version: 1.3.0\n\nA quick rebuild is enough (a few minutes).\n\nRebuild now?", said[1]);
        Assert.EndsWith("# stand-in update 1.3.0\n", Read(Path.Combine(Root, "tools", "build-wario.ps1")));
        Assert.Contains("1.3.0", Read(Path.Combine(Root, "UPDATED.txt")));
        Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(same));
        // After the update none of these paths may hold the marker text: not build output, user
        // data, git data or a path outside Root. Read gives "" for a missing file, so absence
        // passes too.
        foreach (string f in new[] { "game/main.dol", "generated/gen.c", "nb-win/x.obj", "toolchain/x", "build-logs/status.txt", "Play/UserData/Config.toml", ".git/config", ".github/workflows/ci.yml", "../outside.txt" })
            Assert.DoesNotContain("never reach", Read(Path.Combine(Root, f)));
    }

    [Fact]
    public void Update_NoServerOffline_SameVersionLatest()
    {
        int port = FreePort();
        // raw_url points at a free port where nothing listens yet, which gives the offline case.
        File.WriteAllText(Ini, "raw_url=http://127.0.0.1:" + port + "/\n");
        Assert.Equal(new[] { "Could not check for updates (offline?)." }, Check(DialogResult.OK));
        Serve("--version 1.2.3", port);
        Assert.Equal(new[] { "You have the latest version (1.2.3)." }, Check(DialogResult.OK));
    }

    [Fact]
    public void Update_NewerLauncher_ReplacesExe_KeepsOld_Reopens()
    {
        // The asset is the current exe plus 64 zero bytes: still an executable, but different from
        // the running file.
        byte[] own = File.ReadAllBytes(Exe), asset = own.Concat(new byte[64]).ToArray();
        File.WriteAllBytes(Tmp + "/asset.exe", asset);
        Serve("--b " + Tmp + "/asset.exe");
        // The answers are Yes to update, OK to the launcher notice and No to the rebuild; [1] is
        // the second box.
        Assert.Equal("The launcher was updated too, to version 1.1.0. It will close and open the new one when done.", Check(DialogResult.Yes, DialogResult.OK, DialogResult.No)[1]);
        Assert.Equal(asset, File.ReadAllBytes(Exe));
        Assert.Equal(own, File.ReadAllBytes(Old));
        // The form disposes itself to hand over to the relaunched exe.
        Until(() => F.IsDisposed);
        Assert.Contains(Kids(Process.GetCurrentProcess().Id), k => Read("/proc/" + k + "/cmdline").Contains(Exe));
    }

    [Fact]
    public void Update_LauncherAssetTooSmall_Refused_ExeStays()
    {
        byte[] own = File.ReadAllBytes(Exe);
        // A truncated copy of the exe (its first 99999 bytes) is served as the launcher asset.
        File.WriteAllBytes(Tmp + "/asset.exe", own.Take(99999).ToArray());
        Serve("--b " + Tmp + "/asset.exe");
        Assert.StartsWith("Could not update the launcher (not an executable).", Check(DialogResult.Yes, DialogResult.OK, DialogResult.No)[1]);
        Assert.Equal(own, File.ReadAllBytes(Exe));
        // Neither the backup nor a ".new" file may be left beside the exe.
        Assert.False(File.Exists(Old) || File.Exists(Old.Replace(".old", ".new")));
    }
}
