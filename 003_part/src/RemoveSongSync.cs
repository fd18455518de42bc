using StrikeCore;

/// <summary>
/// Single-flag message telling peers whether to remove the song.
/// </summary>
public class RemoveSongSync : IMessage
{
    public bool ShouldRemove;

    #region Methods

    public MessageType RemoveSong
    {
        get { return MessageType.RemoveSong; }
    }

    public void SerializeState(NetworkWriter writer)
    {
        writer.Write(ShouldRemove);
    }

    public void DeserializeState(NetReader reader)
    {
        ShouldRemove = reader.ReadBoolean();
    }

    #endregion
}
