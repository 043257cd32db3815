using System;

namespace LanvoRo.SendError;

public static class ExceptionCollector
{
    /// <summary>
    /// Reports the exception of a feature through the error window, like ShowError.
    /// </summary>
    public static void ShowError(this Exception ex, string featureName)
    {
        var showError = new LanvoRoConnect.ShowError(ex);
        ErrorWindow.ErrorMessage = featureName + ": " + ex.Message;
        showError.Show();
    }
}
