/*
 * Pairs a campaign with its definition hash and reads its event timing and permissions from
 * Events. Phase compares the current time against those times, and Refusal builds on Phase to
 * decide whether a submit is allowed.
 */
using System;
using System.Collections.Generic;
using MonoMod.Utils;

namespace Celeste.Mod.ClimbTrials.Content;

public readonly record struct EventsReceived(IReadOnlyList<string> ModesChanged, bool Missing);

/// <summary>
/// A campaign listed as an event, with its definition hash.
/// </summary>
public sealed class EventCampaign(Campaign campaign, string definitionHash)
{
    public Campaign Campaign { get; } = campaign;
    public string DefinitionHash { get; } = definitionHash;

    public string Id => Campaign.Id;
    public EventInfo Info => Events.InfoOf(Id);

    public EventPhase Phase(DateTime now)
    {
        EventInfo info = Info;
        // A null ClosesAt keeps the event open indefinitely; at exactly ClosesAt the phase is
        // already Closed.
        return now < info.OpensAt ? EventPhase.Upcoming
            : info.ClosesAt is not { } closesAt || now < closesAt ? EventPhase.Open
            : EventPhase.Closed;
    }

    /// <summary>Why a submit for this event would be refused. <see cref="SubmitRefusal.None"/> if it wouldn't.</summary>
    public SubmitRefusal Refusal(DateTime now)
    {
        // The listing is checked before Info is read.
        if (!Events.IsListed(Id))
            return SubmitRefusal.EventGone;
        EventInfo info = Info;
        // Organizers may submit before opening; once open, others need Everyone participation or
        // an invitation.
        return Phase(now) switch
        {
            EventPhase.Upcoming => info.Organizer ? SubmitRefusal.None : SubmitRefusal.EventNotOpen,
            EventPhase.Closed => SubmitRefusal.EventClosed,
            _ => info.Participation == Participation.Everyone || info.Invited
                ? SubmitRefusal.None : SubmitRefusal.NotInvited,
        };
    }
}
