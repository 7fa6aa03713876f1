using Microsoft.Xna.Framework;
using MonoMod.Utils;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

//  description function for rows
public static class RowDescription
{
    // offset of the description below the row's centre
    private const float BelowRowCentre = 29f;
    
    public static void Attach(TextMenu menu, TextMenu.Item row, string text)
    {
        // needs to be set after the dialog above it offsets from the header
        row.AddDescription(menu, text);

        // Assumes AddDescription put the description directly after the row. Any other item type
        // there makes the cast throw.
        var header = (TextMenuExt.EaseInSubHeaderExt)menu.Items[menu.Items.IndexOf(row) + 1];
        header.IncludeWidthInMeasurement = false;
        // Puts the description 29 below the row centre. A row 60 high gives 29 - 30 = -1.
        header.Offset = new Vector2(0f, BelowRowCentre - row.Height() / 2f);
    }

    public static void OpenAtOnce(TextMenu.Item item)
    {
        // Only descriptions set to fade visible are opened.
        if (item is not TextMenuExt.EaseInSubHeaderExt header || !header.FadeVisible)
        {
            return;
        }

        // Both the eased and un-eased alpha are set, so it shows at once instead of fading in.
        DynamicData.For(header).Set("uneasedAlpha", 1f);
        header.Alpha = 1f;
    }
}
