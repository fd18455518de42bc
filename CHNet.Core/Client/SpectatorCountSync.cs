/*
 * Carries one int32 spectator total under MessageType.SpectatorCount, with Write and Read handling
 * only that field.
 */
using StrikeCore;

public class SpectatorCountSync : IMessage
{
    public int SpectatorTotal;

    #region Methods

    public void Write(NetworkWriter writer)
    {
        writer.Write(SpectatorTotal);
    }

    public MessageType Kind
    {
        get { return MessageType.SpectatorCount; }
    }

    public void Read(NetReader reader)
    {
        SpectatorTotal = reader.ReadInt32();
    }

    #endregion
}
