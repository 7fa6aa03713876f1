using System;

namespace Celeste.Mod.ClimbTrials.Content;

/// <summary>
/// An event announced before it opens.
/// </summary>
public sealed record UpcomingEvent
{
    public string Id { get; init; }
    public string Name { get; init; }
    public DateTime OpensAt { get; init; }
}

/// <summary>
/// One entry of the event list: a live event, or an announcement of one.
/// </summary>
public sealed record EventListEntry(EventCampaign Event, UpcomingEvent Upcoming)
{
    /// <summary>Whatever this entry stands for: a live event, else its announcement.</summary>
    public string Id => Event == null ? Upcoming.Id : Event.Id;

    /// <summary>
    /// A live event's own opening time wins over its announcement's; this is the time the list is
    /// ordered by. With Event null, Upcoming must be set, or this throws.
    /// </summary>
    public DateTime OpensAt => Event?.Info.OpensAt ?? Upcoming.OpensAt;

    /// <summary>An entry without an event is an announcement awaiting one.</summary>
    public EventPhase Phase(DateTime now) => Event?.Phase(now) ?? EventPhase.Upcoming;
}

/// <summary>
/// The details of an event.
/// </summary>
public sealed record EventInfo
{
    public string Id { get; init; }
    public string DefinitionHash { get; init; }
    public string Definition { get; init; }
    public DateTime OpensAt { get; init; }
    public DateTime? ClosesAt { get; init; }
    public DateTime? RevealAt { get; init; }
    public Participation Participation { get; init; }
    public bool Organizer { get; init; }
    public bool Invited { get; init; }
    public BoardMode BoardMode { get; init; }
    public ReplayMode ReplayMode { get; init; }
    public BoardMode BoardBeforeReveal { get; init; }
    public ReplayMode ReplaysBeforeReveal { get; init; }
    public bool TeamMatesVisible { get; init; }
    public int? Total { get; init; }
    public int? Rank { get; init; }
}
