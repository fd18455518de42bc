/// <summary>
/// Countdown phase: relays song comparison requests and moves to Playing when everyone is ready.
/// </summary>
internal class CountdownState : ServiceBase
{
	public CountdownState(NetServer context) : base(context)
	{
	}

	public override void Enter()
	{
	}

	public override void OnLevelFinished()
	{
	}

	private void OnProceed()
	{
		// Only the host can proceed, and only once every player is ready.
		if (!this.Context.IsHost(this.RequestScope.ActivePeer) || !this.Context.AllPlayersReady())
		{
			return;
		}
		this.Context.TryChangeState(ComparisonStatus.Playing);
	}

	private void OnSongCompare()
	{
		this.RequestScope.Read<SongCompareRequest>(this.compareRequest);
		this.compareRequest.Version = (byte)this.Context.GetPlayerIndex(this.RequestScope.ActivePeer);
		this.Context.SendToAllExcept(this.compareRequest, this.RequestScope.ActivePeer, DeliveryMethod.ReliableOrdered, 0);
	}

	protected override void RegisterHandlers()
	{
		Dispatcher.RegisterHandler(PacketKind.SongCompare, new MessageHandler(this.OnSongCompare));
		Dispatcher.RegisterHandler(PacketKind.Proceed, new MessageHandler(this.OnProceed));
	}

	public override void Update()
	{
	}

	public override void HandleMessage(NetMessage message)
	{
		// An automatic start is skipped when the host is a spectator; then only the host's Proceed
		// starts play.
		if (this.Context.AllPlayersReady() && !this.Context.IsHostSpectator)
		{
			this.Context.TryChangeState(ComparisonStatus.Playing);
		}
	}

	public override void OnPlayerLeft(int playerIndex)
	{
		if (this.Context.AllPlayersReady() && !this.Context.IsHostSpectator)
		{
			this.Context.TryChangeState(ComparisonStatus.Playing);
		}
	}

	public override bool CanSwitchTo(ComparisonStatus status)
	{
		return status == ComparisonStatus.Lobby || status == ComparisonStatus.Playing;
	}

	private SongCompareRequest compareRequest = new SongCompareRequest();
}
