/*
 * Discovers servers on the local network by broadcasting a query packet from one UDP socket per
 * local IPv4 address and collecting the replies. Setting Run to true opens the sockets, starts one
 * asynchronous receive on each and starts a timer that calls BroadcastServerQuery at a fixed
 * interval. ReceiveReplyCallback reassembles each sender's datagrams into blocks and passes each
 * packet to ProcessServerReply, which adds or refreshes an entry in the server list that
 * GetServerList copies out. Setting Run to false stops the timer, closes the sockets and drops
 * partial data, but leaves the last server list readable.
 */
using Microsoft.Win32;
using Packets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace Roundabout
{
    public class Finder
    {
        /// <summary>
        /// Holds the registry-loaded or default ports; StartUdpClients and BroadcastServerQuery
        /// read them at each call, so a change takes effect at the next socket start or send.
        /// </summary>
        private Settings mSettings;
        /// <summary>
        /// Receive callbacks and the socket-restart path read this flag to decide whether to keep
        /// receiving or reopen sockets.
        /// </summary>
        private bool mRun;
        private Timer mLookupSendTimer;
        /// <summary>
        /// Stays null until the first start; keyed by each socket's bound local endpoint, and the
        /// dictionary object itself is the lock for the socket set.
        /// </summary>
        private Dictionary<IPEndPoint, UdpClient> mUdpClients;
        /// <summary>
        /// Per-sender reassembly buffers; locking this object also makes all receive callbacks run
        /// one at a time.
        /// </summary>
        private Dictionary<IPEndPoint, DataBlockBuffer> mBlocks;
        /// <summary>
        /// Taken with Monitor.TryEnter, so a timer tick that arrives while an earlier send is still
        /// running returns at once instead of queuing.
        /// </summary>
        private object mLookupSendSyncObject = "mLookupSendSync";
        /// <summary>
        /// At most one entry per server endpoint; cleared when a run starts, not when it stops.
        /// </summary>
        private List<LookupItem> mServers;


        /// <summary>
        /// Opens no sockets; nothing is sent or received until Run is set to true.
        /// </summary>
        public Finder()
        {
            Logger.LoggerClient.Log.LogInformation("Roundabout_Finder", "Server finder starting");
            mRun = false;
            mServers = new List<LookupItem>();
            mLookupSendTimer = null;
            // Must run before anything reads mSettings, since the port properties and
            // StartUdpClients use it.
            LoadSettings();
            mBlocks = new Dictionary<IPEndPoint, DataBlockBuffer>();
        }


        public bool Run
        {
            get { return mRun; }
            set
            {
                // Setting the current value again does nothing, so a second true cannot open
                // duplicate sockets or timers.
                if(mRun == value)
                    return;
                Logger.LoggerClient.Log.LogInformation("Roundabout_Finder", "Server finder running = " + value.ToString());
                // The flag is set before sockets start because receive callbacks check it to
                // decide whether to re-arm.
                mRun = value;

                if(mRun)
                {
                    // Each run starts with an empty list, so servers from an earlier run do not
                    // remain.
                    if(mServers != null)
                        mServers.Clear();

                    StartUdpClients();
                    Logger.LoggerClient.Log.LogInformation("Roundabout_Finder", "Begin receiving");
                    lock(mUdpClients)
                    {
                        // Each socket has exactly one receive outstanding; ReceiveReplyCallback
                        // starts the next one itself.
                        foreach (UdpClient client in mUdpClients.Values)
                            client.BeginReceive(new AsyncCallback(ReceiveReplyCallback), client);
                    }

                    // Create lookup send timer
                    Logger.LoggerClient.Log.LogInformation("Roundabout_Finder", "Create lookup sender timer with interval of " + Settings.ServerQueryInterval + " milliseconds");
                    if(mLookupSendTimer != null)
                        mLookupSendTimer.Dispose();
                    // The first query goes out 150 ms after start, then one every
                    // ServerQueryInterval milliseconds.
                    mLookupSendTimer = new Timer(BroadcastServerQuery, null, 150, Settings.ServerQueryInterval);
                }

                if(!mRun)
                {
                    try
                    {
                        if(mLookupSendTimer != null)
                        {
                            Logger.LoggerClient.Log.LogInformation("Roundabout_Finder", "Dispose lookup sender timer");
                            // Disposing the timer does not wait for a tick already running;
                            // BroadcastServerQuery checks Run before reopening any sockets for
                            // that reason.
                            mLookupSendTimer.Dispose();
                        }
                    }
                    catch(Exception)
                    {
                        Logger.LoggerClient.Log.LogError("Roundabout_Finder", "Could not dispose lookup sender timer!");
                    }

                    mLookupSendTimer = null;

                    try
                    {
                        // Closing the sockets completes their pending receives; those callbacks
                        // fail in EndReceive and do not re-arm, because the socket is no longer
                        // registered.
                        CloseUdpClients();
                    }
                    catch(Exception)
                    {
                        Logger.LoggerClient.Log.LogError("Roundabout_Finder", "Could not close sockets!");
                    }

                    // Partially received data from the stopped run is dropped so a later run
                    // starts with fresh buffers.
                    lock(mBlocks)
                    {
                        if(mBlocks != null)
                            mBlocks.Clear();
                    }

                    if(mUdpClients != null)
                        mUdpClients.Clear();
                }
            }
        }

        /// <summary>
        /// Reads the ports from the current user's registry key at Common.REG_Path, creating the
        /// key if absent; if that fails, the Settings defaults stay.
        /// </summary>
        private void LoadSettings()
        {
            mSettings = new Settings();

            // Open registry
            RegistryKey rkRoot = Registry.CurrentUser;
            RegistryKey rkSettings = null;
            try { rkSettings = rkRoot.CreateSubKey(Common.REG_Path); }
            catch(Exception) { }

            int port = -1;
            if(rkSettings != null)
            {
                // -1 marks a missing value: with no stored value GetValue returns -1 and
                // BroadcastPort keeps its default.
                port = (int)rkSettings.GetValue(Common.REG_BroadcastPort, -1);
                if(port != -1)
                    mSettings.BroadcastPort = port;
                port = (int)rkSettings.GetValue(Common.REG_BroadcastReplyPort, -1);
                if(port != -1)
                    mSettings.BroadcastReplyPort = port;

                rkSettings.Close();

                Logger.LoggerClient.Log.LogInformation("Roundabout_Finder", "Loaded settings: BroadcastPort = " + mSettings.BroadcastPort.ToString() + ", BroadcastReplyPort = " + mSettings.BroadcastReplyPort.ToString());
            }

            rkRoot.Close();
        }
        /// <summary>
        /// Destination port of each broadcast query; read anew at every send.
        /// </summary>
        public int BroadcastPort
        {
            get { return mSettings.BroadcastPort; }
            set { mSettings.BroadcastPort = value; }
        }

        /// <summary>
        /// Lowest port of the range StartUdpClients searches when binding each local socket.
        /// </summary>
        public int BroadcastReplyPort
        {
            get { return mSettings.BroadcastReplyPort; }
            set { mSettings.BroadcastReplyPort = value; }
        }


        /// <summary>
        /// Copies the list under its lock, so callers get a snapshot they can iterate while replies
        /// keep arriving.
        /// </summary>
        public LookupItem [] GetServerList()
        {
            LookupItem [] arr;
            lock(mServers)
            {
                arr = mServers.ToArray();
            }

            return arr;
        }



        /// <summary>
        /// Timer callback on a thread-pool thread; sends one query from every open socket.
        /// </summary>
        private void BroadcastServerQuery(object timerState)
        {
            bool sendLockTaken = false;
            try
            {
                Monitor.TryEnter(mLookupSendSyncObject, ref sendLockTaken);

                if(!sendLockTaken)
                    return; // There is previous lookup send thread still going, so do not do anything

                // Create packet
                RawPacket packet = new RawPacket();
                // The query carries only Action 3; incoming packets are treated as replies only
                // when ProcessServerReply finds Action 9.
                packet.Add(new RawPacket.Property((int)PropertyType.Action, 3));

                // The packet is framed in a DataBlock before encoding; incoming data is unframed
                // through DataBlockBuffer.ReadBlocks.
                DataBlock block = new DataBlock(0);
                block.AddData(packet.Data);
                var packetData = block.Encode();

                try
                {
                    lock(mUdpClients)
                    {
                        // Each socket is bound to one local address, so the limited broadcast goes
                        // out once per interface.
                        foreach (var udpClient in mUdpClients.Values)
                            udpClient.Send(packetData, packetData.Length, new IPEndPoint(IPAddress.Broadcast, mSettings.BroadcastPort));
                    }
                }
                catch(SocketException)
                {
                    // One failing socket causes all of them to be closed and reopened; host
                    // addresses are re-read, so interfaces that appeared or vanished are picked
                    // up.
                    Logger.LoggerClient.Log.LogError("Roundabout_Finder", "Restarting broadcast sockets");

                    // Sending failed on one of the sockets, restart all sockets
                    CloseUdpClients();
                    // Without this check a tick that was running while Run became false would
                    // reopen sockets after the stop.
                    if(Run)
                    {
                        StartUdpClients();
                        Logger.LoggerClient.Log.LogInformation("Roundabout_Finder", "Begin receiving");
                        lock(mUdpClients)
                        {
                            foreach (UdpClient client in mUdpClients.Values)
                                client.BeginReceive(new AsyncCallback(ReceiveReplyCallback), client);
                        }
                    }
                }
                catch(Exception)
                {
                    Logger.LoggerClient.Log.LogError("Roundabout_Finder", "Lookup sending failed!");
                }
            }
            finally
            {
                if(sendLockTaken)
                    Monitor.Exit(mLookupSendSyncObject);
            }
        }

        /// <summary>
        /// Matches on address only, ignoring port, and returns the first hit. Monitor locks are
        /// reentrant for the same thread, so StartUdpClients can call this while already holding
        /// the lock.
        /// </summary>
        private UdpClient FindUdpClient(IPAddress ip)
        {
            lock(mUdpClients)
            {
                foreach(var client in mUdpClients)
                {
                    if(client.Key.Address.Equals(ip))
                    {
                        return client.Value;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Opens one socket per IPv4 address of the local host; IPv6 addresses and addresses that
        /// already have a socket are skipped, so repeated calls only add what is missing.
        /// </summary>
        private void StartUdpClients()
        {
            if(mUdpClients == null)
                mUdpClients = new Dictionary<IPEndPoint, UdpClient>();
            lock(mUdpClients)
            {
                foreach (var ip in Dns.GetHostEntry("").AddressList)
                {
                    if(ip.AddressFamily == AddressFamily.InterNetwork && FindUdpClient(ip) == null)
                    {
                        var udpClient = new UdpClient();
                        udpClient.ExclusiveAddressUse = false;
                        udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false); // THis is a bit strange
                                                                                                                          // so the sockets can not
                                                                                                                          // reuse ports!
                        udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, true);

                        // Sending to the broadcast address raises a SocketException unless
                        // broadcasting is enabled on the socket.
                        udpClient.EnableBroadcast = true;

                        // Choose random port
                        bool bound = false;
                        int port = mSettings.BroadcastReplyPort;
                        IPEndPoint localEP = null;

                        // 1000 first ports starting from default port
                        var first1000 = Enumerable.Range(port, 1000);

                        // Ports that are already in use on the EPs
                        var activeUdpListeners1000 =
                            from p in first1000
                            join used in IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners()
                                on p equals used.Port
                            select p;

                        // Ports that are not in use
                        var availablePorts = first1000.Except(activeUdpListeners1000);
                        // Candidate ports run from BroadcastReplyPort upward for 1000 ports, minus
                        // those listed as active UDP listeners; with reply port 5000 that is
                        // 5000–5999 less any in use.
                        Random portRand = new Random((int)(DateTime.Now.Ticks % int.MaxValue));

                        // Try to find a random port among the available ports of the first1000
                        for (int i = 0; (i < availablePorts.Count()) && !bound; i++)
                        {
                            // The first attempt takes the lowest free candidate; later attempts
                            // pick a random remaining one. Each failure shrinks the count while i
                            // grows: with 10 free ports, after k failures the count is 10-k, so
                            // the loop ends after 5 failed binds.
                            try
                            {

                                // Select random port
                                // First time try the default port

                                if (i == 0)
                                    port = availablePorts.First();
                                else
                                    port = availablePorts.ElementAt(portRand.Next(availablePorts.Count()));

                                // Create local EP
                                localEP = new IPEndPoint(ip, port);

                                // Bind to a local address
                                udpClient.Client.Bind(localEP);
                                Logger.LoggerClient.Log.LogInformation("Roundabout_Finder", "Start UDP client: " + localEP.ToString());

                                bound = true;
                            }
                            catch (SocketException)
                            {
                                // Except is lazy, so each later Count and ElementAt re-enumerates
                                // the whole chain with this port excluded.
                                availablePorts = availablePorts.Except(Enumerable.Range(port, 1));
                            }   // port in use
                        }


                        // If no port can be bound, log an error and close the client
                        if (!bound)
                        {
                            // This address gets no socket until StartUdpClients runs again, for
                            // example after a send failure.
                            Logger.LoggerClient.Log.LogError("Roundabout_Finder", "Could not open port for server finder! Local interface: " + ip.ToString());
                            // Close udp client
                            lock (this)
                            {
                                udpClient.Client.Close();
                                udpClient.Close();
                                // Skips only this address; sockets for the remaining local
                                // addresses are still opened.
                                continue;
                            }
                        }
                        else
                        {
                            // The key is the endpoint actually bound; FindUdpClient later matches
                            // on its address.
                            mUdpClients.Add(localEP, udpClient);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Closes both the socket and its wrapper, then empties the dictionary; the dictionary
        /// object remains, because it is also the lock.
        /// </summary>
        private void CloseUdpClients()
        {
            if(mUdpClients == null)
                return;
            
            lock(mUdpClients)
            {
                foreach (UdpClient client in mUdpClients.Values)
                {
                    client.Client.Close();
                    client.Close();
                }

                mUdpClients.Clear();
            }
        }

        /// <summary>
        /// Runs when a datagram arrives on one socket; the whole body holds the mBlocks lock, so
        /// replies from all sockets are handled in turn.
        /// </summary>
        private void ReceiveReplyCallback(IAsyncResult ar)
        {
            // Placeholder only; EndReceive overwrites it with the real sender address and port.
            IPEndPoint from = new IPEndPoint(0, 0);
            var udpClient = (UdpClient)ar.AsyncState;
            lock(mBlocks)
            {
                try
                {
                    byte[] data = udpClient.EndReceive(ar, ref from);
                    // Buffers are keyed by sender address and port, so data from different senders
                    // never mixes.
                    if(!mBlocks.ContainsKey(from))
                        mBlocks[from] = new DataBlockBuffer();
                    mBlocks[from].AddData(data, data.Length);

                    // Null means no complete block has arrived yet; the bytes stay buffered for
                    // the next datagram.
                    var blocks = mBlocks[from].ReadBlocks();
                    if(blocks != null)
                    {
                        // The sender's buffer goes once its blocks are read and nothing is left
                        // in it, so replies from new ports leave none behind
                        if(mBlocks[from].IsEmpty)
                            mBlocks.Remove(from);
                        foreach (var block in blocks)
                        {
                            RawPacket packet = new RawPacket(block.Data);

                            ProcessServerReply(packet, from);

                        }
                    }

                    // Re-arming only while running ends each socket's receive chain once discovery
                    // stops.
                    if(mRun)
                        udpClient.BeginReceive(new AsyncCallback(ReceiveReplyCallback), udpClient);
                }
                catch(Exception ex)
                {
                    // A failure, such as a malformed datagram, ends only this receive: a socket
                    // that is still open gets the next one, and a closed socket's chain ends.
                    Logger.LoggerClient.Log.LogError("Roundabout_Finder", "ReceiveReplyCallback error " + ex.Message);
                    lock(mUdpClients)
                    {
                        if(mRun && mUdpClients.ContainsValue(udpClient))
                            udpClient.BeginReceive(new AsyncCallback(ReceiveReplyCallback), udpClient);
                    }
                }
            }
        }

        /// <summary>
        /// Ignores packets without Action 9; a reply must also carry property 6 and Sender,
        /// otherwise it is dropped.
        /// </summary>
        private void ProcessServerReply(RawPacket aPacket, IPEndPoint aFrom)
        {
            var prop = aPacket.GetType((int)PropertyType.Action);
            if(prop == null)
                return;
            
            if(prop.ValueInt == 9)
            {
                prop = aPacket.GetType(6);
                if(prop == null)
                    return;
                
                int port = prop.ValueInt;
               
                prop = aPacket.GetType((int)PropertyType.Sender);
                if(prop == null)
                    return;
                
                string name = prop.ValueString;

                // Insert server into list
                LookupItem server = new LookupItem();
                server.Name = name;
                server.IP = new IPEndPoint(aFrom.Address, port);
                bool existing = false;
                lock(mServers)
                {
                    for(int i = 0; i < mServers.Count; i++)
                    {
                        // IPEndPoint equality compares address and port, so the same host
                        // advertising two ports gives two entries.
                        if(mServers[i].IP.Equals(server.IP))
                        {
                            existing = true;
                            // Removing and re-adding updates the name and moves the entry to the
                            // end of the list.
                            mServers.RemoveAt(i);
                            break;
                        }
                    }

                    // Only a first sighting is logged, so the periodic replies do not flood the
                    // log.
                    if(!existing)
                        Logger.LoggerClient.Log.LogInformation("Roundabout_Finder", "Got lookup reply from " + server.IP.ToString() + ", server name = " + server.Name);
                    mServers.Add(server);
                }
            }
        }        
        

        /// <summary>
        /// One discovered server: its reported name and the endpoint built from the reply's source
        /// address and advertised port.
        /// </summary>
        [Serializable]
        public struct LookupItem
        {
            public string Name;
            public IPEndPoint IP;
        }
    }
}
