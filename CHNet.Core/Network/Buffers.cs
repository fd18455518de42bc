using LiteNetLib.Utils;

/// <summary>
/// The buffer messages are written into: LiteNetLib's writer with a Write for each field type.
/// </summary>
public class NetworkWriter : NetDataWriter
{
    public void Write(byte value) { Put(value); }
    public void Write(bool value) { Put(value); }
    public void Write(short value) { Put(value); }
    public void Write(ushort value) { Put(value); }
    public void Write(int value) { Put(value); }
    public void Write(float value) { Put(value); }
    public void Write(double value) { Put(value); }
    public void Write(string value) { Put(value); }

    /// <summary>
    /// Raw bytes with no length prefix, such as a 16-byte hash.
    /// </summary>
    public void Write(byte[] value) { Put(value); }

    public void WriteInt16Array(short[] value) { PutArray(value); }

    /// <summary>
    /// An int32 length, then the bytes.
    /// </summary>
    public void WriteByteArray(byte[] value)
    {
        Put(value.Length);
        Put(value);
    }
}

/// <summary>
/// LiteNetLib's reader with a Read for each field type the writer writes.
/// </summary>
public class NetReader : NetDataReader
{
    /// <summary>
    /// The size of the whole packet, kind byte included.
    /// </summary>
    public int Size { get { return UserDataSize; } }

    public byte ReadByte() { return GetByte(); }
    public bool ReadBoolean() { return GetBool(); }
    public short ReadInt16() { return GetShort(); }
    public ushort ReadUInt16() { return GetUShort(); }
    public int ReadInt32() { return GetInt(); }
    public float ReadFloat() { return GetFloat(); }
    public double ReadDouble() { return GetDouble(); }
    public string ReadString() { return GetString(); }
    public short[] ReadInt16Array() { return GetShortArray(); }
    public void ReadBytes(byte[] destination, int count) { GetBytes(destination, count); }

    public byte[] ReadByteArray()
    {
        byte[] value = new byte[GetInt()];
        GetBytes(value, value.Length);
        return value;
    }
}

/// <summary>
/// The reader of a received packet: it reads the packet's bytes while its event is handled.
/// </summary>
public class PacketReader : NetReader
{
    public void SetPacket(NetDataReader packet)
    {
        SetSource(packet.RawData, packet.UserDataOffset, packet.RawDataSize);
    }
}
