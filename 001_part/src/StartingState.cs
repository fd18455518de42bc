/// <summary>
/// Initial phase in which connections are accepted until the host moves to Lobby.
/// </summary>
internal class StartingState : ServiceBase
{
	public StartingState(NetServer context) : base(context)
	{
	}

	public override void Evaluate(NetMessage message)
	{
	}

	protected override void RegisterHandlers()
	{
	}

	public override void Tick()
	{
	}

	public override void OnExit()
	{
		// Registry state is cleared before the lobby begins.
		this.Context.Registry.Reset();
	}

	public override void OnEnter()
	{
		this.Context.acceptingConnections = true;
	}

	public override bool CanTransitionTo(ComparisonStatus status)
	{
		// Refused while too few players are connected, with a chat notice; no other target is
		// permitted.
		if (this.Context.PlayerCount < this.Context.config.MinimumPlayers())
		{
			this.Context.BroadcastChat("noplayersnostart");
			return false;
		}
		if (status == ComparisonStatus.Lobby)
		{
			// New connections are closed and the writer is rewound to the start before entering
			// Lobby.
			this.Context.acceptingConnections = false;
			this.Context.Writer.Rewind(true);
			return true;
		}
		return false;
	}

	public override void OnPlayerLeft(int playerIndex)
	{
	}
}
