/*
 * Tests the panel that replaces the native list of a person's plugins, and the favorites file it
 * keeps on disk. Folder loads a scene whose Person has one script from a package and one loose
 * script. The tests read the panel through Screens, which turns each screen into trimmed lines,
 * and through After, which returns the line following a label, such as a script's parameter count.
 * They check the listing, removing a plugin, the native panel when the feature is off, a starred
 * plugin found again in a newer package version that moved the script, and favorites shown as
 * missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Taltedex.Tests
{
    public class PluginPanelTests
    {
        private const string TimerUrl = "Alice.Tools.1:/Custom/Scripts/Alice/Timer.cs";
        private const string GlowUrl = "Custom/Scripts/Bob/Glow.cs";
        /// <summary>
        /// Timer registers three floats and Glow registers one; these are the counts the panel
        /// shows on the line after each script name.
        /// </summary>
        private const string Timer = "namespace Alice { public class Timer : MVRScript { public override void Init() {"
            + " RegisterFloat(new JSONStorableFloat(\"speed\", 1f, 0f, 5f)); RegisterFloat(new JSONStorableFloat(\"delay\", 0f, 0f, 9f));"
            + " RegisterFloat(new JSONStorableFloat(\"loops\", 1f, 1f, 9f)); } } }";
        private const string Glow = "public class Glow : MVRScript { public override void Init() { RegisterFloat(new JSONStorableFloat(\"glow\", 1f, 0f, 1f)); } }";

        // A person with two plugins, one from a package.
        private static VamFolder Folder()
        {
            return new VamFolder()
                .Var("Alice.Tools.1", "Custom/Scripts/Alice/Timer.cs", Timer)
                .File(GlowUrl, Glow)
                .File("Saves/scene/Plugins.json", "{\"atoms\": [{\"id\": \"Person\", \"type\": \"Person\", \"on\": \"true\", \"storables\": ["
                    + "{\"id\": \"PluginManager\", \"plugins\": {\"plugin#0\": \"" + TimerUrl + "\", \"plugin#1\": \"" + GlowUrl + "\"}}]}]}");
        }

        // The text lines of each `screen` in the host's output, trimmed (each line ends in '\n': the split's last entry is not a line).
        internal static List<List<string>> Screens(string output)
        {
            // TrimEntries lets List.Contains match a line by its text alone, whatever its
            // indentation.
            return VamFolder.Screens(output).Select(s => s.Split('\n', StringSplitOptions.TrimEntries).SkipLast(1).ToList()).ToList();
        }

        /// <summary>
        /// Returns the line after the first exact match, or null when the label is absent or is the
        /// last line, so a missing label fails Assert.Equal instead of throwing.
        /// </summary>
        private static string After(List<string> lines, string line) { int i = lines.IndexOf(line); return i >= 0 && i + 1 < lines.Count ? lines[i + 1] : null; }

        [Fact]
        public void PanelShowsEachPluginWithItsScriptsAndParamCountsAndTrashRemovesOne()
        {
            using (var vam = Folder())
            {
                // The second screen is taken after click remove, which must leave Glow listed and
                // Timer gone.
                string output = vam.Run("load Saves/scene/Plugins.json", "frames 10", "plugins Person", "screen", "click remove", "screen");
                List<List<string>> screens = Screens(output);
                List<string> panel = screens[0];
                Assert.Contains(TimerUrl, panel);
                Assert.Contains(GlowUrl, panel);
                Assert.Equal("3", After(panel, "Timer"));
                Assert.Equal("1", After(panel, "Glow"));
                // The replacement panel shows neither the native Add Plugin button nor the
                // plugin#N slot labels.
                Assert.DoesNotContain("Add Plugin", panel);
                Assert.DoesNotContain(panel, l => l.StartsWith("plugin#"));

                Assert.DoesNotContain(TimerUrl, screens[1]);
                Assert.Contains(GlowUrl, screens[1]);
            }
        }

        [Fact]
        public void DisabledLeavesTheNativePanel()
        {
            using (var vam = Folder().Config("taltedex.ui", "PluginPanel", "Enabled", "false"))
            {
                List<string> panel = Screens(vam.Run("load Saves/scene/Plugins.json", "frames 10", "plugins Person", "screen"))[0];
                Assert.Contains("Add Plugin", panel);
                // The native panel lists each slot as its plugin# key, two spaces, then the URL.
                Assert.Contains("plugin#0  " + TimerUrl, panel);
                // Add file... must be absent, because only the replacement panel shows it.
                Assert.DoesNotContain("Add file...", panel);
            }
        }

        [Fact]
        public void StarredPluginIsKeptAndFoundAgainInTheNextVersionOfItsPackage()
        {
            using (var vam = Folder())
            {
                vam.Run("load Saves/scene/Plugins.json", "frames 10", "plugins Person", "click star");
                string json = File.ReadAllText(vam.PathOf("taltedex-data/plugin-favorites.json"));
                // The favorite is stored by package name without a version and by its path inside
                // the package, so a later version can be matched.
                Assert.Contains("\"package\": \"Alice.Tools\"", json);
                Assert.Contains("\"path\": \"/Custom/Scripts/Alice/Timer.cs\"", json);

                // The new release moved the script to another folder.
                File.Delete(vam.PathOf("AddonPackages/Alice.Tools.1.var"));
                vam.Var("Alice.Tools.2", "Custom/Scripts/New/Timer.cs", Timer);
                // plugins session opens the panel without a person, and clicking the favorite must
                // find Timer.cs at its new path in Alice.Tools.2.
                List<List<string>> screens = Screens(vam.Run("plugins session", "screen", "click Alice.Tools / Timer.cs", "screen"));
                Assert.Contains("Alice.Tools / Timer.cs", screens[0]);
                Assert.Contains("Alice.Tools.2:/Custom/Scripts/New/Timer.cs", screens[1]);
                // The resolved script is loaded, as its three parameters show.
                Assert.Equal("3", After(screens[1], "Timer"));
            }
        }

        [Fact]
        public void FavoriteWithoutASingleFileOfItsNameIsShownMissing()
        {
            using (var vam = new VamFolder())
            {
                // Alice.Tools.2 holds two files named Timer.cs, so the name alone cannot pick one;
                // the Gone entry has no package and points at a file that does not exist.
                vam.Var("Alice.Tools.2", "Custom/Scripts/A/Timer.cs", Timer, "Custom/Scripts/B/Timer.cs", Timer)
                   .File("taltedex-data/plugin-favorites.json", "{\"version\": 1, \"favorites\": ["
                       + "{\"label\": \"Alice.Tools\", \"package\": \"Alice.Tools\", \"path\": \"/Custom/Scripts/Alice/Timer.cs\"},"
                       + "{\"label\": \"Gone\", \"path\": \"Custom/Scripts/Gone.cs\"}]}");
                List<string> panel = Screens(vam.Run("plugins session", "screen"))[0];
                // A packaged favorite is shown missing under its package label and file name,
                // while a loose one is shown under its label alone.
                Assert.Contains("Alice.Tools / Timer.cs (missing)", panel);
                Assert.Contains("Gone (missing)", panel);
            }
        }
    }
}
