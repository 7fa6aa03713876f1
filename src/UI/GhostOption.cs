using System;

namespace Celeste.Mod.ClimbTrials.UI;

// One thing that may be done about a ghost: its label, why it cannot be done
// right now (null while it can), and what choosing it does.
public readonly record struct GhostOption(string Label, Func<string> Reason, Action Chosen);
