/*
 * Holds one client's identity and its TCP connection, reads whole blocks from that connection and
 * times the client out. Setting Receive to true starts a read loop in which BeginRead and
 * ReadCallback alternate: received bytes go into a DataBlockBuffer, each whole block raises
 * DataReceived, and the next read starts only while Receive stays true and the connection is still
 * the one being read. ConnectionLost raises Disconnected only for the connection being read, and
 * clears it so that a second report does nothing. A one-shot timer raises Timeout unless it is
 * restarted or stopped. Equality and hashing use UniqueId, and ToString and FromString carry the
 * identity as one line.
 */
using Logger.LoggerClient;
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace Roundabout
{
    /// <summary>
    /// One client: its identity, its connection, the blocks received on it and its time-out
    /// </summary>
    public class Client : IClient, IDisposable
    {
        public delegate void DataReceivedCallback(byte[] aData, Client aClient, ref bool aHandled);
        public delegate void DisconnectedCallback(Client aClient);
        public event DataReceivedCallback DataReceived;
        public event DisconnectedCallback Disconnected;
        public event DisconnectedCallback Timeout;

        private DataBlockBuffer mBlocks;
        private bool mReceive;
        /// <summary>
        /// The connection a read loop is running on, or null when none runs.
        /// </summary>
        private TcpClient mReceiving;
        private System.Threading.Timer mTimeoutTimer;
        private bool mTimeoutEnabled;

        public int Id { get; set; }
        public int UniqueId { get; set; }
        public string IP { get; set; }
        public string MAC { get; set; }
        public string UserName { get; set; }
        public string ComputerName { get; set; }
        public string CustomInfo { get; set; }
        public ClientConnectionStatus Status { get; set; }
        public TcpClient Connection { get; set; }
        public int LastSentSequence { get; set; }
        public int LastReceivedSequence { get; set; }

        public void InitBuffers()
        {
            mBlocks = new DataBlockBuffer();
        }

        /// <summary>
        /// True starts reading the connection: each whole block raises DataReceived, and a closed
        /// or failed connection raises Disconnected.
        /// </summary>
        public bool Receive
        {
            get { return mReceive; }
            set
            {
                mReceive = value;
                TcpClient connection = Connection;
                // A loop starts only for a connection that is not already being read, so setting
                // true again while a loop runs starts no second one. The block buffer is renewed
                // so that bytes left from a previous connection are not joined to the new one.
                if (value && connection != null && connection != mReceiving)
                {
                    mReceiving = connection;
                    InitBuffers();
                    BeginRead(connection);
                }
            }
        }

        private void BeginRead(TcpClient aConnection)
        {
            // Each read gets a fresh buffer, which the callback receives together with the
            // connection it was started for.
            byte[] buffer = new byte[Settings.ClientReceiveBufferSize];
            try
            {
                aConnection.GetStream().BeginRead(buffer, 0, buffer.Length, delegate (IAsyncResult ar) { ReadCallback(ar, aConnection, buffer); }, null);
            }
            catch (Exception e)
            {
                ConnectionLost(aConnection, e.Message);
            }
        }

        private void ReadCallback(IAsyncResult ar, TcpClient aConnection, byte[] aBuffer)
        {
            try
            {
                int length = aConnection.GetStream().EndRead(ar);
                // A read of zero bytes means the peer closed the connection.
                if (length <= 0)
                {
                    ConnectionLost(aConnection, "closed");
                    return;
                }
                // A block split across reads stays in the buffer until its rest arrives, so one
                // read may raise DataReceived for none, one or several blocks.
                mBlocks.AddData(aBuffer, length);
                List<DataBlockBufferItem> blocks = mBlocks.ReadBlocks();
                if (blocks != null)
                {
                    foreach (DataBlockBufferItem block in blocks)
                    {
                        bool handled = false;
                        if (DataReceived != null)
                        {
                            DataReceived(block.Data, this, ref handled);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ConnectionLost(aConnection, e.Message);
                return;
            }
            // Setting Receive to false takes effect here, after the current read's blocks are
            // handled: the loop ends, and mReceiving is cleared so that a later Receive = true can
            // start reading again.
            if (!mReceive)
            {
                if (aConnection == mReceiving)
                {
                    mReceiving = null;
                }
            }
            else if (aConnection == Connection)
            {
                BeginRead(aConnection);
            }
            else
            {
                // Closed while its data was being handled
                ConnectionLost(aConnection, "closed");
            }
        }

        private void ConnectionLost(TcpClient aConnection, string aReason)
        {
            // A loss reported for a connection other than the one being read, such as one already
            // replaced, is ignored.
            if (aConnection != mReceiving)
            {
                return;
            }
            mReceiving = null;
            Log.LogInformation("Roundabout", "Connection of client " + ToString() + " ended: " + aReason);
            if (Disconnected != null)
            {
                Disconnected(this);
            }
        }

        public bool TimeoutEnabled
        {
            get { return mTimeoutEnabled; }
        }

        /// <summary>
        /// Raises Timeout after the given time unless the timer is started again or stopped before
        /// </summary>
        public void StartTimeoutTimer(int aMilliseconds)
        {
            lock (this)
            {
                mTimeoutEnabled = true;
                if (mTimeoutTimer == null)
                {
                    // A due time with period -1 makes the timer fire once; restarting with Change
                    // only moves the due time.
                    mTimeoutTimer = new System.Threading.Timer(TimeoutCallback, null, aMilliseconds, -1);
                }
                else
                {
                    mTimeoutTimer.Change(aMilliseconds, -1);
                }
            }
        }

        public void StopTimeoutTimer()
        {
            lock (this)
            {
                mTimeoutEnabled = false;
                if (mTimeoutTimer != null)
                {
                    // Change(-1, -1) disables the timer without disposing it, so it can be started
                    // again.
                    mTimeoutTimer.Change(-1, -1);
                }
            }
        }

        private void TimeoutCallback(object aState)
        {
            // Cleared before Timeout is raised, so handlers already see the timer as not enabled.
            mTimeoutEnabled = false;
            if (Timeout != null)
            {
                Timeout(this);
            }
        }

        public void CloseConnection()
        {
            TcpClient connection = Connection;
            // Connection is cleared before closing, so a read loop that finishes handling data
            // afterwards sees a different connection and reports the loss.
            Connection = null;
            if (connection != null)
            {
                connection.Close();
            }
        }

        public void Dispose()
        {
            // Cleared first, so a read that completes with data starts no further read.
            mReceive = false;
            lock (this)
            {
                mTimeoutEnabled = false;
                if (mTimeoutTimer != null)
                {
                    mTimeoutTimer.Dispose();
                    mTimeoutTimer = null;
                }
            }
            CloseConnection();
        }

        /// <summary>
        /// Clients are the same client when their unique ids are the same
        /// </summary>
        public override bool Equals(object obj)
        {
            Client other = obj as Client;
            return other != null && other.UniqueId == UniqueId;
        }

        public override int GetHashCode()
        {
            return UniqueId;
        }

        /// <summary>
        /// The identity as one line, which FromString reads back
        /// </summary>
        public override string ToString()
        {
            return string.Join(Common.Separator.ToString(), new object[] { Id, UniqueId, IP, MAC, UserName, ComputerName, CustomInfo });
        }

        public static Client FromString(string aText)
        {
            // The limit of 7 parts leaves any further separators inside CustomInfo, the last
            // field: were the separator '|', the text 1|2|ip|mac|user|pc|a|b would give CustomInfo
            // "a|b".
            string[] parts = aText.Split(new char[] { Common.Separator }, 7);
            Client ret = new Client();
            ret.Id = Convert.ToInt32(parts[0]);
            ret.UniqueId = Convert.ToInt32(parts[1]);
            ret.IP = parts[2];
            ret.MAC = parts[3];
            ret.UserName = parts[4];
            ret.ComputerName = parts[5];
            ret.CustomInfo = parts[6];
            return ret;
        }
    }
}
