using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Runs;
using Celeste.Mod.ClimbTrials.UI;
using Celeste.Mod.UI;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.RuntimeDetour;
using Celeste.Mod.ClimbTrials.Interop;

namespace Celeste.Mod.ClimbTrials.Replays;

/// <summary>
/// Feeds a recorded run into the game's own virtual inputs and stops it the moment the player
/// drifts from the recording. All state is static, so only one replay is ever loaded at a time.
/// </summary>
public static class Replayer
{
    private const string LogTag = "ClimbTrials/Replay";
    private const string DesyncSound = "event:/ui/main/button_invalid";
    private const string PauseSound = "event:/game/general/cassette_block_switch_1";
    private const string ResumeSound = "event:/game/general/cassette_block_switch_2";
    private const string RestartSound = "event:/ui/main/button_select";
    private const float WatcherThreshold = 0.2f;
    private const float StepThreshold = 0.4f;
    private const float MenuThreshold = 0.4f;
    // Pressed once starts a single advance, held down it advances more frames,
    // the way a frame step is read in a video player.
    private const int StepDelayTicks = 30;
    private const int StepRepeatTicks = 4;

    private static Replay current;
    private static bool timePending;
    private static int pauseMenusShown;
    private static bool stepping;
    private static int stepHeldTicks;

    // Everything that overrides the game inside the watcher's pause menu: its
    // own controls, the shared leaderboard and what it opens on top of that.
    private static WatcherMenu menu;
    private static LeaderboardView board;
    private static bool resumeOnClose;
    private static bool pauseEffectsHeld;
    private static TextMenu recordedMenu;
    private static TextMenu modOptions;
    private static float recordedMenuAlpha;
    private static bool menuStarted;
    private static Level watchedLevel;

    private static GrabModes savedGrabMode;
    private static CrouchDashModes savedCrouchDashMode;
    private static ScreenshakeAmount savedScreenShake;
    private static Language watcherLanguage;
    private static Language replayLanguage;

    // The nodes that feed the recorded input, and the player's own bindings
    // they replace while a replay is running.
    private static readonly ButtonNode[] buttonNodes = new ButtonNode[Codec.HeaderCoding.ButtonCount];
    private static readonly AxisNode moveX = new AxisNode();
    private static readonly AxisNode moveY = new AxisNode();
    private static readonly AxisNode gliderMoveY = new AxisNode();
    private static readonly StickNode aim = new StickNode();
    private static readonly StickNode feather = new StickNode();
    private static readonly List<(VirtualButton Button, Binding Binding)> savedButtons = new();
    private static readonly List<(VirtualIntegerAxis Axis, Binding[] Bindings)> savedAxes = new();
    private static readonly List<(VirtualJoystick Stick, Binding[] Bindings)> savedSticks = new();

    public static ReplayState State { get; private set; } = ReplayState.Idle;

    /// The replay no longer matches its recording.
    public static bool Desynced { get; private set; }
    public static string DesyncReason { get; private set; }

    /// The replay was stopped because the level was reloaded.
    public static bool StoppedByReload { get; private set; }

    /// Start paused rather than waiting for the first input. Applied once the
    /// level has been built, because a pause made before then is discarded.
    public static bool PauseQueued { get; private set; }

    /// The next recorded frame, which is also the number of frames applied so far.
    public static int Frame { get; private set; }

    /// Paused on the last recorded frame, the player visible in their final
    /// state, until something steps that frame over or leaves.
    public static bool PausedOnFinish { get; private set; }

    /// The recording stays in charge of the input only while it is running.
    public static bool IsReplayingInputs =>
        (State == ReplayState.Playing || State == ReplayState.Paused) && !PausedOnFinish;

    /// The watcher's own pause menu is covering the screen.
    public static bool MenuOpen => menu != null || modOptions != null;


    /// <summary>
    /// The nodes are built once here and reused by every replay, so Load must run before the first
    /// Begin.
    /// </summary>
    public static void Load()
    {
        for (int i = 0; i < buttonNodes.Length; i++) buttonNodes[i] = new ButtonNode();

        On.Monocle.MInput.Update += OnMInputUpdate;
        On.Monocle.Engine.Update += OnEngineUpdate;
        On.Celeste.Level.Pause += OnLevelPause;
        On.Celeste.Input.GuiButton_VirtualButton_PrefixMode_string += OnGuiButton;
    }

    public static void Unload()
    {
        // Runs while the hooks are still attached, so the player's bindings, settings and language
        // are put back before the hooks are removed.
        Clear();
        On.Monocle.MInput.Update -= OnMInputUpdate;
        On.Monocle.Engine.Update -= OnEngineUpdate;
        On.Celeste.Level.Pause -= OnLevelPause;
        On.Celeste.Input.GuiButton_VirtualButton_PrefixMode_string -= OnGuiButton;
    }

    /// Takes the player's buttons; any capture still reading theirs is restored first.
    public static void Begin(Replay replay, Level level)
    {
        // RestoreInputs only acts while IsReplayingInputs. A Begin over a running replay therefore
        // gets the player's real bindings back first. Without this, the save below would record
        // the blank bindings as theirs.
        RestoreInputs();

        current = replay;
        pauseMenusShown = 0;
        Frame = 0;
        Desynced = false;
        DesyncReason = null;
        StoppedByReload = false;
        PausedOnFinish = false;
        stepping = false;
        stepHeldTicks = 0;
        // Saved before ApplyRecordedSettings overwrites them. That call comes after current is set
        // because it does nothing without a replay.
        savedGrabMode = Settings.Instance.GrabMode;
        savedCrouchDashMode = Settings.Instance.CrouchDashMode;
        savedScreenShake = Settings.Instance.ScreenShake;
        ApplyRecordedSettings();
        if (Dialog.Languages.TryGetValue(replay.Language, out Language language))
        {
            Fonts.Load(language.FontFace);
            (watcherLanguage, replayLanguage) = (Dialog.Language, language);
            Dialog.Language = language;
        }

        watchedLevel = level;
        WatcherOverlay.Begin();
        timePending = true;
        level.AllowHudHide = false;

        // Nodes rather than checking functions, so the binding arrays are left
        // alone and the player's own buttons come straight back afterwards.
        VirtualButton[] game = InputCapture.Buttons();
        // Buttons() is indexed against the 15 nodes here and against InputCapture.Flags in Step.
        // The three must keep the same order, and Buttons() can hold no more than 15 entries.
        for (int i = 0; i < game.Length; i++)
        {
            savedButtons.Add((game[i], game[i].Binding));
            game[i].Binding = new Binding();
            game[i].Nodes.Add(buttonNodes[i]);
        }

        InputCapture.RestoreButtonStates(replay.Buttons);
        // The buttons start in their recorded states, but the nodes are emptied, so nothing is
        // replayed until the first Step.
        ClearReplayedInputs();

        BlankAxisForReplay(Input.MoveX, moveX);
        BlankAxisForReplay(Input.MoveY, moveY);
        BlankAxisForReplay(Input.GliderMoveY, gliderMoveY);
        BlankStickForReplay(Input.Aim, aim);
        BlankStickForReplay(Input.Feather, feather);

        // A pause queued before the level was built is consumed here and applies to this run only.
        State = PauseQueued ? ReplayState.Paused : ReplayState.Playing;
        PauseQueued = false;
    }

    /// Called once the recorded frames have all been applied. The finish itself
    /// still happens this frame, before anything gets the chance to pause.
    public static void Finish(long elapsedTicks)
    {
        if (current == null) return;

        int leftover = current.Frames.Count - Frame;
        // Must come before State becomes Finished. RestoreInputs does nothing unless the state is
        // Playing or Paused, and the bindings would then stay blank.
        RestoreInputs();
        State = ReplayState.Finished;

        // A replay that has already desynced keeps its first reason.
        if (Desynced) return;

        if (leftover != 0)
            Desync($"finished {leftover} frames early");
        else if (elapsedTicks != current.Ticks)
            Desync($"finished at {TimeText.Format(elapsedTicks)}, " +
                   $"the recording is {TimeText.Format(current.Ticks)}");
        else if (stepping)
        {
            // The finish was reached by a single-frame step. The replay holds there, paused, and
            // since IsReplayingInputs is now false no recorded input is fed.
            PausedOnFinish = true;
            State = ReplayState.Paused;
        }
    }

    private static void ReleaseFinish()
    {
        PausedOnFinish = false;
        State = ReplayState.Finished;
    }

    public static void Clear()
    {
        // Comes first for the same reason as in Finish: setting Idle before it would skip the
        // restore.
        RestoreInputs();
        State = ReplayState.Idle;
        current = null;
        timePending = false;
        Desynced = false;
        DesyncReason = null;
        StoppedByReload = false;
        PauseQueued = false;
        PausedOnFinish = false;
        stepping = false;
        ReleasePauseAudio();
        RestoreRecordedMenu();
        WatcherOverlay.End();
        menu = null;
        board = null;
        DropModOptions();
        resumeOnClose = false;
        watchedLevel = null;
    }

    /// The recorded scene time is handed back once the level has been built.
    public static void ApplyRecordedTime(Level level)
    {
        if (!timePending || current == null) return;

        // Cleared first so the recorded time is applied only once per Begin, not on every later
        // build of the level.
        timePending = false;
        level.TimeActive = current.TimeActive;
        level.RawTimeActive = current.RawTimeActive;
    }

    public static InputFrame? ReplayedFrame(int framesBack = 0)
    {
        // Frame counts applied frames, so framesBack 0 is the last frame applied. For example,
        // Frame 5 with framesBack 0 reads index 4, and framesBack 5 gives null.
        int index = Frame - 1 - framesBack;
        return IsReplayingInputs || PausedOnFinish
            ? index < 0 || index >= current.Frames.Count ? null : current.Frames[index]
            : null;
    }

    public static void ApplyRecordedSettings()
    {
        if (current == null) return;

        Settings.Instance.GrabMode = current.GrabMode;
        Settings.Instance.CrouchDashMode = current.CrouchDashMode;
        Settings.Instance.ScreenShake = current.ScreenShake;
    }

    public static void RestorePlayerSettings()
    {
        Settings.Instance.GrabMode = savedGrabMode;
        Settings.Instance.CrouchDashMode = savedCrouchDashMode;
        Settings.Instance.ScreenShake = savedScreenShake;
    }

    private static void OnLevelPause(On.Celeste.Level.orig_Pause orig, Level self,
        int startIndex, bool minimal, bool quickReset)
    {
        // A quick restart does nothing while a replay is loaded but not
        // following its recording.
        if (quickReset && RunManager.Replaying && !IsReplayingInputs) return;

        // With a replay loaded but nothing being played, pausing opens the
        // watcher's menu instead of the game's.
        if (current == null && RunManager.Replaying)
        {
            OpenMenu();
            return;
        }

        // Inside a replay the pause menu built here is the recorded one;
        // otherwise it is recorded for later replays.
        bool inReplay = current != null;
        orig(self, startIndex, minimal, quickReset);
        if (quickReset) return;

        // Monocle keeps newly added entities in ToAdd until the next update, so the menu built
        // just now is found there.
        TextMenu built = self.Entities.ToAdd.OfType<TextMenu>().FirstOrDefault();
        if (built == null) return;

        if (inReplay)
            RebuildRecordedPauseMenu(built);
        else
            Recorder.RecordPauseMenu(built);
    }

    /// Each pause menu the recording saw is rebuilt with the rows it had then.
    private static void RebuildRecordedPauseMenu(TextMenu built)
    {
        if (!IsReplayingInputs) return;

        // Pauses beyond those recorded keep the game's own rows but are still counted.
        if (pauseMenusShown < current.PauseMenus.Count)
            PauseRows.Rebuild(built, current.PauseMenus[pauseMenusShown]);

        pauseMenusShown++;
    }

    private static void RestoreInputs()
    {
        if (!IsReplayingInputs) return;

        foreach (var (button, binding) in savedButtons)
        {
            button.Binding = binding;
            button.Nodes.RemoveAll(node => node is ButtonNode);
        }
        savedButtons.Clear();

        foreach (var (axis, bindings) in savedAxes)
        {
            (axis.Negative, axis.NegativeAlt, axis.Positive, axis.PositiveAlt) =
                (bindings[0], bindings[1], bindings[2], bindings[3]);
            axis.Nodes.RemoveAll(node => node is AxisNode);
        }
        savedAxes.Clear();

        foreach (var (stick, bindings) in savedSticks)
        {
            (stick.Up, stick.UpAlt, stick.Down, stick.DownAlt,
             stick.Left, stick.LeftAlt, stick.Right, stick.RightAlt) =
                (bindings[0], bindings[1], bindings[2], bindings[3],
                 bindings[4], bindings[5], bindings[6], bindings[7]);
            stick.Nodes.RemoveAll(node => node is StickNode);
        }
        savedSticks.Clear();

        RestorePlayerSettings();
        UseWatcherLanguage();
        watcherLanguage = null;
        replayLanguage = null;
        // Set last, after everything that checks IsReplayingInputs has run.
        State = ReplayState.Idle;
    }

    /// Switches the dialog language back to the watcher's own.
    public static void UseWatcherLanguage()
    {
        if (watcherLanguage != null) Dialog.Language = watcherLanguage;
    }

    public static void UseReplayLanguage()
    {
        if (replayLanguage != null) Dialog.Language = replayLanguage;
    }


    /// While paused or with the watcher's menu open, the game frame is held
    /// back and only the watcher's input, overlay and menu are updated.
    private static void OnEngineUpdate(On.Monocle.Engine.orig_Update orig, Engine self, GameTime gameTime)
    {
        // Every frame starts in the replay's language, because building the watcher's menu
        // switches to the watcher's language for a moment.
        UseReplayLanguage();

        if (State != ReplayState.Paused && menu == null)
        {
            // Any step held while playing is forgotten, so the next paused press counts as fresh.
            stepHeldTicks = 0;
            orig(self, gameTime);
            WatcherOverlay.Update(gameTime, false);
            return;
        }

        // Asset reloads and overloaded game loops run as usual.
        if (AssetReloadHelper.IsReloading || Engine.OverloadGameLoop != null)
        {
            orig(self, gameTime);
            return;
        }

        if (self.IsActive && MInput.Active && !Engine.Commands.Open)
        {
            // MInput itself only runs while a frame is playing, so the devices
            // the controls below read are updated here.
            MInput.Keyboard.Update();
            MInput.Mouse.Update();
            MInput.GamePads[Input.Gamepad].Update();

            bool inMenu = menu != null;
            // Pause effects start on the first update with input active, not when the menu is
            // created.
            if (inMenu && !menuStarted) StartMenu();

            WatcherOverlay.Update(gameTime, true);
            if (inMenu)
                FollowMenu();
            else
            {
                HandleWatcherControls();
                // Checked again because HandleWatcherControls may have just opened the menu.
                if (menu == null && State == ReplayState.Paused && StepRequested())
                {
                    if (!PausedOnFinish)
                        StepOnce(orig, self, gameTime);
                    // Held on the last recorded frame, only a fresh press
                    // lets the finish go.
                    else if (stepHeldTicks == 1)
                        ReleaseFinish();
                    return;
                }
            }
        }
        else
            stepHeldTicks = 0;

        if (State == ReplayState.Idle && menu == null)
        {
            orig(self, gameTime);
            return;
        }

        // While the frame is held back, only the command console is updated.
        if (Engine.Commands.Open)
            Engine.Commands.UpdateOpen();
        else if (Engine.Commands.Enabled)
            Engine.Commands.UpdateClosed();
    }

    /// The watcher's own menu dims the recorded pause menu beneath it. Once it
    /// closes, the replay resumes if it was playing when the menu was opened.
    private static void FollowMenu()
    {
        if (menu == null) return;

        if (recordedMenu != null)
            recordedMenu.Alpha = recordedMenuAlpha * menu.DimUnder;

        if (!menu.Closed) return;

        RestoreRecordedMenu();
        menu = null;
        // A replay paused by the watcher before the menu opened stays paused.
        if (resumeOnClose && State == ReplayState.Paused)
            State = ReplayState.Playing;
    }

    /// Opens the watcher's menu, pausing the replay if it was playing.
    private static void OpenMenu()
    {
        if (menu != null) return;

        resumeOnClose = State == ReplayState.Playing;
        if (resumeOnClose) State = ReplayState.Paused;
        stepHeldTicks = 0;

        // Pause and Escape alone would step straight back out.
        if (State == ReplayState.Finished || PausedOnFinish)
        {
            Input.Pause.ConsumePress();
            Input.ESC.ConsumePress();
        }

        menuStarted = false;
        // Built in the watcher's language, then the replay's is put back.
        UseWatcherLanguage();
        menu = new WatcherMenu(ResumeReplay, OpenModOptions, PlayTrial, RaceGhost, OpenBoard, LeaveReplay);
        UseReplayLanguage();
        WatcherOverlay.Add(menu);
    }

    private static void OpenBoard()
    {
        if (menu == null || menu.Covered || RunManager.Trial == null) return;

        menu.Covered = true;
        menu.RowsAlpha = 0;
        board = new LeaderboardView(BoardSubject.ForTrialAlone(RunManager.Trial),
            _ => { }, _ => CloseBoard(),
            (trial, replay, race) => LeaveForGhost(trial, replay, race),
            options: BoardOptions.InLevel(MenuKeys.Watcher, true));
        WatcherOverlay.Add(board);
    }

    private static void CloseBoard()
    {
        board = null;
        if (menu == null) return;

        // Accepting a ghost in the board switches the whole replay to it.
        menu.RowsAlpha = 0;
        Replay switching = GhostComparisons.SwitchingTo;
        if (switching != null)
        {
            // With no replay loaded, a queued pause is carried over. Otherwise the switch starts
            // paused only if the watcher had paused it before opening the menu.
            bool paused = current == null ? PauseQueued : State == ReplayState.Paused && !resumeOnClose;
            if (RestartReplay(switching, paused)) return;

            GhostComparisons.CancelSwitch();
        }

        ResumeReplay();
    }

    /// Leaving into the normal game means putting the watcher's own menu aside first.
    private static void LeaveForGhost(Trial trial, Replay replay, bool race)
    {
        DropMenu();
        LevelBoard.StartGhost(trial, replay, race);
    }

    /// Closes the watcher's menu and board and releases the pause effects.
    private static void DropMenu()
    {
        ReleasePauseAudio();
        RestoreRecordedMenu();
        board?.Discard();
        board = null;
        menu?.Release();
        menu = null;
    }

    /// Paused exactly the way the game pauses. A level that is already
    /// paused keeps its own pause effects and only hears the sound.
    private static void StartMenu()
    {
        menuStarted = true;
        Level level = Engine.Scene as Level;
        // Effects are only started, and later ended by ReleasePauseAudio, when the level was not
        // already paused.
        pauseEffectsHeld = level != null && !level.Paused;
        if (pauseEffectsHeld)
            level.StartPauseEffects();
        else
            Audio.Play("event:/ui/game/pause");

        // Only a level that is already paused has the recorded pause menu to dim.
        recordedMenu = level != null && level.Paused ? level.Entities.FindFirst<TextMenu>() : null;
        recordedMenuAlpha = recordedMenu?.Alpha ?? 1f;
    }

    /// Covered by the overlay rather than freed, so the player's menu keeps
    /// its selection.
    private static void RestoreRecordedMenu()
    {
        if (recordedMenu != null)
            recordedMenu.Alpha = recordedMenuAlpha;

        recordedMenu = null;
    }

    private static void ResumeReplay()
    {
        ReleasePauseAudio();
        Audio.Play("event:/ui/game/unpause");
        menu.Dismiss();
    }

    private static void PlayTrial()
    {
        DropMenu();
        RunManager.StartTrial(RunManager.Trial);
    }

    private static void RaceGhost()
    {
        DropMenu();
        RunManager.StartRace(RunManager.Trial, RunManager.Replay);
    }

    private static void LeaveReplay()
    {
        DropMenu();
        RunManager.LeaveToTrials();
    }

    private static void OpenModOptions()
    {
        if (Engine.Scene is not Level level) return;

        menu.Release();
        menu = null;

        // Removed outright rather than dimmed, because the options menu takes its place.
        recordedMenu?.RemoveSelf();
        recordedMenu = null;
        // Playback ends here, which also puts the player's own bindings back, so the options menu
        // is driven by them. The replay restarts from the beginning once the menu closes.
        EndPlaybackEarly(level);
        SpeedrunToolBridge.ResumeAfterReplay();
        RunBinds.Restore();

        level.PauseMainMenuOpen = false;
        level.Paused = true;
        level.HudRenderer.BackgroundFade = 1f;

        Replay replay = RunManager.Replay;
        TextMenu options = OuiModOptions.CreateMenu(minimal: true, Level._PauseSnapshot);
        System.Action startSearching = OuiModOptions.AddSearchBox(options);
        options.OnUpdate = () =>
        {
            if (options.Focused && Input.QuickRestart.Pressed) startSearching();
        };
        System.Action close = () => CloseModOptions(options, replay);
        // Escape, cancel and pause all close it the same way.
        options.OnESC = options.OnCancel = options.OnPause = close;

        modOptions = options;
        level.Add(options);
    }

    /// Saves the settings and restarts the replay once the menu has closed.
    private static void CloseModOptions(TextMenu options, Replay replay)
    {
        if (!options.Focused) return;

        // The restart waits until the settings are saved and the menu has finished closing.
        options.CloseAndRun(Everest.SaveSettings(), () => RestartAfterModOptions(replay));
    }

    private static void RestartAfterModOptions(Replay replay)
    {
        modOptions = null;
        ReleasePauseAudio();

        // A replay that cannot be started again falls back to the trial list.
        if (!RestartReplay(replay, false))
            RunManager.LeaveToTrials();
    }

    private static void DropModOptions()
    {
        modOptions?.RemoveSelf();
        modOptions = null;
    }

    private static void ReleasePauseAudio()
    {
        // Falls back to the watched level once the scene is no longer one. The flag is cleared
        // either way, so the effects are ended at most once.
        Level level = Engine.Scene as Level ?? watchedLevel;
        if (pauseEffectsHeld && level != null) level.EndPauseEffects();
        pauseEffectsHeld = false;
    }


    /// The saved binding rather than the current one, which is blanked while replaying.
    public static Binding EscapeBinding() => SavedBinding(Input.ESC) ?? Input.ESC.Binding;
    public static bool MenuPressed(Binding binding) => binding.Pressed(Input.Gamepad, MenuThreshold);
    public static bool MenuHeld(Binding binding) => binding.Check(Input.Gamepad, MenuThreshold);

    /// Runs a single game frame while paused.
    private static void StepOnce(On.Monocle.Engine.orig_Update orig, Engine self, GameTime gameTime)
    {
        // Finish reads this to hold on the last frame, and OnMInputUpdate reads it to apply a
        // frame while the state is Paused. The finally block keeps it from staying set if the
        // update throws.
        stepping = true;
        try { orig(self, gameTime); }
        finally { stepping = false; }
    }

    /// Read straight off the binding. A press advances one frame; held past
    /// the delay, it advances again every few frames.
    private static bool StepRequested()
    {
        ButtonBinding bind = ClimbTrialsModule.Settings.ReplayFrameAdvance;
        Binding binding = bind.Binding;
        // The press itself steps and sets the count to 1. Held, the count reaches 31 thirty frames
        // later (held 0) and steps, then steps again at 35, 39 and so on.
        if (binding.Pressed(Input.Gamepad, StepThreshold))
        {
            stepHeldTicks = 1;
            return true;
        }

        if (stepHeldTicks == 0 || !binding.Check(Input.Gamepad, StepThreshold))
        {
            stepHeldTicks = 0;
            return false;
        }

        stepHeldTicks++;
        int held = stepHeldTicks - StepDelayTicks - 1;
        return held >= 0 && held % StepRepeatTicks == 0;
    }

    private static void OnMInputUpdate(On.Monocle.MInput.orig_Update orig)
    {
        // Applied before orig, so the nodes already hold this frame's recorded input when the
        // virtual inputs update.
        if ((State == ReplayState.Playing || stepping) && InputCapture.Counts())
            Step();

        orig();

        if (Engine.Commands.Open || Engine.Scene is not Level) return;

        // The watcher's controls are read once the game's input is updated.
        if (State != ReplayState.Idle)
            HandleWatcherControls();
        else if (WaitingToStart)
            HandleControlsBeforeStart();
    }

    /// A replay is loaded in an unpaused level but playback has not begun.
    public static bool WaitingToStart
    {
        get
        {
            if (!RunManager.Replaying || Engine.Scene is not Level level) return false;

            return !level.Paused;
        }
    }

    /// Before playback begins the watcher can restart, toggle hitboxes or queue a pause.
    private static void HandleControlsBeforeStart()
    {
        ToggleHitboxesOnPress();

        if (WatcherPressed(ClimbTrialsModule.Settings.ReplayRestart))
            RestartReplay(RunManager.Replay, PauseQueued);
        else if (WatcherPressed(ClimbTrialsModule.Settings.ReplayPlayPause))
        {
            PauseQueued = !PauseQueued;
            Audio.Play(PauseQueued ? PauseSound : ResumeSound);
        }
    }

    /// Restarts the replay, starting it paused if asked.
    private static bool RestartReplay(Replay replay, bool paused)
    {
        if (!RunManager.StartReplay(replay)) return false;

        Audio.Play(RestartSound);
        PauseQueued = paused;
        return true;
    }

    private static void ToggleHitboxesOnPress()
    {
        if (WatcherPressed(ClimbTrialsModule.Settings.ReplayShowHitboxes))
            GameplayRenderer.RenderDebug = !GameplayRenderer.RenderDebug;
    }

    /// Button prompts show the player's own binding rather than the blanked
    /// one used while replaying; it comes back the moment the lookup returns.
    private static MTexture OnGuiButton(
        On.Celeste.Input.orig_GuiButton_VirtualButton_PrefixMode_string orig,
        VirtualButton button, Input.PrefixMode mode, string fallback)
    {
        // The real binding is lent only while replaying, and only for buttons whose binding was
        // replaced.
        Binding saved = IsReplayingInputs ? SavedBinding(button) : null;
        if (saved == null) return orig(button, mode, fallback);

        // This local hides the replay field of the same name.
        Binding current = button.Binding;
        button.Binding = saved;
        try
        {
            return orig(button, mode, fallback);
        }
        finally
        {
            button.Binding = current;
        }
    }

    /// The player's binding saved for a replayed button, if there is one.
    private static Binding SavedBinding(VirtualButton button)
    {
        foreach (var (saved, binding) in savedButtons)
            if (ReferenceEquals(saved, button)) return binding;

        return null;
    }

    public static bool WatcherPressed(Binding binding) => binding.Pressed(Input.Gamepad, WatcherThreshold);
    private static bool WatcherPressed(ButtonBinding bind) => WatcherPressed(bind.Binding);

    private static void HandleWatcherControls()
    {
        if (!RunManager.Replaying) return;
        if (modOptions != null) return;

        ToggleHitboxesOnPress();

        // Only one action is taken per press, in this order, so opening the menu wins over
        // everything else.
        if (WatcherPressed(Settings.Instance.Pause) || WatcherPressed(EscapeBinding()))
            OpenMenu();
        else if (WatcherPressed(ClimbTrialsModule.Settings.ReplayRestart))
            RestartReplay(RunManager.Replay, State == ReplayState.Paused);
        else if (State == ReplayState.Finished && WatcherPressed(Settings.Instance.Cancel))
            LeaveReplay();
        else if (State != ReplayState.Finished && WatcherPressed(ClimbTrialsModule.Settings.ReplayPlayPause))
        {
            if (PausedOnFinish)
            {
                ReleaseFinish();
                Audio.Play(ResumeSound);
            }
            else if (State == ReplayState.Paused)
            {
                State = ReplayState.Playing;
                Audio.Play(ResumeSound);
            }
            else
            {
                State = ReplayState.Paused;
                Audio.Play(PauseSound);
            }
        }
    }

    private static void Step()
    {
        // Compared exactly. A different frame time would move the player differently from the
        // recording.
        if (Engine.RawDeltaTime != current.RawDeltaTime)
        {
            StopOnDesync($"frame time {Engine.RawDeltaTime}, recorded {current.RawDeltaTime}");
            return;
        }

        if (Frame >= current.Frames.Count)
        {
            StopOnDesync("ran out of frames before the finish");
            return;
        }

        InputFrame frame = current.Frames[Frame];

        // The player's presence, position, state, dashes, stamina and facing
        // must all match the recording before its input is applied.
        Player player = InputCapture.FindRecordedPlayer();
        if (frame.HasPlayer != (player != null))
        {
            StopOnDesync($"frame {Frame}: player presence differs");
            return;
        }

        if (player != null)
        {
            if (player.Position != frame.Position)
            {
                StopOnDesync($"frame {Frame}: at {player.Position}, recorded {frame.Position}");
                return;
            }

            if (player.StateMachine.State != frame.State || player.Dashes != frame.Dashes ||
                player.Stamina != frame.Stamina || player.Facing == Facings.Left != frame.FacingLeft)
            {
                StopOnDesync($"frame {Frame}: state, dashes, stamina or facing differ");
                return;
            }
        }

        // Each node takes the flag at its own index.
        for (int i = 0; i < buttonNodes.Length; i++)
        {
            Actions flag = InputCapture.Flags[i];
            buttonNodes[i].SetReplayedState(
                (frame.Held & flag) != 0,
                (frame.Pressed & flag) != 0,
                (frame.Released & flag) != 0
            );
        }

        // Toggle grab keeps its own state, not carried by any button, so it is set directly.
        Input.grabToggle = frame.GrabToggle;

        moveX.Replayed = frame.MoveX;
        moveY.Replayed = frame.MoveY;
        gliderMoveY.Replayed = frame.GliderMoveY;
        aim.Replayed = frame.Aim;
        feather.Replayed = frame.Feather;
        // Advanced only after the whole frame is applied. A desync therefore leaves Frame on, and
        // its message names, the frame that failed.
        Frame++;
    }

    /// Stops playback because the level is being reloaded.
    public static void StopOnReload(Level level)
    {
        StoppedByReload = true;
        // The options menu is removed before the level reloads.
        DropModOptions();
        AnnounceStop("replay stopped: the level was reloaded");
        EndPlaybackEarly(level);
    }

    private static void StopOnDesync(string reason)
    {
        Desync(reason);

        EndPlaybackEarly(Engine.Scene as Level);
    }

    private static void EndPlaybackEarly(Level level)
    {
        // Must come before State becomes Finished, as in Finish.
        RestoreInputs();
        PausedOnFinish = false;
        State = ReplayState.Finished;

        if (level != null)
            level.Frozen = true;

        RunManager.DiscardAttemptAfterDesync();
    }

    private static void Desync(string reason)
    {
        Desynced = true;
        DesyncReason = reason;

        AnnounceStop("replay desynced: " + reason);
    }

    /// Cleared rather than left holding whatever the game read last frame.
    private static void AnnounceStop(string message)
    {
        ClearReplayedInputs();
        Audio.Play(DesyncSound);
        Logger.Warn(LogTag, message);
    }

    private static void ClearReplayedInputs()
    {
        foreach (ButtonNode node in buttonNodes) node.Clear();
        moveX.Replayed = 0;
        moveY.Replayed = 0;
        gliderMoveY.Replayed = 0;
        aim.Replayed = Vector2.Zero;
        feather.Replayed = Vector2.Zero;
    }

    /// The player's bindings are saved and blanked, so only the replayed
    /// node feeds the axis.
    private static void BlankAxisForReplay(VirtualIntegerAxis axis, AxisNode node)
    {
        savedAxes.Add((axis,
            [axis.Negative, axis.NegativeAlt, axis.Positive, axis.PositiveAlt]));

        axis.Negative = new Binding();
        axis.NegativeAlt = new Binding();
        axis.Positive = new Binding();
        axis.PositiveAlt = new Binding();
        axis.Nodes.Add(node);
    }

    private static void BlankStickForReplay(VirtualJoystick stick, StickNode node)
    {
        savedSticks.Add((stick,
            [stick.Up, stick.UpAlt, stick.Down, stick.DownAlt, stick.Left, stick.LeftAlt, stick.Right, stick.RightAlt]));

        stick.Up = new Binding();
        stick.UpAlt = new Binding();
        stick.Down = new Binding();
        stick.DownAlt = new Binding();
        stick.Left = new Binding();
        stick.LeftAlt = new Binding();
        stick.Right = new Binding();
        stick.RightAlt = new Binding();
        stick.Nodes.Add(node);
    }

    private sealed class ButtonNode : VirtualButton.Node
    {
        private bool held;
        private bool pressed;
        private bool released;

        public ButtonNode()
        {
            // Lets the button's press buffer take replayed presses as it would take real ones.
            Bufferable = true;
        }

        public override bool Check => held;
        public override bool Pressed => pressed;
        public override bool Released => released;

        public void Clear()
        {
            held = false;
            pressed = false;
            released = false;
        }

        public void SetReplayedState(bool isHeld, bool isPressed, bool isReleased)
        {
            held = isHeld;
            pressed = isPressed;
            released = isReleased;
        }
    }

    private sealed class AxisNode : VirtualAxis.Node
    {
        public float Replayed;

        public override float Value => Replayed;
    }

    private sealed class StickNode : VirtualJoystick.Node
    {
        public Vector2 Replayed;

        public override Vector2 Value => Replayed;
    }
}
