// The in-world compass: pointer arrows that orbit the player, aimed at the nearest waypoint,
// strawberry, summit gem or finish still to get.
//
// The arrows are drawn in the world rather than on the HUD: their layers are rendered right after
// the lighting composite, between GameplayRenderer's begin/end pair, so they get the same camera
// transform as the level itself.

using System;
using System.Collections.Generic;
using Celeste.Mod.ClimbTrials.Runs;
using Celeste.Mod.ClimbTrials.UI;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Entities;

[Tracked(false)]
public class GoalIndicator : Entity
{
    // The arrow's tint per kind of target: sage waypoints, strawberry red, summit-gem blue, and
    // gold for the finish.
    private static readonly Color WaypointColor = Calc.HexToColor("b2ebbe");
    private static readonly Color StrawberryColor = Calc.HexToColor("f76f6f");
    private static readonly Color SummitGemColor = Calc.HexToColor("c2f0ff");
    private static readonly Color FinishColor = Calc.HexToColor("f7d472");

    // The two tunings (GoalIndicatorMode). Strong: fully opaque, at most 48px out. Subtle: dimmer,
    // and allowed further out from the player.
    private static readonly IndicatorLook StrongLook = new(Alpha: 1f, RadiusFar: 48f);
    private static readonly IndicatorLook SubtleLook = new(Alpha: 0.6f, RadiusFar: 80f);

    // The two motion tunings (GoalIndicatorMotion): the arrow turns toward the new heading over
    // `TurnTime` and slides out to its place over `FollowTime`, each eased by
    // 1 - 0.01^(DeltaTime / time), so 99% of the gap is closed after that time. Smooth takes
    // longer on both than Snappy.
    private static readonly IndicatorMotion SnappyMotion = new(TurnTime: 0.2f, FollowTime: 0.1f);
    private static readonly IndicatorMotion SmoothMotion = new(TurnTime: 0.5f, FollowTime: 0.2f);

    // What gets a ring of its own, innermost first, when every kind is pointed at separately.
    private static readonly TargetKind[] Rings =
    [
        TargetKind.Waypoint,
        TargetKind.Strawberry,
        TargetKind.SummitGem,
    ];

    // Read fresh on every use, rather than stashed at construction: the entity is Persistent, so it
    // survives level changes.
    private static GoalIndicatorSettings Settings => ClimbTrialsModule.Settings.GoalIndicatorSettings;

    // The indicator is drawn at all: the player has not switched it off (GoalIndicatorMode.Off),
    // and, under GoalIndicatorSettings.HideAfterFirstFinish, the run has not been finished before.
    private static bool Shown => Settings.Style != GoalIndicatorMode.Off
        && (!Settings.HideAfterFirstFinish || !RunManager.FinishedBefore);

    // What the player's Style setting currently draws the arrow with. The arrow keeps the look it
    // was placed with (Arrow.PlacedLook), so a mid-level change re-places every arrow.
    private static IndicatorLook Look => Settings.Style == GoalIndicatorMode.Strong ? StrongLook : SubtleLook;

    private readonly record struct IndicatorLook(float Alpha, float RadiusFar);

    // The player's Motion setting as the two exponential times above (see SnappyMotion).
    private readonly record struct IndicatorMotion(float TurnTime, float FollowTime);

    // The arrow sits RadiusNear off the player when the target is close and fades out between
    // FadeFar and FadeNear.
    private const float RadiusNear = 20f;
    private const float RingGap = 12f; // how far the rings step apart
    private const float FadeFar = 120f;
    private const float FadeNear = 20f;

    // Below this an arrow stops being drawn.
    private const float MinAlpha = 0.1f;

    private const float EdgeMargin = 10f;

    private const string ArrowTexture = "ClimbTrials/goal_arrow";
    private readonly MTexture texture = GFX.Game[ArrowTexture];
    private readonly List<Berry> berries = [];
    private readonly List<Gem> gems = [];

    // One per ring (Rings), each nested inside the next.
    private readonly Arrow[] arrows = new Arrow[Rings.Length];
    /// <summary>
    /// Each entry matches the arrow and Rings entry at the same index. The finish and Beeline
    /// targets always use index 0.
    /// </summary>
    private readonly Target?[] targets = new Target?[Rings.Length];
    private readonly float arrowHalf;
    private readonly HashSet<EntityID> carried = [];
    private Vector2? heart, goalRoomCenter;

    // How far above the player's centre the arrows orbit.
    private const float CenterLift = 4f;

    public GoalIndicator()
    {
        // Persistent: kept across level changes, and updated through transitions and pauses.
        Tag = Tags.Persistent | Tags.TransitionUpdate | Tags.PauseUpdate;
        Depth = Depths.Top;
        // Hidden until Update finds at least one target.
        Visible = false;

        // Each arrow draws into its own buffer, big enough for the texture at any rotation.
        var size = (int)Math.Ceiling(new Vector2(texture.Width, texture.Height).Length()) + 4;
        arrowHalf = size / 2f;

        for (var index = 0; index < arrows.Length; index++)
        {
            var arrow = new Arrow();
            // `arrow` is declared inside the loop, so each layer's draw callback captures its own
            // arrow.
            arrow.Layer = new FadeBuffer("climbtrials-goal-arrow", size, size, () => DrawArrow(arrow));
            Add(arrow.Layer);
            arrows[index] = arrow;
        }
    }

    /// Hooks the lighting composite, after which the indicator's layers are drawn.
    public static void Load()
    {
        // This must be paired with Unload's removal, or the handler stays attached.
        On.Celeste.LightingRenderer.Render += OnLightingRender;
    }

    public static void Unload()
    {
        On.Celeste.LightingRenderer.Render -= OnLightingRender;
    }

    // Drawn after the lighting has been composited, inside GameplayRenderer's begin/end pair, so
    // the arrows get the camera transform the level is drawn with.
    private static void OnLightingRender(On.Celeste.LightingRenderer.orig_Render orig, LightingRenderer self, Scene scene)
    {
        // The original runs first, so the arrows draw over the lighting rather than being darkened
        // by it.
        orig(self, scene);

        // Visible is false on any frame with no target, so nothing is drawn then.
        if (scene.Tracker.GetEntity<GoalIndicator>() is not { Visible: true } indicator)
            return;

        GameplayRenderer.Begin();
        indicator.Components.Render();
        GameplayRenderer.End();
    }

    public override void Added(Scene scene)
    {
        base.Added(scene);

        var level = SceneAs<Level>();
        var map = level.Session.MapData;
        var run = RunManager.Run;

        // goalRoomCenter is only set for a RoomEnter finish, and only when the room exists in this
        // map.
        if (run.FinishKind == FinishKind.RoomEnter
            && map.Get(run.FinishRoom) is { } finishRoom)
            goalRoomCenter = finishRoom.Bounds.Center.ToVector2();

        foreach (var collect in run.FindCollectibles(map))
        {
            if (collect.Kind == CollectibleKind.SummitGem)
            {
                gems.Add(new Gem(collect.Entity.Int("gem"), collect.World));
            }
            else if (run.IsFinishHeart(collect))
            {
                heart = collect.World;
            }
            else if (collect.Kind == CollectibleKind.Strawberry)
            {
                berries.Add(new Berry(collect.Id, collect.World));
            }
        }
    }

    public override void Update()
    {
        base.Update();

        var run = RunManager.Run;

        // With no run active, the indicator removes itself instead of pointing at stale targets.
        if (run == null)
        {
            RemoveSelf();
            return;
        }

        Player? player = Scene.Tracker.GetEntity<Player>();

        // No targets while there is no living player to aim from.
        Array.Fill(targets, null);

        if (Shown && player is { Dead: false })
            FillTargets(run, player);

        var count = 0;

        foreach (var target in targets)
            if (target != null)
                count++;

        Visible = count > 0;

        // An arrow that was shown last frame, for a newly placed one to start from.
        var shownBefore = Array.Find(arrows, arrow => arrow.Visible);
        var paused = SceneAs<Level>().Paused;

        // The arrows are nested, the innermost first. Each is placed, faded and steered on its own,
        // offset so the filled rings are spread evenly around the base radius.
        var slot = 0;

        for (var index = 0; index < arrows.Length; index++)
        {
            var arrow = arrows[index];

            if (targets[index] is not { } target)
            {
                arrow.Visible = false;
                arrow.Aim = null;
                continue;
            }

            var snap = EnterArrow(arrow, target, shownBefore, paused);
            // Only filled rings take a slot, so the offsets stay centred on the base radius
            // whatever is empty. For example, three targets give -12, 0 and +12; two give -6 and
            // +6; one gives 0.
            var step = ((slot++) - (count - 1) / 2f) * RingGap;
            // A target is only filled while there is a living player, so the player is not null
            // here.
            Steer(arrow, target, player!, step, snap, paused);
        }

        // Every frame: each layer draws where its Origin says, and a faded-out arrow is drawn with
        // no alpha at all.
        foreach (var arrow in arrows)
        {
            arrow.Layer.Visible = arrow.Visible;
            // The layer's corner is set arrowHalf up and left of the rounded position, which
            // centres the buffer on the arrow.
            arrow.Layer.Origin = Calc.Round(arrow.Position) - Vector2.One * arrowHalf;
            // With Subtle's 0.6, an arrow drops below MinAlpha when the mapped value is under 1/6,
            // about 37px from the target, and from there is drawn fully transparent.
            arrow.Layer.Alpha = arrow.Alpha < MinAlpha ? 0f : arrow.Alpha;
        }
    }

    /// Pick the targets: the finish once the run's requirements are met, else the player's
    /// GoalIndicatorTargets behaviour — the nearest of anything (Beeline), or the nearest in each
    /// ring (Category).
    private void FillTargets(RunDefinition run, Player player)
    {
        var progress = RunManager.Progress;

        // Judged: only the finish is left to point at.
        if (progress.Met(run))
        {
            // A heart finish with no heart found in the map, or a room finish whose room is
            // missing, leaves every arrow hidden.
            if (FinishTarget(run) is { } finish)
                targets[0] = new Target(finish, TargetKind.Finish);

            return;
        }

        // Beeline: one nearest target across everything listed, in the inner ring.
        if (Settings.Targets == GoalIndicatorTargets.Nearest)
        {
            // Beeline uses only the innermost arrow; the other rings stay empty.
            targets[0] = Nearest(run, player, progress, null);
            return;
        }

        // Category: one nearest target per ring, all drawn at once (the rings sit apart).
        for (var ring = 0; ring < Rings.Length; ring++)
            targets[ring] = Nearest(run, player, progress, Rings[ring]);
    }

    /// The point a finished run points at: the heart for a heart finish, the finish room's centre
    /// when the finish is entering a room with no area set, else the finish area's centre.
    private Vector2? FinishTarget(RunDefinition run) => run.FinishKind switch
    {
        FinishKind.Heart => heart,
        FinishKind.RoomEnter when run.Finish.IsEmpty => goalRoomCenter,
        _ => run.FinishCenter,
    };

    /// The nearest thing still left to get: a waypoint not yet reached, or a strawberry / summit
    /// gem the run still lacks. `only` limits the search to one kind.
    private Target? Nearest(RunDefinition run, Player player, RunProgress progress, TargetKind? only)
    {
        var from = player.Center;
        Target? best = null;
        // If nothing qualifies, best stays null and that ring gets no arrow.
        var bestDistance = float.MaxValue;

        void Consider(Vector2 point, TargetKind kind)
        {
            // Squared distances keep the same order as real distances. The strict comparison means
            // a tie keeps the earlier candidate, so in Beeline waypoints win ties over
            // strawberries, and strawberries over gems.
            var distance = Vector2.DistanceSquared(from, point);

            if (distance >= bestDistance)
                return;

            bestDistance = distance;
            best = new Target(point, kind);
        }

        if (only is null or TargetKind.Waypoint)
        {
            for (var index = 0; index < run.Waypoints.Count; index++)
            {
                if (!progress.IsTaken(index))
                    Consider(run.Waypoints[index].Position, TargetKind.Waypoint);
            }
        }

        if (only is null or TargetKind.Strawberry)
        {
            // Berries the player is carrying count as collected, though the Session's set has not
            // caught up to them yet.
            carried.Clear();

            foreach (var follower in player.Leader.Followers)
            {
                if (follower.Entity is Strawberry carriedBerry)
                    carried.Add(carriedBerry.ID);
            }

            // Once collected plus carried berries meet the requirement, no strawberry is pointed
            // at, even if others remain.
            if (progress.Strawberries + carried.Count < run.RequiredStrawberries)
            {
                var session = SceneAs<Level>().Session;

                foreach (var berry in berries)
                {
                    if (!session.Strawberries.Contains(berry.Id) && !carried.Contains(berry.Id))
                        Consider(berry.World, TargetKind.Strawberry);
                }
            }
        }

        // The `is` pattern binds before `&&`, so the gem count is checked for both a Beeline
        // search and a gem-ring search.
        if (only is null or TargetKind.SummitGem && progress.SummitGems < run.RequiredSummitGems)
        {
            // SummitGems is a fixed-size array indexed by gem. Gem.Id comes from entity data, so an
            // out-of-range id must not throw here; such a gem counts as not yet collected.
            var got = SceneAs<Level>().Session.SummitGems;

            foreach (var gem in gems)
            {
                if (!Calc.IsInRange(got, gem.Id) || !got[gem.Id])
                    Consider(gem.World, TargetKind.SummitGem);
            }
        }

        return best;
    }

    /// Re-place the arrow for this frame when it has a new target or look, or comes back on
    /// screen, and say whether it should snap into place rather than ease.
    ///
    /// A newly shown arrow starts from where an arrow shown last frame was; with none, or while
    /// paused, it snaps.
    private static bool EnterArrow(Arrow arrow, Target target, Arrow? shownBefore, bool paused)
    {
        var newAim = arrow.Aim != target || arrow.PlacedLook != Look;
        // A visible arrow that gets a new aim while unpaused is not re-placed. It keeps its
        // position and angle and eases round to the new target.
        var placed = !arrow.Visible || (paused && newAim);

        arrow.Visible = true;
        arrow.Aim = target;
        arrow.PlacedLook = Look;

        if (!placed)
            return false;

        if (paused || shownBefore == null)
            return true;

        // This is reached only when the arrow was hidden last frame, so shownBefore is always a
        // different arrow. It was chosen from last frame's visibility, before any arrow was
        // updated.
        arrow.Angle = shownBefore.Angle;
        arrow.Position = shownBefore.Position;
        return false;
    }

    /// The arrow, outlined, tinted and centred on its position, rotated to its angle.
    private void DrawArrow(Arrow arrow) =>
        texture.DrawOutlineCentered(Calc.Round(arrow.Position), arrow.Color, 1f, arrow.Angle);

    private void Steer(Arrow arrow, Target target, Player player, float offset, bool snap, bool paused)
    {
        arrow.Color = target.Kind switch
        {
            TargetKind.Strawberry => StrawberryColor,
            TargetKind.SummitGem => SummitGemColor,
            TargetKind.Finish => FinishColor,
            _ => WaypointColor,
        };

        var from = player.Center - Vector2.UnitY * CenterLift;

        // The arrowhead faces right in the image, so drawing it at the angle of the
        // player-to-target line puts the head on the target side.
        var toTarget = target.Position - from;

        // How far off the target is drives both the arrow's opacity and its radius.
        var alpha = Calc.ClampedMap(toTarget.Length(), FadeNear, FadeFar);
        arrow.Alpha = alpha * Look.Alpha;

        // While paused, an arrow that is not being snapped stays where it is.
        if (paused && !snap)
            return;

        // The ring offset is added after the lerp. An inner ring at -12 can sit as close as 8px to
        // the lift point.
        var wantedRadius = MathHelper.Lerp(RadiusNear, Look.RadiusFar, alpha) + offset;

        // With motion off, the arrow is placed exactly every frame, as if snapping.
        if (snap || Settings.Motion == GoalIndicatorMotion.Instant)
        {
            arrow.Angle = Calc.Angle(toTarget);
            arrow.Position = ClampToCamera(from + Calc.AngleToVector(arrow.Angle, wantedRadius));
            return;
        }

        var motion = Settings.Motion == GoalIndicatorMotion.Snappy ? SnappyMotion : SmoothMotion;

        // Catch up over `TurnTime` and `FollowTime`, each an exponential that cuts the gap by the
        // same factor per second however long the frame was.
        arrow.Angle = Calc.AngleLerp(arrow.Angle, Calc.Angle(toTarget),
            1f - (float)Math.Pow(0.01, Engine.DeltaTime / motion.TurnTime));

        var wanted = from + Calc.AngleToVector(arrow.Angle, wantedRadius);
        // With FollowTime 0.1 at 60 fps, 0.01^(0.0167/0.1) ≈ 0.464, so about 54% of the remaining
        // gap closes this frame.
        var followed = 1f - (float)Math.Pow(0.01, Engine.DeltaTime / motion.FollowTime);

        arrow.Position = ClampToCamera(Vector2.Lerp(arrow.Position, wanted, followed));
    }

    /// Keep the arrow on screen, EdgeMargin in from each edge of the camera.
    private Vector2 ClampToCamera(Vector2 position)
    {
        var camera = SceneAs<Level>().Camera;

        return Calc.Clamp(position,
            camera.Left + EdgeMargin, camera.Top + EdgeMargin,
            camera.Right - EdgeMargin, camera.Bottom - EdgeMargin);
    }

    // --- Rendering ------------------------------------------------------------------------

    // Rendering is left to the arrow layers, drawn from the lighting hook; this entity draws no
    // pixels of its own.
    public override void Render()
    {
    }

    private readonly record struct Target(Vector2 Position, TargetKind Kind);
    private readonly record struct Berry(EntityID Id, Vector2 World);
    private readonly record struct Gem(int Id, Vector2 World);

    private sealed class Arrow
    {
        public bool Visible;
        public float Alpha;
        public Vector2 Position;
        public float Angle;
        public Color Color = WaypointColor;
        public IndicatorLook PlacedLook;
        public Target? Aim;
        public FadeBuffer Layer = null!;
    }

    private enum TargetKind
    {
        Waypoint,
        Strawberry,
        SummitGem,
        Finish,
    }
}
