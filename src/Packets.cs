namespace Packets
{
    /// <summary>
    /// Actions a client writes into property 0 of its packets to the server
    /// </summary>
    enum ClientAction
    {
        IAm = 1,
        Data = 2,
        KeepAlive = 3,
        Bye = 4
    }

    /// <summary>
    /// Actions the server writes into property 0 of its packets to a client
    /// </summary>
    enum ServerAction
    {
        WhoAreYou = 1,
        Welcome = 2,
        WelcomeBack = 3,
        Denied = 4,
        Bye = 5,
        Alive = 6,
        Data = 7,
        ClientConnected = 8,
        ClientLeft = 9
    }

    /// <summary>
    /// Property types of a packet
    /// </summary>
    enum PropertyType
    {
        Action = 0,
        UniqueId = 1,
        Data = 3,
        Sender = 4,
        ExtensionName = 7,
        SequenceNumber = 8
    }
}
