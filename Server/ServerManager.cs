/*
 * Owns the NetServer instances of the process. The constructor loads the networking assembly and
 * the settings file once. StartServer builds per-server lobby and connection settings, picks Redis
 * or disk for the hash cache and starts a server. Run updates every listed server in a fixed-rate
 * loop, and since Run never returns, all StartServer calls must come before it.
 */
using StrikeCore;
using StrikeCore.Logging;
using System;
using System.Collections.Generic;
using System.Reflection;
using CHNet;
using CHNet.Server;
using System.Threading;
using System.Diagnostics;
using CHNet.Client;

namespace Server
{
    public class ServerManager
    {
        public bool IsInit { get; private set; } = false;

        /// <summary>
        /// Run iterates this list. A server is added before its Start is attempted, so a failing
        /// one stays listed.
        /// </summary>
        protected List<NetServer> servers = new List<NetServer>();

        public ServerManager()
        {
            //load CHNet dll
            Assembly.Load("CHNet.Core");

            //setup server settings
            string settingsPath = Settings.RegisterConfigFileName("settings", "settings.ini");

            Settings.InitSettings();
            Settings.Load(settingsPath);

            IsInit = true;
        }

        public void StartServer(string name, string password, bool allowReset, ushort port = 0, string bindIP = "")
        {            
            //make temp lobby settings
            var lobbySettings = OnlineSettings.CreateSnapshot();

            lobbySettings.networkKey = VersionInfo.OnlineKey;

            lobbySettings.serverName = name;

            lobbySettings.serverPassword = password;

            lobbySettings.allowReset = allowReset;

            //make connection settings
            ConnectionSettings connectionSettings = new ConnectionSettings()
            {
                Address = bindIP,
                Port = port
            };

            Log.LogFormatInfo("Name: {0}", name);

            // Only whether a password exists is logged, never its text.
            Log.LogFormatInfo("Password: {0}", string.IsNullOrEmpty(password) ? "none" : "set");

            Log.LogFormatInfo("Address: {0}", bindIP);

            Log.LogFormatInfo("Port: {0}", port);

            IKeyValueStore cacheProvider;

            // Each server gets its own Redis connection or its own disk cache over the shared temp
            // folder.
            if (ServerConfig.RedisEnabled)
            {
                Log.LogFormatInfo("HashCache: Redis: {0} DB ID: {1}", ServerConfig.RedisServerHost.CurrentValue,  ServerConfig.RedisDb.CurrentValue);

                cacheProvider = new RedisHashCacheProvider("localhost");

            }
            else
            {
                Log.LogInfo("HashCache: Disk");
                cacheProvider = new HashDiskCache(Program.tempPath);

            }

            //create server
            NetServer newServer = new NetServer(lobbySettings, connectionSettings, cacheProvider);

            servers.Add(newServer);

            // Settings are committed before Start, which expects the loaded settings to be
            // in place.
            StrikeCore.Settings.Commit(false);

            //do after settings are loaded
            if (!newServer.Start())
            {
                // The exception ends startup in Program.Main, which logs it and waits for a key.
                throw new Exception("\nCouldn't start server, maybe one is already running on the same port?\n\nPress any key to exit...");
            }
              
        }

        public void Run()
        {

            Log.LogInfo("Server running...");

            Stopwatch serverTickTimer = new Stopwatch();

            serverTickTimer.Start();

            while (true)
            {
                serverTickTimer.Restart();
                // An exception from one server is logged and the loop moves on, so the other
                // servers keep updating.
                foreach (var server in servers)
                {
                    try
                    {
                        server.Update();
                    }
                    catch(Exception ex)
                    {
                        Log.LogException(ex);
                    }                   
                }
                //limit a server tick to 5ms
                int timeSleep = 5 - (int)serverTickTimer.ElapsedMilliseconds;

                // Example: if updating all servers took 2 ms, the thread sleeps 3 ms. At 5 ms or
                // more it does not sleep and logs an overload warning instead.
                if (timeSleep > 0) 
                { 
                    Thread.Sleep(timeSleep);
                }
                else
                {
                    Log.LogWarning("Server overloaded! Considering decreasing server count. Tick time: {0} 5ms max time expected", serverTickTimer.ElapsedMilliseconds);
                }
            }           
        }
    }
}
