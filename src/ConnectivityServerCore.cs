/*
 * Holds the server-side state for connected clients. AddClient puts a new connection in
 * mUnknownClients in Handshake state and asks WhoAreYou. An IAm reply moves it to mClients as
 * Online and answers Welcome or WelcomeBack. Online clients send Data, which is forwarded to
 * listed clients and/or raised as DataReceived, KeepAlive, which is answered Alive, or Bye, which
 * removes them. Control replies to one client go through mSingleSender and data to many through
 * mSender. A send failure or disconnect only closes a connection, a timeout or Bye removes the
 * client, and Dispose shuts everything down.
 */
using Logger;
using Logger.LoggerClient;
using Packets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Roundabout
{
    /// <summary>
    /// Contains all server features
    /// </summary>
    class ConnectivityServerCore : IDisposable
    {

        /// <summary>
        /// Passed to StartTimeoutTimer on every received packet, so any traffic from a client
        /// restarts its timeout.
        /// </summary>
        int mClientTimeout;
        /// <summary>
        /// Counter for ids handed out by AddClient. It starts at 1.
        /// </summary>
        int mCurrentClientId;
        DataSender mSender;
        InternalSender mSingleSender;
        bool mClosed;
        /// <summary>
        /// Serialises CloseConnection across sender, timer and receive threads.
        /// </summary>
        object mCloseLock;
        public event ClientEvents.ExtensionDataReceivedCallback DataReceived;
    
        /// <summary>
        /// Online clients. Each list doubles as its own lock, and Common's helpers lock mClients
        /// again, which works because Monitor locks are reentrant.
        /// </summary>
        List<Client> mClients;
        List<Client> mUnknownClients;

        public ConnectivityServerCore (int aClientTimeout, int aSenderThreads)
        {
            mCloseLock = "closelock";
            mClosed = false;
            mClientTimeout = aClientTimeout;
            mSender = new DataSender(aSenderThreads, "Server-Data");
            mSingleSender = new InternalSender(aSenderThreads, "Server-Internal");
            mClients = new List<Client>();
            mUnknownClients = new List<Client>();
            mCurrentClientId = 1;            

            // A failed send on either sender closes that client's connection.
            mSender.SendFailed += new DataSendFailedCallback(Sender_SendFailed);
            mSender.Running = true;

            mSingleSender.SendFailed += new DataSendFailedCallback(Sender_SendFailed);
            mSingleSender.Running = true;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Close();
        }

        #endregion

        void Sender_SendFailed(Client aClient, Exception e)
        {
            // After Close, failures are ignored because Close removes every client itself.
            if (mClosed)
            {
                return;
            }
            CloseConnection(aClient);
        }

        /// <summary>
        /// Steps run in order. Handlers are unhooked so shutdown sends cannot call back in. Bye
        /// goes to every online client, then WaitQueue(200) gives those messages time to leave.
        /// Clients are removed without ClientLeft, since all were told Bye. Finally the senders are
        /// stopped and cleared.
        /// </summary>
        private void Close()
        {
            mClosed = true;
            mSender.SendFailed -= new DataSendFailedCallback(Sender_SendFailed);
            mSingleSender.SendFailed -= new DataSendFailedCallback(Sender_SendFailed);
            InformAllClients(ServerAction.Bye);
            mSingleSender.WaitQueue(200);
            
            lock (mClients)
            {
                // A copy, because RemoveClient changes mClients during the loop.
                Client[] clients = mClients.ToArray();
                for (int i = 0; i < clients.Length; ++i)
                {
                    RemoveClient(clients[i], false);
                }
            }

            Client[] unknownClients = mUnknownClients.ToArray();
            for (int i = 0; i < unknownClients.Length; ++i)
            {
                RemoveUnknownClient(unknownClients[i], true);
            }
            mSender.Running = false;
            mSender.ClearQueue();
            mSingleSender.Running = false;
            mSingleSender.ClearQueue();
        }

        /// <summary>
        /// Marks the client Offline, drops its queued sends and closes the socket, ignoring errors.
        /// It leaves the client in its list, which is what allows a later IAm to rejoin it.
        /// </summary>
        void CloseConnection(Client aClient)
        {
            if (aClient == null)
            {
                return;
            }

            lock (mCloseLock)
            {
                try
                {
                    aClient.Status = ClientConnectionStatus.Offline;
                    mSingleSender.CancelSend(aClient, true);
                    mSender.CancelSend(aClient, false);
                    if (aClient.Connection != null)
                    {
                        aClient.CloseConnection();
                        Log.LogInformation("Roundabout_Server", "Closed connection of client "+aClient.ToString());
                    }
                }
                catch (Exception){}
            }
        }

        void RemoveClient(Client aClient)
        {
            RemoveClient(aClient, true);
        }
      
        /// <summary>
        /// Does nothing unless the client is in mClients. Handlers are unhooked before the
        /// connection closes, so events raised during closing no longer reach this class.
        /// ClientLeft goes only to the clients that remain, because this one has already been taken
        /// out of the list.
        /// </summary>
        void RemoveClient(Client aClient, bool aSendLeft)
        {
            Client client = null;
            if (aClient == null)
            {
                return;
            }
            lock (mClients)
            {
                int index;
                if ((index = mClients.IndexOf(aClient)) != -1)
                {
                    client = mClients[index];
                    mClients.Remove(client);
                    client.Disconnected -= new Client.DisconnectedCallback(Client_Disconnected);
                    client.DataReceived -= new Client.DataReceivedCallback(Client_DataReceived);
                    client.Timeout -= new Client.DisconnectedCallback(Client_Timeout);
                    if (aSendLeft)
                    {
                        SendClientLeft(client);
                    }
                    CloseConnection(client);
                    Log.LogInformation("Roundabout_Server", "Removed client "+client.ToString());
                    client.Dispose();
                    client = null;
                }
            }
        }

        /// <summary>
        /// Returns whether the client was found. With aCloseConnection false, the handlers and
        /// socket stay live, which the handshake needs to promote the same object into mClients.
        /// </summary>
        bool RemoveUnknownClient(Client aClient, bool aCloseConnection)
        {
            Client client = null;
            int index;
            bool ret = false;
            if (aClient == null)
            {
                return ret;
            }
            lock (mUnknownClients)
            {
                if ((index = mUnknownClients.IndexOf(aClient)) != -1)
                {
                    ret = true;
                    client = mUnknownClients[index];
                    mUnknownClients.Remove(client);
                    if (aCloseConnection)
                    {
                        client.Disconnected -= new Client.DisconnectedCallback(Client_Disconnected);
                        client.DataReceived -= new Client.DataReceivedCallback(Client_DataReceived);
                        client.Timeout -= new Client.DisconnectedCallback(Client_Timeout);
                        CloseConnection(client);
                    }
                    Log.LogInformation("Roundabout_Server", "Remove unknown client " + client.ToString()+". "+(aCloseConnection?"Closed connection.":"Connection left alive."));
                    if (aCloseConnection)
                    {
                        client.Dispose();
                        client = null;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Only closes the connection. The client stays listed until it times out or is replaced by
        /// a rejoining connection.
        /// </summary>
        void Client_Disconnected(Client aClient)
        {
            if (mClosed)
            {
                return;
            }
            Log.LogInformation("Roundabout_Server", "Client ("+aClient.ToString()+") disconnected");
            CloseConnection(aClient);
        }

        void Client_Timeout(Client aClient)
        {
            if (mClosed)
            {
                return;
            }
            Log.LogInformation("Roundabout_Server", "Client (" + aClient.ToString() + ") timed out");
            // Sends Bye and waits 100 ms so it can leave before the removal closes the socket. The
            // client is then removed from whichever list holds it; the other call does nothing.
            InformClient(aClient, ServerAction.Bye);
            Thread.Sleep(100);
            RemoveClient(aClient);
            RemoveUnknownClient(aClient, true);
        }

        /// <summary>
        /// aHandled tells the caller whether the packet was recognised. The client's status chooses
        /// between the online action handler and the handshake handler.
        /// </summary>
        void Client_DataReceived(byte[] aData, Client aClient, ref bool aHandled)
        {
            if (mClosed)
            {
                return;
            }
            aClient.StartTimeoutTimer(mClientTimeout);
            if (aClient.Status == ClientConnectionStatus.Online)
            {
                aHandled = ProcessClientAction(aClient, aData);
            }
            else
            {
                aHandled = ProcessClientHandshake(aClient, aData);
            }
        }

        /// <summary>
        /// Returns false when the packet has no Action property or carries an unknown action. Data
        /// without a Data property also returns false.
        /// </summary>
        bool ProcessClientAction(Client aClient, byte[] aData)
        {
            RawPacket packet = new RawPacket(aData);
            RawPacket.Property prop;
            ClientAction action;
            bool ret = false;
            string extension = null;
            prop = packet.GetType((int)PropertyType.Action);
            if (prop == null)
            {
                return ret;
            }
            action = (ClientAction)prop.ValueInt;
            switch (action)
            {
                case ClientAction.Data: //Send data
                    List<Client> sendToClients = null;
                    List<int> sendToIds = null;
                    // Property type 5 is parsed as a '|' list of recipient ids. For example, "0|4"
                    // forwards the data to the client with UniqueId 4 and also raises
                    // DataReceived, while "-1" alone sends it to every online client, the sender
                    // included.
                    prop = packet.GetType(5);
                    if (prop != null)
                    {
                        sendToIds = Common.StringToIdList(prop.ValueString);
                        lock (mClients)
                        {
                            sendToClients = Common.IdListToClientList(mClients, sendToIds);
                        }
                    }
                    prop = packet.GetType((int)PropertyType.ExtensionName);
                    if (prop != null) //Extension name
                    {
                        extension = prop.ValueString;
                    }
                    prop = packet.GetType((int)PropertyType.Data);
                    if (prop != null)
                    {
                        if (sendToClients != null && sendToClients.Count > 0)
                        {
                            ForwardDataToClients(aClient, sendToClients, prop.Data, prop.DataLength, extension);
                        }
                        // Independent of forwarding: a list containing 0 also delivers the data to
                        // this server through DataReceived.
                        if (sendToIds != null && sendToIds.Contains(Common.SENDDATA_SERVER))
                        {
                            if (DataReceived != null)
                            {
                                DataReceived(aClient, prop.Data, extension);
                            }
                        }
                        // Data that lists no recipients still counts as handled, but it is
                        // delivered nowhere.
                        ret = true;
                    }
                    break;
                case ClientAction.KeepAlive:
                    InformClient(aClient, ServerAction.Alive);
                    ret = true;
                    break;
                case ClientAction.Bye:
                    RemoveClient(aClient);
                    ret = true;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Server-side sending. The packet has no Sender property, and the ids follow
        /// IdListToClientList's rules.
        /// </summary>
        public void SendToClients(List<int> aIds, byte[] aData, int aLen, string aExtension)
        {
            RawPacket packet = new RawPacket();
            packet.Add(new RawPacket.Property((int)PropertyType.Action, (int)ServerAction.Data));
            if (aExtension != null)
            {
                packet.Add(new RawPacket.Property((int)PropertyType.ExtensionName, aExtension));
            }
            packet.Add(new RawPacket.Property((int)PropertyType.Data, aData, 0, aLen));
            lock (mClients)
            {
                mSender.Send(Common.IdListToClientList(mClients, aIds), packet.Data);
            }
        }

        /// <summary>
        /// Tells every client still in mClients who left, using the departed client's string form.
        /// </summary>
        void SendClientLeft (Client aClient)
        {
            RawPacket packet = new RawPacket();
            packet.Add(new RawPacket.Property((int)PropertyType.Action, (int)ServerAction.ClientLeft));
            packet.Add(new RawPacket.Property((int)PropertyType.Sender, aClient.ToString()));
            lock (mClients)
            {
                mSender.Send(mClients, packet.Data);
            }
        }

        public void InformAllClients(ServerAction aAction)
        {
            lock (mClients)
            {
                foreach (Client client in mClients)
                {
                    InformClient(client, aAction);
                }
            }
        }

        /// <summary>
        /// Welcome carries the client's Id. WelcomeBack also carries LastReceivedSequence. Every
        /// other action sends only the action code.
        /// </summary>
        void InformClient(Client aClient, ServerAction aAction)
        {
            RawPacket packet = new RawPacket();
            packet.Add(new RawPacket.Property((int)PropertyType.Action, (int)aAction));
            switch(aAction)
            {
                case ServerAction.Welcome:
                    packet.Add(new RawPacket.Property((int)PropertyType.UniqueId, aClient.Id));
                    break;
                case ServerAction.WelcomeBack:
                    packet.Add(new RawPacket.Property((int)PropertyType.UniqueId, aClient.Id));
                    packet.Add(new RawPacket.Property((int)PropertyType.SequenceNumber, aClient.LastReceivedSequence));
                    break;
            }            
            mSingleSender.Send(aClient, packet.Data);
        }

        /// <summary>
        /// The sender's string form is added so that receivers can tell where the data came from.
        /// </summary>
        void ForwardDataToClients(Client aSender, List<Client> aList, byte[] aData, int aLen, string aExtension)
        {
            RawPacket packet = new RawPacket();
            packet.Add(new RawPacket.Property((int)PropertyType.Action, (int)ServerAction.Data));
            if (aSender != null)
            {
                packet.Add(new RawPacket.Property((int)PropertyType.Sender, aSender.ToString()));
            }
            if (aExtension != null)
            {
                packet.Add(new RawPacket.Property((int)PropertyType.ExtensionName, aExtension));
            }
            packet.Add(new RawPacket.Property((int)PropertyType.Data, aData, 0, aLen));
            mSender.Send(aList, packet.Data);
        }

        /// <summary>
        /// Only IAm, Bye and KeepAlive are accepted during the handshake, and any other action
        /// returns false.
        /// </summary>
        bool ProcessClientHandshake(Client aClient, byte[] aData)
        {
            RawPacket packet = new RawPacket(aData);
            RawPacket.Property prop;
            ClientAction action;
            bool ret = false;          
            Client senderClient;
            prop = packet.GetType((int)PropertyType.Action);
            if (prop == null)
            {
                return ret;
            }
            action = (ClientAction)prop.ValueInt;
            switch (action)
            {
                case ClientAction.IAm://Hello!
                    Log.LogInformation("Roundabout_Server", "Client sent 'hello' message...");
                    int clientLastSentSequence = int.MinValue;
                    int receivedUniqueId = Common.UndefinedId;
                    senderClient = null;
                    prop = packet.GetType((int)PropertyType.Sender);
                    if(prop != null)
                    {
                        senderClient = Client.FromString(prop.ValueString);                        
                    }
                    else
                    {
                        // The client is not taken out of mUnknownClients here, so the denied
                        // connection stays open until its timeout removes it.
                        Log.LogInformation("Roundabout_Server", "'hello' reply: denied");
                        InformClient(aClient, ServerAction.Denied);
                        return true;
                    }
                    prop = packet.GetType((int)PropertyType.UniqueId);
                    if (prop != null)
                    {
                        receivedUniqueId = prop.ValueInt;
                    }
                    prop = packet.GetType((int)PropertyType.SequenceNumber);
                    if(prop != null)
                    {
                        clientLastSentSequence = prop.ValueInt;
                    }
                    else
                    {
                        // int.MinValue means no sequence was sent, and it cancels a rejoin further
                        // down.
                        clientLastSentSequence = int.MinValue;
                    }

                    lock (mClients)
                    {
                        bool rejoined = false;
                        if (!RemoveUnknownClient(aClient, false))
                        {
                            Log.LogWarning("Roundabout_Server", "There was no client in unknown list");
                        }
                        // The identity fields from the IAm replace the ones AddClient set,
                        // including UniqueId, before mClients is searched.
                        aClient.MAC = senderClient.MAC;
                        aClient.UserName = senderClient.UserName;
                        aClient.ComputerName = senderClient.ComputerName;
                        aClient.UniqueId = senderClient.UniqueId;
                        aClient.CustomInfo = senderClient.CustomInfo;
                        // A client that is still in the main list and sends the id this server gave it rejoins
                        int oldIndex = mClients.IndexOf(aClient);
                        // IndexOf compares using Client's own equality, and the id the client
                        // sends must equal the listed entry's Id. For example, an IAm with
                        // UniqueId property 5 and sequence 120 rejoins an entry with Id 5 and
                        // resumes from sequence 120.
                        rejoined = oldIndex != -1 && mClients[oldIndex].Id == receivedUniqueId;
                        if (!rejoined)
                        {
                            Log.LogInformation("Roundabout_Server", "Client 'hello' contains:" +
                                       "\r\n  MAC: " + senderClient.MAC +
                                       "\r\n  UserName: " + senderClient.UserName +
                                       "\r\n  ComputerName: " + senderClient.ComputerName + 
                                       "\r\n  UniqueId: " + senderClient.UniqueId+
                                       "\r\n  CustomInfo: " + senderClient.CustomInfo);
                        }

                        if (!rejoined)
                        {
                            if (mClients.Contains(aClient))
                            {
                                Log.LogWarning("Roundabout_Server", "This client is already in the main list!");
                            }
                        }

                        if (rejoined)
                        {
                            if (clientLastSentSequence == int.MinValue)
                            {
                                rejoined = false;
                            }
                            else
                            {
                                aClient.LastReceivedSequence = senderClient.LastReceivedSequence;
                                aClient.LastSentSequence = clientLastSentSequence;
                            }
                        }

                        if (!rejoined)
                        {
                            // A new client starts at the sender's current sequence, so it receives
                            // only data sent from now on.
                            aClient.LastSentSequence = mSender.CurrentSequenceNum;
                        }

                        aClient.StartTimeoutTimer(mClientTimeout);
                        lock (mClients)
                        {
                            // Removes the entry this client matches, which for a rejoin is the old
                            // entry: it is closed and disposed without ClientLeft. A new client
                            // normally has no entry to remove, and if one exists it goes with
                            // ClientLeft.
                            RemoveClient(aClient, !rejoined);
                            aClient.Status = ClientConnectionStatus.Online;
                            if (rejoined)
                            {
                                Log.LogInformation("Roundabout_Server", "'hello' reply: welcome back. Old client reconnected: " + aClient.ToString());
                                InformClient(aClient, ServerAction.WelcomeBack);
                                // Waits for the reply to be sent before the client joins mClients,
                                // where data sends can reach it. QueueOneClient is called only for
                                // rejoined clients.
                                mSingleSender.WaitQueue(1500);
                                mSender.QueueOneClient(aClient);
                            }
                            else
                            {
                                Log.LogInformation("Roundabout_Server", "'hello' reply: welcome. New client connected: " + aClient.ToString());
                                InformClient(aClient, ServerAction.Welcome);
                                mSingleSender.WaitQueue(1500);
                            }                            
                            mClients.Add(aClient);
                        }
                        
                    }
                    ret = true;
                    break;
                case ClientAction.Bye:
                    Log.LogInformation("Roundabout_Server", "Client (" + aClient.ToString() + ") sent 'bye'");
                    RemoveClient(aClient);
                    ret = true;
                    break;
                case ClientAction.KeepAlive:
                    InformClient(aClient, ServerAction.Alive);
                    ret = true;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Ignored after Close, and throws for a client without a connection. The counter goes up
        /// before Id is set, so the first client gets UniqueId 1 and Id 2.
        /// </summary>
        public void AddClient(Client aClient)
        {
            if (mClosed)
            {
                return;
            }
            Log.LogInformation("Roundabout_Server", "Added new client ("+aClient.ToString()+"), waiting for 'hello'");
            if (aClient.Connection == null)
            {
                throw new InvalidOperationException("Client must have a connection when added!");
            }
            lock (mUnknownClients)
            {
                aClient.UniqueId = mCurrentClientId++;
                aClient.Id = mCurrentClientId;
                try
                {
                    // Keeps the endpoint text up to the first ':' to drop the port. If resolving
                    // fails, the IP is set to empty.
                    string ip = aClient.Connection.Client.RemoteEndPoint.ToString();
                    int index = ip.IndexOf(":");
                    if (index != -1)
                    {
                        ip = ip.Substring(0, index);
                    }
                    aClient.IP = ip;
                }
                catch (Exception e)
                {
                    Log.LogInformation("Roundabout_Server", "Error on client IP resolve! Exception message: "+e.Message);
                    aClient.IP = "";
                }
                // Handlers are attached and the status set before Receive is enabled, so the very
                // first packet is routed to the handshake.
                aClient.Disconnected += new Client.DisconnectedCallback(Client_Disconnected);
                aClient.DataReceived += new Client.DataReceivedCallback(Client_DataReceived);
                aClient.Timeout += new Client.DisconnectedCallback(Client_Timeout);                
                aClient.StartTimeoutTimer(mClientTimeout);
                aClient.Status = ClientConnectionStatus.Handshake;
                mUnknownClients.Add(aClient);
                aClient.Receive = true;
            }
            // Sent after the client is listed, outside the lock.
            InformClient(aClient, ServerAction.WhoAreYou);
        }
    }
}
