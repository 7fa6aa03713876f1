using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Runs;
using Microsoft.Xna.Framework;

namespace ClimbTrials.Tests;

// J19 and J21: the mod's console commands, run from the game's debug console, the mouse placing.
public class ConsoleTests
{
    [Fact]
    public void LookPrintsTheRoomsLookAndTheCameraTriggerThePlayerIsIn()
    {
        using GameRun game = new();
        game.Campaign(GameRun.ShippedCampaign.Replace("\"introType\": \"Jump\"", "\"introType\": \"Jump\", \"bloomBaseAdd\": 0.5, \"lightingAlphaAdd\": 0.25"));

        string output = game.Play(["console ct_look", .. GameRun.Play(2), "console ct_look", "quit"]);

        Assert.Contains("[console] not in a level", output);
        // Trial 3 starts in the hall, inside its camera offset trigger, which moves the camera.
        Assert.Contains("[console] room 'hall', map camera offset (0, 0), level camera offset (0, 1)", output);
        Assert.Contains("[console] bloom base 0.5, strength 1, session add 0.5", output);
        Assert.Contains("[console] lighting base 0, session add 0.25, current 0.25, dark room False", output);
        Assert.Contains("[console] camera triggers: CameraOffsetTrigger at (320, 0) size (96, 184): offset (0, 1), inside", output);
    }

    [Fact]
    public void AnEditedTrialExportsJsonThatLoadsAndPlaysToItsFinish()
    {
        using GameRun game = new();

        // Trial 1 edited in its start room (camera at 0,4; 6 screen pixels a world pixel): a new spawn, a
        // waypoint that keeps the player's place as its spawn, a split dragged out, then entering the hall
        // as the finish.
        string edit = game.Play("frames 10", "console ct_edit t01", "frames 30",
            "console ct_spawn", "mouse 240 888 left",
            "console ct_waypoint", "hold LeftShift", "mouse 1440 360 left", "release LeftShift",
            "console ct_split", "hold LeftButton", "mouse 1200 264", "mouse 1290 450", "release LeftButton", "mouse 1290 450",
            "move 1 0", "frames 200", "move 0 0", "frames 20", "console ct_fin_enter", "console ct_exp t04 Edited", "quit");
        int start = edit.IndexOf("[console] {") + "[console] ".Length;
        string json = edit.Substring(start, edit.IndexOf("\n},", start) + 3 - start);
        // The export ends with a comma: it goes into a campaign's trials, here before the shipped ones.
        string campaign = GameRun.ShippedCampaign.Replace("\"trials\": [", "\"trials\": [" + json);

        Trial edited = TrialFile.ParseCampaign(campaign, "TrialGrounds.json").Trials[0];
        Assert.Equal(new Vector2(40, 152), edited.Run.Spawn);
        Assert.Equal(new WaypointDef("start", new Vector2(240, 64), new Vector2(40, 160), true), edited.Run.Waypoints[2]);
        Assert.Equal(new SplitRect("start", new Rectangle(200, 48, 16, 32)), Assert.Single(edited.Run.SplitRects));
        Assert.Equal(("hall", FinishKind.RoomEnter), (edited.Run.FinishRoom, edited.Run.FinishKind));

        game.Campaign(campaign);
        string output = game.Play([.. GameRun.Play(0), "state", "move 1 0", "frames 40", "move 1 -1", "frames 60", "move 1 0", "frames 100", "move 0 0", "frames 400", "screen", "quit"]);

        Assert.Contains("player 40,152", output);
        Assert.Contains("text  (64,133) 3/3", output);
        Assert.Contains("text  (700,470) 0:03", output);
        Assert.Contains("t04:", File.ReadAllText(game.SaveDataFile));
    }
}
