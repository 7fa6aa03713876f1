using Celeste.Mod.ClimbTrials.Runs;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Replays;

/// <summary>
/// While a run is active, hooks Celeste's own procedures to keep them off or send them back to the
/// trials.
/// </summary>
public static class RunGuards {

  private const string LogTag = "ClimbTrials/Guards";

  /// <summary>
  /// Hooks Celeste's save, checkpoint, chapter end, final boss and summit checkpoint code.
  /// </summary>
  public static void Load() {
    // Every hook added here is removed in Unload, so the two lists have to stay in step.
    On.Celeste.UserIO.SaveHandler += OnSaveHandler;
    On.Celeste.SaveData.SetCheckpoint += OnSetCheckpoint;
    On.Celeste.Level.AutoSave += OnAutoSave;
    On.Celeste.Level.CompleteArea_bool_bool_bool += OnCompleteArea;
    On.Celeste.FinalBoss.Added += OnFinalBossAdded;
    On.Celeste.SummitCheckpoint.Update += OnSummitCheckpointUpdate;
  }

  /// <summary>
  /// Releases every hook this class has on Celeste's own code.
  /// </summary>
  public static void Unload() {
    On.Celeste.UserIO.SaveHandler -= OnSaveHandler;
    On.Celeste.SaveData.SetCheckpoint -= OnSetCheckpoint;
    On.Celeste.Level.AutoSave -= OnAutoSave;
    On.Celeste.Level.CompleteArea_bool_bool_bool -= OnCompleteArea;
    On.Celeste.FinalBoss.Added -= OnFinalBossAdded;
    On.Celeste.SummitCheckpoint.Update -= OnSummitCheckpointUpdate;
  }

  /// <summary>
  /// Keeps the save file from being written while a run owns the save data. While a replay plays
  /// its inputs, the settings are saved with the player's own values rather than the recorded ones.
  /// After any other settings save, restarts a real attempt in progress.
  /// </summary>
  private static void OnSaveHandler(On.Celeste.UserIO.orig_SaveHandler orig, bool file, bool settings) {
    // While a run owns the save data, only settings may be written, so the file part is dropped.
    if (RunManager.OwnsSaveData) {
      file = false;
    }
    // With both parts dropped there is nothing to write, and the original is not called.
    if (!file && !settings) {
      return;
    }
    // The player's settings are swapped in around the write, so recorded settings never reach
    // disk, then the recorded ones go back for the rest of the replay. AfterSettingsSave is not
    // reached on this path.
    if (Replayer.IsReplayingInputs && settings) {
      Replayer.RestorePlayerSettings();
      orig(file, settings);
      Replayer.ApplyRecordedSettings();
    } else {
      orig(file, settings);
      if (settings) { AfterSettingsSave(); }
    }
  }

  /// <summary>
  /// Starts a real attempt in progress over once the settings were saved.
  /// </summary>
  private static void AfterSettingsSave() {
    if (RunManager.RealAttemptInProgress) {
      RunManager.RestartAttemptAfterSave("climbtrials_notice_settings");
    }
  }

  // Keeps a run from setting a checkpoint in the player's save data.
  private static bool OnSetCheckpoint(On.Celeste.SaveData.orig_SetCheckpoint orig,
      SaveData self, AreaKey area, string level) {
    // During a run the original is never called, so no checkpoint is recorded.
    if (RunManager.Run != null) { return false; }
    return orig(self, area, level);
  }

  // Keeps Celeste from autosaving during a run.
  private static void OnAutoSave(On.Celeste.Level.orig_AutoSave orig, Level self) {
    if (RunManager.Run != null) { return; }
    orig(self);
  }

  // Once an attempt is finished, summit checkpoints stop updating.
  private static void OnSummitCheckpointUpdate(On.Celeste.SummitCheckpoint.orig_Update orig,
      SummitCheckpoint self) {
    // Attempt is only read once a run is known to exist.
    if (RunManager.Run != null && RunManager.Attempt.State == AttemptState.Finished) { return; }
    orig(self);
  }

  // Reaching the end of a chapter during a run returns to the trials, with no screen wipe.
  private static ScreenWipe? OnCompleteArea(On.Celeste.Level.orig_CompleteArea_bool_bool_bool orig,
      Level self, bool spotlightWipe, bool skipScreenWipe, bool skipCompleteScreen) {
    if (RunManager.Run == null) { return orig(self, spotlightWipe, skipScreenWipe, skipCompleteScreen); }
    Logger.Info(LogTag,
      $"chapter end reached in '{RunManager.Trial?.Id}' room '{self.Session.Level}', " +
      "returning to trials");
    RunManager.LeaveToTrials();
    // The caller gets no wipe back, since the trials take over.
    return null;
  }

  /// <summary>
  /// Only on a shipped campaign's trial in its own map, and only while no FinishSequence is tracked, the hook holds
  /// the boss in its Nothing state and clears its start and end cutscenes. The check is made again
  /// each time the hook fires.
  /// </summary>
  private static void OnFinalBossAdded(On.Celeste.FinalBoss.orig_Added orig, FinalBoss self, Scene scene) {
    orig(self, scene);
    self.Add(new PostUpdateHook(delegate {
      if (RunManager.Run != null
          && RunManager.Trial is { } trial && Content.Events.Of(trial) == null
          && self.level.Session.Area.SID == trial.Run.Sid
          && !self.state.Scene.Tracker.IsEntityTracked<Entities.FinishSequence>()) {
        self.state.MoveTo(FinalBoss.States.Nothing);
        self.cutscene.StartLevel = self.cutscene.EndCutscene = null;
      }
    }));
  }
}
