using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace WarioLauncher.Core;

/// <summary>Reads and unpacks Wii disc images with nodtool (github.com/encounter/nod), which lives in Play/ and is
/// downloaded from its GitHub release when missing. Written to compile in both launchers (no newer .NET APIs).</summary>
public static class DiscTool
{
    /// <summary>Base address of the nodtool download: launcher.ini's <c>web_url</c>, the same key as the updates', else GitHub.
    /// (Each launcher's own LauncherSettings reads it.)</summary>
    static string WebBase(string play) =>
        new LauncherSettings(Path.Combine(play, "UserData", "launcher.ini")).Get("web_url", "https://github.com/");
    const string NodRelease = "encounter/nod/releases/download/v2.0.0-alpha.10/";

    static readonly bool Windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    /// <summary>The disc image types nodtool reads.</summary>
    public static readonly string[] Patterns = { "*.iso", "*.ciso", "*.wbfs", "*.rvz", "*.wia", "*.gcz" };

    public static string NodPath(string play) => Path.Combine(play, Windows ? "nodtool.exe" : "nodtool");

    public static async Task DownloadNod(string play)
    {
        string dest = NodPath(play), part = dest + ".part";
        Directory.CreateDirectory(play);
        using (var http = new HttpClient())
        {
            http.DefaultRequestHeaders.UserAgent.ParseAdd("WarioLauncher");
            using (var resp = await http.GetAsync(WebBase(play) + NodRelease + (Windows ? "nodtool-windows-x86_64.exe" : "nodtool-linux-x86_64")))
            {
                resp.EnsureSuccessStatusCode();
                using (var file = File.Create(part)) await resp.Content.CopyToAsync(file);
            }
        }
        if (File.Exists(dest)) File.Delete(dest);
        File.Move(part, dest);
        if (!Windows) Process.Start(new ProcessStartInfo("chmod", "+x \"" + dest + "\"") { UseShellExecute = false }).WaitForExit();
    }

    /// <summary>The image's game ID (RWLE01 for the port's game), or null when nodtool names none.</summary>
    public static async Task<string> ReadGameId(string play, string image)
    {
        var m = Regex.Match(await Run(play, "info \"" + image + "\""), @"Game ID:\s*(\S+)");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>Unpacks the image's sys/ and files/ into dataDir.</summary>
    public static Task Extract(string play, string image, string dataDir) =>
        Run(play, "extract \"" + image + "\" \"" + dataDir + "\"");

    /// <summary>Runs nodtool and returns what it printed; a failure throws with nodtool's own message.</summary>
    static Task<string> Run(string play, string args) => Task.Run(() =>
    {
        var psi = new ProcessStartInfo(NodPath(play), args)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = play,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using (var p = Process.Start(psi))
        {
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0)
                throw new Exception(err.Result.Trim().Length > 0 ? err.Result.Trim() : "nodtool exit code " + p.ExitCode);
            return output;
        }
    });
}
