/*
 * Tests song-list comparison, list-hash caching on disk and in Redis, setlist building, and LAN
 * discovery against real servers from TestServer. A static log provider captures error-level lines
 * for the tests to search. Compare connects a host and one player, exchanges checksums and hash
 * lists in batches, and waits for the validation chat. Play builds on Compare by walking both
 * clients through Lobby and Countdown into Gameplay, so the setlist tests start with two known
 * five-song lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CHNet.Client;
using Server;
using StrikeCore.Logging;
using Xunit;

public class SongTests
{
    /// <summary>
    /// Captures formatted log lines; Logged reads them under the same lock.
    /// </summary>
    class Cap : ILogProvider { public static readonly List<string> L = new(); public void WriteLine(ReadOnlySpan<char> s) { lock (L) L.Add(s.ToString()); } }
    static bool Logged(string t) { lock (Cap.L) return Cap.L.Any(l => l.Contains(t)); }
    static SongTests() => Log.AddLogProvider(new LevelFilter(LogLevel.Error), new DefaultLogFormatter(), new Cap());

    static NetServer Start(out ushort port, Action<SongData> cfg = null, IKeyValueStore cache = null) => TestServer.Start(out port, cfg, cache);
    /// <summary>
    /// 16 bytes from a new GUID, so every hash in a test is distinct.
    /// </summary>
    static SongHash H() { var h = new SongHash(); h.SetData(Guid.NewGuid().ToByteArray()); return h; }
    static TestClient Join(NetServer s, ushort port, string spec = null)
    {
        var c = new TestClient(port, spectatorName: spec);
        TestServer.Pump(s, () => c.Last<ConnectMessage>() != null, c);
        return c;
    }
    /// <summary>
    /// Sends a list hash k with a song count n. The cache test shows the server echoes a
    /// ChecksumMessage only when it needs the full list.
    /// </summary>
    static void Sum(TestClient c, SongHash k, int n) => c.Send(new ChecksumMessage { Hash = k, SongCount = n });
    static void Send(TestClient c, params SongHash[] h) => c.Send(new ClientHashSync { HashCount = (byte)h.Length, Hashes = h });
    static SongRequestSync Req(int i, ushort sp) => new SongRequestSync { SongIndex = i, Speed = sp };
    /// <summary>
    /// One character per bit across all AvailableSongsMessage received, in order. For example,
    /// 01101 marks songs 2, 3 and 5 of five as shared.
    /// </summary>
    static string Bits(TestClient c) => string.Concat(c.All<AvailableSongsMessage>().SelectMany(m => Enumerable.Range(0, m.BitCount).Select(_ => m.ReadBit() ? '1' : '0').ToArray()));
    static int N<T>(TestClient c) where T : IMessage, new() => c.All<T>().Count();

    /// <summary>
    /// Seven hashes sorted by string form two lists sharing a1, a3 and a6. b is the batch size.
    /// With the default 50, each client sends its whole list at k = 0 and nothing at k = 3. With b
    /// = 3, each sends songs 0 to 2 and then 3 to 4, so the batches interleave.
    /// </summary>
    static (NetServer, TestClient, TestClient, SongHash[][]) Compare(Action<SongData> cfg = null, int b = 50)
    {
        var s = Start(out var port, cfg);
        var h = Join(s, port); var p = Join(s, port);
        var a = Enumerable.Range(0, 7).Select(_ => H()).OrderBy(x => x.ToString()).ToArray();
        var l = new[] { new[] { a[0], a[1], a[3], a[4], a[6] }, new[] { a[1], a[2], a[3], a[5], a[6] } };
        // Random list hashes match no cache, so each client waits for its checksum to come back
        // before sending hashes.
        Sum(h, H(), 5); Sum(p, H(), 5);
        TestServer.Pump(s, () => N<ChecksumMessage>(h) + N<ChecksumMessage>(p) == 2, h, p);
        foreach (var (c, k) in new[] { (h, 0), (p, 0), (h, 3), (p, 3) })
        {
            if (k % b == 0) Send(c, l[c == h ? 0 : 1].Skip(k).Take(b).ToArray());
            // Settling after each send fixes the order host, player, host, player.
            TestServer.Settle(s, h, p);
        }
        TestServer.Pump(s, () => p.Chats.Contains("servervalidationcomplete"), h, p);
        return (s, h, p, l);
    }

    static (NetServer, TestClient, TestClient, SongHash[][]) Play(Action<SongData> cfg)
    {
        var (s, h, p, l) = Compare(cfg);
        // Both clients send a ready at Lobby and again at Countdown to reach Gameplay.
        h.Send(new SceneChangeSync { Scene = SceneId.Lobby });
        foreach (var st in new[] { SceneId.Lobby, SceneId.Countdown, SceneId.Gameplay })
        {
            TestServer.Pump(s, () => p.Last<SceneChangeSync>()?.Scene == st, h, p);
            if (st != SceneId.Gameplay) { h.Send(new ReadyStatusSync()); p.Send(new ReadyStatusSync()); }
        }
        return (s, h, p, l);
    }

    // Two players sharing 3 of 5 songs get their bitmasks and the chats.
    [Fact]
    public void ComparisonMarksSharedSongs()
    {
        var (s, h, p, l) = Compare();
        Assert.Equal("01101", Bits(h));
        Assert.Equal("10101", Bits(p));
        // After the welcome, p sees two comparing notices, then completion, then %3% for three
        // shared songs.
        Assert.Equal(new[] { "servercomparingsongs", "servercomparingsongs", "servervalidationcomplete", "%3%" }, p.Chats.Skip(1));
    }

    // Hashes sent in batches that interleave between players still mark only shared songs.
    [Fact]
    public void ComparisonOfBatchedListsMarksOnlySharedSongs()
    {
        var (s, h, p, l) = Compare(b: 3);
        Assert.Equal("01101", Bits(h));
        Assert.Equal("10101", Bits(p));
        Assert.Contains("%3%", p.Chats);
    }

    // A list is stored under its list hash on disk or in Redis and reused; a missing Redis fails softly.
    [Fact]
    public void HashCacheOnDiskAndInRedis()
    {
        // Runs a full store-then-reuse cycle against a cache, reading the raw stored value through
        // read.
        void Check(IKeyValueStore cache, Func<string, byte[]> read)
        {
            var s = Start(out var port, null, cache);
            var c = Join(s, port);
            var k = H(); var l = new[] { H(), H() };
            Sum(c, k, 2);
            TestServer.Pump(s, () => c.Last<ChecksumMessage>() != null, c);
            Send(c, l);
            TestServer.Pump(s, () => c.Chats.Contains("%2%"), c);
            // 36 bytes: the int count 2 read by BitConverter, then two 16-byte hashes, so the
            // second starts at byte 20.
            var d = read(k.ToString());
            Assert.Equal(36, d.Length);
            Assert.Equal(2, BitConverter.ToInt32(d));
            Assert.Equal(l[1].ToArray(), d[20..]);
            // A second client with the same list hash gets all bits and %2% without being asked
            // for its list.
            var q = Join(s, port);
            Sum(q, k, 2);
            TestServer.Pump(s, () => q.Chats.Contains("%2%"), c, q);
            Assert.Null(q.Last<ChecksumMessage>());
            Assert.Equal("11", Bits(q));
        }
        string dir = Path.Combine(Path.GetTempPath(), "songs-" + Guid.NewGuid());
        try { Check(new HashDiskCache(dir), key => File.ReadAllBytes(Path.Combine(dir, key))); }
        finally { Directory.Delete(dir, true); }

        // Init runs only while the config is unset. IsConnected must then be true, which needs
        // Redis at the configured host.
        if (ServerConfig.RedisServerHost == null) ServerConfig.Init();
        var r = new RedisHashCacheProvider("");
        Assert.True(r.IsConnected);
        Check(r, key => r.TryGetBytes(key, out var v) ? v : null);

        string old = ServerConfig.RedisServerHost.CurrentValue;
        // Port 1 with a short timeout leaves the provider unconnected. Writes and reads then fail
        // without throwing, and the connect failure is logged.
        ServerConfig.RedisServerHost.CurrentValue = "127.0.0.1:1,connectTimeout=500";
        try
        {
            var x = new RedisHashCacheProvider("");
            Assert.False(x.IsConnected);
            x.SetBytes("k", new byte[1]);
            Assert.False(x.HasKey("k"));
            Assert.False(x.TryGetBytes("k", out var v));
            Assert.True(Logged("Failed to connect to redis db"));
        }
        finally { ServerConfig.RedisServerHost.CurrentValue = old; }
    }

    // Requests add shared songs with slot, hash and clamped speed, within the limit; host removals.
    [Fact]
    public void SetlistAddsAndRemovesSongs()
    {
        // Two songs per client, with speeds clamped to the range 100 to 200.
        var (s, h, p, l) = Play(c => { c.SongsPerClient = 2; c.LowSongSpeed = 100; c.MaxSongSpeed = 200; });
        p.Send(Req(0, 50));
        TestServer.Pump(s, () => N<AddSongMessage>(h) == 1, h, p);
        // h's index 0 is a0, which is not shared, so it is skipped. Index 1 at 999 clamps to 200.
        // Index 2 is added at 150. Index 4 would be h's third song, so it is refused. p's earlier
        // 50 became 100.
        h.Send(Req(0, 150)); h.Send(Req(1, 999)); h.Send(Req(2, 150)); h.Send(Req(4, 150));
        TestServer.Pump(s, () => N<AddSongMessage>(p) == 3, h, p);
        TestServer.Settle(s, h, p);
        var e = new[] { (1, l[1][0], 100), (0, l[0][1], 200), (0, l[0][2], 150) };
        foreach (var c in new[] { h, p })
            Assert.Equal(e, c.All<AddSongMessage>().Select(m => ((int)m.PlayerSlot, m.Hash, (int)m.Speed)));

        // The player's removal is ignored, and the host's removes one song, which frees room for
        // index 4.
        p.Send(new RemoveSongSync());
        h.Send(new RemoveSongSync());
        TestServer.Pump(s, () => N<RemoveSongSync>(p) == 1, h, p);
        h.Send(Req(4, 150));
        TestServer.Pump(s, () => N<AddSongMessage>(p) == 4, h, p);
        Assert.Equal(l[0][4], p.Last<AddSongMessage>().Hash);
        h.Send(new RemoveSongSync { RemoveAll = true });
        TestServer.Pump(s, () => N<RemoveSongSync>(p) == 2, h, p);
        Assert.True(p.Last<RemoveSongSync>().RemoveAll);
        // Removing from the emptied setlist sends the player to StartScreen, and h has received
        // only the two earlier removals.
        h.Send(new RemoveSongSync());
        TestServer.Pump(s, () => p.Last<SceneChangeSync>().Scene == SceneId.StartScreen, h, p);
        Assert.Equal(2, N<RemoveSongSync>(h));
    }

    // Host-only song choice and client removal.
    [Fact]
    public void SetlistHostOnlyAndClientRemoval()
    {
        // Only the host's request is added. The player may remove a song, but a second removal on
        // the empty list is not relayed and does not leave Gameplay.
        var (s, h, p, l) = Play(c => { c.OnlyHostChoosesSongs = true; c.ClientRemoveSongs = true; });
        p.Send(Req(0, 100)); h.Send(Req(1, 100));
        TestServer.Pump(s, () => N<AddSongMessage>(p) == 1, h, p);
        TestServer.Settle(s, h, p);
        Assert.Equal(0, h.All<AddSongMessage>().Single().PlayerSlot);
        p.Send(new RemoveSongSync());
        TestServer.Pump(s, () => N<RemoveSongSync>(h) == 1, h, p);
        p.Send(new RemoveSongSync());
        TestServer.Settle(s, h, p);
        Assert.Equal(1, N<RemoveSongSync>(h));
        Assert.Equal(SceneId.Gameplay, h.Last<SceneChangeSync>().Scene);
    }

    // LAN discovery lists each server once with its info; a bad address line is logged.
    [Fact]
    public void DiscoveryListsServersOnce()
    {
        // A has a password, 3 player slots and 2 spectator slots. B keeps its defaults and gets
        // one player and one spectator.
        var a = Start(out var pa, c => { c.serverName = "A"; c.serverPassword = "pw"; c.MaxPlayers = 3; c.MaxSpectators = 2; });
        var b = Start(out var pb, c => c.serverName = "B");
        var j = Join(b, pb); var sp = Join(b, pb, "spec");
        var d = new ServerDiscovery();
        d.Initialize(TestServer.Key);
        // The middle entry has no port and is logged as improper. The others point at both
        // servers.
        d.AddBroadcastAddresses(new[] { "127.0.0.1:" + pa, "127.0.0.1", "127.0.0.1:" + pb });
        d.Start();
        ServerInfo[] F(int port) => d.Servers.ToArray().Where(x => x.Endpoint.Port == port).ToArray();
        try
        {
            d.SendBroadcasts();
            TestServer.Pump(a, () => F(pa).Any() && F(pb).Any(), b, j, sp);
            // A second broadcast round must not add duplicates, hence Single.
            d.SendBroadcasts();
            TestServer.Settle(a, b, j, sp);
            var x = F(pa).Single(); var y = F(pb).Single();
            Assert.Equal(("A", true, 0, 3, 0, 2), (x.ServerName, x.IsFull, x.PlayerCount, x.MaxPlayers, x.SpectatorCount, x.MaxSpectators));
            Assert.Equal(("B", false, 1, 4, 1, 4), (y.ServerName, y.IsFull, y.PlayerCount, y.MaxPlayers, y.SpectatorCount, y.MaxSpectators));
            Assert.True(Logged("Line: 127.0.0.1 is in improper format!"));
        }
        finally { d.Stop(); }
    }
}
