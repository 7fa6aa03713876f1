/*
 * Lets a mapper place a trial's spawn, waypoints, finish zone and split rectangles by clicking in
 * a running level, and shows what is already placed. Load hooks level loading so one designer is
 * added whenever a draft has a Sid, and clears the draft when the overworld loads. A Begin call
 * picks a mode. Update then turns the next left click or drag into an entry in the static
 * TrialDraft state and drops back to Idle. Render draws the stored entries for the current room
 * faintly, plus a full-strength preview of what the pending click would place.
 */
using System;
using Celeste.Mod.ClimbTrials.Entities;
using Celeste.Mod.ClimbTrials.Runs;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Editor;

/// In-level overlay for placing a trial's spawn, waypoints, finish zone and
/// split rectangles, and for previewing what has been placed so far.
[Tracked]
public class TrialDesigner : Entity
{
    /// <summary>
    /// Stored entries are drawn in these colours scaled by KeptAlpha, while the live aim preview
    /// uses them at full strength.
    /// </summary>
    private static readonly Color FinishColor = Color.White;
    private static readonly Color SpawnColor = Color.Red;
    private static readonly Color IgnoreColor = Color.Orange;
    private static readonly Color SplitColor = Color.LightGreen;

    /// <summary>
    /// Cell size in pixels, shared by both point snapping and rectangle snapping.
    /// </summary>
    private const float Grid = 8f;
    private const float KeptAlpha = 0.5f;

    // Modal placement: while a mode is active the click goes to the
    // designer, you always see what a click will do, and right-click
    // cancels.
    private enum Mode
    {
        Idle,
        PlacingSpawn,
        PlacingWaypoint,
        DrawingFinish,
        DrawingSplit,
    }

    /// <summary>
    /// In Idle, Update ignores the mouse and Render draws only the stored entries.
    /// </summary>
    private Mode mode;
    /// <summary>
    /// Set on a left press in a drawing mode and cleared by Begin, so a release with no press in
    /// the current mode places nothing.
    /// </summary>
    private Vector2? dragStart;

    public TrialDesigner()
    {
        // The Global tag keeps the entity across room transitions, and GetOrAddDesigner then finds
        // it instead of adding a second one.
        Tag = Tags.Global;
        Depth = Depths.Top;
    }

    /// <summary>
    /// Load and Unload must stay paired, or the hooks would fire twice or keep firing after unload.
    /// </summary>
    public static void Load()
    {
        Everest.Events.Level.OnLoadLevel += OnLoadLevel;
        On.Celeste.OverworldLoader.ctor += OnOverworldLoad;
    }

    public static void Unload()
    {
        Everest.Events.Level.OnLoadLevel -= OnLoadLevel;
        On.Celeste.OverworldLoader.ctor -= OnOverworldLoad;
    }

    private static void OnOverworldLoad(
        On.Celeste.OverworldLoader.orig_ctor orig, OverworldLoader self, Overworld.StartMode startMode, HiresSnow snow
    )
    {
        // The original constructor runs first, then the draft is wiped, so leaving to the
        // overworld discards an unfinished trial.
        orig(self, startMode, snow);
        TrialDraft.Reset();
    }

    private static void OnLoadLevel(Level level, Player.IntroTypes playerIntro, bool isFromLoader)
    {
        // A designer is only added while a draft is in progress, which is signalled by Sid being
        // set.
        if (TrialDraft.Sid != null)
            GetOrAddDesigner(level);
    }

    public static TrialDesigner GetOrAddDesigner(Level level)
    {
        // The Tracker lookup works only because the class carries [Tracked].
        TrialDesigner designer = level.Tracker.GetEntity<TrialDesigner>();
        if (designer == null)
        {
            designer = new TrialDesigner();
            level.Add(designer);
        }
        return designer;
    }

    public void BeginSpawn()
    {
        Begin(Mode.PlacingSpawn);
    }

    public void BeginWaypoint()
    {
        Begin(Mode.PlacingWaypoint);
    }

    public void BeginFinish()
    {
        Begin(Mode.DrawingFinish);
    }

    public void BeginSplit()
    {
        Begin(Mode.DrawingSplit);
    }

    /// <summary>
    /// Clearing dragStart stops a press from an earlier drawing mode from becoming the corner of
    /// the next rectangle.
    /// </summary>
    private void Begin(Mode next)
    {
        mode = next;
        dragStart = null;
    }

    /// Snap a world position onto the 8 px cell grid.
    private static Vector2 Snap(Vector2 world)
    {
        return new Vector2(Calc.Snap(world.X, Grid), Calc.Snap(world.Y, Grid));
    }

    /// Floor to the grid.
    private static float SnapDown(float value)
    {
        // Examples: 13 gives floor(1.625) * 8 = 8, and -3 gives floor(-0.375) * 8 = -8, so
        // negative coordinates also floor toward the cell that contains them.
        return MathF.Floor(value / Grid) * Grid;
    }

    /// Level space, unsnapped. ScreenToWorld already subtracts the camera.
    private Vector2 RawMouseWorld()
    {
        return SceneAs<Level>().ScreenToWorld(MInput.Mouse.Position);
    }

    private Vector2 MouseWorld()
    {
        return Snap(RawMouseWorld());
    }

    /// Grid-aligned 8x8 squares covering the dragged rectangle. The finish
    /// zone should include tiles under its base, so the far edge rounds out.
    private static Rectangle SquaresBetween(Vector2 a, Vector2 b)
    {
        // Example: a = (3, 5) and b = (17, 9) give left 0, top 0, right 16 + 8 = 24 and bottom 0 +
        // 8 = 8, a 24x8 rectangle covering both clicked cells. A zero-size drag still yields one
        // 8x8 cell.
        float left = SnapDown(Math.Min(a.X, b.X));
        float top = SnapDown(Math.Min(a.Y, b.Y));
        float right = SnapDown(Math.Max(a.X, b.X)) + Grid;
        float bottom = SnapDown(Math.Max(a.Y, b.Y)) + Grid;
        return new Rectangle(
            (int)left, (int)top, (int)(right - left), (int)(bottom - top)
        );
    }

    private static Rectangle SpawnBox(Vector2 spawn)
    {
        // Treats the spawn as the bottom centre of a 16x16 box, reaching 8 px to each side and 16
        // px upward.
        return new Rectangle((int)spawn.X - 8, (int)spawn.Y - 16, 16, 16);
    }

    public override void Update()
    {
        base.Update();

        if (mode == Mode.Idle)
            return;
        // Right-click cancels any pending mode, including a drag already in progress, without
        // touching the draft.
        if (MInput.Mouse.PressedRightButton)
        {
            Begin(Mode.Idle);
            return;
        }

        Level level = SceneAs<Level>();
        string room = level.Session.Level;
        // Spawn and waypoint placement use this grid-snapped cursor, while the rectangle modes
        // below read the raw position instead.
        Vector2 world = MouseWorld();

        switch (mode)
        {
            case Mode.PlacingSpawn:
                if (MInput.Mouse.PressedLeftButton)
                {
                    TrialDraft.SetSpawn(level, world);
                    Begin(Mode.Idle);
                }
                break;

            case Mode.PlacingWaypoint:
                if (MInput.Mouse.PressedLeftButton)
                {
                    // Shift supplies an entry position: where the runner goes
                    // when re-entering the path late. Ctrl makes the waypoint
                    // one-way unless it has an entry position.
                    bool addEntry = MInput.Keyboard.Check(Keys.LeftShift, Keys.RightShift);
                    bool oneWay = MInput.Keyboard.Check(Keys.LeftControl, Keys.RightControl);
                    Player player = level.Tracker.GetEntity<Player>();
                    // The entry position comes from the player's current position, snapped to the
                    // grid, not from the cursor. With no player in the level, Shift adds no entry.
                    Vector2? entry = addEntry && player != null ? Snap(player.Position) : null;
                    // An entry always makes the waypoint two-way, no Ctrl also makes it two-way,
                    // and only Ctrl without an entry gives a one-way waypoint.
                    bool twoWay = entry.HasValue || !oneWay;
                    TrialDraft.PlacedWaypoint placed = new TrialDraft.PlacedWaypoint(
                        room, world, entry, twoWay
                    );
                    TrialDraft.Waypoints.Add(placed);
                    Begin(Mode.Idle);
                }
                break;

            case Mode.DrawingFinish:
            case Mode.DrawingSplit:
            {
                // Level space, not screen space: the rect is stored as a
                // level rectangle and validated inside the room, and the
                // level camera pans over it.
                Vector2 cursor = RawMouseWorld();
                // A press and a release in the same frame still place a single cell from that
                // point.
                if (MInput.Mouse.PressedLeftButton)
                    dragStart = cursor;
                if (dragStart is Vector2 start && MInput.Mouse.ReleasedLeftButton)
                {
                    Rectangle snapped = SquaresBetween(start, cursor);
                    // A finish replaces any earlier finish, whereas split rectangles accumulate in
                    // a list.
                    if (mode == Mode.DrawingFinish)
                        TrialDraft.Finish = new TrialDraft.PlacedFinish(room, FinishKind.Zone, snapped);
                    else
                    {
                        SplitRect rect = new SplitRect(room, snapped);
                        if (SplitMap.IsInsideItsRoom(rect, level.Session.MapData))
                            TrialDraft.SplitRects.Add(rect);
                        else
                        {
                            // Discoverable feedback instead of a silent drop.
                            Engine.Commands.Log(
                                $"Discarded: split rectangle {TrialDraft.SplitRectText(rect)} crosses room edge"
                            );
                        }
                    }
                    // The mode returns to Idle whether or not the split was kept, so each drag
                    // places at most one rectangle.
                    Begin(Mode.Idle);
                }
                break;
            }
        }
    }

    // The aim colour follows the mode.
    private Color DragColor => mode == Mode.DrawingSplit ? SplitColor : FinishColor;

    /// Marks an ignored strawberry of the current room with a crossed box.
    private void DrawIgnoredBerry(EntityID id)
    {
        LevelData level = SceneAs<Level>().Session.LevelData;
        // Berries are matched by numeric ID in the current room's entity list, and an ID not found
        // there draws nothing.
        EntityData berry = level.Entities.Find(entity => entity.ID == id.ID);
        if (berry == null)
            return;

        // Entity data positions are relative to the room, so the room origin is added to get level
        // space.
        Vector2 at = berry.Position + level.Position;
        Color color = IgnoreColor * KeptAlpha;
        Draw.HollowRect(at.X - 6, at.Y - 6, 12, 12, color);
        Draw.Line(at + new Vector2(-6, -6), at + new Vector2(6, 6), color);
        Draw.Line(at + new Vector2(-6, 6), at + new Vector2(6, -6), color);
    }

    public override void Render()
    {
        base.Render();

        // Every stored entry is filtered by the current room name, so entries placed in other
        // rooms are not drawn.
        string room = SceneAs<Level>().Session.Level;

        // The finish is drawn only when it has a rectangle and belongs to this room.
        if (TrialDraft.Finish is TrialDraft.PlacedFinish finish && finish.Rect is Rectangle finishRect && finish.Room == room)
            Draw.HollowRect(finishRect, FinishColor * KeptAlpha);
        foreach (SplitRect rect in TrialDraft.SplitRects)
            if (rect.Room == room)
                Draw.HollowRect(rect.Rect, SplitColor * KeptAlpha);
        foreach (TrialDraft.PlacedWaypoint waypoint in TrialDraft.Waypoints)
            if (waypoint.Room == room)
                TrialWaypoint.DrawPreview(waypoint.Position, KeptAlpha);
        foreach (EntityID id in TrialDraft.IgnoredStrawberries)
            if (id.Level == room)
                DrawIgnoredBerry(id);
        // The spawn box is drawn only in StartRoom.
        if (TrialDraft.Spawn is Vector2 spawn && TrialDraft.StartRoom == room)
            Draw.HollowRect(SpawnBox(spawn), SpawnColor * KeptAlpha);

        if (mode == Mode.Idle)
            return;

        // The same snapping as Update is used, so the preview sits exactly where a click would
        // place the spawn or waypoint.
        Vector2 aim = MouseWorld();
        switch (mode)
        {
            case Mode.PlacingSpawn:
                Draw.HollowRect(SpawnBox(aim), SpawnColor);
                break;
            case Mode.PlacingWaypoint:
                TrialWaypoint.DrawPreview(aim, 1f);
                break;
            case Mode.DrawingFinish:
            case Mode.DrawingSplit:
                // Before the press, a single cell under the cursor shows where the drag will
                // start.
                if (dragStart is Vector2 start)
                    Draw.HollowRect(SquaresBetween(start, RawMouseWorld()), DragColor);
                else
                {
                    Vector2 cursor = RawMouseWorld();
                    Draw.HollowRect(SquaresBetween(cursor, cursor), DragColor);
                }
                break;
        }
    }
}
