namespace ClimbTrials.Tests;

// J1: the loader starts the mod; its button leads to the hub; quitting unloads it.
public class StartTests
{
    [Fact]
    public void MainMenuButtonOpensTheHubAndQuitUnloads()
    {
        using GameRun game = new();

        string output = game.Play("frames 3", "press MenuDown", "screen", "press MenuConfirm", "frames 60", "screen", "state", "quit");

        string[] screens = output.Split("== screen");
        Assert.Contains("> Climb Trials", screens[1]);
        Assert.Contains("Campaigns", screens[2]);
        Assert.Contains("Options", screens[2]);
        Assert.Contains("Offline mode is on", screens[2]);
        Assert.Contains("screen OuiHub", output);
        Assert.Contains("unloaded 3 modules: 0 hooks and 0 event handlers left", game.Log);
    }

    [Fact]
    public void CampaignFileWithAMistakeShowsItsErrorAndDisablesCampaigns()
    {
        using GameRun game = new();
        // A mod folder of its own, the same mod but for one campaign field.
        game.Campaign(GameRun.ShippedCampaign.Replace("\"Hard\"", "\"Easy\""));

        string output = game.Play("frames 3", "press MenuDown", "press MenuConfirm", "frames 60", "screen", "quit");

        Assert.Contains("TrialGrounds.json: trial 't02', field 'difficulty': expected Normal, Hard or Expert", output);
        // The Campaigns row is drawn dead (slate grey), and the cursor starts on Options.
        Assert.Contains("Campaigns  #2f4f4f", output);
        Assert.Contains("Options  #84ff54", output);
    }
}
