/*
 * Draws the ghost block each frame from RunManager.Comparison: a headline box naming the ghost
 * with its total time, and beneath it a box with the running total delta and its latest change.
 * Text and widths are cached and rebuilt only when the ghost's replay reference or a delta value
 * changes. Nothing draws while GhostBlockVisible is false or no comparison exists.
 */
using System;
using Celeste.Mod.ClimbTrials.Online;
using Celeste.Mod.ClimbTrials.Replays;
using Celeste.Mod.ClimbTrials.Runs;
using Celeste.Mod.ClimbTrials.UI;
using Monocle;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.ClimbTrials.Entities;

// The ghost comparison block: a headline naming the ghost with its time in the top box, and the
// running delta with its latest change beneath it.
[Tracked(false)]
public class GhostDeltaDisplay : Entity
{
    private const float HeadlineLeft = 16f;
    private const float HeadlineRightPad = 24f;
    private const float HeadlineTextBottom = 27f;
    private const float HeadlineScale = 0.45f;
    private const float NameMinFit = 0.65f;
    private const float DeltaTextBottom = 35f;
    private const float DeltaScale = 0.6f;
    private const float DeltaLeft = 16f;
    private const float DeltaBackgroundWidth = 231f;
    private const float DeltaChangeScale = 0.4f;
    private const float DeltaChangeStroke = 1.5f;
    private const float DeltaChangeGap = 10f;

    /// <summary>
    /// The headline time at 0.45 scale with a 1.7 stroke.
    /// </summary>
    private static readonly TimeStyle HeadlineTime = TimeText.Hud.At(HeadlineScale) with { Stroke = 1.7f };

    // The delta, and its change drawn smaller behind it.
    private static readonly TimeStyle DeltaStyle = TimeText.Hud.At(DeltaScale);
    private static readonly TimeStyle DeltaChangeStyle = TimeText.Hud.At(DeltaChangeScale) with { Stroke = DeltaChangeStroke };

    private Replay headlineGhost;
    private string words;
    private float wordsScale;
    private string ghostTime;
    private float ghostTimeLeft;
    private float headlineWidth;
    /// <summary>
    /// Nullable so that the first render always formats, since null never equals a long value.
    /// </summary>
    private long? shownDelta;
    private string deltaText;
    private float deltaWidth;
    private long? shownDeltaChange;
    private string deltaChangeText;

    public GhostDeltaDisplay()
    {
        Tag = Tags.HUD | Tags.Persistent;
    }

    public override void Render()
    {
        SplitComparison comparison = RunManager.Comparison;
        if (!RunManager.GhostBlockVisible || comparison == null)
        {
            // No ghost being compared, or the block is hidden.
            return;
        }

        float top = RunHudLayout.GhostBlockTop;

        RenderHeadline(comparison.Ghost.Replay, top);
        // The delta box starts BackgroundOverlap above the bottom of the headline box, so the two
        // backgrounds overlap.
        RenderDelta(comparison.TotalDelta, comparison.DeltaChange, top + RunHudLayout.HeadlineHeight - RunHudLayout.BackgroundOverlap);
    }

    private void RenderHeadline(Replay ghost, float top)
    {
        // A reference check: a different Replay object rebuilds the headline even if its contents
        // are the same.
        if (!ReferenceEquals(ghost, headlineGhost))
        {
            BuildHeadline(ghost);
        }
        TimerBackground.Draw(top, RunHudLayout.HeadlineHeight, headlineWidth);
        float textBottomY = top + HeadlineTextBottom;
        float wordsBottomY = textBottomY - 7.2f;
        TextOutline.DrawDim(words, new Vector2(HeadlineLeft, wordsBottomY + HeadlineLeft * wordsScale), new Vector2(0f, 1f), wordsScale);
        TimeText.Draw(new Vector2(ghostTimeLeft, textBottomY), ghostTime, HeadlineTime, Colors.DimText);
    }

    private void BuildHeadline(Replay ghost)
    {
        headlineGhost = ghost;
        // A personal best is named as such; any other ghost wears its owner's name.
        string name = ghost.IsPersonalBest ? Dialog.Clean("climbtrials_pb")
            : Identity.NameOf(ghost);
        if (string.IsNullOrEmpty(name))
        {
            name = Dialog.Clean("climbtrials_unnamed_ghost");
        }
        string versus = Dialog.Get("climbtrials_ghost_versus");
        // The name replaces the {0} placeholder in the dialog string.
        words = versus.Replace("{0}", name);
        // Computed once per ghost, from the template and the name, with 0.65 passed to FitName.
        wordsScale = HeadlineScale * TextFit.FitName(versus, name, NameMinFit);
        ghostTime = TimeText.Format(ghost.Ticks);
        float spaceWidth = ActiveFont.Measure(" ").X * HeadlineScale;
        // The time starts one headline-scale space after the end of the scaled words.
        ghostTimeLeft = HeadlineLeft + ActiveFont.Measure(words).X * wordsScale + spaceWidth;
        // The box reaches the end of the time plus 24 pixels of padding.
        headlineWidth = ghostTimeLeft + TimeText.Width(ghostTime, HeadlineTime) + HeadlineRightPad;
    }

    private void RenderDelta(long delta, long change, float top)
    {
        if (delta != shownDelta)
        {
            shownDelta = delta;
            deltaText = TimeText.FormatDelta(delta);
            deltaWidth = TimeText.Width(deltaText, DeltaStyle);
        }
        if (change != shownDeltaChange)
        {
            shownDeltaChange = change;
            deltaChangeText = TimeText.FormatDelta(change);
        }
        TimerBackground.Draw(top, RunHudLayout.DeltaHeight, DeltaBackgroundWidth);
        float deltaY = top + DeltaTextBottom;
        // Negative delta means ahead of the ghost and uses the Faster colour; zero stays white.
        Color colour = delta < 0 ? Colors.Faster : (delta > 0 ? Colors.Slower : Color.White);
        TimeText.Draw(new Vector2(DeltaLeft, deltaY), deltaText, DeltaStyle, colour);
        float changeY = deltaY - 9.6f;
        // Placed 10 pixels after the cached delta width, so it moves only when the delta text
        // changes.
        float changeLeft = DeltaLeft + deltaWidth + DeltaChangeGap;
        Color changeColour = change < 0 ? Colors.FasterDim : (change > 0 ? Colors.SlowerDim : Colors.DimText);
        TimeText.Draw(new Vector2(changeLeft, changeY + 6.4f), deltaChangeText,
            DeltaChangeStyle, changeColour);
    }
}
