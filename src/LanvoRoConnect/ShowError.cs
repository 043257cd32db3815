/*
 * Records an exception so the error window and later analytics payloads can show it. Construct
 * this object first, then call Show.
 */
using LanvoRo.SendError;
using LanvoRo.ThisApp;
using System;

namespace LanvoRo.LanvoRoConnect;
// ReSharper disable once InconsistentNaming
public class ShowError
{
    /// <summary>
    /// Sets static fields only, so any window opened later also sees this exception.
    /// </summary>
    public ShowError(Exception ex)
    {
        PluginActivityService.ReportError = ex.ToString();
        ErrorWindow.ErrorMessage = ex.Message;
        ErrorWindow.ErrorMessageDetail = PluginActivityService.ReportError;
    }

    public void Show()
    {
        new ErrorWindow(AppConfig.Instance.AppName, AppConfig.AssemVersion, AppConfig.Instance.DllFolder, AppConfig.Instance.Paths.LogPath).Show();
    }
}
