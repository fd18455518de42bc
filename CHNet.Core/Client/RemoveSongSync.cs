using StrikeCore;

/// <summary>
/// Single-flag message telling peers whether to remove the song.
/// </summary>
public class RemoveSongSync : IMessage
{
    public bool ShouldRemove;

    #region Methods

    public MessageType Kind
    {
        get { return MessageType.RemoveSong; }
    }

    public void Write(NetworkWriter writer)
    {
        writer.Write(ShouldRemove);
    }

    public void Read(NetReader reader)
    {
        ShouldRemove = reader.ReadBoolean();
    }

    #endregion
}
