// Stand-in for the mod loader (Everest): finds mods in the Mods folder, loads their DLLs, creates
// their modules, keeps their settings and save data as YAML, raises the events the mod subscribes to
// and serves the mods' files. Written from what the mod calls; not the loader's own code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Monocle;
using YamlDotNet.Serialization;

namespace Celeste.Mod
{
    public static class Logger
    {
        public static string LogFile;
        private static readonly object writing = new object();

        public static void Log(string level, string tag, string message)
        {
            string line = $"({DateTime.Now:HH:mm:ss}) [Everest] [{level}] [{tag}] {message}";
            lock (writing)
            {
                if (LogFile != null)
                    File.AppendAllText(LogFile, line + Environment.NewLine);
                if (level != "Verbose")
                    Console.Error.WriteLine(line);
            }
        }

        public static void Verbose(string tag, string message) => Log("Verbose", tag, message);

        public static void Debug(string tag, string message) => Log("Debug", tag, message);

        public static void Info(string tag, string message) => Log("Info", tag, message);

        public static void Warn(string tag, string message) => Log("Warn", tag, message);

        public static void Error(string tag, string message) => Log("Error", tag, message);
    }

    public class EverestModuleMetadata
    {
        public string Name { get; set; }
        public Version Version { get; set; } = new Version(1, 0);
        public string DLL { get; set; }
        public string PathDirectory { get; set; } = "";
        public string PathArchive { get; set; } = "";
    }

    // One file or folder of a loaded mod, by its path inside the mod (without the extension's dot
    // rules of the real loader: the path is the file's path with '/' separators).
    public class ModAsset
    {
        public string PathVirtual { get; }
        public string PathReal { get; }
        public List<ModAsset> Children { get; } = new List<ModAsset>();

        public ModAsset(string pathVirtual, string pathReal)
        {
            PathVirtual = pathVirtual;
            PathReal = pathReal;
        }

        public byte[] Data => File.ReadAllBytes(PathReal);
    }

    public static class Everest
    {
        public static readonly List<EverestModule> Modules = new List<EverestModule>();

        // Writes the game's and every module's settings, as the game does when its options are saved.
        public static IEnumerator SaveSettings()
        {
            UserIO.SaveHandler(false, true);
            yield break;
        }

        public static class Content
        {
            private static readonly Dictionary<string, ModAsset> assets = new Dictionary<string, ModAsset>(StringComparer.OrdinalIgnoreCase);

            public static bool TryGet(string path, out ModAsset asset) => assets.TryGetValue(path.Replace('\\', '/').Trim('/'), out asset);

            // Maps a mod folder's content folders into the tree.
            internal static void Crawl(string root)
            {
                foreach (string top in new[] { "Dialog", "Graphics", "ClimbTrials", "Maps" })
                {
                    string path = Path.Combine(root, top);
                    if (Directory.Exists(path))
                        Add(top, path);
                }
            }

            private static ModAsset Add(string virtualPath, string realPath)
            {
                if (!assets.TryGetValue(virtualPath, out ModAsset asset))
                    assets[virtualPath] = asset = new ModAsset(virtualPath, realPath);
                if (Directory.Exists(realPath))
                    foreach (string entry in Directory.GetFileSystemEntries(realPath).OrderBy(name => name, StringComparer.Ordinal))
                    {
                        ModAsset child = Add(virtualPath + "/" + Path.GetFileName(entry), entry);
                        if (!asset.Children.Contains(child))
                            asset.Children.Add(child);
                    }
                return asset;
            }
        }

        public static class Loader
        {
            public static string PathMods = Path.Combine(Environment.CurrentDirectory, "Mods");
            public static string NameBlacklist;
            internal static readonly List<(EverestModuleMetadata Metadata, Assembly Assembly)> Loaded = new List<(EverestModuleMetadata, Assembly)>();

            // Each folder (or link to one) in the Mods folder that holds an everest.yaml is a mod; the
            // blacklist file names folders to skip.
            internal static void LoadMods()
            {
                Directory.CreateDirectory(PathMods);
                HashSet<string> skipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (NameBlacklist != null && File.Exists(Path.Combine(PathMods, NameBlacklist)))
                    foreach (string line in File.ReadAllLines(Path.Combine(PathMods, NameBlacklist)))
                        if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#"))
                            skipped.Add(line.Trim());

                List<EverestModule> created = new List<EverestModule>();
                // Only folders are scanned here, in ordinal name order, and dependencies are not
                // read from everest.yaml. The loader also loads mods packed as .zip files, and it
                // orders loading by the dependencies each mod declares.
                foreach (string folder in Directory.GetDirectories(PathMods).OrderBy(path => path, StringComparer.Ordinal))
                {
                    string yaml = Path.Combine(folder, "everest.yaml");
                    if (!File.Exists(yaml) || skipped.Contains(Path.GetFileName(folder)))
                        continue;
                    foreach (EverestModuleMetadata metadata in ReadMetadata(yaml))
                    {
                        metadata.PathDirectory = folder;
                        created.Add(LoadMod(metadata));
                    }
                }

                foreach (EverestModule module in created)
                    module.Initialize();
                foreach (EverestModule module in created)
                    module.LoadContent(true);
            }

            private static IEnumerable<EverestModuleMetadata> ReadMetadata(string yaml)
            {
                IDeserializer reader = new DeserializerBuilder().IgnoreUnmatchedProperties().Build();
                List<Dictionary<string, object>> entries = reader.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(yaml));
                foreach (Dictionary<string, object> entry in entries ?? new List<Dictionary<string, object>>())
                    yield return new EverestModuleMetadata
                    {
                        Name = entry.TryGetValue("Name", out object name) ? name?.ToString() : null,
                        Version = entry.TryGetValue("Version", out object version) ? new Version(version.ToString()) : new Version(1, 0),
                        DLL = entry.TryGetValue("DLL", out object dll) ? dll?.ToString() : null,
                    };
            }

            private static EverestModule LoadMod(EverestModuleMetadata metadata)
            {
                Logger.Info("loader", $"Loading mod {metadata.Name} {metadata.Version} from {metadata.PathDirectory}");
                Content.Crawl(metadata.PathDirectory);
                Atlas.ModRoots.Add(metadata.PathDirectory);
                // Only the English dialog file is read here. The loader reads the dialog file of
                // every language found in a mod's Dialog folder.
                string dialog = Path.Combine(metadata.PathDirectory, "Dialog", "English.txt");
                if (File.Exists(dialog))
                    Dialog.Languages["english"].Read(dialog);

                EverestModule module = null;
                if (!string.IsNullOrEmpty(metadata.DLL))
                {
                    string path = Path.GetFullPath(Path.Combine(metadata.PathDirectory, metadata.DLL));
                    Assembly assembly = Assembly.LoadFrom(path);
                    Loaded.Add((metadata, assembly));
                    // Only the first non-abstract EverestModule type in the assembly becomes a
                    // module here. The loader registers a module for every such type it finds.
                    Type type = assembly.GetTypes().FirstOrDefault(candidate => typeof(EverestModule).IsAssignableFrom(candidate) && !candidate.IsAbstract);
                    if (type != null)
                        module = (EverestModule)Activator.CreateInstance(type);
                    Engine.Commands.Register(assembly);
                    Overworld.Screens.AddRange(assembly.GetTypes().Where(candidate => typeof(Oui).IsAssignableFrom(candidate) && !candidate.IsAbstract));
                }

                module ??= new NullModule();
                module.Metadata = metadata;
                Register(module);
                return module;
            }
        }

        internal static void Register(EverestModule module)
        {
            Modules.Add(module);
            module.LoadSettings();
            module.Load();
        }

        // Unloads every module, then says how many hook and event handlers are still added.
        internal static void Unload()
        {
            foreach (EverestModule module in Modules.ToList())
                module.Unload();
            int hooks = MonoMod.RuntimeDetour.HookList.All.Sum(hook => hook.Count);
            int handlers = typeof(Events).GetNestedTypes()
                .SelectMany(type => type.GetFields(BindingFlags.Static | BindingFlags.NonPublic))
                .Sum(field => (field.GetValue(null) as Delegate)?.GetInvocationList().Length ?? 0);
            Logger.Info("loader", $"unloaded {Modules.Count} modules: {hooks} hooks and {handlers} event handlers left");
        }

        public static class Events
        {
            public static class Celeste
            {
                public delegate void SceneTransitionHandler(Scene from, Scene to);

                public static event SceneTransitionHandler OnSceneTransition;
                public static event Action OnShutdown;

                internal static void SceneTransition(Scene from, Scene to) => OnSceneTransition?.Invoke(from, to);

                internal static void Shutdown() => OnShutdown?.Invoke();
            }

            public static class MainMenu
            {
                public delegate void CreateButtonsHandler(OuiMainMenu menu, List<MenuButton> buttons);

                public static event CreateButtonsHandler OnCreateButtons;

                internal static void CreateButtons(OuiMainMenu menu, List<MenuButton> buttons) => OnCreateButtons?.Invoke(menu, buttons);
            }

            public static class Level
            {
                public delegate void LoadLevelHandler(global::Celeste.Level level, global::Celeste.Player.IntroTypes playerIntro, bool isFromLoader);
                public delegate void UpdateHandler(global::Celeste.Level level);
                public delegate void TransitionToHandler(global::Celeste.Level level, LevelData next, Vector2 direction);
                public delegate void PauseHandler(global::Celeste.Level level, int startIndex, bool minimal, bool quickReset);
                public delegate void CreatePauseMenuButtonsHandler(global::Celeste.Level level, TextMenu menu, bool minimal);

                public static event LoadLevelHandler OnLoadLevel;
                public static event UpdateHandler OnBeforeUpdate;
                public static event UpdateHandler OnAfterUpdate;
                public static event TransitionToHandler OnTransitionTo;
                public static event PauseHandler OnPause;
                public static event CreatePauseMenuButtonsHandler OnCreatePauseMenuButtons;

                internal static void LoadLevel(global::Celeste.Level level, global::Celeste.Player.IntroTypes intro, bool isFromLoader) =>
                    OnLoadLevel?.Invoke(level, intro, isFromLoader);

                internal static void BeforeUpdate(global::Celeste.Level level) => OnBeforeUpdate?.Invoke(level);

                internal static void AfterUpdate(global::Celeste.Level level) => OnAfterUpdate?.Invoke(level);

                internal static void TransitionTo(global::Celeste.Level level, LevelData next, Vector2 direction) =>
                    OnTransitionTo?.Invoke(level, next, direction);

                internal static void Pause(global::Celeste.Level level, int startIndex, bool minimal, bool quickReset) =>
                    OnPause?.Invoke(level, startIndex, minimal, quickReset);

                internal static void CreatePauseMenuButtons(global::Celeste.Level level, TextMenu menu, bool minimal) =>
                    OnCreatePauseMenuButtons?.Invoke(level, menu, minimal);
            }

            public static class Player
            {
                public delegate void PlayerHandler(global::Celeste.Player player);

                public static event PlayerHandler OnAfterUpdate;

                internal static void AfterUpdate(global::Celeste.Player player) => OnAfterUpdate?.Invoke(player);
            }

            public static class Input
            {
                public static event Action OnInitialize;

                internal static void Initialize() => OnInitialize?.Invoke();
            }
        }
    }

    // A mod with an everest.yaml but no code of its own.
    internal sealed class NullModule : EverestModule
    {
        public override void Load()
        {
        }

        public override void Unload()
        {
        }
    }

    // Work handed to the main thread from other threads, run at the start of the next frame.
    public class MainThreadHelper
    {
        public static MainThreadHelper Instance { get; } = new MainThreadHelper();
        private readonly Queue<Action> queued = new Queue<Action>();

        public static Task Schedule(Action action)
        {
            TaskCompletionSource done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (Instance.queued)
                Instance.queued.Enqueue(() =>
                {
                    try
                    {
                        action();
                        done.SetResult();
                    }
                    catch (Exception exception)
                    {
                        done.SetException(exception);
                    }
                });
            return done.Task;
        }

        public void Update(GameTime gameTime)
        {
            while (true)
            {
                Action next;
                lock (queued)
                {
                    if (queued.Count == 0)
                        return;
                    next = queued.Dequeue();
                }
                next();
            }
        }
    }

    // The scene shown while assets reload; the stand-in never reloads them.
    public class AssetReloadHelper : Scene
    {
        public static bool IsReloading => false;
    }
}

namespace Celeste.Mod.Helpers
{
    // An HTTP client that takes compressed answers.
    public class CompressedHttpClient : System.Net.Http.HttpClient
    {
        public CompressedHttpClient() : base(new System.Net.Http.HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All,
        })
        {
        }
    }
}
