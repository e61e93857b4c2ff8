using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;

namespace WarioLauncher.Core;

/// <summary>Self-update: the launcher binary (a release asset whose size and executable header are checked before the
/// swap) and the source+tools zip from the same repo. Files are written one by one, and protected folders (such as the
/// installed game) are never touched by an update.</summary>
public static class Updates
{
    /// <summary>Never overwritten by a code update: build output, the toolchain, the installed game and anything the
    /// user keeps locally.</summary>
    static readonly string[] Protected =
    {
        "game", "generated", "play", "toolchain", "nb-win", "nb-linux", "nb", "build-logs", "dist", "_local", "_papelera",
    };

    static readonly HttpClient Http = CreateClient();

    static HttpClient CreateClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("WarioLauncher");
        c.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
        return c;
    }

    public static Version OwnVersion => Port.Norm(typeof(Updates).Assembly.GetName().Version ?? new Version(0, 0, 0));

    public static string? OwnExe => Environment.ProcessPath;

    /// <summary>The remote version.json, or null if it can't be reached.</summary>
    public static async Task<string?> FetchRemoteManifest(Port port)
    {
        try { return await Http.GetStringAsync(port.RawUrl + port.UpdateRepo + "/main/version.json"); }
        catch { return null; }
    }

    public static async Task DownloadFile(string url, string dest)
    {
        var dir = Path.GetDirectoryName(dest);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        await using var src = await resp.Content.ReadAsStreamAsync();
        await using var dst = File.Create(dest);
        await src.CopyToAsync(dst);
    }

    /// <summary>Download the repo's main-branch source and write every file whose content differs into the installed
    /// port's source tree. Returns how many files were written.</summary>
    public static async Task<int> DownloadAndApplyCode(Port port)
    {
        var tmp = Path.Combine(Path.GetTempPath(), "WarioRecomp-update.zip");
        try
        {
            await DownloadFile(port.WebUrl + port.UpdateRepo + "/archive/refs/heads/main.zip", tmp);
            return await Task.Run(() => ApplyZip(port.Root!, tmp));
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>GitHub's source zips have a single top folder; files inside <see cref="Protected"/> or outside the root
    /// are skipped. Unchanged files aren't rewritten (keeps file mtimes, so the build sees a partially updated tree as
    /// what it is).</summary>
    public static int ApplyZip(string root, string zipPath)
    {
        var n = 0;
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        var rootPrefix = rootFull + Path.DirectorySeparatorChar;
        var fsCmp = Platform.IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        using var zip = ZipFile.OpenRead(zipPath);
        foreach (var entry in zip.Entries)
        {
            var slash = entry.FullName.IndexOf('/');
            if (slash < 0 || entry.FullName.EndsWith("/")) continue;
            var rel = entry.FullName[(slash + 1)..];
            var first = rel.Split('/')[0].ToLowerInvariant();
            if (Array.IndexOf(Protected, first) >= 0 || first == ".git" || first == ".github") continue;

            var dest = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!dest.StartsWith(rootPrefix, fsCmp)) continue;

            byte[] data;
            using (var s = entry.Open())
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                data = ms.ToArray();
            }

            if (File.Exists(dest) && Same(dest, data)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.WriteAllBytes(dest, data);
            if (dest.EndsWith(".sh", StringComparison.Ordinal)) Platform.MakeExecutable(dest);
            n++;
        }
        return n;
    }

    static bool Same(string path, byte[] data)
    {
        try { return new FileInfo(path).Length == data.Length && File.ReadAllBytes(path).AsSpan().SequenceEqual(data); }
        catch { return false; }
    }

    /// <summary>Replace the running launcher executable with the release asset of the launcher version named in the
    /// installed manifest (if newer). Writes the new binary next to this one, checks its size and that it is an
    /// executable, moves the current one aside as <c>.old</c> and swaps; a failed swap puts the old one back.</summary>
    public static async Task<bool> UpdateLauncherBinary(Port port)
    {
        var ver = port.LocalField("launcher");
        if (string.IsNullOrEmpty(ver)) return false;
        if (Port.Norm(Port.Ver(ver)) <= OwnVersion) return false;
        var self = OwnExe;
        if (string.IsNullOrEmpty(self)) return false; // single-file binaries may not know their path
        var dir = Path.GetDirectoryName(self)!;
        var fresh = Path.Combine(dir, Platform.LauncherFileName + ".new");
        var old = OldExePath(self);
        try
        {
            await DownloadFile(port.WebUrl + port.UpdateRepo + "/releases/download/v" + ver + "/" + Platform.LauncherAssetName, fresh);
            var head = new byte[4];
            using (var f = File.OpenRead(fresh)) f.ReadExactly(head, 0, 4);
            var isApp = Platform.IsWindows ? head[0] == 0x4D && head[1] == 0x5A
                                           : head[0] == 0x7F && head[1] == (byte)'E' && head[2] == (byte)'L' && head[3] == (byte)'F';
            if (new FileInfo(fresh).Length < 100_000 || !isApp) throw new InvalidDataException("not an executable");
            if (File.Exists(old)) File.Delete(old);
            File.Move(self, old);
            try
            {
                File.Move(fresh, self);
            }
            catch
            {
                File.Move(old, self); // put the back-up in place again
                throw;
            }
            Platform.MakeExecutable(self);
            return true;
        }
        finally { try { if (File.Exists(fresh)) File.Delete(fresh); } catch { } }
    }

    public static string OldExePath(string self) =>
        Platform.IsWindows ? Path.Combine(Path.GetDirectoryName(self)!, "WarioLauncher.old.exe") : self + ".old";
}
