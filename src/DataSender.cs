/*
 * Queues data per client and sends it from a fixed number of background threads. Send stamps each
 * call with the next sequence number and adds the packet to each target's ClientQueue. Schedule
 * puts a queue that has packets and is not being sent onto mWaiting, and SendProc threads take
 * queues from there, mark them Sending so that one thread at a time writes to a client, and write
 * the packets in order through NextPacket and Write. mSync guards all shared state and is pulsed
 * on every change that waiting threads or WaitQueue check.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace Roundabout
{
    delegate void DataSendFailedCallback(Client aClient, Exception e);

    /// <summary>
    /// Sends data to clients on its own threads. Each packet gets the next sequence number, and a
    /// client is sent, in order and by one thread at a time, the packets after its
    /// LastSentSequence. A packet whose sending fails stays queued until the client is queued again.
    /// </summary>
    class DataSender
    {
        private class ClientQueue
        {
            public Client Client;
            /// <summary>
            /// Pairs of sequence number and data, in the order Send added them; one Send call puts
            /// the same array into every target's queue.
            /// </summary>
            public List<KeyValuePair<int, byte[]>> Packets = new List<KeyValuePair<int, byte[]>>();
            /// <summary>
            /// True while a thread owns this queue; Schedule keeps it off mWaiting meanwhile.
            /// </summary>
            public bool Sending;
        }

        public event DataSendFailedCallback SendFailed;
        private string mName;
        private int mThreads;
        private bool mSequenced;
        /// <summary>
        /// Counts Send calls, and one call gives the same number to each of its clients, so one
        /// client's numbers can have gaps: Send(A) then Send(A, B) gives A packets 1 and 2, but B
        /// only 2.
        /// </summary>
        private int mSequence;
        private bool mRunning;
        /// <summary>
        /// Raised on each change of Running; a thread keeps the generation it was started in and
        /// exits once they differ, so threads from an earlier run stop even if Running went false
        /// and true again before they woke.
        /// </summary>
        private int mGeneration;
        private List<ClientQueue> mQueues = new List<ClientQueue>();
        /// <summary>
        /// Queues that have packets and no thread working on them, served first in, first out.
        /// </summary>
        private List<ClientQueue> mWaiting = new List<ClientQueue>();
        private object mSync = new object();

        public DataSender(int aThreads, string aName) : this(aThreads, aName, true)
        {
        }

        protected DataSender(int aThreads, string aName, bool aSequenced)
        {
            mThreads = aThreads;
            mName = aName;
            mSequenced = aSequenced;
        }

        public int CurrentSequenceNum
        {
            get { lock (mSync) return mSequence; }
        }

        /// <summary>
        /// While true the sending threads run; while false packets only queue up
        /// </summary>
        public bool Running
        {
            get { return mRunning; }
            set
            {
                lock (mSync)
                {
                    if (mRunning == value)
                    {
                        return;
                    }
                    // Setting false makes each thread stop after its current packet, and the
                    // queued packets stay; setting true starts mThreads new threads and schedules
                    // every queue again.
                    mRunning = value;
                    ++mGeneration;
                    if (value)
                    {
                        for (int i = 0; i < mThreads; ++i)
                        {
                            Thread thread = new Thread(SendProc);
                            thread.IsBackground = true;
                            thread.Name = mName + "-" + i;
                            thread.Start(mGeneration);
                        }
                        foreach (ClientQueue queue in mQueues)
                        {
                            Schedule(queue);
                        }
                    }
                    Monitor.PulseAll(mSync);
                }
            }
        }

        public void Send(Client aClient, byte[] aData)
        {
            Send(new List<Client>(new Client[] { aClient }), aData);
        }

        public void Send(List<Client> aClients, byte[] aData)
        {
            lock (mSync)
            {
                int sequence = ++mSequence;
                foreach (Client client in aClients)
                {
                    // FindQueue matches by reference, so another Client object for the same client
                    // gets its own queue unless QueueOneClient has pointed the older queue at it.
                    ClientQueue queue = FindQueue(client);
                    if (queue == null)
                    {
                        queue = new ClientQueue();
                        queue.Client = client;
                        mQueues.Add(queue);
                    }
                    queue.Packets.Add(new KeyValuePair<int, byte[]>(sequence, aData));
                    Schedule(queue);
                }
            }
        }

        /// <summary>
        /// Queues the client again, so its packets after its LastSentSequence go out, also those
        /// queued for an earlier connection of the same client
        /// </summary>
        public void QueueOneClient(Client aClient)
        {
            lock (mSync)
            {
                // Matches by Equals, that is by UniqueId, so a queue kept for an earlier Client
                // object is taken over by the new one; a client with no queue is left alone.
                ClientQueue queue = mQueues.Find(q => q.Client.Equals(aClient));
                if (queue != null)
                {
                    queue.Client = aClient;
                    Schedule(queue);
                }
            }
        }

        /// <summary>
        /// Stops sending to the client; its queued packets are dropped when aClearQueue is true
        /// </summary>
        public void CancelSend(Client aClient, bool aClearQueue)
        {
            lock (mSync)
            {
                ClientQueue queue = FindQueue(aClient);
                if (queue != null)
                {
                    // A thread already sending to this client is not stopped; with aClearQueue the
                    // packets are gone, so that thread finds no next packet after its current one.
                    mWaiting.Remove(queue);
                    if (aClearQueue)
                    {
                        queue.Packets.Clear();
                        mQueues.Remove(queue);
                    }
                }
            }
        }

        public void ClearQueue()
        {
            lock (mSync)
            {
                foreach (ClientQueue queue in mQueues)
                {
                    queue.Packets.Clear();
                }
                mQueues.Clear();
                mWaiting.Clear();
                Monitor.PulseAll(mSync);
            }
        }

        /// <summary>
        /// Waits until everything queued has been sent, at most the given time
        /// </summary>
        public void WaitQueue(int aMilliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(aMilliseconds);
            lock (mSync)
            {
                // Returns at once when not running; otherwise each pulse wakes it to check again
                // until no queue is waiting or being sent, or the time is up. Queues kept after a
                // failed send are neither waiting nor being sent, so they do not hold it.
                while (mRunning && (mWaiting.Count > 0 || mQueues.Exists(q => q.Sending)))
                {
                    int left = (int)(end - DateTime.Now).TotalMilliseconds;
                    if (left <= 0 || !Monitor.Wait(mSync, left))
                    {
                        return;
                    }
                }
            }
        }

        private ClientQueue FindQueue(Client aClient)
        {
            return mQueues.Find(q => ReferenceEquals(q.Client, aClient));
        }

        private void Schedule(ClientQueue aQueue)
        {
            // Leaving a queue that is being sent off the list keeps one thread per client; the
            // finishing thread's own Schedule call picks up packets added meanwhile.
            if (!aQueue.Sending && aQueue.Packets.Count > 0 && !mWaiting.Contains(aQueue))
            {
                mWaiting.Add(aQueue);
                Monitor.PulseAll(mSync);
            }
        }

        private void SendProc(object aGeneration)
        {
            int generation = (int)aGeneration;
            while (true)
            {
                ClientQueue queue;
                lock (mSync)
                {
                    while (mRunning && generation == mGeneration && mWaiting.Count == 0)
                    {
                        Monitor.Wait(mSync);
                    }
                    if (!mRunning || generation != mGeneration)
                    {
                        return;
                    }
                    queue = mWaiting[0];
                    mWaiting.RemoveAt(0);
                    queue.Sending = true;
                }
                Exception error = null;
                KeyValuePair<int, byte[]> packet;
                // Writing happens outside the lock, so Send can add packets meanwhile; a packet
                // leaves the queue only after its write succeeds.
                while (error == null && NextPacket(queue, out packet))
                {
                    try
                    {
                        Write(queue.Client.Connection, packet.Key, packet.Value);
                    }
                    catch (Exception e)
                    {
                        error = e;
                        break;
                    }
                    lock (mSync)
                    {
                        queue.Packets.Remove(packet);
                        if (mSequenced)
                        {
                            queue.Client.LastSentSequence = packet.Key;
                        }
                    }
                }
                lock (mSync)
                {
                    queue.Sending = false;
                    if (error != null && !mSequenced)
                    {
                        // Control messages belong to the connection they were made for
                        queue.Packets.Clear();
                    }
                    // After a failure a sequenced queue keeps its packets but is not scheduled
                    // again; QueueOneClient or a later Send for that client starts it again.
                    if (queue.Packets.Count == 0)
                    {
                        mQueues.Remove(queue);
                    }
                    else if (error == null)
                    {
                        // Packets queued while this thread finished are sent without waiting for another Send
                        Schedule(queue);
                    }
                    Monitor.PulseAll(mSync);
                }
                // Raised outside the lock, on the sending thread, with the client whose write
                // threw.
                if (error != null && SendFailed != null)
                {
                    SendFailed(queue.Client, error);
                }
            }
        }

        private bool NextPacket(ClientQueue aQueue, out KeyValuePair<int, byte[]> aPacket)
        {
            lock (mSync)
            {
                // Packets numbered at or below the client's LastSentSequence were already sent and
                // are dropped: with LastSentSequence 5 and packets 4, 5 and 6 queued, 4 and 5 are
                // removed and 6 is returned. Returns false once Running is false.
                while (mRunning && aQueue.Packets.Count > 0)
                {
                    aPacket = aQueue.Packets[0];
                    if (!mSequenced || aPacket.Key > aQueue.Client.LastSentSequence)
                    {
                        return true;
                    }
                    aQueue.Packets.RemoveAt(0);
                }
                aPacket = new KeyValuePair<int, byte[]>();
                return false;
            }
        }

        /// <summary>
        /// Writes one block whole, also when another sender writes to the same connection
        /// </summary>
        private static void Write(TcpClient aConnection, int aSequence, byte[] aData)
        {
            DataBlock block = new DataBlock(aSequence);
            block.AddData(aData);
            byte[] bytes = block.Encode();
            // Locking the TcpClient keeps one block's bytes together when a DataSender and an
            // InternalSender write to the same connection.
            lock (aConnection)
            {
                aConnection.GetStream().Write(bytes, 0, bytes.Length);
            }
        }
    }

    /// <summary>
    /// Sends control messages: in order, without sequence numbers
    /// </summary>
    class InternalSender : DataSender
    {
        public InternalSender(int aThreads, string aName) : base(aThreads, aName, false)
        {
        }

        /// <summary>
        /// One thread by default.
        /// </summary>
        public InternalSender(string aName) : base(1, aName, false)
        {
        }
    }
}
