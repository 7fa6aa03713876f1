/*
 * Bundles how a time string is drawn; At copies a style with only Scale changed.
 */
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

//  holds the time text customization
public readonly record struct TimeStyle(float Scale, float DigitGap, float Stroke, float FractionScale,
    bool RoundStroke = false)
{
    public TimeStyle At(float scale) => this with { Scale = scale };
}
