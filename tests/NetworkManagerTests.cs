using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CALDAVO.Tests
{
    /// <summary>
    /// Runs only inside the loopback-only network namespace that tests/run.sh makes.
    /// </summary>
    public class NetworkManagerTests
    {
        [Fact]
        public void ScanFindsLoopbackReportsProgressAndStartsAfreshEachTime()
        {
            var manager = new NetworkManager(32123);
            var scanned = new List<int>();
            var found = new List<int>();
            // Locked in case progress arrives from several threads at once.
            manager.OnScanned += (sender, e) => { lock (scanned) { scanned.Add(e.scanned); found.Add(e.found); } };

            manager.ScanNetwork();
            int firstCount = manager.ServerAddressList.Count;
            manager.ScanNetwork();

            Assert.Contains("127.0.0.1", manager.ServerAddressList);
            // The same count after rescanning shows the list is rebuilt, not appended to.
            Assert.Equal(firstCount, manager.ServerAddressList.Count);
            // Each scan reports 254 times, once per host address.
            Assert.Equal(2 * 254, scanned.Count);
            Assert.Equal(254, scanned.Max());
            Assert.Equal(manager.ServerAddressList.Count, found.Max());
        }
    }
}
