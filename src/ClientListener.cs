/*
 * Runs two listeners that are switched on and off through their properties: a TCP listener on the
 * client port and a UDP socket on the broadcast port. The TCP listener passes each accepted
 * TcpClient to ClientConnected and then posts the next accept. The UDP socket buffers datagrams
 * per sender endpoint in a DataBlockBuffer and raises LookupDataReceived for each complete block.
 * If a start, accept or receive fails while its listener is still wanted, a one-shot 5-second
 * timer retries the start, and it keeps retrying until the start succeeds or the property is set
 * to false. Each listener has its own timer and lock object, and only that listener's retry path
 * touches them.
 */
using Logger;
using Logger.LoggerClient;
using Packets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace Roundabout
{
    class ClientListener
    {
        /// <summary>
        /// One-shot retry timer for the TCP listener. It is null when no retry is pending and is
        /// read and written only under syncRetryListenForClients.
        /// </summary>
        private System.Threading.Timer timerRetryListenForClients;
        private System.Threading.Timer timerRetryListenForLookups;
        /// <summary>
        /// Holds reassembly buffers keyed by the sender's address and port. The dictionary is
        /// replaced on every lookup start, so partial data from before a restart is dropped.
        /// </summary>
        Dictionary<IPEndPoint, DataBlockBuffer> mBlocks;
        /// <summary>
        /// This is the wanted state, not the actual one. The start and retry paths read it, so a
        /// retry that fires after listening was switched off starts nothing.
        /// </summary>
        bool mListenClients = false;
        bool mListenLookups = false;
        TcpListener mTCPListen;
        UdpClient mUDPListen;
        int mClientListenPort;
        int mBroadcastListenPort;

        public delegate void ClientConnectedCallback(TcpClient aClient);
        public event ClientConnectedCallback ClientConnected;

        public delegate void LookupDataReceivedCallback(IPEndPoint aFrom, byte[] aData);
        public event LookupDataReceivedCallback LookupDataReceived;

        /// <summary>
        /// Lock objects that guard the two retry timer fields.
        /// </summary>
        object syncRetryListenForClients = "syncRetryListenForClients";
        object syncRetryListenForLookups = "syncRetryListenForLookups";
        
        
        /// <summary>
        /// Only stores the ports. Nothing listens until ListenForClients or ListenForLookups is set
        /// to true.
        /// </summary>
        public ClientListener(int aPort, int aBroadcastPort)
        {
            timerRetryListenForLookups = null;
            timerRetryListenForClients = null;
            mClientListenPort = aPort;
            mBroadcastListenPort = aBroadcastPort;
          }


        /// <summary>
        /// TryStartListenForClients reads the field when it starts, so a new port is used on the
        /// next start and a running listener keeps its old port.
        /// </summary>
        public int ClientListenPort { get { return mClientListenPort; } set { mClientListenPort = value; } }
        public int BroadcastListenPort { get { return mBroadcastListenPort; } set { mBroadcastListenPort = value; } }
        
        // ###########################
        // ### LISTEN FOR CLIENTS
        // ###########################

        void RetryListenForClients()
        {          
                // The log line is written on every call, including when a timer is already
                // pending.
                LoggerClient.Log.LogInformation("Roundabout_Server", "Retrying start listen for clients in 5 seconds...");
                lock (syncRetryListenForClients)
                {
                    // Only one retry is armed at a time, so repeated failures during the 5-second
                    // wait do not stack timers.
                    if (timerRetryListenForClients == null)
                    {
                        // Due in 5000 ms with no period, so it fires once.
                        // RetryListenForClientsElapsed arms a new timer if the start fails again.
                        timerRetryListenForClients = new Timer(new TimerCallback(RetryListenForClientsElapsed), null, 5000, Timeout.Infinite);
                    }          
                }
        }

        /// <summary>
        /// Called when listening is switched off, so a pending retry cannot reopen the port
        /// afterwards.
        /// </summary>
        void AbortRetryListenForClients()
        {
            lock (syncRetryListenForClients)
            {
                if (timerRetryListenForClients != null)
                {
                    timerRetryListenForClients.Dispose();
                    timerRetryListenForClients = null;
                    LoggerClient.Log.LogInformation("Roundabout_Server", "Aborted start listen for clients");
                }
            }
        }

        void RetryListenForClientsElapsed(object state)
        {
            // Holding the lock keeps this from racing AbortRetryListenForClients. Monitor locks
            // are reentrant, so the nested lock inside RetryListenForClients does not block.
            lock (syncRetryListenForClients)
            {
                if (timerRetryListenForClients != null)
                {
                    timerRetryListenForClients.Dispose();
                }
                // The field must be null before the retry call, because RetryListenForClients only
                // arms a timer when none is set.
                timerRetryListenForClients = null;
                if (!TryStartListenForClients())
                {
                    RetryListenForClients();
                }                        
            }
        }

        /// <summary>
        /// Returns true both on success and when listening is not wanted. Callers therefore retry
        /// only when a wanted start failed.
        /// </summary>
        bool TryStartListenForClients ()
        {
            if (!ListenForClients)
            {
                return true;
            }

            LoggerClient.Log.LogInformation("Roundabout_Server", "Listening for clients");
            try
            {              
                // Binds all interfaces. If the port is busy, Start throws, the method returns
                // false and a retry is scheduled.
                mTCPListen = new TcpListener(IPAddress.Any, mClientListenPort);
                mTCPListen.Start();
                // The listener travels as the async state, and AcceptClientCallback reads it back
                // to end the accept.
                mTCPListen.BeginAcceptTcpClient(AcceptClientCallback, mTCPListen);
                return true;
            }
            catch (Exception e)
            {
                // Cleared so that switching off later does not call Stop on a listener that never
                // started.
                mTCPListen = null;
                Log.LogError("Roundabout_Server", "ListenForClients start exception " + e.ToString());
            }

            return false;
        }

 
        /// <summary>
        /// Setting the current value again changes nothing apart from the log line. Setting true
        /// starts listening or schedules a retry. Setting false cancels the retry and then stops
        /// the listener.
        /// </summary>
        public bool ListenForClients
        {
            get
            {
                return mListenClients;
            }
            set
            {
                LoggerClient.Log.LogInformation("Roundabout_Server", "Set ListenForClients to "+value);
                if (mListenClients != value)
                {
                    mListenClients = value;
                    if (value)
                    {                       
                        if (!TryStartListenForClients())
                        {
                            RetryListenForClients();
                        }
                    }
                    else
                    {
                        // The retry is cancelled first, so a timer cannot restart the listener
                        // after it has been stopped.
                        AbortRetryListenForClients();
                        if (mTCPListen != null)
                        {
                            try
                            {
                                LoggerClient.Log.LogInformation("Roundabout_Server", "Stop listening for clients");
                                // Stopping completes the pending accept. AcceptClientCallback then
                                // sees ListenForClients false and returns without posting another
                                // accept.
                                mTCPListen.Stop();
                            }
                            catch (Exception e)
                            {
                                Log.LogError("Roundabout_Server", "ListenForClients stop exception " + e.ToString());
                            }
                            mTCPListen = null;
                        }
                    }
                }
            }
        }

        // ###########################
        // ### LISTEN FOR LOOKUPS
        // ###########################

        void RetryListenForLookups()
        {
            // As for clients: one pending 5-second one-shot timer at most, and the log line is
            // written on every call.
            LoggerClient.Log.LogInformation("Roundabout_Server","Retrying start listen for lookups in 5 seconds...");
            lock (syncRetryListenForLookups)
            {
                if (timerRetryListenForLookups == null)
                {
                    timerRetryListenForLookups = new Timer(new TimerCallback(RetryListenForLookupsElapsed), null, 5000, Timeout.Infinite);
                }
            }
        }

        void AbortRetryListenForLookups()
        {
            lock (syncRetryListenForLookups)
            {
                if (timerRetryListenForLookups != null)
                {
                    timerRetryListenForLookups.Dispose();
                    timerRetryListenForLookups = null;
                    LoggerClient.Log.LogInformation("Roundabout_Server", "Aborted start listen for lookups");
                }
            }
        }

        /// <summary>
        /// Runs under the lookup lock and clears the field before retrying, for the same reasons as
        /// the client version.
        /// </summary>
        void RetryListenForLookupsElapsed(object state)
        {
            lock (syncRetryListenForLookups)
            {
                if (timerRetryListenForLookups != null)
                {
                    timerRetryListenForLookups.Dispose();
                }
                timerRetryListenForLookups = null;
                if (!TryStartListenForLookups())
                {
                    RetryListenForLookups();
                }
            }
        }

        /// <summary>
        /// Returns true when lookups are not wanted, so a late retry does nothing.
        /// </summary>
        bool TryStartListenForLookups()
        {
            if (!ListenForLookups)
            {
                return true;
            }

            LoggerClient.Log.LogInformation("Roundabout_Server", "Listen for lookups");
            try
            {
                // Fresh buffers on each start, so data half-received before a failure is
                // discarded.
                mBlocks = new Dictionary<IPEndPoint,DataBlockBuffer>();
                if (mUDPListen != null)
                {
                    mUDPListen.Close(); // the socket of a failed receive, when this is a retry
                }
                mUDPListen = new UdpClient();
                // Address reuse must be set before Bind, so that other sockets on the machine can
                // bind the same broadcast port.
                mUDPListen.ExclusiveAddressUse = false;
                mUDPListen.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                mUDPListen.Client.Bind(new IPEndPoint(IPAddress.Any, mBroadcastListenPort));
                mUDPListen.EnableBroadcast = true;
                mUDPListen.BeginReceive(ReceiveLookupCallback, mUDPListen);
                return true;
            }
            catch (Exception e)
            {
                // Closes a socket that was partly set up, so a failed start does not leave the
                // port bound.
                if (mUDPListen != null)
                {
                    mUDPListen.Close();
                }
                mUDPListen = null;
                Log.LogError("Roundabout_Server", "ListenForLookups start exception " + e.ToString());
            }

            return false;
        }

        /// <summary>
        /// Same pattern as ListenForClients, without the log line for the new value. Errors while
        /// closing are ignored and the field is cleared anyway.
        /// </summary>
        public bool ListenForLookups
        {
            get
            {
                return mListenLookups;
            }
            set
            {
                if (mListenLookups != value)
                {
                    mListenLookups = value;
                    if (value)
                    {                       
                        if (!TryStartListenForLookups())
                        {
                            RetryListenForLookups();
                        }
                    }
                    else
                    {
                        AbortRetryListenForLookups();
                        if (mUDPListen != null)
                        {
                            try
                            {
                                LoggerClient.Log.LogInformation("Roundabout_Server", "Stop listening for lookups");
                                // Closing the socket completes the pending BeginReceive.
                                // ReceiveLookupCallback sees ListenForLookups false and returns
                                // without re-arming.
                                mUDPListen.Client.Close();
                                mUDPListen.Close();
                            }
                            catch (Exception){}
                            mUDPListen = null;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Every completed accept, successful or failed, is followed by a new accept on the
        /// mTCPListen field. If that post fails while listening is wanted, the whole listener is
        /// restarted through a retry.
        /// </summary>
        private void AcceptClientCallback(IAsyncResult ar)
        {
            try
            {
                TcpListener listen = (TcpListener)ar.AsyncState;
                // Returns before EndAcceptTcpClient when listening was switched off, which also
                // skips posting the next accept and ends the loop.
                if (!ListenForClients)
                {
                    return;
                }
                TcpClient client = listen.EndAcceptTcpClient(ar);
                // Disables Nagle batching, so small packets go out without delay.
                client.NoDelay = true;
                if (ClientConnected != null)
                {
                    // The handler runs on the accept callback thread before the next accept is
                    // posted. A slow handler therefore delays accepting further clients.
                    ClientConnected(client);
                }
            }
            catch (Exception e)
            {
                Log.LogError("Roundabout_Server", "Client connection accept failed " + e.ToString());
            }

            try
            {
                mTCPListen.BeginAcceptTcpClient(AcceptClientCallback, mTCPListen);
            }
            catch (Exception e)
            {              
                Log.LogError("Roundabout_Server", "Client accept failed. Exception message: " + e.ToString());
                if (ListenForClients)
                {
                    RetryListenForClients();
                }
            }
        }

        

        private void ReceiveLookupCallback(IAsyncResult ar)
        {
            // A ref argument for EndReceive, which replaces its value with the sender's address
            // and port.
            IPEndPoint endpoint = new IPEndPoint(0, 0);
            UdpClient udpClient = (UdpClient)ar.AsyncState;
            try
            {
                if (!ListenForLookups)
                {
                    return; //udpClient.EndReceive needs an exception handler so we can ignore it here. This check is needed to avoid exceptions when closing the client.
                }
                // Keying by address and port gives two senders on the same host separate buffers.
                byte[] data = udpClient.EndReceive(ar, ref endpoint);
                if (!mBlocks.ContainsKey(endpoint))
                {
                    mBlocks[endpoint] = new DataBlockBuffer();
                }
                mBlocks[endpoint].AddData(data, data.Length);
            
                LoggerClient.Log.LogInformation("Roundabout_Server", "Lookup from " + endpoint);
                // ReadBlocks takes out the complete blocks. Null means none are complete yet, and
                // the partial data stays buffered for the next datagram from this sender.
                List<DataBlockBufferItem> datablocks = mBlocks[endpoint].ReadBlocks();
                if (datablocks != null)
                {
                    // The sender's buffer goes once its blocks are read and nothing is left in it, so senders that come and go leave none behind
                    if (mBlocks[endpoint].IsEmpty)
                    {
                        mBlocks.Remove(endpoint);
                    }
                    foreach (DataBlockBufferItem item in datablocks)
                    {
                        if (LookupDataReceived != null)
                        {
                            // Handlers run on the receive thread before the next receive is
                            // posted. An exception from a handler lands in the catch below and
                            // restarts the socket, which drops every sender's buffer.
                            LookupDataReceived(endpoint, item.Data);
                        }
                    }
                }
                // Re-arms on the mUDPListen field, so after a restart the loop continues on the
                // new socket.
                mUDPListen.BeginReceive(ReceiveLookupCallback, mUDPListen);                
            }
            catch (Exception e)
            {
                Log.LogError("Roundabout_Server", "Error on lookup receive. Exception message: " + e.Message);
                if (ListenForLookups)
                {
                    RetryListenForLookups();
                }
            }
        }
    }
}
