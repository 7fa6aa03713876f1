using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Linq;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Entities;
using Celeste.Mod.ClimbTrials.Replays;
using Celeste.Mod.ClimbTrials.UI;
using Celeste.Mod.ClimbTrials.Online;
using Celeste.Mod.Core;
using Celeste.Mod.ClimbTrials.Interop;

namespace Celeste.Mod.ClimbTrials.Runs
{
    public static class RunManager
    {
        private const string LogTag = "ClimbTrials/Run";

        public static Attempt Attempt { get; } = new Attempt();

        public static RunProgress Progress { get; } = new RunProgress();

        public static Trial? Trial { get; private set; }

        public static RunDefinition? Run { get; private set; }

        public static FinishResult? LastFinish { get; private set; }

        //The replay being watched instead of played; a live attempt has none and records instead
        public static Replay? Replay { get; private set; }
        public static bool Replaying => Replay != null;

        //The replay being watched, or else the one the recorder made last
        public static Replay? LastReplay => Replay ?? Recorder.Last;

        //Racing unwatched against a teammate's replay
        public static bool Racing { get; private set; }
        public static Replay? RaceReplay { get; private set; }

        public static SplitComparison? Comparison { get; private set; }

        public static bool GhostBlockVisible { get; private set; }

        //Running with speedrun tools switched on; results are not recorded or counted
        public static bool Practice { get; private set; }

        public static bool FinishedBefore { get; private set; }

        public static bool RetryPressed { get; private set; }

        public static bool AttemptInProgress => Run != null && Attempt.State is AttemptState.Countdown or AttemptState.Running;
        public static bool RealAttemptInProgress => AttemptInProgress && !Replaying && !Practice;

        public static bool OwnsSaveData => SaveData.Instance != null && SaveData.Instance == ownSaveData;

        private static bool awaitingLoad;
        private static bool awaitingControl;
        private static bool countdownOnControl;
        private static Player.IntroTypes introType;
        private static int loadSeed;
        private static string? pendingNotice;
        private static string? pendingRestart;
        private static EventInstance? finishSnapshot;

        //The save data every run session uses, kept in no file slot so that a run never overwrites the
        //player's save. Which one a session has is told apart by object identity.
        private static SaveData? ownSaveData;

        private const string ReplayLimitSound = "event:/ui/game/lookout_off";

        //A level's flag set for the trial it runs, so a respawn after a crash can find the trial again
        private const string TrialFlagPrefix = "ClimbTrials:trial:";

        //The split layout for the race being played, and the replay it was computed from
        private static GhostSplits? raceSplits;

        public static void Load()
        {
            Everest.Events.Level.OnLoadLevel += OnLoadLevel;
            Everest.Events.Level.OnBeforeUpdate += OnBeforeUpdate;
            Everest.Events.Level.OnAfterUpdate += OnAfterUpdate;
            Everest.Events.Level.OnTransitionTo += OnTransitionTo;
            Everest.Events.Level.OnPause += OnPause;
            Everest.Events.Celeste.OnSceneTransition += OnSceneTransition;
            On.Celeste.Player.Added += OnPlayerAdded;
            On.Celeste.Player.Die += OnPlayerDie;
            On.Celeste.Level.Reload += OnLevelReload;
            On.Celeste.SaveData.AssistModeChecks += OnAssistModeChecks;
            On.Celeste.Strawberry.OnCollect += OnStrawberryCollect;
            On.Celeste.SaveData.RegisterSummitGem += OnSummitGemCollect;
            On.Celeste.SpeedrunTimerDisplay.Render += SuppressVanillaTimer;
            On.Celeste.TotalStrawberriesDisplay.Render += SuppressVanillaBerryCounter;
            Everest.Events.Player.OnAfterUpdate += OnPlayerAfterUpdate;
        }

        public static void Unload()
        {
            Everest.Events.Level.OnLoadLevel -= OnLoadLevel;
            Everest.Events.Level.OnBeforeUpdate -= OnBeforeUpdate;
            Everest.Events.Level.OnAfterUpdate -= OnAfterUpdate;
            Everest.Events.Level.OnTransitionTo -= OnTransitionTo;
            Everest.Events.Level.OnPause -= OnPause;
            Everest.Events.Celeste.OnSceneTransition -= OnSceneTransition;
            On.Celeste.Player.Added -= OnPlayerAdded;
            On.Celeste.Player.Die -= OnPlayerDie;
            On.Celeste.Level.Reload -= OnLevelReload;
            On.Celeste.SaveData.AssistModeChecks -= OnAssistModeChecks;
            On.Celeste.Strawberry.OnCollect -= OnStrawberryCollect;
            On.Celeste.SaveData.RegisterSummitGem -= OnSummitGemCollect;
            On.Celeste.SpeedrunTimerDisplay.Render -= SuppressVanillaTimer;
            On.Celeste.TotalStrawberriesDisplay.Render -= SuppressVanillaBerryCounter;
            Everest.Events.Player.OnAfterUpdate -= OnPlayerAfterUpdate;
        }

        //Engine.Scene changes only take effect after the coming update has finished, and the synthetic
        //press bookkeeping in the settings is overwritten once per update from the release/pressed flags.
        //Everything between requesting a new scene and that scene's first update still updates the old
        //one, so input driven from there must not be acted on, and the eaten press must come back once
        //the changeover flags it has seen have passed. SwitchScene handles the second half.
        private static bool SceneSwitchPending => Engine.NextScene != Engine.Scene;

        /// <summary>
        /// Copying the current keyboard state into the previous one makes any key still held read
        /// as held, not as a fresh press, in the next scene's first update. The debug-map press is
        /// eaten for the same reason.
        /// </summary>
        public static void SwitchScene(Scene next)
        {
            Engine.Scene = next;

            MInput.Keyboard.PreviousState = MInput.Keyboard.CurrentState;
            CoreModule.Settings.DebugMap.ConsumePress();
        }

        public static void StartTrial(Trial trial)
        {
            // Returning before anything changes keeps Trial and the race state from being
            // overwritten when StartRun would refuse anyway.
            if (SceneSwitchPending)
            {
                return;
            }

            // Only StartRace sets up a race, so a plain trial start ends any race left over.
            StopRacing();
            GhostComparisons.Forget();
            Trial = trial;
            StartRun(trial.Run);
        }

        //Runs the trial side by side with a teammate's replay: it is played back as a ghost, and the chapter
        //timer compares you to it as you go — splits and deltas exactly as they work against your own PB.
        public static void StartRace(Trial trial, Replay replay)
        {
            if (SceneSwitchPending)
            {
                return;
            }

            GhostComparisons.Forget();

            Racing = true;
            RaceReplay = replay;
            Trial = trial;
            StartRun(trial.Run);
        }

        //A recorded attempt is replayed with the same loader settings and seeds it was made with; a new
        //attempt records them — provided it runs to the end, see StopRecording
        private static LevelLoader CreateRunLoader(RunDefinition run, Replay? replay, bool countdown = true)
        {
            // ResetRunState clears Replay, so the replay is assigned only after it. Run and Trial
            // must be set before ApplyAssists and FinishedBefore read them.
            ResetRunState();
            RunBinds.Blank();

            // StartReplay calls GhostComparisons.KeepFor before this, so forgetting here on a
            // replay would drop the ghosts it just chose.
            if (replay == null)
            {
                GhostComparisons.Forget();
            }

            Run = run;
            FinishedBefore = Trial != null && TrialRecords.Get(Trial.Id) != null;
            Replay = replay;
            if (replay == null)
            {
                GameplayRenderer.RenderDebug = false;
                SpeedrunToolBridge.ResumeAfterReplay();
            }
            else
            {
                SpeedrunToolBridge.SuspendForReplay();
            }
            // Practice is never set for a replay, since replays suspend the tool.
            Practice = replay == null && SpeedrunToolBridge.Enabled;
            // Replays never count down; playback begins as soon as control arrives.
            countdownOnControl = countdown && replay == null;

            // A fresh instance for every run; OwnsSaveData tells it apart by identity, and its
            // file slot is -1.
            ownSaveData = new SaveData { Name = "ClimbTrials" };
            SaveData.Start(ownSaveData, -1);
            ApplyAssists(SaveData.Instance);

            var session = new Session(run.Area)
            {
                Level = run.StartRoom,
                RespawnPoint = run.Spawn,
                FirstLevel = false
            };

            var inventory = session.Inventory;
            if (run.Dashes is int dashes)
            {
                inventory.Dashes = dashes;
            }

            if (run.NoRefills)
            {
                inventory.NoRefills = true;
            }

            //Same access as the dash count above: only overridden when the trial asks for one
            if (run.DreamDash is bool dreamDash)
            {
                inventory.DreamDash = dreamDash;
            }

            // PlayerInventory is a value type, so the edits above only reach the session once the
            // copy is assigned back here.
            session.Inventory = inventory;
            if (run.CoreMode is Session.CoreModes mode)
            {
                session.CoreMode = mode;
            }

            if (run.BloomBaseAdd is float bloom)
            {
                session.BloomBaseAdd = bloom;
            }

            if (run.LightingAlphaAdd is float lighting)
            {
                session.LightingAlphaAdd = lighting;
            }

            // The flag is stored in the session, which is where RestartFromSession reads it back.
            session.SetFlag(TrialFlagPrefix + Trial?.Id);

            foreach (var offset in run.CameraOffsets)
            {
                // These checks only log; the run starts regardless.
                if (session.MapData.Get(offset.Room) == null)
                {
                    Logger.Warn(LogTag, $"camera offset has room that doesnt exist '{offset.Room}'");
                }
            }

            foreach (var waypoint in run.Waypoints)
            {
                var room = session.MapData.GetAt(waypoint.Position)?.Name;
                if (room != waypoint.Room)
                {
                    Logger.Warn(LogTag, $"waypoint at {waypoint.Position} has room '{waypoint.Room}' but is in '{room ?? "no room"}'");
                }
            }

            foreach (SplitRect rect in run.SplitRects)
            {
                if (!SplitMap.IsInsideItsRoom(rect, session.MapData))
                {
                    Logger.Warn(LogTag, $"Discarded: split rectangle {rect.Rect} is not inside room '{rect.Room}'");
                }
            }

            // Built after ResetRunState cleared it, and after StartRace has set the race fields it
            // reads.
            Comparison = CreateSplitComparison(run);

            SaveData.Instance.StartSession(session);

            awaitingLoad = true;
            // A replay reuses the seed it was loaded with, so the level loads the same way. A new
            // attempt draws one that Recorder.Begin stores in its replay.
            loadSeed = replay != null ? replay.LoadSeed : Calc.Random.Next();
            // A restart without countdown, e.g. after a death, comes back with the respawn intro
            // rather than the run's own intro.
            introType = replay != null ? replay.IntroType : countdown ? run.IntroType : Player.IntroTypes.Respawn;

            LevelLoader loader = Determinism.CreateSeededLoader(loadSeed, session, run.Spawn);
            loader.PlayerIntroTypeOverride = introType;

            // Practice records nothing, so seeding stops as soon as the loader exists, and the
            // tool keeps whatever state it carries.
            if (Practice)
            {
                Determinism.StopSeeding();
                return loader;
            }

            //An attempt always starts with a tool in its fresh default state, not one left behind by
            //a previous run, a replay, or a click in the pause menu
            SpeedrunToolBridge.ClearCarriedState();
            return loader;
        }

        //The race's split layout — computed once for each chapter and reused by every attempt at it
        private static SplitComparison? CreateSplitComparison(RunDefinition run)
        {
            if (!Racing || RaceReplay == null)
            {
                return null;
            }

            // Recomputed only when the raced replay or the run changes, compared by reference.
            // When raceSplits is null the first test is already true, so raceSplits.Course is
            // never read on null.
            if (raceSplits?.Replay != RaceReplay || raceSplits.Course.Run != run)
            {
                raceSplits = GhostSplits.Compute(RaceReplay, SplitMap.Build(run));
            }

            // Each attempt gets its own comparison over the shared splits.
            return new SplitComparison(raceSplits);
        }

        //The miniature PB is only useful while racing
        private static void UpdateGhostBlockVisibility()
        {
            GhostBlockVisible = Racing && !Replaying && Comparison != null && ClimbTrialsModule.Settings.HudSettings.RunTimer == RunTimerMode.Detailed;
        }

        public static bool StartRun(RunDefinition run, bool countdown = true)
        {
            if (SceneSwitchPending)
            {
                return false;
            }

            SwitchScene(CreateRunLoader(run, null, countdown));
            return true;
        }

        //Back to the campaign list, which reopens on the trial it left from.
        //Watching a replay counts as being in a trial, so this is how the viewer goes back to the menu.
        public static void LeaveToTrials()
        {
            if (SceneSwitchPending)
            {
                return;
            }

            // Stored before Stop, which clears Trial.
            OuiTrials.ReturnTrial = Trial;

            Stop();
            SwitchScene(new OverworldLoader(OuiTrials.ReturnStartMode, null));
        }

        public static bool StartReplay(Replay replay)
        {
            Trial? trial = Campaigns.FindTrial(replay.TrialId);
            if (trial == null || SceneSwitchPending)
            {
                return false;
            }

            Trial = trial;
            StopRacing();

            GhostComparisons.KeepFor(trial, replay);
            SwitchScene(CreateRunLoader(trial.Run, replay));
            return true;
        }

        //Throws the attempt away and starts again, e.g. after a speedrun tool state was switched on
        public static bool RestartAttempt(string noticeKey)
        {
            if (SceneSwitchPending)
            {
                return false;
            }

            // pendingNotice survives the ResetRunState inside StartRun, and OnLoadLevel shows it
            // on the new level.
            pendingNotice = noticeKey;
            // A run must be active; RunPendingRestart checks this before calling.
            return StartRun(Run!);
        }

        //Same, but once the attempt has been checkpointed — restarting immediately would leave the
        //checkpoint saved while the level it recorded is gone
        public static void RestartAttemptAfterSave(string noticeKey)
        {
            pendingRestart = noticeKey;
        }

        //A text shown on the level being played
        public static void ShowText(string text, bool warning)
        {
            if (Engine.Scene is Level level && level.Tracker.GetEntity<RunNotice>() is RunNotice notice)
            {
                notice.ShowText(text, warning);
            }
        }

        public static void ShowNotice(string noticeKey)
        {
            if (Engine.Scene is Level level && level.Tracker.GetEntity<RunNotice>() is RunNotice notice)
            {
                notice.Show(noticeKey);
            }
            else
            {
                // Shown by the next OnLoadLevel if no level is there to show it now.
                pendingNotice = noticeKey;
            }
        }

        private static void ReportUpload(Trial trial, Upload upload)
        {
            // The upload finishes later, so its result is shown only while the same trial is still
            // on its finished attempt.
            if (Trial != trial || Attempt.State != AttemptState.Finished)
            {
                return;
            }

            (string text, bool warning) = Uploader.Describe(upload);
            ShowText(text, warning);
        }

        //Honoured once the level is running or paused
        private static void RunPendingRestart()
        {
            if (pendingRestart == null || Run == null)
            {
                return;
            }

            // A restart would start a live run in place of the replay being watched, so the
            // request is dropped.
            if (Replaying)
            {
                pendingRestart = null;
                return;
            }

            // RestartAttempt refuses while a scene switch is pending, so the key stays queued and
            // is retried on the next call.
            if (RestartAttempt(pendingRestart))
            {
                pendingRestart = null;
            }
        }

        private static void OnPause(Level level, int startIndex, bool minimal, bool quickReset)
        {
            RunPendingRestart();
        }

        //The flag a run sets on its level's session, so a respawn after a crash can find the trial again
        private static string? TrialIdOf(Session session)
        {
            string? flag = session.Flags.FirstOrDefault(flag => flag.StartsWith(TrialFlagPrefix));
            return flag?[TrialFlagPrefix.Length..];
        }

        //A level reloaded by SpeedrunTool keeps its save snapshot and session, so it comes back to a run
        //with no ClimbTrials state — this rebuilds the run from the snapshot rather than waiting for a
        //menu to be clicked, because only the trial menu knows what to start.
        //Null when the session came from a normal save, or the trial has been removed since.
        public static LevelLoader? RestartFromSession(Session session)
        {
            string? trialId = TrialIdOf(session);
            Trial? trial = trialId == null ? null : Campaigns.FindTrial(trialId);
            if (trial == null)
            {
                return null;
            }

            Trial = trial;
            GhostComparisons.Forget();
            return CreateRunLoader(trial.Run, null);
        }

        public static void Stop()
        {
            ResetRunState();
            RunBinds.Restore();

            GameplayRenderer.RenderDebug = false;
            // NoGrabbing is reset only on the run's own save, which has no file slot, and only
            // while a run is set, because Run is cleared below.
            if (Run != null)
            {
                if (SaveData.Instance?.FileSlot == -1)
                {
                    SaveData.Instance.Assists.NoGrabbing = false;
                }
            }

            SpeedrunToolBridge.ResumeAfterReplay();

            Trial = null;
            Run = null;
            Practice = false;
            pendingNotice = null;

            StopRacing();
            GhostComparisons.Forget();
        }

        //Ending a trial ends the race
        private static void StopRacing()
        {
            Racing = false;
            RaceReplay = null;
            raceSplits = null;
        }

        //A run playing back one of your own replays turned out not to replay it exactly — drop it, so that
        //the HUD stops running it against a time it didn't really set and it won't be saved. Same cleanup
        //as it leaving the level: the rebooted RNG stream must not leak into whatever the player does next.
        public static void DiscardAttemptAfterDesync()
        {
            // The attempt is cleared and the seeded random stream stopped, so what follows is
            // neither timed nor seeded.
            Attempt.Reset();
            Determinism.StopSeeding();
        }

        private static void ResetRunState()
        {
            ClearReplayState();
            DebugUse.Reset();

            LastFinish = null;
            Attempt.Reset();
            Progress.Reset();
            Comparison = null;
            GhostBlockVisible = false;
            HeartGoal.Reset();
            RoomGoal.Reset();
            RunHudLayout.UpdateSpeedrunToolTimer(null);

            awaitingLoad = false;
            awaitingControl = false;
            // Back to the default; CreateRunLoader sets it again for each new run.
            countdownOnControl = true;
            pendingRestart = null;
            // A countdown cut short must not leave the world audio paused.
            Countdown.SetWorldAudioPaused(false);
            ReleaseFinishSnapshot();
        }

        private static void ReleaseFinishSnapshot()
        {
            if (finishSnapshot == null)
            {
                return;
            }

            Audio.ReleaseSnapshot(finishSnapshot);
            finishSnapshot = null;
        }

        private static void ClearReplayState()
        {
            Replay = null;
            Determinism.StopSeeding();
            Recorder.Abort();
            Replayer.Clear();
        }

        private static void OnLoadLevel(Level level, Player.IntroTypes playerIntro, bool isFromLoader)
        {
            if (Run == null)
            {
                return;
            }

            if (isFromLoader)
            {
                SpeedrunToolBridge.OnRunLevelLoaded();
            }

            // The first load after CreateRunLoader waits for the player to gain control before the
            // attempt begins.
            if (isFromLoader && awaitingLoad)
            {
                awaitingLoad = false;
                awaitingControl = true;
            }
            else if (isFromLoader && Replaying)
            {
                awaitingControl = false;
                Replayer.StopOnReload(level);
            }
            else if (isFromLoader && (AttemptInProgress || awaitingControl))
            {
                //Reloads happen while counting down, between level start and player spawn, or mid-run;
                //whatever was being recorded must not be kept
                StopRecording(StopReason.Reload);

                if (Attempt.State != AttemptState.Running)
                {
                    awaitingControl = true;
                }
            }

            string room = level.Session.Level;

            ApplyCameraOffset(level, room, playerIntro);

            if (level.Tracker.GetEntity<RunTimerDisplay>() == null)
            {
                level.Add(new RunTimerDisplay());
            }

            if (Trial != null && level.Tracker.GetEntity<RunInfoDisplay>() == null)
            {
                level.Add(new RunInfoDisplay());
            }

            if (Trial != null && level.Tracker.GetEntity<GoalListDisplay>() == null)
            {
                level.Add(new GoalListDisplay());
            }

            if (Trial != null && level.Tracker.GetEntity<LeaderboardDisplay>() == null)
            {
                level.Add(new LeaderboardDisplay());
            }

            if (!Replaying && level.Tracker.GetEntity<GoalIndicator>() == null)
            {
                level.Add(new GoalIndicator());
            }

            if (Replaying)
            {
                WatcherOverlay.Begin();
            }

            if (Replaying && level.Tracker.GetEntity<ReplayBanner>() == null)
            {
                level.Add(new ReplayBanner());
            }

            if (Replaying && level.Tracker.GetEntity<ReplayInputDisplay>() == null)
            {
                level.Add(new ReplayInputDisplay(Replay!));
            }

            var notice = level.Tracker.GetEntity<RunNotice>();
            if (notice == null)
            {
                notice = new RunNotice();
                level.Add(notice);
            }

            if (pendingNotice != null)
            {
                notice.Show(pendingNotice);
                pendingNotice = null;
            }

            //The ghost layer outlives level loads: dying reloads the level, and the ghost keeps playing on
            if (level.Tracker.GetEntity<GhostLayer>() == null)
            {
                // Racing is cleared so the rest of the load treats the run as a normal attempt.
                if (Racing && !Replaying && RaceReplay == null)
                {
                    //No replay to race against; start the run without one
                    Racing = false;
                    notice.Show("climbtrials_race_no_replay");
                }

                // Starts at the attempt's current clock, so after a reload the ghost resumes where
                // the attempt is.
                var layer = new GhostLayer(Attempt.ElapsedTicks);
                level.Add(layer);
                layer.Show(GhostSpecs());
            }

            if (Trial != null && level.Tracker.GetEntity<ComparisonDisplay>() == null)
            {
                level.Add(new ComparisonDisplay());
            }

            UpdateGhostBlockVisibility();

            if (Trial != null && level.Tracker.GetEntity<GhostDeltaDisplay>() == null)
            {
                level.Add(new GhostDeltaDisplay());
            }

            for (int waypoint = 0; waypoint < Run.Waypoints.Count; waypoint++)
            {
                if (Run.Waypoints[waypoint].Room == room)
                {
                    level.Add(new TrialWaypoint(waypoint, Run.Waypoints[waypoint]));
                }
            }

            if (room == Run.FinishRoom)
            {
                SpawnFinish(level);
            }
        }

        //The replay being watched plus the ghosts it is compared to; or, when racing
        //unwatched, just the teammate's replay being raced against
        private static GhostSpec[] GhostSpecs()
        {
            if (Racing && !Replaying && RaceReplay != null)
            {
                return new[] { new GhostSpec(RaceReplay, PlaybackGhost.RaceColor, Color.White, Comparison: false) };
            }

            if (!Replaying)
            {
                return Array.Empty<GhostSpec>();
            }

            return GhostComparisons.Shown
                .Select(ghost => new GhostSpec(ghost.Replay, ghost.Color, GhostComparisons.NameColor(ghost.Color), Comparison: true))
                .ToArray();
        }

        //Changing the comparison settings takes effect on the spot
        public static void ShowGhosts()
        {
            if (Engine.Scene is Level level && level.Tracker.GetEntity<GhostLayer>() is GhostLayer layer)
            {
                layer.Show(GhostSpecs());
            }
        }

        //Shifts the room's framing by its camera offset; once the player is in, the camera is moved onto it at once
        private static void ApplyCameraOffset(Level level, string room, Player.IntroTypes playerIntro)
        {
            if (Run.CameraOffsetFor(room) is not Vector2 offset)
            {
                return;
            }

            // The offset is in steps of 48 by 32 pixels, so an offset of (1, -0.5) shifts the
            // framing by (48, -16).
            level.CameraOffset = new Vector2(48f, 32f) * offset;

            // A transition pans the camera itself, so it is not snapped.
            if (playerIntro == Player.IntroTypes.Transition)
            {
                return;
            }

            Player? player = level.Tracker.GetEntity<Player>();
            if (player == null)
            {
                return;
            }

            // The lock mode is lifted while the target is computed, so the snap reaches the offset
            // framing, and is then restored.
            Level.CameraLockModes wasLocked = level.CameraLockMode;
            level.CameraLockMode = Level.CameraLockModes.None;
            level.Camera.Position = level.GetFullCameraTargetAt(player, player.Position);
            level.CameraLockMode = wasLocked;

            // The upward limit follows the new camera position; a camera Y of 100 gives 280.
            level.CameraUpwardMaxY = level.Camera.Y + 180f;

            if (level.Session.RespawnPoint is Vector2 point)
            {
                // Kept relative to the moved camera, so the respawn wipe centres on the spawn
                // point.
                SpotlightWipe.FocusPoint = point - level.Camera.Position;
            }
        }

        //A finish marked by a zone gets that zone in its room
        private static void SpawnFinish(Level level)
        {
            if (Run.FinishKind == FinishKind.Zone && level.Tracker.GetEntity<FinishZone>() == null)
            {
                level.Add(new FinishZone(Run.Finish));
            }
        }

        private static void OnBeforeUpdate(Level level)
        {
            if (Run != null)
            {
                // The raw delta is used so the attempt clock does not follow the game's time rate.
                Attempt.Tick(Engine.RawDeltaTime);

                // The size limit is checked only while the clock is actually running.
                if (Recorder.Recording && !level.Paused && Attempt.State == AttemptState.Running
                    && !Trial!.FitsReplayLimit(Attempt.ElapsedTicks))
                {
                    StopRecording(StopReason.Limit);
                }
            }

            if (Replaying)
            {
                // Eaten every frame while watching, so the debug map never opens over a replay.
                CoreModule.Settings.DebugMap.ConsumePress();
            }

            UpdateGhostBlockVisibility();
            // Read before the level updates and eaten from QuickRestart, so the game's own retry
            // does not also fire. It is acted on after the update.
            RetryPressed = Run != null && !Replaying && ClimbTrialsModule.Settings.Retry.Pressed;
            if (RetryPressed)
            {
                Input.QuickRestart.ConsumePress();
            }

            if (Run != null && ClimbTrialsModule.Settings.ToggleSpeedrunTool.Pressed)
            {
                ToggleSpeedrunTool();
            }
        }

        //Practice hotkey
        private static void ToggleSpeedrunTool()
        {
            // Consumed first, so a single press is handled once even when it is refused below.
            ClimbTrialsModule.Settings.ToggleSpeedrunTool.ConsumePress();

            if (!SpeedrunToolBridge.Loaded)
            {
                return;
            }

            if (Replaying)
            {
                Audio.Play(SFX.ui_main_button_invalid);
                return;
            }

            if (!SpeedrunToolBridge.Toggle(out string notice))
            {
                ShowNotice(notice);
                return;
            }

            //A Practice run records nothing, so there is no attempt for a tool state to invalidate
            if (!Practice && SpeedrunToolBridge.Enabled)
            {
                DebugUse.Record(DebugCause.SpeedrunToolEnabled);
            }

            // RestartAttempt refuses during a scene switch, in which case only the notice is
            // shown.
            if (!RestartAttempt(notice))
            {
                ShowNotice(notice);
            }
        }

        private static void OnTransitionTo(Level level, LevelData next, Vector2 direction)
        {
            if (Attempt.State != AttemptState.Running)
            {
                return;
            }

            Comparison?.StartTransition(Attempt.ElapsedTicks);
        }

        private static void OnAfterUpdate(Level level)
        {
            if (Run == null)
            {
                return;
            }

            Replayer.ApplyRecordedTime(level);

            if (pendingRestart != null && !level.Paused)
            {
                RunPendingRestart();
            }

            DebugUse.CheckFrame();

            // The tool was switched on outside the hotkey, so the attempt is marked and a restart
            // is queued.
            if (!Practice && !Replaying && SpeedrunToolBridge.Enabled)
            {
                LeaveForPractice();
            }

            RunHudLayout.UpdateSpeedrunToolTimer(level);

            // The respawn point is ignored until the run's level has loaded.
            if (!awaitingLoad)
            {
                Progress.CheckRespawn(level.Session.RespawnPoint);
            }

            // Any assist beyond the run's grabless setting ends recording. An earlier stop reason
            // other than Limit is left as it was.
            if (!Replaying && AttemptInProgress && Recorder.Stopped is StopReason.None or StopReason.Limit
                && !SaveData.Instance.Assists.Equals(ExpectedAssists()))
            {
                StopRecording(StopReason.State);
            }

            // Splits compare the recorded player's position, state and clock, including whether a
            // room transition is under way.
            if (Attempt.State == AttemptState.Running && InputCapture.FindRecordedPlayer() is Player player)
            {
                Comparison?.CompareAt(player.Position, player.StateMachine.State, Attempt.ElapsedTicks, level.Transitioning);
            }

            HeartGoal.AfterUpdate(level);
            RoomGoal.AfterUpdate(level);

            //The ghost follows the attempt's clock; once the attempt has finished it plays on by itself
            if (level.Tracker.GetEntity<GhostLayer>() is GhostLayer layer)
            {
                if (Attempt.State != AttemptState.Finished)
                {
                    layer.Sync(Attempt.ElapsedTicks);
                }
                else
                {
                    layer.Advance(level.Paused ? 0f : Engine.RawDeltaTime);
                }
            }

            // Handled after the level has updated, using the press read before it.
            if (AttemptInProgress && RetryPressed)
            {
                StartRun(Run);
            }
        }

        private static void LeaveForPractice()
        {
            DebugUse.Record(DebugCause.SpeedrunToolEnabled);

            // Nothing is queued for a finished attempt, or when a restart is already waiting.
            if (Attempt.State != AttemptState.Finished && pendingRestart == null)
            {
                RestartAttemptAfterSave("climbtrials_notice_speedruntool_on");
            }
        }

        public static RunSnapshot TakeSnapshot()
        {
            // Progress and comparison are copied so that later play does not alter the snapshot.
            return new RunSnapshot(Trial?.Id, Attempt.State, Attempt.ElapsedTicks, awaitingControl, RaceReplay, Progress.Copy(), Comparison?.Copy());
        }

        //SpeedrunTool reloads a checkpoint through SaveData.Load, which replaces SaveData.Instance with a
        //deserialized object; a run's save data, which has no file slot, is taken over again
        public static void AdoptSaveDataAfterLoad()
        {
            if (SaveData.Instance?.FileSlot == -1)
            {
                ownSaveData = SaveData.Instance;
            }
        }

        public static void RestoreAfterLoad(Level level, RunSnapshot? snapshot)
        {
            // A checkpoint from another trial, or from no trial, cannot continue this attempt.
            if (TrialIdOf(level.Session) != Trial?.Id)
            {
                RestartAttemptAfterSave("climbtrials_notice_state_not_this_trial");
                return;
            }

            // A matching checkpoint cancels any restart queued before it loaded.
            pendingRestart = null;

            if (snapshot == null || snapshot.TrialId != Trial?.Id)
            {
                return;
            }

            // Continuing from a finished state would time nothing, so the attempt starts over.
            if (snapshot.State == AttemptState.Finished)
            {
                RestartAttemptAfterSave("climbtrials_notice_state_after_finish");
                return;
            }

            Attempt.Restore(snapshot.State, snapshot.ElapsedTicks);
            RoomGoal.Reset();
            Countdown.SetWorldAudioPaused(snapshot.State == AttemptState.Countdown);
            ReleaseFinishSnapshot();
            awaitingControl = snapshot.AwaitingControl;
            Progress.CopyFrom(snapshot.Progress);
            // TakeSnapshot holds the race replay by reference. A comparison saved while racing a
            // different replay does not fit the current splits, so it is dropped.
            Comparison = ReferenceEquals(snapshot.RaceReplay, RaceReplay) ? snapshot.Comparison?.Copy() : null;
            UpdateGhostBlockVisibility();
        }

        private static void StopRecording(StopReason reason)
        {
            // The sound plays only when a recording was actually cut; the stop reason is recorded
            // either way.
            if (Recorder.Recording)
            {
                Audio.Play(ReplayLimitSound);
            }

            Recorder.Stop(reason);
        }

        private static void OnPlayerAdded(On.Celeste.Player.orig_Added orig, Player self, Scene scene)
        {
            orig(self, scene);

            // Facing is applied only when respawning at the run's own spawn point.
            if (scene is Level level && level.Session.RespawnPoint == Run?.Spawn)
            {
                ApplySpawnFacing(self);
            }
        }

        private static void ApplySpawnFacing(Player player)
        {
            if (Run?.SpawnFacing is not Facings facing)
            {
                return;
            }

            player.Facing = facing;
            player.Hair.Facing = facing;
            // The hair is restarted so it trails on the new side at once.
            player.Hair.Start();
        }

        private static void OnPlayerAfterUpdate(Player player)
        {
            // The attempt begins only once the player is alive and past the intro.
            if (!awaitingControl || Run == null || player.Dead || player.IsIntroState)
            {
                return;
            }

            awaitingControl = false;
            ApplySpawnFacing(player);
            BeginAttempt(player.SceneAs<Level>());
        }

        private static void BeginAttempt(Level level)
        {
            // No countdown when the setting is off, or for restarts made without one, such as
            // after a death.
            if (ClimbTrialsModule.Settings.CountdownMode == CountdownMode.Off || !countdownOnControl)
            {
                OnAttemptStart();
                return;
            }

            Attempt.BeginCountdown();
            level.Add(new Countdown(OnAttemptStart));
        }

        private static void OnAttemptStart()
        {
            Attempt.Start();

            Level? level = Engine.Scene as Level;

            if (Replay != null)
            {
                // A replay is reseeded with the seed it recorded before playback begins, so its
                // effects match.
                Determinism.Reseed(Replay.RunSeed);
                Replayer.Begin(Replay, level);
                return;
            }

            // Refreshed for live and practice attempts, never for replays.
            Online.Standings.RefreshMiniBoard(Trial);

            if (Practice)
            {
                SpeedrunToolBridge.ResetRoomTimer();
                return;
            }

            //Capture the run's seed first, so replaying reproduces the same effects as this attempt
            int runSeed = Calc.Random.Next();

            Determinism.Reseed(runSeed);
            Recorder.Begin(Trial!, loadSeed, runSeed, introType, level);
        }

        private static void SuppressVanillaTimer(On.Celeste.SpeedrunTimerDisplay.orig_Render orig, SpeedrunTimerDisplay self)
        {
            // The vanilla timer is hidden during a run unless the HUD layout shows the
            // SpeedrunTool timer.
            if (Run != null && !RunHudLayout.SpeedrunToolTimerShown)
            {
                return;
            }

            orig(self);
        }

        private static void SuppressVanillaBerryCounter(On.Celeste.TotalStrawberriesDisplay.orig_Render orig, TotalStrawberriesDisplay self)
        {
            if (Run != null)
            {
                return;
            }

            orig(self);
        }

        //Returns false once finishing has been refused: the attempt keeps its timer until it is valid
        public static bool Finish()
        {
            // Nothing happens until the run's goals are met; the attempt keeps running.
            if (Attempt.State != AttemptState.Running || !Progress.Met(Run))
            {
                return false;
            }

            Attempt.Finish();
            Comparison?.Finish(Attempt.ElapsedTicks);
            Determinism.StopSeeding();
            // ??= keeps to a single snapshot, which ResetRunState or RestoreAfterLoad releases.
            finishSnapshot ??= Audio.CreateSnapshot(Snapshots.pause_menu);

            if (Replay != null)
            {
                //Watch mode — the recorder is not running, so there is nothing to validate or save
                Replayer.Finish(Attempt.ElapsedTicks);
                LastFinish = new FinishResult { Ticks = Attempt.ElapsedTicks };
                return true;
            }

            if (Practice)
            {
                if (Run.FinishKind != FinishKind.RoomEnter)
                {
                    SpeedrunToolBridge.CountGoalAsRoom();
                }

                LastFinish = new FinishResult { Ticks = Attempt.ElapsedTicks };
                return true;
            }

            Replay? recorded = Recorder.Finish(Attempt.ElapsedTicks);
            bool valid = false;
            if (Trial != null)
            {
                //A finished replay is checked against its trial; an attempt that stopped on the replay size
                //limit instead has none, so it is checked against the run it made
                if (recorded != null)
                {
                    var check = ReplayValidator.Check(recorded, Trial);
                    valid = check.Passes;
                    if (!check.Passes)
                    {
                        Logger.Info(LogTag, $"replay check: {check.Describe()}");
                    }
                }
                else if (Recorder.Stopped == StopReason.Limit)
                {
                    var check = ReplayValidator.CheckAttempt();
                    valid = check.Passes;
                    if (!check.Passes)
                    {
                        Logger.Info(LogTag, $"attempt check without replay: {check.Describe()}");
                    }
                }

                // Every finish is recorded, with the validity result passed along.
                LastFinish = TrialRecords.Record(Trial, Attempt.ElapsedTicks, valid);
                if (LastFinish.IsPersonalBest)
                {
                    if (recorded != null)
                    {
                        //The flag is in the replay file, where submitting needs the record to say it is
                        //this player's PB even once a later attempt replaces the local best
                        recorded.IsPersonalBest = true;
                        ReplayStore.Save(recorded);
                    }
                    else
                    {
                        //A PB without a replay must not leave an older replay behind for the next submission to pick up
                        ReplayStore.Delete(Trial.Id);
                    }

                    ClimbTrialsModuleSettings settings = ClimbTrialsModule.Settings;
                    // Only valid PBs are sent, and never in offline mode.
                    if (settings.PbAutoSubmit && valid && !settings.OfflineMode)
                    {
                        AutoSubmit(recorded);
                    }

                    // When racing your own PB, the new PB becomes the ghost. If no replay was
                    // recorded this is null, and the next level load ends the race with a notice.
                    if (RaceReplay?.IsPersonalBest == true)
                    {
                        RaceReplay = recorded;
                    }
                }
            }

            return true;
        }

        private static void AutoSubmit(Replay? recorded)
        {
            SubmitRefusal refusal = Events.RefusalFor(Trial!);
            if (refusal != SubmitRefusal.None)
            {
                ShowText(Uploader.RefusalNotice(refusal), warning: true);
                return;
            }

            if (!Identity.Registered)
            {
                ShowNotice("climbtrials_not_connected");
                return;
            }

            // The trial is captured here so the upload callback checks against this trial even if
            // Trial has changed by the time it reports.
            Trial trial = Trial!;
            Uploader.Start(trial, recorded, upload => ReportUpload(trial, upload));
        }

        //A run is configured by mutating the one SaveData instance the game reads; the assists
        //are only ever taken from that instance, never stored separately
        private static void ApplyAssists(SaveData saveData)
        {
            // A real file-slot save is never changed.
            if (Run == null || saveData.FileSlot != -1)
            {
                return;
            }

            saveData.Assists.NoGrabbing = Run.Grabless;
        }

        private static Assists ExpectedAssists()
        {
            // Assists is compared field by field against the defaults with only NoGrabbing
            // changed, so any other assist counts as a change.
            Assists assists = Assists.Default;
            assists.NoGrabbing = Run!.Grabless;
            return assists;
        }

        private static void OnAssistModeChecks(On.Celeste.SaveData.orig_AssistModeChecks orig, SaveData self)
        {
            // The original may rewrite the assists, so the run's grabless setting is applied after
            // it.
            orig(self);
            ApplyAssists(self);
        }

        private static void OnLevelReload(On.Celeste.Level.orig_Reload orig, Level self)
        {
            // Waypoints that dying loses are dropped before the level reloads; a completed level
            // keeps them.
            if (Run != null && !self.Completed)
            {
                Progress.DropWaypointsLostOnDeath();
            }

            orig(self);
        }

        //True while the attempt has done nothing a reload of the level would undo
        private static bool NothingPermanentYet(Session session)
        {
            // Respawn moved, berries, removed entities, cassette and heart would all survive a
            // reload.
            return !Progress.RespawnMoved
                && Progress.Strawberries == 0
                && session.DoNotLoad.Count == 0
                && !session.Cassette
                && !session.HeartGem;
        }

        private static PlayerDeadBody? OnPlayerDie(On.Celeste.Player.orig_Die orig, Player self,
            Vector2 direction, bool evenIfInvincible, bool registerDeathInStats)
        {
            // After the finish the player cannot die; with no dead body, no death sequence runs.
            if (Run != null && Attempt.State == AttemptState.Finished)
            {
                return null;
            }

            PlayerDeadBody? body = orig(self, direction, evenIfInvincible, registerDeathInStats);

            if (body != null && RealAttemptInProgress)
            {
                // Restarting costs nothing while a reload would undo nothing anyway, or always
                // when the setting asks for it.
                if (ClimbTrialsModule.Settings.ResetOnDeath || NothingPermanentYet(self.SceneAs<Level>().Session))
                {
                    // The run is captured so the death action restarts the run that was active at
                    // the time of death.
                    RunDefinition run = Run!;
                    body.DeathAction = () => StartRun(run, countdown: false);
                }
            }

            return body;
        }

        private static void OnStrawberryCollect(On.Celeste.Strawberry.orig_OnCollect orig, Strawberry self)
        {
            orig(self);

            // Golden and moon berries do not count toward the run's strawberries.
            if (Run == null || Attempt.State != AttemptState.Running || self.Golden || self.Moon)
            {
                return;
            }

            Progress.AddStrawberry();
        }

        private static void OnSummitGemCollect(On.Celeste.SaveData.orig_RegisterSummitGem orig, SaveData self, int id)
        {
            orig(self, id);

            if (Run == null || Attempt.State != AttemptState.Running)
            {
                return;
            }

            Progress.AddSummitGem();
        }

        //Leaving the level for any other scene ends the run
        private static void OnSceneTransition(Scene last, Scene next)
        {
            // Moving between levels, loaders and asset reloads keeps the run going.
            if (Run == null || next is Level || next is LevelLoader || next is AssetReloadHelper)
            {
                return;
            }

            // While practising, a LevelEnter that does not use the run's own save data leaves the
            // run alone.
            if (next is LevelEnter && Practice && !OwnsSaveData)
            {
                return;
            }

            // The map editor may be opened from a live run, but it ends a replay.
            if (next is global::Celeste.Editor.MapEditor && !Replaying)
            {
                return;
            }

            Stop();
        }
    }
}
