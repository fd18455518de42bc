/// <summary>
/// Carries a byte count followed by that many song hashes, each sent as 16 raw bytes, and Read
/// rebuilds the array at exactly the received count.
/// </summary>
public class ClientHashSync : IMessage
{
    public const int MaxHashes = 50;

    public byte HashCount;
    public SongHash[] Hashes = new SongHash[MaxHashes];

    public MessageType Kind
    {
        get { return MessageType.ClientHashes; }
    }

    public void Write(NetworkWriter writer)
    {
        writer.Write(HashCount);
        // Writes HashCount entries, as many as the reader reads.
        for (int i = 0; i < HashCount; i++)
        {
            var array = Hashes[i].ToArray();
            for (int j = 0; j < 16; j++)
            {
                writer.Write(array[j]);
            }
        }
    }

    public void Read(NetReader reader)
    {
        HashCount = reader.ReadByte();
        // Replaces the 50-slot array with one sized to the count, so after Read Hashes.Length
        // equals HashCount, and a count of 0 gives an empty array.
        Hashes = new SongHash[HashCount];

        int index = 0;
        while (index < Hashes.Length)
        {
            byte[] byteArray = new byte[16];
            reader.ReadBytes(byteArray, 16);
            Hashes[index].SetData(byteArray);
            index++;
        }
    }
}
