using System;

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
		Network.RegisterHandler(PacketKind.Selection, new MessageHandler(this.OnSelection));
		Network.RegisterHandler(PacketKind.Ready, new MessageHandler(this.OnReady));
		Network.RegisterHandler(PacketKind.Proceed, new MessageHandler(this.RequestCancel));
		Network.RegisterHandler(PacketKind.Profile, new MessageHandler(this.OnProfile));
		Network.RegisterHandler(PacketKind.Option, new MessageHandler(this.OnOption));
		Network.RegisterHandler(PacketKind.Start, new MessageHandler(this.RequestStart));
	}

	public override void OnPlayerLeft(int playerIndex)
	{
		// A departure can leave only ready players behind, so readiness is checked again here.
		this.Evaluate(null);
	}

	public override void OnEnter()
	{
		// Cleared on every entry so Evaluate can tell an all-ready state reached by an actual
		// toggle from one left over on entry.
		this.readyToggled = false;
	}

	public override bool CanTransitionTo(ComparisonStatus status)
	{
		return status == ComparisonStatus.Countdown || status == ComparisonStatus.Playing || status == ComparisonStatus.Lobby || status == ComparisonStatus.Continue;
	}

	private void OnReady()
	{
		this.CurrentMessage().ReadInto<ReadyMessage>(this.readyMessage);
		// The sender's index is set by the server, overwriting whatever the client wrote, so peers
		// see the true origin.
		this.readyMessage.PlayerIndex = (byte)this.Context.GetPlayerIndex(this.CurrentMessage().Sender);
		this.Context.SendToOthers(this.readyMessage, this.CurrentMessage().Sender, DeliveryMethod.Reliable, 0);
		this.readyToggled = true;
		// Toggles rather than sets, so a second Ready from the same player withdraws it.
		this.Context.ToggleReady(this.readyMessage.PlayerIndex);
		if (this.Context.AllPlayersReady())
		{
			this.Context.TrySetState(ComparisonStatus.Countdown);
		}
	}

	private void OnSelection()
	{
		this.CurrentMessage().ReadInto<SelectionMessage>(this.selectionMessage);
		// Sent unreliably: selections stream often and a lost one is replaced by the next.
		this.selectionMessage.PlayerIndex = (byte)this.Context.GetPlayerIndex(this.CurrentMessage().Sender);
		this.Context.SendToOthers(this.selectionMessage, this.CurrentMessage().Sender, DeliveryMethod.Unreliable, 0);
	}

	/// <summary>
	/// Host only. Clears ready flags and the writer, then re-enters Lobby for a fresh round.
	/// </summary>
	public void RequestStart()
	{
		if (!this.Context.IsHost(this.CurrentMessage().Sender))
		{
			return;
		}
		this.Context.ResetReadyFlags();
		this.Context.Writer.Clear();
		this.Context.TrySetState(ComparisonStatus.Lobby);
	}

	/// <summary>
	/// Host only. If the writer has nothing left, it resets to a fresh Lobby; otherwise it goes to
	/// Continue.
	/// </summary>
	public void RequestCancel()
	{
		if (!this.Context.IsHost(this.CurrentMessage().Sender))
		{
			return;
		}
		this.Context.ResetReadyFlags();
		if (this.Context.Writer.IsExhausted)
		{
			this.Context.Writer.Clear();
			this.Context.TrySetState(ComparisonStatus.Lobby);
			return;
		}
		this.Context.TrySetState(ComparisonStatus.Continue);
	}

	private void OnProfile()
	{
		this.CurrentMessage().ReadInto<ProfileMessage>(this.profileMessage);
		this.profileMessage.PlayerIndex = (byte)this.Context.GetPlayerIndex(this.CurrentMessage().Sender);
		this.Context.SendToOthers(this.profileMessage, this.CurrentMessage().Sender, DeliveryMethod.Reliable, 0);
	}

	public override void OnExit()
	{
	}

	public override void Tick()
	{
	}

	public override void Evaluate(NetMessage message)
	{
		if (this.Context.AllPlayersReady())
		{
			// With no toggle since entry, all-ready is stale, so flags are reset and a neutral
			// selection is broadcast instead of starting.
			if (this.readyToggled)
			{
				this.Context.TrySetState(ComparisonStatus.Countdown);
				return;
			}
			this.Context.ResetReadyFlags();
			this.selectionMessage.Category = 0;
			// PlayerIndex 5 is the value broadcast for this server-built reset selection, not a
			// sender's index.
			this.selectionMessage.PlayerIndex = 5;
			this.selectionMessage.Index = 0;
			this.selectionMessage.Position = 0f;
			this.selectionMessage.Offset = 0f;
			this.Context.SendToAll(this.selectionMessage, DeliveryMethod.Reliable, 0);
		}
	}

	private void OnOption()
	{
		this.CurrentMessage().ReadInto<OptionMessage>(this.optionMessage);
		this.optionMessage.PlayerIndex = (byte)this.Context.GetPlayerIndex(this.CurrentMessage().Sender);
		this.Context.SendToOthers(this.optionMessage, this.CurrentMessage().Sender, DeliveryMethod.Reliable, 0);
	}

	private SelectionMessage selectionMessage = new SelectionMessage();

	private ReadyMessage readyMessage = new ReadyMessage();

	private ProfileMessage profileMessage = new ProfileMessage();

	private OptionMessage optionMessage = new OptionMessage();
}
