// Stand-in for the game's global services (the Celeste game class, audio, dialog, fonts, atlases,
// settings, input): no audio and no renderer; sounds played are recorded by name, dialog comes from
// the loaded mods' Dialog/English.txt. Written from what the mod calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Celeste.Mod;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste
{
    public class Celeste : Engine
    {
        public new static Celeste Instance { get; private set; }
        public new Version Version = new Version(1, 4, 0, 0);

        public Celeste()
        {
            Instance = this;
        }

        protected override void Update(GameTime gameTime)
        {
            On.Celeste.Celeste.UpdateHooks.Chain((self, time) => self.orig_Update(time))(this, gameTime);
        }

        private void orig_Update(GameTime gameTime)
        {
            MainThreadHelper.Instance.Update(gameTime);
            base.Update(gameTime);
        }

        protected override void OnSceneTransition(Scene from, Scene to)
        {
            Everest.Events.Celeste.SceneTransition(from, to);
        }
    }

    public static class Tags
    {
        public static readonly BitTag PauseUpdate = new BitTag("pauseUpdate");
        public static readonly BitTag FrozenUpdate = new BitTag("frozenUpdate");
        public static readonly BitTag TransitionUpdate = new BitTag("transitionUpdate");
        public static readonly BitTag HUD = new BitTag("hud");
        public static readonly BitTag Persistent = new BitTag("persistent");
        public static readonly BitTag Global = new BitTag("global");
    }

    public enum Facings
    {
        Right = 1,
        Left = -1,
    }

    public enum GrabModes
    {
        Hold,
        Invert,
        Toggle,
    }

    public enum CrouchDashModes
    {
        Press,
        Hold,
    }

    public enum ScreenshakeAmount
    {
        Off,
        Half,
        On,
    }

    public enum RumbleStrength
    {
        Light,
        Medium,
        Strong,
        Climb,
    }

    public enum RumbleLength
    {
        Short,
        Medium,
        Long,
        FullSecond,
    }

    // No sound device: each sound played is written to the log and kept by name.
    public static class Audio
    {
        public static readonly List<string> Played = new List<string>();
        public static float MusicVolume = 1f;
        public static float SfxVolume = 1f;
        private static readonly HashSet<string> pausedBuses = new HashSet<string>();

        public static EventInstance Play(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            Played.Add(path);
            Logger.Verbose("Audio", "play " + path);
            return new EventInstance(path);
        }

        /// <summary>
        /// The position is dropped, so the sound is recorded like any other. The game plays it as a
        /// positioned event.
        /// </summary>
        public static EventInstance Play(string path, Vector2 position) => Play(path);

        /// <summary>
        /// The start argument is ignored, and no snapshot takes effect.
        /// </summary>
        public static EventInstance CreateSnapshot(string name, bool start = true) => new EventInstance(name);

        public static void ReleaseSnapshot(EventInstance snapshot)
        {
            snapshot?.release();
        }

        public static void BusPaused(string path, bool? paused)
        {
            if (paused == true)
                pausedBuses.Add(path);
            else if (paused == false)
                pausedBuses.Remove(path);
        }

        /// <summary>
        /// These always return true and change nothing, since no music or ambience plays.
        /// </summary>
        public static bool SetMusic(string path, bool startPlaying = true, bool allowFadeOut = true) => true;

        public static bool SetAmbience(string path, bool startPlaying = true) => true;
    }

    public static class SFX
    {
        public const string ui_main_button_back = "event:/ui/main/button_back";
        public const string ui_main_button_invalid = "event:/ui/main/button_invalid";
        public const string ui_main_button_select = "event:/ui/main/button_select";
        public const string ui_main_button_toggle_off = "event:/ui/main/button_toggle_off";
        public const string ui_main_button_toggle_on = "event:/ui/main/button_toggle_on";
        public const string ui_main_rollover_down = "event:/ui/main/rollover_down";
        public const string ui_main_rollover_up = "event:/ui/main/rollover_up";
        public const string ui_main_whoosh_large_in = "event:/ui/main/whoosh_large_in";
        public const string ui_main_savefile_rename_start = "event:/ui/main/savefile_rename_start";
        public const string ui_game_pause = "event:/ui/game/pause";
        public const string ui_game_unpause = "event:/ui/game/unpause";
    }

    public static class Snapshots
    {
        public const string pause_menu = "snapshot:/pause_menu";
    }

    public class Language
    {
        public string Id;
        public string Label;
        public string FontFace = "Renogare";
        public float FontFaceSize = 64f;
        public PixelFont Font = new PixelFont("Renogare");
        public readonly Dictionary<string, string> Dialog = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> Cleaned = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Reads `KEY= text` lines; `#` starts a comment line; a line without `=` continues the last key.
        public void Read(string file)
        {
            string last = null;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.TrimEnd();
                if (line.TrimStart().StartsWith("#"))
                    continue;
                int equals = line.IndexOf('=');
                if (equals > 0 && !line.Substring(0, equals).Contains(' '))
                {
                    last = line.Substring(0, equals).Trim();
                    Dialog[last] = line.Substring(equals + 1).Trim();
                }
                else if (last != null && line.Length > 0)
                    Dialog[last] += "\n" + line.Trim();
            }
            // Cleaned is a straight copy, so Dialog.Clean returns text with its brace commands
            // still in it. The game strips them.
            Cleaned.Clear();
            foreach (KeyValuePair<string, string> entry in Dialog)
                Cleaned[entry.Key] = entry.Value;
        }
    }

    public static class Dialog
    {
        public static Language Language;
        public static readonly Dictionary<string, Language> Languages = new Dictionary<string, Language>();

        static Dialog()
        {
            Language = new Language { Id = "english", Label = "English" };
            Languages["english"] = Language;
        }

        public static string Get(string name, Language language = null)
        {
            language ??= Language;
            return language.Dialog.TryGetValue(name, out string text) ? text : "[" + name + "]";
        }

        public static string Clean(string name, Language language = null)
        {
            language ??= Language;
            return language.Cleaned.TryGetValue(name, out string text) ? text : "[" + name + "]";
        }

        public static bool Has(string name, Language language = null) => (language ?? Language).Dialog.ContainsKey(name);
    }

    public static class Fonts
    {
        /// <summary>
        /// The face argument is ignored: every load returns the current language's single font.
        /// </summary>
        public static PixelFont Load(string face) => Dialog.Language.Font;
    }

    public static class ActiveFont
    {
        public static PixelFont Font => Dialog.Language.Font;
        public static PixelFontSize FontSize => Font.Get(BaseSize);
        public static float BaseSize => Dialog.Language.FontFaceSize;
        public static float LineHeight => FontSize.LineHeight;

        public static Vector2 Measure(string text) => FontSize.Measure(text);

        public static float WidthToNextLine(string text, int start) => FontSize.WidthToNextLine(text, start);

        public static float HeightOf(string text) => FontSize.HeightOf(text);

        public static void Draw(string text, Vector2 position, Color color) =>
            Font.Draw(BaseSize, text, position, Vector2.Zero, Vector2.One, color);

        public static void Draw(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color) =>
            Font.Draw(BaseSize, text, position, justify, scale, color);

        public static void DrawOutline(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color, float stroke, Color strokeColor) =>
            Font.DrawOutline(BaseSize, text, position, justify, scale, color, stroke, strokeColor);

        /// <summary>
        /// The edge, its depth and the stroke are ignored, and the text is drawn plain.
        /// </summary>
        public static void DrawEdgeOutline(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color, float edgeDepth,
            Color edgeColor, float stroke = 0f, Color strokeColor = default) =>
            Font.Draw(BaseSize, text, position, justify, scale, color);
    }

    public class SpriteBank
    {
        private readonly Atlas atlas;

        public SpriteBank(Atlas atlas)
        {
            this.atlas = atlas;
        }

        /// <summary>
        /// Every id becomes one looping animation of all textures under "id/". The game instead
        /// builds the animations its sprite XML describes.
        /// </summary>
        public Sprite Create(string id)
        {
            Sprite sprite = new Sprite(atlas, id + "/");
            sprite.AddLoop("idle", "", 0.1f);
            sprite.Play("idle");
            return sprite;
        }
    }

    public static class GFX
    {
        public static readonly Atlas Game = new Atlas("Gameplay");
        public static readonly Atlas Gui = new Atlas("Gui");
        public static readonly Atlas Misc = new Atlas("Misc");
        public static readonly SpriteBank GuiSpriteBank = new SpriteBank(Gui);
        public static readonly SpriteBank SpriteBank = new SpriteBank(Game);
    }

    // The player's game settings: control bindings, language and the assist-free options the mod reads.
    public class Settings
    {
        public static Settings Instance = new Settings();

        public string Language = "english";
        public GrabModes GrabMode = GrabModes.Hold;
        public CrouchDashModes CrouchDashMode = CrouchDashModes.Press;
        public ScreenshakeAmount ScreenShake = ScreenshakeAmount.Half;
        public int MusicVolume = 10;
        public int SFXVolume = 10;

        public Binding Left = Keys(Microsoft.Xna.Framework.Input.Keys.Left);
        public Binding Right = Keys(Microsoft.Xna.Framework.Input.Keys.Right);
        public Binding Down = Keys(Microsoft.Xna.Framework.Input.Keys.Down);
        public Binding Up = Keys(Microsoft.Xna.Framework.Input.Keys.Up);
        public Binding MenuLeft = Keys(Microsoft.Xna.Framework.Input.Keys.Left);
        public Binding MenuRight = Keys(Microsoft.Xna.Framework.Input.Keys.Right);
        public Binding MenuDown = Keys(Microsoft.Xna.Framework.Input.Keys.Down);
        public Binding MenuUp = Keys(Microsoft.Xna.Framework.Input.Keys.Up);
        public Binding Grab = Keys(Microsoft.Xna.Framework.Input.Keys.Z);
        public Binding Jump = Keys(Microsoft.Xna.Framework.Input.Keys.C);
        public Binding Dash = Keys(Microsoft.Xna.Framework.Input.Keys.X);
        public Binding Talk = Keys(Microsoft.Xna.Framework.Input.Keys.V);
        public Binding Pause = Keys(Microsoft.Xna.Framework.Input.Keys.Enter);
        public Binding Confirm = Keys(Microsoft.Xna.Framework.Input.Keys.Space);
        public Binding Cancel = Keys(Microsoft.Xna.Framework.Input.Keys.Back);
        public Binding Journal = Keys(Microsoft.Xna.Framework.Input.Keys.Tab);
        public Binding QuickRestart = Keys(Microsoft.Xna.Framework.Input.Keys.R);
        public Binding DemoDash = Keys(Microsoft.Xna.Framework.Input.Keys.S);
        public Binding LeftMoveOnly = new Binding();
        public Binding RightMoveOnly = new Binding();
        public Binding UpMoveOnly = new Binding();
        public Binding DownMoveOnly = new Binding();
        public Binding LeftDashOnly = new Binding();
        public Binding RightDashOnly = new Binding();
        public Binding UpDashOnly = new Binding();
        public Binding DownDashOnly = new Binding();

        private static Binding Keys(Keys key)
        {
            Binding binding = new Binding();
            binding.Add(key);
            return binding;
        }

        public void ApplyVolumes()
        {
            Audio.MusicVolume = MusicVolume / 10f;
            Audio.SfxVolume = SFXVolume / 10f;
        }
    }

    public static class Input
    {
        public enum PrefixMode
        {
            Latest,
            Attached,
        }

        public static int Gamepad;
        public static bool grabToggle;
        public static VirtualButton ESC, Pause, MenuLeft, MenuRight, MenuUp, MenuDown, MenuConfirm, MenuCancel, MenuJournal,
            QuickRestart, Jump, Dash, Grab, Talk, CrouchDash;
        public static VirtualIntegerAxis MoveX, MoveY, GliderMoveY;
        public static VirtualJoystick Aim, Feather, MountainAim;

        // Builds the game's virtual inputs from the settings' bindings, as the game does at start and
        // whenever its bindings change.
        public static void Initialize()
        {
            foreach (VirtualInput input in new VirtualInput[]
                     {
                         ESC, Pause, MenuLeft, MenuRight, MenuUp, MenuDown, MenuConfirm, MenuCancel, MenuJournal, QuickRestart,
                         Jump, Dash, Grab, Talk, CrouchDash, MoveX, MoveY, GliderMoveY, Aim, Feather, MountainAim,
                     })
                input?.Deregister();

            Settings settings = Settings.Instance;
            ESC = new VirtualButton(Bind(Microsoft.Xna.Framework.Input.Keys.Escape), Gamepad, 0.1f, 0.2f);
            Pause = new VirtualButton(settings.Pause, Gamepad, 0.1f, 0.2f);
            MenuLeft = new VirtualButton(settings.MenuLeft, Gamepad, 0f, 0.4f);
            MenuLeft.SetRepeat(0.4f, 0.1f);
            MenuRight = new VirtualButton(settings.MenuRight, Gamepad, 0f, 0.4f);
            MenuRight.SetRepeat(0.4f, 0.1f);
            MenuUp = new VirtualButton(settings.MenuUp, Gamepad, 0f, 0.4f);
            MenuUp.SetRepeat(0.4f, 0.1f);
            MenuDown = new VirtualButton(settings.MenuDown, Gamepad, 0f, 0.4f);
            MenuDown.SetRepeat(0.4f, 0.1f);
            MenuConfirm = new VirtualButton(settings.Confirm, Gamepad, 0f, 0.4f);
            MenuCancel = new VirtualButton(settings.Cancel, Gamepad, 0f, 0.4f);
            MenuJournal = new VirtualButton(settings.Journal, Gamepad, 0f, 0.4f);
            QuickRestart = new VirtualButton(settings.QuickRestart, Gamepad, 0f, 0.4f);
            Jump = new VirtualButton(settings.Jump, Gamepad, 0.08f, 0.4f);
            Dash = new VirtualButton(settings.Dash, Gamepad, 0.08f, 0.4f);
            Grab = new VirtualButton(settings.Grab, Gamepad, 0f, 0.4f);
            Talk = new VirtualButton(settings.Talk, Gamepad, 0.08f, 0.4f);
            CrouchDash = new VirtualButton(settings.DemoDash, Gamepad, 0.08f, 0.4f);
            MoveX = new VirtualIntegerAxis(settings.Left, settings.LeftMoveOnly, settings.Right, settings.RightMoveOnly, Gamepad, 0.3f);
            MoveY = new VirtualIntegerAxis(settings.Up, settings.UpMoveOnly, settings.Down, settings.DownMoveOnly, Gamepad, 0.7f);
            GliderMoveY = new VirtualIntegerAxis(settings.Up, settings.UpMoveOnly, settings.Down, settings.DownMoveOnly, Gamepad, 0.3f);
            Aim = new VirtualJoystick(settings.Up, settings.UpDashOnly, settings.Down, settings.DownDashOnly, settings.Left,
                settings.LeftDashOnly, settings.Right, settings.RightDashOnly, Gamepad, 0.25f);
            Feather = new VirtualJoystick(settings.Up, settings.UpMoveOnly, settings.Down, settings.DownMoveOnly, settings.Left,
                settings.LeftMoveOnly, settings.Right, settings.RightMoveOnly, Gamepad, 0.25f);
            MountainAim = new VirtualJoystick(settings.Up, new Binding(), settings.Down, new Binding(), settings.Left, new Binding(),
                settings.Right, new Binding(), Gamepad, 0.1f);
            Everest.Events.Input.Initialize();
        }

        private static Binding Bind(Keys key)
        {
            Binding binding = new Binding();
            binding.Add(key);
            return binding;
        }

        public static bool GuiInputController(PrefixMode mode = PrefixMode.Latest) => MInput.ControllerHasFocus;

        public static MTexture GuiButton(VirtualButton button, PrefixMode mode = PrefixMode.Latest, string fallback = "controls/keyboard/oops") =>
            On.Celeste.Input.GuiButton_VirtualButton_PrefixMode_stringHooks.Chain(orig_GuiButton)(button, mode, fallback);

        /// <summary>
        /// The mode is ignored and only the first keyboard key's icon is returned. The game can
        /// show gamepad icons too.
        /// </summary>
        private static MTexture orig_GuiButton(VirtualButton button, PrefixMode mode, string fallback)
        {
            Keys key = button.Binding.Keyboard.FirstOrDefault();
            return button.Binding.Keyboard.Count == 0 ? GFX.Gui[fallback] : GFX.Gui["controls/keyboard/" + key];
        }

        public static MTexture GuiDirection(Vector2 direction) =>
            GFX.Gui[$"controls/directions/{Math.Sign(direction.X)}x{Math.Sign(direction.Y)}"];

        /// <summary>
        /// This does nothing, so no gamepad rumbles.
        /// </summary>
        public static void Rumble(RumbleStrength strength, RumbleLength length)
        {
        }
    }

    public static class RunThread
    {
        public static Thread Current;

        public static void Start(Action method, string name, bool highPriority = false) =>
            On.Celeste.RunThread.StartHooks.Chain(orig_Start)(method, name, highPriority);

        /// <summary>
        /// The highPriority argument is ignored. The game raises the thread's priority when it is
        /// set.
        /// </summary>
        private static void orig_Start(Action method, string name, bool highPriority)
        {
            Thread thread = new Thread(() => RunThreadWithLogging(method)) { Name = name, IsBackground = true };
            Current = thread;
            thread.Start();
        }

        public static void RunThreadWithLogging(Action method)
        {
            try
            {
                method();
            }
            catch (Exception exception)
            {
                Logger.Error("RunThread", exception.ToString());
            }
        }
    }

    // The yielded marker that runs another routine in the same frame (a coroutine step without a wait).
    public class SwapImmediately
    {
        public IEnumerator Inner;

        public SwapImmediately(IEnumerator inner)
        {
            Inner = inner;
        }
    }
}
