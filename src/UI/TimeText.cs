using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

//  time formatting and sizing
public static class TimeText
{
    public const float SignGap = 4f;
    public const float LineBelowBaseline = 16f;
    public const string TypicalTime = "0:00.000";

    /// <summary>
    /// Zero means not yet measured. All four are filled together on first use.
    /// </summary>
    private static float numberWidth;
    private static float spacerWidth;
    private static float signWidth; // the wider of '+' and '-'
    private static float numberHeight;

    // thin, since it spans; floored so a dense track still reads
    public static readonly TimeStyle SmallHud = new(0.4f, DigitGap: 1f, Stroke: 1.35f, 0.85f);

    // the track column defaults
    public static readonly TimeStyle Hud = new(1f, DigitGap: 4f, Stroke: 2f, 0.7f);

    // the hold screen's big timer
    public static readonly TimeStyle Large = new(2.8f, DigitGap: 0f, Stroke: 3.5f, 0.7f, RoundStroke: true);

    /// <summary>
    /// Under an hour this gives "m:ss.fff", so 75.4321 s shows as "1:15.432". From an hour up it
    /// gives "h:mm:ss.fff".
    /// </summary>
    public static string Format(long ticks)
    {
        TimeSpan time = TimeSpan.FromTicks(ticks);
        return time.ToString(time.TotalHours >= 1 ? @"h\:mm\:ss\.fff" : @"m\:ss\.fff");
    }

    /// <summary>
    /// Zero gets '+'. Under a minute the seconds are not padded: -1234 ms gives "-1.234". From a
    /// minute up it gives "-1:15.500"-style text. Math.Abs throws OverflowException for
    /// long.MinValue.
    /// </summary>
    public static string FormatDelta(long ticks)
    {
        char sign = ticks < 0 ? '-' : '+';
        var magnitude = TimeSpan.FromTicks(Math.Abs(ticks));

        if (magnitude.TotalMinutes >= 1)
        {
            return sign + Format(Math.Abs(ticks));
        }

        return $"{sign}{(int)magnitude.TotalSeconds}.{magnitude.Milliseconds:000}";
    }

    /// <summary>
    /// Converted to local time before taking the date, so the day shown follows the player's time
    /// zone.
    /// </summary>
    public static string FormatDate(DateTime utc) =>
        utc.ToLocalTime().ToString("yyyy-MM-dd");

    /// <summary>
    /// 65 gives "1:05"; 3725 gives "1:02:05".
    /// </summary>
    public static string FormatSeconds(int seconds)
    {
        TimeSpan time = TimeSpan.FromSeconds(seconds);
        return time.ToString(time.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss");
    }

    private static void MeasureFontWidth()
    {
        if (numberWidth > 0)
        {
            return;
        }

        // measured once from the english font; the widest digit sets the column
        PixelFont face = Dialog.Languages["english"].Font;
        PixelFontSize bySize = face.Get(Dialog.Languages["english"].FontFaceSize);
        numberWidth = "0123456789".Max(character => bySize.Measure(character.ToString()).X);
        spacerWidth = bySize.Measure(":").X;
        signWidth = Math.Max(bySize.Measure("+").X, bySize.Measure("-").X);
        numberHeight = bySize.Measure("0").Y;
    }

    private static bool IsSign(char character) =>
        character is '+' or '-';

    // space a character occupies: signs claim their measured ink (plus the fraction's
    // 4px gap) so the sign always clears the digit it replaces and never bleeds
    private static float Advance(char character, TimeStyle style) =>
        IsSign(character)
            ? signWidth + style.DigitGap + SignGap
            : (char.IsDigit(character) ? numberWidth : spacerWidth) + style.DigitGap;

    /// <summary>
    /// The '.' and everything after it count at FractionScale, then the whole sum at Scale. With
    /// Hud, each digit after the point takes (numberWidth + 4) × 0.7.
    /// </summary>
    public static float Width(string text, TimeStyle style)
    {
        MeasureFontWidth();
        float unscaled = 0f, fraction = 1f;
        foreach (char character in text)
        {
            if (character == '.') fraction = style.FractionScale;
            unscaled += Advance(character, style) * fraction;
        }

        return unscaled * style.Scale;
    }

    /// <summary>
    /// Uses the height of "0" at Scale only; FractionScale does not lower it.
    /// </summary>
    public static float Height(TimeStyle style)
    {
        MeasureFontWidth();
        return numberHeight * style.Scale;
    }

    // digits-only, sign excluded: the time column holds its size whatever the ghost sends
    public static void DrawHidden(Vector2 baseline, TimeStyle style, Color color) =>
        Draw(baseline, TypicalTime, style, color, digitsAsDashes: true);

    // fixed-width digits like "0:09.931"; with digitsAsDashes each digit is drawn as "-"
    public static void Draw(Vector2 baseline, string text, TimeStyle style, Color color,
        bool digitsAsDashes = false)
    {
        MeasureFontWidth();

        // Must be the same english font measured above, or the glyphs would not fill their fixed
        // slots.
        PixelFont face = Dialog.Languages["english"].Font;
        float faceSize = Dialog.Languages["english"].FontFaceSize;

        float x = baseline.X;
        float y = baseline.Y;
        float fraction = 1f;
        foreach (char character in text)
        {
            if (character == '.')
            {
                fraction = style.FractionScale;
                // With bottom justify, the smaller fraction digits are raised 5 × Scale (5 at Hud)
                // to sit higher.
                y -= 5f * style.Scale;
            }

            float advance = Advance(character, style) * fraction * style.Scale;
            bool isSign = IsSign(character);
            // Digits and separators centre in their slot. Signs right-justify SignGap short of the
            // slot end and extend left.
            var at = isSign
                ? new Vector2(x + advance - SignGap * fraction * style.Scale, y) // hangs on the digit space
                : new Vector2(x + advance / 2f, y);
            var justify = isSign ? new Vector2(1f, 1f) : new Vector2(0.5f, 1f); // wider sign drawn to the left
            var glyphScale = Vector2.One * fraction * style.Scale;
            Color strokeColor = TextOutline.StrokeFor(color);
            // Dashes keep the digit slot widths, so a hidden time takes exactly the width of a
            // real one.
            string draw = digitsAsDashes && char.IsDigit(character) ? "-" : character.ToString();
            if (style.RoundStroke)
            {
                TextOutline.DrawRoundOutline(face, faceSize, draw,
                    at, justify, glyphScale, color, style.Stroke, strokeColor);
            }
            else
            {
                face.DrawOutline(faceSize, draw,
                    at, justify, glyphScale, color, style.Stroke, strokeColor);
            }

            // x moves by the full slot, never the glyph width, so digits stay in columns from one
            // time to the next.
            x += advance;
        }
    }
}
