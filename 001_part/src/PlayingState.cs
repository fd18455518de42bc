/// <summary>
/// Play phase: serves song piece requests and handles rewinds.
/// </summary>
internal class PlayingState : ServiceBase
{
	public PlayingState(RequestWindow requestWindow, NetServer context) : base(context)
	{
		this.requestWindow = requestWindow;
	}

	public override bool CanTransitionTo(ComparisonStatus status)
	{
		return status == ComparisonStatus.Waiting || status == ComparisonStatus.Stopped;
	}

	protected override void RegisterHandlers()
	{
		Network.RegisterHandler(PacketKind.PieceRequest, new MessageHandler(this.OnPieceRequest));
		Network.RegisterHandler(PacketKind.Rewind, new MessageHandler(this.OnRewind));
	}

	public override void OnPlayerLeft(int playerIndex)
	{
	}

	private void OnRewind()
	{
		bool isHost = this.Context.IsHost(this.CurrentMessage().Sender);
		// The message is read before any early return, so the incoming payload is always consumed.
		this.CurrentMessage().ReadInto<RewindMessage>(this.rewindMessage);
		// Spectators may rewind only if they are the host.
		if (this.Context.IsSpectator(this.CurrentMessage().Sender) && !isHost)
		{
			return;
		}
		if (!isHost && !this.Context.config.AllowClientControl())
		{
			return;
		}
		// A successful rewind is echoed to every player, the sender included.
		if (this.Context.Writer.Rewind(this.rewindMessage.FromStart))
		{
			this.Context.SendToAll(this.rewindMessage, DeliveryMethod.Reliable, 0);
			return;
		}
		// If the rewind fails, only the host's request moves the session to Waiting; a client's is
		// dropped.
		if (isHost)
		{
			this.Context.TrySetState(ComparisonStatus.Waiting);
		}
	}

	public override void Evaluate(NetMessage message)
	{
	}

	public override void OnExit()
	{
		this.Context.Registry.Reset();
	}

	private void OnPieceRequest()
	{
		this.CurrentMessage().ReadInto<PieceRequestMessage>(this.pieceRequest);
		this.requestWindow.RequestPiece(this.CurrentMessage().Sender, this.pieceRequest);
	}

	public override void Tick()
	{
	}

	public override void OnEnter()
	{
	}

	private RequestWindow requestWindow;

	private RewindMessage rewindMessage = new RewindMessage();

	private PieceRequestMessage pieceRequest = new PieceRequestMessage();
}
