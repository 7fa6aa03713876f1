/*
 * One replay frame: raw input (action flags, axes, aim vectors, direction binds) plus a compact
 * player snapshot for comparison during playback. Scales are packed into sbytes at 16 steps per
 * 1.0, dash direction into a byte index, and the boolean properties read bits of Flags.
 */
using System;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.ClimbTrials.Replays;


public struct InputFrame
{
    public Actions Held;
    public Actions Pressed;
    public Actions Released;

    public bool GrabToggle;
    public bool HasPlayer;

    public sbyte MoveX;
    public sbyte MoveY;

    public sbyte GliderMoveY;

    public DirectionBinds Binds;

    public const float ScaleUnit = 16f;

    public Vector2 Aim;
    public Vector2 Feather;

    public Vector2 Position;

    public int State;
    public int Dashes;
    public byte DashDir;
    public float Stamina;

    public byte AnimId;
    public byte AnimFrame;
    public sbyte ScaleX;
    public sbyte ScaleY;

    public FrameFlags Flags;

    public bool LevelUpdated => (Flags & FrameFlags.LevelUpdated) != 0;
    public bool FacingLeft => (Flags & FrameFlags.FacingLeft) != 0;
    public bool Paused => (Flags & FrameFlags.Paused) != 0;
    public bool Transitioning => (Flags & FrameFlags.Transitioning) != 0;

    /// <summary>
    /// Scale is multiplied by 16, rounded and clamped to -128..127: 1.0 gives 16, 0.5 gives 8, and
    /// 10 gives 127.
    /// </summary>
    public static sbyte ScaleToSByte(float scale) =>
        (sbyte)Math.Clamp(Math.Round(scale * ScaleUnit), sbyte.MinValue, sbyte.MaxValue);


    private static readonly Vector2[] DashDirections =
    [
        new(-1, -1),
        new(0, -1),
        new(1, -1),
        new(-1, 0),
        new(1, 0),
        new(-1, 1),
        new(0, 1),
        new(1, 1)
    ];

    /// <summary>
    /// <value>0 is no direction, 1-8 index the eight dash directions.</value>
    /// </summary>
    public static byte DashDirToByte(Vector2 direction)
    {
        // Each component is reduced to its sign; (0,0) is not in the table, so it returns 0.
        Vector2 quantised = new(Math.Sign(direction.X), Math.Sign(direction.Y));
        int index = Array.IndexOf(DashDirections, quantised);

        return index < 0 ? (byte)0 : (byte)(index + 1);
    }

    /// <summary>
    /// Diagonals come back normalised, so 1 yields about (-0.707, -0.707) rather than (-1, -1).
    /// </summary>
    public static Vector2 DashDirFromByte(byte value) => value == 0 ? Vector2.Zero : Vector2.Normalize(DashDirections[value - 1]);
}
