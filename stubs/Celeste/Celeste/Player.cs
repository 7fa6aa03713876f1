// Stand-in for the game's player (Player and its parts): plain and deterministic. After spawning it is
// in an intro state for 20 frames, then it moves 1.5 px a frame on each held move axis, a dash press
// spends a dash and moves 4 px a frame for 10 frames; no tiles, no gravity. Leaving every room kills
// it. Written from what the mod calls; not the game's movement code.
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    public class StateMachine : Component
    {
        public int State;
        public int PreviousState;

        public StateMachine() : base(false, false)
        {
        }

        public static implicit operator int(StateMachine machine) => machine.State;
    }

    [Tracked]
    public class Player : Entity
    {
        public enum IntroTypes
        {
            Transition,
            Respawn,
            WalkInRight,
            WalkInLeft,
            Jump,
            WakeUp,
            Fall,
            TempleMirrorVoid,
            None,
            ThinkForABit,
        }

        public const int StNormal = 0;
        public const int StClimb = 1;
        public const int StDash = 2;
        public const int StSwim = 3;
        public const int StBoost = 4;
        public const int StRedDash = 5;
        public const int StHitSquash = 6;
        public const int StLaunch = 7;
        public const int StPickup = 8;
        public const int StDreamDash = 9;
        public const int StSummitLaunch = 10;
        public const int StDummy = 11;
        public const int StIntroWalk = 12;
        public const int StIntroJump = 13;
        public const int StIntroRespawn = 14;
        public const int StIntroWakeUp = 15;
        public const int StBirdDashTutorial = 16;
        public const int StFrozen = 17;
        public const int StReflectionFall = 18;
        public const int StStarFly = 19;
        public const int StTempleFall = 20;
        public const int StCassetteFly = 21;
        public const int StAttract = 22;

        public const float MoveStep = 1.5f;
        public const float DashStep = 4f;
        public const int DashFrames = 10;
        public const int IntroFrames = 20;
        public const float ClimbMaxStamina = 110f;

        public static readonly ParticleType Dust = new ParticleType();

        public IntroTypes IntroType;
        public StateMachine StateMachine = new StateMachine();
        public PlayerSprite Sprite;
        public PlayerHair Hair;
        public Facings Facing = Facings.Right;
        public int Dashes;
        public int MaxDashes = 1;
        public float Stamina = ClimbMaxStamina;
        public Vector2 Speed;
        public Vector2 DashDir;
        public bool Dead { get; private set; }
        public Leader Leader = new Leader();
        private int stateFrames;

        public Player(Vector2 position, PlayerSpriteMode spriteMode) : base(position)
        {
            Collider = new Hitbox(8f, 11f, -4f, -11f);
            Depth = 0;
            // The player walks on through room transitions.
            Tag = Tags.Persistent;
            Sprite = new PlayerSprite(spriteMode);
            Hair = new PlayerHair(Sprite);
            Add(StateMachine, Hair, Sprite);
        }

        public bool IsIntroState => StateMachine.State is StIntroWalk or StIntroJump or StIntroRespawn or StIntroWakeUp;

        public bool DashAttacking => StateMachine.State == StDash;

        public bool InControl => !IsIntroState && StateMachine.State != StDummy && !Dead;

        public override void Added(Scene scene) =>
            On.Celeste.Player.AddedHooks.Chain((self, at) => self.orig_Added(at))(this, scene);

        private void orig_Added(Scene scene)
        {
            base.Added(scene);
            Level level = scene as Level;
            PlayerInventory inventory = level?.Session.Inventory ?? PlayerInventory.Default;
            MaxDashes = inventory.Dashes;
            Dashes = MaxDashes;
            StateMachine.State = IntroType switch
            {
                IntroTypes.Jump => StIntroJump,
                IntroTypes.WakeUp => StIntroWakeUp,
                IntroTypes.WalkInLeft or IntroTypes.WalkInRight => StIntroWalk,
                IntroTypes.Respawn => StIntroRespawn,
                _ => StNormal,
            };
            stateFrames = IntroFrames;
            Sprite.Play("idle");
        }

        public override void Update()
        {
            base.Update();
            Level level = Scene as Level;
            if (Dead || level == null)
                return;

            int state = StateMachine.State;
            if (IsIntroState)
            {
                if (--stateFrames <= 0)
                    SetState(StNormal);
            }
            else if (state == StDash)
            {
                Position += DashDir * DashStep;
                if (--stateFrames <= 0)
                    SetState(StNormal);
            }
            else if (state == StNormal)
            {
                int moveX = Input.MoveX.Value;
                int moveY = Input.MoveY.Value;
                if (moveX != 0)
                    Facing = (Facings)moveX;
                if (Input.Dash.Pressed && Dashes > 0)
                {
                    Input.Dash.ConsumePress();
                    Vector2 aim = Input.Aim.Value;
                    DashDir = aim == Vector2.Zero ? new Vector2((int)Facing, 0f) : new Vector2(Math.Sign(aim.X), Math.Sign(aim.Y));
                    Dashes--;
                    SetState(StDash);
                    stateFrames = DashFrames;
                    Sprite.Play("dash");
                    level.Displacement.AddBurst(Center, 0.4f);
                }
                else
                {
                    Speed = new Vector2(moveX, moveY) * MoveStep * 60f;
                    Position += new Vector2(moveX, moveY) * MoveStep;
                    Sprite.Play(moveX == 0 && moveY == 0 ? "idle" : "walk");
                    // Walking kicks up dust at the feet every few frames.
                    if ((moveX != 0 || moveY != 0) && level.OnInterval(0.1f))
                        level.Particles.Emit(Dust, 1, Position, new Vector2(4f, 0f), 0f);
                }
            }

            Hair.Facing = Facing;
            if (!level.Transitioning)
                CheckCollisions(level);
            if (level.Session.MapData.GetAt(Position) == null && !level.Transitioning)
                Die(Vector2.Zero);

            Everest.Events.Player.AfterUpdate(this);
        }

        private void SetState(int state)
        {
            StateMachine.PreviousState = StateMachine.State;
            StateMachine.State = state;
        }

        private void CheckCollisions(Level level)
        {
            foreach (PlayerCollider collider in level.Tracker.GetComponents<PlayerCollider>().Cast<PlayerCollider>().ToList())
                if (collider.Entity != null && collider.Check(this))
                    collider.OnCollide(this);
        }

        /// <summary>
        /// The game's bounce also refills stamina and sets Speed away from the given point; this
        /// stub shifts the player 8 px, leaves Stamina as it is, and only leaves the dash state.
        /// </summary>
        public void PointBounce(Vector2 from)
        {
            Vector2 away = (Center - from).SafeNormalize(new Vector2((int)Facing * -1f, 0f));
            Position += away * 8f;
            if (StateMachine.State == StDash)
                SetState(StNormal);
            Dashes = MaxDashes;
        }

        public PlayerDeadBody Die(Vector2 direction, bool evenIfInvincible = false, bool registerDeathInStats = true) =>
            On.Celeste.Player.DieHooks.Chain((self, dir, always, stats) => self.orig_Die(dir, always, stats))(this, direction, evenIfInvincible, registerDeathInStats);

        /// <summary>
        /// evenIfInvincible and registerDeathInStats are ignored in this stub: it always dies and
        /// counts nothing. The game skips death under the invincibility assist unless
        /// evenIfInvincible is set, and with registerDeathInStats it adds the death to the session
        /// and save data.
        /// </summary>
        private PlayerDeadBody orig_Die(Vector2 direction, bool evenIfInvincible, bool registerDeathInStats)
        {
            if (Dead || Scene is not Level level)
                return null;
            Dead = true;
            PlayerDeadBody body = new PlayerDeadBody(this, direction);
            level.Add(body);
            RemoveSelf();
            return body;
        }
    }

    public class Leader : Component
    {
        public List<Follower> Followers = new List<Follower>();

        public Leader() : base(false, false)
        {
        }
    }

    public class Follower : Component
    {
        public Follower() : base(false, false)
        {
        }
    }

    // Lies for 30 frames, then runs its death action, which by default reloads the level.
    public class PlayerDeadBody : Entity
    {
        public Action DeathAction;
        private int frames = 30;

        /// <summary>
        /// direction is ignored in this stub; the game's body is knocked back along it before its
        /// death animation.
        /// </summary>
        public PlayerDeadBody(Player player, Vector2 direction) : base(player.Position)
        {
            Tag = Tags.Persistent;
        }

        public override void Update()
        {
            base.Update();
            if (--frames != 0)
                return;
            Level level = SceneAs<Level>();
            RemoveSelf();
            if (DeathAction != null)
                DeathAction();
            else
                level?.Reload();
        }
    }

    public enum PlayerSpriteMode
    {
        Madeline,
        MadelineNoBackpack,
        Badeline,
        MadelineAsBadeline,
        Playback,
    }

    public class PlayerSprite : Sprite
    {
        public PlayerSpriteMode Mode { get; }
        public int HairCount = 4;

        public PlayerSprite(PlayerSpriteMode mode) : base(GFX.Game, "characters/player/")
        {
            Mode = mode;
            foreach (string id in new[] { "idle", "walk", "dash", "runFast", "jumpFast", "fallFast", "duck", "lookUp" })
                AddLoop(id, id, 0.1f);
        }
    }

    public class PlayerHair : Component
    {
        public PlayerSprite Sprite;
        public Facings Facing;
        public Color Color = Color.Red;
        public Color Border = Color.Black;
        public float Alpha = 1f;
        public List<Vector2> Nodes = new List<Vector2>();

        public PlayerHair(PlayerSprite sprite) : base(true, true)
        {
            Sprite = sprite;
        }

        public void Start()
        {
            Nodes.Clear();
            for (int i = 0; i < Sprite.HairCount; i++)
                Nodes.Add((Entity?.Position ?? Vector2.Zero) + new Vector2(-(int)Facing * i, -8f));
        }

        public void AfterUpdate()
        {
            if (Nodes.Count != Sprite.HairCount)
                Start();
            Vector2 at = (Entity?.Position ?? Vector2.Zero) + new Vector2(0f, -8f);
            for (int i = 0; i < Nodes.Count; i++)
            {
                Nodes[i] = Vector2.Lerp(Nodes[i], at, 0.5f);
                at = Nodes[i] + new Vector2(-(int)Facing * 2f, 1f);
            }
        }

        public override void Render()
        {
            foreach (Vector2 node in Nodes)
                Draw.Rect(node, 2f, 2f, Color * Alpha);
        }
    }

    // Calls back when the player's hitbox touches this component's collider (or its entity's).
    [Tracked]
    public class PlayerCollider : Component
    {
        public Action<Player> OnCollide;
        public Collider Collider;
        public Collider FeatherCollider;

        public PlayerCollider(Action<Player> onCollide, Collider collider = null, Collider featherCollider = null) : base(false, false)
        {
            OnCollide = onCollide;
            Collider = collider;
            FeatherCollider = featherCollider;
        }

        /// <summary>
        /// FeatherCollider is never used in this stub; the game checks it instead of Collider while
        /// the player is in StStarFly.
        /// </summary>
        public bool Check(Player player)
        {
            Collider own = Collider ?? Entity.Collider;
            if (own == null || !Entity.Collidable || player.Collider == null)
                return false;
            Collider previous = Entity.Collider;
            Entity.Collider = own;
            bool touching = own.Collide(player.Collider);
            Entity.Collider = previous;
            return touching;
        }
    }
}
