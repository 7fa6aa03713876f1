using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.ClimbTrials.Runs;

/// Reports the split points a player reaches as they move through the run's
/// rooms.
///
/// Deliberately engine-free: it consumes the position and state the caller
/// sampled and MapData bounds. The orchestration that samples Player and
/// level, and the run timer that decides what happens to the splits, live
/// elsewhere.
public sealed class SplitDetector
{
    private SplitMap splitMap;
    private readonly HashSet<SplitKey> taken;
    private readonly Dictionary<(string From, string To), int> crossings;
    private readonly List<ReachedSplit> reached;

    private LevelData room;
    private SplitPoint[] points;
    private int previousState;
    private int bossHitsInRoom;

    public SplitDetector(SplitMap course)
    {
        splitMap = course;
        taken = [];
        crossings = [];
        reached = [];
        points = [];
        // The detector is bound to one split map; CopyFrom takes detection state from another
        // detector but keeps this one's map.
        previousState = -1; // No state seen yet.
    }

    /// Takes over the detection state of another detector: the splits already
    /// taken, the room crossings counted, the current room and the last
    /// player state.
    public void CopyFrom(SplitDetector other)
    {
        // The map and the reached list are not copied. The points array is shared by reference,
        // which holds only while it comes from the same kind of map lookup and is never written.
        taken.Clear();
        taken.UnionWith(other.taken);
        crossings.Clear();
        foreach (var crossing in other.crossings)
        {
            crossings[crossing.Key] = crossing.Value;
        }
        room = other.room;
        points = other.points;
        previousState = other.previousState;
        bossHitsInRoom = other.bossHitsInRoom;
    }

    /// Consumes one frame of player motion and returns the splits reached since
    /// the last call.
    ///
    /// The returned list is reused across calls: read it within the frame.
    ///
    /// <param name="ticks">
    /// The time stamped on split points and boss hits reached this frame.
    /// </param>
    /// <param name="transitionStartTicks">
    /// The time stamped on a room transition, if given; otherwise ticks is used.
    /// </param>
    public List<ReachedSplit> FindReachedSplits(Vector2 position, int state, long ticks, long? transitionStartTicks)
    {
        reached.Clear();

        // The room is updated first so that the points of a room entered this frame are tested in
        // this same frame. A crossing is stamped with the transition start when one is given.
        UpdateRoom(position, transitionStartTicks ?? ticks);

        // Until the position has been found in a room there is nothing to
        // split against.
        if (room != null)
        {
            AddTouchedPoints(position, ticks);
            AddBossHit(state, ticks);
        }

        // This is updated even while no room is known. A player already in StAttract when the room
        // is first found therefore does not count as a new hit.
        previousState = state;
        return reached;
    }

    /// Advances to the room containing the position, looked up in the map,
    /// and reports the crossing as a room transition when the run splits on
    /// those.
    private void UpdateRoom(Vector2 position, long ticks)
    {
        // Staying inside the current room skips the map lookup.
        if (room != null && room.Check(position))
        {
            return;
        }

        LevelData target = splitMap.Map.GetAt(position);
        // A position outside every room, such as during a transition, keeps the previous room and
        // its points.
        if (target == null)
        {
            return;
        }

        LevelData from = room;
        room = target;
        points = splitMap.PointsIn(target.Name);
        bossHitsInRoom = 0;

        // Finding the first room is not a crossing. Entering the finish room reports no split
        // here.
        if (from == null || !splitMap.SplitsOnRoomTransitions || target.Name == splitMap.FinishOnEnterRoom)
        {
            return;
        }

        var pair = (from.Name, target.Name);
        // Crossings are numbered per ordered pair, starting at 1. Going A to B twice gives indices
        // 1 and 2, so each crossing is its own key without going through taken.
        int index = crossings.GetValueOrDefault(pair) + 1;
        crossings[pair] = index;
        reached.Add(new ReachedSplit(new SplitKey(SplitKind.RoomTransition, from.Name, target.Name, index), ticks));
    }

    /// Tests the player's hurtbox around the position against the split
    /// points in the current room.
    private void AddTouchedPoints(Vector2 position, long ticks)
    {
        // The box is 8 pixels wide and 9 tall, ending 2 above the position. At (100, 200) it spans
        // (96, 189) to (104, 198).
        var body = new SplitBox(
            position.X - 4f, position.Y - 11f,
            position.X + 4f, position.Y - 2f);
        foreach (SplitPoint point in points)
        {
            // Overlaps is tested first so that only touched points are marked. taken.Add then lets
            // each point report once per run.
            if (point.Box.Overlaps(body) && taken.Add(point.Key))
            {
                reached.Add(new ReachedSplit(point.Key, ticks));
            }
        }
    }

    /// Counts each entry into StAttract as a boss hit, numbered within the
    /// room; a respawn (StIntroRespawn) restarts the count.
    private void AddBossHit(int state, long ticks)
    {
        // The reset happens even when boss splits are off, so the count is right if they are later
        // checked.
        if (state == Player.StIntroRespawn)
        {
            bossHitsInRoom = 0;
        }
        // Only the frame that enters StAttract counts; staying in it counts once.
        if (!splitMap.SplitsOnBossHits || state != Player.StAttract || previousState == Player.StAttract)
        {
            return;
        }

        // The same battle repeats per attempt, so the hit is identified by
        // its order within the room.
        bossHitsInRoom++;
        var key = new SplitKey(SplitKind.Boss, room.Name, null, bossHitsInRoom);
        // After a respawn the count restarts, so hits repeated in a later attempt yield keys
        // already taken and report nothing. Only a hit beyond the furthest order reached is new.
        if (taken.Add(key))
        {
            reached.Add(new ReachedSplit(key, ticks));
        }
    }
}
