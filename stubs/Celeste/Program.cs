// Stand-in for the game's executable: the short example that does the host's part. It loads the
// mods the way the loader does, then runs frames as the script actions say, one action a line from
// --script FILE or standard input (DESIGN.md lists them).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Celeste.Mod;
using Celeste.Mod.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste
{
    public static class Program
    {
        private static readonly TimeSpan FrameTime = TimeSpan.FromTicks(166667);
        private static Celeste game;
        private static TimeSpan total;

        public static int Main(string[] args)
        {
            string script = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--mods":
                        Everest.Loader.PathMods = Path.GetFullPath(args[++i]);
                        break;
                    case "--saves":
                        UserIO.SavePath = Path.GetFullPath(args[++i]);
                        break;
                    case "--script":
                        script = args[++i];
                        break;
                    case "--blacklist":
                        Everest.Loader.NameBlacklist = args[++i];
                        break;
                }
            }

            Directory.CreateDirectory(UserIO.SavePath);
            Logger.LogFile = Path.Combine(UserIO.SavePath, "log.txt");
            File.WriteAllText(Logger.LogFile, "");

            Dialog.Languages["english"].Read(Path.Combine(AppContext.BaseDirectory, "Dialog", "English.txt"));
            game = new Celeste();
            Input.Initialize();
            Everest.Register(new GameModule());
            Everest.Register(new CoreModule());
            Everest.Loader.LoadMods();
            Engine.Scene = new OverworldLoader(Overworld.StartMode.Titlescreen);
            // This stub runs frames one call at a time as the script asks, with no wall-clock
            // pacing except in wait. The game instead hands control to the framework's Game.Run
            // loop.
            Frame();

            TextReader actions = script == null ? Console.In : new StreamReader(script);
            string line;
            while (!game.Exiting && (line = actions.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                try
                {
                    Run(line);
                }
                catch (Exception exception) when (exception is FormatException or ArgumentException or IndexOutOfRangeException)
                {
                    Console.WriteLine($"bad action '{line}': {exception.Message}");
                }
            }

            Shutdown();
            return 0;
        }

        // One frame at the fixed rate: update, then draw.
        public static void Frame()
        {
            total += FrameTime;
            GameTime time = new GameTime(total, FrameTime);
            game.RunUpdate(time);
            game.Draw(time);
        }

        private static void Frames(int count)
        {
            for (int i = 0; i < count && !game.Exiting; i++)
                Frame();
        }

        private static void Run(string line)
        {
            string[] words = line.Split(' ', 2);
            string rest = words.Length > 1 ? words[1] : "";
            string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                case "frames":
                    Frames(int.Parse(parts[0]));
                    break;
                case "press":
                    Keys input = KeyOf(parts[0]);
                    Hardware.Keys.Add(input);
                    Frames(parts.Length > 1 ? int.Parse(parts[1]) : 1);
                    Hardware.Keys.Remove(input);
                    Frame();
                    break;
                case "hold":
                case "release":
                    Hold(parts[0], words[0] == "hold");
                    break;
                case "key":
                    Keys key = Enum.Parse<Keys>(parts[0], true);
                    Hardware.Keys.Add(key);
                    Frames(parts.Length > 1 ? int.Parse(parts[1]) : 1);
                    Hardware.Keys.Remove(key);
                    Frame();
                    break;
                case "move":
                    Move(int.Parse(parts[0]), int.Parse(parts[1]));
                    break;
                case "type":
                    TextInput.Type(rest);
                    Frame();
                    break;
                case "mouse":
                    Hardware.MousePosition = new Vector2(float.Parse(parts[0]), float.Parse(parts[1]));
                    bool left = parts.Length > 2 && parts[2] == "left";
                    bool right = parts.Length > 2 && parts[2] == "right";
                    // A button held with `hold LeftButton` stays down, so the mouse can drag.
                    Hardware.LeftButton |= left;
                    Hardware.RightButton |= right;
                    Frame();
                    Hardware.LeftButton &= !left;
                    Hardware.RightButton &= !right;
                    Frame();
                    break;
                case "console":
                    string[] command = parts.Length == 0 ? new[] { "" } : parts;
                    Engine.Commands.Open = true;
                    Engine.Commands.ExecuteCommand(command[0], command.Skip(1).ToArray());
                    Engine.Commands.Open = false;
                    break;
                case "wait":
                    // Exactly as many frames as that time holds, each run when it falls due.
                    Stopwatch clock = Stopwatch.StartNew();
                    int count = (int)Math.Round(double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture) * 60);
                    for (int frame = 1; frame <= count && !game.Exiting; frame++)
                    {
                        Frame();
                        TimeSpan due = FrameTime * frame - clock.Elapsed;
                        if (due > TimeSpan.Zero)
                            Thread.Sleep(due);
                    }
                    break;
                case "screen":
                    PrintScreen();
                    break;
                case "state":
                    PrintState();
                    break;
                case "quit":
                    game.Exit();
                    break;
                default:
                    Console.WriteLine($"unknown action '{words[0]}'");
                    break;
            }
        }

        // The player's own key for a game input, as the game's settings bind it.
        private static Keys KeyOf(string name)
        {
            Settings settings = Settings.Instance;
            Binding binding = name.ToLowerInvariant() switch
            {
                "jump" => settings.Jump,
                "dash" => settings.Dash,
                "grab" => settings.Grab,
                "talk" => settings.Talk,
                "pause" => settings.Pause,
                "quickrestart" => settings.QuickRestart,
                "crouchdash" => settings.DemoDash,
                "menuup" => settings.MenuUp,
                "menudown" => settings.MenuDown,
                "menuleft" => settings.MenuLeft,
                "menuright" => settings.MenuRight,
                "menuconfirm" => settings.Confirm,
                "menucancel" => settings.Cancel,
                "menujournal" => settings.Journal,
                "esc" => null,
                _ => throw new ArgumentException($"no game input named {name}"),
            };
            return binding == null ? Keys.Escape : binding.Keyboard[0];
        }

        // Keeps a game input down or lets it go; a name no game input has is a keyboard key (an XNA
        // Keys name) or a mouse button (LeftButton, RightButton).
        private static void Hold(string name, bool down)
        {
            if (name.Equals("LeftButton", StringComparison.OrdinalIgnoreCase))
                Hardware.LeftButton = down;
            else if (name.Equals("RightButton", StringComparison.OrdinalIgnoreCase))
                Hardware.RightButton = down;
            else
            {
                Keys key;
                try
                {
                    key = KeyOf(name);
                }
                catch (ArgumentException)
                {
                    key = Enum.Parse<Keys>(name, true);
                }
                if (down)
                    Hardware.Keys.Add(key);
                else
                    Hardware.Keys.Remove(key);
            }
        }

        private static void Move(int x, int y)
        {
            Settings settings = Settings.Instance;
            foreach (Binding binding in new[] { settings.Left, settings.Right, settings.Up, settings.Down })
                Hardware.Keys.Remove(binding.Keyboard[0]);
            if (x != 0)
                Hardware.Keys.Add((x < 0 ? settings.Left : settings.Right).Keyboard[0]);
            if (y != 0)
                Hardware.Keys.Add((y < 0 ? settings.Up : settings.Down).Keyboard[0]);
        }

        private static void PrintScreen()
        {
            Console.WriteLine("== screen");
            // Outlines draw the same text or picture again a few pixels aside: each is printed once.
            // Letters drawn one by one along a line (as times are) are joined into one text.
            List<(string What, Vector2 At)> shown = new List<(string, Vector2)>();
            bool joining = false;
            // Black copies are the outlines and shadows under what they surround: they are left out.
            foreach ((string what, Vector2 at) in Draw.LastFrame.Where(drawn => Tint(drawn.What) != "  #000000"))
            {
                if (shown.Any(earlier => earlier.What == what && Math.Abs(earlier.At.X - at.X) <= 8f && Math.Abs(earlier.At.Y - at.Y) <= 8f))
                    continue;
                (string What, Vector2 At) last = shown.Count > 0 ? shown[^1] : default;
                bool letter = what.StartsWith("text") && Body(what).Length == 1;
                if (letter && joining && Tint(last.What) == Tint(what) && Math.Abs(last.At.Y - at.Y) <= 8f
                    && at.X > last.At.X && at.X - last.At.X < 120f * Body(last.What).Length)
                {
                    shown[^1] = (last.What.Substring(0, 6) + Body(last.What) + Body(what) + Tint(what), last.At);
                    continue;
                }
                joining = letter;
                shown.Add((what, at));
            }
            foreach ((string what, Vector2 at) in shown)
                Console.WriteLine($"{what.Substring(0, 5)} ({at.X:0},{at.Y:0}) {what.Substring(6)}");
            Console.WriteLine($"(and {Draw.LastShapes} shapes)");
        }

        // A tint is only the colour at the end: a white "#" drawn alone holds "  #" too.
        private static string Tint(string what) => System.Text.RegularExpressions.Regex.Match(what, "  #[0-9a-f]{6}$").Value;

        private static string Body(string what) => what.Substring(6, what.Length - 6 - Tint(what).Length);

        private static void PrintState()
        {
            Scene scene = Engine.Scene;
            Console.WriteLine("== state");
            Console.WriteLine($"scene {scene?.GetType().Name}");
            if (scene is Overworld overworld)
                Console.WriteLine($"screen {overworld.Current?.GetType().Name}");
            if (scene is Level level)
            {
                Console.WriteLine($"room {level.Session.Level}{(level.Paused ? " (paused)" : "")}");
                Player player = level.Tracker.GetEntity<Player>();
                Console.WriteLine(player == null
                    ? "player none"
                    : $"player {player.X:0.##},{player.Y:0.##} state {player.StateMachine.State} dashes {player.Dashes}");
            }
            // The menu taking input, else the first one.
            TextMenu menu = scene?.Entities.OfType<TextMenu>().LastOrDefault(each => each.Focused) ?? scene?.Entities.FindFirst<TextMenu>();
            if (menu != null && menu.Current is TextMenu.Item current)
                Console.WriteLine($"menu {menu.GetType().Name} row {menu.Selection} {(current as TextMenu.Button)?.Label}");
        }

        private static void Shutdown()
        {
            Everest.Events.Celeste.Shutdown();
            Everest.Unload();
            Console.Out.Flush();
        }
    }
}
