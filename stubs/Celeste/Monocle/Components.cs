// Stand-in for the engine's common components (Monocle): coroutines, wigglers, render and update
// hooks, images and sprites. Written from what the mod calls; no graphics, drawing is recorded.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Monocle
{
    // Runs an IEnumerator a step each update; a yielded float waits that many seconds, a yielded
    // IEnumerator runs to its end first.
    public class Coroutine : Component
    {
        private readonly Stack<IEnumerator> enumerators = new Stack<IEnumerator>();
        private float waitTimer;
        private bool ended;
        public bool RemoveOnComplete = true;
        public bool UseRawDeltaTime;

        public Coroutine(IEnumerator functionCall, bool removeOnComplete = true) : base(true, false)
        {
            enumerators.Push(functionCall);
            RemoveOnComplete = removeOnComplete;
        }

        public Coroutine(bool removeOnComplete = true) : base(false, false)
        {
            RemoveOnComplete = removeOnComplete;
        }

        public bool Finished { get; private set; }

        public override void Update()
        {
            ended = false;
            if (waitTimer > 0f)
            {
                waitTimer -= UseRawDeltaTime ? Engine.RawDeltaTime : Engine.DeltaTime;
                return;
            }

            while (enumerators.Count > 0)
            {
                IEnumerator now = enumerators.Peek();
                if (now.MoveNext() && !ended)
                {
                    if (now.Current is int wait)
                        waitTimer = wait;
                    else if (now.Current is float seconds)
                        waitTimer = seconds;
                    else if (now.Current is IEnumerator inner)
                        enumerators.Push(inner);
                    else if (now.Current is Celeste.SwapImmediately swap)
                    {
                        enumerators.Push(swap.Inner);
                        continue;
                    }
                    return;
                }

                if (ended)
                    return;
                enumerators.Pop();
            }

            Finished = true;
            Active = false;
            if (RemoveOnComplete)
                RemoveSelf();
        }

        public void Cancel()
        {
            Active = false;
            Finished = true;
            waitTimer = 0f;
            enumerators.Clear();
            ended = true;
        }

        public void Replace(IEnumerator functionCall)
        {
            Active = true;
            Finished = false;
            waitTimer = 0f;
            enumerators.Clear();
            enumerators.Push(functionCall);
            ended = true;
        }
    }

    // A decaying sine wave, started on demand; its value is handed to an optional callback.
    public class Wiggler : Component
    {
        public float Value { get; private set; }
        public float Counter { get; private set; }
        public bool StartZero;
        public bool UseRawDeltaTime;
        private float sineCounter;
        private float increment;
        private float sineAdd;
        private Action<float> onChange;
        private bool removeSelfOnFinish;

        private Wiggler() : base(false, false)
        {
        }

        public static Wiggler Create(float duration, float frequency, Action<float> onChange = null, bool start = false, bool removeSelfOnFinish = false)
        {
            Wiggler wiggler = new Wiggler
            {
                increment = 1f / duration,
                sineAdd = MathHelper.TwoPi * frequency,
                onChange = onChange,
                removeSelfOnFinish = removeSelfOnFinish,
            };
            if (start)
                wiggler.Start();
            else
                wiggler.Active = false;
            return wiggler;
        }

        public void Start()
        {
            Counter = sineCounter = 1f;
            if (StartZero)
            {
                sineCounter = MathHelper.PiOver2;
                Value = 0f;
            }
            else
                Value = 1f;
            onChange?.Invoke(Value);
            Active = true;
        }

        public void Start(float duration, float frequency)
        {
            increment = 1f / duration;
            sineAdd = MathHelper.TwoPi * frequency;
            Start();
        }

        public void StopAndClear()
        {
            Stop();
            Value = 0f;
        }

        public void Stop()
        {
            Active = false;
        }

        public override void Update()
        {
            float delta = UseRawDeltaTime ? Engine.RawDeltaTime : Engine.DeltaTime;
            sineCounter += sineAdd * delta;
            Counter -= increment * delta;
            if (Counter <= 0f)
            {
                Counter = 0f;
                Active = false;
                if (removeSelfOnFinish)
                    RemoveSelf();
            }
            Value = (float)Math.Cos(sineCounter) * Counter;
            onChange?.Invoke(Value);
        }
    }

    public class BeforeRenderHook : Component
    {
        public Action Callback;

        public BeforeRenderHook(Action callback) : base(false, true)
        {
            Callback = callback;
        }
    }

    public class PostUpdateHook : Component
    {
        public Action OnPostUpdate;

        public PostUpdateHook(Action onPostUpdate) : base(true, false)
        {
            OnPostUpdate = onPostUpdate;
        }

        public override void Update()
        {
            // Run after the entity's own update: the entity list calls components first, so the
            // call is deferred to the scene's end of frame.
            Scene scene = Scene;
            if (scene != null)
                scene.OnEndOfFrame += () => OnPostUpdate?.Invoke();
        }
    }

    public abstract class GraphicsComponent : Component
    {
        public Vector2 Position;
        public Vector2 Origin;
        public Vector2 Scale = Vector2.One;
        public float Rotation;
        public Color Color = Color.White;

        protected GraphicsComponent(bool active) : base(active, true)
        {
        }

        public Vector2 RenderPosition
        {
            get => (Entity?.Position ?? Vector2.Zero) + Position;
            set => Position = value - (Entity?.Position ?? Vector2.Zero);
        }
    }

    public class Image : GraphicsComponent
    {
        public MTexture Texture;

        public Image(MTexture texture) : base(false)
        {
            Texture = texture;
        }

        internal Image(MTexture texture, bool active) : base(active)
        {
            Texture = texture;
        }

        public virtual float Width => Texture?.Width ?? 0;
        public virtual float Height => Texture?.Height ?? 0;

        public Image CenterOrigin()
        {
            Origin = new Vector2(Width / 2f, Height / 2f);
            return this;
        }

        public Image JustifyOrigin(Vector2 at)
        {
            Origin = new Vector2(Width * at.X, Height * at.Y);
            return this;
        }

        public override void Render()
        {
            Texture?.Draw(RenderPosition, Origin, Color, Scale, Rotation);
        }
    }

    // Named animations over atlas frames, advanced by Rate.
    public class Sprite : Image
    {
        private readonly Atlas atlas;
        private readonly string path;
        private readonly Dictionary<string, (MTexture[] Frames, float Delay, Chooser<string> Into)> animations =
            new Dictionary<string, (MTexture[], float, Chooser<string>)>();
        private float timer;
        public float Rate = 1f;
        public bool UseRawDeltaTime;
        public int CurrentAnimationFrame { get; private set; }
        public string CurrentAnimationID { get; private set; } = "";
        public string LastAnimationID { get; private set; } = "";
        public bool Animating { get; private set; }
        public Action<string> OnFinish;

        public Sprite(Atlas atlas, string path) : base(null, true)
        {
            this.atlas = atlas;
            this.path = path;
        }

        public Sprite() : this(null, "")
        {
        }

        public void Add(string id, string path, float delay = 0f, params int[] frames) =>
            animations[id] = (Frames(path, frames), delay, null);

        public void AddLoop(string id, string path, float delay = 0f, params int[] frames) =>
            animations[id] = (Frames(path, frames), delay, new Chooser<string>(id, 1f));

        public void Add(string id, string path, float delay, string into, params int[] frames) =>
            animations[id] = (Frames(path, frames), delay, new Chooser<string>(into, 1f));

        public void Add(string id, string path, float delay, Chooser<string> into, params int[] frames) =>
            animations[id] = (Frames(path, frames), delay, into);

        private MTexture[] Frames(string sub, int[] frames)
        {
            List<MTexture> all = (atlas ?? Celeste.GFX.Game).GetAtlasSubtextures(this.path + sub);
            if (frames.Length == 0)
                return all.ToArray();
            MTexture[] picked = new MTexture[frames.Length];
            for (int i = 0; i < frames.Length; i++)
                picked[i] = all[Math.Min(frames[i], all.Count - 1)];
            return picked;
        }

        public bool Has(string id) => id != null && animations.ContainsKey(id);

        /// <summary>
        /// randomizeFrame is ignored here, so play always starts at frame 0 with the timer at zero;
        /// the engine's Sprite starts at a random frame and time when it is set.
        /// </summary>
        public void Play(string id, bool restart = false, bool randomizeFrame = false)
        {
            if (!restart && CurrentAnimationID == id)
                return;
            // The stand-in has no sprite data: an animation no one defined plays as a blank frame.
            if (!animations.ContainsKey(id))
                Add(id, id, 0f);
            LastAnimationID = CurrentAnimationID;
            CurrentAnimationID = id;
            Animating = true;
            timer = 0f;
            SetAnimationFrame(0);
        }

        public void Stop()
        {
            Animating = false;
            CurrentAnimationID = "";
        }

        public void SetAnimationFrame(int frame)
        {
            if (!animations.TryGetValue(CurrentAnimationID, out var animation))
                return;
            CurrentAnimationFrame = animation.Frames.Length == 0 ? 0 : frame % animation.Frames.Length;
            Texture = animation.Frames.Length == 0 ? null : animation.Frames[CurrentAnimationFrame];
        }

        public override void Update()
        {
            if (!Animating || !animations.TryGetValue(CurrentAnimationID, out var animation) || animation.Delay <= 0f)
                return;
            timer += (UseRawDeltaTime ? Engine.RawDeltaTime : Engine.DeltaTime) * Rate;
            while (timer >= animation.Delay && Animating)
            {
                timer -= animation.Delay;
                if (CurrentAnimationFrame + 1 < animation.Frames.Length)
                    SetAnimationFrame(CurrentAnimationFrame + 1);
                else if (animation.Into != null)
                {
                    string into = animation.Into.Choose();
                    if (into == CurrentAnimationID)
                        SetAnimationFrame(0);
                    else
                        Play(into, true);
                }
                else
                {
                    Animating = false;
                    OnFinish?.Invoke(CurrentAnimationID);
                }
            }
        }
    }
}
