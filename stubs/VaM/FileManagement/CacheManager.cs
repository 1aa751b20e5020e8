// Stand-in for VaM's MVR.FileManagement.CacheManager: the disk cache switch and its folder (<VaM>/Cache).
using System.IO;

namespace MVR.FileManagement
{
    public class CacheManager
    {
        public static bool CachingEnabled = true;

        public static string GetCacheDir()
        {
            string dir = FileManager.FullPath("Cache");
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string GetTextureCacheDir()
        {
            string dir = Path.Combine(GetCacheDir(), "Textures");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
