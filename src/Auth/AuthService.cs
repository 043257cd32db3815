using Autodesk.Revit.UI;

namespace LanvoRo.Auth;

/// <summary>
/// Stand-in for the maker's sign-in service, which can't be had here: it signs in nowhere and
/// only reads the user, version and document from Revit.
/// </summary>
public class AuthService
{
    public static string UserName;
    public static string LoginUserId;
    public static string RvtVersion;
    public static string DocPath;

    public AuthService(UIApplication uiapp)
    {
        UserName = uiapp.Application.Username;
        LoginUserId = string.Empty;
        RvtVersion = uiapp.Application.VersionNumber;
        DocPath = uiapp.ActiveUIDocument?.Document?.PathName ?? string.Empty;
    }
}
