/*
 * Counts uses of the plugin's commands in a JSON usage file and, from those counts, decides when
 * to ask for a rating, send analytics, check for updates and suggest an upgrade. The counter, the
 * "do not show again" flag and the last error text are static, so every instance shares them
 * within a Revit session, while the file carries them across sessions. Each construction reloads
 * the file, increments and saves the count, and may show the modal rating box on the calling
 * thread. It then hands a snapshot of the values to a background task that does the network work.
 */
using Autodesk.Revit.UI;
using LanvoRo.Auth;
using LanvoRo.LemonSqueezy;
using LanvoRo.SendError;
using LanvoRo.Update;
using LanvoRo.WPF;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace LanvoRo.LanvoRoConnect;
// ReSharper disable once InconsistentNaming
public class PluginActivityService : AppConfig
{
    /// <summary>
    /// One static client serves every availability check, and its 10-second timeout caps how long a
    /// slow or unreachable version site can hold up the background task.
    /// </summary>
    private static readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    /// <summary>
    /// ShowError overwrites this with the full exception text, and every later payload copies it.
    /// Nothing here resets it, so the text stays until the next error replaces it.
    /// </summary>
    public static string ReportError = "No Error ♥";
    /// <summary>
    /// Both statics mirror the usage file: LoadUsageData overwrites them on every construction when
    /// the file exists and can be read.
    /// </summary>
    private static bool _doNotShowAgain = false;
    private static int _countLanvoRo;

    private readonly AuthService _authService;
    private readonly UIApplication _uiapp;

    /// <summary>
    /// The order is load, increment, save, then rating box, so the new count is on disk before any
    /// dialog opens. Any failure is only written to debug output, so the command that created this
    /// service is never interrupted.
    /// </summary>
    public PluginActivityService(UIApplication uiapp, string commandName)
    {
        try
        {
            _uiapp = uiapp;
            _authService = new AuthService(uiapp);

            LoadUsageData();
            _countLanvoRo++;
            SaveUsageData();
            TryShowRatingBox();
            // The values are read into a plain object now, so the background task does not read
            // the statics or the auth properties after they may have changed.
            var analyticsPayload = new AnalyticsPayload
            {
                UserName = AuthService.UserName,
                LoginUserId = AuthService.LoginUserId,
                RvtVersion = AuthService.RvtVersion,
                DocPath = AuthService.DocPath,
                CommandName = commandName,
                AppVersion = AssemVersion,
                AppName = Instance.AppName,
                ReportError = ReportError,
                CountLanvoRo = _countLanvoRo,
            };

            // Fire-and-forget: the constructor returns without waiting, and
            // ProcessBackgroundTasksAsync catches its own exceptions so none go unobserved.
            _ = Task.Run(() => ProcessBackgroundTasksAsync(analyticsPayload));
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[LanvoRo Service Error]: " + ex.Message);
        }
    }

    private async Task ProcessBackgroundTasksAsync(AnalyticsPayload data)
    {
        try
        {
            int dataCountLanvoRo = data.CountLanvoRo;

            // Nothing is sent for the first nine uses: a count of 9 returns at once, while 10
            // sends analytics and then runs the version check.
            if (dataCountLanvoRo >= 10)
            {
                await SendAnalyticsDataAsync(data);

                await CheckNewVersionAsync(dataCountLanvoRo);
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[LanvoRo Background Error]: {ex}");
        }
    }

    private void TryShowRatingBox()
    {
        // The box shows only from the CountRating-th use on, and then only on multiples of
        // TanSuatRating. With hypothetical values 20 and 10 it would appear at uses 20, 30, 40 and
        // so on until the flag is set.
        if (_doNotShowAgain || _countLanvoRo < CountRating || _countLanvoRo % TanSuatRating != 0)
        {
            return;
        }

        var ratingBox = new RatingBox(Instance.ImageFolder, Instance.AppWeb);
        ratingBox.ShowDialog();

        // Closing the box without voting or choosing "never" leaves the flag unset, so the box
        // comes back at the next qualifying count.
        if (ratingBox.Vote || ratingBox.Never)
        {
            _doNotShowAgain = true;
            SaveUsageData();
        }
    }

    private async Task SendAnalyticsDataAsync(AnalyticsPayload data)
    {
        // Joins app and command, for example "App/ Command", and the version is appended below
        // after a dash.
        var appNameCombined = data.AppName + "/ " + data.CommandName;

        var spreadSheetConnector = new SpreadSheetConnector(AppName, DllFolder);
        spreadSheetConnector.SendDataSheet(data.UserName,
                                           data.LoginUserId,
                                           data.RvtVersion,
                                           appNameCombined + "-" + data.AppVersion,
                                           data.Features,
                                           data.ReportError,
                                           data.DocPath,
                                           data.CountLanvoRo);

        // SendDataSheet is called synchronously, so this method has already finished its work when
        // it reaches this await.
        await Task.CompletedTask;
    }

    private async Task CheckNewVersionAsync(int currentCount)
    {
        // An unreachable version site skips the update check, the license check and the upgrade
        // prompt alike.
        bool isWebAvailable = await IsWebsiteAvailableAsync(Instance.VersionWeb);
        if (!isWebAvailable) return;

        new CheckUpdate().CheckUpdateMt(Instance.AppId, Instance.VersionWeb, AssemVersion, Instance.AppWeb);

        // Same pattern as the rating box, but the count must be strictly greater than CountWeb, so
        // a count equal to CountWeb never qualifies.
        if (currentCount > CountWeb && currentCount % TanSuatWeb == 0)
        {
            // A valid license or login ends here, so licensed users see neither the upgrade
            // command nor the ad.
            if (CheckLocalLicense.CheckLicenseAndLogin())
            {
                return;
            }

            PostUpgradeCommand();
            _ = new Adsense("Adsense", Instance.VersionWeb);
        }
    }

    private void PostUpgradeCommand()
    {
        // The id is built from the ribbon name and the translated About panel caption, so it only
        // resolves while these match the ids of the ribbon buttons. Any exception while resolving
        // or posting it lands in the catch, which logs it and shows its text.
        try
        {
            // 1. Tạo CommandId thủ công
            var upgradeCommandName = $"CustomCtrl_%CustomCtrl_%{Instance.RibbonName}%{Localization.TranslationManager.Translate("Panel_About", "About")}%UpgradeLanvoRo"; // <--- ID Tĩnh

            // 3. Chuyển đổi tên thành ID để Revit hiểu
            RevitCommandId commandId = RevitCommandId.LookupCommandId(upgradeCommandName);

            // 4. Yêu cầu Revit thực thi lệnh này (Bên ngoài Idling/Regeneration của lệnh cũ)
            _uiapp.PostCommand(commandId);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, Instance.Paths.LogPath);
            LanvoRoMessageBox.MyMsgBox.Show(ex.ToString(), "LanvoRo Notification!");
        }
    }

    private static async Task<bool> IsWebsiteAvailableAsync(string url)
    {
        try
        {
            using HttpResponseMessage response = await _httpClient.GetAsync(url);
            // A non-success status such as 404 gives false without throwing, and thrown errors are
            // handled by the catch below.
            return response.IsSuccessStatusCode;
        }
        catch
        {
            // Any exception (Timeout, DNS, 404, etc.) = Considered unavailable
            return false;
        }
    }

    /// <summary>
    /// Writes the current static values as indented JSON, creating the folder first if needed.
    /// Write errors are swallowed to debug output, so the count may then only live in memory.
    /// </summary>
    private static void SaveUsageData()
    {
        try
        {
            var data = new UsageData
            {
                DoNotShowAgain = _doNotShowAgain,
                CountLanvoRo = _countLanvoRo
            };
            string jsonString = JsonConvert.SerializeObject(data, Formatting.Indented);

            string directoryPath = Path.GetDirectoryName(Instance.Paths.RateUsFilePath);
            if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            File.WriteAllText(Instance.Paths.RateUsFilePath, jsonString);
        }
        catch (Exception e)
        {
            Debug.WriteLine(e.Message);
        }
    }

    /// <summary>
    /// A missing file keeps the values already in memory. A file that cannot be read or parsed
    /// resets both values to defaults, so counting restarts from zero.
    /// </summary>
    private static void LoadUsageData()
    {
        try
        {
            if (!File.Exists(Instance.Paths.RateUsFilePath)) return;
            string jsonString = File.ReadAllText(Instance.Paths.RateUsFilePath);
            var data = JsonConvert.DeserializeObject<UsageData>(jsonString);
            if (data != null)
            {
                _doNotShowAgain = data.DoNotShowAgain;
                _countLanvoRo = data.CountLanvoRo;
            }
        }
        catch
        {
            _doNotShowAgain = false;
            _countLanvoRo = 0;
        }
    }

    // Data passed to the background thread, avoiding direct dependencies on Revit APIs.
    private class AnalyticsPayload
    {
        public string UserName { get; set; }
        public string LoginUserId { get; set; }
        public string RvtVersion { get; set; }
        public string DocPath { get; set; }
        public string CommandName { get; set; }
        public string AppVersion { get; set; }
        public string AppName { get; set; }
        public string Features { get; set; }
        public string ReportError { get; set; }
        public int CountLanvoRo { get; set; }
    }

    /// <summary>
    /// Shape of the JSON usage file read and written by LoadUsageData and SaveUsageData.
    /// </summary>
    private class UsageData
    {
        public bool DoNotShowAgain { get; set; }
        public int CountLanvoRo { get; set; }
    }
}
