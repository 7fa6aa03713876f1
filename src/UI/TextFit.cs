/*
 * Computes shrink factors so text fits a width without ever being enlarged.
 */
using System;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

//  font sizing utilities
public static class TextFit
{
    public const int NameFullChars = 10;

    public static float Scale(string text, float maxWidth, float floor = 0f)
    {
        float width = ActiveFont.Measure(text).X;
        // Text that fits keeps scale 1; otherwise the ratio maxWidth/width is used, never below
        // floor.
        return width <= maxWidth ? 1f : Math.Max(floor, maxWidth / width);
    }

    public static float FitName(string line, string name, float floor)
    {
        if (name.Length <= NameFullChars)
        {
            return 1f;
        }

        // The box is the line's width with the name cut to ten characters, so longer names shrink
        // to that width.
        float boxWidth = ActiveFont.Measure(line.Replace("{0}", name[..NameFullChars])).X;
        return Scale(line.Replace("{0}", name), boxWidth, floor);
    }
}
