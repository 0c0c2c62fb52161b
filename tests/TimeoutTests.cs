/*
 * Three tests check the 45 second idle timeout from both sides: a connected TestClient left quiet
 * past the timeout stays connected, the server sends Bye to and drops peers that stop talking, and
 * a client whose listener never speaks disconnects itself. The last two time the drop and require
 * it to land between 40 and 55 seconds.
 */
using Packets;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Roundabout.Tests
{
    // Each class waits out the 45 second Timeout; the classes run side by side.

    public class KeepAliveTests
    {
        [Fact]
        public void QuietClientStaysConnectedPastTheTimeout()
        {
            using (ConnectivityServer server = Helpers.StartServer())
            using (TestClient a = new TestClient("a", server.Port).Connect())
            {
                string item;
                // Waits 50 seconds, beyond the timeout, and fails if any event arrives in that
                // time, using the event as the failure message.
                Assert.False(a.Events.TryTake(out item, 50000), item);
                Assert.True(a.Client.IsConnected);
                // Sending and receiving data shows the connection still works, not just that the
                // flag is still set.
                a.SendText(Common.SENDDATA_ALL, "still here");
                Assert.True(a.Data.TryTake(out item, 5000));
            }
        }
    }

    public class ServerTimeoutTests
    {
        [Fact]
        public void SilentPeersAreSentByeAndDropped()
        {
            using (ConnectivityServer server = Helpers.StartServer())
            using (TestClient b = new TestClient("b", server.Port).Connect())
            using (RawPeer mute = new RawPeer(server.Port))
            using (RawPeer silent = new RawPeer(server.Port))
            {
                // Both raw peers get WhoAreYou, but only silent answers with IAm and is welcomed;
                // mute never answers at all.
                Assert.Equal((int)ServerAction.WhoAreYou, mute.Receive(5000));
                Assert.Equal((int)ServerAction.WhoAreYou, silent.Receive(5000));
                RawPacket hello = new RawPacket();
                hello.Add(new RawPacket.Property(0, (int)ClientAction.IAm));
                hello.Add(new RawPacket.Property(4, new Client { UniqueId = 99, CustomInfo = "silent" }.ToString()));
                silent.Send(hello);
                Assert.Equal((int)ServerAction.Welcome, silent.Receive(5000));

                Stopwatch watch = Stopwatch.StartNew();
                Assert.True(Helpers.WaitFor(b.Events, "ClientLeft silent", 55000));
                // The lower bound shows the drop came from the timeout and not an early rejection.
                Assert.InRange(watch.ElapsedMilliseconds, 40000, 55000);
                Assert.Equal((int)ServerAction.Bye, silent.Receive(5000));
                // After Bye the test expects nothing more from that peer.
                Assert.Null(silent.Receive(5000));
                Assert.Equal((int)ServerAction.Bye, mute.Receive(5000));
                Assert.Null(mute.Receive(5000));
                Assert.True(b.Client.IsConnected);
            }
        }
    }

    public class ClientTimeoutTests
    {
        [Fact]
        public void ClientOfAMuteListenerDisconnectsAfterTheTimeout()
        {
            // This listener accepts the TCP connection but never sends a packet.
            TcpListener listener = new TcpListener(IPAddress.Loopback, Helpers.NextPort());
            listener.Start();
            using (TestClient a = new TestClient("a", ((IPEndPoint)listener.LocalEndpoint).Port))
            {
                a.Client.Connect("127.0.0.1");
                TcpClient accepted = listener.AcceptTcpClient();
                Stopwatch watch = Stopwatch.StartNew();
                Assert.True(Helpers.WaitFor(a.Events, "Disconnected", 55000));
                Assert.InRange(watch.ElapsedMilliseconds, 40000, 55000);
                Assert.False(a.Client.IsConnected);
                // The accepted socket stays open until the assertions pass, so the disconnect must
                // come from the client.
                accepted.Close();
            }
            listener.Stop();
        }
    }
}
