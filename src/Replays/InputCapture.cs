/*
 * Reads each frame's buttons, axes, direction binds and player state into an InputFrame for a
 * replay, and snapshots or restores button buffer and repeat counters. Buttons and Flags are
 * parallel arrays: ReadButtons, ButtonStates and RestoreButtonStates all depend on index i of one
 * matching index i of the other. Sample reads raw bindings rather than each VirtualButton's
 * buffered result. It then adds flags taken from the engine, the level and the attempt, and player
 * data when a Player is tracked. ButtonStates and RestoreButtonStates pair up to save and put back
 * the buffered state.
 */
using System;
using Celeste.Mod.ClimbTrials.Runs;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Replays;


public static class InputCapture
{
    /// <summary>
    /// Connected 1:1 with <see cref="Flags"/>.
    /// </summary>
    public static VirtualButton[] Buttons() =>
    [
        Input.Jump,
        Input.Dash,
        Input.Grab,
        Input.CrouchDash,
        Input.Talk,
        Input.Pause,
        Input.QuickRestart,
        Input.ESC,
        Input.MenuUp,
        Input.MenuDown,
        Input.MenuLeft,
        Input.MenuRight,
        Input.MenuConfirm,
        Input.MenuCancel,
        Input.MenuJournal
    ];

    /// <summary>
    /// A button added to Buttons needs its flag at the same index here, or ReadButtons marks the
    /// wrong action.
    /// </summary>
    public static readonly Actions[] Flags =
    [
        Actions.Jump,
        Actions.Dash,
        Actions.Grab,
        Actions.CrouchDash,
        Actions.Talk,
        Actions.Pause,
        Actions.QuickRestart,
        Actions.Esc,
        Actions.MenuUp,
        Actions.MenuDown,
        Actions.MenuLeft,
        Actions.MenuRight,
        Actions.MenuConfirm,
        Actions.MenuCancel,
        Actions.MenuJournal
    ];


    /// <summary>
    /// Whether the current frame is one that a run records.
    /// </summary>
    public static bool Counts()
    {
        // Menus, loaders and frames run under an overridden game loop are not recorded.
        return Engine.Scene is Level && Engine.OverloadGameLoop is null;
    }

    public static Player? FindRecordedPlayer()
    {
        // Null when the scene is not a Level or no Player is tracked.
        return (Engine.Scene as Level)?.Tracker.GetEntity<Player>();
    }

    /// <summary>
    /// This frame's input and the player as the replay compares them, read once the input has
    /// updated. The frame counts as a level update when the attempt's clock will tick on it.
    /// </summary>
    public static InputFrame Sample(Replay replay)
    {
        ReadButtons(out Actions held, out Actions pressed, out Actions released);
        // Null outside a Level, which is why the flag checks below use ?.
        Level level = Engine.Scene as Level;
        Player? player = FindRecordedPlayer();

        InputFrame frame = new()
        {
            Held = held,
            Pressed = pressed,
            Released = released,
            GrabToggle = Input.grabToggle,
            HasPlayer = player != null,
            MoveX = (sbyte)Input.MoveX.Value,
            MoveY = (sbyte)Input.MoveY.Value,
            GliderMoveY = (sbyte)Input.GliderMoveY.Value,
            Binds = ReadDirectionBinds(),
            Aim = Input.Aim.Value,
            Feather = Input.Feather.Value,
        };

        // LevelUpdated is set only while no freeze frames remain and the attempt is Running.
        if (Engine.FreezeTimer <= 0f && RunManager.Attempt.State == AttemptState.Running)
            frame.Flags |= FrameFlags.LevelUpdated;
        if (level?.Paused == true)
            frame.Flags |= FrameFlags.Paused;
        if (level?.Transitioning == true)
            frame.Flags |= FrameFlags.Transitioning;

        if (player != null)
        {
            frame.Position = player.Position;
            frame.State = player.StateMachine.State;
            frame.Dashes = player.Dashes;
            frame.DashDir = InputFrame.DashDirToByte(player.DashDir);
            frame.Stamina = player.Stamina;
            // Only the byte id returned by AddAnimation is kept in the frame, not the animation
            // name.
            frame.AnimId = replay.AddAnimation(player.Sprite.CurrentAnimationID);
            frame.AnimFrame = (byte)player.Sprite.CurrentAnimationFrame;
            // Horizontal scale is stored as a magnitude because facing goes into FacingLeft; a
            // scale of -1 is stored as 16.
            frame.ScaleX = InputFrame.ScaleToSByte(Math.Abs(player.Sprite.Scale.X));
            frame.ScaleY = InputFrame.ScaleToSByte(player.Sprite.Scale.Y);
            if (player.Facing == Facings.Left)
                frame.Flags |= FrameFlags.FacingLeft;
        }

        return frame;
    }

    /// <summary>
    /// Unioned rather than read from the first button that is held, so a chord is captured exactly.
    /// </summary>
    private static void ReadButtons(out Actions held, out Actions pressed, out Actions released)
    {
        held = Actions.None;
        pressed = Actions.None;
        released = Actions.None;

        VirtualButton[] buttons = Buttons();
        for (int index = 0; index < buttons.Length; index++)
        {
            VirtualButton button = buttons[index];

            // The binding is checked with the button's own gamepad index and threshold, so held,
            // pressed and released reflect the raw binding, not the button's buffer.
            if (button.Binding.Check(button.GamepadIndex, button.Threshold))
            {
                held |= Flags[index];
            }

            if (button.Binding.Pressed(button.GamepadIndex, button.Threshold))
            {
                pressed |= Flags[index];
            }

            if (button.Binding.Released(button.GamepadIndex, button.Threshold))
            {
                released |= Flags[index];
            }
        }
    }


    public static ButtonState[] ButtonStates()
    {
        VirtualButton[] buttons = Buttons();
        // One entry per button, in the same order as Buttons.
        ButtonState[] states = new ButtonState[buttons.Length];

        for (int index = 0; index < buttons.Length; index++)
        {
            states[index].Buffer = buttons[index].bufferCounter;
            states[index].Repeat = buttons[index].repeatCounter;
            states[index].Repeating = buttons[index].Repeating;
        }

        return states;
    }

    /// <summary>
    /// states needs at least one entry per button, in Buttons order, such as the array from
    /// ButtonStates; a shorter array throws.
    /// </summary>
    public static void RestoreButtonStates(ButtonState[] states)
    {
        VirtualButton[] buttons = Buttons();
        for (int index = 0; index < buttons.Length; index++)
        {
            buttons[index].bufferCounter = states[index].Buffer;
            buttons[index].repeatCounter = states[index].Repeat;
            buttons[index].Repeating = states[index].Repeating;
        }
    }

    private static DirectionBinds ReadDirectionBinds()
    {
        Settings settings = Settings.Instance;
        int gamepad = Input.Gamepad;
        DirectionBinds binds = DirectionBinds.None;

        // Thresholds differ per group: horizontal move binds use 0.3, vertical move binds 0.7, and
        // dash-only binds 0.25.
        if (settings.LeftMoveOnly.Check(gamepad, 0.3f))
        {
            binds |= DirectionBinds.MoveOnlyLeft;
        }

        if (settings.RightMoveOnly.Check(gamepad, 0.3f))
        {
            binds |= DirectionBinds.MoveOnlyRight;
        }

        if (settings.UpMoveOnly.Check(gamepad, 0.7f))
        {
            binds |= DirectionBinds.MoveOnlyUp;
        }

        if (settings.DownMoveOnly.Check(gamepad, 0.7f))
        {
            binds |= DirectionBinds.MoveOnlyDown;
        }

        if (settings.LeftDashOnly.Check(gamepad, 0.25f))
        {
            binds |= DirectionBinds.DashOnlyLeft;
        }

        if (settings.RightDashOnly.Check(gamepad, 0.25f))
        {
            binds |= DirectionBinds.DashOnlyRight;
        }

        if (settings.UpDashOnly.Check(gamepad, 0.25f))
        {
            binds |= DirectionBinds.DashOnlyUp;
        }

        if (settings.DownDashOnly.Check(gamepad, 0.25f))
        {
            binds |= DirectionBinds.DashOnlyDown;
        }

        return binds;
    }
}
