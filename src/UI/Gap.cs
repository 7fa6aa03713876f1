/*
 * An empty menu item that only takes up the given height, spacing the rows around it.
 */
using Microsoft.Xna.Framework;
using TextMenu = Celeste.TextMenu;

namespace Celeste.Mod.ClimbTrials.UI;

public class Gap : TextMenu.Item
{
    public Gap(float height)
    {
        this.height = height;
    }

    private float height;

    public override float Height() => height;

    public override void Render(Vector2 position, bool highlighted)
    {
    }
}
