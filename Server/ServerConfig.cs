/*
 * Declares the Redis connection settings in a "redis" section and turns their current values into
 * StackExchange.Redis options. ToRedisOptions also reads Program.name, so it belongs after
 * settings are loaded and the name is set.
 */
using CHNet;

using StrikeCore;
using StackExchange.Redis;

namespace Server
{
    public static class ServerConfig
    {
        public static StringGameSetting RedisServerHost;

        public static StringGameSetting RedisPassword;

        public static IntGameSetting RedisDb;

        public static GameSetting RedisEnabled;

        [SettingsInit]
        public static void Init()
        {
            SectionKey server = Settings.RegisterSection("settings", "redis");

            RedisServerHost = new StringGameSetting(server,
                    "redis_hostname", "localhost");

            RedisPassword = new StringGameSetting(server,
                    "redis_password", string.Empty);

            RedisDb = new IntGameSetting(server,
                  "redis_db_id", 0, 0, 4096, 1);

            RedisEnabled = new GameSetting(server,
                  "redis_enable", false);
        }

        public static ConfigurationOptions ToRedisOptions()
        {
            // The host setting is parsed as a full configuration string, so it may hold host:port;
            // the password and database number then override anything it set.
            var config = ConfigurationOptions.Parse(RedisServerHost.CurrentValue);

            config.Password = RedisPassword.CurrentValue;
            config.DefaultDatabase = RedisDb.CurrentValue;

            config.ClientName = Program.name;

            return config;
        }
    }  
}
