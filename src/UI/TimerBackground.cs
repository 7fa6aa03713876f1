using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

//  fun look: Strawberry counter texture
public static class TimerBackground
{
    public const string Texture = "strawberryCountBG";

    // scales to the column's height, blacks out what the stretch leaves over
    public static void Draw(float top, float height, float width)
    {
        MTexture texture = GFX.Gui[Texture];
        // Fits the texture to the given height: a texture 100 high in a 50 column scales by 0.5.
        float scale = height / texture.Height;
        // Bleed is the width the scaled texture leaves uncovered. The texture is drawn from x =
        // bleed and the left part is filled black. When bleed is zero or less, no rect is drawn.
        float bleed = width - texture.Width * scale;
        if (bleed > 0f)
        {
            // The extra 2 runs under the texture's left edge, so no gap shows between rect and
            // texture.
            Monocle.Draw.Rect(0f, top, bleed + 2f, height, Color.Black);
        }

        texture.Draw(new Vector2(bleed, top), Vector2.Zero, Color.White, scale);
    }
}
