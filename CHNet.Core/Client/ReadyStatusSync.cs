using StrikeCore;

/// <summary>
/// Shares one player's ready flag; version byte is written first.
/// </summary>
public class ReadyStatusSync : IMessage
{
    public byte Version;
    public bool IsReady;

    #region Methods

    public void Write(NetworkWriter writer)
    {
        writer.Write(Version);
        writer.Write(IsReady);
    }

    public void Read(NetReader reader)
    {
        // Field order must mirror Write.
        Version = reader.ReadByte();
        IsReady = reader.ReadBoolean();
    }

    public MessageType Kind
    {
        get { return MessageType.ReadyStatus; }
    }

    #endregion
}
