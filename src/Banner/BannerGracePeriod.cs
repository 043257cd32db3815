using System;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace LanvoRo.Banner
{
    /// <summary>
    /// Quản lý logic đếm ngược thời gian dùng thử (Grace Period) cho Freemium.
    /// </summary>
    public static class BannerGracePeriod
    {
        /// <summary>
        /// Counted in whole and fractional days from the first recorded use (see the &gt;=
        /// comparison below).
        /// </summary>
        private const int GracePeriodDays = 15;
        private const string GraceFileName = "banner_grace.json";

        /// <summary>
        /// Kiểm tra xem đã hết thời gian dùng thử 15 ngày hay chưa.
        /// </summary>
        /// <returns>True nếu đã hết hạn, False nếu vẫn trong thời gian dùng thử hoặc lỗi.</returns>
        public static bool IsGracePeriodExpired()
        {
            try
            {
                var filePath = GetGraceFilePath();

                // 1. Nếu file chưa tồn tại -> Đây là lần đầu dùng app
                if (!File.Exists(filePath))
                {
                    // The very first call records now as the start, so the trial begins at the
                    // first check, not at install.
                    SaveFirstUseDate(filePath, DateTime.UtcNow);
                    return false; // Vừa bắt đầu dùng, chắc chắn chưa hết hạn
                }

                // 2. Đọc ngày bắt đầu dùng từ file
                DateTime firstUseDate = ReadFirstUseDate(filePath);

                // 3. Tính số ngày đã trôi qua
                var daysPassed = (DateTime.UtcNow - firstUseDate).TotalDays;

                // Fractional days count: a start at noon expires at noon 15 days later. A start
                // date in the future gives a negative value, so it is not expired until that date
                // passes.
                return daysPassed >= GracePeriodDays;
            }
            catch (Exception)
            {
                // Nếu có lỗi ngoại lệ (ví dụ: file bị xóa đúng lúc, quyền truy cập),
                // Fail-safe: Cho phép dùng tiếp để không ảnh hưởng đến người dùng.
                return false;
            }
        }

        /// <summary>
        /// Lấy đường dẫn file lưu ngày bắt đầu dùng.
        /// </summary>
        private static string GetGraceFilePath()
        {
            return Path.Combine(AppConfig.Instance.Paths.AppFolderPath, GraceFileName);
        }

        /// <summary>
        /// Lưu ngày bắt đầu dùng vào file JSON.
        /// </summary>
        private static void SaveFirstUseDate(
            string filePath,
            DateTime date)
        {
            var data = new GraceData { FirstUseDate = date };
            var json = JsonConvert.SerializeObject(data, Formatting.Indented);
            File.WriteAllText(filePath, json);
        }

        /// <summary>
        /// Đọc ngày bắt đầu dùng từ file JSON.
        /// </summary>
        private static DateTime ReadFirstUseDate(string filePath)
        {
            var json = File.ReadAllText(filePath);
            var data = JsonConvert.DeserializeObject<GraceData>(json);

            // Nếu file rỗng hoặc sai định dạng, coi như chưa có ngày, ghi lại ngày hiện tại
            if (data == null || data.FirstUseDate == default(DateTime))
            {
                SaveFirstUseDate(filePath, DateTime.UtcNow);
                return DateTime.UtcNow;
            }

            return data.FirstUseDate;
        }

        // Class nội bộ để map JSON
        private class GraceData
        {
            public DateTime FirstUseDate { get; set; }
        }
    }
}
