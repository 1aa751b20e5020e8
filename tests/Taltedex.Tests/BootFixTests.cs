/*
 * Runs the host twice on a folder with one package holding one script: the first launch must
 * report unsized indexes and write an entry count of 2 to the boot-sizes cache file, and the
 * second launch must read that count back to pre-size its index.
 */
using System.IO;
using Xunit;

namespace Taltedex.Tests
{
    public class BootFixTests
    {
        [Fact]
        public void FirstBootRecordsTheSizesAndTheSecondPreSizesFromThem()
        {
            using (var vam = new VamFolder().Var("Alice.Outfits.1", "Custom/Scripts/A.cs", "// a"))
            {
                string first = vam.Run();
                Assert.Contains("[BootFix] indexes not pre-sized (first launch", first);
                Assert.Contains("pathFile=2", File.ReadAllText(vam.PathOf("taltedex-cache/boot-sizes.txt")));

                string second = vam.Run();
                Assert.Contains("[BootFix] indexes pre-sized from the previous run (pathToVarFileEntry : 2 entrees)", second);
            }
        }
    }
}
