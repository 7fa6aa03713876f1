/*
 * Runs the mod's own campaign parser and replay format with no game running. The shipped
 * TrialGrounds.json must parse to its three trials. An edited copy must be refused with a message
 * naming the file, the trial and the field. A replay must read back from its own bytes unchanged.
 */
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Replays;

namespace ClimbTrials.Tests;

// The campaign text and the replay file, read and written by the mod's own code.
public class FormatTests
{
    /// <summary>
    /// An expression-bodied property, so every use reads the file again; the tests rely on the
    /// shipped file's exact text, spacing included.
    /// </summary>
    private static string Shipped => File.ReadAllText(Path.Combine(Paths.Root, "ClimbTrials", "TrialGrounds.json"));

    [Fact]
    public void ShippedCampaignParses()
    {
        Campaign campaign = TrialFile.ParseCampaign(Shipped, "TrialGrounds.json");

        Assert.Equal("grounds", campaign.Id);
        Assert.Equal(["t01", "t02", "t03"], campaign.Trials.Select(trial => trial.Id));
        // Trials[2] is t03, which the shipped file gives the Jump intro; PlayTests swaps that same
        // text for Transition.
        Assert.Equal(Celeste.Player.IntroTypes.Jump, campaign.Trials[2].Run.IntroType);
    }

    [Fact]
    public void CampaignWithABadFieldIsRefusedWithItsPlace()
    {
        // Replace needs the exact "difficulty": "Hard" spacing; if it matched nothing, the text
        // would stay valid and Assert.Throws would fail.
        string broken = Shipped.Replace("\"difficulty\": \"Hard\"", "\"difficulty\": \"Easy\"");

        var refused = Assert.Throws<TrialFileException>(() => TrialFile.ParseCampaign(broken, "broken.json"));

        // The message pins t02 as the trial that held Hard, and names the three values the parser
        // accepts.
        Assert.Equal("broken.json: trial 't02', field 'difficulty': expected Normal, Hard or Expert", refused.Message);
    }

    [Fact]
    public void ReplayReadsBackAsWritten()
    {
        Replay replay = new()
        {
            TrialId = "t01",
            TrialHash = new byte[8],
            CelesteVersion = "1.4.0.0",
            Language = "english",
            IntroType = Celeste.Player.IntroTypes.Respawn,
            RawDeltaTime = 1 / 60f,
            LoadSeed = 7,
            RunSeed = 11,
            Ticks = 3 * 170000L,
        };
        // Three frames at x 40, 41.5 and 43, with Dash held only in the middle one, so a lost,
        // merged or reordered frame changes the list.
        for (int i = 0; i < 3; i++)
            replay.Frames.Add(new InputFrame
            {
                HasPlayer = true,
                Position = new(40 + 1.5f * i, 160),
                MoveX = 1,
                Held = i == 1 ? Actions.Dash : Actions.None,
                Flags = FrameFlags.LevelUpdated,
            });

        Replay back = Replay.FromBytes(replay.ToBytes());

        Assert.Equal(replay.TrialId, back.TrialId);
        Assert.Equal(replay.Ticks, back.Ticks);
        Assert.Equal(replay.IntroType, back.IntroType);
        // Only the id, ticks, intro type and frames are compared; the other header fields are
        // written but not checked here.
        Assert.Equal(replay.Frames, back.Frames);
    }
}
