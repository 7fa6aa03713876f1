using Celeste.Mod.ClimbTrials.Runs;
using Celeste.Mod.ClimbTrials.UI;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Entities;

/// <summary>
/// Counts the run up while the trial runs, and keeps the stopped time on screen once it has
/// finished.
/// </summary>
[Tracked]
public class RunTimerDisplay : Entity
{
    private static readonly Color RunColor = Color.White;
    private static readonly Color DoneColor = Calc.HexToColor("fad768");

    private const float Baseline = 44f;
    private const float BackgroundWidth = 288f;

    public RunTimerDisplay()
    {
        Tag = Tags.HUD | Tags.Persistent;
    }

    /// <summary>
    /// Whether the trial timer is drawn. Never while Speedrun Tool shows its own HUD timer.
    /// </summary>
    public static bool ShouldShow
    {
        // Idle shows only while a run exists. Running always shows during a replay, otherwise only
        // if the setting is not Off. Any other state always shows, which keeps a stopped time on
        // screen.
        get
        {
            if (RunHudLayout.SpeedrunToolTimerShown)
            {
                return false;
            }

            switch (RunManager.Attempt.State)
            {
                case AttemptState.Idle: return RunManager.Run is not null;

                case AttemptState.Running:
                    return RunManager.Replaying
                           || ClimbTrialsModule.Settings.HudSettings.RunTimer != RunTimerMode.Off;

                default: return true;
            }
        }
    }

    public override void Render()
    {
        if (!ShouldShow)
        {
            return;
        }

        Attempt attempt = RunManager.Attempt;
        string text = TimeText.Format(attempt.ElapsedTicks);
        TimerBackground.Draw(RunHudLayout.TimerY, RunHudLayout.TimerBackgroundHeight, BackgroundWidth);
        // A finished attempt keeps its frozen time, drawn in the gold DoneColor instead of white.
        bool done = attempt.State == AttemptState.Finished;
        TimeText.Draw(new Vector2(RunHudLayout.TimerTextLeft, 104f), text,
            TimeText.Hud, done ? DoneColor : RunColor, digitsAsDashes: false);
    }
}
