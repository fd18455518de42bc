/*
 * Carries one player's index plus a byte payload that holds either a compact settings block or the
 * profile's remote state. The sender fills Payload with SaveSettings or SaveRemoteState before
 * calling Write. The receiver calls Read and then LoadSettings or ApplyProfile, whichever matches
 * how the payload was built.
 */
using StrikeCore;
using System.IO;

public class PlayerProfileSync : IMessage
{
    public byte PlayerIndex;
    public byte[] Payload;
    public bool IsPartial;

    private const int PartialSize = 12;

    #region Methods

    public void Write(NetworkWriter writer)
    {
        writer.Write(PlayerIndex);
        writer.WriteByteArray(Payload);
    }

    public void ApplyProfile(BasePlayerProfile localProfile, bool isLocalMultiplayer)
    {
        // Cleared before reading, so it stays 0 unless ReadBinaryRemote sets it.
        localProfile.displayName.CurrentValue = 0;

        using (var memoryStream = new MemoryStream(Payload))
        using (var byteReader = new BinaryReader(memoryStream))
        {
            localProfile.ReadBinaryRemote(byteReader);
        }

        // Done after the read, so in local multiplayer this zero overrides any value the payload
        // carried.
        if (isLocalMultiplayer)
        {
            localProfile.leftyFlip.CurrentValue = 0;
        }
    }

    public void LoadSettings(BasePlayerProfile localProfile)
    {
        using (var memoryStream = new MemoryStream(Payload))
        using (var byteReader = new BinaryReader(memoryStream))
        {
            // The layout mirrors SaveSettings: an int32 then two sbytes, 6 bytes in all, read in
            // the same order.
            localProfile.noteModifier = (Modifier)byteReader.ReadInt32();
            localProfile.instrument = (Instrument)byteReader.ReadSByte();
            localProfile.difficulty = (Difficulty)byteReader.ReadSByte();
        }
    }

    public void Read(NetReader reader)
    {
        PlayerIndex = reader.ReadByte();
        Payload = reader.ReadByteArray();
        // IsPartial is true only when the reader's Size is exactly 12, and any other size counts
        // as not partial.
        IsPartial = (reader.Size == PartialSize);
    }

    public MessageType Kind
    {
        get { return MessageType.Profile; }
    }

    public void SaveSettings(BasePlayerProfile localProfile)
    {
        using (var memoryStream = new MemoryStream())
        using (var byteWriter = new BinaryWriter(memoryStream))
        {
            byteWriter.Write((int)localProfile.noteModifier);
            byteWriter.Write((sbyte)localProfile.instrument);
            byteWriter.Write((sbyte)localProfile.difficulty);
            Payload = memoryStream.ToArray();
        }
    }

    public void SaveRemoteState(BasePlayerProfile localProfile)
    {
        using (var memoryStream = new MemoryStream())
        using (var byteWriter = new BinaryWriter(memoryStream))
        {
            localProfile.WriteBinaryRemote(byteWriter);
            Payload = memoryStream.ToArray();
        }
    }

    #endregion
}
