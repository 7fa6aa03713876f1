/*
 * Converts per-medal goal times from seconds to TimeSpan ticks, then maps a run's tick count to
 * the best medal whose threshold it meets.
 */
using System;

namespace Celeste.Mod.ClimbTrials.Content;

public sealed class GoalTimes {
    public long BronzeTicks { get; init; }
    public long SilverTicks { get; init; }
    public long GoldTicks { get; init; }
    public long DiamondTicks { get; init; }
    public long GrandmasterTicks { get; init; }

    public static GoalTimes FromSeconds(double bronze, double silver, double gold, double diamond, double grandmaster) {
        return new GoalTimes {
            BronzeTicks = Ticks(bronze),
            SilverTicks = Ticks(silver),
            GoldTicks = Ticks(gold),
            DiamondTicks = Ticks(diamond),
            GrandmasterTicks = Ticks(grandmaster),
        };
    }

    /// <summary>
    /// The cast truncates toward zero, so 1.23456789 s becomes 12345678 ticks at 10,000,000 ticks
    /// per second.
    /// </summary>
    private static long Ticks(double seconds) => (long) (seconds * TimeSpan.TicksPerSecond);

    public Medal MedalReached(long ticks) {
        // Checks run from the tightest threshold down and ties count as reached: with gold at 30 s
        // and silver at 40 s, a 35 s run gets Silver.
        if (ticks <= GrandmasterTicks) {
            return Medal.Grandmaster;
        } else if (ticks <= DiamondTicks) {
            return Medal.Diamond;
        } else if (ticks <= GoldTicks) {
            return Medal.Gold;
        } else if (ticks <= SilverTicks) {
            return Medal.Silver;
        } else if (ticks <= BronzeTicks) {
            return Medal.Bronze;
        }

        return Medal.None;
    }

    /// <summary>
    /// Shows Grandmaster as Diamond unless the viewer also holds Grandmaster; other medals pass
    /// through unchanged.
    /// </summary>
    public static Medal HideUnreachedGrandmaster(Medal medal, Medal viewerMedal) =>
        medal == Medal.Grandmaster && viewerMedal != Medal.Grandmaster ? Medal.Diamond : medal;
}
