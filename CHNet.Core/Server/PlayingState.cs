using LiteNetLib;

/// <summary>
/// Play phase: serves song piece requests and handles rewinds.
/// </summary>
internal class PlayingState : ServiceBase
{
	public PlayingState(RequestWindow requestWindow, NetServer context) : base(context)
	{
		this.requestWindow = requestWindow;
	}

	public override bool CanSwitchTo(SceneId status)
	{
		return status == SceneId.StartScreen || status == SceneId.SongCompare;
	}

	protected override void RegisterHandlers()
	{
		Dispatcher.RegisterHandler(MessageType.SongRequest, new MessageHandler(this.OnPieceRequest));
		Dispatcher.RegisterHandler(MessageType.RemoveSong, new MessageHandler(this.OnRewind));
	}

	public override void OnPlayerLeft(int playerIndex)
	{
	}

	private void OnRewind()
	{
		bool isHost = this.Context.IsHost(this.RequestScope.ActivePeer);
		// The message is read before any early return, so the incoming payload is always consumed.
		this.RequestScope.Read<RemoveSongSync>(this.rewindMessage);
		// Spectators may rewind only if they are the host.
		if (this.Context.IsSpectator(this.RequestScope.ActivePeer) && !isHost)
		{
			return;
		}
		if (!isHost && !this.Context.config.ClientRemoveSongs)
		{
			return;
		}
		// A successful rewind is echoed to every player, the sender included.
		if (this.Context.Writer.Rewind(this.rewindMessage.RemoveAll))
		{
			this.Context.SendToAll(this.rewindMessage, DeliveryMethod.ReliableOrdered, 0);
			return;
		}
		// If the rewind fails, only the host's request moves the session to StartScreen; a client's
		// is dropped.
		if (isHost)
		{
			this.Context.TryChangeState(SceneId.StartScreen);
		}
	}

	public override void HandleMessage(ReadyStatusSync message)
	{
	}

	public override void OnLevelFinished()
	{
		this.Context.Registry.ClearSlots();
	}

	private void OnPieceRequest()
	{
		this.RequestScope.Read<SongRequestSync>(this.pieceRequest);
		this.requestWindow.RequestPiece(this.RequestScope.ActivePeer, this.pieceRequest);
	}

	public override void Update()
	{
	}

	public override void Enter()
	{
	}

	private RequestWindow requestWindow;

	private RemoveSongSync rewindMessage = new RemoveSongSync();

	private SongRequestSync pieceRequest = new SongRequestSync();
}
