// The program's names for the session server and its hash cache in the core library.
global using CHNetServer = NetServer;
global using IHashCacheProvider = IKeyValueStore;
