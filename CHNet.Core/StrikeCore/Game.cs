/*
 * Defines the game data a session exchanges: enums for mode, modifier, instrument and difficulty,
 * small numeric helpers, a player profile with a fixed binary layout for remote peers, and
 * per-player stat counters. WriteBinaryRemote and ReadBinaryRemote must keep the same field order,
 * because the reader takes bytes by position.
 */
using System;
using System.IO;

namespace StrikeCore
{
    public enum GameMode : byte
    {
        Standard,
        Battle
    }

    public enum Modifier
    {
        None
    }

    public enum Instrument : sbyte
    {
        Guitar,
        Bass,
        Drums
    }

    public enum Difficulty : sbyte
    {
        Easy,
        Medium,
        Hard,
        Expert
    }

    public static class Numerics
    {
        /// <summary>
        /// Works for any IComparable type. For example, Clamp(7, 0, 5) returns 5 and Clamp(-2, 0,
        /// 5) returns 0. If min exceeds max, a value below min still returns min.
        /// </summary>
        public static T Clamp<T>(T value, T min, T max) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0)
            {
                return min;
            }
            return value.CompareTo(max) > 0 ? max : value;
        }

        /// <summary>
        /// Rounds toward positive infinity before truncating: 2.1 gives 3, while -2.1 gives -2.
        /// </summary>
        public static int CeilToInt(float value)
        {
            return (int)Math.Ceiling(value);
        }
    }

    /// <summary>
    /// A player's profile. Its remote layout starts with the settings layout (int32 modifier, then
    /// signed-byte instrument and difficulty), so a settings payload overwrites that start.
    /// </summary>
    public class BasePlayerProfile
    {
        public Modifier noteModifier;
        public Instrument instrument;
        public Difficulty difficulty;
        /// <summary>
        /// With a null section the setting is kept out of every config file, so it lives only in
        /// this profile and is held to 0–1.
        /// </summary>
        public IntGameSetting displayName = new IntGameSetting(null, "displayname", 0, 0, 1, 1);
        public IntGameSetting leftyFlip = new IntGameSetting(null, "leftyflip", 0, 0, 1, 1);

        /// <summary>
        /// Writes 8 bytes: the int32 modifier, signed bytes for instrument and difficulty, then the
        /// two settings as bytes. This works because their clamped values are 0 or 1.
        /// </summary>
        public void WriteBinaryRemote(BinaryWriter writer)
        {
            writer.Write((int)noteModifier);
            writer.Write((sbyte)instrument);
            writer.Write((sbyte)difficulty);
            writer.Write((byte)displayName.CurrentValue);
            writer.Write((byte)leftyFlip.CurrentValue);
        }

        public void ReadBinaryRemote(BinaryReader reader)
        {
            noteModifier = (Modifier)reader.ReadInt32();
            instrument = (Instrument)reader.ReadSByte();
            difficulty = (Difficulty)reader.ReadSByte();
            // Assignment goes through CurrentValue, so a received byte such as 5 is clamped to 1.
            displayName.CurrentValue = reader.ReadByte();
            leftyFlip.CurrentValue = reader.ReadByte();
        }
    }

    public struct SectionNotesInfo
    {
        public int numberOfHitNotes;
        public int numberOfTotalNotes;
    }

    public class PlayerStats
    {
        public int score;
        public int soloScore;
        public int combo;
        public int notesHit;
        public int starPowersHit;
        public int totalStarPowers;
        public int totalNotes;
        public int starPowerAccrued;
        public int noteScore;
        public int sustainScore;
        public int comboScore;
        public int starPowerScore;
        public int activations;
        public int overstrums;
        public int timeInSP;
        public int fretsBetweenNotes;
        public int ghostNotes;
        public int ghostNotesTotal;
        public int accentNotes;
        public int accentNotesTotal;
        /// <summary>
        /// Not allocated by the class, so it is null until assigned.
        /// </summary>
        public SectionNotesInfo[] sectionNotesInfo;
    }
}
