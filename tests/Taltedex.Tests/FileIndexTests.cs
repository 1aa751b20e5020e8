/*
 * Checks that file and directory searches are answered from a prebuilt index and agree with the
 * native scan. Verified builds a two-package folder with the index and its verify mode both
 * switched on, so each request is also run the native way and compared. The tests assert the
 * matched files, the number of searches served from the index and zero divergences. They also
 * check that a package copied in while the host runs gives a second index build after refresh.
 */
using System.IO;
using Xunit;

namespace Taltedex.Tests
{
    public class FileIndexTests
    {
        private static VamFolder Verified()
        {
            // Bob.Looks.2 puts one scene in a sub folder, so a search of Saves/scene and a search
            // of Saves/scene/sub give different results.
            return new VamFolder()
                .Config("taltedex.optimization", "FileIndex", "Enabled", "true")
                .Config("taltedex.optimization", "FileIndex", "Verify", "true")
                .Var("Alice.Outfits.1", "Saves/scene/alice.json", "{}", "Custom/Scripts/A.cs", "// a")
                .Var("Bob.Looks.2", "Saves/scene/bob.json", "{}", "Saves/scene/sub/bob2.json", "{}");
        }

        [Fact]
        public void FindsAreServedFromTheIndexAndMatchTheNativeScan()
        {
            using (var vam = Verified())
            {
                // The assertions expect these three finds to make three file searches and three
                // directory searches, and all six of them to be verified.
                string output = vam.Run("find Saves/scene .*\\.json$", "find Saves/scene/sub .*", "find Custom .*");
                // The .json pattern on Saves/scene also matches the sub folder, so bob2.json is
                // listed and two package folders are counted.
                Assert.Contains("3 file(s): Alice.Outfits.1:/Saves/scene/alice.json, Bob.Looks.2:/Saves/scene/bob.json, Bob.Looks.2:/Saves/scene/sub/bob2.json; 2 package folder(s)", output);
                Assert.Contains("1 file(s): Bob.Looks.2:/Saves/scene/sub/bob2.json; 1 package folder(s)", output);
                Assert.Contains("3 file searches and 3 directory searches served from the index", output);
                Assert.Contains("0 divergence(s) over 6 verified request(s)", output);
            }
        }

        [Fact]
        public void IndexIsRebuiltAfterARefreshWithOneMorePackage()
        {
            using (var vam = Verified())
            using (var extra = new VamFolder().Var("Carl.New.1", "Saves/scene/carl.json", "{}"))
            {
                string output;
                // A single HostSession keeps one process alive across the file copy, so Carl.New.1
                // can only appear through the refresh command and not through a new launch.
                using (var host = new HostSession(vam.Root))
                {
                    output = host.Send("find Saves/scene .*\\.json$");
                    File.Copy(extra.PathOf("AddonPackages/Carl.New.1.var"), vam.PathOf("AddonPackages/Carl.New.1.var"));
                    output += host.Send("refresh", "find Saves/scene .*\\.json$") + host.Quit();
                }
                Assert.Contains("3 file(s): ", output);
                Assert.Contains("4 file(s): Alice.Outfits.1:/Saves/scene/alice.json, Bob.Looks.2:/Saves/scene/bob.json, Bob.Looks.2:/Saves/scene/sub/bob2.json, Carl.New.1:/Saves/scene/carl.json; 3 package folder(s)", output);
                // Two builds are expected: one for the first find and one after refresh added the
                // new package.
                Assert.Contains("2 build(s)", output);
                Assert.Contains("0 divergence(s)", output);
            }
        }
    }
}
