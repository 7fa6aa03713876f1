using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Celeste.Mod.ClimbTrials.Entities;
using Celeste.Mod.ClimbTrials.Replays;
using Celeste.Mod.ClimbTrials.Runs;
using MonoMod.ModInterop;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Interop;

/// <summary>
/// The whole of this mod's reach into Speedrun Tool - SaveLoadAction subscription and the
/// RoomTimer visibility gate. Nothing outside this class holds a SpeedrunTool type, and if
/// Speedrun Tool is absent every method here is a quiet no-op. Its members are resolved at
/// runtime by name, and a member that cannot be found is reported once and skipped.
/// </summary>
public static class SpeedrunToolBridge
{
    private const string LogTag = "ClimbTrials/SpeedrunTool";

    private const string ModuleName = "SpeedrunTool";
    private const string RoomTimerManagerType = "Celeste.Mod.SpeedrunTool.RoomTimer.RoomTimerManager";
    private const string EndPointType = "Celeste.Mod.SpeedrunTool.RoomTimer.EndPoint";
    private const string DeathStatisticsType = "Celeste.Mod.SpeedrunTool.DeathStatistics.DeathStatisticsManager";
    private const string SnapshotKey = "RunSnapshot";

    // The game's own UI cues for switching something on and off.
    private const string ToggleOnSound = "event:/ui/main/button_toggle_on";
    private const string ToggleOffSound = "event:/ui/main/button_toggle_off";

    // Every HUD this mod draws. Initialize tells Speedrun Tool to leave them out of its save
    // states, so loading a state does not leave a duplicate HUD on screen.
    private static readonly Type[] HudTypes =
    [
        typeof(GhostLayer),
        typeof(GhostTags),
        typeof(RunNotice),
        typeof(RunTimerDisplay),
        typeof(RunInfoDisplay),
        typeof(GoalListDisplay),
        typeof(LeaderboardDisplay),
        typeof(GoalIndicator),
        typeof(GhostDeltaDisplay),
        typeof(ComparisonDisplay),
        typeof(ReplayBanner),
        typeof(ReplayInputDisplay),
    ];

    // The save-load contract exported by Speedrun Tool's SaveLoad subsystem. Every import may
    // stay null, and the callers below treat that like an absent mod.
    private delegate object SaveLoadActionRegistration(
        Action<Dictionary<Type, Dictionary<string, object>>, Level> saveState,
        Action<Dictionary<Type, Dictionary<string, object>>, Level> loadState,
        Action clearState,
        Action<Level> beforeSaveState,
        Action<Level> beforeLoadState,
        Action preCloneEntities);

    [ModImportName("SpeedrunTool.SaveLoad")]
    private static class SaveLoadImports
    {
        public static SaveLoadActionRegistration RegisterSaveLoadAction;
        public static Action<object> Unregister;
        public static Action<Type, bool> IgnoreSaveState;
    }

    private static object registration;
    private static EverestModule module;

    // Looked up by name; each stays null when the installed Speedrun Tool lacks the member.
    private static PropertyInfo enabledProperty;
    private static PropertyInfo roomTimerTypeProperty;
    private static MethodInfo clearPbTimesMethod;
    private static MethodInfo updateTimerStateMethod;
    private static MethodInfo resetTimeMethod;
    private static MethodInfo clearDeathStatisticsMethod;
    private static PropertyInfo endPointExistsProperty;
    private static readonly HashSet<string> reportedMissing = [];
    private static bool noticePending;
    private static bool suspendedForReplay;

    public static bool Loaded => FindModule() != null;

    public static bool Registered => registration != null;

    /// <summary>
    /// False when Speedrun Tool is loaded but its whole visibility gate is switched off.
    /// </summary>
    public static bool Enabled => Loaded && ReadBool(ref enabledProperty, "Enabled", true);

    /// <summary>
    /// False when Speedrun Tool's RoomTimer is switched off or Speedrun Tool is disabled.
    /// </summary>
    public static bool RoomTimerShown
    {
        get
        {
            if (!Enabled)
                return false;
            var type = ReadSetting(ref roomTimerTypeProperty, "RoomTimerType");
            // Only an enum value other than zero counts as shown. A missing setting, a null or a
            // non-enum value hides the timer.
            return type is Enum && Convert.ToInt32(type) != 0;
        }
    }

    public static void Initialize()
    {
        // Runs before the presence check, so when Speedrun Tool is absent the imports stay null
        // and every caller treats them as such.
        ModInteropManager.ModInterop(typeof(SaveLoadImports));
        if (FindModule() == null)
            return;
        LoadMembers();
        if (SaveLoadImports.RegisterSaveLoadAction == null)
            ReportMissing("SpeedrunTool.SaveLoad export");
        else
        {
            // The same callback serves before-save and before-load. Clear-state and pre-clone have
            // no handler.
            registration = SaveLoadImports.RegisterSaveLoadAction(
                OnSaveState, OnLoadState, null, OnBeforeSaveOrLoadState, OnBeforeSaveOrLoadState, null);
            // Ignoring HUD types is optional. Registration stands even when this export is
            // missing.
            if (SaveLoadImports.IgnoreSaveState != null)
            {
                foreach (var hud in HudTypes)
                    SaveLoadImports.IgnoreSaveState(hud, true);
            }
        }
    }

    public static void Unload()
    {
        if (registration != null)
            SaveLoadImports.Unregister?.Invoke(registration);
        registration = null;
    }

    // Looked up until found, then remembered.
    private static EverestModule FindModule()
    {
        // A null result is not cached, so every call searches again until the module appears.
        // After that the first match is kept for good.
        return module ??= Everest.Modules.FirstOrDefault(
            everestModule => everestModule.Metadata?.Name == ModuleName);
    }

    private static void LoadMembers()
    {
        // Only called after FindModule returned non-null, so module is set here.
        var speedrunTool = module!.GetType().Assembly;
        var roomTimerManager = speedrunTool.GetType(RoomTimerManagerType);
        // The overload is picked by its single bool parameter. Another signature leaves the method
        // null and it is reported when used.
        clearPbTimesMethod = roomTimerManager?.GetMethod(
            "ClearPbTimes",
            new[] { typeof(bool) });
        updateTimerStateMethod = roomTimerManager?.GetMethod(
            "UpdateTimerState",
            new[] { typeof(bool) });
        resetTimeMethod = roomTimerManager?.GetMethod("ResetTime", Type.EmptyTypes);
        endPointExistsProperty = speedrunTool.GetType(EndPointType)?.GetProperty("IsExist");
        clearDeathStatisticsMethod = speedrunTool.GetType(DeathStatisticsType)?.GetMethod(
            "Clear",
            Type.EmptyTypes);
    }

    private static object FindSettingsWithProperty(ref PropertyInfo property, string settingName)
    {
        var settings = FindModule()?._Settings;
        // The property is resolved once and cached, but the settings object is fetched again on
        // every call.
        if (property == null)
            property = settings?.GetType().GetProperty(settingName);
        if (property == null)
            ReportMissing(settingName);
        // Null means unreadable or unwritable, whether the module or the property is what is
        // missing.
        return property == null ? null : settings;
    }

    private static object ReadSetting(ref PropertyInfo property, string settingName)
    {
        var settings = FindSettingsWithProperty(ref property, settingName);
        return settings == null ? null : property.GetValue(settings);
    }

    private static bool ReadBool(ref PropertyInfo property, string settingName, bool whenUnreadable)
    {
        var value = ReadSetting(ref property, settingName);
        // Anything other than a bool, including a missing setting, yields the fallback. Enabled
        // falls back to true.
        return value is bool flag ? flag : whenUnreadable;
    }

    private static void ReportMissing(string member)
    {
        // HashSet.Add is false for a repeat, so each member name is warned about at most once per
        // process.
        if (reportedMissing.Add(member))
            Logger.Warn(LogTag, $"Speedrun Tool member not found: {member}");
    }

    // A call that found nothing to call reports it exactly as a read would.
    private static bool CallIfFound(MethodInfo method, string memberName, params object[] arguments)
    {
        if (method == null)
        {
            ReportMissing(memberName);
            return false;
        }
        // All looked-up methods are static, hence the null target.
        method.Invoke(null, arguments);
        return true;
    }

    /// <summary>
    /// For the duration of a replay: switch Speedrun Tool's whole visibility gate off, so its
    /// timers and tally are not there while the ghost drives the level - then put the player's
    /// setting back.
    /// </summary>
    public static void SuspendForReplay()
    {
        // An already-off gate is left alone and not marked, so resuming never switches on a gate
        // the player had turned off.
        if (suspendedForReplay || !Enabled)
            return;
        // On a failed write the flag stays false, so ResumeAfterReplay does nothing.
        if (!WriteEnabled(false))
            return;
        suspendedForReplay = true;
    }

    public static void ResumeAfterReplay()
    {
        if (!suspendedForReplay)
            return;
        // The flag is cleared before writing, so a failed write is not retried on a later call.
        suspendedForReplay = false;
        WriteEnabled(true);
    }

    private static bool WriteEnabled(bool enabled)
    {
        var settings = FindSettingsWithProperty(ref enabledProperty, "Enabled");
        if (settings == null)
            return false;
        enabledProperty.SetValue(settings, enabled);
        return true;
    }

    /// <summary>
    /// Flip the same switch Speedrun Tool's own options menu exposes; switching it off also
    /// clears its best times. Returns false when the mod is absent or the members no longer
    /// match, so the caller can say why nothing happened.
    /// </summary>
    public static bool Toggle(out string noticeKey)
    {
        if (!TryToggle(out var enabled))
        {
            noticeKey = "climbtrials_notice_speedruntool_options";
            return false;
        }
        // A hotkey that switches the other mod's timers off and on is not silent about it.
        Audio.Play(enabled ? ToggleOnSound : ToggleOffSound);
        noticeKey = enabled ? "climbtrials_notice_speedruntool_on" : "climbtrials_notice_speedruntool_off";
        return true;
    }

    private static bool TryToggle(out bool enabled)
    {
        enabled = false;
        var settings = FindSettingsWithProperty(ref enabledProperty, "Enabled");
        // ClearPbTimes is required even for switching on, so the toggle either fully works or
        // changes nothing.
        if (settings == null || clearPbTimesMethod == null)
        {
            ReportMissing("Enabled toggle");
            return false;
        }
        enabled = !(bool)enabledProperty.GetValue(settings);
        enabledProperty.SetValue(settings, enabled);
        // Best times are cleared only when switching off.
        if (!enabled)
            clearPbTimesMethod.Invoke(null, [true]);
        // Speedrun Tool carries no settings hook, so the change is saved here.
        module.SaveSettings();
        return true;
    }

    /// <summary>
    /// When a run's level loads: in Practice only the room timer is reset; otherwise Speedrun
    /// Tool's best times are cleared.
    /// </summary>
    public static void OnRunLevelLoaded()
    {
        if (!Loaded)
            return;
        if (RunManager.Practice)
            ResetRoomTimer();
        else
            CallIfFound(clearPbTimesMethod, "ClearPbTimes", true);
    }

    /// <summary>Practice's "level restart": the room timer from zero, nothing else.</summary>
    public static void ResetRoomTimer()
    {
        CallIfFound(resetTimeMethod, "ResetTime");
    }

    /// <summary>
    /// Clears Speedrun Tool's death statistics so one run's tally is not carried into the next.
    /// </summary>
    public static void ClearCarriedState()
    {
        if (Loaded)
            CallIfFound(clearDeathStatisticsMethod, "DeathStatisticsManager.Clear");
    }

    /// <summary>
    /// Counts the goal as a room for Speedrun Tool when its end point does not exist. The type
    /// guard keeps the cast safe against a member that stops being a bool.
    /// </summary>
    public static void CountGoalAsRoom()
    {
        if (!Loaded)
            return;
        // A null property also fails this check, since null never equals typeof(bool).
        if (endPointExistsProperty?.PropertyType != typeof(bool))
            ReportMissing("EndPoint.IsExist");
        else
        {
            // IsExist is read as a static property, hence the null target.
            var exist = (bool)endPointExistsProperty.GetValue(null);
            if (!exist)
                CallIfFound(updateTimerStateMethod, "UpdateTimerState", true);
        }
    }

    // These callbacks run inside the other mod's save-load handling, so an exception is logged
    // here instead of escaping into it.
    private static void RunWithoutThrowing(string callbackName, Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            // Only the exception type and message are logged.
            Logger.Error(LogTag, $"{callbackName} failed: {exception.GetType().Name}: {exception.Message}");
        }
    }

    // Outside Practice, a save or load state is recorded as debug use.
    private static void OnBeforeSaveOrLoadState(Level level) =>
        RunWithoutThrowing(nameof(OnBeforeSaveOrLoadState), delegate
        {
            // Holds the notice until the save or load callback that follows, which shows it.
            if (!RunManager.Practice
                && DebugUse.Record(DebugCause.SaveStateUsed))
                noticePending = true;
        });

    private static void OnSaveState(Dictionary<Type, Dictionary<string, object>> slotValues, Level level) =>
        RunWithoutThrowing(nameof(OnSaveState), delegate
        {
            // Shown even when no run is active or a replay is playing.
            ShowPendingNotice();
            // A state saved without a run or during a replay holds no snapshot, so a Practice load
            // of it passes null to RestoreAfterLoad.
            if (RunManager.Run != null && !RunManager.Replaying)
                StoreSnapshot(slotValues, RunManager.TakeSnapshot());
        });

    private static void OnLoadState(Dictionary<Type, Dictionary<string, object>> slotValues, Level level) =>
        RunWithoutThrowing(nameof(OnLoadState), delegate
        {
            if (RunManager.Run == null)
                return;
            // Runs for replays too, before the replay early return.
            RunManager.AdoptSaveDataAfterLoad();
            if (RunManager.Replaying)
                return;
            // Practice and normal both recorded the use; only Practice is allowed to continue.
            ShowPendingNotice();
            if (RunManager.Practice)
                RunManager.RestoreAfterLoad(level, FindSnapshot(slotValues));
        });

    private static void StoreSnapshot(Dictionary<Type, Dictionary<string, object>> slotValues, RunSnapshot snapshot)
    {
        // Keyed by this class's type so the entry stays apart from other users' slot data. It
        // replaces any earlier entry from this class.
        slotValues[typeof(SpeedrunToolBridge)] = new Dictionary<string, object> { [SnapshotKey] = snapshot };
    }

    private static RunSnapshot FindSnapshot(Dictionary<Type, Dictionary<string, object>> slotValues)
    {
        // A missing entry or an object of another type gives null.
        return slotValues.GetValueOrDefault(typeof(SpeedrunToolBridge))
            ?.GetValueOrDefault(SnapshotKey) as RunSnapshot;
    }

    private static void ShowPendingNotice()
    {
        if (!noticePending)
            return;
        // Cleared before notifying so each recorded use is announced once.
        noticePending = false;
        DebugUse.Notify(DebugCause.SaveStateUsed);
    }
}
