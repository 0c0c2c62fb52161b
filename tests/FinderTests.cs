/*
 * Checks that a Finder discovers a running ConnectivityServer by broadcast, with the server's name
 * and address. Find switches the finder on, lets it collect replies for a fixed time, and reads
 * the list before switching it off. The "Default ports" collection keeps these tests from running
 * in parallel with other members of that collection. That matters because they use the default
 * ports and a shared registry value.
 */
using Microsoft.Win32;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Roundabout.Tests
{
    [Collection("Default ports")]
    public class FinderTests
    {
        /// <summary>
        /// Returns whatever the finder gathered during aMilliseconds; a shorter wait risks an empty
        /// list.
        /// </summary>
        private static Finder.LookupItem[] Find(Finder aFinder, int aMilliseconds)
        {
            aFinder.Run = true;
            Thread.Sleep(aMilliseconds);
            Finder.LookupItem[] servers = aFinder.GetServerList();
            aFinder.Run = false;
            return servers;
        }

        [Fact]
        public void RunningServerIsFoundWithItsNameAndPort()
        {
            using (ConnectivityServer server = new ConnectivityServer())
            {
                server.ServerName = "Room 1";
                server.Run = true;
                // Assert.Single needs exactly one server, so no other server may answer on the
                // default broadcast port during this test. The default server is expected at
                // loopback port 6310.
                Finder.LookupItem found = Assert.Single(Find(new Finder(), 2000));
                Assert.Equal("Room 1", found.Name);
                Assert.Equal(new IPEndPoint(IPAddress.Loopback, 6310), found.IP);
            }
        }

        [Fact]
        public void ServerIsFoundAfterAMalformedReply()
        {
            using (ConnectivityServer server = Helpers.StartServer())
            using (UdpClient sender = new UdpClient())
            {
                Finder finder = new Finder();
                finder.BroadcastPort = server.BroadcastPort;
                // A fresh reply port keeps this finder from colliding with finders in tests
                // running side by side.
                finder.BroadcastReplyPort = Helpers.NextPort();
                finder.Run = true;
                // The malformed reply goes to the finder's reply port on every local IPv4 address.
                // The finder must keep working afterwards and still list exactly one server.
                byte[] malformed = { 0, 0, 0, 0, 255, 255, 255, 255 };
                foreach (IPAddress address in Dns.GetHostEntry("").AddressList)
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        sender.Send(malformed, malformed.Length, new IPEndPoint(address, finder.BroadcastReplyPort));
                    }
                }
                Thread.Sleep(2000);
                Assert.Single(finder.GetServerList());
                finder.Run = false;
            }
        }

        [Fact]
        public void ServerIsFoundOnlyOnItsBroadcastPort()
        {
            using (ConnectivityServer server = new ConnectivityServer())
            {
                server.BroadcastPort = 7311;
                server.Run = true;
                // A finder on the default broadcast port does not see a server moved to 7311; only
                // a finder set to 7311 does.
                Assert.Empty(Find(new Finder(), 2000));
                Finder finder = new Finder();
                finder.BroadcastPort = 7311;
                Assert.Single(Find(finder, 2000));
            }

            // The BroadcastPort value under Common.REG_Path makes newly built servers and finders
            // both start at 7311. The finally block deletes the value so later tests see the
            // defaults again.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Common.REG_Path))
            {
                key.SetValue(Common.REG_BroadcastPort, 7311);
            }
            try
            {
                using (ConnectivityServer server = new ConnectivityServer())
                {
                    server.Run = true;
                    Finder finder = new Finder();
                    Assert.Equal(7311, server.BroadcastPort);
                    Assert.Equal(7311, finder.BroadcastPort);
                    Assert.Single(Find(finder, 2000));
                }
            }
            finally
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Common.REG_Path))
                {
                    key.DeleteValue(Common.REG_BroadcastPort);
                }
            }
        }
    }
}
