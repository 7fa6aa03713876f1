/*
 * Draws one finish cell as a checkerboard of 4-pixel squares in the chapter's light and dark tints
 * at 0.75 alpha. While the attempt is Finished, both tints move a quarter of the way towards gold.
 */
using System;
using Celeste.Mod.ClimbTrials.Runs;
using Celeste.Mod.ClimbTrials.UI;
using Monocle;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.ClimbTrials.Entities;

// One entity per finish cell: the cell is a rendered checkerboard of the chapter's colours,
// tinted towards gold once the attempt has finished.
public class FinishZoneDisplay : Entity
{
    private const int Cell = 4;
    private const float BoardAlpha = 0.75f;
    private const float FinishedGold = 0.25f;
    private readonly int width;
    private readonly int height;
    /// <summary>
    /// Read when the entity is constructed, so a run must exist at that moment.
    /// </summary>
    private readonly ChapterTint tint = Colors.ForChapter(RunManager.Run.Area);

    public FinishZoneDisplay(Rectangle worldRect)
    {
        Position = worldRect.Location.ToVector2();
        width = worldRect.Width;
        height = worldRect.Height;
        Depth = 2001;
    }

    public override void Render()
    {
        base.Render();
        bool finished = RunManager.Attempt.State == AttemptState.Finished;
        Color light = (finished ? Color.Lerp(tint.Light, Color.Gold, FinishedGold) : tint.Light) * BoardAlpha;
        Color dark = (finished ? Color.Lerp(tint.Dark, Color.Gold, FinishedGold) : tint.Dark) * BoardAlpha;
        for (int dy = 0; dy < height; dy += Cell)
        {
            for (int dx = 0; dx < width; dx += Cell)
            {
                // Edge squares are clipped; a 10-wide cell gives squares at 0, 4 and 8, the last
                // only 2 wide, and column plus row parity picks the tint.
                Draw.Rect(X + dx, Y + dy, Math.Min(Cell, width - dx), Math.Min(Cell, height - dy),
                    (dx / Cell + dy / Cell) % 2 == 0 ? light : dark);
            }
        }
    }
}
