/*
 * Harness for the integration tests. TestClient joins a server the way the example client does and
 * stores the raw bytes of every message it receives, whether the manager or the current state
 * dispatches it; typed messages are decoded from those bytes only when asked for. TestServer
 * builds an in-process server on a port of its own and ticks it together with clients until a
 * condition holds or a time limit passes. ServerProcess copies the server program's build folder,
 * runs it as a child process with its own temp folder, and collects its console output for later
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CHNet.Client;
using CHNet.Server;
using LiteNetLib;
using StrikeCore;

/// <summary>
/// The example client, joined as the game joins, recording every message it receives.
/// </summary>
public class TestClient : ExampleManager
{
    /// <summary>
    /// The kind byte and the full message bytes, kind byte included, in arrival order.
    /// </summary>
    public readonly List<(MessageType Kind, byte[] Data)> Received = new List<(MessageType, byte[])>();
    public DisconnectInfo? Disconnected;
    /// <summary>
    /// Set only when a rejection carries a reason byte.
    /// </summary>
    public byte? RejectReason;

    /// <summary>
    /// The client connects in its constructor, so sends and pumping can follow at once; a null
    /// profile makes Join use the default profile payload.
    /// </summary>
    public TestClient(int port, string password = "", string spectatorName = null, byte[] profile = null, string key = TestServer.Key)
    {
        Join("127.0.0.1", port, key, password, spectatorName, profile);
    }

    public void Send(IMessage message, DeliveryMethod delivery = DeliveryMethod.ReliableOrdered) => SendToServer(message, delivery);

    /// <summary>
    /// The list is copied before it is iterated, so recording during enumeration does not throw.
    /// Each match is decoded anew after its kind byte is skipped.
    /// </summary>
    public IEnumerable<T> All<T>() where T : IMessage, new()
    {
        MessageType kind = new T().Kind;
        foreach (var (k, data) in Received.ToArray())
        {
            if (k == kind)
            {
                T message = new T();
                NetReader reader = new NetReader();
                reader.SetSource(data);
                reader.GetByte();
                message.Read(reader);
                yield return message;
            }
        }
    }

    /// <summary>
    /// Returns null when no message of that kind has arrived.
    /// </summary>
    public T Last<T>() where T : IMessage, new() => All<T>().LastOrDefault();

    public IEnumerable<string> Chats => All<ChatMessage>().Select(c => c.Text);

    internal void Record()
    {
        NetReader source = Context.Source;
        // The array range copies the user-data slice, so the stored bytes stay fixed after the
        // reader's buffer is reused.
        Received.Add(((MessageType)source.RawData[source.UserDataOffset], source.RawData[source.UserDataOffset..(source.UserDataOffset + source.UserDataSize)]));
    }

    /// <summary>
    /// Every kind is recorded whether the manager dispatches it or the current state does.
    /// </summary>
    protected override void RegisterHandlers()
    {
        foreach (MessageType kind in Enum.GetValues<MessageType>())
        {
            Dispatcher.RegisterHandler(kind, Record);
        }
    }

    protected override void InitializeStates()
    {
        foreach (SceneId scene in Enum.GetValues<SceneId>())
        {
            States[scene] = new RecordingState(this);
        }
    }

    public override void OnPeerDisconnected(LiteNetLib.NetPeer peer, DisconnectInfo info)
    {
        Disconnected = info;
        if (info.Reason == DisconnectReason.ConnectionRejected && info.AdditionalData.AvailableBytes > 0)
        {
            RejectReason = info.AdditionalData.GetByte();
        }
    }
}

public class RecordingState : GameState
{
    private readonly TestClient client;

    public RecordingState(TestClient client) { this.client = client; }

    protected override NetworkContext RequestScope => client.Context;

    protected override void RegisterHandlers()
    {
        foreach (MessageType kind in Enum.GetValues<MessageType>())
        {
            Dispatcher.RegisterHandler(kind, () => client.Record());
        }
    }

    public override void Enter() { }
    public override void Update() { }
    public override bool CanSwitchTo(SceneId scene) => true;
    public override void OnPlayerLeft(int playerIndex) { }
    public override void HandleMessage(ReadyStatusSync message) { }
    public override void OnLevelFinished() { }
}

/// <summary>
/// Builds a session server the way ServerManager.StartServer does, on a port of its own.
/// </summary>
public static class TestServer
{
    public const string Key = "TESTKEY";
    /// <summary>
    /// Each test process gets its own block of ports, e.g. process id 12345 gives 15000 + 345 × 10
    /// = 18450, and the first Start uses 18451.
    /// </summary>
    private static int nextPort = 15000 + Environment.ProcessId % 2000 * 10;

    static TestServer()
    {
        Settings.InitSettings();
    }

    public static NetServer Start(out ushort port, Action<SongData> configure = null, IKeyValueStore cache = null)
    {
        // Interlocked keeps ports distinct when tests start servers in parallel.
        port = (ushort)Interlocked.Increment(ref nextPort);
        SongData config = OnlineSettings.CreateSnapshot();
        config.networkKey = Key;
        config.serverName = "Test";
        config.serverPassword = "";
        // The callback runs after the defaults are set, so it can override any of them.
        configure?.Invoke(config);
        // Each server gets a fresh disk cache folder unless a cache is passed.
        string cacheFolder = Path.Combine(Path.GetTempPath(), "hashcache-" + Guid.NewGuid());
        NetServer server = new NetServer(config, new ConnectionSettings { Address = "127.0.0.1", Port = port }, cache ?? new HashDiskCache(cacheFolder));
        // Router discovery starts in Start: outside the test's context it is not awaited as the test's work.
        SynchronizationContext context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        bool started = server.Start();
        SynchronizationContext.SetSynchronizationContext(context);
        // A failed start is reported as an exception instead of a false result.
        if (!started)
        {
            throw new InvalidOperationException("port in use");
        }
        return server;
    }

    /// <summary>
    /// Ticks the server and the clients until the condition holds; fails after two seconds.
    /// </summary>
    public static void Pump(NetServer server, Func<bool> until, params GameManager[] clients)
    {
        // The condition is checked before each tick, so one that already holds returns without
        // ticking.
        Stopwatch watch = Stopwatch.StartNew();
        while (!until())
        {
            if (watch.ElapsedMilliseconds > 2000)
            {
                throw new TimeoutException("condition not reached");
            }
            // Server first, then each client, with a 2 ms pause per round.
            server.Update();
            foreach (GameManager client in clients)
            {
                client.Update();
            }
            Thread.Sleep(2);
        }
    }

    /// <summary>
    /// Ticks for a while, to show that something does not arrive.
    /// </summary>
    public static void Settle(NetServer server, params GameManager[] clients)
    {
        // Runs a fixed 150 ms with no condition, so a later check can show that nothing arrived.
        Stopwatch watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < 150)
        {
            server.Update();
            foreach (GameManager client in clients)
            {
                client.Update();
            }
            Thread.Sleep(2);
        }
    }
}

/// <summary>
/// Runs the server program from a copy of its build folder, with its own temp folder.
/// </summary>
public sealed class ServerProcess : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "server-" + Guid.NewGuid());
    public readonly List<string> Output = new List<string>();
    public Process Process;

    public ServerProcess()
    {
        // Only the top-level files of the build folder are copied; subfolders are not.
        string build = Path.GetDirectoryName(typeof(Server.ServerManager).Assembly.Location);
        Directory.CreateDirectory(Folder);
        foreach (string file in Directory.GetFiles(build))
        {
            File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
        }
    }

    public string TempFolder => Path.Combine(Folder, "tmp");

    /// <summary>
    /// Can run again on the same instance: Process is replaced while Output keeps growing across
    /// runs.
    /// </summary>
    public ServerProcess Run(string arguments)
    {
        Directory.CreateDirectory(TempFolder);
        ProcessStartInfo info = new ProcessStartInfo("dotnet", "Server.dll " + arguments)
        {
            WorkingDirectory = Folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // On Unix the temp path is taken from TMPDIR, so the server's temp files land inside
        // Folder and are removed with it.
        info.Environment["TMPDIR"] = TempFolder + "/";
        Process = Process.Start(info);
        // The handlers run on other threads, so Output is locked here and in Text.
        Process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Output) Output.Add(e.Data); };
        Process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (Output) Output.Add(e.Data); };
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
        return this;
    }

    /// <summary>The output so far, without color codes.</summary>
    public string Text
    {
        get { lock (Output) return System.Text.RegularExpressions.Regex.Replace(string.Join("\n", Output), "\u001b\\[[0-9;]*m", ""); }
    }

    /// <summary>
    /// Polls every 20 ms and returns false once the limit passes, 10 seconds by default.
    /// </summary>
    public bool WaitFor(string text, int milliseconds = 10000)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!Text.Contains(text))
        {
            if (watch.ElapsedMilliseconds > milliseconds)
            {
                return false;
            }
            Thread.Sleep(20);
        }
        return true;
    }

    public void Dispose()
    {
        if (Process != null && !Process.HasExited)
        {
            // Kills the whole process tree, then waits for exit so no files in Folder are still
            // open when it is deleted.
            Process.Kill(true);
        }
        Process?.WaitForExit();
        Directory.Delete(Folder, true);
    }
}
