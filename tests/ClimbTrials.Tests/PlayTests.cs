/*
 * Starts a trial with GameRun.Play(n), follows a scripted route from GameRun.Routes, then checks
 * the screen and state dumps, the save's PersonalBests and the game log. Trials 0, 1 and 2 save as
 * t01, t02 and t03. They finish in different ways: by a zone, by a heart, and by entering the exit
 * room. Tests that set options pass OfflineMode: true along with them. Waits such as "frames 400"
 * leave time for the finish sequence before the dump.
 */
namespace ClimbTrials.Tests;

// J5 and J6: trials played from the trial card, their finishes, the PB kept, and what a run allows.
public class PlayTests
{
    /// <summary>
    /// As in MenuTests, index 0 is the text before the first dump.
    /// </summary>
    private static string[] Screens(string output) => output.Split("== screen");

    [Fact]
    public void ZoneFinishShowsTimeAndMedalAndKeepsThePbAndItsReplay()
    {
        using GameRun game = new();

        // Route 0 to the finish, 400 frames for the finish sequence and a dump, then MenuCancel
        // back to the trial list and a second dump.
        string output = game.Play([.. GameRun.Play(0), .. GameRun.Routes[0], "frames 400", "screen", "press MenuCancel", "frames 90", "screen", "quit"]);

        string[] screens = Screens(output);
        // The finish sequence: the time in large digits and the medals reached.
        Assert.Contains("text  (700,470) 0:03", screens[1]);
        Assert.Contains("FakeHeart0000  #facb32", screens[1]);
        // 31790000 ticks of 100 ns is 3.179 s, the 0:03.179 that the list row shows; the large
        // digits are checked only up to the seconds.
        Assert.Contains("BestTicks: 31790000", File.ReadAllText(game.SaveDataFile));
        Assert.True(File.Exists(Path.Combine(game.Saves, "ClimbTrials", "t01.ctreplay")));
        // Back in the trial list, the row shows the time in its medal's colour.
        Assert.Contains("0:03.179  #4dd5ff", screens[2]);
    }

    [Fact]
    public void HeartFinishEndsTheTrialNotTheChapterAndTheMenuPromptOpensThePauseMenu()
    {
        using GameRun game = new();

        // State must still show scene Level after the finish; Escape is sent as a key, matching
        // the finish screen's Menu [Escape] prompt.
        string output = game.Play([.. GameRun.Play(1), .. GameRun.Routes[1], "frames 400", "state", "screen",
            "key Escape", "frames 20", "screen", "quit"]);

        Assert.Contains("scene Level", output);
        Assert.Contains("text  (700,470) 0:02", Screens(output)[1]);
        Assert.Contains("t02:", File.ReadAllText(game.SaveDataFile));
        // The finish screen's Menu [Escape] opens the pause menu, its Retry dimmed after the finish.
        Assert.Contains("Menu", Screens(output)[1]);
        Assert.Contains("> Resume", Screens(output)[2]);
        Assert.Contains("Retry  #2f4f4f", Screens(output)[2]);
    }

    [Fact]
    public void EnteringTheFinishRoomFinishesOnceTheStrawberryIsCollected()
    {
        using GameRun game = new();

        string output = game.Play([.. GameRun.Play(2), .. GameRun.Routes[2], "frames 400", "state", "screen", "quit"]);

        Assert.Contains("room exit", output);
        Assert.Contains("text  (64,187) 1/1", output);
        Assert.Contains("text  (700,470) 0:01", output);
    }

    [Fact]
    public void ATrialWithTheTransitionIntroStartsWithItsPlayerAndFinishes()
    {
        using GameRun game = new();
        // Only the exact "introType": "Jump" text is replaced; the state taken before the route
        // must already show the player in room hall at 360,41.
        game.Campaign(GameRun.ShippedCampaign.Replace("\"introType\": \"Jump\"", "\"introType\": \"Transition\""));

        string output = game.Play([.. GameRun.Play(2), "state", .. GameRun.Routes[2], "frames 400", "state", "screen", "quit"]);

        Assert.Contains("room hall\nplayer 360,41", output);
        Assert.Contains("room exit", output);
        Assert.Contains("text  (700,470) 0:0", output);
    }

    [Fact]
    public void ASlowerRunKeepsTheFirstPb()
    {
        using GameRun game = new();
        // 40, 60 and 129 frames of input end slower than the route: this run shows 0:04.199, and
        // the save keeps the first run's 31790000.
        string[] slower = ["move 1 0", "frames 40", "move 0 -1", "frames 60", "move 1 0", "frames 129", "move 0 0"];

        // The first Play sets the PB that the second, slower run must leave alone.
        game.Play([.. GameRun.Play(0), .. GameRun.Routes[0], "frames 120", "quit"]);
        string second = game.Play([.. GameRun.Play(0), .. slower, "frames 400", "screen", "quit"]);

        Assert.Contains("0:04.199", second);
        Assert.Contains("BestTicks: 31790000", File.ReadAllText(game.SaveDataFile));
    }

    [Fact]
    public void TheHudShowsGoalTimesAndTheGoalArrowWhenTheirOptionsAreOn()
    {
        using GameRun game = new();
        game.Settings("OfflineMode: true\nGoalIndicatorSettings:\n  Style: Strong\nHudSettings:\n  GoalTimes: All");

        string output = game.Play([.. GameRun.Play(0), "move 1 0", "frames 10", "screen", "quit"]);

        Assert.Contains("ClimbTrials/goal_arrow", output);
        // The trial's goal times up to gold, slowest at the top, each in its medal's colour; the higher ones wait for a PB near them.
        Assert.Contains("text  (77,326) 0:08.000  #c0865a", output);
        Assert.Contains("text  (77,418) 0:04.500  #fbd865", output);
        Assert.DoesNotContain("0:03.500", output);
    }

    [Fact]
    public void TheCountdownRunsBeforeTheClockStarts()
    {
        using GameRun game = new();
        game.Settings("OfflineMode: true\nCountdownMode: Fast");

        // Two frames in, the countdown shows 3 and the clock reads 0:00.000; 65 frames later the
        // countdown text is gone and the clock has moved off zero.
        string output = game.Play([.. GameRun.Play(0), "frames 2", "screen", "frames 65", "screen", "quit"]);

        string[] screens = Screens(output);
        Assert.Contains("text  (960,324) 3", screens[1]);
        Assert.Contains("text  (50,104) 0:00.000", screens[1]);
        Assert.DoesNotContain("text  (960,324)", screens[2]);
        Assert.DoesNotContain("0:00.000", screens[2]);
    }

    [Fact]
    public void DeathRestartsTheRunUntilAWaypointIsKeptThenRespawnsThere()
    {
        using GameRun game = new();

        // Trace: 40 frames left and 70 still end in a death that sends the player back to the
        // spawn at 40,160, with 0/2 and the clock from zero; then 45 frames right, 80 left and 60
        // still take the first waypoint and die again, respawning at 100,166 with 1/2 and the
        // clock at 0:03.
        string output = game.Play([.. GameRun.Play(0),
            "move -1 0", "frames 40", "move 0 0", "frames 70", "state", "screen",
            "move 1 0", "frames 45", "move -1 0", "frames 80", "move 0 0", "frames 60", "state", "screen", "quit"]);

        string[] screens = Screens(output);
        // Nothing was kept: the run started again from its spawn, its clock from zero.
        Assert.Contains("player 40,160", output);
        Assert.Contains("0:00.", screens[1]);
        Assert.Contains("text  (64,133) 0/2", screens[1]);
        // With the first waypoint taken, the player comes back beside it and keeps it.
        Assert.Contains("player 100,166", output);
        Assert.Contains("text  (64,133) 1/2", screens[2]);
        Assert.Contains("0:03.", screens[2]);
    }

    [Fact]
    public void PauseRowsRestartTheTrialAndReturnToTheTrials()
    {
        using GameRun game = new();

        // In the pause menu, three downs reach Restart Trial, and confirm sends the player back to
        // 40,160; a second pause with six downs reaches Return to Trials, which ends at OuiTrials.
        string output = game.Play([.. GameRun.Play(0), "move 1 0", "frames 30", "move 0 0",
            "press Pause", "frames 5", "screen", "press MenuDown", "press MenuDown", "press MenuDown", "press MenuConfirm", "frames 90", "state",
            "press Pause", "frames 5", .. Enumerable.Repeat("press MenuDown", 6), "press MenuConfirm", "frames 90", "state", "quit"]);

        string[] screens = Screens(output);
        Assert.Contains("Restart Trial", screens[1]);
        Assert.Contains("Race PB Ghost", screens[1]);
        Assert.Contains("Return to Trials", screens[1]);
        Assert.Contains("player 40,160", output);
        Assert.Contains("screen OuiTrials", output);
    }

    [Fact]
    public void PauseRowRacesThePbGhostAndStopsRacing()
    {
        using GameRun game = new();
        // A first run records the PB and its replay, so the pause menu has a ghost to race.
        game.Play([.. GameRun.Play(0), .. GameRun.Routes[0], "frames 30", "quit"]);
        // Four downs reach Race PB Ghost; the row is used twice, the first time showing "vs PB"
        // and the second time removing it.
        string[] raceRow = ["press Pause", "frames 5", .. Enumerable.Repeat("press MenuDown", 4), "press MenuConfirm", "frames 70", "screen"];

        string output = game.Play([.. GameRun.Play(0), .. raceRow, .. raceRow, "quit"]);

        string[] screens = Screens(output);
        Assert.Contains("vs PB", screens[1]);
        Assert.DoesNotContain("vs PB", screens[2]);
    }

    [Fact]
    public void QuickRestartAndTheRetryBindRestartTheTrial()
    {
        using GameRun game = new();
        game.Settings("OfflineMode: true\nRetry:\n  Keys: [Y]");

        // QuickRestart asks "Restart the trial?" and needs MenuConfirm; the Y key restarts with no
        // prompt; both leave the player at the spawn, 40,160.
        string output = game.Play([.. GameRun.Play(0), "move 1 0", "frames 30", "move 0 0", "press QuickRestart", "frames 5", "screen",
            "press MenuConfirm", "frames 70", "state", "move 1 0", "frames 30", "move 0 0", "key Y", "frames 70", "state", "quit"]);

        Assert.Contains("Restart the trial?", Screens(output)[1]);
        string[] states = output.Split("== state");
        Assert.Contains("player 40,160", states[1]);
        Assert.Contains("player 40,160", states[2]);
    }

    [Fact]
    public void ASettingsSaveRestartsTheAttempt()
    {
        using GameRun game = new();

        // Pause, Mod Options (the last row), Reset on Death turned on, closed: the settings are saved.
        string output = game.Play([.. GameRun.Play(0), "move 1 0", "frames 30", "move 0 0", "press Pause", "frames 5", "press MenuUp", "press MenuConfirm",
            "frames 5", .. Enumerable.Repeat("press MenuDown", 5), "press MenuRight", "press MenuCancel", "frames 60", "screen", "state", "quit"]);

        // Five downs and MenuRight turn Reset on Death on; closing Mod Options saves the settings,
        // and the attempt restarts at 40,160 with this notice.
        Assert.Contains("Settings changed, so the attempt restarted.", output);
        Assert.Contains("player 40,160", output);
        Assert.Contains("ResetOnDeath: true", File.ReadAllText(Path.Combine(game.Saves, "modsettings-ClimbTrials.celeste")));
    }

    [Fact]
    public void ARunSetsNoCheckpointAndDoesNotAutosave()
    {
        using GameRun game = new();

        // Route 2 runs into the exit room; the log must record entering it but show no checkpoint
        // or autosave line.
        game.Play([.. GameRun.Play(2), .. GameRun.Routes[2], "frames 30", "quit"]);

        Assert.Contains("entered room exit", game.Log);
        Assert.DoesNotContain("checkpoint set", game.Log);
        Assert.DoesNotContain("autosave", game.Log);
    }

    [Fact]
    public void ReachingTheChapterEndReturnsToTheTrials()
    {
        using GameRun game = new();

        // Trial 1 runs in the first room; the shrine's heart, two rooms on, ends the chapter.
        string output = game.Play([.. GameRun.Play(0), "move 1 0", "frames 470", "move 1 -1", "frames 80", "move 1 0", "frames 40", "move 0 0", "frames 90", "state", "quit"]);

        // After 680 frames of moving and waiting, the log records the chapter end as reached in
        // t01, and the game is back at OuiTrials.
        Assert.Contains("chapter end reached in 't01'", game.Log);
        Assert.Contains("screen OuiTrials", output);
    }
}
