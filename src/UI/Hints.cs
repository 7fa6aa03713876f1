using System;
using System.Collections.Generic;
using System.Linq;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

// Tips for players, each shown only while what it points at is untouched.
public static class Hints
{
    private static ClimbTrialsModuleSettings Settings => ClimbTrialsModule.Settings;

    // Whether the settings a hint mentions were left as they were: a hint
    // about a setting the player already changed is not offered.
    private static bool OptionsUntouched => !Settings.HasChangedOptions;
    private static bool RetryUnbound => !Settings.Retry.Binding.HasInput;
    private sealed record Hint(Func<bool> Applies, string DialogKey);

    private static readonly Hint[] All =
    [
        new(() => OptionsUntouched, "climbtrials_hint_hud"),
        new(() => OptionsUntouched, "climbtrials_hint_ghost"),
        new(() => OptionsUntouched, "climbtrials_hint_reset_on_death"),
        new(() => RetryUnbound, "climbtrials_hint_retry_bind"),
    ];

    private static readonly Random random = new();

    // The hints that apply right now, drawn from at random.
    public static string Pick()
    {
        // The list is rebuilt on every call, so a setting changed since the last pick drops its
        // hints.
        List<string> keys =
        [
            .. All.Where(hint => hint.Applies()).Select(hint => hint.DialogKey),
        ];

        // Returns null when no hint applies. While options are untouched, the three option hints
        // are equally likely.
        return keys.Count > 0 ? Calc.Choose(random, keys) : null;
    }
}
