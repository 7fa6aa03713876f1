/*
 * Name and version of a loaded module, printed as "Name Version".
 */
namespace Celeste.Mod.ClimbTrials.Replays;


public readonly record struct ModuleRef(string Name, string Version)
{
    public override string ToString() => $"{Name} {Version}";
}
