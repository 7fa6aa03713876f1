// Stand-in for the game's maps, sessions and save data (AreaData, MapData, Session, SaveData, UserIO).
// Maps are read from stubs/Celeste/Maps/<SID>.json: rooms with bounds, entities and triggers. Written
// from what the mod calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;
using YamlDotNet.Serialization;

namespace Celeste
{
    public enum AreaMode
    {
        Normal,
        BSide,
        CSide,
    }

    public struct AreaKey : IEquatable<AreaKey>
    {
        public int ID;
        public AreaMode Mode;

        public AreaKey(int id, AreaMode mode = AreaMode.Normal)
        {
            ID = id;
            Mode = mode;
        }

        public string SID => AreaData.Get(ID)?.SID;

        public bool Equals(AreaKey other) => ID == other.ID && Mode == other.Mode;

        public override bool Equals(object obj) => obj is AreaKey other && Equals(other);

        public override int GetHashCode() => ID * 3 + (int)Mode;

        public static bool operator ==(AreaKey a, AreaKey b) => a.Equals(b);

        public static bool operator !=(AreaKey a, AreaKey b) => !a.Equals(b);

        public override string ToString() => $"{SID} {Mode}";
    }

    public class ModeProperties
    {
        public MapData MapData;
    }

    // One map: its modes hold the rooms read from the map file.
    public class AreaData
    {
        public static readonly List<AreaData> Areas = new List<AreaData>();
        public static string MapsFolder = Path.Combine(AppContext.BaseDirectory, "Maps");

        public int ID;
        public string SID;
        public string Name;
        public ModeProperties[] Mode;

        public AreaKey ToKey(AreaMode mode = AreaMode.Normal) => new AreaKey(ID, mode);

        // The wipe into the chapter; the stand-in draws none, so it is done at once.
        public void Wipe(Scene scene, bool wipeIn, Action onComplete) => onComplete?.Invoke();

        public static AreaData Get(int id) => id >= 0 && id < Areas.Count ? Areas[id] : null;

        public static AreaData Get(AreaKey key) => Get(key.ID);

        // A map SID not read yet is read from its file; an unknown SID gives null.
        public static AreaData Get(string sid)
        {
            AreaData known = Areas.FirstOrDefault(area => area.SID == sid);
            if (known != null || sid == null)
                return known;
            string file = Path.Combine(MapsFolder, sid.Replace('/', Path.DirectorySeparatorChar) + ".json");
            if (!File.Exists(file))
                return null;
            AreaData area = new AreaData { ID = Areas.Count, SID = sid, Name = sid };
            area.Mode = new[] { new ModeProperties() };
            Areas.Add(area);
            area.Mode[0].MapData = MapData.Read(area.ToKey(), file);
            return area;
        }
    }

    public class MapData
    {
        public AreaKey Area;
        public List<LevelData> Levels = new List<LevelData>();

        public AreaData Data => AreaData.Get(Area);

        public Rectangle Bounds
        {
            get
            {
                Rectangle all = Levels.Count == 0 ? Rectangle.Empty : Levels[0].Bounds;
                foreach (LevelData level in Levels)
                    all = Rectangle.Union(all, level.Bounds);
                return all;
            }
        }

        public LevelData Get(string name) => Levels.FirstOrDefault(level => level.Name == name);

        public LevelData GetAt(Vector2 at) => Levels.FirstOrDefault(level => level.Check(at));

        /// <summary>
        /// Rooms are read from a JSON file here; the game reads its maps from the binary .bin
        /// format.
        /// </summary>
        internal static MapData Read(AreaKey area, string file)
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(file));
            MapData map = new MapData { Area = area };
            foreach (JsonElement room in document.RootElement.GetProperty("rooms").EnumerateArray())
                map.Levels.Add(LevelData.Read(room));
            return map;
        }
    }

    public class LevelData
    {
        public string Name;
        public Rectangle Bounds;
        public Vector2 CameraOffset;
        public List<EntityData> Entities = new List<EntityData>();
        public List<EntityData> Triggers = new List<EntityData>();
        public List<Vector2> Spawns = new List<Vector2>();
        public bool Dark;

        public Vector2 Position => new Vector2(Bounds.X, Bounds.Y);

        public bool Check(Vector2 at) => at.X >= Bounds.Left && at.Y >= Bounds.Top && at.X < Bounds.Right && at.Y < Bounds.Bottom;

        internal static LevelData Read(JsonElement room)
        {
            JsonElement bounds = room.GetProperty("bounds");
            LevelData level = new LevelData
            {
                Name = room.GetProperty("name").GetString(),
                Bounds = new Rectangle(bounds.GetProperty("x").GetInt32(), bounds.GetProperty("y").GetInt32(),
                    bounds.GetProperty("width").GetInt32(), bounds.GetProperty("height").GetInt32()),
            };
            if (room.TryGetProperty("cameraOffset", out JsonElement offset))
                level.CameraOffset = new Vector2(offset.GetProperty("x").GetSingle(), offset.GetProperty("y").GetSingle());
            if (room.TryGetProperty("entities", out JsonElement entities))
                foreach (JsonElement entity in entities.EnumerateArray())
                    level.Entities.Add(EntityData.Read(entity, level));
            if (room.TryGetProperty("triggers", out JsonElement triggers))
                foreach (JsonElement trigger in triggers.EnumerateArray())
                    level.Triggers.Add(EntityData.Read(trigger, level));
            level.Spawns = level.Entities.Where(entity => entity.Name == "player").Select(entity => level.Position + entity.Position).ToList();
            return level;
        }
    }

    public class EntityData
    {
        public int ID;
        public string Name;
        public LevelData Level;
        public Vector2 Position;
        public Vector2[] Nodes = Array.Empty<Vector2>();
        public int Width;
        public int Height;
        public Dictionary<string, object> Values = new Dictionary<string, object>();

        internal static EntityData Read(JsonElement element, LevelData level)
        {
            EntityData data = new EntityData
            {
                ID = element.GetProperty("id").GetInt32(),
                Name = element.GetProperty("name").GetString(),
                Level = level,
                Position = new Vector2(element.GetProperty("x").GetSingle(), element.GetProperty("y").GetSingle()),
                Width = element.TryGetProperty("width", out JsonElement width) ? width.GetInt32() : 0,
                Height = element.TryGetProperty("height", out JsonElement height) ? height.GetInt32() : 0,
            };
            if (element.TryGetProperty("nodes", out JsonElement nodes))
                data.Nodes = nodes.EnumerateArray().Select(node => new Vector2(node[0].GetSingle(), node[1].GetSingle())).ToArray();
            if (element.TryGetProperty("values", out JsonElement values))
                foreach (JsonProperty value in values.EnumerateObject())
                    data.Values[value.Name] = value.Value.ValueKind switch
                    {
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        JsonValueKind.Number => value.Value.GetSingle(),
                        _ => value.Value.ToString(),
                    };
            return data;
        }

        public bool Has(string key) => Values.ContainsKey(key);

        public string Attr(string key, string defaultValue = "") => Values.TryGetValue(key, out object value) ? value.ToString() : defaultValue;

        public bool Bool(string key, bool defaultValue = false) =>
            Values.TryGetValue(key, out object value) ? value is bool flag ? flag : bool.TryParse(value.ToString(), out bool parsed) ? parsed : defaultValue : defaultValue;

        public float Float(string key, float defaultValue = 0f) =>
            Values.TryGetValue(key, out object value) ? Convert.ToSingle(value, System.Globalization.CultureInfo.InvariantCulture) : defaultValue;

        public int Int(string key, int defaultValue = 0) => (int)Float(key, defaultValue);
    }

    public struct EntityID : IEquatable<EntityID>
    {
        public string Level;
        public int ID;

        public EntityID(string level, int id)
        {
            Level = level;
            ID = id;
        }

        public string Key => Level + ":" + ID;

        public bool Equals(EntityID other) => Level == other.Level && ID == other.ID;

        public override bool Equals(object obj) => obj is EntityID other && Equals(other);

        public override int GetHashCode() => (Level?.GetHashCode() ?? 0) * 31 + ID;

        public static bool operator ==(EntityID a, EntityID b) => a.Equals(b);

        public static bool operator !=(EntityID a, EntityID b) => !a.Equals(b);

        public override string ToString() => Key;
    }

    public struct PlayerInventory
    {
        public int Dashes;
        public bool DreamDash;
        public bool Backpack;
        public bool NoRefills;

        public PlayerInventory(int dashes = 1, bool dreamDash = true, bool backpack = true, bool noRefills = false)
        {
            Dashes = dashes;
            DreamDash = dreamDash;
            Backpack = backpack;
            NoRefills = noRefills;
        }

        public static readonly PlayerInventory Default = new PlayerInventory(1);
    }

    public class Session
    {
        public enum CoreModes
        {
            None,
            Hot,
            Cold,
        }

        public AreaKey Area;
        public string Level;
        public Vector2? RespawnPoint;
        public bool FirstLevel = true;
        public bool StartedFromBeginning = true;
        public PlayerInventory Inventory = PlayerInventory.Default;
        public CoreModes CoreMode;
        public float BloomBaseAdd;
        public float LightingAlphaAdd;
        public string ColorGrade = "none";
        public HashSet<string> Flags = new HashSet<string>();
        public HashSet<EntityID> DoNotLoad = new HashSet<EntityID>();
        public HashSet<EntityID> Strawberries = new HashSet<EntityID>();
        public bool[] SummitGems = new bool[6];
        public bool Cassette;
        public bool HeartGem;
        public bool Dreaming;
        public TimeSpan Time;

        public Session(AreaKey area, string checkpoint = null)
        {
            Area = area;
            Level = checkpoint ?? MapData?.Levels.FirstOrDefault()?.Name;
        }

        public MapData MapData => AreaData.Get(Area)?.Mode[(int)Area.Mode].MapData;

        public LevelData LevelData => MapData?.Get(Level);

        public void SetFlag(string flag, bool setTo = true)
        {
            if (setTo)
                Flags.Add(flag);
            else
                Flags.Remove(flag);
        }

        public bool GetFlag(string flag) => Flags.Contains(flag);

        public Vector2 GetSpawnPoint(Vector2 from)
        {
            List<Vector2> spawns = LevelData?.Spawns ?? new List<Vector2>();
            return spawns.Count == 0 ? LevelData?.Position ?? Vector2.Zero : spawns.OrderBy(spawn => (spawn - from).LengthSquared()).First();
        }
    }

    public struct Assists : IEquatable<Assists>
    {
        public int GameSpeed;
        public bool Invincible;
        public int DashMode;
        public bool DashAssist;
        public bool InfiniteStamina;
        public bool MirrorMode;
        public bool ThreeSixtyDashing;
        public bool InvisibleMotion;
        public bool NoGrabbing;
        public bool LowFriction;
        public bool SuperDashing;
        public bool Hiccups;
        public bool PlayAsBadeline;

        public static readonly Assists Default = new Assists { GameSpeed = 10 };

        public bool Equals(Assists other) =>
            GameSpeed == other.GameSpeed && Invincible == other.Invincible && DashMode == other.DashMode
            && DashAssist == other.DashAssist && InfiniteStamina == other.InfiniteStamina && MirrorMode == other.MirrorMode
            && ThreeSixtyDashing == other.ThreeSixtyDashing && InvisibleMotion == other.InvisibleMotion
            && NoGrabbing == other.NoGrabbing && LowFriction == other.LowFriction && SuperDashing == other.SuperDashing
            && Hiccups == other.Hiccups && PlayAsBadeline == other.PlayAsBadeline;

        public override bool Equals(object obj) => obj is Assists other && Equals(other);

        public override int GetHashCode() => GameSpeed;
    }

    // A player's save file: the session being played and the assists.
    public class SaveData
    {
        public static SaveData Instance;

        public string Name = "Madeline";
        public int FileSlot;
        public Assists Assists = Assists.Default;
        public bool AssistMode;
        public bool VariantMode;
        public bool DebugMode;
        public AreaKey LastArea;
        public Session CurrentSession;
        public int TotalStrawberries;

        [YamlIgnore]
        public AreaKey LastArea_Safe
        {
            get => LastArea;
            set => LastArea = value;
        }

        public static void Start(SaveData data, int slot)
        {
            Instance = data;
            Instance.FileSlot = slot;
            Instance.AfterInitialize();
        }

        public static SaveData Load(int slot)
        {
            string file = Path.Combine(UserIO.SavePath, slot + ".celeste");
            // Saves are read as YAML in this stub, and a missing file gives a fresh SaveData; the
            // game's .celeste save files are XML.
            SaveData data = File.Exists(file)
                ? new DeserializerBuilder().IgnoreUnmatchedProperties().Build().Deserialize<SaveData>(File.ReadAllText(file))
                : new SaveData();
            data.FileSlot = slot;
            return data;
        }

        public static void InitializeDebugMode(bool loadExisting = true)
        {
            // The loadExisting argument is ignored here, so any existing debug save is never
            // loaded, unlike the game, which can load it.
            Instance = new SaveData { DebugMode = true, FileSlot = -1 };
            Instance.AfterInitialize();
        }

        public void AfterInitialize()
        {
            // Only the assist checks run here; the game's AfterInitialize does much more setup of
            // the save.
            AssistModeChecks();
        }

        public void AssistModeChecks() => On.Celeste.SaveData.AssistModeChecksHooks.Chain(self => self.orig_AssistModeChecks())(this);

        private void orig_AssistModeChecks()
        {
            if (!AssistMode && !VariantMode)
                Assists = Assists.Default with { NoGrabbing = Assists.NoGrabbing };
        }

        public void StartSession(Session session)
        {
            CurrentSession = session;
        }

        public void RegisterSummitGem(int id) => On.Celeste.SaveData.RegisterSummitGemHooks.Chain((self, gem) => self.orig_RegisterSummitGem(gem))(this, id);

        private void orig_RegisterSummitGem(int id)
        {
            // The gem is recorded on the current session in this stub, and nothing happens when
            // there is no session; the game records summit gems in the save data itself.
            if (CurrentSession != null && id >= 0 && id < CurrentSession.SummitGems.Length)
                CurrentSession.SummitGems[id] = true;
        }

        public bool SetCheckpoint(AreaKey area, string level) =>
            On.Celeste.SaveData.SetCheckpointHooks.Chain((self, key, room) => self.orig_SetCheckpoint(key, room))(this, area, level);

        private bool orig_SetCheckpoint(AreaKey area, string level)
        {
            Logger.Info("SaveData", $"checkpoint set: {area} {level}");
            // This always returns true and stores nothing; in the game the result tells whether
            // the checkpoint was new to the save.
            return true;
        }
    }

    // The save folder: the game's settings and save files, and the files of the mods.
    public static class UserIO
    {
        public static string SavePath = Path.Combine(Environment.CurrentDirectory, "Saves");

        public static string GetSaveFilePath(string name = null) => name == null ? SavePath : Path.Combine(SavePath, name);

        public static void SaveHandler(bool file, bool settings) => On.Celeste.UserIO.SaveHandlerHooks.Chain(orig_SaveHandler)(file, settings);

        private static void orig_SaveHandler(bool file, bool settings)
        {
            Directory.CreateDirectory(SavePath);
            // Files are written as YAML here; the game writes its save and settings files as XML.
            ISerializer writer = new SerializerBuilder().Build();
            if (file && SaveData.Instance != null && SaveData.Instance.FileSlot >= 0)
                File.WriteAllText(Path.Combine(SavePath, SaveData.Instance.FileSlot + ".celeste"), writer.Serialize(SaveData.Instance));
            if (settings)
            {
                // Only three settings are written in this stub; the game saves the whole settings
                // object.
                File.WriteAllText(Path.Combine(SavePath, "settings.celeste"),
                    writer.Serialize(new { Settings.Instance.Language, Settings.Instance.GrabMode, Settings.Instance.ScreenShake }));
                foreach (EverestModule module in Everest.Modules.ToList())
                    module.SaveSettings();
            }
        }
    }
}
