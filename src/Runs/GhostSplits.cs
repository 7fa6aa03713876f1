using Celeste.Mod.ClimbTrials.Replays;
using System.Collections.Generic;

namespace Celeste.Mod.ClimbTrials.Runs;

/// <summary>
/// The ticks at which a replay reached each split of a course, in the order they were reached.
/// </summary>
public sealed class GhostSplits
{
    public Replay Replay { get; }

    public SplitMap Course { get; }

    /// <summary>The ticks of the whole replay.</summary>
    public long FinalTicks => Replay.Ticks;

    private readonly Dictionary<SplitKey, long> ticksByKey = new();
    private readonly List<SplitKey> reachOrder = new();

    private GhostSplits(Replay replay, SplitMap course)
    {
        Replay = replay;
        Course = course;
    }

    /// <summary>The splits in the order the replay first reached them.</summary>
    public IReadOnlyList<SplitKey> ReachOrder => reachOrder;

    /// <summary>Gets the ticks at which the split was first reached.</summary>
    public bool TryGetTicks(SplitKey key, out long ticks) => ticksByKey.TryGetValue(key, out ticks);

    /// <summary>
    /// Walks the shown frames of a replay and keeps the first time each split was reached.
    /// </summary>
    public static GhostSplits Compute(Replay replay, SplitMap course)
    {
        GhostSplits splits = new(replay, course);
        SplitDetector detector = new(course);
        int[] shownFrames = replay.ShownFrames;

        // The ticks at which the current room transition began, null outside of one.
        long? transitionStart = null;

        // Shown frames are indices into replay.Frames, while the ticks are looked up by position
        // in the shown list, so both come from i.
        for (int i = 0; i < shownFrames.Length; i++)
        {
            InputFrame frame = replay.Frames[shownFrames[i]];
            long ticks = replay.TicksOfShownFrame(i);

            // Transition tracking runs before the player check, so a transition that begins on a
            // frame with no player still keeps its first tick.
            if (!frame.Transitioning)
            {
                transitionStart = null;
            }
            else if (!transitionStart.HasValue)
            {
                transitionStart = ticks;
            }

            if (!frame.HasPlayer) continue;

            foreach (ReachedSplit reached in detector.FindReachedSplits(frame.Position, frame.State, ticks, transitionStart))
            {
                // TryAdd keeps only the first reach of a split; reaching it again later changes
                // neither its ticks nor its place in reachOrder.
                if (splits.ticksByKey.TryAdd(reached.Key, reached.Ticks))
                {
                    splits.reachOrder.Add(reached.Key);
                }
            }
        }

        return splits;
    }
}
