// Disc image import of the Windows Forms launcher: the steps of the Avalonia launcher's ImportDiscInteractive from
// nodtool on (fetch nodtool if asked, read the disc ID, extract into DATA, check main.dol), told with message boxes,
// through the same nodtool code (src/Core/DiscTool.cs). Also the check of the game's main.dol.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using WarioLauncher.Core;

namespace WarioLauncher
{
    public static class DiscImport
    {
        /// <summary>RWLE01 <c>sys/main.dol</c> as hex SHA256 (Port.MainDolSha256).</summary>
        private const string MainDolSha256 = "053BE60DDE84C8042F45ED2F4BA80C17EFB2D20FEDF95A414C2C7E37D336912A";

        public static bool GameFolderMatches(string dir)
        {
            // The match is decided by the SHA256 of sys/main.dol alone; a missing file gives false
            // without opening anything.
            string dol = Path.Combine(dir, "sys", "main.dol");
            if (!File.Exists(dol)) return false;
            try
            {
                using (FileStream f = File.OpenRead(dol)) using (SHA256 sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "") == MainDolSha256;
            }
            catch { return false; }
        }

        /// <summary>Extracts the image into <c>target/DATA</c> and returns that folder, or null after saying why not.</summary>
        public static string Run(IWin32Window owner, string playDir, string image, string target)
        {
            // Message boxes borrow the owner window's caption; an owner that is not a Form gives
            // them an empty title.
            string title = owner is Form ? ((Form)owner).Text : "";
            Action<string> tell = text => MessageBox.Show(owner, text, title);
            if (!File.Exists(DiscTool.NodPath(playDir)))
            {
                // Declining the download returns null silently, since the user chose not to go on.
                if (MessageBox.Show(owner, Loc.T("Para leer el disco hace falta nodtool (v2.0.0-alpha.10, unos 3 MB, de github.com/encounter/nod, licencia MIT). ¿Descargarlo ahora?",
                                                 "Reading the disc needs nodtool (v2.0.0-alpha.10, about 3 MB, from github.com/encounter/nod, MIT license). Download it now?"),
                                    title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return null;
                string downloadErr = Wait(owner, Loc.T("Descargando nodtool…", "Downloading nodtool…"), () => DiscTool.DownloadNod(playDir));
                if (downloadErr != null) { tell(Loc.T("No se pudo descargar nodtool: ", "Could not download nodtool: ") + downloadErr); return null; }
            }

            string gameId = null;
            // gameId is set inside the task; reading it afterwards is fine because Wait returns
            // only after the task has finished.
            string readErr = Wait(owner, Loc.T("Leyendo el disco…", "Reading the disc…"), async () => gameId = await DiscTool.ReadGameId(playDir, image));
            if (readErr != null) { tell(Loc.T("nodtool no pudo leer el disco:\n", "nodtool could not read the disc:\n") + readErr); return null; }
            // nodtool ran without error but printed no "Game ID:" line.
            if (gameId == null) { tell(Loc.T("No se reconoce el disco.", "The disc was not recognized.")); return null; }
            // Any other ID is refused and named in the message, e.g. a disc from another region
            // shows its own six-character ID.
            if (gameId != "RWLE01")
            {
                tell(Loc.T("Este disco es " + gameId + ". El port es para Wario Land: Shake It! de EE. UU. (RWLE01).",
                           "This disc is " + gameId + ". The port is for US Wario Land: Shake It! (RWLE01)."));
                return null;
            }

            string data = Path.Combine(target, "DATA");
            // An existing non-empty DATA is reused only when its main.dol is the right one.
            if (Directory.Exists(data) && Directory.GetFileSystemEntries(data).Length != 0)
            {
                if (!GameFolderMatches(data))
                {
                    tell(Loc.T("La carpeta " + data + " ya tiene otros archivos. Elige otra carpeta de destino.",
                               "The folder " + data + " already has other files. Pick another destination."));
                    return null;
                }
                tell(Loc.T("El juego ya estaba extraído en " + data + ". Se usará esa carpeta.",
                           "The game was already extracted to " + data + ". That folder will be used."));
                // Returns without running nodtool, so a second import of the same game is instant.
                return data;
            }
            // Here DATA is missing or empty, so nodtool writes into a fresh folder.
            string extractErr = Wait(owner, Loc.T("Extrayendo el juego (unos 4 GB, puede tardar unos minutos)…", "Extracting the game (about 4 GB, may take a few minutes)…"),
                                     () => DiscTool.Extract(playDir, image, data));
            if (extractErr != null) { tell(Loc.T("Falló la extracción:\n", "Extraction failed:\n") + extractErr); return null; }
            // Passing the ID check is not enough: a disc with the right ID but another revision or
            // altered files is caught by the main.dol hash.
            if (!GameFolderMatches(data))
            {
                tell(Loc.T("El disco se extrajo, pero su main.dol no coincide con la versión que usa el port (RWLE01, revisión 0 sin modificar).",
                           "The disc was extracted, but its main.dol does not match the version the port uses (unmodified RWLE01, revision 0)."));
                return null;
            }
            return data;
        }

        // Runs the work off the UI thread while a small window without buttons shows the text; null, or the error.
        private static string Wait(IWin32Window owner, string text, Func<Task> work)
        {
            string err = null;
            using (Form f = new Form { Text = owner is Form ? ((Form)owner).Text : "", FormBorderStyle = FormBorderStyle.FixedDialog, ControlBox = false, ShowInTaskbar = false,
                                       StartPosition = FormStartPosition.CenterParent, ClientSize = new System.Drawing.Size(Dpi.S(440), Dpi.S(90)), BackColor = Theme.Back, ForeColor = Theme.Text })
            {
                f.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Font = Theme.UI(10F) });
                // Work starts only from Shown, so the closing call cannot come before the dialog
                // is on screen; ContinueWith runs on a pool thread, hence Close goes through
                // BeginInvoke on the form's thread.
                f.Shown += (s, e) => Task.Run(work).ContinueWith(t =>
                {
                    // GetBaseException unwraps the AggregateException, so the caller gets the
                    // innermost message, such as the one DiscTool.Run throws from nodtool's error
                    // output.
                    if (t.IsFaulted) err = t.Exception.GetBaseException().Message;
                    f.BeginInvoke((Action)f.Close);
                });
                // ShowDialog runs a modal loop that keeps the window responsive and blocks this
                // method until the continuation closes the form.
                f.ShowDialog(owner);
            }
            return err;
        }
    }
}
