using CALDAVO.Video;
using Xunit;

namespace CALDAVO.Tests
{
    public class VideoBufferTests
    {
        [Fact]
        public void CompletesOnceTheRecordedLengthIsAddedWithTheBytesInOrder()
        {
            var buffer = new VideoBuffer(2, 4);
            int completed = 0;
            buffer.Complete += (sender, e) => completed++;

            buffer.AddFrame(new byte[] { 1, 2 });
            // With two of the four bytes added, Complete must not fire yet.
            Assert.Equal(0, completed);
            buffer.AddFrame(new byte[] { 3, 4 });

            // Reaching four bytes fires it exactly once.
            Assert.Equal(1, completed);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, buffer.GetStream);
        }
    }
}
