/*
 * End-to-end tests that run the server program as a child process and join it over loopback with
 * TestClient. They cover help and argument errors, default startup with colored console and plain
 * file logging, log level filtering, the interactive prompts, numbered servers over a port range,
 * values from the settings file, a port already in use, and shutdown on SIGINT. Each test uses its
 * own fixed port, or the default 14242, so tests do not share a server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using CHNet.Core;
using Xunit;

public class ProgramTests
{
    /// <summary>
    /// The program's own online key, not TestServer.Key.
    /// </summary>
    static readonly string Key = Server.VersionInfo.OnlineKey;

    /// <summary>
    /// Ticks only the client, since the server runs in its own process; it gives up after 5
    /// seconds.
    /// </summary>
    static void Poll(Func<bool> until, GameManager c)
    {
        Stopwatch w = Stopwatch.StartNew();
        while (!until())
        {
            if (w.ElapsedMilliseconds > 5000) throw new TimeoutException("no answer");
            c.Update();
            Thread.Sleep(5);
        }
    }

    static TestClient Join(int port)
    {
        TestClient c = new TestClient(port, key: Key);
        // A join counts as done once a ConnectMessage with a non-zero tick rate and at least one
        // chat line have arrived.
        Poll(() => Tick(c) > 0 && c.Chats.Any(), c);
        return c;
    }

    /// <summary>
    /// Gives 0 when no ConnectMessage has arrived yet.
    /// </summary>
    static int Tick(TestClient c) => c.Last<ConnectMessage>()?.TickRate ?? 0;

    static string[] FileLines(ServerProcess p)
    {
        // FileShare.ReadWrite lets the log be read while the server still holds it open for
        // writing.
        using var r = new StreamReader(new FileStream(Path.Combine(p.Folder, "server.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return r.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void HelpAndArgumentErrorsPrintAndExitZero()
    {
        using var p = new ServerProcess();
        // Each pair is an argument string and the text it must print. The same ServerProcess runs
        // them all, so Text accumulates.
        foreach (var (a, t) in new[] { ("-h", "-p|--port \tSpecify single server port"), ("-p x", "Invalid port"), ("-l 9", "Invalid loglevel, log level is 0 - 4"),
            ("-pr x-5", "Invalid start port"), ("-pr 5-x", "Invalid end port"), ("-a 1.2.3.999", "Invalid ip address"), ("-i x", "Invalid instance count") })
        {
            p.Run(a);
            Assert.True(p.WaitFor(t), a);
            Assert.True(p.Process.WaitForExit(10000));
            // The untimed wait returns only after the redirected output has been fully read, so
            // the exit code and text are complete.
            p.Process.WaitForExit();
            Assert.Equal(0, p.Process.ExitCode);
        }
        Assert.Contains("Usage [arguments]", p.Text);
        Assert.Contains("Clone Hero Standalone Server version " + Server.VersionInfo.GameVersion, p.Text);
        Assert.DoesNotContain("Starting server", p.Text);
    }

    [Fact]
    public void DefaultsStartServerLogsColoredAndToFileAndAnswers()
    {
        using var p = new ServerProcess().Run("-d -n Dflt -np");
        Assert.True(p.WaitFor("Server running..."), p.Text);
        foreach (string s in new[] { "Game Version: " + Server.VersionInfo.GameVersion, "Name: Dflt", "Password: none", "Address: 127.0.0.1", "Port: 14242", "HashCache: Disk" })
            Assert.Contains("[Info] " + s + "\n", p.Text);
        string raw;
        lock (p.Output) raw = p.Output.First(l => l.EndsWith("Name: Dflt"));
        // The raw line shows the colors: the timestamp and method are cyan, the file is green, the
        // line number is red and the level is blue.
        Assert.Matches(@"^\[\e\[36m\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3}[+-]\d\d:\d\d\e\[0m\] \[\e\[32m\S*ServerManager\.cs\e\[0m:\e\[31m\d+\e\[0m:\e\[36mStartServer\e\[0m\] \[\e\[34mInfo\e\[0m\] Name: Dflt$", raw);
        // Waits until the file log has also reached the startup line.
        SpinWait.SpinUntil(() => FileLines(p).Last().EndsWith("Server running..."), 5000);
        string[] con = p.Text.Split('\n'), file = FileLines(p);
        // The file holds the same lines as the console output with its color codes removed, and
        // contains no escape character itself.
        Assert.Equal(con.Take(file.Length), file);
        Assert.DoesNotContain(file, l => l.Contains('\u001b'));
        TestClient c = Join(14242);
        Assert.Contains("Connected to server: Dflt", c.Chats);
        Assert.Equal(30, Tick(c));
    }

    [Fact]
    public void LogLevelTwoDropsInfoKeepsErrors()
    {
        using var p = new ServerProcess();
        Directory.CreateDirectory(p.TempFolder);
        // A plain file is placed where the server's temp subfolder would go, which makes the disk
        // hash cache fail to initialize and log the Error line checked below.
        File.WriteAllText(Path.Combine(p.TempFolder, "CloneHeroServer"), "");
        p.Run("-l 2 -n Lvl -np -a 127.0.0.1 -p 16101");
        Join(16101);
        Assert.True(p.WaitFor("[Error] [DiskHashCache] Failed to initialize disk HashCache Provider"), p.Text);
        Assert.DoesNotContain("[Info]", p.Text);
        Assert.DoesNotContain(FileLines(p), l => l.Contains("[Info]"));
        Assert.Contains(FileLines(p), l => l.Contains("[Error]"));
    }

    [Fact]
    public void PromptsRejectBadInputAndAskAgain()
    {
        using var p = new ServerProcess().Run("");
        var i = p.Process.StandardInput;
        foreach (string s in new[] { "", new string('n', 81), "Prompted", new string('p', 51), "", "1.2.3.999", "", "70000", "16102" })
            i.WriteLine(s);
        i.Flush();
        Assert.True(p.WaitFor("Server running..."), p.Text);
        string t = p.Text;
        int N(string s) => Regex.Matches(t, Regex.Escape(s)).Count;
        Assert.Equal(3, N("Please enter a name for this server."));
        Assert.Equal(2, N("You have entered an invalid name."));
        Assert.Equal(2, N("Please enter a password,"));
        Assert.Equal(1, N("You have entered an invalid password."));
        Assert.Equal(2, N("Please enter an IP Address"));
        Assert.Equal(1, N("You have entered an invalid IP."));
        Assert.Equal(2, N("Please enter a port"));
        Assert.Equal(1, N("You have entered an invalid port."));
        foreach (string s in new[] { "Name: Prompted", "Password: none", "Address: 0.0.0.0", "Port: 16102" })
            Assert.Contains("[Info] " + s + "\n", t);
        Assert.Contains("Connected to server: Prompted", Join(16102).Chats);
    }

    [Fact]
    public void PortRangeStartsNumberedServers()
    {
        // The range holds three ports, so only three servers start, named Multi 1 to 3 on 16104 to
        // 16106, despite -i 5.
        using var p = new ServerProcess().Run("-pr 16104-16106 -i 5 -n Multi -np -a 127.0.0.1");
        Assert.True(p.WaitFor("Server running..."), p.Text);
        for (int k = 1; k <= 3; k++)
        {
            Assert.Contains("[Info] Name: Multi " + k + "\n", p.Text);
            Assert.Contains("Connected to server: Multi " + k, Join(16103 + k).Chats);
        }
        Assert.DoesNotContain("Multi 4", p.Text);
    }

    [Fact]
    public void SettingsFileSetsMaxPlayersAndTickRate()
    {
        using var p = new ServerProcess();
        string f = Path.Combine(p.Folder, "settings.ini");
        // The settings file copied from the build folder is edited before the run to allow one
        // player at a tick rate of 20.
        File.WriteAllText(f, File.ReadAllText(f).Replace("maxplayers = 4", "maxplayers = 1").Replace("servertickrate = 30", "servertickrate = 20"));
        p.Run("-n Cfg -np -a 127.0.0.1 -p 16107");
        Assert.Equal(20, Tick(Join(16107)));
        var c2 = new TestClient(16107, key: Key);
        // With one player already joined, the second join is rejected with ServerFull.
        Poll(() => c2.RejectReason != null, c2);
        Assert.Equal((byte)ConnectionResult.ServerFull, c2.RejectReason);
    }

    [Fact] // A port in use stops the program
    public void PortInUseStops()
    {
        // Holding the UDP port on loopback makes the server's bind fail.
        using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 16108));
        using var p = new ServerProcess().Run("-n Busy -np -a 127.0.0.1 -p 16108");
        Assert.True(p.WaitFor("Couldn't start server"), p.Text);
        Assert.True(p.Process.WaitForExit(10000));
        p.Process.WaitForExit();
        Assert.DoesNotContain("Server running...", p.Text);
    }

    [Fact]
    public void SigIntLogsExitingAndRemovesTempFolder()
    {
        using var p = new ServerProcess().Run("-n Quit -np -a 127.0.0.1 -p 16109");
        Assert.True(p.WaitFor("Server running..."), p.Text);
        string tmp = Path.Combine(p.TempFolder, "CloneHeroServer");
        Assert.True(Directory.Exists(tmp));
        // Sends SIGINT through the kill command, so this test needs a Unix-like system. The server
        // must log "Exiting..." and remove its temp subfolder.
        Process.Start("kill", "-INT " + p.Process.Id).WaitForExit();
        Assert.True(p.Process.WaitForExit(10000));
        p.Process.WaitForExit();
        Assert.Contains("Exiting...", p.Text);
        Assert.False(Directory.Exists(tmp));
    }
}
