using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

/// <summary>A chapter's pair of colors: a dark one for fills and a light one for the text drawn over them.</summary>
public readonly record struct ChapterTint(Color Dark, Color Light);

/// <summary>The colors a chapter claims across the panel's cards and the rest of its menus. Each chapter has two: a <b>dark</b> one, tinted into
/// the card's fill behind its title and behind a button while it's highlighted, and a <b>light</b> one for that same text itself, which reads better
/// there than the raw text color would.</summary>
public static class Colors
{
    static ChapterTint Tint(string dark, string light) => new(Calc.HexToColor(dark), Calc.HexToColor(light));

    public static readonly Color Warning = Calc.HexToColor("f0777a");

    public static readonly Color DimText = Color.LightGray;

    // The two ends of a time delta, faster and slower, and their dimmed forms.
    public static readonly Color Faster = Calc.HexToColor("6ded87");
    /// <summary>
    /// Slower is the same color value as Warning.
    /// </summary>
    public static readonly Color Slower = Calc.HexToColor("f0777a");
    public static readonly Color FasterDim = Calc.HexToColor("b4ecc2");
    public static readonly Color SlowerDim = Calc.HexToColor("f7b8b9");

    /// <summary>
    /// Keyed by AreaKey.ID; chapters 0, 1, 7 and 8 share one pair.
    /// </summary>
    static readonly Dictionary<int, ChapterTint> Chapters = new()
    {
        [0] = Tint("060c11", "acb0a4"),
        [1] = Tint("060c11", "acb0a4"),
        [2] = Tint("05070e", "6a8480"),
        [3] = Tint("0a0006", "e0a24e"),
        [4] = Tint("100207", "c684d9"),
        [5] = Tint("05070e", "ad57a1"),
        [6] = Tint("081453", "d1ecd2"),
        [7] = Tint("060c11", "acb0a4"),
        [8] = Tint("060c11", "acb0a4"),
        [9] = Tint("070705", "c6c1b4"),
        [10] = Tint("1e1d3d", "d0d3d9"),
    };

    /// <summary>
    /// Any chapter ID not listed gets black fills with white text.
    /// </summary>
    static readonly ChapterTint DefaultTint = Tint("000000", "ffffff");

    /// <summary>
    /// Only the ID is read, so every side of a chapter gets the same colors.
    /// </summary>
    public static ChapterTint ForChapter(AreaKey area) =>
        Chapters.TryGetValue(area.ID, out var tint) ? tint : DefaultTint;
}
