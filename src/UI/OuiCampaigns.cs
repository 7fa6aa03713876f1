/*
 * Supplies the list screen with one CampaignRow per installed campaign, in the order Campaigns.All
 * gives them.
 */
using System.Linq;
using Celeste.Mod.ClimbTrials.Content;

namespace Celeste.Mod.ClimbTrials.UI;

// The list of the installed campaigns.
public class OuiCampaigns : CampaignListScreen
{
    protected override System.Collections.Generic.IEnumerable<SlidingRow> ListedRows()
    {
        return Campaigns.All.Select(campaign => new CampaignRow(campaign));
    }
}
