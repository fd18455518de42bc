/*
 * Serializes a player's PlayerStats snapshot for the stats message. Write emits the index and
 * fixed counters in a set order, then the section list. Read builds a new PlayerStats from them in
 * that same order. It checks the section count from the wire against the message size before
 * allocating the section array.
 */
using StrikeCore;
using System.IO;

/// <summary>
/// End-of-song statistics: the player's index byte, 20 int32 fields, then a length-prefixed list of section
/// hit and total counts.
/// </summary>
public class StatsSync : IMessage
{
    public byte PlayerIndex;
    /// <summary>
    /// Write reads sectionNotesInfo.Length, so the snapshot's section array must be set before
    /// sending, while Read replaces the snapshot with a new instance.
    /// </summary>
    public PlayerStats StatsSnapshot;

    #region Methods

    public MessageType Kind
    {
        get { return MessageType.Stats; }
    }

    /// <summary>
    /// Field order here defines the wire layout; Read must read in exactly this order.
    /// </summary>
    public void Write(NetworkWriter writer)
    {
        writer.Write(PlayerIndex);
        writer.Write(StatsSnapshot.score);
        writer.Write(StatsSnapshot.soloScore);
        writer.Write(StatsSnapshot.combo);
        writer.Write(StatsSnapshot.notesHit);
        writer.Write(StatsSnapshot.starPowersHit);
        writer.Write(StatsSnapshot.totalStarPowers);
        writer.Write(StatsSnapshot.totalNotes);
        writer.Write(StatsSnapshot.starPowerAccrued);
        writer.Write(StatsSnapshot.noteScore);
        writer.Write(StatsSnapshot.sustainScore);
        writer.Write(StatsSnapshot.comboScore);
        writer.Write(StatsSnapshot.starPowerScore);
        writer.Write(StatsSnapshot.activations);
        writer.Write(StatsSnapshot.overstrums);
        writer.Write(StatsSnapshot.timeInSP);
        writer.Write(StatsSnapshot.fretsBetweenNotes);
        writer.Write(StatsSnapshot.ghostNotes);
        writer.Write(StatsSnapshot.ghostNotesTotal);
        writer.Write(StatsSnapshot.accentNotes);
        writer.Write(StatsSnapshot.accentNotesTotal);
        // The count goes out as an int32 and each section adds two int32 values, 8 bytes per
        // section, so 3 sections make a tail of 4 + 24 bytes.
        writer.Write(StatsSnapshot.sectionNotesInfo.Length);
        for (int i = 0; i < StatsSnapshot.sectionNotesInfo.Length; i++)
        {
            writer.Write(StatsSnapshot.sectionNotesInfo[i].numberOfHitNotes);
            writer.Write(StatsSnapshot.sectionNotesInfo[i].numberOfTotalNotes);
        }
    }

    public void Read(NetReader reader)
    {
        PlayerIndex = reader.ReadByte();
        // Object-initializer assignments run in the written order, so these reads line up with
        // Write field by field.
        StatsSnapshot = new PlayerStats
        {
            score = reader.ReadInt32(),
            soloScore = reader.ReadInt32(),
            combo = reader.ReadInt32(),
            notesHit = reader.ReadInt32(),
            starPowersHit = reader.ReadInt32(),
            totalStarPowers = reader.ReadInt32(),
            totalNotes = reader.ReadInt32(),
            starPowerAccrued = reader.ReadInt32(),
            noteScore = reader.ReadInt32(),
            sustainScore = reader.ReadInt32(),
            comboScore = reader.ReadInt32(),
            starPowerScore = reader.ReadInt32(),
            activations = reader.ReadInt32(),
            overstrums = reader.ReadInt32(),
            timeInSP = reader.ReadInt32(),
            fretsBetweenNotes = reader.ReadInt32(),
            ghostNotes = reader.ReadInt32(),
            ghostNotesTotal = reader.ReadInt32(),
            accentNotes = reader.ReadInt32(),
            accentNotesTotal = reader.ReadInt32(),
        };
        int sectionCount = reader.ReadInt32();
        // Each section takes 8 bytes, so any count above Size / 8 is rejected. For example, with
        // Size 200 the limit is 25, and a count of 26 or a negative count throws before any
        // allocation.
        if (sectionCount < 0 || sectionCount > reader.Size / 8)
        {
            throw new InvalidDataException("Section count does not match the message size.");
        }
        // A count of 0 yields an empty array, and the loop below reads nothing.
        StatsSnapshot.sectionNotesInfo = new SectionNotesInfo[sectionCount];
        for (int i = 0; i < StatsSnapshot.sectionNotesInfo.Length; i++)
        {
            StatsSnapshot.sectionNotesInfo[i].numberOfHitNotes = reader.ReadInt32();
            StatsSnapshot.sectionNotesInfo[i].numberOfTotalNotes = reader.ReadInt32();
        }
    }

    #endregion
}
