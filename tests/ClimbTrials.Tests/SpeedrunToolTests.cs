namespace ClimbTrials.Tests;

// J22: the Speedrun Tool stand-in, linked into the Mods folder, is reached through the mod's bridge.
// J23: the hub restarts the game with only the allowed mods.
public class SpeedrunToolTests
{
    private static string ToolFolder => Path.Combine(Paths.Root, "stubs", "SpeedrunTool");

    [Fact]
    public void ToolLoadsAndTheBridgeRegistersItsSaveLoadAction()
    {
        using GameRun game = new();
        game.LinkMod("SpeedrunTool", ToolFolder);

        string output = game.Play("frames 3", "press MenuDown", "press MenuConfirm", "frames 60", "screen", "quit");

        Assert.Contains("Loading mod SpeedrunTool 1.0.0", game.Log);
        // Registered, the tool counts as an allowed mod: no restart row; enabled, the hub says practice.
        Assert.DoesNotContain("Restart With Allowed Mods Only", output);
        Assert.Contains("Practice: Speedrun Tool is on", output);
        Assert.DoesNotContain("Speedrun Tool member not found", game.Log);
        Assert.Contains("unloaded 4 modules: 0 hooks and 0 event handlers left", game.Log);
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
