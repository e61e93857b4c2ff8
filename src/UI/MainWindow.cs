/*
 * The launcher's only window has three parts: a sidebar of page buttons, a page area, and a bottom
 * bar with the play button and a settings summary. ShowPage rebuilds every page from scratch after
 * reloading Config.toml. Each control saves its change at once through Write, which reloads, edits
 * and saves the file. The game and the build script run as child processes held in _running and
 * _build, and their Exited events are posted back to the UI thread. While a build runs, a
 * one-second timer copies its status file onto the Install page. Disc import, update download and
 * rebuild are chained: an update ends with an offer to rebuild, and the launcher relaunches itself
 * if its own binary changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using WarioLauncher.Core;

namespace WarioLauncher.UI
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Handler currently subscribed to the static KeyCapture.Rejected event. The static event
        /// outlives each Controls page, so BuildControls removes the previous handler before adding
        /// a new one. Otherwise every visit would leave another handler writing into the conflict
        /// line of a page that is no longer shown.
        /// </summary>
        private Action<string> _keyRejected;
        private readonly Port _port;
        private readonly Border _content;
        /// <summary>
        /// Summary line of the bottom bar. It is created once and moved into each new shell.
        /// UpdateStatus refreshes it after every page change and every saved setting.
        /// </summary>
        private readonly TextBlock _status;
        private readonly List<Button> _nav = new();
        /// <summary>
        /// Play button, recreated by each BuildShell call. It is disabled while a build runs or
        /// while the game started from here is open.
        /// </summary>
        private Button _play;
        /// <summary>
        /// Index of the page on screen. It is used to return to the same page after a language
        /// switch, and to decide whether a timer tick or a game exit should refresh the visible
        /// page.
        /// </summary>
        private int _page;
        /// <summary>
        /// Game process from the last Play, or null before the first start. HasExited is checked
        /// before starting the game again, before building and before updating.
        /// </summary>
        private Process _running;

        /// <summary>
        /// Page indices. They must match the order of the names in BuildShell. The sidebar button
        /// at position i calls ShowPage(i), and ShowPage enables and highlights _nav[i] by the same
        /// number.
        /// </summary>
        private const int HomePage = 0, DisplayPage = 1, GraphicsPage = 2, AudioPage = 3, GamePage = 4,
            ControlsPage = 5, AdvancedPage = 6, InstallPage = 7, LogPage = 8;

        /// <summary>
        /// Build script process; Building is true only while this is non-null and has not exited.
        /// </summary>
        private Process _build;
        /// <summary>
        /// Refresh timer for the Install page; it exists only while a build is being followed, and
        /// EnsureBuildTimer never keeps more than one.
        /// </summary>
        private DispatcherTimer _buildTimer;
        /// <summary>
        /// Log box and status line of the most recently built Install page. BuildInstall replaces
        /// them on every visit, and RefreshBuildView does nothing while no Install page has been
        /// built yet.
        /// </summary>
        private TextBox _buildLog;
        private TextBlock _buildState;
        /// <summary>
        /// Set when the update step replaced the launcher binary. After a successful build, or when
        /// the rebuild is declined, the launcher then starts the new binary and closes itself.
        /// </summary>
        private bool _reopenAfterBuild;

        // ---- Controles ----------------------------------------------------
        private Control BuildControls()
        {
            // Qué estilo de mando se está editando: el port detecta el mando que use en cada momento; aquí
            // se eligen las asignaciones de cada tipo de mando por separado.
            int style = Math.Max(0, Array.IndexOf(Bindings.Styles, Ls.Get("pad_style", "playstation")));

            var p = new Page();
            p.Header(Loc.T("Controles", "Controls"),
                Loc.T("Qué tecla o botón del mando hace cada acción. El juego usa un Wii Remote de lado.",
                      "Which key or gamepad button does each action. The game uses a sideways Wii Remote."));
            // The values 0, 1 and 2 index Bindings.Styles directly, both to preselect the current
            // style and to store the name picked, so these labels must follow that array's order.
            // A stored pad_style missing from the array makes IndexOf return -1, which Math.Max
            // turns into 0.
            var styles = new[] { new Choice("Xbox", 0), new Choice("PlayStation (DualSense / DualShock)", 1), new Choice("Nintendo (Pro Controller)", 2) };
            // Changing the style only records it in the launcher settings and rebuilds the page,
            // so the table below reloads with that style's bindings; Config.toml is not touched.
            p.Row(Loc.T("Tipo de mando a editar", "Gamepad type to edit"),
                Combo(
                    styles,
                    styles[style],
                    v => { Ls.Set("pad_style", Bindings.Styles[(int)v]); Reshow(ControlsPage); }, width: 300),
                Loc.T("El port detecta el tipo de mando solo; aquí eliges cuál configurar.",
                      "The port detects the pad type itself; here you pick which one to set up."));
            // Rumble on/off lives in [controller], while its strength and all other pad options
            // below are stored in [gamepad].
            p.Check(Loc.T("Vibración", "Rumble"), Cfg.GetBool("controller", "rumble", true),
                v => Write(t => t.SetBool("controller", "rumble", v)));
            // Strength is stored as text. A missing or non-numeric value reads as 100, and the
            // slider value is clamped to 0–100. Saving 100 deletes the key instead of writing it,
            // so full strength is the absent key: 100 removes it, while 60 writes "60".
            int rs = int.TryParse(Cfg.GetString("gamepad", "wario_rumble_strength", "100"), out var rsv) ? rsv : 100;
            p.Slider(Loc.T("Intensidad de la vibración", "Rumble strength"), Math.Clamp(rs, 0, 100),
                v => Write(t => { if (v == 100) t.Remove("gamepad", "wario_rumble_strength");
                                  else t.SetString("gamepad", "wario_rumble_strength", v.ToString(CultureInfo.InvariantCulture)); }));

            // -- Movimiento (Wii Remote de lado): leer y elegir -------------------------------------------
            p.Section(Loc.T("Movimiento (Wii Remote de lado)", "Motion (sideways Wii Remote)"));
            var stickChoices = new[]
            {
                new Choice(Loc.T("Apuntar / inclinar según la dirección", "Aim / tilt by direction"), "aim"),
                new Choice(Loc.T("Inclinar con el eje horizontal", "Tilt with the horizontal axis"), "tilt"),
                new Choice(Loc.T("Mover (cruceta)", "Move (D-pad)"), "dpad"),
            };
            // An unknown stored value falls back to the first choice, aim. Picking aim deletes the
            // key, so only tilt or dpad are ever written.
            string curStick = Cfg.GetString("gamepad", "wario_left_stick", "aim");
            p.Row(Loc.T("Stick izquierdo", "Left stick"),
                Combo(stickChoices, stickChoices.FirstOrDefault(c => (string)c.Value == curStick) ?? stickChoices[0],
                    v => Write(t => { if ((string)v == "aim") t.Remove("gamepad", "wario_left_stick"); else t.SetString("gamepad", "wario_left_stick", (string)v); }), 300),
                    Loc.T("El stick inclina el mando (hasta 85°, para apuntar) y Wario se mueve con la cruceta. «Mover» lo usa como cruceta.",
                          "The stick tilts the remote (up to 85°, for aiming) and Wario moves with the D-pad. “Move” uses it as the D-pad."));
            // Motion counts as on for any stored value except "off", including a missing key;
            // toggling the check always writes on or off explicitly.
            p.Check(Loc.T("Sensores de movimiento del mando al iniciar", "Gamepad motion sensors at start"), Cfg.GetString("gamepad", "wario_motion", "on") != "off",
                v => Write(t => t.SetString("gamepad", "wario_motion", v ? "on" : "off")),
                Loc.T("DualSense / DualShock 4 / Pro Controller: inclina y sacude el mando como un Wii Remote de lado. En el juego, el panel táctil (o Captura) lo activa y desactiva.",
                      "DualSense / DualShock 4 / Pro Controller: tilt and shake the pad like a sideways Wii Remote. In game, the touchpad (or Capture) toggles it."));
            // Each invert flag is on only when the stored value is exactly "1"; turning it off
            // deletes the key rather than writing another value.
            p.Check(Loc.T("Invertir inclinación de los sensores", "Invert sensor tilt"), Cfg.GetString("gamepad", "wario_motion_invert_roll", "") == "1",
                v => Write(t => { if (v) t.SetString("gamepad", "wario_motion_invert_roll", "1"); else t.Remove("gamepad", "wario_motion_invert_roll"); }));
            p.Check(Loc.T("Invertir cabeceo de los sensores", "Invert sensor pitch"), Cfg.GetString("gamepad", "wario_motion_invert_pitch", "") == "1",
                v => Write(t => { if (v) t.SetString("gamepad", "wario_motion_invert_pitch", "1"); else t.Remove("gamepad", "wario_motion_invert_pitch"); }));

            // -- La tabla: dos casillas de teclado y dos de mando por acción ------------------------------
            p.Section(Loc.T("Asignación", "Mapping"));
            p.ControlsHeader(Loc.T("ACCIÓN", "ACTION"), Loc.T("TECLADO", "KEYBOARD"), Loc.T("MANDO", "GAMEPAD"));

            // Gamepad keys in [gamepad] are named "<style>_<action key>" from this name, so each
            // pad type keeps its own set of bindings.
            string styleName = Bindings.Styles[style];
            // Every key box, pad combo and extra pad input in the table is recorded with its
            // action's label. The conflict checks scan these lists, so while the rows are being
            // built they only see rows already added. MarkConflicts therefore runs once after the
            // loop to cover the whole table.
            var keyBoxes = new List<(KeyCapture box, string action)>();
            var padBoxes = new List<(ComboBox box, string action)>();
            var padExtras = new List<(string name, string action)>();
            // Assigned only after the table rows exist; until then ShowConflict has nowhere to
            // write and does nothing.
            TextBlock conflictInfo = null;

            void ShowConflict(string msg)
            {
                if (conflictInfo != null) { conflictInfo.Text = msg; conflictInfo.Foreground = ConflictBrush; }
            }

            // Una tecla no puede estar asignada a dos acciones a la vez.
            if (_keyRejected != null) KeyCapture.Rejected -= _keyRejected;
            _keyRejected = ShowConflict;
            KeyCapture.Rejected += _keyRejected;

            // Qué casillas comparten una misma tecla / un mismo botón con otra acción.
            string KeyConflict(KeyCapture self, string name)
            {
                // Returns the label of another action whose key box holds the same key name,
                // compared without regard to case, or null. The box passed as self is skipped so a
                // box never conflicts with itself.
                foreach (var (box, action) in keyBoxes)
                    if (!ReferenceEquals(box, self) && string.Equals(box.Value, name, StringComparison.OrdinalIgnoreCase))
                        return action;
                return null;
            }
            string PadConflict(ComboBox self, string value)
            {
                // An empty selection means unassigned and never conflicts.
                if (value.Length == 0) return null;
                foreach (var (box, action) in padBoxes)
                    if (!ReferenceEquals(box, self) && PadValue(box) == value)
                        return action;
                // Extras are an action's third and later pad inputs, kept outside the two combos.
                // They only conflict when they belong to a different action than the combo being
                // checked. A box missing from padBoxes yields a default tuple whose action is
                // null.
                string ownAction = padBoxes.FirstOrDefault(pb => ReferenceEquals(pb.box, self)).action;
                foreach (var (name, action) in padExtras)
                    if (name == value && action != ownAction) return action;
                return null;
            }
            void MarkConflicts()
            {
                // Casillas en conflicto en rojo y un aviso debajo con qué acciones están liadas.
                var involved = new List<string>();
                // Each conflicting key or button is painted with ConflictBrush and its name is
                // added once to the warning, so three boxes holding the same key list it only
                // once.
                foreach (var (box, _) in keyBoxes)
                {
                    string c = box.Value.Length > 0 ? KeyConflict(box, box.Value) : null;
                    box.TextColor = c != null ? ConflictBrush : WarioTheme.Text;
                    if (c != null && !involved.Contains(box.Value)) involved.Add(box.Value);
                }
                foreach (var (box, _) in padBoxes)
                {
                    string value = PadValue(box);
                    string c = PadConflict(box, value);
                    box.Foreground = c != null ? ConflictBrush : WarioTheme.Text;
                    // The warning names buttons the way the chosen pad style labels them.
                    string label = Bindings.PadLabel(value, style);
                    if (c != null && !involved.Contains(label)) involved.Add(label);
                }
                if (conflictInfo == null) return;
                if (involved.Count > 0)
                    ShowConflict(Loc.T("Asignadas a más de una acción (en rojo): ", "Assigned to more than one action (in red): ")
                                 + string.Join(", ", involved) + Loc.T(". Cambia o borra una de ellas.", ". Change or clear one of them."));
                else conflictInfo.Text = "";
            }

            foreach (var a in Bindings.Actions)
            {
                // GetRaw separates a missing key from one stored empty. A missing key uses the
                // action's default keys, while a key saved as an empty string stays empty, so a
                // binding the user cleared is not refilled with the default.
                string keyRaw = Cfg.GetRaw("keyboard", a.Key) != null ? Cfg.GetString("keyboard", a.Key, "") : a.KeyboardDefault;
                var keys = Bindings.Split(keyRaw);
                string padKey = styleName + "_" + a.Key;
                // The same rule applies to the pad binding, with the default taken for the style
                // being edited.
                string padRaw = Cfg.GetRaw("gamepad", padKey) != null ? Cfg.GetString("gamepad", padKey, "") : a.PadDefault[style];
                var pads = Bindings.Split(padRaw);

                // The action's label in the current interface language; it is shown in the table and
                // in the conflict messages.
                string actionLabel = Loc.English ? a.En : a.Es;

                // Teclado: dos casillas. Escuchan mientras se espera la tecla; una tecla ya en uso no vale.
                var k1 = new KeyCapture(keys.Count > 0 ? keys[0] : "");
                var k2 = new KeyCapture(keys.Count > 1 ? keys[1] : "");
                foreach (var kb in new[] { k1, k2 })
                {
                    // Saves both boxes as a comma list of the non-empty, distinct names. For
                    // example, k1 "Z" and k2 "" save "Z", and "Z" in both saves "Z" once. A result
                    // equal to the default removes the entry, so the file holds no copy of the
                    // default.
                    kb.Changed += () => { string joined = string.Join(",", new[] { k1.Value, k2.Value }.Where(s => s.Length > 0).Distinct()); Write(t => { if (joined == a.KeyboardDefault) t.Remove("keyboard", a.Key); else t.SetString("keyboard", a.Key, joined); }); };
                    // Validate runs before a key is accepted: null allows it, and a message
                    // refuses it while naming the action that already owns the key.
                    kb.Validate = name => { string owner = KeyConflict(kb, name); return owner == null ? null : Loc.T("La tecla " + name + " ya está asignada a «" + owner + "». Bórrala allí primero (clic derecho).", "The " + name + " key is already assigned to “" + owner + "”. Clear it there first (right-click)."); };
                    // Subscribed after the save handler, so the colors are recomputed after each
                    // change has been saved.
                    kb.Changed += MarkConflicts;
                    keyBoxes.Add((kb, actionLabel));
                }

                // Mando: dos listas desplegables con la lista completa. Los valores nuevos que pudiera traer el
                // toml (un ratón, por ejemplo) se añaden tal cual para que no se pierdan al guardar.
                var options = Bindings.PadInputs.Select(i => new Choice(Bindings.PadLabel(i, style), i)).ToList();
                // Each combo gets its own copy of the options, so an appended unknown value stays
                // local to that combo. Because a missing value is always appended, First below
                // always finds a match.
                ComboBox PadCombo(string value)
                {
                    var list = options.ToList();
                    if (!list.Any(o => (string)o.Value == value)) list.Add(new Choice(value, value));
                    // No onChange is passed: these combos save through the SelectionChanged
                    // handler below, which can refuse a choice first.
                    return Combo(list.ToArray(), list.First(o => (string)o.Value == value), null, width: 170);
                }
                var p1 = PadCombo(pads.Count > 0 ? pads[0] : "");
                var p2 = PadCombo(pads.Count > 1 ? pads[1] : "");
                // Inputs beyond the first two stay out of the combos and are written back
                // unchanged on every save.
                var extra = pads.Skip(2).ToList();
                void SavePadValues()
                {
                    // Rebuilds the stored list in a fixed order: the first combo, then the second
                    // if it differs, then extras not already present. For example, p1 "A", p2 "A"
                    // and extra "X" save "A,X". A result equal to the style's default removes the
                    // key.
                    var values = new List<string>();
                    string v1 = PadValue(p1), v2 = PadValue(p2);
                    if (v1.Length > 0) values.Add(v1);
                    if (v2.Length > 0 && v2 != v1) values.Add(v2);
                    foreach (string e in extra) if (!values.Contains(e)) values.Add(e);
                    string joined = string.Join(",", values);
                    Write(t => { if (joined == a.PadDefault[style]) t.Remove("gamepad", padKey); else t.SetString("gamepad", padKey, joined); });
                }
                // No se puede repetir el mismo botón en dos acciones: la elección se deshace y se avisa.
                foreach (var c in new[] { p1, p2 })
                {
                    // Captured per combo. It is the value restored when a choice is refused, and
                    // it only advances after an accepted change.
                    string previous = PadValue(c);
                    bool reverting = false;
                    c.SelectionChanged += (s, e) =>
                    {
                        // Setting SelectedItem below raises SelectionChanged again; the reverting
                        // flag makes that nested event return at once instead of checking and
                        // saving again.
                        if (reverting) return;
                        string value = PadValue(c);
                        string owner = PadConflict(c, value);
                        if (owner != null)
                        {
                            reverting = true;
                            // Looks up the previous value in the combo's own items; FirstOrDefault
                            // yields null if it is not there, which leaves the combo with no
                            // selection.
                            c.SelectedItem = ((IEnumerable<Choice>)c.ItemsSource).FirstOrDefault(o => (string)o.Value == previous);
                            reverting = false;
                            ShowConflict(Loc.T(Bindings.PadLabel(value, style) + " ya está asignado a «" + owner + "». Quítalo allí primero.",
                                               Bindings.PadLabel(value, style) + " is already assigned to “" + owner + "”. Remove it there first."));
                            return;
                        }
                        // Only accepted values reach SavePadValues, so a refused duplicate is
                        // never written to the file.
                        previous = value;
                        SavePadValues(); MarkConflicts();
                    };
                    padBoxes.Add((c, actionLabel));
                }
                // Registered under this action so that combos in other rows treat these extra
                // inputs as taken.
                foreach (string x in extra) padExtras.Add((x, actionLabel));

                // Las acciones con varias entradas (Analógico + cruceta de Mover) no entran en las dos listas:
                // el resto se guarda tal cual para no tocarlo. En la tabla se ve cuánto resto hay.
                string rowLabel = actionLabel; if (extra.Count > 0) rowLabel += "  (+" + string.Join(", ", extra.Select(x => Bindings.PadLabel(x, style))) + ")";
                p.ControlsRow(rowLabel, k1, k2, p1, p2);
            }

            p.Info(Loc.T("Clic en una casilla del teclado y pulsa la tecla; clic derecho la borra. Una tecla o botón ya asignado no se puede repetir. Los cambios se aplican al abrir el juego.",
                         "Click a keyboard box and press the key; right-click clears it. A key or button already in use can't be assigned again. Changes apply when the game starts."),
                   WarioTheme.Muted);
            // Created after the table so it sits under it. MarkConflicts then reports any
            // conflicts already present in the loaded file.
            conflictInfo = p.Info(" ", WarioTheme.Muted);
            MarkConflicts();

            // Each reset removes the stored entries so every action falls back to its default; the
            // gamepad reset only clears the keys of the style being edited. The page is then
            // rebuilt to show the defaults.
            p.Buttons(
                (Loc.T("Restaurar teclado", "Reset keyboard"), () => { Write(t => { foreach (var a in Bindings.Actions) t.Remove("keyboard", a.Key); }); Reshow(ControlsPage); }),
                (Loc.T("Restaurar mando", "Reset gamepad"), () => { Write(t => { foreach (var a in Bindings.Actions) t.Remove("gamepad", styleName + "_" + a.Key); }); Reshow(ControlsPage); }));
            return p;
        }

        // Config.toml del port y ajustes propios del lanzador.
        private TomlFile Cfg => _port.Config;
        /// <summary>
        /// Launcher-only settings, such as interface language, pad style being edited, backups and
        /// auto-update, which the port itself does not read from Config.toml.
        /// </summary>
        private LauncherSettings Ls => _port.Settings;

        public MainWindow()
        {
            // Created first because the language, title, icon and the choice of first page all
            // read from the port.
            _port = new Port(AppContext.BaseDirectory);
            _content = new Border();
            // Created only here; every BuildShell call moves this same TextBlock into its new
            // bottom bar.
            _status = new TextBlock { Foreground = WarioTheme.Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };

            // Idioma de la interfaz del lanzador.
            Loc.English = Ls.Get("lang", "en") == "en";

            Title = "Wario Land: Shake It! — WarioRecomp v" + _port.CodeVersion + " by Galnetec";
            Width = 1100; Height = 720; MinWidth = 900; MinHeight = 600;
            Background = WarioTheme.Back;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The icon is optional. A missing root or file keeps the default icon, and any failure
            // while loading it is ignored.
            try { string ico = _port.Root == null ? null : Path.Combine(_port.Root, "local-assets", "wario.ico"); if (ico != null && File.Exists(ico)) Icon = new WindowIcon(ico); } catch { }

            // The shell must exist before ShowPage, which fills _content and styles the nav
            // buttons. A port that is not installed opens on the Install page.
            BuildShell();
            ShowPage(_port.IsInstalled() ? HomePage : InstallPage);
            // Runs once the window is open, since it may show a question dialog owned by this
            // window.
            Opened += (_, _) => BackgroundUpdateCheck();

            // Mientras una casilla espera una tecla, la pulsación va a ella antes que a ningún otro control.
            AddHandler(KeyDownEvent, (s, e) =>
            {
                // Registered for the tunnel phase at window level, so while a box waits for a key,
                // the key press reaches it before the focused control. Otherwise Space or Enter
                // would also press a focused button. Without an active capture, the event passes
                // on untouched.
                if (KeyCapture.Active == null) return;
                KeyCapture.Active.Deliver(e.Key);
                e.Handled = true;
            }, RoutingStrategies.Tunnel, handledEventsToo: false);
        }

        // ---- Shell: sidebar + área de contenido --------------------------------------------------

        private void BuildShell()
        {
            // BuildShell runs again after a language switch, so the old nav buttons are dropped
            // before the new ones are collected.
            _nav.Clear();

            string[] names =
            {
                Loc.T("Inicio", "Home"), Loc.T("Pantalla", "Display"), Loc.T("Gráficos", "Graphics"),
                Loc.T("Audio", "Audio"), Loc.T("Juego", "Game"), Loc.T("Controles", "Controls"),
                Loc.T("Avanzado", "Advanced"), Loc.T("Instalación", "Install"), Loc.T("Registro", "Log"),
            };

            var nav = new StackPanel();
            for (int i = 0; i < names.Length; i++)
            {
                // A copy of the loop variable, so each button's Click calls ShowPage with its own
                // index rather than the final value of i.
                int idx = i;
                var b = new Button
                {
                    Content = names[i],
                    Height = 42,
                    FontSize = 14.5,
                    Padding = new Thickness(18, 0, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(4, 0, 0, 0),
                    CornerRadius = new CornerRadius(0),
                };
                b.Click += (_, _) => ShowPage(idx);
                nav.Children.Add(b);
                _nav.Add(b);
            }

            // Pie de la barra lateral: un aviso si el código es más nuevo que lo compilado, la versión del
            // código y la del lanzador, y el cambio de idioma.
            var foot = new StackPanel { Spacing = 0 };
            // Whether to show the rebuild warning is decided when the shell is built. That is why
            // BuildFinished rebuilds the shell after a successful build.
            if (_port.Root != null && _port.NeedsRebuild)
            {
                var warn = new Button
                {
                    Content = "⚠  " + Loc.T("Recompilar ahora", "Rebuild now"),
                    Height = 44,
                    FontWeight = FontWeight.Bold,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Background = WarioTheme.Gold,
                    Foreground = WarioTheme.DarkText,
                    CornerRadius = new CornerRadius(0),
                };
                warn.Click += (_, _) => ShowPage(InstallPage);
                foot.Children.Add(warn);
            }
            foot.Children.Add(new TextBlock
            {
                Text = "v" + _port.CodeVersion + "  ·  " + Loc.T("lanzador ", "launcher ") + Updates.OwnVersion,
                Foreground = WarioTheme.Muted,
                FontSize = 11.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 6),
            });

            var lang = new Button
            {
                Content = Loc.English ? "🌐  English  →  Español" : "🌐  Español  →  English",
                Height = 34,
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                CornerRadius = new CornerRadius(0),
            };
            lang.Click += (_, _) =>
            {
                // The flag is flipped and saved, then the whole shell is rebuilt on the next
                // dispatcher pass, because this button belongs to the shell being replaced. The
                // current page index is copied first and reopened in the new language.
                Loc.English = !Loc.English;
                Ls.Set("lang", Loc.English ? "en" : "es");
                int page = _page;
                Dispatcher.UIThread.Post(() => { BuildShell(); ShowPage(page); });
            };
            foot.Children.Add(lang);

            var side = new DockPanel { Width = 220, Background = WarioTheme.Side };
            var title = new TextBlock
            {
                Text = "WARIO LAND\nSHAKE IT!", FontSize = 20, FontWeight = FontWeight.Black,
                Foreground = WarioTheme.Gold, Margin = new Thickness(16, 20, 0, 20),
            };
            DockPanel.SetDock(title, Dock.Top);
            DockPanel.SetDock(foot, Dock.Bottom);
            side.Children.Add(title);
            side.Children.Add(foot);
            side.Children.Add(nav);

            var keys = new TextBlock
            {
                Width = 220, Foreground = WarioTheme.Muted, FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0),
                Text = Loc.T("En el juego: F10 abre el menú del port,\nF11 cambia ventana / pantalla completa.",
                             "In game: F10 opens the port menu,\nF11 toggles window / fullscreen."),
            };

            // Botón JUGAR, abajo a la derecha: abre el juego o, si aún no está instalado, lo instala.
            _play = new Button
            {
                Content = _running != null && !_running.HasExited ? Loc.T("EN JUEGO…", "PLAYING…") : Loc.T("JUGAR", "PLAY"), Width = 230, FontSize = 22, FontWeight = FontWeight.Black,
                Background = WarioTheme.Gold, Foreground = WarioTheme.DarkText, CornerRadius = new CornerRadius(0),
                VerticalAlignment = VerticalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                IsEnabled = !Building && (_running == null || _running.HasExited),
            };
            // Play decides for itself whether to install, build-check or launch, so this button is
            // the same in every state.
            _play.Click += (_, _) => Play();

            // Barra inferior a toda la anchura, por encima de la barra lateral y del área de páginas:
            // el aviso, «JUGAR» y el estado son controles de la ventana, no de una página.
            var bottom = new DockPanel { Height = 70, Background = WarioTheme.Side };
            DockPanel.SetDock(keys, Dock.Left);
            DockPanel.SetDock(_play, Dock.Right);
            bottom.Children.Add(keys);
            bottom.Children.Add(_play);
            // _status and _content live across shell rebuilds. A control can have only one parent,
            // so each is detached from the old layout before being added to the new one.
            Detach(_status);
            bottom.Children.Add(_status);

            // La barra inferior se añade primero para que ocupe toda la anchura; después la lateral y las páginas.
            var root = new DockPanel();
            DockPanel.SetDock(bottom, Dock.Bottom);
            DockPanel.SetDock(side, Dock.Left);
            root.Children.Add(bottom);
            root.Children.Add(side);
            Detach(_content);
            root.Children.Add(_content);
            Content = root;
        }

        // Quita un control de su contenedor actual para poder colocarlo en otro (BuildShell se vuelve a
        // llamar al cambiar de idioma).
        private static void Detach(Control c)
        {
            // Handles the two parent kinds a control can leave here: a Panel, such as the old
            // DockPanels, or a Decorator holding it as Child. Other parents are left alone.
            if (c.Parent is Panel panel) panel.Children.Remove(c);
            else if (c.Parent is Decorator deco && deco.Child == c) deco.Child = null;
        }

        private void ShowPage(int index)
        {
            bool installed = _port.IsInstalled();
            // Before installation only the Install and Log pages can be opened, and any other
            // index is redirected to Install. For example, ShowPage(HomePage) on a fresh setup
            // shows Install.
            if (!installed && index != InstallPage && index != LogPage) index = InstallPage;
            _page = index;
            KeyCapture.Active = null; // cambiar de página cancela la captura de tecla en curso

            for (int i = 0; i < _nav.Count; i++)
            {
                // The same rule as the redirect above, so locked pages are shown as disabled
                // buttons.
                bool enabled = installed || i == InstallPage || i == LogPage;
                bool selected = i == index;
                _nav[i].IsEnabled = enabled;
                _nav[i].Foreground = selected ? WarioTheme.Gold : WarioTheme.Text;
                _nav[i].Background = selected ? WarioTheme.SideHover : Brushes.Transparent;
                _nav[i].BorderBrush = selected ? WarioTheme.Gold : Brushes.Transparent;
            }

            // Mientras no se compila ni se juega, el botón dice JUGAR o INSTALAR.
            if (_play != null && !Building && (_running == null || _running.HasExited))
                _play.Content = installed ? Loc.T("JUGAR", "PLAY") : Loc.T("INSTALAR", "INSTALL");

            Cfg.Reload(); // por si el port se ha cerrado y ha cambiado Config.toml

            // The page is built anew on every visit, so its controls always match the reloaded
            // file. Any index past InstallPage falls through to the Log page.
            _content.Child = index switch
            {
                HomePage => BuildHome(),
                DisplayPage => BuildDisplay(),
                GraphicsPage => BuildGraphics(),
                AudioPage => BuildAudio(),
                GamePage => BuildGame(),
                ControlsPage => BuildControls(),
                AdvancedPage => BuildAdvanced(),
                InstallPage => BuildInstall(),
                _ => BuildLog(),
            };
            UpdateStatus();
        }

        /// <summary>
        /// Posted instead of called directly because it is used from handlers of controls on the
        /// page being replaced; the handler finishes before that page is discarded.
        /// </summary>
        private void Reshow(int index) => Dispatcher.UIThread.Post(() => ShowPage(index));

        // Cambia un ajuste del toml, lo guarda y refresca el resumen.
        private void Write(Action<TomlFile> change)
        {
            try
            {
                // Reloading right before the change keeps any edits made to the file since this
                // page was built; only the keys this change touches are altered before saving.
                Cfg.Reload();
                change(Cfg);
                Cfg.Save();
            }
            catch (Exception ex) { _ = Dialogs.Info(this, Loc.T("No se pudo guardar Config.toml:\n", "Could not save Config.toml:\n") + ex.Message); }
            // The summary is refreshed even when saving failed; the error dialog is shown without
            // being awaited.
            UpdateStatus();
        }

        // ---- Selectores de carpeta/archivo -------------------------------------------------------

        private async Task<string> PickFolder(string title, string start)
        {
            var opts = new FolderPickerOpenOptions { Title = title, AllowMultiple = false };
            try
            {
                // A suggested start folder is used only if it exists, and a failure to resolve it
                // is ignored so the picker still opens.
                if (!string.IsNullOrEmpty(start) && Directory.Exists(start))
                    opts.SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(start);
            }
            catch { }
            var f = await StorageProvider.OpenFolderPickerAsync(opts);
            // Returns null when the user cancels or when the picked folder has no local path.
            return f.Count > 0 ? f[0].TryGetLocalPath() : null;
        }

        // Elige la imagen del disco; devuelve su ruta o null si se cancela.
        private async Task<string> PickDiscImage()
        {
            var f = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Loc.T("Elige la imagen del disco de Wario Land: Shake It!", "Pick the Wario Land: Shake It! disc image"),
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType(Loc.T("Discos de Wii", "Wii discs")) { Patterns = DiscTool.Patterns },
                    FilePickerFileTypes.All,
                },
            });
            // Null means cancelled; the filter offers the disc patterns DiscTool knows, plus all
            // files.
            return f.Count > 0 ? f[0].TryGetLocalPath() : null;
        }

        // ---- Helpers ------------------------------------------------------------------------

        private static string ScaleLabel(double s)
        {
            // Zero or a negative multiplier means the render size follows the window.
            if (s <= 0) return Loc.T("Automática (según la ventana)", "Automatic (follows the window)");
            // Height is 480 lines times the multiplier, rounded: 2.25 gives 1080 and the "1080p
            // (Full HD)" label, while 1.5 gives 720 and the plain "720p".
            int h = (int)Math.Round(480 * s);
            return h switch { 2160 => "2160p (4K)", 1440 => "1440p (2K)", 1080 => "1080p (Full HD)", 480 => Loc.T("480p (original)", "480p (original)"), _ => $"{h}p" };
        }

        private static ComboBox Combo(Choice[] items, Choice selected, Action<object> onChange, double width = 300)
        {
            // The initial selection is set before the handler is attached, so showing a combo
            // never writes to the file. A null selection falls back to the first item.
            var cb = new ComboBox { ItemsSource = items, SelectedItem = selected ?? items[0], Width = width };
            if (onChange != null)
                cb.SelectionChanged += (_, _) => { if (cb.SelectedItem is Choice c) onChange(c.Value); };
            return cb;
        }

        private ComboBox ScaleCombo()
        {
            double cur = Cfg.GetDouble("video", "resolution_multiplier", 2.25);
            var items = Scales.Select(s => new Choice(ScaleLabel(s), s)).ToArray();
            // Preselects the listed scale nearest to the stored one. For example, 2.0 is 0.25 from
            // 2.25 and 0.5 from 1.5, so 2.25 is shown. Ties keep the earlier item because OrderBy
            // is stable.
            var sel = items.OrderBy(c => Math.Abs((double)c.Value - cur)).First();
            return Combo(items, sel, v => Write(t => t.SetDouble("video", "resolution_multiplier", (double)v)), width: 300);
        }

        private ComboBox DisplayModeCombo()
        {
            string cur = Cfg.GetString("video", "display_mode", "borderless");
            var items = new[] { new Choice(Loc.T("Ventana", "Windowed"), "windowed"), new Choice(Loc.T("Pantalla completa sin bordes", "Borderless fullscreen"), "borderless"), new Choice(Loc.T("Pantalla completa exclusiva", "Exclusive fullscreen"), "exclusive") };
            // An unknown stored mode makes FirstOrDefault return null, so Combo shows the first
            // item, Windowed, without writing it.
            return Combo(items, items.FirstOrDefault(c => (string)c.Value == cur), v => Write(t => t.SetString("video", "display_mode", (string)v)), width: 300);
        }

        // Relación de aspecto: 0 = 4:3, 1 = 16:9, 2 = llenar la ventana, 3 = cinemático 2.39:1.
        private ComboBox AspectCombo()
        {
            // Without aspect_mode, the widescreen flag decides the starting value: true gives 2
            // (fill) and false gives 0 (4:3).
            int cur = Cfg.GetInt("video", "aspect_mode", Cfg.GetBool("video", "widescreen", true) ? 2 : 0);
            var items = new[] { new Choice(Loc.T("4:3 (original)", "4:3 (original)"), 0), new Choice("16:9", 1), new Choice(Loc.T("Llenar la ventana", "Fill the window"), 2), new Choice(Loc.T("Cinemático 2.39:1", "Cinematic 2.39:1"), 3) };
            return Combo(items, items.FirstOrDefault(c => (int)c.Value == cur),
                v => Write(t => { t.SetInt("video", "aspect_mode", (int)v); t.SetBool("video", "widescreen", (int)v != 0); }), width: 300);
        }

        private void FullWidescreenCheck(Page p)
        {
            p.Check(Loc.T("★ 16:9 real en los niveles (experimental)", "★ True 16:9 in levels (experimental)"),
                Cfg.GetBool("video", "full_widescreen", false),
                v => Write(t => t.SetBool("video", "full_widescreen", v)),
                Loc.T("Novedad del port: quita los paneles laterales y el nivel llena toda la pantalla, algo que el juego original nunca permitió. Desactivada: los paneles originales. Solo con 16:9, Llenar o Cinemático; se aplica al iniciar el juego.",
                      "New in this port: removes the side panels so the level fills the whole screen, something the original game never allowed. Off: the original panels. Only with 16:9, Fill or Cinematic; applies when the game starts."));
        }

        // Imagen de cabecera de la página Inicio: la del usuario si la hay, si no la del port.
        private string BannerPath()
        {
            // The user's folder is searched before the port's local-assets, and .png before .jpg;
            // the first existing file wins, and null means no image.
            foreach (string dir in new[] { _port.UserData, _port.Root == null ? null : Path.Combine(_port.Root, "local-assets") })
            {
                if (dir == null) continue;
                foreach (string ext in new[] { ".png", ".jpg" })
                {
                    string file = Path.Combine(dir, "launcher_banner" + ext);
                    if (File.Exists(file)) return file;
                }
            }
            return null;
        }

        // ---- Inicio ---------------------------------------------------------------------------
        private Control BuildHome()
        {
            var p = new Page();
            var banner = new Banner(BannerPath(), "RWLE01 · " + Loc.T("recompilación nativa para PC", "native PC recompilation") + "  ·  by Galnetec  ·  " + Loc.T("en pruebas", "in testing"))
            {
                Margin = new Thickness(-32, -24, -32, 12),
            };
            p.Add(banner);
            p.Section(Loc.T("Ajustes rápidos", "Quick settings"));
            p.Row(Loc.T("Modo de pantalla", "Display mode"), DisplayModeCombo(), null);
            p.Row(Loc.T("Resolución interna", "Render resolution"), ScaleCombo(), null);
            p.Row(Loc.T("Relación de aspecto", "Aspect ratio"), AspectCombo(), null);
            p.Row(Loc.T("Intro", "Intro"), IntroCombo(), null);
            FullWidescreenCheck(p);

            p.Section(Loc.T("Estado", "Status"));
            string dvd = Cfg.GetString("paths", "dvd_root", "");
            // GameFolderOk also supplies the reason shown when the folder is missing or wrong.
            bool ok = Port.GameFolderOk(dvd, out string why);
            p.Info(ok ? "✔ " + Loc.T("Juego encontrado: ", "Game found: ") + dvd : "✖ " + why, ok ? WarioTheme.Good : WarioTheme.Bad);
            // Green when the exe exists, red with a pointer to the Install page otherwise.
            p.Info(_port.GameBuilt ? "✔ " + Platform.GameExeName : "✖ " + Loc.T("Todavía no está compilado: ve a Instalación (o pulsa JUGAR).", "Not built yet: go to Install (or press PLAY)."),
                _port.GameBuilt ? WarioTheme.Good : WarioTheme.Bad);
            return p;
        }

        // ---- Pantalla -------------------------------------------------------------------------
        private Control BuildDisplay()
        {
            var p = new Page();
            p.Header(Loc.T("Pantalla", "Display"), Loc.T("Cómo se ve el juego en tu pantalla.", "How the game appears on your screen."));
            p.Section(Loc.T("Ventana", "Window"));
            p.Row(Loc.T("Modo de pantalla", "Display mode"), DisplayModeCombo(),
                Loc.T("Sin bordes cubre la pantalla sin cambiar la resolución del escritorio. F11 cambia en el juego.",
                      "Borderless covers the screen without changing the display mode. F11 switches in game."));

            // Missing window sizes read as 854 × 480.
            int w = Cfg.GetInt("video", "window_width", 854);
            int h = Cfg.GetInt("video", "window_height", 480);
            var sizes = new List<Choice>();
            foreach (string s in new[] { "640x480", "854x480", "1280x720", "1600x900", "1920x1080", "2560x1440", "3840x2160" })
                sizes.Add(new Choice(s.Replace("x", " × "), s));
            string cur = w + "x" + h;
            // A stored size not in the preset list, such as 1000x600 left by resizing the game
            // window, is inserted first as "1000 × 600 (current)" so the combo can show it.
            if (!sizes.Any(c => (string)c.Value == cur))
                sizes.Insert(0, new Choice(cur.Replace("x", " × ") + Loc.T(" (actual)", " (current)"), cur));
            p.Row(Loc.T("Tamaño de la ventana", "Window size"),
                Combo(sizes.ToArray(), sizes.First(c => (string)c.Value == cur), v =>
                {
                    // Choice values keep the plain "WxH" form, so splitting on 'x' yields width
                    // and height; the " × " form is only the label.
                    string[] parts = ((string)v).Split('x');
                    Write(t => { t.SetInt("video", "window_width", int.Parse(parts[0])); t.SetInt("video", "window_height", int.Parse(parts[1])); });
                }, 300),
                Loc.T("Al abrir en ventana. Si cambias el tamaño con el ratón, el juego lo recuerda.",
                      "When opening windowed. If you resize it with the mouse, the game remembers it."));
            p.Row(Loc.T("Relación de aspecto", "Aspect ratio"), AspectCombo(),
                Loc.T("16:9 y Llenar hacen que el juego dibuje en panorámico (más escenario a los lados).",
                      "16:9 and Fill make the game draw widescreen (more of the level at the sides)."));
            FullWidescreenCheck(p);
            p.Check(Loc.T("Sincronización vertical (VSync)", "Vertical sync (VSync)"), Cfg.GetBool("video", "vsync", true),
                v => Write(t => t.SetBool("video", "vsync", v)),
                Loc.T("Desactivada puede haber cortes en la imagen (tearing).", "Off can show tearing."));

            p.Section(Loc.T("Superposición", "Overlay"));
            p.Check(Loc.T("Mostrar FPS", "Show FPS"), Cfg.GetBool("video", "show_fps", false),
                v => Write(t => t.SetBool("video", "show_fps", v)), null);
            p.Check(Loc.T("Gráfica de tiempo por cuadro", "Frame time graph"), Cfg.GetBool("video", "frame_graph", false),
                v => Write(t => t.SetBool("video", "frame_graph", v)),
                Loc.T("Útil para ver tirones.", "Useful to spot stutter."));
            return p;
        }

        // ---- Gráficos -------------------------------------------------------------------------
        private Control BuildGraphics()
        {
            var p = new Page();
            p.Header(Loc.T("Gráficos", "Graphics"), Loc.T("Resolución y renderizador.", "Resolution and renderer."));
            p.Section(Loc.T("Resolución", "Resolution"));
            p.Row(Loc.T("Resolución interna", "Render resolution"), ScaleCombo(),
                Loc.T("Se nota más en pantalla completa o en una ventana grande.", "Shows most in fullscreen or a large window."));

            var fpsChoices = new[] { new Choice(Loc.T("Desactivada", "Off"), 0), new Choice("120 FPS", 120), new Choice("180 FPS", 180), new Choice("240 FPS", 240) };
            // A rate not among these choices shows as Off without changing the file.
            int fcur = Cfg.GetInt("video", "frame_interpolation_fps", 0);
            p.Row(Loc.T("Interpolación de cuadros", "Frame interpolation"),
                Combo(fpsChoices, fpsChoices.FirstOrDefault(c => (int)c.Value == fcur) ?? fpsChoices[0],
                    v => Write(t => t.SetInt("video", "frame_interpolation_fps", (int)v)), 300),
                Loc.T("Experimental. El juego sigue a 60; se añaden cuadros intermedios. Va mejor si el monitor funciona a esa frecuencia.",
                      "Experimental. The game still runs at 60; frames in between are added. Best when the monitor runs at that rate."));

            p.Section(Loc.T("Renderizador", "Renderer"));
            // Direct3D 12 is offered only on Windows; elsewhere a stored d3d12 value is shown as
            // Automatic.
            var apis = Platform.IsWindows
                ? new[] { new Choice(Loc.T("Automático", "Automatic"), "auto"), new Choice("Direct3D 12", "d3d12"), new Choice("Vulkan", "vulkan") }
                : new[] { new Choice(Loc.T("Automático", "Automatic"), "auto"), new Choice("Vulkan", "vulkan") };
            string api = Cfg.GetString("video", "graphics_api", "auto");
            p.Row(Loc.T("API gráfica", "Graphics API"),
                Combo(apis, apis.FirstOrDefault(c => (string)c.Value == api) ?? apis[0],
                    v => Write(t => t.SetString("video", "graphics_api", (string)v)), 300), null);

            var compat = new[] { new Choice(Loc.T("Automático", "Automatic"), 0), new Choice(Loc.T("Activado", "On"), 1), new Choice(Loc.T("Desactivado", "Off"), 2) };
            int gpuCompat = Cfg.GetInt("video", "gpu_compat", 0);
            p.Row(Loc.T("Compatibilidad de GPU", "GPU compatibility"),
                Combo(compat, compat.FirstOrDefault(c => (int)c.Value == gpuCompat) ?? compat[0],
                    v => Write(t => t.SetInt("video", "gpu_compat", (int)v)), 300),
                Loc.T("Solo si ves gráficos rotos.", "Only if you see broken graphics."));
            p.Check(Loc.T("No esperar a los shaders nuevos", "Don't wait for new shaders"), Cfg.GetBool("video", "skip_unready_pipelines", true),
                v => Write(t => t.SetBool("video", "skip_unready_pipelines", v)),
                Loc.T("Menos tirones.", "Fewer stutters."));
            // The file stores the opposite flag, disable_copy_filter, which defaults to true, so
            // this check starts unchecked and writes the negated value.
            p.Check(Loc.T("Filtro de copia original", "Original copy filter"), !Cfg.GetBool("video", "disable_copy_filter", true),
                v => Write(t => t.SetBool("video", "disable_copy_filter", !v)),
                Loc.T("Imagen más suave, como en la Wii.", "Softer picture, like on the Wii."));

            p.Section(Loc.T("Texturas", "Textures"));
            p.Check(Loc.T("Usar texturas de reemplazo", "Use replacement textures"), Cfg.GetBool("video", "texture_replacements", true),
                v => Write(t => t.SetBool("video", "texture_replacements", v)), null);
            p.Check(Loc.T("Volcar texturas del juego", "Dump game textures"), Cfg.GetBool("video", "texture_dumps", false),
                v => Write(t => t.SetBool("video", "texture_dumps", v)), null);
            p.Buttons(
                (Loc.T("Carpeta de texturas", "Textures folder"), () => Platform.OpenFolder(Path.Combine(_port.UserData, "texture_replacements"))),
                (Loc.T("Carpeta de volcados", "Dumps folder"), () => Platform.OpenFolder(Path.Combine(_port.UserData, "Cache", "texture_dumps"))));
            return p;
        }

        // ---- Audio ----------------------------------------------------------------------------
        private Control BuildAudio()
        {
            var p = new Page();
            p.Header(Loc.T("Audio", "Audio"), Loc.T("Volumen y mezcla.", "Volume and mixing."));
            p.Section(Loc.T("Volumen", "Volume"));
            // Volume is stored as a 0–1 fraction and shown as a 0–100 slider; for example, 0.75
            // shows as 75, and slider 40 saves 0.4.
            int vol = (int)Math.Round(Cfg.GetDouble("audio", "volume", 1) * 100);
            p.Slider(Loc.T("Volumen general", "Master volume"), Math.Clamp(vol, 0, 100),
                v => Write(t => t.SetDouble("audio", "volume", v / 100d)));
            p.Check(Loc.T("Silenciar", "Mute"), Cfg.GetBool("audio", "muted", false),
                v => Write(t => t.SetBool("audio", "muted", v)), null);

            p.Section(Loc.T("Rendimiento", "Performance"));
            p.Check(Loc.T("Mezclar el audio en su propio hilo", "Mix audio on its own thread"), Cfg.GetBool("audio", "mix_worker", true),
                v => Write(t => t.SetBool("audio", "mix_worker", v)),
                Loc.T("Aprovecha otro núcleo del procesador; apágalo solo si el sonido falla.", "Uses another CPU core; turn off only if sound breaks."));
            return p;
        }

        // ---- Juego ----------------------------------------------------------------------------
        private Control BuildGame()
        {
            var p = new Page();
            p.Header(Loc.T("Juego", "Game"), Loc.T("Tu copia del juego, partidas e idioma.", "Your game dump, saves and language."));
            p.Section(Loc.T("Carpetas", "Folders"));

            string dvd = Cfg.GetString("paths", "dvd_root", "");
            // Declared before the folder row but assigned after it. The change callback only runs
            // on a later user action, and by then dvdState holds the status line.
            TextBlock dvdState = null;
            p.Folder(Loc.T("Carpeta del juego", "Game folder"), dvd,
                path =>
                {
                    // The path is normalized before it is saved and checked, so the stored value
                    // and the status line describe the same folder.
                    path = Port.NormalizeGameFolder(path);
                    Write(t => t.SetString("paths", "dvd_root", path));
                    bool good = Port.GameFolderOk(path, out string problem);
                    dvdState.Text = good ? "✔ " + Loc.T("Juego correcto (RWLE01).", "Game OK (RWLE01).") : "✖ " + problem;
                    dvdState.Foreground = good ? WarioTheme.Good : WarioTheme.Bad;
                },
                start => PickFolder(Loc.T("Carpeta del juego extraído (la que tiene sys y files)", "Extracted game folder (the one with sys and files)"), start),
                null, false);
            bool ok = Port.GameFolderOk(dvd, out string why);
            dvdState = p.Info(ok ? "✔ " + Loc.T("Juego correcto (RWLE01).", "Game OK (RWLE01).") : "✖ " + why, ok ? WarioTheme.Good : WarioTheme.Bad);

            string nand = Cfg.GetString("paths", "nand_root", "");
            p.Folder(Loc.T("Carpeta de partidas", "Saves folder"), nand,
                path => Write(t => { if (string.IsNullOrWhiteSpace(path)) t.Remove("paths", "nand_root"); else t.SetString("paths", "nand_root", path); }),
                start => PickFolder(Loc.T("Carpeta de partidas", "Saves folder"), start),
                Loc.T("Vacío = la carpeta del port.", "Empty = the port folder."), true);
            p.Buttons(
                (Loc.T("Importar disco (.iso / .ciso / .wbfs / .rvz)…", "Import disc (.iso / .ciso / .wbfs / .rvz)…"), async () => { if (await ImportDiscInteractive()) Reshow(GamePage); }));

            p.Section(Loc.T("Idioma", "Language"));
            var langs = new[] { new Choice("English", "en"), new Choice("Español", "es"), new Choice("Français", "fr") };
            string lang = Cfg.GetString("game", "language", "en");
            p.Row(Loc.T("Idioma del juego", "Game language"),
                Combo(langs, langs.FirstOrDefault(c => (string)c.Value == lang) ?? langs[0],
                    v => Write(t => t.SetString("game", "language", (string)v)), 300), null);

            p.Section(Loc.T("Intro", "Intro"));
            p.Row(Loc.T("Video de introducción", "Opening movie"), IntroCombo(), null);

            p.Section(Loc.T("Copias de seguridad de partidas", "Save backups"));
            // Stored in the launcher settings, not Config.toml; Play reads it before each start.
            p.Check(Loc.T("Copiar las partidas antes de cada inicio", "Back up saves before every start"), Ls.GetBool("backup_on_start", true),
                v => Ls.SetBool("backup_on_start", v),
                Loc.T("Se guardan las últimas 10.", "The last 10 are kept."));
            var backups = _port.ListBackups().Select(d => new Choice(Port.BackupLabel(d), d)).ToList();
            // With no backups, a placeholder with a null value keeps the combo non-empty; Restore
            // returns early on it.
            if (backups.Count == 0) backups.Add(new Choice(Loc.T("(no hay copias todavía)", "(no backups yet)"), null));
            var bcombo = Combo(backups.ToArray(), backups[0], null, 300);
            p.Row(Loc.T("Copias", "Backups"), bcombo, null);
            p.Buttons(
                (Loc.T("Restaurar", "Restore"), async () =>
                {
                    // Does nothing for the placeholder, and nothing unless the user confirms.
                    if (bcombo.SelectedItem is not Choice c || c.Value == null) return;
                    if (!await Dialogs.Ask(this, Loc.T("¿Restaurar esta copia? Antes se hace una copia de las partidas actuales.", "Restore this backup? The current saves are backed up first."))) return;
                    try
                    {
                        _port.RestoreBackup((string)c.Value);
                        await Dialogs.Info(this, Loc.T("Partidas restauradas.", "Saves restored."));
                    }
                    catch (Exception ex) { await Dialogs.Info(this, ex.Message); }
                    // The page is rebuilt whether or not the restore failed, so the backup list is
                    // read again.
                    Reshow(GamePage);
                }),
                (Loc.T("Hacer copia ahora", "Back up now"), () => { _port.BackupSaves(); Reshow(GamePage); }),
                (Loc.T("Abrir partidas", "Open saves"), () => Platform.OpenFolder(_port.SaveDir())));
            return p;
        }

        // ---- Registro -------------------------------------------------------------------------
        private Control BuildLog()
        {
            var box = new TextBox
            {
                IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap,
                FontFamily = WarioTheme.Mono, FontSize = 12, Background = WarioTheme.LogBack, Foreground = WarioTheme.Text,
                BorderThickness = new Thickness(0),
            };
            var source = new TextBlock { Foreground = WarioTheme.Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };

            void Load()
            {
                // Reads the newest log each time. With none, the source line says so and the box
                // stays empty.
                string log = _port.LatestLog();
                source.Text = log ?? Loc.T("Todavía no hay registros: se crean al jugar.", "No logs yet: they are made when you play.");
                box.Text = log == null ? "" : Port.ReadShared(log, 400000);
                // Moving the caret to the end scrolls the box to the latest lines.
                box.CaretIndex = box.Text?.Length ?? 0;
            }

            var refresh = new Button { Content = Loc.T("Actualizar", "Refresh"), Margin = new Thickness(0, 0, 8, 0) };
            var copy = new Button { Content = Loc.T("Copiar", "Copy"), Margin = new Thickness(0, 0, 8, 0) };
            var open = new Button { Content = Loc.T("Abrir carpeta", "Open folder") };
            refresh.Click += (_, _) => Load();
            copy.Click += async (_, _) =>
            {
                // Skips an empty log, and does nothing when no clipboard is available.
                if (!string.IsNullOrEmpty(box.Text) && Clipboard != null) await Clipboard.SetTextAsync(box.Text);
            };
            open.Click += (_, _) => Platform.OpenFolder(_port.LogsDir);

            var title = new TextBlock
            {
                Text = Loc.T("Registro", "Log").ToUpperInvariant(), FontSize = 24, FontWeight = FontWeight.Black,
                Foreground = WarioTheme.Text, Margin = new Thickness(0, 0, 24, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            bar.Children.Add(title);
            bar.Children.Add(refresh);
            bar.Children.Add(copy);
            bar.Children.Add(open);
            bar.Children.Add(source);

            var dock = new DockPanel { Margin = new Thickness(24, 16, 24, 16) };
            DockPanel.SetDock(bar, Dock.Top);
            dock.Children.Add(bar);
            dock.Children.Add(box);
            // Filled once when the page is built; later content comes from Refresh, or from the
            // page being rebuilt when the game exits.
            Load();
            return dock;
        }

        // ---- Jugar ----------------------------------------------------------------------------
        private async void Play()
        {
            // The checks run in order: game already open, port not installed (start the install
            // instead), exe missing, game folder invalid. Only after all of them pass are saves
            // backed up and the process started.
            if (_running != null && !_running.HasExited)
            {
                await Dialogs.Info(this, Loc.T("El juego ya está abierto.", "The game is already running."));
                return;
            }
            // A null _port.Root skips this branch, so a launcher without the build tools goes
            // straight to the exe check.
            if (_port.Root != null && !_port.IsInstalled())
            {
                if (_page != InstallPage) ShowPage(InstallPage);
                InstallFlow();
                return;
            }
            if (!_port.GameBuilt)
            {
                await Dialogs.Info(this, Loc.T("No se encuentra " + Platform.GameExeName + " junto al lanzador.", Platform.GameExeName + " was not found next to the launcher."));
                return;
            }
            // Reloaded so the folder check uses the file as it is on disk now.
            Cfg.Reload();
            if (!Port.GameFolderOk(Cfg.GetString("paths", "dvd_root", ""), out string why))
            {
                await Dialogs.Info(this, why + "\n\n" + Loc.T("Elige la carpeta del juego en la página Juego.", "Pick the game folder on the Game page."));
                ShowPage(GamePage);
                return;
            }
            // Any leftover autoexit.txt in the play folder is removed before starting; failures
            // are ignored.
            try { File.Delete(Path.Combine(_port.PlayDir, "autoexit.txt")); } catch { }
            if (Ls.GetBool("backup_on_start", true)) _port.BackupSaves();

            try
            {
                // Started directly, without the shell, with the play folder as working directory.
                // A null result leaves the button unchanged.
                _running = Process.Start(new ProcessStartInfo(_port.GameExe) { WorkingDirectory = _port.PlayDir, UseShellExecute = false });
                if (_running == null) return;
                // Exited is raised off the UI thread, so its work is posted to the dispatcher. It
                // re-enables Play, restores a minimized window, and rebuilds the Log page if it is
                // shown so the newest log is picked up.
                _running.EnableRaisingEvents = true;
                _running.Exited += (_, _) => Dispatcher.UIThread.Post(() =>
                {
                    _play.IsEnabled = true;
                    _play.Content = Loc.T("JUGAR", "PLAY");
                    if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                    if (_page == LogPage) ShowPage(LogPage);
                });
                // With close_on_start the launcher closes right after starting the game, which
                // keeps running.
                if (Ls.GetBool("close_on_start", false)) { Close(); return; }
                _play.IsEnabled = false;
                _play.Content = Loc.T("EN JUEGO…", "PLAYING…");
                WindowState = WindowState.Minimized;
            }
            catch (Exception ex) { await Dialogs.Info(this, ex.Message); }
        }

        // Resumen de la barra inferior: resolución, aspecto, modo de pantalla e intro.
        private void UpdateStatus()
        {
            // When a port root exists but no exe is built, the summary stays empty.
            if (_port.Root != null && !_port.GameBuilt) { _status.Text = ""; return; }
            try
            {
                string mode = Cfg.GetString("video", "display_mode", "borderless");
                string modeText = mode == "windowed" ? Loc.T("Ventana", "Windowed")
                                : mode == "exclusive" ? Loc.T("Pantalla completa", "Fullscreen")
                                : Loc.T("Sin bordes", "Borderless");
                double scale = Cfg.GetDouble("video", "resolution_multiplier", 2.25);
                // Uses the same 480-line base as ScaleLabel, so 2.25 reads "1080p".
                string res = scale <= 0 ? Loc.T("resolución automática", "auto resolution") : (int)Math.Round(480 * scale) + "p";
                // A missing aspect_mode reads as 2 (fill), and any other unlisted value also shows
                // as fill.
                string aspect = Cfg.GetInt("video", "aspect_mode", 2) switch
                {
                    3 => "2.39:1",
                    1 => "16:9",
                    0 => "4:3",
                    _ => Loc.T("llenar", "fill"),
                };
                // The intro part depends on whether the ShortIntroFlag file exists, not on
                // Config.toml.
                string intro = File.Exists(_port.ShortIntroFlag) ? Loc.T("intro corta", "short intro") : Loc.T("intro saltable", "skippable intro");
                _status.Text = res + "  ·  " + aspect + "  ·  " + modeText + "  ·  " + intro;
            }
            catch { _status.Text = ""; }
        }

        private bool Building
        {
            get
            {
                // HasExited throws when the Process object has no associated process; that case
                // counts as not building.
                try { return _build != null && !_build.HasExited; }
                catch { return false; }
            }
        }

        // ---- Instalación ----------------------------------------------------------------------
        private Control BuildInstall()
        {
            var p = new Page();
            bool installed = _port.IsInstalled();
            p.Header(Loc.T("Instalación", "Install"),
                installed
                    ? Loc.T("El port está instalado. Aquí puedes cambiar el juego o volver a compilar.", "The port is installed. Here you can change the game or build again.")
                    : Loc.T("Para empezar, elige tu copia de Wario Land: Shake It! y pulsa Instalar. Las demás páginas se activan al terminar.", "To start, pick your copy of Wario Land: Shake It! and press Install. The other pages unlock when it finishes."));
            // Without a port root nothing can be installed, so the page stops after the
            // explanation.
            if (_port.Root == null)
            {
                p.Info(Loc.T("Este lanzador no está junto a las herramientas del port (falta tools/" + Platform.BuildScriptName + "), así que aquí no puede instalar. Descarga el paquete WarioRecomp-<versión> del release de GitHub, descomprímelo y abre el lanzador de dentro.",
                             "This launcher is not next to the port's tools (tools/" + Platform.BuildScriptName + " is missing), so it cannot install here. Download the WarioRecomp-<version> package from the GitHub release, extract it and open the launcher inside."),
                       WarioTheme.Bad);
                return p;
            }

            p.Section(Loc.T("1. Tu juego", "1. Your game"));
            string dvd = Cfg.GetString("paths", "dvd_root", "");
            bool ok = Port.GameFolderOk(dvd, out string why);
            // An empty path shows a neutral hint instead of a failure reason.
            bool none = string.IsNullOrWhiteSpace(dvd);
            p.Info(ok ? "✔ " + Loc.T("Juego listo en ", "Game ready in ") + dvd
                      : none ? "• " + Loc.T("Todavía no has elegido el juego.", "No game chosen yet.") : "✖ " + why,
                   ok ? WarioTheme.Good : none ? WarioTheme.Muted : WarioTheme.Bad);
            p.Info(Loc.T("Una imagen de disco se extrae una vez (4,4 GB) en la carpeta que elijas.", "A disc image is extracted once (4.4 GB) to the folder you pick."), WarioTheme.Muted);
            p.Buttons(
                (Loc.T("Elegir imagen de disco…", "Choose disc image…"), async () => { if (await ImportDiscInteractive()) Reshow(InstallPage); }),
                (Loc.T("Elegir carpeta ya extraída…", "Choose extracted folder…"), async () => { if (await PickExtractedFolder()) Reshow(InstallPage); }));

            p.Section(Loc.T("2. Instalar", "2. Install"));
            bool built = _port.GameBuilt;
            // The build date shown is the exe's last write time, in local time.
            if (built)
                p.Info("✔ " + Platform.GameExeName + " " + Loc.T("compilado el ", "built on ") + File.GetLastWriteTime(_port.GameExe).ToString("yyyy-MM-dd HH:mm"), WarioTheme.Good);
            else
                p.Info(Platform.IsWindows
                        ? Loc.T("Tarda de 15 a 45 minutos según el PC y ocupa unos 3 GB.", "Takes 15 to 45 minutes depending on the PC and uses about 3 GB.")
                        : Loc.T("Tarda de 15 a 45 minutos según el PC y ocupa unos 3 GB. Hacen falta clang, cmake, ninja, .NET 8 y las librerías de desarrollo de SDL: si falta algo, el registro dice el comando para instalarlo.",
                                "Takes 15 to 45 minutes depending on the PC and uses about 3 GB. It needs clang, cmake, ninja, .NET 8 and SDL's development libraries: if something is missing, the log shows the command to install it."),
                       WarioTheme.Muted);

            // Quick rebuild is offered only when the port allows it. Cancel and Logs are always
            // present, and Cancel does nothing unless a build is running.
            var buttons = new List<(string, Action)>();
            if (!built) buttons.Add((Loc.T("Instalar", "Install"), InstallFlow));
            else
            {
                buttons.Add((Loc.T("Recompilar todo", "Rebuild everything"), () => StartBuild(false)));
                if (_port.CanQuickRebuild) buttons.Add((Loc.T("Recompilar rápido", "Quick rebuild"), () => StartBuild(true)));
            }
            buttons.Add((Loc.T("Cancelar", "Cancel"), CancelBuild));
            buttons.Add((Loc.T("Registros", "Logs"), () => Platform.OpenFolder(_port.BuildLogsDir)));
            p.Buttons(buttons.ToArray());

            p.Section(Loc.T("3. Actualizaciones", "3. Updates"));
            p.Info(Loc.T("Versión del código: ", "Code version: ") + _port.CodeVersion
                   + (built ? "   |   " + Loc.T("compilada: ", "built: ") + _port.BuiltVersion : "")
                   + "   |   " + Loc.T("lanzador: ", "launcher: ") + Updates.OwnVersion, WarioTheme.Muted);
            if (_port.NeedsRebuild)
                p.Info("⚠ " + Loc.T("El código es más nuevo que el programa compilado: recompila.", "The code is newer than the built program: rebuild."), WarioTheme.Gold);
            p.Buttons((Loc.T("Buscar actualizaciones", "Check for updates"), CheckAndUpdate));

            // These become the targets of RefreshBuildView and the build timer; each Install visit
            // replaces them.
            _buildState = p.Info("", WarioTheme.Gold);
            _buildLog = new TextBox
            {
                IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap,
                FontFamily = WarioTheme.Mono, FontSize = 12, Background = WarioTheme.LogBack, Foreground = WarioTheme.Text,
                BorderThickness = new Thickness(0), Height = 240, MaxWidth = 820,
            };
            p.Add(_buildLog);
            // Filled at once from the status file, so a running or finished build shows its log as
            // soon as the page opens.
            RefreshBuildView();
            return p;
        }

        // Elige una imagen de disco, comprueba que es el juego correcto y la extrae a una carpeta DATA.
        private async Task<bool> ImportDiscInteractive()
        {
            // Each step returns false on cancel or failure, after telling the user why; true comes
            // only after the game folder has been saved.
            string image = await PickDiscImage();
            if (image == null) return false;
            string suggested = Path.Combine(_port.UserData, "Game");
            // Creating the suggested folder lets the picker open there; failure just leaves no
            // usable suggestion.
            try { Directory.CreateDirectory(suggested); } catch { }
            string dest = await PickFolder(Loc.T("¿Dónde extraer el juego? (hacen falta unos 4,5 GB libres; se crea una carpeta DATA dentro)",
                                                 "Where to extract the game? (about 4.5 GB free needed; a DATA folder is made inside)"), suggested);
            if (dest == null) return false;

            string play = _port.PlayDir;
            // nodtool is looked for in the play folder, and downloaded there only after the user
            // agrees.
            if (!File.Exists(DiscTool.NodPath(play)))
            {
                if (!await Dialogs.Ask(this, Loc.T("Para leer el disco hace falta nodtool (v2.0.0-alpha.10, unos 3 MB, de github.com/encounter/nod, licencia MIT). ¿Descargarlo ahora?",
                                                   "Reading the disc needs nodtool (v2.0.0-alpha.10, about 3 MB, from github.com/encounter/nod, MIT license). Download it now?")))
                    return false;
                // Progress runs the download while a dialog is shown and returns its result: null
                // means success, anything else is the error message.
                string downloadErr = await Dialogs.Progress<string>(this, Loc.T("Descargando nodtool…", "Downloading nodtool…"), async () =>
                {
                    try { await DiscTool.DownloadNod(play); return null; }
                    catch (Exception ex) { return ex.Message; }
                });
                if (downloadErr != null)
                {
                    await Dialogs.Info(this, Loc.T("No se pudo descargar nodtool: ", "Could not download nodtool: ") + downloadErr);
                    return false;
                }
            }

            string gameId = null;
            string readErr = null;
            // The int result is unused; the game ID and any error come out through the captured
            // locals.
            await Dialogs.Progress<int>(this, Loc.T("Leyendo el disco…", "Reading the disc…"), async () =>
            {
                try { gameId = await DiscTool.ReadGameId(play, image); }
                catch (Exception ex) { readErr = ex.Message; }
                return 0;
            });
            if (readErr != null)
            {
                await Dialogs.Info(this, Loc.T("nodtool no pudo leer el disco:\n", "nodtool could not read the disc:\n") + readErr);
                return false;
            }
            // A read that succeeds but yields no ID is treated as an unknown disc.
            if (gameId == null)
            {
                await Dialogs.Info(this, Loc.T("No se reconoce el disco.", "The disc was not recognized."));
                return false;
            }
            // Only one game ID is accepted; any other ID is named back to the user.
            if (gameId != Port.GameId)
            {
                await Dialogs.Info(this, Loc.T("Este disco es " + gameId + ". El port es para Wario Land: Shake It! de EE. UU. (RWLE01).",
                                               "This disc is " + gameId + ". The port is for US Wario Land: Shake It! (RWLE01)."));
                return false;
            }

            string data = Path.Combine(dest, "DATA");
            // An existing non-empty DATA folder is reused only if its main.dol matches. In that
            // case the files already there are kept and extraction is skipped.
            if (Directory.Exists(data) && Directory.GetFileSystemEntries(data).Length != 0)
            {
                if (!Port.MainDolMatches(data))
                {
                    await Dialogs.Info(this, Loc.T("La carpeta " + data + " ya tiene otros archivos. Elige otra carpeta de destino.",
                                                   "The folder " + data + " already has other files. Pick another destination."));
                    return false;
                }
                await Dialogs.Info(this, Loc.T("El juego ya estaba extraído en " + data + ". Se usará esa carpeta.",
                                               "The game was already extracted to " + data + ". That folder will be used."));
            }
            else
            {
                string extractErr = await Dialogs.Progress<string>(this, Loc.T("Extrayendo el juego (unos 4 GB, puede tardar unos minutos)…", "Extracting the game (about 4 GB, may take a few minutes)…"), async () =>
                {
                    try { await DiscTool.Extract(play, image, data); return null; }
                    catch (Exception ex) { return ex.Message; }
                });
                if (extractErr != null)
                {
                    await Dialogs.Info(this, Loc.T("Falló la extracción:\n", "Extraction failed:\n") + extractErr);
                    return false;
                }
                // A successful extraction can still carry a different main.dol, so the check is
                // repeated afterwards.
                if (!Port.MainDolMatches(data))
                {
                    await Dialogs.Info(this, Loc.T("El disco se extrajo, pero su main.dol no coincide con la versión que usa el port (RWLE01, revisión 0 sin modificar).",
                                                   "The disc was extracted, but its main.dol does not match the version the port uses (unmodified RWLE01, revision 0)."));
                    return false;
                }
            }

            // Saved only after every check has passed, so a rejected disc never replaces the
            // configured game folder.
            Write(t => t.SetString("paths", "dvd_root", data));
            await Dialogs.Info(this, Loc.T("Juego listo en " + data + ". La imagen original ya no hace falta.",
                                           "Game ready in " + data + ". The original image is no longer needed."));
            return true;
        }

        private async Task<bool> PickExtractedFolder()
        {
            string dir = await PickFolder(Loc.T("Elige la carpeta del juego extraído (la que tiene sys y files)", "Pick the extracted game folder (the one with sys and files)"), null);
            if (dir == null) return false;
            // Normalized first, as on the Game page, so both ways of choosing a folder store the
            // same form.
            dir = Port.NormalizeGameFolder(dir);
            if (!Port.GameFolderOk(dir, out string why))
            {
                await Dialogs.Info(this, why);
                return false;
            }
            Write(t => t.SetString("paths", "dvd_root", dir));
            return true;
        }

        private async void InstallFlow()
        {
            // Imports a disc only when the saved game folder is not valid, then starts a full
            // build. A cancelled or failed import stops here.
            if (Building) return;
            Cfg.Reload();
            if (!Port.GameFolderOk(Cfg.GetString("paths", "dvd_root", ""), out _))
            {
                if (!await ImportDiscInteractive()) return;
                ShowPage(InstallPage);
            }
            StartBuild(false);
        }

        private async void StartBuild(bool quick)
        {
            if (Building || _port.Root == null) return;
            Cfg.Reload();
            // A build can go ahead without a valid game folder if game/main.dol already exists
            // under the port root.
            if (!File.Exists(Path.Combine(_port.Root, "game", "main.dol")) && !Port.GameFolderOk(Cfg.GetString("paths", "dvd_root", ""), out string why))
            {
                await Dialogs.Info(this, why + "\n\n" + Loc.T("Primero importa el disco.", "Import the disc first."));
                return;
            }
            if (_running != null && !_running.HasExited)
            {
                await Dialogs.Info(this, Loc.T("Cierra el juego antes de compilar.", "Close the game before building."));
                return;
            }
            try
            {
                // The old status file is deleted so the log view shows only this build's output.
                if (File.Exists(_port.StatusFile)) File.Delete(_port.StatusFile);
                _build = Process.Start(Platform.BuildProcess(_port.Root, quick, Loc.English));
                if (_build == null) return;
                _build.EnableRaisingEvents = true;
                // BuildFinished runs on the UI thread, because Exited is raised on another thread.
                _build.Exited += (_, _) => Dispatcher.UIThread.Post(BuildFinished);
            }
            catch (Exception ex)
            {
                await Dialogs.Info(this, ex.Message);
                return;
            }
            // Play stays disabled until BuildFinished; meanwhile the timer keeps the Install page
            // up to date.
            _play.IsEnabled = false;
            EnsureBuildTimer();
            RefreshBuildView();
        }

        private async void CancelBuild()
        {
            if (!Building) return;
            if (!await Dialogs.Ask(this, Loc.T("¿Detener la compilación? Se puede retomar después.", "Stop the build? It can be resumed later."))) return;
            // Kill(true) ends the whole process tree, including tools the script started; errors
            // such as an already exited process are ignored. BuildFinished then follows from the
            // Exited event.
            try { _build.Kill(true); } catch { }
        }

        private async void BuildFinished()
        {
            int code = -1;
            // ExitCode can throw; -1 then counts as failure.
            try { code = _build.ExitCode; } catch { }
            _play.IsEnabled = true;
            RefreshBuildView();
            // Success needs both exit code 0 and the exe on disk; only then is the built version
            // saved.
            bool ok = code == 0 && _port.GameBuilt;
            if (ok) _port.SaveBuiltVersion();
            await Dialogs.Info(this, ok
                ? Loc.T("¡Listo! El juego está compilado. Ya puedes jugar.", "Done! The game is built. You can play now.")
                : Loc.T("La compilación no terminó. Revisa el registro de la página Instalación (build-logs).", "The build did not finish. Check the log on the Install page (build-logs)."));
            // After a launcher update, the new launcher is started instead of refreshing this
            // window. Otherwise a successful build rebuilds the shell so the sidebar and its
            // rebuild warning are redrawn.
            if (ok && _reopenAfterBuild) { ReopenLauncher(); return; }
            if (ok) BuildShell();
            ShowPage(ok ? HomePage : InstallPage);
        }

        // Mientras se compila, refresca cada segundo la página Instalación.
        private void EnsureBuildTimer()
        {
            // At most one timer exists. It stops and clears itself on the first tick after the
            // build has ended, so the next build creates a new one.
            if (_buildTimer != null) return;
            _buildTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _buildTimer.Tick += (_, _) =>
            {
                // Ticks while another page is shown skip the refresh, since the log box belongs to
                // the Install page.
                if (_page == InstallPage) RefreshBuildView();
                if (!Building) { _buildTimer.Stop(); _buildTimer = null; }
            };
            _buildTimer.Start();
        }

        private void RefreshBuildView()
        {
            if (_buildLog == null) return;
            string text = _port.StatusFile != null && File.Exists(_port.StatusFile) ? Port.ReadShared(_port.StatusFile, 0) : "";
            // The text is replaced only when it changed, so the caret and scroll position are not
            // reset every second.
            if (_buildLog.Text != text)
            {
                _buildLog.Text = text;
                _buildLog.CaretIndex = text.Length;
            }
            // The status line shows the last non-empty line of the file.
            string last = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
            if (_buildState != null)
                _buildState.Text = Building
                    ? "⏳ " + Loc.T("Compilando… ", "Building… ") + (last.Length > 20 ? last.Substring(20) : last)
                    : last.Length > 0 ? Loc.T("Última compilación: ", "Last build: ") + last : "";
        }

        // ---- Actualizaciones ------------------------------------------------------------------
        private async void BackgroundUpdateCheck()
        {
            // Skipped without a port root, before installation, or when auto_update is off. A
            // failed fetch, an equal or older version, or a running build end it silently.
            if (_port.Root == null || !_port.IsInstalled() || !Ls.GetBool("auto_update", true)) return;
            string manifest = await Updates.FetchRemoteManifest(_port);
            if (manifest == null || Port.Ver(Port.JsonField(manifest, "version")) <= _port.CodeVersion || Building) return;
            if (await Dialogs.Ask(this, Loc.T("Hay una versión nueva: ", "A new version is available: ") + Port.JsonField(manifest, "version") + "\n\n"
                                        + Loc.T("¿Abrir la página de instalación para actualizar?", "Open the Install page to update?")))
                ShowPage(InstallPage);
        }

        private async void CheckAndUpdate()
        {
            if (Building || _port.Root == null) return;
            string manifest = await Updates.FetchRemoteManifest(_port);
            if (manifest == null)
            {
                await Dialogs.Info(this, Loc.T("No se pudo consultar las actualizaciones (¿sin internet?).", "Could not check for updates (offline?)."));
                return;
            }
            // Versions are compared through Port.Ver; an equal or older remote version only
            // reports the current one.
            var remote = Port.Ver(Port.JsonField(manifest, "version"));
            if (remote <= _port.CodeVersion)
            {
                await Dialogs.Info(this, Loc.T("Ya tienes la última versión (", "You have the latest version (") + _port.CodeVersion + ").");
                return;
            }
            // The release notes are taken in the interface language and left out when empty.
            string notes = Port.JsonField(manifest, Loc.English ? "notes_en" : "notes_es");
            if (!await Dialogs.Ask(this, Loc.T("Versión nueva: ", "New version: ") + remote + " (" + Loc.T("actual ", "current ") + _port.CodeVersion + ")"
                                         + (string.IsNullOrEmpty(notes) ? "" : "\n\n" + notes) + "\n\n"
                                         + Loc.T("¿Descargar y actualizar?", "Download and update?")))
                return;
            // The running game is checked only after the user agrees, just before downloading.
            if (_running != null && !_running.HasExited)
            {
                await Dialogs.Info(this, Loc.T("Cierra el juego antes de actualizar.", "Close the game before updating."));
                return;
            }

            int files = 0;
            string error = null;
            string launcherNote = null;
            await Dialogs.Progress<int>(this, Loc.T("Descargando la actualización…", "Downloading the update…"), async () =>
            {
                // A failed code download ends the step with error set. The launcher update is
                // tried only after the code was updated, and its failure is reported without
                // stopping the rebuild offer.
                try { files = await Updates.DownloadAndApplyCode(_port); }
                catch (Exception ex) { error = ex.Message; return 0; }
                try
                {
                    if (await Updates.UpdateLauncherBinary(_port))
                    {
                        // Makes a later successful build, or declining the rebuild, start the new
                        // launcher.
                        _reopenAfterBuild = true;
                        launcherNote = Loc.T("El lanzador también se actualizó a la versión ", "The launcher was updated too, to version ") + _port.LocalField("launcher") + ". "
                                       + Loc.T("Se cerrará y se abrirá el nuevo al terminar.", "It will close and open the new one when done.");
                    }
                }
                catch (Exception ex)
                {
                    launcherNote = Loc.T("No se pudo actualizar el lanzador (", "Could not update the launcher (") + ex.Message + "). "
                                   + Loc.T("Puedes bajarlo del release " + _port.LocalField("launcher") + " en GitHub.", "You can download it from the " + _port.LocalField("launcher") + " release on GitHub.");
                }
                return 0;
            });
            if (error != null)
            {
                await Dialogs.Info(this, Loc.T("La actualización falló: ", "The update failed: ") + error);
                return;
            }
            if (launcherNote != null) await Dialogs.Info(this, launcherNote);

            // Asked after the files are in place, so the choice between quick and full rebuild
            // reflects the updated code.
            bool quick = _port.QuickRebuildOk();
            ShowPage(InstallPage);
            string question = Loc.T("Archivos actualizados: ", "Files updated: ") + files + "\n"
                              + Loc.T("Versión: ", "Version: ") + _port.CodeVersion + "\n\n"
                              + (quick ? Loc.T("Basta una recompilación rápida (unos minutos).", "A quick rebuild is enough (a few minutes).")
                                       : Loc.T("Hay que traducir y compilar todo de nuevo (15 a 45 minutos).", "Everything must be translated and built again (15 to 45 minutes)."))
                              + "\n\n" + Loc.T("¿Recompilar ahora?", "Rebuild now?");
            // Declining the rebuild still relaunches when the launcher binary was replaced.
            if (await Dialogs.Ask(this, question)) StartBuild(quick);
            else if (_reopenAfterBuild) ReopenLauncher();
        }

        // Abre el lanzador recién actualizado y cierra este.
        private void ReopenLauncher()
        {
            // If the new launcher cannot be started, this window stays open rather than closing
            // with nothing to replace it.
            try { Process.Start(new ProcessStartInfo(Updates.OwnExe) { WorkingDirectory = _port.PlayDir, UseShellExecute = false }); }
            catch { return; }
            Close();
        }

        /// <summary>
        /// Red used for conflicting boxes and the conflict warning.
        /// </summary>
        private static readonly IBrush ConflictBrush = new SolidColorBrush(Color.FromRgb(255, 110, 110), 1);
        /// <summary>
        /// Multipliers of the 480-line base offered in the resolution combos: 480p, 720p, 1080p and
        /// 1440p.
        /// </summary>
        private static readonly double[] Scales = { 1, 1.5, 2.25, 3 };

        // Valor de la opción elegida en una lista de mando ("" si no hay ninguna).
        private static string PadValue(ComboBox c) => c.SelectedItem is Choice ch ? (string)ch.Value : "";
    }
}
