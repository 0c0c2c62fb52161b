/*
 * Gives an extension a handle to the connection. Its send methods wrap recipient ids and pass
 * them, together with the interface's name, to SendDataFunction, and Release passes the interface
 * to ReleaseFunction. Both delegates are assigned by internal code, and calls do nothing while
 * they are unset. DataReceived is raised on the caller's thread, while the other events are queued
 * to the ThreadedEventRaiser thread.
 */
using System.Collections.Generic;

namespace Roundabout
{
    public class ExtensionInterface
    {
        internal delegate void SendDataCallback(List<int> aTo, byte[] aData, int aLength, string aExtensionName);
        /// <summary>
        /// Until this is assigned, every send method returns without doing anything.
        /// </summary>
        internal SendDataCallback SendDataFunction;
        internal delegate void ReleaseInterfaceCallback(ExtensionInterface aInterface);
        internal ReleaseInterfaceCallback ReleaseFunction;
        private string mName;
        public event ClientEvents.DataReceivedCallback DataReceived;
        public event ClientEvents.ConnectedCallback Connected;
        public event ClientEvents.DisconnectedCallback Disconnected;
        public event ClientEvents.DisconnectedCallback ConnectionProblem;
        public event ClientEvents.ClientChangedCallback ClientLeft;

        public ExtensionInterface()
        {
        }

        public ExtensionInterface(string aName)
        {
            mName = aName;
        }

        public string Name
        {
            get
            {
                return mName;
            }
        }

        /// <summary>
        /// Synchronous, unlike the other Raise methods, so handlers run on the thread that delivers
        /// the data.
        /// </summary>
        internal void RaiseDataReceived(IClient aFrom, byte[] aData)
        {
            if (DataReceived != null)
            {
                DataReceived(aFrom, aData);
            }
        }

        /// <summary>
        /// Requires ThreadedEventRaiser.Init to have run, because Raise uses the list and signal
        /// that Init creates.
        /// </summary>
        internal void RaiseConnected(bool aReconnected)
        {
            if (Connected != null)
            {
                ThreadedEventRaiser.Raise(new ThreadedEvent(Connected, aReconnected));
            }
        }

        internal void RaiseConnectionProblem()
        {
            if (ConnectionProblem != null)
            {
                ThreadedEventRaiser.Raise(new ThreadedEvent(ConnectionProblem));
            }
        }

        internal void RaiseDisconnected()
        {
            if (Disconnected != null)
            {
                ThreadedEventRaiser.Raise(new ThreadedEvent(Disconnected));
            }
        }

        internal void RaiseClientLeft(IClient aClient)
        {
            if (ClientLeft != null)
            {
                ThreadedEventRaiser.Raise(new ThreadedEvent(ClientLeft, aClient));
            }
        }

        /// <summary>
        /// Interfaces with the same name are equal, and so are two unnamed ones. GetHashCode
        /// matches this and returns 0 for a null name.
        /// </summary>
        public override bool Equals(object obj)
        {
            ExtensionInterface other = obj as ExtensionInterface;
            return other != null && other.mName == mName;
        }

        public override int GetHashCode()
        {
            return mName == null ? 0 : mName.GetHashCode();
        }

        /// <summary>
        /// Send data asynchronously to the server
        /// </summary>
        public void SendDataToServer(byte[] aData, int aLength)
        {
            if (SendDataFunction == null)
            {
                return;
            }
            List<int> to = new List<int>();
            // The server core raises its DataReceived for any Data packet whose id list contains
            // 0.
            to.Add(Common.SENDDATA_SERVER);
            SendData(to, aData, aLength);
        }

        /// <summary>
        /// Send data to all clients asynchronously
        /// </summary>
        public void SendDataToAll(byte[] aData, int aLength)
        {
            if (SendDataFunction == null)
            {
                return;
            }
            List<int> to = new List<int>();
            // -1 as the only id expands on the server to every online client, including the
            // sender.
            to.Add(Common.SENDDATA_ALL);
            SendData(to, aData, aLength);
        }

        /// <summary>
        /// Send data to a client asynchronously
        /// </summary>
        public void SendData(int aId, byte[] aData, int aLength)
        {
            if (SendDataFunction == null)
            {
                return;
            }
            List<int> to = new List<int>();
            to.Add(aId);
            SendData(to, aData, aLength);
        }


        /// <summary>
        /// Send data to any clients asynchronously
        /// </summary>
        public void SendData(List<int> aTo, byte[] aData, int aLength)
        {
            if (SendDataFunction == null)
            {
                return;
            }
            // The name becomes the extension name. With a null name, the server core omits the
            // ExtensionName property from the packets it builds.
            SendDataFunction(aTo, aData, aLength, mName);
        }

        /// <summary>
        /// Releases the interface.
        /// </summary>
        public void Release()
        {
            if (ReleaseFunction == null)
            {
                return;
            }
            ReleaseFunction(this);
        }
    }
}
