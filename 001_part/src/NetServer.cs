using System;
using System.Linq;
using System.Net;
using CHNet.Core;
using Mono.Nat;
using StrikeCore;
using StrikeCore.Logging;
public class NetServer : NetworkServerBase
{
	public bool acceptingConnections = true;
	private RequestWindow requestWindow;
	private PeerConnection[] peers;
	public short[] peerInputs = new short[4];
	private int playerCount;
	private int spectatorCount;
	private int hostSlot;
	private bool[] readyFlags;
	private SongComparer registry;
	private IKeyValueStore session;
	public ServerConfig config;
	protected ServerOptions Options;
	private GameMode gameMode;
	private string infoRequestKey;
	private byte[] serverId;
	public int snapshotCounter;
	private void BroadcastProfileUpdate(int playerIndex)
	{
		profileMessage.PlayerIndex = (byte)playerIndex;
		base.SendToAllExcept(profileMessage, this.peers[playerIndex], DeliveryMethod.ReliableOrdered, 0);
	}
	public void ToggleReady(int peer)
	{
		this.readyFlags[peer] = !this.readyFlags[peer];
	}
	public void SendToPeer(DeliveryMode message, int playerIndex, DeliveryMethod method = DeliveryMethod.ReliableOrdered, byte channel = 0)
	{
		base.SendToPeer(message, this.peers[playerIndex], method, channel);
	}
	public int SpectatorCount
	{
		get
		{
			return this.spectatorCount;
		}
		private set
		{
			this.spectatorCount = value;
		}
	}
	public override void ValidateConnection(ConnectionAttempt request)
	{
		ConnectionResult result = ConnectionResult.Accepted;
		string password = string.Empty;
		bool isSpectator = false;
		string spectatorName = string.Empty;
		byte[] profile = null;
		bool headerRead = false;
		string version;
		if (request.Data.TryGetString(out version) && request.Data.TryGetString(out password) && request.Data.TryGetBool(ref isSpectator))
		{
			headerRead = true;
		}
		if (!headerRead)
		{
			result = ConnectionResult.Rejected;
		}
		if (result == ConnectionResult.Accepted)
		{
			if (version != this.config.GetVersion())
			{
				result = ConnectionResult.VersionMismatch;
			}
			else if (!string.IsNullOrEmpty(this.config.GetPassword()) && password != this.config.GetPassword())
			{
				result = ConnectionResult.WrongPassword;
			}
			else if (!this.acceptingConnections)
			{
				result = ConnectionResult.Rejected;
			}
			else if (isSpectator)
			{
				if (this.SpectatorCount == this.config.GetMaxSpectators())
				{
					result = ConnectionResult.SpectatorsFull;
				}
			}
			else if (this.PlayerCount == this.config.GetMaxPlayers())
			{
				result = ConnectionResult.ServerFull;
			}
			if (isSpectator)
			{
				if (!request.Data.TryGetString(out spectatorName))
				{
					result = ConnectionResult.Rejected;
				}
			}
			else if (!request.Data.TryGetBytesWithLength(ref profile))
			{
				result = ConnectionResult.Rejected;
			}
		}
		if (result != ConnectionResult.Accepted)
		{
			base.GetWriter().Reset();
			base.GetWriter().Put((byte)result);
			request.Reject(base.GetWriter());
		}
		else
		{
			PeerConnection peer = request.Accept();
			if (isSpectator)
			{
				peer.Tag = spectatorName;
			}
			else
			{
				peer.Tag = profile;
			}
		}
	}
	public IKeyValueStore Session
	{
		get
		{
			return this.session;
		}
		private set
		{
			this.session = value;
		}
	}
	private void MigrateHost(int oldHostIndex)
	{
		for (int i = 0; i < this.peers.Length; i++)
		{
			if (this.peers[i] != null && i != oldHostIndex)
			{
				this.HostSlot = i;
				hostChangedMessage.HostIndex = i;
				base.SendToAll(hostChangedMessage, DeliveryMethod.ReliableOrdered, 0);
				return;
			}
		}
	}
	public bool IsHostSpectator
	{
		get
		{
			return this.IsSpectator(this.HostPeer);
		}
	}
	public void SendChat(int playerIndex, string message)
	{
		chatMessage.Text = message;
		chatMessage.PlayerIndex = byte.MaxValue;
		this.SendToPeer(chatMessage, playerIndex, DeliveryMethod.ReliableOrdered, 0);
	}
	public int GetPlayerIndex(PeerConnection peer)
	{
		return Array.IndexOf<PeerConnection>(this.peers, peer, 0, this.config.GetMaxPlayers());
	}
	private void OnReceiveReady()
	{
		GetReader().Read<NetMessage>(readyMessage);
		int index = this.FindPeerIndex(GetReader().Sender);
		this.readyFlags[index] = !this.readyFlags[index];
		if (!this.IsSpectator(GetReader().Sender))
		{
			readyMessage.PlayerIndex = (byte)index;
			readyMessage.IsReady = this.readyFlags[index];
			base.SendToAllExcept(readyMessage, GetReader().Sender, DeliveryMethod.ReliableOrdered, 0);
		}
		this.GetCurrentState().HandleMessage(readyMessage);
	}
	public int FindPeerIndex(PeerConnection peer)
	{
		return Array.IndexOf<PeerConnection>(this.peers, peer);
	}
	protected override void RegisterHandlers()
	{
		this.Network.RegisterHandler(PacketKind.StateChange, new MessageHandler(this.OnUpdate));
		this.Network.RegisterHandler(PacketKind.Disconnect, new MessageHandler(this.OnDisconnectRequest));
		this.Network.RegisterHandler(PacketKind.SongList, new MessageHandler(this.Registry.AddSongList));
		this.Network.RegisterHandler(PacketKind.SongResults, new MessageHandler(this.Registry.RegisterResults));
		this.Network.RegisterHandler(PacketKind.Ready, new MessageHandler(this.OnReceiveReady));
		this.Network.RegisterHandler(PacketKind.Profile, new MessageHandler(this.OnReceiveProfileUpdate));
		this.Network.RegisterHandler(PacketKind.Chat, new MessageHandler(this.OnReceiveChat));
		this.Network.RegisterHandler(PacketKind.GameMode, new MessageHandler(this.OnReceiveGameMode));
		this.Network.RegisterHandler(PacketKind.Relay, new MessageHandler(this.OnRelayMessage));
	}
	protected override void OnUpdate()
	{
		if (!this.IsHost(this.GetReader().Sender))
		{
			return;
		}
		base.OnUpdate();
		if (base.TrySetState(stateMessage.State))
		{
			base.SendToAll(stateMessage, DeliveryMethod.ReliableOrdered, 0);
			this.ResetReadyFlags();
		}
	}
	public override void OnPeerConnected(PeerConnection peer)
	{
		this.AddPeer(peer);
	}
	public void OnReceiveGameMode()
	{
		GetReader().Read<GameModeMessage>(gameModeMessage);
		this.gameMode = gameModeMessage.GameMode;
		base.SendToAll(gameModeMessage, DeliveryMethod.ReliableOrdered, 0);
	}
	public bool IsSpectator(int peer)
	{
		return this.peers[peer].Tag is string;
	}
	private void OnDisconnectRequest()
	{
		netManager.DisconnectPeer(GetReader().Sender);
	}
	private void BroadcastProfile(int playerIndex)
	{
		profileMessage.PlayerIndex = (byte)playerIndex;
		profileMessage.Data = (byte[])this.peers[playerIndex].Tag;
		base.SendToAllExcept(profileMessage, this.peers[playerIndex], DeliveryMethod.ReliableOrdered, 0);
	}
	private void RemovePeer(PeerConnection peer)
	{
		int index = this.FindPeerIndex(peer);
		bool wasHost = this.IsHost(peer);
		if (index == -1)
		{
			Log.LogError("Tried removing peer that doesn't exist!", "RemovePeer", "/Users/solvetix/Documents/2guitargame/Assets/Scripts/Networking/Server/CHNetServer.cs", 173);
			return;
		}
		if (this.IsSpectator(peer))
		{
			this.SpectatorCount--;
			this.BroadcastSpectatorCount();
		}
		else
		{
			playerLeftMessage.PlayerIndex = (byte)index;
			base.SendToAll(playerLeftMessage, DeliveryMethod.ReliableOrdered, 0);
			this.PlayerCount--;
		}
		if (this.ConnectedCount > 0)
		{
			if (wasHost)
			{
				this.MigrateHost(index);
			}
		}
		else
		{
			this.ResetServer();
			return;
		}
		this.peers[index] = null;
		this.readyFlags[index] = false;
		this.Registry.RemoveSlot(index);
		this.GetCurrentState().Tick(index);
	}
	private void HandleCommand(string command)
	{
		string[] args = command.Substring(1, command.Length - 1).Trim().ToLowerInvariant().Split(' ');
		string reply = null;
		if (args == null)
		{
			return;
		}
		byte songCount;
		ushort maxSpeed;
		ushort lowSpeed;
		switch (args[0])
		{
		case "setpass":
			if (args.Length != 2 || args[1].Length > 25)
			{
				reply = "netwrongparameters";
			}
			else
			{
				this.config.SetPassword(args[1]);
				reply = "netpasschanged";
			}
			break;
		case "kick":
			if (args.Length != 2)
			{
				if (args.Length != 3)
				{
					reply = "netwrongparameters";
				}
				else
				{
					byte playerNumber;
					if (!(args[1] != "player") && byte.TryParse(args[2], out playerNumber) && playerNumber != 0 && playerNumber <= this.config.GetMaxPlayers())
					{
						this.KickRange((int)(playerNumber - 1), (int)playerNumber);
					}
					else
					{
						reply = "netwrongparameters";
					}
				}
			}
			else
			{
				switch (args[1])
				{
				case "all":
					this.KickRange(0, this.peers.Length);
					break;
				case "players":
					this.KickRange(0, this.config.GetMaxPlayers());
					break;
				case "spectators":
					this.KickRange(this.config.GetMaxPlayers(), this.peers.Length);
					break;
				default:
					reply = "netwrongparameters";
					break;
				}
			}
			break;
		case "setsongcount":
			if (args.Length != 2 || !byte.TryParse(args[1], out songCount) || songCount > 25)
			{
				reply = "netwrongparameters";
			}
			else
			{
				this.config.SetSongCount(Math.Max((byte)1, songCount));
				reply = "netsongcountchanged";
			}
			break;
		case "setmaxspeed":
			if (args.Length != 2 || !ushort.TryParse(args[1], out maxSpeed) || maxSpeed < 5 || maxSpeed > 5000)
			{
				reply = "netwrongparameters";
			}
			else
			{
				this.config.SetMaxSpeed(Math.Max(maxSpeed, this.config.GetLowSpeed()));
				reply = "netmaxspeedchanged";
			}
			break;
		case "setlowspeed":
			if (args.Length != 2 || !ushort.TryParse(args[1], out lowSpeed) || lowSpeed < 5 || lowSpeed > 5000)
			{
				reply = "netwrongparameters";
			}
			else
			{
				this.config.SetLowSpeed(Math.Min(lowSpeed, this.config.GetMaxSpeed()));
				reply = "netlowspeedchanged";
			}
			break;
		case "help":
			reply = "netwrongparameters";
			break;
		}
		if (!string.IsNullOrEmpty(reply))
		{
			chatMessage.Text = reply;
			chatMessage.PlayerIndex = byte.MaxValue;
			base.SendToPeer(chatMessage, this.HostPeer, DeliveryMethod.ReliableOrdered, 0);
		}
	}
	public bool AllPlayersReady()
	{
		int readyCount = 0;
		for (int i = 0; i < this.peers.Length; i++)
		{
			if (this.peers[i] != null && this.readyFlags[i])
			{
				readyCount++;
			}
		}
		return readyCount == this.ConnectedCount;
	}
	public bool Start()
	{
		if (!netManager.Start(IPAddress.Parse(this.Options.GetBindAddress()), IPAddress.IPv6Any, (int)this.Options.GetPort()))
		{
			return false;
		}
		this.peers = new PeerConnection[this.config.GetMaxConnections()];
		this.readyFlags = new bool[this.peers.Length];
		this.Registry = new SongComparer(base.GetReader(), this);
		this.gameMode = default(GameMode);
		NatUtility.StartDiscovery(new NatProtocol[0]);
		NatUtility.DeviceFound += new EventHandler<DeviceEventArgs>(this.OnDeviceFound);
		base.StartLoop();
		return true;
	}
	public SongComparer Registry
	{
		get
		{
			return this.registry;
		}
		private set
		{
			this.registry = value;
		}
	}
	private void OnReceiveProfileUpdate()
	{
		base.GetReader().Read<ProfileMessage>(profileMessage);
		int index = this.GetPlayerIndex(base.GetReader().Sender);
		if (index == -1)
		{
			Log.LogError("Received profile update from unconnected player!", "OnReceiveProfileUpdate", "/Users/solvetix/Documents/2guitargame/Assets/Scripts/Networking/Server/CHNetServer.cs", 441);
			return;
		}
		if (profileMessage.IsPartial)
		{
			byte[] profile = (byte[])this.peers[index].Tag;
			int count = Math.Min(profileMessage.Data.Length, profile.Length);
			for (int i = 0; i < count; i++)
			{
				profile[i] = profileMessage.Data[i];
			}
			this.BroadcastProfileUpdate(index);
			return;
		}
		this.peers[index].Tag = profileMessage.Data;
		this.BroadcastProfile(index);
	}
	public override void OnReceiveInput(PeerConnection peer, int input)
	{
		if (!this.acceptingConnections)
		{
			return;
		}
		if (this.IsSpectator(peer))
		{
			return;
		}
		int index = this.GetPlayerIndex(peer);
		if (index == -1)
		{
			return;
		}
		this.peerInputs[index] = (short)input;
		this.snapshotCounter++;
		if (this.snapshotCounter >= this.PlayerCount)
		{
			this.snapshotCounter = 0;
			inputMessage.Inputs = this.peerInputs;
			base.SendToAll(inputMessage, DeliveryMethod.ReliableOrdered, 0);
		}
	}
	public override void OnServerInfoRequest(IPEndPoint remoteEndPoint, PacketReader reader, UnconnectedMessageType messageType)
	{
		string key = string.Empty;
		if (!((DataReader)reader).TryGetString(out key))
		{
			return;
		}
		if (!key.Equals(this.infoRequestKey))
		{
			return;
		}
		this.GetWriter().Reset();
		this.GetWriter().PutBytes(this.serverId);
		this.GetWriter().Put(this.config.GetServerName());
		this.GetWriter().Put(!string.IsNullOrEmpty(this.config.GetPassword()));
		this.GetWriter().Put((byte)this.PlayerCount);
		this.GetWriter().Put((byte)this.config.GetMaxPlayers());
		this.GetWriter().Put((short)this.SpectatorCount);
		this.GetWriter().Put((short)this.config.GetMaxSpectators());
		this.GetWriter().Put((byte)this.gameMode);
		this.GetWriter().Put(this.acceptingConnections);
		netManager.SendUnconnectedMessage(this.GetWriter(), remoteEndPoint);
	}
	public bool IsHost(int peer)
	{
		return peer == this.HostSlot;
	}
	public override void BroadcastChat(string message)
	{
		chatMessage.Text = message;
		chatMessage.PlayerIndex = byte.MaxValue;
		base.SendToAll(chatMessage, DeliveryMethod.ReliableOrdered, 0);
	}
	private void OnRelayMessage()
	{
		GetReader().Read<RelayMessage>(relayMessage);
		base.SendToAllExcept(relayMessage, GetReader().Sender, DeliveryMethod.ReliableOrdered, 0);
	}
	private void SendExistingProfiles(PeerConnection peer)
	{
		for (byte b = 0; b < this.config.GetMaxPlayers(); b += 1)
		{
			if (this.peers[(int)b] != null && this.peers[(int)b] != peer)
			{
				profileMessage.PlayerIndex = b;
				profileMessage.Data = (byte[])this.peers[(int)b].Tag;
				base.SendToPeer(profileMessage, peer, DeliveryMethod.ReliableOrdered, 0);
			}
		}
	}
	public NetServer(ServerConfig config, ServerOptions options, IKeyValueStore session)
	{
		this.config = config;
		this.Options = options;
		this.Writer = new RequestWindow(this);
		this.infoRequestKey = this.config.GetVersion() + " ixbedex has googly eyes";
		netManager.UpdateTime = 1000 / this.config.GetTickRate();
		netManager.UnconnectedMessagesEnabled = true;
		netManager.DiscoveryEnabled = true;
		this.Session = session;
		this.serverId = Guid.NewGuid().ToByteArray();
	}
	private void OnReceiveChat()
	{
		if (this.IsSpectator(GetReader().Sender))
		{
			return;
		}
		GetReader().Read<ChatMessage>(chatMessage);
		if (this.IsHost(GetReader().Sender) && chatMessage.Text.Length >= 4 && chatMessage.Text.StartsWith("\\"))
		{
			this.HandleCommand(chatMessage.Text);
			return;
		}
		chatMessage.PlayerIndex = (byte)this.GetPlayerIndex(GetReader().Sender);
		base.SendToAll(chatMessage, DeliveryMethod.ReliableOrdered, 0);
	}
	public int GetSpectatorIndex(PeerConnection peer)
	{
		return Array.IndexOf<PeerConnection>(this.peers, peer, this.config.GetMaxPlayers());
	}
	private void KickRange(int start, int end)
	{
		while (start < end)
		{
			if (this.peers[start] != null && !this.IsHost(start))
			{
				this.peers[start].Disconnect();
			}
			start++;
		}
	}
	public RequestWindow Writer
	{
		get
		{
			return this.requestWindow;
		}
		private set
		{
			this.requestWindow = value;
		}
	}
	public override void OnServerError(string message, string details)
	{
		this.BroadcastChat("SERVER ERROR: " + message);
		Log.LogFormatError<string>("SERVER ERROR: {0}", message, "LogChatBoxError", "/Users/solvetix/Documents/2guitargame/Assets/Scripts/Networking/Server/CHNetServer.cs", 278);
	}
	public void ResetReadyFlags()
	{
		for (int i = 0; i < this.readyFlags.Length; i++)
		{
			this.readyFlags[i] = false;
		}
	}
	public int HostSlot
	{
		get
		{
			return this.hostSlot;
		}
		private set
		{
			this.hostSlot = value;
		}
	}
	public bool IsHost(PeerConnection peer)
	{
		return this.HostPeer == peer;
	}
	private PeerConnection HostPeer
	{
		get
		{
			return this.peers[this.HostSlot];
		}
	}
	private void OnDeviceFound(object sender, DeviceEventArgs args)
	{
		args.Device.CreatePortMap(new Mapping(Protocol.Udp, this.Options.GetPort(), this.Options.GetPort(), 99999, "Clone Hero"));
		Log.LogDebug(string.Format("Created port mapping for port: {0}", this.Options.GetPort()), "DeviceFound", "/Users/solvetix/Documents/2guitargame/Assets/Scripts/Networking/Server/CHNetServer.cs", 85);
	}
	public int ConnectedCount
	{
		get
		{
			return this.PlayerCount + this.SpectatorCount;
		}
	}
	protected override void RegisterMessageTypes()
	{
		this.states.Add(ComparisonStatus.Starting, new StartingState(this));
		this.states.Add(ComparisonStatus.Playing, new PlayingState(this.Writer, this));
		this.states.Add(ComparisonStatus.Countdown, new CountdownState(this));
		this.states.Add(ComparisonStatus.Lobby, new LobbyState(this));
		this.states.Add(ComparisonStatus.SongCompare, new SongCompareModule(this));
	}
	public int PlayerCount
	{
		get
		{
			return this.playerCount;
		}
		private set
		{
			this.playerCount = value;
		}
	}
	public override bool TrySetState(ComparisonStatus state)
	{
		if (base.TrySetState(state))
		{
			stateMessage.State = state;
			base.SendToAll(stateMessage, DeliveryMethod.ReliableOrdered, 0);
			this.ResetReadyFlags();
		}
		return true;
	}
	public bool IsSpectator(PeerConnection peer)
	{
		return peer.Tag is string;
	}
	private void BroadcastSpectatorCount()
	{
		spectatorCountMessage.Count = this.SpectatorCount;
		base.SendToAll(spectatorCountMessage, DeliveryMethod.ReliableOrdered, 0);
	}
	private void AddPeer(PeerConnection peer)
	{
		if (this.FindPeerIndex(peer) != -1)
		{
			Log.LogError("Peer has connected multiple times!", "AddPeer", "/Users/solvetix/Documents/2guitargame/Assets/Scripts/Networking/Server/CHNetServer.cs", 124);
			return;
		}
		int index;
		if (this.IsSpectator(peer))
		{
			index = this.GetSpectatorIndex(null);
			this.SpectatorCount++;
			this.BroadcastChat("Spectator " + (peer.Tag as string) + " joined!");
		}
		else
		{
			index = this.GetPlayerIndex(null);
			this.PlayerCount++;
		}
		this.peers[index] = peer;
		this.readyFlags[index] = false;
		if (this.ConnectedCount == 1)
		{
			this.HostSlot = index;
		}
		welcomeMessage.PlayerIndex = index;
		welcomeMessage.TickRate = this.config.GetTickRate();
		welcomeMessage.HostIndex = this.HostSlot;
		welcomeMessage.GameMode = this.gameMode;
		base.SendToPeer(welcomeMessage, peer, DeliveryMethod.ReliableOrdered, 0);
		this.SendExistingProfiles(peer);
		if (!this.IsSpectator(peer))
		{
			this.BroadcastProfile(index);
		}
		if (this.SpectatorCount > 0)
		{
			this.BroadcastSpectatorCount();
		}
		this.SendChat(index, "Connected to server: " + this.config.GetServerName());
	}
	public override void OnPeerLeft(PeerConnection peer, DisconnectInfo info)
	{
		this.RemovePeer(peer);
	}
	private void ResetServer()
	{
		Array.Clear(this.peers, 0, this.peers.Length);
		this.Writer.Clear();
		this.Registry.ClearSlots();
		base.ResetState();
		this.ResetReadyFlags();
		if (this.config.ShouldResetOnEmpty())
		{
			this.config.SetMaxSpeed(250);
			this.config.SetLowSpeed(50);
			this.config.SetPassword("");
			this.config.SetSongCount(1);
		}
	}
}
