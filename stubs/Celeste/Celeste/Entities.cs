// Stand-in for the game's map entities the mod reaches (strawberries, hearts, summit gems, triggers,
// HUD displays and the few others it hooks): each is collected on contact through the methods the mod
// hooks. Written from what the mod calls.
using System;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    [Tracked]
    public class Strawberry : Entity
    {
        public EntityID ID;
        public bool Golden;
        public bool Moon;
        public bool Winged;
        private bool collected;

        public Strawberry(EntityData data, Vector2 offset, EntityID id) : base(data.Position + offset)
        {
            ID = id;
            Moon = data.Bool("moon");
            Winged = data.Bool("winged");
            Collider = new Hitbox(16f, 16f, -8f, -8f);
            Add(new PlayerCollider(OnPlayer));
        }

        /// <summary>
        /// Contact collects the berry at once here. In the game the berry first follows the player
        /// and is collected only once the player is on safe ground.
        /// </summary>
        private void OnPlayer(Player player)
        {
            if (collected)
                return;
            collected = true;
            OnCollect();
        }

        public void OnCollect() => On.Celeste.Strawberry.OnCollectHooks.Chain(self => self.orig_OnCollect())(this);

        private void orig_OnCollect()
        {
            Level level = SceneAs<Level>();
            level.Session.Strawberries.Add(ID);
            level.Session.DoNotLoad.Add(ID);
            Audio.Play("event:/game/general/strawberry_get", Position);
            RemoveSelf();
        }
    }

    [Tracked]
    public class HeartGem : Entity
    {
        public bool IsFake;
        public bool Collected;
        public SoundSource sfx = new SoundSource();

        public HeartGem(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            IsFake = data.Bool("fake");
            Collider = new Hitbox(16f, 16f, -8f, -8f);
            Add(new PlayerCollider(OnPlayer));
        }

        private void OnPlayer(Player player)
        {
            if (!Collected)
                Collect(player);
        }

        public void Collect(Player player) => On.Celeste.HeartGem.CollectHooks.Chain((self, by) => self.orig_Collect(by))(this, player);

        /// <summary>
        /// Everything happens in this one call: the heart is marked, the poem is added and the
        /// chapter ends. The game plays a collection sequence over several frames before the poem
        /// and the chapter end.
        /// </summary>
        private void orig_Collect(Player player)
        {
            Collected = true;
            Level level = SceneAs<Level>();
            // Whether the heart ends the chapter is asked first, as it is collected.
            bool completes = IsCompleteArea(true);
            level.Session.HeartGem = true;
            Audio.Play("event:/game/general/crystalheart_pulse", Position);
            RegisterAsCollected(level, "");
            if (completes)
                level.CompleteArea();
        }

        public bool IsCompleteArea(bool value) => On.Celeste.HeartGem.IsCompleteAreaHooks.Chain((self, v) => v)(this, value);

        public void RegisterAsCollected(Level level, string poemID) =>
            On.Celeste.HeartGem.RegisterAsCollectedHooks.Chain((self, at, poem) => self.orig_RegisterAsCollected(at, poem))(this, level, poemID);

        private void orig_RegisterAsCollected(Level level, string poemID)
        {
            level.Add(new Poem(poemID));
        }
    }

    [Tracked]
    public class SummitGem : Entity
    {
        public int GemID;
        public EntityID ID;

        public SummitGem(EntityData data, Vector2 offset, EntityID id) : base(data.Position + offset)
        {
            ID = id;
            GemID = data.Int("gem");
            Collider = new Hitbox(16f, 16f, -8f, -8f);
            Add(new PlayerCollider(OnPlayer));
        }

        private void OnPlayer(Player player)
        {
            Level level = SceneAs<Level>();
            level.Session.DoNotLoad.Add(ID);
            SaveData.Instance?.RegisterSummitGem(GemID);
            Audio.Play("event:/game/07_summit/gem_get", Position);
            RemoveSelf();
        }
    }

    public class Poem : Entity
    {
        public string Text;

        public Poem(string text)
        {
            Text = text;
            Tag = Tags.HUD;
        }
    }

    public class SoundSource : Component
    {
        public SoundInstance Source = new SoundInstance();

        public SoundSource() : base(false, false)
        {
        }
    }

    public class SoundInstance
    {
        public float LastParam;

        public void Param(string name, float value) => LastParam = value;
    }

    public class FinalBoss : Entity
    {
        public enum States
        {
            Nothing,
            Attacking,
        }

        public Level level;
        public BossState state = new BossState();
        public BossCutscene cutscene = new BossCutscene();

        public override void Added(Scene scene) => On.Celeste.FinalBoss.AddedHooks.Chain((self, at) => self.orig_Added(at))(this, scene);

        private void orig_Added(Scene scene)
        {
            base.Added(scene);
            level = scene as Level;
            Add(state);
        }

        public class BossState : Component
        {
            public States Current;

            public BossState() : base(false, false)
            {
            }

            public void MoveTo(States next) => Current = next;
        }

        public class BossCutscene
        {
            public string StartLevel;
            public string EndCutscene;
        }
    }

    public class SummitCheckpoint : Entity
    {
        // Confetti thrown up from a point; it falls for two seconds.
        public class ConfettiRenderer : Entity
        {
            private float life = 2f;

            public ConfettiRenderer(Vector2 position) : base(position)
            {
            }

            public override void Update()
            {
                base.Update();
                life -= Engine.DeltaTime;
                if (life <= 0f)
                    RemoveSelf();
            }
        }

        public override void Update() => On.Celeste.SummitCheckpoint.UpdateHooks.Chain(self => self.orig_Update())(this);

        private void orig_Update() => base.Update();
    }

    public class SpeedrunTimerDisplay : Entity
    {
        public float DrawLerp;

        public SpeedrunTimerDisplay()
        {
            Tag = Tags.HUD | Tags.Global | Tags.PauseUpdate | Tags.TransitionUpdate;
        }

        // Slides in over a quarter second once the level shows it.
        public override void Update()
        {
            base.Update();
            DrawLerp = Calc.Approach(DrawLerp, 1f, Engine.DeltaTime * 4f);
        }

        public override void Render() => On.Celeste.SpeedrunTimerDisplay.RenderHooks.Chain(self => self.orig_Render())(this);

        private void orig_Render()
        {
            if (SceneAs<Level>() is Level level)
                ActiveFont.Draw(TimeSpan.FromSeconds(level.TimeActive).ToString(@"m\:ss\.fff"), new Vector2(32f, 54f), Color.White);
        }
    }

    public class TotalStrawberriesDisplay : Entity
    {
        public TotalStrawberriesDisplay()
        {
            Tag = Tags.HUD | Tags.Global;
        }

        public override void Render() => On.Celeste.TotalStrawberriesDisplay.RenderHooks.Chain(self => self.orig_Render())(this);

        private void orig_Render()
        {
            if (SceneAs<Level>() is Level level)
                ActiveFont.Draw("x" + level.Session.Strawberries.Count, new Vector2(32f, 100f), Color.White);
        }
    }

    public static class TouchSwitch
    {
        public static readonly ParticleType P_FireWhite = new ParticleType();
    }

    [Tracked(true)]
    public class Trigger : Entity
    {
        public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            Collider = new Hitbox(data.Width, data.Height);
        }

        private bool playerInside;

        // The player stepping in enters the trigger once, until it steps out again.
        public override void Update()
        {
            base.Update();
            // The trigger checks for entry itself, and only for entry. In the game the player
            // drives OnEnter, OnStay and OnLeave, and only OnEnter exists here.
            Player player = Scene.Tracker.GetEntity<Player>();
            bool inside = player != null && player.CollideCheck(this);
            if (inside && !playerInside)
                OnEnter(player);
            playerInside = inside;
        }

        public virtual void OnEnter(Player player)
        {
        }
    }

    public class CameraOffsetTrigger : Trigger
    {
        public Vector2 CameraOffset;

        public CameraOffsetTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
            CameraOffset = new Vector2(data.Float("cameraX") * 48f, data.Float("cameraY") * 32f);
        }

        public override void OnEnter(Player player) => SceneAs<Level>().CameraOffset = CameraOffset;
    }

    public class CameraTargetTrigger : Trigger
    {
        public Vector2 Target;
        public float LerpStrength;
        public bool XOnly;
        public bool YOnly;

        /// <summary>
        /// With no OnStay, this trigger only stores its values and never moves the camera. The
        /// game's camera target triggers pull the camera toward Target while the player is inside.
        /// </summary>
        public CameraTargetTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
            Target = data.Nodes.Length > 0 ? data.Nodes[0] + offset - new Vector2(160f, 90f) : Vector2.Zero;
            LerpStrength = data.Float("lerpStrength");
            XOnly = data.Bool("xOnly");
            YOnly = data.Bool("yOnly");
        }
    }

    public class CameraAdvanceTargetTrigger : Trigger
    {
        public Vector2 Target;
        public Vector2 LerpStrength;
        public bool XOnly;
        public bool YOnly;

        public CameraAdvanceTargetTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
            Target = data.Nodes.Length > 0 ? data.Nodes[0] + offset - new Vector2(160f, 90f) : Vector2.Zero;
            LerpStrength = new Vector2(data.Float("lerpStrengthX"), data.Float("lerpStrengthY"));
            XOnly = data.Bool("xOnly");
            YOnly = data.Bool("yOnly");
        }
    }
}

namespace Celeste.Mod.Entities
{
    public class SmoothCameraOffsetTrigger : Trigger
    {
        public SmoothCameraOffsetTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
        }
    }
}

namespace Celeste
{
    // A light that the bloom pass would draw; only its values are kept.
    public class BloomPoint : Component
    {
        public Vector2 Position;
        public float Alpha;
        public float Radius;

        public BloomPoint(float alpha, float radius) : base(false, true)
        {
            Alpha = alpha;
            Radius = radius;
        }

        public BloomPoint(Vector2 position, float alpha, float radius) : this(alpha, radius)
        {
            Position = position;
        }
    }
}

namespace Celeste.Editor
{
    // The game's debug map scene; the stand-in has no map editor to show.
    public class MapEditor : Scene
    {
    }
}

namespace Celeste
{
    // The draw depths the game sorts its layers by.
    public static class Depths
    {
        public const int Top = -1000000;
        public const int FormationSequences = -2000000;
        public const int Player = 0;
        public const int Below = 9000;
        public const int BGDecals = 9000;
    }

    // A light source for the lighting pass; only its values are kept.
    public class VertexLight : Component
    {
        public Color Color;
        public float Alpha;
        public float StartRadius;
        public float EndRadius;

        public VertexLight(Color color, float alpha, int startFade, int endFade) : base(false, true)
        {
            Color = color;
            Alpha = alpha;
            StartRadius = startFade;
            EndRadius = endFade;
        }
    }

    // A button prompt: the button's picture and its label, drawn as recorded text.
    public static class ButtonUI
    {
        public static float Width(string label, VirtualButton button) =>
            ActiveFont.Measure(label).X + 8f + Input.GuiButton(button, Input.PrefixMode.Latest).Width;

        public static void Render(Vector2 position, string label, VirtualButton button, float scale, float justifyX = 0.5f,
            float wiggle = 0f, float alpha = 1f)
        {
            // The wiggle argument is ignored, and the label is drawn at the same position as the
            // picture. The game lays the picture and the label side by side.
            MTexture picture = Input.GuiButton(button, Input.PrefixMode.Latest);
            picture.Draw(position, Vector2.Zero, Color.White * alpha, scale);
            ActiveFont.Draw(label, position, new Vector2(justifyX, 0.5f), Vector2.One * scale, Color.White * alpha);
        }
    }
}
