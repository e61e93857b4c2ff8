// The intro combo (Home and Game pages) and the Advanced page, built on the helpers under "Extras" in MainForm.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace WarioLauncher
{
    public sealed partial class MainForm
    {
        // Short intro when Play/short_intro.txt exists; otherwise the full intro, which can be skipped.
        private DarkCombo IntroCombo()
        {
            // The bool value is what SetShortIntro gets: true for the short intro.
            Choice[] c = { new Choice(Loc.T("Saltable", "Skippable"), false), new Choice(Loc.T("Corta", "Short"), true) };
            // The starting entry follows the flag file on disk: index 1 (Short) when
            // ShortIntroFlag exists, index 0 otherwise.
            return Combo(c, c[File.Exists(ShortIntroFlag) ? 1 : 0], SetShortIntro);
        }

        private Control BuildAdvanced()
        {
            Page p = new Page();
            p.Header(Loc.T("Avanzado", "Advanced"), Loc.T("El lanzador, sus carpetas y el mantenimiento.", "The launcher, its folders and upkeep."));
            p.Section(Loc.T("Lanzador", "Launcher"));
            // Each value is a language code, and the current entry is picked from Loc.English.
            Choice[] langs = { new Choice("English", "en"), new Choice("Español", "es") };
            p.Row(Loc.T("Idioma del lanzador", "Launcher language"), Combo(langs, langs[Loc.English ? 0 : 1], SetLauncherLanguage), null);
            // The second argument is the fallback when the key is unset, so closing on start is
            // off and the update check is on by default.
            p.Check(Loc.T("Cerrar el lanzador al abrir el juego", "Close the launcher when the game starts"), _ls.GetBool("close_on_start", false), SetCloseOnStart, null);
            // The update check is written straight to the settings, whereas closing on start goes
            // through SetCloseOnStart.
            p.Check(Loc.T("Buscar actualizaciones al abrir", "Check for updates at start"), _ls.GetBool("auto_update", true), v => _ls.SetBool("auto_update", v), null);

            p.Section(Loc.T("Carpetas y archivos", "Folders and files"));
            p.Buttons(new KeyValuePair<string, Action>(Loc.T("Abrir la carpeta Play", "Open the Play folder"), OpenPlayFolder),
                      new KeyValuePair<string, Action>(Loc.T("Abrir Config.toml", "Open Config.toml"), OpenConfig),
                      new KeyValuePair<string, Action>(Loc.T("Abrir los registros", "Open the logs"), OpenLogsFolder));

            p.Section(Loc.T("Mantenimiento", "Upkeep"));
            p.Buttons(new KeyValuePair<string, Action>(Loc.T("Borrar la caché de shaders", "Clear the shader cache"), ClearShaderCache),
                      new KeyValuePair<string, Action>(Loc.T("Acceso directo en el escritorio", "Desktop shortcut"), CreateShortcut));
            // The notices button is added only with a known root and the notices file in fw/, as
            // its own button row under Upkeep.
            if (_root != null && File.Exists(Path.Combine(_root, "fw", "THIRD-PARTY-NOTICES.md")))
                p.Buttons(new KeyValuePair<string, Action>(Loc.T("Avisos de terceros", "Third-party notices"), OpenThirdPartyNotices));
            // Items appear in the order they were added, each below the last.
            return p;
        }
    }
}
