using System;
using System.IO;

namespace SwymServer
{
    public class SWSystemHelper
    {
        /// <summary>
        /// The launcher parameters XML (root SWXAppLauncher) under the user's application data.
        /// </summary>
        public static string GetLauncherParamsFile()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SWXAppLauncher", "SWXAppLauncherParams.xml");
        }

        /// <summary>
        /// The file's last-write time as a file time, 0 when the file is missing.
        /// </summary>
        public static long GetFileTimeStamp(string path)
        {
            if (!File.Exists(path))
            {
                return 0;
            }
            return File.GetLastWriteTimeUtc(path).ToFileTimeUtc();
        }
    }
}
