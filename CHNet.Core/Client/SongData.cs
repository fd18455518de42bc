/// <summary>
/// Holds the settings of a hosted session: public fields for the network key, server name, password
/// and reset flag, and properties over private fields for song details, speed bounds, player and
/// spectator limits, songs per client and host-only song choice. Every setter stores its value
/// exactly as given, with no range checks and no check between related values, such as
/// MinRequiredPlayers against MaxPlayers or LowSongSpeed against MaxSongSpeed. IsComplete has a
/// getter only, so code outside the class cannot set it.
/// </summary>
public class SongData
{
	public string networkKey;
	public string serverName;
	public string serverPassword;
	public bool allowReset;

	private string artist;
	private string album;
	private ushort maxSongSpeed;
	private ushort lowSongSpeed;
	private byte songsPerClient;
	private bool clientRemoveSongs;
	private ushort tickRate;

	private int maxPlayers;
	private int minRequiredPlayers;

	private string songTitle;
    private int maxSpectators;

    private bool onlyHostChoosesSongs;
    private bool isComplete;

	public bool OnlyHostChoosesSongs { get { return onlyHostChoosesSongs; } set { onlyHostChoosesSongs = value; } }
    public bool ClientRemoveSongs { get { return clientRemoveSongs; } set { clientRemoveSongs = value; } }
    public int MaxSpectators { get { return maxSpectators; } set { maxSpectators = value; } }
    
    public int MaxPlayers { get { return maxPlayers; } set { maxPlayers = value; } }
    public int MinRequiredPlayers { get { return  minRequiredPlayers; } set {  minRequiredPlayers = value; } }
    public string SongTitle { get { return songTitle; } set { songTitle = value; } }
    public ushort LowSongSpeed { get { return lowSongSpeed; } set { lowSongSpeed = value; } }
    public ushort MaxSongSpeed { get { return maxSongSpeed; } set { maxSongSpeed = value; } }
    public bool IsComplete { get { return isComplete; } }
    /// <summary>
    /// TickRate is a ushort, so it holds 0 to 65535.
    /// </summary>
    public ushort TickRate { get { return tickRate; } set { tickRate = value; } }
    public string Artist { get { return artist; } set { artist = value; } }
    public byte SongsPerClient { get { return songsPerClient; } set { songsPerClient = value; } }
    /// <summary>
    /// Derived from MaxPlayers and MaxSpectators: 4 players with 4 spectators give 8. It is not
    /// stored and follows any change to either value.
    /// </summary>
    public int MaxConnections { get { return MaxPlayers + MaxSpectators; } }
    public string Album { get { return album; } set { album = value; } }
}
