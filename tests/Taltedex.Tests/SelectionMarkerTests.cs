/*
 * Checks that the selection marker moves to each selected atom's position, hides when nothing is
 * selected, and stays off when switched off. A second class checks that the dump key writes the UI
 * canvas tree with its texts. The scene places Person and Lamp at distinct control positions, so
 * each log line can be tied to one atom.
 */
using Xunit;

namespace Taltedex.Tests
{
    public class SelectionMarkerTests
    {
        private static VamFolder Folder()
        {
            return new VamFolder().File("Saves/scene/Two.json", "{\"atoms\": ["
                + "{\"id\": \"Person\", \"type\": \"Person\", \"on\": \"true\", \"storables\": [{\"id\": \"control\", \"position\": {\"x\": \"0\", \"y\": \"0\", \"z\": \"1\"}}]},"
                + "{\"id\": \"Lamp\", \"type\": \"InvisibleLight\", \"on\": \"true\", \"storables\": [{\"id\": \"control\", \"position\": {\"x\": \"2\", \"y\": \"1.5\", \"z\": \"0\"}}]}]}");
        }

        [Fact]
        public void MarkerFollowsTheSelectionAndHidesWithoutOne()
        {
            using (var vam = Folder())
            {
                // The last select names no atom, and the marker is expected to hide after it.
                string output = vam.Run("load Saves/scene/Two.json", "frames 10", "select Person", "select Lamp", "select");
                int person = output.IndexOf("[SelectionMarker] on Person at (0, 0, 1)");
                int lamp = output.IndexOf("[SelectionMarker] on Lamp at (2, 1.5, 0)");
                // Comparing indexes checks order as well as presence: a missing line gives -1 and
                // fails, and the output becomes the failure message.
                Assert.True(person >= 0 && lamp > person, output);
                Assert.True(output.IndexOf("[SelectionMarker] hidden") > lamp, output);
            }
        }

        [Fact]
        public void SwitchedOffMarkerIsNotShown()
        {
            using (var vam = Folder().Config("taltedex.ui", "SelectionMarker", "Enabled", "false"))
                Assert.DoesNotContain("[SelectionMarker] on", vam.Run("load Saves/scene/Two.json", "frames 10", "select Person"));
        }
    }

    public class UiTreeDumpTests
    {
        [Fact]
        public void DumpKeyWritesTheCanvasTreesWithTheirTexts()
        {
            using (var vam = new VamFolder().Config("taltedex.ui", "UiTreeDump", "Enabled", "true"))
            {
                string output = vam.Run("plugins session", "key F9");
                int dump = output.IndexOf("[UiTreeDump] UI tree");
                Assert.True(dump >= 0, output);
                // Searching only after the dump header keeps earlier output from satisfying the
                // check.
                Assert.Contains("+ taltedex-pluginpanel", output.Substring(dump));
                Assert.Contains("\"Add file...\"", output.Substring(dump));
            }
        }
    }
}
