using CALDAVO.Config;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;

namespace CALDAVO
{
    /// <summary>
    /// Carries scan progress counts for OnScanned subscribers.
    /// </summary>
    public class ScanUpdateArgs : EventArgs
    {
        public int scanned;
        public int found;
        public ScanUpdateArgs(int scanned, int found)
        {
            this.scanned = scanned;
            this.found = found;
        }
    }
    public delegate void ScanUpdateHandler(object sender, ScanUpdateArgs e);
    public class NetworkManager
    {
        static private ConcurrentBag<String> _IXSAVIOServerAddressList = new ConcurrentBag<string>();
        private int _portNo = 32123;
        /// <summary>
        /// One ping task per host octet 1 to 254; the loop runs while i is below this value.
        /// </summary>
        private const int TOTAL_INSTANCES = 255;
        private static int ttl = 255;

        public object Iplocker = new object();
        private int _nextIp = 0;
        /// <summary>
        /// Hands out host octets under a lock so concurrent ping tasks each get a distinct value,
        /// wrapping from 256 back to 0.
        /// </summary>
        private int nextIp
        {
            get
            {
                lock (Iplocker)
                {
                    if (_nextIp == 256)
                        _nextIp = 0;
                    return _nextIp++;
                }
            }
        }


        public event ScanUpdateHandler OnScanned;

        IXSAVIOSettings settings = IXSAVIOSettings.Instance;

        public NetworkManager(int portNo)
        {
            this._portNo = portNo;
        }

        /// <summary>
        /// Clears earlier results, then pings every host of each local /24 prefix; replying
        /// addresses collect in the shared bag.
        /// </summary>
        public void ScanNetwork()
        {
            // A ConcurrentBag has no Clear in this framework, so items are taken out one by one.
            while (!_IXSAVIOServerAddressList.IsEmpty)
            {
                String discarded;
                _IXSAVIOServerAddressList.TryTake(out discarded);
            }

            int scanned = 0;
            List<String> networkRanges = GetNetworkRange();
            foreach (String ip in networkRanges)
            {
                string partialAddress = ip + ".";
                PingOptions po = new PingOptions(ttl, true);
                ASCIIEncoding encoding = new ASCIIEncoding();
                byte[] data = encoding.GetBytes("IXSAVIO");

                var tasks = new List<Task>();
                lock (Iplocker)
                {
                    // Reset to 1 for each prefix so the 254 tasks take octets 1 through 254 and
                    // skip the network address 0.
                    _nextIp = 1;
                }
                for (int i = 1; i < NetworkManager.TOTAL_INSTANCES; ++i)
                {
                    
                    tasks.Add(Task.Run(async() => {
                        using (Ping p = new Ping())
                        {
                            // The octet comes from nextIp, not the loop variable, so tasks are not
                            // tied to their creation order.
                            string address = partialAddress + nextIp.ToString();
                            PingReply reply = await p.SendPingAsync(address, settings.PingTimeout, data, po);

                            if (reply.Status == IPStatus.Success)
                            {

                                _IXSAVIOServerAddressList.Add(reply.Address.ToString());
                            }
                            OnScanned?.Invoke(this, new ScanUpdateArgs(Interlocked.Increment(ref scanned), _IXSAVIOServerAddressList.Count));

                        }
                    }));
                }
                // Each prefix finishes before the next starts, because the shared counter is reset
                // per prefix.
                Task.WaitAll(tasks.ToArray());
            }
        }

        /// <summary>
        /// Tries the PIN handshake against each found address in turn and returns the first that
        /// succeeds, or "404" when none does or on any error.
        /// </summary>
        public async Task<String> TestConnection(String PIN)
        {
            try
            {
                foreach (string address in this.ServerAddressList)
                {
                    try
                    {
                        var client = UDPClient.ConnectTo(address, this._portNo);
                        var success = await client.HandshakeSuccess(PIN);
                        if (success)
                        {
                            return address;
                        }
                    }
                    catch { }
                }
                return "404";
            } catch
            {
                return "404";
            }
        }

        private static List<String> GetNetworkRange()
        {
            IPHostEntry host;
            List<String> localIP = new List<string>();
            host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    localIP.Add(Regex.Replace(ip.ToString(), @"\.\d+$", ""));
                }
            }
            return localIP;
        }

        public ConcurrentBag<String> ServerAddressList
        {
            get { return _IXSAVIOServerAddressList; }
            set { _IXSAVIOServerAddressList = value; }
        }
    }
}
