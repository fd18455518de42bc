/*
 * Runs the authoritative side of a multiplayer session on a network host: it screens connection
 * requests, gives each peer a slot, relays and checks chat, ready state, profiles and other
 * messages, and pushes scene changes to every client. All per-peer state is kept in index-matched
 * arrays: player slots come first, up to MaxPlayers, and spectator slots follow. Start must run
 * before any traffic arrives, because it builds those arrays. Connect and disconnect callbacks
 * keep the counts, the host slot and the song comparer in step. When the last peer leaves, the
 * whole session is reset.
 */
using System;
using System.Linq;
using System.Net;
using CHNet.Core;
using CHNet.Server;
using LiteNetLib;
using Mono.Nat;
using StrikeCore;
using StrikeCore.Logging;
/// <summary>
/// The server's copy of SongData is changed live by host chat commands, and ResetServer can restore
/// some of its values.
/// </summary>
public class NetServer : GameManager
{
	/// <summary>
	/// When false, join requests and latency reports are refused, and the info reply advertises
	/// this state.
	/// </summary>
	public bool acceptingConnections = true;
	private RequestWindow requestWindow;
	/// <summary>
	/// Slots 0 to MaxPlayers-1 hold players and the rest hold spectators. A null entry is a free
	/// slot. A peer's Tag tells its kind: a string (the spectator name) or a byte array (the player
	/// profile).
	/// </summary>
	private NetPeer[] peers;
	/// <summary>
	/// Indexed by player slot, and sent whole to every client as one latency sample set.
	/// </summary>
	public short[] peerLatencies = new short[4];
	private int playerCount;
	private int spectatorCount;
	private int hostSlot;
	/// <summary>
	/// Parallel to peers. The flags are cleared on each scene change and when a slot is freed.
	/// </summary>
	private bool[] readyFlags;
	private SongComparer songComparer;
	private IKeyValueStore hashCache;
	public SongData config;
	protected ConnectionSettings Options;
	private GameMode gameMode;
	private string infoRequestKey;
	private byte[] serverId;
	/// <summary>
	/// Counts latency reports since the last broadcast. These are reports, not distinct players, so
	/// one fast peer can fill the quota alone.
	/// </summary>
	public int latencyReportCount;
	/// <summary>
	/// Sends profileMessage exactly as it was last read (a partial payload). It doesn't resend the
	/// full stored profile.
	/// </summary>
	private void BroadcastProfileUpdate(int playerIndex)
	{
		profileMessage.PlayerIndex = (byte)playerIndex;
		base.SendToAllExcept(profileMessage, this.peers[playerIndex], DeliveryMethod.ReliableOrdered, 0);
	}
	public void ToggleReady(int index)
	{
		this.readyFlags[index] = !this.readyFlags[index];
	}
	public void SendToPeer(IMessage message, int playerIndex, DeliveryMethod method = DeliveryMethod.ReliableOrdered, byte channel = 0)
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
	/// <summary>
	/// Reads, in order: the version key, the password, the spectator flag, and then either a
	/// spectator name or a length-prefixed profile. Checks run in priority order: version,
	/// password, open state, capacity. A failed read of the trailing field replaces any earlier
	/// result with Rejected. A rejection returns the single result byte to the client. An accepted
	/// peer carries its name or profile in Tag; its slot is assigned later, in AddPeer.
	/// </summary>
	public override void OnConnectionRequest(ConnectionRequest request)
	{
		ConnectionResult result = ConnectionResult.Accepted;
		string password = string.Empty;
		bool isSpectator = false;
		string spectatorName = string.Empty;
		byte[] profile = null;
		bool headerRead = false;
		string version;
		if (request.Data.TryGetString(out version) && request.Data.TryGetString(out password) && request.Data.TryGetBool(out isSpectator))
		{
			headerRead = true;
		}
		if (!headerRead)
		{
			result = ConnectionResult.Rejected;
		}
		if (result == ConnectionResult.Accepted)
		{
			// A version mismatch is checked first, so an old client learns why it was refused
			// before the password is checked.
			if (version != this.config.networkKey)
			{
				result = ConnectionResult.VersionMismatch;
			}
			else if (!string.IsNullOrEmpty(this.config.serverPassword) && password != this.config.serverPassword)
			{
				result = ConnectionResult.WrongPassword;
			}
			else if (!this.acceptingConnections)
			{
				result = ConnectionResult.Rejected;
			}
			else if (isSpectator)
			{
				// Uses exact equality, so a count already above the limit would not be caught
				// here.
				if (this.SpectatorCount == this.config.MaxSpectators)
				{
					result = ConnectionResult.SpectatorsFull;
				}
			}
			else if (this.PlayerCount == this.config.MaxPlayers)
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
			else if (!request.Data.TryGetBytesWithLength(out profile))
			{
				result = ConnectionResult.Rejected;
			}
		}
		if (result != ConnectionResult.Accepted)
		{
			base.Writer.Reset();
			base.Writer.Put((byte)result);
			request.Reject(base.Writer);
		}
		else
		{
			// The Tag type set here is what every IsSpectator check later depends on.
			NetPeer peer = request.Accept();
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
	public IKeyValueStore HashCache
	{
		get
		{
			return this.hashCache;
		}
		private set
		{
			this.hashCache = value;
		}
	}
	/// <summary>
	/// The new host is the lowest occupied slot other than the leaving one, and it may be a
	/// spectator. RemovePeer calls this before nulling the old slot, so the leaving index must be
	/// skipped by hand.
	/// </summary>
	private void MigrateHost(int oldHostIndex)
	{
		for (int i = 0; i < this.peers.Length; i++)
		{
			if (this.peers[i] != null && i != oldHostIndex)
			{
				this.HostSlot = i;
				hostChangedMessage.HostId = i;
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
	/// <summary>
	/// A PlayerSlot of byte.MaxValue marks a server message rather than a player's chat.
	/// </summary>
	public void SendChat(int playerIndex, string message)
	{
		chatMessage.Text = message;
		chatMessage.PlayerSlot = byte.MaxValue;
		this.SendToPeer(chatMessage, playerIndex, DeliveryMethod.ReliableOrdered, 0);
	}
	/// <summary>
	/// Searches only the player slots. Spectators and unknown peers give -1, and a null peer finds
	/// the first free player slot.
	/// </summary>
	public int GetPlayerIndex(NetPeer peer)
	{
		return Array.IndexOf<NetPeer>(this.peers, peer, 0, this.config.MaxPlayers);
	}
	/// <summary>
	/// Spectators can toggle their flag, but their state isn't broadcast. The current state still
	/// receives every toggle.
	/// </summary>
	private void OnReceiveReady()
	{
		Context.Read<ReadyStatusSync>(readyMessage);
		int index = this.FindPeerIndex(Context.ActivePeer);
		this.readyFlags[index] = !this.readyFlags[index];
		if (!this.IsSpectator(Context.ActivePeer))
		{
			readyMessage.PlayerIndex = (byte)index;
			readyMessage.IsReady = this.readyFlags[index];
			base.SendToAllExcept(readyMessage, Context.ActivePeer, DeliveryMethod.ReliableOrdered, 0);
		}
		this.CurrentState.HandleMessage(readyMessage);
	}
	public int FindPeerIndex(NetPeer peer)
	{
		return Array.IndexOf<NetPeer>(this.peers, peer);
	}
	protected override void RegisterHandlers()
	{
		// Each method-group delegate binds the SongComparer instance present when this runs. A
		// later replacement of SongComparer is not seen by these handlers.
		this.Dispatcher.RegisterHandler(MessageType.SceneChange, new MessageHandler(this.OnSceneChange));
		this.Dispatcher.RegisterHandler(MessageType.DisconnectRequest, new MessageHandler(this.OnDisconnectRequest));
		this.Dispatcher.RegisterHandler(MessageType.Checksum, new MessageHandler(this.SongComparer.AddSongList));
		this.Dispatcher.RegisterHandler(MessageType.ClientHashes, new MessageHandler(this.SongComparer.RegisterResults));
		this.Dispatcher.RegisterHandler(MessageType.ReadyStatus, new MessageHandler(this.OnReceiveReady));
		this.Dispatcher.RegisterHandler(MessageType.Profile, new MessageHandler(this.OnReceiveProfileUpdate));
		this.Dispatcher.RegisterHandler(MessageType.Chat, new MessageHandler(this.OnReceiveChat));
		this.Dispatcher.RegisterHandler(MessageType.GameMode, new MessageHandler(this.OnReceiveGameMode));
		this.Dispatcher.RegisterHandler(MessageType.INISync, new MessageHandler(this.OnRelayMessage));
	}
	/// <summary>
	/// Only the host may change scenes. It calls base.TryChangeState rather than the override, so
	/// the scene message is sent once, here.
	/// </summary>
	protected override void OnSceneChange()
	{
		if (!this.IsHost(this.Context.ActivePeer))
		{
			return;
		}
		base.OnSceneChange();
		if (base.TryChangeState(stateMessage.Scene))
		{
			base.SendToAll(stateMessage, DeliveryMethod.ReliableOrdered, 0);
			this.ResetReadyFlags();
		}
	}
	public override void OnPeerConnected(NetPeer peer)
	{
		this.AddPeer(peer);
	}
	public void OnReceiveGameMode()
	{
		Context.Read<GameModeMessage>(gameModeMessage);
		this.gameMode = gameModeMessage.Mode;
		base.SendToAll(gameModeMessage, DeliveryMethod.ReliableOrdered, 0);
	}
	/// <summary>
	/// Checks by slot. The slot must be occupied, or the Tag lookup has no peer to use.
	/// </summary>
	public bool IsSpectator(int index)
	{
		return this.peers[index].Tag is string;
	}
	private void OnDisconnectRequest()
	{
		Host.DisconnectPeer(Context.ActivePeer);
	}
	private void BroadcastProfile(int playerIndex)
	{
		profileMessage.PlayerIndex = (byte)playerIndex;
		profileMessage.Payload = (byte[])this.peers[playerIndex].Tag;
		base.SendToAllExcept(profileMessage, this.peers[playerIndex], DeliveryMethod.ReliableOrdered, 0);
	}
	/// <summary>
	/// wasHost is read first, while the peer still counts as host. If this was the last peer,
	/// ResetServer clears every slot and the rest is skipped. Otherwise the slot is freed after any
	/// host migration. Only player slots are removed from the song comparer.
	/// </summary>
	private void RemovePeer(NetPeer peer)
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
			// Clients are told which player slot emptied before the count drops. Spectator
			// departures only update the shared count.
			playerLeftMessage.PlayerSlot = (byte)index;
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
		if (index < this.config.MaxPlayers)
		{
			this.SongComparer.RemoveSlot(index);
		}
		this.CurrentState.OnPlayerLeft(index);
	}
	/// <summary>
	/// The leading character (the backslash) is dropped, the text is lowercased and then split on
	/// single spaces, so doubled spaces create empty arguments. Only the host gets replies, and
	/// they are message keys rather than text. Successful kicks and unknown commands send nothing
	/// back.
	/// </summary>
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
				// The password is taken from the raw text, so its case is kept, unlike the
				// lowercased args.
				this.config.serverPassword = command.Substring(1, command.Length - 1).Trim().Split(' ')[1];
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
					// Player numbers are 1-based. For example, "kick player 2" calls KickRange(1,
					// 2), which disconnects only slot 1.
					if (args[1] == "player" && byte.TryParse(args[2], out playerNumber) && playerNumber != 0 && playerNumber <= this.config.MaxPlayers)
					{
						this.KickRange(playerNumber - 1, playerNumber);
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
					this.KickRange(0, this.config.MaxPlayers);
					break;
				case "spectators":
					this.KickRange(this.config.MaxPlayers, this.peers.Length);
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
				// 0 to 25 passes the check, and 0 is raised to 1.
				this.config.SongsPerClient = Math.Max((byte)1, songCount);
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
				// Max is never set below the low speed. For example, with low 50, "setmaxspeed 20"
				// stores 50.
				this.config.MaxSongSpeed = Math.Max(maxSpeed, this.config.LowSongSpeed);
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
				// Low is never set above the max. For example, with max 250, "setlowspeed 300"
				// stores 250.
				this.config.LowSongSpeed = Math.Min(lowSpeed, this.config.MaxSongSpeed);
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
			chatMessage.PlayerSlot = byte.MaxValue;
			base.SendToPeer(chatMessage, this.HostPeer, DeliveryMethod.ReliableOrdered, 0);
		}
	}
	/// <summary>
	/// Spectators count too, so two players and one spectator need three flags set. The result is
	/// true when nobody is connected (0 == 0).
	/// </summary>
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
	/// <summary>
	/// Returns false without allocating anything if the socket can't bind. Otherwise it sizes the
	/// slot arrays from MaxConnections and begins UPnP/NAT-PMP discovery, mapping the port on each
	/// device found.
	/// </summary>
	public bool Start()
	{
		if (!Host.Start(IPAddress.Parse(this.Options.Address), IPAddress.IPv6Any, (int)this.Options.Port))
		{
			return false;
		}
		this.peers = new NetPeer[this.config.MaxConnections];
		this.readyFlags = new bool[this.peers.Length];
		this.SongComparer = new SongComparer(base.Context, this);
		this.gameMode = default(GameMode);
		NatUtility.StartDiscovery(new NatProtocol[0]);
		NatUtility.DeviceFound += new EventHandler<DeviceEventArgs>(this.OnDeviceFound);
		base.EnterInitialState();
		return true;
	}
	public SongComparer SongComparer
	{
		get
		{
			return this.songComparer;
		}
		private set
		{
			this.songComparer = value;
		}
	}
	/// <summary>
	/// A partial update overwrites the stored profile in place, for the overlapping length only,
	/// and relays the partial payload. A full update replaces the Tag and relays the whole profile.
	/// For example, with 10 stored bytes and a 4-byte partial payload, bytes 0 to 3 change and 4 to
	/// 9 stay. A longer payload is cut to 10 bytes.
	/// </summary>
	private void OnReceiveProfileUpdate()
	{
		base.Context.Read<PlayerProfileSync>(profileMessage);
		int index = this.GetPlayerIndex(base.Context.ActivePeer);
		if (index == -1)
		{
			Log.LogError("Received profile update from unconnected player!", "OnReceiveProfileUpdate", "/Users/solvetix/Documents/2guitargame/Assets/Scripts/Networking/Server/CHNetServer.cs", 441);
			return;
		}
		if (profileMessage.IsPartial)
		{
			byte[] profile = (byte[])this.peers[index].Tag;
			int count = Math.Min(profileMessage.Payload.Length, profile.Length);
			for (int i = 0; i < count; i++)
			{
				profile[i] = profileMessage.Payload[i];
			}
			this.BroadcastProfileUpdate(index);
			return;
		}
		this.peers[index].Tag = profileMessage.Payload;
		this.BroadcastProfile(index);
	}
	/// <summary>
	/// Each player report stores its sample. Once the report count reaches PlayerCount, all samples
	/// are broadcast and the count restarts. For example, with three players, every third report
	/// triggers a send.
	/// </summary>
	public override void OnNetworkLatencyUpdate(NetPeer peer, int latency)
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
		this.peerLatencies[index] = (short)latency;
		this.latencyReportCount++;
		if (this.latencyReportCount >= this.PlayerCount)
		{
			this.latencyReportCount = 0;
			latencyMessage.Samples = this.peerLatencies;
			base.SendToAll(latencyMessage, DeliveryMethod.ReliableOrdered, 0);
		}
	}
	/// <summary>
	/// Answers discovery probes from unconnected endpoints only when the first string matches
	/// infoRequestKey. The reply fields, in order: server id, name, whether it has a password,
	/// player count and maximum (bytes), spectator count and maximum (shorts), game mode, and open
	/// state.
	/// </summary>
	public override void OnNetworkReceiveUnconnected(IPEndPoint remoteEndPoint, PacketReader reader, UnconnectedMessageType messageType)
	{
		string key = string.Empty;
		if (!reader.TryGetString(out key))
		{
			return;
		}
		if (!key.Equals(this.infoRequestKey))
		{
			return;
		}
		base.Writer.Reset();
		base.Writer.Put(this.serverId);
		base.Writer.Put(this.config.serverName);
		base.Writer.Put(!string.IsNullOrEmpty(this.config.serverPassword));
		base.Writer.Put((byte)this.PlayerCount);
		base.Writer.Put((byte)this.config.MaxPlayers);
		base.Writer.Put((short)this.SpectatorCount);
		base.Writer.Put((short)this.config.MaxSpectators);
		base.Writer.Put((byte)this.gameMode);
		base.Writer.Put(this.acceptingConnections);
		Host.SendUnconnectedMessage(base.Writer, remoteEndPoint);
	}
	public bool IsHost(int index)
	{
		return index == this.HostSlot;
	}
	public override void BroadcastChat(string message)
	{
		chatMessage.Text = message;
		chatMessage.PlayerSlot = byte.MaxValue;
		base.SendToAll(chatMessage, DeliveryMethod.ReliableOrdered, 0);
	}
	private void OnRelayMessage()
	{
		Context.Read<IniSyncMessage>(relayMessage);
		base.SendToAllExcept(relayMessage, Context.ActivePeer, DeliveryMethod.ReliableOrdered, 0);
	}
	/// <summary>
	/// Runs for a new peer of either kind and sends it every other occupied player slot's profile,
	/// one message per slot.
	/// </summary>
	private void SendExistingProfiles(NetPeer peer)
	{
		for (byte b = 0; b < this.config.MaxPlayers; b += 1)
		{
			if (this.peers[b] != null && this.peers[b] != peer)
			{
				profileMessage.PlayerIndex = b;
				profileMessage.Payload = (byte[])this.peers[b].Tag;
				base.SendToPeer(profileMessage, peer, DeliveryMethod.ReliableOrdered, 0);
			}
		}
	}
	/// <summary>
	/// UpdateTime is the tick length in milliseconds using integer division: a TickRate of 60 gives
	/// 16. TickRate must be nonzero. serverId is a fresh random GUID, so each server instance
	/// reports a different id.
	/// </summary>
	public NetServer(SongData config, ConnectionSettings options, IKeyValueStore hashCache)
	{
		this.config = config;
		this.Options = options;
		this.Setlist = new RequestWindow(this);
		this.infoRequestKey = this.config.networkKey + " ixbedex has googly eyes";
		Host.UpdateTime = 1000 / this.config.TickRate;
		Host.UnconnectedMessagesEnabled = true;
		Host.BroadcastReceiveEnabled = true;
		this.HashCache = hashCache;
		this.serverId = Guid.NewGuid().ToByteArray();
	}
	/// <summary>
	/// Spectators' chat is dropped unread. Host messages of at least four characters that start
	/// with a backslash run as commands and are not relayed. Other chat goes to everyone, the
	/// sender included, tagged with the sender's player slot.
	/// </summary>
	private void OnReceiveChat()
	{
		if (this.IsSpectator(Context.ActivePeer))
		{
			return;
		}
		Context.Read<ChatMessage>(chatMessage);
		if (this.IsHost(Context.ActivePeer) && chatMessage.Text.Length >= 4 && chatMessage.Text.StartsWith("\\"))
		{
			this.HandleCommand(chatMessage.Text);
			return;
		}
		chatMessage.PlayerSlot = (byte)this.GetPlayerIndex(Context.ActivePeer);
		base.SendToAll(chatMessage, DeliveryMethod.ReliableOrdered, 0);
	}
	public int GetSpectatorIndex(NetPeer peer)
	{
		return Array.IndexOf<NetPeer>(this.peers, peer, this.config.MaxPlayers);
	}
	/// <summary>
	/// Disconnects occupied slots in the half-open range from start to end, always skipping the
	/// host. Slots are freed later, through OnPeerDisconnected.
	/// </summary>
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
	public RequestWindow Setlist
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
	public override void LogChatBoxError(string message, string color)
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
	/// <summary>
	/// Song matching is recomputed on every tick, after the base update.
	/// </summary>
	public override void Update()
	{
		base.Update();
		this.SongComparer.ComputeMatches();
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
	public bool IsHost(NetPeer peer)
	{
		return this.HostPeer == peer;
	}
	private NetPeer HostPeer
	{
		get
		{
			return this.peers[this.HostSlot];
		}
	}
	private void OnDeviceFound(object sender, DeviceEventArgs args)
	{
		args.Device.CreatePortMapAsync(new Mapping(Protocol.Udp, this.Options.Port, this.Options.Port, 99999, "Clone Hero"));
		Log.LogDebug(string.Format("Created port mapping for port: {0}", this.Options.Port), "DeviceFound", "/Users/solvetix/Documents/2guitargame/Assets/Scripts/Networking/Server/CHNetServer.cs", 85);
	}
	public int ConnectedCount
	{
		get
		{
			return this.PlayerCount + this.SpectatorCount;
		}
	}
	protected override void InitializeStates()
	{
		this.States.Add(SceneId.StartScreen, new StartingState(this));
		this.States.Add(SceneId.Gameplay, new PlayingState(this.Setlist, this));
		this.States.Add(SceneId.Countdown, new CountdownState(this));
		this.States.Add(SceneId.Lobby, new LobbyState(this));
		this.States.Add(SceneId.SongCompare, new SongCompareModule(this));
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
	/// <summary>
	/// A successful change is announced to all peers, and every ready flag is cleared so players
	/// must confirm again in the new scene.
	/// </summary>
	public override bool TryChangeState(SceneId state)
	{
		if (base.TryChangeState(state))
		{
			stateMessage.Scene = state;
			base.SendToAll(stateMessage, DeliveryMethod.ReliableOrdered, 0);
			this.ResetReadyFlags();
			return true;
		}
		return false;
	}
	public bool IsSpectator(NetPeer peer)
	{
		return peer.Tag is string;
	}
	private void BroadcastSpectatorCount()
	{
		spectatorCountMessage.SpectatorTotal = this.SpectatorCount;
		base.SendToAll(spectatorCountMessage, DeliveryMethod.ReliableOrdered, 0);
	}
	/// <summary>
	/// A duplicate connection is logged and ignored. The slot is the first free one of the peer's
	/// kind. The first peer to arrive becomes host. The newcomer receives a welcome (its slot, tick
	/// rate, host slot, mode) and the existing profiles. Then, if it is a player, its own profile
	/// goes to the others.
	/// </summary>
	private void AddPeer(NetPeer peer)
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
		welcomeMessage.TickRate = this.config.TickRate;
		welcomeMessage.HostIndex = this.HostSlot;
		welcomeMessage.Mode = this.gameMode;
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
		this.SendChat(index, "Connected to server: " + this.config.serverName);
	}
	public override void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
	{
		this.RemovePeer(peer);
	}
	/// <summary>
	/// Only RemovePeer calls this, once both counts have reached zero, so the counts need no reset
	/// here. When allowReset is set, the host-editable settings return to the defaults shown.
	/// </summary>
	private void ResetServer()
	{
		Array.Clear(this.peers, 0, this.peers.Length);
		this.Setlist.Clear();
		this.SongComparer.ClearSlots();
		base.ResetStates();
		this.ResetReadyFlags();
		if (this.config.allowReset)
		{
			this.config.MaxSongSpeed = 250;
			this.config.LowSongSpeed = 50;
			this.config.serverPassword = "";
			this.config.SongsPerClient = 1;
		}
	}
}
