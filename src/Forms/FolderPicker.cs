// The folder chooser of the launcher (import destination, extracted game, a folder row's Browse): the folder browser.
using System;
using System.Windows.Forms;

namespace WarioLauncher
{
    public sealed class FolderPicker : IDisposable
    {
        private readonly FolderBrowserDialog _dlg = new FolderBrowserDialog();

        public string Description { get { return _dlg.Description; } set { _dlg.Description = value; } }
        public bool ShowNewFolderButton { get { return _dlg.ShowNewFolderButton; } set { _dlg.ShowNewFolderButton = value; } }
        public string SelectedPath { get { return _dlg.SelectedPath; } set { _dlg.SelectedPath = value; } }

        public DialogResult ShowDialog(IWin32Window owner) { return _dlg.ShowDialog(owner); }

        public void Dispose() { _dlg.Dispose(); }
    }
}
