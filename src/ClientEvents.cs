/*
 * Declares the delegate shapes of the library's events and the three connection states that a
 * Client's Status holds.
 */
namespace Roundabout
{
    public static class ClientEvents
    {
        public delegate void DataReceivedCallback(IClient aFrom, byte[] aData);
        public delegate void ConnectedCallback(bool aReconnected);
        public delegate void DisconnectedCallback();
        public delegate void ClientChangedCallback(IClient aClient);
        public delegate void ExtensionDataReceivedCallback(IClient aFrom, byte[] aData, string aExtensionName);
    }

    public enum ClientConnectionStatus
    {
        Offline,
        Handshake,
        Online
    }
}
