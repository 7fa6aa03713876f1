namespace ClimbTrials.Tests;

// J11 to J16 and J20, with the server stand-in.
public class OnlineTests
{
    [Fact]
    public void FirstListScreenRegistersThePlayer()
    {
        using ServerRun server = new();
        using GameRun game = server.Game();

        string output = game.Play(["frames 10", "press MenuDown", "press MenuConfirm", "wait 3", "screen", "quit"]);

        string settings = File.ReadAllText(Path.Combine(game.Saves, "modsettings-ClimbTrials.celeste"));
        Assert.Contains("ClientId: ct_", settings);
        Assert.Matches("Name: Player [0-9]+", output);
    }
}
