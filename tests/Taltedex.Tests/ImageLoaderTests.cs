/*
 * Checks the image loader's queue across two loads of a scene whose textures storable points at
 * twenty valid PNGs and one bad file. On the first run nothing is cached yet, so all 21 images go
 * to the worker and the bad one is logged as not decodable. On the second run the 20 decoded
 * images are drained from the disk cache in one batch, and only the bad file goes back to the
 * worker. The second run is given far fewer frames, which shows that the corrupt file does not
 * hold up the rest of the queue.
 */
using System.Text;
using Xunit;

namespace Taltedex.Tests
{
    public class ImageLoaderTests
    {
        // The stand-in decoder reads a PNG's header only: signature, IHDR, width, height.
        internal static byte[] Png(int w, int h)
        {
            var b = new byte[33];
            new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52 }.CopyTo(b, 0);
            // Width and height are each cast to one byte, so only sizes up to 255 keep their
            // value; here the widths run from 8 to 27.
            b[19] = (byte)w; b[23] = (byte)h;
            return b;
        }

        [Fact]
        public void SecondLoadDrainsTheDiskCachedImagesAndACorruptImageDoesNotStallTheQueue()
        {
            using (var vam = new VamFolder())
            {
                // The scene has one bad URL plus twenty url entries, which makes the 21 images
                // counted on the first load.
                var textures = new StringBuilder("{\"id\": \"textures\", \"bad\": \"Custom/Images/bad.png\"");
                for (int i = 0; i < 20; i++)
                {
                    vam.Bytes("Custom/Images/t" + i + ".png", Png(8 + i, 4));
                    textures.Append(", \"url" + i + "\": \"Custom/Images/t" + i + ".png\"");
                }
                vam.File("Custom/Images/bad.png", "not an image")
                   .File("Saves/scene/a.json", "{\"atoms\": [{\"id\": \"Person\", \"type\": \"Person\", \"on\": \"true\", \"storables\": [" + textures + "}]}]}")
                   .Config("taltedex.optimization", "ImageLoader.Pool", "ParallelDecode", "false");

                string first = vam.Run("load Saves/scene/a.json", "frames 90");
                Assert.Contains("[ImageLoader] 0 images drained from cache (batch), 21 handed to the worker", first);
                Assert.Contains("Could not decode image Custom/Images/bad.png", first);

                string second = vam.Run("load Saves/scene/a.json", "frames 15");
                Assert.Contains("[ImageLoader] 20 images drained from cache (batch), 1 handed to the worker", second);
            }
        }
    }
}
