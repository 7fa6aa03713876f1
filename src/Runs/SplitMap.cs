using System.Collections.Generic;

namespace Celeste.Mod.ClimbTrials.Runs;

/// The engine-bound splits of one run: the run's split points resolved
/// against its map and bucketed by room for detection.
///
/// Building it reads the map's entities for collectibles. It consumes only
/// run attributes and level data.
public sealed class SplitMap
{
    /// Returned for rooms without points. Shared and never mutated.
    private static readonly SplitPoint[] NoPoints = [];

    /// <summary>
    /// Keyed by room name; only rooms with at least one point have an entry.
    /// </summary>
    private readonly Dictionary<string, SplitPoint[]> pointsByRoom;

    public RunDefinition Run { get; }
    public MapData Map { get; }

    /// Whether crossing a map room boundary reports a Kind.RoomTransition
    /// point.
    public bool SplitsOnRoomTransitions { get; }

    /// Whether a boss hit reports a Kind.Boss point.
    public bool SplitsOnBossHits { get; }

    /// The room whose entry ends a run timed to the finish; crossing its
    /// boundary into the room would otherwise also report a split.
    public string FinishOnEnterRoom { get; }

    private SplitMap(RunDefinition run, Dictionary<string, SplitPoint[]> pointsByRoom)
    {
        Run = run;
        Map = run.Map;

        this.pointsByRoom = pointsByRoom;

        SplitsOnRoomTransitions = run.HasSplitCategory(SplitCategory.RoomTransition);
        SplitsOnBossHits = run.HasSplitCategory(SplitCategory.Boss);
        // Null when the run does not finish on entering a room, so no room name matches it.
        FinishOnEnterRoom = run.FinishKind == FinishKind.RoomEnter ? run.FinishRoom : null;
    }

    /// The points in the room, or NoPoints if there are none; never null.
    public SplitPoint[] PointsIn(string room) => pointsByRoom.GetValueOrDefault(room) ?? NoPoints;

    /// <summary>
    /// The whole rect must lie within the room bounds. An unknown room gives false.
    /// </summary>
    public static bool IsInsideItsRoom(SplitRect rect, MapData map) =>
        map.Get(rect.Room) is { } level && level.Bounds.Contains(rect.Rect);

    /// Resolves the run's splits onto the map and buckets them by room.
    public static SplitMap Build(RunDefinition run)
    {
        MapData map = run.Map;
        var rooms = new Dictionary<string, List<SplitPoint>>();

        void AddPoint(string room, SplitKey key, SplitBox box)
        {
            // A null room means the point could not be placed, for example a waypoint outside
            // every room, so the point is dropped.
            if (room == null)
            {
                return;
            }
            if (!rooms.TryGetValue(room, out List<SplitPoint> list))
            {
                rooms[room] = list = [];
            }
            list.Add(new SplitPoint(key, box));
        }

        if (run.HasSplitCategory(SplitCategory.Waypoint))
        {
            // The index is the position in Waypoints, counted before any drop, so keys stay the
            // same when a waypoint is skipped.
            for (int i = 0; i < run.Waypoints.Count; i++)
            {
                var position = run.Waypoints[i].Position;
                string room = map.GetAt(position)?.Name;
                // A 16-pixel box around (40, 80) spans (32, 72) to (48, 88).
                AddPoint(room, new SplitKey(SplitKind.Waypoint, room, null, i), SplitBox.Centered(position, 16f));
            }
        }

        bool strawberries = run.HasSplitCategory(SplitCategory.Strawberry);
        bool gems = run.HasSplitCategory(SplitCategory.Gem);
        // The gem category covers both summit gems and hearts. Collectibles are only searched when
        // either category is on.
        if (strawberries || gems)
        {
            foreach (Collectible collectible in run.FindCollectibles(map))
            {
                string room = collectible.Id.Level;
                // The entity id tells collectibles apart within a room.
                var key = new SplitKey(SplitKind.Collectible, room, null, collectible.Id.ID);
                switch (collectible.Kind)
                {
                    case CollectibleKind.Strawberry:
                        // Only stationary berries get a box.
                        if (strawberries && RunDefinition.IsStationaryBerry(collectible.Entity))
                        {
                            AddPoint(room, key, SplitBox.Centered(collectible.World, 14f));
                        }
                        break;
                    case CollectibleKind.SummitGem:
                        if (gems)
                        {
                            AddPoint(room, key, SplitBox.Centered(collectible.World, 12f));
                        }
                        break;
                    case CollectibleKind.Heart:
                        // A heart matched by IsFinishHeart gets no point.
                        if (gems && !run.IsFinishHeart(collectible))
                        {
                            AddPoint(room, key, SplitBox.Centered(collectible.World, 16f));
                        }
                        break;
                }
            }
        }

        // As with waypoints, the index is the position in SplitRects, including skipped rects.
        for (int i = 0; i < run.SplitRects.Count; i++)
        {
            SplitRect rect = run.SplitRects[i];
            if (!IsInsideItsRoom(rect, map))
            {
                continue; // Outside their room area
            }
            AddPoint(rect.Room, new SplitKey(SplitKind.Rect, rect.Room, null, i), SplitBox.Of(rect.Rect));
        }

        // Lists become arrays so that PointsIn hands out fixed arrays; rooms missing here fall
        // back to NoPoints.
        var pointsByRoom = new Dictionary<string, SplitPoint[]>();
        foreach ((string k, List<SplitPoint> v) in rooms)
        {
            pointsByRoom[k] = v.ToArray();
        }

        return new SplitMap(run, pointsByRoom);
    }
}
