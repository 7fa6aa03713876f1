/*
 * Drives the mod's screens from scripts that GameRun plays: menu presses, typed keys and frame
 * waits. Each "screen" and "state" line adds a dump to the returned output. Splitting on "==
 * screen" or "== state" leaves the text before the first dump at index 0, so the first dump is at
 * index 1. Settings, save data, replays and extra mods are written into the run's folders before
 * Play. The options test calls Play twice on one folder to see what a restart keeps.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Celeste.Mod.ClimbTrials.Replays;

namespace ClimbTrials.Tests;

// J2, J3, J4 and J17: the mod's screens as a player reaches them with the menu inputs.
public class MenuTests
{
    /// <summary>
    /// From the main menu, three frames to settle, then one row down and confirm, then sixty frames
    /// for the hub to appear; the tests that start with ToHub expect OuiHub.
    /// </summary>
    private static readonly string[] ToHub = ["frames 3", "press MenuDown", "press MenuConfirm", "frames 60"];

    // Personal bests of the three shipped trials, each in gold: 4.2 s, 3.2 s and 2.5 s.
    private const string Bests = "PersonalBests:\n"
        + "  t01: {BestTicks: 42000000, AchievedAtUtc: 2024-05-01T12:00:00Z, Submittable: true}\n"
        + "  t02: {BestTicks: 32000000, AchievedAtUtc: 2024-05-01T12:00:00Z, Submittable: true}\n"
        + "  t03: {BestTicks: 25000000, AchievedAtUtc: 2024-05-01T12:00:00Z, Submittable: true}\n";

    /// <summary>
    /// Every script starts at the hub and ends with quit, so the game closes after the last
    /// asserted dump.
    /// </summary>
    private static string[] Script(params string[] lines) => [.. ToHub, .. lines, "quit"];

    /// <summary>
    /// The options the mod saved into the run's saves folder, read once Play has returned.
    /// </summary>
    private static string SettingsFile(GameRun game) => File.ReadAllText(Path.Combine(game.Saves, "modsettings-ClimbTrials.celeste"));

    // A second mod beside this one, whose campaign file adds "Extra Grounds" after the shipped campaign.
    private static void AddExtraCampaign(GameRun game)
    {
        // The extra mod gets its own folder with an everest.yaml and a ClimbTrials campaign file,
        // the same layout the shipped mod has.
        string mod = Path.Combine(game.Mods, "ExtraCampaign");
        Directory.CreateDirectory(Path.Combine(mod, "ClimbTrials"));
        File.WriteAllText(Path.Combine(mod, "everest.yaml"), "- Name: ExtraCampaign\n  Version: 1.0.0\n");
        string shipped = File.ReadAllText(Path.Combine(Paths.Root, "ClimbTrials", "TrialGrounds.json"));
        // Matches lazily from t02's opening brace to the first two closing braces after its
        // "goals", which captures the whole t02 trial object as long as its goals object is the
        // last thing in it.
        Match shrine = Regex.Match(shipped, @"\{\s*""id"": ""t02"".*?""goals"".*?\}\s*\}", RegexOptions.Singleline);
        // The copy becomes trial x01, with every "Shrine" in it renamed "Far Shrine"; order 1 is
        // what puts Extra Grounds after the shipped campaign when MenuRight switches campaigns.
        File.WriteAllText(Path.Combine(mod, "ClimbTrials", "Extra.json"),
            $"{{\"id\": \"extra\", \"name\": \"Extra Grounds\", \"order\": 1, \"trials\": [{shrine.Value.Replace("\"t02\"", "\"x01\"").Replace("Shrine", "Far Shrine")}]}}");
    }

    [Fact]
    public void HubShowsItsRowsOpensTheNameEntryAndCancelsToTheMainMenu()
    {
        using GameRun game = new(offline: false);
        // Binding port 0 takes a free loopback port, which is read back and released at once, so
        // ServerUrl points at a port where nothing listens; with that URL, the hub is expected to
        // show Events in #2f4f4f.
        TcpListener free = new(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        game.Settings($"ServerUrl: http://127.0.0.1:{port}\nClientId: ct_tester\nPlayerName: Tester");
        AddExtraCampaign(game);

        // Trace: the first dump is the hub; three downs reach row 4 and confirm opens the name
        // entry; Bad!Name is typed and shows with its cursor; Enter is refused with the naming
        // rule; state still shows the hub at row 4; MenuCancel leaves to the main menu.
        string output = game.Play(Script("screen", "press MenuDown", "press MenuDown", "press MenuDown", "press MenuConfirm", "frames 30", "screen",
            "type Bad!Name", "screen", "key Enter", "frames 60", "screen", "state", "press MenuCancel", "frames 30", "state"));

        string[] screens = output.Split("== screen");
        Assert.Contains("Campaigns  #84ff54", screens[1]);
        Assert.Contains("Events  #2f4f4f", screens[1]);
        Assert.Contains("Options", screens[1]);
        Assert.Contains("Enter Invite Code", screens[1]);
        Assert.Contains("Name: Tester", screens[1]);
        Assert.Contains("Restart With Allowed Mods Only", screens[1]);
        // The notice names the ExtraCampaign mod that AddExtraCampaign placed beside this one.
        Assert.Contains("Other mods are loaded: ExtraCampaign", screens[1]);
        Assert.Contains("Choose Your Name", screens[2]);
        Assert.Contains("Bad!Name_", screens[3]);
        Assert.Contains("Use 1 to 20 letters, digits, spaces, dots, dashes or underscores", screens[4]);
        Assert.Contains("screen OuiHub\nmenu TrialsMenu row 4", output);
        // Index 2 is the text after the second state command; it ending with OuiMainMenu means
        // nothing more is printed before quit.
        Assert.EndsWith("screen OuiMainMenu\n", output.Split("== state")[2]);
    }

    [Fact]
    public void CampaignListLeadsToTrialRowsThatSwitchCampaignAndGoBack()
    {
        using GameRun game = new();
        // Gold bests for all three trials, but no replay files, which is why the bests are later
        // marked as not submittable.
        File.WriteAllText(game.SaveDataFile, Bests);
        AddExtraCampaign(game);

        // Trace: confirm on the hub's first row opens the campaign list; confirm opens the
        // selected campaign's trials; MenuRight moves to the next campaign; MenuCancel goes back.
        string output = game.Play(Script("press MenuConfirm", "frames 60", "screen", "press MenuConfirm", "frames 60", "screen",
            "press MenuRight", "frames 60", "screen", "press MenuCancel", "frames 60", "state"));

        string[] screens = output.Split("== screen");
        Assert.Contains("Trial Grounds  #84ff54", screens[1]);
        Assert.Contains("3 trials", screens[1]);
        Assert.Contains("Extra Grounds", screens[1]);
        // The two spaces after "1 trial" rule out "1 trials", so the singular form is what gets
        // checked.
        Assert.Contains("1 trial  ", screens[1]);
        // The campaign's total and lowest medal: every trial in gold.
        Assert.Contains("collectables/heartgem/3/FakeHeart0000  #facb32", screens[1]);
        // The Bests ticks are 100 ns each, so 42000000 is 4.2 s; 4.2 + 3.2 + 2.5 = 9.9 s, shown as
        // 0:09.900 in gold's #fbd865.
        Assert.Contains("0:09.900  #fbd865", screens[1]);
        // The campaign total under the list, and each trial's best.
        Assert.Contains("Campaign total", screens[2]);
        Assert.Contains("0:09.900  #fbd865", screens[2]);
        // A dot does not match a newline, so the best must sit on the second line below the
        // trial's name.
        Assert.Matches(@"Two Lights  #84ff54\n.*\n.*0:04.200  #fbd865", screens[2]);
        Assert.Matches(@"Way Down\n.*\n.*0:02.500  #fbd865", screens[2]);
        // Without its replay, each best is marked as not submittable.
        Assert.Contains("!  #f0777a", screens[2]);
        // Right switches to the next campaign, whose trial has no best yet.
        Assert.Contains("Extra Grounds", screens[3]);
        // The extra campaign's trial has no best, so the line after its name holds "new".
        Assert.Matches(@"Far Shrine  #84ff54\n.*new", screens[3]);
        Assert.DoesNotContain("Two Lights", screens[3]);
        Assert.Contains("screen OuiCampaigns", output);
    }

    [Fact]
    public void TrialCardOfAPbOffersItsReplayDimsSubmitWithItsReasonAndHoldingDeleteClearsThePb()
    {
        using GameRun game = new();
        // The same gold bests, plus a t01 replay whose Ticks equal t01's BestTicks, saved under
        // the saves folder's ClimbTrials directory.
        File.WriteAllText(game.SaveDataFile, Bests);
        // The PB's replay, written by the mod's own code.
        Replay replay = new() { TrialId = "t01", TrialHash = new byte[8], CelesteVersion = "1.4.0.0", Language = "english",
            IntroType = Celeste.Player.IntroTypes.Respawn, RawDeltaTime = 1 / 60f, Ticks = 42000000 };
        replay.Frames.Add(new InputFrame { HasPlayer = true, Position = new(40, 160), Flags = FrameFlags.LevelUpdated });
        string replayFile = Path.Combine(game.Saves, "ClimbTrials", "t01.ctreplay");
        Directory.CreateDirectory(Path.GetDirectoryName(replayFile));
        File.WriteAllBytes(replayFile, replay.ToBytes());

        // Trace: confirm on the first trial opens its card; three downs, then a dump; two more
        // downs reach Delete PB, which is pressed with a trailing 100; then the trial list is
        // dumped.
        string output = game.Play([.. GameRun.ToTrials, "press MenuConfirm", "frames 60", "press MenuDown", "press MenuDown", "press MenuDown", "frames 30",
            "screen", "press MenuDown", "press MenuDown", "press MenuConfirm 100", "frames 60", "screen", "quit"]);

        string[] screens = output.Split("== screen");
        Assert.Contains("Personal best:", screens[1]);
        Assert.Contains("Set on 2024-05-01", screens[1]);
        Assert.Contains("Play", screens[1]);
        Assert.Contains("Watch PB", screens[1]);
        Assert.Contains("Race PB Ghost", screens[1]);
        Assert.Contains("Submit PB  #2f4f4f", screens[1]);
        // The game runs offline here, so Submit PB is dimmed, and the grey row under it gives that
        // reason.
        Assert.Contains("Offline mode is on  #808080", screens[1]);
        Assert.Contains("Delete PB", screens[1]);
        Assert.Matches(@"Two Lights  #84ff54\n.*new", screens[2]);
        // The whole t01 entry is gone from the save rather than zeroed; the other bests stay, and
        // the replay file is deleted with it.
        Assert.DoesNotContain("t01", File.ReadAllText(game.SaveDataFile));
        Assert.Contains("t02", File.ReadAllText(game.SaveDataFile));
        Assert.False(File.Exists(replayFile));
    }

    [Fact]
    public void TrialCardWithoutPbWrapsAndPlayStartsTheTrial()
    {
        using GameRun game = new();

        // With no save data, the card has no Delete PB; one MenuUp from Play wraps to row 3,
        // Leaderboard; after a second MenuUp, confirm starts the level in room start.
        string output = game.Play([.. GameRun.ToTrials, "press MenuConfirm", "frames 60", "screen", "press MenuUp", "state", "press MenuUp",
            "press MenuConfirm", "frames 60", "state", "quit"]);

        Assert.Contains("> Play", output.Split("== screen")[1]);
        Assert.DoesNotContain("Delete PB", output);
        string[] states = output.Split("== state");
        Assert.Contains("menu TrialModeMenu row 3 Leaderboard", states[1]);
        Assert.Contains("scene Level\nroom start", states[2]);
    }

    [Fact]
    public void ChangedOptionIsSavedOnLeavingAndStillSetAfterARestart()
    {
        using GameRun game = new();
        // From the hub, one row down and confirm open Climb Trials Options.
        string[] toOptions = [.. ToHub, "press MenuDown", "press MenuConfirm", "frames 60"];

        // Two downs select Reset on Death, which the earlier dump shows as Off; MenuRight turns it
        // On, and MenuCancel leaves the screen, which writes the settings file read next.
        string first = game.Play([.. toOptions, "screen", "press MenuDown", "press MenuDown", "press MenuRight", "press MenuCancel", "frames 60", "state", "quit"]);
        string saved = SettingsFile(game);
        // A second Play on the same folder is a restart, and it must show the saved On.
        string second = game.Play([.. toOptions, "screen", "quit"]);

        Assert.Contains("Climb Trials Options", first);
        Assert.Matches(@"Reset on Death\n.*< Off >", first);
        Assert.Contains("Ghosts", first);
        Assert.Contains("screen OuiHub", first);
        Assert.Contains("ResetOnDeath: true", saved);
        Assert.Matches(@"Reset on Death\n.*< On >", second);
    }

    [Fact]
    public void BindScreensResetRecopiesTheModsBinds()
    {
        using GameRun game = new();
        // The starting binds: Retry on key R, and ToggleComparison on key Y and button A.
        game.Settings("OfflineMode: true\nRetry: {Keys: [R]}\nToggleComparison: {Keys: [Y], Buttons: [A]}");

        // Trace: open the options; two ups and confirm open the keyboard binds (dump); up and
        // confirm reset them (dump); cancel, then down and confirm open the controller binds
        // (dump); up and confirm reset those (dump); then cancel twice back to the hub.
        string output = game.Play(Script("press MenuDown", "press MenuConfirm", "frames 60", "press MenuUp", "press MenuUp", "press MenuConfirm", "frames 2",
            "screen", "press MenuUp", "press MenuConfirm", "frames 2", "screen", "press MenuCancel", "frames 2",
            "press MenuDown", "press MenuConfirm", "frames 2", "screen", "press MenuUp", "press MenuConfirm", "frames 2", "screen", "press MenuCancel", "frames 2",
            "press MenuCancel", "frames 60", "state"));

        string[] screens = output.Split("== screen");
        Assert.Contains("Retry: R", screens[1]);
        Assert.Contains("Toggle Comparison Ghost: Y", screens[1]);
        Assert.DoesNotContain("Climb Trials Options", screens[1]);
        Assert.Contains("> Reset to Default", screens[2]);
        // After the keyboard reset, Retry has no key and ToggleComparison is on G, the defaults
        // these asserts expect; button A stays until the controller reset gives LeftStick.
        Assert.Matches(@"Retry: \n", screens[2]);
        Assert.Contains("Toggle Comparison Ghost: G", screens[2]);
        // The keyboard reset leaves the pad buttons; the controller reset recopies them.
        Assert.Contains("Controller Config", screens[3]);
        Assert.Contains("Toggle Comparison Ghost: A", screens[3]);
        Assert.Contains("Toggle Comparison Ghost: LeftStick", screens[4]);
        Assert.Contains("screen OuiHub", output);
        // The saved YAML keeps both resets: button LeftStick and key G.
        Assert.Matches(@"ToggleComparison:\n  Buttons:\n  - LeftStick\n  Keys:\n  - G", SettingsFile(game));
    }
}
