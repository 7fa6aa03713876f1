using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.Core;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Replays;

/// <summary>
/// The pause screen's page buttons, which can be emptied so they do nothing, with their bindings kept to be given
/// back and to read the presses of a replayed run.
/// </summary>
public static class RunBinds
{
    /// <summary>The bindings taken out, each with the binding that is to be given back.</summary>
    private static readonly List<(VirtualButton Button, Binding Binding)> saved = [];

    public static void Load()
    {
        Everest.Events.Input.OnInitialize += OnInputInitialize;
    }

    public static void Unload()
    {
        Everest.Events.Input.OnInitialize -= OnInputInitialize;
        Restore();
    }

    /// <summary>When the game's bindings are set up again while the page buttons are empty, they are emptied again over the new ones.</summary>
    private static void OnInputInitialize()
    {
        if (saved.Count == 0)
            return;

        // Restore gives the saved bindings back to the buttons they came from, then Blank empties
        // and saves the current ones.
        Restore();
        Blank();
    }

    /// <summary>Empties the page buttons, to be put back with Restore. Does nothing while they are already empty.</summary>
    public static void Blank()
    {
        // Blanking twice would save the empty bindings in place of the real ones and lose them.
        if (saved.Count > 0)
            return;

        foreach (var button in PageButtons())
        {
            saved.Add((button, button.Binding));
            button.Binding = new();
        }
    }

    public static void Restore()
    {
        foreach (var (button, binding) in saved)
            button.Binding = binding;

        saved.Clear();
    }

    /// <summary>The page binding as it would read without the blanking, for showing the button that was stopped.</summary>
    public static Binding Unblanked(ButtonBinding bind)
    {
        foreach (var (button, binding) in saved)
        {
            // Compared by reference with the buttons saved at blanking.
            if (button == bind.Button)
                return binding;
        }

        return bind.Binding;
    }

    /// <summary>The page buttons pressed, following a replayed run instead of the kept but empty bindings.</summary>
    public static bool Pressed(ButtonBinding bind)
    {
        foreach (var (button, binding) in saved)
        {
            if (button == bind.Button)
                return Replayer.MenuPressed(binding);
        }

        return bind.Pressed;
    }

    /// <summary>
    /// A null setting or button is skipped.
    /// </summary>
    private static IEnumerable<VirtualButton> PageButtons() =>
        new[] { CoreModule.Settings.MenuPageUp, CoreModule.Settings.MenuPageDown }.Select(bind => bind?.Button).Where(button => button != null);
}
