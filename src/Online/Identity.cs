using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.ClimbTrials.Replays;
using Celeste.Mod.ClimbTrials.Runs;

namespace Celeste.Mod.ClimbTrials.Online;

// The client id in settings, and the one place the rest of this namespace asks for it.
public static class Identity
{
	private const string LogTag = "ClimbTrials/Identity";

	// Set when a save was held back during an attempt; written on the next EnsureRegistered.
	private static bool saveDue;

	private static readonly List<Action> afterRegistration = new();

	private static ClimbTrialsModuleSettings Settings => ClimbTrialsModule.Settings;

	/// <summary>
	/// A null id, or any id without the prefix, counts as unregistered. That is how the id that
	/// Forget clears leads to a new registration.
	/// </summary>
	public static bool Registered => Settings.ClientId?.StartsWith("ct_", StringComparison.Ordinal) ?? false;

	// Null while unregistered.
	public static string? ClientId => Registered ? Settings.ClientId : null;

	// The server refuses this player's records; noted rather than acted on here.
	public static bool Banned { get; set; }

	public static bool Registering { get; private set; }

	public static string? NameOf(Replay replay) =>
		replay.IsOwn ? Settings.PlayerName : replay.OwnerName;

	// Registers on first need rather than at startup. Callbacks wait until the registration answers,
	// and run whether it succeeded or not.
	public static void EnsureRegistered(Action? then = null)
	{
		// If an attempt is still running, Save holds back again and the save stays due.
		if (saveDue)
		{
			Save();
		}

		if (Registered)
		{
			then?.Invoke();
			return;
		}

		// The callback is queued before the Registering check, so callers arriving during a
		// registration wait for that one request.
		if (then is not null)
		{
			afterRegistration.Add(then);
		}

		if (Registering)
		{
			return;
		}

		Registering = true;
		ServerClient.Register(result =>
		{
			// This is cleared before the callbacks run, so a callback can start a new registration
			// after a failure.
			Registering = false;
			if (result.Ok)
			{
				Store(result.Value.ClientId, result.Value.Name);
			}

			// The list is copied and cleared first, so callbacks that call EnsureRegistered add to
			// a fresh list instead of changing the one being iterated.
			List<Action> waiting = afterRegistration.ToList();
			afterRegistration.Clear();
			foreach (Action callback in waiting)
			{
				callback();
			}
		});
	}

	// A new identity starts with the server's name, not yet chosen by the player.
	public static void Store(string clientId, string name)
	{
		Settings.ClientId = clientId;
		Settings.PlayerName = name;
		Settings.PlayerNameChosen = false;
		Save();
		Standings.ForgetPlayer();
	}

	// The server's own name for this player.
	public static void AdoptName(string name)
	{
		Settings.PlayerName = name;
		Save();
	}

	// Applied at once, and standings fetched under the old name are marked stale.
	public static void AdoptChosenName(string name)
	{
		Settings.PlayerName = name;
		Settings.PlayerNameChosen = true;
		Save();
		Standings.MarkStale();
	}

	// What an answer says about this player: a deletion of the id that was sent drops it, and a ban
	// is noted or lifted.
	public static void UpdateFromAnswer(ServerError error, string? sentClientId)
	{
		// ClientId is compared as it stands now, so an answer about an id that was since replaced
		// drops nothing.
		if (error == ServerError.PlayerDeleted && sentClientId == ClientId)
		{
			Forget();
		}

		// Any other error leaves Banned as it was.
		if (error == ServerError.Banned)
		{
			Banned = true;
		}
		else if (error == ServerError.None)
		{
			Banned = false;
		}
	}

	// Only a confirmed answer about this id may do it: a question answered after a registration
	// replaced this id finds another player behind it, and a connection failure found nobody at all.
	private static void Forget()
	{
		Logger.Info(LogTag, "the server deleted this player, dropped the client id");

		// Clearing the id makes the next EnsureRegistered register again.
		Store("", "");
	}

	private static void Save()
	{
		// Held back during an attempt and written by the next EnsureRegistered.
		if (RunManager.AttemptInProgress)
		{
			saveDue = true;
			return;
		}

		saveDue = false;
		ClimbTrialsModule.Instance.SaveSettings();
	}
}
