/*
 * Draws the run's conditions column in the HUD, starting at RunHudLayout.ConditionsY and stepping
 * down once for each section it draws, so absent sections leave no gap. Each counter pairs an icon
 * scaled to IconHeight with "taken/required" text drawn in the watcher's language.
 */
using System.Collections.Generic;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Replays;
using Celeste.Mod.ClimbTrials.Runs;
using Celeste.Mod.ClimbTrials.UI;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Entities;

/// <summary>
/// The run's conditions column: the modifier icons on one line, then the waypoint, strawberry and summit gem counters
/// for whatever the run requires.
/// </summary>
[Tracked(false)]
public class RunInfoDisplay : Entity
{
    private const float ModifierListX = 18f;
    private const float ModifierListGap = 10f;
    private const float ModifierListHeight = 54f;
    private const string WaypointIcon = "ClimbTrials/Edited/Waypoint_Icon";
    private const string StrawberryIcon = "collectables/strawberry";
    private const string GrablessIcon = "ClimbTrials/Edited/mod_grabless";
    private const string NoRefillsIcon = "ClimbTrials/Edited/mod_norefills";
    private const string SummitGemSprite = "collectables/summitgems/0/gem";

    /// <summary>
    /// This array is indexed directly by the run's dash count.
    /// </summary>
    private static readonly string[] DashIcons =
    {
        "ClimbTrials/Edited/mod_dashless",
        "ClimbTrials/Edited/mod_dash1",
        "ClimbTrials/Edited/mod_dash2"
    };

    public RunInfoDisplay()
    {
        Tag = Tags.HUD | Tags.Persistent;
    }

    public override void Render()
    {
        Trial? trial = RunManager.Trial;

        // The method returns before switching language, so there is nothing to restore here.
        if (trial is null || RunManager.Run is null || GhostComparisons.Showing)
            return;

        Replayer.UseWatcherLanguage();

        RunDefinition run = trial.Run;
        RunProgress progress = RunManager.Progress;
        float y = RunHudLayout.ConditionsY;

        if (run.HasModifiers)
        {
            // Modifier icons run left to right. Each draw returns the left edge for the next one.
            float x = ModifierListX;

            if (run.Grabless)
                x = DrawModifierIcon(GFX.Gui[GrablessIcon], x, y);

            if (run.NoRefills)
                x = DrawModifierIcon(GFX.Gui[NoRefillsIcon], x, y);

            // The dash icon comes last, so the returned left edge is not needed.
            if (run.Dashes is { } dashes)
                DrawModifierIcon(GFX.Gui[DashIcons[dashes]], x, y);

            // The modifier line advances by 54 instead of RowHeight.
            y += ModifierListHeight;
        }

        if (run.Waypoints.Count > 0)
        {
            DrawIcon(GFX.Gui[WaypointIcon], y);
            DrawText($"{progress.WaypointsTaken}/{run.Waypoints.Count}", y);
            y += RunHudLayout.RowHeight;
        }

        if (run.RequiredStrawberries > 0)
        {
            DrawIcon(GFX.Gui[StrawberryIcon], y);
            DrawText($"{progress.Strawberries}/{run.RequiredStrawberries}", y);
            y += RunHudLayout.RowHeight;
        }

        if (run.RequiredSummitGems > 0)
        {
            // The first frame of the gem sprite serves as the icon. If there are no frames, only
            // the text is drawn.
            List<MTexture> gemFrames = GFX.Game.GetAtlasSubtextures(SummitGemSprite);
            if (gemFrames.Count > 0)
                DrawIcon(gemFrames[0], y);
            // This is the last section, so y isn't advanced.
            DrawText($"{progress.SummitGems}/{run.RequiredSummitGems}", y);
        }

        Replayer.UseReplayLanguage();
    }

    private static float DrawModifierIcon(MTexture texture, float left, float top)
    {
        // Icons are scaled to IconHeight. A texture 32 tall and 24 wide scales by 1.5 to a width
        // of 36, and the next icon starts 46 further right.
        float scale = RunHudLayout.IconHeight / texture.Height;
        float width = texture.Width * scale;
        Vector2 center = new(left + width / 2f, top + RunHudLayout.RowHeight / 2f);

        texture.DrawCentered(center, Color.White, scale);
        return left + width + ModifierListGap;
    }

    private static void DrawIcon(MTexture texture, float top)
    {
        float scale = RunHudLayout.IconHeight / texture.Height;
        Vector2 center = new(RunHudLayout.IconX, top + RunHudLayout.RowHeight / 2f);

        texture.DrawCentered(center, Color.White, scale);
    }

    private static void DrawText(string text, float top)
    {
        // The text is anchored at its left edge at TimeX and centered vertically on the row.
        TextOutline.Draw(text, new(RunHudLayout.TimeX, top + RunHudLayout.RowHeight / 2f), new(0f, 0.5f), RunHudLayout.TimeScale, Color.White);
    }
}
