/*
 * Checks end-to-end routing of data between clients through a ConnectivityServer.
 * Helpers.StartServer gives each test a server on its own ports. Each TestClient writes what it
 * receives into a queue as "sender: text" strings. Every check waits on such a queue with a
 * time-out, so a missing message fails the test instead of hanging it. The nested using blocks
 * dispose the clients before the server.
 */
using System.Collections.Generic;
using System.Text;
using Xunit;

namespace Roundabout.Tests
{
    public class ConnectivityTests
    {
        [Fact]
        public void ClientsConnectAndGetTheirIds()
        {
            using (ConnectivityServer server = Helpers.StartServer())
            using (TestClient a = new TestClient("a", server.Port).Connect())
            using (TestClient b = new TestClient("b", server.Port).Connect())
            {
                Assert.True(a.Client.IsConnected);
                Assert.True(b.Client.IsConnected);
                Assert.NotEqual(-1, a.Client.Me.Id);
                Assert.NotEqual(-1, b.Client.Me.Id);
                // The ids only have to differ from -1 and from each other; no particular values
                // are expected.
                Assert.NotEqual(a.Client.Me.Id, b.Client.Me.Id);
            }
        }

        [Fact]
        public void DataGoesToAllToOneAndToAList()
        {
            using (ConnectivityServer server = Helpers.StartServer())
            using (TestClient a = new TestClient("a", server.Port).Connect())
            using (TestClient b = new TestClient("b", server.Port).Connect())
            {
                string text;
                a.SendText(Common.SENDDATA_ALL, "to all");
                Assert.True(b.Data.TryTake(out text, 5000));
                Assert.Equal("a: to all", text);
                // LastSender is the sender passed to b's latest DataReceived, so this checks that
                // the sender's identity arrives along with the data.
                Assert.Equal(a.Client.Me.UniqueId, b.LastSender.UniqueId);
                // A send to all also comes back to the sender. Taking a's own copy here keeps it
                // from being read by the later one-client checks.
                Assert.True(a.Data.TryTake(out text, 5000));

                a.SendText(b.Client.Me.UniqueId, "to b");
                Assert.True(b.Data.TryTake(out text, 5000));
                Assert.Equal("a: to b", text);
                // A send to one UniqueId must not come back to the sender; a one-second empty wait
                // stands in for "never arrives".
                Assert.False(a.Data.TryTake(out text, 1000));

                byte[] data = Encoding.UTF8.GetBytes("to both");
                // The list overload of SendData takes UniqueIds. Listing the sender itself means a
                // gets a copy too.
                a.Client.SendData(new List<int> { a.Client.Me.UniqueId, b.Client.Me.UniqueId }, data, data.Length);
                Assert.True(a.Data.TryTake(out text, 5000));
                Assert.True(b.Data.TryTake(out text, 5000));
                Assert.Equal("a: to both", text);
            }
        }

        [Fact]
        public void ServerReceivesAndSends()
        {
            using (ConnectivityServer server = Helpers.StartServer())
            using (TestClient a = new TestClient("a", server.Port).Connect())
            using (TestClient b = new TestClient("b", server.Port).Connect())
            {
                var received = new System.Collections.Concurrent.BlockingCollection<string>();
                server.DataReceived += delegate (IClient aFrom, byte[] aData, string aExtensionName)
                {
                    // Plain client data reaches the server with an empty or null extension name,
                    // which leaves the trailing space in the expected text.
                    received.Add(aFrom.CustomInfo + ": " + Encoding.UTF8.GetString(aData) + " " + aExtensionName);
                };
                string text;
                a.SendText(Common.SENDDATA_SERVER, "to server");
                Assert.True(received.TryTake(out text, 5000));
                Assert.Equal("a: to server ", text);
                // Data addressed to the server is not passed on to other clients.
                Assert.False(b.Data.TryTake(out text, 500));

                byte[] data = Encoding.UTF8.GetBytes("from server");
                // With a null last argument, b's handler gets a null sender, which TestClient
                // writes as "server".
                server.SendToClients(new List<int> { b.Client.Me.UniqueId }, data, data.Length, null);
                Assert.True(b.Data.TryTake(out text, 5000));
                Assert.Equal("server: from server", text);
                Assert.False(a.Data.TryTake(out text, 500));
            }
        }

        [Fact]
        public void DisconnectedClientLeavesTheOthers()
        {
            using (ConnectivityServer server = Helpers.StartServer())
            using (TestClient a = new TestClient("a", server.Port).Connect())
            using (TestClient b = new TestClient("b", server.Port).Connect())
            {
                a.Client.Disconnect();
                Assert.True(Helpers.WaitFor(a.Events, "Disconnected", 5000));
                // WaitFor throws away the events it passes over, so each wait looks only at events
                // that are still queued.
                Assert.True(Helpers.WaitFor(b.Events, "ClientLeft a", 5000));
                Assert.False(a.Client.IsConnected);

                string text;
                b.SendText(Common.SENDDATA_ALL, "after");
                Assert.True(b.Data.TryTake(out text, 5000));
                // After a leaves, a send to all still reaches b but nothing more reaches a.
                Assert.False(a.Data.TryTake(out text, 1000));
            }
        }
    }
}
