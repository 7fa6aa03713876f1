using System;
using System.Collections.Generic;
using Celeste.Mod.ClimbTrials.Replays;
using Celeste.Mod.ClimbTrials.Runs;
using Monocle;
using static Celeste.Tags;

namespace Celeste.Mod.ClimbTrials.Entities;

/// <summary>
/// One trial's ghosts and their name tags.
/// </summary>
[Tracked]
public class GhostLayer : Entity {
    private GhostTags tags;
    private long ticks;
    private readonly List<PlaybackGhost> ghosts = [];

    /// <param name="ticks">The trial's elapsed time when the first ghosts appear.</param>
    public GhostLayer(long ticks) {
        this.ticks = ticks;
        // Persistent keeps the layer, and so the ghosts' playback, through room transitions.
        Tag = Persistent;
        Depth = 1;
        // Ghosts capture in the before-render pass, ahead of this frame's Render drawing them.
        Add(new BeforeRenderHook(Capture));
    }
    
    /// <summary>The ghosts currently shown.</summary>
    public IReadOnlyList<PlaybackGhost> Ghosts => ghosts;
    
    /// <summary>The trial's elapsed time, in ticks.</summary>
    public long Ticks => ticks;

    // ------------------------------------------------------------------
    // Entity lifecycle
    // ------------------------------------------------------------------
    public override void Added(Scene scene) {
        base.Added(scene);
        
        tags = new GhostTags(this);
        scene.Add(tags);
    }

    public override void Removed(Scene scene) {
        base.Removed(scene);
        
        // Null when the layer was never added to a scene.
        tags?.RemoveSelf();
        DisposeAll();
    }

    public override void SceneEnd(Scene scene) {
        base.SceneEnd(scene);
        
        // Buffers are freed both here and in Removed. DisposeAll empties the list, so a second
        // call finds nothing to free.
        DisposeAll();
    }

    /// <summary>
    /// Replaces the ghosts, reusing those that stay so a ghost's playback isn't interrupted.
    /// </summary>
    public void Show(IReadOnlyList<GhostSpec> specs) {
        var kept = new List<PlaybackGhost>();
        foreach (var spec in specs) {
            // Ghosts are matched by replay. A kept ghost keeps the colours and comparison flag it
            // was made with, even when the spec's differ.
            var ghost = ghosts.Find(candidate => candidate.Replay == spec.Replay);
            if (ghost is null) {
                ghost = new PlaybackGhost(spec.Replay, spec.Color, spec.TagColor, spec.Comparison);
                // A new ghost starts at the layer's current time rather than at the start of its
                // replay.
                ghost.Sync(ticks);
            }

            kept.Add(ghost);
        }
        
        foreach (var ghost in ghosts) {
            if (!kept.Contains(ghost)) {
                // Only dropped ghosts free their buffers; kept ones carry on untouched.
                ghost.RemoveBuffer();
            }
        }
        
        ghosts.Clear();
        ghosts.AddRange(kept);
    }

    /// <summary>
    /// Positions every ghost at <paramref name="elapsedTicks"/>.
    /// </summary>
    public void Sync(long elapsedTicks) {
        ticks = elapsedTicks;
        foreach (var ghost in ghosts) {
            ghost.Sync(ticks);
        }
    }

    /// <summary>
    /// Moves the elapsed time and every ghost on by a game frame's unscaled seconds.
    /// </summary>
    public void Advance(float rawDeltaSeconds) => Sync(ticks + Attempt.SecondsToTicks(rawDeltaSeconds));

    private void DisposeAll() {
        foreach (var ghost in ghosts) {
            ghost.RemoveBuffer();
        }
        
        ghosts.Clear();
    }

    // ------------------------------------------------------------------
    // Rendering
    // ------------------------------------------------------------------
    private void Capture() {
        foreach (var ghost in ghosts) {
            ghost.Capture();
        }
    }

    public override void Render() {
        // Null when no player is in the scene; each ghost receives it as it is.
        var player = Scene.Tracker.GetEntity<Player>();
        foreach (var ghost in ghosts) {
            if (ghost.Visible) {
                ghost.Render(player);
            }
        }
    }
}
