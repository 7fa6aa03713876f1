/*
 * Waypoint entity of a running trial. Touching it during a running attempt records it in
 * RunManager.Progress, may move the session respawn point, and starts a wiggle, a faster spin, a
 * sound and a particle burst. Its plate is drawn into a 32-pixel FadeBuffer whose alpha pulses
 * while untaken and settles at full once taken. A waypoint already taken in the progress is built
 * in its settled state, and the static Draw and DrawPreview reuse the same plate drawing.
 */
using System;
using Celeste.Mod.ClimbTrials.Runs;
using Celeste.Mod.ClimbTrials.UI;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Entities;

public class TrialWaypoint : Entity
{
    private const string ContainerTexture = "objects/touchswitch/container";
    private const string IconTexture = "objects/touchswitch/icon";
    private const string TouchSound = "event:/game/general/touchswitch_any";
    private const int BufferSize = 32;

    private static readonly Color IdleColor = Calc.HexToColor("6ded87");
    private static readonly Color TakenColor = Color.White;

    public readonly int Index;

    private readonly WaypointDef definition;
    private readonly Sprite icon = new Sprite(GFX.Game, IconTexture);
    private readonly Wiggler wiggler;
    private readonly BloomPoint bloom;
    private readonly FadeBuffer layer;
    private float timer;
    private float ease;
    private bool taken;
    private Vector2 pulse = Vector2.One;

    public TrialWaypoint(int index, WaypointDef definition) : base(definition.Position)
    {
        Index = index;
        this.definition = definition;

        Depth = Depths.Below;
        // Touches are detected through the larger 30-pixel hitbox on the PlayerCollider, not this
        // 16-pixel collider.
        Collider = new Hitbox(16f, 16f, -8f, -8f);

        Add(new PlayerCollider(OnPlayer, null, new Hitbox(30f, 30f, -15f, -15f)));

        Add(icon);
        icon.Visible = false; // Drawn only through the buffer.
        icon.Add("idle", "", 0f, 0);
        icon.Add("spin", "", 0.1f, new Chooser<string>("spin", 1f), 0, 1, 2, 3, 4, 5);
        icon.CenterOrigin();

        Add(bloom = new BloomPoint(0f, 16f));
        Add(new VertexLight(Color.White, 0.8f, 16, BufferSize));
        Add(wiggler = Wiggler.Create(0.5f, 4f, progress => pulse = Vector2.One * (1f + progress * 0.25f)));

        // Offsetting by 16, half the buffer size, centres the 32-pixel buffer on the waypoint.
        layer = new FadeBuffer("climbtrials-waypoint", BufferSize, BufferSize, DrawOpaque)
        {
            Origin = Position - Vector2.One * 16f,
        };
        Add(layer);

        taken = RunManager.Progress.IsTaken(index);
        if (taken)
        {
            icon.Play("idle");
            icon.Rate = 0.1f;
            ease = 1f;
            bloom.Alpha = 1f;
        }
        else
        {
            icon.Play("spin");
        }
    }

    private void OnPlayer(Player player)
    {
        if (taken || RunManager.Attempt.State != AttemptState.Running)
        {
            return;
        }

        // TakeWaypoint decides whether the touch counts; on false nothing changes and the waypoint
        // stays untaken.
        if (!RunManager.Progress.TakeWaypoint(Index))
        {
            return;
        }

        taken = true;
        // A waypoint without a spawn point leaves the respawn point unchanged.
        if (definition.SpawnPoint is Vector2 spawn)
        {
            SceneAs<Level>().Session.RespawnPoint = spawn;
        }
        wiggler.Start();
        icon.Rate = 4f;
        Audio.Play(TouchSound, Position);

        Level level = SceneAs<Level>();
        // The burst draws its angles from a pushed random state, and PopRandom in finally restores
        // the previous one even if emitting throws.
        Calc.PushRandom();
        try
        {
            for (int i = 0; i < BufferSize; i++)
            {
                float direction = Calc.NextAngle(Calc.Random);
                level.Particles.Emit(TouchSwitch.P_FireWhite, Position + Calc.AngleToVector(direction, 6f), direction);
            }
        }
        finally
        {
            Calc.PopRandom();
        }
    }

    public override void Update()
    {
        if (RunManager.Run is null)
        {
            RemoveSelf();
            return;
        }

        // ease moves 2 per second, so the change between idle and taken looks takes half a second.
        ease = Calc.Approach(ease, taken ? 1f : 0f, Engine.DeltaTime * 2f);
        timer += Engine.DeltaTime * 8f;
        bloom.Alpha = ease;

        float progress = ((float)Math.Sin(timer) + 1f) / 2f;
        // Untaken (ease 0) the alpha swings between 0.5 and 1 with the sine; taken (ease 1) it
        // stays at 1. With ease 0.5 and progress 0: 0.5 + 0 + 0.25 = 0.75.
        layer.Alpha = 0.5f + (progress * (1f - ease) * 0.5f) + 0.5f * ease;

        // After a touch the icon spins at rate 4 and slows by 2 per second, reaching 0.1 and
        // switching to idle after 1.95 seconds.
        if (taken && icon.Rate > 0.1f)
        {
            icon.Rate -= 2f * Engine.DeltaTime;

            if (icon.Rate <= 0.1f)
            {
                icon.Rate = 0.1f;
                icon.Play("idle");
            }
        }

        base.Update();
    }

    /// <summary>
    /// Draws a waypoint: the container with an optional shadow bevel, and the icon frame.
    /// </summary>
    public static void Draw(Vector2 position, MTexture iconFrame, Color color, float shadowAlpha, Vector2 borderScale)
    {
        MTexture container = GFX.Game[ContainerTexture];
        if (shadowAlpha > 0f)
        {
            // The shadow is the container drawn in black one pixel higher.
            container.DrawCentered(position + new Vector2(0f, -1f), Color.Black * shadowAlpha);
        }

        container.DrawCentered(position, color, borderScale);
        iconFrame.DrawCentered(position, color);
    }

    /// <summary>
    /// Draws an idle waypoint at the given opacity.
    /// </summary>
    public static void DrawPreview(Vector2 position, float alpha)
    {
        // The preview uses the icon's first frame and scales both the idle colour and the shadow
        // by alpha.
        Draw(position, GFX.Game.GetAtlasSubtextures(IconTexture)[0], IdleColor * alpha, alpha, Vector2.One);
    }

    private void DrawOpaque()
    {
        // The colour blends from idle to taken with ease and the border scale follows the wiggler
        // pulse; no shadow is drawn into the buffer.
        Draw(Position, icon.Texture, Color.Lerp(IdleColor, TakenColor, ease), 0f, pulse);
    }

    /// <summary>
    /// The shadow bevel is drawn here, under the buffered plate, rather than in the plate.
    /// </summary>
    public override void Render()
    {
        GFX.Game[ContainerTexture].DrawCentered(Position + new Vector2(0f, -1f), Color.Black);
        base.Render();
    }
}
