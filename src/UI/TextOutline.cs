/*
 * Draws outlined text in three ways: the font's own outline with stroke 2, a thinner dim variant,
 * and a round outline built from sixteen offset copies. Every stroke colour comes from StrokeFor,
 * so outlines fade along with the text.
 */
using System;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

//  for text outline
public static class TextOutline
{
    public const float DimStroke = 1.7f; // below its 2 at faint opacity

    public static Color StrokeFor(Color color)
    {
        float alpha = color.A / 255f;
        // The stroke's opacity is the square of the text alpha, so the outline fades faster than
        // the fill; for example, alpha 0.5 gives a stroke at 0.25.
        return Color.Black * (alpha * alpha);
    }

    public static void Draw(string text, Vector2 position, Vector2 justify, float scale, Color color)
    {
        ActiveFont.DrawOutline(text, position, justify, Vector2.One * scale, color,
            2f, StrokeFor(color));
    }

    /// <summary>
    /// Uses Colors.DimText scaled by alpha as the fill.
    /// </summary>
    public static void DrawDim(string text, Vector2 position, Vector2 justify, float scale, float alpha = 1f) =>
        DrawDim(text, position, justify, scale, Colors.DimText * alpha);

    public static void DrawDim(string text, Vector2 position, Vector2 justify, float scale, Color color)
    {
        ActiveFont.DrawOutline(text, position, justify, Vector2.One * scale, color,
            DimStroke, StrokeFor(color));
    }

    public static void DrawRoundOutline(string text, Vector2 position, Vector2 justify, Vector2 scale,
        Color color, float stroke, Color strokeColor)
    {
        DrawRoundOutline(ActiveFont.Font, ActiveFont.BaseSize,
            text, position, justify, scale, color, stroke, strokeColor);
    }

    public static void DrawRoundOutline(PixelFont font, float baseSize, string text, Vector2 position,
        Vector2 justify, Vector2 scale, Color color, float stroke, Color strokeColor)
    {
        // Sixteen copies are drawn in strokeColor, each offset by stroke in a different direction
        // around a circle, then the fill is drawn on top, giving a rounded outline.
        const int points = 16; // every 22.5° around
        for (int i = 0; i < points; i++)
        {
            Vector2 offset = Calc.AngleToVector(i * MathF.PI * 2f / points, stroke);
            font.Draw(baseSize, text, position + offset, justify, scale, strokeColor);
        }

        font.Draw(baseSize, text, position, justify, scale, color);
    }
}
