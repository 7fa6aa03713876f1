using System;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

// A shared timing for two faces moving together: how long the transition runs,
// how long the leaving face takes to go, and how long the arriving one takes to
// land at the end of it.
public readonly record struct Transition(float Duration, float OutSeconds, float InSeconds)
{
    /// <summary>
    /// With (0.35, 0.2, 0.2) the arrival starts at 0.15s.
    /// </summary>
    public float InStart => Duration - InSeconds;

    // How far a leaving face has faded at this time.
    public float Leaving(float elapsed)
    {
        return Gentle(OutProgress(elapsed));
    }

    // How far an arriving face has faded in at this time.
    public float Arriving(float elapsed)
    {
        return Gentle(InProgress(elapsed));
    }

    public float LeavingMove(float elapsed) => Ease.CubeIn(OutProgress(elapsed));

    public float ArrivingMove(float elapsed) => Ease.CubeOut(InProgress(elapsed));

    /// <summary>
    /// Clamped so times outside a face's window hold it at 0 or 1.
    /// </summary>
    private float OutProgress(float elapsed) => Math.Clamp(elapsed / OutSeconds, 0f, 1f);

    private float InProgress(float elapsed) =>
        Math.Clamp((elapsed - InStart) / InSeconds, 0f, 1f);

    // The linear ramp blended half and half with Ease.SineInOut.
    private static float Gentle(float ease)
    {
        // Keeps 0 at 0, 0.5 at 0.5 and 1 at 1, with a softer start and end than a plain ramp.
        return (ease + Ease.SineInOut(ease)) / 2f;
    }
}
