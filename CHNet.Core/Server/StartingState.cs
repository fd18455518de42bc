/// <summary>
/// Initial phase in which connections are accepted until the host moves to Lobby.
/// </summary>
internal class StartingState : ServiceBase
{
	public StartingState(NetServer context) : base(context)
	{
	}

	public override void HandleMessage(ReadyStatusSync message)
	{
	}

	protected override void RegisterHandlers()
	{
	}

	public override void Update()
	{
	}

	public override void OnLevelFinished()
	{
		// The song comparison is cleared before the lobby begins.
		this.Context.SongComparer.ClearSlots();
	}

	public override void Enter()
	{
		this.Context.acceptingConnections = true;
	}

	public override bool CanSwitchTo(SceneId status)
	{
		// Refused while too few players are connected, with a chat notice; no other target is
		// permitted.
		if (this.Context.PlayerCount < this.Context.config.MinRequiredPlayers)
		{
			this.Context.BroadcastChat("noplayersnostart");
			return false;
		}
		if (status == SceneId.Lobby)
		{
			// New connections are closed and the setlist is emptied before entering
			// Lobby.
			this.Context.acceptingConnections = false;
			this.Context.Setlist.RemoveSong(true);
			return true;
		}
		return false;
	}

	public override void OnPlayerLeft(int playerIndex)
	{
	}
}
