using System;
using System.Collections.Generic;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Replays;

namespace Celeste.Mod.ClimbTrials.Online;

// The ghosts that are not on disk, downloaded from the server and kept in memory.
public static class GhostCache
{
	private const string LogTag = "ClimbTrials/Ghost";

	// About one loaded trial's worth.
	private const int Keep = 20;

	/// <summary>
	/// Both collections hold the same keys, with order running from oldest to newest.
	/// </summary>
	private static readonly Dictionary<string, Replay> replays = new();
	private static readonly List<string> order = new();

	// Replays served whose recording does not match the loaded trial, by id and the ticks that held
	// then: any other change is a new replay, so there is nothing to forget it for.
	private static readonly Dictionary<string, long> olderTrial = new();

	// Whether this id's replay was recorded against another version of the trial. The caller tells
	// this apart from a transfer that failed, which does not have anything to say about the replay.
	public static bool IsOlderTrial(string replayId, long ticks) =>
		replayId is not null && olderTrial.TryGetValue(replayId, out long held) && held == ticks;

	// A cached replay with the same ticks is handed back without a download; own marks the replay as
	// this player's own record.
	public static void Fetch(string replayId, long ticks, bool own, Trial trial, Action<Replay?> onDone)
	{
		if (string.IsNullOrEmpty(replayId))
		{
			onDone(null);
			return;
		}

		// A cached entry with different ticks is a different replay, so it is downloaded again.
		if (replays.TryGetValue(replayId, out Replay? cached) && cached.Ticks == ticks)
		{
			onDone(cached);
			return;
		}

		// onDone runs once on every path, possibly later, from the download's callback.
		ServerClient.Download(replayId, result =>
		{
			// A connection failure does not say the replay is wrong, and nothing here retries it
			if (!result.Ok)
			{
				onDone(null);
				return;
			}

			onDone(Read(replayId, own, trial, result.Value));
		});
	}

	private static Replay? Read(string replayId, bool own, Trial trial, DownloadedReplay downloaded)
	{
		try
		{
			Replay replay = Replay.FromBytes(downloaded.Bytes);
			if (!replay.MatchesTrialHash(trial.AcceptedTrialHashes))
			{
				// Recorded against another version of the trial: remembered so the caller can say so.
				olderTrial[replayId] = replay.Ticks;
				return null;
			}

			// A replay marked as the player's own is also taken to be their personal best.
			replay.IsOwn = own;
			replay.IsPersonalBest = own;
			replay.OwnerName = downloaded.OwnerName;
			replay.ServerReplayId = replayId;
			Store(replayId, replay);
			return replay;
		}
		catch (Exception e)
		{
			// A replay that cannot be read is not put in olderTrial, so IsOlderTrial stays false
			// for it.
			Logger.Warn(LogTag, $"replay {replayId} could not be read: {e.Message}");
			return null;
		}
	}

	// Overwriting a key leaves its old place in the order behind, where it is found and moved forward.
	private static void Store(string replayId, Replay replay)
	{
		replays[replayId] = replay;
		order.Remove(replayId);
		order.Add(replayId);

		// Each Store adds at most one key, so removing one entry brings the count back to Keep.
		if (order.Count <= Keep)
		{
			return;
		}

		// Only the oldest goes
		replays.Remove(order[0]);
		order.RemoveAt(0);
	}
}
