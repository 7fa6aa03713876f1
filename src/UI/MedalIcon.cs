using Celeste.Mod.ClimbTrials.Content;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

public static class MedalIcon
{
    public readonly record struct Burst(int Count, int ShineCount, float SpeedMax, float LifeMax);

    // Each tier's colour, black for none
    public static Color Tint(Medal medal) => medal switch
    {
        Medal.Bronze => Calc.HexToColor("ab5e24"),
        Medal.Silver => Calc.HexToColor("85aabf"),
        Medal.Gold => Calc.HexToColor("facb32"),
        Medal.Diamond => Calc.HexToColor("12c8ff"),
        Medal.Grandmaster => Calc.HexToColor("ff54b5"),
        _ => Color.Black,
    };

    // How far a tier's text colour is lifted toward white
    private const float TextBrighten = 0.25f;

    // Opacity of a bare badge, also how far the shine is lifted toward white
    private const float NoMedalAlpha = 0.4f;

    public static Color Shine(Medal medal) => Color.Lerp(Tint(medal), Color.White, NoMedalAlpha);

    // Bare text stays white, a tier lifts its tint toward white
    public static Color TextColor(Medal medal) => medal == Medal.None ? Color.White : Color.Lerp(Tint(medal), Color.White, TextBrighten);

    // Particle bursts for an earned tier, none below silver
    public static Burst PickBurst(Medal medal) => medal switch
    {
        Medal.Silver => new(28, 10, 180f, 1.0f),
        Medal.Gold => new(40, 18, 220f, 1.3f),
        Medal.Diamond => new(52, 30, 245f, 1.5f),
        Medal.Grandmaster => new(72, 32, 270f, 1.8f),
        _ => new(0, 0, 0f, 0f),
    };

    // A bare badge is drawn in its black tint, faded
    public static void Draw(Vector2 center, Medal medal, float height, float alpha = 1f)
    {
        var frame = GFX.Gui["collectables/heartgem/3/FakeHeart0000"];
        // Fits the heart frame to the requested height; width follows at the same scale.
        float scale = height / frame.Height;
        // A bare badge at alpha 1 draws black at 0.4 opacity; earned tiers keep full alpha.
        float a = medal == Medal.None ? alpha * NoMedalAlpha : alpha;
        frame.DrawCentered(center, Tint(medal) * a, scale);
    }
}
