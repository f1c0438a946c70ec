using System.Drawing;
using System.IO;
using CALDAVO.Video;
using Xunit;

namespace CALDAVO.Tests
{
    public class HookerTests
    {
        [Fact]
        public void EachFrameIsSavedTurnedHalfWayRound()
        {
            // On Linux these names are plain file names in the working folder.
            string[] paths = { @"C:\TestFootage\look-ma.bmp", @"C:\TestFootage\look-ma2.bmp" };
            for (int frame = 0; frame < 2; frame++)
            {
                // Deleting first keeps stale files from an earlier run from passing the checks.
                File.Delete(paths[frame]);
                byte[] data = new byte[640 * 480 * 3];
                data[0] = 10; data[1] = 20; data[2] = (byte)(30 + frame); // first pixel, stored B, G, R
                Hooker.Instance.HookIntoVirtualDevice(data);
            }

            for (int frame = 0; frame < 2; frame++)
            {
                using (var image = new Bitmap(paths[frame]))
                {
                    Assert.Equal(new Size(640, 480), image.Size);
                    // Turned half way round, the first stored pixel lands bottom-right; red 30 or
                    // 31 shows which frame reached which file.
                    Assert.Equal(Color.FromArgb(30 + frame, 20, 10).ToArgb(), image.GetPixel(639, 479).ToArgb());
                    Assert.Equal(Color.Black.ToArgb(), image.GetPixel(0, 0).ToArgb());
                }
            }
        }
    }
}
