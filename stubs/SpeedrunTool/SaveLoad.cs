// Stand-in for the optional Speedrun Tool mod's save states, written from what the mod's
// SpeedrunToolBridge calls: the mod-interop export SpeedrunTool.SaveLoad, where other mods register
// callbacks run around saving and loading a state, and the console commands srt_save and srt_load.
// A state here keeps the player's room and position and the values the callbacks stored; loading it
// puts the player back there. Not the tool's own code.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.ModInterop;

namespace Celeste.Mod.SpeedrunTool.SaveLoad
{
    // What another mod registered; the object handed back as its handle.
    public sealed class SaveLoadAction
    {
        public Action<Dictionary<Type, Dictionary<string, object>>, Level> SaveState;
        public Action<Dictionary<Type, Dictionary<string, object>>, Level> LoadState;
        public Action ClearState;
        public Action<Level> BeforeSaveState;
        public Action<Level> BeforeLoadState;
        public Action PreCloneEntities;
    }

    [ModExportName("SpeedrunTool.SaveLoad")]
    public static class SaveLoadExports
    {
        public static object RegisterSaveLoadAction(
            Action<Dictionary<Type, Dictionary<string, object>>, Level> saveState,
            Action<Dictionary<Type, Dictionary<string, object>>, Level> loadState,
            Action clearState,
            Action<Level> beforeSaveState,
            Action<Level> beforeLoadState,
            Action preCloneEntities)
        {
            SaveLoadAction action = new SaveLoadAction
            {
                SaveState = saveState,
                LoadState = loadState,
                ClearState = clearState,
                BeforeSaveState = beforeSaveState,
                BeforeLoadState = beforeLoadState,
                PreCloneEntities = preCloneEntities,
            };
            StateManager.Actions.Add(action);
            return action;
        }

        public static void Unregister(object handle) => StateManager.Actions.Remove(handle as SaveLoadAction);

        // Entities of an ignored type stay out of states. The stand-in's states hold no entities but
        // the player's place, so the set is only kept.
        public static void IgnoreSaveState(Type type, bool ignore)
        {
            if (ignore)
                StateManager.IgnoredTypes.Add(type);
            else
                StateManager.IgnoredTypes.Remove(type);
        }
    }

    public static class StateManager
    {
        internal static readonly List<SaveLoadAction> Actions = new List<SaveLoadAction>();
        internal static readonly HashSet<Type> IgnoredTypes = new HashSet<Type>();
        private static State saved;

        private sealed class State
        {
            public string Room;
            public Vector2 Position;
            public readonly Dictionary<Type, Dictionary<string, object>> Values = new Dictionary<Type, Dictionary<string, object>>();
        }

        [Command("srt_save", "Speedrun Tool: save a state")]
        public static void SaveState()
        {
            if (Engine.Scene is not Level level || level.Tracker.GetEntity<Player>() is not Player player)
            {
                Engine.Commands.Log("No level to save a state in");
                return;
            }
            State state = new State { Room = level.Session.Level, Position = player.Position };
            foreach (SaveLoadAction action in Actions.ToArray())
                action.BeforeSaveState?.Invoke(level);
            foreach (SaveLoadAction action in Actions.ToArray())
                action.SaveState?.Invoke(state.Values, level);
            saved = state;
            Engine.Commands.Log($"State saved: room {state.Room} at {state.Position.X:0.##},{state.Position.Y:0.##}");
        }

        [Command("srt_load", "Speedrun Tool: load the saved state")]
        public static void LoadState()
        {
            if (saved == null || Engine.Scene is not Level level)
            {
                Engine.Commands.Log("No state to load");
                return;
            }
            foreach (SaveLoadAction action in Actions.ToArray())
                action.BeforeLoadState?.Invoke(level);
            if (level.Session.Level == saved.Room && level.Tracker.GetEntity<Player>() is Player player)
                player.Position = saved.Position;
            else
            {
                level.Session.Level = saved.Room;
                level.Session.RespawnPoint = saved.Position;
                level.LoadLevel(Player.IntroTypes.None);
            }
            foreach (SaveLoadAction action in Actions.ToArray())
                action.LoadState?.Invoke(saved.Values, level);
            Engine.Commands.Log($"State loaded: room {saved.Room} at {saved.Position.X:0.##},{saved.Position.Y:0.##}");
        }
    }
}
