// Stand-in for the optional Speedrun Tool mod's save states, written from what the mod's
// SpeedrunToolBridge calls: the mod-interop export SpeedrunTool.SaveLoad, where other mods register
// callbacks run around saving and loading a state, and the console commands srt_save and srt_load.
// A state here keeps the session's flags, room and respawn point, the player's position, the level's
// other entities but those of the ignored types, with the values of their own fields, and the values
// the callbacks stored; loading it puts the session and the player back and the level's entities back
// as they were. Not the tool's own code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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

        // Entities of an ignored type stay out of states: saving skips them, loading leaves them as they are.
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
            public Vector2? RespawnPoint;
            public HashSet<string> Flags;
            public readonly Dictionary<Entity, (Vector2 Position, Dictionary<FieldInfo, object> Fields)> Entities =
                new Dictionary<Entity, (Vector2, Dictionary<FieldInfo, object>)>();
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
            State state = new State
            {
                Room = level.Session.Level,
                Position = player.Position,
                RespawnPoint = level.Session.RespawnPoint,
                Flags = new HashSet<string>(level.Session.Flags),
            };
            foreach (Entity entity in level.Entities.Where(Kept))
                state.Entities[entity] = (entity.Position, OwnFields(entity).ToDictionary(field => field, field => field.GetValue(entity)));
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
            level.Session.RespawnPoint = saved.RespawnPoint;
            level.Session.Flags = new HashSet<string>(saved.Flags);
            // Entities that came since the state was saved go; those it holds come back as they were.
            foreach (Entity entity in level.Entities.Concat(level.Entities.ToAdd).Where(Kept).Where(entity => !saved.Entities.ContainsKey(entity)).ToList())
                level.Remove(entity);
            foreach ((Entity entity, (Vector2 position, Dictionary<FieldInfo, object> fields)) in saved.Entities)
            {
                entity.Position = position;
                foreach ((FieldInfo field, object value) in fields)
                    field.SetValue(entity, value);
                if (entity.Scene != level)
                    level.Add(entity);
            }
            level.Entities.UpdateLists();
            foreach (SaveLoadAction action in Actions.ToArray())
                action.LoadState?.Invoke(saved.Values, level);
            Engine.Commands.Log($"State loaded: room {saved.Room} at {saved.Position.X:0.##},{saved.Position.Y:0.##}");
        }

        // The player is kept by its place; entities of an ignored type stay out.
        private static bool Kept(Entity entity) => entity is not Player && !IgnoredTypes.Any(type => type.IsInstanceOfType(entity));

        // The fields that the entity's own classes declare, above the engine's Entity, but those set once.
        private static IEnumerable<FieldInfo> OwnFields(Entity entity)
        {
            for (Type type = entity.GetType(); type != typeof(Entity); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsInitOnly)
                        yield return field;
        }
    }
}
