public class SongData
{
	public string networkKey;
	public string serverName;
	public string serverPassword;
	public bool allowReset;

	private string artist;
	private string album;
	private ushort level;
	private ushort rating;
	private byte difficulty;
	private bool isEnabled;
	private ushort score;

	private int startTime;
	private int duration;

	private string songTitle;
    private int delay;

    private bool isStarted;
    private bool isComplete;

	public bool IsStarted { get { return isStarted; } set { isStarted = value; } }
    public bool IsEnabled { get { return isEnabled; } set { isEnabled = value; } }
    public int Delay { get { return delay; } set { delay = value; } }
    
    public int StartTime { get { return startTime; } set { startTime = value; } }
    public int Duration { get { return  duration; } set {  duration = value; } }
    public string SongTitle { get { return songTitle; } set { songTitle = value; } }
    public ushort Rating { get { return rating; } set { rating = value; } }
    public ushort Level { get { return level; } set { level = value; } }
    /// <summary>
    /// There is no setter, so this stays false unless code inside the class sets it.
    /// </summary>
    public bool IsComplete { get { return isComplete; } }
    /// <summary>
    /// Score is a ushort, so it holds 0 to 65535.
    /// </summary>
    public ushort Score { get { return score; } set { score = value; } }
    public string Artist { get { return artist; } set { artist = value; } }
    public byte Difficulty { get { return difficulty; } set { difficulty = value; } }
    /// <summary>
    /// Derived from StartTime and Delay, not Duration: StartTime 1000 with Delay 250 gives 1250. It
    /// is not stored and follows any change to either value.
    /// </summary>
    public int TotalTime { get { return StartTime + Delay; } }
    public string Album { get { return album; } set { album = value; } }
}
