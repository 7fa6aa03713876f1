/*
 * Draws the replayed player's inputs in the HUD in two passes. First an outline of every square,
 * label and ring is drawn through idleLayer by DrawIdle at IdleAlpha. Then, on each Render, filled
 * shapes are drawn on top by DrawLayout(false), but only for what the current replayed frame
 * holds. ScanReplay decides once per replay which buttons appear and keeps the result in static
 * fields that each new display copies, so a second display for the same replay skips the scan.
 * Render stores the current and previous frames, which every live drawing helper then reads.
 * Update removes the entity once replaying stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.ClimbTrials.Replays;
using Celeste.Mod.ClimbTrials.Runs;
using Celeste.Mod.ClimbTrials.UI;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Entities;

/// <summary>A live readout of the replayed player's controls, drawn in the heads-up display while a replay plays: four
/// arrow squares, a row of the main buttons (with the feather direction as a ring when it differs from the digital
/// direction), and, in the detailed mode, a second row with the other buttons the replay uses. A bar above a button
/// marks a fresh press while it was already held; bars beside an arrow square mark its direction binds.</summary>
[Tracked(false)]
public class ReplayInputDisplay : Entity
{
    private const float Square = 52f;
    private const float Gap = 8f;
    private const float PlusSquare = 36f;
    private const float PlusGap = 4f;
    /// <summary>
    /// The arrow plus spans three squares and two gaps: 3 × 36 + 2 × 4 = 116.
    /// </summary>
    private const float PlusSize = 116f;
    private const float PaddingX = 20f;
    private const float PaddingY = 14f;
    private const float PlusLeft = 20f;
    /// <summary>
    /// The button rows start 16 pixels right of the plus: 20 + 116 + 16 = 152.
    /// </summary>
    private const float RowsLeft = 152f;
    private const float ScreenBottom = 1080f;
    /// <summary>
    /// TopRowTop is one Square plus Gap (60) above BottomRowTop, which sits 66 above ScreenBottom.
    /// </summary>
    private const float BottomRowTop = 1014f;
    private const float TopRowTop = 954f;
    private const float PlusTop = 950f;
    private const float BoxAlpha = 0.5f;
    private const int LayerWidth = 900;
    private const float IdleAlpha = 0.35f;
    private const float LabelScale = 0.45f;
    private const float LabelPadding = 8f;
    private const float ArrowFill = 0.7f;
    private const float BarHeight = 5f;
    private const float BarGap = 3f;
    private const float StickRadius = 28.6f;
    private const float DotSize = 30f;
    private const float DotInset = 5f;
    /// <summary>
    /// This is the largest distance allowed between two unit vectors for them to count as the same
    /// direction, about 1.15 degrees.
    /// </summary>
    private const float DirectionTolerance = 0.02f;

    /// <summary>
    /// This is a cache shared by all instances. It holds the last replay scanned and the rows and
    /// flags found for it.
    /// </summary>
    private static Replay? scannedReplay;
    private static List<Button>? scannedNormalRow;
    private static List<Button>? scannedDetailedRow;
    private static bool scannedFeatherShown;
    private static bool scannedDashOnlyUpUsed;
    private readonly List<Button> normalRow;
    private readonly List<Button> detailedRow;
    private readonly bool featherShown;
    private readonly bool dashOnlyUpUsed;
    private readonly Color boxColor;
    private readonly FadeBuffer idleLayer;
    /// <summary>
    /// Render sets these two fields on every draw, and the live drawing helpers read them. Either
    /// can be null, and then those helpers draw nothing for it.
    /// </summary>
    private InputFrame? replayed;
    private InputFrame? previous;

    public ReplayInputDisplay(Replay replay)
    {
        // A run must already exist when the display is constructed.
        ChapterTint tint = Colors.ForChapter(RunManager.Run!.Area);
        boxColor = tint.Dark;

        // The TransitionUpdate and FrozenUpdate tags keep Update running through room transitions
        // and freeze frames, so the display still removes itself when replaying ends.
        Tag = Tags.HUD | Tags.Persistent | Tags.TransitionUpdate | Tags.FrozenUpdate;

        if (replay != scannedReplay)
            ScanReplay(replay);
        normalRow = scannedNormalRow!;
        detailedRow = scannedDetailedRow!;
        featherShown = scannedFeatherShown;
        dashOnlyUpUsed = scannedDashOnlyUpUsed;

        // The idle layer is always sized for the top-row layout, so it is tall enough for the
        // detailed row. TopOfBlock(954) gives min(950, 946) = 946, or 942 with DashOnlyUp.
        // Subtracting 14 gives an origin of 932 or 928 and a height of 148 or 152.
        float origin = TopOfBlock(TopRowTop) - PaddingY;
        int height = (int)(ScreenBottom - origin);
        idleLayer = new FadeBuffer("climbtrials-input-display", LayerWidth, height, DrawIdle)
        {
            Origin = new Vector2(0f, origin),
            Alpha = IdleAlpha
        };
        // As a component, the idle layer is drawn by base.Render in Render.
        Add(idleLayer);
    }

    // The scan runs once per replay rather than once per display.
    private static void ScanReplay(Replay replay)
    {
        List<InputFrame> frames = replay.Frames;
        // ToList makes a fresh list, so adding CrouchDash never changes the static NormalButtons
        // array.
        scannedNormalRow = NormalButtons.ToList();
        if (HeldOnSomeFrame(frames, CrouchDash))
            scannedNormalRow.Add(CrouchDash);

        scannedDetailedRow = new List<Button>();
        foreach (Button button in DetailedButtons)
            if (HeldOnSomeFrame(frames, button))
                scannedDetailedRow.Add(button);

        // The feather ring is shown only if some frame has a feather direction that doesn't line
        // up with that frame's digital direction.
        scannedFeatherShown = frames.Exists(frame => PointsOffDigital(frame.Feather, frame));
        // Any use of DashOnlyUp reserves room above the plus for an upper bind bar.
        scannedDashOnlyUpUsed = frames.Exists(frame => (frame.Binds & DirectionBinds.DashOnlyUp) != 0);
        scannedReplay = replay;
    }

    private static bool HeldOnSomeFrame(List<InputFrame> frames, Button button)
    {
        // A button counts only on a frame where none of its HiddenWhenHeld actions is also held.
        // For example, Talk held together with Dash doesn't count.
        return frames.Exists(frame => IsHeldIn(frame, button) && (frame.Held & button.HiddenWhenHeld) == 0);
    }

    private static bool IsHeldIn(InputFrame frame, Button button)
    {
        // WhilePaused buttons, such as the menu up and down buttons, count only on paused frames.
        return (frame.Held & button.Flags) != 0 && (!button.WhilePaused || frame.Paused);
    }

    /// <summary>
    /// Only direction matters here, not magnitude. Feather (0.5, 0) with digital (1, 0) gives
    /// false. Feather (1, 1) against (1, 0) gives a distance of about 0.77, which is more than
    /// 0.02, so the result is true. A non-zero feather with no digital input is always off.
    /// </summary>
    private static bool PointsOffDigital(Vector2 value, InputFrame frame)
    {
        if (value == Vector2.Zero)
            return false;

        Vector2 digital = new(frame.MoveX, frame.MoveY);
        if (digital == Vector2.Zero)
            return true;

        return Vector2.Distance(Calc.SafeNormalize(value), Calc.SafeNormalize(digital)) > DirectionTolerance;
    }

    private static InputDisplayMode Mode => ClimbTrialsModule.Settings.HudSettings.ReplayInputDisplay;

    /// <summary>
    /// The detailed row needs both the Detailed mode and at least one button found by the scan.
    /// </summary>
    private bool DetailedRowShown => Mode == InputDisplayMode.Detailed && detailedRow.Count > 0;

    private float TopOfBlock(float topRowTop)
    {
        // This returns the highest drawn point. That is either the plus top, raised by a bar only
        // when DashOnlyUp was seen, or the row top minus room for the pressed-while-held bar. For
        // the bottom row it gives min(950, 1006) = 950.
        return Math.Min(PlusTop - (dashOnlyUpUsed ? BarGap + BarHeight : 0f), topRowTop - BarGap - BarHeight);
    }

    public override void Update()
    {
        base.Update();

        if (!RunManager.Replaying)
        {
            RemoveSelf();
            return;
        }

        // Visibility follows the current mode on every update, so turning the setting on or off
        // takes effect without recreating the entity.
        idleLayer.Visible = Mode != InputDisplayMode.Off;
    }

    public override void Render()
    {
        if (Mode == InputDisplayMode.Off || RunManager.Replay is null || Replayer.MenuOpen)
            return;

        // The frames at offsets 0 and 1 become replayed and previous. PressedWhileHeld compares
        // the two.
        replayed = Replayer.ReplayedFrame(0);
        previous = Replayer.ReplayedFrame(1);

        // The background box follows the current mode, so it is shorter when the detailed row is
        // hidden.
        float top = TopOfBlock(DetailedRowShown ? TopRowTop : BottomRowTop) - PaddingY;
        Draw.Rect(0f, top, RightEdge() + PaddingX, ScreenBottom - top, boxColor * BoxAlpha);

        // This draws the idle layer over the box and under the live shapes.
        base.Render();

        // Labels from Dialog.Clean come out in the watcher's language. The replay's language is
        // restored afterward.
        Replayer.UseWatcherLanguage();
        DrawLayout(false);
        Replayer.UseReplayLanguage();
    }

    private float RightEdge()
    {
        float normal = RowRightEdge(normalRow, featherShown);
        float detailed = DetailedRowShown ? RowRightEdge(detailedRow, false) : 0f;
        // The box is never narrower than the plus's right edge at 136.
        return Math.Max(PlusLeft + PlusSize, Math.Max(normal, detailed));
    }

    private static float RowRightEdge(List<Button> row, bool stick)
    {
        // Each slot is Square plus Gap, minus one trailing gap. Three buttons with the feather
        // ring give 152 + 4 × 60 − 8 = 384.
        return RowsLeft + (row.Count + (stick ? 1 : 0)) * (Square + Gap) - Gap;
    }

    private void DrawIdle()
    {
        DrawLayout(true);
    }

    private void DrawLayout(bool idle)
    {
        bool detailed = DetailedRowShown;
        float normalTop = detailed ? TopRowTop : BottomRowTop;

        for (int i = 0; i < Directions.Length; i++)
            DrawArrowSquare(i, idle);

        // DrawRow returns the left of the next free slot, so the ring takes the extra slot that
        // RowRightEdge counts for it.
        float right = DrawRow(normalRow, normalTop, idle);
        if (featherShown)
            DrawFeatherRing(RingCenter(right, normalTop), idle);

        if (detailed)
            DrawRow(detailedRow, BottomRowTop, idle);
    }

    private static Vector2 RingCenter(float left, float top)
    {
        return new Vector2(left + Square / 2f, top + Square / 2f);
    }

    private float DrawRow(List<Button> buttons, float top, bool idle)
    {
        float left = RowsLeft;
        foreach (Button button in buttons)
            left = DrawButton(button, left, top, idle);
        return left;
    }

    private float DrawButton(Button button, float left, float top, bool idle)
    {
        string label = Dialog.Clean(button.Key);
        Vector2 center = new(left + Square / 2f, top + Square / 2f);
        // In the live pass, an unheld button draws nothing and only the idle outline shows.
        bool held = replayed.HasValue && IsHeldIn(replayed.Value, button);

        if (idle)
        {
            Draw.HollowRect(left, top, Square, Square, Color.White);
            DrawLabel(label, center);
        }
        else if (held)
        {
            Draw.Rect(left, top, Square, Square, Color.White);
            DrawLabel(label, center);
            // This bar marks a fresh press on this frame of a button already held on the previous
            // frame.
            if (PressedWhileHeld(button.Flags))
                Draw.Rect(left, top - BarGap - BarHeight, Square, BarHeight, Color.White);
        }

        // The slot is advanced even when nothing is drawn, which keeps the live shapes aligned
        // with the idle layer.
        return left + Square + Gap;
    }

    private bool PressedWhileHeld(Actions flags)
    {
        if (!replayed.HasValue || !previous.HasValue)
            return false;

        return (replayed.Value.Pressed & flags) != 0 && (previous.Value.Held & flags) != 0;
    }

    private static void DrawLabel(string label, Vector2 center)
    {
        ActiveFont.DrawOutline(label, center, new Vector2(0.5f, 0.5f), Vector2.One * FitScale(label), Color.White, 1.2f, Color.Black);
    }

    /// <summary>
    /// Short labels keep the 0.45 scale and are never enlarged. A label measuring 200 × 40 becomes
    /// 90 × 18 at 0.45. With 44 pixels of room, fit is min(0.49, 2.44), so the scale drops to about
    /// 0.22.
    /// </summary>
    private static float FitScale(string label)
    {
        Vector2 size = ActiveFont.Measure(label) * LabelScale;
        float room = Square - LabelPadding;
        float fit = Math.Min(room / size.X, room / size.Y);
        return fit >= 1f ? LabelScale : LabelScale * fit;
    }

    private void DrawArrowSquare(int directionIndex, bool idle)
    {
        Vector2 direction = Directions[directionIndex];
        // The components −1, 0 and 1 map to column and row 0, 1 and 2 of the plus. Left (−1, 0)
        // lands at (20, 990) and up (0, −1) at (60, 950).
        Vector2 topLeft = new(PlusLeft + (direction.X + 1f) * (PlusSquare + PlusGap), PlusTop + (direction.Y + 1f) * (PlusSquare + PlusGap));

        if (idle)
        {
            Draw.HollowRect(topLeft.X, topLeft.Y, PlusSquare, PlusSquare, Color.White);
            DrawArrowGlyph(direction, topLeft, Color.White);
            return;
        }

        if (!replayed.HasValue)
            return;

        InputFrame frame = replayed.Value;
        // Bits 0 to 3 of Binds are the lower binds and bits 4 to 7 the upper binds, both in
        // Directions order. Their bars are drawn even when the direction isn't held.
        DirectionBinds lowerBind = (DirectionBinds)(1 << directionIndex);
        DirectionBinds upperBind = (DirectionBinds)(1 << (directionIndex + 4));

        if ((frame.Binds & lowerBind) != 0)
            Draw.Rect(topLeft.X, topLeft.Y + PlusSquare + BarGap, PlusSquare, BarHeight, Color.White);
        if ((frame.Binds & upperBind) != 0)
            Draw.Rect(topLeft.X, topLeft.Y - BarGap - BarHeight, PlusSquare, BarHeight, Color.White);

        if (!IsMoving(frame, direction))
            return;

        Draw.Rect(topLeft.X, topLeft.Y, PlusSquare, PlusSquare, Color.White);
        DrawArrowGlyph(direction, topLeft, Color.Black);
    }

    private static void DrawArrowGlyph(Vector2 direction, Vector2 topLeft, Color color)
    {
        MTexture? texture = Input.GuiDirection(direction);
        if (texture is null)
            return;

        float scale = PlusSquare * ArrowFill / Math.Max(texture.Width, texture.Height);
        texture.DrawCentered(topLeft + new Vector2(PlusSquare / 2f), color, scale);
    }

    /// <summary>
    /// Horizontal squares test MoveX and vertical squares test MoveY, so a diagonal lights two
    /// squares.
    /// </summary>
    private static bool IsMoving(InputFrame frame, Vector2 direction)
    {
        if (direction.X != 0f)
            return frame.MoveX == (int)direction.X;
        return frame.MoveY == (int)direction.Y;
    }

    private void DrawFeatherRing(Vector2 center, bool idle)
    {
        if (idle)
        {
            Draw.Circle(center, StickRadius, Color.White, 2f, 24);
            DrawLabel(Dialog.Clean("climbtrials_input_fly"), center);
            return;
        }

        if (!replayed.HasValue)
            return;

        Vector2 feather = replayed.Value.Feather;
        if (feather == Vector2.Zero)
            return;

        Draw.Circle(center, StickRadius, Color.White, 2f, 24);
        MTexture dot = GFX.Gui["dot"];
        // The dot sits 23.6 pixels from the center along the normalized direction, whatever the
        // feather's magnitude.
        Vector2 position = center + Calc.SafeNormalize(feather) * (StickRadius - DotInset);
        // The dot is scaled to a width of DotSize.
        dot.DrawCentered(position, Color.White, DotSize / dot.Width);
    }

    private static readonly Button[] NormalButtons =
    {
        new("climbtrials_input_jump", Actions.Jump),
        new("climbtrials_input_dash", Actions.Dash),
        new("climbtrials_input_grab", Actions.Grab)
    };

    private static readonly Button CrouchDash = new("climbtrials_input_demo", Actions.CrouchDash);

    /// <summary>
    /// These are the detailed-row candidates. The second action set is HiddenWhenHeld, and
    /// ScanReplay keeps only those seen held.
    /// </summary>
    private static readonly Button[] DetailedButtons =
    {
        new("climbtrials_input_talk", Actions.Talk, Actions.Dash),
        new("climbtrials_pause", Actions.Pause | Actions.Esc),
        new("climbtrials_input_restart", Actions.QuickRestart),
        new("climbtrials_input_menu_up", Actions.MenuUp, WhilePaused: true),
        new("climbtrials_input_menu_down", Actions.MenuDown, WhilePaused: true),
        new("climbtrials_input_confirm", Actions.MenuConfirm, Actions.Jump),
        new("climbtrials_input_cancel", Actions.MenuCancel, Actions.Dash),
        new("climbtrials_input_journal", Actions.MenuJournal, Actions.Grab)
    };

    /// <summary>
    /// The order is significant because each index selects bind bits 1 &lt;&lt; i and 1 &lt;&lt; (i
    /// + 4). Up is (0, −1) in screen coordinates.
    /// </summary>
    private static readonly Vector2[] Directions =
    {
        new(-1f, 0f),
        new(1f, 0f),
        new(0f, -1f),
        new(0f, 1f)
    };

    private readonly record struct Button(string Key, Actions Flags, Actions HiddenWhenHeld = Actions.None, bool WhilePaused = false);
}
