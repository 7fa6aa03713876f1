// Stand-in for the game's level scene (Level, LevelLoader, LevelEnter) and its renderers: rooms are
// loaded from the session's map, the player walks between them, the pause menu carries the game's
// rows, and chapters end. No tiles and no rendering. Written from what the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    public class Level : Scene
    {
        public enum CameraLockModes
        {
            None,
            BoostSequence,
            FinalBoss,
            FinalBossNoY,
            Lava,
        }

        // Frames a room transition takes.
        private const int TransitionFrames = 12;

        public static EventInstance _PauseSnapshot;

        public Session Session;
        public Camera Camera = new Camera();
        public Vector2 CameraOffset;
        public float CameraUpwardMaxY;
        public CameraLockModes CameraLockMode;
        public bool Frozen;
        public bool PauseMainMenuOpen;
        public bool Completed;
        public bool AllowHudHide = true;
        public bool DarkRoom => Session.LevelData?.Dark ?? false;
        public float BaseLightingAlpha;
        public BloomRenderer Bloom = new BloomRenderer();
        public LightingRenderer Lighting = new LightingRenderer();
        public HudRenderer HudRenderer = new HudRenderer();
        public ParticleSystem Particles = new ParticleSystem();
        public DisplacementRenderer Displacement = new DisplacementRenderer();
        public bool Transitioning => transitionFrames > 0;
        public bool InCutscene;
        public float flash;

        private int transitionFrames;
        private LevelData transitionTarget;

        public Rectangle Bounds => Session.LevelData?.Bounds ?? Rectangle.Empty;

        public Vector2 WorldToScreen(Vector2 position) => (position - Camera.Position) * 6f;

        public Vector2 ScreenToWorld(Vector2 position) => position / 6f + Camera.Position;

        public Vector2 GetFullCameraTargetAt(Player player, Vector2 at)
        {
            Vector2 target = at - new Vector2(160f, 90f) + CameraOffset;
            Rectangle bounds = Bounds;
            return new Vector2(Calc.Clamp(target.X, bounds.Left, Math.Max(bounds.Left, bounds.Right - 320)),
                Calc.Clamp(target.Y, bounds.Top, Math.Max(bounds.Top, bounds.Bottom - 180)));
        }

        // Builds the session's room: its entities and triggers, and the player at the respawn point.
        public void LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false)
        {
            LevelData room = Session.LevelData;
            // A transition carries its player over; a level loaded with no player gets one all the same.
            bool carried = playerIntro == Player.IntroTypes.Transition && Entities.Concat(Entities.ToAdd).Any(entity => entity is Player);
            foreach (Entity entity in Entities.ToList().Concat(Entities.ToAdd.ToList()))
                if (!entity.TagCheck(Tags.Persistent) && !entity.TagCheck(Tags.Global) && entity != HelperEntity
                    || entity is Player && !carried)
                    Remove(entity);

            foreach (EntityData data in room.Entities)
            {
                EntityID id = new EntityID(room.Name, data.ID);
                if (Session.DoNotLoad.Contains(id))
                    continue;
                Entity entity = data.Name switch
                {
                    "strawberry" => new Strawberry(data, room.Position, id),
                    "blackGem" => new HeartGem(data, room.Position),
                    "summitgem" => new SummitGem(data, room.Position, id),
                    _ => null,
                };
                if (entity != null)
                    Add(entity);
            }
            foreach (EntityData data in room.Triggers)
            {
                Trigger trigger = data.Name switch
                {
                    "cameraOffsetTrigger" => new CameraOffsetTrigger(data, room.Position),
                    "cameraTargetTrigger" => new CameraTargetTrigger(data, room.Position),
                    "cameraAdvanceTargetTrigger" => new CameraAdvanceTargetTrigger(data, room.Position),
                    "everest/smoothCameraOffsetTrigger" => new Mod.Entities.SmoothCameraOffsetTrigger(data, room.Position),
                    _ => new Trigger(data, room.Position),
                };
                Add(trigger);
            }

            CameraOffset = room.CameraOffset * new Vector2(48f, 32f);
            // The stand-in maps have no bloom or darkness of their own: the look is what the session adds.
            Bloom.Base = Session.BloomBaseAdd;
            Lighting.Alpha = BaseLightingAlpha + Session.LightingAlphaAdd;
            if (!carried)
            {
                Vector2 spawn = Session.RespawnPoint ?? Session.GetSpawnPoint(room.Position);
                Session.RespawnPoint = spawn;
                Player player = new Player(spawn, PlayerSpriteMode.Madeline) { IntroType = playerIntro };
                Add(player);
                Camera.Position = GetFullCameraTargetAt(player, spawn);
            }
            Entities.UpdateLists();
            Everest.Events.Level.LoadLevel(this, playerIntro, isFromLoader);
            Entities.UpdateLists();
        }

        public override void Update()
        {
            Everest.Events.Level.BeforeUpdate(this);

            if (!Paused && !Transitioning && !InCutscene && Tracker.GetEntity<Player>() is Player alive && !alive.Dead)
            {
                if (Input.QuickRestart.Pressed)
                {
                    Input.QuickRestart.ConsumePress();
                    Pause(0, false, true);
                }
                else if (Input.Pause.Pressed || Input.ESC.Pressed)
                {
                    Input.Pause.ConsumePress();
                    Input.ESC.ConsumePress();
                    Pause();
                }
            }

            foreach (Entity entity in Entities.ToList())
            {
                if (!entity.Active || entity.Scene != this)
                    continue;
                bool runs = Paused ? entity.TagCheck(Tags.PauseUpdate)
                    : Frozen ? entity.TagCheck(Tags.FrozenUpdate)
                    : !Transitioning || entity.TagCheck(Tags.TransitionUpdate);
                if (runs)
                    entity.Update();
            }

            if (Transitioning && !Paused && --transitionFrames == 0)
                EndTransition();
            if (!Paused && !Frozen)
            {
                Displacement.Update();
                Particles.Update();
            }

            // The camera keeps the player in view, inside the room.
            if (Tracker.GetEntity<Player>() is Player followed && CameraLockMode == CameraLockModes.None)
                Camera.Position = GetFullCameraTargetAt(followed, followed.Position);

            if (!Paused && !Frozen)
                CheckRoomChange();

            Everest.Events.Level.AfterUpdate(this);
        }

        // The player crossing into another room's bounds starts a transition to it.
        private void CheckRoomChange()
        {
            if (Transitioning || Tracker.GetEntity<Player>() is not Player player || player.Dead)
                return;
            if (Session.LevelData.Check(player.Position))
                return;
            LevelData next = Session.MapData.GetAt(player.Position);
            if (next == null)
                return;
            Vector2 direction = Vector2.Normalize(next.Bounds.Center.ToVector2() - Session.LevelData.Bounds.Center.ToVector2());
            TransitionTo(next, direction);
        }

        public void TransitionTo(LevelData next, Vector2 direction)
        {
            Everest.Events.Level.TransitionTo(this, next, direction);
            transitionTarget = next;
            transitionFrames = TransitionFrames;
        }

        // The new room is entered: its nearest spawn becomes the checkpoint, and the game autosaves.
        private void EndTransition()
        {
            Session.Level = transitionTarget.Name;
            Session.FirstLevel = false;
            if (Tracker.GetEntity<Player>() is Player player)
                Session.RespawnPoint = Session.GetSpawnPoint(player.Position);
            LoadLevel(Player.IntroTypes.Transition);
            Logger.Info("Level", "entered room " + Session.Level);
            SaveData.Instance?.SetCheckpoint(Session.Area, Session.Level);
            AutoSave();
        }

        public override void Render()
        {
            On.Celeste.Level.RenderHooks.Chain(self => self.orig_Render())(this);
        }

        private void orig_Render()
        {
            Draw.World = Camera;
            Lighting.Render(this);
            foreach (Entity entity in Entities.ToList())
                if (entity.Visible && !entity.TagCheck(Tags.HUD))
                    entity.Render();
            Particles.Render();
            Displacement.Render();
            if (GameplayRenderer.RenderDebug)
                foreach (Entity entity in Entities.ToList())
                    entity.DebugRender(Camera);
            Draw.World = null;
            foreach (Entity entity in Entities.ToList())
                if (entity.Visible && entity.TagCheck(Tags.HUD))
                    entity.Render();
            Glitch.Apply(null, TimeActive, 0f, 0f);
        }

        public void Pause(int startIndex = 0, bool minimal = false, bool quickReset = false) =>
            On.Celeste.Level.PauseHooks.Chain((self, index, small, quick) => self.orig_Pause(index, small, quick))(this, startIndex, minimal, quickReset);

        private void orig_Pause(int startIndex, bool minimal, bool quickReset)
        {
            if (Paused)
                return;
            StartPauseEffects();
            Paused = true;
            TextMenu menu = new TextMenu();
            if (quickReset)
            {
                menu.Add(new TextMenu.Header(Dialog.Clean("menu_restart_title")));
                menu.Add(new TextMenu.Button(Dialog.Clean("menu_restart_continue")).Pressed(() =>
                {
                    menu.RemoveSelf();
                    Unpause();
                    Tracker.GetEntity<Player>()?.Die(Vector2.Zero, true);
                }));
                menu.Add(new TextMenu.Button(Dialog.Clean("menu_restart_cancel")).Pressed(() =>
                {
                    menu.RemoveSelf();
                    Unpause();
                }));
                menu.OnCancel = menu.OnESC = menu.OnPause = () =>
                {
                    menu.RemoveSelf();
                    Unpause();
                };
            }
            else
            {
                PauseMainMenuOpen = true;
                menu.Add(new TextMenu.Button(Dialog.Clean("menu_pause_resume")).Pressed(() =>
                {
                    menu.RemoveSelf();
                    Unpause();
                }));
                menu.Add(new TextMenu.Button(Dialog.Clean("menu_pause_retry")).Pressed(() =>
                {
                    menu.RemoveSelf();
                    Unpause();
                    Tracker.GetEntity<Player>()?.Die(Vector2.Zero, true);
                }));
                if (!minimal)
                {
                    menu.Add(new TextMenu.Button(Dialog.Clean("menu_pause_savequit")).Pressed(() =>
                    {
                        UserIO.SaveHandler(true, true);
                        Engine.Scene = new OverworldLoader(Overworld.StartMode.MainMenu, null);
                    }));
                    menu.Add(new TextMenu.Button(Dialog.Clean("menu_pause_restartarea")).Pressed(() =>
                    {
                        Engine.Scene = new LevelEnter(SaveData.Instance, new Session(Session.Area));
                    }));
                    menu.Add(new TextMenu.Button(Dialog.Clean("menu_pause_return")).Pressed(() =>
                    {
                        Engine.Scene = new OverworldLoader(Overworld.StartMode.AreaQuit, null);
                    }));
                }
                menu.Add(new TextMenu.Button(Dialog.Clean("menu_pause_modoptions")).Pressed(() =>
                {
                    menu.RemoveSelf();
                    PauseMainMenuOpen = false;
                    TextMenu options = Mod.UI.OuiModOptions.CreateMenu(true, _PauseSnapshot);
                    options.OnESC = options.OnCancel = options.OnPause = () =>
                        options.CloseAndRun(Everest.SaveSettings(), () =>
                        {
                            options.RemoveSelf();
                            Unpause();
                        });
                    Add(options);
                }));
                menu.OnESC = menu.OnCancel = menu.OnPause = () =>
                {
                    menu.RemoveSelf();
                    Unpause();
                };
                Everest.Events.Level.CreatePauseMenuButtons(this, menu, minimal);
            }
            menu.Selection = Math.Clamp(startIndex, menu.FirstPossibleSelection, Math.Max(menu.FirstPossibleSelection, menu.LastPossibleSelection));
            Add(menu);
            Everest.Events.Level.Pause(this, startIndex, minimal, quickReset);
        }

        public void Unpause()
        {
            Paused = false;
            PauseMainMenuOpen = false;
            EndPauseEffects();
        }

        public void StartPauseEffects()
        {
            Audio.Play(SFX.ui_game_pause);
            _PauseSnapshot = Audio.CreateSnapshot(Snapshots.pause_menu);
        }

        public void EndPauseEffects()
        {
            Audio.ReleaseSnapshot(_PauseSnapshot);
            _PauseSnapshot = null;
        }

        // Back to the respawn point, as after a death.
        public void Reload() => On.Celeste.Level.ReloadHooks.Chain(self => self.orig_Reload())(this);

        private void orig_Reload()
        {
            if (Completed)
                return;
            transitionFrames = 0;
            Frozen = false;
            LoadLevel(Player.IntroTypes.Respawn);
        }

        public void AutoSave() => On.Celeste.Level.AutoSaveHooks.Chain(self => self.orig_AutoSave())(this);

        private void orig_AutoSave()
        {
            Logger.Info("Level", "autosave");
            UserIO.SaveHandler(true, false);
        }

        public ScreenWipe CompleteArea(bool spotlightWipe = true, bool skipScreenWipe = false, bool skipCompleteScreen = false) =>
            On.Celeste.Level.CompleteArea_bool_bool_boolHooks.Chain((self, spotlight, skipWipe, skipScreen) =>
                self.orig_CompleteArea(spotlight, skipWipe, skipScreen))(this, spotlightWipe, skipScreenWipe, skipCompleteScreen);

        /// <summary>
        /// The overworld is loaded at once with no wipe, and the returned wipe is never added to a
        /// scene. The game plays a wipe and the chapter complete screen first.
        /// </summary>
        private ScreenWipe orig_CompleteArea(bool spotlightWipe, bool skipScreenWipe, bool skipCompleteScreen)
        {
            Completed = true;
            Logger.Info("Level", $"chapter complete: {Session.Area}");
            Engine.Scene = new OverworldLoader(Overworld.StartMode.AreaComplete, null);
            return new ScreenWipe(this, false);
        }
    }

    // Loads a session's map on a loader thread (RunThread), then hands over to the level. The stand-in
    // waits for the thread on its first update, so a level always opens on the same frame.
    public class LevelLoader : Scene
    {
        private readonly Session session;
        private readonly Vector2? startPosition;
        private readonly System.Threading.Thread loading;
        public Player.IntroTypes? PlayerIntroTypeOverride;
        public Level Level { get; private set; }

        public LevelLoader(Session session, Vector2? startPosition = null)
        {
            this.session = session;
            this.startPosition = startPosition;
            RunThread.Current = null;
            RunThread.Start(LoadingThread, "LEVEL_LOADER");
            loading = RunThread.Current;
        }

        private void LoadingThread()
        {
            Level = new Level { Session = session };
            Level.Add(new SpeedrunTimerDisplay());
        }

        public override void Update()
        {
            base.Update();
            if (Engine.NextScene != this)
                return;
            loading?.Join();
            if (startPosition.HasValue)
                session.RespawnPoint = startPosition;
            Engine.Scene = Level;
            Level.LoadLevel(PlayerIntroTypeOverride ?? Player.IntroTypes.Respawn, true);
        }
    }

    // Enters a chapter from a save file.
    public class LevelEnter : Scene
    {
        private readonly Session session;

        public LevelEnter(SaveData save, Session session)
        {
            this.session = session;
            save?.StartSession(session);
        }

        public override void Update()
        {
            base.Update();
            if (Engine.NextScene == this)
                Engine.Scene = new LevelLoader(session);
        }
    }

    public class ScreenWipe : Entity
    {
        /// <summary>
        /// Both arguments are ignored: the wipe neither joins the scene nor animates, unlike the
        /// game's wipes.
        /// </summary>
        public ScreenWipe(Scene scene, bool wipeIn)
        {
        }
    }

    public static class SpotlightWipe
    {
        public static Vector2 FocusPoint;
    }

    public class BloomRenderer
    {
        public float Base;
        public float Strength = 1f;
    }

    public class LightingRenderer
    {
        public float Alpha;

        public void Render(Scene scene) => On.Celeste.LightingRenderer.RenderHooks.Chain((self, at) => self.orig_Render(at))(this, scene);

        /// <summary>
        /// This draws nothing, since there is no lighting here.
        /// </summary>
        private void orig_Render(Scene scene)
        {
        }
    }

    // The level's distortion effects: a burst rings out from a point for its duration.
    public class DisplacementRenderer
    {
        public readonly List<Burst> Bursts = new List<Burst>();

        public Burst AddBurst(Vector2 position, float duration)
        {
            Burst burst = new Burst { Position = position, Duration = duration };
            Bursts.Add(burst);
            return burst;
        }

        internal void Update()
        {
            foreach (Burst burst in Bursts.ToList())
                if ((burst.Percent += Engine.DeltaTime / burst.Duration) >= 1f)
                    Bursts.Remove(burst);
        }

        internal void Render()
        {
            foreach (Burst burst in Bursts.ToList())
                burst.Render();
        }

        public class Burst
        {
            public Vector2 Position;
            public float Duration;
            public float Percent;

            public void Render() => On.Celeste.DisplacementRenderer.Burst.RenderHooks.Chain(self => self.orig_Render())(this);

            private void orig_Render() => GFX.Game["util/displacementcircle"].DrawCentered(Position);
        }
    }

    public static class Glitch
    {
        public static float Value;

        /// <summary>
        /// With no hook, the body does nothing. The game draws its glitch effect here.
        /// </summary>
        public static void Apply(VirtualRenderTarget source, float timer, float seed, float amplitude) =>
            On.Celeste.Glitch.ApplyHooks.Chain((target, time, s, a) => { })(source, timer, seed, amplitude);
    }

    public static class GameplayRenderer
    {
        public static bool RenderDebug;

        public static void Begin() => Draw.SpriteBatch.Begin();

        public static void End() => Draw.SpriteBatch.End();
    }

    public class HudRenderer
    {
        public float BackgroundFade;
    }

    public class ParticleType
    {
    }

    // Particles live for half a second where they were emitted, a random spread around the point.
    public class ParticleSystem
    {
        private readonly List<(Vector2 Position, float Life)> particles = new List<(Vector2, float)>();

        public void Emit(ParticleType type, Vector2 position, float direction) => Emit(type, 1, position, Vector2.Zero, direction);

        public void Emit(ParticleType type, int amount, Vector2 position, Vector2 range, float direction)
        {
            for (int i = 0; i < amount; i++)
                particles.Add((position + new Vector2(Calc.Random.Range(-range.X, range.X), Calc.Random.Range(-range.Y, range.Y)), 0.5f));
        }

        internal void Update()
        {
            for (int i = particles.Count - 1; i >= 0; i--)
                if ((particles[i] = (particles[i].Position, particles[i].Life - Engine.DeltaTime)).Life <= 0f)
                    particles.RemoveAt(i);
        }

        internal void Render()
        {
            foreach ((Vector2 position, float _) in particles)
                GFX.Game["particles/dust"].DrawCentered(position);
        }
    }
}
