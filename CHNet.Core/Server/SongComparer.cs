/*
 * Keeps each player slot's song hash list and counts the host's songs that every player also has.
 * AddSongList and RegisterResults store incoming data for the sender's slot and raise
 * comparePending. ComputeMatches acts only while that flag is set: it marks shared songs in every
 * slot, then has each slot send its pending results. A new list zeroes the shared count; removing
 * a slot, or adding a list while more than one peer is connected, resets every slot. Once every
 * filled slot reports complete, the count is announced in chat.
 */
using System;
using LiteNetLib;

public class SongComparer {
		/// <summary>
		/// Set whenever new hashes arrive or the slots change; ComputeMatches does nothing while it
		/// is false and clears it at the end.
		/// </summary>
		private bool comparePending;

		private NetworkContext context;

		/// <summary>
		/// Indexed by player slot and sized to MaxPlayers; null means that slot has no song list.
		/// </summary>
		private PeerChecksum[] checksums;

		private NetServer server;

		private int sharedSongCount;

		private AvailableSongsMessage availableSongs = new AvailableSongsMessage();

		private ChecksumMessage songList = new ChecksumMessage();

		private ClientHashSync resultMessage = new ClientHashSync();

		public SongComparer(NetworkContext context, NetServer server) {
			this.server = server;
			this.context = context;
			checksums = new PeerChecksum[server.config.MaxPlayers];
		}

		public void RegisterResults() {
			context.Read<ClientHashSync>(resultMessage);
			// The sender's entry must already exist from AddSongList, because it is dereferenced
			// without a null check.
			checksums[server.FindPeerIndex(context.ActivePeer)].AddHashes(resultMessage.Hashes);
			comparePending = true;
		}

		public void ComputeMatches() {
			if (!comparePending) {
				return;
			}
			PeerChecksum hostChecksum = checksums[server.HostSlot];
			// With no host list there is nothing to match against, so the pending flag is cleared.
			if (hostChecksum == null) {
				comparePending = false;
				return;
			}
			// Only host songs inside the received window are scanned, and songs with a nonzero
			// mark are skipped because they were already matched.
			for (int i = hostChecksum.MarkIndex; i < hostChecksum.ReceivedCount; i++) {
				if (hostChecksum.Marks[i] != 0) {
					continue;
				}
				// Starts at 1 to count the host itself.
				int found = 1;
				hostChecksum.ExpectedCount = i;
				// The search stops at the first player missing this song, so found equals the
				// player count only when every non-empty slot has it; spectators send no song list.
				for (int j = 0; j < checksums.Length; j++) {
					if (j == hostChecksum.PeerId || checksums[j] == null) {
						continue;
					}
					PeerChecksum peer = checksums[j];
					// Each peer is searched only within its own unmarked, received range.
					int index = Array.FindIndex<SongHash>(peer.Hashes, peer.MarkIndex, peer.ReceivedCount - peer.MarkIndex, t => t.Equals(hostChecksum.Hashes[i]));
					if (index == -1) {
						break;
					}
					peer.ExpectedCount = index;
					found++;
				}
				// For example, with 3 players, found reaches 3 only if both non-host slots hold
				// the hash.
				if (found == server.PlayerCount) {
					for (int j = 0; j < checksums.Length; j++) {
						checksums[j]?.SetMark(1);
					}
					sharedSongCount++;
				}
			}
			if (AllComplete) {
				for (int i = 0; i < checksums.Length; i++) {
					checksums[i]?.FillMarks(true);
				}
				server.BroadcastChat("servervalidationcomplete");
				// The count is wrapped in percent signs, so 12 is sent as "%12%".
				server.BroadcastChat(string.Format("%{0}%", sharedSongCount));
			}
			comparePending = false;
			for (int i = 0; i < checksums.Length; i++) {
				// Every filled slot sends, whether or not comparison is complete.
				checksums[i]?.SendPending(availableSongs);
			}
		}

		public SongHash GetHash(int playerIndex, int songIndex) {
			return checksums[playerIndex].Hashes[songIndex];
		}

		public void AddSongList() {
			context.Read<ChecksumMessage>(songList);
			int index = server.FindPeerIndex(context.ActivePeer);
			sharedSongCount = 0;
			checksums[index] = new PeerChecksum(songList, index, server);
			// With more than one peer connected, a new list invalidates earlier marks, so every
			// slot starts over.
			if (server.ConnectedCount > 1) {
				for (int i = 0; i < checksums.Length; i++) {
					checksums[i]?.Reset();
				}
			}
			// An incomplete list is echoed back to its sender; a complete one waits for the next
			// ComputeMatches pass.
			if (!checksums[index].IsComplete) {
				server.SendToPeer(songList, context.ActivePeer, DeliveryMethod.ReliableOrdered, 0);
			} else {
				comparePending = true;
			}
			server.BroadcastChat("servercomparingsongs");
		}

		public void ClearSlots() {
			Array.Clear(checksums, 0, checksums.Length);
		}

		public bool IsMatched(int playerIndex, int songIndex) {
			// A mark of 1 means the song was found in every player's list.
			return checksums[playerIndex].Marks[songIndex] == 1;
		}

		public void RemoveSlot(int playerIndex) {
			checksums[playerIndex] = null;
			// Dropping a player can change which songs everyone shares, so the count and all slots
			// are reset and matching runs again.
			comparePending = true;
			server.BroadcastChat("servercomparingsongs");
			sharedSongCount = 0;
			for (int i = 0; i < checksums.Length; i++) {
				checksums[i]?.Reset();
			}
		}

		private bool AllComplete {
			get {
				for (int i = 0; i < checksums.Length; i++) {
					// Empty slots are ignored, so an array with no lists counts as complete.
					if (checksums[i] != null && !checksums[i].IsComplete) {
						return false;
					}
				}
				return true;
			}
		}
}
