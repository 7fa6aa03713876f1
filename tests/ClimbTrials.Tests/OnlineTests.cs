using System.Text.RegularExpressions;

namespace ClimbTrials.Tests;

// J11, J12 and J16, with the server stand-in.
public class OnlineTests
{
    // From the main menu to the hub, with time for the server's first answers.
    private static readonly string[] ToHub = ["frames 10", "press MenuDown", "press MenuConfirm", "wait 2"];

    // From the hub, a text typed into the entry that a row opens, then time for the answer.
    private static string[] Enter(string text) => ["press MenuConfirm", "frames 30", $"type {text}", "hold Enter", "wait 0.1", "release Enter", "wait 1.5", "screen"];

    private static string SettingsFile(GameRun game) => File.ReadAllText(Path.Combine(game.Saves, "modsettings-ClimbTrials.celeste"));

    [Fact]
    public void FirstListScreenRegistersThePlayer()
    {
        using ServerRun server = new();
        using GameRun game = server.Game();

        string output = game.Play(["frames 10", "press MenuDown", "press MenuConfirm", "wait 3", "screen", "quit"]);

        Assert.Contains("ClientId: ct_", SettingsFile(game));
        Assert.Matches("Name: Player [0-9]+", output);
    }

    [Fact]
    public void NameRowRefusesReservedTakenInvalidAndUnansweredNamesAndAdoptsAGoodOne()
    {
        using ServerRun server = new();
        server.State.Rename(server.State.Admit(null, ServerRun.Admin), "Taken");
        string clientId = server.State.Register().ClientId;
        using GameRun game = server.Game(clientId);
        // The third rename sent goes unanswered.
        int renames = 0;
        server.Unanswered = request => request.Path == "/v1/me/name" && ++renames == 3;

        // Up from Campaigns wraps to the Name row.
        string output = game.Play([.. ToHub, "press MenuUp", .. Enter("Player 7"), .. Enter("taken"), .. Enter("Bad!"), .. Enter("Lost Name"),
            .. Enter("Good Name"), "quit"]);

        string[] screens = output.Split("== screen");
        Assert.Contains("That name is reserved.", screens[1]);
        Assert.Contains("That name is already taken.", screens[2]);
        Assert.Contains("Use 1 to 20 letters, digits, spaces, dots, dashes or underscores", screens[3]);
        Assert.Contains("Could not change your name: the server did not answer.", screens[4]);
        Assert.Contains("Name: Good Name", screens[5]);
        Assert.Equal("Good Name", server.State.Admit(null, clientId).Name);
        Assert.Contains("PlayerName: Good Name\nPlayerNameChosen: true", SettingsFile(game));
    }

    [Fact]
    public void DeletedPlayerRegistersAgain()
    {
        using ServerRun server = new();
        string deleted = server.State.Register().ClientId;
        server.State.Delete(deleted);
        using GameRun game = server.Game(deleted);

        string output = game.Play([.. ToHub, "screen", "quit"]);

        string clientId = Regex.Match(SettingsFile(game), "ClientId: (ct_[0-9a-f]+)").Groups[1].Value;
        Assert.NotEqual(deleted, clientId);
        Assert.Contains($"Name: {server.State.Admit(null, clientId).Name}", output);
        Assert.Contains("the server deleted this player, dropped the client id", game.Log);
    }

    [Fact]
    public void EventsScreenListsEventsWithPhasesCountdownsAndNewMarks()
    {
        using ServerRun server = new();
        using GameRun game = server.Game(server.State.Register().ClientId);

        string output = game.Play([.. ToHub, "screen", "press MenuDown", "press MenuConfirm", "frames 60", "screen",
            "press MenuDown", "press MenuDown", "press MenuCancel", "frames 60", "screen", "quit"]);

        string[] screens = output.Split("== screen");
        // The hub's Events row is marked while an event is unseen.
        Assert.Matches(@"Events\nimage \S+ areas/new", screens[1]);
        // Open first, then upcoming, then closed; a closed event is never new, the selected row shows no mark.
        Assert.Matches(@"Spring Cup  #84ff54\n.*Closes in 7d 0h", screens[2]);
        Assert.Matches(@"Night Run  #2f4f4f\nimage \S+ areas/new\n.*Opens in 2m", screens[2]);
        Assert.Matches(@"Winter Cup\n.*Closed", screens[2]);
        // Every row seen, the hub's mark is gone.
        Assert.DoesNotContain("areas/new", screens[3]);
    }

    [Fact]
    public void InviteCodeJoinsAndTellsAlreadyInUsedUpAndInvalid()
    {
        using ServerRun server = new();
        server.State.Join(server.State.Admit(null, ServerRun.Admin), "BLUE-TEAM");
        string clientId = server.State.Register().ClientId;
        using GameRun game = server.Game(clientId);

        // Up twice from Campaigns is the Invite code row.
        string output = game.Play([.. ToHub, "press MenuUp", "press MenuUp", .. Enter("night-owl"), .. Enter("NIGHT OWL"),
            .. Enter("BLUE-TEAM"), .. Enter("WRONG-CODE"), "quit"]);

        string[] screens = output.Split("== screen");
        Assert.Contains("You joined Night Run. It opens in 2m.", screens[1]);
        Assert.Contains("You are already in Night Run.", screens[2]);
        Assert.Contains("That invite code has been used up.", screens[3]);
        Assert.Contains("That invite code is not valid.", screens[4]);
        Assert.Contains("night-run", server.State.Admit(null, clientId).Joined.Keys);
    }

    [Fact]
    public void UpcomingEventIsAskedForAgainWhenItOpens()
    {
        using GameRun game = new(offline: false);
        // The example events with Night Run for everyone, opening 7 s after the server starts.
        string events = Path.Combine(game.Folder, "events.json");
        File.WriteAllText(events, File.ReadAllText(Path.Combine(Paths.Root, "stubs", "Server", "events.json"))
            .Replace("\"opensInSeconds\": 120", "\"opensInSeconds\": 7").Replace("\"invitedOnly\"", "\"everyone\""));
        // The later --events is the one the server takes.
        using ServerRun server = new("--events", events);
        game.Settings($"ServerUrl: {server.Url}\nClientId: {server.State.Register().ClientId}");

        string output = game.Play([.. ToHub, "press MenuDown", "press MenuConfirm", "frames 60", "screen", "wait 8", "screen", "quit"]);

        string[] screens = output.Split("== screen");
        Assert.Matches(@"Night Run  #2f4f4f\n.*\n.*Opens in 1m", screens[1]);
        // Only a new hub answer holds the opened event's definition.
        Assert.Matches(@"Night Run\n.*\n.*Closes in 1d 0h", screens[2]);
    }

    [Fact]
    public void EventRulesRefuseTheSubmitRow()
    {
        using ServerRun server = new();
        using GameRun game = server.Game(server.State.Register().ClientId);
        // A best of 2:10, over the replay limit, so it would go up as a time alone.
        File.WriteAllText(game.SaveDataFile,
            "PersonalBests:\n  spring-shrine: {BestTicks: 1300000000, AchievedAtUtc: 2024-05-01T12:00:00Z, Submittable: true}\n");

        // Spring Cup, the first event, takes runs from its invited players only; its first trial's card, the Submit PB row selected.
        string output = game.Play([.. ToHub, "press MenuDown", "press MenuConfirm", "frames 60", "press MenuConfirm", "wait 1",
            "press MenuConfirm", "frames 60", "press MenuDown", "frames 30", "screen", "quit"]);

        Assert.Matches(@"Submit PB  #2f4f4f\n.*You are not invited to this event\.", output);
    }

    [Fact]
    public void EventsCacheIsWrittenAndReadBackAtTheNextStart()
    {
        using ServerRun server = new();
        using GameRun game = server.Game(server.State.Register().ClientId);

        game.Play([.. ToHub, "quit"]);
        string cache = File.ReadAllText(Path.Combine(game.Saves, "ClimbTrials", "events.json"));
        game.Settings("OfflineMode: true");
        string output = game.Play(["frames 10", "press MenuDown", "press MenuConfirm", "frames 60", "press MenuDown", "press MenuConfirm", "frames 60", "screen", "quit"]);

        Assert.Contains("\"id\": \"spring-cup\"", cache);
        // Read back with no server: the events held, not the announcements.
        Assert.Matches(@"Spring Cup  #84ff54\n.*Closes in 7d 0h", output);
        Assert.Matches(@"Winter Cup\n.*Closed", output);
        Assert.DoesNotContain("Night Run", output);
    }

    [Fact]
    public void OfflineModeSendsNothingAndScreensSayOffline()
    {
        using ServerRun server = new();
        using GameRun game = new();
        game.Settings($"OfflineMode: true\nServerUrl: {server.Url}");

        string output = game.Play([.. ToHub, "screen", "press MenuConfirm", "frames 60", "press MenuConfirm", "frames 60", "screen", "quit"]);

        string[] screens = output.Split("== screen");
        Assert.Contains("text  (60,1024) Offline mode is on", screens[1]);
        Assert.Contains("Offline mode is on  #2f4f4f", screens[1]);
        Assert.Contains("Enter Invite Code  #2f4f4f", screens[1]);
        Assert.Contains("text  (60,1024) Offline mode is on", screens[2]);
        Assert.Contains("Two Lights", screens[2]);
        Assert.Equal(0, server.State.Requests);
        Assert.DoesNotContain("ClientId: ct_", SettingsFile(game));
    }
}
