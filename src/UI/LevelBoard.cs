using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Replays;
using Celeste.Mod.ClimbTrials.Runs;

namespace Celeste.Mod.ClimbTrials.UI;

// Puts the board on a Level scene as a pause-style overlay.
public static class LevelBoard
{
    // Opens over a paused Level, pauseMenu keeping the attempt frozen
    public static void OpenFromPause(Level level, TextMenu pauseMenu)
    {
        // Without a trial loaded there is nothing to show, so the pause menu stays as it is.
        if (RunManager.Trial == null) return;
        // Outside a replay, comparisons left from earlier are dropped before the board opens.
        if (!RunManager.Replaying) GhostComparisons.Forget();

        // The pause menu is hidden and unfocused rather than closed, so ClosedOverPause can bring
        // it back as it was.
        pauseMenu.Focused = false;
        pauseMenu.Visible = false;
        level.PauseMainMenuOpen = false;
        level.Add(new LeaderboardView(
            BoardSubject.ForTrialAlone(RunManager.Trial), _ => { }, _ => ClosedOverPause(level, pauseMenu),
            StartGhost, options: BoardOptions.InLevel(MenuKeys.Live, false, !RunManager.Replaying)
        ));
    }

    // A comparison replay awaiting its switch preempts the usual resume, and is forgotten if it fails to start
    private static void ClosedOverPause(Level level, TextMenu pauseMenu)
    {
        if (GhostComparisons.Planning && GhostComparisons.SwitchingTo is { } replay)
        {
            if (RunManager.StartReplay(replay)) return;
            GhostComparisons.Forget();
        }
        // A real attempt in progress restarts instead of resuming; only if no restart happens does
        // the pause menu come back.
        if (RunManager.RealAttemptInProgress && RunManager.RestartAttempt("climbtrials_notice_leaderboard")) return;

        pauseMenu.Visible = true;
        pauseMenu.Focused = true;
        level.PauseMainMenuOpen = true;
    }

    public static void StartGhost(Trial trial, Replay replay, bool race)
    {
        if (race) RunManager.StartRace(trial, replay);
        else RunManager.StartReplay(replay);
    }
}
