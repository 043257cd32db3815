// Stand-in for Ookii.Dialogs.Wpf's VistaFolderBrowserDialog (the package is not served here):
// hands on to WPF's own folder dialog.
namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string SelectedPath { get; set; }

        public bool? ShowDialog()
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = SelectedPath };
            var result = dialog.ShowDialog();
            if (result == true) SelectedPath = dialog.FolderName;
            return result;
        }
    }
}
