using StrikeCore;

/// <summary>
/// Shares one player's ready flag; the player's index is written first.
/// </summary>
public class ReadyStatusSync : IMessage
{
    public byte PlayerIndex;
    public bool IsReady;

    #region Methods

    public void Write(NetworkWriter writer)
    {
        writer.Write(PlayerIndex);
        writer.Write(IsReady);
    }

    public void Read(NetReader reader)
    {
        // Field order must mirror Write.
        PlayerIndex = reader.ReadByte();
        IsReady = reader.ReadBoolean();
    }

    public MessageType Kind
    {
        get { return MessageType.ReadyStatus; }
    }

    #endregion
}
