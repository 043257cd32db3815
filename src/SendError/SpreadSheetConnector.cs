namespace LanvoRo.SendError;

/// <summary>
/// Stand-in for the maker's usage sheet service, which can't be had here: it sends nothing.
/// </summary>
public class SpreadSheetConnector
{
    public SpreadSheetConnector(string appName, string dllFolder)
    {
    }

    public void SendDataSheet(string userName, string loginUserId, string rvtVersion, string appNameAndVersion,
        string features, string reportError, string docPath, int count)
    {
    }
}
