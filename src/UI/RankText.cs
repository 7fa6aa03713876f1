/*
 * Draws a rank as "#N" centred on a point, or nothing when rank is null, shrinking anything wider
 * than "#400" to that width.
 */
using Celeste.Mod.ClimbTrials.Content;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

//  shows ranking position ("#8")
public static class RankText
{
    private const string WidestOnMedal = "#400";

    public static string Format(int rank) => $"#{rank}";

    public static void Draw(int? rank, Vector2 center, float alpha)
    {
        if (rank is not { } value)
        {
            return;
        }

        string text = Format(value);
        // For example, #1234 measures wider than #400, so its scale is their width ratio.
        float scale = TextFit.Scale(text, ActiveFont.Measure(WidestOnMedal).X);
        Color faint = Color.White * alpha;
        TextOutline.Draw(text, center, new Vector2(0.5f, 0.5f), RowLayout.RankScale * scale, faint);
    }
}
