// Stand-in for the optional Speedrun Tool mod's module and settings, written from what the mod's
// SpeedrunToolBridge reaches by name: the settings Enabled and RoomTimerType, read from and saved to
// modsettings-SpeedrunTool.celeste like any module's. Not the tool's own code.
using System;
using Celeste.Mod.SpeedrunTool.DeathStatistics;
using Celeste.Mod.SpeedrunTool.RoomTimer;

namespace Celeste.Mod.SpeedrunTool
{
    public class SpeedrunToolModule : EverestModule
    {
        public static SpeedrunToolModule Instance { get; private set; }
        public static SpeedrunToolSettings Settings => (SpeedrunToolSettings)Instance._Settings;
        public override Type SettingsType => typeof(SpeedrunToolSettings);

        public SpeedrunToolModule()
        {
            Instance = this;
        }

        public override void Load()
        {
            RoomTimerManager.Load();
            DeathStatisticsManager.Load();
        }

        public override void Unload()
        {
            RoomTimerManager.Unload();
            DeathStatisticsManager.Unload();
        }
    }

    public class SpeedrunToolSettings : EverestModuleSettings
    {
        // The switch for the whole tool's display: its timers and tallies.
        public bool Enabled { get; set; } = true;
        public RoomTimerType RoomTimerType { get; set; } = RoomTimerType.Off;
    }

    public enum RoomTimerType
    {
        Off,
        On,
    }
}
