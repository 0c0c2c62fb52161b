/*
 * Exercises the connection life cycle. It covers recovery after the server process dies,
 * connecting before any server listens, a forced reconnect, an orderly server shutdown, the
 * handshake, and extension interfaces. Each scenario is its own class, so xUnit may run them in
 * parallel with one another. ReconnectTests is the exception: it joins the "Default ports"
 * collection because the example server listens on 6310. RawPeer lets the handshake tests play one
 * side with hand-made packets. Many checks wait out real time, so these tests are slow.
 */
using Packets;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Roundabout.Tests
{
    [Collection("Default ports")]
    public class ReconnectTests
    {
        [Fact]
        public void ClientReconnectsWhenTheServerProcessIsBack()
        {
            // A separate process can be killed outright, so the client sees the connection drop
            // without any goodbye.
            Process process = Helpers.StartExampleServer("Room 1");
            using (TestClient a = new TestClient("a", 6310).Connect())
            {
                process.Kill();
                process.WaitForExit();
                // A killed server gives ConnectionProblem, not the Disconnected that an orderly
                // shutdown produces.
                Assert.True(Helpers.WaitFor(a.Events, "ConnectionProblem", 5000));
                // The server stays away six seconds and then restarts on the same port. The client
                // must find it again by itself within ten seconds, reported as a fresh connection
                // (False), not a reconnect.
                Thread.Sleep(6000);
                process = Helpers.StartExampleServer("Room 1");
                Assert.True(Helpers.WaitFor(a.Events, "Connected False", 10000));
                Assert.True(a.Client.IsConnected);
            }
            // Closing standard input is expected to end the example server within five seconds.
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(5000));
        }
    }

    public class ConnectBeforeServerTests
    {
        [Fact]
        public void ClientConnectsOnceAServerListens()
        {
            int port = Helpers.NextPort();
            using (TestClient a = new TestClient("a", port))
            {
                // The first attempt finds nothing listening. A server appears three seconds later,
                // and the client must still connect, so a refused attempt has to be retried.
                a.Client.Connect("127.0.0.1");
                Thread.Sleep(3000);
                using (ConnectivityServer server = new ConnectivityServer())
                {
                    server.Port = port;
                    server.BroadcastPort = port + 1;
                    server.Run = true;
                    Assert.True(Helpers.WaitFor(a.Events, "Connected False", 10000));
                }
            }
        }
    }

    public class ForcedReconnectTests
    {
        [Fact]
        public void ForcedReconnectWaitsTwentySecondsAndRejoins()
        {
            using (ConnectivityServer server = Helpers.StartServer())
            using (TestClient a = new TestClient("a", server.Port).Connect())
            using (TestClient b = new TestClient("b", server.Port).Connect())
            {
                Stopwatch watch = Stopwatch.StartNew();
                a.Client.Debug_ForceReconnect();
                Thread.Sleep(1000);
                // This message goes to a while a is away after the forced reconnect.
                b.SendText(a.Client.Me.UniqueId, "while away");
                Assert.True(Helpers.WaitFor(a.Events, "Connected True", 30000));
                // The rejoin is reported as a reconnect (True) and may not come earlier than 19
                // seconds or later than 30.
                Assert.InRange(watch.ElapsedMilliseconds, 19000, 30000);
                string item;
                Assert.True(a.Data.TryTake(out item, 5000));
                Assert.Equal("b: while away", item);
                // The message sent during the gap must arrive after the rejoin, and b must never
                // see a leave.
                Assert.False(Helpers.WaitFor(b.Events, "ClientLeft a", 1000));
            }
        }
    }

    public class ShutdownTests
    {
        [Fact]
        public void DisposedServerSaysByeAndClientsStayAway()
        {
            ConnectivityServer server = Helpers.StartServer();
            int port = server.Port;
            using (TestClient a = new TestClient("a", port).Connect())
            using (TestClient b = new TestClient("b", port).Connect())
            {
                // Disposing the server must give both clients Disconnected.
                server.Dispose();
                Assert.True(Helpers.WaitFor(a.Events, "Disconnected", 5000));
                Assert.True(Helpers.WaitFor(b.Events, "Disconnected", 5000));
                using (server = new ConnectivityServer())
                {
                    server.Port = port;
                    server.BroadcastPort = port + 1;
                    server.Run = true;
                    // After that orderly shutdown, a new server on the same port must not be
                    // rejoined within eight seconds.
                    Assert.False(Helpers.WaitFor(a.Events, "Connected False", 8000));
                    Assert.False(b.Client.IsConnected);
                }
            }
        }
    }

    public class HandshakeTests
    {
        [Fact]
        public void HelloWithoutClientInformationIsDenied()
        {
            using (ConnectivityServer server = Helpers.StartServer())
            using (RawPeer peer = new RawPeer(server.Port))
            {
                // The server opens with WhoAreYou. An IAm that carries only the action property,
                // with no client details, must be answered with Denied.
                Assert.Equal((int)ServerAction.WhoAreYou, peer.Receive(5000));
                RawPacket hello = new RawPacket();
                hello.Add(new RawPacket.Property(0, (int)ClientAction.IAm));
                peer.Send(hello);
                Assert.Equal((int)ServerAction.Denied, peer.Receive(5000));
            }
        }

        [Fact]
        public void ClientTriesAgainAfterAWelcomeBackWithoutSequence()
        {
            // The test plays the server itself with a bare listener on a fresh port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, Helpers.NextPort());
            listener.Start();
            using (TestClient a = new TestClient("a", ((IPEndPoint)listener.LocalEndpoint).Port))
            {
                a.Client.Connect("127.0.0.1");
                using (RawPeer server = new RawPeer(listener.AcceptTcpClient()))
                {
                    RawPacket packet = new RawPacket();
                    packet.Add(new RawPacket.Property(0, (int)ServerAction.WhoAreYou));
                    server.Send(packet);
                    Assert.Equal((int)ClientAction.IAm, server.Receive(5000));
                    packet = new RawPacket();
                    // This WelcomeBack carries only property 1. The client is expected to drop the
                    // connection and open a new one within ten seconds, which the second accept
                    // picks up.
                    packet.Add(new RawPacket.Property(0, (int)ServerAction.WelcomeBack));
                    packet.Add(new RawPacket.Property(1, 5));
                    server.Send(packet);
                    Task<TcpClient> again = listener.AcceptTcpClientAsync();
                    Assert.True(again.Wait(10000));
                    again.Result.Close();
                }
            }
            listener.Stop();
        }
    }

    public class ExtensionTests
    {
        [Fact]
        public void ChannelDataAndEventsReachTheChannel()
        {
            using (ConnectivityServer server = Helpers.StartServer())
            using (TestClient a = new TestClient("a", server.Port))
            using (TestClient b = new TestClient("b", server.Port))
            {
                BlockingCollection<string> serverData = new BlockingCollection<string>();
                server.DataReceived += delegate (IClient aFrom, byte[] aData, string aExtensionName)
                {
                    serverData.Add(aExtensionName + " " + Encoding.UTF8.GetString(aData));
                };
                ExtensionInterface ax = a.Client.GetExtensionInterface("x");
                ExtensionInterface bx = b.Client.GetExtensionInterface("x");
                BlockingCollection<string> bxEvents = new BlockingCollection<string>();
                bx.DataReceived += delegate (IClient aFrom, byte[] aData) { bxEvents.Add(aFrom.CustomInfo + ": " + Encoding.UTF8.GetString(aData)); };
                bx.Connected += delegate (bool aReconnected) { bxEvents.Add("Connected"); };
                bx.ClientLeft += delegate (IClient aClient) { bxEvents.Add("ClientLeft " + aClient.CustomInfo); };
                a.Connect();
                b.Connect();
                Assert.True(Helpers.WaitFor(bxEvents, "Connected", 5000));

                byte[] data = Encoding.UTF8.GetBytes("x data");
                // Four sends on extension x: to all, to b by UniqueId, to a list holding b, and to
                // the server. b's extension gets three copies, and the server gets one, with the
                // extension name x.
                ax.SendDataToAll(data, data.Length);
                ax.SendData(b.Client.Me.UniqueId, data, data.Length);
                ax.SendData(new List<int> { b.Client.Me.UniqueId }, data, data.Length);
                ax.SendDataToServer(data, data.Length);
                for (int i = 0; i < 3; ++i)
                {
                    Assert.True(Helpers.WaitFor(bxEvents, "a: x data", 5000));
                }
                string item;
                Assert.True(serverData.TryTake(out item, 5000));
                Assert.Equal("x x data", item);
                a.SendText(b.Client.Me.UniqueId, "plain");
                Assert.True(b.Data.TryTake(out item, 5000));
                Assert.Equal("a: plain", item);
                // Plain data from SendText reaches only b's main DataReceived, so bxEvents must
                // stay empty.
                Assert.False(bxEvents.TryTake(out item, 500), item);

                a.Client.Disconnect();
                Assert.True(Helpers.WaitFor(bxEvents, "ClientLeft a", 5000));

                ManualResetEvent released = new ManualResetEvent(false);
                bx.Disconnected += delegate () { released.Set(); };
                // Release raises the extension's Disconnected. Sending through it afterwards must
                // deliver nothing to b.
                bx.Release();
                Assert.True(released.WaitOne(5000));
                bx.SendDataToAll(data, data.Length);
                Assert.False(b.Data.TryTake(out item, 1000), item);
            }
        }
    }
}
