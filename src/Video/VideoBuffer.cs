/*
 * Reassembles one video transfer of a known total length from chunks added in order. The
 * constructor allocates the whole array up front, AddFrame appends each chunk at the running
 * offset, and the Complete event fires once the offset reaches the total.
 */
using System;

namespace CALDAVO.Video
{
    public class VideoBuffer
    {
        protected byte[] buffer;
        protected int chunkSize;
        protected int bytesRecorded;
        protected int offset;

        public event EventHandler Complete;

        public VideoBuffer(int ChunkSize, int BytesRecorded)
        {
            chunkSize = ChunkSize; bytesRecorded = BytesRecorded; buffer = new byte[BytesRecorded];
        }

        public void AddFrame(byte[] data)
        {

            // Example: a total of 3000 bytes fed 1024, 1024 and 952 bytes reaches offset 3000 on
            // the third call, which raises Complete; a chunk running past the end makes BlockCopy
            // throw.
            Buffer.BlockCopy(data, 0, buffer, offset, data.Length);
            offset += data.Length;

            if (offset >= bytesRecorded)
            {
                Complete?.Invoke(this, System.EventArgs.Empty);
            }
        }

        public byte[] GetStream
        {
            get
            {
                return buffer;
            }
        }
        public int GetBytesRecorded
        {
            get
            {
                return bytesRecorded;
            }
        }
        public int GetOffset
        {
            get
            {
                return offset;
            }
        }
        protected virtual void OnComplete(EventArgs e)
        {
            Complete?.Invoke(this, e);
        }
    }
}
