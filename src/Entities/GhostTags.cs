using System;
using System.Collections.Generic;
using Celeste.Mod.ClimbTrials.Replays;
using Microsoft.Xna.Framework;
using Monocle;
using static Celeste.Tags;

namespace Celeste.Mod.ClimbTrials.Entities;

/// <summary>
/// Names ghosts above their chests, drawn on the HUD.
/// </summary>
public class GhostTags : Entity {
    /// <summary>Thickness of the tag text's outline.</summary>
    private const float OutlineStroke = 1.6f;
    
    /// <summary>Smallest extra lift worth another stacking pass.</summary>
    private const float MinRise = 0.5f;
    
    /// <summary>Clear space between stacked tags.</summary>
    private const float StackGap = 4f;
    
    /// <summary>How quickly a tag eases to its new place.</summary>
    private const float EaseRate = 10f;
    
    /// <summary>How far a chest moves before its height for ordering is taken again.</summary>
    private const float SortBand = 80f;
    
    /// <summary>Extra clearance kept between tags that stacked on the last frame.</summary>
    private const float HoldMargin = 64f;

    private readonly GhostLayer ghosts;
    
    /// <summary>
    /// Bottom-first order by each ghost's held chest height, ties broken by the ghosts' order.
    /// </summary>
    private readonly Comparison<NameTag> bottomFirst;
    private readonly Dictionary<PlaybackGhost, float> shownLifts = [];
    private readonly Dictionary<PlaybackGhost, float> sortHeights = [];
    private readonly Dictionary<PlaybackGhost, TagBounds> tagBounds = [];
    private readonly List<NameTag> tags = [];
    private readonly List<NameTag> placed = [];
    private readonly Dictionary<PlaybackGhost, float> targets = [];
    private readonly HashSet<(PlaybackGhost Low, PlaybackGhost High)> stacked = [];
    private readonly HashSet<(PlaybackGhost Low, PlaybackGhost High)> stackedBefore = [];
    private readonly List<PlaybackGhost> gone = [];

    public GhostTags(GhostLayer ghosts) {
        this.ghosts = ghosts;
        Tag = HUD | Persistent;
        
        // Larger screen Y is lower on screen, so descending sort heights put the bottom tag first.
        // Ties fall back to the ghosts' order because List.Sort is unstable and would otherwise
        // let equal tags swap between frames.
        bottomFirst = (a, b) => {
            if (sortHeights[a.Ghost] == sortHeights[b.Ghost]) {
                return a.Order.CompareTo(b.Order);
            }
            
            return sortHeights[b.Ghost].CompareTo(sortHeights[a.Ghost]);
        };
    }

    public override void Render() {
        if (Scene is not Level level) {
            return;
        }
        
        // The names are measured and drawn in the watcher's language, and the replay language is
        // restored at the end of Render.
        Replayer.UseWatcherLanguage();
        var scale = Vector2.One * PlaybackGhost.TagScale;

        tags.Clear();
        for (var i = 0; i < ghosts.Ghosts.Count; i++) {
            var ghost = ghosts.Ghosts[i];
            if (!ghost.Visible || string.IsNullOrEmpty(ghost.Name)) {
                continue;
            }

            // The anchor sits 20 world units above the ghost's position, converted to HUD
            // coordinates.
            var anchor = level.WorldToScreen(ghost.Position - Vector2.UnitY * PlaybackGhost.TagLift);
            // Bounds are cached per ghost, so a name is measured once while its ghost keeps a tag.
            if (!tagBounds.TryGetValue(ghost, out var bounds)) {
                tagBounds[ghost] = bounds = Measure(ghost.Name, scale.X);
            }
            
            tags.Add(new NameTag(ghost, anchor, bounds.Width, bounds.Top, bounds.Bottom, i));
        }

        Stack();
        
        // Snap while paused; otherwise ease by unscaled time.
        var ease = Replayer.State == ReplayState.Paused ? 1f : 1f - MathF.Exp(-EaseRate * Engine.RawDeltaTime);
        foreach (var tag in tags) {
            var target = targets[tag.Ghost];
            // A tag seen for the first time appears at its target without easing. At 60 fps the
            // factor is 1 - exp(-10/60), about 0.15 of the remaining distance per frame.
            float lift = shownLifts.TryGetValue(tag.Ghost, out var shown)
                ? MathHelper.Lerp(shown, target, ease)
                : target;
            
            shownLifts[tag.Ghost] = lift;
            Draw(tag.Ghost, tag.Anchor - Vector2.UnitY * lift, scale);
        }

        // Targets hold exactly this frame's tagged ghosts, so hidden or unnamed ghosts lose their
        // lift, held height and bounds and start fresh when they return.
        Forget(shownLifts);
        Forget(sortHeights);
        Forget(tagBounds);
        
        Replayer.UseReplayLanguage();
    }

    /// <summary>
    /// Finds how far a name's ink reaches above and below the drawn point, and its width, with room for
    /// the outline.
    /// </summary>
    private static TagBounds Measure(string name, float scale) {
        var font = ActiveFont.FontSize;
        // Top starts at the line height and bottom at zero, so the first glyph's extent replaces
        // both. Glyphs missing from the font are skipped.
        var top = font.LineHeight;
        var bottom = 0f;
        foreach (var id in name) {
            if (font.Characters.TryGetValue(id, out var character)) {
                top = MathF.Min(top, character.YOffset);
                bottom = MathF.Max(bottom, character.YOffset + character.Texture.Height);
            }
        }
        
        // A name of only spaces has no ink, and falls back to the line box the draw places it on.
        if (bottom <= top) {
            top = 0f;
            bottom = font.LineHeight;
        }

        // Room for the outline on both sides.
        var width = ActiveFont.Measure(name).X * scale + 3.2f;
        // Distances run upward from the drawn point, the bottom of the line box. With line height
        // 100, ink from 20 to 90 and scale 0.5, above is 41.6 and below 3.4.
        var above = ((font.LineHeight - top) * scale) + OutlineStroke;
        var below = ((font.LineHeight - bottom) * scale) - OutlineStroke;
        return new TagBounds(width, above, below);
    }

    /// <summary>
    /// Lifts each tag clear of the tags already placed below it. A ghost's height for ordering holds until
    /// its chest moves more than <see cref="SortBand"/> away, so the order stays steady.
    /// </summary>
    private void Stack() {
        // A ghost's band is decided against where its chest last settled, not where it currently is.
        foreach (var tag in tags) {
            // The current chest height is taken on first sight, or once it is more than SortBand
            // from the held one.
            if (!sortHeights.TryGetValue(tag.Ghost, out var last) || MathF.Abs(tag.Anchor.Y - last) > SortBand) {
                sortHeights[tag.Ghost] = tag.Anchor.Y;
            }
        }
        
        tags.Sort(bottomFirst);

        // What the last frame settled, for the hysteresis below.
        stackedBefore.Clear();
        stackedBefore.UnionWith(stacked);
        
        stacked.Clear();
        placed.Clear();
        targets.Clear();

        // Tags go in bottom-first, so each one only rises to clear tags lower than itself.
        foreach (var tag in tags) {
            var lift = 0f;
            var raised = true;
            // Clearing one placed tag can push this one into another already checked, so passes
            // repeat until none lifts it.
            while (raised) {
                raised = false;
                foreach (var other in placed) {
                    // A pair that stacked on the last frame keeps a margin, so it doesn't flicker apart.
                    var hold = stackedBefore.Contains((other.Ghost, tag.Ghost)) ? HoldMargin : 0f;
                    var aboveTop = other.Anchor.Y - targets[other.Ghost] - other.VisibleTop;
                    var aboveBottom = other.Anchor.Y - targets[other.Ghost] - other.VisibleBottom;
                    var belowTop = tag.Anchor.Y - lift - tag.VisibleTop;
                    var belowBottom = tag.Anchor.Y - lift - tag.VisibleBottom;
                    // Overlap is widened by the hold on every side. Horizontally, centres must be
                    // closer than half the summed widths plus the hold.
                    var overlapX = MathF.Abs(tag.Anchor.X - other.Anchor.X) * 2f < tag.Width + other.Width + hold * 2f;
                    var overlapY = belowBottom > aboveTop - hold && belowTop < aboveBottom + hold;
                    if (overlapX && overlapY) {
                        // Recorded even when no further lift is needed, so a pair inside the
                        // margin stays held next frame.
                        stacked.Add((other.Ghost, tag.Ghost));

                        // Puts this tag's ink bottom StackGap above the other's ink top. Other's
                        // top 258.4, anchor 310, VisibleBottom 3.4: 310 - 3.4 - 258.4 + 4 = 52.2.
                        var required = tag.Anchor.Y - tag.VisibleBottom - aboveTop + StackGap;
                        // A held pair still overlaps within its margin once cleared, leaving
                        // required equal to lift; this check is what ends the loop then.
                        if (required <= lift + MinRise) {
                            continue;
                        }

                        lift = required;
                        raised = true;
                    }
                }
            }

            targets[tag.Ghost] = lift;
            placed.Add(tag);
        }
    }

    /// <summary>
    /// Drops ghosts that got no tag this frame from a per-ghost cache.
    /// </summary>
    private void Forget<T>(Dictionary<PlaybackGhost, T> perGhost) {
        gone.Clear();
        foreach (var ghost in perGhost.Keys) {
            if (!targets.ContainsKey(ghost)) {
                gone.Add(ghost);
            }
        }
        
        foreach (var ghost in gone) {
            perGhost.Remove(ghost);
        }
    }

    private static void Draw(PlaybackGhost ghost, Vector2 at, Vector2 scale) {
        // Centred, with the point at the bottom of the line box, as Measure's offsets assume.
        var justify = new Vector2(0.5f, 1f);
        // TagAlpha fades both the text and its outline.
        var tint = ghost.TagColor * ghost.TagAlpha;
        if (ghost.TagOutline is { } outline) {
            ActiveFont.DrawOutline(ghost.Name, at, justify, scale, tint, OutlineStroke, outline * ghost.TagAlpha);
        } else {
            ActiveFont.Draw(ghost.Name, at, justify, scale, tint);
        }
    }

    private readonly record struct NameTag(
        PlaybackGhost Ghost,
        Vector2 Anchor,
        float Width,
        float VisibleTop,
        float VisibleBottom,
        int Order);
    
    private readonly record struct TagBounds(float Width, float Top, float Bottom);
}
