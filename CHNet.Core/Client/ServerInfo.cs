/*
 * Holds one discovered server's details, read in a fixed order from a discovery reply, plus the
 * identifier that tells replies from the same server apart.
 */
using System.Linq;

public class ServerInfo
{
	public string ServerName;

	public System.Net.IPEndPoint Endpoint;

	public int PlayerCount;

	public int MaxPlayers;

	public int SpectatorCount;

	public int MaxSpectators;

	public bool IsFull;

	public StrikeCore.GameMode Mode;

	public bool IsLocal;

	private byte[] identifier;

	public ServerInfo(NetReader reader, System.Net.IPEndPoint endpoint, byte[] identifier)
	{
		this.Endpoint = endpoint;
		ServerName = reader.GetString();
		IsFull = reader.GetBool();
		PlayerCount = reader.GetByte();
		MaxPlayers = reader.GetByte();
		SpectatorCount = reader.GetShort();
		MaxSpectators = reader.GetShort();
		Mode = (StrikeCore.GameMode)reader.GetByte();
		IsLocal = reader.GetBool();
		this.identifier = identifier;
	}

	public bool MatchesIdentifier(byte[] other)
	{
		// Compares the identifiers byte by byte, so two separate arrays with equal contents match.
		return identifier.SequenceEqual(other);
	}
}
