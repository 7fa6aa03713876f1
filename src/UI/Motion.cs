using System;
using System.Collections;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

// The easings of the moving screens, so their travel and fades read out of one
// place. Everything here runs on the raw clock (Engine.RawDeltaTime).
public static class Motion
{
    // How far a screen travels while it comes in or goes out.
    public const float SlideDistance = 120f;

    // How far a tab's own page drifts with it between tabs.
    public const float PageDistance = 40f;

    // The lowest alpha a page is drawn at.
    public const float PageFadeFloor = 0.15f;

    // How far a screen rises into place as it opens.
    public const float OpenRise = 40f;

    // The fade of the menus opened over a level.
    public const float LevelBackdropDuration = 0.125f;

    // How dark the backdrop of a modal menu goes.
    public const float MenuBackdropAlpha = 0.4f;

    // How far a modal menu dims what is under it at full depth.
    public const float MenuUnderDim = 0.03f;

    // The same, for a board.
    public const float BoardBackdropAlpha = 0.3f;
    /// <summary>
    /// Zero means a board at full cover leaves nothing visible beneath it.
    /// </summary>
    public const float BoardUnderDim = 0f;

    // And over a level.
    public const float LevelMenuBackdropAlpha = 0.6f;
    public const float LevelMenuUnderDim = 0.05f;
    public const float LevelBoardBackdropAlpha = 0.7f;

    /// <summary>
    /// The leave takes the first 0.2s and the arrival the last 0.2s of 0.35s, so the two overlap
    /// from 0.15s to 0.2s.
    /// </summary>
    public static readonly Transition ScreenSlide = new(0.35f, 0.2f, 0.2f);

    // One step between tabs: quicker than the slide the screens use.
    public static readonly Transition PageTurn = new(0.3f, 0.18f, 0.18f);

    public static readonly Transition BoardCover = new(0.35f, 0.2f, 0.2f);

    public static readonly Transition MenuCover = new(0.25f, 0.15f, 0.15f);

    public static readonly Transition LevelBoardOpen = new(0.25f, 0.25f, 0.25f);

    // How far below its resting place a screen still sits at this much arrived.
    public static float Rise(float arrived) => OpenRise * (1f - arrived);

    // An alpha raised onto the floor, so a page never fades out entirely.
    public static float PageAlphaAboveFloor(float alpha) => PageFadeFloor + 0.85f * alpha;

    // The brightness left under a cover that has come this far, down to the floor
    // at full cover.
    public static float DimUnder(float covered, float floor) => 1f - (1f - floor) * covered;

    // A screen sliding away to the side. Returns once the next screen may start
    // coming in; the rest of the leave runs on the host, and done is invoked when
    // it ends.
    public static IEnumerator LeaveScreen(
        Entity host,
        float side,
        Action<float, float> place,
        Action done
    )
    {
        // The caller only waits until InStart (0.15s). After that the host finishes the leave, so
        // the next screen's EnterScreen can overlap it.
        Transition slide = ScreenSlide;

        float elapsed = 0f;
        for (; elapsed < slide.InStart; elapsed += Engine.RawDeltaTime)
        {
            PlaceLeaving(slide, elapsed, side, place);
            yield return null;
        }

        // Elapsed is passed on so the leave resumes at the same instant.
        host.Add(new Coroutine(FinishLeaving(slide, elapsed, side, place, done)));
    }

    private static IEnumerator FinishLeaving(
        Transition slide,
        float elapsed,
        float side,
        Action<float, float> place,
        Action done
    )
    {
        // Ends at OutSeconds rather than Duration, since the leaving face is fully faded by then.
        for (; elapsed < slide.OutSeconds; elapsed += Engine.RawDeltaTime)
        {
            PlaceLeaving(slide, elapsed, side, place);
            yield return null;
        }

        done();
    }

    private static void PlaceLeaving(
        Transition slide,
        float elapsed,
        float side,
        Action<float, float> place
    )
    {
        place(
            side * SlideDistance * slide.LeavingMove(elapsed),
            1f - slide.Leaving(elapsed)
        );
    }

    // A screen sliding in from the side into its place.
    public static IEnumerator EnterScreen(float side, Action<float, float> place)
    {
        Transition slide = ScreenSlide;

        // Starts at InStart, where arrival progress is 0, so there is no dead wait.
        for (float elapsed = slide.InStart; elapsed < slide.Duration; elapsed += Engine.RawDeltaTime)
        {
            place(
                side * SlideDistance * (1f - slide.ArrivingMove(elapsed)),
                slide.Arriving(elapsed)
            );
            yield return null;
        }
    }

    // Two faces changing places: the old one travels off against the direction
    // while fading out, the new one travels in from the direction while fading in.
    // place takes the leaving face's travel and alpha, then the arriving face's.
    public static IEnumerator Slide(
        Transition transition,
        int direction,
        float distance,
        Action<float, float, float, float> place
    )
    {
        for (float elapsed = 0f; elapsed < transition.Duration; elapsed += Engine.RawDeltaTime)
        {
            place(
                -direction * distance * transition.LeavingMove(elapsed),
                1f - transition.Leaving(elapsed),
                direction * distance * (1f - transition.ArrivingMove(elapsed)),
                transition.Arriving(elapsed)
            );
            yield return null;
        }

        // The loop stops short of Duration, so the end state is set exactly here.
        place(-direction * distance, 0f, 0f, 1f);
    }
}
