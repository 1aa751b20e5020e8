/*
 * Checks a package cache written at the first boot, which later boots use to rebuild package
 * contents without opening each zip; a zip is opened only when a file in it is first read. The
 * tests cover the first boot, which captures both packages to packages.bin, and a second boot that
 * loads a scene through a latest reference. They also cover a package whose write time changed and
 * a cache file cut to half its length.
 */
using System.IO;
using Xunit;

namespace Taltedex.Tests
{
    public class LazyPackagesTests
    {
        /// <summary>
        /// A scene with one light and no storables, so loading it only needs to read its own json
        /// file.
        /// </summary>
        private const string Scene = "{\"atoms\": [{\"id\": \"Light1\", \"type\": \"InvisibleLight\", \"on\": \"true\", \"storables\": []}]}";

        private static VamFolder TwoPackages()
        {
            return new VamFolder()
                .Var("Alice.Outfits.1", "Saves/scene/alice.json", Scene, "Custom/Scripts/A.cs", "// a")
                .Var("Bob.Looks.2", "Saves/scene/bob.json", Scene);
        }

        [Fact]
        public void SecondBootRebuildsFromTheCacheAndOpensAZipOnFirstRead()
        {
            using (var vam = TwoPackages())
            {
                string first = vam.Run();
                Assert.Contains("0 package(s) rebuilt from the cache, 2 captured to it, 0 zip(s) opened", first);
                Assert.True(File.Exists(vam.PathOf("taltedex-cache/packages.bin")));

                // Only Bob.Looks.2 is read, so exactly one zip is opened; Bob.Looks.latest has to
                // resolve to version 2, the only version present.
                string second = vam.Run("load Bob.Looks.latest:/Saves/scene/bob.json", "frames 5");
                Assert.Contains("2 package(s) rebuilt from the cache, 0 captured to it, 1 zip(s) opened on first read", second);
                Assert.DoesNotContain("Could not load scene", second);
            }
        }

        [Fact]
        public void PackageChangedBetweenBootsIsScannedAgain()
        {
            using (var vam = TwoPackages())
            {
                vam.Run();
                // Setting the write time a minute ahead makes Bob.Looks.2 count as changed, so it
                // alone is captured again while Alice.Outfits.1 still comes from the cache.
                File.SetLastWriteTime(vam.PathOf("AddonPackages/Bob.Looks.2.var"), System.DateTime.Now.AddMinutes(1));
                Assert.Contains("1 package(s) rebuilt from the cache, 1 captured to it", vam.Run());
            }
        }

        [Fact]
        public void TruncatedCacheIsRebuilt()
        {
            using (var vam = TwoPackages())
            {
                vam.Run();
                string bin = vam.PathOf("taltedex-cache/packages.bin");
                long size = new FileInfo(bin).Length;
                // Cuts the cache to half its length so that it can no longer be read whole.
                using (var fs = File.Open(bin, FileMode.Open)) fs.SetLength(size / 2);

                string output = vam.Run();
                Assert.Contains("unreadable package cache, rebuilding", output);
                Assert.Contains("0 package(s) rebuilt from the cache, 2 captured to it", output);
                // The rewritten cache has the same length as before it was cut, since the same two
                // packages are captured again.
                Assert.Equal(size, new FileInfo(bin).Length);
            }
        }
    }
}
