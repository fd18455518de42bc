using System;
using LiteNetLib;

/// <summary>
/// Lobby phase: relays each player's selection, ready, profile and option messages to the other
/// players and moves on once everyone is ready.
/// </summary>
internal class LobbyState : ServiceBase
{
	public LobbyState(NetServer context) : base(context)
	{
	}

	protected override void RegisterHandlers()
	{
		Dispatcher.RegisterHandler(MessageType.GameplayUpdate, new MessageHandler(this.OnSelection));
		Dispatcher.RegisterHandler(MessageType.ReadyStatus, new MessageHandler(this.OnReady));
		Dispatcher.RegisterHandler(MessageType.NextSong, new MessageHandler(this.RequestCancel));
		Dispatcher.RegisterHandler(MessageType.Profile, new MessageHandler(this.OnProfile));
		Dispatcher.RegisterHandler(MessageType.FirstMiss, new MessageHandler(this.OnOption));
		Dispatcher.RegisterHandler(MessageType.EndSetlist, new MessageHandler(this.RequestStart));
	}

	public override void OnPlayerLeft(int playerIndex)
	{
		// A departure can leave only ready players behind, so readiness is checked again here.
		this.HandleMessage(null);
	}

	public override void Enter()
	{
		// Cleared on every entry so HandleMessage can tell an all-ready state reached by an actual
		// toggle from one left over on entry.
		this.readyToggled = false;
	}

	public override bool CanSwitchTo(SceneId status)
	{
		return status == SceneId.Countdown || status == SceneId.Gameplay || status == SceneId.Lobby || status == SceneId.NextSong;
	}

	private void OnReady()
	{
		this.RequestScope.Read<ReadyStatusSync>(this.readyMessage);
		// The sender's index is set by the server, overwriting whatever the client wrote, so peers
		// see the true origin.
		this.readyMessage.PlayerIndex = (byte)this.Context.GetPlayerIndex(this.RequestScope.ActivePeer);
		this.Context.SendToAllExcept(this.readyMessage, this.RequestScope.ActivePeer, DeliveryMethod.ReliableOrdered, 0);
		this.readyToggled = true;
		// Toggles rather than sets, so a second Ready from the same player withdraws it.
		this.Context.ToggleReady(this.readyMessage.PlayerIndex);
		if (this.Context.AllPlayersReady())
		{
			this.Context.TryChangeState(SceneId.Countdown);
		}
	}

	private void OnSelection()
	{
		this.RequestScope.Read<GameplayUpdateMessage>(this.selectionMessage);
		// Sent unreliably: selections stream often and a lost one is replaced by the next.
		this.selectionMessage.PlayerSlot = (byte)this.Context.GetPlayerIndex(this.RequestScope.ActivePeer);
		this.Context.SendToAllExcept(this.selectionMessage, this.RequestScope.ActivePeer, DeliveryMethod.Unreliable, 0);
	}

	/// <summary>
	/// Host only. Clears ready flags and the setlist, then re-enters Lobby for a fresh round.
	/// </summary>
	public void RequestStart()
	{
		if (!this.Context.IsHost(this.RequestScope.ActivePeer))
		{
			return;
		}
		this.Context.ResetReadyFlags();
		this.Context.Setlist.Clear();
		this.Context.TryChangeState(SceneId.Lobby);
	}

	/// <summary>
	/// Host only. If the setlist is played through, it resets to a fresh Lobby; otherwise it goes to
	/// NextSong.
	/// </summary>
	public void RequestCancel()
	{
		if (!this.Context.IsHost(this.RequestScope.ActivePeer))
		{
			return;
		}
		this.Context.ResetReadyFlags();
		if (this.Context.Setlist.IsExhausted)
		{
			this.Context.Setlist.Clear();
			this.Context.TryChangeState(SceneId.Lobby);
			return;
		}
		this.Context.TryChangeState(SceneId.NextSong);
	}

	private void OnProfile()
	{
		this.RequestScope.Read<PlayerProfileSync>(this.profileMessage);
		this.profileMessage.PlayerIndex = (byte)this.Context.GetPlayerIndex(this.RequestScope.ActivePeer);
		this.Context.SendToAllExcept(this.profileMessage, this.RequestScope.ActivePeer, DeliveryMethod.ReliableOrdered, 0);
	}

	public override void OnLevelFinished()
	{
	}

	public override void Update()
	{
	}

	public override void HandleMessage(ReadyStatusSync message)
	{
		// A ready message handed on by the server is a toggle since entry.
		this.readyToggled |= message != null;
		if (this.Context.AllPlayersReady())
		{
			// With no toggle since entry, all-ready is stale, so flags are reset and a neutral
			// selection is broadcast instead of starting.
			if (this.readyToggled)
			{
				this.Context.TryChangeState(SceneId.Countdown);
				return;
			}
			this.Context.ResetReadyFlags();
			this.selectionMessage.Combo = 0;
			// PlayerSlot 5 is the value broadcast for this server-built reset selection, not a
			// sender's index.
			this.selectionMessage.PlayerSlot = 5;
			this.selectionMessage.HitCount = 0;
			this.selectionMessage.Time = 0f;
			this.selectionMessage.Accuracy = 0f;
			this.Context.SendToAll(this.selectionMessage, DeliveryMethod.ReliableOrdered, 0);
		}
	}

	private void OnOption()
	{
		this.RequestScope.Read<FirstMissMessage>(this.optionMessage);
		this.optionMessage.PlayerSlot = (byte)this.Context.GetPlayerIndex(this.RequestScope.ActivePeer);
		this.Context.SendToAllExcept(this.optionMessage, this.RequestScope.ActivePeer, DeliveryMethod.ReliableOrdered, 0);
	}

	private GameplayUpdateMessage selectionMessage = new GameplayUpdateMessage();

	private ReadyStatusSync readyMessage = new ReadyStatusSync();

	private PlayerProfileSync profileMessage = new PlayerProfileSync();

	private FirstMissMessage optionMessage = new FirstMissMessage();

	private bool readyToggled;
}
