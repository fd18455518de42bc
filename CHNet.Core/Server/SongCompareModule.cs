/*
 * Server-side scene module that relays player stats and decides which scene the session moves to
 * next. Stats messages are passed on to the other peers, stamped with the sender's slot. A
 * NextSong message from the host, a ready-status change or a player leaving all pick StartScreen,
 * Lobby or Gameplay, depending on player count and whether the setlist still holds requests.
 */
using LiteNetLib;

internal class SongCompareModule : ServiceBase {

    /// <summary>
    /// One instance is reused for every incoming Stats message instead of being allocated per
    /// message.
    /// </summary>
    private StatsSync request = new StatsSync();

    public SongCompareModule(NetServer context) : base(context) {
    }

    protected override void RegisterHandlers() {
        Dispatcher.RegisterHandler(MessageType.Stats, new MessageHandler(OnCompareRequest));
        Dispatcher.RegisterHandler(MessageType.NextSong, new MessageHandler(OnCompareConfirm));
    }

    public override bool CanSwitchTo(SceneId status) {
        // Lobby and StartScreen both empty the setlist and report the command handled; Gameplay is
        // handled without a reset.
        if (status == SceneId.Lobby || status == SceneId.StartScreen) {
            Context.Setlist.Clear();
            Context.Setlist.RemoveSong(true);
            return true;
        }
        return status == SceneId.Gameplay;
    }

    public override void OnPlayerLeft(int playerIndex) {
        // HandleMessage never reads its argument, so null is enough to rerun the readiness
        // decision after a departure.
        HandleMessage(null);
    }

    public override void OnLevelFinished() {
    }

    public override void Update() {
    }

    public override void Enter() {
    }

    private void OnCompareRequest() {
        RequestScope.Read<StatsSync>(request);
        // The server writes the sender's slot into the message before forwarding it, so receivers
        // can tell whose stats they got.
        request.PlayerIndex = (byte)Context.GetPlayerIndex(RequestScope.ActivePeer);
        Context.SendToAllExcept(request, RequestScope.ActivePeer, DeliveryMethod.ReliableOrdered, 0);
    }

    private void OnCompareConfirm() {
        // Only the host can advance, and only once every player is ready; any other NextSong is
        // dropped without a reply.
        if (!Context.IsHost(RequestScope.ActivePeer) || !Context.AllPlayersReady()) {
            return;
        }
        // A setlist with songs in it sends the session back to Lobby and is emptied instead of
        // finishing.
        if (Context.Setlist.HasRequests) {
            Context.Setlist.Clear();
            Context.TryChangeState(SceneId.Lobby);
            return;
        }
        Context.TryChangeState(SceneId.Gameplay);
    }

    /// <summary>
    /// The checks run in order: too few players goes to StartScreen even if songs are queued. For
    /// example, with MinRequiredPlayers 2 and one ready player, the session returns to StartScreen.
    /// </summary>
    public override void HandleMessage(ReadyStatusSync message) {
        // Nothing moves automatically while the host is spectating.
        if (!Context.AllPlayersReady() || Context.IsHostSpectator) {
            return;
        }
        if (Context.PlayerCount < Context.config.MinRequiredPlayers) {
            Context.TryChangeState(SceneId.StartScreen);
            return;
        }
        if (Context.Setlist.HasRequests) {
            Context.TryChangeState(SceneId.Lobby);
            return;
        }
        Context.TryChangeState(SceneId.Gameplay);
    }
}
