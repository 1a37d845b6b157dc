using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

public partial class GameManager : NetworkBehaviour
{
	/// <summary>
	/// The order of these values matters if Mode is synced or stored as an integer. Append new
	/// modes at the end.
	/// </summary>
	public enum GameMode
	{
		Multiplayer,
		PracticeClassic,
		PracticeFlags,
		PracticeGauntlet,
		Juggernaut,
		BattleRoyale,
		GauntletBattle,
		MissileCommand,
		CircuitRace
	}

	private void RpcLogic___AnnounceGameOverObserversRpc___2383822508(int winnerId, bool winnerIsBot, int winningScore, int flagsPerTeam, GameOverUI.ScoreboardRow[] finalScoreboard, string recordLine)
	{
		// The array from the wire is copied into a new List before it is handed to the UI. A null
		// array would throw here.
		ShowGameOverLocally(winnerId, winnerIsBot, winningScore, flagsPerTeam, new List<GameOverUI.ScoreboardRow>(finalScoreboard), recordLine);
	}

	private void RpcReader___Observers_AnnounceGameOverObserversRpc___2383822508(PooledReader reader, Channel channel)
	{
		int winnerId = reader.ReadInt32();
		bool winnerIsBot = reader.ReadBoolean();
		int winningScore = reader.ReadInt32();
		int flagsPerTeam = reader.ReadInt32();
		GameOverUI.ScoreboardRow[] finalScoreboard = reader.Read<GameOverUI.ScoreboardRow[]>();
		string recordLine = reader.ReadStringAllocated();
		// Data is always read off the stream, even when the client isn't initialized, so that the
		// reader stays aligned. Only the handling is skipped.
		if (base.IsClientInitialized)
		{
			RpcLogic___AnnounceGameOverObserversRpc___2383822508(winnerId, winnerIsBot, winningScore, flagsPerTeam, finalScoreboard, recordLine);
		}
	}

	private void RpcWriter___Observers_AnnounceJuggernautGameOverObserversRpc___1714526089(string winnerName, int winnerTeam, int winningScore, bool showRestartCountdown, GameOverUI.ScoreboardRow[] finalScoreboard, string recordLine)
	{
		if (!base.IsServerInitialized)
		{
			base.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		Channel channel = Channel.Reliable;
		PooledWriter writer = WriterPool.Retrieve();
		writer.WriteString(winnerName);
		writer.WriteInt32(winnerTeam);
		writer.WriteInt32(winningScore);
		writer.WriteBoolean(showRestartCountdown);
		writer.Write(finalScoreboard);
		writer.WriteString(recordLine);
		// The RPC id 12 and the write order must match the reader and its registration on both
		// sides. Reordering any field here without changing the reader will corrupt the fields
		// after it.
		SendObserversRpc(12u, writer, channel, DataOrderType.Default, false, true, false);
		writer.Store();
	}

	private void RpcLogic___AnnounceJuggernautGameOverObserversRpc___1714526089(string winnerName, int winnerTeam, int winningScore, bool showRestartCountdown, GameOverUI.ScoreboardRow[] finalScoreboard, string recordLine)
	{
		// As with the plain game-over, the scoreboard is copied into a List for the local UI.
		ShowJuggernautResultLocally(winnerName, winnerTeam, winningScore, showRestartCountdown, new List<GameOverUI.ScoreboardRow>(finalScoreboard), recordLine);
	}

	private void RpcReader___Observers_AnnounceJuggernautGameOverObserversRpc___1714526089(PooledReader reader, Channel channel)
	{
		string winnerName = reader.ReadStringAllocated();
		int winnerTeam = reader.ReadInt32();
		int winningScore = reader.ReadInt32();
		bool showRestartCountdown = reader.ReadBoolean();
		GameOverUI.ScoreboardRow[] finalScoreboard = reader.Read<GameOverUI.ScoreboardRow[]>();
		string recordLine = reader.ReadStringAllocated();
		if (base.IsClientInitialized)
		{
			RpcLogic___AnnounceJuggernautGameOverObserversRpc___1714526089(winnerName, winnerTeam, winningScore, showRestartCountdown, finalScoreboard, recordLine);
		}
	}

	private void RpcWriter___Server_RequestRestartServerRpc___2166136261()
	{
		if (!base.IsClientInitialized)
		{
			base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		Channel channel = Channel.Reliable;
		PooledWriter writer = WriterPool.Retrieve();
		SendServerRpc(13u, writer, channel, DataOrderType.Default);
		writer.Store();
	}

	/// <summary>
	/// Restart requests are ignored unless the match is already over, so a client can't reset a
	/// match that is in progress. Any client may trigger it once gameOver is set.
	/// </summary>
	public void RpcLogic___RequestRestartServerRpc___2166136261()
	{
		if (gameOver)
		{
			RestartMatch();
		}
	}

	private void RpcReader___Server_RequestRestartServerRpc___2166136261(PooledReader reader, Channel channel, NetworkConnection conn)
	{
		if (base.IsServerInitialized)
		{
			RpcLogic___RequestRestartServerRpc___2166136261();
		}
	}

	private void RpcWriter___Observers_HideGameOverObserversRpc___2166136261()
	{
		if (!base.IsServerInitialized)
		{
			base.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		Channel channel = Channel.Reliable;
		PooledWriter writer = WriterPool.Retrieve();
		SendObserversRpc(14u, writer, channel, DataOrderType.Default, false, true, false);
		writer.Store();
	}

	private void RpcLogic___HideGameOverObserversRpc___2166136261()
	{
		HideGameOverLocally();
	}

	private void RpcReader___Observers_HideGameOverObserversRpc___2166136261(PooledReader reader, Channel channel)
	{
		if (base.IsClientInitialized)
		{
			RpcLogic___HideGameOverObserversRpc___2166136261();
		}
	}

	/// <summary>
	/// Snapshots default to the unreliable channel because a newer snapshot replaces a lost one. A
	/// caller that passes Reliable gets ordered, guaranteed delivery instead.
	/// </summary>
	private void RpcWriter___Observers_RaceSnapshotObserversRpc___3293150823(byte[] data, Channel channel = Channel.Unreliable)
	{
		if (!base.IsServerInitialized)
		{
			base.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		Channel channel2 = channel;
		PooledWriter writer = WriterPool.Retrieve();
		writer.Write(data);
		SendObserversRpc(15u, writer, channel2, DataOrderType.Default, false, true, false);
		writer.Store();
	}

	private void RpcLogic___RaceSnapshotObserversRpc___3293150823(byte[] data, Channel channel)
	{
		// If no RaceDirector exists on this client (for example, outside a race), the snapshot is
		// dropped without notice.
		RaceDirector.Instance?.OnSnapshot(data);
	}

	private void RpcReader___Observers_RaceSnapshotObserversRpc___3293150823(PooledReader reader, Channel channel)
	{
		// The size is read before the bytes, which matches writer.Write(byte[]) on the sending
		// side.
		byte[] data = reader.ReadUInt8ArrayAndSizeAllocated();
		if (base.IsClientInitialized)
		{
			RpcLogic___RaceSnapshotObserversRpc___3293150823(data, channel);
		}
	}

	/// <summary>
	/// Racer state is also sent unreliably by default. The sender is identified on the server by
	/// the connection FishNet supplies, not by anything in the payload.
	/// </summary>
	private void RpcWriter___Server_RaceStateServerRpc___1626115760(byte[] data, Channel channel = Channel.Unreliable, NetworkConnection conn = null)
	{
		if (!base.IsClientInitialized)
		{
			base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		Channel channel2 = channel;
		PooledWriter writer = WriterPool.Retrieve();
		writer.Write(data);
		SendServerRpc(16u, writer, channel2, DataOrderType.Default);
		writer.Store();
	}

	private void RpcLogic___RaceStateServerRpc___1626115760(byte[] data, Channel channel, NetworkConnection conn)
	{
		// The racer's connection is passed along so RaceDirector can attribute the state to that
		// client.
		RaceDirector.Instance?.OnRacerState(conn, data);
	}

	private void RpcReader___Server_RaceStateServerRpc___1626115760(PooledReader reader, Channel channel, NetworkConnection conn)
	{
		byte[] data = reader.ReadUInt8ArrayAndSizeAllocated();
		if (base.IsServerInitialized)
		{
			RpcLogic___RaceStateServerRpc___1626115760(data, channel, conn);
		}
	}

	private void RpcWriter___Server_RacePickupServerRpc___4191121986(int session, int pad, NetworkConnection conn = null)
	{
		if (!base.IsClientInitialized)
		{
			base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		Channel channel = Channel.Reliable;
		PooledWriter writer = WriterPool.Retrieve();
		writer.WriteInt32(session);
		writer.WriteInt32(pad);
		SendServerRpc(17u, writer, channel, DataOrderType.Default);
		writer.Store();
	}

	private void RpcLogic___RacePickupServerRpc___4191121986(int session, int pad, NetworkConnection conn)
	{
		// The claimed session and pad come straight from the client. Any checking is left to
		// RaceDirector.
		RaceDirector.Instance?.OnRemotePickup(session, pad);
	}

	private void RpcReader___Server_RacePickupServerRpc___4191121986(PooledReader reader, Channel channel, NetworkConnection conn)
	{
		int session = reader.ReadInt32();
		int pad = reader.ReadInt32();
		if (base.IsServerInitialized)
		{
			RpcLogic___RacePickupServerRpc___4191121986(session, pad, conn);
		}
	}

	private void RpcWriter___Observers_RacePickupObserversRpc___1692629761(int session, int pad)
	{
		if (!base.IsServerInitialized)
		{
			base.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		Channel channel = Channel.Reliable;
		PooledWriter writer = WriterPool.Retrieve();
		writer.WriteInt32(session);
		writer.WriteInt32(pad);
		SendObserversRpc(18u, writer, channel, DataOrderType.Default, false, true, false);
		writer.Store();
	}

	private void RpcLogic___RacePickupObserversRpc___1692629761(int session, int pad)
	{
		RaceDirector.Instance?.OnPickupTaken(session, pad);
	}

	private void RpcReader___Observers_RacePickupObserversRpc___1692629761(PooledReader reader, Channel channel)
	{
		int session = reader.ReadInt32();
		int pad = reader.ReadInt32();
		if (base.IsClientInitialized)
		{
			RpcLogic___RacePickupObserversRpc___1692629761(session, pad);
		}
	}

	/// <summary>
	/// The rows, ids and bestLaps arrays are serialized as separate arrays. The receiver relies on
	/// their order; their lengths are not tied together here.
	/// </summary>
	private void RpcWriter___Observers_RaceResultsObserversRpc___2460882588(int session, GameOverUI.GauntletRankingRow[] rows, int[] ids, float[] bestLaps, int newRaceRecordId, int newLapRecordId, string recordLine, bool chains)
	{
		if (!base.IsServerInitialized)
		{
			base.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		Channel channel = Channel.Reliable;
		PooledWriter writer = WriterPool.Retrieve();
		writer.WriteInt32(session);
		writer.Write(rows);
		writer.Write(ids);
		writer.Write(bestLaps);
		writer.WriteInt32(newRaceRecordId);
		writer.WriteInt32(newLapRecordId);
		writer.WriteString(recordLine);
		writer.WriteBoolean(chains);
		SendObserversRpc(19u, writer, channel, DataOrderType.Default, false, true, false);
		writer.Store();
	}

	private void RpcLogic___RaceResultsObserversRpc___2460882588(int session, GameOverUI.GauntletRankingRow[] rows, int[] ids, float[] bestLaps, int newRaceRecordId, int newLapRecordId, string recordLine, bool chains)
	{
		RaceDirector.Instance?.OnResults(session, rows, ids, bestLaps, newRaceRecordId, newLapRecordId, recordLine, chains);
	}

	/// <summary>
	/// Fields are read in the same order the writer wrote them: session, rows, ids, bestLaps, both
	/// record ids, recordLine, then chains.
	/// </summary>
	private void RpcReader___Observers_RaceResultsObserversRpc___2460882588(PooledReader reader, Channel channel)
	{
		int session = reader.ReadInt32();
		GameOverUI.GauntletRankingRow[] rows = reader.Read<GameOverUI.GauntletRankingRow[]>();
		int[] ids = reader.Read<int[]>();
		float[] bestLaps = reader.Read<float[]>();
		int newRaceRecordId = reader.ReadInt32();
		int newLapRecordId = reader.ReadInt32();
		string recordLine = reader.ReadStringAllocated();
		bool chains = reader.ReadBoolean();
		if (base.IsClientInitialized)
		{
			RpcLogic___RaceResultsObserversRpc___2460882588(session, rows, ids, bestLaps, newRaceRecordId, newLapRecordId, recordLine, chains);
		}
	}

	private void RpcWriter___Server_ReportStuckServerRpc___1273806475(Vector3 at, string what, NetworkConnection conn = null)
	{
		if (!base.IsClientInitialized)
		{
			base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		Channel channel = Channel.Reliable;
		PooledWriter writer = WriterPool.Retrieve();
		writer.WriteVector3(at);
		writer.WriteString(what);
		SendServerRpc(20u, writer, channel, DataOrderType.Default);
		writer.Store();
	}

	private void RpcLogic___ReportStuckServerRpc___1273806475(Vector3 at, string what, NetworkConnection conn)
	{
		string owner = "a player";
		// Finds the human player who sent the report so the log line can name them. A null conn
		// means the call ran locally on the host, so the host's own player (IsOwner) is matched
		// instead. Bots never match, and "a player" is kept when nothing is found.
		foreach (PlayerController pc in PlayerController.Active)
		{
			if (pc != null && !pc.IsBot && ((conn == null) ? pc.IsOwner : (pc.Owner == conn)))
			{
				owner = pc.PlayerName.Value;
				break;
			}
		}
		// Caps the logged report at 120 characters, so a long client string can't flood the server
		// log; shorter strings pass through unchanged.
		what = ((what.Length <= 120) ? what : what.Substring(0, 120));
		Debug.Log($"[Stuck] {owner} at ({at.x:0.0}, {at.y:0.0}, {at.z:0.0}) {what} — {Mode.Value} on {SelectedMap.Value}");
	}

	private void RpcReader___Server_ReportStuckServerRpc___1273806475(PooledReader reader, Channel channel, NetworkConnection conn)
	{
		Vector3 at = reader.ReadVector3();
		string what = reader.ReadStringAllocated();
		if (base.IsServerInitialized)
		{
			RpcLogic___ReportStuckServerRpc___1273806475(at, what, conn);
		}
	}

	private void RpcWriter___Observers_TrackDecoyHitObserversRpc___4276783012(Vector3 at)
	{
		if (!base.IsServerInitialized)
		{
			base.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		Channel channel = Channel.Reliable;
		PooledWriter writer = WriterPool.Retrieve();
		writer.WriteVector3(at);
		SendObserversRpc(21u, writer, channel, DataOrderType.Default, false, true, false);
		writer.Store();
	}

	private void RpcLogic___TrackDecoyHitObserversRpc___4276783012(Vector3 at)
	{
		ShowTrackDecoyHitLocally(at);
	}

	private void RpcReader___Observers_TrackDecoyHitObserversRpc___4276783012(PooledReader reader, Channel channel)
	{
		Vector3 at = reader.ReadVector3();
		if (base.IsClientInitialized)
		{
			RpcLogic___TrackDecoyHitObserversRpc___4276783012(at);
		}
	}

	/// <summary>
	/// Only one GameManager is kept. Any later copy destroys its whole GameObject, so nothing else
	/// should live on that object. The first instance to Awake wins.
	/// </summary>
	private void Awake()
	{
		if (Instance != null)
		{
			UnityEngine.Object.Destroy(base.gameObject);
		}
		else
		{
			Instance = this;
		}
	}
}
