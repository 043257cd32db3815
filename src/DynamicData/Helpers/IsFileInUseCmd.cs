using System.IO;

namespace LanvoRo.DynamicData.Helpers
{
    public static class IsFileInUseCmd
    {
        /// <summary>
        /// Returns true only when opening the file with no sharing raises an IOException. A missing
        /// file is not in use. Other exceptions, such as access denied, are not caught.
        /// </summary>
        public static bool IsFileInUse(this string filePath)
        {
            if (!File.Exists(filePath)) return false;
            try
            {
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                }
            }
            catch (IOException)
            {
                return true;
            }
            return false;
        }
    }
}
