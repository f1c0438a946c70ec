/*
 * Event-argument types for video chunks received over UDP. The first carries a chunk of bytes
 * together with the chunk size and the total byte count; the setup variant carries only the two
 * sizes, announcing a transfer before its data arrives.
 */
using System;

namespace CALDAVO.Video
{
    public class UDPVideoEventArgs : System.EventArgs
    {
        protected byte[] data;
        protected int bytesRecorded;
        protected int bufferSize;

        public UDPVideoEventArgs(byte[] Data, int ChunkSize, int BytesRecorded)
        {
            // The array is stored without copying, so the caller must not reuse it while handlers
            // still read it.
            data = Data; bufferSize = ChunkSize; bytesRecorded = BytesRecorded;
        }

        public byte[] GetData
        {
            get
            {
                return data;
            }
        }

        public int GetBufferSize
        {
            get
            {
                return bufferSize;
            }
        }
        public int GetBytesRecorded
        {
            get
            {
                return bytesRecorded;
            }
        }
    }

    public class UDPVideoSetupEventArgs : System.EventArgs
    {
        protected int bytesRecorded;
        protected int bufferSize;

        public UDPVideoSetupEventArgs(int ChunkSize, int BytesRecorded)
        {
            bufferSize = ChunkSize; bytesRecorded = BytesRecorded;
        }

        public int GetBufferSize
        {
            get
            {
                return bufferSize;
            }
        }
        public int GetBytesRecorded
        {
            get
            {
                return bytesRecorded;
            }
        }
    }
}
