/*
 * Loads scenes through the host and checks three load-time modules by their log lines. RestoreFix
 * repoints a clothing id to the installed package version, LoadGate refuses a load sent while
 * another runs, and MemoryFix runs one pass per finished load. TwoScenes gives a.json with a
 * Person and a light and b.json with a single Cube, so the atoms listing shows which load took
 * effect.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Taltedex.Tests
{
    public class SceneLoadModulesTests
    {
        private static VamFolder TwoScenes()
        {
            return new VamFolder()
                .File("Saves/scene/a.json", "{\"atoms\": [{\"id\": \"Person\", \"type\": \"Person\", \"on\": \"true\", \"storables\": []}, " +
                      "{\"id\": \"Light1\", \"type\": \"InvisibleLight\", \"on\": \"true\", \"storables\": []}]}")
                .File("Saves/scene/b.json", "{\"atoms\": [{\"id\": \"Cube\", \"type\": \"Cube\", \"on\": \"true\", \"storables\": []}]}");
        }

        [Fact]
        public void RestoreFixWearsAnItemSavedFromAPackageVersionNoLongerInstalled()
        {
            const string item = "Custom/Clothing/Female/Alice/Dress/Dress.vam";
            using (var vam = new VamFolder())
            {
                // Only version 2 of the package is installed, with the dress's .vam, .vaj and
                // .vab, while old.json wears the same path under version 1.
                vam.Var("Alice.Outfits.2", item, "{\"itemType\": \"ClothingFemale\", \"uid\": \"Alice:Dress\", \"displayName\": \"Dress\", \"creatorName\": \"Alice\"}",
                        "Custom/Clothing/Female/Alice/Dress/Dress.vaj", "{}", "Custom/Clothing/Female/Alice/Dress/Dress.vab", "")
                   .File("Saves/scene/old.json", "{\"atoms\": [{\"id\": \"Person\", \"type\": \"Person\", \"on\": \"true\", \"storables\": [" +
                         "{\"id\": \"geometry\", \"clothing\": [{\"id\": \"Alice.Outfits.1:/" + item + "\", \"enabled\": \"true\"}], \"hair\": []}]}]}");

                string output = vam.Run("load Saves/scene/old.json", "frames 10", "clothing Person", "screen");
                Assert.Contains("[RestoreFix] Alice.Outfits.1:/" + item + " -> Alice.Outfits.2:/" + item, output);
                Assert.Contains("[RestoreFix] 1 item id(s) repointed", output);
                // The RestoreFix log lines already contain Dress in the item path, so the check
                // uses only the text from the screen capture onward.
                string screen = output.Substring(output.IndexOf("--- screen ---"));
                Assert.Contains("Show: Active", screen);
                Assert.Contains("Dress", screen);
            }
        }

        [Fact]
        public void LoadGateRefusesASecondLoadWhileTheFirstRuns()
        {
            using (var vam = TwoScenes())
            {
                // b.json is sent before any frames advance, so it arrives while the a.json load is
                // still under way.
                string output = vam.Run("load Saves/scene/a.json", "load Saves/scene/b.json", "frames 20", "atoms");
                Assert.Contains("[LoadGate] load of Saves/scene/b.json refused", output);
                Assert.Contains("atom Person (Person)", output);
                Assert.Contains("atom Light1 (InvisibleLight)", output);
                Assert.DoesNotContain("atom Cube", output);
                Assert.Contains("[LoadGate] 1 scene load(s) refused", output);
            }
        }

        [Fact]
        public void MemoryFixRunsOnePassWhenALoadEndsAndNoneWhenSwitchedOff()
        {
            using (var vam = TwoScenes())
            {
                string output = vam.Run("frames 5", "load Saves/scene/a.json", "frames 20");
                // Single rather than Contains: the five idle frames before the load must add no
                // pass of their own.
                Assert.Single(Regex.Matches(output, @"\[MemoryFix\] pass after scene load"));
                Assert.Contains("[MemoryFix] 1 pass(es) after scene loads", output);

                // Config appends to the cfg file, and each Run starts a fresh host on the folder,
                // so the next run starts with MemoryFix off.
                vam.Config("taltedex.optimization", "MemoryFix", "Enabled", "false");
                Assert.DoesNotContain("[MemoryFix] pass", vam.Run("load Saves/scene/a.json", "frames 20"));
            }
        }
    }
}
