/*
 * records one run's inputs into a Replay while the game plays. Load hooks the input update so
 * that, between Begin and Finish, each counted input frame is sampled into the current replay.
 * Finish encodes the replay once to check the format's limits, then keeps it as Last or drops it
 * with a warning. Stop drops the current replay and blocks later Begin calls until Abort resets
 * all state.
 */
using System;
using System.Diagnostics;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Replays;

public static class Recorder {

    private const string LogTag = "ClimbTrials/Replay";

    /// <summary>
    /// measures real elapsed time from Begin to Finish, stored as WallMilliseconds.
    /// </summary>
    private static readonly Stopwatch wall = new();
    /// <summary>
    /// the replay being recorded; null when nothing is recording, which makes the input hook and
    /// RecordPauseMenu do nothing.
    /// </summary>
    private static Replay current;

    /// <summary>
    /// the most recent replay that passed the limit check; Stop keeps it, Abort clears it.
    /// </summary>
    public static Replay Last { get; private set; }
    /// <summary>
    /// once Stop sets a non-default reason, Begin refuses to start until Abort sets it back to
    /// None.
    /// </summary>
    public static StopReason Stopped { get; private set; }

    public static bool Recording => current != null;

    public static void Load() {
        On.Monocle.MInput.Update += OnMInputUpdate;
    }

    public static void Unload() {
        On.Monocle.MInput.Update -= OnMInputUpdate;
    }

    public static void Begin(Content.Trial trial, int loadSeed, int runSeed, Player.IntroTypes introType, Level level) {
        // a stopped recorder stays stopped, so a new attempt is not recorded after Stop.
        if (Stopped != default) return;
        current = new Replay {
            TrialId = trial?.Id,
            TrialHash = Replay.ShortTrialHash(trial?.DefinitionHash ?? new byte[32]),
            CelesteVersion = Celeste.Instance.Version.ToString(),
            Modules = ModCheck.Modules(),
            Language = Settings.Instance.Language,
            GrabMode = Settings.Instance.GrabMode,
            CrouchDashMode = Settings.Instance.CrouchDashMode,
            ScreenShake = Settings.Instance.ScreenShake,
            IntroType = introType,
            TimeActive = level.TimeActive,
            RawTimeActive = level.RawTimeActive,
            RawDeltaTime = Engine.RawDeltaTime,
            LoadSeed = loadSeed,
            RunSeed = runSeed,
            Buttons = InputCapture.ButtonStates(),
            IsOwn = true,
        };
        wall.Restart();
    }

    public static Replay Finish(long ticks) {
        if (current == null) return null;
        wall.Stop();
        current.Ticks = ticks;
        current.WallMilliseconds = wall.ElapsedMilliseconds;
        current.AchievedAtUtc = DateTime.UtcNow;
        current.DebugCauses = DebugUse.Causes;
        // ToBytes caches what it encodes, so the bytes checked here are the ones a later ToBytes
        // call returns.
        string problem = EncodeAndFindLimitViolation(current);
        if (problem != null) {
            Logger.Warn(LogTag, $"the run on '{current.TrialId}' has no replay, it violates the format's limits: {problem}");
            current = null;
            return null;
        }
        Last = current;
        current = null;
        return Last;
    }

    /// <summary>
    /// returns the codec's message when the replay breaks a format limit, or null when it encodes.
    /// </summary>
    private static string EncodeAndFindLimitViolation(Replay replay) {
        try {
            replay.ToBytes();
            return null;
        } catch (System.IO.InvalidDataException violation) {
            return violation.Message;
        } catch (Codec.StartingValuesException) {
            return null;
        }
    }

    public static void RecordPauseMenu(TextMenu menu) {
        current?.PauseMenus.Add(PauseRows.Describe(menu));
    }

    public static void Stop(StopReason reason) {
        current = null;
        Stopped = reason;
    }

    public static void Abort() {
        current = null;
        Last = null;
        Stopped = StopReason.None;
        wall.Reset();
    }

    private static void OnMInputUpdate(On.Monocle.MInput.orig_Update orig) {
        // the original update runs first, so the sample sees this frame's input.
        orig.Invoke();
        if (current == null || !InputCapture.Counts()) return;
        current.Frames.Add(InputCapture.Sample(current));
    }
}
