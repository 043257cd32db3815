using System;
using System.IO;
using LanvoRo;
using LanvoRo.Banner;
using LanvoRo.LanvoRoConnect;
using LanvoRo.LemonSqueezy;
using LanvoRo.ThisApp;
using LicenseServer;
using Newtonsoft.Json;
using Xunit;

[Collection("Settings")]
public class LicenceTests : IDisposable
{
    private readonly AppPaths _oldPaths = AppConfig.Instance.Paths;
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "LicenceTests_" + Guid.NewGuid().ToString("N"));

    public LicenceTests()
    {
        AppConfig.Instance.Paths = new AppPaths(_temp);
        AppInitializer.Initialize(AppConfig.Instance.Paths);
    }

    public void Dispose()
    {
        AppConfig.Instance.Paths = _oldPaths;
        Directory.Delete(_temp, true);
    }

    [Fact]
    public void Activation_refused_by_server_writes_no_licence_file()
    {
        string oldUrl = AppConfig.Instance.LicenseApiUrl;
        using var server = new RefusingLicenseServer();
        AppConfig.Instance.LicenseApiUrl = server.BaseUrl;
        try
        {
            LsActivateResponse result = LicenseActivation.ActivateAsync("TEST-KEY", "test").GetAwaiter().GetResult();

            Assert.Equal(1, server.RequestCount);
            Assert.False(result.Activated);
            Assert.False(string.IsNullOrEmpty(result.Error));
            Assert.False(File.Exists(AppConfig.Instance.Paths.AccessLicenseLsFilePath));
            Assert.False(CheckLocalLicense.CheckLicenseAndLogin());
        }
        finally
        {
            AppConfig.Instance.LicenseApiUrl = oldUrl;
        }
    }

    [Fact]
    public void Grace_period_ends_15_days_after_first_call()
    {
        string graceFile = Path.Combine(AppConfig.Instance.Paths.AppFolderPath, "banner_grace.json");

        Assert.False(BannerGracePeriod.IsGracePeriodExpired());
        Assert.True(File.Exists(graceFile));

        File.WriteAllText(graceFile, JsonConvert.SerializeObject(new { FirstUseDate = DateTime.UtcNow.AddDays(-14.9) }));
        Assert.False(BannerGracePeriod.IsGracePeriodExpired());

        File.WriteAllText(graceFile, JsonConvert.SerializeObject(new { FirstUseDate = DateTime.UtcNow.AddDays(-15.01) }));
        Assert.True(BannerGracePeriod.IsGracePeriodExpired());
    }
}
