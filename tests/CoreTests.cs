/*
 * Unit tests for the shared core, with no network traffic. Messages are framed as a kind byte
 * followed by the body. Each message type must read back to an equal object that rewrites to
 * identical bytes and leaves no byte unread. Other tests check that bad stats section counts are
 * refused, both profile payload layouts, which kinds reach the manager and which reach the current
 * state, how scene changes are allowed or refused, default settings and ini parsing, and log
 * filtering and line formats. The logging providers are static and share one filter, so they are
 * registered once for the whole class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LiteNetLib;
using StrikeCore;
using StrikeCore.Logging;
using Xunit;

public class CoreTests
{
	/// <summary>
	/// Keeps only lines with the "ctm~" marker, so log output from other tests in the same process
	/// is ignored.
	/// </summary>
	class P : ILogProvider
	{
		public List<string> L = new();
		public void WriteLine(ReadOnlySpan<char> l) { var s = l.ToString(); if (s.Contains("ctm~")) L.Add(s); }
	}
	/// <summary>
	/// Both providers share this filter, so lowering its level in Logging affects both at once and
	/// stays lowered for the rest of the process.
	/// </summary>
	static readonly LevelFilter F = new(LogLevel.Warning);
	static readonly P A = new(), B = new();
	static CoreTests()
	{
		// The same lines go to a colored and a plain formatter so Logging can compare their
		// output.
		Log.AddLogProvider(F, new Server.AnsiColoredFormatter(), A);
		Log.AddLogProvider(F, new DefaultLogFormatter(), B);
	}
	/// <summary>
	/// Writes the kind byte before the body, matching what TestClient records; Rd skips that byte
	/// again.
	/// </summary>
	static byte[] W(IMessage m) { var w = new NetworkWriter(); w.Put((byte)m.Kind); m.Write(w); return w.CopyData(); }
	static T Rd<T>(byte[] b) where T : IMessage, new()
	{
		var (r, m) = (new NetReader(), new T());
		r.SetSource(b);
		r.GetByte();
		m.Read(r);
		// Read must consume every byte, so a field written but not read, or the reverse, fails
		// here.
		Assert.Equal(0, r.AvailableBytes);
		return m;
	}
	static void RT<T>(T m) where T : IMessage, new()
	{
		// The message is serialized twice, and both the read-back object and its re-serialization
		// must match.
		var (b, m2) = (W(m), Rd<T>(W(m)));
		Assert.Equivalent(m, m2, true);
		Assert.Equal(b, W(m2));
	}
	/// <summary>
	/// Sixteen consecutive byte values starting at s, e.g. H(1) is 1 through 16.
	/// </summary>
	static SongHash H(int s) { var h = new SongHash(); h.SetData(Enumerable.Range(s, 16).Select(i => (byte)i).ToArray()); return h; }
	static StatsSync Stats(int n)
	{
		var s = new PlayerStats { sectionNotesInfo = Enumerable.Range(1, n).Select(i => new SectionNotesInfo { numberOfHitNotes = i, numberOfTotalNotes = 9 }).ToArray() };
		int k = 9;
		// Every int field of PlayerStats gets a distinct value from 9 upward in reflection order,
		// so two fields written in swapped order would show up as a mismatch.
		foreach (var f in typeof(PlayerStats).GetFields().Where(f => f.FieldType == typeof(int))) f.SetValue(s, k++);
		return new StatsSync { PlayerIndex = 4, StatsSnapshot = s };
	}
	[Fact] // Messages carry their fields
	public void MessagesRoundTrip()
	{
		RT(new AddSongMessage { Hash = H(1), Speed = 300, PlayerSlot = 2 });
		// Slot 255 tests the top of the byte range, and the text holds a non-ASCII character.
		RT(new ChatMessage { PlayerSlot = 255, Text = "hé" });
		// 70000 does not fit in 16 bits, so the song count must be carried in a wider field.
		RT(new ChecksumMessage { Hash = H(9), SongCount = 70000 });
		RT(new ConnectMessage { TickRate = 30, PlayerIndex = 2, HostIndex = 1, Mode = GameMode.Battle });
		RT(new DisconnectRequestMessage()); RT(new NextSongMessage()); RT(new EndSetlistMessage());
		RT(new FirstMissMessage { PlayerSlot = 3 });
		RT(new GameModeMessage { Mode = GameMode.Battle });
		RT(new GameplayUpdateMessage { PlayerSlot = 1, Combo = 77, Time = 12.5f, HitCount = 500, Accuracy = 1 });
		RT(new HostMigrationMessage { HostId = 3 });
		RT(new IniSyncMessage { Enabled = true, PlayerSlot = 2, Revision = 513, Timestamp = 1.25e9, Frames = -4, Steps = 9, Muted = true });
		RT(new MenuMovementMessage { FromIndex = 4, ToIndex = 7 });
		RT(new PeerDisconnectMessage { PlayerSlot = 5 });
		RT(new LatencyMessage { Samples = new short[] { 10, -1, 300 } });
		RT(new ClientHashSync { HashCount = 2, Hashes = new[] { H(1), H(40) } });
		// A count with no hash array still writes and reads to the last byte; only Rd's checks
		// apply here, not a full round trip.
		Rd<ClientHashSync>(W(new ClientHashSync { HashCount = 1 }));
		RT(new PlayerProfileSync { PlayerIndex = 2, Payload = new byte[] { 1, 2, 3 } });
		RT(new ReadyStatusSync { PlayerIndex = 3, IsReady = true });
		RT(new RemoveSongSync { RemoveAll = true });
		RT(new SceneChangeSync { Scene = SceneId.SongCompare });
		RT(new SongRequestSync { SongIndex = -7, Speed = 65000 });
		RT(new SpectatorCountSync { SpectatorTotal = 6 });
		RT(new SoloSync { SoloType = 1, SoloSource = 2 });
		// SoloSync is checked without and with the bonus, so the optional bonus fields must be
		// written only when HasSoloBonus is set.
		RT(new SoloSync { SoloType = 1, SoloSource = 2, HasSoloBonus = true, SoloBonus = 900, SoloNotes = 40, SoloMultiplier = 1.5f });
		var a = new AvailableSongsMessage();
		// Forty bits with every third one set (indices 0, 3 … 39, fourteen bits) span several
		// bytes, and BitCount and ReadBit must return all of them in order.
		for (int i = 0; i < 40; i++) a.WriteBit((sbyte)(i % 3 == 0 ? 1 : 0));
		var a2 = Rd<AvailableSongsMessage>(W(a));
		Assert.Equal(40, a2.BitCount);
		for (int i = 0; i < 40; i++) Assert.Equal(i % 3 == 0, a2.ReadBit());
	}
	[Fact] // Stats section-count check
	public void StatsSectionCount()
	{
		RT(Stats(2));
		foreach (int n in new[] { 1000, -1 })
		{
			var b = W(Stats(2));
			// Four bytes at offset 82 of a two-section StatsSync are overwritten first with 1000
			// and then with -1. Reading must throw InvalidDataException for both the large and the
			// negative value.
			BitConverter.TryWriteBytes(b.AsSpan(82), n);
			Assert.Throws<InvalidDataException>(() => Rd<StatsSync>(b));
		}
	}
	[Fact] // Profile payloads, both layouts
	public void ProfilePayloads()
	{
		var p = new BasePlayerProfile { noteModifier = (Modifier)7, instrument = Instrument.Drums, difficulty = Difficulty.Hard };
		// Both fields are set to 1 so the two layouts can be told apart by leftyFlip alone.
		p.displayName.CurrentValue = p.leftyFlip.CurrentValue = 1;
		var s = new PlayerProfileSync();
		s.SaveRemoteState(p);
		s = Rd<PlayerProfileSync>(W(s));
		foreach (var lo in new[] { false, true })
		{
			var t = new BasePlayerProfile();
			// With false every field comes back, including leftyFlip 1; with true the other fields
			// match but leftyFlip reads 0.
			s.ApplyProfile(t, lo);
			Assert.Equal(((Modifier)7, Instrument.Drums, Difficulty.Hard, 1, lo ? 0 : 1), (t.noteModifier, t.instrument, t.difficulty, t.displayName.CurrentValue, t.leftyFlip.CurrentValue));
		}
		// The settings path carries modifier, instrument and difficulty through a round trip into
		// a new profile.
		s.SaveSettings(new BasePlayerProfile { noteModifier = (Modifier)5, instrument = Instrument.Bass, difficulty = Difficulty.Expert });
		Rd<PlayerProfileSync>(W(s)).LoadSettings(p = new());
		Assert.Equal(((Modifier)5, Instrument.Bass, Difficulty.Expert), (p.noteModifier, p.instrument, p.difficulty));
	}
	static void Reg(MessageDispatcher d, M m, object who)
	{
		// Each entry records the owner tag, the kind number and the next byte of the packet. With
		// In's packets that byte is 42, giving entries such as "m14:42".
		foreach (var k in Enum.GetValues<MessageType>()) d.RegisterHandler(k, () => m.L.Add($"{who}{(int)k}:{m.Context.Source.GetByte()}"));
	}
	class M : GameManager
	{
		public List<string> L = new();
		public M() => EnterInitialState();
		/// <summary>
		/// Feeds a two-byte packet of kind then 42 through the receive path with no peer.
		/// </summary>
		public void In(byte k) { var a = new PacketReader(); a.SetSource(new[] { k, (byte)42 }); OnNetworkReceive(null, a, 0); }
		protected override void RegisterHandlers() => Reg(Dispatcher, this, "m");
		/// <summary>
		/// States exist for scenes from StartScreen up to, but not including, NextSong.
		/// </summary>
		protected override void InitializeStates() { for (var s = SceneId.StartScreen; s < SceneId.NextSong; s++) States[s] = new S(this, s); }
		public override void BroadcastChat(string t) { }
		public override void LogChatBoxError(string t, string c) { }
		public override void OnConnectionRequest(ConnectionRequest r) { }
		public override void OnNetworkReceiveUnconnected(System.Net.IPEndPoint e, PacketReader s, UnconnectedMessageType k) { }
		public override void OnPeerConnected(LiteNetLib.NetPeer p) { }
		public override void OnPeerDisconnected(LiteNetLib.NetPeer p, DisconnectInfo i) { }
	}
	/// <summary>
	/// E counts Enter calls; setting No makes this state refuse every switch.
	/// </summary>
	class S(M m, SceneId id) : GameState
	{
		public int E;
		public bool No;
		protected override NetworkContext RequestScope => m.Context;
		protected override void RegisterHandlers() => Reg(Dispatcher, m, id);
		public override void Enter() => E++;
		public override void Update() { }
		public override bool CanSwitchTo(SceneId s) => !No;
		public override void OnPlayerLeft(int c) { }
		public override void HandleMessage(ReadyStatusSync r) { }
		public override void OnLevelFinished() { }
	}
	[Fact] // Dispatch by kind; state changes
	public void DispatchAndStates()
	{
		var m = new M();
		var (lb, gp) = ((S)m.GetState(SceneId.Lobby), (S)m.GetState(SceneId.Gameplay));
		foreach (byte k in new byte[] { 0, 14, 15, 17, 26 }) m.In(k);
		Assert.True(m.TryChangeState(SceneId.Lobby));
		m.In(17);
		m.In(16);
		// Starting in StartScreen, kinds 0 and 14 reach the manager's handlers and 17 and 26 reach
		// the current state's handlers. Kinds 15 and 16 leave no entry, and after the switch 17 is
		// logged under Lobby.
		Assert.Equal(new[] { "m0:42", "m14:42", "StartScreen17:42", "StartScreen26:42", "Lobby17:42" }, m.L);
		lb.No = true;
		// The lobby refuses the switch, so TryChangeState returns false and the current state
		// stays the lobby.
		Assert.False(m.TryChangeState(SceneId.Countdown));
		Assert.Same(lb, m.CurrentState);
		lb.No = false;
		Assert.True(m.TryChangeState(SceneId.Gameplay));
		// The change to NextSong reports success, yet the current state stays gameplay, and E
		// becomes 2 because Enter ran twice.
		Assert.True(m.TryChangeState(SceneId.NextSong));
		Assert.Same(gp, m.CurrentState);
		Assert.Equal(2, gp.E);
	}
	[Fact] // Settings snapshot and ini load
	public void SettingsSnapshotAndLoad()
	{
		// Running TestServer's static constructor first means InitSettings is called a second time
		// here, and the snapshot must still show the defaults.
		System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(TestServer).TypeHandle);
		Settings.InitSettings();
		var d = OnlineSettings.CreateSnapshot();
		Assert.Equal((4, 4, 8, 30, 250, 50, 1, false, false, 1), (d.MaxPlayers, d.MaxSpectators, d.MaxConnections, (int)d.TickRate, (int)d.MaxSongSpeed, (int)d.LowSongSpeed, (int)d.SongsPerClient, d.ClientRemoveSongs, d.OnlyHostChoosesSongs, d.MinRequiredPlayers));
		var path = Settings.RegisterConfigFileName("coretest", $"ct{Guid.NewGuid()}.ini");
		var k = Settings.RegisterSection("coretest", "sec");
		// Each int setting is created with default 5 and bounds 1 to 50.
		IntGameSetting I(string n) => new(k, n, 5, 1, 50, 1);
		var (n, hi, bad, miss) = (I("num"), I("hi"), I("bad"), I("miss"));
		GameSetting G(string n, bool v) => new(k, n, v);
		var (f, g, fb) = (G("flag", false), G("f2", true), G("fb", true));
		var s = new StringGameSetting(k, "name", "def");
		File.WriteAllText(path, "[sec]\nnum = 42\nhi=99\nbad=abc\nflag = true\nf2=0\nfb=yes\nname = a b\n[other]\nmiss=3\n");
		// The temporary ini file is deleted even if Load throws.
		try { Settings.Load(path); } finally { File.Delete(path); }
		// 42 is read as written, 99 is clamped to 50, "abc" falls back to 5, and a key under
		// another section leaves the default.
		Assert.Equal((42, 50, 5, 5), ((int)n, (int)hi, (int)bad, (int)miss));
		// "true" and "0" parse as true and false. Since fb already defaults to true, this only
		// shows that "yes" does not turn it false. The string keeps its inner space.
		Assert.Equal((true, false, true, "a b"), ((bool)f, (bool)g, (bool)fb, s.CurrentValue));
	}
	[Fact] // Level filter, line formats, named logger
	public void Logging()
	{
		// At Warning level the Info line is dropped, the warning formats its argument, and the
		// named logger adds its name in brackets.
		Log.LogInfo("ctm~ drop");
		Log.LogWarning("ctm~ {0}", 7);
		Log.GetNamedLogger("Core").LogError("ctm~ named");
		F.maxLogLevel = LogLevel.Info;
		Log.LogInfo("ctm~ info");
		// Once escape codes are removed, the colored lines equal the plain ones, and they differ
		// with the codes in place, so the colored formatter adds only color codes.
		Assert.Equal(B.L, A.L.Select(l => Regex.Replace(l, "\u001b\\[[0-9;]*m", "")));
		Assert.NotEqual(B.L, A.L);
		// Lines start with a timestamp with its UTC offset, then the source file, line and member
		// name, then the level.
		string t = @"^\[\d{4}-\d\d-\d\dT[\d:.]{12}[+-]\d\d:\d\d\] \[.*CoreTests\.cs:\d+:Logging\] ";
		Assert.Matches(t + @"\[Warning\] ctm~ 7$", B.L[0]);
		Assert.Matches(t + @"\[Error\] \[Core\] ctm~ named$", B.L[1]);
		Assert.Matches(t + @"\[Info\] ctm~ info$", B.L[2]);
	}
}
