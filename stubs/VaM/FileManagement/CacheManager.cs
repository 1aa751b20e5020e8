// Stand-in for VaM's MVR.FileManagement.CacheManager: the disk cache switch and its folder (<VaM>/Cache).
using System.IO;

namespace MVR.FileManagement
{
    public class CacheManager
    {
        public static bool CachingEnabled = true;

        public static string GetTextureCacheDir()
        {
            string dir = Path.Combine(FileManager.FullPath("Cache"), "Textures");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
