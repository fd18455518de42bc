/// <summary>
/// Countdown phase: relays song comparison requests and moves to Playing when everyone is ready.
/// </summary>
internal class CountdownState : ServiceBase
{
	public CountdownState(NetServer context) : base(context)
	{
	}

	public override void OnEnter()
	{
	}

	public override void OnExit()
	{
	}

	private void OnProceed()
	{
		// Only the host can proceed, and only once every player is ready.
		if (!this.Context.IsHost(this.CurrentMessage().Sender) || !this.Context.AllPlayersReady())
		{
			return;
		}
		this.Context.TrySetState(ComparisonStatus.Playing);
	}

	private void OnSongCompare()
	{
		this.CurrentMessage().ReadInto<SongCompareRequest>(this.compareRequest);
		this.compareRequest.PlayerIndex = (byte)this.Context.GetPlayerIndex(this.CurrentMessage().Sender);
		this.Context.SendToOthers(this.compareRequest, this.CurrentMessage().Sender, DeliveryMethod.Reliable, 0);
	}

	protected override void RegisterHandlers()
	{
		Network.RegisterHandler(PacketKind.SongCompare, new MessageHandler(this.OnSongCompare));
		Network.RegisterHandler(PacketKind.Proceed, new MessageHandler(this.OnProceed));
	}

	public override void Tick()
	{
	}

	public override void Evaluate(NetMessage message)
	{
		// An automatic start is skipped when the host is a spectator; then only the host's Proceed
		// starts play.
		if (this.Context.AllPlayersReady() && !this.Context.IsHostSpectator)
		{
			this.Context.TrySetState(ComparisonStatus.Playing);
		}
	}

	public override void OnPlayerLeft(int playerIndex)
	{
		if (this.Context.AllPlayersReady() && !this.Context.IsHostSpectator)
		{
			this.Context.TrySetState(ComparisonStatus.Playing);
		}
	}

	public override bool CanTransitionTo(ComparisonStatus status)
	{
		return status == ComparisonStatus.Lobby || status == ComparisonStatus.Playing;
	}

	private SongCompareRequest compareRequest = new SongCompareRequest();
}
