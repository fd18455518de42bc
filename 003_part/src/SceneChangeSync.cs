using StrikeCore;

/// <summary>
/// Sends the scene as one byte, so SceneId values must fit in 0-255.
/// </summary>
public class SceneChangeSync : IMessage
{
    public SceneId Scene;

    #region Methods

    public MessageType SceneChange
    {
        get { return MessageType.SceneChange; }
    }

    public void SerializeState(NetworkWriter writer)
    {
        writer.Write((byte)Scene);
    }

    public void DeserializeState(NetReader reader)
    {
        // The byte is cast back without range checks.
        Scene = (SceneId)reader.ReadByte();
    }


    #endregion
}
