using Celeste.Mod.ClimbTrials.Runs;
using Monocle;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.ClimbTrials.Entities;

// The finish: the cell the run watches, with its rendered checkerboard. The player touching it
// fires the confetti, then the finish sequence: frozen play, the recap, and the prompts.
[Tracked]
public class FinishZone : Entity
{
    private readonly Rectangle worldRect;
    private FinishZoneDisplay display;

    public FinishZone(Rectangle worldRect)
    {
        this.worldRect = worldRect;
        // The hitbox is relative to Position, so the collider covers exactly worldRect.
        Position = worldRect.Location.ToVector2();
        Collider = new Hitbox(worldRect.Width, worldRect.Height);
        Add(new PlayerCollider(OnPlayer));
        Depth = Depths.Top;
        // Invisible itself; the checkerboard is drawn by the FinishZoneDisplay created in Added.
        Visible = false;
    }

    public override void Added(Scene scene)
    {
        base.Added(scene);
        display = new FinishZoneDisplay(worldRect);
        // The display is a separate entity and is removed along with the zone in Removed.
        scene.Add(display);
    }

    public override void Removed(Scene scene)
    {
        base.Removed(scene);
        display?.RemoveSelf();
    }

    private void OnPlayer(Player player)
    {
        // Only a finish that RunManager accepts starts the confetti and sequence.
        if (!RunManager.Finish())
        {
            return;
        }
        // The prompts, not a restart, are what runs next: retrying is a confirm rather than a forced loop.
        Level level = SceneAs<Level>();
        FinishSequence.Confetti(level, player);
        FinishSequence.Begin(level, player);
    }

    // The cell retires once the run is gone.
    public override void Update()
    {
        base.Update();
        // Without a run the zone has nothing to finish.
        if (RunManager.Run == null)
        {
            RemoveSelf();
        }
    }
}
