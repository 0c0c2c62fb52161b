// A short example of the library.
//   Example.exe server NAME   starts a server of that name and prints what clients send to it,
//                             until its input ends.
//   Example.exe client NICK   finds a server, connects to it as NICK, sends each line typed to all
//                             clients and prints what it receives, until its input ends.
using Roundabout;
using System;
using System.Text;
using System.Threading;

namespace Example
{
    class Program
    {
        /// <summary>
        /// Takes exactly two arguments, a mode and a name; anything else prints the usage and
        /// returns 1, while either mode returns 0 once its input has ended.
        /// </summary>
        static int Main(string[] aArgs)
        {
            if (aArgs.Length == 2 && aArgs[0] == "server")
            {
                RunServer(aArgs[1]);
                return 0;
            }
            if (aArgs.Length == 2 && aArgs[0] == "client")
            {
                RunClient(aArgs[1]);
                return 0;
            }
            Console.WriteLine("Usage: Example.exe server NAME | client NICK");
            return 1;
        }

        static void RunServer(string aName)
        {
            using (ConnectivityServer server = new ConnectivityServer())
            {
                server.ServerName = aName;
                // Prints each block sent to the server, decoded as UTF-8, after the sender's
                // CustomInfo.
                server.DataReceived += delegate (IClient aFrom, byte[] aData, string aExtensionName)
                {
                    Console.WriteLine(aFrom.CustomInfo + ": " + Encoding.UTF8.GetString(aData));
                };
                server.Run = true;
                // server.Port is the port in use after any values stored in the registry replaced
                // the defaults.
                Console.WriteLine("Server \"" + aName + "\" listening on port " + server.Port);
                // Reading until input ends keeps the server listening; leaving the using block
                // then disposes it, which stops listening and closes the core.
                while (Console.ReadLine() != null)
                {
                }
            }
        }

        static void RunClient(string aNick)
        {
            Finder finder = new Finder();
            finder.Run = true;
            Finder.LookupItem[] servers;
            // Polls every 100 ms with no time limit, so the client waits until at least one server
            // has answered a lookup; the finder is stopped once the list is not empty.
            while ((servers = finder.GetServerList()).Length == 0)
            {
                Thread.Sleep(100);
            }
            finder.Run = false;
            foreach (Finder.LookupItem server in servers)
            {
                Console.WriteLine("Found server \"" + server.Name + "\" at " + server.IP);
            }

            // Set by the Disconnected handler so that the end of RunClient can wait for the
            // disconnection to be reported.
            ManualResetEvent disconnected = new ManualResetEvent(false);
            using (ConnectivityClient client = new ConnectivityClient())
            {
                client.UserCustomInfo = aNick;
                // Connects to the first server found, on the port taken from its endpoint in the
                // list.
                client.Port = servers[0].IP.Port;
                client.Connected += delegate (bool aReconnected) { Console.WriteLine("Connected"); };
                client.ConnectionProblem += delegate () { Console.WriteLine("Connection problem"); };
                client.Disconnected += delegate () { Console.WriteLine("Disconnected"); disconnected.Set(); };
                client.ClientLeft += delegate (IClient aClient) { Console.WriteLine(aClient.CustomInfo + " left"); };
                client.DataReceived += delegate (IClient aFrom, byte[] aData)
                {
                    // A null sender marks data that came from the server rather than from another
                    // client.
                    Console.WriteLine((aFrom == null ? "server" : aFrom.CustomInfo) + ": " + Encoding.UTF8.GetString(aData));
                };
                client.Connect(servers[0].IP.Address.ToString());

                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    // Empty lines are skipped, so no empty block is sent.
                    if (line.Length > 0)
                    {
                        byte[] data = Encoding.UTF8.GetBytes(line);
                        client.SendData(Common.SENDDATA_ALL, data, data.Length);
                    }
                }
                client.Disconnect();
                // Waits at most one second for Disconnected before the client is disposed, and
                // goes on anyway after that.
                disconnected.WaitOne(1000);
            }
        }
    }
}
