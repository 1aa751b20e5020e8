/*
 * Drives the host through startup, scene loads, key presses and clicks, then reads its screen
 * dumps to check the loading overlay, control panel and scene inspector. SceneFolder builds one
 * Party scene whose contents set the totals the overlay must reach: five atoms, two persons, three
 * images, four morphs, one sound and one bundle. The sound path is a parameter, so one test can
 * point it at a file that does not exist. Each screen command in a Run adds one entry to
 * VamFolder.Screens, so screens[n] is the n-th screen command in that run.
 */
using System.IO;
using Xunit;

namespace Taltedex.Tests
{
    /// <summary>Taltedex UI's loading overlay, control panel and scene inspector, read from the host's screen.</summary>
    public class OverlayTests
    {
        /// <summary>
        /// One 4 by 4 image is written for all three image files.
        /// </summary>
        private static readonly byte[] Png = ImageLoaderTests.Png(4, 4);

        /// <summary>
        /// Each person carries two morphs and two texture URLs; only the face image name varies, so
        /// persons can point at different or absent face files.
        /// </summary>
        private static string Person(string id, string face)
        {
            return "{\"id\": \"" + id + "\", \"type\": \"Person\", \"on\": \"true\", \"storables\": [" +
                "{\"id\": \"geometry\", \"clothing\": [], \"hair\": [], \"morphs\": [{\"uid\": \"m1\", \"name\": \"Smile\", \"value\": \"0.5\"}, {\"uid\": \"m2\", \"name\": \"Brow\", \"value\": \"0.2\"}]}," +
                "{\"id\": \"textures\", \"faceDiffuseUrl\": \"Custom/Images/" + face + ".png\", \"bodyDiffuseUrl\": \"Custom/Images/body.png\"}]}";
        }

        // Two persons, a light, a sound, an asset bundle; three images.
        private static VamFolder SceneFolder(string sound)
        {
            var vam = new VamFolder();
            // Only face, face2 and body are written, so a person built with any other face name
            // points at an image that does not exist.
            foreach (var image in new[] { "face", "face2", "body" }) vam.Bytes("Custom/Images/" + image + ".png", Png);
            vam.File("Custom/Sounds/a.mp3", "ID3 sound").File("Custom/Assets/x.assetbundle", "UnityFS bundle");
            vam.File("Saves/scene/Party.json", "{\"atoms\": [" + Person("Person", "face") + ", " + Person("Person#2", "face2") + "," +
                "{\"id\": \"Light1\", \"type\": \"InvisibleLight\", \"on\": \"true\", \"storables\": []}," +
                "{\"id\": \"Sound\", \"type\": \"AudioSource\", \"on\": \"true\", \"storables\": [{\"id\": \"AudioSource\", \"clip\": \"" + sound + "\"}]}," +
                "{\"id\": \"Prop\", \"type\": \"CustomUnityAsset\", \"on\": \"true\", \"storables\": [{\"id\": \"asset\", \"assetUrl\": \"Custom/Assets/x.assetbundle\"}]}]}");
            return vam;
        }

        [Fact]
        public void StartupConsoleThenSceneLoadCountsToTotalsAndHides()
        {
            using (var vam = SceneFolder("Custom/Sounds/a.mp3"))
            {
                vam.File("Saves/scene/MeshedVR/default.json", "{\"atoms\": [{\"id\": \"Light1\", \"type\": \"InvisibleLight\", \"storables\": []}]}");
                vam.File("Saves/scene/Lost.json", "{\"atoms\": [" + Person("Person", "missing") + "]}");
                // Five screens: the startup console, the load just begun, the load finished, the
                // overlay gone after 90 more frames, and the Lost scene after 130 frames.
                var screens = VamFolder.Screens(vam.Run("screen", "frames 30", "load Saves/scene/Party.json", "screen", "frames 40", "screen", "frames 90", "screen",
                    "load Saves/scene/Lost.json", "frames 130", "screen"));
                Assert.Contains("TALTEDEX · VaM startup", screens[0]);
                Assert.Contains("[ok] Patched SuperController.LoadCo", screens[0]);
                Assert.Contains("[ok] Initial FileManager.Refresh completed", screens[0]);
                Assert.Contains("[ok] SuperController.Start completed", screens[0]);
                Assert.Contains("Scene Party", screens[1]);
                // Right after the load command the atom counter starts at 0 of 5, and the startup
                // text is already gone.
                Assert.Contains("Atoms 0 / 5", screens[1]);
                Assert.DoesNotContain("VaM loading...", screens[1]);
                // Objects counts the three atoms that are not persons, Morphs is two per person,
                // and Images reaches 3 because both persons share body.png.
                foreach (var line in new[] { "Scene load completed", "Atoms 5 / 5", "Persons 2 / 2", "Objects 3 / 3", "Images 3 / 3", "Morphs 4 / 4", "Sounds 1 / 1", "Bundles 1 / 1" })
                    Assert.Contains(line, screens[2]);
                // Once the load completes the overlay hides and the screen is empty.
                Assert.Equal(string.Empty, screens[3]);
                Assert.Equal(string.Empty, screens[4]);   // a missing image is never counted processed: the empty queue ends the image work
            }
        }

        [Fact]
        public void ToggleKeyShowsDetailWithRuntimeLogAndShiftHides()
        {
            using (var vam = SceneFolder("Custom/Sounds/missing.mp3"))
            {
                // Q shows the detail panel 8 frames into the load; LeftShift+Q hides it again,
                // checked two frames later.
                var screens = VamFolder.Screens(vam.Run("load Saves/scene/Party.json", "frames 8", "key Q", "frames 12", "screen", "key LeftShift+Q", "frames 2", "screen"));
                Assert.Contains("[ok] VaM startup completed", screens[0]);
                Assert.Contains("[info] Manual detail panel visible", screens[0]);
                // The runtime log shows the error for the missing sound file given to SceneFolder.
                Assert.Contains("[error] Error loading audio clip Custom/Sounds/missing.mp3", screens[0]);
                Assert.Equal(string.Empty, screens[1]);
            }
        }

        [Fact]
        public void SceneOverlayHidesAfterMaxSeconds()
        {
            using (var vam = SceneFolder("Custom/Sounds/a.mp3"))
            {
                // With a 0.05 second limit, the scene overlay must already be gone by the screen
                // taken after 8 frames.
                vam.Config("taltedex.ui", "General", "SceneOverlayMaxSeconds", "0.05");
                var screens = VamFolder.Screens(vam.Run("load Saves/scene/Party.json", "frames 8", "screen"));
                Assert.DoesNotContain("Scene Party", screens[0]);
            }
        }

        [Fact]
        public void BackgroundFallsBackToLegacyFolderThenNone()
        {
            using (var vam = SceneFolder("Custom/Sounds/a.mp3"))
            {
                // Only the legacy folder holds files, one PNG and one text file; old.png being
                // chosen shows the text file is passed over.
                vam.Bytes("vb-background/old.png", Png).File("vb-background/notes.txt", "not an image");
                string output = vam.Run("load Saves/scene/Party.json", "frames 2");
                Assert.Contains("falling back to old 'vb-background'", output);
                Assert.Contains("Background: old.png", output);
                // With the legacy folder removed as well, no background line appears but the scene
                // overlay still shows.
                Directory.Delete(vam.PathOf("vb-background"), true);
                output = vam.Run("load Saves/scene/Party.json", "frames 2", "screen");
                Assert.DoesNotContain("Background", output);
                Assert.Contains("Scene Party", output);
            }
        }

        [Fact]
        public void ControlPanelSwitchWritesConfigAndFlagsRestart()
        {
            using (var vam = new VamFolder())
            {
                // Q with no scene loaded opens the control panel; the switch is clicked three
                // times, so it ends off, and Close hides the panel.
                var screens = VamFolder.Screens(vam.Run("key Q", "frames 12", "screen", "click PluginPanel/Enabled", "screen",
                    "click PluginPanel/Enabled", "screen", "click PluginPanel/Enabled", "click Close", "screen"));
                Assert.Contains("TALTEDEX CONTROL PANEL", screens[0]);
                Assert.Contains("Taltedex UI 0.5.4", screens[0]);
                Assert.Contains("Taltedex UI  0.5.4  Taltedex.UI.dll", screens[0]);
                Assert.Contains("INTERFACE OPTIONS", screens[0]);
                // Nothing is pending when the panel opens, so the restart notice is absent.
                Assert.DoesNotContain("applies at next startup", screens[0]);
                Assert.Contains("off  Replaces the native Plugins panel", screens[1]);
                Assert.Contains("applies at next startup", screens[1]);
                Assert.Contains("1 change(s) pending", screens[1]);
                // Clicking the switch back to its starting value clears the pending change and its
                // notice.
                Assert.DoesNotContain("applies at next startup", screens[2]);
                Assert.Equal(string.Empty, screens[3]);
                string cfg = File.ReadAllText(vam.PathOf("BepInEx/config/taltedex.ui.cfg"));
                // The regex allows no section header between [PluginPanel] and the Enabled line,
                // so the value must be written inside that section.
                Assert.Matches(@"\[PluginPanel\][^\[]*\nEnabled = false", cfg);
            }
        }

        [Fact]
        public void SceneInspectorSearchesPagesAndLoadsAScene()
        {
            using (var vam = SceneFolder("Custom/Sounds/a.mp3"))
            {
                vam.Config("taltedex.ui", "General", "SceneInspector", "true");
                // Adds ten scenes with no atoms and ten Beach files; together with Party they make
                // the 21 scenes indexed.
                for (int i = 0; i < 10; i++) vam.File("Saves/scene/Empty" + i + ".json", "{\"atoms\": []}").File("Saves/scene/Beach" + i + ".json", "{}");
                var screens = VamFolder.Screens(vam.Run("load Saves/scene/Party.json", "frames 90", "key Q", "frames 12", "screen",
                    "type empty", "screen", "click Next", "screen", "click Empty9", "frames 12", "screen"));
                Assert.Contains("ATOMS (5)", screens[0]);
                Assert.Contains("LIGHTS (1)\n  Light1  InvisibleLight  on", screens[0]);
                // The page count follows the filter: three pages for all 21 scenes and two for the
                // 10 matches.
                Assert.Contains("page 1 / 3", screens[0]);
                Assert.Contains("21 scenes indexed\nBeach0", screens[0]);
                // Typing empty matches Empty0 to Empty9, so the filter ignores case and leaves out
                // the Beach files.
                Assert.Contains("21 scenes indexed, 10 match\nEmpty0", screens[1]);
                Assert.Contains("page 1 / 2", screens[1]);
                Assert.Contains("page 2 / 2", screens[2]);
                Assert.Contains("Empty9", screens[2]);
                // Page 2 holds Empty9 but not Empty0, so Next moves the window instead of adding
                // to the list.
                Assert.DoesNotContain("Empty0", screens[2]);
                // Clicking a result loads that scene, and the overlay then names it.
                Assert.Contains("Scene Empty9", screens[3]);
            }
        }
    }
}
