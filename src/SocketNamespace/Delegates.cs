namespace SocketNamespace
{
    // a station's init message, handed from its SocketPacket to the SocketManager
    public delegate void DelegateInit(SocketPacket i_socketPacket, int i_businessId, string i_businessDbName, int i_branchStationId, string i_appVersion, string i_airVersion, string i_localAddress);

    // any later message of an initialised station, handed to its Player
    public delegate void DelegateReceive(string i_function, params object[] i_params);

    // the station's socket was closed
    public delegate void DelegateClose();
}
