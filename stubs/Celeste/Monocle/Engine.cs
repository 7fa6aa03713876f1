// Stand-in for the game engine's core loop (Monocle.Engine): a fixed 60 frames a second, no
// window and no graphics device. Written from what the mod calls; not the engine's own code.
using System;
using Microsoft.Xna.Framework;

namespace Monocle
{
    public class Engine
    {
        public static Engine Instance { get; private set; }
        public static GraphicsDeviceManager Graphics { get; } = new GraphicsDeviceManager();
        public static Commands Commands { get; } = new Commands();
        public static Action OverloadGameLoop;

        public static int Width = 320;
        public static int Height = 180;
        public static float DeltaTime { get; private set; }
        public static float RawDeltaTime { get; private set; }
        public static float TimeRate = 1f;
        public static float TimeRateB = 1f;
        public static float FreezeTimer;
        public static ulong FrameCounter;
        public static Color ClearColor = Color.Black;

        private static Scene scene;
        private static Scene nextScene;

        public static Scene Scene
        {
            get => scene;
            set => nextScene = value;
        }

        public static Scene NextScene => nextScene;

        public bool IsFixedTimeStep { get; set; } = true;
        public TimeSpan TargetElapsedTime { get; set; } = TimeSpan.FromTicks(166667);
        public bool IsActive { get; set; } = true;
        public bool Exiting { get; private set; }
        public string Title = "Stand-in game";
        public Version Version = new Version(1, 4, 0, 0);

        public Engine()
        {
            Instance = this;
        }

        public void Exit()
        {
            // Exit only raises this flag for the caller to poll, while XNA's Game.Exit ends the
            // game loop and closes the window.
            Exiting = true;
        }

        // One frame: input, scheduled main-thread work, then the scene's update, as the real loop runs.
        protected virtual void Update(GameTime gameTime)
        {
            On.Monocle.Engine.UpdateHooks.Chain((self, time) => self.orig_Update(time))(this, gameTime);
        }

        internal void RunUpdate(GameTime gameTime) => Update(gameTime);

        private void orig_Update(GameTime gameTime)
        {
            RawDeltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
            DeltaTime = RawDeltaTime * TimeRate * TimeRateB;
            FrameCounter++;

            MInput.Update();

            if (OverloadGameLoop != null)
            {
                OverloadGameLoop();
                return;
            }

            if (Commands.Open)
            {
                Commands.UpdateOpen();
                return;
            }
            if (Commands.Enabled)
                Commands.UpdateClosed();

            if (FreezeTimer > 0f)
                FreezeTimer = Math.Max(FreezeTimer - RawDeltaTime, 0f);
            else if (scene != null)
            {
                scene.BeforeUpdate();
                scene.Update();
                scene.AfterUpdate();
            }

            if (scene != nextScene)
            {
                Scene last = scene;
                last?.End();
                scene = nextScene;
                OnSceneTransition(last, nextScene);
                scene?.Begin();
            }
        }

        /// <summary>
        /// Empty here, so TimeRate carries over into the next scene; Monocle's own method sets
        /// TimeRate back to 1 on every scene change.
        /// </summary>
        protected virtual void OnSceneTransition(Scene from, Scene to)
        {
        }

        public void Draw(GameTime gameTime)
        {
            On.Monocle.Engine.DrawHooks.Chain((self, time) => self.orig_Draw(time))(this, gameTime);
        }

        private void orig_Draw(GameTime gameTime)
        {
            Monocle.Draw.BeginFrame();
            if (scene != null)
            {
                scene.BeforeRender();
                // Nothing clears the screen to ClearColor here, while Monocle clears the back
                // buffer to ClearColor before the scene renders.
                Graphics.GraphicsDevice.SetRenderTarget(null);
                scene.Render();
                scene.AfterRender();
            }
            if (Commands.Open)
                Commands.Render();
            Monocle.Draw.EndFrame();
        }
    }

    // The graphics settings the mod reads and writes; there is no device behind them.
    public class GraphicsDeviceManager
    {
        public bool SynchronizeWithVerticalRetrace { get; set; } = true;
        public GraphicsDevice GraphicsDevice { get; } = new GraphicsDevice();

        /// <summary>
        /// Does nothing in this stub, while XNA's ApplyChanges pushes the new settings to the
        /// graphics device.
        /// </summary>
        public void ApplyChanges()
        {
        }
    }

    public class GraphicsDevice
    {
        public VirtualRenderTarget RenderTarget { get; private set; }

        public void SetRenderTarget(VirtualRenderTarget target)
        {
            RenderTarget = target;
            Draw.Target = target;
        }

        public void Clear(Color color)
        {
            // Drops the current target's recorded draws and ignores the color, while XNA fills the
            // target with that color.
            RenderTarget?.Records.Clear();
        }
    }
}
