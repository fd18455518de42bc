/*
 * Key-value store for the hash cache, backed by a Redis database reached through
 * StackExchange.Redis. The constructor builds the connection from ServerConfig and records success
 * in IsConnected. Each accessor wraps its Redis call in a try block, logs failures through a named
 * logger and returns a neutral result instead of throwing.
 */
using CHNet.Client;
using StackExchange.Redis;
using StrikeCore.Logging;
using System;

namespace Server
{
    public class RedisHashCacheProvider : IKeyValueStore
    {
        private ConnectionMultiplexer redis;
        private IDatabase db;

        private Log.PrefixProxyLogger log;

        /// <summary>
        /// False when connecting or opening the database failed; the accessors still run then and
        /// fall into their catch blocks.
        /// </summary>
        public bool IsConnected { get; private set; } = false;

        private void LogRedisStatus(string msg)
        {
            // Connection events go straight to the console rather than through the named logger.
            System.Console.WriteLine(msg);
        }

        public RedisHashCacheProvider(string connectString)
        {
            log = Log.GetNamedLogger("RedisHashCache");

            try
            {
                // Host, password, database number and client name all come from the ServerConfig
                // settings.
                ConfigurationOptions config = ServerConfig.ToRedisOptions();

                redis = ConnectionMultiplexer.Connect(config, null);                
             
            }
            catch(Exception ex)
            {
                log.LogError("Failed to connect to redis db");
                log.LogException(ex);
                IsConnected = false;
                // Returning here leaves db null and no event handlers attached.
                return;
            }
        
            redis.ConnectionFailed += (object sender, ConnectionFailedEventArgs args) => LogRedisStatus(args.ToString());
            redis.ConnectionRestored += (object sender, ConnectionFailedEventArgs args) => LogRedisStatus(args.ToString());
            redis.InternalError += (object sender, InternalErrorEventArgs args) => LogRedisStatus(args.ToString());
            redis.ErrorMessage += (object sender, RedisErrorEventArgs args) => LogRedisStatus(args.ToString());

            try
            {
                db = redis.GetDatabase();

                IsConnected = db != null && redis != null;                
            }
            catch(Exception ex)
            {
                log.LogError("Failed to connect to redis db");
                log.LogException(ex);
                IsConnected = false;
            }
        }

        public bool HasKey(string key)
        {
            try
            {
                // When db is null after a failed constructor, the call throws and is reported as a
                // missing key.
                return db.KeyExists(key);
            }
            catch(Exception ex)
            {
                log.LogError("Failed to check if key exists");
                log.LogException(ex);
                return false;
            }
        }

        public void SetBytes(string key, byte[] value)
        {
            try
            {
                // The result of StringSet is only logged; callers get no indication of failure.
                if (db.StringSet(key, value))
                {
                    log.LogFormatInfo("Wrote {0} to redis cache", key);
                }
                else
                {
                    log.LogFormatError("Failed to write {0} to redis cache", key);
                }
            }
            catch(Exception ex)
            {
                log.LogError("Failed to write key");
                log.LogException(ex);
            }
        }

        public bool TryGetBytes(string key, out byte[] value)
        {

            try
            {
                // A missing key casts to a null array, so the method returns false; the read is
                // logged either way.
                value = (byte[]) db.StringGet(key);

                log.LogFormatInfo("Read {0} from redis cache", key);
                return value != null;
            }
            catch(Exception ex)
            {
                 log.LogError("Failed to get key");
                log.LogException(ex);
                value = null;
                return false;
            }
        }
    }
}
