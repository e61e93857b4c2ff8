/*
 * The intro combo (Home and Game pages) and the Advanced page: launcher language, close on start, update check at
 * start, the Play folder, Config.toml and the logs, clearing the shader cache and the third-party notices.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Threading;
using WarioLauncher.Core;

namespace WarioLauncher.UI
{
    public sealed partial class MainWindow
    {
        // Intro corta si existe Play/short_intro.txt; si no, la intro completa que se puede saltar.
        private ComboBox IntroCombo()
        {
            // The order matters: the next line picks index 1 (Short, value true) when the flag
            // file exists, and index 0 otherwise.
            var items = new[] { new Choice(Loc.T("Saltable", "Skippable"), false), new Choice(Loc.T("Corta", "Short"), true) };
            // The starting choice comes from the file on disk, not from a stored setting, so the
            // combo shows whatever the folder holds when the page is built.
            return Combo(items, items[File.Exists(_port.ShortIntroFlag) ? 1 : 0], v =>
            {
                // The flag is the file's mere presence: an empty file turns it on and deleting it
                // turns it off. Any IO error is swallowed, so the combo can end up showing a state
                // the disk does not have.
                try { if ((bool)v) File.WriteAllText(_port.ShortIntroFlag, ""); else File.Delete(_port.ShortIntroFlag); } catch { }
                // UpdateStatus runs even when the write or delete above failed.
                UpdateStatus();
            }, 300);
        }

        // ---- Avanzado -------------------------------------------------------------------------
        private Control BuildAdvanced()
        {
            var p = new Page();
            p.Header(Loc.T("Avanzado", "Advanced"), Loc.T("El lanzador, sus carpetas y el mantenimiento.", "The launcher, its folders and upkeep."));
            p.Section(Loc.T("Lanzador", "Launcher"));
            // English comes first so that the index Loc.English ? 0 : 1 picks the current
            // language.
            var langs = new[] { new Choice("English", "en"), new Choice("Español", "es") };
            p.Row(Loc.T("Idioma del lanzador", "Launcher language"), Combo(langs, langs[Loc.English ? 0 : 1], v =>
            {
                // The choice is stored under "lang" before Loc.English changes, so the value is
                // saved even if the rebuild below fails.
                Ls.Set("lang", (string)v);
                Loc.English = (string)v == "en";
                // The shell is rebuilt only after this change handler returns, and the Advanced
                // page is shown again so the user stays where they picked the language.
                Dispatcher.UIThread.Post(() => { BuildShell(); ShowPage(AdvancedPage); });
            }, 300), null);
            // With no stored value the default is false, so the launcher stays open.
            p.Check(Loc.T("Cerrar el lanzador al abrir el juego", "Close the launcher when the game starts"), Ls.GetBool("close_on_start", false),
                v => Ls.SetBool("close_on_start", v), null);
            // With no stored value the default is true, so updates are checked at start.
            p.Check(Loc.T("Buscar actualizaciones al abrir", "Check for updates at start"), Ls.GetBool("auto_update", true),
                v => Ls.SetBool("auto_update", v), null);

            p.Section(Loc.T("Carpetas y archivos", "Folders and files"));
            p.Buttons(
                (Loc.T("Abrir la carpeta Play", "Open the Play folder"), () => Platform.OpenFolder(_port.PlayDir)),
                (Loc.T("Abrir Config.toml", "Open Config.toml"), () =>
                {
                    // An empty Config.toml (and its UserData folder) is created so there is a file
                    // to open. Errors are ignored and the open is tried anyway.
                    try { if (!File.Exists(_port.ConfigPath)) { Directory.CreateDirectory(_port.UserData); File.WriteAllText(_port.ConfigPath, ""); } } catch { }
                    Platform.OpenFolder(_port.ConfigPath);
                }),
                (Loc.T("Abrir los registros", "Open the logs"), () => Platform.OpenFolder(_port.LogsDir)));

            p.Section(Loc.T("Mantenimiento", "Upkeep"));
            p.Buttons((Loc.T("Borrar la caché de shaders", "Clear the shader cache"), async () =>
            {
                // Answering No returns before anything is touched.
                if (!await Dialogs.Ask(this, Loc.T("¿Borrar la caché de shaders? La próxima partida tendrá algunos tirones mientras se vuelve a crear.", "Clear the shader cache? The next session will stutter a bit while it is rebuilt."))) return;
                string cache = Path.Combine(_port.UserData, "Cache");
                try
                {
                    int n = 0;
                    // Only files matching *.db* directly inside Cache are deleted; subfolders are
                    // left alone. With no Cache folder the count is 0. If a delete fails partway,
                    // the earlier files stay deleted and the exception message is shown instead of
                    // the count.
                    if (Directory.Exists(cache)) foreach (string f in Directory.GetFiles(cache, "*.db*")) { File.Delete(f); n++; }
                    await Dialogs.Info(this, Loc.T("Archivos borrados: ", "Files deleted: ") + n);
                }
                catch (Exception ex) { await Dialogs.Info(this, ex.Message); }
            }));
            // With no Root, notices is null and File.Exists(null) returns false, so the button is
            // left out.
            string notices = _port.Root == null ? null : Path.Combine(_port.Root, "fw", "THIRD-PARTY-NOTICES.md");
            if (File.Exists(notices))
                p.Buttons((Loc.T("Avisos de terceros", "Third-party notices"), () => Platform.OpenFolder(notices)));
            return p;
        }
    }
}
