using Celeste.Mod.ClimbTrials.Content;
using ClimbTrials.Server;

namespace ClimbTrials.Tests;

// Two players on one server, each with a PB of the shrine submitted: the first (Player 3) from the
// trial card's Submit PB row, the second (Player 4), half a second slower, by auto-submit.
public sealed class TwoPlayers : IDisposable
{
    public ServerRun Server { get; } = new();
    public GameRun First { get; }
    public GameRun Second { get; }
    public string FirstSubmit { get; }
    public string SecondRun { get; }

    public TwoPlayers()
    {
        First = Server.Game();
        First.Settings($"ServerUrl: {Server.Url}\nPbAutoSubmit: false");
        Second = Server.Game();
        First.Play([.. BoardTests.Shrine(), "quit"]);
        FirstSubmit = First.Play([.. BoardTests.Card(1), "screen", .. BoardTests.Row(3), "wait 0.5", "screen", "quit"]);
        SecondRun = Second.Play([.. BoardTests.Shrine(0.5), "screen", "quit"]);
    }

    public void Dispose()
    {
        First.Dispose();
        Second.Dispose();
        Server.Dispose();
    }
}

// J10, J14, J15 and J20 on the boards of two players; J13 and J14's rules and refusals below.
public class BoardTests(TwoPlayers two) : IClassFixture<TwoPlayers>
{
    // The shrine (trial 1) played from the main menu at real speed, so its run can be submitted;
    // a late start makes it slower.
    public static string[] Shrine(double late = 0) => [.. GameRun.Card(1), "press MenuConfirm", $"wait {1.1667 + late}",
        "move 1 -1", "wait 1.3333", "move 1 0", "wait 0.8833", "move 0 0", "wait 0.5"];

    // A trial's card, opened once the server's records are in, so its rows are settled.
    public static string[] Card(int trial) =>
        [.. GameRun.ToTrials, "wait 0.5", .. Enumerable.Repeat("press MenuDown", trial), "press MenuConfirm", "wait 0.2"];

    // A row of the open menu chosen.
    public static string[] Row(int row) => [.. Enumerable.Repeat("press MenuDown", row), "press MenuConfirm"];

    private static string[] Screens(string output) => output.Split("== screen");

    [Fact]
    public void BothPlayersPbsAreListedInRankOrderAndTheOtherPlayersGhostIsWatchedFromTheBoard()
    {
        int downloads = 0;
        two.Server.Unanswered = request => request.Path.StartsWithSegments("/v1/replays") && Interlocked.Increment(ref downloads) < 0;

        // The card's Leaderboard row, the first row's ghost watched; then the watcher menu's
        // Leaderboard row, where the same row's ghost is raced.
        string output = two.Second.Play([.. Card(1), .. Row(3), "wait 0.5", "screen", "press MenuConfirm", "wait 0.3", "press MenuConfirm", "wait 3.5", "screen",
            "key Escape", "wait 0.3", .. Row(4), "wait 0.5", "press MenuConfirm", "wait 0.3", "press MenuConfirm", "wait 1", "screen", "quit"]);

        Assert.Contains("Submit PB", Screens(two.FirstSubmit)[1]);
        Assert.Contains("Submitted!", Screens(two.FirstSubmit)[2]);
        // Accepted with its rank, shown on the trial's row.
        Assert.Contains("text  (1267,394) #1", Screens(two.FirstSubmit)[2]);
        Assert.Contains("Submitted!", two.SecondRun);
        string[] screens = Screens(output);
        Assert.Contains("2 runners", screens[1]);
        Assert.Matches(@"#1  #\w+\n.*Player 3  #\w+\n.*0:02\.567.*\n.*#2  #\w+\n.*Player 4  #\w+\n.*0:03\.077", screens[1]);
        Assert.Contains("Player 3, Set on", screens[2]);
        Assert.Contains("text  (50,104) 0:02.567", screens[2]);
        Assert.Contains("vs Player 3", screens[3]);
        // Raced from the copy downloaded for watching.
        Assert.Equal(1, downloads);
    }

    [Fact]
    public void ComparisonGhostsAreAddedRemovedClearedAndSwitchedFromTheWatchersBoard()
    {
        // Watching the first player's ghost, the own row below it on the watcher's board: added
        // (G), removed (G), added and cleared (K), added, then switched to from its card.
        string output = two.Second.Play([.. Card(1), .. Row(3), "wait 0.5", "press MenuConfirm", "wait 0.3", "press MenuConfirm", "wait 1",
            "key Escape", "wait 0.3", .. Row(4), "wait 0.5", "press MenuDown", "key G", "wait 0.3", "screen", "key G", "wait 0.3", "screen",
            "key G", "wait 0.1", "key K", "wait 0.3", "screen", "key G", "wait 0.1", "press MenuConfirm", "wait 0.3", "screen",
            "press MenuConfirm", "wait 0.3", "key Escape", "wait 3.5", "screen", "quit"]);

        string[] screens = Screens(output);
        // The comparison rows: the watched run and the ghost, marked on its board row.
        Assert.Contains("text  (16,162) Player 4  #a1dde6", screens[1]);
        Assert.Contains("text  (406,280) Ghost", screens[1]);
        Assert.Contains("Remove Ghost", screens[1]);
        Assert.DoesNotContain("Ghost  #a1dde6", screens[2]);
        Assert.DoesNotContain("Ghost  #a1dde6", screens[3]);
        Assert.Contains("Switch to This Replay", screens[4]);
        // Switched: the own run is watched, and the first player's run is the ghost, ahead of it.
        Assert.Contains("Player 4, Set on", screens[5]);
        Assert.Contains("text  (16,133) Player 3  #a1dde6", screens[5]);
        Assert.Contains("-0.510  #6ded87", screens[5]);
    }

    [Fact]
    public void AGhostOfAnOlderVersionOfTheTrialIsReportedAsSuch()
    {
        // A third player whose copy of the shrine is a newer version: the same trial id, another definition.
        using GameRun game = two.Server.Game();
        string mod = Directory.CreateDirectory(Path.Combine(game.Folder, "Mod", "ClimbTrials")).Parent!.FullName;
        foreach (string entry in Directory.EnumerateFileSystemEntries(Paths.Root).Where(entry => Path.GetFileName(entry) != "ClimbTrials"))
            File.CreateSymbolicLink(Path.Combine(mod, Path.GetFileName(entry)), entry);
        File.WriteAllText(Path.Combine(mod, "ClimbTrials", "TrialGrounds.json"),
            File.ReadAllText(Path.Combine(Paths.Root, "ClimbTrials", "TrialGrounds.json")).Replace("\"grabless\": true", "\"grabless\": false"));
        Directory.Delete(Path.Combine(game.Mods, "ClimbTrials"));
        Directory.CreateSymbolicLink(Path.Combine(game.Mods, "ClimbTrials"), mod);

        string output = game.Play([.. Card(1), .. Row(1), "wait 0.5", "press MenuConfirm", "wait 0.3", "press MenuConfirm", "wait 0.5", "screen", "state", "quit"]);

        Assert.Contains("This replay is of an older version of the trial.", output);
        Assert.Contains("scene Overworld", output);
    }

    [Fact]
    public void VerifyReplaysPlaysAnAdminsListBackToBackAndRefusesOthers()
    {
        using GameRun admin = two.Server.Game(ServerRun.Admin);

        string output = admin.Play(["frames 10", "console ct_verify_replays t02", "wait 2", "quit"]);
        string refused = two.First.Play(["frames 10", "console ct_verify_replays grounds", "wait 0.5", "quit"]);

        Assert.Contains("t02 #1 Player 3 0:02.567 in sync", admin.Log);
        Assert.Contains("t02 #2 Player 4 0:03.077 in sync", admin.Log);
        Assert.Contains("[console] replay check of t02: 2 replays, 2 in sync, 0 desynced", output);
        Assert.Contains("[console] replay check of grounds failed: not an admin", refused);
    }
}

// J13's boards and J14's submissions, each on a server of its own.
public class BoardRuleTests
{
    private static readonly IReadOnlyList<Trial> Trials = TrialFile.ParseCampaign(
        File.ReadAllText(Path.Combine(Paths.Root, "ClimbTrials", "TrialGrounds.json")), "TrialGrounds.json").Trials;

    private static string[] Screens(string output) => output.Split("== screen");

    // Players registered with a time on every shipped trial, from Player 3 on, each one second
    // slower than the one before, all past the replay limit, so they go up without a replay.
    private static List<string> Runners(ServerRun server, int count) => [.. Enumerable.Range(0, count).Select(n =>
    {
        Player player = server.State.Admit(null, server.State.Register().ClientId);
        foreach (Trial trial in Trials)
            server.State.SubmitTime(player, trial.Id, (121 + n) * 10_000_000L, DateTime.UtcNow.Ticks.ToString(),
                Convert.ToHexString(trial.DefinitionHash));
        return player.ClientId;
    })];

    // A game whose personal bests are these times, in seconds, with no replays.
    private static GameRun WithBests(ServerRun server, string clientId, params (string Trial, int Seconds)[] bests)
    {
        GameRun game = server.Game(clientId);
        File.WriteAllText(game.SaveDataFile, "PersonalBests:\n" + string.Concat(bests.Select(best =>
            $"  {best.Trial}:\n    BestTicks: {best.Seconds * 10_000_000L}\n    AchievedAtUtc: {DateTime.UtcNow:O}\n    Submittable: true\n")));
        return game;
    }

    // A registered player whose shrine best is past its replay limit: it goes up as the time alone.
    private static GameRun TimeOnly(ServerRun server, string clientId = null) =>
        WithBests(server, clientId ?? server.State.Register().ClientId, ("t02", 130));

    private static readonly string[] SubmitFromCard = [.. BoardTests.Card(1), .. BoardTests.Row(1)];

    [Fact]
    public void BoardsFromTheListsJournalButtonPageByFifteenPinTheOwnRowAndSwitch()
    {
        using ServerRun server = new();
        using GameRun game = server.Game(Runners(server, 20)[^1]);

        // The campaign list's board; then the trial list's, its next page, then the board on the left.
        string output = game.Play([.. GameRun.ToTrials[..6], "wait 0.5", "press MenuJournal", "wait 0.5", "screen",
            "press MenuCancel", "wait 0.5", "press MenuConfirm", "wait 0.5", "press MenuDown", "press MenuJournal", "wait 0.5", "press MenuRight", "wait 0.5", "screen",
            "press MenuUp", "press MenuLeft", "wait 0.5", "screen", "quit"]);

        string[] screens = Screens(output);
        Assert.Contains("Trial Grounds", screens[1]);
        Assert.Contains("20 runners", screens[1]);
        Assert.Contains("text  (430,865) #15", screens[1]);
        Assert.DoesNotContain("#16", screens[1]);
        // The own row, pinned under the page.
        Assert.Contains("text  (430,922) #20", screens[1]);
        Assert.Contains("text  (1320,946) 7:00.000", screens[1]);
        Assert.Contains("Shrine", screens[2]);
        Assert.Contains("text  (430,235) #16", screens[2]);
        Assert.Contains("text  (430,415) #20", screens[2]);
        Assert.Contains("text  (430,922) #20", screens[2]);
        Assert.DoesNotContain("#15", screens[2]);
        Assert.Contains("Two Lights", screens[3]);
        Assert.Contains("text  (430,235) #1", screens[3]);
    }

    [Fact]
    public void CampaignRecordsKeepTheFasterOfTheServersAndTheLocalBest()
    {
        using ServerRun server = new();
        using GameRun game = WithBests(server, Runners(server, 1)[0], ("t01", 100), ("t02", 130));

        string output = game.Play([.. GameRun.ToTrials, "wait 0.5", "screen", "quit"]);

        string bests = File.ReadAllText(game.SaveDataFile);
        Assert.Contains("t01:\n    BestTicks: 1000000000", bests);
        Assert.Contains("t02:\n    BestTicks: 1210000000", bests);
        Assert.Contains("t03:\n    BestTicks: 1210000000", bests);
        Assert.Contains("1:40.000", output);
        Assert.Contains("5:42.000", output);
    }

    [Fact]
    public void InTheLevelTheMiniBoardShowsTheTopAndTheOwnRowAndThePauseMenusBoardRestartsTheAttempt()
    {
        using ServerRun server = new();
        using GameRun game = server.Game(Runners(server, 20)[9]);

        string output = game.Play([.. GameRun.Play(1), "wait 0.3", "screen", "press Pause", "wait 0.2", .. BoardTests.Row(5), "wait 0.5", "screen",
            "press MenuCancel", "wait 0.3", "screen", "quit"]);

        string[] screens = Screens(output);
        // The top three, then, a gap below, the own row (#10) with its neighbours.
        foreach (string rank in new[] { "(16,292) #1", "(16,315) #2", "(16,338) #3", "(16,369) #9", "(16,392) #10  #fad768", "(16,415) #11" })
            Assert.Contains(rank, screens[1]);
        Assert.DoesNotContain("#4", screens[1]);
        Assert.Contains("20 runners", screens[2]);
        Assert.Contains("text  (430,922) #10", screens[2]);
        Assert.Contains("The leaderboard was opened, so the attempt restarted.", screens[3]);
    }

    [Fact]
    public void RepeatedFailedFetchesDimTheRowsAndRetryFetchesAgain()
    {
        using ServerRun server = new();
        using GameRun game = server.Game(Runners(server, 2)[^1]);
        // The first board request is answered, the next four are not.
        int boards = 0;
        server.Unanswered = request => request.Path.Value!.EndsWith("/board") && Interlocked.Increment(ref boards) is > 1 and < 6;

        // Shrine's board, then switched right over Way Down (fails), Two Lights (fails), Shrine
        // (held), Way Down (fails), back to Shrine, then left to Two Lights (fails) and a retry.
        string output = game.Play([.. GameRun.ToTrials, "wait 0.5", "press MenuDown", "press MenuJournal", "wait 0.5", "press MenuUp",
            .. Enumerable.Repeat(new[] { "press MenuRight", "wait 0.5" }, 4).SelectMany(step => step), "press MenuLeft", "wait 0.5", "screen",
            "press MenuLeft", "wait 0.5", "screen", "press MenuConfirm", "wait 0.5", "screen", "quit"]);

        string[] screens = Screens(output);
        Assert.Contains("Shrine", screens[1]);
        Assert.Contains("Could not update the leaderboard", screens[1]);
        // The rows at half their alpha.
        Assert.Contains("text  (566,235) Player 3  #696969", screens[1]);
        Assert.Contains("Leaderboard unavailable", screens[2]);
        Assert.Contains("Retry", screens[2]);
        Assert.Contains("text  (566,235) Player 3", screens[3]);
        Assert.DoesNotContain("unavailable", screens[3]);
    }

    [Fact]
    public void AnEventsBoardCarriesItsNote()
    {
        using ServerRun server = new();
        using GameRun game = server.Game();

        // Hub, Events, Spring Cup, then its first trial's board.
        string output = game.Play(["frames 10", "press MenuDown", "press MenuConfirm", "wait 0.5", .. BoardTests.Row(1), "wait 0.5", "press MenuConfirm", "wait 0.5",
            "press MenuJournal", "wait 0.5", "screen", "quit"]);

        Assert.Contains("Spring Shrine", output);
        Assert.Contains("Only your team's times are shown. All times show in", output);
    }

    [Fact]
    public void ATimeWithoutAReplayIsSubmittedAndRetriedWhileTheServerDoesNotAnswer()
    {
        using ServerRun server = new();
        using GameRun game = TimeOnly(server);
        int sent = 0;
        server.Unanswered = request => request.Path.Value!.EndsWith("/times") && Interlocked.Increment(ref sent) < 3;
        using ServerRun down = new();
        using GameRun unanswered = TimeOnly(down);
        int tried = 0;
        down.Unanswered = request => request.Path.Value!.EndsWith("/times") && Interlocked.Increment(ref tried) > 0;

        string output = game.Play([.. SubmitFromCard, "wait 2.5", "screen", "quit"]);
        string failed = unanswered.Play([.. SubmitFromCard, "wait 2.5", "screen", "quit"]);

        Assert.Equal(3, sent);
        Assert.Contains("Submitted!", output);
        Assert.Equal(1300000000, server.State.TrialBoard(null, "t02", 0, 15).Rows[0].Ticks);
        Assert.Equal(3, tried);
        Assert.Contains("Could not submit the run.", failed);
    }

    [Fact]
    public void RefusedSubmissionsShowTheirReasons()
    {
        using ServerRun paused = new();
        using GameRun whilePaused = TimeOnly(paused);
        // Paused as the submission comes in.
        paused.Unanswered = request =>
        {
            if (request.Path.Value!.EndsWith("/times"))
                paused.State.Pause(true);
            return false;
        };
        using ServerRun banning = new();
        string banned = banning.State.Register().ClientId;
        banning.State.Ban(banned, true);
        using GameRun whileBanned = TimeOnly(banning, banned);
        using ServerRun newer = new("--min-version", "9.0.0");
        using GameRun outdated = newer.Game("ct_outdated");

        string pausedOutput = whilePaused.Play([.. SubmitFromCard, "wait 0.5", "screen", "quit"]);
        string bannedOutput = whileBanned.Play([.. BoardTests.Card(1), "press MenuDown", "wait 0.3", "screen", "quit"]);
        string outdatedOutput = outdated.Play([.. BoardTests.Shrine(), "screen", "quit"]);

        Assert.Contains("Not submitted: Submissions are paused for now.", pausedOutput);
        Assert.Contains("You can't submit runs.", bannedOutput);
        Assert.Contains("Update the mod to submit runs.", outdatedOutput);
    }
}
