using System.Diagnostics;
using System.IO;
using Taltedex.Optimization.MorphStore;
using Xunit;

namespace Taltedex.Tests
{
    public class MorphStoreTests
    {
        private const string F = "Custom/Atom/Person/Morphs/female/";
        private const string NoseUid = "Alice.Morphs.1:/" + F + "Alice/BigNose.vmi";
        private const string HipsUid = "Bob.Shapes.2:/" + F + "Bob/Hips.vmi";

        /// <summary>
        /// The extra text goes in just before the closing brace, so it must start with a comma.
        /// </summary>
        private static string Vmi(string id, string display, string region, string extra = "")
        {
            return "{\"id\": \"" + id + "\", \"displayName\": \"" + display + "\", \"group\": \"Morph\", \"region\": \"" + region +
                "\", \"min\": \"0\", \"max\": \"1\", \"numDeltas\": \"12\"" + extra + "}";
        }

        // Eight morphs: two loose, three in a package preloading morphs (one a formula over another, one a
        // pose control), three in a package that does not (demand-loaded).
        private static VamFolder Folder()
        {
            var vam = new VamFolder()
                .File(F + "Me/Smile.vmi", Vmi("Smile", "Smile", "Face/Mouth")).File(F + "Me/Smile.vmb", "D")
                .File(F + "Me/Brow.vmi", Vmi("Brow", "Brow Up", "Face/Brow")).File(F + "Me/Brow.vmb", "D");
            const string preload = "{\"licenseType\": \"CC BY\", \"customOptions\": {\"preloadMorphs\": \"true\"}}";
            vam.Var("Alice.Morphs.1", "meta.json", preload,
                F + "Alice/NoseWidth.vmi", Vmi("NoseWidth", "Nose Width", "Face/Nose"), F + "Alice/NoseWidth.vmb", "D",
                F + "Alice/BigNose.vmi", Vmi("BigNose", "Big Nose", "Face/Nose",
                    ", \"formulas\": [{\"targetType\": \"MorphValue\", \"target\": \"NoseWidth\", \"multiplier\": \"1\"}]"), F + "Alice/BigNose.vmb", "D",
                F + "Alice/ArmUp.vmi", Vmi("ArmUp", "Arm Up", "Pose/Arms", ", \"isPoseControl\": \"true\""), F + "Alice/ArmUp.vmb", "D");
            vam.Var("Bob.Shapes.2",
                F + "Bob/Hips.vmi", Vmi("Hips", "Wide Hips", "Body/Hips"), F + "Bob/Hips.vmb", "D",
                F + "Bob/Waist.vmi", Vmi("Waist", "Thin Waist", "Body/Waist"), F + "Bob/Waist.vmb", "D",
                F + "Bob/Legs.vmi", Vmi("Legs", "Long Legs", "Body/Legs"), F + "Bob/Legs.vmb", "D");
            // The scene sets only BigNose and Hips, each by its versioned uid; the on-demand
            // counts below rest on these two.
            vam.File("Saves/scene/Two.json", "{\"atoms\": [{\"id\": \"Person\", \"type\": \"Person\", \"on\": \"true\", \"storables\": [" +
                "{\"id\": \"geometry\", \"morphs\": [{\"uid\": \"" + NoseUid + "\", \"name\": \"BigNose\", \"value\": \"0.5\"}, " +
                "{\"uid\": \"" + HipsUid + "\", \"name\": \"Hips\", \"value\": \"0.7\"}]}]}]}");
            return vam;
        }

        /// <summary>store-builder, built beside these tests, run as the program it is.</summary>
        private static string BuildStore(VamFolder vam)
        {
            // The builder runs as its own dotnet process on the folder root. A non-zero exit fails
            // the test before its output is used.
            string dll = HostSession.BuiltDll(Path.Combine("001_Taltedex", "store-builder"), "store-builder.dll");
            var psi = new ProcessStartInfo("dotnet", "\"" + dll + "\" \"" + vam.Root + "\"") { RedirectStandardOutput = true, UseShellExecute = false };
            using (var p = Process.Start(psi))
            {
                // Standard output is read to its end before waiting, so a full pipe cannot hold
                // the child and this wait on each other.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }

        [Fact]
        public void StoreBuilderOutputIsReadBackByTheReader()
        {
            using (var vam = Folder())
            {
                // The eight morphs of Folder plus Old from Alice.Morphs.0 give the 9 rows.
                // Broken.var adds none.
                vam.Var("Alice.Morphs.0", F + "Alice/Old.vmi", Vmi("Old", "Old Nose", "Face/Nose"));
                vam.File("AddonPackages/Broken.var", "not a package");
                vam.Var("Alice.Morphs.2", F + "Alice/New.vmi", Vmi("New", "New Nose", "Face/Nose")).File("AddonPackages/Alice.Morphs.2.var.disabled", "");
                string output = BuildStore(vam);
                Assert.Contains("9 morphs in 4 groups", output);   // the disabled Alice.Morphs.2 is not read, nor the latest
                Assert.Contains("skipped (disabled)", output);

                var store = new MorphStoreReader();
                Assert.True(store.Load(vam.PathOf("taltedex-cache/morphstore.bin")));
                Assert.Equal(9, store.TotalRows);
                MorphStoreReader.Bucket female = store.ForFolder("Custom/Atom/Person/Morphs/female");
                MorphStoreReader.Row nose = female.ByUid[NoseUid];
                Assert.Equal(("BigNose", "Big Nose", "Face/Nose", "Morph"), (nose.Name, nose.DisplayName, nose.Region, nose.Group));
                Assert.True(nose.HasFormula && nose.InPackage && nose.IsLatest && !nose.DemandLoaded && !nose.IsPoseControl);
                // The latest uid gives the same row, because Alice.Morphs.1 is the newest version
                // read.
                Assert.Same(nose, female.ByUid["Alice.Morphs.latest:/" + F + "Alice/BigNose.vmi"]);
                Assert.True(female.ByName["ArmUp"].IsPoseControl);
                Assert.True(female.ByDisplayName["Wide Hips"].DemandLoaded);
                // Old sits only in Alice.Morphs.0, older than Alice.Morphs.1.
                Assert.False(female.ByName["Old"].IsLatest);
                MorphStoreReader.Row smile = female.ByUid[F + "Me/Smile.vmi"];
                Assert.False(smile.InPackage || smile.DemandLoaded || smile.HasFormula);
            }
        }

        [Fact]
        public void MorphsAreMaterializedOnDemandThroughTheBank()
        {
            using (var vam = Folder())
            {
                BuildStore(vam);
                // The store still holds a row for Brow, so the failure surfaces only when that row
                // is materialized.
                vam.File(F + "Me/Brow.vmi", "{\"id\": ");   // malformed since the store was built
                string output = vam.Run("load Saves/scene/Two.json", "frames 10", "morph Person Smile", "morph Person Nope", "morph Person Brow Up");
                // This folder has no Alice.Morphs.0, hence 8 rows, not the 9 of the test above.
                Assert.Contains("[MorphStore] store loaded — 8 morphs", output);
                Assert.Contains("materialized on demand: " + NoseUid, output);
                // NoseWidth is not in the scene; it comes in because BigNose's formula targets it.
                Assert.Contains("materialized on demand: Alice.Morphs.1:/" + F + "Alice/NoseWidth.vmi", output);
                Assert.Contains("materialized on demand: " + HipsUid, output);
                // Four in the bank: BigNose, NoseWidth and Hips from the scene load, then Smile.
                Assert.Contains("Smile = " + F + "Me/Smile.vmi (value 0, bank holds 4 morphs)", output);
                Assert.Contains("no morph Nope", output);
                Assert.Contains("materialization FAILED [json illisible] " + F + "Me/Brow.vmi", output);
                Assert.Contains("no morph Brow Up", output);
                Assert.Contains("[MorphStore] 4 morphs materialized, 1 misses", output);
            }
        }

        [Fact]
        public void AFloatParamOfAMorphAbsentFromTheSceneIsBoundOnDemand()
        {
            using (var vam = Folder())
            {
                BuildStore(vam);
                // Long Legs is in Bob.Shapes.2 but not in the scene, so its param does not exist
                // until asked for.
                string output = vam.Run("load Saves/scene/Two.json", "frames 10", "param Person morph: Long Legs", "param Person morph: Nope");
                Assert.Contains("morph param bound on demand: morph: Long Legs", output);
                Assert.Contains("morph: Long Legs = 0", output);
                Assert.Contains("Atom does not have a param 'geometry/morph: Nope'", output);
                Assert.Contains("1 params bound on demand", output);
            }
        }

        [Fact]
        public void ThePanelPagesTheStoreRowsAndReopensOnTheActiveOnes()
        {
            using (var vam = Folder())
            {
                BuildStore(vam);
                // With 4 results per page, the 8 store rows take 2 pages.
                vam.Config("taltedex.optimization", "MorphStore.Panel", "MaxResults", "4");
                string output = vam.Run("load Saves/scene/Two.json", "frames 10", "morphs Person All", "screen",
                    "click Only Show Active", "screen", "click >", "screen", "morphs Person All", "screen",
                    "morphs Person All nose", "click Only Show Active", "screen");
                // Each piece after the first starts with one screen and runs on through the log of
                // the commands after it. So screens[1] also holds the log of the click that
                // follows it.
                string[] screens = output.Split("> --- screen ---");
                // DefaultToActiveOnOpen: the scene's two morphs, no pager.
                Assert.Contains("cat='All' active=True filter='' -> 2 laid out, window 1..1/1 pages", screens[0]);
                Assert.Equal("Only Show Active|1|Wide Hips|Big Nose", Lines(screens[1]));
                // All 8 rows listed, 4 laid out on page 1 of 2.
                Assert.Contains("active=False filter='' -> 4 laid out, window 1..1/2 pages", screens[1]);
                Assert.Equal("Only Show Active|<|1|>|Wide Hips|Long Legs|Thin Waist|Brow Up", Lines(screens[2]));
                Assert.Equal("Only Show Active|<|2|>|Smile|Big Nose|Nose Width|Arm Up", Lines(screens[3]));
                // A row is materialized once shown, not when listed.
                Assert.DoesNotContain("ArmUp.vmi", screens[1]);
                Assert.Contains("materialized on demand: Alice.Morphs.1:/" + F + "Alice/ArmUp.vmi", screens[2]);
                // Reopening the panel goes back to active rows only.
                Assert.Equal("Only Show Active|1|Wide Hips|Big Nose", Lines(screens[4]));
                // The search filter on the store rows.
                Assert.Equal("Only Show Active|1|Big Nose|Nose Width", Lines(screens[5]));
            }
        }

        // The morphs panel's lines of a screen (the overlay's come before).
        private static string Lines(string screen)
        {
            // Both markers must be in the piece: IndexOf gives -1 otherwise, and Substring throws.
            int start = screen.IndexOf("Only Show Active");
            return string.Join("|", screen.Substring(start, screen.IndexOf("> --- end ---") - start).Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries));
        }
    }
}
