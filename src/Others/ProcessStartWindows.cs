using System;
using System.IO;

namespace LanvoRo.Others;

public static class ProcessStartWindows
{
    /// <summary>
    /// Full path of explorer.exe, for Process.Start(exe, path) to show an exported file or folder.
    /// </summary>
    public static string GetExplorerExe()
    {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return string.IsNullOrEmpty(windows) ? "explorer.exe" : Path.Combine(windows, "explorer.exe");
    }
}
