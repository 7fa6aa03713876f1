using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Runs;
using Celeste.Mod.ClimbTrials.UI;

namespace Celeste.Mod.ClimbTrials.Replays;

/// <summary>The outcome of checking a replay: reasons to reject it and things to flag.</summary>
public sealed class ValidationResult
{
    /// <summary>
    /// Flags never change the outcome; only rejections do.
    /// </summary>
    public bool Passes => Rejections.Count == 0;

    /// <summary>A line of text with the result, its rejections and its flags.</summary>
    public string Describe()
    {
        var text = Passes ? "passes" : "rejected: " + string.Join("; ", Rejections);
        if (Flags.Count > 0)
            text += ", flags: " + string.Join("; ", Flags);

        return text;
    }

    /// <summary>Reasons that decide the replay, like an extra mod or a header disagreeing with the frames.</summary>
    public List<string> Rejections { get; } = new List<string>();

    /// <summary>Things noted about the replay that do not reject it.</summary>
    public List<string> Flags { get; } = new List<string>();
}

/// <summary>
/// Checks a replay against its trial and the rules a recorded run must meet.
/// </summary>
public static class ReplayValidator
{
    /// <summary>A replay in less than this share of its frames time could not have been played, most likely edited.</summary>
    public const double WallRejectBelow = 0.9;

    /// <summary>A replay in more than this many times its frames time was waited out rather than played.</summary>
    public const double WallFlagAbove = 1.5;

    /// <summary>The share of frozen frames above which the replay is flagged.</summary>
    public const double FrozenFlagAbove = 0.25;

    /// <summary>A replay with more frames than this factor times its time in frames was held up between them.</summary>
    public const double MaxFrameToTimerRatio = 1.5;

    /// <summary>The frames the ratio allows on top of it.</summary>
    public const int FreezeBufferFrames = 60;

    /// <summary>The rejection for a replay recorded against another definition of the trial.</summary>
    public const string TrialHashMismatch = "trial definition differs from the server's";

    /// <summary>Checks a replay against the trial it was to play, without playing it.</summary>
    public static ValidationResult Check(Replay replay, Trial trial)
    {
        var result = new ValidationResult();
        // Each early return is a rejection that leaves the later checks meaningless: there is no
        // trial to compare with, the trial is another definition, or there is no frame at index 0.
        if (trial == null)
        {
            result.Rejections.Add("unknown trial '" + replay.TrialId + "'");
            return result;
        }

        if (!replay.MatchesTrialHash(trial.AcceptedTrialHashes))
        {
            result.Rejections.Add(TrialHashMismatch);
            return result;
        }

        if (replay.Frames.Count == 0)
        {
            result.Rejections.Add("no frames");
            return result;
        }

        // One frame must convert to exactly 170000 ticks, the amount every played frame is counted
        // at below.
        if (Attempt.SecondsToTicks(replay.RawDeltaTime) != Codec.HeaderCoding.TicksPerFrame)
            result.Rejections.Add($"frame time {replay.RawDeltaTime} s is not 1/60 s");

        var playedFrames = 0;
        foreach (var frame in replay.Frames)
        {
            if (frame.LevelUpdated)
                playedFrames++;
        }

        var frozenFrames = replay.Frames.Count - playedFrames;
        // For example, 600 played frames come to 102,000,000 ticks, and the header must hold
        // exactly that.
        var playedTicks = playedFrames * Codec.HeaderCoding.TicksPerFrame;

        if (replay.Ticks != playedTicks)
        {
            result.Rejections.Add($"header time {TimeText.Format(replay.Ticks)}, " +
                $"but {playedFrames} counted frames add up to {TimeText.Format(playedTicks)}");
        }

        // Uses the header time, not the counted frames. With a header of 102,000,000 ticks,
        // timerFrames is 600 and maxFrames is floor(1.5 × 600) + 60 = 960, so 961 frames are
        // rejected.
        var timerFrames = replay.Ticks / (double)Codec.HeaderCoding.TicksPerFrame;
        var maxFrames = (long)Math.Floor(ReplayValidator.MaxFrameToTimerRatio * timerFrames) + ReplayValidator.FreezeBufferFrames;
        if (replay.Frames.Count > maxFrames)
            result.Rejections.Add($"the replay has {replay.Frames.Count} frames, more than {maxFrames} for its time");

        // With 1000 frames, more than 250 frozen ones raise a flag, not a rejection.
        if (frozenFrames > replay.Frames.Count * FrozenFlagAbove)
            result.Flags.Add($"{frozenFrames} of {replay.Frames.Count} frames are frozen");

        // Only a frozen frame is compared with the one after it, and the last frame has none to
        // compare with. The first mismatch is reported and the loop stops.
        for (var i = 0; i + 1 < replay.Frames.Count; i++)
        {
            if (!replay.Frames[i].LevelUpdated && !SamePlayerState(replay.Frames[i], replay.Frames[i + 1]))
            {
                result.Rejections.Add($"frame {i} is marked frozen, but the player changed on the next frame");
                break;
            }
        }

        if (!trial.FitsReplayLimit(replay.Ticks))
            result.Rejections.Add($"time is over the trial's recording limit of {trial.ReplayLimitSeconds} s");

        var first = replay.Frames[0];
        // The spawn must match exactly, with no tolerance. A first frame without a player is
        // rejected.
        if (!first.HasPlayer || first.Position.X != trial.Run.Spawn.X || first.Position.Y != trial.Run.Spawn.Y)
            result.Rejections.Add($"first frame is at {first.Position}, the spawn is at ({trial.Run.Spawn.X}, {trial.Run.Spawn.Y})");

        // Frozen frames are counted too. With 600 frames at 1/60 s this is 10,000 ms: under 9,000
        // ms rejects, over 15,000 ms flags, and anything between passes.
        var waitedMilliseconds = replay.Frames.Count * replay.RawDeltaTime * 1000d;
        if (replay.WallMilliseconds < WallRejectBelow * waitedMilliseconds)
        {
            result.Rejections.Add($"real time {replay.WallMilliseconds} ms is too short for {replay.Frames.Count} frames, " +
                $"expected about {waitedMilliseconds:F0} ms");
        }
        else if (replay.WallMilliseconds > WallFlagAbove * waitedMilliseconds)
        {
            result.Flags.Add($"real time {replay.WallMilliseconds} ms is too long for {replay.Frames.Count} frames, " +
                $"expected about {waitedMilliseconds:F0} ms");
        }

        // These run even when rejections were already found, so the result lists every mod and
        // debug problem.
        CheckModules(replay.Modules, result);
        CheckDebug(replay.DebugCauses, result);

        return result;
    }

    /// <summary>
    /// Checks the loaded mods and the debug features used, for an attempt that has not produced a replay.
    /// </summary>
    public static ValidationResult CheckAttempt()
    {
        var result = new ValidationResult();
        CheckModules(ModCheck.Modules(), result);
        CheckDebug(DebugUse.Causes, result);
        return result;
    }

    private static void CheckModules(IEnumerable<ModuleRef> modules, ValidationResult result)
    {
        var unlisted = new List<string>();
        foreach (var module in modules)
        {
            // Matched by name. A name that is not allowed is listed once for each module that
            // carries it.
            if (!ModCheck.Allowed.Contains(module.Name))
                unlisted.Add(module.Name);
        }

        if (unlisted.Count > 0)
            result.Rejections.Add("mods outside the allowlist: " + string.Join(", ", unlisted));
    }

    private static void CheckDebug(DebugCause causes, ValidationResult result)
    {
        // Any debug cause at all rejects, and the causes are named in the text.
        if (causes != DebugCause.None)
            result.Rejections.Add("debug features used: " + causes);
    }

    private static bool SamePlayerState(InputFrame a, InputFrame b) =>
        a.HasPlayer == b.HasPlayer &&
        a.Position == b.Position &&
        a.State == b.State &&
        a.Dashes == b.Dashes &&
        a.Stamina == b.Stamina;
}
