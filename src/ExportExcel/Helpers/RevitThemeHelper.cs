using System;
using System.Linq;

namespace LanvoRo.ExportExcel.Helpers;
/// <summary>
/// Theme detection goes through reflection, so this compiles and runs even where the UI theme type
/// is absent.
/// </summary>
public static class RevitThemeHelper
{
    /// <summary>
    /// Kiểm tra xem Revit có đang sử dụng Dark Theme không.
    /// Sử dụng Reflection để tránh phụ thuộc cứng vào RevitAPIUI.dll.
    /// </summary>
    /// <returns>True nếu là Dark Theme, False nếu là Light Theme</returns>
    public static bool IsDarkTheme()
    {
        // Any reflection or property-read failure falls through to false, so callers always get
        // Light as the fallback.
        try
        {
            // 1. Tìm Assembly RevitAPIUI trong bộ nhớ
            var uiAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "RevitAPIUI");

            // The assembly is only found if already loaded into the domain; this never loads it.
            if (uiAssembly == null) return false;

            // 2. Tìm class UIThemeManager
            var themeManagerType = uiAssembly.GetType("Autodesk.Revit.UI.UIThemeManager");

            if (themeManagerType == null) return false;

            // 3. Lấy property CurrentTheme (Static)
            var currentThemeProp = themeManagerType.GetProperty("CurrentTheme");

            if (currentThemeProp == null) return false;

            // 4. Lấy giá trị và so sánh
            object themeObj = currentThemeProp.GetValue(null); // Static call -> pass null

            // Comparison is on the enum's name, so a renamed or added theme value reads as Light.
            if (themeObj != null)
            {
                // Enum.ToString() -> "Dark" hoặc "Light"
                return themeObj.ToString() == "Dark";
            }
        }
        catch
        {
            // Nếu có lỗi hoặc phiên bản Revit quá cũ không có tính năng này
            // Mặc định cho là Light
        }

        return false;
    }
}
