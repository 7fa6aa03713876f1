#nullable enable
using System;

namespace Celeste.Mod.ClimbTrials.Replays.Codec;

/// <summary>
/// Codes whether various groups of columns have values that are fully predictable on a frame.<br/>
/// For every frame, <see cref="Code"/> adapts as a side effect.
/// </summary>
sealed class GroupFlags
{
    /// <summary>
    /// Two bits of miss history, from the second and third latest frames, give four combinations.
    /// </summary>
    const int OlderMissCombinations = 4;

    static readonly int EveryGroupHitBits = (1 << Fields.GroupCount) - 1;

    /// <summary>
    /// Room for ownParts: at most GroupCount - 1 bits of HitBits before the last flag, times 4
    /// history combinations, times 4 miss ages. MissAgeAfter must return 1 to 4 to stay inside.
    /// </summary>
    static readonly int OwnPartCombinations = (1 << Fields.GroupCount - 1) * OlderMissCombinations * 4;

    int hitBitsBefore;

    int FlagCount => 1 + Fields.GroupCount;

    /// <summary>
    /// The combination of group hits on the latest coded frame, one bit per group, for use as a context.
    /// </summary>
    public int HitBits { get; private set; }

    /// <summary>
    /// The group hits of the last coded frame.
    /// </summary>
    public readonly bool[] GroupHits = new bool[Fields.GroupCount];

    /// <summary>
    /// A record of the misses of every flag on past coded frames, with the latest one in the least significant bit.
    /// </summary>
    readonly int[] missHistories;

    /// <summary>
    /// The frame index of every flag's latest miss; -1 if never.
    /// </summary>
    readonly int[] lastMisses;

    public GroupFlags()
    {
        missHistories = new int[FlagCount];
        lastMisses = new int[FlagCount];
        Array.Fill(lastMisses, -1);
    }

    /// <summary>
    /// Codes whether every group hit on the frame and updates the state.
    /// </summary>
    /// <param name="frame">The frame index.</param>
    /// <param name="levelUpdatedBefore"><see cref="FrameTable.LevelUpdated"/> of the previous frame.</param>
    /// <param name="missedGroups">One bit per group whose field values on the frame weren't predictable from earlier frames; 0 when decoding.</param>
    public void Code(Coder coder, FrameTable table, int frame, bool levelUpdatedBefore, int missedGroups)
    {
        // State is clamped to 31 so that state * 2 + 1 fits in six bits. With GroupCount 3, state
        // 3, a level update and hitBitsBefore 0b101 give (7 << 3) + 5 = 61.
        int state = (int)Math.Min(table.Get(Column.State, frame - 1, 0), Fields.StateCap);
        int stateParts = ((state * 2 + (levelUpdatedBefore ? 1 : 0)) << Fields.GroupCount) + hitBitsBefore;

        HitBits = 0;
        // This bit is 1 when no group missed. Every group is then taken as hit, and no more bits
        // are coded.
        bool everyGroupHit = CodeFlag(coder, 0, stateParts, frame, missedGroups == 0);
        for (int group = 0; group < Fields.GroupCount; ++group)
        {
            bool lastGroup = group == Fields.GroupCount - 1;
            bool allHitsBefore = HitBits == (1 << group) - 1;
            bool hit;
            if (everyGroupHit)
            {
                hit = true;
            }
            else if (lastGroup && allHitsBefore)
            {
                hit = false;
            }
            else
            {
                hit = CodeFlag(coder, 1 + group, stateParts, frame, (missedGroups & (1 << group)) == 0);
            }
            GroupHits[group] = hit;
            // The first group ends up in the highest bit: hit, miss, hit gives 0b101.
            HitBits = HitBits * 2 + (hit ? 1 : 0);
        }
        RecordFrame(frame);
    }

    /// <summary>
    /// Codes one bit, with a context built from the state before the frame and the flag's recent misses.
    /// </summary>
    /// <param name="frame">The frame on which the bit belongs to.</param>
    /// <param name="flag">0 for the metagroup, the group's index + 1 for the others.</param>
    /// <param name="hit">Whether the bit is 1.</param>
    bool CodeFlag(Coder coder, int flag, int frameParts, int frame, bool hit)
    {
        // A flag that never missed has lastMisses of -1, so its age comes from frame + 1.
        int missAge = Trackers.MissAgeAfter(frame - lastMisses[flag]);
        // Bit 0 holds the previous frame, so this reads the two frames before it.
        int olderMisses = (missHistories[flag] >> 1) & 3;
        int ownParts = (HitBits * OlderMissCombinations + olderMisses) * 4 + missAge - 1;
        uint context = Coder.Extend(Coder.Extend((uint)ContextKind.GroupFlag, flag), frameParts * OwnPartCombinations + ownParts);
        return coder.CodeBit(context, hit ? 1 : 0) == 1;
    }

    /// <summary>
    /// Shifts whether every flag missed on the frame into its history and records the frame index for the flags that missed.
    /// </summary>
    void RecordFrame(int frame)
    {
        for (int flag = 0; flag < FlagCount; ++flag)
        {
            bool missed = flag == 0 ? HitBits != EveryGroupHitBits : !GroupHits[flag - 1];
            // Old bits shift out of the int, and only bits 1 and 2 are ever read.
            missHistories[flag] = (missHistories[flag] << 1) | (missed ? 1 : 0);
            if (missed)
            {
                lastMisses[flag] = frame;
            }
        }
        // This becomes part of the next frame's context.
        hitBitsBefore = HitBits;
    }
}
