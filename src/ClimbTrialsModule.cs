using System;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Editor;
using Celeste.Mod.ClimbTrials.Entities;
using Celeste.Mod.ClimbTrials.Interop;
using Celeste.Mod.ClimbTrials.Online;
using Celeste.Mod.ClimbTrials.Replays;
using Celeste.Mod.ClimbTrials.Runs;
using Celeste.Mod.ClimbTrials.UI;

namespace Celeste.Mod.ClimbTrials;

/// <summary>
/// The mod as the loader sees it: Load installs every hook and event handler, Initialize reaches
/// the other mods once all are loaded, LoadContent reads the campaigns and the kept state, and
/// Unload takes it all away again.
/// </summary>
public class ClimbTrialsModule : EverestModule
{
    public static ClimbTrialsModule Instance { get; private set; }

    public override Type SettingsType => typeof(ClimbTrialsModuleSettings);
    public static ClimbTrialsModuleSettings Settings => (ClimbTrialsModuleSettings)Instance._Settings;

    public override Type SaveDataType => typeof(ClimbTrialsModuleSaveData);
    public static ClimbTrialsModuleSaveData SaveData => (ClimbTrialsModuleSaveData)Instance._SaveData;

    public ClimbTrialsModule()
    {
        // Set before anything touches ServerClient, whose clients read the module's version.
        Instance = this;
    }

    public override void Load()
    {
        RunManager.Load();
        HeartGoal.Load();
        RoomGoal.Load();
        GoalIndicator.Load();
        TrialDesigner.Load();
        MainMenuEntry.Load();
        MenuWrap.Load();
        PauseMenu.Load();
        DebugUse.Load();
        Determinism.Load();
        PausedEffects.Load();
        Recorder.Load();
        // Builds the replay's input nodes, which every later Begin reuses.
        Replayer.Load();
        ReplayVerifier.Load();
        RunBinds.Load();
        RunGuards.Load();
        Everest.Events.Level.OnLoadLevel += OnLoadLevel;
    }

    // Speedrun Tool is reached only once every mod is loaded.
    public override void Initialize() => SpeedrunToolBridge.Initialize();

    public override void LoadContent(bool firstLoad)
    {
        Campaigns.Load();
        ServerClient.Load();
        ReplayStore.DeleteOutdatedReplays();
        Events.LoadCopyFromDisk();
        TrialRecords.PutIntoModuleSaveData();
    }

    public override void Unload()
    {
        Everest.Events.Level.OnLoadLevel -= OnLoadLevel;
        SpeedrunToolBridge.Unload();
        RunGuards.Unload();
        RunBinds.Unload();
        ReplayVerifier.Unload();
        Replayer.Unload();
        Recorder.Unload();
        PausedEffects.Unload();
        Determinism.Unload();
        DebugUse.Unload();
        PauseMenu.Unload();
        MenuWrap.Unload();
        MainMenuEntry.Unload();
        TrialDesigner.Unload();
        GoalIndicator.Unload();
        RoomGoal.Unload();
        HeartGoal.Unload();
        RunManager.Unload();
    }

    // A trial's level loaded with no run behind it (a reload from a kept state or after a crash)
    // starts that trial's run again.
    private static void OnLoadLevel(Level level, Player.IntroTypes playerIntro, bool isFromLoader)
    {
        if (isFromLoader && RunManager.Run == null && RunManager.RestartFromSession(level.Session) is LevelLoader loader)
            RunManager.SwitchScene(loader);
    }

    public override void SaveSettings()
    {
        Settings.HasChangedOptions |= Settings.HintedOptionsChanged();
        base.SaveSettings();
    }

    public override ModuleSettingsKeyboardConfigUI CreateKeyboardConfigUI(TextMenu menu) => new KeyboardBindsScreen(this);

    public override ModuleSettingsButtonConfigUI CreateButtonConfigUI(TextMenu menu) => new ControllerBindsScreen(this);
}
