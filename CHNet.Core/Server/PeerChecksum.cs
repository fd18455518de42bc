/*
 * Server-side bookkeeping for song requests and for the song checksums each peer reports.
 * RequestWindow queues up to 100 requests, enforces the host-only and per-client limits, and
 * broadcasts each accepted request to every peer. PeerChecksum collects a peer's song hashes in
 * batches and saves the finished list in the hash cache, keyed by the list hash. A later
 * PeerChecksum for the same list loads that entry at construction. It also keeps one mark per song
 * and streams the set marks back to that peer.
 */
using StrikeCore;
using StrikeCore.Logging;
using System;
using System.IO;
using LiteNetLib;
public class RequestWindow {
   /// <summary>
   /// Peer index of each queued request, in queue order, for the first requestCount slots.
   /// </summary>
   int[] songOwners;
   const byte MaxRequests = 100;
   int requestCount;
   int completedCount;
   NetServer server;
   AddSongMessage addSongMessage = new AddSongMessage();
   public RequestWindow(NetServer server) {
      this.server = server;
      songOwners = new int[MaxRequests];
   }
   /// <summary>
   /// Order matters: a full queue rejects everyone. In host-only mode only host status decides, so
   /// the spectator and per-client checks are skipped.
   /// </summary>
   bool CanAddSong(int peerIndex) {
      if(requestCount == MaxRequests) {
         return false;
      }
      if(server.config.OnlyHostChoosesSongs) {
         return server.IsHost(peerIndex);
      }
      if(server.IsSpectator(peerIndex)) {
         return false;
      }
      int requests = 0;
      for(int i = 0; i < requestCount; ++i) {
         if(songOwners[i] == peerIndex) {
            requests++;
         }
      }
      return requests < server.config.SongsPerClient;
   }
   public void AddSong(NetPeer peer, SongRequestSync request) {
      int peerIndex = server.FindPeerIndex(peer);
      if(!CanAddSong(peerIndex)) {
         return;
      }
      var hasSong = server.SongComparer.IsMatched(peerIndex, request.SongIndex);
      if(!hasSong) {
         return;
      }
      // The owner slot is written before requestCount advances, so the per-peer count in
      // CanAddSong includes this request.
      songOwners[requestCount] = peerIndex;
      // The slot is clamped to 0..4, so peer index 7 is sent as 4.
      addSongMessage.PlayerSlot = (byte)Numerics.Clamp(peerIndex, 0, 4);
      addSongMessage.Hash = server.SongComparer.GetHash(peerIndex, request.SongIndex);
      addSongMessage.Speed = Numerics.Clamp(request.Speed, server.config.LowSongSpeed, server.config.MaxSongSpeed);
      server.SendToAll(addSongMessage, DeliveryMethod.ReliableOrdered, 0);
      ++requestCount;
   }
   public bool RemoveSong(bool all) {
      if(!all && !HasRequests) {
         return false;
      }
      // A single removal only lowers the count. The stale owner entry is overwritten by the next
      // AddSong.
      requestCount = all ? 0 : requestCount -1;
      return true;
   }
   public bool HasRequests {
      get {
         return requestCount > 0;
      }
   }
   public bool IsExhausted {
      get {
         // Each read advances completedCount before comparing. With 3 requests, the third read
         // returns true.
         return ++completedCount == requestCount;
      }
   }
   public void Clear() {
      requestCount = 0;
      completedCount = 0;
      Array.Clear(songOwners, 0, songOwners.Length);
   }
}
/// 
///  Keeps track of common checksums for a peer and what songs were successfully processed
///

internal class PeerChecksum {
   SongHash listHash;
   string cacheKey;
   NetServer server;
   IKeyValueStore cache;
   SongHash[] hashes;
   int peerId, receivedCount;
   const int MaxMarksPerPacket = 6400;
   /// 
   ///  Previously finished checksums, these are in the cache directory
   ///
   public SongHash[] Hashes {
      get {
         return hashes;
      }
      private set {
         hashes = value;
      }
   }
   public int PeerId {
      get {
         return peerId;
      }
      private set {
         peerId = value;
      }
   }
   /// 
   ///  How many checksums have been received
   ///
   public int ReceivedCount {
      get {
         return receivedCount;
      }
      private set {
         receivedCount = value;
      }
   }
   public int ExpectedCount;
   public int MarkIndex;
   int sendIndex;
   sbyte[] marks;
   void ResetIndices() {
      sendIndex = 0;
      ExpectedCount = 0;
      MarkIndex = 0;
   }
   /// 
   ///  Returns true if all checksums were received
   ///
   public bool IsComplete {
      get {
         // A null Hashes gives null, which never equals an int, so this is false.
         return Hashes?.Length == ReceivedCount;
      }
   }
   public void AddHashes(SongHash[] received) {
      // An oversized batch is rejected as a whole, and nothing is copied.
      if(received.Length + ReceivedCount > Hashes.Length) {
         Log.LogError("Peer sent too many hashes!");
         return;
      }
      for(int i = 0; i < received.Length; ++i) {
         Hashes[i + ReceivedCount] = received[i];
      }
      ReceivedCount += received.Length;
      // The finished list is written to the cache once the last slot is filled.
      if(IsComplete) Save();
   }
   public PeerChecksum(ChecksumMessage message, int peerIndex, NetServer server) {
      this.server = server;
      cache = server.HashCache;
      listHash = message.Hash;
      // The list hash's string form is the cache key, so peers with the same list share one entry.
      cacheKey = listHash.ToString();
      PeerId = peerIndex;
      Marks = new sbyte[message.SongCount];
      Hashes = new SongHash[message.SongCount];
      // A cache hit sets ReceivedCount to the full length, so IsComplete is true at once.
      TryLoad();
   }
   /// <summary>
   /// Layout: a 4-byte count, then 16 bytes per hash. Three hashes give 52 bytes.
   /// </summary>
   static byte[] Serialize(SongHash[] source) {
      using(var stream = new MemoryStream()) {
         using(var writer = new BinaryWriter(stream)) {
            int count = source.Length;
            writer.Write(count);
            for(int i = 0; i < count; ++i) {
               writer.Write(source[i].ToArray(), 0, 16);
            }
            writer.Flush();
            return stream.ToArray();
         }
      }
   }
   public void Reset() {
      Array.Clear(Marks, 0, Marks.Length);
      ResetIndices();
   }
   bool TryLoad() {
      if(!cache.HasKey(cacheKey)) {
         return false;
      }
      byte[] data;
      if(cache.TryGetBytes(cacheKey, out data)) {
         if(!Deserialize(data, Hashes)) {
            return false;
         }
         ReceivedCount = Hashes.Length;
         return true;
      }
      return false;
   }
   static bool Deserialize(byte[] data, SongHash[] target) {
      using(var stream = new MemoryStream(data)) {
         using(var reader = new BinaryReader(stream)) {
            int count = reader.ReadInt32();
            int expectedLength = 4 + 16*count;
            // The check runs before any hash is written, so a mismatched entry leaves target
            // untouched.
            if(data.Length != expectedLength || count != target.Length) {
               return false;
            }
            for(int i = 0; i < count; ++i) {
               target[i].SetData(reader.ReadBytes(16));
            }
            return true;
         }
      }
   }
   public sbyte[] Marks {
      get {
         return marks;
      }
      private set {
         marks = value;
      }
   }
   public void SendPending(AvailableSongsMessage message) {
      message.Reset();
      int count = 0;
      // Sends marks in order and stops at the first unset (zero) mark. A later call resumes from
      // sendIndex.
      while(sendIndex < Hashes.Length) {
         if(Marks[sendIndex] == 0) {
            break;
         }
         message.WriteBit(Marks[sendIndex++]);
         // Batches are capped at 6400 marks. For example, 13000 set marks go out as 6400, 6400 and
         // 200.
         if(++count == MaxMarksPerPacket) {
            count = 0;
            server.SendToPeer(message, PeerId, DeliveryMethod.ReliableOrdered, 0);
            message.Reset();
         }
      }
      if(count > 0) {
         server.SendToPeer(message, PeerId, DeliveryMethod.ReliableOrdered, 0);
      }
   }
   /// <summary>
   /// Marks every slot from MarkIndex up to ExpectedCount with -1. MarkIndex then skips past
   /// ExpectedCount. From MarkIndex 2 and ExpectedCount 5, slots 2 to 4 become -1 and MarkIndex
   /// becomes 6.
   /// </summary>
   public void FillMarks(bool all) {
      if(all)
         ExpectedCount = Hashes.Length;
      while(MarkIndex < ExpectedCount) {
         Marks[MarkIndex] = -1;
         MarkIndex++;
      }
      MarkIndex++;
   }
   void Save() {
      cache.SetBytes(cacheKey, Serialize(Hashes));
   }
   public void SetMark(sbyte value) {
      // Slots passed over before the expected one are filled with -1 first, then the expected slot
      // gets the value.
      FillMarks(false);
      Marks[ExpectedCount] = value;
   }
}
