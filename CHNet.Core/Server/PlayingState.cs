using LiteNetLib;

/// <summary>
/// Song pick phase: adds the requested songs to the setlist and removes them again.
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
		Dispatcher.RegisterHandler(MessageType.SongRequest, new MessageHandler(this.OnSongRequest));
		Dispatcher.RegisterHandler(MessageType.RemoveSong, new MessageHandler(this.OnRemoveSong));
	}

	public override void OnPlayerLeft(int playerIndex)
	{
	}

	private void OnRemoveSong()
	{
		bool isHost = this.Context.IsHost(this.RequestScope.ActivePeer);
		// The message is read before any early return, so the incoming payload is always consumed.
		this.RequestScope.Read<RemoveSongSync>(this.removeSongMessage);
		// Spectators may remove songs only if they are the host.
		if (this.Context.IsSpectator(this.RequestScope.ActivePeer) && !isHost)
		{
			return;
		}
		if (!isHost && !this.Context.config.ClientRemoveSongs)
		{
			return;
		}
		// A successful removal is echoed to every player, the sender included.
		if (this.Context.Setlist.RemoveSong(this.removeSongMessage.RemoveAll))
		{
			this.Context.SendToAll(this.removeSongMessage, DeliveryMethod.ReliableOrdered, 0);
			return;
		}
		// If the removal fails, only the host's request moves the session to StartScreen; a client's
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
		this.Context.SongComparer.ClearSlots();
	}

	private void OnSongRequest()
	{
		this.RequestScope.Read<SongRequestSync>(this.songRequest);
		this.requestWindow.AddSong(this.RequestScope.ActivePeer, this.songRequest);
	}

	public override void Update()
	{
	}

	public override void Enter()
	{
	}

	private RequestWindow requestWindow;

	private RemoveSongSync removeSongMessage = new RemoveSongSync();

	private SongRequestSync songRequest = new SongRequestSync();
}
