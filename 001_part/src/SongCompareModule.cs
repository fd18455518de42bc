/// <summary>
/// Relays song-comparison requests between players and moves the session state on when all players
/// are ready.
/// </summary>
internal class SongCompareModule : ServiceBase {

    private SongCompareRequest request = new SongCompareRequest();

    public SongCompareModule(NetServer context) : base(context) {
    }

    protected override void RegisterHandlers() {
        Network.RegisterHandler(PacketKind.CompareRequest, new MessageHandler(OnCompareRequest));
        Network.RegisterHandler(PacketKind.CompareConfirm, new MessageHandler(OnCompareConfirm));
    }

    public override bool HandleCommand(ComparisonStatus status) {
        // Ready and Waiting both reset the writer and report the command handled; Finished is
        // handled without a reset.
        if (status == ComparisonStatus.Ready || status == ComparisonStatus.Waiting) {
            Context.Writer.Clear();
            Context.Writer.SetActive(true);
            return true;
        }
        return status == ComparisonStatus.Finished;
    }

    public override void Tick(int elapsed) {
        HandleMessage(null);
    }

    public override void Stop() {
    }

    public override void Start() {
    }

    private void OnCompareRequest() {
        GetPacketRegistry().Read<SongCompareRequest>(request);
        // The sender's player index is stamped onto the request so the other players can tell who
        // asked.
        request.PeerId = (byte)Context.GetPlayerIndex(GetPacketRegistry().Sender);
        Context.SendToOthers(request, GetPacketRegistry().Sender, DeliveryMethod.ReliableOrdered, 0);
    }

    private void OnCompareConfirm() {
        // Only the host's confirmation counts, and only once every player is ready; any other
        // confirmation is dropped.
        if (!Context.IsHost(GetPacketRegistry().Sender) || !Context.AllPlayersReady()) {
            return;
        }
        // Pending writer data sends the session back to Ready and clears that data instead of
        // finishing.
        if (Context.Writer.HasData) {
            Context.Writer.Clear();
            Context.TrySetState(ComparisonStatus.Ready);
            return;
        }
        Context.TrySetState(ComparisonStatus.Finished);
    }

    public override void HandleMessage(NetMessage message) {
        if (!Context.AllPlayersReady() || Context.IsHostSpectator) {
            return;
        }
        // Below the configured minimum player count the session waits, even when all present
        // players are ready.
        if (Context.PlayerCount < Context.config.GetMinPlayers()) {
            Context.TrySetState(ComparisonStatus.Waiting);
            return;
        }
        if (Context.Writer.HasData) {
            Context.TrySetState(ComparisonStatus.Ready);
            return;
        }
        Context.TrySetState(ComparisonStatus.Finished);
    }
}
