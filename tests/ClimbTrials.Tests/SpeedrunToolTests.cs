namespace ClimbTrials.Tests;

// J22: the Speedrun Tool stand-in, linked into the Mods folder, is reached through the mod's bridge:
// save states as debug use, the practice toggle, the room timer gate and the HUD kept out of states.
// J23: the hub restarts the game with only the allowed mods.
public class SpeedrunToolTests
{
    private static string ToolFolder => Path.Combine(Paths.Root, "stubs", "SpeedrunTool");

    // A game with the tool linked in and its settings file written.
    private static GameRun WithTool(string toolSettings)
    {
        GameRun game = new();
        game.LinkMod("SpeedrunTool", ToolFolder);
        game.Settings(toolSettings, "SpeedrunTool");
        return game;
    }

    [Fact]
    public void SavingAStateInARealAttemptIsRecordedAsDebugUseAndAnnounced()
    {
        // Switched off, the tool leaves the run a real attempt.
        using GameRun game = WithTool("Enabled: false");

        string output = game.Play([.. GameRun.Play(0), "console srt_save", "frames 5", "screen", .. GameRun.Routes[0], "frames 400", "quit"]);

        Assert.Contains("A save state was used during this attempt.", output);
        Assert.Contains("Recording after using: the console, save states.", output);
        Assert.Contains("debug features used: ConsoleUsed, SaveStateUsed", game.Log);
        Assert.Contains("Submittable: false", File.ReadAllText(game.SaveDataFile));
    }

    [Fact]
    public void TheToggleBindRestartsAsPracticeWhereLoadingAStateRestoresTheSnapshotAndKeepsTheHud()
    {
        using GameRun game = WithTool("Enabled: false");
        game.Settings("OfflineMode: true\nToggleSpeedrunTool:\n  Keys: [U]");

        // Saved before the first waypoint, loaded after taking it; then it is taken again.
        string output = game.Play([.. GameRun.Play(0), "key U", "frames 70", "move 1 0", "frames 20", "move 0 0",
            "console srt_save", "frames 5", "screen", "move 1 0", "frames 30", "move 0 0", "frames 5", "screen",
            "console srt_load", "frames 5", "state", "screen", "move 1 0", "frames 30", "move 0 0", "screen", "quit"]);

        string[] screens = output.Split("== screen");
        Assert.Contains("Practice: Speedrun Tool is on, nothing is recorded", screens[1]);
        Assert.Contains("Enabled: true", File.ReadAllText(Path.Combine(game.Saves, "modsettings-SpeedrunTool.celeste")));
        Assert.Contains("text  (64,133) 1/2", screens[2]);
        Assert.Contains("player 70,160", output);
        // The run's clock and waypoints are back where they were saved, the HUD drawn once.
        Assert.Equal(TimerText(screens[1]), TimerText(screens[3]));
        Assert.Single(screens[3].Split('\n'), line => line.Contains("0/2"));
        Assert.Single(screens[3].Split('\n'), line => line.Contains("Practice: Speedrun Tool is on"));
        Assert.Contains("text  (64,133) 1/2", screens[4]);
        Assert.DoesNotContain("SaveStateUsed", game.Log);
        Assert.DoesNotContain("Speedrun Tool member not found", game.Log);
    }

    // The run timer's text on a screen.
    private static string TimerText(string screen) =>
        screen.Split('\n').Single(line => line.StartsWith("text  (50,104)"));

    [Fact]
    public void AStateFromAnotherTrialRestartsTheAttemptWithItsNotice()
    {
        using GameRun game = WithTool("Enabled: true");

        // Saved in t03; the pause menu's Return to Trials, then t01 played and the state loaded there.
        string output = game.Play([.. GameRun.Play(2), "console srt_save", "frames 5", "key Escape", "frames 20",
            .. Enumerable.Repeat("press MenuDown", 6), "press MenuConfirm", "frames 90", "press MenuUp", "press MenuUp",
            "press MenuConfirm", "frames 60", "press MenuConfirm", "frames 70", "console srt_load", "frames 5", "state", "screen", "quit"]);

        string loaded = output.Split("State loaded")[1];
        Assert.Contains("That save state is from another trial, so the attempt restarted.", loaded);
        Assert.Contains("room start\nplayer 40,160", loaded);
    }

    [Fact]
    public void TheRoomTimerMovesTheHudColumnWhilePracticing()
    {
        // Enabled, the tool makes the run a practice run; its room timer shows under the game's timer.
        using GameRun game = WithTool("RoomTimerType: On");

        string output = game.Play([.. GameRun.Play(0), "screen", "quit"]);

        Assert.Contains("text  (32,54) 0:00.", output);
        Assert.Contains("text  (64,152) 0/2", output);
    }

    [Fact]
    public void RestartWithAllowedModsBlacklistsTheOthersAndStartsTheGameWithoutThem()
    {
        using GameRun game = new();
        game.LinkMod("SpeedrunTool", ToolFolder);
        // A folder holding only an everest.yaml is a mod to the loader.
        Directory.CreateDirectory(Path.Combine(game.Mods, "OtherMod"));
        File.WriteAllText(Path.Combine(game.Mods, "OtherMod", "everest.yaml"), "- Name: OtherMod\n  Version: 1.0.0\n");

        // The restart row is the hub's last live row; confirm is held past the hold time. The new game
        // runs the same script and, with no restart row, wraps round to Campaigns. It shares this output, so
        // Play returns once both have ended.
        string output = game.Play("frames 3", "press MenuDown", "press MenuConfirm", "frames 60",
            "press MenuDown", "press MenuDown", "screen", "state", "press MenuConfirm 120", "quit");

        Assert.Contains("Restart With Allowed Mods Only  #84ff54", output);
        Assert.Equal(["OtherMod"], File.ReadAllLines(Path.Combine(game.Mods, "climbtrials-blacklist.txt")));
        string[] states = output.Split("== state");
        Assert.Equal(3, states.Length);
        Assert.Contains("menu TrialsMenu row 5", states[1]);
        Assert.Contains("menu TrialsMenu row 0", states[2]);
        // The log is the new game's: it loaded the allowed mods, not the blacklisted one.
        Assert.Contains("Loading mod SpeedrunTool", game.Log);
        Assert.DoesNotContain("OtherMod", game.Log);
        Assert.Contains("unloaded 4 modules", game.Log);
    }
}
