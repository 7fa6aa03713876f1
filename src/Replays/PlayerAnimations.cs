using System;

namespace Celeste.Mod.ClimbTrials.Replays;

/// <summary>One animation a <see cref="PlayerSpriteMode"/> plays.</summary>
/// <param name="Name">The name the game plays it under.</param>
/// <param name="DelayUnits">How long each frame stays up.</param>
/// <param name="FrameCount">How many frames it has.</param>
/// <param name="End">What plays once the last frame finishes.</param>
/// <param name="NextName">What it plays next, when <paramref name="End"/> says so.</param>
public sealed record PlayerAnimation(
    string Name,
    int DelayUnits = 0,
    int FrameCount = 1,
    AnimationEnd End = AnimationEnd.Loop,
    string NextName = null)
{
    /// <summary>Whether the animation steps on its own, whatever the game says.</summary>
    public bool StepsOnItsOwn => DelayUnits > 0;
}

/// <summary>Every animation the game can leave Madeline playing.</summary>
/// <remarks>
/// An animation with a delay of 0 holds its frame while it plays and does not step on its own.
/// </remarks>
public static class PlayerAnimations
{
    /// <summary>Each animation the game can set, in the order of their identifiers.</summary>
    private static readonly PlayerAnimation[] Table =
    {
        new PlayerAnimation("idle_carry"),
        new PlayerAnimation("runSlow_carry"),
        new PlayerAnimation("jumpSlow_carry"),
        new PlayerAnimation("fallSlow_carry"),
        new PlayerAnimation("pickUp"),
        new PlayerAnimation("throw"),
        new PlayerAnimation("idle", 60, 9, AnimationEnd.PlayNext, "idle"),
        new PlayerAnimation("idleA"),
        new PlayerAnimation("idleB"),
        new PlayerAnimation("idleC"),
        new PlayerAnimation("lookUp", 60, 6, AnimationEnd.Stop),
        new PlayerAnimation("walk", 36, 12),
        new PlayerAnimation("push", 60, 16),
        new PlayerAnimation("runSlow", 42, 12, AnimationEnd.PlayNext, "runFast"),
        new PlayerAnimation("runFast", 30, 12),
        new PlayerAnimation("runStumble"),
        new PlayerAnimation("runWind", 57, 12),
        new PlayerAnimation("dash", 54, 4),
        new PlayerAnimation("dreamDashIn", 24, 4, AnimationEnd.PlayNext, "dreamDashLoop"),
        new PlayerAnimation("dreamDashLoop", 18, 13),
        new PlayerAnimation("dreamDashOut", 24, 4, AnimationEnd.Stop),
        new PlayerAnimation("slide"),
        new PlayerAnimation("jumpSlow", 60, 2),
        new PlayerAnimation("jumpFast", 60, 2),
        new PlayerAnimation("fallSlow", 60, 2, AnimationEnd.Stop),
        new PlayerAnimation("fallFast", 60, 2, AnimationEnd.Stop),
        new PlayerAnimation("tired"),
        new PlayerAnimation("tiredStill"),
        new PlayerAnimation("wallslide"),
        new PlayerAnimation("climbLookBackStart", 48, 3, AnimationEnd.PlayNext, "climbLookBack"),
        new PlayerAnimation("climbLookBack"),
        new PlayerAnimation("climbUp", 24, 6),
        new PlayerAnimation("climbPush"),
        new PlayerAnimation("climbPull"),
        new PlayerAnimation("duck"),
        new PlayerAnimation("fallPose"),
        new PlayerAnimation("edge", 150, 14),
        new PlayerAnimation("edgeBack", 150, 14),
        new PlayerAnimation("faint"),
        new PlayerAnimation("fainted"),
        new PlayerAnimation("flip", 24, 8, AnimationEnd.PlayNext, "runFast"),
        new PlayerAnimation("skid", 24),
        new PlayerAnimation("dangling", 66, 10),
        new PlayerAnimation("deadside"),
        new PlayerAnimation("deadup"),
        new PlayerAnimation("deaddown"),
        new PlayerAnimation("swimIdle", 48, 6),
        new PlayerAnimation("swimUp", 48, 6),
        new PlayerAnimation("swimDown", 48, 6),
        new PlayerAnimation("startStarFly", 48, 4, AnimationEnd.PlayNext, "starFly"),
        new PlayerAnimation("starFly", 48),
        new PlayerAnimation("bubble"),
        new PlayerAnimation("fall"),
        new PlayerAnimation("bigFall"),
        new PlayerAnimation("bigFallRecover"),
        new PlayerAnimation("sleep"),
        new PlayerAnimation("bagdown"),
        new PlayerAnimation("asleep"),
        new PlayerAnimation("wakeUp"),
        new PlayerAnimation("halfWakeUp"),
        new PlayerAnimation("spin"),
        new PlayerAnimation("shaking"),
        new PlayerAnimation("hug"),
        new PlayerAnimation("starMorph"),
        new PlayerAnimation("starMorphIdle"),
        new PlayerAnimation("carryTheoWalk"),
        new PlayerAnimation("carryTheoCollapse"),
        new PlayerAnimation("tentacle_grab"),
        new PlayerAnimation("tentacle_grabbed"),
        new PlayerAnimation("tentacle_pull"),
        new PlayerAnimation("tentacle_dangling"),
        new PlayerAnimation("sitDown"),
        new PlayerAnimation("launch", 36, 8),
        new PlayerAnimation("launchRecover"),
    };

    /// <summary>The names the table holds, in its order.</summary>
    public static readonly string[] Names = Array.ConvertAll(Table, animation => animation.Name);

    /// <summary>Reads out the table's position of a name.</summary>
    /// <param name="name">An animation the table holds.</param>
    /// <returns>Its identifier, which is its index plus one so the frames have one to give.</returns>
    public static int IdOf(string name)
    {
        // Ids run from 1 to the table's length, 74 entries as it stands: "idle_carry" is 1 and
        // "idle" is 7. A name the table lacks, or null, gives -1 + 1 = 0, which Find turns down.
        // The match is case-sensitive, so "Idle" is unknown. Because an id is a position,
        // inserting or reordering entries gives every later animation a new id, and recordings
        // made before then name the wrong one; new entries belong at the end.
        return Array.IndexOf(Names, name) + 1;
    }

    /// <summary>Finds an animation by its identifier.</summary>
    /// <param name="id">An identifier <see cref="IdOf"/> wrote.</param>
    /// <returns>The animation, or <see langword="null"/> when the table holds no such id.</returns>
    public static PlayerAnimation Find(int id)
    {
        // Id 0, which IdOf gives for an unknown name, and anything past the table come back as
        // null instead of throwing. FromFrameTable reads AnimId back as a byte, so only ids up to
        // 255 survive a recording.
        if (id < 1 || id > Table.Length)
        {
            return null;
        }
        // Undoes the one IdOf added: id 1 is Table[0].
        return Table[id - 1];
    }
}
