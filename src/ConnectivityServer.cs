/*
 * Runs the server side. Defaults are replaced by any values stored under a key of the current
 * user's registry, and a ConnectivityServerCore and a ClientListener are built from these
 * settings. The listener hands each accepted TCP connection to Listener_ClientConnected, which
 * wraps it in a Client and adds it to the core, and each lookup datagram to
 * Listener_LookupDataReceived, which replies with the port and server name. Run starts and stops
 * both kinds of listening, and Dispose stops listening before disposing the core.
 */
using Logger.LoggerClient;
using Microsoft.Win32;
using Packets;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Roundabout
{
    /// <summary>
    /// The server: listens for clients and hands them to the server core, and answers the
    /// lookups of Finder with its port and name
    /// </summary>
    public class ConnectivityServer : IDisposable
    {
        private Settings mSettings;
        private ConnectivityServerCore mCore;
        private ClientListener mListener;

        public ConnectivityServer()
        {
            LoadSettings();
            // The core and listener are built from the loaded settings; the listener's ports are
            // set again each time Run is set.
            mCore = new ConnectivityServerCore(mSettings.Timeout, mSettings.SenderThreads);
            mListener = new ClientListener(mSettings.Port, mSettings.BroadcastPort);
            mListener.ClientConnected += new ClientListener.ClientConnectedCallback(Listener_ClientConnected);
            mListener.LookupDataReceived += new ClientListener.LookupDataReceivedCallback(Listener_LookupDataReceived);
        }

        /// <summary>
        /// Data that clients send to the server (Common.SENDDATA_SERVER)
        /// </summary>
        public event ClientEvents.ExtensionDataReceivedCallback DataReceived
        {
            add { mCore.DataReceived += value; }
            remove { mCore.DataReceived -= value; }
        }

        private void LoadSettings()
        {
            mSettings = new Settings();

            // Open registry
            RegistryKey rkRoot = Registry.CurrentUser;
            RegistryKey rkSettings = null;
            // CreateSubKey opens the key, or creates it when it is missing; if that throws, the
            // defaults stay and nothing is logged.
            try { rkSettings = rkRoot.CreateSubKey(Common.REG_Path); }
            catch (Exception) { }

            if (rkSettings != null)
            {
                // -1 stands for a value that is not stored, so a stored port replaces the default
                // only when it is present.
                int port = (int)rkSettings.GetValue(Common.REG_Port, -1);
                if (port != -1)
                    mSettings.Port = port;
                port = (int)rkSettings.GetValue(Common.REG_BroadcastPort, -1);
                if (port != -1)
                    mSettings.BroadcastPort = port;
                mSettings.ServerName = (string)rkSettings.GetValue(Common.REG_ServerName, mSettings.ServerName);

                rkSettings.Close();

                Log.LogInformation("Roundabout_Server", "Loaded settings: Port = " + mSettings.Port + ", BroadcastPort = " + mSettings.BroadcastPort + ", ServerName = " + mSettings.ServerName);
            }

            rkRoot.Close();
        }

        public string ServerName
        {
            get { return mSettings.ServerName; }
            set { mSettings.ServerName = value; }
        }

        public int Port
        {
            get { return mSettings.Port; }
            set { mSettings.Port = value; }
        }

        public int BroadcastPort
        {
            get { return mSettings.BroadcastPort; }
            set { mSettings.BroadcastPort = value; }
        }

        /// <summary>
        /// True starts listening for clients and lookups on the ports set, false stops it
        /// </summary>
        public bool Run
        {
            get { return mListener.ListenForClients; }
            set
            {
                // Ports are copied on every set, so a Port or BroadcastPort changed before Run =
                // true takes effect when listening starts.
                mListener.ClientListenPort = mSettings.Port;
                mListener.BroadcastListenPort = mSettings.BroadcastPort;
                mListener.ListenForClients = value;
                mListener.ListenForLookups = value;
            }
        }

        public void SendToClients(List<int> aIds, byte[] aData, int aLength, string aExtensionName)
        {
            mCore.SendToClients(aIds, aData, aLength, aExtensionName);
        }

        /// <summary>
        /// Stops listening and closes the core, which says bye to every client
        /// </summary>
        public void Dispose()
        {
            Run = false;
            mCore.Dispose();
        }

        private void Listener_ClientConnected(TcpClient aClient)
        {
            // Each accepted connection becomes a new Client with only its connection and an empty
            // block buffer set.
            Client client = new Client();
            client.Connection = aClient;
            client.InitBuffers();
            mCore.AddClient(client);
        }

        private void Listener_LookupDataReceived(IPEndPoint aFrom, byte[] aData)
        {
            // Only a lookup whose action property holds 3 gets a reply; anything else, including a
            // packet with no action property, is ignored.
            RawPacket.Property prop = new RawPacket(aData).GetType((int)PropertyType.Action);
            if (prop == null || prop.ValueInt != 3)
            {
                return;
            }
            RawPacket packet = new RawPacket();
            // The reply carries action 9, the listening port as property 6 and the current server
            // name as Sender. It is framed as block number 0 and sent by UDP to the endpoint the
            // lookup came from, and a failed send is only logged.
            packet.Add(new RawPacket.Property((int)PropertyType.Action, 9));
            packet.Add(new RawPacket.Property(6, mSettings.Port));
            packet.Add(new RawPacket.Property((int)PropertyType.Sender, mSettings.ServerName));
            DataBlock block = new DataBlock(0);
            block.AddData(packet.Data);
            byte[] reply = block.Encode();
            try
            {
                using (UdpClient udpClient = new UdpClient())
                {
                    udpClient.Send(reply, reply.Length, aFrom);
                }
            }
            catch (Exception e)
            {
                Log.LogError("Roundabout_Server", "Lookup reply to " + aFrom + " failed: " + e.Message);
            }
        }
    }
}
