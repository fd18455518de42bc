/*
 * Registers the online settings under one section and copies their current values into a SongData
 * snapshot. RegisterSettings must run before CreateSnapshot, because it assigns the nine static
 * fields that the snapshot reads. The snapshot holds the values as they were at the call and does
 * not follow later changes.
 */
using StrikeCore;
using StrikeCore.Logging;

#pragma warning disable 0618

public static class OnlineSettings
{
    [SettingsInit]
    [Preserve]
    public static void RegisterSettings()
    {
        SectionKey key = Settings.RegisterSection("settings", "online");

        SongsPerClient = new GameSetting(key, "songsperclient", 1, 1, 25, 1);
        ClientRemoveSongs = new GameSetting(key, "clientremovesongs", false);
        MaxSongSpeed = new GameSetting(key, "maxsongspeed", 250, 5, 5000, 5);
        LowSongSpeed = new GameSetting(key, "lowsongspeed", 50, 5, 5000, 5);
        ServerTickRate = new GameSetting(key, "servertickrate", 30, 1, 1000, 1);
        MaxSpectators = new GameSetting(key, "maxspectators", 4, 0, 999, 1);
        OnlyHostChoosesSongs = new GameSetting(key, "onlyhostchoosesongs", false);
        MaxPlayers = new GameSetting(key, "maxplayers", 4, 1, 4, 1);
        MinRequiredPlayers = new GameSetting(key, "minrequiredplayers", 1, 1, 4, 1);
    }

    public static SongData CreateSnapshot()
    {
        return new SongData
        {
            SongsPerClient = (byte)((NumericGameSetting<int>)SongsPerClient).CurrentValue,
            ClientRemoveSongs = (bool)ClientRemoveSongs,
            MaxSongSpeed = (ushort)((NumericGameSetting<int>)MaxSongSpeed).CurrentValue,
            LowSongSpeed = (ushort)((NumericGameSetting<int>)LowSongSpeed).CurrentValue,
            TickRate = (ushort)((NumericGameSetting<int>)ServerTickRate).CurrentValue,
            MaxSpectators = (int)(IntGameSetting)MaxSpectators,
            OnlyHostChoosesSongs = (bool)OnlyHostChoosesSongs,
            MaxPlayers = (int)(IntGameSetting)MaxPlayers,
            MinRequiredPlayers = (int)(IntGameSetting)MinRequiredPlayers
        };
    }

    public static GameSetting SongsPerClient;
    public static GameSetting ClientRemoveSongs;
    public static GameSetting MaxSongSpeed;
    public static GameSetting LowSongSpeed;
    public static GameSetting ServerTickRate;
    public static GameSetting MaxSpectators;
    public static GameSetting OnlyHostChoosesSongs;
    public static GameSetting MaxPlayers;
    public static GameSetting MinRequiredPlayers;
}
