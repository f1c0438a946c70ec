using NAudio.Wave;
using System;
using System.IO;
using System.Net.Sockets;

namespace CALDAVO.Audio
{
    /// <summary>
    /// Captures what the computer plays and sends it to the server's audio port over UDP,
    /// optionally writing it to a .wav file beside the program as well.
    /// </summary>
    public class Broadcast
    {
        private UdpClient UDP = new UdpClient();
        private WasapiLoopbackCapture capture;
        private WaveFileWriter writer;
        private string serverHostName;
        private int portNo;
        private bool saveToDisk;

        public Broadcast(string serverHostName, int portNo, bool saveToDisk)
        {
            this.serverHostName = serverHostName;
            this.portNo = portNo;
            this.saveToDisk = saveToDisk;
        }

        /// <summary>
        /// Starts capturing; each captured buffer goes to the server as one datagram.
        /// </summary>
        public void StartCapturing()
        {
            UDP.Connect(serverHostName, portNo);
            capture = new WasapiLoopbackCapture();
            if (saveToDisk)
            {
                writer = new WaveFileWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "broadcast.wav"), capture.WaveFormat);
            }
            capture.DataAvailable += Capture_DataAvailable;
            capture.StartRecording();
        }

        private void Capture_DataAvailable(object sender, WaveInEventArgs e)
        {
            UDP.Send(e.Buffer, e.BytesRecorded);
            writer?.Write(e.Buffer, 0, e.BytesRecorded);
        }

        /// <summary>
        /// Stops the capture, waiting for its thread to end, then closes the file and the socket.
        /// </summary>
        public void StopCapturing()
        {
            capture.Dispose();
            writer?.Dispose();
            UDP.Close();
        }
    }
}
