using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Runs;

/// <summary>
/// What the run has done so far that matters to requirements: which waypoints it has taken, and
/// how many strawberries and summit gems it has collected.
/// </summary>
public sealed class RunProgress
{
    private readonly HashSet<int> touched = [];
    private readonly HashSet<int> kept = [];

    // The respawn point as last seen, so a move of it can be noticed.
    private Vector2? respawnSeen;

    public int WaypointsTaken => touched.Count;

    public int Strawberries { get; private set; }

    public int SummitGems { get; private set; }

    public bool IsTaken(int index) => touched.Contains(index);

    // True when this call is what took the waypoint, so callers can log the first time and not
    // every repeat.
    public bool TakeWaypoint(int index) => touched.Add(index);

    public void AddStrawberry() => Strawberries++;

    public void AddSummitGem() => SummitGems++;

    /// <summary>True once everything the run requires has been done or carried.</summary>
    public bool Met(RunDefinition run) =>
        WaypointsTaken >= run.Waypoints.Count
        && Strawberries >= run.RequiredStrawberries
        && SummitGems >= run.RequiredSummitGems;

    // Once the respawn point moves, every waypoint taken up to then is kept through later
    // deaths.
    public bool RespawnMoved { get; private set; }

    public void CheckRespawn(Vector2? respawnPoint)
    {
        // A first sighting after a reset only sets the baseline and never counts as a move. A
        // change from a point to no point does count.
        if (respawnSeen != null && respawnPoint != respawnSeen)
        {
            // Kept waypoints only accumulate, and only Reset or CopyFrom clears them, so a later
            // move adds to what earlier moves kept.
            kept.UnionWith(touched);
            RespawnMoved = true;
        }
        respawnSeen = respawnPoint;
    }

    /// <summary>
    /// Removes waypoints taken since the respawn point last moved. Strawberry and summit gem counts
    /// are unchanged.
    /// </summary>
    public void DropWaypointsLostOnDeath() => touched.IntersectWith(kept);

    public RunProgress Copy()
    {
        var copy = new RunProgress();
        copy.CopyFrom(this);
        return copy;
    }

    /// <summary>
    /// Copies set contents, not set references, so changing either object afterwards leaves the
    /// other as it was.
    /// </summary>
    public void CopyFrom(RunProgress other)
    {
        touched.Clear();
        touched.UnionWith(other.touched);
        kept.Clear();
        kept.UnionWith(other.kept);
        respawnSeen = other.respawnSeen;
        RespawnMoved = other.RespawnMoved;
        Strawberries = other.Strawberries;
        SummitGems = other.SummitGems;
    }

    public void Reset()
    {
        touched.Clear();
        kept.Clear();
        respawnSeen = null;
        RespawnMoved = false;
        Strawberries = 0;
        SummitGems = 0;
    }
}
