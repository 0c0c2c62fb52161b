/*
 * Shared scaffolding for the tests. It hands out port pairs so servers can run side by side, and
 * starts the example server as a child process. TestClient records a client's events and data as
 * text in blocking queues, and WaitFor scans those queues until a given event appears or time runs
 * out. RawPeer speaks the packet framing directly over TCP, so a test can play either end of a
 * connection with hand-made packets.
 */
using Roundabout;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The slow tests wait out real time-outs; they run side by side.
[assembly: CollectionBehavior(MaxParallelThreads = 16)]

namespace Roundabout.Tests
{
    static class Helpers
    {
        /// <summary>
        /// Ports are handed out in pairs from above 20000: a server's TCP port and the broadcast
        /// port right after it.
        /// </summary>
        private static int sPort = 20000;

        /// <summary>
        /// A running server on ports of its own, so tests can run side by side
        /// </summary>
        public static ConnectivityServer StartServer()
        {
            ConnectivityServer server = new ConnectivityServer();
            server.Port = NextPort();
            server.BroadcastPort = server.Port + 1;
            server.Run = true;
            return server;
        }

        public static int NextPort()
        {
            // Interlocked.Add returns the new value, so calls give 20002, 20004 and so on, with no
            // two tests getting the same pair. Stepping by two leaves the odd port free for
            // StartServer's broadcast port.
            return Interlocked.Add(ref sPort, 2);
        }

        public static Process StartExampleServer(string aName)
        {
            // Runs Example.exe from the test output folder under mono, with "server" and the room
            // name as arguments. The quotes keep a name like "Room 1" a single argument.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example.exe") + "\" server \"" + aName + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            Process process = Process.Start(info);
            // Standard error is read in the background and thrown away, so the child never blocks
            // on a full error pipe. Standard input stays open so the caller can later close it.
            process.ErrorDataReceived += delegate { };
            process.BeginErrorReadLine();
            // Blocks until the child prints its first line and requires that line to start with
            // "Server", taken as the sign that it is up.
            Assert.StartsWith("Server", process.StandardOutput.ReadLine());
            return process;
        }

        public static bool WaitFor(BlockingCollection<string> aEvents, string aEvent, int aMilliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            string item;
            // The remaining time is worked out again on each pass and clamped at zero. Example:
            // with 5000 ms and 4800 already gone, TryTake waits 200 ms. Once past the limit,
            // TryTake(0) only takes what is already queued and returns false when the queue is
            // empty. Every item that does not match is lost to later waits.
            while (aEvents.TryTake(out item, Math.Max(0, aMilliseconds - (int)watch.ElapsedMilliseconds)))
            {
                if (item == aEvent)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// A ConnectivityClient whose events and received data are written down as text
    /// </summary>
    class TestClient : IDisposable
    {
        public ConnectivityClient Client = new ConnectivityClient();
        /// <summary>
        /// Holds texts such as "Connected False", "ConnectionProblem", "Disconnected" and
        /// "ClientLeft a".
        /// </summary>
        public BlockingCollection<string> Events = new BlockingCollection<string>();
        public BlockingCollection<string> Data = new BlockingCollection<string>();
        public IClient LastSender;

        public TestClient(string aNick, int aPort)
        {
            // The tests expect the nick set here to come back as CustomInfo on the other side,
            // which labels data and ClientLeft events.
            Client.UserCustomInfo = aNick;
            Client.Port = aPort;
            Client.Connected += delegate (bool aReconnected) { Events.Add("Connected " + aReconnected); };
            Client.ConnectionProblem += delegate () { Events.Add("ConnectionProblem"); };
            Client.Disconnected += delegate () { Events.Add("Disconnected"); };
            Client.ClientLeft += delegate (IClient aClient) { Events.Add("ClientLeft " + aClient.CustomInfo); };
            Client.DataReceived += delegate (IClient aFrom, byte[] aData)
            {
                LastSender = aFrom;
                // A null sender means the data came from the server itself.
                Data.Add((aFrom == null ? "server" : aFrom.CustomInfo) + ": " + Encoding.UTF8.GetString(aData));
            };
        }

        public TestClient Connect()
        {
            Client.Connect("127.0.0.1");
            // Waiting for "Connected False" requires a first connection, not a reconnect.
            // Returning this lets the call be chained inside a using statement.
            Assert.True(Helpers.WaitFor(Events, "Connected False", 10000));
            return this;
        }

        public void SendText(int aTo, string aText)
        {
            byte[] data = Encoding.UTF8.GetBytes(aText);
            Client.SendData(aTo, data, data.Length);
        }

        public void Dispose()
        {
            Client.Dispose();
        }
    }

    /// <summary>
    /// A TCP peer that speaks raw packets
    /// </summary>
    class RawPeer : IDisposable
    {
        private TcpClient mConnection;
        /// <summary>
        /// Puts whole blocks back together from pieces of the TCP stream.
        /// </summary>
        private DataBlockBuffer mBlocks = new DataBlockBuffer();
        /// <summary>
        /// Holds blocks already decoded but not yet returned, since one read can carry several.
        /// </summary>
        private ConcurrentQueue<DataBlockBufferItem> mReceived = new ConcurrentQueue<DataBlockBufferItem>();

        public RawPeer(int aPort) : this(new TcpClient("127.0.0.1", aPort))
        {
        }

        public RawPeer(TcpClient aConnection)
        {
            mConnection = aConnection;
            // The one-second read time-out makes a blocking Read throw IOException now and then,
            // which lets Receive check its own deadline.
            mConnection.ReceiveTimeout = 1000;
        }

        /// <summary>
        /// The action of the next packet, or null when the connection ends or nothing comes in time
        /// </summary>
        public int? Receive(int aMilliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            byte[] buffer = new byte[4096];
            DataBlockBufferItem item;
            while (!mReceived.TryDequeue(out item))
            {
                int length = 0;
                try
                {
                    length = mConnection.GetStream().Read(buffer, 0, buffer.Length);
                }
                catch (IOException)
                {
                    // A time-out before the deadline just reads again. After the deadline, length
                    // stays 0 and the method returns null, as it does when the peer closes.
                    if (watch.ElapsedMilliseconds < aMilliseconds)
                    {
                        continue;
                    }
                }
                if (length <= 0)
                {
                    return null;
                }
                mBlocks.AddData(buffer, length);
                // ReadBlocks gives null when no whole block is buffered, hence the empty list.
                foreach (DataBlockBufferItem block in mBlocks.ReadBlocks() ?? new System.Collections.Generic.List<DataBlockBufferItem>())
                {
                    mReceived.Enqueue(block);
                }
            }
            // Property 0 of each packet holds its action.
            return new RawPacket(item.Data).GetType(0).ValueInt;
        }

        public void Send(RawPacket aPacket)
        {
            // Wraps the packet bytes in the same block framing that DataBlockBuffer reads on the
            // other side.
            DataBlock block = new DataBlock(0);
            block.AddData(aPacket.Data);
            byte[] data = block.Encode();
            mConnection.GetStream().Write(data, 0, data.Length);
        }

        public void Dispose()
        {
            mConnection.Close();
        }
    }
}
