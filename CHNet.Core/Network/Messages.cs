using System;
using System.Buffers.Binary;

/// <summary>
/// A message on the wire is its kind byte followed by the fields that Write puts and Read takes.
/// </summary>
public interface IMessage
{
    MessageType Kind { get; }

    void Write(NetworkWriter writer);

    void Read(NetReader reader);
}

/// <summary>
/// Handlers take no arguments: the sender and the payload are in the manager's NetworkContext.
/// </summary>
public delegate void MessageHandler();

/// <summary>
/// The kind byte of every message. Kinds below 17 go to the manager's dispatcher, the others to the
/// current state's.
/// </summary>
public enum MessageType : byte
{
    Connect,
    Chat,
    Profile,
    ReadyStatus,
    SceneChange,
    DisconnectRequest,
    Checksum,
    ClientHashes,
    GameMode,
    INISync,
    PeerDisconnect,
    HostMigration,
    Latency,
    SpectatorCount,
    AvailableSongs,

    GameplayUpdate = 17,
    FirstMiss,
    MenuMovement,
    Solo,
    Stats,
    NextSong,
    EndSetlist,
    SongRequest,
    AddSong,
    RemoveSong
}

/// <summary>
/// The session's states, sent as one byte. Five have a state of their own; NextSong re-enters
/// Gameplay.
/// </summary>
public enum SceneId : byte
{
    StartScreen,
    Lobby,
    Countdown,
    Gameplay,
    SongCompare,
    NextSong
}

/// <summary>
/// A 16-byte song hash compared by value.
/// </summary>
public struct SongHash : IEquatable<SongHash>
{
    private ulong high;
    private ulong low;

    public void SetData(byte[] data)
    {
        high = BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(0, 8));
        low = BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(8, 8));
    }

    public byte[] ToArray()
    {
        byte[] data = new byte[16];
        BinaryPrimitives.WriteUInt64BigEndian(data.AsSpan(0, 8), high);
        BinaryPrimitives.WriteUInt64BigEndian(data.AsSpan(8, 8), low);
        return data;
    }

    public bool Equals(SongHash other)
    {
        return high == other.high && low == other.low;
    }

    public override bool Equals(object obj)
    {
        return obj is SongHash other && Equals(other);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(high, low);
    }

    /// <summary>
    /// The 32 hex digits of the hash, used as its cache key.
    /// </summary>
    public override string ToString()
    {
        return Convert.ToHexString(ToArray());
    }
}

namespace CHNet.Core
{
    /// <summary>
    /// The byte a refused client receives as the reject data.
    /// </summary>
    public enum ConnectionResult : byte
    {
        Accepted,
        Rejected,
        VersionMismatch,
        WrongPassword,
        SpectatorsFull,
        ServerFull
    }
}
