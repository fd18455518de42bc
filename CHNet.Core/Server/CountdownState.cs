/*
 * Runs the server's countdown phase, relaying each sender's stats to the other players and moving
 * the session to Gameplay. Play starts when the host sends NextSong with everyone ready, or when a
 * handled ready message or a departure leaves all players ready and the host is no spectator.
 */
using LiteNetLib;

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
		if (!this.Context.IsHost(this.RequestScope.ActivePeer) || !this.Context.AllPlayersReady())
		{
			return;
		}
		this.Context.TryChangeState(SceneId.Gameplay);
	}

	private void OnSongCompare()
	{
		this.RequestScope.Read<StatsSync>(this.compareRequest);
		// The sender's index overwrites whatever index the client sent, so receivers can tell
		// whose stats these are.
		this.compareRequest.PlayerIndex = (byte)this.Context.GetPlayerIndex(this.RequestScope.ActivePeer);
		this.Context.SendToAllExcept(this.compareRequest, this.RequestScope.ActivePeer, DeliveryMethod.ReliableOrdered, 0);
	}

	protected override void RegisterHandlers()
	{
		Dispatcher.RegisterHandler(MessageType.Stats, new MessageHandler(this.OnSongCompare));
		Dispatcher.RegisterHandler(MessageType.NextSong, new MessageHandler(this.OnProceed));
	}

	public override void Update()
	{
	}

	public override void HandleMessage(ReadyStatusSync message)
	{
		// An automatic start is skipped when the host is a spectator; then only the host's NextSong
		// starts play.
		if (this.Context.AllPlayersReady() && !this.Context.IsHostSpectator)
		{
			this.Context.TryChangeState(SceneId.Gameplay);
		}
	}

	public override void OnPlayerLeft(int playerIndex)
	{
		if (this.Context.AllPlayersReady() && !this.Context.IsHostSpectator)
		{
			this.Context.TryChangeState(SceneId.Gameplay);
		}
	}

	public override bool CanSwitchTo(SceneId status)
	{
		return status == SceneId.Lobby || status == SceneId.Gameplay;
	}

	/// <summary>
	/// One StatsSync is reused for every relay, so each read overwrites the previous contents.
	/// </summary>
	private StatsSync compareRequest = new StatsSync();
}
