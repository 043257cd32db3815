/*
 * Starts and stops a Revit add-in. OnStartup hooks a fallback assembly resolver, loads the UI
 * language, fires a background license check, builds the ribbon, and subscribes to failure
 * processing. OnShutdown removes the resolver and the failure handler. RibbonHelpers turns
 * configuration and translated strings into buttons through RibbonUtils, which reads the add-in
 * and image folders once from AppConfig.Instance. The language has to be loaded before the panels
 * are built, because every label and tooltip is translated when it is created. The failure handler
 * quietly rolls back one kind of part-deletion error and passes the affected element ids to a
 * replacement reporter.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.ExtensibleStorage;
using System.Text.Json;
using Autodesk.Revit.DB.Events;
using System.Linq;
using System.Threading.Tasks;
using LanvoRo.Localization;
using LanvoRo.LanvoRoMessageBox;
using LanvoRo.LemonSqueezy;

using Application = Autodesk.Revit.ApplicationServices.Application;

namespace LanvoRo.Ribbon;

/// <summary>
/// Revit calls OnStartup once when it loads the add-in and OnShutdown when it closes. The instance
/// keeps one failure replacement object for the whole session.
/// </summary>
public class RibbonApp : IExternalApplication
{
    /// <summary>
    /// This is created in OnStartup before the failure handler is subscribed. If its construction
    /// throws, the handler is never attached, so the handler never runs with this field null.
    /// </summary>
    private SyntheticFailureReplacement _failureReplacement;
    /// <summary>
    /// The steps run in a fixed order. The resolver is hooked first, so any dependency first needed
    /// by a later step can be found in the add-in folder. The language is loaded before any ribbon
    /// label is translated.
    /// </summary>
    public Result OnStartup(UIControlledApplication app)
    {
        // Register assembly resolution handler
        AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

        // Loads the translation set that every TranslationManager.Translate call in
        // CreateRibbonPanel reads, so it has to run before the ribbon is built.
        RibbonHelpers.OnStartupHelper(app);

        // Start the background license check
        Task.Run(async () =>
        {
            // The task is fired and not awaited. Startup continues at once, and an exception
            // inside the check stays on the unobserved task instead of stopping the add-in from
            // loading.
            await CheckLicenseBg.BackgroundLicenseCheckAsync();

        });

        RibbonHelpers.CreateRibbonPanel(app);

        // Add failure handling
        try
        {
            _failureReplacement = new SyntheticFailureReplacement();
            app.ControlledApplication.FailuresProcessing += ControlledApplicationOnFailuresProcessing;
        }
        catch (Exception e)
        {
            // A startup error here is shown to the user, but OnStartup still returns Succeeded.
            // The ribbon stays usable without the failure handling.
            MyMsgBox.Show(e.ToString(), "LanvoRo Notification!", MessageBoxButton.OK, MessageBoxImage.None);
        }
        
        return Result.Succeeded;
    }

    

    /// <summary>
    /// Handles the AssemblyResolve event of the AppDomain.
    /// </summary>
    private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
    {
        // The runtime calls this only after its normal probing fails. The simple name is taken
        // from the full display name and ".dll" is appended, so a request such as "Foo,
        // Culture=neutral" looks for Foo.dll next to this assembly's own file.
        try
        {
            // Extract the assembly name from the requested assembly
            var assemblyName = new AssemblyName(args.Name).Name + ".dll";

            // Path to the DLL in the same folder as the core DLL
            var coreDllPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            var addinFolder = Path.GetDirectoryName(coreDllPath);
            var assemblyPath = Path.Combine(addinFolder, assemblyName);

            // Check if the requested DLL exists in the add-in folder
            if (File.Exists(assemblyPath)) return Assembly.LoadFrom(assemblyPath);
        }
        catch (Exception)
        {
            // ignored
        }

        // Returning null, including when loading throws, tells the runtime that this handler
        // cannot supply the assembly, so the original load failure reaches the caller.
        return null;
    }

    /// <summary>
    /// Undoes both subscriptions made in OnStartup. Errors while removing the failure handler are
    /// ignored, so shutdown always reports Succeeded.
    /// </summary>
    public Result OnShutdown(UIControlledApplication app)
    {
        // Unsubscribe from the AssemblyResolve event
        AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;

        // Remove failure handling
        try
        {
            app.ControlledApplication.FailuresProcessing -= ControlledApplicationOnFailuresProcessing;
        }
        catch (Exception)
        {
            // ignored
        }

        return Result.Succeeded;
    }

    /// <summary>
    /// Runs on every failure-processing pass. It picks only error-severity messages whose
    /// definition id is DeletingDPartWillDeleteMorePartsError; all other failures are left to
    /// Revit's normal handling.
    /// </summary>
    private void ControlledApplicationOnFailuresProcessing(object sender, FailuresProcessingEventArgs e)
    {
        FailuresAccessor failuresAccessor = e.GetFailuresAccessor();
        var failureMessageAccessors = failuresAccessor.GetFailureMessages(FailureSeverity.Error)
            .Where(x => x.GetFailureDefinitionId() == BuiltInFailures.DPartFailures.DeletingDPartWillDeleteMorePartsError)
            .ToList();

        // When at least one matching error exists, the transaction is rolled back instead of being
        // resolved. Clear-after-rollback drops the pending failure messages, and the failing
        // element ids from all matches are flattened into one sequence for the replacement
        // reporter.
        if (failureMessageAccessors.Any())
        {
            var failureHandlingOptions = failuresAccessor.GetFailureHandlingOptions();
            failureHandlingOptions.SetClearAfterRollback(true);
            failuresAccessor.SetFailureHandlingOptions(failureHandlingOptions);
            // ProceedWithRollBack makes Revit undo the transaction that raised the error, so the
            // deletion does not happen.
            e.SetProcessingResult(FailureProcessingResult.ProceedWithRollBack);
            _failureReplacement.PostFailure(failureMessageAccessors
                .SelectMany(x => x.GetFailingElementIds()));
        }
    }
}


/// <summary>
/// Static helpers called from RibbonApp.OnStartup. OnStartupHelper chooses the language and
/// CreateRibbonPanel builds the tab.
/// </summary>
public static class RibbonHelpers
{
    /// <summary>
    /// Builds one tab named by AppConfig.Instance.RibbonName, with three feature panels and an
    /// About panel. The tab name also supplies the namespace prefix of the language command's class
    /// name.
    /// </summary>
    public static void CreateRibbonPanel(UIControlledApplication a)
    {
        var ru = new RibbonUtils();
        var t = AppConfig.Instance.RibbonName;
        var tabLabel = AppConfig.Instance.RibbonName;
        // CreateRibbonTab throws when a tab with that name already exists. Ignoring the error lets
        // the panels below be added to the existing tab.
        try
        {
            a.CreateRibbonTab(tabLabel);
        }
        catch
        {
            // ignored
        }
        
        // 1. Define translated panel names
        string panelBasicName = TranslationManager.Translate("Ribbon_PanelBasic", "Basic Features");
        string panelSchedulesName = TranslationManager.Translate("Ribbon_PanelExcelSchedules", "Excel ⇄ Schedules");
        string panelFamiliesName = TranslationManager.Translate("Ribbon_PanelExcelFamilies", "Excel ⇄ Families");

        var p1 = a.CreateRibbonPanel(t, panelBasicName);
        var p2 = a.CreateRibbonPanel(t, panelSchedulesName);
        var p3 = a.CreateRibbonPanel(t, panelFamiliesName);

        // Full path to the command assembly. CreatePushButtonData combines it with its own DLL
        // folder again, which leaves it unchanged when it is rooted, because Path.Combine then
        // returns the second argument as is.
        string dll = Path.Combine(AppConfig.Instance.DllFolder, AppConfig.Instance.AppName + ".dll");

        // Each push button ties an internal name, unique within the panel, to a command class in
        // that assembly. The class-name string must match the command's full type name, because
        // Revit loads the command by that name when the button is clicked.
        PushButtonData exportExcelData =
            ru.CreatePushButtonData("ExportExcel", TranslationManager.Translate("Ribbon_BtnExportExcel", "Export Excel"), dll,
                "LanvoRo.ExportExcel.ExportExcelRevitCmd", "MLApps32x32.png",
                TranslationManager.Translate("Ribbon_TooltipExportExcel", "Fast export Revit schedules to Excel (include Image if any)"),
                AppConfig.Instance.HelperPath);
        p1.AddItem(exportExcelData);

        PushButtonData importExcelData =
            ru.CreatePushButtonData("ImportExcelAsText", TranslationManager.Translate("Ribbon_BtnImportExcel", "Import Excel"), dll,
                "LanvoRo.ImportAsText.ImportExcelAsTextCmd", "ImportLegend32x32.png",
                TranslationManager.Translate("Ribbon_TooltipImportExcel", "Import Excel as Text data"),
                AppConfig.Instance.HelperPath);
        p1.AddItem(importExcelData);


        PushButtonData scheduleLinkBoxData =
            ru.CreatePushButtonData("DynamicDataTable", TranslationManager.Translate("Ribbon_BtnScheduleLinkBox", "Schedule Link\n(Box)"), dll,
                "LanvoRo.DynamicData.DynamicDataExcelCmd", "Table Dynamic Data.png",
                TranslationManager.Translate("Ribbon_TooltipScheduleLink", "Modify data easily in Excel"),
                AppConfig.Instance.HelperPath);
        p2.AddItem(scheduleLinkBoxData);
        // Reuses the Box button's tooltip key, so both Schedule Link buttons show the same tooltip
        // text.
        PushButtonData scheduleLinkSyncData =
            ru.CreatePushButtonData("DynamicDataSync", TranslationManager.Translate("Ribbon_BtnScheduleLinkSync", "Schedule Link\n(Sync)"), dll,
                "LanvoRo.DynamicData.ExportImportDataCmd", "Sync Dynamic Data.png",
                TranslationManager.Translate("Ribbon_TooltipScheduleLink", "Modify data easily in Excel"),
                AppConfig.Instance.HelperPath);
        p2.AddItem(scheduleLinkSyncData);

        PushButtonData exportParamsData =
            ru.CreatePushButtonData("ExportPr", TranslationManager.Translate("Ribbon_BtnExportParams", "Export\nParameters"), dll,
                "LanvoRo.ParameterFormula.ExportParameterFormulaCmd", "ExportPara.png",
                TranslationManager.Translate("Ribbon_TooltipExportParams", "Export Family parameter formula to Excel"),
                AppConfig.Instance.HelperPath);
        p3.AddItem(exportParamsData);

        PushButtonData importParamsData =
            ru.CreatePushButtonData("ImportPr", TranslationManager.Translate("Ribbon_BtnImportParams", "Import\nParameters"), dll,
                "LanvoRo.ParameterFormula.ImportParameterFormulaCmd", "ImportPara.png",
                TranslationManager.Translate("Ribbon_TooltipImportParams", "Import Family parameter formula from Excel"),
                AppConfig.Instance.HelperPath);
        p3.AddItem(importParamsData);


        // 3. "About" group
        string panelAboutName = TranslationManager.Translate("Panel_About", "About");
        // The About panel is looked up by its translated name before one is created. An existing
        // panel with that title on the tab is reused, not created a second time.
        var p4 = a.GetRibbonPanels(t).FirstOrDefault(p => p.Name == panelAboutName);
        if (p4 is null)
        {
            p4 = a.CreateRibbonPanel(t, panelAboutName);
        }

        // The language button and the license buttons sit in separate try blocks, so failing to
        // add one does not prevent the other.
        try
        {
             string buttonName = TranslationManager.Translate("Btn_Language", "Language");
             string tooltipText = TranslationManager.Translate("Tooltip_Language", "Change language of the plugin.");

             var muLang = ru.CreatePushButtonData("TranslationLanvoRo", buttonName,
                dll,
                $"{t}.Localization.SelectLanguageCmd",
                "Translation32x32.png",
                tooltipText);
            p4.AddItem(muLang);
        }
        catch (Exception)
        {
            // ignored
        }

        try
        {
                // Checks the locally stored license synchronously, separately from the background
                // task. A true result shows the access-pass management button. Otherwise an
                // Upgrade button and an About-window button are added instead.
                if (CheckLocalLicense.CheckLicenseAndLogin())
                {
                    string parsedUrl =
                        $"{t}.LemonSqueezy.LicManagerLsCmd";

                    // These labels are fixed text and do not go through TranslationManager, unlike
                    // most of the ribbon.
                    string buttonName = "LanvoRo Pass";
                    string tooltipText = "Manage your LANVORO access pass.";

                    var b = ru.CreatePushButtonData("LanvoroLicense", buttonName,
                        dll,
                        parsedUrl,
                        "LanvoRo_Logo_32.png",
                        tooltipText);
                    p4.AddItem(b);
                }
                else
                {
                    PushButtonData itemDataUpgrade =
                        ru.CreatePushButtonData("UpgradeLanvoRo", "Upgrade", dll,
                            "LanvoRo.LemonSqueezy.AllAccessPassCmd", "LanvoRo_Logo_32.png", "Upgrade to pro version");
                    p4.AddItem(itemDataUpgrade);

                    PushButtonData i =
                        ru.CreatePushButtonData("InformationLanvoRo5", "LanvoRo", dll,
                            $"LanvoRo.About.AboutWindowCmd", "AboutMe32x32.png", TranslationManager.Translate("Panel_About", "About"));
                    p4.AddItem(i);
                }
            }

            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// A language saved earlier always wins. Only when none is stored (null or empty) is the
        /// Revit session's UI language mapped to a culture code. For example, with no saved value,
        /// Revit in French loads "fr-FR", while Revit in German falls to the default branch and
        /// loads "en-US".
        /// </summary>
        public static void OnStartupHelper(UIControlledApplication app) 
        {
            // Load language from saved config on startup
            string savedLang = LanguageConfigHelper.LoadLanguage();
            if (!string.IsNullOrEmpty(savedLang))
            {
                TranslationManager.LoadLanguage(savedLang);
            }
            else
            {
                // Reads the Revit (UI) language of the current session
                LanguageType revitLang = app.ControlledApplication.Language;

                // Default
                string lanvoroLang = "en-US";

                // Convert Revit code => LanvoRo language code
                switch (revitLang)
                {
                    // "en-US" is also the initial value, so this case and the default branch give
                    // the same result.
                    case LanguageType.English_USA: { lanvoroLang = "en-US"; break; }
                    case LanguageType.French:
                    {
                        lanvoroLang = "fr-FR";

                        break;

                    }
                    case LanguageType.Spanish:
                    {
                        lanvoroLang = "es-ES";

                        break;
                    }
                    case LanguageType.Chinese_Simplified:{ lanvoroLang = "zh-CN"; break; }
                    case LanguageType.Chinese_Traditional:{ lanvoroLang = "zh-TW"; break; }
                    case LanguageType.Brazilian_Portuguese: { lanvoroLang = "pt-BR"; break; }
                    default:
                    {
                        // If Revit is some unsupported language => fallback
                        lanvoroLang = "en-US";

                        break;
                    }
                }

                // 3) Load the appropriate language
                TranslationManager.LoadLanguage(lanvoroLang);
            }
        }
        
        public static void OnShutdownHelper(UIControlledApplication app) { }
    }

    /// <summary>
    /// Factory for ribbon item data. The folder paths are read from AppConfig.Instance once in the
    /// constructor, so later configuration changes do not affect an existing instance.
    /// </summary>
    public class RibbonUtils
    {
        private readonly string _dllFolder;
        private readonly string _imageFolder;

        public RibbonUtils()
        {
            _imageFolder = AppConfig.Instance.ImageFolder;
            _dllFolder = AppConfig.Instance.DllFolder;
        }

        /// <summary>
        /// The assembly path is DllFolder combined with dllName. The same image file feeds both the
        /// large and the small icon, as two separate BitmapImage objects, and a missing or empty
        /// image leaves the icon null instead of failing. The long description and tooltip image
        /// are set only when they are given.
        /// </summary>
        public PushButtonData CreatePushButtonData(string name, string displayName, string dllName, string fullClassName, string imageName,
            string tooltip, string helperPath = null,
            string longDescription = null,
            string tooltipImageName = null,
            string linkYoutube = null)
        {
            var pushButton = new PushButtonData(name, displayName, Path.Combine(_dllFolder, dllName), fullClassName)
            {
                ToolTip = tooltip,
                LargeImage = CreateBitmapImage(imageName),
                Image = CreateBitmapImage(imageName),
            };

            if (!string.IsNullOrEmpty(longDescription))
            {
                pushButton.LongDescription = longDescription;
            }

            if (!string.IsNullOrEmpty(tooltipImageName))
            {
                pushButton.ToolTipImage = CreateBitmapImage(tooltipImageName);
            }

            SetContextualHelp(pushButton, helperPath, linkYoutube);

            return pushButton;
        }

        /// <summary>
        /// Unlike push buttons, pulldowns get icons only when an image name is given, and they
        /// carry no command class.
        /// </summary>
        public PulldownButtonData CreatePulldownButtonData(string name, string displayName, string tooltip, string imageName,
            string helperPath = null,
            string linkYoutube = null,
            string tooltipImageName = null)
        {
            var pdButton = new PulldownButtonData(name, displayName)
            {
                ToolTip = tooltip
            };

            if (!string.IsNullOrEmpty(imageName))
            {
                pdButton.Image = CreateBitmapImage(imageName);
                pdButton.LargeImage = CreateBitmapImage(imageName);
            }

            if (!string.IsNullOrEmpty(tooltipImageName))
            {
                pdButton.ToolTipImage = CreateBitmapImage(tooltipImageName);
            }

            SetContextualHelp(pdButton, helperPath, linkYoutube);

            return pdButton;
        }

        public PulldownButton CreatePulldownButton(RibbonPanel ribbonPanel, string name, string displayName, string tooltip, string imageName,
            string tooltipImageName = null,
            string helperPath = null,
            string linkYoutube = null)
        {
            // The argument order differs from this method's own parameters: tooltipImageName goes
            // last to match CreatePulldownButtonData.
            var pulldownButtonData = CreatePulldownButtonData(name, displayName, tooltip, imageName, helperPath, linkYoutube, tooltipImageName);

            // The "as" cast yields null, instead of throwing, if AddItem returns some other item
            // type.
            return ribbonPanel.AddItem(pulldownButtonData) as PulldownButton;
        }

        public SplitButton CreateSplitButton(RibbonPanel ribbonPanel, string name, string displayName, string tooltip,
            string helperPath = null,
            string linkYoutube = null)
        {
            var splitItemData = new SplitButtonData(name, displayName)
            {
                ToolTip = tooltip
            };

            SetContextualHelp(splitItemData, helperPath, linkYoutube);

            return ribbonPanel.AddItem(splitItemData) as SplitButton;
        }

        /// <summary>
        /// A URL takes priority over the help file: when both are given, only the URL is used, and
        /// when neither is given, no contextual help is set.
        /// </summary>
        private void SetContextualHelp(RibbonItemData itemData, string helperPath, string linkYoutube)
        {
            if (!string.IsNullOrEmpty(linkYoutube))
            {
                itemData.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, linkYoutube));
            }
            else if (!string.IsNullOrEmpty(helperPath))
            {
                // The helper path is treated as a compiled help (CHM) file.
                itemData.SetContextualHelp(new ContextualHelp(ContextualHelpType.ChmFile, helperPath));
            }
        }

        /// <summary>
        /// Returns null for an empty name, for a file not present in the image folder, or for any
        /// exception while the image is created. A bad icon therefore never stops a button from
        /// being built.
        /// </summary>
        private BitmapImage CreateBitmapImage(string imageName)
        {
            if (string.IsNullOrEmpty(imageName))
                return null;

            try
            {
                string imagePath = Path.Combine(_imageFolder, imageName);
                if (!File.Exists(imagePath)) return null;

                // An absolute URI is required, so the image folder must be a rooted path.
                // Otherwise the Uri constructor throws and the catch returns null.
                Uri imageUri = new Uri(imagePath, UriKind.Absolute);
                return new BitmapImage(imageUri);
            }
            catch
            {
                return null;
            }
        }
    }
