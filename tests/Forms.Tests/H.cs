// Harness: the test output folder (where WarioLauncher.exe sits) is made a port folder, so MainForm's own
// FindRoot(BaseDir) finds it; each test empties it and opens MainForm as Program does. Pages locked behind the
// main.dol check are built through MainForm's page builders (reflection) and shown in its content panel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WarioLauncher;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class H : IDisposable
{
    protected static readonly string Root = AppDomain.CurrentDomain.BaseDirectory, Play = Path.Combine(Root, "Play"),
        UD = Path.Combine(Play, "UserData"), Cfg = Path.Combine(UD, "Config.toml"), Ini = Path.Combine(UD, "launcher.ini");
    protected MainForm F;

    // Mono gives the exe, started itself, a BaseDirectory ending in '/' (MainForm.BaseDir keeps it); xunit's domain has none.
    static H()
    {
        ((AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(AppDomain.CurrentDomain)).ApplicationBase = Root.TrimEnd('/') + "/";
    }

    protected H()
    {
        foreach (string d in new[] { "Play", "tools", "game", "generated", "nb-win", "nb-linux", "build-logs" }) if (Directory.Exists(Path.Combine(Root, d))) Directory.Delete(Path.Combine(Root, d), true);
        Directory.CreateDirectory(Path.Combine(Root, "tools"));
        File.WriteAllText(Path.Combine(Root, "tools", "build-wario.ps1"), "# marks the test output as the port folder\n");
        File.WriteAllText(Path.Combine(Root, "version.json"), "{ \"version\": \"1.2.3\" }");
        Directory.CreateDirectory(UD);
    }

    public virtual void Dispose() { if (F != null) F.Dispose(); }

    protected static void Pump(int ms = 50)
    {
        DateTime end = DateTime.Now.AddMilliseconds(ms);
        do { Application.DoEvents(); Thread.Sleep(5); } while (DateTime.Now < end);
    }

    protected static void Until(Func<bool> done, int ms = 30000)
    {
        DateTime end = DateTime.Now.AddMilliseconds(ms);
        while (!done() && DateTime.Now < end) Pump(20);
    }

    protected MainForm Open() { F = new MainForm(); F.Show(); Pump(); return F; }

    protected static T Get<T>(object o, string field) { return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }

    protected object Call(string method, params object[] args)
    {
        return typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(F, args);
    }

    // Builds a page with its builder and puts it where ShowPage puts pages.
    protected Control Page(string builder)
    {
        if (F == null) Open();
        Panel content = Get<Panel>(F, "_content");
        foreach (Control c in content.Controls.Cast<Control>().ToArray()) c.Dispose();
        Control page = (Control)Call(builder);
        page.Dock = DockStyle.Fill;
        content.Controls.Add(page);
        Pump();
        return page;
    }

    protected static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }

    // The controls of type T on the row whose label is `label`, left to right.
    protected static List<T> Row<T>(Control page, string label) where T : Control
    {
        Label l = All(page).OfType<Label>().First(x => x.Text == label);
        return page.Controls.OfType<T>().Where(c => c.Top < l.Bottom && c.Bottom > l.Top).OrderBy(c => c.Left).ToList();
    }

    protected static Button Btn(Control page, string text) { return All(page).OfType<Button>().First(b => b.Text == text); }

    protected static void Pick(ComboBox c, string label) { c.SelectedItem = c.Items.Cast<Choice>().First(x => x.Label == label); Pump(); }

    // Runs act and answers each message box it shows with the next answer (OK when none left), waiting until each
    // answer was given; returns their texts.
    protected static List<string> Answer(Action act, params DialogResult[] answers)
    {
        List<string> said = new List<string>();
        Form last = null;
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 30 };
        t.Tick += (s, e) =>
        {
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible);
            if (box == null || box == last) return;
            last = box;
            said.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
            box.DialogResult = said.Count <= answers.Length ? answers[said.Count - 1] : DialogResult.OK;
        };
        t.Start();
        try { act(); Until(() => said.Count >= answers.Length); Pump(); } finally { t.Dispose(); }
        return said;
    }

    protected static string Read(string path) { return File.Exists(path) ? File.ReadAllText(path) : ""; }
}
