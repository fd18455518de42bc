/// <summary>
/// Song request: a 4-byte song index followed by a 2-byte speed.
/// </summary>
public class SongRequestSync : IMessage
{
    public int SongIndex;
    public ushort Speed;

    #region Methods

    public void Write(NetworkWriter writer)
    {
        writer.Write(SongIndex);
        writer.Write(Speed);
    }

    public void Read(NetReader reader)
    {
        SongIndex = reader.ReadInt32();
        Speed = reader.ReadUInt16();
    }

    public MessageType Kind
    {
        get { return MessageType.SongRequest; }
    }

    #endregion
}
