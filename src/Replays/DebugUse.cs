/*
 * Tracks which rule-changing debug features a recorded run has used, as a set of flags plus the
 * order in which they first appeared. Causes come from the console-command hook and from a
 * per-frame check of whether the console is open. Add records each cause once per run and shows a
 * notice only that first time. Reset must run between runs to clear both the flags and the order,
 * and RunWarning turns the order into localized text.
 */
using System;
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.ClimbTrials.Runs;


namespace Celeste.Mod.ClimbTrials.Replays;


/// <summary>
/// Records whether this completion used something that changes the rules of a trial.
/// </summary>
public static class DebugUse
{
    private const string LogTag = "ClimbTrials/Debug";


    /// <summary>
    /// Bit flags combined with |=, so each cause is held at most once; order holds the same causes
    /// as a list for display.
    /// </summary>
    public static DebugCause Causes { get; private set; } = DebugCause.None;

    /// <summary>Recorded causes in the order they were detected.</summary>
    private static readonly List<DebugCause> order = [];


    #region Initialisation & Unloading

    public static void Load()
    {
        // Any command run through the console counts as console use, before the command itself
        // executes.
        On.Monocle.Commands.ExecuteCommand += OnExecuteCommand;
    }

    public static void Unload()
    {
        On.Monocle.Commands.ExecuteCommand -= OnExecuteCommand;
    }

    /// <summary>
    /// Flags and order are cleared together because Record checks the flags while RunWarning reads
    /// the order.
    /// </summary>
    public static void Reset()
    {
        Causes = DebugCause.None;
        order.Clear();
    }
    #endregion


    public static void CheckFrame()
    {
        // Catches the console being open even when no command is run.
        if (Engine.Commands.Open)
        {
            Add(DebugCause.ConsoleUsed);
        }
    }

    public static void Add(DebugCause cause)
    {
        if (Record(cause))
        {
            Notify(cause);
        }
    }

    /// <returns>Whether the cause was newly recorded.</returns>
    public static bool Record(DebugCause cause)
    {
        // Nothing is recorded outside a run or during a replay, and a cause already set is
        // skipped, so the log line and notice fire once per cause per run; passing None also
        // returns false, since HasFlag(None) is always true.
        if (RunManager.Run is null || RunManager.Replaying || Causes.HasFlag(cause))
        {
            return false;
        }

        Causes |= cause;
        order.Add(cause);
        Logger.Info(LogTag, $"run '{RunManager.Trial?.Id}' debug use: {cause}");
        return true;
    }

    public static void Notify(DebugCause cause)
    {
        RunManager.ShowNotice("climbtrials_notice_debug_" + Key(cause));
    }

    /// <summary>"A run is being recorded, and it used debug features: console, save state."</summary>
    public static string RunWarning() =>
        $"{Dialog.Clean("climbtrials_recording_debug")} {string.Join(", ", order.Select(cause => Dialog.Clean($"climbtrials_debug_{Key(cause)}")))}. ";

    /// <summary>
    /// Maps a single cause to the suffix of its dialog keys; None or a combination of flags throws.
    /// </summary>
    private static string Key(DebugCause cause) => cause switch
    {
        DebugCause.ConsoleUsed => "console",
        DebugCause.SaveStateUsed => "savestate",
        DebugCause.SpeedrunToolEnabled => "speedruntool",
        _ => throw new ArgumentOutOfRangeException(nameof(cause), cause, null)
    };


    #region Hooks

    private static void OnExecuteCommand(On.Monocle.Commands.orig_ExecuteCommand orig, Monocle.Commands self, string command, string[] args)
    {
        // The cause is recorded before orig runs, so it stands even if the command throws.
        Add(DebugCause.ConsoleUsed);
        orig(self, command, args);
    }
    #endregion
}
