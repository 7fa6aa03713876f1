using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;

namespace Celeste.Mod.ClimbTrials;

/// <summary>The mod's settings, shown as its options rows and kept in its settings file.</summary>
public class ClimbTrialsModuleSettings : EverestModuleSettings
{
    // The keys and pad buttons the mod's binds start with, copied into them again by a reset of
    // their screen. Retry and the practice toggle start unbound.
    private static readonly Dictionary<string, Keys> KeyboardBinds = new()
    {
        [nameof(ToggleComparison)] = Keys.G,
        [nameof(ClearComparisons)] = Keys.K,
        [nameof(ReplayFrameAdvance)] = Keys.F,
        [nameof(ReplayRestart)] = Keys.T,
        [nameof(ReplayPlayPause)] = Keys.P,
        [nameof(ReplayShowHitboxes)] = Keys.H,
    };

    private static readonly Dictionary<string, Buttons> ControllerBinds = new()
    {
        [nameof(ToggleComparison)] = Buttons.LeftStick,
        [nameof(ClearComparisons)] = Buttons.RightStick,
        [nameof(ReplayFrameAdvance)] = Buttons.DPadRight,
        [nameof(ReplayRestart)] = Buttons.DPadLeft,
        [nameof(ReplayPlayPause)] = Buttons.DPadUp,
        [nameof(ReplayShowHitboxes)] = Buttons.DPadDown,
    };

    public ClimbTrialsModuleSettings()
    {
        RecopyKeyboardBinds();
        RecopyControllerBinds();
    }

    public bool OfflineMode { get; set; }
    public string ServerUrl { get; set; } = "";
    public bool ResetOnDeath { get; set; }
    public bool PbAutoSubmit { get; set; } = true;
    public CountdownMode CountdownMode { get; set; }

    [SettingRange(1, 5)]
    public int CountdownLength { get; set; } = 3;

    public GhostVisibility GhostVisibility { get; set; }
    public HideVfxMode HideVfxWhenPaused { get; set; }
    public HudSettings HudSettings { get; set; } = new();
    public GoalIndicatorSettings GoalIndicatorSettings { get; set; } = new();

    public ButtonBinding Retry { get; set; } = new();
    public ButtonBinding ToggleSpeedrunTool { get; set; } = new();
    public ButtonBinding ToggleComparison { get; set; } = new();
    public ButtonBinding ClearComparisons { get; set; } = new();
    public ButtonBinding ReplayFrameAdvance { get; set; } = new();
    public ButtonBinding ReplayRestart { get; set; } = new();
    public ButtonBinding ReplayPlayPause { get; set; } = new();
    public ButtonBinding ReplayShowHitboxes { get; set; } = new();

    [SettingIgnore]
    public string PlayerName { get; set; } = "";

    [SettingIgnore]
    public bool PlayerNameChosen { get; set; }

    [SettingIgnore]
    public string ClientId { get; set; } = "";

    /// <summary>Set once an option that a hint talks about differs from its default.</summary>
    [SettingIgnore]
    public bool HasChangedOptions { get; set; }

    public void RecopyKeyboardBinds() => Recopy(KeyboardBinds, (bind, key) => bind.Keys = [key]);

    public void RecopyControllerBinds() => Recopy(ControllerBinds, (bind, button) => bind.Buttons = [button]);

    private void Recopy<T>(Dictionary<string, T> defaults, Action<ButtonBinding, T> copy)
    {
        foreach ((string name, T value) in defaults)
        {
            ButtonBinding bind = (ButtonBinding)GetType().GetProperty(name)!.GetValue(this)!;
            copy(bind, value);
            bind.Apply();
        }
    }

    /// <summary>Whether an option a hint talks about differs from its default.</summary>
    public bool HintedOptionsChanged()
    {
        ClimbTrialsModuleSettings defaults = new();
        return ResetOnDeath != defaults.ResetOnDeath || GhostVisibility != defaults.GhostVisibility
            || HudSettings != defaults.HudSettings;
    }
}

/// <summary>What the HUD shows during a run.</summary>
[SettingSubMenu]
public record HudSettings
{
    public RunTimerMode RunTimer { get; set; } = RunTimerMode.Detailed;
    public GoalTimesDisplayMode GoalTimes { get; set; }
    public LeaderboardMode Leaderboard { get; set; } = LeaderboardMode.Subtle;
    public InputDisplayMode ReplayInputDisplay { get; set; } = InputDisplayMode.Normal;
}

/// <summary>How the goal arrows point the player at what is left to do.</summary>
[SettingSubMenu]
public class GoalIndicatorSettings
{
    public GoalIndicatorMode Style { get; set; }
    public GoalIndicatorMotion Motion { get; set; }
    public GoalIndicatorTargets Targets { get; set; }
    public bool HideAfterFirstFinish { get; set; }
}
