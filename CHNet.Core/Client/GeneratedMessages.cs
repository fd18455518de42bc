/// <summary>
/// Defines the network message types: each class implements IMessage, reports its MessageType
/// through Kind, writes its fields with Write to a NetworkWriter and fills them back with Read from
/// a NetReader. Fields are written back to back with no markers, so Read must take the same fields,
/// widths and order that Write emits. Some messages shrink values to save space.
/// GameplayUpdateMessage packs time and accuracy into a ushort and a byte, and
/// AvailableSongsMessage packs a bit set into 32-bit words read and written through one shared
/// cursor. Messages with no fields send an empty payload.
/// </summary>
public class AddSongMessage : IMessage
{
	public SongHash Hash;
	public ushort Speed;
	public byte PlayerSlot;

	public AddSongMessage()
	{
	}

	public void Write(NetworkWriter writer)
	{
		writer.Write(Speed);
		writer.Write(PlayerSlot);
		// Read takes exactly 16 bytes for the hash after Speed and PlayerSlot, so the array
		// written here must be that long for the data after it to stay aligned.
		writer.Write(Hash.ToArray());
	}

	public MessageType Kind
	{
		get
		{
			return MessageType.AddSong;
		}
	}

	public void Read(NetReader reader)
	{
		Speed = reader.ReadUInt16();
		PlayerSlot = reader.ReadByte();
		byte[] data = new byte[16];
		reader.ReadBytes(data, 16);
		Hash.SetData(data);
	}
}

public class AvailableSongsMessage : IMessage
{
	/// <summary>
	/// Counts bits added by WriteBit. Write uses it to size the payload, while BitCount holds the
	/// count received by Read.
	/// </summary>
	private short writtenBitCount;
	public short BitCount;
	/// <summary>
	/// wordIndex and bitIndex form one cursor shared by ReadBit and WriteBit. Bits fill each word
	/// from bit 0 upward, then move on to the next word.
	/// </summary>
	private int wordIndex;
	private int bitIndex;
	/// <summary>
	/// WriteBit never grows this array, so the default 200 words hold at most 6400 bits.
	/// </summary>
	private int[] words = new int[200];

	/// <summary>
	/// Reads from wherever the cursor stands. Read does not move the cursor, so Reset is needed
	/// first to start at bit 0.
	/// </summary>
	public bool ReadBit()
	{
		bool bit = (words[wordIndex] >> bitIndex & 1) == 1;
		bitIndex++;
		if (bitIndex == 32)
		{
			wordIndex++;
			bitIndex = 0;
		}
		return bit;
	}

	public void WriteBit(sbyte value)
	{
		int mask = 1 << bitIndex;
		// Only 1 sets the bit. Every other value clears it, so stale bits from an earlier use are
		// overwritten.
		if (value == 1)
		{
			words[wordIndex] |= mask;
		}
		else
		{
			words[wordIndex] &= ~mask;
		}
		writtenBitCount++;
		bitIndex++;
		if (bitIndex == 32)
		{
			wordIndex++;
			bitIndex = 0;
		}
	}

	/// <summary>
	/// Only rewinds the cursor and the count. Old bits stay in words until WriteBit overwrites
	/// them.
	/// </summary>
	public void Reset()
	{
		bitIndex = 0;
		wordIndex = 0;
		writtenBitCount = 0;
	}

	public void Write(NetworkWriter writer)
	{
		writer.Write(writtenBitCount);
		// Sends only the words that hold written bits, rounded up. For example, 40 bits gives
		// ceil(1.25) = 2 words.
		int wordCount = StrikeCore.Numerics.CeilToInt((float)writtenBitCount / 32f);
		for (int n = 0; n < wordCount; n++)
		{
			writer.Write(words[n]);
		}
	}

	public MessageType Kind
	{
		get
		{
			return MessageType.AvailableSongs;
		}
	}

	public void Read(NetReader reader)
	{
		BitCount = reader.ReadInt16();
		int wordCount = StrikeCore.Numerics.CeilToInt((float)BitCount / 32f);
		// Grows the array only when the incoming count needs more words than it has, and never
		// shrinks it.
		if (wordCount > words.Length)
		{
			words = new int[wordCount];
		}
		for (int n = 0; n < wordCount; n++)
		{
			words[n] = reader.ReadInt32();
		}
	}
}

public class ChatMessage : IMessage
{
	public byte PlayerSlot;
	public string Text;

	public void Read(NetReader reader)
	{
		PlayerSlot = reader.ReadByte();
		Text = reader.ReadString();
	}

	public void Write(NetworkWriter writer)
	{
		writer.Write(PlayerSlot);
		writer.Write(Text);
	}

	public MessageType Kind
	{
		get
		{
			return MessageType.Chat;
		}
	}
}

public class ChecksumMessage : IMessage
{
	public SongHash Hash;
	public int SongCount;

	public void Read(NetReader reader)
	{
		SongCount = reader.ReadInt32();
		byte[] data = new byte[16];
		reader.ReadBytes(data, 16);
		Hash.SetData(data);
	}

	public void Write(NetworkWriter writer)
	{
		writer.Write(SongCount);
		writer.Write(Hash.ToArray());
	}

	public MessageType Kind
	{
		get
		{
			return MessageType.Checksum;
		}
	}
}

public class ConnectMessage : IMessage
{
	public ushort TickRate;
	public int PlayerIndex;
	public int HostIndex;
	public StrikeCore.GameMode Mode;

	public MessageType Kind
	{
		get
		{
			return MessageType.Connect;
		}
	}

	public void Write(NetworkWriter writer)
	{
		writer.Write(TickRate);
		writer.Write(PlayerIndex);
		writer.Write(HostIndex);
		// Mode is narrowed to one byte, so only GameMode values from 0 to 255 survive the round
		// trip.
		writer.Write((byte)Mode);
	}

	public void Read(NetReader reader)
	{
		TickRate = reader.ReadUInt16();
		PlayerIndex = reader.ReadInt32();
		HostIndex = reader.ReadInt32();
		Mode = (StrikeCore.GameMode)reader.ReadByte();
	}
}

/// <summary>
/// Carries no fields; the message kind alone is the request.
/// </summary>
public class DisconnectRequestMessage : IMessage
{
	public MessageType Kind
	{
		get
		{
			return MessageType.DisconnectRequest;
		}
	}

	public void Write(NetworkWriter writer)
	{
	}

	public void Read(NetReader reader)
	{
	}
}

public class FirstMissMessage : IMessage
{
	public byte PlayerSlot;

	public void Write(NetworkWriter writer)
	{
		writer.Write(PlayerSlot);
	}

	public MessageType Kind
	{
		get
		{
			return MessageType.FirstMiss;
		}
	}

	public void Read(NetReader reader)
	{
		PlayerSlot = reader.ReadByte();
	}
}

public class GameModeMessage : IMessage
{
	public StrikeCore.GameMode Mode;

	public MessageType Kind
	{
		get
		{
			return MessageType.GameMode;
		}
	}

	public void Write(NetworkWriter writer)
	{
		writer.Write((byte)Mode);
	}

	public void Read(NetReader reader)
	{
		Mode = (StrikeCore.GameMode)reader.ReadByte();
	}
}

public class GameplayUpdateMessage : IMessage
{
	public byte PlayerSlot;
	public int Combo;
	public float Time;
	public int HitCount;
	public float Accuracy;
	private int lastCombo;
	private float lastTime;
	private int lastHitCount;

	public void Read(NetReader reader)
	{
		PlayerSlot = reader.ReadByte();
		Combo = reader.ReadInt32();
		HitCount = reader.ReadInt32();
		// Time travels as whole milliseconds in a ushort. For example, 1.2345 s is written as 1234
		// and read back as 1.234 s, and 65.535 s is the largest value that fits.
		Time = (float)reader.ReadUInt16() / 1000f;
		// Accuracy is scaled to one byte and truncated when written. For example, 0.5 becomes 127
		// and reads back as about 0.498.
		Accuracy = (float)reader.ReadByte() / 255f;
	}

	/// <summary>
	/// Compares Combo, Time and HitCount with the last snapshot and stores the new values whenever
	/// they differ. A second call with no changes returns false, and changes to Accuracy or
	/// PlayerSlot alone are not detected.
	/// </summary>
	public bool HasChanged()
	{
		if (lastCombo != Combo || lastTime != Time || HitCount != lastHitCount)
		{
			lastCombo = Combo;
			lastTime = Time;
			lastHitCount = HitCount;
			return true;
		}
		return false;
	}

	public MessageType Kind
	{
		get
		{
			return MessageType.GameplayUpdate;
		}
	}

	public void Write(NetworkWriter writer)
	{
		writer.Write(PlayerSlot);
		writer.Write(Combo);
		writer.Write(HitCount);
		writer.Write((ushort)(Time * 1000f));
		writer.Write((byte)(Accuracy * 255f));
	}
}

public class HostMigrationMessage : IMessage
{
	public int HostId;

	public void Read(NetReader reader)
	{
		HostId = reader.ReadInt32();
	}

	public void Write(NetworkWriter writer)
	{
		writer.Write(HostId);
	}

	public MessageType Kind
	{
		get
		{
			return MessageType.HostMigration;
		}
	}
}

public class IniSyncMessage : IMessage
{
	public bool Enabled;
	public byte PlayerSlot;
	public ushort Revision;
	public double Timestamp;
	public int Frames;
	public int Steps;
	public bool Muted;

	public MessageType Kind
	{
		get
		{
			return MessageType.INISync;
		}
	}

	/// <summary>
	/// Seven fields in fixed order, including an 8-byte double for Timestamp. They must match Write
	/// exactly.
	/// </summary>
	public void Read(NetReader reader)
	{
		Enabled = reader.ReadBoolean();
		PlayerSlot = reader.ReadByte();
		Revision = reader.ReadUInt16();
		Timestamp = reader.ReadDouble();
		Frames = reader.ReadInt32();
		Steps = reader.ReadInt32();
		Muted = reader.ReadBoolean();
	}

	public void Write(NetworkWriter writer)
	{
		writer.Write(Enabled);
		writer.Write(PlayerSlot);
		writer.Write(Revision);
		writer.Write(Timestamp);
		writer.Write(Frames);
		writer.Write(Steps);
		writer.Write(Muted);
	}
}

public class MenuMovementMessage : IMessage
{
	public byte FromIndex;
	public byte ToIndex;

	public MessageType Kind
	{
		get
		{
			return MessageType.MenuMovement;
		}
	}

	public void Read(NetReader reader)
	{
		FromIndex = reader.ReadByte();
		ToIndex = reader.ReadByte();
	}

	public void Write(NetworkWriter writer)
	{
		writer.Write(FromIndex);
		writer.Write(ToIndex);
	}
}

/// <summary>
/// NextSongMessage and EndSetlistMessage carry no payload; only their Kind tells them apart.
/// </summary>
public class NextSongMessage : IMessage
{
	public MessageType Kind
	{
		get
		{
			return MessageType.NextSong;
		}
	}

	public void Write(NetworkWriter writer)
	{
	}

	public void Read(NetReader reader)
	{
	}
}

public class EndSetlistMessage : IMessage
{
	public MessageType Kind
	{
		get
		{
			return MessageType.EndSetlist;
		}
	}

	public void Read(NetReader reader)
	{
	}

	public void Write(NetworkWriter writer)
	{
	}
}

public class PeerDisconnectMessage : IMessage
{
	public byte PlayerSlot;

	public void Write(NetworkWriter writer)
	{
		writer.Write(PlayerSlot);
	}

	public MessageType Kind
	{
		get
		{
			return MessageType.PeerDisconnect;
		}
	}

	public void Read(NetReader reader)
	{
		PlayerSlot = reader.ReadByte();
	}
}

public class LatencyMessage : IMessage
{
	/// <summary>
	/// Starts with four samples, but Read replaces the whole array with whatever length the reader
	/// returns.
	/// </summary>
	public short[] Samples = new short[4];

	public void Write(NetworkWriter writer)
	{
		writer.WriteInt16Array(Samples);
	}

	public MessageType Kind
	{
		get
		{
			return MessageType.Latency;
		}
	}

	public void Read(NetReader reader)
	{
		Samples = reader.ReadInt16Array();
	}
}
