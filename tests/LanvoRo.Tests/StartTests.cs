/*
 * Tests start-up pieces: reading back the saved language choice, BaseCommand turning exceptions
 * into results, refusing unusable local licence files, and a background licence check against a
 * server that refuses. Tests that touch settings files run inside TempSettings and in the
 * "Settings" collection, so they run one at a time.
 */
using System;
using System.IO;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LanvoRo.LemonSqueezy;
using LanvoRo.Localization;
using LicenseServer;
using Xunit;

namespace LanvoRo.Tests
{
    [Collection("Settings")]
    public class StartTests
    {
        [Fact]
        public void LanguageChoiceIsSavedAndReadBack()
        {
            using var settings = new TempSettings();
            // With no language file yet, the result is an empty string.
            Assert.Equal(string.Empty, LanguageConfigHelper.LoadLanguage());

            LanguageConfigHelper.SaveLanguage("vi-VN");
            Assert.Equal("vi-VN", LanguageConfigHelper.LoadLanguage());

            File.WriteAllText(settings.Paths.LanguageFilePath, "{ \"SelectedLanguage\": null }");
            // A file whose value is null gives "en-US", unlike a missing file.
            Assert.Equal("en-US", LanguageConfigHelper.LoadLanguage());
        }

        /// <summary>
        /// Throws whatever exception is set, so BaseCommand.Execute's handling can be checked
        /// directly.
        /// </summary>
        private sealed class ThrowingCommand : BaseCommand
        {
            public Exception ToThrow;

            protected override Result ExecuteCommand(ExternalCommandData commandData, ref string message, ElementSet elements)
                => throw ToThrow;
        }

        [Fact]
        public void BaseCommandTurnsExceptionsIntoResults()
        {
            var data = new ExternalCommandData { Application = new UIApplication(new Autodesk.Revit.ApplicationServices.Application()) };
            string message = null;

            var failing = new ThrowingCommand { ToThrow = new InvalidOperationException("boom") };
            // A general exception gives Failed and puts its message into the ref message.
            Assert.Equal(Result.Failed, failing.Execute(data, ref message, new ElementSet()));
            Assert.Equal("boom", message);

            var cancelled = new ThrowingCommand { ToThrow = new Autodesk.Revit.Exceptions.OperationCanceledException() };
            // Revit's cancellation exception gives Cancelled instead of Failed.
            Assert.Equal(Result.Cancelled, cancelled.Execute(data, ref message, new ElementSet()));
        }

        [Fact]
        public void LocalLicenceCheckRefusesMissingExpiredAndKeylessFiles()
        {
            using var settings = new TempSettings();
            string path = settings.Paths.AccessLicenseLsFilePath;
            // With no licence file the check fails; an expiry date in the past or a null key also
            // fails, even with "valid" set to true.
            Assert.False(CheckLocalLicense.CheckLicenseAndLogin());

            File.WriteAllText(path, "{\"valid\":true,\"license_key\":{\"key\":\"K-1\",\"expires_at\":\"2020-01-01T00:00:00Z\"}}");
            Assert.False(CheckLocalLicense.CheckLicenseAndLogin());

            File.WriteAllText(path, "{\"valid\":true,\"license_key\":{\"key\":null}}");
            Assert.False(CheckLocalLicense.CheckLicenseAndLogin());
        }

        [Fact]
        public void BackgroundCheckAgainstRefusingServerRemovesSavedLicence()
        {
            using var settings = new TempSettings();
            using var server = new RefusingLicenseServer();
            string savedUrl = AppConfig.Instance.LicenseApiUrl;
            // AppConfig is shared by all tests, so the real URL is put back in the finally block.
            AppConfig.Instance.LicenseApiUrl = server.BaseUrl;
            try
            {
                string path = settings.Paths.AccessLicenseLsFilePath;
                File.WriteAllText(path, "{\"valid\":true,\"license_key\":{\"key\":\"K-1\"},\"instance\":{\"id\":\"I-1\"}}");

                CheckLicenseBg.BackgroundLicenseCheckAsync().Wait();
                // The wait polls up to 100 × 50 ms = 5 s for the file to disappear before the
                // assert.
                for (int i = 0; i < 100 && File.Exists(path); i++) Thread.Sleep(50);

                Assert.False(File.Exists(path));
                // The check must contact the server exactly once.
                Assert.Equal(1, server.RequestCount);
            }
            finally
            {
                AppConfig.Instance.LicenseApiUrl = savedUrl;
            }
        }
    }
}
