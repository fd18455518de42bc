// The session server (001) and the shared core (003) were written apart and name the same types
// differently; these aliases join the server's names to the one declaration of each type.
global using LiteNetLib;
global using NetworkServerBase = GameManager;
global using PacketHandler = GameState;
global using PacketRegistry = NetworkContext;
global using PacketKind = MessageType;
global using ComparisonStatus = SceneId;
global using ServerConfig = SongData;
global using ServerOptions = CHNet.Server.ConnectionSettings;
global using ProfileMessage = PlayerProfileSync;
global using NetMessage = ReadyStatusSync;
global using ReadyMessage = ReadyStatusSync;
global using SongListMessage = ChecksumMessage;
global using SongResultMessage = ClientHashSync;
global using ComparisonOptions = AvailableSongsMessage;
global using RewindMessage = RemoveSongSync;
global using PieceRequest = SongRequestSync;
global using PieceRequestMessage = AddSongMessage;
global using SelectionMessage = GameplayUpdateMessage;
global using RelayMessage = IniSyncMessage;
global using SongCompareRequest = StatsSync;
global using OptionMessage = FirstMissMessage;
