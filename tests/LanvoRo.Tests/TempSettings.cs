/*
 * Gives each test its own settings folder under the temp directory by swapping the Paths of the
 * shared AppConfig, and puts the old paths back on dispose.
 */
using System;
using System.IO;
using LanvoRo;
using LanvoRo.LanvoRoConnect;
using LanvoRo.ThisApp;
using Xunit;

namespace LanvoRo.Tests
{
    /// <summary>
    /// Tests that swap the shared paths must never overlap, so parallel runs are turned off.
    /// </summary>
    [CollectionDefinition("Settings", DisableParallelization = true)]
    public class SettingsCollection { }

    /// <summary>
    /// Points AppConfig's settings files at a fresh temporary folder for one test.
    /// </summary>
    public sealed class TempSettings : IDisposable
    {
        /// <summary>
        /// Captured before the constructor swaps the paths.
        /// </summary>
        private readonly AppPaths _saved = AppConfig.Instance.Paths;
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "LanvoRoTests", Guid.NewGuid().ToString("N"));
        public AppPaths Paths => AppConfig.Instance.Paths;

        public TempSettings()
        {
            AppConfig.Instance.Paths = new AppPaths(Root);
            AppInitializer.Initialize(AppConfig.Instance.Paths);
        }

        public void Dispose()
        {
            AppConfig.Instance.Paths = _saved;
            // The paths are restored first; an IOException while deleting is ignored, so dispose
            // still completes.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
