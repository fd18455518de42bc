using StrikeCore;

/// <summary>
/// Broadcasts the spectator total as one int32.
/// </summary>
public class SpectatorCountSync : IMessage
{
    public int SpectatorTotal;

    #region Methods

    public void SerializeState(NetworkWriter writer)
    {
        writer.Write(SpectatorTotal);
    }

    public MessageType SpectatorCount
    {
        get { return MessageType.SpectatorCount; }
    }

    public void DeserializeState(NetReader reader)
    {
        SpectatorTotal = reader.ReadInt32();
    }

    #endregion
}
