using System;

namespace Celeste.Mod.ClimbTrials.Runs;

// The run state machine the screens observe: idle, countdown, running, finished.
public sealed class Attempt
{
    public AttemptState State { get; private set; }
    public long ElapsedTicks { get; private set; }

    /// <summary>
    /// The countdown keeps ElapsedTicks; only Start and Reset zero it.
    /// </summary>
    public void BeginCountdown() => State = AttemptState.Countdown;

    // Resets and starts counting.
    public void Start()
    {
        ElapsedTicks = 0;
        State = AttemptState.Running;
    }

    public void Finish() => State = AttemptState.Finished;

    // Puts back a state and elapsed time saved earlier.
    public void Restore(AttemptState state, long elapsedTicks)
    {
        State = state;
        ElapsedTicks = elapsedTicks;
    }

    // Advances only while running, by the raw frame time it is given.
    public void Tick(float rawDeltaSeconds)
    {
        if (State == AttemptState.Running)
            ElapsedTicks += SecondsToTicks(rawDeltaSeconds);
    }

    // Rounds to whole milliseconds, counted in TimeSpan ticks.
    public static long SecondsToTicks(float seconds) =>
        (long) (seconds * 1000f + .5) * TimeSpan.TicksPerMillisecond;

    public void Reset()
    {
        ElapsedTicks = 0;
        State = AttemptState.Idle;
    }
}
