/*
 * Stores byte arrays on disk, one file per key, inside a single directory, behind IKeyValueStore.
 * The constructor creates the directory if it is missing. Read and write failures are logged and
 * swallowed instead of thrown.
 */
using System;
using System.IO;
using StrikeCore.Logging;
namespace CHNet.Client;
public class HashDiskCache : IKeyValueStore {
   string directory;
   bool enabled;
   Log.PrefixProxyLogger logger;
   public HashDiskCache(string path) {
      logger = Log.GetNamedLogger("DiskHashCache");
      directory = path;
      if(!Directory.Exists(path)) {
         try {
            Directory.CreateDirectory(path);
         } catch(Exception ex) {
            logger.LogError("Failed to initialize disk HashCache Provider");
            logger.LogException(ex);
            Enabled = false;
         }
      }
      // Checks the directory again after the create attempt, so the flag shows whether it exists
      // now.
      Enabled = Directory.Exists(path);
   }
   public void SetBytes(string key, byte[] value) {
      try {
         // The key is used directly as the file name, and an existing file is overwritten.
         File.WriteAllBytes(Path.Combine(directory, key), value);
      } catch(Exception ex) {
         logger.LogFormatError("Failed to save hashcache key {0}", key);
         logger.LogException(ex);
      }
   }
   public bool HasKey(string key) {
      return File.Exists(Path.Combine(directory, key));
   }
   bool Enabled {
      set {
         enabled = value;
      }
   }
   public bool TryGetBytes(string key, out byte[] value) {
      try {
         // A missing or unreadable file lands in the catch, so value is null and the call returns
         // false.
         value = File.ReadAllBytes(Path.Combine(directory, key));
         return true;
      } catch(Exception ex) {
         logger.LogFormatError("Failed to load hashcache key {0}", key);
         logger.LogException(ex);
         value = null;
      }
      return false;
   }
}
