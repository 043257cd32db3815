using LanvoRo.ThisApp;
using System.IO;

namespace LanvoRo.LanvoRoConnect;

/// <summary>
/// Handles application initialization tasks including folder creation.
/// </summary>
public static class AppInitializer
{
    /// <summary>
    /// Initializes the application by ensuring required folders exist.
    /// </summary>
    /// <param name="paths">Application paths configuration.</param>
    public static void Initialize(AppPaths paths)
    {
        EnsureFoldersExist(paths);
    }

    /// <summary>
    /// Ensures all required application folders exist.
    /// </summary>
    private static void EnsureFoldersExist(AppPaths paths)
    {
        // Create all necessary folders for the application to function
        CreateIfNotExist(paths.LanvoRoPath);
        CreateIfNotExist(paths.AppFolderPath);
        CreateIfNotExist(paths.AboutPath);
        CreateIfNotExist(paths.LanguagePath);
        CreateIfNotExist(paths.LicenseFolderPath);
        CreateIfNotExist(paths.DonateFolderPath);
        CreateIfNotExist(paths.LogPath);
    }

    /// <summary>
    /// Creates a directory if it doesn't already exist.
    /// </summary>
    /// <param name="path">Directory path to check/create.</param>
    private static void CreateIfNotExist(string path)
    {
        // CreateDirectory also builds missing parents and does nothing if the folder exists; the
        // check only skips the call.
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
    }
}
