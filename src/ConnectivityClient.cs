/*
 * Keeps a TCP connection to one server and runs a small protocol over it. The public Connect
 * records the target and starts an asynchronous connect, ConnectCallback moves the client into the
 * handshake, and Me_DataReceived sends each incoming packet to the handshake parser or the online
 * parser depending on mMe.Status. Shared flags (mShouldBeConnected, Connecting, mMe.Status) decide
 * whether a lost socket or failed send leads to a timed retry through Reconnect or to a final
 * Disconnect. Three timers do the background work: a keep-alive sender, a delay before each retry,
 * and a limit on how long a retry series may run. Outgoing packets go through two sender queues,
 * and incoming data and state changes are reported to event subscribers and to every registered
 * ExtensionInterface.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Timers;
using System.Collections.Generic;

namespace Roundabout
{
    /// <summary>
    /// Owns one Client (mMe) that stands for this side of the connection; the socket, status, ids
    /// and sequence numbers used below all live on that object.
    /// </summary>
    public class ConnectivityClient : System.IDisposable
    {
        // Events
        public event ClientEvents.DataReceivedCallback DataReceived;
        public virtual event ClientEvents.ConnectedCallback Connected;
        public virtual event ClientEvents.DisconnectedCallback Disconnected;
        public virtual event ClientEvents.DisconnectedCallback ConnectionProblem;
        public virtual event ClientEvents.ClientChangedCallback ClientLeft;

        // Members
        Settings mSettings;
        /// <summary>
        /// Server address given to the public Connect and reused by every automatic retry.
        /// </summary>
        private string mIP;

        private Client mMe;

        /// <summary>
        /// Queue for application data; its CurrentSequenceNum seeds LastSentSequence on Welcome,
        /// and it receives mMe through QueueOneClient on WelcomeBack.
        /// </summary>
        private DataSender mSender;
        /// <summary>
        /// Queue for control packets built by InformServer; Disconnect waits on it so a Bye can
        /// leave before the socket closes.
        /// </summary>
        private InternalSender mSingleSender;

        /// <summary>
        /// Started in Init; InformServer sends its elapsed ticks in the IAm packet.
        /// </summary>
        private Stopwatch mTime;

        /// <summary>
        /// Set by Dispose; both Connect methods return at once while it is true.
        /// </summary>
        private bool mDisposed;
        
        /// <summary>
        /// The wish to be connected, as opposed to the socket state. The public Connect sets it,
        /// Disconnect clears it, and every failure path checks it to choose between retrying and
        /// giving up.
        /// </summary>
        private bool mShouldBeConnected = false;
        /// <summary>
        /// mConnectingSyncObj guards mConnecting, mConnectedSyncObj keeps ConnectCallback and
        /// ReconnectTimeoutHandler from interleaving, and mDisconnectSyncObj guards the status
        /// changes in Disconnect and Me_Disconnected.
        /// </summary>
        private object mConnectingSyncObj = new object();
        private bool mConnecting;
        private object mConnectedSyncObj = new object();
        private object mDisconnectSyncObj = new object();

        /// <summary>
        /// Fires every Timeout/3 ms from construction onward, whether or not a connection exists.
        /// </summary>
        private System.Threading.Timer mKeepAliveTimer;

        /// <summary>
        /// Single-shot timer that calls ReconnectTimerHandler; it is created once and re-armed with
        /// Change on later retries.
        /// </summary>
        private System.Threading.Timer mDoReconnectTimer;
        /// <summary>
        /// Single-shot timer that limits a retry series. The first Reconnect creates it, a
        /// successful ConnectCallback disposes it, and ReconnectTimeoutHandler clears it when it
        /// fires.
        /// </summary>
        private System.Threading.Timer mReconnectTimeoutTimer;
        /// <summary>
        /// Set by Debug_ForceReconnect so the next Reconnect waits 20 seconds instead of 5;
        /// Reconnect clears it after one use.
        /// </summary>
        private bool mDebugConnect = false;

        public ConnectivityClient()
        {
            // Paired with the ThreadedEventRaiser.Release in Dispose, which the mDisposed check
            // limits to once per instance.
            ThreadedEventRaiser.Init();
            Init();
        }

        private List<ExtensionInterface> mExtensions;

        /// <summary>
        /// Builds a fresh offline state: settings, a new Client with undefined ids, an empty
        /// extension list, both sender queues and the keep-alive timer. It then wires the Client's
        /// and the senders' events to this instance.
        /// </summary>
        private void Init()
        {
            mDisposed = false;

            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "\r\n\r\n  ********************\r\n  Study Client loading\r\n" });
            

            LoadSettings();
            mDoReconnectTimer = null;
            mTime = Stopwatch.StartNew();

            // Detaches the handlers from an earlier Client before disposing it, so that object can
            // no longer call into this instance.
            if (mMe != null)
            {
                mMe.DataReceived -= Me_DataReceived;
                mMe.Disconnected -= Me_Disconnected;
                mMe.Timeout -= Me_Timeout;
                mMe.Dispose();
                mMe = null;
            }

            mMe = new Client();
            mMe.UniqueId = Common.UndefinedId;
            mMe.Id = Common.UndefinedId;
            
            mMe.InitBuffers();

            mShouldBeConnected = false;

            mExtensions = new List<ExtensionInterface>();
            
            mMe.Status = ClientConnectionStatus.Offline;

            // The keep-alive period is a third of the timeout, so about three keep-alives fit in
            // one timeout window. For example, a Timeout of 9000 gives 3000 ms, and the cast
            // truncates 10000 to 3333.
            int timerInterval = (int)(mSettings.Timeout * (1.0 / 3));
            mKeepAliveTimer = new System.Threading.Timer(KeepAliveCallback, null, timerInterval, timerInterval);

            mSender = new DataSender(1, "Client-Send-Queue");
            // Both queues report failures to the same handler, which may start a retry.
            mSender.SendFailed += new DataSendFailedCallback(mSender_SendFailed);

            mSingleSender = new InternalSender("Client-Send-Queue");
            mSingleSender.SendFailed += new DataSendFailedCallback(mSender_SendFailed);

            // Subscribed only after the senders exist, because the handlers use mSender and
            // InformServer.
            mMe.DataReceived += new Client.DataReceivedCallback(Me_DataReceived);
            mMe.Disconnected += new Client.DisconnectedCallback(Me_Disconnected);
            mMe.Timeout += new Client.DisconnectedCallback(Me_Timeout);
            mDebugConnect = false;

            mReconnectTimeoutTimer = null;
            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "* Client settings:\r\n  Unique id: " + mMe.UniqueId });
        }
        

        /// <summary>
        /// Disposes any resources used by Client, including any open connection.
        /// </summary>
        public void Dispose()
        {
            // Timers are stopped first so that no keep-alive or retry callback starts a send or a
            // connect while the rest is torn down.
            if (mKeepAliveTimer != null)
            {
                mKeepAliveTimer.Dispose();
                mKeepAliveTimer = null;
            }

            if (mReconnectTimeoutTimer != null)
            {
                mReconnectTimeoutTimer.Dispose();
                mReconnectTimeoutTimer = null;
            }

            if (mDoReconnectTimer != null)
            {
                mDoReconnectTimer.Dispose();
                mDoReconnectTimer = null;
            }

            // Loops over a copy because RemoveExtensionInterface removes each entry from
            // mExtensions; each extension gets its own RaiseDisconnected call.
            if (mExtensions != null)
            {
                foreach (var ext in mExtensions.ToArray())
                {
                    RemoveExtensionInterface(ext);
                }
            }

            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "Disposing ConnectivityClient " + this.GetHashCode() });
            // The mDisposed guard stops a second Dispose, such as the one from the finalizer, from
            // releasing the raiser again.
            if (!mDisposed)
                ThreadedEventRaiser.Release();
            // Set before Disconnect so that any Connect triggered during teardown returns
            // immediately.
            mDisposed = true;
            Disconnect();
            if (mMe != null)
            {
                // Removing a newly created delegate works because delegate equality compares
                // target and method, so it matches the one added in Init.
                mSender.SendFailed -= new DataSendFailedCallback(mSender_SendFailed);
                mSingleSender.SendFailed -= new DataSendFailedCallback(mSender_SendFailed);
                mMe.DataReceived -= Me_DataReceived;
                mMe.Disconnected -= Me_Disconnected;
                mMe.Timeout -= Me_Timeout;
                mMe.Dispose();
            }
        }

        /// <summary>
        /// Runs the full Dispose on the finalizer thread when the object is collected without an
        /// explicit Dispose.
        /// </summary>
        ~ConnectivityClient()
        {
            Dispose();
        }

        /// <summary>
        /// Hashes the three strings joined with no separator. For example, user "u", computer "pc"
        /// and custom "x" hash the text "upcx".
        /// </summary>
        private static int GenerateUniqueId(string aUser, string aComputer, string aCustom)
        {
            return (aUser + aComputer + aCustom).GetHashCode();
        }

        /// <summary>
        /// Creates the default settings
        /// </summary>
        private void LoadSettings()
        {
            mSettings = new Settings();
        }

        /// <summary>
        /// Read at the start of each connect attempt, so a new value takes effect on the next
        /// Connect or retry, not on a socket that is already open.
        /// </summary>
        public int Port
        {
            get { return mSettings.Port; }
            set { mSettings.Port = value; }
        }
        

        /// <summary>
        /// Thread-pool callback of mKeepAliveTimer. IsConnected checks only the socket, so
        /// keep-alives also go out during the handshake, before the server has sent Welcome.
        /// </summary>
        private void KeepAliveCallback(object state)
        {
            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "KeepAliveCallback(), IsConnected=" + IsConnected });
            if (IsConnected)
            {
                InformServer(Packets.ClientAction.KeepAlive);
            }
        }

        /// <summary>
        /// Handler for mMe's Timeout event. It sends no Bye, and because Disconnect clears
        /// mShouldBeConnected, no retry follows.
        /// </summary>
        private void Me_Timeout(Client aClient)
        {
            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "Timeout! Me = " + aClient.ToString() });
            Disconnect(false);
        }

        /// <summary>
        /// Passes mSettings.Timeout to mMe.StartTimeoutTimer; this runs on every received packet
        /// and after every successful connect.
        /// </summary>
        private void ResetConnectionTimeoutTimer()
        {
            mMe.StartTimeoutTimer(mSettings.Timeout);
        }

        private void StopConnectionTimeoutTimer()
        {
            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "StopConnectionTimeoutTimer()" });
            mMe.StopTimeoutTimer();
        }

        /// <summary>
        /// Closes the current socket but leaves mShouldBeConnected set, so the normal failure path
        /// can retry; mDebugConnect makes that retry wait 20 seconds. It does nothing when there is
        /// no connection object.
        /// </summary>
        public void Debug_ForceReconnect()
        {
            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "Forced reconnect" });
            StopConnectionTimeoutTimer();
            if (mMe.Connection != null)
            {
                mDebugConnect = true;
                try
                {
                    mMe.CloseConnection();
                }
                catch (Exception ex)
                {
                    Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "Debug_ForceReconnect: Exception when destroying old socket: " + ex.Message + " " + ex.StackTrace });
                }
            }
        }

        /// <summary>
        /// Handles a dropped socket. Status becomes Offline and ConnectionProblem is raised first.
        /// Then, depending on mShouldBeConnected, the client either ends with a Disconnect that
        /// sends no Bye or schedules a retry.
        /// </summary>
        private void Me_Disconnected(Client aClient)
        {
            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "Disconnected! Me = " + aClient.ToString() });
            lock (mDisconnectSyncObj)
            {
                mMe.Status = ClientConnectionStatus.Offline;
            }
            RaiseConnectionProblem();
            StopConnectionTimeoutTimer();
            if (mShouldBeConnected == false)
            {
                Disconnect(false);
                return;
            }
            Reconnect();
        }

        /// <summary>
        /// A failed send starts a retry only while the status is not Offline and a connection is
        /// still wanted; failures during or after a disconnect are only logged.
        /// </summary>
        private void mSender_SendFailed(Client aClient, System.Exception e)
        {
            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "mSender_SendFailed(" + aClient.ToString() + ", " + e.ToString() + ") Status=" + mMe.Status + " mShouldBeConnected=" + mShouldBeConnected });
            if (mMe.Status == ClientConnectionStatus.Offline || mShouldBeConnected == false)
                return;
            Reconnect();
        }

        /// <summary>
        /// Public entry point: records the intent and the address that every later retry reuses,
        /// then starts the first attempt. After Dispose it does nothing.
        /// </summary>
        public void Connect(string aIP)
        {
            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "Connect(" + aIP + ")" });
            if (mDisposed)
                return;
            mShouldBeConnected = true;
            mIP = aIP;

            Connect();
        }

        /// <summary>
        /// Shared by the public Connect and ReconnectTimerHandler. It returns at once while an
        /// attempt is in flight. Otherwise it refreshes mMe's identity, restarts both sender
        /// queues, discards the old socket and begins an asynchronous connect whose result arrives
        /// in ConnectCallback. Connecting stays true until ConnectCallback or the failure branch
        /// below clears it.
        /// </summary>
        private void Connect()
        {
            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "Connect()" });
            if (mDisposed)
                return;
            bool raiseDisconnected = false;
            bool alreadyConnecting;
            // The test and the set happen under one lock, so when two threads call here together
            // only the first goes on.
            SetConnectingTrueIfFalse(out alreadyConnecting);
            if (alreadyConnecting)
            {
                Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { " .. alreadyConnecting" });
                return; // already connective etc
            }

            // No connection timeout runs while a new socket is being opened; ConnectCallback
            // starts it again once connected.
            StopConnectionTimeoutTimer();

            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "Connecting to " + mIP + ":" + mSettings.Port + "..." });

            // These shouldn't change during the program...(?)
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            // Takes the first interface the system lists, whatever its kind; when there is none,
            // MAC keeps its previous value.
            if (interfaces.Length > 0)
                mMe.MAC = interfaces[0].GetPhysicalAddress().ToString();
            mMe.UserName = Environment.UserName;
            mMe.ComputerName = Environment.MachineName;
            // Recomputed on every attempt because CustomInfo can be set between attempts through
            // UserCustomInfo.
            mMe.UniqueId = GenerateUniqueId(mMe.UserName, mMe.ComputerName, mMe.CustomInfo);

            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "My info:\r\n"
                + "  Id: " + mMe.UniqueId + "\r\n"
                + "  MAC: " + mMe.MAC + "\r\n"
                + "  UserName: " + mMe.UserName + "\r\n"
                + "  ComputerName: " + mMe.ComputerName + "\r\n"
                + "  CustomInfo: " + mMe.CustomInfo });

            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { " .. Start senders" });
            // Restarted here because Disconnect stops and clears both queues.
            mSender.Running = true;
            mSingleSender.Running = true;
            /* Prepare new connection */
            if (mMe.Connection != null)
            {
                Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { " .. Connection != null" });
                try
                {
                    // Shuts down the previous socket before it is replaced, so it is not left open
                    // beside the new one.
                    if (mMe.Connection.Client != null)
                    {
                        Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { " .. Disconnect & Close socket" });
                        mMe.Connection.Client.Disconnect(false);
                        mMe.Connection.Client.Close();
                    }
                }
                catch (Exception ex)
                {
                    Logger.LoggerClient.Log.LogError("Roundabout_Client", new string[] { "Connect: Exception when destroying old socket: " + ex.Message + " " + ex.StackTrace });
                    // A socket that never connected cannot be disconnected, but is still closed
                    mMe.Connection.Close();
                }
            }
            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { " .. New connection" });
            // Each attempt gets a new TcpClient, which BeginConnect passes as state so that
            // ConnectCallback works on the socket this attempt created.
            mMe.Connection = new TcpClient();
            mMe.Connection.NoDelay = false;
            mMe.Connection.Client.Blocking = true;
            // Linger enabled with zero seconds makes Close reset the connection at once instead of
            // waiting for unsent data.
            mMe.Connection.Client.LingerState = new LingerOption(true, 0);
            try
            {
                Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { " .. BeginConnect(" + mIP + ", " + mSettings.Port + ")" });
                // Completion, whether success or failure, arrives on a thread-pool thread in
                // ConnectCallback.
                mMe.Connection.BeginConnect(mIP, mSettings.Port, ConnectCallback, mMe.Connection);
                
            }
            catch (System.Net.Sockets.SocketException e)
            {
                // Only a failure thrown by BeginConnect itself lands here; failures reported later
                // come out of EndConnect inside ConnectCallback.
                Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { " .. BeginConnect exception" });
                Logger.LoggerClient.Log.LogError("Roundabout_Client", new string[] { "Client Socket Connection Failed: " + e.ToString() });
                try
                {
                    mMe.CloseConnection();
                }
                catch (Exception)
                {
                    
                }
                Connecting = false; // Can't set connecting true before this
                raiseDisconnected = true;
            }
            // The retry is scheduled outside the try, so Connecting has already been cleared when
            // Reconnect runs.
            if (raiseDisconnected)
            {
                Reconnect();
            }
        }
        
        // Manages waiting before the next connection attempt
        private void ReconnectTimeoutHandler(object state)
        {
            // Fires mSettings.Timeout ms after the first Reconnect of a series. If the socket is
            // still not connected and mMe.TimeoutEnabled is true, Disconnect ends the series by
            // clearing mShouldBeConnected, so the pending ReconnectTimerHandler disconnects
            // instead of connecting.
            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "ReconnectTimeoutHandler() TimeoutEnabled=" + mMe.TimeoutEnabled });
            lock (mConnectedSyncObj)
            {
                if (IsConnected == false)
                {
                    if (mMe.TimeoutEnabled == true)
                    {
                        Disconnect();
                    }
                }
                // Cleared so that the next Reconnect starts a new limit window.
                mReconnectTimeoutTimer = null;
            }
        }

        // Decides when next connection attempt is made
        private void Reconnect()
        {
            // Example: after a failure with mShouldBeConnected true, the first call arms both
            // timers. ReconnectTimerHandler runs in 5 s (20 s after Debug_ForceReconnect), and
            // ReconnectTimeoutHandler runs after mSettings.Timeout ms unless a connect succeeds
            // first. Later calls push the retry back by a full delay but do not restart the limit
            // timer while it exists.
            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "Reconnect now?" });
            if (mShouldBeConnected == true)
            {
                int seconds = 5;
                if (mDebugConnect)
                {
                    seconds = 20;
                    mDebugConnect = false;
                }
                Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "Starting reconnect in " + seconds + " seconds..." });

                if (mReconnectTimeoutTimer == null)
                {
                    mReconnectTimeoutTimer = new System.Threading.Timer(ReconnectTimeoutHandler, null, mSettings.Timeout, -1);
                }

                if (mDoReconnectTimer == null)
                {
                    // A period of -1 makes the timer fire once; the next Reconnect has to re-arm
                    // it.
                    mDoReconnectTimer = new System.Threading.Timer(ReconnectTimerHandler, null, seconds * 1000, -1);
                }
                else
                {
                    mDoReconnectTimer.Change(seconds * 1000, -1);
                }

            }
            else
            {
                // When no connection is wanted, the failure path ends here and the client settles
                // as disconnected.
                Disconnect();
            }
        }
            
        // Manages wait timer before reconnection
        private void ReconnectTimerHandler(Object state)
        {   
            // mShouldBeConnected is checked again because Disconnect may have run during the wait.
            if (mShouldBeConnected == true)
            {
                Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { ".. wait finished, reconnecting..." });
                Connect();
            }
            else
            {
                Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { ".. reconnect wait period aborted, disconnecting!" });
                Disconnect();
            }
        }

        /// <summary>
        /// The public overload always tries to send Bye first.
        /// </summary>
        public void Disconnect()
        {
            Disconnect(true);
        }

        /// <summary>
        /// Stops the timeout, optionally sends Bye, then clears the intent and status flags,
        /// empties both send queues and closes the socket. Disconnected is raised only when
        /// something was active or wanted beforehand.
        /// </summary>
        public void Disconnect(bool aSendBye)
        {
            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "Disconnect(aSendBye=" + aSendBye + ")" });
            StopConnectionTimeoutTimer();
            // Bye is attempted only for a connection that is both wanted and open. WaitSendQueue
            // gives the control queue up to 200 ms to send it before the queues are cleared below.
            if (aSendBye == true && mShouldBeConnected == true && IsConnected == true)
            {
                try
                {
                    InformServer(Packets.ClientAction.Bye);
                    WaitSendQueue(200);
                }
                catch (Exception)
                {
                    
                }
            }
            bool raiseDisconnected;
            lock (mDisconnectSyncObj)
            {
                // Computed before the flags are reset. For example, a second Disconnect finds
                // mShouldBeConnected and Connecting false, and once the socket is no longer
                // connected it raises nothing.
                raiseDisconnected = mShouldBeConnected || IsConnected || Connecting;
                Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { " .. raiseDisconnected=" + raiseDisconnected });
                
                Connecting = false;
                mShouldBeConnected = false;
                mMe.Status = ClientConnectionStatus.Offline;
                // With the server-assigned id dropped, the next IAm carries the undefined id.
                mMe.Id = Common.UndefinedId;
            }

            // Queued packets are dropped, not delivered later; Connect restarts the queues for the
            // next attempt.
            mSender.Running = false;
            mSender.ClearQueue();
            mSingleSender.Running = false;
            mSingleSender.ClearQueue();

            if (this.mMe.Connection != null)
            {
                try
                {
                    Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { " .. Close connection" });
                    mMe.CloseConnection();
                }
                catch (Exception)
                {
                }
            }

            if (raiseDisconnected == true)
            {
                RaiseDisconnected();
            }
        }

        /// <summary>
        /// The setter takes effect only while CustomInfo is null or empty, so the first non-empty
        /// value stays: setting "a" and then "b" leaves "a". The value feeds the unique id on the
        /// next connect attempt.
        /// </summary>
        public string UserCustomInfo
        {
            get
            {
                return mMe.CustomInfo;
            }
            set
            {
                if (mMe.CustomInfo == null || mMe.CustomInfo.Equals(""))
                    mMe.CustomInfo = value;
            }
        }

        #region Properties


        /// <summary>
        /// Reflects only the socket: it can be true during the handshake and says nothing about
        /// mMe.Status being Online.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return mMe.Connection != null && mMe.Connection.Client != null && mMe.Connection.Client.Connected;
            }
        }

        /// <summary>
        /// Exposes the internal Client through the IClient interface.
        /// </summary>
        public IClient Me
        {
            get
            {
                return mMe;
            }
        }

        #endregion

        #region Send/Receive

        /// <summary>
        /// Sends data to selected client with given id
        /// </summary>
        /// <param name="aTo">Client's id</param>
        /// <param name="aData">Data to send</param>
        public void SendData(int aTo,  byte[] aData, int aLength)
        {
            // A single recipient is wrapped in a one-element list so that both overloads share
            // SendDataEx.
            List<int> dest = new List<int>();
            dest.Add(aTo);
            SendDataEx(dest, aData, aLength, null);
        }

        public void SendData(List<int> aTo, byte[] aData, int aLength)
        {
            SendDataEx(aTo, aData, aLength, null);
        }

        /// <summary>
        /// Builds a Data packet holding the recipient list, the first aLength bytes of aData and,
        /// for extension traffic, the extension name; extensions reach this method through their
        /// SendDataFunction. The packet is queued on mSender whatever the connection state, and
        /// Disconnect clears that queue.
        /// </summary>
        private void SendDataEx(List<int> aTo, byte[] aData, int aLength, string aExtensionName)
        {
            RawPacket packet = new RawPacket();
            packet.Add(new RawPacket.Property((int)Packets.PropertyType.Action, (int)Packets.ClientAction.Data));
            // Property type 5 carries the recipient ids as formatted by Common.IdListToString.
            packet.Add(new RawPacket.Property(5, Common.IdListToString(aTo)));
            packet.Add(new RawPacket.Property((int)Packets.PropertyType.Data, aData, 0, aLength));
            if (aExtensionName != null)
            {
                packet.Add(new RawPacket.Property((int)Packets.PropertyType.ExtensionName, aExtensionName));
            }

            mSender.Send(this.mMe, packet.Data);
        }

        /// <summary>
        /// Completes the attempt started in Connect. Connecting is cleared first, under
        /// mConnectedSyncObj, so a new attempt may start afterwards. Every failure is turned into
        /// an exception, so one catch block chooses between a retry and a final Disconnect.
        /// </summary>
        private void ConnectCallback(IAsyncResult ar)
        {
            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "ConnectCallback()" });
            try
            {
                lock (mConnectedSyncObj)
                {
                    Connecting = false;
                    if (ar == null || ar.AsyncState == null)
                    {
                        throw new System.Net.Sockets.SocketException(10060);
                    }
                    TcpClient client = (TcpClient)ar.AsyncState;

                    if (client.Client == null)
                        throw new System.Net.Sockets.SocketException(10060);

                    // EndConnect throws if the asynchronous connect failed, which also ends in the
                    // catch block.
                    client.EndConnect(ar);
                    if (client.Connected == false)
                        throw new System.Net.Sockets.SocketException(10061);

                    // Disconnect may have been called while the connect was pending; the new
                    // socket is closed and the client settles as disconnected.
                    if (mShouldBeConnected == false)
                    {
                        Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { " .. mShouldBeConnected=False -> Disconnect" });
                        client.Close();
                        Disconnect();
                        return;
                    }
                    // A successful connect ends the retry series, so the series limit no longer
                    // applies.
                    if (mReconnectTimeoutTimer != null)
                    {
                        Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { " .. Dispose mReconnecTimeoutTimer" });
                        mReconnectTimeoutTimer.Dispose();
                        mReconnectTimeoutTimer = null;
                    }
                    // Starts the connection timeout that each received packet restarts.
                    ResetConnectionTimeoutTimer();
                    Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { " .. Connected!" });
                    // All right, connection has been made, initialize variables
                    Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "Connected to server (" + mIP + "). Waiting for 'who are you' message." });
                    mMe.Connection = client;
                    // Handshake status sends the next packets to ProcessServerHandshake until the
                    // server answers with Welcome or WelcomeBack.
                    mMe.Status = ClientConnectionStatus.Handshake;

                    Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { " .. Start receive!" });
                    // Receiving starts last, after Connection and Status are set, so the first
                    // packet finds the handshake state in place.
                    mMe.Receive = true;
                }
            }
            catch (Exception ex)
            {
                Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { " .. Exception, mShouldBeConnected=" + mShouldBeConnected + ", message: " + ex.Message });
                // Stops receiving before deciding between a retry and a disconnect.
                mMe.Receive = false;
                if (mShouldBeConnected == false)
                {
                    Disconnect();
                    return;
                }
                Reconnect();
            }
        }
        /// <summary>
        /// Data received
        /// </summary>
        /// <param name="aData"></param>
        /// <param name="aClient"></param>
        private void Me_DataReceived(byte[] aData, Client aClient, ref bool aHandled)
        {
            // Any received packet restarts the timeout window, whatever its content.
            ResetConnectionTimeoutTimer();
            
            // Any status other than Online, Handshake included, sends the packet to the handshake
            // parser.
            if (mMe.Status != ClientConnectionStatus.Online)
            {
                // Handshake messages
                aHandled = ProcessServerHandshake(aData);
            }
            else
            {
                // interaction messages
                aHandled = ProcessServerAction(aData);
            }
            if (!aHandled)
            {
                Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { " DataReceived (packet not handled): Status=" + mMe.Status + " aHandled=" + aHandled});
            }
        }

        /// <summary>
        /// Parses one handshake packet and answers it, returning true for every action the switch
        /// lists. Welcome moves the client to Online and raises Connected. WelcomeBack does the
        /// same when the server reports a sequence number and otherwise restarts the connection.
        /// Denied and Bye end the connection.
        /// </summary>
        private bool ProcessServerHandshake(byte[] aData)
        {
            RawPacket rp = new RawPacket(aData);
            int id = Common.UndefinedId;
            // Handshake state for the current packet: id stays undefined when property 1 is absent, and
            // lastReceived is replaced by int.MinValue below when property 8 is absent.
            int lastReceived = 0;
            bool handled = false;
            RawPacket.Property prop;
            if (null != (prop = rp.GetType((int)Packets.PropertyType.UniqueId)))
            {
                id = prop.ValueInt;
            }
            if (null != (prop = rp.GetType((int)Packets.PropertyType.SequenceNumber)))
            {
                lastReceived = prop.ValueInt;
            } else
            {
                lastReceived = int.MinValue;
            }
            if (null == (prop = rp.GetType((int)Packets.PropertyType.Action)))
            {
                Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "Server handshake, no packet type, return" });
                return handled; // badly written packet, return
            }
            // An Action value that the switch does not list leaves handled false.
            Packets.ServerAction act = (Packets.ServerAction)prop.ValueInt;
            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "Server handshake received, id=" + id + " lastrecv=" + lastReceived + " act=" + act });
            switch (act)
            {
                case Packets.ServerAction.WhoAreYou:
                    Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { ".. server sent 'who are you'. Responding with own info." });
                    // The IAm reply carries mMe's identity, id and last received sequence; see
                    // InformServer.
                    InformServer(Packets.ClientAction.IAm);
                    handled = true;
                    break;
                case Packets.ServerAction.Welcome:
                    Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { ".. server sent 'welcome'." });
                    mMe.Id = id;
                    mMe.Status = ClientConnectionStatus.Online;
                    // On a new session, sequence tracking starts from the sender's current number.
                    mMe.LastSentSequence = mSender.CurrentSequenceNum;
                    RaiseConnected(false);
                    handled = true;
                    break;
                case Packets.ServerAction.WelcomeBack:
                    Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { ".. server sent 'welcome back'." });
                    // Without the server's last-received sequence the client cannot know which
                    // queued packets to resend, so it drops the session and starts a fresh
                    // connection attempt. Disconnect clears mShouldBeConnected, so it is set again
                    // for Reconnect to retry.
                    if (lastReceived == int.MinValue)
                    {
                        Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { ".. server didn't tell last received sequence. Disconnect and retry after cleaning state." });
                        Disconnect(true);
                        mShouldBeConnected = true;
                        Reconnect();
                    }
                    else
                    {
                        // LastSentSequence takes the server's value, for example 41, before mMe is
                        // handed to mSender.QueueOneClient; Connected is then raised with
                        // reconnected set to true.
                        mMe.LastSentSequence = lastReceived;
                        mMe.Status = ClientConnectionStatus.Online;
                        mMe.Id = id;
                        Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { " .. LastSentSequence=" + lastReceived });
                        mSender.QueueOneClient(mMe);
                        RaiseConnected(true);
                    }
                    handled = true;
                    break;
                case Packets.ServerAction.Denied:
                    Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { ".. server sent 'denied'. Disconnecting..." });
                    // Ends the session with a Bye attempt; Disconnect clears mShouldBeConnected,
                    // so no retry follows.
                    Disconnect();
                    handled = true;
                    break;
                case Packets.ServerAction.Bye:
                    Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { ".. server sent 'bye'. Disconnecting..." });
                    // The server is leaving, so no Bye is sent back.
                    Disconnect(false);
                    handled = true;
                    break;
                // Counted as handled during the handshake, but they cause no action.
                case Packets.ServerAction.Alive:
                case Packets.ServerAction.ClientConnected:
                case Packets.ServerAction.ClientLeft:
                    handled = true;
                    break;
            }
            return handled;
        }
        /// <summary>
        /// Parses one packet while Online and returns true for Bye, Data with a payload, ClientLeft
        /// and Alive. Handshake actions that arrive now are only logged and reported as unhandled.
        /// </summary>
        private bool ProcessServerAction(byte[] aData)
        {
            RawPacket rp = new RawPacket(aData);
            Client extraInfo = null;
            RawPacket.Property prop;
            bool handled = false;
            string extension = null;
            if (null == (prop = rp.GetType((int)Packets.PropertyType.Action)))
            {
                Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "Server action message error, skip" });
                return handled; // badly written packet, return
            }
            Packets.ServerAction action = (Packets.ServerAction)prop.ValueInt;
            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "Server action =" + action });
            switch (action)
            {
                case Packets.ServerAction.WhoAreYou:
                case Packets.ServerAction.Welcome:
                case Packets.ServerAction.WelcomeBack:
                    Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { ".. server sent a wrong message, better crash quickly" });
                    break;
                case Packets.ServerAction.Bye:
                    Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { ".. server sent 'bye'. Disconnecting..." });
                    Disconnect();
                    handled = true;
                    break;
                case Packets.ServerAction.Data:
                    // Sender and extension name are optional; a packet without a Data property is
                    // unhandled and raises nothing.
                    if (null != (prop = rp.GetType((int)Packets.PropertyType.Sender)))
                    {
                        extraInfo = Client.FromString(prop.ValueString);
                    }
                    if (null != (prop = rp.GetType((int)Packets.PropertyType.ExtensionName)))
                    {
                        extension = prop.ValueString;
                    }
                    if (null == (prop = rp.GetType((int)Packets.PropertyType.Data)))
                        return handled; // badly written packet, return
                    RaiseDataReceived(extraInfo, prop.Data, extension);
                    handled = true;
                    break;
                case Packets.ServerAction.ClientLeft:
                    // ClientLeft is raised even when the packet has no Sender, in which case the
                    // client passed on is null.
                    if (null != (prop = rp.GetType((int)Packets.PropertyType.Sender)))
                    {
                        extraInfo = Client.FromString(prop.ValueString);
                    }
                    
                    RaiseClientLeft(extraInfo);
                    handled = true;
                    break;
                case Packets.ServerAction.Alive:
                    handled = true;
                    break;
            }
            return handled;
        }

        
        /// <summary>
        /// Returns without waiting when the control queue is missing or stopped, for example after
        /// an earlier Disconnect.
        /// </summary>
        private void WaitSendQueue(int aWaitMs)
        {
            if (mSingleSender == null || mSingleSender.Running == false)
                return;
            mSingleSender.WaitQueue(aWaitMs);
        }

        /// <summary>
        /// Builds a control packet for aAction and queues it on mSingleSender. Only IAm carries
        /// extra properties: the client's serialized info, its current id (undefined until
        /// Welcome), its last received sequence and the elapsed time.
        /// </summary>
        private void InformServer(Packets.ClientAction aAction)
        {
            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "InformServer(" + aAction + ") mMe=" + mMe?.ToString() });
            if (mMe == null)
                return;
            RawPacket packet = new RawPacket();
            packet.Add(new RawPacket.Property((int)Packets.PropertyType.Action, (int)aAction));
            if (aAction == Packets.ClientAction.IAm)
            {
                packet.Add(new RawPacket.Property((int)Packets.PropertyType.Sender, mMe.ToString()));
                packet.Add(new RawPacket.Property((int)Packets.PropertyType.UniqueId, mMe.Id));
                packet.Add(new RawPacket.Property((int)Packets.PropertyType.SequenceNumber, mMe.LastReceivedSequence));
                // Ticks since the client was created
                packet.Add(new RawPacket.Property(10, mTime.ElapsedTicks));
                Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { " .. LastReceivedSequence=" + mMe.LastReceivedSequence });
            }
            mSingleSender.Send(mMe, packet.Data);
        }

        /// <summary>
        /// Every access takes mConnectingSyncObj, the same lock that SetConnectingTrueIfFalse uses.
        /// </summary>
        private bool Connecting
        {
            get { lock(mConnectingSyncObj) return mConnecting; }
            set { lock(mConnectingSyncObj) mConnecting = value; }
        }

        /// <summary>
        /// Atomic test-and-set: aInitialValue receives the old value, and the flag is true
        /// afterwards either way. A false flag gives false and becomes true; a true flag gives true
        /// and stays unchanged.
        /// </summary>
        private void SetConnectingTrueIfFalse(out bool aInitialValue)
        {
            lock (mConnectingSyncObj)
            {
                Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "SetConnectingTrueIfFalse() initialValue=" + mConnecting });
                aInitialValue = mConnecting;
                if (mConnecting == false)
                    mConnecting = true;
            }
        }

        #endregion

        #region Extensions

        // A copy taken under the lock, so extensions can be added or released while it is walked
        private ExtensionInterface[] Extensions
        {
            get { lock (mExtensions) return mExtensions.ToArray(); }
        }

        /// <summary>
        /// Each call creates and registers a new interface, even for a name already in use. Its
        /// sends go through SendDataEx with that name, and releasing it calls
        /// RemoveExtensionInterface.
        /// </summary>
        public ExtensionInterface GetExtensionInterface(string aName)
        {
            ExtensionInterface outp;
            lock (mExtensions)
            {
                outp = new ExtensionInterface(aName);
                outp.SendDataFunction = SendDataEx;
                outp.ReleaseFunction = RemoveExtensionInterface;
                mExtensions.Add(outp);
            }
            return outp;
        }

        /// <summary>
        /// Detaches the callbacks, notifies the extension through RaiseDisconnected, then removes
        /// it; an extension that is not in the list is still detached and notified.
        /// </summary>
        public void RemoveExtensionInterface(ExtensionInterface aExtension)
        {
            lock (mExtensions)
            {
                aExtension.SendDataFunction = null;
                aExtension.ReleaseFunction = null;
                aExtension.RaiseDisconnected();
                mExtensions.Remove(aExtension);
                
            }
        }

        /// <summary>
        /// Runs on the thread that delivered the packet, unlike the other Raise methods. The first
        /// extension whose Name equals aExtensionName gets the data and DataReceived is skipped;
        /// with no match, DataReceived subscribers get it. Exceptions from handlers are logged and
        /// not rethrown, so a throwing handler does not stop packet processing.
        /// </summary>
        private void RaiseDataReceived(IClient aFrom, byte[] aData, string aExtensionName)
        {
            try
            {
                foreach (var ext in Extensions)
                {
                    if (ext.Name == aExtensionName) {
                        ext.RaiseDataReceived(aFrom, aData);
                        return;
                    }
                }
                if (DataReceived != null)
                    DataReceived(aFrom, aData);
            }
            catch (Exception ex)
            {
                Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "Exception at RaiseDataReceived " + ex + "\r\n" + " - aFrom: " + aFrom + " aData len: " + (aData == null ? -1 : aData.Length) + " aExtensionName: " + aExtensionName });
            }
        }

        /// <summary>
        /// Subscribers get the event through ThreadedEventRaiser, while extensions are called
        /// directly on the current thread. aReconnected is true after WelcomeBack and false after
        /// Welcome.
        /// </summary>
        private void RaiseConnected(bool aReconnected)
        {
            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "RaiseConnected(aReconnected=" + aReconnected + ")" });
            if (Connected != null)
                ThreadedEventRaiser.Raise(new ThreadedEvent(Connected, new object[] { aReconnected }));
            foreach (var ext in Extensions)
            {
                ext.RaiseConnected(aReconnected);
            }
        }

        /// <summary>
        /// Raised from Me_Disconnected each time the socket drops, before the choice to retry;
        /// Disconnected follows only if the client gives up.
        /// </summary>
        private void RaiseConnectionProblem()
        {
            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "RaiseConnectionProblem()" });
            if (ConnectionProblem != null)
                ThreadedEventRaiser.Raise(new ThreadedEvent(ConnectionProblem, new object[] { }));
            foreach (var ext in Extensions)
            {
                ext.RaiseConnectionProblem();
            }
        }
        
        /// <summary>
        /// Raised by Disconnect when it found a connection that was active or wanted; extensions
        /// are called after the event has been handed to ThreadedEventRaiser.
        /// </summary>
        private void RaiseDisconnected()
        {
            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "RaiseDisconnected()" });
            if (Disconnected != null) {
                ThreadedEventRaiser.Raise(new ThreadedEvent(Disconnected, new object[] { }));
            }
            foreach (var ext in Extensions)
            {
                ext.RaiseDisconnected();
            }
        }

        /// <summary>
        /// aClient is null when the server's ClientLeft packet had no Sender property.
        /// </summary>
        private void RaiseClientLeft(IClient aClient)
        {
            Logger.LoggerClient.Log.LogInformation("Roundabout_Client", new string[] { "RaiseClientLeft(" + aClient + ")" });
            if (ClientLeft != null)
                ThreadedEventRaiser.Raise(new ThreadedEvent(ClientLeft, new object[] { aClient }));
            foreach (var ext in Extensions)
            {
                ext.RaiseClientLeft(aClient);
            }
        }
        #endregion
    }
}
