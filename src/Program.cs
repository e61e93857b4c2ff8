/*
 * Starts the launcher: enables visual styles, runs MainForm on an STA thread, and shows any
 * exception escaping the form in a message box before exiting.
 */
using System;
using System.Windows.Forms;

namespace WarioLauncher
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Wario Land: Shake It!", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
