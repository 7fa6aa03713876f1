/*
 * Holds one trial's editable settings in shared static fields and turns them into JSON. Reset
 * restores defaults, Load copies an existing Trial into the fields, and SetSpawn records a start
 * point from the current level. TrialJson reads all the fields at once, so it reflects whatever
 * the earlier calls left behind. The text helpers format single entries for display. Goal times
 * are held as seconds here, while Trial stores them as ticks, and Load converts them with
 * ToSeconds.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Runs;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.ClimbTrials.Editor;

/// <summary>
/// Editor-only accumulator for an authored trial.
/// </summary>
public static class TrialDraft {
    public static string Id, Name;
    public static Difficulty Difficulty = Difficulty.Normal;
    /// <summary>
    /// Goal defaults are in seconds; Reset writes the same numbers again, so a change to one place
    /// has to be made in the other too.
    /// </summary>
    public static double Bronze = 25, Silver = 20, Gold = 15, Diamond = 10, Grandmaster = 9;
    public static int ReplayLimitSeconds = Trial.DefaultReplayLimitSeconds;

    public static int? Dashes;
    public static bool Grabless, NoRefills;
    public static Session.CoreModes? CoreMode;
    public static bool? DreamDash;
    public static Player.IntroTypes IntroType = Player.IntroTypes.Respawn;
    public static int RequiredStrawberries, RequiredSummitGems;

    public static string Sid, StartRoom;
    public static AreaMode Mode;
    public static Vector2? Spawn;
    public static Facings? SpawnFacing;

    /// <summary>
    /// These lists are readonly references that Reset and Load clear and refill in place, so code
    /// holding a reference to one keeps seeing the current contents.
    /// </summary>
    public static readonly List<PlacedWaypoint> Waypoints = new();
    public static PlacedFinish? Finish;
    public static readonly List<EntityID> IgnoredStrawberries = new();
    public static readonly List<CameraOffsetDef> CameraOffsets = new();
    public static readonly List<SplitCategory> SplitCategories = new();
    public static readonly List<SplitRect> SplitRects = new();
    public static float? BloomBaseAdd, LightingAlphaAdd;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Spawn is optional and SetsSpawn defaults to true, so a waypoint built from Room and Position
    /// alone sets the spawn when it is reached.
    /// </summary>
    public readonly record struct PlacedWaypoint(string Room, Vector2 Position, Vector2? Spawn, bool SetsSpawn = true);

    public readonly record struct PlacedFinish(string Room, FinishKind Kind, Rectangle? Rect);

    /// <summary>
    /// Clears the lists instead of replacing them, since the fields are readonly; every other field
    /// goes back to its declared default.
    /// </summary>
    public static void Reset() {
        Id = Name = null;
        Difficulty = Difficulty.Normal;
        Bronze = 25; Silver = 20; Gold = 15; Diamond = 10; Grandmaster = 9;
        ReplayLimitSeconds = Trial.DefaultReplayLimitSeconds;

        Dashes = null; Grabless = NoRefills = false; CoreMode = null; DreamDash = null;
        IntroType = Player.IntroTypes.Respawn;
        RequiredStrawberries = RequiredSummitGems = 0;

        Sid = StartRoom = null;
        Mode = AreaMode.Normal;
        Spawn = null; SpawnFacing = null;
        Waypoints.Clear();
        Finish = null;
        IgnoredStrawberries.Clear();
        CameraOffsets.Clear();
        SplitCategories.Clear();
        SplitRects.Clear();
        BloomBaseAdd = LightingAlphaAdd = null;
    }

    /// <summary>
    /// Reset runs first, so lists from an earlier draft are not mixed with this trial's entries
    /// when AddRange appends to them.
    /// </summary>
    public static void Load(Trial trial) {
        Reset();
        Id = trial.Id;
        Name = trial.Name;
        Difficulty = trial.Difficulty;

        GoalTimes goals = trial.Goals;
        Bronze = ToSeconds(goals.BronzeTicks);
        Silver = ToSeconds(goals.SilverTicks);
        Gold = ToSeconds(goals.GoldTicks);
        Diamond = ToSeconds(goals.DiamondTicks);
        Grandmaster = ToSeconds(goals.GrandmasterTicks);
        ReplayLimitSeconds = trial.ReplayLimitSeconds;

        RunDefinition run = trial.Run;
        Dashes = run.Dashes;
        Grabless = run.Grabless;
        NoRefills = run.NoRefills;
        CoreMode = run.CoreMode;
        DreamDash = run.DreamDash;
        IntroType = run.IntroType;
        RequiredStrawberries = run.RequiredStrawberries;
        RequiredSummitGems = run.RequiredSummitGems;

        Sid = run.Sid;
        Mode = run.Mode;
        StartRoom = run.StartRoom;
        Spawn = run.Spawn;
        SpawnFacing = run.SpawnFacing;

        foreach (WaypointDef waypoint in run.Waypoints)
            Waypoints.Add(new PlacedWaypoint(waypoint.Room, waypoint.Position, waypoint.Spawn, waypoint.SetsSpawn));

        string finishRoom = run.FinishRoom;
        FinishKind kind = run.FinishKind;
        // Heart finishes never keep a rectangle, and an empty rectangle counts as no rectangle;
        // for example, a RoomEnter finish with an empty Finish ends up with Rect null.
        Rectangle? rect = kind != FinishKind.Heart && !run.Finish.IsEmpty
            ? run.Finish
            : null;
        // After Load, Finish is always non-null, even when the trial has no finish rectangle.
        Finish = new PlacedFinish(finishRoom, kind, rect);

        IgnoredStrawberries.AddRange(run.IgnoredStrawberries);
        CameraOffsets.AddRange(run.CameraOffsets);
        SplitCategories.AddRange(run.SplitCategories);
        SplitRects.AddRange(run.SplitRects);
        BloomBaseAdd = run.BloomBaseAdd;
        LightingAlphaAdd = run.LightingAlphaAdd;
    }

    /// <summary>
    /// Takes the area SID, mode and room name from the level's session; SpawnFacing is left
    /// unchanged.
    /// </summary>
    public static void SetSpawn(Level level, Vector2 position) {
        Sid = level.Session.Area.SID;
        Mode = level.Session.Area.Mode;
        StartRoom = level.Session.Level;
        Spawn = position;
    }

    // ---- serialization ----

    /// <summary>Build the trial JSON.</summary>
    public static string TrialJson() {
        // With no finish placed, the kind falls back to Heart and the rectangle to 16x24 at the
        // origin.
        FinishKind kind = Finish?.Kind ?? FinishKind.Heart;
        Rectangle rect = Finish?.Rect ?? new Rectangle(0, 0, 16, 24);

        // An unset spawn is written as [0, 0]. The finish array is null for Heart, and for
        // RoomEnter when no rectangle was set. For any other kind without a rectangle, the 16x24
        // fallback is written as [0, 0, 16, 24]. Enum values are written as their names, and
        // finishKind is converted to camelCase.
        var json = new {
            id = Id,
            name = Name,
            difficulty = Difficulty.ToString(),
            replayLimitSeconds = ReplayLimitSeconds,
            run = new {
                sid = Sid,
                mode = Mode.ToString(),
                startRoom = StartRoom,
                spawn = ToPair(Spawn ?? Vector2.Zero),
                spawnFacing = SpawnFacing?.ToString(),
                finishRoom = Finish?.Room,
                finishKind = JsonNamingPolicy.CamelCase.ConvertName(kind.ToString()),
                finish = kind == FinishKind.Heart || (kind == FinishKind.RoomEnter && Finish?.Rect is null)
                    ? null
                    : new[] { rect.X, rect.Y, rect.Width, rect.Height },
                splitCategories = SplitCategories.ConvertAll(category => category.ToString()),
                splitRects = SplitRects.ConvertAll(splitRect => new {
                    room = splitRect.Room,
                    rect = new[] { splitRect.Rect.X, splitRect.Rect.Y, splitRect.Rect.Width, splitRect.Rect.Height },
                }),
                waypoints = Waypoints.ConvertAll(waypoint => new {
                    room = waypoint.Room,
                    position = ToPair(waypoint.Position),
                    spawn = waypoint.Spawn is { } spawn ? ToPair(spawn) : null,
                    setsSpawn = waypoint.SetsSpawn,
                }),
                cameraOffsets = CameraOffsets.ConvertAll(offset => new {
                    room = offset.Room,
                    offset = ToPair(offset.Offset),
                }),
                bloomBaseAdd = BloomBaseAdd,
                lightingAlphaAdd = LightingAlphaAdd,
                ignoredStrawberries = IgnoredStrawberries.ConvertAll(strawberry => new {
                    room = strawberry.Level,
                    id = strawberry.ID,
                }),
                requiredStrawberries = RequiredStrawberries,
                requiredSummitGems = RequiredSummitGems,
                dashes = Dashes,
                grabless = Grabless,
                noRefills = NoRefills,
                coreMode = CoreMode?.ToString(),
                dreamDash = DreamDash,
                introType = IntroType.ToString(),
            },
            goals = new {
                bronze = Bronze,
                silver = Silver,
                gold = Gold,
                diamond = Diamond,
                grandmaster = Grandmaster,
            },
        };
        // A comma is added after the serialized object, so the returned string on its own does not
        // parse as a JSON document.
        return JsonSerializer.Serialize(json, JsonOptions) + ",";
    }

    /// <summary>
    /// Converts a vector to a two-element [X, Y] array, the form used for spawn, waypoint and
    /// offset positions.
    /// </summary>
    private static float[] ToPair(Vector2 vector) => new[] { vector.X, vector.Y };

    /// <summary>
    /// For example, room a-01 at (8, 16) with no spawn and SetsSpawn false gives "a-01 [8, 16]
    /// setsSpawn false"; the default true adds nothing.
    /// </summary>
    public static string WaypointText(PlacedWaypoint waypoint) =>
        $"{waypoint.Room} [{waypoint.Position.X}, {waypoint.Position.Y}]"
        + (waypoint.Spawn is { } spawn ? $" spawn [{spawn.X}, {spawn.Y}]" : "")
        + (waypoint.SetsSpawn ? "" : " setsSpawn false");

    public static string BerryText(EntityID id) => $"{id.Level} #{id.ID}";
    public static string SplitRectText(SplitRect split) => $"{split.Room} [{split.Rect.X}, {split.Rect.Y}, {split.Rect.Width}, {split.Rect.Height}]";

    /// <summary>
    /// The cast makes this floating-point division; for example, 150,000,000 ticks divided by
    /// 10,000,000 ticks per second gives 15.0 seconds.
    /// </summary>
    private static double ToSeconds(long ticks) => ticks / (double) TimeSpan.TicksPerSecond;
}
