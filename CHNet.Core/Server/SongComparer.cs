using System;
using LiteNetLib;

/// <summary>
/// Keeps one checksum slot per possible player, indexed by peer index, and marks the host songs
/// that every connected player owns.
/// </summary>
public class SongComparer {
		private bool mContainerResolved;

		private NetworkContext registry;

		private PeerChecksum[] containerProfileHash;

		private NetServer mController;

		private int championProfilesFound;

		private AvailableSongsMessage options = new AvailableSongsMessage();

		private ChecksumMessage songList = new ChecksumMessage();

		private ClientHashSync resultMessage = new ClientHashSync();

		public SongComparer(NetworkContext registry, NetServer server) {
			mController = server;
			this.registry = registry;
			containerProfileHash = new PeerChecksum[server.config.MaxPlayers];
		}

		public void RegisterResults() {
			registry.Read<ClientHashSync>(resultMessage);
			containerProfileHash[mController.FindPeerIndex(registry.ActivePeer)].AddHashes(resultMessage.Hashes);
			mContainerResolved = true;
		}

		public void ComputeMatches() {
			if (!mContainerResolved) {
				return;
			}
			PeerChecksum hostChecksum = containerProfileHash[mController.HostSlot];
			if (hostChecksum == null) {
				mContainerResolved = false;
				return;
			}
			// Scanning resumes at the host's mark index, so songs before it are not compared
			// again.
			for (int i = hostChecksum.MarkIndex; i < hostChecksum.ReceivedCount; i++) {
				if (hostChecksum.Marks[i] != 0) {
					continue;
				}
				int found = 1;
				hostChecksum.ExpectedCount = i;
				// The search stops at the first player missing this song, so found equals the
				// player count only when every non-empty slot has it; spectators send no song list.
				for (int o = 0; o < containerProfileHash.Length; o++) {
					if (o == hostChecksum.PeerId || containerProfileHash[o] == null) {
						continue;
					}
					PeerChecksum peer = containerProfileHash[o];
					int index = Array.FindIndex<SongHash>(peer.Hashes, peer.MarkIndex, peer.ReceivedCount - peer.MarkIndex, t => t.Equals(hostChecksum.Hashes[i]));
					if (index == -1) {
						break;
					}
					peer.ExpectedCount = index;
					found++;
				}
				// The count starts at one for the host itself.
				if (found == mController.PlayerCount) {
					for (int s = 0; s < containerProfileHash.Length; s++) {
						containerProfileHash[s]?.SetMark(1);
					}
					championProfilesFound++;
				}
			}
			// When every filled slot is complete, all marks are filled and the shared-song total
			// is announced once.
			if (AllComplete) {
				for (int u = 0; u < containerProfileHash.Length; u++) {
					containerProfileHash[u]?.FillMarks(true);
				}
				mController.BroadcastChat("servervalidationcomplete");
				mController.BroadcastChat(string.Format("%{0}%", championProfilesFound));
			}
			// The flag is cleared before pending results go out, so this pass will not rerun until
			// new data arrives.
			mContainerResolved = false;
			for (int v = 0; v < containerProfileHash.Length; v++) {
				containerProfileHash[v]?.SendPending(options);
			}
		}

		public SongHash GetHash(int playerIndex, int songIndex) {
			return containerProfileHash[playerIndex].Hashes[songIndex];
		}

		public void AddSongList() {
			registry.Read<ChecksumMessage>(songList);
			int index = mController.FindPeerIndex(registry.ActivePeer);
			// Any new song list invalidates earlier matches, so the count restarts at zero.
			championProfilesFound = 0;
			containerProfileHash[index] = new PeerChecksum(songList, index, mController);
			// With only one connected player nothing is reset, because there is nothing to compare
			// against.
			if (mController.ConnectedCount > 1) {
				for (int n = 0; n < containerProfileHash.Length; n++) {
					containerProfileHash[n]?.Reset();
				}
			}
			if (!containerProfileHash[index].IsComplete) {
				mController.SendToPeer(songList, registry.ActivePeer, DeliveryMethod.ReliableOrdered, 0);
			} else {
				mContainerResolved = true;
			}
			mController.BroadcastChat("servercomparingsongs");
		}

		public void ClearSlots() {
			Array.Clear(containerProfileHash, 0, containerProfileHash.Length);
		}

		public bool IsMatched(int playerIndex, int songIndex) {
			return containerProfileHash[playerIndex].Marks[songIndex] == 1;
		}

		public void RemoveSlot(int playerIndex) {
			containerProfileHash[playerIndex] = null;
			// The flag is set so the next pass compares the remaining players again.
			mContainerResolved = true;
			mController.BroadcastChat("servercomparingsongs");
			championProfilesFound = 0;
			for (int i = 0; i < containerProfileHash.Length; i++) {
				containerProfileHash[i]?.Reset();
			}
		}

		private bool AllComplete {
			get {
				for (int i = 0; i < containerProfileHash.Length; i++) {
					if (containerProfileHash[i] != null && !containerProfileHash[i].IsComplete) {
						return false;
					}
				}
				return true;
			}
		}
}
