using Newtonsoft.Json;
using System;
using System.Windows;

namespace LanvoRo.LemonSqueezy
{
    public class CheckLocalLicense
    {
        /// <summary>
        /// Purely offline: returns true only when the saved file parses and is not past its expiry.
        /// No network call is made.
        /// </summary>
        public static bool CheckLicenseAndLogin()
        {
            // 1. Kiểm tra license local
            if (IsLanvoRoLicenseValid())
            {
                return true;
            }
            // Nếu không có license hoặc sai key -> Trả về false
            return false;
        }

        private static bool IsLanvoRoLicenseValid()
        {
            // Gọi hàm đọc file offline
            bool isValid = ReadLanvoRoLic(AppConfig.Instance.Paths.AccessLicenseLsFilePath);
            return isValid;
        }

        private static bool ReadLanvoRoLic(string licenseFilePath)
        {
            try
            {
                if (!System.IO.File.Exists(licenseFilePath))
                {
                    return false;
                }

                string savedJson = System.IO.File.ReadAllText(licenseFilePath);

                // Dùng Newtonsoft.Json để parse dữ liệu cho đồng bộ với hệ thống Lemon Squeezy
                var savedResult = JsonConvert.DeserializeObject<LsActivateResponse>(savedJson);

                if (savedResult != null && savedResult.LicenseKey.Key != null)
                {
                    // Kiểm tra hạn sử dụng
                    if (savedResult.LicenseKey != null && savedResult.LicenseKey.ExpiresAt.HasValue)
                    {
                        if (savedResult.LicenseKey.ExpiresAt.Value < System.DateTime.UtcNow)
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Lỗi đọc file LanvoRo offline: " + ex.Message);
            }
            return false;
        }

    }
}
