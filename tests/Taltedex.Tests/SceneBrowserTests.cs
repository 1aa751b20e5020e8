/*
 * Drives the host through the scene browser to check paging, search, the per-creator filter and
 * the filter zone's layout. Library builds three loose scenes, one loose person save, and two
 * packages with two scenes each, one of which also holds a person save. The first two tests send
 * browser commands and read each screen capture in order. The third calls FilterZone directly on
 * two FileBrowser components and measures their file lists.
 */
using Xunit;

namespace Taltedex.Tests
{
    public class SceneBrowserTests
    {
        /// <summary>
        /// Minimal scene JSON with no atoms, since these tests look only at file names and counts.
        /// </summary>
        private const string Scene = "{\"atoms\": []}";

        private static VamFolder Library()
        {
            return new VamFolder()
                .File("Saves/scene/Loose1.json", Scene).File("Saves/scene/Loose2.json", Scene).File("Saves/scene/Loose3.json", Scene)
                .File("Saves/person/Me.json", Scene)
                .Var("Alice.Scenes.1", "Saves/scene/AliceA.json", Scene, "Saves/scene/AliceB.json", Scene, "Saves/person/AliceP.json", Scene)
                .Var("Bob.Scenes.2", "Saves/scene/BobA.json", Scene, "Saves/scene/BobB.json", Scene);
        }

        [Fact]
        public void PagesSearchesAndFiltersByCreatorThroughThePatchedBrowser()
        {
            using (var vam = Library().File("Saves/scene/Loose4.json", Scene).File("Saves/scene/Loose4.json.hide", ""))
            {
                // The four screen commands give four captures in order: the full listing, the
                // alice search, page 2 after reopening with the trailing 2, and the Bob filter.
                string output = vam.Run("browse Saves/scene", "screen", "search alice", "screen", "search",
                    "browse Saves/scene 2", "page 2", "screen", "click Bob (2)", "screen");
                var screens = VamFolder.Screens(output);
                Assert.Contains("[SceneBrowser] active.", output);

                // Seven scenes: Loose1-3, AliceA and AliceB, BobA and BobB.
                Assert.Contains("1-7 of 7", screens[0]);
                Assert.Contains("Local (3)", screens[0]);   // the hidden Loose4.json is neither listed nor counted
                Assert.Contains("1-2 of 2", screens[1]);
                Assert.DoesNotContain("BobA.json", screens[1]);
                // Page 2 spanning items 3-4 means two items per page after the reopen.
                Assert.Contains("3-4 of 7", screens[2]);
                Assert.Contains("BobA.json", screens[2]);

                // A creator toggled on: only theirs, back on page 1.
                string filtered = screens[3];
                Assert.Contains("1-2 of 2", filtered);
                Assert.Contains("BobB.json", filtered);
                Assert.DoesNotContain("Loose1.json", filtered);
            }
        }

        [Fact]
        public void TheZoneIsRebuiltFromANewListingAndDropsAnAbsentCreator()
        {
            using (var vam = Library())
            {
                // Bob is filtered on in the scene listing before the person folder is opened. That
                // folder holds only Me.json and AliceP.json, so Bob has nothing there and both
                // files show.
                string output = vam.Run("browse Saves/scene", "click Bob (2)", "browse Saves/person", "screen");
                string person = VamFolder.Screens(output)[0];
                Assert.Contains("Alice (1)", person);
                Assert.Contains("Local (1)", person);
                Assert.DoesNotContain("Bob", person);
                Assert.Contains("1-2 of 2", person);
            }
        }

        [Fact]
        public void TheZoneGoingToAnotherBrowserGivesTheFirstItsViewBack()
        {
            var a = new UnityEngine.GameObject("A", typeof(UnityEngine.Canvas)).AddComponent<uFileBrowser.FileBrowser>();
            var b = new UnityEngine.GameObject("B", typeof(UnityEngine.Canvas)).AddComponent<uFileBrowser.FileBrowser>();
            // Left edge of a browser's file list; while the zone is on that browser, it is
            // expected to push the edge right by 220.
            System.Func<uFileBrowser.FileBrowser, float> left = fb => ((UnityEngine.RectTransform)fb.filesScrollRect.transform).offsetMin.x;
            float start = left(a);
            Taltedex.Optimization.SceneBrowser.FilterZone.ActiveFor(a);
            Taltedex.Optimization.SceneBrowser.FilterZone.ActiveFor(b);
            Taltedex.Optimization.SceneBrowser.FilterZone.ActiveFor(a);
            Assert.Equal(start + 220f, left(a));   // shifted once, not twice
            Assert.Equal(start, left(b));
        }
    }
}
