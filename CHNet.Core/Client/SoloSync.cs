/*
 * Reports a solo's type and source bytes and a bonus flag. The bonus, note count and multiplier
 * follow on the wire only when that flag is set, and Read branches the same way.
 */
using StrikeCore;

public class SoloSync : IMessage
{
    public byte SoloType;
    public byte SoloSource;
    public bool HasSoloBonus;
    public int SoloBonus;
    public int SoloNotes;
    public float SoloMultiplier;

    #region Methods

    public MessageType Kind
    {
        get { return MessageType.Solo; }
    }

    public void Write(NetworkWriter writer)
    {
        writer.Write(SoloType);
        writer.Write(SoloSource);
        writer.Write(HasSoloBonus);
        if (HasSoloBonus)
        {
            writer.Write(SoloBonus);
            writer.Write(SoloNotes);
            writer.Write(SoloMultiplier);
        }
    }

    public void Read(NetReader reader)
    {
        SoloType = reader.ReadByte();
        SoloSource = reader.ReadByte();
        HasSoloBonus = reader.ReadBoolean();
        // When the flag is false, the three bonus fields are not read and keep whatever values
        // this instance already held.
        if (HasSoloBonus)
        {
            SoloBonus = reader.ReadInt32();
            SoloNotes = reader.ReadInt32();
            SoloMultiplier = reader.ReadFloat();
        }
    }

    #endregion
}
