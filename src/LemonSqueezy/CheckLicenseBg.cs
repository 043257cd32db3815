/*
 * Keeps the saved license file in step with the license server in the background.
 * BackgroundLicenseCheckAsync reads the saved activation response and deletes the file if its
 * expiry date has passed. Otherwise it starts SilentValidateLemonSqueezyAsync without awaiting it.
 * That method posts the key and instance id to the validate endpoint, then overwrites the file
 * with the fresh response if it is valid or deletes it. Both methods swallow every exception, so a
 * network failure or unreadable file leaves the file untouched.
 */
using Newtonsoft.Json;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace LanvoRo.LemonSqueezy
{
    public class CheckLicenseBg
    {
        // Hàm chạy ngầm duy trì file offline
        public static async Task BackgroundLicenseCheckAsync()
        {
            try
            {
                string licensePath = AppConfig.Instance.Paths.AccessLicenseLsFilePath;
                if (File.Exists(licensePath))
                {
                    string savedJson = File.ReadAllText(licensePath);
                    var savedResult = JsonConvert.DeserializeObject<LsActivateResponse>(savedJson);

                    // 1. Kiểm tra ngày hết hạn
                    if (savedResult?.LicenseKey != null)
                    {
                        // A license with no expiry date never takes this branch and goes straight
                        // to online validation.
                        if (savedResult.LicenseKey.ExpiresAt.HasValue && savedResult.LicenseKey.ExpiresAt.Value < System.DateTime.UtcNow)
                        {
                            File.Delete(licensePath);
                        }
                        else
                        {
                            // Nếu license vẫn còn hạn => Gọi API ngầm
                            string licenseKey = savedResult.LicenseKey?.Key;
                            string instanceId = savedResult.Instance?.Id;

                            if (!string.IsNullOrEmpty(licenseKey) && !string.IsNullOrEmpty(instanceId))
                            {
                                // The result is discarded, so the outer task finishes before
                                // validation does; the inner method catches its own exceptions.
                                _ = SilentValidateLemonSqueezyAsync(licenseKey, instanceId, licensePath);
                            }
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                // Bỏ qua mọi lỗi ngầm để không làm phiền người dùng
            }
        }

        private static async Task SilentValidateLemonSqueezyAsync(string licenseKey, string instanceId, string licensePath)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    var values = new System.Collections.Generic.Dictionary<string, string>
                    {
                        { "license_key", licenseKey },
                        { "instance_id", instanceId }
                    };

                    var content = new FormUrlEncodedContent(values);
                    HttpResponseMessage response = await client.PostAsync(AppConfig.Instance.LicenseApiUrl + "validate", content);
                    string jsonResponse = await response.Content.ReadAsStringAsync();

                    var lsResult = JsonConvert.DeserializeObject<LsActivateResponse>(jsonResponse);

                    // A reply that parses but is null or not valid removes the file, so the next
                    // local license check fails; a reply that fails to parse throws and keeps the
                    // file.
                    if (lsResult != null && lsResult.Valid)
                    {
                        File.WriteAllText(licensePath, jsonResponse);
                    }
                    else
                    {
                        if (File.Exists(licensePath))
                        {
                            File.Delete(licensePath);
                        }
                    }
                }
            }
            catch
            {
                // Chạy ngầm, đứt mạng thì thôi, không làm ảnh hưởng UI
            }
        }
    }
}
