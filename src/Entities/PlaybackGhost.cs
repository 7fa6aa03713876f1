/*
 * Replays a recorded attempt as a ghost by mapping a tick time onto the replay's shown frames.
 * Sync must run before Render each frame. It picks the shown frame, scans newly passed frames for
 * dash starts, poses the sprite and hair, and computes the end-of-replay fade. Render turns
 * distance to the live player, combined with that fade, into an opacity and hands it to the
 * FadeBuffer, which draws hair and sprite through DrawOpaque, then adds the dash slash. Comparison
 * ghosts ignore the visibility setting and get a fixed look, a silhouette fill and an outline.
 */
using System;
using System.Collections.Generic;
using Celeste.Mod.ClimbTrials.Online;
using Celeste.Mod.ClimbTrials.Replays;
using Celeste.Mod.ClimbTrials.Runs;
using Celeste.Mod.ClimbTrials.UI;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Entities;

/// <summary>
/// Replay of a recorded attempt, drawn as its PlayerSprite and PlayerHair. Position and animation
/// come straight from the inputs; only the animations themselves are evaluated, with the game's own
/// sprite and atlas.
/// </summary>
public class PlaybackGhost : Entity {
    private const float RaceTagAlpha = 0.4f;

    private const float ComparisonOutlineDarken = 0.8f;

    /// <summary>
    /// Opacity goes from NearAlpha at DuckNear distance or closer to FarAlpha at DuckFar or
    /// farther, linearly in between.
    /// </summary>
    private readonly record struct GhostLook(float FarAlpha, float NearAlpha, float DuckNear, float DuckFar);

    private static readonly GhostLook StrongLook = new(0.8f, 0.4f, 14f, 24f);
    private static readonly GhostLook SubtleLook = new(0.6f, 0.12f, 14f, 32f);
    private static readonly GhostLook ComparisonLook = new(0.75f, 0.6f, 14f, 24f);

    public static readonly Color RaceColor = Calc.HexToColor("364a59");

    public readonly Replay Replay;

    public readonly string Name;

    public readonly Color TagColor;
    public readonly Color? TagOutline;

    /// <summary>
    /// Comparison ghosts are never hidden by the setting.
    /// </summary>
    private bool HiddenBySetting =>
        !comparison && ClimbTrialsModule.Settings.GhostVisibility == GhostVisibility.Hidden;

    private GhostLook Look =>
        comparison ? ComparisonLook :
        ClimbTrialsModule.Settings.GhostVisibility == GhostVisibility.Subtle ? SubtleLook : StrongLook;

    /// <summary>Opacity of the nameplate.</summary>
    public float TagAlpha => comparison ? Alpha : Alpha * Alpha * RaceTagAlpha;

    /// <summary>
    /// After the last shown frame, the ghost stays at full fade for HoldSeconds, then fades out
    /// over FadeSeconds.
    /// </summary>
    public const float HoldSeconds = 1.5f;
    public const float FadeSeconds = 1f;

    public const float TagLift = 20f;
    public const float TagScale = 0.5f;

    /// <summary>
    /// Extra hair steps run on the first frame with a player, and again after any stretch without
    /// one, so the hair starts near its settled shape.
    /// </summary>
    private const int HairSettleSteps = 10;

    private const int BufferSize = 96;
    /// <summary>
    /// The ghost's position lands at (48,72) in the 96×96 buffer, leaving 72 pixels above it and 24
    /// below.
    /// </summary>
    private static readonly Vector2 BufferAnchor = new(48f, 72f);

    private float Alpha { get; set; }

    private float fadeAlpha = 1f;

    private readonly bool comparison;
    private readonly int[] shownFrames;
    private readonly PlayerSprite sprite;
    private readonly PlayerHair hair;
    private readonly FadeBuffer layer;

    /// <summary>
    /// -1 makes the first Sync scan for dashes from shown frame 0.
    /// </summary>
    private int shownIndex = -1;
    private bool hairSettled;

    /// <summary>
    /// -1 means no slash is active.
    /// </summary>
    private int slashStart = -1;
    private Vector2 slashOrigin;
    private Vector2 slashDirection;
    private static readonly Vector2 SlashOffset = new(0f, -6f);

    public PlaybackGhost(Replay replay, Color color, Color tagColor, bool comparison) {
        this.comparison = comparison;
        Replay = replay;
        TagColor = tagColor;
        Name = Identity.NameOf(replay);

        shownFrames = replay.ShownFrames;

        sprite = new PlayerSprite(comparison ? PlayerSpriteMode.Madeline : PlayerSpriteMode.Playback);
        Add(hair = new PlayerHair(sprite));
        Add(sprite);
        // Hair and sprite are only drawn into the FadeBuffer via DrawOpaque, not by the entity
        // directly.
        sprite.Visible = false;
        hair.Visible = false;

        sprite.Color = color;
        hair.Color = color;
        // Gives the sprite a valid animation before the first Sync.
        sprite.Play(FirstKnownAnimation(), false);

        Add(layer = new FadeBuffer("climbtrials-ghost", BufferSize, BufferSize, DrawOpaque));
        if (comparison) {
            // The outline is the color moved 80% toward black, so white becomes (51,51,51).
            Color outline = Color.Lerp(color, Color.Black, ComparisonOutlineDarken);
            hair.Border = Color.Transparent;
            layer.SilhouetteFill = color;
            layer.SilhouetteOutline = outline;
            TagOutline = outline;
        }

        // A replay with no shown frames stays invisible.
        Visible = shownFrames.Length != 0;
    }

    public void Capture() {
        layer.Capture();
    }

    public void RemoveBuffer() {
        Remove(layer);
    }

    public void Sync(long ticks) {
        if (shownFrames.Length == 0) {
            return;
        }

        int last = shownFrames.Length - 1;
        // Ticks outside the replay clamp to the first or last shown frame.
        int index = (int) Math.Clamp(Replay.ShownFrameAt(ticks), 0, last);
        // Every shown frame passed since the last Sync is checked, so dashes are caught even when
        // frames are skipped. When time moves backwards the loop does not run.
        for (int i = shownIndex + 1; i <= index; i++) {
            DetectDash(i);
        }

        shownIndex = index;

        long holdStartTicks = Replay.TicksOfShownFrame(last) + Attempt.SecondsToTicks(HoldSeconds);
        // The fade stays 1 until hold start and then falls linearly. For example, half a second
        // into the fade it is 0.5, and after one second it is 0.
        fadeAlpha = 1f - Calc.ClampedMap(ticks - holdStartTicks, 0f, Attempt.SecondsToTicks(FadeSeconds));

        InputFrame frame = Replay.Frames[shownFrames[index]];
        Visible = frame.HasPlayer && fadeAlpha > 0f && !HiddenBySetting;
        // Frames without a player reset the hair settling and cancel any slash.
        if (!frame.HasPlayer) {
            hairSettled = false;
            slashStart = -1;
            return;
        }

        Position = frame.Position;
        layer.Origin = Position - BufferAnchor;

        float facing = frame.FacingLeft ? -1f : 1f;
        // Scales are stored times 16, so ScaleX 16 facing left gives -1.
        sprite.Scale = new Vector2(frame.ScaleX / 16f * facing, frame.ScaleY / 16f);

        string? animation = Replay.AnimationAt(frame.AnimId);
        // The animation is switched only when it changed and the sprite has it; otherwise the
        // previous animation keeps playing.
        if (animation != null && animation != sprite.CurrentAnimationID && sprite.Has(animation)) {
            sprite.Play(animation, false);
        }

        sprite.SetAnimationFrame(frame.AnimFrame);

        hair.Facing = (Facings) facing;
        // Red dash shows one hair node and star fly leaves the count unchanged. Other states show
        // 5 nodes with more than one dash, otherwise 4.
        if (frame.State == Player.StRedDash) {
            sprite.HairCount = 1;
        } else if (frame.State != Player.StStarFly) {
            sprite.HairCount = frame.Dashes > 1 ? 5 : 4;
        }

        hair.AfterUpdate();

        if (hairSettled) {
            return;
        }

        hairSettled = true;
        for (int i = 0; i < HairSettleSteps; i++) {
            hair.AfterUpdate();
        }
    }

    /// <summary>
    /// A dash starts on a shown frame in StDash whose previous shown frame is not. Its direction is
    /// read from the next shown frame, so the first and last shown frames are skipped.
    /// </summary>
    private void DetectDash(int shown) {
        if (shown < 1 || shown + 1 >= shownFrames.Length) {
            return;
        }

        InputFrame frame = Replay.Frames[shownFrames[shown]];
        if (frame.State != Player.StDash || Replay.Frames[shownFrames[shown - 1]].State == Player.StDash) {
            return;
        }

        byte dashDir = Replay.Frames[shownFrames[shown + 1]].DashDir;
        // A zero direction byte yields no slash.
        if (dashDir == 0) {
            return;
        }

        slashStart = shown;
        slashOrigin = frame.Position + SlashOffset;
        slashDirection = InputFrame.DashDirFromByte(dashDir);
    }

    private void DrawOpaque() {
        hair.Render();
        sprite.Render();
    }

    private void DrawSlash() {
        if (slashStart < 0) {
            return;
        }

        List<MTexture> frames = GFX.Game.GetAtlasSubtextures("effects/slash/");
        // The slash lasts 24 shown frames over four textures, six frames each; age 13 uses texture
        // 2.
        int index = shownIndex - slashStart;
        if (index < 0 || index >= 24) {
            slashStart = -1;
            return;
        }

        // The slash drifts along the dash direction by 8 × age × RawDeltaTime.
        Vector2 position = slashOrigin + slashDirection * (8f * index * Replay.RawDeltaTime);
        float rawAngle = Calc.Angle(slashDirection);
        // A slash straight left is mirrored rather than turned upside down.
        bool left = MathF.Abs(rawAngle - MathF.PI) <= 0.01f;
        frames[index / 6].DrawCentered(position, Color.White * Alpha, new Vector2(left ? -1f : 1f, 1f), left ? 0f : rawAngle);
    }

    public void Render(Player? player) {
        GhostLook look = Look;
        // Without a player, the distance is DuckFar, which gives FarAlpha.
        float distance = player is null ? look.DuckFar : (player.Position - Position).Length();
        // With StrongLook, a distance of 19 lies halfway between 14 and 24 and gives 0.6,
        // multiplied by the fade.
        Alpha = Calc.ClampedMap(distance, look.DuckNear, look.DuckFar, look.NearAlpha, look.FarAlpha) * fadeAlpha;
        layer.Alpha = Alpha;

        // The base Render draws the components, including the FadeBuffer.
        Render();
        DrawSlash();
    }

    private string FirstKnownAnimation() {
        string? animation = shownFrames.Length == 0
            ? null
            : Replay.AnimationAt(Replay.Frames[shownFrames[0]].AnimId);
        // Falls back to "idle" when the first frame's animation is unknown or missing from the
        // sprite.
        return animation is null || !sprite.Has(animation) ? "idle" : animation;
    }
}
