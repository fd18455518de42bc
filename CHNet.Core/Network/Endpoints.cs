/*
 * Connects LiteNetLib's network events to the program's endpoints. A NetManager calls
 * NetworkListener, which forwards each event to its NetworkBehaviour. For received packets, it
 * first points its single PacketReader at the packet's bytes, so the behaviour reads them with the
 * program's own Read methods. PeerSocket is a behaviour for a discovery endpoint: it refuses
 * connections and ignores connected traffic. It passes unconnected replies to its event only after
 * StartListening has been called.
 */
using System;
using System.Net;
using System.Net.Sockets;
using LiteNetLib;
using LiteNetLib.Utils;

/// <summary>
/// What a local endpoint reports: GameManager and PeerSocket fulfil it.
/// </summary>
public interface NetworkBehaviour
{
    void OnConnectionRequest(ConnectionRequest request);
    void OnPeerConnected(NetPeer peer);
    void OnPeerDisconnected(NetPeer peer, DisconnectInfo info);
    void OnNetworkReceiveUnconnected(IPEndPoint endPoint, PacketReader source, UnconnectedMessageType kind);
    void OnNetworkLatencyUpdate(NetPeer peer, int latency);
    void OnNetworkError(IPEndPoint endPoint, SocketError socketError);
    void OnNetworkReceive(NetPeer peer, PacketReader source, DeliveryMethod deliveryMode);
}

/// <summary>
/// Hands a NetManager's events on to a NetworkBehaviour, with the packet in a PacketReader.
/// </summary>
public class NetworkListener : INetEventListener
{
    private readonly NetworkBehaviour behaviour;
    /// <summary>
    /// One reader is reused for every packet and re-pointed by SetPacket, so a behaviour that keeps
    /// it after its handler returns would read the next packet's bytes instead.
    /// </summary>
    private readonly PacketReader source = new PacketReader();

    public NetworkListener(NetworkBehaviour behaviour) { this.behaviour = behaviour; }

    public void OnConnectionRequest(ConnectionRequest request) { behaviour.OnConnectionRequest(request); }
    public void OnPeerConnected(NetPeer peer) { behaviour.OnPeerConnected(peer); }
    public void OnPeerDisconnected(NetPeer peer, DisconnectInfo info) { behaviour.OnPeerDisconnected(peer, info); }
    public void OnNetworkError(IPEndPoint endPoint, SocketError socketError) { behaviour.OnNetworkError(endPoint, socketError); }
    public void OnNetworkLatencyUpdate(NetPeer peer, int latency) { behaviour.OnNetworkLatencyUpdate(peer, latency); }

    public void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod deliveryMethod)
    {
        // Copies no bytes: the reader is given the packet's raw array, its user-data offset and
        // size.
        source.SetPacket(reader);
        behaviour.OnNetworkReceive(peer, source, deliveryMethod);
    }

    public void OnNetworkReceiveUnconnected(IPEndPoint endPoint, NetPacketReader reader, UnconnectedMessageType kind)
    {
        source.SetPacket(reader);
        behaviour.OnNetworkReceiveUnconnected(endPoint, source, kind);
    }

    /// <summary>
    /// These three events have no counterpart in NetworkBehaviour and are dropped here.
    /// </summary>
    public void OnMessageDelivered(NetPeer peer, object userData) { }
    public void OnNtpResponse(NtpPacket packet) { }
    public void OnPeerAddressChanged(NetPeer peer, IPEndPoint previousAddress) { }
}

/// <summary>
/// The listener of a discovery endpoint: it hands on the replies that arrive once it listens.
/// </summary>
public class PeerSocket : NetworkBehaviour
{
    /// <summary>
    /// False until StartListening, so replies arriving earlier are discarded rather than queued.
    /// </summary>
    private bool listening;

    public event Action<IPEndPoint, PacketReader, UnconnectedMessageType> NetworkReceiveUnconnectedEvent;

    public void StartListening() { listening = true; }

    public void OnNetworkReceiveUnconnected(IPEndPoint endPoint, PacketReader source, UnconnectedMessageType kind)
    {
        // Also drops replies when no handler is subscribed, through the null-conditional invoke.
        if (listening)
        {
            NetworkReceiveUnconnectedEvent?.Invoke(endPoint, source, kind);
        }
    }

    /// <summary>
    /// A discovery endpoint never accepts peers; every connection attempt is refused.
    /// </summary>
    public void OnConnectionRequest(ConnectionRequest request) { request.Reject(); }
    public void OnPeerConnected(NetPeer peer) { }
    public void OnPeerDisconnected(NetPeer peer, DisconnectInfo info) { }
    public void OnNetworkLatencyUpdate(NetPeer peer, int latency) { }
    public void OnNetworkError(IPEndPoint endPoint, SocketError socketError) { }
    public void OnNetworkReceive(NetPeer peer, PacketReader source, DeliveryMethod deliveryMode) { }
}
