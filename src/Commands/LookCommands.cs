using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Commands;

/// <summary>Console command that prints the lighting and camera values a room uses, as the starting point for
/// choosing the look and the camera offsets of a trial level.</summary>
public static class LookCommands
{
    private const string LogTag = "ClimbTrials/Look";

    // One room cell in pixels, the size the camera steps across.
    private static readonly Vector2 Cell = new Vector2(48f, 32f);

    /// <summary>
    /// Command: ct_look
    ///     Prints the current room, its look and its camera offsets, to the console and to the log.</summary>
    [Command("ct_look", "ClimbTrials: print the room's look and camera values, for a trial's BloomBaseAdd, LightingAlphaAdd and CameraOffsets")]
    public static void Look()
    {
        // Without a level there is nothing to read, so the command prints nothing further.
        if (!ConsoleOutput.TryGetLevel(out var level)) return;

        var session = level.Session;

        // The look of the room, the editor's light, bloom and color grade columns, plus the two session values a
        // trial can add on top of them.
        Log($"room '{session.Level}'" +
            $", map camera offset {Xy(session.LevelData.CameraOffset)}" +
            $", level camera offset {Xy(level.CameraOffset / Cell)}");
        Log($"bloom base {FormatFloat(level.Bloom.Base)}" +
            $", strength {FormatFloat(level.Bloom.Strength)}" +
            $", session add {FormatFloat(session.BloomBaseAdd)}");
        // The base, the session add and the live alpha are printed separately, so each can be
        // checked against the room's own setting.
        Log($"lighting base {FormatFloat(level.BaseLightingAlpha)}" +
            $", session add {FormatFloat(session.LightingAlphaAdd)}" +
            $", current {FormatFloat(level.Lighting.Alpha)}" +
            $", dark room {level.DarkRoom}");
        Log($"color grade '{session.ColorGrade}'");

        // The camera triggers in the room, each with its offset or target, marking those the player is inside, so
        // a reading taken inside a trigger says whether the offset was the map's or the trigger's.
        Log("camera triggers: " + CameraTriggers(level));
    }

    /// <summary>
    /// The camera triggers in the room, each with its offset or target and its area, marking the ones the player
    /// is standing in.</summary>
    /// <param name="level">The level to list the triggers of.</param>
    private static string CameraTriggers(Level level)
    {
        // This is null when no player is in the room, and then no trigger is marked inside.
        var player = level.Tracker.GetEntity<Player>();
        var found = new List<string>();

        // Every tracked trigger is walked, and only the camera kinds matched below are kept.
        foreach (var trigger in level.Tracker.GetEntities<Trigger>())
        {
            // What the trigger does, as the three kinds of camera trigger of Celeste and Everest's smooth one; any
            // other trigger is left out.
            string kind = trigger switch
            {
                CameraOffsetTrigger offset =>
                    $"offset {Xy(offset.CameraOffset / Cell)}",
                CameraAdvanceTargetTrigger advance =>
                    $"camera target {Xy(advance.Target)}" +
                    $", strength {Xy(advance.LerpStrength)}{Axes(advance.XOnly, advance.YOnly)}",
                CameraTargetTrigger target =>
                    $"camera target {Xy(target.Target)}" +
                    $", strength {FormatFloat(target.LerpStrength)}{Axes(target.XOnly, target.YOnly)}",
                Mod.Entities.SmoothCameraOffsetTrigger =>
                    "Everest smooth offset",
                _ => null,
            };
            // Other triggers are dropped here, so a room that has only those prints none.
            if (kind == null) continue;

            // Whether the player is standing in it, the point a reading of the camera is taken at.
            string area = player != null && player.CollideCheck(trigger) ? ", inside" : "";

            // Position and size stay in pixels, while trigger offsets are divided by Cell, so an
            // offset of (96, 64) pixels prints as (2, 2).
            found.Add($"{trigger.GetType().Name} at {Xy(trigger.Position)}" +
                      $" size {Xy(new Vector2(trigger.Width, trigger.Height))}: {kind}{area}");
        }

        // An empty list prints none instead of leaving nothing after the colon.
        return found.Count == 0 ? "none" : string.Join("; ", found);
    }

    /// <summary>The axes a camera trigger moves along, marked only when not both.</summary>
    private static string Axes(bool xOnly, bool yOnly) =>
        xOnly ? ", xOnly" : yOnly ? ", yOnly" : "";

    /// <summary>A number without trailing zeros.</summary>
    private static string FormatFloat(float value) => value.ToString("0.###");

    /// <summary>Two numbers, a pair such as an offset in the editor.</summary>
    private static string Xy(Vector2 vector) => $"({FormatFloat(vector.X)}, {FormatFloat(vector.Y)})";

    /// <summary>Writes a line to the console and to the log.</summary>
    private static void Log(string line) => ConsoleOutput.Log(LogTag, line);
}
