/// <summary>
/// Relays song-comparison requests between players and moves the session state on when all players
/// are ready.
/// </summary>
internal class SongCompareModule : ServiceBase {

    private SongCompareRequest request = new SongCompareRequest();

    public SongCompareModule(NetServer context) : base(context) {
    }

    protected override void RegisterHandlers() {
        Dispatcher.RegisterHandler(PacketKind.CompareRequest, new MessageHandler(OnCompareRequest));
        Dispatcher.RegisterHandler(PacketKind.CompareConfirm, new MessageHandler(OnCompareConfirm));
    }

    public override bool CanSwitchTo(ComparisonStatus status) {
        // Ready and Waiting both reset the writer and report the command handled; Finished is
        // handled without a reset.
        if (status == ComparisonStatus.Ready || status == ComparisonStatus.Waiting) {
            Context.Writer.Clear();
            Context.Writer.Rewind(true);
            return true;
        }
        return status == ComparisonStatus.Finished;
    }

    public override void OnPlayerLeft(int playerIndex) {
        HandleMessage(null);
    }

    public override void OnLevelFinished() {
    }

    public override void Update() {
    }

    public override void Enter() {
    }

    private void OnCompareRequest() {
        RequestScope.Read<SongCompareRequest>(request);
        // The sender's player index is stamped onto the request so the other players can tell who
        // asked.
        request.Version = (byte)Context.GetPlayerIndex(RequestScope.ActivePeer);
        Context.SendToAllExcept(request, RequestScope.ActivePeer, DeliveryMethod.ReliableOrdered, 0);
    }

    private void OnCompareConfirm() {
        // Only the host's confirmation counts, and only once every player is ready; any other
        // confirmation is dropped.
        if (!Context.IsHost(RequestScope.ActivePeer) || !Context.AllPlayersReady()) {
            return;
        }
        // Pending writer data sends the session back to Ready and clears that data instead of
        // finishing.
        if (Context.Writer.HasRequests) {
            Context.Writer.Clear();
            Context.TryChangeState(ComparisonStatus.Ready);
            return;
        }
        Context.TryChangeState(ComparisonStatus.Finished);
    }

    public override void HandleMessage(NetMessage message) {
        if (!Context.AllPlayersReady() || Context.IsHostSpectator) {
            return;
        }
        // Below the configured minimum player count the session waits, even when all present
        // players are ready.
        if (Context.PlayerCount < Context.config.Duration) {
            Context.TryChangeState(ComparisonStatus.Waiting);
            return;
        }
        if (Context.Writer.HasRequests) {
            Context.TryChangeState(ComparisonStatus.Ready);
            return;
        }
        Context.TryChangeState(ComparisonStatus.Finished);
    }
}
