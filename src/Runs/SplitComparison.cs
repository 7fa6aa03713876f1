using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Runs;

/// <summary>
/// One split a race has reached: which one, and the race's own clock when it happened.
/// </summary>
public readonly record struct ReachedSplit(SplitKey Key, long Ticks);

/// <summary>
/// Where an attempt stands against the ghost it is racing: the total gap now and how the gap
/// moved at the last split reached. A positive gap means behind the ghost.
/// </summary>
public sealed class SplitComparison
{
    private readonly SplitDetector detector;
    private long? transitionStartTicks;

    public SplitComparison(GhostSplits ghost)
    {
        // The detector follows the ghost's course. The comparison is fixed to one ghost for its
        // lifetime.
        detector = new SplitDetector(ghost.Course);
        Ghost = ghost;
    }

    public GhostSplits Ghost { get; }

    public long TotalDelta { get; private set; }

    /// <summary>The change at the last split the attempt reached.</summary>
    public long DeltaChange { get; private set; }

    public void StartTransition(long ticks) => transitionStartTicks = ticks;

    /// <summary>
    /// Call after each frame's tick so the clock agrees with the position on that frame. Every
    /// split reached this frame is considered. The transition start is forgotten once the
    /// frame is no longer transitioning.
    /// </summary>
    public void CompareAt(Vector2 position, int state, long ticks, bool transitioning)
    {
        // The transition start only carries across frames that are still transitioning.
        if (!transitioning)
            transitionStartTicks = null;
        var previous = TotalDelta;
        // long.MinValue marks that no split with a ghost time was reached this frame.
        var reachedTicks = long.MinValue;
        // Every split reached this frame is judged, but only the one latest on the ghost's
        // clock decides the total.
        foreach (var (key, candidateTicks) in detector.FindReachedSplits(position, state, ticks, transitionStartTicks))
        {
            // Splits the ghost has no time for are ignored. On equal ghost times the later split
            // in the enumeration wins.
            if (!Ghost.TryGetTicks(key, out var reference) || reference < reachedTicks)
                continue;
            reachedTicks = reference;
            // Example: the attempt reaches a split at 1,250 ticks that the ghost reached at 1,200,
            // so the gap is +50, behind by 50.
            TotalDelta = candidateTicks - reference;
        }
        // Frames that reach no usable split keep the previous DeltaChange.
        if (reachedTicks != long.MinValue)
            DeltaChange = TotalDelta - previous;
    }

    /// <summary>
    /// An independent copy with the same detector state.
    /// </summary>
    public SplitComparison Copy()
    {
        // Ghost is shared with the original. Only the gap values, the transition start and the
        // detector state are duplicated.
        var copy = new SplitComparison(Ghost) { TotalDelta = TotalDelta, DeltaChange = DeltaChange, transitionStartTicks = transitionStartTicks };
        copy.detector.CopyFrom(detector);
        return copy;
    }

    public void Finish(long ticks)
    {
        var previous = TotalDelta;
        // Example: finishing at 10,000 ticks against a ghost final of 9,800 gives 200. If the gap
        // was 150 before, DeltaChange is 50.
        TotalDelta = ticks - Ghost.FinalTicks;
        // The change honours what it means everywhere else: what moved since the last split.
        DeltaChange = TotalDelta - previous;
    }
}
