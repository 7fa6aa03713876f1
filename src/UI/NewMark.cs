using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

// The NEW! flag a row draws next to something the player has not seen yet.
public static class NewMark
{
    private const float Scale = 0.8f;
    private const float Gap = 16f;

    // Just past where the words end.
    public static void Draw(Vector2 textEnd, float alpha)
    {
        // Justified left and vertically centered, so the flag starts Gap past the words on their
        // midline.
        GFX.Gui["areas/new"].DrawJustified(
            textEnd + new Vector2(Gap, 0f),
            new Vector2(0f, 0.5f),
            Color.White * alpha,
            Scale
        );
    }
}
