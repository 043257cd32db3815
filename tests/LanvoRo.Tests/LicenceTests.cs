/*
 * Checks that an activation refused by a local test server makes one request and leaves no licence
 * file, and that the banner grace period ends 15 days after first use.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using LanvoRo.Banner;
using LanvoRo.LemonSqueezy;
using LicenseServer;
using Newtonsoft.Json;
using Xunit;

namespace LanvoRo.Tests
{
    [Collection("Settings")]
    public class LicenceTests
    {
        [Fact]
        public async Task ActivationRefusedByServerWritesNoLicenceFile()
        {
            using var settings = new TempSettings();
            using var server = new RefusingLicenseServer();
            // AppConfig.Instance is shared, so the URL is put back in finally even when an
            // assertion fails.
            string savedUrl = AppConfig.Instance.LicenseApiUrl;
            AppConfig.Instance.LicenseApiUrl = server.BaseUrl;
            try
            {
                LsActivateResponse result = await LicenseActivation.ActivateAsync("K-1", "test");

                Assert.Equal(1, server.RequestCount);
                Assert.False(result.Activated);
                Assert.False(string.IsNullOrEmpty(result.Error));
                Assert.False(File.Exists(settings.Paths.AccessLicenseLsFilePath));
            }
            finally
            {
                AppConfig.Instance.LicenseApiUrl = savedUrl;
            }
        }

        [Fact]
        public void GracePeriodEndsFifteenDaysAfterFirstCall()
        {
            using var settings = new TempSettings();
            string graceFile = Path.Combine(settings.Paths.AppFolderPath, "banner_grace.json");

            // The first call records first use in the grace file, so it reports no expiry.
            Assert.False(BannerGracePeriod.IsGracePeriodExpired());
            Assert.True(File.Exists(graceFile));

            // Backdating first use puts 14.9 days inside the period and 15.01 days past its end.
            File.WriteAllText(graceFile, JsonConvert.SerializeObject(new { FirstUseDate = DateTime.UtcNow.AddDays(-14.9) }));
            Assert.False(BannerGracePeriod.IsGracePeriodExpired());

            File.WriteAllText(graceFile, JsonConvert.SerializeObject(new { FirstUseDate = DateTime.UtcNow.AddDays(-15.01) }));
            Assert.True(BannerGracePeriod.IsGracePeriodExpired());
        }
    }
}
