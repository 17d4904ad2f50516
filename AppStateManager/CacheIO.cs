/*
 * Provides the state-file directory under the machine-wide application data folder, creating it on
 * first use.
 */
using System;
using System.IO;

namespace AppStateManager
{
    public interface ICacheIO
    {
        string CheckCacheDir();
    }

    public class CacheIO : ICacheIO
    {
        /// <summary>
        /// Check whether cache folder exists. If not, create it.
        /// </summary>
        public string CheckCacheDir()
        {
            var cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Obnevio\\Account Migration\\AppState");
            // Creation is skipped if the folder exists, so repeated calls return the same path.
            if (!Directory.Exists(cacheDir))
            {
                Directory.CreateDirectory(cacheDir);
            }

            return cacheDir;
        }
    }
}
