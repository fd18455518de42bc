/*
 * Entry point of the standalone server. It parses command-line options into static fields, prompts
 * on the console for whatever is still missing, then creates a ServerManager, starts one NetServer
 * per port in the chosen range and hands control to the manager's endless update loop. Logging is
 * set up first, so the console and file outputs share one LevelFilter that the -l option changes.
 * ServerConfig and ServerManager read the static name and tempPath fields, so both must be set
 * before servers start.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using CHNet.Client;
using StrikeCore.Logging;

namespace Server
{
    class Program
    {
        /// <summary>
        /// Temp folder for the disk hash cache. Main sets it before any server starts, and
        /// ServerManager reads it when it creates a disk cache.
        /// </summary>
        public static string tempPath = "";

        private static string ipAddress = "";

        /// <summary>
        /// A portStart of 0 means no port was given, which makes FinishSetup ask for one. portEnd
        /// bounds the instance loop and equals portStart unless a range is given.
        /// </summary>
        private static ushort portStart = 0;
        private static ushort portEnd = 0;

        /// <summary>
        /// Upper bound on the number of servers started; the port range may allow fewer.
        /// </summary>
        private static uint instanceCount = 1;

        private static bool useDefaults = false;

        /// <summary>
        /// The first call to CurrentDomain_ProcessExit sets this flag, and only a later call does
        /// the cleanup.
        /// </summary>
        private static bool HasShutdown = false;

        /// <summary>
        /// ServerConfig.ToRedisOptions also uses this as the Redis client name.
        /// </summary>
        public static string name = "";
        private static string password = "";

        private static bool forceNoPassword = false;

        private static bool allowReset = false;

        /// <summary>
        /// One filter instance is shared by both providers, so changing its maxLogLevel affects
        /// console and file output alike.
        /// </summary>
        private static LevelFilter logFilter;

        static void Main(string[] args)
        {
            // Created before argument parsing because ProcessArgs writes the -l value into it.
            logFilter = new LevelFilter(LogLevel.Debug);
            Log.AddLogProvider(logFilter, new AnsiColoredFormatter(), new DefaultLogProvider());
            Log.AddLogProvider(logFilter, new DefaultLogFormatter(), new FileLogProvider("server.log"));

            
            // False means help was shown or an option value was invalid; either way the process
            // ends with code 0.
            if (!ProcessArgs(args))
            {
                System.Environment.Exit(0);
            }

            FinishSetup();

            // FinishSetup returns before the address and port prompts when -d is given, so these
            // fixed values replace anything given by -a, -p or -pr.
            if (useDefaults)
            {
                ipAddress = "127.0.0.1";
                portStart = 14242;
                portEnd = portStart;
            }
            

            ServerManager manager = null;
            
            AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);

            // Calls the handler once itself, which only sets the flag. Environment.Exit then
            // raises ProcessExit, so the handler runs a second time and deletes the temp folder.
            // Setting Cancel leaves ending the process to this code.
            Console.CancelKeyPress += (sender, e) => { CurrentDomain_ProcessExit(sender, e); e.Cancel = true; Environment.Exit(0); };

            tempPath = Path.Combine(Path.GetTempPath(), "CloneHeroServer");

            Log.LogInfo("Clone Hero Server");
            Log.LogFormatInfo("Game Version: {0}", VersionInfo.GameVersion);

            if (!Directory.Exists(tempPath))
            {
                try
                {
                    Directory.CreateDirectory(tempPath);
                    Log.LogInfo("Created temp folder at: " + tempPath);
                }
                catch(Exception ex)
                {
                    // A failure is only logged; startup continues and the disk cache is still
                    // given this path.
                    Log.LogInfo("Couldn't create temp hashcache folder: " + ex.Message);
                }
                
            }

            try
            {
                // The constructor loads the settings file, which must happen before StartServer
                // reads server settings.
                manager = new ServerManager();
                Log.LogInfo("Created server manager");
            }
            catch (Exception ex)
            {
                Log.LogInfo($"Couldn't create server manager. Reason:{ex.Message}\n\n{ex.StackTrace}\n\nPress any key to exit...");
                Console.ReadKey();
                System.Environment.Exit(0);
            }

            try
            {
                Log.LogInfo("Starting server...");

                ushort port = portStart;

                // Starts at portStart and stops after instanceCount servers or past portEnd,
                // whichever comes first. Example: range 14242-14245 with -i 3 starts ports 14242,
                // 14243 and 14244, named "name 1" to "name 3". With the default count of 1 only
                // 14242 starts, under the bare name. A count of 0 starts none.
                for (int i = port; i < port + instanceCount && i <= portEnd; i++)
                {
                    var finalName = string.Format("{0} {1}",name, (i - port + 1));

                    if (instanceCount == 1)
                    {
                        finalName = name;
                    }
                        
                    // StartServer throws if a server fails to start, which ends the loop in the
                    // catch below.
                    manager.StartServer(finalName,password, allowReset, (ushort)i,ipAddress);
                }
                

                // Run never returns, so the catch only sees exceptions thrown outside its
                // per-server handling.
                manager.Run();
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
                Console.ReadKey();
                System.Environment.Exit(0);
            }
        }

        private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            // On the first call this block is skipped and only the flag is set. A single
            // ProcessExit with no earlier call therefore leaves the folder in place.
            if (HasShutdown)
            {
                Log.LogInfo("\n\nExiting...");
          
                if (Directory.Exists(tempPath))
                {
                    try
                    {
                        // The recursive delete removes the cached files along with the folder.
                        Directory.Delete(tempPath, true);
                    }
                    catch(Exception ex)
                    {
                        Log.LogInfo($"\nCouldn't delete temp folder: {ex.Message}");
                    }
                    
                }

            }

            
            HasShutdown = true;
        }



        /// <summary>
        /// Fills in name, password, address and port interactively when the options left them
        /// unset, repeating each prompt until the input is accepted. Every path returns true.
        /// </summary>
        private static bool FinishSetup()
        {
            // The name must be 1 to 80 characters, and not whitespace only.
            if (string.IsNullOrWhiteSpace(name))
            {
                while (true)
                {
                    Console.WriteLine($"Please enter a name for this server. 80 character limit.");

                    name = Console.ReadLine();

                    if (name.Length <= 80 && !string.IsNullOrWhiteSpace(name))
                        break;

                    Console.WriteLine("You have entered an invalid name. Please enter a name under the character limit.\n");
                }

            }

            // A password already given by -ps skips this prompt, as does -np. A blank answer means
            // no password, and only a length over 50 is refused.
            if (!forceNoPassword && string.IsNullOrWhiteSpace(password))
            {
                Console.WriteLine();
                while (true)
                {
                    Console.WriteLine("Please enter a password, or leave blank for no password. 50 character limit.");
                    password = Console.ReadLine();

                    if (password.Length <= 50)
                        break;

                    Console.WriteLine("You have entered an invalid password. Please enter a password under the character limit that isn't all whitespace.\n");
                }
                
            }

            // With -d the address and port prompts are skipped, because Main assigns fixed values
            // afterwards.
            if (useDefaults)
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                Console.WriteLine();
                while (true)
                {
                    Console.WriteLine("Please enter an IP Address for the server to bind to. Unless you know what you're doing, leave blank...");
                    ipAddress = Console.ReadLine();

                    if (string.IsNullOrEmpty(ipAddress))
                    {
                        ipAddress = IPAddress.Any.ToString();
                        break;
                    }

                    if(IPAddress.TryParse(ipAddress, out _))
                    {
                        break;
                    }

                    Console.WriteLine("You have entered an invalid IP.\n");
                }


            }

            // Skipped when -p or -pr set a nonzero start port. A port entered here makes a
            // one-port range.
            if (portStart == 0)
            {
                Console.WriteLine();

                while (true)
                {
                    Console.WriteLine("Please enter a port for the server to bind to. Leave blank to use the default port {14242}...");
                    string port = Console.ReadLine();

                    if (string.IsNullOrEmpty(port))
                    {
                        portStart = 14242;
                        break;
                    }

                    // TryParse writes portStart directly and leaves it 0 on failure, and the loop
                    // then asks again.
                    if (ushort.TryParse(port, out portStart))
                    {
                        break;
                    }

                    Console.WriteLine("You have entered an invalid port. Please use a number between 0-65535.\n");
                }

                portEnd = portStart;
            }

            return true;
        }

        /// <summary>
        /// Reads options in order into the static fields, so a later option overwrites an earlier
        /// one; unrecognised arguments are ignored. Returns false after printing help or at the
        /// first invalid value.
        /// </summary>
        private static bool ProcessArgs(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {          
                string arg = args[i];
                switch (arg)
                {
                    case "--instanceCount":
                    case "-i":
                        // Each value-taking option advances past its value. A missing trailing
                        // value reads as empty, and is refused like a bad value.
                        i++;
                        if (!uint.TryParse((args.ElementAtOrDefault(i) ?? "").Trim(),out instanceCount))
                        {
                            Console.WriteLine("Invalid instance count");
                            return false;
                        }
                        break;
                    case "--logLevel":
                    case "-l":
                        i++;

                        ushort loglevel;
                        // The value must lie between the numeric values of LogLevel.Exception and
                        // LogLevel.Debug, with Exception used as the lower bound.
                        if (!ushort.TryParse((args.ElementAtOrDefault(i) ?? "").Trim(),out loglevel) || loglevel < (ushort)LogLevel.Exception || loglevel > (ushort)LogLevel.Debug)
                        {
                            Console.WriteLine($"Invalid loglevel, log level is {(ushort)LogLevel.Exception} - {(ushort)LogLevel.Debug}");
                            return false;
                        }

                        // Writing the shared filter here takes effect for both log providers at
                        // once.
                        logFilter.maxLogLevel = (LogLevel)loglevel;
                        break;
                    case "--port":
                    case "-p":
                        i++;
                        if (!ushort.TryParse((args.ElementAtOrDefault(i) ?? "").Trim(),out portStart))
                        {
                            Console.WriteLine("Invalid port");
                            return false;
                        }
                        // A single port collapses the range, so a later -p replaces an earlier
                        // -pr.
                        portEnd = portStart;
                        break;
                    case "--portRange":
                    case "-pr":
                        i++;
                        // The range is written "start-end". Without a "-", the end port is invalid.
                        string[] ports = (args.ElementAtOrDefault(i) ?? "").Trim().Split("-");
                        
                        // Example: "14242-14245" splits into "14242" and "14245". An empty value
                        // splits into one empty string and fails here.
                        if (!ushort.TryParse(ports[0], out portStart))
                        {
                            Console.WriteLine("Invalid start port");
                            return false;
                        }

                        if (ports.Length < 2 || !ushort.TryParse(ports[1], out portEnd))
                        {
                            Console.WriteLine("Invalid end port");
                            return false;
                        }

                        break;
                    case "--address":
                    case "-a":
                        i++;
                        string addressString = (args.ElementAtOrDefault(i) ?? "").Trim();

                        if (!IPAddress.TryParse(addressString, out _))
                        {
                            Console.WriteLine("Invalid ip address");
                            return false;
                        }
                        ipAddress = addressString;
                        break;
                    // Returning false after the help text makes Main exit without starting a
                    // server.
                    case "--help":
                    case "-h":

                        Console.WriteLine($"Clone Hero Standalone Server version {VersionInfo.GameVersion}\n");
                        Console.WriteLine("Usage [arguments]\n");

                        Console.WriteLine("arguments:");
                        
                        Console.WriteLine("-l|--logLevel \tSet max logging level. default 4, range: 0-4");

                        Console.WriteLine("-d|--defaults \tSkip address and port setup and startup a server with default settings");

                        Console.WriteLine("-n|--name \tSpecify server name");

                        Console.WriteLine("-p|--port \tSpecify single server port");

                        Console.WriteLine("-pr|--portRange \tSpecify multi server port range");

                        Console.WriteLine("-i|--instanceCount \tSpecify max server instance count");

                        Console.WriteLine("-a|--address \tSpecify server binding address");

                        Console.WriteLine("-ps|--password \tSpecify server password");

                        Console.WriteLine("-np|--nopass \tStart the server a password");

                        Console.WriteLine("-r|--allowreset \tWhen the server becomes empty, game values are set to default");

                        Console.WriteLine("-h|--help \tShow command line help");

                        Console.WriteLine("-h|--help \tShow command line help");

                        return false;
                    case "--name":
                    case "-n":
                        i++;
                        // The value is trimmed, and an empty result is prompted for later by
                        // FinishSetup.
                        name = (args.ElementAtOrDefault(i) ?? "").Trim();
                        break;
                    case "--defaults":
                    case "-d":
                        useDefaults = true;
                        break;
                    case "--nopass":
                    case "-np":
                        forceNoPassword = true;
                        break;
                    case "--password":
                    case "-ps":
                        i++;
                        password = (args.ElementAtOrDefault(i) ?? "").Trim();
                        break;
                    case "--allowreset":
                    case "-r":
                        allowReset = true;
                        break;
                }
            }

            return true;
        }
    }
}
