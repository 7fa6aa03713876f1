/*
 * Drives the game through scripted command lists with GameRun, then checks its screen dumps, log
 * and save data. Within one test the GameRun keeps its saves between Play calls, so a first Play
 * that finishes a trial records the PB that a later Play watches, races or finds tampered with.
 * The second class skips the game: it builds replays by hand and reads ReplayValidator verdicts on
 * them.
 */
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Replays;

namespace ClimbTrials.Tests;

// J7, J8, J9 and J18: recording, watching and racing replays, and the fair-play checks.
public class ReplayTests
{
    /// <summary>
    /// Passed as the second argument of GameRun.CardRow to pick the watch or race entry for a
    /// trial's PB.
    /// </summary>
    private const int WatchPb = 1, RacePb = 2;

    /// <summary>
    /// Plays the trial along its stored route, runs 30 more frames, then quits, leaving a PB replay
    /// in the saves for later Play calls.
    /// </summary>
    private static string[] Finish(int trial) => [.. GameRun.Play(trial), .. GameRun.Routes[trial], "frames 30", "quit"];

    [Fact]
    public void WatchedPbReplayFollowsTheRecordingToTheSameFinish()
    {
        using GameRun game = new();
        // This session records the PB that the next Play call in the same GameRun watches.
        game.Play(Finish(0));

        // 250 frames outlast the 0:03.179 recording, which is about 191 frames at 60 per second.
        string output = game.Play([.. GameRun.CardRow(0, WatchPb), "frames 250", "screen", "quit"]);

        Assert.Contains("Replay  #ffd54f", output);
        // The replay's own clock reaches the recorded time with the player at the finish.
        Assert.Contains("text  (50,104) 0:03.179", output);
        // Desyncs show up in the log, not on screen.
        Assert.DoesNotContain("desynced", game.Log);
    }

    [Fact]
    public void WatchedReplayHasTheRandomnessOfTheRecordedRun()
    {
        using GameRun game = new();
        // Keeps only the screen lines that draw the dust texture, so the two dumps are compared on
        // dust alone.
        static string Dust(string output) => string.Join("\n", output.Split('\n').Where(line => line.Contains("particles/dust")));

        // The dust a walk kicks up falls at random; the replay brings back the run's seeds.
        string played = game.Play([.. GameRun.Play(0), "move 1 0", "frames 20", "screen", "frames 20", "move 1 -1", "frames 60", "move 1 0", "frames 69", "move 0 0", "frames 30", "quit"]);
        // This dump is taken 20 frames in, the same moment as the first screen of the played run,
        // so both show the same dust.
        string watched = game.Play([.. GameRun.CardRow(0, WatchPb), "frames 20", "screen", "quit"]);

        // Without this, two empty strings would pass the equality check.
        Assert.NotEmpty(Dust(played));
        Assert.Equal(Dust(played), Dust(watched));
    }

    [Fact]
    public void PausedReplayStepsAFrameAtATimeAndItsMenuLeadsBack()
    {
        using GameRun game = new();
        game.Play(Finish(0));

        // P pauses (state 1), F steps one frame (state 2), 20 paused frames follow (state 3), then
        // Escape opens the menu and five MenuDown presses and a confirm choose an entry before
        // state 4.
        string output = game.Play([.. GameRun.CardRow(0, WatchPb), "frames 30", "key P", "state", "key F", "state", "frames 20", "state",
            "key Escape", "frames 30", "screen", .. Enumerable.Repeat("press MenuDown", 5), "press MenuConfirm", "frames 90", "state", "quit"]);

        // Index 0 holds the text before the first dump, so indices 1 to 4 are the four states in
        // order.
        string[] states = output.Split("== state");
        // Takes the player's x up to the first comma and parses it with the invariant culture so a
        // decimal-comma locale does not break it.
        float X(int state) => float.Parse(states[state].Split("player ")[1].Split(',')[0], System.Globalization.CultureInfo.InvariantCulture);
        // A single frame step moves the player 1.5 right, the per-frame walking distance also used
        // by Run below.
        Assert.Equal(X(1) + 1.5f, X(2));
        // While paused, 20 frames must pass without moving the player.
        Assert.Equal(X(2), X(3));
        Assert.Contains("Resume Replay", output);
        Assert.Contains("Race This Ghost", output);
        Assert.Contains("screen OuiTrials", states[4]);
    }

    [Fact]
    public void HitboxesBindShowsHitboxesAndHidesEffectsWhilePausedUnderThatSetting()
    {
        using GameRun game = new();
        // A PB with a dash at its start: the dash rings out a burst for a moment.
        game.Play([.. GameRun.Play(0), "move 1 0", "frames 2", "press Dash", "frames 16", "move 1 -1", "frames 60", "move 1 0", "frames 75", "move 0 0", "frames 30", "quit"]);
        // The settings are written after recording, so only the watching session uses them.
        game.Settings("OfflineMode: true\nHideVfxWhenPaused: WithHitboxes");

        // Six frames in, the recorded dash's burst is still drawn; a screen dump is taken before
        // and after H.
        string output = game.Play([.. GameRun.CardRow(0, WatchPb), "frames 6", "key P", "screen", "key H", "screen", "quit"]);

        string[] screens = output.Split("== screen");
        // Reads the number after "(and " in a dump, the count compared between the two screens.
        int Shapes(string screen) => int.Parse(screen.Split("(and ")[1].Split(' ')[0]);
        Assert.Contains("util/displacementcircle", screens[1]);
        Assert.DoesNotContain("util/displacementcircle", screens[2]);
        Assert.True(Shapes(screens[2]) > Shapes(screens[1]));
    }

    [Fact]
    public void ChangedRunIsReportedAsDesynced()
    {
        using GameRun game = new();
        game.Play(Finish(0));
        string file = Path.Combine(game.Saves, "ClimbTrials", "t01.ctreplay");
        // Trial 0's PB is stored as t01.
        Replay read = Replay.FromBytes(File.ReadAllBytes(file));
        // A copy, which is encoded anew, where the recording says the player went up where it went right.
        Replay changed = new();
        // Constant fields cannot be set, so only non-literal fields and writable properties are
        // copied.
        foreach (var field in typeof(Replay).GetFields().Where(field => !field.IsLiteral))
            field.SetValue(changed, field.GetValue(read));
        foreach (var property in typeof(Replay).GetProperties().Where(property => property.CanWrite))
            property.SetValue(changed, property.GetValue(read));
        // Index 30 is the 31st frame, which is why the log names frame 31.
        changed.Frames[30] = changed.Frames[30] with { MoveX = 0, MoveY = -1 };
        File.WriteAllBytes(file, changed.ToBytes());

        game.Play([.. GameRun.CardRow(0, WatchPb), "frames 250", "quit"]);

        Assert.Contains("replay desynced: frame 31", game.Log);
    }

    [Fact]
    public void RacingThePbShowsItsHeadlineAndDeltaAndAFasterRunBecomesTheGhost()
    {
        using GameRun game = new();
        // A slower PB that goes straight up instead of diagonally, recorded at 0:04.199.
        game.Play([.. GameRun.Play(0), "move 1 0", "frames 40", "move 0 -1", "frames 60", "move 1 0", "frames 129", "move 0 0", "frames 30", "quit"]);

        // The first dump shows the ghost's time, the second follows the faster route, and
        // MenuConfirm retries.
        string output = game.Play([.. GameRun.CardRow(0, RacePb), "frames 5", "screen", .. GameRun.Routes[0], "frames 400", "screen",
            "press MenuConfirm", "frames 70", "screen", "quit"]);

        string[] screens = output.Split("== screen");
        Assert.Contains("text  (111,131) 0:04.199", screens[1]);
        Assert.Contains("text  (833,486) New PB", screens[2]);
        // -0.935 is 3.264 minus 4.199: a negative delta means the new run beat the ghost.
        Assert.Contains("-0.935  #6ded87", screens[2]);
        // Retrying races the new PB.
        Assert.Contains("text  (111,131) 0:03.264", screens[3]);
    }

    [Fact]
    public void RunPlayedAtRealSpeedIsSubmittable()
    {
        using GameRun game = new();

        // Waits are in seconds, so wall time passes: 1.1667 + 1.3333 + 0.8833 seconds is about 70
        // + 80 + 53 = 203 frames at 60 per second.
        game.Play([.. GameRun.Card(1), "press MenuConfirm", "wait 1.1667", "move 1 -1", "wait 1.3333", "move 1 0", "wait 0.8833", "move 0 0", "wait 0.1", "quit"]);

        Assert.Contains("Submittable: true", File.ReadAllText(game.SaveDataFile));
    }

    [Fact]
    public void ConsoleUseDuringAnAttemptIsAnnouncedAndTheRunCannotBeSubmitted()
    {
        using GameRun game = new();

        // The console command comes mid-attempt, between two stretches of movement.
        string output = game.Play([.. GameRun.Play(1), "move 1 -1", "frames 40", "console ct_look", "frames 2", "screen",
            "move 1 -1", "frames 40", "move 1 0", "frames 53", "move 0 0", "frames 30", "quit"]);

        Assert.Contains("The console was used during this attempt.", output);
        Assert.Contains("debug features used: ConsoleUsed", game.Log);
        Assert.Contains("Submittable: false", File.ReadAllText(game.SaveDataFile));
    }

    [Fact]
    public void AnotherModLoadedIsWarnedAbout()
    {
        using GameRun game = new();
        // A folder with a minimal everest.yaml, linked into Mods, makes the game load a second
        // mod.
        string other = Path.Combine(game.Folder, "OtherMod");
        Directory.CreateDirectory(other);
        File.WriteAllText(Path.Combine(other, "everest.yaml"), "- Name: OtherMod\n  Version: 1.0.0\n");
        Directory.CreateSymbolicLink(Path.Combine(game.Mods, "OtherMod"), other);

        string output = game.Play(["frames 10", "press MenuDown", "press MenuConfirm", "frames 60", "screen", "quit"]);

        Assert.Contains("OtherMod", output);
    }
}

// The rules recorded runs are checked by, on replays built by hand.
public class ReplayRuleTests
{
    /// <summary>
    /// Index 1 picks the shrine trial from the campaign file.
    /// </summary>
    private static readonly Trial Shrine = TrialFile.ParseCampaign(
        File.ReadAllText(Path.Combine(Paths.Root, "ClimbTrials", "TrialGrounds.json")), "TrialGrounds.json").Trials[1];

    // A clean run of the shrine trial: n frames from its spawn, played at real speed.
    private static Replay Run(int frames)
    {
        // The header's Ticks and WallMilliseconds grow with the frame count: for 120 frames,
        // 20,400,000 ticks and 2000 ms.
        Replay replay = new()
        {
            TrialId = Shrine.Id,
            TrialHash = Replay.ShortTrialHash(Shrine.DefinitionHash),
            CelesteVersion = "1.4.0.0",
            Language = "english",
            RawDeltaTime = 1 / 60f,
            Ticks = frames * 170000L,
            WallMilliseconds = frames * 1000L / 60,
            Modules = [new ModuleRef("Celeste", "1.4.0.0"), new ModuleRef("Everest", "1.5000.0"), new ModuleRef("ClimbTrials", "1.0.0")],
        };
        // Frame i sits 1.5 * i right of spawn, so frame 0 is exactly at spawn, and every frame is
        // marked LevelUpdated so none counts as frozen.
        for (int i = 0; i < frames; i++)
            replay.Frames.Add(new InputFrame { HasPlayer = true, Position = Shrine.Run.Spawn + new Microsoft.Xna.Framework.Vector2(1.5f * i, 0), MoveX = 1, Flags = FrameFlags.LevelUpdated });
        return replay;
    }

    [Fact]
    public void ACleanRunPassesAndALongOneReadsBackWhole()
    {
        // 3000 frames, 50 seconds at 60 per second, also test that a long replay round-trips.
        Replay replay = Run(3000);

        // The second Check call only builds the failure message.
        Assert.True(ReplayValidator.Check(replay, Shrine).Passes, ReplayValidator.Check(replay, Shrine).Describe());
        Assert.Equal(replay.Frames, Replay.FromBytes(replay.ToBytes()).Frames);
    }

    [Fact]
    public void EachBrokenRuleRejectsTheRun()
    {
        // Each change gets a fresh 120-frame run, so every verdict tests one broken rule alone.
        string Verdict(Action<Replay> change)
        {
            Replay replay = Run(120);
            change(replay);
            return ReplayValidator.Check(replay, Shrine).Describe();
        }

        // 120 frames at 60 per second need about 2000 ms, so 200 ms fails.
        Assert.Contains("real time 200 ms is too short for 120 frames", Verdict(replay => replay.WallMilliseconds = 200));
        Assert.Contains("first frame is at", Verdict(replay => replay.Frames[0] = replay.Frames[0] with { Position = new(0, 0) }));
        Assert.Contains("mods outside the allowlist: OtherMod", Verdict(replay => replay.Modules.Add(new ModuleRef("OtherMod", "1.0"))));
        Assert.Contains("debug features used: ConsoleUsed", Verdict(replay => replay.DebugCauses = DebugCause.ConsoleUsed));
        // One extra frame's worth of ticks makes the header disagree with the frames.
        Assert.Contains("header time", Verdict(replay => replay.Ticks += 170000L));
        // A frame marked frozen must leave the player as it was.
        Assert.Contains("frame 10 is marked frozen", Verdict(replay => replay.Frames[10] = replay.Frames[10] with { Flags = FrameFlags.None }));
    }
}
