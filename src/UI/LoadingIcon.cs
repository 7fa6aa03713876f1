/*
 * Shows the game's "save" GUI sprite near the bottom right of the HUD, wiggling it about once a
 * second while display stays true, then plays its end animation and removes itself. Callers that
 * want it to stay up call TryToKeep; a false return means this icon is already leaving or gone,
 * and a new one is needed.
 */
using System.Collections;

namespace Celeste.Mod.ClimbTrials.UI;

// Spinning save icon, kept up through TryToKeep until hidden
public class LoadingIcon : Entity
{
    private static readonly Vector2 ScreenPosition = new Vector2(1760f, 920f);

    private readonly Sprite icon;
    private readonly Wiggler wiggler;
    public bool Gone { get; private set; }
    private bool display = true;
    private bool ending;

    public LoadingIcon()
    {
        // These tags keep the icon updating and drawn while the scene is frozen or paused.
        Tag = Tags.HUD | Tags.FrozenUpdate | Tags.PauseUpdate | Tags.Global;
        Depth = -1000000;
        Position = ScreenPosition;
        Add(icon = GFX.GuiSpriteBank.Create("save"));
        icon.UseRawDeltaTime = true;
        Add(wiggler = Wiggler.Create(0.4f, 4f, angle => icon.Rotation = angle * 0.1f, false, false));
        wiggler.UseRawDeltaTime = true;
        Add(new Coroutine(Animate(), true) { UseRawDeltaTime = true });
        // Stays hidden until the coroutine starts the "start" animation.
        icon.Visible = false;
    }

    public bool TryToKeep()
    {
        // Once the end animation has begun, display can no longer bring the icon back.
        if (ending || Gone) return false;
        display = true;
        return true;
    }

    public void Hide()
    {
        display = false;
    }

    public override void Removed(Scene scene)
    {
        Gone = true;
        base.Removed(scene);
    }

    public override void SceneEnd(Scene scene)
    {
        Gone = true;
        base.SceneEnd(scene);
    }

    private IEnumerator Animate()
    {
        icon.Play("start");
        icon.Visible = true;
        yield return 0.25f;
        float timer = 1f;
        // Hide only takes effect at this check, so the icon always finishes its current frame
        // first.
        while (display)
        {
            // Counts game delta time, with a restart each second that rotates the sprite by 0.1
            // times the wiggler's value.
            timer -= Engine.DeltaTime;
            if (timer <= 0f)
            {
                wiggler.Start();
                timer = 1f;
            }
            yield return null;
        }
        ending = true;
        icon.Play("end", false, false);
        yield return 0.5f;
        icon.Visible = false;
        yield return null;
        RemoveSelf();
    }
}
