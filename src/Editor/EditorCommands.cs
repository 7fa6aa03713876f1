/*
 * Console commands that build a trial draft inside the running game, all reading or writing the
 * static TrialDraft so one draft grows across several commands. ct_edit loads an existing trial
 * into the draft and enters its start room. The placement commands start a TrialDesigner mode on
 * the current level, and the _rm commands pop the newest entry off the draft's lists. ct_exp logs
 * the draft as JSON and then resets it.
 */
using Celeste.Mod.ClimbTrials.Commands;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Runs;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Editor;

public static class EditorCommands
{
    private const string LogTag = "ClimbTrials/Def";

    [Command("ct_edit", "ClimbTrials: load a trial as draft and teleport to the start room. ct_edit [trialId], default: the loaded trial")]
    public static void DraftEdit(string trialId = null)
    {
        // With no argument the currently loaded trial is edited; if there is none either, the
        // command only logs a hint.
        trialId ??= RunManager.Trial?.Id;
        if (trialId is null)
        {
            Engine.Commands.Log("no trial loaded. ct_edit <trialId>, or start a trial first");
            return;
        }

        Trial trial = Campaigns.FindTrial(trialId);
        if (trial is null)
        {
            Engine.Commands.Log($"unknown trial '{trialId}'.");
            return;
        }

        TrialDraft.Load(trial);
        EnterRoomOnDebugSave(trial.Run);
        Engine.Commands.Log($"editing '{trial.Id}'");
    }

    [Command("ct_spawn", "ClimbTrials: place the spawn point in a trial draft")]
    public static void DraftSpawn()
    {
        if (ConsoleOutput.TryGetLevel(out Level level))
        {
            // Does nothing when TryGetLevel yields no level; otherwise Begin starts the designer's
            // spawn mode, logs the hint and closes the console.
            Begin(TrialDesigner.GetOrAddDesigner(level).BeginSpawn, "left click to place the spawn point");
        }
    }

    [Command("ct_spawn_facing", "ClimbTrials: set the direction the player faces at the trial spawn. ct_spawn_facing left|right|default")]
    public static void DraftSpawnFacing(string facing = null)
    {
        // Matching ignores case, so LEFT works; a missing argument is null, falls to the default
        // branch and only prints usage. The word default stores null, which the confirmation
        // prints as default.
        switch (facing?.ToLowerInvariant())
        {
            case "left":
                TrialDraft.SpawnFacing = Facings.Left;
                break;
            case "right":
                TrialDraft.SpawnFacing = Facings.Right;
                break;
            case "default":
                TrialDraft.SpawnFacing = null;
                break;
            default:
                Engine.Commands.Log("usage: ct_spawn_facing left|right|default");
                return;
        }

        Engine.Commands.Log($"spawn facing: {TrialDraft.SpawnFacing?.ToString() ?? "default"}");
    }

    [Command("ct_waypoint", "ClimbTrials: place a waypoint in a trial draft")]
    public static void DraftWaypoint()
    {
        if (ConsoleOutput.TryGetLevel(out Level level))
        {
            Begin(TrialDesigner.GetOrAddDesigner(level).BeginWaypoint,
                "left click to place the waypoint, shift-click to save the player position as its spawn, control-click for no spawn");
        }
    }

    [Command("ct_waypoint_rm", "ClimbTrials: remove the last placed waypoint")]
    public static void DraftWaypointRemove()
    {
        if (TrialDraft.Waypoints.Count == 0)
        {
            Engine.Commands.Log("no waypoints placed");
            return;
        }

        // Waypoints behave as a stack: only the newest entry is removed and the order of the rest
        // is kept.
        TrialDraft.PlacedWaypoint removed = TrialDraft.Waypoints[^1];
        TrialDraft.Waypoints.RemoveAt(TrialDraft.Waypoints.Count - 1);
        Engine.Commands.Log($"removed waypoint {TrialDraft.WaypointText(removed)}");
    }

    [Command("ct_ignore_berry", "ClimbTrials: hide a room's berries from the goal indicator in the trial draft. ct_ignore_berry [room]")]
    public static void DraftIgnoreBerries(string room = null)
    {
        if (!ConsoleOutput.TryGetLevel(out Level level))
        {
            return;
        }

        // Without an argument the player's current room is used; any other name is looked up in
        // the map, and an unknown name only logs.
        room ??= level.Session.Level;
        LevelData data = level.Session.MapData.Get(room);
        if (data is null)
        {
            Engine.Commands.Log($"unknown room '{room}'");
            return;
        }

        int berries = 0;
        foreach (EntityData berry in data.Entities)
        {
            if (!RunDefinition.IsTargetBerry(berry))
            {
                continue;
            }

            // The count includes berries already listed, so the no-berries message appears only
            // when the room has no target berries at all, not when every one was already ignored.
            berries++;
            EntityID id = new EntityID(room, berry.ID);
            if (TrialDraft.IgnoredStrawberries.Contains(id))
            {
                Engine.Commands.Log($"already listed {TrialDraft.BerryText(id)}");
                continue;
            }

            TrialDraft.IgnoredStrawberries.Add(id);
            Engine.Commands.Log($"ignoring {TrialDraft.BerryText(id)}");
        }

        if (berries == 0)
        {
            Engine.Commands.Log($"no berries in room '{room}'");
        }
    }

    [Command("ct_ignore_berry_rm", "ClimbTrials: remove the last ignored berry from the trial draft")]
    public static void DraftIgnoreBerryRemove()
    {
        if (TrialDraft.IgnoredStrawberries.Count == 0)
        {
            Engine.Commands.Log("no ignored berries");
            return;
        }

        // Removes the newest ignored berry whichever room it came from, not just one in the
        // current room.
        EntityID removed = TrialDraft.IgnoredStrawberries[^1];
        TrialDraft.IgnoredStrawberries.RemoveAt(TrialDraft.IgnoredStrawberries.Count - 1);
        Engine.Commands.Log($"removed {TrialDraft.BerryText(removed)}");
    }

    [Command("ct_fin", "ClimbTrials: draw the finish in a trial draft")]
    public static void DraftFinish()
    {
        if (ConsoleOutput.TryGetLevel(out Level level))
        {
            Begin(TrialDesigner.GetOrAddDesigner(level).BeginFinish, "draw the finish rectangle with the mouse");
        }
    }

    [Command("ct_split", "ClimbTrials: draw a split rectangle in a trial draft")]
    public static void DraftSplit()
    {
        if (ConsoleOutput.TryGetLevel(out Level level))
        {
            Begin(TrialDesigner.GetOrAddDesigner(level).BeginSplit, "draw the split rectangle with the mouse");
        }
    }

    [Command("ct_split_rm", "ClimbTrials: remove the last drawn split rectangle")]
    public static void DraftSplitRemove()
    {
        if (TrialDraft.SplitRects.Count == 0)
        {
            Engine.Commands.Log("no split rectangles drawn");
            return;
        }

        SplitRect removed = TrialDraft.SplitRects[^1];
        TrialDraft.SplitRects.RemoveAt(TrialDraft.SplitRects.Count - 1);
        Engine.Commands.Log($"removed split rectangle {TrialDraft.SplitRectText(removed)}");
    }

    [Command("ct_fin_heart", "ClimbTrials: make the current room's heart the finish of a trial draft")]
    public static void DraftFinishHeart()
    {
        if (!ConsoleOutput.TryGetLevel(out Level level))
        {
            return;
        }

        string room = level.Session.Level;
        // Searches only the current room's entities; blackGem entities with the fake flag set are
        // not counted.
        System.Collections.Generic.List<EntityData> hearts = level.Session.LevelData.Entities
            .FindAll(entity => entity.Name == "blackGem" && !entity.Bool("fake"));

        // Exactly one heart is required; with zero or several the existing finish is left
        // unchanged.
        if (hearts.Count != 1)
        {
            Engine.Commands.Log(hearts.Count == 0
                ? $"no heart in room '{room}'"
                : $"{hearts.Count} hearts in room '{room}', draw a zone instead");
            return;
        }

        TrialDraft.Finish = new TrialDraft.PlacedFinish(room, FinishKind.Heart, null);
        Engine.Commands.Log($"finish: the heart in '{room}'");
    }

    [Command("ct_fin_enter", "ClimbTrials: make entering the current room the finish of a trial draft; optionally a finish drawn with ct_fin is used as the goal indicator target")]
    public static void DraftFinishEnter()
    {
        if (!ConsoleOutput.TryGetLevel(out Level level))
        {
            return;
        }

        string room = level.Session.Level;
        // A rectangle from an earlier ct_fin is kept as the indicator target only if it was drawn
        // in this same room: drawn in room A, then ct_fin_enter in A keeps it, in room B drops it.
        // Either way the previous finish is replaced.
        Rectangle? target = TrialDraft.Finish is { Rect: Rectangle rect } drawn && drawn.Room == room
            ? rect
            : null;
        TrialDraft.Finish = new TrialDraft.PlacedFinish(room, FinishKind.RoomEnter, target);
        Engine.Commands.Log(target.HasValue
            ? $"finish: entering '{room}', indicator points at the finish rectangle"
            : $"finish: entering '{room}', indicator points at the room's centre");
    }

    [Command("ct_exp", "ClimbTrials: export the trial draft as JSON, copy it from log.txt. ct_exp [id] [name]")]
    public static void DraftExport(string id = null, string name = null)
    {
        // Each value prefers the argument, then what the draft already holds; the id finally falls
        // back to Campaigns.NextTrialId() and the name to the id, so a bare ct_exp on a new draft
        // names the trial after its generated id.
        TrialDraft.Id = id ?? TrialDraft.Id ?? Campaigns.NextTrialId();
        TrialDraft.Name = name ?? TrialDraft.Name ?? TrialDraft.Id;
        ConsoleOutput.Log(LogTag, TrialDraft.TrialJson());
        // The draft is reset right after logging, so later edits start from the reset draft.
        TrialDraft.Reset();
    }

    private static void EnterRoomOnDebugSave(RunDefinition run)
    {
        // Any running trial is stopped first, then the debug save is set up and its last area set
        // to the trial's area before the new session loads.
        RunManager.Stop();
        SaveData.InitializeDebugMode();
        AreaKey area = run.Area;
        SaveData.Instance.LastArea_Safe = area;
        // The session opens in the run's start room with the run's spawn as both its respawn point
        // and the loader's start position, flagged as not entered from the chapter start.
        RunManager.SwitchScene(new LevelLoader(new Session(area)
        {
            Level = run.StartRoom,
            RespawnPoint = run.Spawn,
            FirstLevel = false,
            StartedFromBeginning = false,
        }, run.Spawn));
    }

    /// <summary>
    /// begin runs first to start the designer mode, then the hint is logged with the right-click
    /// cancel note, and the console is closed last.
    /// </summary>
    private static void Begin(System.Action begin, string hint)
    {
        begin();
        Engine.Commands.Log($"{hint}, right click to cancel");
        ConsoleOutput.Close();
    }
}
