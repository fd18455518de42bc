/*
 * Sends a scene identifier as a single byte: Write narrows SceneId to byte and Read casts it back,
 * so a value must fit in a byte to round-trip.
 */
using StrikeCore;

public class SceneChangeSync : IMessage
{
    public SceneId Scene;

    #region Methods

    public MessageType Kind
    {
        get { return MessageType.SceneChange; }
    }

    public void Write(NetworkWriter writer)
    {
        writer.Write((byte)Scene);
    }

    public void Read(NetReader reader)
    {
        Scene = (SceneId)reader.ReadByte();
    }


    #endregion
}
