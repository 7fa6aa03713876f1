/*
 * Describes one climbing trial: its start and finish, spawn intro, rule modifiers, per-room camera
 * offsets, split areas and required berry and gem counts. Area and Map look the map up through
 * AreaData from Sid and Mode on every read rather than storing it. FindCollectibles walks each
 * room's entities in a MapData and yields summit gems, non-fake hearts and strawberries that are
 * neither moon berries nor listed in IgnoredStrawberries, each with its world position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.ClimbTrials.Runs;

public readonly record struct WaypointDef(
    string Room, Vector2 Position, Vector2? Spawn = null, bool SetsSpawn = true)
{
    /// <summary>
    /// With SetsSpawn false there is no spawn point; otherwise an explicit Spawn wins, else 12
    /// pixels below Position, so Position (100, 40) gives (100, 52).
    /// </summary>
    public Vector2? SpawnPoint => this.SetsSpawn
        ? this.Spawn ?? this.Position + new Vector2(0f, 12f)
        : null;
}

public readonly record struct CameraOffsetDef(string Room, Vector2 Offset);

public readonly record struct SplitRect(string Room, Rectangle Rect);

public readonly record struct Collectible(
    CollectibleKind Kind, EntityID Id, Vector2 World, EntityData Entity);

public sealed class RunDefinition
{
    public static readonly Player.IntroTypes[] AllowedIntroTypes =
    [
        Player.IntroTypes.Respawn,
        Player.IntroTypes.Transition,
        Player.IntroTypes.Jump,
        Player.IntroTypes.WakeUp,
    ];

    /// <summary>
    /// Backing field so the Dashes init accessor can validate before storing.
    /// </summary>
    private readonly int? dashes;

    public string Sid { get; init; }
    public AreaMode Mode { get; init; }
    public string StartRoom { get; init; }
    public Vector2 Spawn { get; init; }
    public Facings? SpawnFacing { get; init; }
    public Player.IntroTypes IntroType { get; init; } = Player.IntroTypes.Respawn;
    public string FinishRoom { get; init; }
    public FinishKind FinishKind { get; init; }
    public Rectangle Finish { get; init; }

    public AreaKey Area => AreaData.Get(this.Sid).ToKey(this.Mode);
    /// <summary>
    /// Indexes the area's mode array by Mode cast to int.
    /// </summary>
    public MapData Map => AreaData.Get(this.Sid).Mode[(int) this.Mode].MapData;
    public Vector2 FinishCenter => this.Finish.Center.ToVector2();

    public float? BloomBaseAdd { get; init; }
    public float? LightingAlphaAdd { get; init; }

    public IReadOnlyList<WaypointDef> Waypoints { get; init; } = Array.Empty<WaypointDef>();
    public IReadOnlyList<CameraOffsetDef> CameraOffsets { get; init; } = Array.Empty<CameraOffsetDef>();
    public IReadOnlyList<SplitCategory> SplitCategories { get; init; } = Array.Empty<SplitCategory>();
    public IReadOnlyList<SplitRect> SplitRects { get; init; } = Array.Empty<SplitRect>();
    public IReadOnlyList<EntityID> IgnoredStrawberries { get; init; } = Array.Empty<EntityID>();

    public int RequiredStrawberries { get; init; }
    public int RequiredSummitGems { get; init; }

    public int? Dashes
    {
        get => this.dashes;
        init
        {
            // Null fails both patterns and is stored as is; -1 or 3 throws.
            if (value is < 0 or > 2)
            {
                throw new ArgumentOutOfRangeException(nameof(this.Dashes), value, "trial dashes must be 0 to 2");
            }

            this.dashes = value;
        }
    }

    public bool Grabless { get; init; }
    public bool NoRefills { get; init; }

    public Session.CoreModes? CoreMode { get; init; }

    public bool? DreamDash { get; init; }

    /// <summary>
    /// CoreMode and DreamDash are not counted here.
    /// </summary>
    public bool HasModifiers => this.Dashes.HasValue || this.Grabless || this.NoRefills;

    /// <summary>
    /// Linear scan: if a room is listed twice the first entry wins, and a room with no entry gives
    /// null.
    /// </summary>
    public Vector2? CameraOffsetFor(string room)
    {
        foreach (CameraOffsetDef def in this.CameraOffsets)
        {
            if (def.Room == room)
            {
                return def.Offset;
            }
        }

        return null;
    }

    public bool HasSplitCategory(SplitCategory category) => this.SplitCategories.Contains(category);

    /// <summary>
    /// Moon berries are excluded; winged and noded berries still qualify, and IsStationaryBerry is
    /// what separates those.
    /// </summary>
    public static bool IsTargetBerry(EntityData entity)
        => entity.Name == "strawberry" && !entity.Bool("moon");

    public static bool IsStationaryBerry(EntityData entity)
        => !entity.Bool("winged") && (entity.Nodes == null || entity.Nodes.Length == 0);

    /// <summary>
    /// Only a heart in FinishRoom, and only when the finish kind is Heart, counts as the finish
    /// heart.
    /// </summary>
    public bool IsFinishHeart(Collectible item)
        => item.Kind == CollectibleKind.Heart
           && this.FinishKind == FinishKind.Heart
           && item.Id.Level == this.FinishRoom;

    /// <summary>
    /// Lazy iterator, so the map is walked again on each enumeration.
    /// </summary>
    public IEnumerable<Collectible> FindCollectibles(MapData map)
    {
        foreach (LevelData room in map.Levels)
        {
            foreach (EntityData entity in room.Entities)
            {
                // Entity positions are room-relative; adding the room position gives world
                // coordinates.
                Vector2 at = entity.Position + room.Position;
                // Pairs room name with entity ID, which is how IgnoredStrawberries entries are
                // matched.
                EntityID id = new(room.Name, entity.ID);
                if (entity.Name == "summitgem")
                {
                    yield return new Collectible(CollectibleKind.SummitGem, id, at, entity);
                }
                else if (entity.Name == "blackGem" && !entity.Bool("fake"))
                {
                    yield return new Collectible(CollectibleKind.Heart, id, at, entity);
                }
                else if (IsTargetBerry(entity) && !this.IgnoredStrawberries.Contains(id))
                {
                    yield return new Collectible(CollectibleKind.Strawberry, id, at, entity);
                }
            }
        }
    }
}
