using System;
using System.Diagnostics;
using System.IO;

namespace LanvoRo.SendError;

/// <summary>
/// Appends errors to ErrorLog.txt in the log folder.
/// </summary>
public static class Logger
{
    public static void LogError(Exception ex, string logFolder)
    {
        Append(ex?.ToString(), logFolder);
    }

    /// <summary>
    /// A failed write is only traced, so logging never raises a second error.
    /// </summary>
    internal static void Append(string text, string logFolder)
    {
        try
        {
            Directory.CreateDirectory(logFolder);
            File.AppendAllText(Path.Combine(logFolder, "ErrorLog.txt"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}{Environment.NewLine}");
        }
        catch (Exception e)
        {
            Debug.WriteLine("[LanvoRo Logger]: " + e.Message);
        }
    }
}
