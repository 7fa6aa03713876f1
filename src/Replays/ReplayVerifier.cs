/*
 * Plays a board's replays one after another and logs whether each still reaches its finish in
 * sync. Start resets the counters and asks the server for the replays. ReceiveReplays queues them
 * by chapter, mutes the audio and lets updates run back-to-back. The Celeste.Update hook then runs
 * several game updates per call, and FollowPlayback starts each replay through PlayNext and logs
 * it when the Replayer finishes. End reports the totals and puts the timing and volume settings
 * back. All state is static and shared, and a non-null targetLabel marks a running check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Celeste.Mod.ClimbTrials.Commands;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Online;
using Celeste.Mod.ClimbTrials.Runs;
using Celeste.Mod.ClimbTrials.UI;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Replays;

/// <summary>
/// Plays the replays of a board back-to-back, as fast as the game allows, and logs for each one whether it still
/// reaches its finish in sync, for checking the replays after an update.
/// </summary>
public static class ReplayVerifier
{
    private const string LogTag = "ClimbTrials/Verify";

    /// <summary>
    /// MaxUpdatesPerDraw caps the game updates run between two draws, and BatchBudgetMs caps the
    /// milliseconds one Celeste.Update call may spend looping, so draws still happen while replays
    /// run ahead.
    /// </summary>
    private const int MaxUpdatesPerDraw = 30;
    private const double BatchBudgetMs = 12;

    /// <summary>The replays still to be played, in chapter order.</summary>
    private static readonly Queue<AdminReplay> waiting = new();

    /// <summary>
    /// Measures the whole check from Start to End, for the speed figure End logs.
    /// </summary>
    private static readonly Stopwatch checkTime = new();

    /// <summary>
    /// Non-null exactly while a check runs; Start, ReceiveReplays, Unload and the update hook all
    /// test it.
    /// </summary>
    private static string targetLabel;
    private static bool replaysReceived;
    /// <summary>
    /// fetched, notVisible and withoutReplay come from the server; inSync, desynced, unreadable and
    /// notPlayed count replays as they are handled, and End adds those four up as the number done.
    /// </summary>
    private static int fetched;
    private static int notVisible;
    private static int withoutReplay;
    private static int inSync;
    private static int desynced;
    private static int unreadable;
    private static int notPlayed;
    /// <summary>
    /// playingEntry and playingReplay are the replay being followed, and are null between replays.
    /// lastStartedReplay stays set after its replay ends, so End can tell whether it is still on
    /// screen.
    /// </summary>
    private static AdminReplay playingEntry;
    private static Replay playingReplay;
    private static Replay lastStartedReplay;
    /// <summary>
    /// True when the replay's hash does not match the current trial; such a replay is still played,
    /// only marked in the log.
    /// </summary>
    private static bool playingOlderTrial;

    private static int updatesSinceDraw;
    /// <summary>
    /// Sum of the server times of in-sync replays, in TimeSpan ticks.
    /// </summary>
    private static long playedTicks;
    /// <summary>
    /// Whether RunTicksBackToBack(true) is in effect; the two saved fields hold the settings from
    /// before it.
    /// </summary>
    private static bool ticksBackToBack;
    private static bool savedFixedTimeStep;
    private static bool savedVSync;

    public static void Load()
    {
        On.Celeste.Celeste.Update += OnCelesteUpdate;
        On.Monocle.Engine.Draw += OnEngineDraw;
    }

    public static void Unload()
    {
        // Ends a running check first, so the volumes and timing settings are put back before the
        // hooks go.
        if (targetLabel != null)
            End("the mod was reloaded");

        On.Celeste.Celeste.Update -= OnCelesteUpdate;
        On.Monocle.Engine.Draw -= OnEngineDraw;
    }

    /// <summary>
    /// Asks the server for the replays of a board and plays them once they arrive, or logs why it did not start: a
    /// check already running, or an attempt in progress.
    /// </summary>
    public static bool Start(string scope, string id, int maxRank, string label)
    {
        if (targetLabel != null)
        {
            Engine.Commands.Log($"a replay check of {targetLabel} is already running");
            return false;
        }

        // An attempt that is itself a replay does not block a check.
        if (RunManager.AttemptInProgress && !RunManager.Replaying)
        {
            Engine.Commands.Log("finish or leave the run first");
            return false;
        }

        targetLabel = label;
        replaysReceived = false;
        // The counters are reset here, not in End, which leaves them as they were after its
        // report.
        fetched = notVisible = withoutReplay = 0;
        inSync = desynced = unreadable = notPlayed = 0;
        lastStartedReplay = null;
        playedTicks = 0;
        checkTime.Restart();

        Engine.Commands.Log($"fetching the replays of {label}");
        // A maxRank of zero or less is sent as null; the response arrives later in ReceiveReplays.
        ServerClient.GetAdminReplays(scope, id, maxRank > 0 ? maxRank : null, ReceiveReplays);
        return true;
    }

    private static void ReceiveReplays(ServerResult<AdminReplays> result)
    {
        // The check may have ended, as on Unload, before the response arrived; then it is ignored.
        if (targetLabel == null)
            return;

        if (!result.Ok)
        {
            // When the server message is null, the error's name is logged instead.
            var reason = result.Error == ServerError.NotAdmin ? "not an admin" : result.Message;
            ConsoleOutput.Log(LogTag, $"replay check of {targetLabel} failed: {reason ?? result.Error.ToString()}");
            targetLabel = null;
            return;
        }

        fetched = result.Value.Replays.Count;
        notVisible = result.Value.NotVisible;
        withoutReplay = result.Value.WithoutReplay;
        // Sorted by the trial's "Sid Mode" text; a trial that is not found gives "" and sorts
        // first.
        foreach (var entry in result.Value.Replays.OrderBy(ChapterOf))
            waiting.Enqueue(entry);

        // The replays run with nobody listening, as fast as the hardware allows.
        global::Celeste.Audio.MusicVolume = 0;
        global::Celeste.Audio.SfxVolume = 0;
        RunTicksBackToBack(true);
        // Set last, because FollowPlayback only starts replays once this is true.
        replaysReceived = true;
    }

    /// <summary>
    /// Turns the fixed time step and vsync off so updates run back-to-back, saving the previous settings and putting
    /// them back when turned off again.
    /// </summary>
    private static void RunTicksBackToBack(bool backToBack)
    {
        // A repeated call with the same value returns here, so the saved settings are never
        // overwritten by the already changed ones.
        if (backToBack == ticksBackToBack)
            return;

        if (backToBack)
        {
            savedFixedTimeStep = Engine.Instance.IsFixedTimeStep;
            savedVSync = Engine.Graphics.SynchronizeWithVerticalRetrace;
        }

        ticksBackToBack = backToBack;
        // Turning on sets both to false; turning off puts back the saved values, so a fixed time
        // step that was on before comes back on.
        Engine.Instance.IsFixedTimeStep = !backToBack && savedFixedTimeStep;
        Engine.Graphics.SynchronizeWithVerticalRetrace = !backToBack && savedVSync;
        Engine.Graphics.ApplyChanges();
    }

    private static string ChapterOf(AdminReplay entry)
    {
        var run = Campaigns.FindTrial(entry.TrialId)?.Run;
        return run == null ? "" : $"{run.Sid} {run.Mode}";
    }

    /// <summary>Starts the next replay that can be played, reporting the ones that failed on the spot.</summary>
    private static void PlayNext()
    {
        while (waiting.Count > 0)
        {
            // A scene change is pending, so playback waits; FollowPlayback calls PlayNext again on
            // the next update while playingReplay is null.
            if (Engine.NextScene != Engine.Scene)
                return;

            var entry = waiting.Dequeue();

            Replay replay;
            try
            {
                // Any exception while decoding the Base64 or the replay counts the entry as
                // unreadable, and the loop goes on.
                replay = Replay.FromBytes(Convert.FromBase64String(entry.Bytes));
            }
            catch (Exception ex)
            {
                unreadable++;
                LogResult(entry, "unreadable, " + ex.Message, false);
                continue;
            }

            var trial = Campaigns.FindTrial(replay.TrialId);
            replay.OwnerName = entry.Player;
            // A null trial short-circuits, so StartReplay is only called for a loaded trial.
            if (trial == null || !RunManager.StartReplay(replay))
            {
                notPlayed++;
                LogResult(entry, "not played, the trial is not loaded", false);
                continue;
            }

            playingEntry = entry;
            playingReplay = replay;
            lastStartedReplay = replay;
            playingOlderTrial = !replay.MatchesTrialHash(trial.AcceptedTrialHashes);
            return;
        }

        // Reached only when the queue is empty, ending the check as complete.
        End(null);
    }

    /// <summary>Logs the replay that has just finished, and starts the next one.</summary>
    private static void FollowPlayback()
    {
        if (playingReplay == null)
        {
            if (replaysReceived)
                PlayNext();

            return;
        }

        // Another replay, or none, is on now, so the player or something else left this one.
        if (!ReferenceEquals(RunManager.Replay, playingReplay))
        {
            End("the replay was left");
            return;
        }

        if (Replayer.State != ReplayState.Finished)
            return;

        if (Replayer.Desynced)
        {
            desynced++;
            LogResult(playingEntry, $"desynced at frame {Replayer.Frame} of {playingReplay.Frames.Count}, {Replayer.DesyncReason}", playingOlderTrial);
        }
        else if (RunManager.LastFinish != null)
        {
            inSync++;
            // Adds the entry's time from the server, not the replay header's.
            playedTicks += playingEntry.Ticks;
            LogResult(playingEntry, "in sync", playingOlderTrial);
        }
        else
        {
            // Finished without a desync and without a LastFinish, so the run never reached the
            // finish.
            End(Replayer.StoppedByReload
                ? "the level was reloaded"
                : "the replay was stopped");
            return;
        }

        // The next replay starts in the same update.
        playingReplay = null;
        PlayNext();
    }

    private static void LogResult(AdminReplay entry, string result, bool olderTrial)
    {
        // An entry with no rank is shown as "#-".
        var rank = entry.Rank is { } value ? RankText.Format(value) : "#-";
        var olderMark = olderTrial ? " (older trial)" : "";
        Logger.Info(LogTag, $"{entry.TrialId} {rank} {entry.Player} {TimeText.Format(entry.Ticks)} {result}{olderMark}");
    }

    /// <summary>Logs the result and puts everything back, leaving the level when a completed check's last replay is still on screen.</summary>
    private static void End(string stopReason)
    {
        // A null reason means the queue ran out; any other reason means the check was stopped.
        var complete = stopReason == null;

        var problems = new List<string> { $"{inSync} in sync", $"{desynced} desynced" };
        if (unreadable > 0) problems.Add($"{unreadable} unreadable");
        if (notPlayed > 0) problems.Add($"{notPlayed} not played");

        var result = complete
            ? $"{fetched} replays, {string.Join(", ", problems)}"
            : $"stopped after {inSync + desynced + unreadable + notPlayed} of {fetched} replays ({stopReason}), {string.Join(", ", problems)}";
        ConsoleOutput.Log(LogTag, $"replay check of {targetLabel}: {result}");

        var seconds = checkTime.Elapsed.TotalSeconds;
        var playedSeconds = playedTicks / (double)TimeSpan.TicksPerSecond;
        // Math.Max keeps the division off zero; for example, 120 s of replays in 4 s logs "30
        // times real time".
        ConsoleOutput.Log(LogTag, $"took {seconds:0.0} s, {playedSeconds:0.0} s of replays in sync, {playedSeconds / Math.Max(seconds, 0.001):0} times real time");
        if (notVisible > 0)
            ConsoleOutput.Log(LogTag, $"{notVisible} replays not visible to you");
        if (withoutReplay > 0)
            ConsoleOutput.Log(LogTag, $"{withoutReplay} times without a replay");

        // Read before lastStartedReplay is cleared below.
        var leaveLevel = complete && lastStartedReplay is { } last && ReferenceEquals(RunManager.Replay, last);

        waiting.Clear();
        replaysReceived = false;
        playingReplay = null;
        playingEntry = null;
        lastStartedReplay = null;
        targetLabel = null;
        RunTicksBackToBack(false);
        Settings.Instance.ApplyVolumes();

        // Leaving the level comes last, after the check's state is cleared and the settings are
        // back.
        if (leaveLevel)
            RunManager.LeaveToTrials();
    }

    private static void OnCelesteUpdate(On.Celeste.Celeste.orig_Update orig, Celeste self, GameTime gameTime)
    {
        if (targetLabel == null)
        {
            orig(self, gameTime);
            return;
        }

        // Runs once before any update, so a finished replay is logged and the next one started
        // even when the cap below skips the updates.
        FollowPlayback();

        // Cap reached: no update until the draw hook resets the count.
        if (updatesSinceDraw >= MaxUpdatesPerDraw)
            return;

        // Back-to-back, each update is given one target frame of elapsed time, whatever time
        // really passed.
        var frameTime = ticksBackToBack
            ? new GameTime(gameTime.TotalGameTime, Engine.Instance.TargetElapsedTime)
            : gameTime;

        var batchStarted = Stopwatch.GetTimestamp();
        // Kept so the batch stops once the scene is replaced.
        var batchScene = Engine.Scene;
        // At least one update runs per call, and more follow while the time budget lasts.
        do
        {
            orig(self, frameTime);
            updatesSinceDraw++;

            FollowPlayback();
            if (!CanRunAhead(batchScene) || updatesSinceDraw >= MaxUpdatesPerDraw)
                break;
        } while (Stopwatch.GetElapsedTime(batchStarted).TotalMilliseconds < BatchBudgetMs);
    }

    /// <summary>Whether another update would play the replay, with nothing replacing the scene and no pause stopping it.</summary>
    private static bool CanRunAhead(Scene batchScene)
    {
        if (playingReplay == null)
            return false;
        // Both the current and the next scene must still be the batch's scene, so no scene change
        // is pending.
        if (!ReferenceEquals(Engine.Scene, batchScene) || !ReferenceEquals(Engine.NextScene, batchScene))
            return false;
        if (Engine.Scene is not Level level || level.Paused)
            return false;

        // Only a replay that has not started yet or is playing runs ahead.
        var state = Replayer.State;
        // Finished or other states stop the batch, so FollowPlayback handles them one update at a
        // time.
        if (state != ReplayState.Idle && state != ReplayState.Playing)
            return false;

        // An open replay menu or the command console also stops the batch.
        return !Replayer.MenuOpen && !Engine.Commands.Open;
    }

    /// <summary>Counts the updates from this draw on.</summary>
    private static void OnEngineDraw(On.Monocle.Engine.orig_Draw orig, Engine self, GameTime gameTime)
    {
        // Each draw starts a new count for MaxUpdatesPerDraw.
        updatesSinceDraw = 0;
        orig(self, gameTime);
    }
}
