/*
 * A message of one boolean flag under MessageType.RemoveSong, written and read as its only field
 * so both sides stay in step.
 */
using StrikeCore;

public class RemoveSongSync : IMessage
{
    public bool RemoveAll;

    #region Methods

    public MessageType Kind
    {
        get { return MessageType.RemoveSong; }
    }

    public void Write(NetworkWriter writer)
    {
        writer.Write(RemoveAll);
    }

    public void Read(NetReader reader)
    {
        RemoveAll = reader.ReadBoolean();
    }

    #endregion
}
