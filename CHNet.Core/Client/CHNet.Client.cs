/*
 * Runs a networked session on LiteNetLib as a state machine keyed by scene. GameManager owns the
 * NetManager host, one shared NetworkWriter and a dictionary of GameState objects, one of which is
 * current. Update polls network events and then updates that state. Each incoming packet starts
 * with a message-type byte: OnNetworkReceive fills the shared NetworkContext and passes the packet
 * to either the manager's dispatcher or the current state's, and those handlers read the payload
 * from the context. Subclasses must put a StartScreen entry into States before EnterInitialState
 * or ResetStates runs.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using LiteNetLib;

/// <summary>
/// One scene's behaviour. Each state owns its own dispatcher, filled by RegisterHandlers, and the
/// manager asks it for message types at or above GameplayUpdate.
/// </summary>
abstract public class GameState
{
	protected MessageDispatcher Dispatcher;
	
	abstract protected NetworkContext RequestScope { get; }

	abstract public void Enter();
	abstract public void Update();
	abstract protected void RegisterHandlers();
	abstract public bool CanSwitchTo( SceneId scene );
    abstract public void OnPlayerLeft( int playerIndex );
    abstract public void HandleMessage( ReadyStatusSync message );
    abstract public void OnLevelFinished();
    
    public GameState()
    {
        Dispatcher = new MessageDispatcher();		
		// This abstract call runs from the base constructor, so the override executes before the
		// derived constructor body. It can rely only on field initializers and on Dispatcher,
		// which is why Dispatcher is created first.
		RegisterHandlers();
    }

    public MessageHandler GetHandler( MessageType messageType )
    {
        // Returns null when no handler is registered for the type, and OnNetworkReceive then drops
        // the packet.
        return Dispatcher.GetHandler(messageType);
    }
}




abstract public class GameManager : NetworkBehaviour
{
    #region PROPERTIES

    /// <summary>
    /// Every Send method reuses this single writer and resets it first, so each message is fully
    /// written and handed to the peer before the next send starts.
    /// </summary>
    private NetworkWriter writer;
    protected MessageDispatcher Dispatcher;
    protected NetManager Host;
    protected short CurrentStep;
    private GameState currentState;
    /// <summary>
    /// Entries may be null; TryChangeState treats a null entry the same as a missing scene.
    /// </summary>
    protected Dictionary<SceneId, GameState> States;

    abstract protected void RegisterHandlers();
    abstract protected void InitializeStates();
    abstract public void BroadcastChat( string message );
    abstract public void LogChatBoxError( string message, string color );
    abstract public void OnConnectionRequest( ConnectionRequest request );
    abstract public void OnNetworkReceiveUnconnected( IPEndPoint endPoint, PacketReader source, UnconnectedMessageType kind );
    abstract public void OnPeerConnected( NetPeer peer );
    abstract public void OnPeerDisconnected( NetPeer peer, DisconnectInfo info );

    public NetworkWriter Writer { get { return writer; } private set { writer = value; } }
    public NetworkContext Context { get { return context; } }
    /// <summary>
    /// True while the NetManager is running; Update and Dispose both check it.
    /// </summary>
    public bool IsConnected { get { return Host.IsRunning; } }
    public GameState CurrentState { get { return currentState; } private set { currentState = value; } }
    
    #endregion

    #region METHODS

    public GameState GetState( SceneId scene )
    {
        // The indexer throws KeyNotFoundException for a scene with no entry, unlike
        // TryChangeState, which returns false.
        return States[scene];
    }

    public virtual bool TryChangeState( SceneId scene )
    {
        // The current state is asked about the scene as requested, before NextSong is mapped, so
        // it can tell NextSong apart from Gameplay.
        if (!CurrentState.CanSwitchTo(scene))
            return false;

        // NextSong reuses the Gameplay state. Switching to NextSong while in Gameplay, if allowed,
        // calls Enter again on the same Gameplay object.
        if(scene == SceneId.NextSong)
        {
            scene = SceneId.Gameplay;
        }
        
        GameState state = null;
        if ( !States.TryGetValue(scene, out state ))
        {
            return false;
        }

        if (state == null)
        {
            return false;
        }

        CurrentState = state;
        // Enter runs after CurrentState is assigned, so code inside Enter already sees the new
        // state as current. The old state gets no exit call.
        CurrentState.Enter();
        
        return true;
    }

    protected virtual void OnSceneChange()
    {
        // Only meaningful inside a handler called from OnNetworkReceive, because Context.Source is
        // then the packet being handled. The payload is read into the shared stateMessage.
        Context.Read(stateMessage);
    }

    private NetworkContext context = new NetworkContext();
    protected PlayerProfileSync profileMessage = new PlayerProfileSync();
    protected ReadyStatusSync readyMessage = new ReadyStatusSync();
    protected SceneChangeSync stateMessage = new SceneChangeSync();
    protected ConnectMessage welcomeMessage = new ConnectMessage();
    protected ChatMessage chatMessage = new ChatMessage();
    protected PeerDisconnectMessage playerLeftMessage = new PeerDisconnectMessage();
    protected DisconnectRequestMessage disconnectMessage = new DisconnectRequestMessage();
    protected GameModeMessage gameModeMessage = new GameModeMessage();
    protected LatencyMessage latencyMessage = new LatencyMessage();
    protected SpectatorCountSync spectatorCountMessage = new SpectatorCountSync();
    protected IniSyncMessage relayMessage = new IniSyncMessage();
    protected HostMigrationMessage hostChangedMessage = new HostMigrationMessage();
    #endregion

    #region MONOBEHAVIOUR_LIFETIME

    protected GameManager()
    {
        Host = new NetManager(new NetworkListener(this));
        Writer = new NetworkWriter();
        States = new Dictionary<SceneId, GameState>(5);
        Dispatcher = new MessageDispatcher();
        // With two channels, the channel argument of the Send methods must be 0 or 1. AutoRecycle
        // returns the packet reader after the receive callback, so Context.Source must not be used
        // once a handler has finished.
        Host.ChannelsCount = 2;
        Host.AutoRecycle = true;
    }
	
	protected void EnterInitialState()
	{
		InitializeStates();
		RegisterHandlers();
		
		// Throws KeyNotFoundException if InitializeStates added no StartScreen entry.
		CurrentState = States[ SceneId.StartScreen ];
		CurrentState.Enter();	
	}
	
	/// <summary>
	/// Rebuilds every state and re-enters StartScreen. Manager-level handlers in Dispatcher are
	/// kept because RegisterHandlers is not called again, while each new GameState registers its
	/// own handlers in its constructor.
	/// </summary>
	protected void ResetStates()
	{	
		States.Clear();
		
		InitializeStates();
		
		CurrentState = States[ SceneId.StartScreen ];
		CurrentState.Enter();	
	}

    public virtual void Update()
    {
        if (!IsConnected)
        {
            return;
        }

        // PollEvents raises queued network events, including OnNetworkReceive, on this thread
        // before the state's Update, so the state sees messages that arrived since the last call.
        Host.PollEvents();
        CurrentState?.Update();
    }

    public void Dispose()
    {
        // Only a running host is torn down. After Stop, IsConnected is false, so later Update
        // calls return early instead of reaching the nulled state.
        if (IsConnected)
        {
            CurrentState = null;
            States = null;
            Host.Stop();
        }
    }
    
    #endregion

    #region MESSAGING

    public void SendToPeer( IMessage message, NetPeer peer, DeliveryMethod deliveryMode = DeliveryMethod.ReliableOrdered, byte channel = 0 )
    {
        Writer.Reset();
        // Wire format: one byte of message kind followed by the message's own payload, which
        // OnNetworkReceive reads back in that order.
        Writer.Put((byte) message.Kind);
        message.Write(Writer);
        peer.Send(Writer, channel, deliveryMode);
    }

    public void SendToServer( IMessage message, DeliveryMethod deliveryMode = DeliveryMethod.ReliableOrdered, byte channel = 0 )
    {
        // The server is taken to be Host.FirstPeer, the first peer in the host's list.
        SendToPeer(message, Host.FirstPeer, deliveryMode, channel);
    }

    public void SendToAll( IMessage message, DeliveryMethod deliveryMode = DeliveryMethod.ReliableOrdered, byte channel = 0 )
    {
        Writer.Reset();
        Writer.Put((byte) message.Kind);
        message.Write(Writer);
        Host.SendToAll(Writer, channel, deliveryMode);
    }

    public void SendToAllExcept( IMessage message, NetPeer excludedPeer, DeliveryMethod deliveryMode = DeliveryMethod.ReliableOrdered, byte channel = 0 )
    {
        Writer.Reset();
        Writer.Put((byte) message.Kind);
        message.Write(Writer);
        // The message is serialized once and the same buffer is sent to each peer. Peers are
        // compared by reference, so a null excludedPeer sends to all of them.
        foreach (NetPeer peer in Host)
        {
            if (peer != excludedPeer)
            {
                peer.Send(Writer, channel, deliveryMode);
            }
        }
    }

    public virtual void OnNetworkError( IPEndPoint endPoint, SocketError socketError )
    {
        LogChatBoxError("ERROR: " + socketError.ToString(), "FF0000");
    }

    public virtual void OnNetworkLatencyUpdate( NetPeer peer, int latency )
    {
    }

    public virtual void OnNetworkReceive( NetPeer peer, PacketReader source, DeliveryMethod deliveryMode )
    {
        // The context is shared across all packets. It is set here before dispatch so the handler
        // reads this packet's payload and knows its sender.
        Context.Source = source;
        Context.ActivePeer = peer;
        MessageType messageType = (MessageType) source.PeekByte();
        // The first byte is the message type; PeekByte reads it without moving and GetByte then
        // consumes it, so handlers start at the payload. Types below GameplayUpdate go to the
        // manager-wide dispatcher, all others to the current state's own table.
        MessageHandler handler = source.GetByte() < (byte)MessageType.GameplayUpdate ? Dispatcher.GetHandler(messageType) : CurrentState.GetHandler(messageType);
        // Types with no registered handler are ignored without any log.
        if (handler == null)
        {
            return;
        }
        handler();
    }

    #endregion

}
