using System.Collections.Generic;
using System.IO;

namespace WarioLauncher.Core;

/// <summary>A tiny key=value file (not TOML) for launcher-only settings, so they don't mess with the game's config.</summary>
public sealed class LauncherSettings
{
    readonly string _path;
    readonly Dictionary<string, string> _values = new();

    public LauncherSettings(string path)
    {
        _path = path;
        if (File.Exists(path))
            foreach (var line in File.ReadAllLines(path))
            {
                var i = line.IndexOf('=');
                if (i > 0) _values[line[..i].Trim()] = line[(i + 1)..].Trim();
            }
    }

    public string Get(string key, string fallback) => _values.TryGetValue(key, out var v) ? v : fallback;
    public bool GetBool(string key, bool fallback) => _values.TryGetValue(key, out var v) ? v == "1" : fallback;

    public void Set(string key, string value)
    {
        _values[key] = value;
        Save();
    }

    public void SetBool(string key, bool value) => Set(key, value ? "1" : "0");

    void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var lines = new List<string>();
            foreach (var kv in _values) lines.Add(kv.Key + "=" + kv.Value);
            File.WriteAllLines(_path, lines);
        }
        catch { }
    }
}
