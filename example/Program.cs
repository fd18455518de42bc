// The example client plays the game's part: the game links the client library and is not rebuilt.
// Join:     ExampleClient HOST PORT KEY [PASSWORD] [SPECTATOR_NAME]   (each line typed is sent as chat)
// Discover: ExampleClient discover KEY HOST:PORT...
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LiteNetLib;
using LiteNetLib.Utils;
using StrikeCore;
using StrikeCore.Logging;

/// <summary>
/// Runs in one of two modes chosen by the first argument: server discovery, or joining one server
/// and relaying typed lines as chat until the process is killed.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        // Lines at Info level and above reach the console through the default formatter.
        Log.AddLogProvider(new LevelFilter(LogLevel.Info), new DefaultLogFormatter(), new DefaultLogProvider());
        // At least one argument is needed, since args[0] is read before any length check.
        if (args[0] == "discover")
        {
            Discover(args);
            return;
        }
        ExampleManager manager = new ExampleManager();
        // HOST, PORT and KEY are required and int.Parse throws on a non-numeric port. A missing
        // password becomes the empty string and a missing spectator name stays null, which makes
        // Join send a player profile instead of a name.
        manager.Join(args[0], int.Parse(args[1]), args[2], args.Length > 3 ? args[3] : "", args.Length > 4 ? args[4] : null);
        ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        // Console.ReadLine blocks, so a background thread reads stdin into a concurrent queue. It
        // stops once ReadLine returns null at end of input, and being a background thread it does
        // not keep the process alive.
        new Thread(() => { string line; while ((line = Console.ReadLine()) != null) lines.Enqueue(line); }) { IsBackground = true }.Start();
        // Update and every send run on this one thread; queued lines are only drained between
        // ticks, which are about 15 ms apart.
        while (true)
        {
            manager.Update();
            while (lines.TryDequeue(out string line))
            {
                manager.SendToServer(new ChatMessage { Text = line });
            }
            Thread.Sleep(15);
        }
    }

    /// <summary>
    /// args[1] is the network key and every later argument is a HOST:PORT to probe. Two broadcast
    /// rounds 500 ms apart give answers about a second to arrive before the list is read.
    /// </summary>
    private static void Discover(string[] args)
    {
        ServerDiscovery discovery = new ServerDiscovery();
        discovery.Initialize(args[1]);
        discovery.AddBroadcastAddresses(args[2..]);
        discovery.Start();
        for (int i = 0; i < 2; i++)
        {
            discovery.SendBroadcasts();
            Thread.Sleep(500);
        }
        discovery.Stop();
        foreach (ServerInfo server in discovery.Servers)
        {
            Console.WriteLine($"{server.Endpoint} \"{server.ServerName}\" password: {server.IsFull} players: {server.PlayerCount}/{server.MaxPlayers} spectators: {server.SpectatorCount}/{server.MaxSpectators} mode: {server.Mode}");
        }
    }
}

/// <summary>
/// A GameManager that prints each message it handles instead of driving a game.
/// </summary>
public class ExampleManager : GameManager
{
    /// <summary>
    /// The profile sent when joining as a player and no payload is given.
    /// </summary>
    private readonly BasePlayerProfile profile = new BasePlayerProfile { instrument = Instrument.Bass, difficulty = Difficulty.Expert };

    /// <summary>
    /// Joins as a spectator with a name, or as a player with a profile payload (by default this profile's).
    /// </summary>
    public void Join(string host, int port, string key, string password, string spectatorName, byte[] payload = null)
    {
        // The request is written as key, password, a spectator flag, then either the spectator
        // name or a length-prefixed profile payload; the flag decides which of the two follows.
        NetDataWriter request = new NetDataWriter();
        request.Put(key);
        request.Put(password);
        request.Put(spectatorName != null);
        if (spectatorName != null)
        {
            request.Put(spectatorName);
        }
        else
        {
            // This runs even when a payload is passed, but its Payload is then not used.
            profileMessage.SaveRemoteState(profile);
            request.PutBytesWithLength(payload ?? profileMessage.Payload);
        }
        EnterInitialState();
        Host.Start();
        Host.Connect(host, port, request);
    }

    protected override void InitializeStates()
    {
        // One ExampleState per SceneId, so any scene the server names has a state to switch to.
        foreach (SceneId scene in Enum.GetValues<SceneId>())
        {
            States[scene] = new ExampleState(this);
        }
    }

    protected override void RegisterHandlers()
    {
        // Each handler reads the current packet into a shared message object before printing it,
        // so the object holds only the latest message of its kind.
        Dispatcher.RegisterHandler(MessageType.Connect, () => Print(welcomeMessage, () => $"welcome: index {welcomeMessage.PlayerIndex}, tick rate {welcomeMessage.TickRate}, host {welcomeMessage.HostIndex}, mode {welcomeMessage.Mode}"));
        Dispatcher.RegisterHandler(MessageType.Chat, () => Print(chatMessage, () => $"chat [{chatMessage.PlayerSlot}] {chatMessage.Text}"));
        Dispatcher.RegisterHandler(MessageType.Profile, OnProfile);
        Dispatcher.RegisterHandler(MessageType.ReadyStatus, () => Print(readyMessage, () => $"ready [{readyMessage.PlayerIndex}] {readyMessage.IsReady}"));
        // The SceneChange handler attempts the switch and prints whether TryChangeState reported
        // success.
        Dispatcher.RegisterHandler(MessageType.SceneChange, () => Print(stateMessage, () => $"state {stateMessage.Scene}: changed {TryChangeState(stateMessage.Scene)}"));
        Dispatcher.RegisterHandler(MessageType.GameMode, () => Print(gameModeMessage, () => $"game mode {gameModeMessage.Mode}"));
        Dispatcher.RegisterHandler(MessageType.PeerDisconnect, () => Print(playerLeftMessage, () => $"player left [{playerLeftMessage.PlayerSlot}]"));
        Dispatcher.RegisterHandler(MessageType.HostMigration, () => Print(hostChangedMessage, () => $"new host [{hostChangedMessage.HostId}]"));
        Dispatcher.RegisterHandler(MessageType.Latency, () => Print(latencyMessage, () => "latency " + string.Join(", ", latencyMessage.Samples)));
        Dispatcher.RegisterHandler(MessageType.SpectatorCount, () => Print(spectatorCountMessage, () => $"spectators {spectatorCountMessage.SpectatorTotal}"));
        Dispatcher.RegisterHandler(MessageType.INISync, () => Print(relayMessage, () => $"relay from [{relayMessage.PlayerSlot}]"));
    }

    /// <summary>
    /// The text is a delegate so that it is built only after Read has filled the message; a
    /// ready-made string would show the previous message's fields.
    /// </summary>
    private void Print(IMessage message, Func<string> text)
    {
        Context.Read(message);
        Console.WriteLine(text());
    }

    /// <summary>
    /// The received profile is applied to a fresh object so this client's own profile is not
    /// overwritten; with false, the tests show the lefty-flip value is kept from the payload.
    /// </summary>
    private void OnProfile()
    {
        Context.Read(profileMessage);
        BasePlayerProfile other = new BasePlayerProfile();
        profileMessage.ApplyProfile(other, false);
        Console.WriteLine($"profile [{profileMessage.PlayerIndex}] {other.instrument} {other.difficulty}");
    }

    public override void BroadcastChat(string message) { Console.WriteLine(message); }
    public override void LogChatBoxError(string message, string color) { Console.WriteLine(message); }
    /// <summary>
    /// The client only connects out, so any incoming connection is refused.
    /// </summary>
    public override void OnConnectionRequest(ConnectionRequest request) { request.Reject(); }
    public override void OnNetworkReceiveUnconnected(IPEndPoint endPoint, PacketReader source, UnconnectedMessageType kind) { }
    public override void OnPeerConnected(LiteNetLib.NetPeer peer) { Console.WriteLine("connected to " + peer); }

    public override void OnPeerDisconnected(LiteNetLib.NetPeer peer, DisconnectInfo info)
    {
        // The disconnect data may be empty. When a byte is present it is shown as a
        // ConnectionResult, for example the server-full result a rejected join carries.
        string result = info.AdditionalData.AvailableBytes > 0 ? ((CHNet.Core.ConnectionResult)info.AdditionalData.GetByte()).ToString() : "";
        Console.WriteLine($"disconnected: {info.Reason} {result}");
    }
}

/// <summary>
/// The same state class serves every scene; besides logging on Enter, it handles only AddSong
/// messages.
/// </summary>
public class ExampleState : GameState
{
    private readonly ExampleManager manager;
    private readonly AddSongMessage addSong = new AddSongMessage();

    public ExampleState(ExampleManager manager) { this.manager = manager; }

    /// <summary>
    /// State handlers read through the manager's context, so they see the same packet the manager
    /// dispatched.
    /// </summary>
    protected override NetworkContext RequestScope { get { return manager.Context; } }

    protected override void RegisterHandlers()
    {
        Dispatcher.RegisterHandler(MessageType.AddSong, () =>
        {
            RequestScope.Read(addSong);
            Console.WriteLine($"add song [{addSong.PlayerSlot}] {addSong.Hash} speed {addSong.Speed}");
        });
    }

    public override void Enter() { Console.WriteLine("entered " + GetType().Name); }
    public override void Update() { }
    /// <summary>
    /// Never blocks a scene change.
    /// </summary>
    public override bool CanSwitchTo(SceneId scene) { return true; }
    public override void OnPlayerLeft(int playerIndex) { }
    public override void HandleMessage(ReadyStatusSync message) { }
    public override void OnLevelFinished() { }
}
