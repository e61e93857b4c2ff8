/*
 * Runs a Windows Forms launcher for a recompiled game. Nine side-bar pages edit Config.toml and
 * launcher.ini, the Install page runs a PowerShell build and tails its status file, and Play
 * starts the built exe. ShowPage rebuilds each page from a freshly reloaded config, and every edit
 * goes through Write, which reloads, applies and saves. Build, game and network work finish on
 * other threads and reach the UI thread through BeginInvoke. An update copies changed files from
 * the downloaded source archive over the tools root, may swap the launcher exe, then offers a
 * rebuild whose success can reopen the new launcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WarioLauncher
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Folder holding tools\build-wario.ps1, or null when neither the launcher folder nor its
        /// parent has it; many paths below behave differently on null. BaseDir is static, so it is
        /// already set when this instance initializer runs.
        /// </summary>
        private readonly string _root = FindRoot(BaseDir);
        /// <summary>
        /// The three docked regions of the window are created once and refilled by BuildShell on
        /// every rebuild, so they survive a language switch or a finished build.
        /// </summary>
        private readonly Panel _side = new Panel(), _content = new Panel(), _bottom = new Panel();
        /// <summary>
        /// Bottom-bar summary of the current video settings, filled by UpdateStatus after every
        /// write and page change.
        /// </summary>
        private readonly Label _status = new Label();
        /// <summary>
        /// Side buttons kept in page-index order, so _nav[i] is the button for page i as numbered
        /// in ShowPage's switch.
        /// </summary>
        private readonly List<SideButton> _nav = new List<SideButton>();
        /// <summary>
        /// PowerShell build process; it stays set after it exits so BuildFinished can still read
        /// its ExitCode.
        /// </summary>
        private Process _build;
        /// <summary>
        /// One-second poller that exists only while a build runs; it is null otherwise, see
        /// EnsureBuildTimer.
        /// </summary>
        private Timer _buildTimer;
        /// <summary>
        /// The log box and state label are recreated each time the Install page is built and are
        /// disposed when another page is shown, which is why RefreshBuildView checks IsDisposed
        /// before touching them.
        /// </summary>
        private RichTextBox _buildLog;
        private Label _buildState;
        /// <summary>
        /// Joined onto the chosen NAND root by SaveDir to reach the folder whose files are backed
        /// up and restored.
        /// </summary>
        private const string SaveSubPath = @"title\00010000\52574c45\data";
        /// <summary>
        /// Game config shared by every page; callers Reload before reading because the file can
        /// change outside this form between reads.
        /// </summary>
        private readonly TomlFile _cfg;
        /// <summary>
        /// Launcher-only settings in UserData\launcher.ini: language, pad style, backup,
        /// close-on-start and update options.
        /// </summary>
        private readonly LauncherSettings _ls;
        /// <summary>
        /// Recreated by each BuildShell; disabled while a build or the game is running.
        /// </summary>
        private FlatBtn _play;
        /// <summary>
        /// Index of the page currently shown; read by the build timer and the game's exit handler
        /// to decide whether to refresh.
        /// </summary>
        private int _page;
        /// <summary>
        /// Last game process started by Play; a non-null process that has exited counts as not
        /// running everywhere it is checked.
        /// </summary>
        private Process _running;
        /// <summary>
        /// Nav index of the Install page. Index 8, one past it, is the Log page, and these two are
        /// the only pages reachable before the port is installed.
        /// </summary>
        private const int InstallPageIndex = 7;

        // Find the port tools (build-wario.ps1): here or one folder up.
        private static string FindRoot(string dir)
        {
            // Checks the launcher folder first, then its parent; GetDirectoryName returns null for
            // a drive root, which the empty check skips.
            foreach (string d in new[] { dir, Path.GetDirectoryName(dir) })
                if (!string.IsNullOrEmpty(d) && File.Exists(Path.Combine(d, "tools", "build-wario.ps1")))
                    return d;
            // Null makes the Install page show only the missing-tools notice and makes PlayDir
            // fall back to the launcher folder.
            return null;
        }

        /// <summary>
        /// Handler last attached to the static KeyCapture.Rejected event, kept so BuildControls can
        /// detach it before attaching the new page's one; without that, every rebuild of the
        /// Controls page would add another subscriber.
        /// </summary>
        private Action<string> _keyRejected;
        // After a self-update the launcher reopens itself on its own so the user does not have to
        bool _reopenAfterBuild;

        // Live view of a build running in the background (full log on disk).
        private string StatusFile { get { return _root != null ? Path.Combine(_root, "build-logs", "status.txt") : null; } }
        /// <summary>
        /// True only while the build process exists and has not exited; HasExited is read live on
        /// every access.
        /// </summary>
        private bool Building { get { return _build != null && !_build.HasExited; } }

        // ---------------- Install page ----------------

        private bool IsInstalled()
        {
            // Installed means the built exe exists and the configured dvd_root passes
            // GameFolderOk; the config is reloaded first so a path written elsewhere counts.
            if (!File.Exists(GameExe)) return false;
            _cfg.Reload();
            string why;
            return GameFolderOk(_cfg.GetString("paths", "dvd_root", ""), out why);
        }

        /// <summary>
        /// Builds the Install page in three sections (game folder, build, updates) plus a live
        /// build log. It is rebuilt whenever the page is shown, so every status line reflects the
        /// disk at that moment.
        /// </summary>
        private Control BuildInstall()
        {
            Page p = new Page();
            bool installed = IsInstalled();
            p.Header(Loc.T("Instalación", "Install"),
                installed ? Loc.T("El port está instalado. Aquí puedes cambiar el juego o volver a compilar.",
                                 "The port is installed. Here you can change the game or build again.") :
                            Loc.T("Para empezar, elige tu copia de Wario Land: Shake It! y pulsa Instalar. Las demás páginas se activan al terminar.",
                                 "To start, pick your copy of Wario Land: Shake It! and press Install. The other pages unlock when it finishes."));

            // Without the tools folder nothing can be built, so only the notice is shown and all
            // the sections below are skipped.
            if (_root == null)
            {
                p.Info(Loc.T("Este lanzador no está junto a las herramientas del port (falta tools\\build-wario.ps1), así que aquí no puede instalar. Descarga el zip WarioRecomp-<versión> del release de GitHub, descomprímelo y abre el WarioLauncher.exe de dentro.",
                             "This launcher is not next to the port's tools (tools\\build-wario.ps1 is missing), so it cannot install here. Download the WarioRecomp-<version> zip from the GitHub release, extract it and open the WarioLauncher.exe inside."), Theme.Bad);
                return p;
            }

            p.Section(Loc.T("1. Tu juego", "1. Your game"));
            string dvd = _cfg.GetString("paths", "dvd_root", "");
            string why;
            bool dvdOk = GameFolderOk(dvd, out why);
            // Three states: a valid folder gets a green tick, nothing chosen a muted bullet, and a
            // chosen folder that fails shows GameFolderOk's reason in red.
            p.Info(dvdOk ? "✔ " + Loc.T("Juego listo en ", "Game ready in ") + dvd : (string.IsNullOrWhiteSpace(dvd) ? "• " + Loc.T("Todavía no has elegido el juego.", "No game chosen yet.") : "✖ " + why),
                   dvdOk ? Theme.Good : (string.IsNullOrWhiteSpace(dvd) ? Theme.Muted : Theme.Bad));
            p.Info(Loc.T("Una imagen de disco se extrae una vez (4,4 GB) en la carpeta que elijas.", "A disc image is extracted once (4.4 GB) to the folder you pick."), Theme.Muted);
            // Each choice reshows the page only when it succeeds; Reshow defers through
            // BeginInvoke because ShowPage disposes the button that raised the click.
            p.Buttons(
                new KeyValuePair<string, Action>(Loc.T("Elegir imagen de disco…", "Choose disc image…"), () => { if (ImportDiscInteractive()) Reshow(InstallPageIndex); }),
                new KeyValuePair<string, Action>(Loc.T("Elegir carpeta ya extraída…", "Choose extracted folder…"), () => { if (PickExtractedFolder()) Reshow(InstallPageIndex); }));

            p.Section(Loc.T("2. Instalar", "2. Install"));
            bool exe = File.Exists(GameExe);
            // The compiler path is only used to tell the user whether the first build still has to
            // download the toolchain.
            bool haveTools = File.Exists(Path.Combine(_root, "toolchain", "llvm-mingw", "bin", "x86_64-w64-mingw32-clang++.exe"));
            if (exe)
                p.Info("✔ WarioRecomp.exe " + Loc.T("compilado el ", "built on ") + File.GetLastWriteTime(GameExe).ToString("yyyy-MM-dd HH:mm"), Theme.Good);
            else
                p.Info(Loc.T("Tarda de 15 a 45 minutos según el PC y ocupa unos 3 GB.", "Takes 15 to 45 minutes depending on the PC and uses about 3 GB.") +
                       (haveTools ? "" : " " + Loc.T("La primera vez descarga las herramientas (~2 GB).", "The first time it downloads the tools (~2 GB).")), Theme.Muted);
            var buttonDefs = new List<KeyValuePair<string, Action>>();
            // Before the first build the only build action is Install; afterwards it is a full
            // rebuild, plus a quick one when the nb-win and generated folders both exist.
            if (!exe) buttonDefs.Add(new KeyValuePair<string, Action>(Loc.T("Instalar", "Install"), InstallFlow));
            else
            {
                buttonDefs.Add(new KeyValuePair<string, Action>(Loc.T("Recompilar todo", "Rebuild everything"), () => StartBuild(false)));
                if (Directory.Exists(Path.Combine(_root, "nb-win")) && Directory.Exists(Path.Combine(_root, "generated")))
                    buttonDefs.Add(new KeyValuePair<string, Action>(Loc.T("Recompilar rápido", "Quick rebuild"), () => StartBuild(true)));
            }
            // Cancel and Logs are always offered; CancelBuild itself does nothing when no build is
            // running.
            buttonDefs.Add(new KeyValuePair<string, Action>(Loc.T("Cancelar", "Cancel"), CancelBuild));
            buttonDefs.Add(new KeyValuePair<string, Action>(Loc.T("Registros", "Logs"), () => OpenFolder(Path.Combine(_root, "build-logs"))));
            p.Buttons(buttonDefs.ToArray());

            p.Section(Loc.T("3. Actualizaciones", "3. Updates"));
            p.Info(Loc.T("Versión del código: ", "Code version: ") + CodeVersion + (exe ? "   |   " + Loc.T("compilada: ", "built: ") + BuiltVersion : ""), Theme.Muted);
            // NeedsRebuild compares the version recorded after the last good build with the
            // version in version.json.
            if (NeedsRebuild) p.Info("⚠ " + Loc.T("El código es más nuevo que el programa compilado: recompila.", "The code is newer than the built program: rebuild."), Theme.Gold);
            p.Buttons(new KeyValuePair<string, Action>(Loc.T("Buscar actualizaciones", "Check for updates"), CheckAndUpdate));
            // Empty label kept in _buildState so RefreshBuildView can write the progress line
            // here.
            _buildState = p.Info("", Theme.Gold);
            _buildLog = new RichTextBox { BackColor = Color.FromArgb(12, 8, 18), ForeColor = Theme.Text, BorderStyle = BorderStyle.None,
                                          ReadOnly = true, Font = new System.Drawing.Font("Consolas", 9F), WordWrap = false, DetectUrls = false,
                                          Size = new Size(Dpi.S(820), Dpi.S(220)) };
            // The log box is embedded before RefreshBuildView so the first fill lands on a live
            // control; after that the build timer refreshes it every second while this page is
            // visible.
            p.Embed(_buildLog);
            RefreshBuildView();
            return p;
        }

        /// <summary>
        /// Asks for a disc image first when no valid game folder is configured, then starts a full
        /// build; a cancelled or failed import stops the flow with no build.
        /// </summary>
        private void InstallFlow()
        {
            if (Building) return;
            _cfg.Reload();
            string why;
            if (!GameFolderOk(_cfg.GetString("paths", "dvd_root", ""), out why))
            {
                if (!ImportDiscInteractive()) return;
                // ShowPage rebuilds the Install page so it shows the newly imported folder before
                // the build begins.
                ShowPage(InstallPageIndex);
            }
            StartBuild(false);
        }

        private bool PickExtractedFolder()
        {
            // Accepts either the folder that holds sys and files or its parent holding a DATA
            // folder, writes it as dvd_root only when GameFolderOk passes, and returns whether it
            // did.
            using (FolderPicker dlg = new FolderPicker { Description = Loc.T("Elige la carpeta del juego extraído (la que tiene sys y files)", "Pick the extracted game folder (the one with sys and files)"), ShowNewFolderButton = false })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                string dir = dlg.SelectedPath;
                // Example: picking D:\Game where only D:\Game\DATA\sys\main.dol exists moves dir
                // to D:\Game\DATA before it is checked.
                if (!File.Exists(Path.Combine(dir, "sys", "main.dol")) && File.Exists(Path.Combine(dir, "DATA", "sys", "main.dol")))
                    dir = Path.Combine(dir, "DATA");
                string why;
                if (!GameFolderOk(dir, out why)) { MessageBox.Show(this, why, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
                Write(t => t.SetString("paths", "dvd_root", dir));
                return true;
            }
        }

        /// <summary>
        /// Runs tools\build-wario.ps1 in a hidden PowerShell with the launcher language, and quick
        /// adds the two skip switches. It refuses while a build runs, while the game runs, or when
        /// neither game\main.dol under the root nor a valid dvd_root exists.
        /// </summary>
        private void StartBuild(bool quick)
        {
            if (Building) return;
            _cfg.Reload();
            string why;
            // A game\main.dol already under the root is enough; only without it must dvd_root be
            // valid, and why then holds the reason shown.
            if (!File.Exists(Path.Combine(_root, "game", "main.dol")) && !GameFolderOk(_cfg.GetString("paths", "dvd_root", ""), out why))
            {
                MessageBox.Show(this, why + "\n\n" + Loc.T("Primero importa el disco.", "Import the disc first."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_running != null && !_running.HasExited) { MessageBox.Show(this, Loc.T("Cierra el juego antes de compilar.", "Close the game before building."), Text); return; }
            // -SkipRun keeps the script from launching the game afterwards; the -Lang value
            // follows the launcher's current language.
            string args = "-NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(_root, "tools", "build-wario.ps1") + "\" -SkipRun -Lang " + (Loc.English ? "en" : "es");
            if (quick) args += " -SkipTools -SkipTranslate"; // reuse tools and the already-translated generated source
            try
            {
                // The old status file is removed so the live view does not show the previous
                // build's lines.
                if (File.Exists(StatusFile)) File.Delete(StatusFile);
                // Windows PowerShell is taken from the system folder and run with no shell and no
                // window, so the user sees progress only through status.txt.
                _build = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"), args)
                {
                    WorkingDirectory = _root, UseShellExecute = false, CreateNoWindow = true
                });
                _build.EnableRaisingEvents = true;
                // Exited fires on a pool thread, so BuildFinished is marshalled to the UI thread;
                // EnableRaisingEvents must be set first or the event never fires.
                _build.Exited += (s, e) => BeginInvoke((Action)BuildFinished);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            // When Process.Start threw, the method already returned, so Play stays enabled and no
            // timer is started.
            _play.Enabled = false;
            EnsureBuildTimer();
            RefreshBuildView();
        }

        private void CancelBuild()
        {
            if (!Building) return;
            if (MessageBox.Show(this, Loc.T("¿Detener la compilación? Se puede retomar después.", "Stop the build? It can be resumed later."),
                                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // taskkill /T /F ends PowerShell and every child it spawned, waiting up to ten seconds
            // for taskkill itself; errors are ignored and the build's Exited event still drives
            // BuildFinished.
            try { Process.Start(new ProcessStartInfo("taskkill", "/T /F /PID " + _build.Id) { CreateNoWindow = true, UseShellExecute = false })?.WaitForExit(10000); } catch { }
        }

        private void BuildFinished()
        {
            // ExitCode can throw, so -1 stands for unknown and counts as failure.
            int code = -1; try { code = _build.ExitCode; } catch { }
            _play.Enabled = true;
            RefreshBuildView();
            // Success needs both exit code 0 and the exe on disk; only then is the built version
            // recorded, which clears NeedsRebuild.
            bool ok = code == 0 && File.Exists(GameExe);
            if (ok) SaveBuiltVersion();
            MessageBox.Show(this, ok ? Loc.T("¡Listo! WarioRecomp.exe está compilado. Ya puedes jugar.", "Done! WarioRecomp.exe is built. You can play now.")
                          : Loc.T("La compilación no terminó. Revisa el registro de la página Instalación (build-logs).", "The build did not finish. Check the log on the Install page (build-logs)."),
                            Text, MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            // After a launcher self-update, a good build closes this window and starts the
            // replaced exe instead of refreshing this one.
            if (ok && _reopenAfterBuild) { ReopenLauncher(); return; }
            // The shell is rebuilt on success so the side-bar rebuild button, shown only while
            // NeedsRebuild is true, goes away.
            if (ok) BuildShell();
            // Success lands on Home; failure goes back to Install with its log.
            ShowPage(ok ? 0 : InstallPageIndex);
            UpdateStatus();
        }

        private void EnsureBuildTimer()
        {
            // Only one timer exists at a time; a build started while one is still alive reuses it.
            if (_buildTimer != null) return;
            _buildTimer = new Timer { Interval = 1000 };
            // Each tick refreshes the view only when the Install page is showing; once the build
            // has ended the timer stops, disposes and clears itself so the next build creates a
            // fresh one.
            _buildTimer.Tick += (s, e) => { if (_page == InstallPageIndex) RefreshBuildView(); if (!Building) { _buildTimer.Stop(); _buildTimer.Dispose(); _buildTimer = null; } };
            _buildTimer.Start();
        }

        private void RefreshBuildView()
        {
            // Nothing to do when the Install page has not been built or was disposed by a page
            // change.
            if (_buildLog == null || _buildLog.IsDisposed) return;
            string full = "";
            // Opened with ReadWrite and Delete sharing so the build script can keep writing it and
            // StartBuild can delete it; any read error leaves the view empty.
            try { if (StatusFile != null && File.Exists(StatusFile)) using (var fs = new FileStream(StatusFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) using (var sr = new StreamReader(fs)) full = sr.ReadToEnd(); } catch { }
            // Text is replaced only when it changed, so the scroll position is not reset every
            // second; when it is replaced, the caret moves to the end to follow new lines.
            if (_buildLog.Text != full) { _buildLog.Text = full; _buildLog.SelectionStart = _buildLog.TextLength; _buildLog.ScrollToCaret(); }
            // The last non-empty line of the status file is the one summarized in the state label.
            string last = (full.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault()) ?? "";
            // While building, a line longer than 20 characters is shown from its 21st character
            // on, so a 30-character line shows its last 10; when idle the whole last line follows
            // the Last build prefix.
            if (_buildState != null && !_buildState.IsDisposed)
                _buildState.Text = Building ? "⏳ " + Loc.T("Compilando… ", "Building… ") + (last.Length > 20 ? last.Substring(20) : last)
                                            : (last.Length > 0 ? Loc.T("Última compilación: ", "Last build: ") + last : "");
        }

        /// <summary>
        /// With a tools root the game lives in its Play folder, without one next to the launcher;
        /// every path below derives from this.
        /// </summary>
        private string PlayDir { get { return _root != null ? Path.Combine(_root, "Play") : BaseDir; } }
        private string GameExe { get { return Path.Combine(PlayDir, "WarioRecomp.exe"); } }
        private string UserData { get { return Path.Combine(PlayDir, "UserData"); } }
        /// <summary>
        /// Config.toml and launcher.ini both sit in UserData, so they follow the PlayDir choice as
        /// well.
        /// </summary>
        private string ConfigPath { get { return Path.Combine(UserData, "Config.toml"); } }
        /// <summary>
        /// The presence of this empty file is the whole setting; UpdateStatus only checks whether
        /// it exists.
        /// </summary>
        private string ShortIntroFlag { get { return Path.Combine(PlayDir, "short_intro.txt"); } }
        private string BackupDir { get { return Path.Combine(UserData, "SaveBackups"); } }

        // ---------------- Shell ----------------

        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        /// <summary>
        /// Multipliers offered in the scale combo; with the 480-line base used in ScaleLabel they
        /// give 480p, 720p, 1080p and 1440p.
        /// </summary>
        private static readonly double[] Scales = { 1, 1.5, 2.25, 3 };

        /// <summary>
        /// Paths depend on _root, so the config objects are created here after the field
        /// initializers; the launcher language must be read before BuildShell so every label comes
        /// out in it.
        /// </summary>
        public MainForm()
        {
            _cfg = new TomlFile(ConfigPath);
            _ls = new LauncherSettings(Path.Combine(UserData, "launcher.ini"));
            Loc.English = _ls.Get("lang", "en") == "en";
            Text = "Wario Land: Shake It! — WarioRecomp v" + CodeVersion + " by Galnetec";
            BackColor = Theme.Back;
            ForeColor = Theme.Text;
            Font = Theme.UI(9.75F);
            StartPosition = FormStartPosition.CenterScreen;
            // All sizes below go through Dpi.S and AutoScaleMode is None, so the form itself does
            // no further scaling.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(Dpi.S(1100), Dpi.S(720));
            MinimumSize = new Size(Dpi.S(900), Dpi.S(600));
            // Uses the icon embedded in the launcher exe; any failure leaves the default form
            // icon.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            BuildShell();
            // A launcher that is not yet installed opens on the Install page.
            ShowPage(IsInstalled() ? 0 : InstallPageIndex);
            // The update check waits until the window is shown so its prompt appears over it.
            Shown += (s, e) => BackgroundUpdateCheck();
        }

        /// <summary>
        /// Clears and refills the three panels and the form. It runs at startup, after a language
        /// switch and after a successful build, so every control it creates reflects the current
        /// language and state.
        /// </summary>
        private void BuildShell()
        {
            Controls.Clear();
            _nav.Clear();
            _side.Controls.Clear();
            _side.Dock = DockStyle.Left;
            _side.Width = Dpi.S(220);
            _side.BackColor = Theme.Side;
            _bottom.Controls.Clear();
            _bottom.Dock = DockStyle.Bottom;
            _bottom.Height = Dpi.S(70);
            _bottom.BackColor = Theme.Side;
            _content.Dock = DockStyle.Fill;
            _content.BackColor = Theme.Back;

            string[] navNames = { Loc.T("Inicio", "Home"), Loc.T("Pantalla", "Display"), Loc.T("Gráficos", "Graphics"), Loc.T("Audio", "Audio"), Loc.T("Juego", "Game"), Loc.T("Controles", "Controls"), Loc.T("Avanzado", "Advanced"), Loc.T("Instalación", "Install"), Loc.T("Registro", "Log") };
            // Buttons are added from last to first while _nav.Insert(0, …) keeps the list in page
            // order, so _nav[i] still opens page i.
            for (int i = navNames.Length - 1; i >= 0; i--)
            {
                SideButton b = new SideButton(navNames[i]);
                // A copy of the loop variable, so each button's lambda captures its own index.
                int idx = i;
                b.Click += (s, e) => ShowPage(idx);
                _side.Controls.Add(b);
                _nav.Insert(0, b);
            }

            Label brand = new Label { Dock = DockStyle.Top, Height = Dpi.S(92), Text = "WARIO LAND\nSHAKE IT!", Font = Theme.Title(15F), ForeColor = Theme.Gold,
                                      BackColor = Theme.Side, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(Dpi.S(16), 0, 0, 0) };
            _side.Controls.Add(brand);

            FlatBtn lang = new FlatBtn(Loc.English ? "🌐  English  →  Español" : "🌐  Español  →  English", false) { AutoSize = false, Dock = DockStyle.Bottom, Height = Dpi.S(34), Font = Theme.UI(8.75F) };
            // Flips the language, stores it, and rebuilds on the same page; BeginInvoke runs the
            // rebuild after this click returns, because BuildShell removes the very button raising
            // the event.
            lang.Click += (s, e) => { Loc.English = !Loc.English; _ls.Set("lang", Loc.English ? "en" : "es"); int page = _page; BeginInvoke((Action)(() => { BuildShell(); ShowPage(page); })); };
            _side.Controls.Add(lang);

            Label ver = new Label { Dock = DockStyle.Bottom, Height = Dpi.S(26), Text = "v" + CodeVersion, ForeColor = Theme.Muted, BackColor = Theme.Side, Font = Theme.UI(8.5F), TextAlign = ContentAlignment.MiddleCenter };
            _side.Controls.Add(ver);

            // The rebuild shortcut appears only with a tools root and a built exe older than the
            // code version.
            if (_root != null && NeedsRebuild)
            {
                FlatBtn rebuild = new FlatBtn("⚠  " + Loc.T("Recompilar ahora", "Rebuild now"), true) { AutoSize = false, Dock = DockStyle.Bottom, Height = Dpi.S(44), Font = Theme.UI(10.5F, FontStyle.Bold) };
                rebuild.Click += (s, e) => ShowPage(InstallPageIndex);
                _side.Controls.Add(rebuild);
            }

            Label hint = new Label { AutoSize = false, Width = Dpi.S(220), Height = Dpi.S(70), Dock = DockStyle.Left,
                                     Text = Loc.T("En el juego: F10 abre el menú del port,\nF11 cambia ventana / pantalla completa.", "In game: F10 opens the port menu,\nF11 toggles window / fullscreen."),
                                     ForeColor = Theme.Muted, Font = Theme.UI(8.5F), Padding = new Padding(14, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft };
            _play = new FlatBtn(Loc.T("JUGAR", "PLAY"), true) { Dock = DockStyle.Right, Width = Dpi.S(230) };
            _play.Click += (s, e) => Play();
            // A rebuild during a running build or game session must keep Play disabled.
            _play.Enabled = !Building && (_running == null || _running.HasExited);
            _status.Dock = DockStyle.Fill;
            _status.ForeColor = Theme.Muted;
            _status.TextAlign = ContentAlignment.MiddleLeft;
            _status.Padding = new Padding(16, 0, 0, 0);
            _bottom.Controls.Add(_status);
            _bottom.Controls.Add(_play);
            _bottom.Controls.Add(hint);

            // Fill is added first because WinForms docks later-added controls first: the bottom
            // bar takes the full width, the side bar the left of what remains, and the content the
            // rest.
            Controls.Add(_content);
            Controls.Add(_side);
            Controls.Add(_bottom);
        }

        /// <summary>
        /// Only Install and Log are allowed before installation; any other index is redirected to
        /// Install, and the side buttons are enabled to match.
        /// </summary>
        private void ShowPage(int index)
        {
            bool installed = IsInstalled();
            // Example: index 2 with no exe becomes 7, while index 8 (Log) stays as it is.
            if (!installed && index != InstallPageIndex && index != InstallPageIndex + 1) index = InstallPageIndex;
            _page = index;
            for (int i = 0; i < _nav.Count; i++) { _nav[i].Enabled = installed || i == InstallPageIndex || i == InstallPageIndex + 1; _nav[i].Selected = (i == index); _nav[i].Invalidate(); }
            // Play's caption tracks three states: game running, installed, or not yet installed.
            if (_play != null) _play.Text = _running != null && !_running.HasExited ? Loc.T("EN JUEGO…", "PLAYING…") : installed ? Loc.T("JUGAR", "PLAY") : Loc.T("INSTALAR", "INSTALL");
            // Reloaded so the page about to be built shows the file as it is on disk right now.
            _cfg.Reload();
            _content.SuspendLayout();
            // Controls.Clear does not dispose, so the old page is disposed explicitly first;
            // leaving Install this way also disposes _buildLog.
            foreach (Control c in _content.Controls.Cast<Control>().ToArray()) c.Dispose();
            _content.Controls.Clear();
            Control page;
            switch (index)
            {
                case 0: page = BuildHome(); break;
                case 1: page = BuildDisplay(); break;
                case 2: page = BuildGraphics(); break;
                case 3: page = BuildAudio(); break;
                case 4: page = BuildGame(); break;
                case 5: page = BuildControls(); break;
                case 6: page = BuildAdvanced(); break;
                case InstallPageIndex: page = BuildInstall(); break;
                // Any index past the Install page, such as 8, shows the Log page.
                default: page = BuildLog(); break;
            }
            page.Dock = DockStyle.Fill;
            _content.Controls.Add(page);
            _content.ResumeLayout();
            UpdateStatus();
        }

        // ---------------- Import (also used by the game page) ----------------

        private bool ImportDiscInteractive()
        {
            // Asks for an image, then a target folder, lets DiscImport.Run extract it, and stores
            // the returned folder as dvd_root. Cancelling either dialog, or a null result, returns
            // false with nothing written.
            OpenFileDialog open = new OpenFileDialog
            {
                Filter = "Discos de Wii (*.iso;*.ciso;*.wbfs;*.rvz;*.wia;*.gcz)|*.iso;*.ciso;*.wbfs;*.rvz;*.wia;*.gcz|Todos (*.*)|*.*",
                Title = Loc.T("Elige la imagen del disco de Wario Land: Shake It!", "Pick the Wario Land: Shake It! disc image")
            };
            string file, target;
            using (open) { if (open.ShowDialog(this) != DialogResult.OK) return false; file = open.FileName; }

            using (FolderPicker dest = new FolderPicker { Description = Loc.T("¿Dónde extraer el juego? (hacen falta unos 4,5 GB libres; se crea una carpeta DATA dentro)", "Where to extract the game? (about 4.5 GB free needed; a DATA folder is made inside)"), SelectedPath = Path.Combine(UserData, "Game"), ShowNewFolderButton = true })
            {
                // The default target is created first so the picker can open on it.
                Directory.CreateDirectory(Path.Combine(UserData, "Game"));
                if (dest.ShowDialog(this) != DialogResult.OK) return false;
                target = dest.SelectedPath;
            }
            // The folder DiscImport.Run returns is stored as dvd_root as it is, without another
            // GameFolderOk call here.
            string data = DiscImport.Run(this, PlayDir, file, target);
            if (data == null) return false;
            Write(t => t.SetString("paths", "dvd_root", data));
            MessageBox.Show(this, Loc.T("Juego listo en " + data + ". La imagen original ya no hace falta.", "Game ready in " + data + ". The original image is no longer needed."), Text);
            return true;
        }

        /// <summary>
        /// Looks in UserData, then the root's local-assets, trying PNG before JPG in each; when
        /// none exists the UserData PNG path is still returned.
        /// </summary>
        private string BannerPath()
        {
            foreach (string d in new[] { UserData, _root != null ? Path.Combine(_root, "local-assets") : null })
            {
                if (d == null) continue;
                foreach (string ext in new[] { ".png", ".jpg" })
                {
                    string p = Path.Combine(d, "launcher_banner" + ext);
                    if (File.Exists(p)) return p;
                }
            }
            return Path.Combine(UserData, "launcher_banner.png");
        }

        private void Reshow(int index)
        {
            // Deferred so the page switch happens after the current event handler returns, since
            // ShowPage disposes the control that raised it.
            BeginInvoke((Action)(() => ShowPage(index)));
        }

        private void Write(Action<TomlFile> change)
        {
            // Reload, change and Save in that order so values written to the file since the last
            // read are kept; a failure is shown as a warning and not rethrown, and UpdateStatus
            // runs either way.
            try { _cfg.Reload(); change(_cfg); _cfg.Save(); }
            catch (Exception ex) { MessageBox.Show(this, Loc.T("No se pudo guardar Config.toml:\n", "Could not save Config.toml:\n") + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            UpdateStatus();
        }

        private static string ScaleLabel(double s)
        {
            // Zero or less is stored to let the game pick the size from the window.
            if (s <= 0) return Loc.T("Automática (según la ventana)", "Automatic (follows the window)");
            // Example: 2.25 gives Math.Round(1080.0) = 1080, shown as 1080p (Full HD); 1.5 gives
            // 720 and falls through to the plain 720p label.
            int h = (int)Math.Round(480 * s);
            switch (h) { case 3840: return "3840p (8K)"; case 2880: return "2880p (5K)"; case 2160: return "2160p (4K)"; case 1440: return "1440p (2K)"; case 1080: return "1080p (Full HD)"; case 480: return Loc.T("480p (original)", "480p (original)"); default: return h + "p"; }
        }

        private DarkCombo ScaleCombo()
        {
            // The default 2.25 matches the one UpdateStatus uses.
            double cur = _cfg.GetDouble("video", "resolution_multiplier", 2.25);
            Choice[] choices = Scales.Select(s => new Choice(ScaleLabel(s), s)).ToArray();
            // The stored value need not be in Scales; the nearest one is selected. Example: 2.0
            // differs by 1, 0.5, 0.25 and 1, so 2.25 is shown, and nothing is saved until the user
            // changes it.
            return Combo(choices, choices.OrderBy(c => Math.Abs((double)c.Value - cur)).First(), v => Write(t => t.SetDouble("video", "resolution_multiplier", (double)v)));
        }

        // Fullscreen defaults to borderless.
        private DarkCombo DisplayModeCombo()
        {
            string cur = _cfg.GetString("video", "display_mode", "borderless");
            Choice[] c = { new Choice(Loc.T("Ventana", "Windowed"), "windowed"),
                           new Choice(Loc.T("Pantalla completa sin bordes", "Borderless fullscreen"), "borderless"),
                           new Choice(Loc.T("Pantalla completa exclusiva", "Exclusive fullscreen"), "exclusive") };
            // An unknown stored value gives null here, and Combo then falls back to the first
            // item, Windowed, without writing it.
            return Combo(c, c.FirstOrDefault(x => (string)x.Value == cur), v => Write(t => t.SetString("video", "display_mode", (string)v)));
        }

        // aspect_mode: 0 = 4:3 (original), 1 = 16:9, 2 = fill the window (default), 3 = 2.39:1.
        // The old "widescreen" bool still exists as well.
        private DarkCombo AspectCombo()
        {
            // When aspect_mode is absent, the default comes from the widescreen bool: true gives 2
            // (fill), false gives 0 (4:3).
            int cur = _cfg.GetInt("video", "aspect_mode", _cfg.GetBool("video", "widescreen", true) ? 2 : 0);
            Choice[] c = { new Choice(Loc.T("4:3 (original)", "4:3 (original)"), 0), new Choice("16:9", 1),
                           new Choice(Loc.T("Llenar la ventana", "Fill the window"), 2), new Choice(Loc.T("Cinemático 2.39:1", "Cinematic 2.39:1"), 3) };
            // Both keys are written, so widescreen stays true for every mode except 4:3.
            return Combo(c, c.FirstOrDefault(x => (int)x.Value == cur),
                         v => Write(t => { t.SetInt("video", "aspect_mode", (int)v); t.SetBool("video", "widescreen", (int)v != 0); }));
        }

        // Full widescreen: removes the side panels so the level fills the whole screen.
        private void FullWidescreenCheck(Page p)
        {
            // The check is saved whatever the aspect mode; only the help text states its limits.
            p.Check(Loc.T("★ 16:9 real en los niveles (experimental)", "★ True 16:9 in levels (experimental)"),
                    _cfg.GetBool("video", "full_widescreen", false), v => Write(t => t.SetBool("video", "full_widescreen", v)),
                    Loc.T("Novedad del port: quita los paneles laterales y el nivel llena toda la pantalla, algo que el juego original nunca permitió. Desactivada: los paneles originales. Solo con 16:9, Llenar o Cinemático; se aplica al iniciar el juego.",
                          "New in this port: removes the side panels so the level fills the whole screen, something the original game never allowed. Off: the original panels. Only with 16:9, Fill or Cinematic; applies when the game starts."));
        }

        /// <summary>
        /// Home page: a banner, the quick combos shared with the Display and Graphics pages, and
        /// two status lines for the game folder and the built exe.
        /// </summary>
        private Control BuildHome()
        {
            Page p = new Page();
            Banner b = new Banner(BannerPath()) { Height = Dpi.S(330), Dock = DockStyle.Top,
                                                  Subtitle = "RWLE01 · " + Loc.T("recompilación nativa para PC", "native PC recompilation") + "  ·  by Galnetec  ·  " + Loc.T("en pruebas", "in testing") };
            p.Controls.Add(b); p.Top0 = 350;
            p.Section(Loc.T("Ajustes rápidos", "Quick settings"));
            p.Row(Loc.T("Modo de pantalla", "Display mode"), DisplayModeCombo(), null);
            p.Row(Loc.T("Resolución interna", "Render resolution"), ScaleCombo(), null);
            p.Row(Loc.T("Relación de aspecto", "Aspect ratio"), AspectCombo(), null);
            p.Row(Loc.T("Intro", "Intro"), IntroCombo(), null);
            FullWidescreenCheck(p);

            p.Section(Loc.T("Estado", "Status"));
            string dvd = _cfg.GetString("paths", "dvd_root", "");
            string why;
            bool dvdOk = GameFolderOk(dvd, out why);
            p.Info(dvdOk ? "✔ " + Loc.T("Juego encontrado: ", "Game found: ") + dvd : "✖ " + why, dvdOk ? Theme.Good : Theme.Bad);
            p.Info(File.Exists(GameExe) ? "✔ WarioRecomp.exe" : "✖ " + Loc.T("Todavía no está compilado: ve a Instalación (o pulsa JUGAR).", "Not built yet: go to Install (or press PLAY)."), File.Exists(GameExe) ? Theme.Good : Theme.Bad);
            return p;
        }

        /// <summary>
        /// Display page: window mode, size, aspect and sync, plus overlay switches; every control
        /// writes its own key through Write.
        /// </summary>
        private Control BuildDisplay()
        {
            Page p = new Page();
            p.Header(Loc.T("Pantalla", "Display"), Loc.T("Cómo se ve el juego en tu pantalla.", "How the game appears on your screen."));
            p.Section(Loc.T("Ventana", "Window"));
            p.Row(Loc.T("Modo de pantalla", "Display mode"), DisplayModeCombo(), Loc.T("Sin bordes cubre la pantalla sin cambiar la resolución de Windows. F11 cambia en el juego.", "Borderless covers the screen without changing the display mode. F11 switches in game."));
            // Defaults of 854x480 apply when no size is stored.
            int ww = _cfg.GetInt("video", "window_width", 854), wh = _cfg.GetInt("video", "window_height", 480);
            var sizes = new List<Choice>();
            foreach (string s in new[] { "640x480", "854x480", "1280x720", "1600x900", "1920x1080", "2560x1440", "3840x2160" })
                sizes.Add(new Choice(s.Replace("x", " × "), s));
            string cur = ww + "x" + wh;
            // A stored size outside the list is inserted at the top, marked as current, so it can
            // be shown and kept; 1000x700 becomes 1000 × 700 (current).
            if (!sizes.Any(c => (string)c.Value == cur)) sizes.Insert(0, new Choice(cur.Replace("x", " × ") + Loc.T(" (actual)", " (current)"), cur));
            p.Row(Loc.T("Tamaño de la ventana", "Window size"), Combo(sizes.ToArray(), sizes.First(c => (string)c.Value == cur), v =>
            {
                // Values are the plain WxH strings, so splitting on x gives width and height.
                string[] parts = ((string)v).Split('x');
                Write(t => { t.SetInt("video", "window_width", int.Parse(parts[0])); t.SetInt("video", "window_height", int.Parse(parts[1])); });
            }), Loc.T("Al abrir en ventana. Si cambias el tamaño con el ratón, el juego lo recuerda.", "When opening windowed. If you resize it with the mouse, the game remembers it."));
            p.Row(Loc.T("Relación de aspecto", "Aspect ratio"), AspectCombo(), Loc.T("16:9 y Llenar hacen que el juego dibuje en panorámico (más escenario a los lados).", "16:9 and Fill make the game draw widescreen (more of the level at the sides)."));
            FullWidescreenCheck(p);
            p.Check(Loc.T("Sincronización vertical (VSync)", "Vertical sync (VSync)"), _cfg.GetBool("video", "vsync", true), v => Write(t => t.SetBool("video", "vsync", v)), Loc.T("Desactivada puede haber cortes en la imagen (tearing).", "Off can show tearing."));

            p.Section(Loc.T("Superposición", "Overlay"));
            p.Check(Loc.T("Mostrar FPS", "Show FPS"), _cfg.GetBool("video", "show_fps", false), v => Write(t => t.SetBool("video", "show_fps", v)), null);
            p.Check(Loc.T("Gráfica de tiempo por cuadro", "Frame time graph"), _cfg.GetBool("video", "frame_graph", false), v => Write(t => t.SetBool("video", "frame_graph", v)), Loc.T("Útil para ver tirones.", "Useful to spot stutter."));
            return p;
        }

        /// <summary>
        /// Graphics page: render scale, interpolation, API, GPU compatibility and texture options.
        /// </summary>
        private Control BuildGraphics()
        {
            Page p = new Page();
            p.Header(Loc.T("Gráficos", "Graphics"), Loc.T("Resolución y renderizador.", "Resolution and renderer."));
            p.Section(Loc.T("Resolución", "Resolution"));
            p.Row(Loc.T("Resolución interna", "Render resolution"), ScaleCombo(), Loc.T("Se nota más en pantalla completa o en una ventana grande.", "Shows most in fullscreen or a large window."));
            Choice[] interp = { new Choice(Loc.T("Desactivada", "Off"), 0), new Choice("120 FPS", 120) };
            int fcur = _cfg.GetInt("video", "frame_interpolation_fps", 0);
            // Only 0 and 120 are offered; any other stored value shows Off without being
            // rewritten.
            p.Row(Loc.T("Interpolación de cuadros", "Frame interpolation"), Combo(interp, interp.FirstOrDefault(c => (int)c.Value == fcur) ?? interp[0], v => Write(t => t.SetInt("video", "frame_interpolation_fps", (int)v))), Loc.T("Experimental.", "Experimental."));

            p.Section(Loc.T("Renderizador", "Renderer"));
            Choice[] api = { new Choice(Loc.T("Automático", "Automatic"), "auto"), new Choice("Direct3D 12", "d3d12"), new Choice("Vulkan", "vulkan") };
            string curApi = _cfg.GetString("video", "graphics_api", "auto");
            p.Row(Loc.T("API gráfica", "Graphics API"), Combo(api, api.FirstOrDefault(c => (string)c.Value == curApi) ?? api[0], v => Write(t => t.SetString("video", "graphics_api", (string)v))), null);
            Choice[] compat = { new Choice(Loc.T("Automático", "Automatic"), 0), new Choice(Loc.T("Activado", "On"), 1), new Choice(Loc.T("Desactivado", "Off"), 2) };
            int gpuCompat = _cfg.GetInt("video", "gpu_compat", 0);
            p.Row(Loc.T("Compatibilidad de GPU", "GPU compatibility"), Combo(compat, compat.FirstOrDefault(x => (int)x.Value == gpuCompat) ?? compat[0], v => Write(t => t.SetInt("video", "gpu_compat", (int)v))), Loc.T("Solo si ves gráficos rotos.", "Only if you see broken graphics."));
            p.Check(Loc.T("No esperar a los shaders nuevos", "Don't wait for new shaders"), _cfg.GetBool("video", "skip_unready_pipelines", true), v => Write(t => t.SetBool("video", "skip_unready_pipelines", v)), Loc.T("Menos tirones.", "Fewer stutters."));
            // The checkbox is the inverse of disable_copy_filter, whose default of true leaves it
            // unchecked.
            p.Check(Loc.T("Filtro de copia original", "Original copy filter"), !_cfg.GetBool("video", "disable_copy_filter", true), v => Write(t => t.SetBool("video", "disable_copy_filter", !v)), Loc.T("Imagen más suave, como en la Wii.", "Softer picture, like on the Wii."));

            p.Section(Loc.T("Texturas", "Textures"));
            p.Check(Loc.T("Usar texturas de reemplazo", "Use replacement textures"), _cfg.GetBool("video", "texture_replacements", true), v => Write(t => t.SetBool("video", "texture_replacements", v)), null);
            p.Check(Loc.T("Volcar texturas del juego", "Dump game textures"), _cfg.GetBool("video", "texture_dumps", false), v => Write(t => t.SetBool("video", "texture_dumps", v)), null);
            p.Buttons(new KeyValuePair<string, Action>(Loc.T("Carpeta de texturas", "Textures folder"), () => OpenFolder(Path.Combine(UserData, "texture_replacements"))), new KeyValuePair<string, Action>(Loc.T("Carpeta de volcados", "Dumps folder"), () => OpenFolder(Path.Combine(UserData, "Cache", "texture_dumps"))));
            return p;
        }

        /// <summary>
        /// Audio page: master volume, mute and the mixing-thread switch.
        /// </summary>
        private Control BuildAudio()
        {
            Page p = new Page();
            p.Header(Loc.T("Audio", "Audio"), Loc.T("Volumen y mezcla.", "Volume and mixing."));
            p.Section(Loc.T("Volumen", "Volume"));
            // Volume is stored as 0..1 and shown as a whole percent clamped to 0..100; 0.8 shows
            // 80, and moving the slider to 65 stores 0.65.
            int vol = (int)Math.Round(_cfg.GetDouble("audio", "volume", 1.0) * 100);
            p.Slider(Loc.T("Volumen general", "Master volume"), Math.Max(0, Math.Min(100, vol)), v => Write(t => t.SetDouble("audio", "volume", v / 100.0)));
            p.Check(Loc.T("Silenciar", "Mute"), _cfg.GetBool("audio", "muted", false), v => Write(t => t.SetBool("audio", "muted", v)), null);
            p.Section(Loc.T("Rendimiento", "Performance"));
            p.Check(Loc.T("Mezclar el audio en su propio hilo", "Mix audio on its own thread"), _cfg.GetBool("audio", "mix_worker", true), v => Write(t => t.SetBool("audio", "mix_worker", v)), Loc.T("Aprovecha otro núcleo del procesador; apágalo solo si el sonido falla.", "Uses another CPU core; turn off only if sound breaks."));
            return p;
        }

        /// <summary>
        /// Game page: folders, game language, intro, and save backups kept in SaveBackups.
        /// </summary>
        private Control BuildGame()
        {
            Page p = new Page();
            p.Header(Loc.T("Juego", "Game"), Loc.T("Tu copia del juego, partidas e idioma.", "Your game dump, saves and language."));
            p.Section(Loc.T("Carpetas", "Folders"));
            string dvd = _cfg.GetString("paths", "dvd_root", "");
            Label dvdState = null;
            // dvdState is assigned just below; the callback only runs after the user picks a
            // folder, by which time the label exists.
            p.Folder(Loc.T("Carpeta del juego", "Game folder"), dvd, path =>
            {
                Write(t => t.SetString("paths", "dvd_root", path));
                string w; bool ok = GameFolderOk(path, out w); dvdState.Text = ok ? "✔ " + Loc.T("Juego correcto (RWLE01).", "Game OK (RWLE01).") : "✖ " + w; dvdState.ForeColor = ok ? Theme.Good : Theme.Bad;
            });
            { string w; bool ok = GameFolderOk(dvd, out w); dvdState = p.Info(ok ? "✔ " + Loc.T("Juego correcto (RWLE01).", "Game OK (RWLE01).") : "✖ " + w, ok ? Theme.Good : Theme.Bad); }
            string nand = _cfg.GetString("paths", "nand_root", "");
            // An empty path removes nand_root, so SaveDir falls back to UserData\NAND.
            p.Folder(Loc.T("Carpeta de partidas", "Saves folder"), nand, path => Write(t => { if (string.IsNullOrWhiteSpace(path)) t.Remove("paths", "nand_root"); else t.SetString("paths", "nand_root", path); }), Loc.T("Vacío = la carpeta del port.", "Empty = the port folder."), true);
            p.Buttons(new KeyValuePair<string, Action>(Loc.T("Importar disco (.iso / .ciso / .wbfs / .rvz)…", "Import disc (.iso / .ciso / .wbfs / .rvz)…"), () => { if (ImportDiscInteractive()) Reshow(4); }));

            p.Section(Loc.T("Idioma", "Language"));
            Choice[] langs = { new Choice("English", "en"), new Choice("Español", "es"), new Choice("Français", "fr") };
            string lang = _cfg.GetString("game", "language", "en");
            p.Row(Loc.T("Idioma del juego", "Game language"), Combo(langs, langs.FirstOrDefault(c => (string)c.Value == lang) ?? langs[0], v => Write(t => t.SetString("game", "language", (string)v))), null);

            p.Section(Loc.T("Intro", "Intro"));
            p.Row(Loc.T("Video de introducción", "Opening movie"), IntroCombo(), null);

            p.Section(Loc.T("Copias de seguridad de partidas", "Save backups"));
            // Stored in launcher.ini, not Config.toml, and read by Play before each start.
            p.Check(Loc.T("Copiar las partidas antes de cada inicio", "Back up saves before every start"), _ls.GetBool("backup_on_start", true), v => _ls.SetBool("backup_on_start", v), Loc.T("Se guardan las últimas 10.", "The last 10 are kept."));
            var backups = ListBackups().Select(d => new Choice(BackupLabel(d), d)).ToList();
            // A placeholder with a null value keeps the combo non-empty; Restore ignores it.
            if (backups.Count == 0) backups.Add(new Choice(Loc.T("(no hay copias todavía)", "(no backups yet)"), null));
            var bcombo = Combo(backups.ToArray(), backups[0], null);
            p.Row(Loc.T("Copias", "Backups"), bcombo, null);
            // Restore asks first, and RestoreBackup copies the current saves before overwriting
            // them.
            p.Buttons(
                new KeyValuePair<string, Action>(Loc.T("Restaurar", "Restore"), () => { var c = bcombo.SelectedItem as Choice; if (c == null || c.Value == null) return; if (MessageBox.Show(this, Loc.T("¿Restaurar esta copia? Antes se hace una copia de las partidas actuales.", "Restore this backup? The current saves are backed up first."), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return; RestoreBackup((string)c.Value); Reshow(4); }),
                new KeyValuePair<string, Action>(Loc.T("Hacer copia ahora", "Back up now"), () => { BackupSaves(); Reshow(4); }),
                new KeyValuePair<string, Action>(Loc.T("Abrir partidas", "Open saves"), () => OpenFolder(SaveDir())));
            return p;
        }

        // ---------------- Controls ----------------

        private void SetShortIntro(object v) { try { if ((bool)v) File.WriteAllText(ShortIntroFlag, ""); else if (File.Exists(ShortIntroFlag)) File.Delete(ShortIntroFlag); } catch { } UpdateStatus(); }

        /// <summary>
        /// Controls page: one row per Bindings action with two key boxes and two pad combos,
        /// checked so that a key or pad input belongs to only one action. The lists filled in the
        /// loop are shared with the conflict lambdas declared before it, which read them only when
        /// called.
        /// </summary>
        private Control BuildControls()
        {
            Page p = new Page();
            p.Header(Loc.T("Controles", "Controls"), Loc.T("Qué tecla o botón del mando hace cada acción. El juego usa un Wii Remote de lado.", "Which key or gamepad button does each action. The game uses a sideways Wii Remote."));
            // An unknown pad_style gives IndexOf -1, clamped to 0, the first style.
            int style = Math.Max(0, Array.IndexOf(Bindings.Styles, _ls.Get("pad_style", "playstation")));
            string styleName = Bindings.Styles[style];
            Choice[] styleChoices = { new Choice("Xbox", 0), new Choice("PlayStation (DualSense / DualShock)", 1), new Choice("Nintendo (Pro Controller)", 2) };
            // Changing the style reshows the page, since every pad row depends on it.
            p.Row(Loc.T("Tipo de mando a editar", "Gamepad type to edit"), Combo(styleChoices, styleChoices[style], v => { _ls.Set("pad_style", Bindings.Styles[(int)v]); Reshow(5); }), Loc.T("El port detecta el tipo de mando solo; aquí eliges cuál configurar.", "The port detects the pad type itself; here you pick which one to set up."));
            p.Check(Loc.T("Vibración", "Rumble"), _cfg.GetBool("controller", "rumble", true), v => Write(t => t.SetBool("controller", "rumble", v)), null);
            int stren; if (!int.TryParse(_cfg.GetString("gamepad", "wario_rumble_strength", "100"), out stren)) stren = 100;
            // 100 is the default and is stored by removing the key; any other value is written as
            // invariant-culture text.
            p.Slider(Loc.T("Intensidad de la vibración", "Rumble strength"), Math.Max(0, Math.Min(100, stren)), v => Write(t => { if (v == 100) t.Remove("gamepad", "wario_rumble_strength"); else t.SetString("gamepad", "wario_rumble_strength", v.ToString(System.Globalization.CultureInfo.InvariantCulture)); }));
            p.Section(Loc.T("Movimiento (Wii Remote de lado)", "Motion (sideways Wii Remote)"));
            Choice[] leftStyle = { new Choice(Loc.T("Apuntar / inclinar según la dirección", "Aim / tilt by direction"), "aim"), new Choice(Loc.T("Inclinar con el eje horizontal", "Tilt with the horizontal axis"), "tilt"), new Choice(Loc.T("Mover (cruceta)", "Move (D-pad)"), "dpad") };
            string curLeft = _cfg.GetString("gamepad", "wario_left_stick", "aim");
            // aim is the default and is stored as no key at all.
            p.Row(Loc.T("Stick izquierdo", "Left stick"), Combo(leftStyle, leftStyle.FirstOrDefault(x => (string)x.Value == curLeft) ?? leftStyle[0], v => Write(t => { if ((string)v == "aim") t.Remove("gamepad", "wario_left_stick"); else t.SetString("gamepad", "wario_left_stick", (string)v); })), Loc.T("Como en el port anterior: el stick inclina el mando (hasta 85°, para apuntar) y Wario se mueve con la cruceta. «Mover» lo usa como cruceta.", "Like the previous port: the stick tilts the remote (up to 85°, for aiming) and Wario moves with the D-pad. “Move” uses it as the D-pad."));
            p.Check(Loc.T("Sensores de movimiento del mando al iniciar", "Gamepad motion sensors at start"), _cfg.GetString("gamepad", "wario_motion", "on") != "off", v => Write(t => t.SetString("gamepad", "wario_motion", v ? "on" : "off")), Loc.T("DualSense / DualShock 4 / Pro Controller: inclina y sacude el mando como un Wii Remote de lado. En el juego, el panel táctil (o Captura) lo activa y desactiva.", "DualSense / DualShock 4 / Pro Controller: tilt and shake the pad like a sideways Wii Remote. In game, the touchpad (or Capture) toggles it."));
            p.Check(Loc.T("Invertir inclinación de los sensores", "Invert sensor tilt"), _cfg.GetString("gamepad", "wario_motion_invert_roll", "") == "1", v => Write(t => { if (v) t.SetString("gamepad", "wario_motion_invert_roll", "1"); else t.Remove("gamepad", "wario_motion_invert_roll"); }), null);
            p.Check(Loc.T("Invertir cabeceo de los sensores", "Invert sensor pitch"), _cfg.GetString("gamepad", "wario_motion_invert_pitch", "") == "1", v => Write(t => { if (v) t.SetString("gamepad", "wario_motion_invert_pitch", "1"); else t.Remove("gamepad", "wario_motion_invert_pitch"); }), null);
            p.Section(Loc.T("Asignación", "Mapping"));
            p.ControlsHeader(Loc.T("ACCIÓN", "ACTION"), Loc.T("TECLADO", "KEYBOARD"), Loc.T("MANDO", "GAMEPAD"));
            var keyBoxes = new List<KeyValuePair<KeyCapture, string>>();
            var padBoxes = new List<KeyValuePair<DarkCombo, string>>();
            var padExtras = new List<KeyValuePair<string, string>>();
            Label conflictInfo = null;
            // Messages go to the info label, which only exists after the loop; until then warn
            // does nothing.
            Action<string> warn = msg => { if (conflictInfo != null) { conflictInfo.Text = msg; conflictInfo.ForeColor = Color.FromArgb(255, 110, 110); } };
            Func<KeyCapture, string, string> keyConflict = (self, name) =>
            {
                // Returns the label of another action already using this key, compared
                // case-insensitively, or null.
                foreach (var kv in keyBoxes) if (!ReferenceEquals(kv.Key, self) && string.Equals(kv.Key.Value, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
                return null;
            };
            Func<DarkCombo, string, string> padConflict = (self, value) =>
            {
                // An empty input never clashes, so any number of slots can be left blank.
                if (value.Length == 0) return null;
                foreach (var kv in padBoxes) if (!ReferenceEquals(kv.Key, self) && Selected(kv.Key) == value) return kv.Value;
                // Extra inputs from the config that belong to this same action do not count as a
                // clash with it.
                string own = padBoxes.FirstOrDefault(pb => ReferenceEquals(pb.Key, self)).Value;
                // Extra inputs kept from the config only clash with other actions
                foreach (var kv in padExtras) if (kv.Key == value && kv.Value != own) return kv.Value;
                return null;
            };
            // Red-marks every box whose binding appears in more than one action, with a list under the table
            Action refreshConflicts = () =>
            {
                // Colors every clashing box red and collects each clashing key or pad label once
                // for the summary line.
                var bad = new List<string>();
                foreach (var kv in keyBoxes)
                {
                    bool conflict = kv.Key.Value.Length > 0 && keyConflict(kv.Key, kv.Key.Value) != null;
                    kv.Key.ForeColor = conflict ? Color.FromArgb(255, 110, 110) : Theme.Text;
                    if (conflict && !bad.Contains(kv.Key.Value)) bad.Add(kv.Key.Value);
                }
                foreach (var kv in padBoxes)
                {
                    string v = Selected(kv.Key); bool conflict = padConflict(kv.Key, v) != null;
                    kv.Key.ForeColor = conflict ? Color.FromArgb(255, 110, 110) : Theme.Text; kv.Key.Invalidate();
                    string label = Bindings.PadLabel(v, style);
                    if (conflict && !bad.Contains(label)) bad.Add(label);
                }
                if (conflictInfo == null) return;
                if (bad.Count > 0) warn(Loc.T("Asignadas a más de una acción (en rojo): ", "Assigned to more than one action (in red): ") + string.Join(", ", bad.ToArray()) + Loc.T(". Cambia o borra una de ellas.", ". Change or clear one of them."));
                else conflictInfo.Text = "";
            };
            // Detaching the previous page's handler before attaching this one keeps exactly one
            // subscriber on the static event.
            KeyCapture.Rejected -= _keyRejected;
            _keyRejected = warn;
            KeyCapture.Rejected += _keyRejected;
            foreach (var act in Bindings.Actions)
            {
                // Keyboard: up to two keys per action
                List<string> kb = _cfg.GetRaw("keyboard", act.Key) != null ? Bindings.Split(_cfg.GetString("keyboard", act.Key, "")) : Bindings.Split(act.KeyboardDefault);
                KeyCapture k1 = new KeyCapture(kb.Count > 0 ? kb[0] : ""), k2 = new KeyCapture(kb.Count > 1 ? kb[1] : "");
                Action saveKeys = () =>
                {
                    // k1 comes first and k2 is added only when set and different; k1 Z with k2 Z
                    // saves just Z.
                    List<string> nb = new List<string>(); if (k1.Value.Length > 0) nb.Add(k1.Value); if (k2.Value.Length > 0 && k2.Value != k1.Value) nb.Add(k2.Value);
                    string joined = string.Join(",", nb.ToArray());
                    // Saving the default removes the key, so the action keeps following its
                    // default.
                    Write(t => { if (joined == act.KeyboardDefault) t.Remove("keyboard", act.Key); else t.SetString("keyboard", act.Key, joined); });
                };
                k1.Changed += saveKeys; k2.Changed += saveKeys;
                string actionLabel = Loc.English ? act.En : act.Es;
                foreach (KeyCapture k in new[] { k1, k2 })
                {
                    // Validate rejects a key already used by another action with a message; null
                    // means the key is accepted.
                    k.Validate = name => { string o = keyConflict(k, name); return o == null ? null : Loc.T("La tecla " + name + " ya está asignada a «" + o + "». Bórrala allí primero (clic derecho).", "The " + name + " key is already assigned to “" + o + "”. Clear it there first (right-click)."); };
                    k.Changed += refreshConflicts;
                    keyBoxes.Add(new KeyValuePair<KeyCapture, string>(k, actionLabel));
                }
                // Gamepad: two inputs per action plus any extra ones from the config
                string padKey = styleName + "_" + act.Key;
                // Pad bindings are stored per style under the style name plus the action key, so
                // each style keeps its own mapping.
                List<string> pad = _cfg.GetRaw("gamepad", padKey) != null ? Bindings.Split(_cfg.GetString("gamepad", padKey, "")) : Bindings.Split(act.PadDefault[style]);
                Func<string, DarkCombo> makePad = (value) =>
                {
                    List<Choice> opts = Bindings.PadInputs.Select(i => new Choice(Bindings.PadLabel(i, style), i)).ToList();
                    // A configured input not in Bindings.PadInputs is added as its own raw choice,
                    // so it is shown rather than dropped.
                    if (!opts.Any(o => (string)o.Value == value)) opts.Add(new Choice(value, value));
                    return Combo(opts.ToArray(), opts.First(o => (string)o.Value == value), null, 170);
                };
                DarkCombo p1 = makePad(pad.Count > 0 ? pad[0] : ""), p2 = makePad(pad.Count > 1 ? pad[1] : "");
                // Inputs beyond the second have no combo; they are kept and written back by
                // saveBoth.
                var extra = pad.Skip(2).ToList();
                Action saveBoth = () =>
                {
                    // Same ordering as the keys, then the extras are appended unless already
                    // present.
                    var pb = new List<string>(); var v1 = (string)((Choice)p1.SelectedItem).Value; var v2 = (string)((Choice)p2.SelectedItem).Value;
                    if (v1.Length > 0) pb.Add(v1); if (v2.Length > 0 && v2 != v1) pb.Add(v2);
                    foreach (string x in extra) if (!pb.Contains(x)) pb.Add(x);
                    string joined = string.Join(",", pb.ToArray());
                    Write(t => { if (joined == act.PadDefault[style]) t.Remove("gamepad", padKey); else t.SetString("gamepad", padKey, joined); });
                };
                foreach (DarkCombo c in new[] { p1, p2 })
                {
                    // Tag holds the last accepted value so a clashing pick can be reverted to it.
                    c.Tag = Selected(c); bool reverting = false;
                    c.SelectedIndexChanged += (s2, e2) =>
                    {
                        // Setting SelectedItem during a revert raises this event again; the flag
                        // makes that nested call return at once.
                        if (reverting) return;
                        string v = Selected(c);
                        string taken = padConflict(c, v);
                        if (taken != null)
                        {
                            reverting = true; string was = (string)c.Tag;
                            foreach (object o in c.Items) if ((string)((Choice)o).Value == was) { c.SelectedItem = o; break; }
                            reverting = false;
                            warn(Loc.T(Bindings.PadLabel(v, style) + " ya está asignado a «" + taken + "». Quítalo allí primero.", Bindings.PadLabel(v, style) + " is already assigned to “" + taken + "”. Remove it there first."));
                            return;
                        }
                        // Accepted: remember it, save both slots with the extras, and recolor all
                        // boxes.
                        c.Tag = v; saveBoth(); refreshConflicts();
                    };
                    padBoxes.Add(new KeyValuePair<DarkCombo, string>(c, actionLabel));
                }
                foreach (string x in extra) padExtras.Add(new KeyValuePair<string, string>(x, actionLabel));
                string rowLabel = actionLabel;
                if (extra.Count > 0) rowLabel = rowLabel + "  (+" + string.Join(", ", extra.Select(x => Bindings.PadLabel(x, style)).ToArray()) + ")";
                p.ControlsRow(rowLabel, k1, k2, p1, p2);
            }
            p.Info(Loc.T("Clic en una casilla del teclado y pulsa la tecla; clic derecho la borra. Una tecla o botón ya asignado no se puede repetir. Los cambios se aplican al abrir el juego.", "Click a keyboard box and press the key; right-click clears it. A key or button already in use can't be assigned again. Changes apply when the game starts."), Theme.Muted);
            conflictInfo = p.Info(" ", Theme.Muted);
            // Colors the rows as loaded, so clashes already in the file show in red at once.
            refreshConflicts();
            // Reset removes the section's keys for every action, and for the pad only under the
            // current style, so the defaults apply again.
            p.Buttons(new KeyValuePair<string, Action>(Loc.T("Restaurar teclado", "Reset keyboard"), () => { Write(t => { foreach (Bindings.Action a in Bindings.Actions) t.Remove("keyboard", a.Key); }); Reshow(5); }), new KeyValuePair<string, Action>(Loc.T("Restaurar mando", "Reset gamepad"), () => { Write(t => { foreach (Bindings.Action a in Bindings.Actions) t.Remove("gamepad", styleName + "_" + a.Key); }); Reshow(5); }));
            return p;
        }

        // ---------------- Log ----------------

        private Control BuildLog()
        {
            // Log page showing the newest console.log under UserData\Logs, with refresh, copy and
            // open-folder buttons.
            Panel p = new Panel { BackColor = Theme.Back, Padding = new Padding(Dpi.S(24), Dpi.S(16), Dpi.S(24), Dpi.S(16)) };
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = Dpi.S(44), FlowDirection = FlowDirection.LeftToRight, BackColor = Theme.Back };
            Label title = new Label { Text = Loc.T("Registro", "Log"), Font = Theme.Title(18F), ForeColor = Theme.Text, AutoSize = true, Margin = new Padding(0, 0, 24, 0) };
            RichTextBox box = new RichTextBox { Dock = DockStyle.Fill, BackColor = Color.FromArgb(12, 8, 18), ForeColor = Theme.Text, BorderStyle = BorderStyle.None, Font = new System.Drawing.Font("Consolas", 9F), ReadOnly = true, WordWrap = false, DetectUrls = false };
            FlatBtn reload = new FlatBtn(Loc.T("Actualizar", "Refresh"), false), copy = new FlatBtn(Loc.T("Copiar", "Copy"), false), open = new FlatBtn(Loc.T("Abrir carpeta", "Open folder"), false);
            Label source = new Label { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(16, 8, 0, 0) };
            Action load = () =>
            {
                string file = LatestLog(); source.Text = file ?? Loc.T("Todavía no hay registros: se crean al jugar.", "No logs yet: they are made when you play."); if (file == null) { box.Text = ""; return; }
                // Opened with sharing so a running game can keep writing; beyond 400000 characters
                // only the tail is shown, after an ellipsis line.
                try { using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) using (var sr = new StreamReader(fs)) { string t = sr.ReadToEnd(); if (t.Length > 400000) t = "…\n" + t.Substring(t.Length - 400000); box.Text = t; } box.SelectionStart = box.TextLength; box.ScrollToCaret(); }
                catch (Exception ex) { box.Text = ex.Message; }
            };
            reload.Click += (s, e) => load();
            copy.Click += (s, e) => { if (box.TextLength > 0) Clipboard.SetText(box.Text); };
            open.Click += (s, e) => OpenFolder(Path.Combine(UserData, "Logs"));
            bar.Controls.AddRange(new Control[] { title, reload, copy, open, source });
            p.Controls.Add(box);
            p.Controls.Add(bar);
            load();
            return p;
        }

        // ---------------- Play ----------------

        private void Play()
        {
            // Checks run in order: already running, not installed (route to Install), no exe, then
            // an invalid game folder.
            if (_running != null && !_running.HasExited) { MessageBox.Show(this, Loc.T("El juego ya está abierto.", "The game is already running."), Text); return; }
            // With tools present but not installed, Play starts the install flow instead of the
            // game.
            if (_root != null && !IsInstalled()) { if (_page != InstallPageIndex) ShowPage(InstallPageIndex); InstallFlow(); return; }
            if (!File.Exists(GameExe)) { MessageBox.Show(this, Loc.T("No se encuentra WarioRecomp.exe junto al lanzador.", "WarioRecomp.exe was not found next to the launcher."), Text, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            _cfg.Reload();
            string why;
            if (!GameFolderOk(_cfg.GetString("paths", "dvd_root", ""), out why))
            {
                MessageBox.Show(this, why + "\n\n" + Loc.T("Elige la carpeta del juego en la página Juego.", "Pick the game folder on the Game page."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                ShowPage(4);
                return;
            }
            try { File.Delete(Path.Combine(PlayDir, "autoexit.txt")); } catch { }
            // The backup runs before the game starts, so it captures the saves as they were before
            // this session.
            if (_ls.GetBool("backup_on_start", true)) BackupSaves();
            try
            {
                _running = Process.Start(new ProcessStartInfo(GameExe) { WorkingDirectory = PlayDir, UseShellExecute = false });
                if (_running == null) return;
                _running.EnableRaisingEvents = true;
                // The exit handler restores the launcher window and reloads the Log page when it
                // is showing, so the new log appears.
                _running.Exited += (s, e) => BeginInvoke((Action)(() =>
                {
                    _play.Enabled = true; _play.Text = Loc.T("JUGAR", "PLAY");
                    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                    if (_page == InstallPageIndex + 1) ShowPage(InstallPageIndex + 1);
                }));
                // close_on_start closes the launcher right after the game has started.
                if (_ls.GetBool("close_on_start", false)) { Close(); return; }
                _play.Enabled = false; _play.Text = Loc.T("EN JUEGO…", "PLAYING…");
                WindowState = FormWindowState.Minimized;
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void UpdateStatus()
        {
            // With a tools root but no built exe the bar stays empty.
            if (_root != null && !File.Exists(GameExe)) { _status.Text = ""; return; }
            try
            {
                string mode = _cfg.GetString("video", "display_mode", "borderless");
                string modeText = mode == "windowed" ? Loc.T("Ventana", "Windowed") : (mode == "exclusive" ? Loc.T("Pantalla completa", "Fullscreen") : Loc.T("Sin bordes", "Borderless"));
                double mult = _cfg.GetDouble("video", "resolution_multiplier", 2.25);
                // Same 480-line base as ScaleLabel, so 2.25 shows 1080p.
                string res = mult <= 0 ? Loc.T("resolución automática", "auto resolution") : ((int)Math.Round(480 * mult) + "p");
                // Default 2 here, the fill mode.
                int aspect = _cfg.GetInt("video", "aspect_mode", 2);
                string ar = aspect == 3 ? "2.39:1" : (aspect == 1 ? "16:9" : (aspect == 0 ? "4:3" : Loc.T("llenar", "fill")));
                string intro = File.Exists(ShortIntroFlag) ? Loc.T("intro corta", "short intro") : Loc.T("intro saltable", "skippable intro");
                _status.Text = res + "  ·  " + ar + "  ·  " + modeText + "  ·  " + intro;
            }
            catch { _status.Text = ""; }
        }

        // ---------------- Save backups ----------------

        private static bool GameFolderOk(string dir, out string why)
        {
            // Checks in order: set, exists, has sys\main.dol and files\, boot.bin id, then
            // DiscImport.GameFolderMatches. The first failure puts its reason in why, in the
            // launcher language, and returns false.
            why = "";
            if (string.IsNullOrWhiteSpace(dir)) { why = Loc.T("No has elegido la carpeta del juego.", "No game folder selected."); return false; }
            if (!Directory.Exists(dir)) { why = Loc.T("La carpeta del juego no existe: ", "The game folder does not exist: ") + dir; return false; }
            if (!File.Exists(Path.Combine(dir, "sys", "main.dol")) || !Directory.Exists(Path.Combine(dir, "files")))
            { why = Loc.T("Esa carpeta no parece el juego extraído (falta sys\\main.dol o files\\).", "That folder does not look like the extracted game (no sys\\main.dol or files\\)."); return false; }
            string bin = Path.Combine(dir, "sys", "boot.bin");
            if (File.Exists(bin))
            {
                // The first six bytes of boot.bin are read as ASCII and must equal RWLE01; a
                // folder without boot.bin skips this check, and a read error is swallowed.
                try { byte[] h = new byte[6]; using (FileStream f = File.OpenRead(bin)) f.Read(h, 0, 6);
                      string id = Encoding.ASCII.GetString(h);
                      if (id != "RWLE01") { why = Loc.T("El juego es ", "The game is ") + id + Loc.T("; este port es para RWLE01 (EE. UU.).", "; this port is for RWLE01 (US)."); return false; }
                } catch { }
            }
            // The last check is delegated to DiscImport.GameFolderMatches, which must return true.
            if (!DiscImport.GameFolderMatches(dir))
            { why = Loc.T("El main.dol de esa carpeta no es el de RWLE01 sin modificar que usa el port.", "That folder's main.dol is not the unmodified RWLE01 one the port uses."); return false; }
            return true;
        }

        private string SaveDir()
        {
            string nand = _cfg.GetString("paths", "nand_root", "");
            // An empty nand_root falls back to UserData\NAND.
            return Path.Combine(string.IsNullOrWhiteSpace(nand) ? Path.Combine(UserData, "NAND") : nand, SaveSubPath);
        }

        private List<string> ListBackups()
        {
            if (!Directory.Exists(BackupDir)) return new List<string>();
            // Folder names are yyyyMMdd_HHmmss stamps, so sorting names in descending order puts
            // the newest first.
            return Directory.GetDirectories(BackupDir).OrderByDescending(d => d).ToList();
        }

        private static string BackupLabel(string dir)
        {
            string name = Path.GetFileName(dir);
            DateTime dt;
            // Names not in the stamp format are shown as they are.
            if (!DateTime.TryParseExact(name, "yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt)) return name;
            return dt.ToString("yyyy-MM-dd  HH:mm:ss");
        }

        /// <summary>
        /// Copies the save folder into a timestamped subfolder of SaveBackups, then deletes all but
        /// the newest ten except keep. Nothing happens when the save folder is missing or has no
        /// files at its top level.
        /// </summary>
        private void BackupSaves(string keep = null)
        {
            try
            {
                string src = SaveDir();
                if (!Directory.Exists(src) || Directory.GetFiles(src).Length == 0) return;
                // Named from local time in the yyyyMMdd_HHmmss form that ListBackups sorts on.
                string dst = Path.Combine(BackupDir, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                CopyDir(src, dst);
                // Skip(10) leaves the ten newest; keep spares the backup being restored even when
                // it is older than those.
                foreach (string old in ListBackups().Skip(10))
                    if (!string.Equals(old, keep, StringComparison.OrdinalIgnoreCase))
                        try { Directory.Delete(old, true); } catch { }
            }
            catch { if (keep != null) throw; }   // a restore does not go on without its copy of the current saves
        }

        private void RestoreBackup(string backup)
        {
            try
            {
                // Backs up the current saves first, passing the backup being restored as keep; a
                // failure there rethrows and aborts the restore.
                BackupSaves(backup);
                string dst = SaveDir();
                Directory.CreateDirectory(dst);
                // Only top-level files of the save folder are deleted before the copy; subfolders
                // are merged by CopyDir.
                foreach (string f in Directory.GetFiles(dst)) File.Delete(f);
                CopyDir(backup, dst);
                MessageBox.Show(this, Loc.T("Partidas restauradas.", "Saves restored."), Text);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private static void CopyDir(string src, string dst)
        {
            // Recursive copy that overwrites files already present in the target.
            Directory.CreateDirectory(dst);
            foreach (string f in Directory.GetFiles(src)) File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(src)) CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
        }

        // ---------------- Extras ----------------

        private string LatestLog()
        {
            string dir = Path.Combine(UserData, "Logs");
            if (!Directory.Exists(dir)) return null;
            // Searches all subfolders and picks by last write time, so the most recently written
            // log wins.
            return Directory.GetFiles(dir, "console.log", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        }

        private void CreateShortcut()
        {
            try
            {
                string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Wario Land Shake It!.lnk");
                // The WScript.Shell COM object is created late-bound through dynamic to write the
                // .lnk file.
                dynamic sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic link = sh.CreateShortcut(lnk);
                link.TargetPath = Application.ExecutablePath;
                link.WorkingDirectory = PlayDir;
                // The icon is the built game exe's first icon when it exists, else the launcher's.
                link.IconLocation = (File.Exists(GameExe) ? GameExe : Application.ExecutablePath) + ",0";
                link.Description = "Wario Land: Shake It! (WarioRecomp)";
                link.Save();
                MessageBox.Show(this, Loc.T("Acceso directo creado en el escritorio.", "Shortcut created on the desktop."), Text);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); }
        }

        internal static void OpenFolder(string dir)
        {
            // The folder is created first so Explorer never opens on a missing path; any error is
            // ignored.
            try { Directory.CreateDirectory(dir); Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true }); }
            catch { }
        }

        private static void OpenFile(string file)
        {
            // A missing file is created empty so Notepad has something to open.
            try { if (!File.Exists(file)) File.WriteAllText(file, ""); Process.Start(new ProcessStartInfo("notepad.exe", "\"" + file + "\"") { UseShellExecute = true }); }
            catch { }
        }

        private void SetLauncherLanguage(object v)
        {
            _ls.Set("lang", (string)v);
            Loc.English = (string)v == "en";
            // Deferred rebuild, then the Advanced page (index 6).
            BeginInvoke((Action)(() => { BuildShell(); ShowPage(6); }));
        }

        private void SetCloseOnStart(bool v) { _ls.SetBool("close_on_start", v); }
        private void OpenPlayFolder() { OpenFolder(PlayDir); }
        private void OpenConfig() { OpenFile(ConfigPath); }
        private void OpenLogsFolder() { OpenFolder(Path.Combine(UserData, "Logs")); }

        private void ClearShaderCache()
        {
            string cache = Path.Combine(UserData, "Cache");
            if (MessageBox.Show(this, Loc.T("¿Borrar la caché de shaders? La próxima partida tendrá algunos tirones mientras se vuelve a crear.", "Clear the shader cache? The next session will stutter a bit while it is rebuilt."), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Deletes only files matching *.db* directly in Cache and reports how many were
            // removed.
            try { int n = 0; if (Directory.Exists(cache)) foreach (string f in Directory.GetFiles(cache, "*.db*", SearchOption.TopDirectoryOnly)) { File.Delete(f); n++; } MessageBox.Show(this, Loc.T("Archivos borrados: ", "Files deleted: ") + n, Text); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); }
        }

        private void OpenThirdPartyNotices()
        {
            string f = _root == null ? null : Path.Combine(_root, "fw", "THIRD-PARTY-NOTICES.md");
            if (f != null && File.Exists(f)) OpenFile(f);
        }

        private static DarkCombo Combo(Choice[] items, Choice selected, Action<object> onChange, int width = 300)
        {
            var c = new DarkCombo(width);
            c.Items.AddRange(items);
            // A null selection falls back to the first item. The change handler is attached after
            // the initial selection, so building a page never writes to the config.
            c.SelectedItem = selected ?? items[0];
            if (onChange != null) c.SelectedIndexChanged += (s, e) => onChange(((Choice)c.SelectedItem).Value);
            return c;
        }

        internal static string Selected(DarkCombo c)
        {
            Choice choice = c.SelectedItem as Choice;
            // No Choice selected gives an empty string.
            return choice == null ? "" : (string)choice.Value;
        }

        // While a key box is listening, every key goes to it.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning true marks the key handled, so keys such as Tab, Enter or Escape are
            // captured too instead of getting their usual form handling.
            if (KeyCapture.Active != null) { KeyCapture.Active.Deliver(keyData); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ---------------- Updates ----------------

        private string UpdateRepo { get { return _ls.Get("update_repo", "bririlor/Wario-Land-Shake-It-Native-PC"); } }
        /// <summary>
        /// The repository and both base URLs can be overridden in launcher.ini.
        /// </summary>
        private string RawUrl { get { return _ls.Get("raw_url", "https://raw.githubusercontent.com/"); } }
        private string WebUrl { get { return _ls.Get("web_url", "https://github.com/"); } }
        /// <summary>
        /// version.json in the root is the local manifest; without a root there is none, and every
        /// version read from it is 0.0.0.
        /// </summary>
        private string LocalManifest { get { return _root != null ? Path.Combine(_root, "version.json") : null; } }
        private string BuiltFile { get { return Path.Combine(PlayDir, "built_version.txt"); } }

        // Tiny JSON reader for the manifest's flat string fields.
        private static string JsonField(string json, string name)
        {
            // Matches only "name": "value" with a string value and no escaped quotes inside;
            // numbers, nested values or a missing key give null.
            Match m = Regex.Match(json ?? "", "\"" + name + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// Null or unparsable text becomes 0.0.0 so comparisons never throw.
        /// </summary>
        private static Version Ver(string s) { Version v; return Version.TryParse(s ?? "", out v) ? v : new Version(0, 0, 0); }

        private string LocalField(string name)
        {
            // Any read error gives null, which Ver turns into 0.0.0.
            try { return File.Exists(LocalManifest) ? JsonField(File.ReadAllText(LocalManifest), name) : null; } catch { return null; }
        }

        private Version CodeVersion { get { return Ver(LocalField("version")); } }

        private Version BuiltVersion
        {
            get
            {
                try
                {
                    // built_version.txt holds the code version written after the last successful
                    // build.
                    if (File.Exists(BuiltFile)) return Ver(File.ReadAllText(BuiltFile).Trim());
                    // Migration: a build made before this file existed counts as the current code version.
                    if (File.Exists(GameExe)) { SaveBuiltVersion(); return CodeVersion; }
                }
                catch { }
                // With neither the file nor the exe, the built version is 0.0.0.
                return new Version(0, 0, 0);
            }
        }

        private void SaveBuiltVersion()
        {
            try { Directory.CreateDirectory(PlayDir); File.WriteAllText(BuiltFile, CodeVersion.ToString()); } catch { }
        }

        /// <summary>
        /// Without an exe nothing needs rebuilding; built 1.2.0 with code 1.3.0 gives true.
        /// </summary>
        private bool NeedsRebuild { get { return File.Exists(GameExe) && BuiltVersion < CodeVersion; } }

        // A quick rebuild is enough when the built version is at least the manifest's quick_from.
        private bool QuickRebuildOk()
        {
            string need = LocalField("quick_from");
            // Example: quick_from 1.2.0 with built 1.2.3 allows a quick rebuild when nb-win and
            // generated exist; a missing quick_from forces a full one.
            return need != null && BuiltVersion >= Ver(need) && Directory.Exists(Path.Combine(_root, "nb-win")) && Directory.Exists(Path.Combine(_root, "generated"));
        }

        private static WebClient NewClient()
        {
            // The OR adds TLS 1.2 to the enabled protocols without removing the others.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var c = new WebClient();
            c.Headers[HttpRequestHeader.UserAgent] = "WarioLauncher";
            // no-cache asks for a fresh manifest rather than a cached copy.
            c.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            return c;
        }

        private Task<string> FetchRemoteManifest()
        {
            string url = RawUrl + UpdateRepo + "/main/version.json";
            // Runs off the UI thread; any network error yields null.
            return Task.Run(() => { try { using (WebClient c = NewClient()) return c.DownloadString(url); } catch { return null; } });
        }

        private void BackgroundUpdateCheck()
        {
            // Skipped without tools, before install, or when auto_update is off.
            if (_root == null || !IsInstalled() || !_ls.GetBool("auto_update", true)) return;
            FetchRemoteManifest().ContinueWith(t =>
            {
                string json = t.Result;
                // The continuation runs on a pool thread; only a remote version strictly above the
                // local one leads to a prompt.
                if (json == null || Ver(JsonField(json, "version")) <= CodeVersion) return;
                BeginInvoke((Action)(() =>
                {
                    // A build started in the meantime suppresses the prompt.
                    if (Building) return;
                    if (MessageBox.Show(this, Loc.T("Hay una versión nueva: ", "A new version is available: ") + JsonField(json, "version") + "\n\n" + Loc.T("¿Abrir la página de instalación para actualizar?", "Open the Install page to update?"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        ShowPage(InstallPageIndex);
                }));
            });
        }

        private void CheckAndUpdate()
        {
            if (Building) return;
            // The whole continuation is marshalled to the UI thread because it shows dialogs and
            // may start the download.
            FetchRemoteManifest().ContinueWith(t => BeginInvoke((Action)(() =>
            {
                string json = t.Result;
                if (json == null) { MessageBox.Show(this, Loc.T("No se pudo consultar las actualizaciones (¿sin internet?).", "Could not check for updates (offline?)."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                Version nv = Ver(JsonField(json, "version"));
                if (nv <= CodeVersion) { MessageBox.Show(this, Loc.T("Ya tienes la última versión (", "You have the latest version (") + CodeVersion + ").", Text); return; }
                // The notes field is picked by launcher language; empty notes are left out of the
                // prompt.
                string notes = JsonField(json, Loc.English ? "notes_en" : "notes_es");
                if (MessageBox.Show(this, Loc.T("Versión nueva: ", "New version: ") + nv + " (" + Loc.T("actual ", "current ") + CodeVersion + ")" + (string.IsNullOrEmpty(notes) ? "" : "\n\n" + notes) + "\n\n" + Loc.T("¿Descargar y actualizar?", "Download and update?"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                DownloadAndApply();
            })));
        }

        private void DownloadAndApply()
        {
            if (_running != null && !_running.HasExited) { MessageBox.Show(this, Loc.T("Cierra el juego antes de actualizar.", "Close the game before updating."), Text); return; }
            // The wait cursor stays until the continuation resets it.
            Cursor = Cursors.WaitCursor;
            string url = WebUrl + UpdateRepo + "/archive/refs/heads/main.zip";
            string tmp = Path.Combine(Path.GetTempPath(), "WarioRecomp-update.zip");
            // Order matters: ApplyZip can rewrite the root's version.json, which
            // UpdateLauncherBinary reads next for the wanted launcher version.
            Task.Run(() =>
            {
                using (WebClient c = NewClient()) c.DownloadFile(url, tmp);
                int n = ApplyZip(tmp);
                string launcherNote = UpdateLauncherBinary();
                return Tuple.Create(n, launcherNote);
            }).ContinueWith(t => BeginInvoke((Action)(() =>
            {
                Cursor = Cursors.Default;
                try { File.Delete(tmp); } catch { }
                // An exception during the download or the copy faults the task; its base message
                // is shown and no rebuild is offered. The temp zip is deleted either way.
                if (t.IsFaulted) { MessageBox.Show(this, Loc.T("La actualización falló: ", "The update failed: ") + t.Exception.GetBaseException().Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                if (t.Result.Item2 != null) MessageBox.Show(this, t.Result.Item2, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                AfterUpdate(t.Result.Item1);
            })));
        }

        internal static Version OwnVersion { get { return Norm(typeof(MainForm).Assembly.GetName().Version); } }

        private static Version Norm(Version v) { return new Version(Math.Max(0, v.Major), Math.Max(0, v.Minor), Math.Max(0, v.Build)); }

        // Starts the launcher exe from its location again and closes this one.
        private void ReopenLauncher()
        {
            // Starts the launcher exe path again with Play as its working folder; if that fails
            // this window stays open.
            try { Process.Start(new ProcessStartInfo(typeof(MainForm).Assembly.Location) { WorkingDirectory = PlayDir, UseShellExecute = false }); }
            catch { return; }
            Close();
        }

        // Replaces this exe when the manifest names a newer launcher version.
        // Returns a note, or null when nothing changed.
        private string UpdateLauncherBinary()
        {
            // Reads the launcher version from the local manifest just refreshed by ApplyZip;
            // nothing happens when it is absent or not newer than this exe.
            string want = LocalField("launcher");
            if (string.IsNullOrEmpty(want)) return null;
            if (Norm(Ver(want)) <= OwnVersion) return null;
            string self = typeof(MainForm).Assembly.Location;
            string dir = Path.GetDirectoryName(self);
            string staged = Path.Combine(dir, "WarioLauncher.new.exe");
            string backup = Path.Combine(dir, "WarioLauncher.old.exe");
            try
            {
                // Downloaded from the release tagged v followed by that version.
                string asset = WebUrl + UpdateRepo + "/releases/download/v" + want + "/WarioLauncher.exe";
                using (WebClient c = NewClient()) c.DownloadFile(asset, staged);
                byte[] head = new byte[2]; using (FileStream fs = File.OpenRead(staged)) fs.Read(head, 0, 2);
                // The staged file must be at least 100000 bytes and start with MZ, the Windows
                // executable signature, or it is rejected.
                if (new FileInfo(staged).Length < 100000 || head[0] != 'M' || head[1] != 'Z') throw new InvalidDataException("not an executable");
                // Windows cannot overwrite a running exe but it can rename it out of the way
                if (File.Exists(backup)) File.Delete(backup);
                // The running exe is renamed to .old, then the staged file is moved into its name;
                // if that second move fails the first is undone and the error is reported.
                File.Move(self, backup);
                try { File.Move(staged, self); }
                catch { File.Move(backup, self); throw; }
                // Makes the next successful build, or a declined rebuild in AfterUpdate, reopen
                // the new exe.
                _reopenAfterBuild = true;
                return Loc.T("El launcher también se actualizó a la versión ", "The launcher was updated too, to version ") + want + ". " + Loc.T("Se cerrará y se abrirá el nuevo al terminar.", "It will close and open the new one when done.");
            }
            catch (Exception ex)
            {
                // On any failure the staged download is removed and a note with manual steps is
                // returned instead of throwing.
                try { if (File.Exists(staged)) File.Delete(staged); } catch { }
                return Loc.T("No se pudo actualizar el launcher (", "Could not update the launcher (") + ex.Message + "). " + Loc.T("Puedes bajar el zip de la versión ", "You can download the zip of version ") + want + Loc.T(" desde GitHub y copiar WarioLauncher.exe.", " from GitHub and copy WarioLauncher.exe.");
            }
        }

        /// <summary>
        /// Top-level folders under the root that ApplyZip never writes into, compared in lowercase.
        /// </summary>
        private static readonly string[] Protected = { "game", "generated", "play", "toolchain", "nb-win", "nb", "build-logs", "dist", "_local", "_papelera" };

        // Returns how many files were copied.
        private int ApplyZip(string zipPath)
        {
            int count = 0;
            // The root with exactly one trailing separator, so the prefix check below cannot match
            // a sibling folder whose name merely starts with the root's name.
            string root = Path.GetFullPath(_root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (var z = System.IO.Compression.ZipFile.OpenRead(zipPath))
                foreach (var entry in z.Entries)
                {
                    // Archive entries sit under one top folder, and everything up to the first
                    // slash is dropped; x-main/tools/a.ps1 gives tools/a.ps1 with first part
                    // tools.
                    int cut = entry.FullName.IndexOf('/');
                    // Entries with no slash and folder entries are skipped.
                    if (cut < 0 || entry.FullName.EndsWith("/")) continue;
                    string rel = entry.FullName.Substring(cut + 1);
                    string first = rel.Split('/')[0].ToLowerInvariant();
                    if (Array.IndexOf(Protected, first) >= 0 || first == ".git" || first == ".github") continue;
                    string dest = Path.GetFullPath(Path.Combine(_root, rel.Replace('/', Path.DirectorySeparatorChar)));
                    // An entry whose full path resolves outside the root, for example through ..,
                    // is skipped.
                    if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                    // Each entry is read whole into memory for the comparison and the write.
                    byte[] data; using (Stream st = entry.Open()) using (MemoryStream ms = new MemoryStream()) { st.CopyTo(ms); data = ms.ToArray(); }
                    // Skip identical files so an update is as light as possible
                    if (File.Exists(dest) && Same(dest, data)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    File.WriteAllBytes(dest, data);
                    count++;
                }
            return count;
        }

        private static bool Same(string path, byte[] data)
        {
            // Lengths are compared first, so only equal-size files are read and compared byte by
            // byte; any read error counts as different.
            try { FileInfo f = new FileInfo(path); if (f.Length != data.Length) return false; return File.ReadAllBytes(path).SequenceEqual(data); }
            catch { return false; }
        }

        private void AfterUpdate(int files)
        {
            // Decided after ApplyZip, so quick_from comes from the new manifest.
            bool quick = QuickRebuildOk();
            string msg = Loc.T("Archivos actualizados: ", "Files updated: ") + files + "\n" + Loc.T("Versión: ", "Version: ") + CodeVersion + "\n\n" +
                         (quick ? Loc.T("Basta una recompilación rápida (unos minutos).", "A quick rebuild is enough (a few minutes).") : Loc.T("Hay que traducir y compilar todo de nuevo (15 a 45 minutos).", "Everything must be translated and built again (15 to 45 minutes).")) +
                         "\n\n" + Loc.T("¿Recompilar ahora?", "Rebuild now?");
            // The Install page is shown first so a build started here is visible.
            ShowPage(InstallPageIndex);
            DialogResult r = MessageBox.Show(this, msg, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Declining still reopens the launcher when its exe was replaced.
            if (r == DialogResult.Yes) StartBuild(quick);
            else if (_reopenAfterBuild) ReopenLauncher();
        }
    }
}
