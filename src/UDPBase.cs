using System;
using System.Text;
using System.Threading.Tasks;
using System.Net.Sockets;

namespace CALDAVO
{
    /// <summary>
    /// Base for UDP endpoints; each instance owns one UdpClient, created unbound.
    /// </summary>
    public abstract class UDPBase
    {
        protected UdpClient UDP;
        protected UDPBase() { this.UDP = new UdpClient(); }

        /// <summary>
        /// One received datagram: its decoded text and who sent it.
        /// </summary>
        public class Received
        {
            public string Message;
            public System.Net.IPEndPoint Sender;
        }

        /// <summary>
        /// Waits for one datagram and decodes it as ASCII, so bytes above 127 become '?'.
        /// </summary>
        public async Task<Received> Receive()
        {
            var result = await UDP.ReceiveAsync();
            return new Received()
            {
                Message = System.Text.Encoding.ASCII.GetString(result.Buffer, 0, result.Buffer.Length),
                Sender = result.RemoteEndPoint
            };
        }
    }
}
