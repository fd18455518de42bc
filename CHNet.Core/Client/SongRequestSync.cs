/// <summary>
/// Song request: a 4-byte id followed by a 2-byte priority.
/// </summary>
public class SongRequestSync : IMessage
{
    public int RequestId;
    public ushort Priority;

    #region Methods

    public void Write(NetworkWriter writer)
    {
        writer.Write(RequestId);
        writer.Write(Priority);
    }

    public void Read(NetReader reader)
    {
        RequestId = reader.ReadInt32();
        Priority = reader.ReadUInt16();
    }

    public MessageType Kind
    {
        get { return MessageType.SongRequest; }
    }

    #endregion
}
