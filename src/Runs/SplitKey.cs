namespace Celeste.Mod.ClimbTrials.Runs;

/// Identifies one split point within a run.
///
/// Kind says what the point is; Room names the map room it sits in, the
/// departed room for a Kind.RoomTransition; ToRoom names the room a
/// transition leads to; and Index tells apart the points inside one room:
/// the ordinal of the waypoint or splits rect, the entity id of a
/// collectible, the count of crossings for a transition, and the ordinal of
/// the boss hit within the room for bosses (see SplitDetector.AddBossHit).
public readonly record struct SplitKey(SplitKind Kind, string Room, string ToRoom, int Index);
