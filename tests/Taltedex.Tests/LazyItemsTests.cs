/*
 * Exercises lazy item creation: the clothing and hair catalog is indexed up front, but an item
 * object is made only when a scene, the panel or a wear command first needs it. Catalog builds two
 * versions of one package, some loose files and a scene that wears one piece by its internal id
 * and another by an old-version URL. The tests check which copy of a duplicate gets made and how
 * many items are made in all. They also check how the panel pages through the catalog with
 * MaxResults set to 2, and that the index is read from its cache until a new package appears.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Taltedex.Tests
{
    public class LazyItemsTests
    {
        private const string Dress1 = "Alice.Outfits.1:/Custom/Clothing/Female/Alice/Dress/Dress.vam";
        private const string Dress2 = "Alice.Outfits.2:/Custom/Clothing/Female/Alice/Dress/Dress.vam";

        private static string Vam(string kind, string name, string uid)
        {
            // Item JSON whose itemType is kind plus Female, so Clothing gives ClothingFemale; the
            // tags are the name in lower case, and every item, even one under Bob's folder, gets
            // Alice as creatorName.
            return "{\"itemType\": \"" + kind + "Female\", \"uid\": \"" + uid + "\", \"displayName\": \"" + name +
                   "\", \"creatorName\": \"Alice\", \"tags\": \"" + name.ToLower() + "\", \"isRealItem\": \"true\"}";
        }

        /// <summary>
        /// For example, Item("Dress") gives Custom/Clothing/Female/Alice/Dress/Dress.vam, the same
        /// path inside both Alice.Outfits packages.
        /// </summary>
        private static string Item(string name) { return "Custom/Clothing/Female/Alice/" + name + "/" + name + ".vam"; }

        // Five female clothing items (Dress in v1 and v2), two hair items; a scene wearing Top by its
        // internal id and Dress by its v1 uid.
        private static VamFolder Catalog()
        {
            return new VamFolder()
                .Var("Alice.Outfits.1", Item("Dress"), Vam("Clothing", "Dress", "alice-dress"), Item("Skirt"), Vam("Clothing", "Skirt", "alice-skirt"))
                .Var("Alice.Outfits.2", Item("Dress"), Vam("Clothing", "Dress", "alice-dress"), Item("Top"), Vam("Clothing", "Top", "alice-top"),
                     Item("Boots"), Vam("Clothing", "Boots", "alice-boots"), "Custom/Hair/Female/Alice/Tail/Tail.vam", Vam("Hair", "Tail", "alice-tail"))
                .File("Custom/Clothing/Female/Bob/Scarf/Scarf.vam", Vam("Clothing", "Scarf", "bob-scarf"))
                .File("Custom/Hair/Female/Bob/Bun/Bun.vam", Vam("Hair", "Bun", "bob-bun"))
                .File("Saves/scene/worn.json", "{\"atoms\": [{\"id\": \"Person\", \"type\": \"Person\", \"on\": \"true\", \"storables\": [{\"id\": \"geometry\", " +
                      "\"clothing\": [{\"id\": \"Custom/Clothing/Female/Old/Top/Top.vam\", \"internalId\": \"alice-top\", \"enabled\": \"true\"}, " +
                      "{\"id\": \"" + Dress1 + "\", \"internalId\": \"alice-dress\", \"enabled\": \"true\"}], \"hair\": []}]}]}")
                .Config("taltedex.optimization", "LazyItems.Panel", "MaxResults", "2");
        }

        [Fact]
        public void SceneItemsAreMadeOnDemandOnceThroughTheGetterAndTheDuplicateAnswersTheNewestVersion()
        {
            using (var vam = Catalog())
            {
                // The nobody wear asks for an id absent from the index and must fail with the two
                // logged lines checked below, with no NOT FOUND line.
                string output = vam.Run("load Saves/scene/worn.json", "frames 10", "clothing Person", "screen", "wear Person nobody",
                                        "wear Person Custom/Clothing/Female/Alice/Boots/Boots.vam");
                // Top is worn by internal id under a path that does not exist, yet it is made from
                // Alice.Outfits.2, the only package that holds it; Assert.Single shows it is made
                // once even though the load, the panel and the screen all reach it.
                Assert.Single(Regex.Matches(output, "item materialized on demand: Alice.Outfits.2:/Custom/Clothing/Female/Alice/Top/Top.vam"));
                Assert.Single(Regex.Matches(output, "item materialized on demand: " + Regex.Escape(Dress2)));
                // The scene names Dress by its v1 URL, but with deduplication on only the v2 copy
                // is made.
                Assert.DoesNotContain("materialized on demand: " + Dress1, output);
                // These two come from the scene load, Top and Dress; Boots is made later by the
                // wear, which brings the final count to three.
                Assert.Contains("2 clothing item(s), 0 hair item(s) made", output);
                // DefaultToActiveOnOpen: the panel opens on the worn pieces.
                Assert.Contains("Show: Active\nboots\ndress\nscarf\nskirt\ntop\n1\nDress\nAlice\nTop\nAlice\n", VamFolder.Screens(output)[0]);
                Assert.Contains("item without index entry: nobody", output);
                Assert.Contains("no item: nobody", output);
                // By its backup id (its path inside the package), as a scene saved from a loose copy asks.
                Assert.Contains("worn: Custom/Clothing/Female/Alice/Boots/Boots.vam", output);
                Assert.DoesNotContain("NOT FOUND", output);
                Assert.Contains("[LazyItems] 3 items materialized", output);
            }
        }

        [Fact]
        public void WithoutDedupTheOldCopyIsMadeAndThePanelListsBothCopies()
        {
            // With dedup off both Dress copies stay as separate entries, and with
            // DefaultToActiveOnOpen off the panel opens on All.
            using (var vam = Catalog().Config("taltedex.optimization", "LazyItems", "DedupCatalog", "false")
                                      .Config("taltedex.optimization", "LazyItems.Panel", "DefaultToActiveOnOpen", "false"))
            {
                string output = vam.Run("load Saves/scene/worn.json", "frames 10", "clothing Person");
                Assert.Contains("item materialized on demand: " + Dress1, output);
                // Six entries are the five distinct pieces plus the second Dress copy; MaxResults
                // still lays out only two of them.
                Assert.Contains("panel[clothing] show=All -> 2 laid out of 6", output);
            }
        }

        [Fact]
        public void ThePanelListsTheCatalogInAWindowThatSlidesAndATileNotYetMadeIsWornOnClick()
        {
            using (var vam = Catalog())
            {
                // The button names the current mode: clicking Show: Active turns to All, > goes to
                // page 2, clicking Scarf wears it, and clicking Show: All turns back to the worn
                // pieces.
                string output = vam.Run("load Saves/scene/worn.json", "frames 10", "clothing Person", "click Show: Active", "screen",
                                        "click >", "screen", "click Scarf", "click Show: All", "screen");
                var screens = VamFolder.Screens(output);
                Assert.Contains("panel[clothing] show=All -> 2 laid out of 5, window 1..1/3 pages", output);
                // Page 1 of All holds the first two names in alphabetical order, Boots and Dress.
                Assert.Contains("<\n1\n>\nBoots\nAlice\nDress\nAlice\n", screens[0]);
                // Scarf shows Alice as creator even though it is a loose file under Bob, because
                // Vam writes Alice for every item.
                Assert.Contains("<\n2\n>\nScarf\nAlice\nSkirt\nAlice\n", screens[1]);
                Assert.Contains("item materialized on demand: Custom/Clothing/Female/Bob/Scarf/Scarf.vam", output);
                // Back on Active, the newly worn Scarf sits beside Dress on page 1, which leaves
                // Top for the next page at two per page.
                Assert.Contains("<\n1\n>\nDress\nAlice\nScarf\nAlice\n", screens[2]);
                // Three items are made: Top and Dress by the scene, and Scarf by the click.
                Assert.Contains("[LazyItems] 3 items materialized", output);
            }
        }

        [Fact]
        public void TheIndexIsReadBackFromItsCacheUntilAPackageChanges()
        {
            using (var vam = Catalog())
            {
                // Six item files are Dress twice, Skirt, Top, Boots and the loose Scarf; they give
                // five panel entries once the two Dress copies fold into one.
                Assert.Contains("index Custom/Clothing/Female/: 6 item files, 5 panel entries (built)", vam.Run("load Saves/scene/worn.json", "frames 10"));
                Assert.Contains("index Custom/Clothing/Female/: 6 item files, 5 panel entries (read from cache)", vam.Run("load Saves/scene/worn.json", "frames 10"));
                // A third package version changes the package set, so the next run must build the
                // index again rather than read it from the cache.
                vam.Var("Alice.Outfits.3", Item("Dress"), Vam("Clothing", "Dress", "alice-dress"));
                string output = vam.Run("load Saves/scene/worn.json", "frames 10");
                Assert.Contains("index Custom/Clothing/Female/: 7 item files, 5 panel entries (built)", output);
                // The v1 reference in the scene now gets the newest copy, in version 3.
                Assert.Contains("item materialized on demand: Alice.Outfits.3:/Custom/Clothing/Female/Alice/Dress/Dress.vam", output);
            }
        }
    }
}
