namespace CHNet.Server
{
    /// <summary>
    /// Where a server binds: the IPv4 address and the UDP port.
    /// </summary>
    public class ConnectionSettings
    {
        public string Address;
        public ushort Port;
    }
}
