/*
 * Drives the mod's hub menu, with rows for campaigns, events, options, invite code and player
 * name, plus a restart row when ModCheck.OthersLoaded is true. Each HubRow gets a label delegate
 * and a condition delegate. Its press handler either plays the invalid sound or moves the
 * overworld to another screen. Name and invite-code input go through OuiHubTextEntry, and the
 * confirmed text comes back through a callback. Server replies arrive through callbacks too: their
 * side effects always apply, but notices show only while the hub is still the current screen.
 * Update keeps event data current and moves the selection off rows that have become disabled.
 */
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Online;
using Celeste.Mod.ClimbTrials.Replays;
using Celeste.Mod.ClimbTrials.Replays.Codec;
using Celeste.Mod.ClimbTrials.Runs;
using Celeste.Mod.UI;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;
using static Celeste.Mod.ClimbTrials.ClimbTrialsModule;

namespace Celeste.Mod.ClimbTrials.UI;

public class OuiHub : ListScreen
{
	private const int NameMaxLength = 20;

	private const float LoadErrorScale = 0.5f;

	private const float CampaignsIconScale = 1.1f;

	private const string EventsIcon = "ClimbTrials/Custom/Trophy_Icon";

	private const string OptionsIcon = "ClimbTrials/Custom/Settings_Icon";

	private const string InviteCodeIcon = "ClimbTrials/Custom/Letter_Icon";

	private const string NameIcon = "ClimbTrials/Custom/Name_Icon";

	private const string RestartIcon = "menu/exit";

	private const int InviteCodeEntryMaxLength = 24;

	private const int InviteCodeMinLength = 6;

	private const int InviteCodeMaxLength = 12;

	/// <summary>
	/// IsStart claims the overworld start only when the start mode equals this value.
	/// </summary>
	private const Overworld.StartMode HubStartMode = (Overworld.StartMode)5602393;

	/// <summary>
	/// Allows 1 to 20 characters from ASCII letters, digits, space, underscore, dot and hyphen; for
	/// example "Madeline_2" matches and "Bad!" does not.
	/// </summary>
	private static readonly Regex NameRule = new Regex($"^[A-Za-z0-9 _.-]{{1,{NameMaxLength}}}$");

	private HubRow campaignsRow;

	private HubRow eventsRow;

	private HubRow optionsRow;

	private HubRow inviteCodeRow;

	private HubRow nameRow;

	/// <summary>
	/// Set by OpenTextEntry so that InitialSelection can put the cursor back on the row that opened
	/// the text entry.
	/// </summary>
	private int textEntryRowIndex;

	protected override int ScreenDepth => 1;

	protected override string TitleKey => "climbtrials_trials_title";

	private static ClimbTrialsModuleSettings Settings => ClimbTrialsModule.Settings;

	public override IEnumerator Enter(Oui from)
	{
		// No hint is picked while a campaign load error exists; RenderHeader draws that error
		// instead.
		hintKey = Campaigns.LoadError == null ? Hints.Pick() : null;
		Content.Events.ApplyPending();
		ReplayCodec.PreloadStartingValues();
		return base.Enter(from);
	}

	protected override TrialsMenu BuildMenu()
	{
		TrialsMenu trialsMenu = new TrialsMenu();
		campaignsRow = new HubRow(() => Dialog.Clean("climbtrials_hub_campaigns"), () => Campaigns.LoadError == null, "menu/play", outlineIcon: false, CampaignsIconScale);
		campaignsRow.Pressed(OpenCampaigns);
		trialsMenu.Add(campaignsRow);
		eventsRow = new HubRow(() => Dialog.Clean("climbtrials_hub_events"), AnyEventKnown, EventsIcon, outlineIcon: true, 1f, Content.Events.AnyNew);
		eventsRow.Pressed(OpenEvents);
		trialsMenu.Add(eventsRow);
		optionsRow = new HubRow(() => Dialog.Clean("climbtrials_hub_options"), () => true, OptionsIcon);
		optionsRow.Pressed(OpenOptions);
		trialsMenu.Add(optionsRow);
		inviteCodeRow = new HubRow(() => Dialog.Clean("climbtrials_hub_invite_code"), InviteCodeLive, InviteCodeIcon);
		inviteCodeRow.Pressed(OpenInviteCodeEntry);
		trialsMenu.Add(inviteCodeRow);
		nameRow = new HubRow(NameText, NameLive, NameIcon);
		nameRow.Pressed(OnNameRow);
		trialsMenu.Add(nameRow);
		// Pressing this row starts a hold confirmation that ends by calling
		// AllowedModsRestart.Restart.
		if (ModCheck.OthersLoaded)
		{
			HubRow row = new HubRow(() => Dialog.Clean("climbtrials_restart_allowed_mods"), () => true, RestartIcon);
			row.Pressed(StartRestartHold);
			trialsMenu.Add(row);
		}
		trialsMenu.OnCancel = GoBackTo<OuiMainMenu>;
		return trialsMenu;
	}

	protected override void RenderHeader()
	{
		// The error is centred on the menu's X at the notice height, fades with the menu's alpha,
		// and is hidden while a notice is showing.
		if (menu != null && Campaigns.LoadError != null && !notice.Showing)
		{
			Vector2 at = new Vector2(menu.X, ScreenLayout.NoticeY);
			TextOutline.Draw(Campaigns.LoadError, at, new Vector2(0.5f, 0.5f), LoadErrorScale, Colors.Warning * menu.Alpha);
		}
	}

	protected override int InitialSelection(Oui from)
	{
		// OuiHubTextEntry derives from OuiModOptionString, so coming back from either text entry
		// reselects the row that opened it.
		if (from is OuiModOptionString)
		{
			return textEntryRowIndex;
		}
		// Coming back from options or events reselects that row. Any other origin, including null
		// from IsStart, picks campaigns, or picks options when campaigns failed to load.
		HubRow row = from switch
		{
			OuiClimbTrialsOptions => optionsRow, 
			OuiEvents => eventsRow, 
			_ => Campaigns.LoadError != null ? optionsRow : campaignsRow, 
		};
		return menu.Items.IndexOf(row);
	}

	public override void Update()
	{
		base.Update();
		if (menu?.Focused ?? false)
		{
			if (Content.Events.HasPending)
			{
				Content.Events.ApplyPending();
			}
			if (Standings.HubState == StandingsState.Ready && Content.Events.CrossedSinceAnswer())
			{
				Standings.EnsureFreshHub();
			}
		}
		// If the current row becomes disabled, for example the name row after switching to offline
		// mode, the cursor moves to options, whose condition delegate always returns true.
		if (menu?.Current is HubRow hubRow && hubRow.Disabled)
		{
			SelectRow(optionsRow);
		}
	}

	public override bool IsStart(Overworld overworld, Overworld.StartMode start)
	{
		// On a claimed start, ReturnTrial is cleared and Enter(null) runs as a coroutine, so
		// InitialSelection receives a null origin.
		if (start != HubStartMode || OuiTrials.ReturnsToList)
		{
			return false;
		}
		OuiTrials.ReturnTrial = null;
		Add(new Coroutine(Enter(null)));
		return true;
	}

	private void OpenCampaigns()
	{
		if (Campaigns.LoadError != null)
		{
			Audio.Play("event:/ui/main/button_invalid");
			return;
		}
		Audio.Play("event:/ui/main/button_select");
		menu.Focused = false;
		base.Overworld.Goto<OuiCampaigns>();
	}

	private static bool AnyEventKnown()
	{
		// True when at least one event exists in All or in Upcoming.
		if (Content.Events.All.Count <= 0)
		{
			return Content.Events.Upcoming.Count > 0;
		}
		return true;
	}

	private void OpenEvents()
	{
		if (!AnyEventKnown())
		{
			Audio.Play("event:/ui/main/button_invalid");
			return;
		}
		Audio.Play("event:/ui/main/button_select");
		menu.Focused = false;
		base.Overworld.Goto<OuiEvents>();
	}

	private void OpenOptions()
	{
		Audio.Play("event:/ui/main/button_select");
		menu.Focused = false;
		base.Overworld.Goto<OuiClimbTrialsOptions>();
	}

	private void StartRestartHold()
	{
		Audio.Play("event:/ui/main/button_select");
		ConfirmHold.Start(menu, "event:/ui/main/button_select", AllowedModsRestart.Restart);
	}

	/// <summary>
	/// The checks run in priority order: a registration in progress shows "connecting" even when
	/// offline mode is set.
	/// </summary>
	private static string NameText()
	{
		if (Identity.Registering)
		{
			return Dialog.Clean("climbtrials_connecting");
		}
		if (Identity.Registered)
		{
			return Dialog.Get("climbtrials_name_row").Replace("{0}", Settings.PlayerName);
		}
		if (Settings.OfflineMode)
		{
			return Dialog.Clean("climbtrials_offline_mode");
		}
		return Dialog.Clean("climbtrials_not_connected");
	}

	/// <summary>
	/// False in offline mode; otherwise true while registered or still registering. OnNameRow still
	/// rejects presses until registration finishes.
	/// </summary>
	private static bool NameLive()
	{
		if (!Settings.OfflineMode)
		{
			if (!Identity.Registered)
			{
				return Identity.Registering;
			}
			return true;
		}
		return false;
	}

	private static bool InviteCodeLive()
	{
		if (!Settings.OfflineMode)
		{
			return Identity.Registered;
		}
		return false;
	}

	private void OnNameRow()
	{
		if (Settings.OfflineMode || !Identity.Registered)
		{
			Audio.Play("event:/ui/main/button_invalid");
		}
		else
		{
			// The entry is prefilled only with a name the player chose, and it allows between 1
			// and NameMaxLength characters.
			OpenTextEntry("climbtrials_name_headline", Settings.PlayerNameChosen ? Settings.PlayerName : "", 1, NameMaxLength, Rename);
		}
	}

	/// <summary>
	/// A non-null Headline is what marks the entry as opened by the hub. The callback passes the
	/// typed value to onConfirm only when the player confirms.
	/// </summary>
	private void OpenTextEntry(string headlineKey, string text, int minLength, int maxLength, Action<string> onConfirm, MTexture letter = null)
	{
		Audio.Play("event:/ui/main/savefile_rename_start");
		menu.Focused = false;
		textEntryRowIndex = menu.Selection;
		OuiHubTextEntry ouiHubTextEntry = base.Overworld.Goto<OuiHubTextEntry>();
		ouiHubTextEntry.Headline = Dialog.Clean(headlineKey);
		ouiHubTextEntry.Letter = letter;
		ouiHubTextEntry.Init<OuiHub>(text, null, delegate(bool confirmed)
		{
			if (confirmed)
			{
				onConfirm(ouiHubTextEntry.Value);
			}
		}, maxLength, minLength);
	}

	private void Rename(string name)
	{
		// Besides the regex, leading or trailing spaces are rejected; " Madeline" fails the Trim
		// comparison.
		if (!NameRule.IsMatch(name) || name.Trim() != name)
		{
			notice.Show(Dialog.Clean("climbtrials_name_invalid"), ScreenLayout.NoticeSeconds, warning: true);
		}
		else
		{
			// On success the server's returned name is adopted even if the player has left the
			// hub. Any error not listed below is reported with the offline message.
			ServerClient.Rename(name, delegate(ServerResult<RenameAnswer> result)
			{
				if (result.Ok)
				{
					Identity.AdoptChosenName(result.Value.Name);
				}
				if (IsCurrentScreen)
				{
					string text = result.Error switch
					{
						ServerError.None => null, 
						ServerError.NameTaken => Dialog.Clean("climbtrials_name_taken"), 
						ServerError.NameInvalid => Dialog.Clean("climbtrials_name_invalid"), 
						ServerError.NameReserved => Dialog.Clean("climbtrials_name_reserved"), 
						_ => Dialog.Clean("climbtrials_name_offline"), 
					};
					if (text != null)
					{
						notice.Show(text, ScreenLayout.NoticeSeconds, warning: true);
					}
				}
			});
		}
	}

	private void OpenInviteCodeEntry()
	{
		if (!InviteCodeLive())
		{
			Audio.Play("event:/ui/main/button_invalid");
		}
		else
		{
			// The entry accepts up to 24 raw characters, while JoinWithCode checks the cleaned
			// code against 6 to 12. For example, "ab-cd 12ef" cleans to "ABCD12EF", 8 characters,
			// and is sent.
			OpenTextEntry("climbtrials_invite_code_headline", "", InviteCodeMinLength, InviteCodeEntryMaxLength, JoinWithCode, GFX.Gui[InviteCodeIcon]);
		}
	}

	private void JoinWithCode(string typed)
	{
		string code = CleanInviteCode(typed);
		if (code.Length < InviteCodeMinLength || code.Length > InviteCodeMaxLength)
		{
			notice.Show(Dialog.Clean("climbtrials_invite_code_invalid"), ScreenLayout.NoticeSeconds, warning: true);
		}
		else
		{
			// A successful join refetches hub standings whether or not the hub is still shown. The
			// notice is flagged as a warning exactly when the join failed.
			ServerClient.JoinEvent(code, delegate(ServerResult<JoinAnswer> result)
			{
				if (result.Ok)
				{
					Standings.RefetchHub();
				}
				if (IsCurrentScreen)
				{
					string message = result.Error switch
					{
						ServerError.None => JoinedNotice(result.Value), 
						ServerError.CodeInvalid => Dialog.Clean("climbtrials_invite_code_invalid"), 
						ServerError.CodeUsedUp => Dialog.Clean("climbtrials_invite_code_used_up"), 
						ServerError.RateLimited => Dialog.Clean("climbtrials_join_too_many_tries"), 
						ServerError.UpdateRequired => Dialog.Clean("climbtrials_join_needs_update"), 
						_ => Dialog.Clean("climbtrials_join_failed"), 
					};
					notice.Show(message, ScreenLayout.NoticeSeconds, !result.Ok);
				}
			});
		}
	}

	private static string CleanInviteCode(string typed)
	{
		// Keeps only ASCII letters and digits, then upper-cases them, so spaces, dashes and other
		// symbols are dropped.
		return string.Concat(typed.Where(char.IsAsciiLetterOrDigit)).ToUpperInvariant();
	}

	private static string JoinedNotice(JoinAnswer answer)
	{
		// Picks among three messages: already a member, joined but the event opens later (with the
		// remaining time), or joined and open now.
		if (answer.Already)
		{
			return Dialog.Get("climbtrials_join_already_in").Replace("{0}", answer.Name);
		}
		DateTime now = Content.Events.Now;
		if (answer.OpensAt > now)
		{
			// "{1}" is replaced before "{0}", so a name containing "{1}" is left as it is.
			return Dialog.Get("climbtrials_joined_opens_in").Replace("{1}", EventTiming.Duration(answer.OpensAt - now)).Replace("{0}", answer.Name);
		}
		return Dialog.Get("climbtrials_joined").Replace("{0}", answer.Name);
	}
}
