namespace ClimbTrials.Tests;

// J22: the Speedrun Tool stand-in, linked into the Mods folder, is reached through the mod's bridge.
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
}
