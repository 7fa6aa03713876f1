using System;
using Celeste.Mod.ClimbTrials.Replays;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

// Draws something into a private buffer before the scene renders, so it can
// be drawn back afterwards as one image at a single alpha.
//
// HUD entities are captured with linear sampling, everything else with point
// sampling.
public sealed class FadeBuffer : Component
{
    public FadeBuffer(string name, int width, int height, Action draw)
        : base(active: false, visible: true)
    {
        this.name = name;
        this.width = width;
        this.height = height;
        this.draw = draw;
    }

    public float Alpha = 1f;
    public Vector2 Origin;

    // A silhouette: the content's shape in a flat fill with a one-pixel
    // outline, whatever the content itself looked like.
    public Color? SilhouetteFill;
    public Color SilhouetteOutline;

    private readonly string name;
    private readonly int width;
    private readonly int height;
    private readonly Action draw;

    private VirtualRenderTarget target;
    private VirtualRenderTarget mask;
    private BeforeRenderHook hook;

    public override void Added(Entity entity)
    {
        base.Added(entity);
        // The hook is added to the entity so Capture runs before the scene renders.
        entity.Add(hook = new BeforeRenderHook(Capture));
    }

    public override void Removed(Entity entity)
    {
        hook?.RemoveSelf();
        hook = null;
        Dispose();
        base.Removed(entity);
    }

    /// <summary>
    /// The buffers are released here and at scene end. Capture recreates them on its next run.
    /// </summary>
    public override void EntityRemoved(Scene scene)
    {
        base.EntityRemoved(scene);
        Dispose();
    }

    public override void SceneEnd(Scene scene)
    {
        base.SceneEnd(scene);
        Dispose();
    }

    private void Dispose()
    {
        target?.Dispose();
        target = null;

        mask?.Dispose();
        mask = null;
    }

    public void Capture()
    {
        // A hidden entity captures nothing, and the buffer keeps its last image.
        if (!Visible || !Entity.Visible)
            return;

        target ??= VirtualContent.CreateRenderTarget(name, width, height);

        // The origin is floored so content lands on whole pixels. Render floors it the same way,
        // so the image goes back exactly where it was taken.
        Vector2 origin = Calc.Floor(Origin);
        SamplerState sampler = Entity.TagCheck((int)Tags.HUD)
            ? SamplerState.LinearClamp
            : SamplerState.PointClamp;

        if (SilhouetteFill is not Color fill)
        {
            DrawContent(target, origin, sampler);
            return;
        }

        // The content into the mask, flattened to white coverage, then drawn
        // into the target tinted: the outline first, the fill over it.
        mask ??= VirtualContent.CreateRenderTarget(name + "-mask", width, height);
        DrawContent(mask, origin, sampler);

        // The mask is still bound from DrawContent, so this rect flattens it in place.
        Draw.SpriteBatch.Begin(
            SpriteSortMode.Deferred,
            Flatten,
            null, null, null);
        Draw.Rect(0, 0, width, height, Color.White);
        Draw.SpriteBatch.End();

        Engine.Graphics.GraphicsDevice.SetRenderTarget(target);
        Engine.Graphics.GraphicsDevice.Clear(Color.Transparent);

        Draw.SpriteBatch.Begin(
            SpriteSortMode.Deferred,
            BlendState.AlphaBlend,
            sampler, null,
            RasterizerState.CullNone);

        // Each shifted copy reaches one pixel past the shape. The fill drawn afterwards leaves
        // only that rim showing.
        foreach (Vector2 shift in OutlineOffsets)
            Draw.SpriteBatch.Draw(mask, shift, SilhouetteOutline);

        Draw.SpriteBatch.Draw(mask, Vector2.Zero, fill);
        Draw.SpriteBatch.End();
    }

    private void DrawContent(VirtualRenderTarget into, Vector2 origin, SamplerState sampler)
    {
        // This leaves the given buffer bound as the render target, which the flattening step
        // relies on.
        Engine.Graphics.GraphicsDevice.SetRenderTarget(into);
        Engine.Graphics.GraphicsDevice.Clear(Color.Transparent);

        Draw.SpriteBatch.Begin(
            SpriteSortMode.Deferred,
            BlendState.AlphaBlend,
            sampler, null,
            RasterizerState.CullNone,
            null,
            Matrix.CreateTranslation(-origin.X, -origin.Y, 0));

        // The content is drawn in the watcher's language, and the replay language is set back
        // afterwards.
        Replayer.UseWatcherLanguage();
        draw();
        Replayer.UseReplayLanguage();

        Draw.SpriteBatch.End();
    }

    public override void Render()
    {
        // Nothing is drawn until the first capture has run.
        if (target == null)
            return;

        Draw.SpriteBatch.Draw(target, Calc.Floor(Origin), Color.White * Alpha);
    }

    // White scaled by what is already there: every pixel becomes white at
    // the coverage the content left in it.
    private static readonly BlendState Flatten = new()
    {
        ColorSourceBlend = Blend.DestinationAlpha,
        AlphaSourceBlend = Blend.DestinationAlpha,
    };

    // One pixel each way: the outline around the silhouette.
    private static readonly Vector2[] OutlineOffsets =
    [
        new(-1, 0), new(1, 0), new(0, -1), new(0, 1),
    ];
}
