/*
 * Finds game servers by broadcasting a discovery message to a fixed port and by sending it
 * directly to configured addresses. Each reply is collected as a ServerInfo. Initialize must run
 * first: it creates the manager, the socket and the message, and hooks OnReceive. Start, Stop and
 * SendBroadcasts all depend on those objects. Servers keeps one entry per server identifier.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using LiteNetLib;
using StrikeCore.Logging;

public class ServerDiscovery
{
	private NetManager peer;
	private PeerSocket socket;
	private NetworkWriter writer;
	private List<ServerInfo> servers;
	private List<string> broadcastAddresses;
	private const int DiscoveryPort = 14242;

	public void Start()
	{
		peer.UnsyncedEvents = true;
		socket.StartListening();
	}

	public void Stop()
	{
		peer.Stop();
	}

	private void OnReceive(IPEndPoint sender, PacketReader reader, UnconnectedMessageType message)
	{
		// The identifier is read first, leaving the reader at the fields the ServerInfo
		// constructor reads. A reply whose identifier is already listed is dropped.
		byte[] guid = reader.GetGuid().ToByteArray();

		if (Servers.Exists(server => server.MatchesIdentifier(guid)))
			return;

		Servers.Add(new ServerInfo(reader, sender, guid));
	}

	public ServerDiscovery()
	{
		this.broadcastAddresses = new List<string>();
	}

	public List<ServerInfo> Servers
	{
		get
		{
			return this.servers;
		}
		private set
		{
			this.servers = value;
		}
	}

	public void AddBroadcastAddresses(string[] addresses)
	{
		if(addresses == null || addresses.Length == 0)
		{
			return;
		}
		broadcastAddresses.AddRange(addresses);
	}

	public bool Initialize(string appIdentifier)
	{
		if (peer == null)
		{
			socket = new PeerSocket();
			peer = new NetManager(new NetworkListener(socket));
			peer.UnconnectedMessagesEnabled = true;
		}
		socket.NetworkReceiveUnconnectedEvent += this.OnReceive;
		writer = new NetworkWriter();
		writer.Put(appIdentifier + " ixbedex has googly eyes");
		// Each call starts a new, empty server list.
		Servers = new List<ServerInfo>();
		return peer.Start();
	}

	public void SendBroadcasts()
	{
		peer.SendBroadcast(writer, ServerDiscovery.DiscoveryPort);
		foreach (string current in this.broadcastAddresses)
		{
			if (!string.IsNullOrWhiteSpace(current))
			{
				try
				{
					int colonIndex = current.LastIndexOf(':');
					IPEndPoint endpoint = NetUtils.MakeEndPoint(current.Substring(0, colonIndex), int.Parse(current.Substring(colonIndex + 1, current.Length - colonIndex - 1)));
					// Endpoints that have already replied are not sent the message again.
					if (Servers.FindIndex(server => server.Endpoint.Equals(endpoint)) != -1)
						continue;
					peer.SendUnconnectedMessage(writer, endpoint);
				}
				catch
				{
					Log.LogFormatError("Line: {0} is in improper format! ex: 127.0.0.1:14242", current);
				}
			}
		}
	}
}
