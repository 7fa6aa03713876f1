// Stand-in for the optional Speedrun Tool mod's death statistics, written from what the mod's
// SpeedrunToolBridge calls: it keeps the room of every death, and Clear forgets them. Not the tool's
// own code.
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.SpeedrunTool.DeathStatistics
{
    public static class DeathStatisticsManager
    {
        public static readonly List<string> Deaths = new List<string>();

        internal static void Load() => On.Celeste.Player.Die += OnDie;

        internal static void Unload() => On.Celeste.Player.Die -= OnDie;

        private static PlayerDeadBody OnDie(On.Celeste.Player.orig_Die orig, Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats)
        {
            string room = (self.Scene as Level)?.Session.Level;
            PlayerDeadBody body = orig(self, direction, evenIfInvincible, registerDeathInStats);
            if (body != null && room != null)
                Deaths.Add(room);
            return body;
        }

        public static void Clear()
        {
            Deaths.Clear();
        }
    }
}
