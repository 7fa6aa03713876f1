// Stand-in for the optional Speedrun Tool mod's room timer, written from what the mod's
// SpeedrunToolBridge calls: while the tool is enabled and its RoomTimerType is not Off, it times the
// current room; reaching the next room or the end point keeps the best time per room. Not the tool's
// own code.
using System;
using System.Collections.Generic;
using Monocle;

namespace Celeste.Mod.SpeedrunTool.RoomTimer
{
    public static class RoomTimerManager
    {
        public static TimeSpan Time { get; private set; }
        public static readonly Dictionary<string, TimeSpan> PbTimes = new Dictionary<string, TimeSpan>();
        private static string room;

        private static bool Running =>
            SpeedrunToolModule.Settings.Enabled && SpeedrunToolModule.Settings.RoomTimerType != RoomTimerType.Off;

        internal static void Load() => Everest.Events.Level.OnAfterUpdate += Tick;

        internal static void Unload() => Everest.Events.Level.OnAfterUpdate -= Tick;

        private static void Tick(Level level)
        {
            if (!Running || level.Paused)
                return;
            if (room != null && room != level.Session.Level)
                UpdateTimerState(false);
            room = level.Session.Level;
            Time += TimeSpan.FromSeconds(Engine.RawDeltaTime);
        }

        // A room (or, with endPoint, the end point) is reached: its time counts, and timing starts again.
        public static void UpdateTimerState(bool endPoint)
        {
            if (room != null && (!PbTimes.TryGetValue(room, out TimeSpan best) || Time < best))
                PbTimes[room] = Time;
            if (endPoint)
                Logger.Info("SpeedrunTool", $"room timer: end reached in {Time}");
            Time = TimeSpan.Zero;
        }

        public static void ResetTime()
        {
            Time = TimeSpan.Zero;
        }

        public static void ClearPbTimes(bool clearEndPoint)
        {
            PbTimes.Clear();
            ResetTime();
            if (clearEndPoint)
                EndPoint.IsExist = false;
        }
    }

    // The end point the player may set for the room timer; none is set until one is placed.
    public static class EndPoint
    {
        public static bool IsExist { get; internal set; }
    }
}
