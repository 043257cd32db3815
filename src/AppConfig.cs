using LanvoRo.LanvoRoConnect;
using LanvoRo.ThisApp;
using System;
using System.IO;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LanvoRo
{
    /// <summary>
    /// The add-in's names, folders and settings. Creating it names no WPF type, so it can be read
    /// anywhere; the window icon is made on first read.
    /// </summary>
    public class AppConfig
    {
        public static AppConfig Instance { get; } = new AppConfig();

        public static string AssemVersion { get; } = typeof(AppConfig).Assembly.GetName().Version?.ToString();

        public string AppName { get; } = "LanvoRo";
        public string RibbonName { get; } = "LanvoRo";
        public string AppId { get; } = "LanvoRo";
        public string DllFolder { get; }
        public string ImageFolder { get; }
        public string HelperPath { get; }

        // Settings for the maker's web services; their defaults reach nothing outside this machine.
        public string AppWeb { get; set; } = "http://localhost/lanvoro";
        public string VersionWeb { get; set; } = "http://localhost/lanvoro/version";
        public string LicenseApiUrl { get; set; } = "https://api.lemonsqueezy.com/v1/licenses/";

        public int CountRating { get; set; } = 20;
        public int TanSuatRating { get; set; } = 10;
        public int CountWeb { get; set; } = 30;
        public int TanSuatWeb { get; set; } = 10;

        public AppPaths Paths { get; set; }

        private object _iconWindow;

        public ImageSource IconWindow => (ImageSource)(_iconWindow ??= LoadIcon());

        public AppConfig()
        {
            DllFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            ImageFolder = Path.Combine(DllFolder, "Images");
            HelperPath = Path.Combine(DllFolder, AppName + ".chm");
            Paths = new AppPaths(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName));
            AppInitializer.Initialize(Paths);
        }

        private ImageSource LoadIcon()
        {
            string iconPath = Path.Combine(ImageFolder, "LanvoRo_Logo_32.png");
            return File.Exists(iconPath) ? new BitmapImage(new Uri(iconPath, UriKind.Absolute)) : null;
        }
    }
}
