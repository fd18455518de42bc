/*
 * End-to-end xUnit tests that start a real NetServer on a local port through TestServer, connect
 * TestClient peers to it, and assert on the messages each peer receives and on the server's state
 * and config. Each test calls Go first, so s and p are set before J connects anyone. Every client
 * J makes is kept in cs, so P, Settle and Dispose all act on the server together with every
 * client. P is given a condition the test then relies on. Settle is used where the test goes on to
 * assert that something did not happen. Server state is checked through the runtime type name of
 * CurrentState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CHNet.Core;
using LiteNetLib;
using LiteNetLib.Utils;
using StrikeCore;
using Xunit;

public class SessionTests : IDisposable
{
    NetServer s;
    ushort p;
    /// <summary>
    /// Every client made by J, in join order, including refused ones and ones a test has already
    /// disposed.
    /// </summary>
    readonly List<TestClient> cs = new();

    /// <summary>
    /// f receives the SongData the server starts with, so a test can set limits, a password or
    /// allowReset before any join.
    /// </summary>
    void Go(Action<SongData> f = null) => s = TestServer.Start(out p, f);
    void P(Func<bool> f) => TestServer.Pump(s, f, cs.ToArray());
    void Settle() => TestServer.Settle(s, cs.ToArray());
    string St => s.CurrentState.GetType().Name;

    /// <summary>
    /// Waits until the client is either disconnected or has a chat starting with Connected, so
    /// callers can read the welcome messages or RejectReason right away. A non-null spec joins as a
    /// spectator under that name.
    /// </summary>
    TestClient J(string spec = null, byte[] prof = null, string pw = "", string key = TestServer.Key)
    {
        var c = new TestClient(p, pw, spec, prof, key);
        cs.Add(c);
        P(() => c.Disconnected != null || c.Chats.Any(t => t.StartsWith("Connected")));
        return c;
    }

    static void Say(TestClient c, string t) => c.Send(new ChatMessage { Text = t });
    static void Scene(TestClient c, SceneId x) => c.Send(new SceneChangeSync { Scene = x });
    /// <summary>
    /// PlayerIndex 9 is never the sender's slot; the lobby test expects receivers to see the
    /// sender's real slot, so the server must overwrite it.
    /// </summary>
    static void Ready(params TestClient[] cs) { foreach (var c in cs) c.Send(new ReadyStatusSync { PlayerIndex = 9, IsReady = true }); }
    /// <summary>
    /// Scene of the latest SceneChangeSync the client received, or null before any.
    /// </summary>
    static SceneId? Sc(TestClient c) => c.Last<SceneChangeSync>()?.Scene;

    public void Dispose() { foreach (var c in cs) c.Dispose(); s?.Dispose(); }

    [Fact]
    public void JoinWelcomesOrRefusesWithReason()
    {
        // Two player slots, one spectator slot and a password, so that after three joins each
        // refusal reason can be reached in turn.
        Go(c => { c.MaxPlayers = 2; c.MaxSpectators = 1; c.serverPassword = "pw"; });
        var a = J(prof: new byte[] { 1, 2, 3 }, pw: "pw");
        var w = a.Last<ConnectMessage>();
        // The first joiner is both player 0 and host.
        Assert.Equal((0, 0, s.config.TickRate, GameMode.Standard), (w.PlayerIndex, w.HostIndex, w.TickRate, w.Mode));
        Assert.Contains("Connected to server: Test", a.Chats);
        var b = J(pw: "pw");
        Assert.Equal((1, 0), (b.Last<ConnectMessage>().PlayerIndex, b.Last<ConnectMessage>().HostIndex));
        // b is sent a's stored profile bytes when it joins.
        Assert.Equal(0, b.Last<PlayerProfileSync>().PlayerIndex);
        Assert.Equal(new byte[] { 1, 2, 3 }, b.Last<PlayerProfileSync>().Payload);
        var v = J("Viewer", pw: "pw");
        // The spectator takes index 2 after the two players and is sent both player profiles.
        Assert.Equal(2, v.Last<ConnectMessage>().PlayerIndex);
        Assert.Equal(new[] { 0, 1 }, v.All<PlayerProfileSync>().Select(x => (int)x.PlayerIndex));
        P(() => a.Chats.Contains("Spectator Viewer joined!") && a.Last<SpectatorCountSync>() != null && a.Last<PlayerProfileSync>() != null);
        Assert.Equal(1, a.Last<SpectatorCountSync>().SpectatorTotal);
        Assert.Equal(1, a.Last<PlayerProfileSync>().PlayerIndex);
        // The join notice carries slot 255, the slot these tests expect on every server-originated
        // chat.
        Assert.Equal(255, a.All<ChatMessage>().Last().PlayerSlot);
        // Each call adds a new client. A wrong key gives VersionMismatch and a wrong password
        // gives WrongPassword. With both right, the full player slots give ServerFull, and a
        // spectator name gives SpectatorsFull.
        byte? R(string pw, string spec = null, string key = TestServer.Key) => J(spec, null, pw, key).RejectReason;
        Assert.Equal((byte)ConnectionResult.VersionMismatch, R("pw", key: "X"));
        Assert.Equal((byte)ConnectionResult.WrongPassword, R("no"));
        Assert.Equal((byte)ConnectionResult.ServerFull, R("pw"));
        Assert.Equal((byte)ConnectionResult.SpectatorsFull, R("pw", "S2"));
        // A bare LiteNetLib peer connects with only the key in its request. It reads the first
        // byte of the disconnect data as the reason, or 0 when there is none.
        var l = new EventBasedNetListener();
        int r = -1;
        l.PeerDisconnectedEvent += (_, i) => r = i.AdditionalData.AvailableBytes > 0 ? i.AdditionalData.GetByte() : 0;
        var m = new NetManager(l);
        m.Start();
        var q = new NetDataWriter();
        q.Put(TestServer.Key);
        m.Connect("127.0.0.1", p, q);
        // r starts at -1, so the pump waits for the disconnect event itself.
        P(() => { m.PollEvents(); return r >= 0; });
        m.Stop();
        Assert.Equal((int)ConnectionResult.Rejected, r);
    }

    [Fact]
    public void ChatRelayedAndHostCommandsApplied()
    {
        Go();
        var h = J(); var b = J(); var v = J("V");
        // Spectator chat is relayed to nobody, as the assertion on "spec" below shows.
        Say(v, "spec");
        Say(b, "hi");
        P(() => cs.All(c => c.Chats.Contains("hi")));
        // Relayed chat is stamped with the sender's slot, 1 for b.
        Assert.Equal(1, h.All<ChatMessage>().Last(c => c.Text == "hi").PlayerSlot);
        // A command from a non-host is relayed as plain chat and changes nothing.
        Say(b, "\\setpass y");
        P(() => h.Chats.Contains("\\setpass y"));
        // Each host command is answered to the host alone with a key. setmaxspeed 2 is refused
        // with netwrongparameters, so the max speed stays 300.
        foreach (var (c, a) in new[] { ("\\setpass X", "netpasschanged"), ("\\setsongcount 3", "netsongcountchanged"), ("\\setmaxspeed 300", "netmaxspeedchanged"), ("\\setlowspeed 40", "netlowspeedchanged"), ("\\setmaxspeed 2", "netwrongparameters") })
        {
            Say(h, c);
            P(() => h.Chats.Contains(a));
        }
        // A kick argument that matches no player is refused, which makes the second
        // netwrongparameters.
        Say(h, "\\kick player 9");
        P(() => h.Chats.Count(t => t == "netwrongparameters") == 2);
        Assert.Equal(("X", (byte)3, (ushort)300, (ushort)40), (s.config.serverPassword, s.config.SongsPerClient, s.config.MaxSongSpeed, s.config.LowSongSpeed));
        Assert.All(h.All<ChatMessage>().Where(m => m.Text.StartsWith("net")), m => Assert.Equal(255, m.PlayerSlot));
        Assert.DoesNotContain(b.Chats.Concat(v.Chats), t => t.StartsWith("net"));
        Assert.DoesNotContain("spec", cs.SelectMany(c => c.Chats));
        // The argument 2 removes b, and the host is told slot 1 left.
        Say(h, "\\kick player 2");
        P(() => b.Disconnected != null && h.Last<PeerDisconnectMessage>() != null);
        Assert.Equal(1, h.Last<PeerDisconnectMessage>().PlayerSlot);
        // Removes every spectator. The host sees the count fall to 0 and stays connected.
        Say(h, "\\kick spectators");
        P(() => v.Disconnected != null && h.Last<SpectatorCountSync>()?.SpectatorTotal == 0);
        Assert.Null(h.Disconnected);
    }

    [Fact]
    public void HostStateChangeFollowsStateRules()
    {
        // With two players required, a lone host's Lobby request is refused with noplayersnostart.
        Go(c => c.MinRequiredPlayers = 2);
        var h = J();
        Scene(h, SceneId.Lobby);
        P(() => h.Chats.Contains("noplayersnostart"));
        var b = J();
        // A non-host's scene request does nothing, and Countdown straight from the starting state
        // is ignored, so b gets no scene change.
        Scene(b, SceneId.Lobby);
        Scene(h, SceneId.Countdown);
        Settle();
        Assert.Equal("StartingState", St);
        Assert.Null(b.Last<SceneChangeSync>());
        Scene(h, SceneId.Lobby);
        P(() => Sc(b) == SceneId.Lobby);
        Assert.Equal("LobbyState", St);
        // Once the lobby is open, new joins are refused with Rejected.
        Assert.Equal((byte)ConnectionResult.Rejected, J().RejectReason);
        // SongCompare from the lobby is ignored, so b has still seen only one scene change.
        Scene(h, SceneId.SongCompare);
        Settle();
        Assert.Equal("LobbyState", St);
        Assert.Single(b.All<SceneChangeSync>());
    }

    [Fact]
    public void LobbyRelaysStampedAndReadyDrivesRound()
    {
        Go();
        var h = J(); var b = J(); var c = J();
        Scene(h, SceneId.Lobby);
        P(() => Sc(c) == SceneId.Lobby);
        // Between them, the two EndSetlistMessage sends give b a second Lobby change, the second 1
        // in the sequence checked at the end.
        b.Send(new EndSetlistMessage());
        h.Send(new EndSetlistMessage());
        P(() => b.All<SceneChangeSync>().Count() == 2);
        // Slot fields of 9 in these messages reach h and c as b's slot 1, and none is echoed back
        // to b.
        b.Send(new GameplayUpdateMessage { PlayerSlot = 9, Combo = 5 }, DeliveryMethod.Unreliable);
        b.Send(new FirstMissMessage { PlayerSlot = 9 });
        b.Send(new PlayerProfileSync { PlayerIndex = 9, Payload = new byte[7] });
        Ready(b);
        var o = new[] { h, c };
        P(() => o.All(x => x.Last<ReadyStatusSync>() != null && x.Last<FirstMissMessage>() != null && x.Last<PlayerProfileSync>().Payload.Length == 7 && x.Last<GameplayUpdateMessage>() != null));
        foreach (var x in o)
        {
            var (g, r) = (x.Last<GameplayUpdateMessage>(), x.Last<ReadyStatusSync>());
            Assert.Equal("1 5 1 1 1 True", $"{g.PlayerSlot} {g.Combo} {x.Last<FirstMissMessage>().PlayerSlot} {x.Last<PlayerProfileSync>().PlayerIndex} {r.PlayerIndex} {r.IsReady}");
        }
        Assert.Null(b.Last<GameplayUpdateMessage>());
        Assert.Null(b.Last<ReadyStatusSync>());
        // A second ready from b turns its ready status off, as h sees.
        Ready(b);
        P(() => !h.Last<ReadyStatusSync>().IsReady);
        // b and h ready while c is not, so the lobby holds.
        Ready(b, h);
        Settle();
        Assert.Equal("LobbyState", St);
        // All three ready moves everyone to Countdown, and all ready again starts Gameplay.
        Ready(c);
        P(() => Sc(b) == SceneId.Countdown);
        Ready(h, b, c);
        P(() => Sc(b) == SceneId.Gameplay);
        // SongCompare followed by readies returns to Gameplay, and SongCompare followed by Lobby
        // returns to the lobby.
        Scene(h, SceneId.SongCompare);
        P(() => Sc(b) == SceneId.SongCompare);
        Ready(h, b, c);
        P(() => Sc(b) == SceneId.Gameplay);
        Scene(h, SceneId.SongCompare);
        Scene(h, SceneId.Lobby);
        P(() => Sc(b) == SceneId.Lobby);
        // Scene numbers b received, in order: lobby twice, countdown, gameplay, song compare,
        // gameplay, song compare, lobby.
        Assert.Equal(new[] { 1, 1, 2, 3, 4, 3, 4, 1 }, b.All<SceneChangeSync>().Select(x => (int)x.Scene));
    }

    [Fact]
    public void SpectatorHostProceedsCountdown()
    {
        Go();
        // The spectator joins first and acts as host: its Lobby request moves a.
        var v = J("V"); var a = J();
        Scene(v, SceneId.Lobby);
        P(() => Sc(a) == SceneId.Lobby);
        Ready(v, a);
        P(() => Sc(a) == SceneId.Countdown);
        // An early NextSongMessage, a second round of readies and a non-host NextSongMessage still
        // leave the server in CountdownState. Only the host's later NextSongMessage starts
        // gameplay.
        v.Send(new NextSongMessage());
        Ready(v, a);
        a.Send(new NextSongMessage());
        Settle();
        Assert.Equal("CountdownState", St);
        v.Send(new NextSongMessage());
        P(() => Sc(a) == SceneId.Gameplay);
        Assert.Equal("PlayingState", St);
    }

    [Fact]
    public void SettingsProfileUpdatePatchesStoredProfile()
    {
        Go();
        // The host's 8-byte profile is stored at join.
        var h = J(prof: new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
        var b = J();
        // The 6-byte payload is relayed to b as sent, but it overwrites only the first 6 bytes of
        // the stored profile. A later joiner therefore gets 9,9,9,9,9,9,7,8.
        h.Send(new PlayerProfileSync { Payload = new byte[] { 9, 9, 9, 9, 9, 9 } });
        P(() => b.Last<PlayerProfileSync>().Payload.Length == 6);
        Assert.Equal(0, b.Last<PlayerProfileSync>().PlayerIndex);
        var c = J();
        Assert.Equal(new byte[] { 9, 9, 9, 9, 9, 9, 7, 8 }, c.All<PlayerProfileSync>().First(x => x.PlayerIndex == 0).Payload);
    }

    [Fact]
    public void LatencyRelayAndGameModeReachOthers()
    {
        Go();
        var h = J(); var b = J(); var v = J("V");
        // Every client, spectator included, receives a LatencyMessage, with 4 samples for the
        // host.
        P(() => cs.All(x => x.Last<LatencyMessage>() != null));
        Assert.Equal(4, h.Last<LatencyMessage>().Samples.Length);
        // b's IniSyncMessage reaches h and v but not b. The host's game mode reaches all clients
        // and appears in a later joiner's welcome.
        b.Send(new IniSyncMessage { Frames = 7 });
        h.Send(new GameModeMessage { Mode = GameMode.Battle });
        P(() => h.Last<IniSyncMessage>()?.Frames == 7 && v.Last<IniSyncMessage>() != null && cs.All(x => x.Last<GameModeMessage>()?.Mode == GameMode.Battle));
        Settle();
        Assert.Null(b.Last<IniSyncMessage>());
        Assert.Equal(GameMode.Battle, J().Last<ConnectMessage>().Mode);
    }

    [Fact]
    public void LeavingBroadcastsMigratesAndResets()
    {
        // With allowReset, the last player leaving returns the server to StartingState and resets
        // the config values asserted at the end.
        Go(c => c.allowReset = true);
        var h = J(); var b = J(); var c = J(); var v = J("V");
        // A spectator leaving drops the count to 0. A player leaving is broadcast with its slot.
        v.Dispose();
        P(() => b.Last<SpectatorCountSync>()?.SpectatorTotal == 0);
        c.Dispose();
        P(() => b.Last<PeerDisconnectMessage>()?.PlayerSlot == 2 && h.Last<PeerDisconnectMessage>() != null);
        // When h leaves, b is named host with id 1, and slot 0's departure is broadcast.
        h.Dispose();
        P(() => b.Last<HostMigrationMessage>() != null && b.Last<PeerDisconnectMessage>().PlayerSlot == 0);
        Assert.Equal(1, b.Last<HostMigrationMessage>().HostId);
        Scene(b, SceneId.Lobby);
        P(() => St == "LobbyState");
        (s.config.serverPassword, s.config.MaxSongSpeed, s.config.LowSongSpeed, s.config.SongsPerClient) = ("x", 300, 40, 3);
        b.Dispose();
        P(() => s.PlayerCount == 0);
        Assert.Equal("StartingState", St);
        Assert.Equal(("", (ushort)250, (ushort)50, (byte)1), (s.config.serverPassword, s.config.MaxSongSpeed, s.config.LowSongSpeed, s.config.SongsPerClient));
        // After the reset, a fresh joiner is again player 0 and host.
        var n = J().Last<ConnectMessage>();
        Assert.Equal((0, 0), (n.PlayerIndex, n.HostIndex));
    }

    /// <summary>
    /// DispatchProxy implementation of INatDevice. Whatever method is called, it stores the first
    /// argument as a Mapping and returns it as a completed task.
    /// </summary>
    public class Device : System.Reflection.DispatchProxy
    {
        public static Mono.Nat.Mapping Mapped;
        protected override object Invoke(System.Reflection.MethodInfo m, object[] a)
        {
            Mapped = (Mono.Nat.Mapping)a[0];
            return System.Threading.Tasks.Task.FromResult(Mapped);
        }
    }

    [Fact] // A router found gets a UDP mapping of the server's port
    public void FoundRouterGetsPortMapping()
    {
        Go();
        var d = System.Reflection.DispatchProxy.Create<Mono.Nat.INatDevice, Device>();
        // OnDeviceFound is non-public, so it is invoked by reflection with a null sender and event
        // args carrying the proxy.
        typeof(NetServer).GetMethod("OnDeviceFound", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(s, new object[] { null, new Mono.Nat.DeviceEventArgs(d) });
        Assert.Equal((Mono.Nat.Protocol.Udp, (int)p, (int)p), (Device.Mapped.Protocol, Device.Mapped.PrivatePort, Device.Mapped.PublicPort));
    }
}
