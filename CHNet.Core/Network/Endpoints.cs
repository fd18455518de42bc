using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using LiteNetLib;
using LiteNetLib.Utils;

/// <summary>
/// What a local endpoint reports: GameManager and PeerSocket fulfil it.
/// </summary>
public interface NetworkBehaviour
{
    void SendRoomUpdate(RoomInfo room);
    void SendGameSettings(Peer peer);
    void ForwardMessage(Peer peer, RelayPacket packet);
    void ConnectToServer(IPEndPoint endPoint, NetworkAddress source, ConnectionKind kind);
    void OnPeerJoined(Peer peer, int latency);
    void OnNetworkError(IPEndPoint endPoint, SocketError socketError);
    void HandleIncomingMessage(Peer peer, NetworkAddress source, DeliveryMode deliveryMode);
}

/// <summary>
/// The settings a local endpoint starts with.
/// </summary>
public class NetworkConfig
{
    public int DisconnectTimeout = 5000;
}

/// <summary>
/// The local endpoint: LiteNetLib's NetManager, reporting its events to a NetworkBehaviour.
/// </summary>
public class NetPeer : NetManager
{
    private readonly List<Peer> connectedPeers = new List<Peer>();

    public NetPeer(NetworkBehaviour behaviour, NetworkConfig config) : base(new Listener(behaviour))
    {
        DisconnectTimeout = config.DisconnectTimeout;
    }

    public byte ChannelCount { get { return ChannelsCount; } set { ChannelsCount = value; } }

    /// <summary>
    /// True while the socket is open, whether or not a remote peer is there yet.
    /// </summary>
    public bool IsConnected { get { return IsRunning; } }

    public List<Peer> ConnectedPeers
    {
        get
        {
            GetConnectedPeers(connectedPeers);
            return connectedPeers;
        }
    }

    public bool ʶˀʸʾʾˀˁʻʸʺˁ { get { return UnconnectedMessagesEnabled; } set { UnconnectedMessagesEnabled = value; } }

    /// <summary>
    /// Opens the socket on a free port.
    /// </summary>
    public bool ʸʺʹʷˀʶʿʿʵˀʵ() { return Start(); }

    /// <summary>
    /// From now on events are handled on the network thread as they arrive, with no polling.
    /// </summary>
    public void ʸʳʽʵʼʶʸˁˀʼʷ() { UnsyncedEvents = true; }

    public void ʲʸʵˀʹʴʼʵʳʼˁ() { Stop(); }

    public bool ˀʾʸʼʿʹʸʼʻʶˁ(NetDataWriter writer, int port) { return SendBroadcast(writer, port); }

    public bool ʹˀʴʻʵʴʿʶˁʵʼ(NetDataWriter writer, IPEndPoint endPoint) { return SendUnconnectedMessage(writer, endPoint); }

    public void Dispose() { Stop(); }

    private class Listener : INetEventListener
    {
        private readonly NetworkBehaviour behaviour;
        private readonly NetworkAddress source = new NetworkAddress();

        public Listener(NetworkBehaviour behaviour) { this.behaviour = behaviour; }

        public void OnConnectionRequest(ConnectionRequest request) { behaviour.SendRoomUpdate(request); }
        public void OnPeerConnected(Peer peer) { behaviour.SendGameSettings(peer); }
        public void OnPeerDisconnected(Peer peer, DisconnectInfo info) { behaviour.ForwardMessage(peer, info); }
        public void OnNetworkError(IPEndPoint endPoint, SocketError socketError) { behaviour.OnNetworkError(endPoint, socketError); }
        public void OnNetworkLatencyUpdate(Peer peer, int latency) { behaviour.OnPeerJoined(peer, latency); }

        public void OnNetworkReceive(Peer peer, NetPacketReader reader, byte channel, DeliveryMethod deliveryMethod)
        {
            source.SetPacket(reader);
            behaviour.HandleIncomingMessage(peer, source, deliveryMethod);
        }

        public void OnNetworkReceiveUnconnected(IPEndPoint endPoint, NetPacketReader reader, UnconnectedMessageType kind)
        {
            source.SetPacket(reader);
            behaviour.ConnectToServer(endPoint, source, kind);
        }

        public void OnMessageDelivered(Peer peer, object userData) { }
        public void OnNtpResponse(NtpPacket packet) { }
        public void OnPeerAddressChanged(Peer peer, IPEndPoint previousAddress) { }
    }
}

/// <summary>
/// The listener of a discovery endpoint: it hands on the replies that arrive once it listens.
/// </summary>
public class PeerSocket : NetworkBehaviour
{
    private bool listening;

    public event Action<IPEndPoint, NetworkAddress, ConnectionKind> ʲʴʻˁʵʳʽʾʹʻʹ;

    public void ʿʻʲʷʸʵʼʹʷˀʺ() { listening = true; }

    public void ConnectToServer(IPEndPoint endPoint, NetworkAddress source, ConnectionKind kind)
    {
        if (listening)
        {
            ʲʴʻˁʵʳʽʾʹʻʹ?.Invoke(endPoint, source, kind);
        }
    }

    public void SendRoomUpdate(RoomInfo room) { room.Reject(); }
    public void SendGameSettings(Peer peer) { }
    public void ForwardMessage(Peer peer, RelayPacket packet) { }
    public void OnPeerJoined(Peer peer, int latency) { }
    public void OnNetworkError(IPEndPoint endPoint, SocketError socketError) { }
    public void HandleIncomingMessage(Peer peer, NetworkAddress source, DeliveryMode deliveryMode) { }
}

public static class AddressResolver
{
    public static IPEndPoint ʹʲʸʶʳʳʲʶˁʷʴ(string host, int port) { return NetUtils.MakeEndPoint(host, port); }
}
