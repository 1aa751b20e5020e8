/*
 * Boots the host on an empty VaM folder and checks module start-up: which modules skip themselves
 * and why, the started count, start order, and the summary written at quit. It then checks that a
 * module switch and the General master switch keep modules off.
 */
using System.IO;
using Xunit;

namespace Taltedex.Tests
{
    public class StartTests
    {
        [Fact]
        public void ModulesStartInOrderAndTheSummaryIsWrittenAtQuit()
        {
            using (var vam = new VamFolder())
            {
                string output = vam.Run("frames 2");
                // No morphstore.bin: MorphStore is inert and not counted; FileIndex is off by default.
                Assert.Contains("[MorphStore] self-disabled (target missing) — not counted.", output);
                Assert.Contains("[FileIndex] disabled by configuration.", output);
                Assert.Contains("Taltedex Optimization 0.5.4 (git 6dc34776, 2026-08-03): 8/10 modules started.", output);
                // Start order is read from where each module's active line falls in the output.
                Assert.True(output.IndexOf("[LazyItems] active") < output.IndexOf("[MemoryFix] active"));

                // Run returns only after the host has quit, so the summary file has already been
                // written here.
                string summary = File.ReadAllText(vam.PathOf("taltedex-cache/last-session.txt"));
                Assert.Contains("8/10 modules started.", summary);
                Assert.Contains("[LoadGate] 0 scene load(s) refused", summary);
                Assert.DoesNotContain("[MorphStore]", summary);
            }
        }

        [Fact]
        public void TheMasterSwitchAndAModuleSwitchKeepModulesOff()
        {
            using (var vam = new VamFolder())
            {
                vam.Config("taltedex.optimization", "LoadGate", "Enabled", "false");
                Assert.Contains("[LoadGate] disabled by configuration.", vam.Run());

                // The earlier LoadGate setting stays in the file; the master switch is then
                // expected to bring the count to 0/10.
                vam.Config("taltedex.optimization", "General", "Enabled", "false");
                string output = vam.Run();
                Assert.Contains("0/10 modules started (master switch OFF: General.Enabled = false).", output);
                Assert.Contains("[LazyItems] disabled by configuration.", output);
            }
        }
    }
}
