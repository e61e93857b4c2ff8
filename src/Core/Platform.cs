using System;
using System.Diagnostics;
using System.IO;

namespace WarioLauncher.Core;

/// <summary>What differs between Windows and Linux: file names of the build script, the game and the launcher, the
/// native build folder, how the build is started, how a folder is opened and how a file is made executable.</summary>
public static class Platform
{
    public static bool IsWindows => OperatingSystem.IsWindows();

    public static string BuildScriptName => IsWindows ? "build-wario.ps1" : "build-wario.sh";
    public static string GameExeName => IsWindows ? "WarioRecomp.exe" : "WarioRecomp";
    public static string NativeBuildDirName => IsWindows ? "nb-win" : "nb-linux";

    /// <summary>The launcher binary's file name, and the release asset that replaces it.</summary>
    public static string LauncherFileName => IsWindows ? "WarioLauncher.exe" : "WarioLauncher";
    public static string LauncherAssetName => IsWindows ? "WarioLauncher.exe" : "WarioLauncher-linux-x64";

    public static void MakeExecutable(string path)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
    }

    /// <summary>Shows a folder (made if missing) in the system's file manager; given a file, opens it in its app.</summary>
    public static void OpenFolder(string path)
    {
        try
        {
            if (!File.Exists(path)) Directory.CreateDirectory(path);
            var psi = new ProcessStartInfo(IsWindows ? "explorer.exe" : "xdg-open") { UseShellExecute = false };
            psi.ArgumentList.Add(path);
            Process.Start(psi);
        }
        catch { }
    }

    /// <summary>The port's build script with the given options; quick reuses the tools and the translated sources.</summary>
    public static ProcessStartInfo BuildProcess(string root, bool quick, bool english)
    {
        var script = Path.Combine(root, "tools", BuildScriptName);
        var lang = english ? "en" : "es";
        var psi = IsWindows
            ? new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
                "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\" -SkipRun -Lang " + lang + (quick ? " -SkipTools -SkipTranslate" : ""))
            : new ProcessStartInfo("bash", "\"" + script + "\" --skip-run --lang " + lang + (quick ? " --skip-tools --skip-translate" : ""));
        psi.WorkingDirectory = root;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        return psi;
    }
}
