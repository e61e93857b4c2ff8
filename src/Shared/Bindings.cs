using System.Collections.Generic;

namespace WarioLauncher
{
    /// <summary>
    /// The game's sideways Wii Remote inputs and what the port maps them to by default. Each action's Key names
    /// its entry in Config.toml's [keyboard] (SDL key names, comma-separated) and, as "style_key", in [gamepad]
    /// (SDL game controller inputs, comma-separated). Shared by both launchers.
    /// </summary>
    public static class Bindings
    {
        /// <summary>Gamepad types the Controls page can edit; the style combos index this array.</summary>
        public static readonly string[] Styles = { "xbox", "playstation", "nintendo" };

        public sealed class Action
        {
            public readonly string Key, Es, En, KeyboardDefault;
            /// <summary>One default per entry of <see cref="Styles"/>.</summary>
            public readonly string[] PadDefault;

            public Action(string key, string es, string en, string keyboard, string xbox, string playstation, string nintendo)
            {
                Key = key; Es = es; En = en; KeyboardDefault = keyboard;
                PadDefault = new[] { xbox, playstation, nintendo };
            }
        }

        // Nintendo pads have A and B (and X and Y) swapped in place, so jump stays on the button labelled A.
        public static readonly Action[] Actions =
        {
            new Action("up", "Arriba", "Up", "Up,W", "dpup,-lefty,-righty", "dpup,-lefty,-righty", "dpup,-lefty,-righty"),
            new Action("down", "Abajo", "Down", "Down,S", "dpdown,+lefty,+righty", "dpdown,+lefty,+righty", "dpdown,+lefty,+righty"),
            new Action("left", "Izquierda", "Left", "Left,A", "dpleft,-leftx,-rightx", "dpleft,-leftx,-rightx", "dpleft,-leftx,-rightx"),
            new Action("right", "Derecha", "Right", "Right,D", "dpright,+leftx,+rightx", "dpright,+leftx,+rightx", "dpright,+leftx,+rightx"),
            new Action("two", "Saltar (2)", "Jump (2)", "K,Space", "a", "a", "b"),
            new Action("one", "Embestida / atacar (1)", "Dash / attack (1)", "J", "x", "x", "a"),
            new Action("shake", "Agitar", "Shake", "L,Left Shift", "b,righttrigger", "b,righttrigger", "x,righttrigger"),
            new Action("tilt_left", "Inclinar a la izquierda", "Tilt left", "Q", "leftshoulder", "leftshoulder", "leftshoulder"),
            new Action("tilt_right", "Inclinar a la derecha", "Tilt right", "E", "rightshoulder", "rightshoulder", "rightshoulder"),
            new Action("a", "Botón A", "A button", "Return", "y", "y", "y"),
            new Action("b", "Botón B", "B button", "Backspace", "lefttrigger", "lefttrigger", "lefttrigger"),
            new Action("plus", "+ (pausa)", "+ (pause)", "P", "start", "start", "start"),
            new Action("minus", "−", "−", "Tab", "back", "back", "back"),
            new Action("home", "HOME", "HOME", "H", "guide", "guide", "guide"),
        };

        /// <summary>What the pad combos offer; "" (unassigned) first.</summary>
        public static readonly string[] PadInputs =
        {
            "", "a", "b", "x", "y", "leftshoulder", "rightshoulder", "lefttrigger", "righttrigger", "back", "start", "guide",
            "leftstick", "rightstick", "dpup", "dpdown", "dpleft", "dpright",
            "-leftx", "+leftx", "-lefty", "+lefty", "-rightx", "+rightx", "-righty", "+righty",
        };

        /// <summary>The non-empty items of a comma list, trimmed.</summary>
        public static List<string> Split(string list)
        {
            var items = new List<string>();
            foreach (string s in (list ?? "").Split(','))
                if (s.Trim().Length > 0) items.Add(s.Trim());
            return items;
        }

        // Printed names of the face, shoulder and menu buttons, per style (xbox, playstation, nintendo).
        static readonly Dictionary<string, string[]> Printed = new Dictionary<string, string[]>
        {
            { "a", new[] { "A", "✕ Cross", "B" } },
            { "b", new[] { "B", "○ Circle", "A" } },
            { "x", new[] { "X", "□ Square", "Y" } },
            { "y", new[] { "Y", "△ Triangle", "X" } },
            { "leftshoulder", new[] { "LB", "L1", "L" } },
            { "rightshoulder", new[] { "RB", "R1", "R" } },
            { "lefttrigger", new[] { "LT", "L2", "ZL" } },
            { "righttrigger", new[] { "RT", "R2", "ZR" } },
            { "back", new[] { "View", "Create", "−" } },
            { "start", new[] { "Menu", "Options", "+" } },
            { "guide", new[] { "Xbox", "PS", "HOME" } },
            { "leftstick", new[] { "LS", "L3", "L Stick" } },
            { "rightstick", new[] { "RS", "R3", "R Stick" } },
        };

        /// <summary>The name the given pad type prints on an input; unknown inputs are shown as they are.</summary>
        public static string PadLabel(string input, int style)
        {
            if (string.IsNullOrEmpty(input)) return Loc.T("(ninguno)", "(none)");
            string[] names;
            if (Printed.TryGetValue(input, out names)) return names[style < 0 || style >= names.Length ? 0 : style];
            switch (input)
            {
                case "dpup": return Loc.T("Cruceta ↑", "D-pad ↑");
                case "dpdown": return Loc.T("Cruceta ↓", "D-pad ↓");
                case "dpleft": return Loc.T("Cruceta ←", "D-pad ←");
                case "dpright": return Loc.T("Cruceta →", "D-pad →");
            }
            if (input.Length > 2 && (input[0] == '-' || input[0] == '+') && (input.EndsWith("x") || input.EndsWith("y")))
            {
                bool left = input.Substring(1).StartsWith("left");
                bool x = input.EndsWith("x");
                string arrow = input[0] == '-' ? (x ? "←" : "↑") : (x ? "→" : "↓");
                return (left ? Loc.T("Stick izq. ", "Left stick ") : Loc.T("Stick der. ", "Right stick ")) + arrow;
            }
            return input;
        }
    }
}
