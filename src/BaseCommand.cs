/*
 * Runs Revit external commands through a shared wrapper. It stores the UI application, the active
 * UI document and the document, and may run an update check. It then calls the subclass's
 * ExecuteCommand and turns exceptions into Revit results. Succeeded or cancelled runs are counted
 * per command in LanvoRoTelemetry's in-memory dictionary. InitializeCache restores those counts
 * from a JSON file. SendTelemetryOnShutdown posts them as one payload, deleting the file on
 * success or rewriting it so unsent counts carry over, while SendLog posts a single entry without
 * touching the counts.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using LanvoRo.Update;

namespace LanvoRo
{
    /// <summary>
    /// Subclasses implement ExecuteCommand. Execute is the IExternalCommand entry point and fills
    /// the protected properties before ExecuteCommand runs.
    /// </summary>
    public abstract class BaseCommand : IExternalCommand
    {
        protected abstract Result ExecuteCommand(ExternalCommandData commandData, ref string message, ElementSet elements);

        /// <summary>
        /// Set at the start of each Execute with null-conditional access, so uidoc and doc are null
        /// when no document is open and subclasses must check them.
        /// </summary>
        protected UIApplication uiapp { get; private set; }
        protected UIDocument uidoc { get; private set; }
        protected Document doc { get; private set; }
        /// <summary>
        /// Evaluated on each access, so it returns whichever view is active at that moment.
        /// </summary>
        protected View activeView => doc?.ActiveView;

        // Các property bắt buộc cho tương thích ngược
        protected UIApplication UiApp => uiapp;
        protected UIDocument UiDoc => uidoc;
        protected Document Doc => doc;
        protected View ActiveView => activeView;

        /// <summary>
        /// A subclass can override this to false to skip UpdateChecker.Run for that command.
        /// </summary>
        protected virtual bool CheckUpdate => true;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            uiapp = commandData.Application;
            uidoc = uiapp?.ActiveUIDocument;
            doc = uidoc?.Document;

            if (CheckUpdate)
            {
                UpdateChecker.Run(AppConfig.Instance.AppName, AppConfig.AssemVersion);
            }

            // Every branch assigns this, so the finally block can decide whether the run is
            // recorded.
            Result result = Result.Failed;
            try
            {
                result = ExecuteCommand(commandData, ref message, elements);
                return result;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // User cancellation arrives as this Revit exception and is reported as Cancelled,
                // which still counts toward telemetry.
                result = Result.Cancelled;
                return result;
            }
            catch (Exception ex)
            {
                // The exception text goes back to Revit through the ref parameter alongside the
                // Failed result.
                message = ex.Message;
                result = Result.Failed;
                return result;
            }
            finally
            {
                // Only Succeeded and Cancelled runs are counted, and Failed runs are not recorded.
                if (result == Result.Succeeded || result == Result.Cancelled)
                {
                    // Telemetry errors are swallowed here, so they cannot change the result
                    // already returned.
                    try
                    {
                        // The runtime type name is used, so each subclass is counted under its own
                        // class name, such as SheetManagerCmd.
                        string commandName = GetType().Name;
                        string revitVersion = uiapp?.Application?.VersionNumber ?? "Unknown";
                        string username = uiapp?.Application?.Username ?? "Unknown";
                        LanvoRoTelemetry.RecordCommand(commandName, revitVersion, username);
                    }
                    catch { }
                }
            }
        }
    }

    public static class LanvoRoTelemetry
    {
        private const string ApiUrl = "https://telemetry.example/wp-json/revit-plugin/v1/log";
        private const string SecretToken = "YOUR_SECRET_TOKEN";
        
        // HttpClient dùng chung
        private static readonly HttpClient _client = new HttpClient();

        /// <summary>
        /// These defaults apply until Configure supplies non-empty values. The plugin name also
        /// selects the telemetry file's folder, so it should be set before InitializeCache.
        /// </summary>
        private static string _pluginName = "ExportImportExcel";
        private static string _group = "excel";
        
        private static string _savedRevitVersion = "Unknown";
        private static string _savedUsername = "Unknown";

        /// <summary>
        /// Maps each command class name to its run count since the last successful send, including
        /// counts restored from disk.
        /// </summary>
        private static readonly Dictionary<string, int> _commandCache = new Dictionary<string, int>();
        private static readonly object _lock = new object();

        public static void Configure(string pluginName, string group)
        {
            lock (_lock)
            {
                // Null or empty arguments keep the current value. The group is stored lower-cased,
                // so "Excel" becomes "excel".
                if (!string.IsNullOrEmpty(pluginName)) _pluginName = pluginName;
                if (!string.IsNullOrEmpty(group)) _group = group.ToLower();
            }
        }

        public static void SetRevitUserInfo(string username, string revitVersion)
        {
            lock (_lock)
            {
                if (!string.IsNullOrEmpty(username)) _savedUsername = username;
                if (!string.IsNullOrEmpty(revitVersion)) _savedRevitVersion = revitVersion;
            }
        }

        private static string GetTelemetryFilePath()
        {
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Resolves to LocalApplicationData\LanvoRo\<plugin name>\telemetry.json, so plugins
            // configured with different names keep separate files.
            return Path.Combine(localApp, "LanvoRo", _pluginName, "telemetry.json");
        }

        public static void InitializeCache()
        {
            lock (_lock)
            {
                try
                {
                    string filePath = GetTelemetryFilePath();
                    if (File.Exists(filePath))
                    {
                        string json = File.ReadAllText(filePath);
                        var savedCache = JsonConvert.DeserializeObject<Dictionary<string, int>>(json);
                        if (savedCache != null)
                        {
                            foreach (var kvp in savedCache)
                            {
                                // Saved counts overwrite same-named in-memory entries instead of
                                // adding to them. A missing, unreadable or malformed file leaves
                                // the cache unchanged.
                                _commandCache[kvp.Key] = kvp.Value;
                            }
                        }
                    }
                }
                catch { }
            }
        }

        public static void RecordCommand(string commandName, string revitVersion, string username)
        {
            // Null or empty command names are ignored. Non-empty version and username values
            // replace the saved ones used in the shutdown payload.
            if (string.IsNullOrEmpty(commandName)) return;

            lock (_lock)
            {
                if (!string.IsNullOrEmpty(revitVersion)) _savedRevitVersion = revitVersion;
                if (!string.IsNullOrEmpty(username)) _savedUsername = username;

                // The first run stores 1 and each later run adds one, so three runs of
                // SheetManagerCmd give 3.
                if (_commandCache.ContainsKey(commandName))
                {
                    _commandCache[commandName]++;
                }
                else
                {
                    _commandCache[commandName] = 1;
                }
            }
        }

        public static void SendTelemetryOnShutdown()
        {
            string aggregatedLogs;
            lock (_lock)
            {
                // Nothing is sent when the cache is empty. Otherwise each entry becomes a line
                // such as "SheetManagerCmd x3", and the lock is released before the network call.
                if (_commandCache.Count == 0) return;
                aggregatedLogs = string.Join("\n", _commandCache.Select(kvp => $"{kvp.Key} x{kvp.Value}"));
            }

            string dateStr = DateTime.Now.ToString("dd-MM HH:mm");
            string vnTime = GetVietnamTime().ToString("HH:mm");
            // Produces "dd-MM HH:mm | HH:mm": local day, month and time, then the time in the SE
            // Asia zone.
            string combinedTime = dateStr + " | " + vnTime;

            var payload = new
            {
                team = _group,
                username = _savedUsername,
                revit_version = _savedRevitVersion,
                plugin_version = AppConfig.AssemVersion,
                command = aggregatedLogs,
                time = combinedTime
            };

            string jsonPayload = JsonConvert.SerializeObject(payload);
            string filePath = GetTelemetryFilePath();

            // The post runs on a thread-pool task with a two-second cancellation. Any exception or
            // non-success status yields false.
            var sendTask = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Post, ApiUrl))
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                    {
                        request.Headers.Add("X-Plugin-Token", SecretToken);
                        request.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                        var response = await _client.SendAsync(request, cts.Token).ConfigureAwait(false);
                        return response.IsSuccessStatusCode;
                    }
                }
                catch
                {
                    return false;
                }
            });

            bool success = false;
            try
            {
                // Waits at most 2.5 seconds, just longer than the request timeout, so shutdown
                // stays bounded. A wait that times out counts as failure.
                success = sendTask.Wait(2500) && sendTask.Result;
            }
            catch { success = false; }

            lock (_lock)
            {
                // On success the file and cache are cleared so counts are not sent twice.
                // Otherwise the whole cache is written back as indented JSON for the next
                // InitializeCache.
                if (success)
                {
                    try { if (File.Exists(filePath)) File.Delete(filePath); } catch { }
                    _commandCache.Clear();
                }
                else
                {
                    try
                    {
                        string directory = Path.GetDirectoryName(filePath);
                        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory)) Directory.CreateDirectory(directory);
                        string json = JsonConvert.SerializeObject(_commandCache, Formatting.Indented);
                        File.WriteAllText(filePath, json);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Returns immediately and reports nothing to the caller. It uses the Windows user name
        /// rather than the saved Revit username, and any error, including a null group, is
        /// swallowed inside the task.
        /// </summary>
        public static void SendLog(string group, string revitVersion, string commandName)
        {
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    string username = Environment.UserName;
                    string timeStr = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");

                    var payload = new
                    {
                        team = group.ToLower(),
                        username = username,
                        revit_version = revitVersion,
                        plugin_version = AppConfig.AssemVersion,
                        command = commandName,
                        time = timeStr
                    };

                    string jsonPayload = JsonConvert.SerializeObject(payload);
                    var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                    
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, ApiUrl);
                    request.Headers.Add("X-Plugin-Token", SecretToken);
                    request.Content = content;

                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                    {
                        // This request has a five-second timeout, and its response is not
                        // inspected.
                        await _client.SendAsync(request, cts.Token).ConfigureAwait(false);
                    }
                }
                catch
                {
                    // Bỏ qua nếu lỗi mạng
                }
            });
        }

        private static DateTime GetVietnamTime()
        {
            DateTime utcNow = DateTime.UtcNow;
            try
            {
                // Looks up the Windows zone id for UTC+7. If the lookup or conversion throws, it
                // falls back to UTC plus seven hours.
                TimeZoneInfo vnTimeZone = TimeZoneInfo.FindSystemTimeZoneById("SE Asia Standard Time");
                return TimeZoneInfo.ConvertTimeFromUtc(utcNow, vnTimeZone);
            }
            catch
            {
                return utcNow.AddHours(7);
            }
        }
    }
}
