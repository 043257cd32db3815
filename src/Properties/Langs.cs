using LanvoRo.Localization;

namespace LanvoRo.Properties
{
    /// <summary>
    /// Texts the Sheet Manager dialogs name in XAML with x:Static; the windows overwrite most of
    /// them at load through TranslationManager.
    /// </summary>
    public static class Langs
    {
        /// <summary>
        /// Each property is read again on every access, but x:Static reads it only once at XAML
        /// load, so a later language change does not reach these texts. Each key is the property's
        /// own name and the second argument is the fallback text; renaming a property does not
        /// rename its key.
        /// </summary>
        public static string AutoRename_Title => TranslationManager.Translate("AutoRename_Title", "Auto Rename Sheets Options");
        public static string AutoRename_RuleHeader => TranslationManager.Translate("AutoRename_RuleHeader", "Auto Rename Rules:");
        public static string AutoRename_RuleDetails => TranslationManager.Translate("AutoRename_RuleDetails", "Sheet names will be updated based on views, legends, or schedules placed on each sheet. Choose how multiple placed views are handled below.");
        public static string AutoRename_Option1 => TranslationManager.Translate("AutoRename_Option1", "Combine view names with separator");
        public static string AutoRename_Separator => TranslationManager.Translate("AutoRename_Separator", "Separator:");
        public static string AutoRename_Option2 => TranslationManager.Translate("AutoRename_Option2", "Only get 1 view name by priority");
        public static string AutoRename_PriorityInfo => TranslationManager.Translate("AutoRename_PriorityInfo", "(Priority: Plan views → Other views → Legends → Schedules)");
        public static string General_Cancel => TranslationManager.Translate("General_Cancel", "Cancel");
        public static string DynamicData_OK => TranslationManager.Translate("DynamicData_OK", "OK");
        public static string SheetManager_Title => TranslationManager.Translate("SheetManager_Title", "Sheet Manager");
        public static string SheetManager_SelectViewsTitle => TranslationManager.Translate("SheetManager_SelectViewsTitle", "Select Views");
    }
}
