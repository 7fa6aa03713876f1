using Celeste.Mod.ClimbTrials.Runs;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.ClimbTrials.Interop;

namespace Celeste.Mod.ClimbTrials.Entities;

/// <summary>
/// Shared positions and sizes of the run's heads-up display: the timer, the ghost block below it, the conditions
/// column and the goal list, all shifted down while the ghost block or SpeedrunTool's room timer is shown.
/// </summary>
public static class RunHudLayout
{
    public const float TimerY = 60f;
    public const float TimerBackgroundHeight = 38f;
    public const float TimerTextLeft = 32f;
    public const float GhostBlockGap = 6f;
    public const float HeadlineHeight = 25f;
    public const float DeltaHeight = 32f;
    public const float BackgroundOverlap = 1f;
    public const float GhostBlockHeight = 62f;
    private const float ConditionsTop = 110f;
    private const float ListTop = 280f;
    public const float RowHeight = 46f;
    public const float IconX = 36f;
    public const float TimeX = 64f;
    public const float TimeScale = 0.7f;
    public const float IconHeight = 48f;
    public const float DuckMargin = 120f;
    public const float DuckAlpha = 0.1f;
    public const float DuckTime = 0.1f;
    public const float BoxAlpha = 0.5f;
    public const float BoxPaddingTop = 14f;
    public const float BoxPaddingRight = 20f;
    public const float BoxPaddingBottom = 14f;
    public const int RowPad = 4;

    /// <summary>
    /// The ghost block starts at 60 + 38 + 6 = 104 px, plus any SpeedrunTool timer height.
    /// </summary>
    public static float GhostBlockTop => TimerY + TimerBackgroundHeight + GhostBlockGap + SpeedrunToolTimerExtra;

    /// <summary>Whether the game is paused with its pause menu out of the way.</summary>
    public static bool PauseScreenOpen =>
        Engine.Scene is Level level && level.Paused && !level.PauseMainMenuOpen;

    public static float GhostBlockShift => RunManager.GhostBlockVisible ? GhostBlockHeight : 0f;

    /// <summary>
    /// The column shifts by both the ghost block and the SpeedrunTool timer.
    /// </summary>
    public static float ColumnShift => GhostBlockShift + SpeedrunToolTimerExtra;

    public static bool SpeedrunToolTimerShown { get; private set; }
    public static float SpeedrunToolTimerExtra { get; private set; }

    /// <summary>
    /// SpeedrunTool's room timer is drawn below the game's own timer while practicing; the column moves down by as much
    /// as that timer's background currently takes up.
    /// </summary>
    public static void UpdateSpeedrunToolTimer(Level? level)
    {
        // Both values are reset on every call. The extra stays 0 without a level, outside
        // practice, with the room timer hidden, or when no timer display entity exists.
        SpeedrunToolTimerShown = level is not null && RunManager.Practice && SpeedrunToolBridge.RoomTimerShown;
        SpeedrunToolTimerExtra = 0f;

        if (SpeedrunToolTimerShown)
        {
            SpeedrunTimerDisplay? display = level!.Entities.FindFirst<SpeedrunTimerDisplay>();
            if (display is not null)
                SpeedrunToolTimerExtra = GFX.Gui["strawberryCountBG"].Height * 0.6f * display.DrawLerp;
        }
    }

    /// <summary>
    /// With the ghost block shown and no SpeedrunTool timer, the column starts at 110 + 62 = 172.
    /// </summary>
    public static float ConditionsY => ConditionsTop + ColumnShift;

    public static float ListY => ListTop + ColumnShift;

    public static float ApproachDuck(float duck, Level level, float boxRight, float boxBottom)
    {
        Player? player = level.Tracker.GetEntity<Player>();
        float target = 1f;

        if (player is not null)
        {
            Vector2 onScreen = level.WorldToScreen(player.Center);

            // The box is anchored at the top left, so the element ducks when the player is left of
            // and above its right and bottom edges plus a 120 px margin. With no player the target
            // stays fully opaque.
            if (onScreen.X < boxRight + DuckMargin && onScreen.Y < boxBottom + DuckMargin)
                target = DuckAlpha;
        }

        // RawDeltaTime makes the fade take 0.1 s over the full range regardless of time rate.
        return Calc.Approach(duck, target, Engine.RawDeltaTime / DuckTime);
    }

    public static float GoalListBottom(int rowCount) =>
        ListY + rowCount * RowHeight + BoxPaddingBottom;
}
